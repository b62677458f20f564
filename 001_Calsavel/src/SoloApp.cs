using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Calsavel.CadShape;
using Application = System.Windows.Forms.Application;
using Calsavel.Shell;
using Microsoft.Web.WebView2.Core;

namespace Calsavel;

/// <summary>
/// The Calsavel program's entry: the console checks (`--paths`, `--update-check`, `--licence`,
/// `--selftest`) or the single main window per home.
/// </summary>
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Run without sending jobs: set first, before any other start-up work.
        if (Environment.GetEnvironmentVariable("CALSAVEL_NO_JOBS") == "1") { SoloWindows.SendJobs = false; SoloRun.Hold = true; }
        if (args.Any(a => a is "--paths" or "--update-check" or "--licence"
            or "--selftest")) SoloLaunch.NoWindowMode();
        // When several console options are given, only the first in this order runs: --paths, then
        // --update-check, then --licence.
        if (Array.Exists(args, a => a == "--paths")) return Paths(args);
        if (Array.Exists(args, a => a == "--update-check")) return SoloChecks.UpdateCheck(args);
        if (Array.Exists(args, a => a == "--licence")) return SoloChecks.LicenceCheck(args);
        var stIdx = Array.IndexOf(args, "--selftest");
        // Self-tests are refused until sign-up is done. Exit code 3 tells this apart from the
        // no-screen code 2.
        if (stIdx >= 0 && SoloSignUp.Needed) { Console.Error.WriteLine("Sign up first: open Calsavel CFD."); return 3; }
        if (stIdx >= 0)
        {
            // The argument right after --selftest is passed on as the sub-test name, or null when
            // --selftest is last.
            string? sub = stIdx + 1 < args.Length ? args[stIdx + 1] : null;
            var outIdx = Array.IndexOf(args, "--out");
            string outFile = outIdx >= 0 && outIdx + 1 < args.Length
                ? args[outIdx + 1]
                : Path.Combine(Path.GetTempPath(), "calsavel-selftest");
            var toIdx = Array.IndexOf(args, "--timeout");
            // The timeout is in seconds and read with the invariant culture, so "1.5" is 1.5 s
            // anywhere. It falls back to 120 when the option is missing, last or unparsable.
            double timeout = toIdx >= 0 && toIdx + 1 < args.Length
                && double.TryParse(args[toIdx + 1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var t) ? t : 120;
            return SelfTest.Run(sub, outFile, TimeSpan.FromSeconds(timeout));
        }
        if (SoloLaunch.EnvNoScreen)
        {
            Console.Error.WriteLine("Calsavel's window is not opened: CALSAVEL_SOLO_NOSCREEN=1 says there is no screen here.");
            return 2;
        }
        // Single instance per home: a second start on the same home brings the running
        // window to the front and ends.
        if (!SoloSingle.First(SoloPaths.Home))
        {
            Log.Write("a second start on this home: the running Calsavel comes to the front; this start ends");
            return 0;
        }
        // Per-monitor-aware high-DPI, set before the first window of the process.
        // CALSAVEL_DPI_MODE overrides: unaware or system.
        var dpiMode = Environment.GetEnvironmentVariable("CALSAVEL_DPI_MODE");
        // Any other value, or none, gives PerMonitorV2.
        Application.SetHighDpiMode(dpiMode == "unaware" ? HighDpiMode.DpiUnaware
            : dpiMode == "system" ? HighDpiMode.SystemAware : HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        SoloDpi.FromSystem();
        // The splash appears before the rest of the start-up. When a sign-up is needed,
        // the splash is closed before the sign-up window comes up.
        var splash = SoloSplash.Arm();
        try
        {
            // Declining the sign-up ends the program with code 0 and no window.
            if (SoloSignUp.Needed) { splash?.Close(); if (!SoloSignUp.Gate()) { Log.Write("the program ends: no sign-up"); return 0; } }
            SoloAiConsent.Migrate();
            // Only the first argument that is not an option and names an existing file is opened.
            // Missing files are ignored.
            var file = args.FirstOrDefault(a => !a.StartsWith("--") && File.Exists(a));

            using var shell = new ShellForm();
            shell.Shown += (_, _) => splash?.Close();
            // the second start's requests are served only once the window is up
            shell.Shown += (_, _) => SoloSingle.Listen(shell, () => SoloSingle.ToFront(shell));
            // the start-up check runs only once the window is on the screen
            shell.Shown += (_, _) => shell.StartUp();
            if (file != null)
                shell.Shown += async (_, _) => await shell.OpenPartAsync(file);
            Application.Run(shell);
            SoloExit.Arm(TimeSpan.FromSeconds(5));
            try { shell.Dispose(); } catch { /* late work while closing */ }
            Log.Write("the main window closed: the program ends");
            Environment.Exit(0);
            return 0;
        }
        finally
        {
            splash?.Dispose();   // always, also on a crash
        }
    }

    private static int Paths(string[] args)
    {
        var m = new Dictionary<string, string>
        {
            ["solo_home"] = SoloPaths.Home,
            ["viewer_cache"] = SoloPaths.Cache,
            ["webview_profile"] = SoloPaths.WebViewProfile,
            ["logs"] = SoloPaths.Logs,
            ["geometry_log"] = SoloPaths.GeometryLog,
            ["boundary_memory"] = SoloPaths.BoundaryMemory,
            ["log_file"] = Safe(() => Log.FilePath),
            ["job_queue"] = Safe(() => Job.Root()),
            ["settings_file"] = Safe(() => typeof(UserSettings).GetProperty("PathOf", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null) as string),
            ["install_file"] = SoloInstall.FilePath,
            ["licence_file"] = Safe(() => (typeof(Licence).GetProperty("FilePath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null) as string)),
            ["update_cache"] = SoloPaths.Under("update.json"),
            ["engine_root"] = SoloInstall.EngineRoot,
            ["engine_json"] = Safe(() => EngineInfo.JsonPath),
        };
        // install_dir appears in the listing only when an install folder is known.
        if (SoloInstall.InstallDir != null) m["install_dir"] = SoloInstall.InstallDir;
        m["send_jobs"] = SoloWindows.SendJobs.ToString();
        // the keys whose folders sit inside the add-in folders
        var roots = m.Where(kv => kv.Value != null && !kv.Value.StartsWith("unknown") && kv.Key != "send_jobs" && SoloPaths.InAddinFolder(kv.Value)).Select(kv => kv.Key).ToList();
        // This is a comma-joined key list, and an empty string when no folder lies in the add-in
        // folders.
        m["in_addin_folders"] = string.Join(",", roots);
        m["installed"] = SoloInstall.Installed.ToString();
        m["runner"] = Safe(() => SoloRun.Runner.Name + (SoloRun.Runner is GuardRunner gsr && gsr.EngineJson != null ? " (installed engine)" : ""));
        m["licence_mode"] = SoloInstall.LicenceMode;
        m["update_url"] = SoloUpdate.Url;
        var json = JsonSerializer.Serialize(m, new JsonSerializerOptions { WriteIndented = true });
        var outIdx = Array.IndexOf(args, "--out");
        // With --out, the same JSON is also written to that file. It always goes to standard
        // output.
        if (outIdx >= 0 && outIdx + 1 < args.Length) File.WriteAllText(args[outIdx + 1], json);
        Console.Out.Write(json);
        Console.Out.Flush();
        return 0;
    }

    /// <summary>One probed path: its error shows as "unknown: ..." in the path listing.</summary>
    private static string Safe(Func<string?> f)
    {
        try { return f()!; }
        catch (Exception e) { return "unknown: " + e.Message; }
    }
}

static class AddInServer
{
    internal static bool Busy;

    /// <summary>Whether the part owns the results folder and the jobs folder.</summary>
    internal static (bool Results, bool Jobs) OwnFolders(PartDocument? doc, string jobFolder, string? runFolder = null)
    {
        // With no document, a null part is passed to both ownership checks.
        return (SoloProject.Owns(doc?.Part, runFolder, SoloPaths.Under("Results")),
                SoloProject.Owns(doc?.Part, jobFolder, SoloPaths.Jobs));
    }

    /// <summary>This add-in's own version, "major.minor.build".</summary>
    internal static readonly string Ver = typeof(AddInServer).Assembly.GetName().Version!.ToString(3);
    /// <summary>The version as shown: a trailing ".0" is dropped ("1.4.0" shows as "1.4");
    /// <see cref="Ver"/> keeps all three fields.</summary>
    internal static readonly string Shown = Ver.EndsWith(".0") && Ver.Split('.').Length == 3 ? Ver[..^2] : Ver;
}
