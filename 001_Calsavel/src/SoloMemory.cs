using System.Linq;
using System.Runtime.InteropServices;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>The run's memory estimate against this PC, and the one decision behind all of
/// its words: fits, slow (part of it on the page file), or refused before it starts. This
/// file only judges an estimate against the machine.</summary>
public static class SoloMemory
{
    /// <summary>Tests: pretend this much RAM / page file.</summary>
    public static double? TestRamGB, TestPageGB;
    public static int? TestCores;

    /// <summary>Set aside for Windows and whatever else is open: a quarter of the RAM, at
    /// least this much.</summary>
    public const double ReserveMinGB = 3;
    public const double ReserveShare = 0.25;
    /// <summary>Paging carries at most half the RAM: the disk is many times slower, so a
    /// run that needs further into it is refused, not left to drag.</summary>
    public const double PageMaxShare = 0.5;

    /// <summary>What a solve on a finished mesh needs, as a share of the meshing peak.</summary>
    public const double SolveShare = 0.5;
    /// <summary>The caution's cause for a level kept below the study's default.</summary>
    public const string ForThisPC = " for this PC";

    /// <summary>
    /// Field order and types must match the Win32 MEMORYSTATUSEX layout that the call fills. Moving
    /// or resizing one field shifts every value read after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemStatus
    {
        public uint Length;
        public uint Load;
        public ulong TotalPhys, AvailPhys, TotalPage, AvailPage, TotalVirtual, AvailVirtual, AvailExt;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemStatus m);

    private static MemStatus Status()
    {
        // The call needs Length set to this struct's own size first. A failed call returns the
        // all-zero default.
        var m = new MemStatus { Length = (uint)Marshal.SizeOf<MemStatus>() };
        // On failure every field is zero, so RamGB falls back to the GC's figure and PageGB reads
        // 0.
        return GlobalMemoryStatusEx(ref m) ? m : default;
    }

    /// <summary>Physical RAM in GB.</summary>
    public static double RamGB
    {
        get
        {
            if (TestRamGB is { } t) return t;
            var s = Status();
            // An all-zero status means the call failed; the GC's view of available memory then
            // stands in for the physical total.
            return s.TotalPhys > 0
                ? s.TotalPhys / (1024.0 * 1024 * 1024)
                : GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024);
        }
    }

    /// <summary>The page file's room beyond the RAM itself, GB: what a run can be allowed
    /// to spill onto the disk (capped elsewhere).</summary>
    public static double PageGB
    {
        get
        {
            if (TestPageGB is { } t) return Math.Max(0, t);
            var s = Status();
            // TotalPage counts the RAM as well, so only the excess is page file; a commit limit at
            // or below the RAM gives 0.
            return s.TotalPage > s.TotalPhys ? (s.TotalPage - s.TotalPhys) / (1024.0 * 1024 * 1024) : 0;
        }
    }

    /// <summary>
    /// Worked figures: 16 GB gives max(3, 4) = 4 GB reserved, so 12 fit. 8 GB gives 3 reserved, so
    /// 5 fit. 2 GB gives 3, clipped to 2, so none fit.
    /// </summary>
    public static double ReserveGB => Math.Min(RamGB, Math.Max(ReserveMinGB, ReserveShare * RamGB));
    public static double FitsGB => Math.Max(0, RamGB - ReserveGB);
    /// <summary>
    /// The page file counts only up to half the RAM. With 16 GB RAM and 10 GB of page file: 12 +
    /// min(10, 8) = 20 GB.
    /// </summary>
    public static double LimitGB => FitsGB + Math.Min(PageGB, PageMaxShare * RamGB);

    public enum Fit { Fits, Slow, Refused }

    /// <summary>What a run draws at its worst: a mesh makes ~2 GB per million cells, a
    /// finished mesh solves in ~1 GB per million.</summary>
    public static double PeakGB(Job.Estimate e, bool onFinishedMesh)
        => e == null ? 0 : onFinishedMesh ? SolveShare * e.MemGB : e.MemGB;

    /// <summary>
    /// Both bounds are inclusive: a peak exactly at FitsGB fits, and one exactly at LimitGB is
    /// slow, not refused.
    /// </summary>
    public static Fit Judge(double peakGB)
    {
        // With a remote solver set, every peak fits, however large.
        if (Job.RemoteSolver() != null) return Fit.Fits;
        if (peakGB <= FitsGB) return Fit.Fits;
        if (peakGB <= LimitGB) return Fit.Slow;
        return Fit.Refused;
    }

    /// <summary>
    /// From 10 GB up the figure is a whole number (12.6 gives "13"). Below that it has one decimal,
    /// floored at 0.1 so a need never reads "0".
    /// </summary>
    private static string Gb(double g) => g >= 10 ? Fmt.F(Math.Round(g), "0") : Fmt.F(Math.Max(0.1, g), "0.#");

    /// <summary>What 4 Mesh should open at: the given level, but never finer than this PC
    /// can run (down the ladder), capped to what the Free plan runs.</summary>
    public static string Suggested(Study st, SimSettings sim, string level = "Standard")
    {
        string pc = ForPc(st, sim, level);
        // The plan cap applies after the memory check, so the result is never finer than the plan
        // allows.
        return SoloFreeCells.Capped(st, sim, pc);
    }

    private static string ForPc(Study st, SimSettings sim, string level)
    {
        level ??= "Standard";
        try
        {
            // Openings studies, studies that are not Ok, and remote runs keep the asked level with
            // no memory check.
            if (st == null || !st.Ok || st.Type == StudyType.Openings || Job.RemoteSolver() != null)
                return level;
            sim ??= new SimSettings();
            if (Judge(Job.Make(st, sim, level, false).MemGB) == Fit.Fits) return level;
            // When no coarser level fits, this falls back to Draft without checking it. The
            // run-time refusal is what stops a Draft that still does not fit.
            return LevelThatFits(st, sim, level) ?? "Draft";
        }
        catch (Exception e) { Log.Write("memory: suggestion: " + e.Message); return level; }
    }

    // The study's confirmed level (capped to the plan), else the memory suggestion.
    public static string Level(PartDocument doc, Study st, SimSettings sim)
    {
        string saved = Store.ReadMeshLevel(doc);                 // the level this study last ran
        // A confirmed saved level is capped to the plan only. It is not checked against memory.
        return saved != null && Store.Confirmed(doc, "mesh") ? SoloFreeCells.Capped(st, sim, saved)
            : Suggested(st, sim, saved ?? "Standard");
    }
    public static string Level(PartDocument doc)
        => doc == null ? "Standard" : Level(doc, Study.Analyse(doc), Store.ReadSim(doc));

    /// <summary>What a zero-argument run will mesh at until the panel says otherwise: the
    /// study's saved level if it is confirmed, otherwise the level this PC can run.</summary>
    public static string FullLevel(PartDocument doc, Study st, SimSettings sim)
    {
        string saved = doc == null ? null : Store.ReadMeshLevel(doc);
        // Unlike Level, a confirmed saved level is returned without the Free plan cap.
        if (saved != null && Store.Confirmed(doc, "mesh")) return saved;
        return ForPc(st, sim, saved ?? "Standard");
    }

    /// <summary>On the Free plan, when the only trouble is that the level is the plan's cap:
    /// the study's confirmed level, or the level this PC can run.</summary>
    public static string KeepLevel(PartDocument doc, string level)
    {
        if (doc == null || level == null || !SoloPlan.IsFree) return level;
        try
        {
            // Only the Free cap's case is undone. A level lowered for this PC's memory stays
            // lowered.
            if (Lowered(doc, level) != " on Free") return level;
            string saved = Store.ReadMeshLevel(doc);
            string keep = saved != null && Store.Confirmed(doc, "mesh") ? saved
                : ForPc(Study.Analyse(doc), Store.ReadSim(doc), saved ?? "Standard");
            Log.Write($"memory: 4 Mesh keeps the study's own level {keep} (Free uses {level})");
            return keep;
        }
        catch (Exception e) { Log.Write("memory: keep level: " + e.Message); return level; }
    }

    /// <summary>How the chosen level sits against the study's own level, as the caution's
    /// cause: " on Free" when it is the Free plan's cap, " for this PC" when it is below the
    /// saved default, "" when it approves.</summary>
    public static string Lowered(PartDocument doc, string level)
    {
        if (doc == null || level == null) return "";
        string saved = Store.ReadMeshLevel(doc);
        bool confirmed = saved != null && Store.Confirmed(doc, "mesh");
        if (SoloPlan.IsFree)
        {
            try
            {
                Study st = Study.Analyse(doc); SimSettings sim = Store.ReadSim(doc);
                string suggested = confirmed ? saved : ForPc(st, sim, saved ?? "Standard");
                // " on Free" needs both: the level differs from the study's suggestion, and it is
                // exactly that suggestion after the plan cap.
                if (level != suggested && level == SoloFreeCells.Capped(st, sim, suggested))
                    return " on Free";
            }
            catch (Exception e) { Log.Write("memory: lowered on Free: " + e.Message); }
        }
        if (confirmed) return "";                                           // the study's saved level approves
        string drop = saved ?? "Standard";
        return level != drop ? ForThisPC : "";                              // kept below the default: for this PC
    }

    public static string LevelThatFits(Study st, SimSettings sim, string level)
    {
        // Only levels strictly coarser than the asked one are tried, finest first. The first that
        // fits wins. The asked level itself is never retried.
        long now = Job.TargetCells(level);
        foreach (var m in Job.Marks.Where(m => m.Cells < now).OrderByDescending(m => m.Cells))
        {
            try
            {
                // A level whose estimate throws is skipped, not taken as fitting.
                if (Judge(Job.Make(st, sim, m.Level, false).MemGB) == Fit.Fits) return m.Level;
            }
            catch (Exception e) { Log.Write("memory: level " + m.Level + ": " + e.Message); }
        }
        return null;
    }

    // The level a refused run asked 4 Mesh to open at, taken once by the next panel build.
    public static string TakeOpenAt(PartDocument doc)
    {
        // Removing the entry makes this a single use, so later panel builds open at their usual
        // level.
        if (doc == null || !openAt.TryGetValue(doc, out string lvl)) return null;
        openAt.Remove(doc);
        return lvl;
    }
    /// <summary>
    /// Weak keys: an entry goes away with its document and never keeps the document alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PartDocument, string>
        openAt = new System.Runtime.CompilerServices.ConditionalWeakTable<PartDocument, string>();

    public static string Warning(Job.Estimate e, bool onFinishedMesh)
    {
        double peak = PeakGB(e, onFinishedMesh);
        // Only Slow gets a warning. Fits needs none, and Refused runs get their refusal instead.
        if (e == null || Judge(peak) != Fit.Slow) return null;
        return $"This run needs about {Gb(peak)} GB of memory and this PC has {Gb(RamGB)} GB: " +
               "part of it goes to the disk, so it may run much slower.";
    }

    /// <summary>A run or a mesh needs a lot more memory than this PC has.</summary>
    public static string RefusalLine(double need, bool meshOnly = false)
        => $"This {(meshOnly ? "mesh" : "run")} needs about {Gb(need)} GB of memory; this PC " +
           $"has {Gb(RamGB)} GB, about {Gb(ReserveGB)} GB of it kept for Windows.";

    /// <summary>Why the estimate is what it is: the figures behind the refusal, who holds the
    /// memory, and where it leaves the study. fits/fitsEst is the offered level or null.</summary>
    public static string Why(Job.Estimate e, bool onFinishedMesh, string fits, Job.Estimate fitsEst, bool meshOnly = false)
    {
        double peak = PeakGB(e, onFinishedMesh);
        string work = meshOnly
            ? $"This mesh has {SoloCells.About(e.Cells)} cells. Meshing takes about 2 GB per " +
              $"million cells, about {Gb(peak)} GB: it is the run's largest need."
            : onFinishedMesh
            ? $"This run solves on a finished mesh of {SoloCells.About(e.Cells)} cells: " +
              $"about 1 GB per million cells, about {Gb(peak)} GB."
            : $"This run makes its mesh first ({SoloCells.About(e.Cells)} cells). Meshing " +
              $"takes about 2 GB per million cells, about {Gb(peak)} GB; " +
              "solving then needs about half.";
        string mem = $"This PC has {Gb(RamGB)} GB of memory. About {Gb(ReserveGB)} GB of it " +
            $"stays with Windows and your other programs" +
            (PageGB > 0.05 ? ", and the page file adds at most " + Gb(Math.Min(PageGB, PageMaxShare * RamGB)) +
                             " GB (memory on the disk, many times slower)" : ", and there is no page file") +
            $": about {Gb(LimitGB)} GB for a run.";
        string offer = fits != null && fitsEst != null
            ? $"{fits} ({SoloCells.About(fitsEst.Cells)} cells, about {Gb(fitsEst.MemGB)} GB) " +
              $"fits: the button opens 4 Mesh at {fits}."
            : "No mesh level fits this PC's memory: choose fewer cells in 4 Mesh.";
        return work + "\n\n" + mem + " A run that needs more stops when the memory runs out, " +
               "after its time.\n\n" + offer + " Or run the study on a PC with more memory.";
    }

    /// <summary>Stops a run or a mesh the PC does not have the memory for; its fix opens
    /// 4 Mesh at the level that fits. No-op for a study that fits.</summary>
    public static void BeforeRun(PartDocument doc, Study st, SimSettings sim,
                                 Job.Estimate e, bool onFinishedMesh, bool meshOnly = false)
    {
        // The fix records the level before switching to page 4, so that panel build can take it.
        // After the refusal is shown, the throw stops the caller.
        if (Refused(doc, st, sim, e, onFinishedMesh, meshOnly, lvl =>
        {
            if (doc != null && lvl != null) openAt.AddOrUpdate(doc, lvl);
            Ui.PendingNav = 4;
        })) throw new Licence.Blocked();
    }

    /// <summary>The refusal's words, log line and fix, without throwing: true when the run
    /// does not fit this PC's memory.</summary>
    public static bool Refused(PartDocument doc, Study st, SimSettings sim,
                                      Job.Estimate e, bool onFinishedMesh, bool meshOnly,
                                      Action<string> fixAt)
    {
        if (e == null || Job.RemoteSolver() != null) return false;
        double peak = PeakGB(e, onFinishedMesh);
        if (Judge(peak) != Fit.Refused) return false;             // does fit: nothing to say
        string fits = null; Job.Estimate fitsEst = null;
        try
        {
            // A quick estimate searches below Draft, not below its own fineness.
            fits = LevelThatFits(st, sim, e.Quick ? "Draft" : e.Fineness);
            if (fits != null)
            {
                // The level found is capped to the plan and estimated again, so the offer's cells
                // and GB describe the level the button opens.
                fits = SoloFreeCells.Capped(st, sim, fits);
                fitsEst = Job.Make(st, sim, fits, false);
            }
        }
        catch (Exception ex) { Log.Write("memory: the level that fits: " + ex.Message); fits = null; }
        Log.Write($"memory: refused: about {peak:0.##} GB needed ({e.Cells} cells, {(onFinishedMesh ? "solve" : "mesh")}), this PC {RamGB:0.##} GB, page file {PageGB:0.##} GB, limit {LimitGB:0.##} GB; fits: {fits ?? "none"}");
        var fixLevel = fits;
        Ui.Refuse("not enough memory", new SoloRefusal.Short
        {
            Line = RefusalLine(peak, meshOnly),
            FixText = fixLevel != null ? "Open 4 Mesh at " + fixLevel : "Open 4 Mesh",
            Fix = () => fixAt?.Invoke(fixLevel),
            Why = Why(e, onFinishedMesh, fits, fitsEst, meshOnly)
        }, null);
        return true;
    }
}
