using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;

namespace Calsavel;

/// <summary>File I/O on the user's folders, which may be synced or on a network and answer
/// slowly: whether a folder answers is probed with a timeout in one place instead of at each
/// call site, and writes retry briefly on a lock and go through a temp file, so a reader never
/// sees half a file.</summary>
internal static class Disk
{
    // One probe per distinct folder, shared by every caller, each on its own thread: a folder
    // answered a moment ago is answered from the cache without a thread; a folder asked about
    // afresh is waited on for at most the caller's wait (the UI thread also within the shared
    // budget below); a stall puts a folder on sixty seconds' cooling off for the UI thread.
    const int Tries = 10;
    const double StallS = 1.0,        // a probe still unanswered after this is a stall
                 FreshS = 2.0;        // an answered folder is trusted this long
    // At most MaxRunning probes run at once, and the UI thread waits at most BudgetMs in all
    // each BudgetWindow, so a scan of many slow folders cannot freeze it.
    static int running;
    const int MaxRunning = 16;
    static DateTime budgetFrom; static long budgetUsed;
    const long BudgetMs = 300;

    /// <summary>Where Calsavel may keep its OWN folders: SoloPaths's placement.</summary>
    public static string MineUnlessSynced(string sub) => SoloPaths.Under(sub);
    static readonly object budgetLock = new();

    /// <summary>True when the folder answered. False while it is stalled or still on its way;
    /// the caller asks again later.</summary>
    public static bool Answers(string folder, int firstWaitMs = 1500)
    {
        // An empty folder name counts as answering.
        if (string.IsNullOrEmpty(folder)) return true;
        var now = DateTime.UtcNow;
        var p = probes.GetOrAdd(folder, _ => new Probe());

        Task done;
        int waitMs;             // decided under the lock, applied after: a wait holding the
                                // probe's lock would stall every thread asking about that folder
        lock (p)
        {
            bool inFlight = p.Run != null && !p.Run.IsCompleted;
            // A background thread ignores the cooling off and falls through to a normal wait.
            if (now - p.LastStall < TimeSpan.FromSeconds(60)
                && !Thread.CurrentThread.IsBackground)   // background work may wait it out per item
            {
                // recently stalled: don't wait at all. A stall stays a stall while the folder is
                // slow, and the caller's own loop decides how often to retry.
                if (!inFlight && now - p.Done < TimeSpan.FromSeconds(2) && p.LastS < 0.25)
                    return p.Ok;     // just checked OK, no point re-listing the folder again
                // A fresh probe is still started in the background, so a later call can see the
                // folder answer again.
                if (!inFlight) { p.Started = now; p.Run = Start(folder, p); }
                return false;
            }
            if (inFlight)
            {
                // A probe in flight longer than StallS marks a stall. It is logged once, and again
                // only after Check has reported the folder answering.
                if (now - p.Started > TimeSpan.FromSeconds(StallS)) { p.LastStall = now; if (!p.Logged) { p.Logged = true; try { Log.Write("folder not answering (cloud sync or network?): " + folder + " · Calsavel goes on and reads it again once it answers"); } catch { } } return false; }
            }
            else if (p.Run != null && now - p.Done < TimeSpan.FromSeconds(FreshS))
                return p.Ok;
            else
            {
                // When too many probes are running, none is started and the caller asks again
                // later.
                if (Volatile.Read(ref running) >= MaxRunning) return false;  // the budget took it
                p.Started = now; p.Run = Start(folder, p);
            }
            done = p.Run!;
            // Done is set only after a probe has finished, so a folder that has answered before
            // gets at most 300 ms.
            if (p.Done != default) firstWaitMs = Math.Min(firstWaitMs, 300);  // a proven folder gets the quick look
        }
        // waited OUTSIDE the lock. The UI thread waits only what is left of the shared
        // budget; a background worker may wait its whole firstWaitMs.
        waitMs = Thread.CurrentThread.IsBackground ? firstWaitMs : Budget(firstWaitMs);
        // With the UI budget used up, the call returns false without waiting.
        if (waitMs <= 0) return false;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        bool answered; try { answered = done.Wait(waitMs); } catch { answered = false; }
        Spent(sw.ElapsedMilliseconds);
        if (!answered) return false;
        // Ok is written by Check under this lock.
        lock (p) return p.Ok;
    }
    // the span, in seconds, that the UI thread's budget counts over
    const double BudgetWindow = 1.0;
    static int Budget(int want)
    {
        lock (budgetLock)
        {
            var now = DateTime.UtcNow;
            if (now - budgetFrom >= TimeSpan.FromSeconds(BudgetWindow)) { budgetFrom = now; budgetUsed = 0; }
            // For example, with 220 ms used and 1500 wanted, the UI thread may wait 80 ms. If
            // waits overshoot past 300, the result is negative and the call returns false.
            return (int)Math.Min(want, BudgetMs - budgetUsed);
        }
    }
    static void Spent(long ms) { lock (budgetLock) budgetUsed += ms; }

    static readonly ConcurrentDictionary<string, Probe> probes = new(StringComparer.OrdinalIgnoreCase);
    sealed class Probe { public Task? Run; public DateTime Started, Done, LastStall; public double LastS; public bool Ok, Logged; }
    static Task Start(string folder, Probe p)
    {
        // Continuations are kept off the probe thread.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Interlocked.Increment(ref running);
        // A background thread of its own: a stalled read holds only that thread and does not keep
        // the process alive on exit.
        new Thread(() =>
        {
            try { Check(folder, p); }
            finally { Interlocked.Decrement(ref running); tcs.TrySetResult(true); }
        }) { IsBackground = true, Name = "Calsavel folder check" }.Start();
        return tcs.Task;
    }
    static void Check(string folder, Probe p)
    {
        // One read of the job file, or one look at the folder's entries: what a cloud sync can stall.
        try { var f = Path.Combine(folder, "job.json"); if (File.Exists(f)) { using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); var buf = new byte[64]; s.Read(buf, 0, buf.Length); } else if (Directory.Exists(folder)) { using var e = Directory.EnumerateFileSystemEntries(folder).GetEnumerator(); e.MoveNext(); } } catch { }
        lock (p)
        {
            // Ok means the look finished, whatever it found or threw.
            p.Ok = true; p.Done = DateTime.UtcNow; p.LastS = (p.Done - p.Started).TotalSeconds;   // how long an answer took: a fast one freshens the cache
            // A slow answer still starts the sixty seconds of cooling off.
            if (p.LastS > StallS) p.LastStall = p.Done;
            if (p.Logged) { p.Logged = false; try { Log.Write("folder answers again: " + folder); } catch { } }
        }
    }
    /// <summary>A synced folder can hold a file for a few hundred milliseconds while the sync
    /// lets go; a write or delete that lands in that window throws right when the user acts.
    /// Retry on lock errors only (a genuine failure still throws, after the last attempt).</summary>
    static void Retry(Action a)
    {
        // There are up to ten attempts, sleeping 100, 200, … 900 ms between them (4.5 s in all).
        // The tenth failure is thrown.
        for (int i = 0;; i++)
        {
            try { a(); return; }
            catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException)
                && ex is not FileNotFoundException and not DirectoryNotFoundException && i < 9)
            { Thread.Sleep(100 * (i + 1)); }
        }
    }

    // A file that has to be all-or-nothing (every shared one: a second desk or a restart reads
    // it whole): written to a sibling temp first, then MOVED over the target, so a concurrent
    // reader sees the old file or the new one, never a stream cut between opening and reading.
    // Replacement for "delete then move": the gap where neither name exists is the whole bug.
    static string TempBeside(string path) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".", "~" + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
    static void Replace(string path, Action<string> write)
    {
        var tmp = TempBeside(path);
        // If the write or the move fails, the finally removes the temp file and the exception
        // still propagates.
        try { write(tmp); Retry(() => File.Move(tmp, path, overwrite: true)); }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }
    public static void WriteAllText(string path, string text)            => Replace(path, t => File.WriteAllText(t, text));
    public static void WriteAllText(string path, string text, Encoding enc) => Replace(path, t => File.WriteAllText(t, text, enc));
    public static void WriteAllBytes(string path, byte[] bytes)          => Replace(path, t => File.WriteAllBytes(t, bytes));
    public static void WriteAllLines(string path, IEnumerable<string> lines) => Replace(path, t => File.WriteAllLines(t, lines));
    public static void AppendAllText(string path, string text)           => Retry(() => File.AppendAllText(path, text));
    // Copy without overwriting is an atomic "create this exactly"; with overwrite it goes through
    // the same temp-then-move, so a reader never gets a half-copied zip or an empty file when
    // this runs at exactly that moment.
    public static void Copy(string src, string dst) => Copy(src, dst, false);
    public static void Copy(string src, string dst, bool overwrite)
    {
        // This matches File.Copy, which throws when the target exists and overwrite is not set.
        if (!overwrite && File.Exists(dst)) throw new IOException("The file '" + dst + "' already exists.");
        // The temp name is new each time, so copying onto it with overwrite cannot clash.
        Replace(dst, t => Retry(() => File.Copy(src, t, overwrite: true)));
    }
    public static void Move(string src, string dst)                     => Retry(() => File.Move(src, dst));
    public static void Move(string src, string dst, bool overwrite)     => Retry(() => File.Move(src, dst, overwrite));   // the caller decides overwrite
}
