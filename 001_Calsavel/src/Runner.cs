/*
 * Starts the external Python processes that run simulation jobs, measurements, AI requests and
 * reports, and wraps each one in a handle that can report its end and kill it along with its
 * descendants. GuardRunner launches solo_runner.py from a tools folder. DirectRunner reads the
 * python and orchestrator paths from an engine JSON file each time it builds a start info. Each
 * Start method builds a ProcessStartInfo, launches it through SoloLaunch.Start, throws if that
 * returns null, tees stdout and stderr into a log file and returns a ProcessRun. ProcTree walks a
 * process snapshot by parent id so that ProcessRun.Kill can end the whole child tree.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace Calsavel;

/// <summary>
/// Handle over one started process. killTreeOnly decides whether Kill ends the root at once or
/// first ends only its descendants and gives the root time to exit on its own.
/// </summary>
public sealed class ProcessRun : IRunHandle {
    private readonly Process p;
    private readonly bool killTreeOnly; // true on the dev PC: the guard holds the children
    public ProcessRun(Process p, string jobDir, bool keepRootOnKill) {
        this.p = p; JobDir = jobDir; killTreeOnly = keepRootOnKill;
    }
    public string JobDir { get; }
    public int Pid => p.Id;
    /// <summary>
    /// Any exception while querying HasExited counts as ended, so Kill returns early instead of
    /// failing.
    /// </summary>
    public bool HasEnded { get { try { return p.HasExited; } catch { return true; } } }
    /// <summary>
    /// Null both while the process is still running and when the query throws.
    /// </summary>
    public int? ExitCode { get { try { return p.HasExited ? p.ExitCode : null; } catch { return null; } } }
    /// <summary>
    /// With killTreeOnly false, one call kills the root and all its descendants. With it true, only
    /// the descendants are killed first. If the root then has not exited within 15 seconds, the
    /// tree is walked again and the root is killed too.
    /// </summary>
    public void Kill() {
        if (HasEnded) return;
        ProcTree.KillBelow(p.Id, !killTreeOnly);
        if (killTreeOnly && !p.WaitForExit(15000)) ProcTree.KillBelow(p.Id, true);
    }
}

/// The toolhelp walk: which processes hang under `root`, by their own admission (PPID). A
/// small interop wrapper, not a new dependency.
public static class ProcTree {
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32FirstW(IntPtr h, ref PROCESSENTRY32 e);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32NextW(IntPtr h, ref PROCESSENTRY32 e);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

    /// <summary>
    /// The field order and the 260-character name buffer must match the native wide-character
    /// entry, because dwSize is computed from this layout and must be set before the first
    /// enumeration call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32 {
        public uint dwSize, cntUsage, th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase; public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    /// <summary>
    /// Takes one snapshot of the process table and returns every entry as (pid, parent pid, exe
    /// name).
    /// </summary>
    public static List<(int pid, int ppid, string exe)> Snapshot() {
        var list = new List<(int, int, string)>();
        IntPtr h = CreateToolhelp32Snapshot(0x2u, 0u);
        // Both a zero handle and -1 count as failure. The result is then an empty list, so callers
        // see no processes rather than an exception.
        if (h == IntPtr.Zero || h == new IntPtr(-1)) return list;
        try {
            var e = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32>() };
            // The same struct is reused: the first entry is added when Process32FirstW succeeds,
            // then each further entry until Process32NextW returns false.
            if (Process32FirstW(h, ref e)) do list.Add(((int)e.th32ProcessID, (int)e.th32ParentProcessID, e.szExeFile)); while (Process32NextW(h, ref e));
        } finally { CloseHandle(h); }
        return list;
    }

    /// <summary>
    /// Collects every entry that descends from root through parent ids; root itself is not in the
    /// result. A caller can pass in a snapshot so that the walk and its own checks use the same
    /// table.
    /// </summary>
    public static List<(int pid, int ppid, string exe)> Below(int root, List<(int pid, int ppid, string exe)> snap = null) {
        snap ??= Snapshot();
        var found = new HashSet<int> { root };
        var out_ = new List<(int, int, string)>();
        bool more = true;
        while (more) {
            more = false;
            // Passes repeat until one adds nothing, so the input order only changes the number of
            // passes. For example, with root 1 and entries (30,20),(20,10),(10,1): pass one adds
            // 10, pass two adds 20, pass three adds 30, and pass four ends the loop. Skipping
            // already-found pids and self-parented entries keeps a cycle from looping forever.
            foreach (var p in snap)
                if (!found.Contains(p.pid) && found.Contains(p.ppid) && p.pid != p.ppid) {
                    found.Add(p.pid); out_.Add(p); more = true;
                }
        }
        return out_;
    }

    /// Kill everything below `root` (the root too when asked), re-reading the table between
    /// waves, at most four, until a wave finds nothing new. A child re-parented between two
    /// snapshots is still killed when the next wave finds it under a killed parent.
    public static List<int> KillBelow(int root, bool includeRoot) {
        var killed = new List<int>();
        // Holds root plus every pid killed so far. The extra check below uses it to pick up the
        // children of killed processes.
        var subtree = new HashSet<int> { root };
        for (int wave = 0; wave < 4; wave++) {
            var snap = Snapshot();
            var found = Below(root, snap).Select(x => x.pid).ToHashSet();
            // A child whose parent was killed in an earlier wave still reports that dead parent's
            // pid, so the walk from root no longer reaches it. This adds such children, and any
            // other direct child of a pid in subtree, while still leaving root out.
            foreach (var p in snap) if (subtree.Contains(p.ppid) && p.pid != root) found.Add(p.pid);
            // The current process is never targeted, and already-killed pids are not retried. The
            // batch is killed highest pid first.
            var batch = found.Where(p => !killed.Contains(p) && p != Environment.ProcessId)
                             .OrderByDescending(p => p).ToList();
            // A wave that finds nothing new ends the loop, so four waves is only an upper limit.
            if (batch.Count == 0) break;
            foreach (var pid in batch) {
                subtree.Add(pid);
                // Kill failures, such as a process that has already exited, are swallowed. The pid
                // is still recorded, so later waves skip it.
                try { using var q = Process.GetProcessById(pid); q.Kill(); } catch { }
                killed.Add(pid);
            }
            // A short pause before the next snapshot, so children started during this wave can
            // appear in it.
            System.Threading.Thread.Sleep(50);
        }
        // The root is killed only after the waves. It goes into the returned list even if its kill
        // threw, so the list means "attempted", not "confirmed".
        if (includeRoot) {
            try { using var q = Process.GetProcessById(root); q.Kill(); } catch { }
            killed.Add(root);
        }
        return killed;
    }
}

/// The development PC's own machinery: solo_runner.py under the guard, standard output teed
/// into the product's own log folder, every product path passed down by environment.
public sealed class GuardRunner : IRunner {
    public readonly string Tools, Python;
    /// <summary>
    /// When set, this overrides the shared core count in StartInfo.
    /// </summary>
    public int? Cores;
    /// <summary>
    /// Passed on as --engine-json when not null.
    /// </summary>
    public string EngineJson;
    public string Name => "guard";
    public GuardRunner(string tools, string python) { Tools = tools; Python = python; }

    /// The installed product's own tools folder, named by the environment, when the
    /// development folders are absent.
    public static GuardRunner ForInstalled() {
        string tools = Environment.GetEnvironmentVariable("CALSAVEL_SOLO_GUARD_TOOLS");
        if (string.IsNullOrWhiteSpace(tools) || !SoloInstall.Installed) return null;
        if (!File.Exists(Path.Combine(tools, "solve_gate.py")) || !File.Exists(Path.Combine(tools, "solo_runner.py"))) return null;
        // SOLO_DEV_PYTHON wins. Otherwise a fixed path is used, and a missing file makes the whole
        // lookup return null.
        string py = Environment.GetEnvironmentVariable("SOLO_DEV_PYTHON") ?? @"C:\Users\devuser\CFD\standalone-work\venv\Scripts\python.exe";
        if (!File.Exists(py)) return null;
        return new GuardRunner(tools, py) { EngineJson = SoloInstall.EngineJson };
    }

    /// The development PC's own tools folder, found by walking up from the exe.
    public static GuardRunner Find() {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent) {
            string tools = Path.Combine(d.FullName, "standalone", "tools");
            if (File.Exists(Path.Combine(tools, "solve_gate.py")) && File.Exists(Path.Combine(tools, "solo_runner.py"))) {
                string py = Environment.GetEnvironmentVariable("SOLO_DEV_PYTHON") ?? @"C:\Users\devuser\CFD\standalone-work\venv\Scripts\python.exe";
                return File.Exists(py) ? new GuardRunner(tools, py) : null;
            }
        }
        return null;
    }

    public void BeforeRun() {
        // Checks both scripts, run_job.py two folders above the tools folder, and the python. The
        // first missing file shows a notice and throws Licence.Blocked.
        foreach (string f in new[] { Path.Combine(Tools, "solve_gate.py"), Path.Combine(Tools, "solo_runner.py"), Path.Combine(Tools, "..", "..", "run_job.py"), Python }) {
            if (!File.Exists(f)) {
                Ui.Notice("simulation engine", "The development PC's runner is incomplete: " + Path.GetFullPath(f) + " is missing.", false, null);
                throw new Licence.Blocked();
            }
        }
    }

    public static string LogOf(string jobDir, string ext) {
        // Trailing separators are trimmed so GetFileName returns the folder name. For example,
        // "jobs\run7\" gives "run7", so the log is "run7.log" passed to SoloPaths.Under with
        // "logs" and "runs".
        string name = Path.GetFileName(jobDir.TrimEnd('\\', '/'));
        return SoloPaths.Under("logs", "runs", name + ext);
    }

    public ProcessStartInfo StartInfo(string jobDir) {
        var psi = new ProcessStartInfo(Python) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = SoloPaths.Home,
        };
        // The core count is Cores when set, otherwise SoloCores.Used, and at least 1. A Cores of 0
        // still passes "1".
        foreach (var a in new[] { Path.Combine(Tools, "solo_runner.py"), Path.GetFullPath(jobDir),
                                  "--cores", Math.Max(1, Cores ?? SoloCores.Used).ToString(),
                                  "--label", "Solo app: " + Path.GetFileName(jobDir),
                                  "--log", LogOf(jobDir, ".guard.json") })
            psi.ArgumentList.Add(a);
        if (EngineJson != null) { psi.ArgumentList.Add("--engine-json"); psi.ArgumentList.Add(EngineJson); }
        // Engine variables inherited from this process are removed, so the guarded runner gets
        // only the job paths and the engine value set below.
        foreach (var v in new[] { "CALSAVEL_OPENFOAM", "CALSAVEL_PVPYTHON", "MSMPI_BIN", "CALSAVEL_FEATURES", "CALSAVEL_GAP_REFINE" })
            psi.Environment.Remove(v);
        psi.Environment["CALSAVEL_ENGINE"] = "native";
        psi.Environment["CALSAVEL_CASES"] = SoloPaths.Under("cases");
        psi.Environment["CALSAVEL_RUN"] = SoloPaths.Under("run");
        psi.Environment["CALSAVEL_JOBS"] = SoloPaths.Jobs;
        psi.Environment["PYTHONIOENCODING"] = "utf-8:backslashreplace";
        return psi;
    }

    public IRunHandle Start(string jobDir) {
        // The log folder is created first because Tee opens the log with a StreamWriter, which
        // fails when the folder is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(LogOf(jobDir, ".log")));
        var p = SoloLaunch.Start(StartInfo(jobDir).WithArguments()) ?? throw new InvalidOperationException("The runner did not start.");
        Tee(p, LogOf(jobDir, ".log"));
        // true: Kill ends the guard's descendants first and gives the guard itself up to 15
        // seconds to exit.
        return new ProcessRun(p, jobDir, true);
    }

    /// The measurement start info: the same tools, a --measure folder instead of a job,
    /// one core, the guard log inside the request folder.
    public ProcessStartInfo MeasureStartInfo(string requestDir) {
        // Reuses StartInfo only for the executable, working folder and environment. All arguments
        // are replaced, so --engine-json is not passed for a measurement.
        var psi = StartInfo(requestDir);
        psi.ArgumentList.Clear();
        foreach (string a in new[] { Path.Combine(Tools, "solo_runner.py"), Path.GetFullPath(requestDir),
                                     "--measure", "--cores", "1",
                                     "--label", "Solo app: measure " + Path.GetFileName(requestDir),
                                     "--log", Path.Combine(Path.GetFullPath(requestDir), "guard.json") })
            psi.ArgumentList.Add(a);
        return psi;
    }

    public IRunHandle StartMeasure(string requestDir) {
        var p = SoloLaunch.Start(MeasureStartInfo(requestDir).WithArguments()) ?? throw new InvalidOperationException("The runner did not start.");
        // Nothing creates the request folder here. It must already exist before Tee can open
        // runner.log inside it.
        Tee(p, Path.Combine(requestDir, "runner.log"));
        return new ProcessRun(p, requestDir, true);
    }

    /// The Python the AI and the report writer run under on the development PC, unless the
    /// environment names another.
    public static string EnginePython =>
        Environment.GetEnvironmentVariable("SOLO_ENGINE_PYTHON")
        ?? @"C:\Users\devuser\AppData\Local\Programs\Python\Python312\python.exe";

    /// `python -X utf8 tools/ai_solo.py ai <request>`, with the AI environment applied.
    public ProcessStartInfo AiStartInfo(string requestDir) {
        // Runs under EnginePython, not the guard's Python, and without solo_runner.py, so no guard
        // sits between this process and the script.
        var psi = new ProcessStartInfo(EnginePython) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = SoloPaths.Home,
        };
        foreach (var a in new[] { "-X", "utf8", Path.Combine(Tools, "ai_solo.py"), "ai",
                                  Path.GetFullPath(requestDir) })
            psi.ArgumentList.Add(a);
        // The two variables are removed first, so they reach the child only if
        // SoloLicence.AiEnvironment sets them.
        foreach (var v in new[] { "ANTHROPIC_API_KEY", "CALSAVEL_TOKEN" })
            psi.Environment.Remove(v);
        SoloLicence.AiEnvironment(psi.Environment, true);
        psi.Environment["PYTHONIOENCODING"] = "utf-8:backslashreplace";
        return psi;
    }

    public IRunHandle StartAi(string requestDir) {
        var p = SoloLaunch.Start(AiStartInfo(requestDir).WithArguments()) ?? throw new InvalidOperationException("The AI's answerer did not start.");
        // The log sits beside the request folder, not inside it. For example, "ai\req5" logs to
        // "ai\req5\..\req5.log", which is "ai\req5.log".
        Tee(p, Path.Combine(requestDir, "..", Path.GetFileName(requestDir.TrimEnd('\\', '/')) + ".log"));
        // false: Kill ends the root and its descendants together.
        return new ProcessRun(p, requestDir, false);
    }

    /// The report subcommand's own start info: every artefact under the job's own reports
    /// folder, with the AI environment applied.
    public ProcessStartInfo ReportStartInfo(string jobDir, string rid) {
        // Keeps StartInfo's environment, with the engine variables removed and the native engine
        // set. Only the arguments are rebuilt, and EnginePython is handed to the runner as
        // --python.
        var psi = StartInfo(jobDir);
        psi.ArgumentList.Clear();
        var outDir = Path.Combine(Path.GetFullPath(jobDir), "reports", rid);
        foreach (string a in new[] { Path.Combine(Tools, "solo_runner.py"), Path.GetFullPath(jobDir),
                                     "--report", rid, "--cores", "1",
                                     "--label", "Solo app: report " + rid,
                                     "--log", Path.Combine(outDir, "guard.json"),
                                     "--python", EnginePython })
            psi.ArgumentList.Add(a);
        if (EngineJson != null) { psi.ArgumentList.Add("--engine-json"); psi.ArgumentList.Add(EngineJson); }
        foreach (var v in new[] { "ANTHROPIC_API_KEY", "CALSAVEL_TOKEN" })
            psi.Environment.Remove(v);
        SoloLicence.AiEnvironment(psi.Environment, true);
        return psi;
    }

    public IRunHandle StartReport(string jobDir, string rid) {
        var p = SoloLaunch.Start(ReportStartInfo(jobDir, rid).WithArguments()) ?? throw new InvalidOperationException("The report writer did not start.");
        // The reports\rid folder must already exist for the log to open.
        Tee(p, Path.Combine(jobDir, "reports", rid, "runner.log"));
        return new ProcessRun(p, Path.Combine(jobDir, "reports", rid), true);
    }

    /// Why the report writer must not run for this folder, or null: it runs only for a run
    /// folder under this home's own jobs or under a project copy, with a job.json, and only
    /// when no folder above it is a forbidden root.
    public string ReportRefusal(string jobDir) {
        // The checks run in order, and the first failure's message is returned.
        if (string.IsNullOrEmpty(jobDir)) return "the run has no folder";
        if (!SoloRun.InJobs(jobDir) && !SoloRunCopies.IsCopy(jobDir))
            return "the folder " + jobDir + " is neither in this home's jobs nor a project copy";
        foreach (string d in ForbiddenRoots())
            if (Under(jobDir, d)) return "the folder " + jobDir + " lies under " + d + ", where the development PC's runner never writes";
        if (!File.Exists(Path.Combine(jobDir, "job.json"))) return "the folder " + jobDir + " has no job.json";
        return null;
    }
    /// <summary>
    /// Only the first two add-in folders are included, together with the fixed development folders.
    /// </summary>
    public static IEnumerable<string> ForbiddenRoots() => SoloPaths.AddinFolders.Take(2).Concat(new[] {
        @"C:\Users\devuser\Dropbox", @"C:\Users\devuser\CFD\cases", @"C:\Users\devuser\CFD\run", @"C:\Users\devuser\CFD\pipeline" });
    private static bool Under(string path, string root) {
        // Both sides are normalised and end with a separator, so "x\run2" does not count as under
        // "x\run". The comparison ignores case, and any path error counts as not under.
        try { return (Path.GetFullPath(path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar).StartsWith(Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// Async tee: the child's lines land in the product's log as they arrive.
    internal static void Tee(Process p, string log) {
        // Appends in UTF-8 without a byte-order mark and flushes each line. The writer is
        // synchronized because the stdout and stderr events can arrive on different threads.
        var w = TextWriter.Synchronized(new StreamWriter(log, true, new UTF8Encoding(false)) { AutoFlush = true });
        p.OutputDataReceived += (s, e) => { if (e.Data != null) try { w.WriteLine(e.Data); } catch { } };
        p.ErrorDataReceived += (s, e) => { if (e.Data != null) try { w.WriteLine(e.Data); } catch { } };
        p.EnableRaisingEvents = true;
        // WaitForExit with no timeout waits for the redirected streams to drain, so the last lines
        // are written before the writer is disposed. Later writes fail silently.
        p.Exited += (s, e) => { try { p.WaitForExit(); w.Dispose(); } catch { } };
        // Reading starts only after the handlers are attached.
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
    }
}

/// The product's runner: the real orchestrator, no guard. Engine paths are read from the
/// product's engine.json each time a start info is built.
public sealed class DirectRunner : IRunner {
    private readonly string engineJson;
    public string Name => "direct";
    /// <summary>
    /// Falls back to EngineInfo.JsonPath when no path is given.
    /// </summary>
    public DirectRunner(string engineJson = null) { this.engineJson = engineJson ?? EngineInfo.JsonPath; }

    /// <summary>
    /// Re-reads the file on every call. A missing file, invalid JSON or an absent "python" throws.
    /// An absent "runner" falls back to pipeline\run_job.py beside the JSON file.
    /// </summary>
    public (string python, string runner) Engine() {
        using var doc = JsonDocument.Parse(File.ReadAllText(engineJson));
        var root = doc.RootElement;
        // Keys that hold a non-string value count as absent.
        string Py(string k) => root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        string py = Py("python") ?? throw new InvalidOperationException("engine.json names no python");
        string runner = Py("runner") ?? Path.Combine(Path.GetDirectoryName(engineJson), "pipeline", "run_job.py");
        return (py, runner);
    }

    public void BeforeRun() {
        if (Ui.NoScreen) throw new InvalidOperationException("The product's runner never runs on the development PC (no screen).");
    }

    public ProcessStartInfo StartInfo(string jobDir) {
        var (py, runner) = Engine();
        var psi = new ProcessStartInfo(py) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = SoloPaths.Home,
        };
        // --procs takes SoloCores.Used as it is, with no floor of 1, unlike the guard's --cores.
        foreach (var a in new[] { runner, Path.GetFullPath(jobDir), "--procs", SoloCores.Used.ToString() }) psi.ArgumentList.Add(a);
        psi.Environment["CALSAVEL_CASES"] = SoloPaths.Under("cases");
        psi.Environment["CALSAVEL_RUN"] = SoloPaths.Under("run");
        psi.Environment["CALSAVEL_JOBS"] = SoloPaths.Jobs;
        psi.Environment["PYTHONIOENCODING"] = "utf-8:backslashreplace";
        psi.Environment["CALSAVEL_ENGINE"] = "native";
        // Each engine entry is copied with its trailing backslashes trimmed, so "D:\of\" becomes
        // "D:\of". An absent entry leaves any inherited variable untouched, unlike GuardRunner,
        // which removes them.
        foreach (var (key, v) in new (string, string)[] { ("openfoam", "CALSAVEL_OPENFOAM"), ("paraview", "CALSAVEL_PVPYTHON"), ("msmpi", "MSMPI_BIN") }) {
            var raw = Part(key); if (raw != null) psi.Environment[v] = raw.TrimEnd('\\');
        }
        return psi;
    }

    /// <summary>
    /// Reads and parses the file again for each key. Any failure returns null, whereas Engine
    /// throws.
    /// </summary>
    public string Part(string key) {
        try { using var doc = JsonDocument.Parse(File.ReadAllText(engineJson));
              return doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null; }
        catch { return null; }
    }
    public string EngineJsonPath => engineJson;

    public IRunHandle Start(string jobDir) {
        // Checks again here, independently of BeforeRun, so calling Start alone is refused too.
        if (Ui.NoScreen) throw new InvalidOperationException("The product's runner never runs on the development PC (no screen).");
        Directory.CreateDirectory(Path.GetDirectoryName(GuardRunner.LogOf(jobDir, ".log")));
        var p = SoloLaunch.Start(StartInfo(jobDir).WithArguments()) ?? throw new InvalidOperationException("The engine did not start.");
        GuardRunner.Tee(p, GuardRunner.LogOf(jobDir, ".log"));
        return new ProcessRun(p, jobDir, false);
    }

    /// Engine/measurements.py on the request folder, the product's own engine and cases.
    public ProcessStartInfo MeasureStartInfo(string requestDir) {
        // Keeps StartInfo's environment. The arguments become measurements.py, which sits beside
        // the orchestrator, followed by the jobs folder and the request folder.
        var psi = StartInfo(requestDir);
        psi.ArgumentList.Clear();
        string measure = Path.Combine(Path.GetDirectoryName(Engine().runner), "measurements.py");
        foreach (string a in new[] { measure, SoloPaths.Jobs, Path.GetFullPath(requestDir) })
            psi.ArgumentList.Add(a);
        return psi;
    }

    public IRunHandle StartMeasure(string requestDir) {
        if (Ui.NoScreen) throw new InvalidOperationException("The product's runner never runs on the development PC (no screen).");
        var p = SoloLaunch.Start(MeasureStartInfo(requestDir).WithArguments()) ?? throw new InvalidOperationException("The engine did not start.");
        GuardRunner.Tee(p, Path.Combine(requestDir, "runner.log"));
        return new ProcessRun(p, requestDir, false);
    }

    /// ai_solo.py lies in the orchestrator's own directory.
    public string AiSolo => Path.Combine(Path.GetDirectoryName(Engine().runner), "ai_solo.py");

    public ProcessStartInfo AiStartInfo(string requestDir) => AiPsi(new[] { "ai", Path.GetFullPath(requestDir) });

    /// `python ai_solo.py report <jobdir> <rid>` on the product's engine.
    public ProcessStartInfo ReportStartInfo(string jobDir, string rid) {
        // AiPsi sets neither CALSAVEL_CASES nor CALSAVEL_RUN, so the report adds both. The cases
        // folder comes from SoloReportPath.CasesFor for this job.
        var psi = AiPsi(new[] { "report", Path.GetFullPath(jobDir), rid });
        psi.Environment["CALSAVEL_CASES"] = SoloReportPath.CasesFor(jobDir, SoloPaths.Under("cases"));
        psi.Environment["CALSAVEL_RUN"] = SoloPaths.Under("run");
        return psi;
    }

    private ProcessStartInfo AiPsi(params string[] args) {
        var (py, _) = Engine();
        var psi = new ProcessStartInfo(py) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = SoloPaths.Home,
        };
        // "-X utf8" comes before the script path so that Python applies it, and the subcommand and
        // its paths follow.
        foreach (var a in new[] { "-X", "utf8", AiSolo }.Concat(args)) psi.ArgumentList.Add(a);
        // Removed before SoloLicence.AiEnvironment runs, for the same reason as in
        // GuardRunner.AiStartInfo.
        foreach (var v in new[] { "ANTHROPIC_API_KEY", "CALSAVEL_TOKEN" }) psi.Environment.Remove(v);
        SoloLicence.AiEnvironment(psi.Environment, true);
        psi.Environment["CALSAVEL_SOLO_WORK"] = SoloPaths.Home;
        psi.Environment["CALSAVEL_AI_SPEND"] = SoloPaths.Under("ai", "spend.jsonl");
        psi.Environment["CALSAVEL_JOBS"] = SoloPaths.Jobs;
        psi.Environment["CALSAVEL_ENGINE"] = "native";
        foreach (var (key, v) in new (string, string)[] { ("openfoam", "CALSAVEL_OPENFOAM"), ("paraview", "CALSAVEL_PVPYTHON"), ("msmpi", "MSMPI_BIN") }) {
            var raw = Part(key); if (raw != null) psi.Environment[v] = raw.TrimEnd('\\');
        }
        psi.Environment["PYTHONIOENCODING"] = "utf-8:backslashreplace";
        return psi;
    }

    public IRunHandle StartAi(string requestDir) {
        if (Ui.NoScreen) throw new InvalidOperationException("The product's runner never runs on the development PC (no screen).");
        var p = SoloLaunch.Start(AiStartInfo(requestDir).WithArguments()) ?? throw new InvalidOperationException("The AI's answerer did not start.");
        GuardRunner.Tee(p, Path.Combine(requestDir, "..", Path.GetFileName(requestDir.TrimEnd('\\', '/')) + ".log"));
        return new ProcessRun(p, requestDir, false);
    }

    public IRunHandle StartReport(string jobDir, string rid) {
        if (Ui.NoScreen) throw new InvalidOperationException("The product's runner never runs on the development PC (no screen).");
        var p = SoloLaunch.Start(ReportStartInfo(jobDir, rid).WithArguments()) ?? throw new InvalidOperationException("The report writer did not start.");
        GuardRunner.Tee(p, Path.Combine(jobDir, "reports", rid, "runner.log"));
        // The handle's JobDir is the report's own folder, not the job folder.
        return new ProcessRun(p, Path.Combine(jobDir, "reports", rid), false);
    }
}
