using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

/// <summary>
/// The set-up file for Calsavel CFD: unpacks the installer files carried
/// inside it, runs the set-up script with the given arguments, waits for it
/// to finish, passes its answer on, and after a finished set-up shows the
/// finish window.
/// </summary>
internal static class Program
{
    /// <summary>The programme's name as the console shows it.</summary>
    private const string Name = "Calsavel CFD";

    [DllImport("kernel32.dll")] private static extern IntPtr GetStdHandle(int n);
    [DllImport("kernel32.dll")] private static extern bool GetConsoleMode(IntPtr h, out uint m);
    [DllImport("kernel32.dll")] private static extern bool SetConsoleMode(IntPtr h, uint m);

    private static int Main(string[] args)
    {
        Version ver = Assembly.GetExecutingAssembly().GetName().Version;

        // Finish's own pass, in a process of its own, with a copy of
        // finish.json, because the working folder is wiped at once. Before
        // everything else, so that nothing else runs in it.
        if (args.Length == 2 && args[0] == "--show-finish")
        {
            // The exit code is 0 when the window was shown and 1 when it could not open.
            bool shown1 = Finish.Show(args[1]);
            try
            {
                // Only a copy made by the set-up is deleted.
                if (Path.GetFileName(args[1]).StartsWith("calsavel-cfd-finish-"))
                    File.Delete(args[1]);
            }
            catch { }
            return shown1 ? 0 : 1;
        }

        Console.Title = "Calsavel CFD set-up";
        // This is done before unpacking, so a click in the console cannot stall the run.
        NoQuickEdit();

        // This gives a fresh folder each run, with 8 hex chars from a GUID. ExtractToDirectory
        // throws on files that already exist.
        string work = Path.Combine(Path.GetTempPath(),
                                   "Calsavel-CFD-Setup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        // rc stays 1 unless the script's exit code is read.
        int rc = 1;
        bool shown = false;
        try
        {
            Console.WriteLine();
            Console.WriteLine("  " + Name + " set-up " + ver.Major + "." + ver.Minor + "." + ver.Build + ": unpacking...");

            using (Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            {
                if (res == null)
                {
                    Console.WriteLine("  This setup file carries no installer files (a broken build).");
                    // Returning here still runs the finally block, which deletes work.
                    return Pause(1);
                }
                using (var zip = new ZipArchive(res, ZipArchiveMode.Read))
                    zip.ExtractToDirectory(work);
            }

            string script = Path.Combine(work, "files", "setup.ps1");
            if (!File.Exists(script))
            {
                Console.WriteLine("  files\\setup.ps1 is missing in this setup file (a broken build).");
                return Pause(1);
            }

            var psi = new ProcessStartInfo();
            // A full path, so a powershell.exe found on PATH is never used.
            psi.FileName = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
            // The user's profile is skipped and the execution policy does not block the script.
            // The user's arguments follow the script path, so they reach the script.
            psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\""
                          + string.Concat(args.Select(a => " " + Quote(a)));
            // Without the shell, the script writes into this same console.
            psi.UseShellExecute = false;
            psi.WorkingDirectory = work;

            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                // The script's exit code becomes this process's exit code.
                rc = p.ExitCode;
            }

            // Taken before the working folder is deleted: after a finished
            // set-up a small window comes up with the words and the start
            // button.
            string finish = Path.Combine(work, "finish.json");
            if (rc == 0 && File.Exists(finish))
            {
                Console.WriteLine();
                Console.WriteLine("  " + Name + " is installed. The window in front can start it.");
                // Finish in a process of its own that nothing here awaits. A
                // copy of finish.json is taken first, because the working
                // folder is wiped at once.
                bool shown2 = false;
                try
                {
                    string copy = Path.Combine(Path.GetTempPath(),
                        "calsavel-cfd-finish-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json");
                    File.Copy(finish, copy, true);
                    var pinfo = new ProcessStartInfo(
                        Assembly.GetExecutingAssembly().Location,
                        "--show-finish " + Quote(copy));
                    pinfo.UseShellExecute = false;
                    // The child gets no console window of its own; the finish window still shows.
                    pinfo.CreateNoWindow = true;
                    // The child is started and not awaited. Disposing only releases the handle.
                    using (Process.Start(pinfo)) shown2 = true;
                }
                catch { /* no process for Finish: it is shown here instead */ }
                // The fallback runs in this process and blocks until the window is closed.
                if (shown2) shown = true;
                else if (Finish.Show(finish)) shown = true;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.WriteLine("  Set-up could not run: " + ex.Message);
            Console.WriteLine("  Free some disk space or check your antivirus, then start this file again.");
            rc = 1;
        }
        finally
        {
            // A folder that cannot be deleted is left in the temp folder without a message.
            try { if (Directory.Exists(work)) Directory.Delete(work, true); }
            catch { }
        }
        // Both paths wait for Enter; only the wording differs.
        return shown ? Done(rc) : Pause(rc);
    }

    /// <summary>
    /// Said after a finished set-up whose finish window has been shown, and
    /// held until Enter is pressed.
    /// </summary>
    private static int Done(int rc)
    {
        Console.WriteLine();
        Console.Write("  You can now close this window.");
        try { Console.ReadLine(); } catch { }
        return rc;
    }

    private static int Pause(int rc)
    {
        Console.WriteLine();
        Console.Write("  Press Enter to close this window.");
        try { Console.ReadLine(); } catch { }
        return rc;
    }

    /// <summary>
    /// Switches QuickEdit off, so that a stray click in the text area
    /// cannot put the set-up on hold.
    /// </summary>
    private static void NoQuickEdit()
    {
        const int ENABLE_QUICK_EDIT = 0x0040;
        const int ENABLE_EXTENDED_FLAGS = 0x0080;
        // -10 is the standard input handle.
        IntPtr h = GetStdHandle(-10);
        uint m;
        if (GetConsoleMode(h, out m))
            SetConsoleMode(h, (m & ~(uint)ENABLE_QUICK_EDIT) | ENABLE_EXTENDED_FLAGS);
    }

    /// <summary>Quotes an argument when it carries spaces, tabs or quotes, or is empty.</summary>
    private static string Quote(string a)
    {
        // "C:\Program Files\Calsavel" is wrapped in quotes. An empty argument becomes "" so it is
        // not lost.
        if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
        string s = Regex.Replace(a, @"(\\*)""", "$1$1\\\"");
        s = Regex.Replace(s, @"(\\+)\z", "$1$1");
        return "\"" + s + "\"";
    }
}
