// Framework fill-ins: members Mono's class libraries lack (here: a behaviour Mono's Process lacks).
// Mono 6.8 has ProcessStartInfo.ArgumentList but its Process.Start ignores it (the child gets no
// arguments); Arguments, which it does pass on, is written from the list.
using System.Diagnostics;

static class RunFills
{
    extension(ProcessStartInfo psi)
    {
        /// <summary>This start info with its ArgumentList also in Arguments, each quoted as Mono splits a
        /// command line (backslash and quote escaped inside double quotes); returns the same object.</summary>
        public ProcessStartInfo WithArguments()
        {
            if (psi.ArgumentList.Count > 0)
                psi.Arguments = string.Join(" ", psi.ArgumentList.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
            return psi;
        }
    }
}
