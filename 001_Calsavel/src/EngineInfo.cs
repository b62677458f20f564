using System.IO.Compression;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// Where the solver engine lives, how it is repaired, and what goes into a support bundle.
/// </summary>
public static class EngineInfo
{
    /// <summary>engine.json and the solver's runtime live in LocalApplicationData (IT can't write the install folder) — keep it in one place</summary>
    static string Local => SoloInstall.EngineRoot;
    public static string JsonPath => Path.Combine(Local, "engine.json");
    /// <summary>(version for display, installed?)</summary>
    public static (string line, bool installed) Line() => SoloEngine.Line(JsonPath);
    /// <summary>If the solver runtime has gone missing (a wiped profile folder while the engine.json
    /// still claims installed), rebuild it from the installer before a run rather than letting the
    /// run fail with a confusing error. Quick no-op when everything is in place.</summary>
    public static void BeforeRun() => SoloEngine.BeforeRun(JsonPath, Local);
    /// <summary>The installer script AddInServer pops up when the engine is absent: the wrapper next to this DLL, else found.</summary>
    public static string? Installer()
    {
        string dir = Home.Dir;
        // The first candidate that exists wins, so the engine's own copy is preferred over the
        // add-in's.
        foreach (var c in new[] {
                     Path.Combine(Local, "pipeline", "install_engine.ps1"),                  // after the add-in folder moved, the engine's own copy is there
                     Path.Combine(dir, "pipeline", "install_engine.ps1"),                   // the installed add-in's private shelf
                     Path.Combine(dir, "..", "pipeline", "install_engine.ps1"),             // build\publish\calsavel-addin\ in the source tree
                 })
            if (File.Exists(c)) return Path.GetFullPath(c);
        // Null when no candidate exists.
        return null;
    }
    /// <summary>Menu > Software: say what the install is, and make repairing it obvious</summary>
    public static void Repair(IWin32Window owner)
    {
        SoloEngine.Install(owner, JsonPath, Local);
    }
    /// <summary>Everything that explains a run: versions, the failing job's files (written after the
    /// workspace has moved on), this version's own log, and what the log watcher thinks of it</summary>
    public static string SupportBundle(string? jobFolder)
    {
        // The name carries local time to the minute.
        var path = Path.Combine(Ui.Downloads, $"Calsavel support {DateTime.Now:yyyy-MM-dd HH.mm}.zip");
        using var z = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string file, string name)
        { try { if (File.Exists(file) && new FileInfo(file).Length < 30_000_000) z.CreateEntryFromFile(file, name); } catch { } }
        // Invariant culture keeps the decimal point as "." on every locale, so 15.73 GB is written
        // as "15.7".
        var env = $"Calsavel {AddInServer.Ver}\nWindows {Environment.OSVersion.VersionString}\n{Cpu.Describe}\nmemory {Cpu.RamGB.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} GB\nmachine {Environment.MachineName}\ncreated {DateTime.UtcNow:u}\n";
        env += "engine: " + Line().line + "\njob: " + (jobFolder != null ? Path.GetFileName(jobFolder) : "none") + "\n";
        // In Create mode a zip allows only one open entry, so this stream is closed before the
        // next entry is added.
        using (var w = new StreamWriter(z.CreateEntry("pc.txt").Open())) w.Write(env);
        Add(Log.FilePath, "addin.log");
        Add(Coming.WishPath, "wishes.json");
        foreach (var f in new[] { "engine.json", "install.log", "selftest.log", "watcher.log" })
            Add(Path.Combine(Local, f), "engine/" + f);
        // Without a job folder, the bundle holds only the machine, log and engine files.
        if (jobFolder != null && Directory.Exists(jobFolder))
        {
            Add(Path.Combine(jobFolder, "job.json"), "job/job.json");
            foreach (var f in new[] { "run.log", "progress.json", "summary.json", "duct_report.json", "mesh_report.json", "quality.json" })
                Add(Path.Combine(jobFolder, "results", f), "job/" + f);
            // the solver runtime keeps its own log.* next to the job's files (the one
            // a bug report is asked for); look where this Windows kept the job
            string slug = SoloJobPath.SlugIn(Path.GetFileName(jobFolder), new[] { Path.Combine(Local, "run"), @"C:\Users\builder\CFD\run" });
            // Both run roots are searched, and every matching folder that exists adds its log.*
            // files.
            foreach (var rt in new[] { Path.Combine(Local, "run", slug), Path.Combine(@"C:\Users\builder\CFD\run", slug) })
                if (Directory.Exists(rt))
                    foreach (var f in Directory.GetFiles(rt, "log.*")) Add(f, "solver/" + Path.GetFileName(f));
        }
        return path;
    }
}
