using System.Diagnostics;

namespace Calsavel;

/// <summary>Every process the program starts goes through here; in no-window mode (the console
/// options, or CALSAVEL_SOLO_NOSCREEN=1) no window is shown and nothing is opened with the shell.</summary>
public static class SoloLaunch
{
    private static bool noWindow;

    /// <summary>CALSAVEL_SOLO_NOSCREEN=1: there is no screen here.</summary>
    public static bool EnvNoScreen => Environment.GetEnvironmentVariable("CALSAVEL_SOLO_NOSCREEN") == "1";

    /// <summary>True when no window may show: a console option runs, or there is no screen.</summary>
    public static bool NeverShow => noWindow || EnvNoScreen;

    /// <summary>For the console options: no window of this process shows.</summary>
    public static void NoWindowMode() => noWindow = true;

    /// <summary>Starts a process; a shell start (a document, a folder) is refused while no window may show.</summary>
    public static Process? Start(ProcessStartInfo psi)
    {
        if (NeverShow && psi.UseShellExecute)
        {
            Log.Write("not opened (no window here): " + psi.FileName + " " + psi.Arguments);
            return null;
        }
        if (NeverShow) psi.CreateNoWindow = true;
        return Process.Start(psi);
    }

    /// <summary>As Process.Start(exe, args): through the shell.</summary>
    public static Process? Start(string exe, string args) => Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
}
