using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calsavel.Geo;

/// A finding the reader reports about the part or one of its bodies.
public sealed class GeoNote
{
    public string? Code { get; set; }
    public string  Where { get; set; }
    public string  Severity { get; set; }
    public string  Text { get; set; }
    /// <summary>
    /// The reader's own severity wins, then the one passed in, then "error". Notices therefore
    /// default to "notice", and only "error" counts toward HasError.
    /// </summary>
    internal static GeoNote From(JsonNode? n, string? severity = null) => new()
    {
        Code = (string?)n?["code"],
        Where = (string?)n?["where"] ?? "",
        Severity = (string?)n?["severity"] ?? severity ?? "error",
        Text = (string?)n?["text"] ?? "",
    };
}

/// A box with sides that run along the model's axes, in millimetres.
public readonly struct Box3
{
    public readonly double[]? Min, Max;
    public Box3(double[]? min, double[]? max) { Min = min; Max = max; }
    /// <summary>
    /// A default Box3 has a null Min and so is empty. Max is not checked.
    /// </summary>
    public bool IsEmpty => Min == null;
    /// <summary>
    /// For example, min (0,0,0) and max (10,20,5) give (10,20,5). An empty box gives (0,0,0).
    /// </summary>
    public double[] Size => IsEmpty
        ? new double[3]
        : new[] { Max![0] - Min![0], Max![1] - Min![1], Max![2] - Min![2] };

    internal static Box3 From(JsonNode? n)
    {
        // A missing bbox yields the default, empty box.
        if (n == null) return default;
        return new Box3(Vec(n["min_mm"]), Vec(n["max_mm"]));
    }
    internal static double[]? Vec(JsonNode? n)
    {
        if (n is not JsonArray a) return null;
        // Every element is cast to double, so a null or non-numeric entry throws.
        return a.Select(x => (double)x!).ToArray();
    }
}

/// One thing inside the part. A <c>Status</c> of "left_out" means the body is not shown.
public sealed class GeoBody
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public List<GeoNote> Problems { get; set; } = new();
    public double[]? Colour { get; set; }
    public string? Status { get; set; }
    public bool    Solid { get; set; }
    public bool    Closed { get; set; }
    public int     FaceCount { get; set; }
    public double  VolumeMm3 { get; set; }
    public double  AreaMm2 { get; set; }
    public Box3    Box { get; set; }
    public string? Derived { get; set; }

    /// How many solids the reader made out of this body; 0 when the reader does not say.
    public int Solids { get; set; }

    /// How many solids of void were cut out of this body; 0 when the reader does not say.
    public int Voids { get; set; }

    /// When this body is a hollow shell left behind by a void: the id of that void.
    public string? HollowOf { get; set; }

    public bool LeftOut => Status == "left_out";
    public bool HasError => Problems.Any(p => p.Severity == "error");

    public static GeoBody From(JsonNode b)
    {
        // solid, closed, face_count, volume_mm3 and area_mm2 are required. A missing one makes the
        // cast throw.
        var body = new GeoBody
        {
            Id = (string?)b["id"], Name = (string?)b["name"], Colour = Box3.Vec(b["colour"]),
            Status = (string?)b["status"], Solid = (bool)b["solid"]!, Closed = (bool)b["closed"]!,
            FaceCount = (int)b["face_count"]!, VolumeMm3 = (double)b["volume_mm3"]!, AreaMm2 = (double)b["area_mm2"]!,
            Box = Box3.From(b["bbox"]), Derived = (string?)b["derived"],
        };
        // A value that is present but not an integer also gives 0.
        body.Solids = (b["solids"] as JsonValue)?.TryGetValue(out int s) == true ? s : 0;
        body.Voids = (b["voids"] as JsonValue)?.TryGetValue(out int v) == true ? v : 0;
        body.HollowOf = (string?)b["hollow_of"];
        foreach (var p in (b["problems"] as JsonArray) ?? new JsonArray()) body.Problems.Add(GeoNote.From(p));
        return body;
    }
}

/// The part as the reader reports it, with its bodies, findings and timings.
public sealed class GeoPart
{
    public string?        Path { get; set; }
    public string?        Name { get; set; }
    public string?        Unit { get; set; }

    /// SHA-256 of the file, as the reader reports it.
    public string?        Sha256 { get; set; }
    public Box3           Box { get; set; }
    public List<GeoBody>  Bodies { get; set; } = new();
    public List<GeoNote>  Problems { get; set; } = new();
    public List<GeoNote>  Notices { get; set; } = new();
    public Dictionary<string, double> Timings { get; set; } = new();

    /// The bodies that are not left out, in the order the reader lists them.
    public IEnumerable<GeoBody> Shown => Bodies.Where(b => !b.LeftOut);

    public static GeoPart From(JsonObject reply)
    {
        // A reply without a "model" object is reported as an internal problem.
        var m = reply["model"] as JsonObject ?? throw new GeoProblem("internal", "Our geometry reader gave no part.");
        var part = new GeoPart
        {
            Path = (string?)m["path"], Name = (string?)m["name"], Unit = (string?)m["unit"],
            Sha256 = (string?)m["sha256"], Box = Box3.From(m["bbox"]),
        };
        // A null entry in "bodies" throws here.
        foreach (var b in (m["bodies"] as JsonArray) ?? new JsonArray()) part.Bodies.Add(GeoBody.From(b!));
        foreach (var p in (m["problems"] as JsonArray) ?? new JsonArray()) part.Problems.Add(GeoNote.From(p));
        foreach (var n in (m["notices"] as JsonArray) ?? new JsonArray()) part.Notices.Add(GeoNote.From(n, "notice"));
        if (m["timings"] is JsonObject t)
            foreach (var kv in t) part.Timings[kv.Key] = (double)kv.Value!;
        return part;
    }
}

/// <summary>One face of the part, as the reader lists it.</summary>
public sealed class GeoFace
{
    /// The face's id as the reader gives it.
    public string? Id { get; set; }

    /// The group the face belongs to; the face's id when the reader gives no group.
    public string? Group { get; set; }
    public string? Body { get; set; }
    public string? Kind { get; set; }

    /// The name the file writes this face as, when the reader reports one.
    public string? WrittenAs { get; set; }
    public double AreaMm2 { get; set; }
    public double? RadiusMm { get; set; }
    public double[]? Normal { get; set; }
    public double[]? CentroidMm { get; set; }

    /// <summary>
    /// area_mm2 is required and radius_mm is optional. A null entry in "faces" throws.
    /// </summary>
    public static List<GeoFace> ListFrom(JsonObject reply) =>
        ((reply["faces"] as JsonArray) ?? new JsonArray()).Select(f => new GeoFace
        {
            Id = (string?)f!["id"], Body = (string?)f["body"], Kind = (string?)f["kind"],
            AreaMm2 = (double)f["area_mm2"]!, RadiusMm = (double?)f["radius_mm"],
            Normal = Box3.Vec(f["normal"]), CentroidMm = Box3.Vec(f["centroid_mm"]),
            WrittenAs = (string?)f["written_as"],
            Group = (string?)f["group"] ?? (string?)f["id"],
        }).ToList();
}

/// <summary>
/// Talks to Calsavel's geometry reader (stepgeo) in its own process.
///
/// The reader stays running and gets one JSON line per question and answers with one
/// JSON line per answer, strictly one question at a time.
///
/// The reader is not trusted. Dying is handled (the request is answered with a
/// problem and the next one starts a new process); hanging is handled (a deadline).
/// </summary>
public sealed class GeoClient : IDisposable
{
    public string Python { get; }
    public string ServerScript { get; }
    public string? LogPath { get; }

    /// How long a request may take when it passes no timeout of its own.
    public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromMinutes(5);

    public GeoClient(string python, string serverScript, string? logPath = null)
    {
        Python = python ?? throw new ArgumentNullException(nameof(python));
        ServerScript = serverScript ?? throw new ArgumentNullException(nameof(serverScript));
        LogPath = logPath;
    }

    // ---------------------------------------------------------- process management

    private Process? proc;
    private Thread? reader;
    private readonly object gate = new();
    private readonly SemaphoreSlim one = new(1, 1);
    private Pending? pending;
    private long nextId;
    private StreamWriter? log;
    private bool disposed;

    /// How many times the reader has been started. Kept for the tests.
    public int Starts { get; private set; }

    /// The file the geometry reader currently has open (null when none). A reader that
    /// has to be started again reopens it first.
    public string? OpenPath { get; private set; }

    /// The "heal" setting the open part was opened with. True by default; carried across
    /// a restart of the reader along with the path.
    public bool OpenHeal { get; private set; } = true;

    /// Whether the reader's process is running.
    public bool Running
    {
        get { lock (gate) return proc != null && !proc.HasExited; }
    }

    /// Every request that went through <see cref="CallAsync"/> since the record was last
    /// taken, in order, with the op, how long it took in milliseconds, and which thread
    /// asked.
    private readonly List<(string Op, double Ms, int Thread)> calls = new();

    public async Task<JsonObject> CallAsync(string op, JsonObject? args = null,
        IProgress<GeoProgress>? progress = null, CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        if (disposed) throw new ObjectDisposedException(nameof(GeoClient));
        var clock = Stopwatch.StartNew();
        int asker = Environment.CurrentManagedThreadId;
        // One question at a time over a single pipe.
        await one.WaitAsync(ct).ConfigureAwait(false);
        // A caller that had to wait for another request is worth a line in the log.
        if (clock.ElapsedMilliseconds >= 300)
            Log(FormattableString.Invariant($"[GeoClient] {op} waited {clock.ElapsedMilliseconds} ms for the request before it"));
        // If the wait above is cancelled, nothing is released and nothing is recorded.
        try
        {
            bool fresh;
            lock (gate)          // gate guards proc and pending
            {
                fresh = proc == null || proc.HasExited;
                // If StartLocked throws, for example because Python is missing, proc stays null
                // and the next request tries to start it again.
                if (fresh) { if (proc != null) KillLocked("it had ended"); StartLocked(); }
            }
            // A reader that has to be started again does not remember the part it was
            // shown, so it is brought back on that part first.
            if (fresh && OpenPath != null && op != "open" && op != "hello")
            {
                var reopen = new JsonObject { ["path"] = OpenPath, ["heal"] = OpenHeal };
                // The reopen uses the same token and timeout. If it fails, its problem is thrown
                // and the requested op is never sent.
                await SendAsync("open", reopen, null, ct, timeout).ConfigureAwait(false);
            }
            var answer = await SendAsync(op, args, progress, ct, timeout).ConfigureAwait(false);
            // This runs only when the open succeeded, because SendAsync throws otherwise. A failed
            // open keeps the earlier path.
            if (op == "open")
            {
                OpenPath = (string?)args?["path"];
                // A missing or non-boolean "heal" counts as true.
                OpenHeal = (args?["heal"] as JsonValue)?.TryGetValue(out bool h) == true ? h : true;
            }
            return answer;
        }
        finally
        {
            one.Release();
            // Recorded as the request returns, whether or not it answered.
            lock (calls) calls.Add((op, clock.Elapsed.TotalMilliseconds, asker));
        }
    }

    /// Every request the client has made so far, and clears the record. Each is
    /// (op, milliseconds, managed thread id).
    public List<(string Op, double Ms, int Thread)> TakeCalls()
    {
        // The copy and the clear happen under one lock, so no call recorded in between is lost.
        lock (calls) { var all = calls.ToList(); calls.Clear(); return all; }
    }

    /// How many requests have been made since the record was last taken.
    public int CallsSoFar { get { lock (calls) return calls.Count; } }

    private async Task<JsonObject> SendAsync(string op, JsonObject? args,
        IProgress<GeoProgress>? progress, CancellationToken ct, TimeSpan? timeout)
    {
        // Ids keep rising across restarts and include the automatic reopen. A late or stray reply
        // carrying an older id is dropped by ReadLoop.
        var p = new Pending { Id = Interlocked.Increment(ref nextId), Progress = progress };
        var msg = new JsonObject { ["id"] = p.Id, ["op"] = op };
        // Each value is cloned because a JsonNode can have only one parent. Clones also leave the
        // caller's args intact, and CallAsync reads args again after an "open".
        if (args != null) foreach (var kv in args) msg[kv.Key] = kv.Value?.DeepClone();

        Process host;
        // The request is registered before its line is written, so a reply that arrives at once
        // finds it waiting.
        lock (gate) { pending = p; host = proc!; }
        try
        {
            try { await host.StandardInput.WriteLineAsync(msg.ToJsonString()).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ObjectDisposedException)
            {
                lock (gate) KillLocked("could not send");
                throw new GeoProblem("server_ended", "Our geometry reader stopped unexpectedly. We restart it; try again.");
            }

            var limit = timeout ?? DefaultTimeout;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(limit);
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (cts.Token.Register(() => cancelled.TrySetResult(true)))
            {
                // The deadline and the caller's token both complete `cancelled` rather than
                // faulting, so the wait ends either way and only one branch handles both. With
                // RunContinuationsAsynchronously the registration callback does not run this
                // method inline.
                if (await Task.WhenAny(p.Done.Task, cancelled.Task).ConfigureAwait(false) != p.Done.Task)
                {
                    // The answer did not come in time. The reader cannot be trusted to be
                    // still alive, or still busy with the right question — kill it and let
                    // the next request start a clean one.
                    lock (gate) KillLocked(ct.IsCancellationRequested
                        ? $"request {op} cancelled"
                        : FormattableString.Invariant($"request {op} took longer than {limit.TotalSeconds:0} s"));
                    // The caller's own cancellation is reported as OperationCanceledException.
                    // Only the linked deadline becomes a "timeout" problem.
                    if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                    throw new GeoProblem("timeout", $"Reading the part took longer than {Fmt.F(limit.TotalMinutes, "0.#")} minutes, so we stopped. Try again; if it happens again, simplify the part in your CAD.");
                }
            }

            var reply = await p.Done.Task.ConfigureAwait(false);
            // Only a JSON boolean true counts as success. A missing "ok" or a string "true" is a
            // failure.
            if (!(reply["ok"] is JsonValue v && v.TryGetValue(out bool good) && good))
            {
                var err = reply["problem"] as JsonObject;
                throw new GeoProblem((string?)err?["code"] ?? "internal",
                                     (string?)err?["text"] ?? "Our geometry reader gave no answer.");
            }
            return reply;
        }
        catch (GeoProblem g) when (g.Code == "server_ended")
        {
            lock (gate) KillLocked("it ended during a request");
            throw;
        }
        finally
        {
            // This clears only this request's own entry, so a request registered after it is left
            // in place.
            lock (gate) if (pending == p) pending = null;
        }
    }

    private void StartLocked()
    {
        if (!File.Exists(Python))
            throw new GeoProblem("no_python", $"We cannot find Calsavel's Python at \"{Python}\". Repair the installation.");
        if (!File.Exists(ServerScript))
            throw new GeoProblem("no_server", $"We cannot find Calsavel's geometry reader at \"{ServerScript}\". Repair the installation.");

        if (log == null && !string.IsNullOrEmpty(LogPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(LogPath))!);
            log = new StreamWriter(new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
        }

        var si = new ProcessStartInfo(Python)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false),
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(ServerScript))!,
        };
        // -I runs Python isolated from the user's site-packages and does not put the script's
        // folder on sys.path.
        si.ArgumentList.Add("-I");
        si.ArgumentList.Add(ServerScript);
        si.Environment["PYTHONIOENCODING"] = "utf-8";

        var p = new Process { StartInfo = si.WithArguments(), EnableRaisingEvents = true };
        p.Start();
        // Without this, a request line could stay in the buffer and the wait would run into the
        // deadline.
        p.StandardInput.AutoFlush = true;
        // stderr is drained into the log. A redirected stream that nobody reads can fill its pipe
        // and stall the reader.
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) Log(e.Data); };
        p.BeginErrorReadLine();
        proc = p;
        Starts++;
        Log($"[GeoClient] started server pid {p.Id} ({Starts}. start)");

        // The loop is given its own process so that, when it ends, it can tell whether a restart
        // has already replaced it.
        var r = new Thread(() => ReadLoop(p)) { IsBackground = true, Name = "GeoClient reader" };
        reader = r;
        r.Start();
    }

    private void Log(string line)
    {
        // The lock on gate is reentrant, so Log may be called from code that already holds gate,
        // such as KillLocked. Failures to write the log are ignored.
        try { lock (gate) log?.WriteLine(line); } catch { }
    }

    private void ReadLoop(Process p)
    {
        try
        {
            string? line;
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                JsonObject? obj;
                try { obj = JsonNode.Parse(line) as JsonObject; }
                catch (JsonException) { Log($"[GeoClient] not JSON from the server: {line}"); continue; }
                // Valid JSON that is not an object, such as an array or a number, is skipped
                // without a log line.
                if (obj == null) continue;

                Pending? p2; lock (gate) p2 = pending;
                // A reply with no integer id gets null, which never matches a request.
                long? id = (obj["id"] as JsonValue)?.TryGetValue(out long n) == true ? n : null;
                if (p2 == null || id != p2.Id) { Log($"[GeoClient] reply without a waiting request: {line}"); continue; }

                // Progress lines carry the request's id but do not complete it. pct is 0 when
                // absent.
                if (obj.ContainsKey("progress"))
                {
                    string? msg = (string?)obj["progress"];
                    int pct = (obj["pct"] as JsonValue)?.TryGetValue(out int v) == true ? v : 0;
                    try { p2.Progress?.Report(new GeoProgress(msg!, pct)); }
                    catch { }   // progress is display; it never decides whether the work worked
                    continue;
                }
                // TrySetResult ignores a second final reply with the same id.
                p2.Done.TrySetResult(obj);
            }
        }
        catch (Exception ex) { Log($"[GeoClient] reader stopped: {ex.Message}"); }

        // The output ended — the reader died, or finished. Whatever is still waiting
        // gets a problem rather than hanging forever, and a later request starts a
        // fresh reader. Only if this is still the reader we started: restarting may
        // already have replaced it.
        Pending? dying;
        lock (gate) dying = ReferenceEquals(proc, p) ? pending : null;
        // This has no effect when the request was already answered.
        dying?.Done.TrySetException(new GeoProblem("server_ended", "Our geometry reader stopped unexpectedly. We restart it; try again."));
    }

    private void KillLocked(string why)
    {
        var p = proc;
        // proc is cleared before the kill. The dying process's ReadLoop then finds proc changed
        // and leaves `pending` alone, because the request that caused the kill reports its own
        // problem.
        proc = null;
        if (p == null) return;
        Log($"[GeoClient] ending server pid {SafeId(p)}: {why}");
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); }
        catch (Exception ex) { Log($"[GeoClient] kill: {ex.Message}"); }
        // This waits up to 5 s while gate is held, so other users of gate wait too.
        try { p.WaitForExit(5000); } catch { }
        try { p.Dispose(); } catch { }
    }

    private static int SafeId(Process p) { try { return p.Id; } catch { return -1; } }

    // ---------------------------------------------------------------- the API

    /// <summary>The reader's process id, or -1 when it is not running.</summary>
    public int ProcessId
    {
        get { lock (gate) return proc == null ? -1 : SafeId(proc); }
    }

    /// <summary>Kill the reader now, without the proper goodbye. For the tests; the next
    /// request restarts it.</summary>
    internal void KillForTest()
    {
        // proc is left set here. The next request sees HasExited and restarts, and ReadLoop,
        // finding proc unchanged, fails any waiting request with "server_ended".
        lock (gate) { try { proc?.Kill(entireProcessTree: true); } catch { } }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Process? p;
        lock (gate) p = proc;
        if (p != null && !p.HasExited)
        {
            try
            {
                // Requests start at id 1, so id 0 never matches one. Closing stdin also gives the
                // reader end-of-input.
                p.StandardInput.WriteLine("{\"id\":0,\"op\":\"close\"}");
                p.StandardInput.Close();
                // The reader gets 3 s to exit on its own before it is killed.
                if (!p.WaitForExit(3000)) lock (gate) KillLocked("it did not close");
            }
            catch { lock (gate) KillLocked("close failed"); }
        }
        lock (gate)
        {
            // After KillLocked proc is already null; this handles the path where the reader exited
            // by itself.
            try { proc?.Dispose(); } catch { }
            proc = null;
            log?.Dispose(); log = null;
        }
    }

    /// <summary>
    /// Where the embedded Python and the geometry reader are, given the folder the
    /// program runs from. Environment overrides win, for development and for tests.
    /// </summary>
    public static (string Python, string Server) Locate(string? appDir = null)
    {
        appDir ??= AppContext.BaseDirectory;
        var python = Environment.GetEnvironmentVariable("CALSAVEL_PYTHON");
        var server = Environment.GetEnvironmentVariable("CALSAVEL_STEPGEO");

        if (string.IsNullOrEmpty(server))
        {
            var beside = Path.Combine(appDir, "stepgeo", "server.py");
            if (File.Exists(beside)) server = beside;
            else
            {
                // Development layout: look in each folder above for stepgeo/server.py.
                var here = new DirectoryInfo(appDir);
                // The walk stops at the filesystem root, where here becomes null.
                while (here != null && !File.Exists(Path.Combine(here.FullName, "stepgeo", "server.py")))
                    here = here.Parent;
                if (here != null) server = Path.Combine(here.FullName, "stepgeo", "server.py");
            }
        }
        if (string.IsNullOrEmpty(python))
        {
            var beside = Path.Combine(appDir, "python", "python.exe");
            if (File.Exists(beside)) python = beside;
            else
            {
                var venv = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                        "CFD", "standalone-work", "venv", "Scripts", "python.exe");
                if (File.Exists(venv)) python = venv;
            }
        }
        // Either value is null when nothing was found, and the constructor rejects null.
        return (python!, server!);
    }

    private sealed class Pending
    {
        public long Id;
        public IProgress<GeoProgress>? Progress;
        public TaskCompletionSource<JsonObject> Done =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
