using Calsavel.CadShape;

namespace Calsavel;

// The step doors of the main window: a step's window, the step buttons'
// navigation left pending by a closed step window, a tree row's or a face's
// own window, and the state the ticker keeps between passes.
public static partial class SoloWindows
{
    /// <summary>False with CALSAVEL_NO_JOBS=1: the set-up is checked, but no job is sent from this PC.</summary>
    public static bool SendJobs = true;

    // mesh job folders the tick deletes once no run uses them
    static readonly HashSet<string> pendingDiscard = new(StringComparer.OrdinalIgnoreCase);
    // the study folders DeleteOwnFolders may remove, from the last OwnFoldersOf
    static List<string> ownStudyDirs = new();
    static DateTime lastMeshCheck = DateTime.MinValue;
    // folder|status|end: each end of a job is toasted once
    static readonly HashSet<string> toasted = new();

    /// <summary>The quick boundary types of the face menu, with their words.</summary>
    static readonly (Role, string)[] QuickTypes =
    {
        (Role.Inlet, "Inlet…"), (Role.Outlet, "Outlet…"), (Role.Wall, "Wall"), (Role.None, "None…")
    };

    /// <summary>Opens step <paramref name="step"/> (1 to 6) of the active study; the main window shows it as chosen.</summary>
    public static void OpenStepOnly(int step, IPartModel part, IPartView view, IWin32Window owner)
    {
        if (part == null) return;
        try { StepChosen?.Invoke(step); } catch (Exception e) { Log.Write("step chosen: " + e.Message); }
        var row = Ui.PendingRow;
        Ui.PendingRow = null;
        switch (step)
        {
            case 1: if (part.Studies.Count == 0) NewStudy(part, view, owner); else OpenGeometry(part, view, owner); break;   // no study yet: step 1 begins it
            case 2: OpenBoundaries(part, view, owner, row); break;
            case 3: OpenFluid(part, view, owner); break;
            case 4: OpenMesh(part, view, owner); break;
            case 5: OpenRun(part, view, owner); break;
            case 6: OpenResults(part, view, owner); break;
            default: Log.Write("step " + step + ": no such step"); break;
        }
    }

    /// <summary>A step window that closed on a step button ("Next: …", "‹ …") left its target in
    /// Ui.PendingNav: that step opens now, and so on while each leaves the next.</summary>
    public static void RunPendingNav(IPartModel part, IPartView view, IWin32Window owner)
    {
        // at most the six steps in a row, so two windows cannot send each other back and forth forever
        for (int i = 0; i < 6 && Ui.PendingNav is int step && part != null; i++)
        {
            Ui.PendingNav = null;
            if (Busy("step " + step)) { Ui.PendingRow = null; return; }
            OpenStepOnly(step, part, view, owner);
        }
        Ui.PendingNav = null;
    }

    /// <summary>A tree row's own window (double-click or Enter).</summary>
    public static void OpenRow(string key, IPartModel part, IPartView view, IWin32Window owner)
    {
        if (part == null || string.IsNullOrEmpty(key)) return;
        var doc = Bind(part, view, owner);
        if (key == "new") { NewStudy(part, view, owner); return; }
        if (StudyOfRow(key) is { } sid) { MakeActive(part, view, owner, sid); return; }
        // the rows under a study: its steps, its boundaries, its runs, its notes
        var colon = key.IndexOf(':');
        if (colon <= 0) return;
        var study = key.Substring(0, colon);
        if (!Studies.HasAny(doc) || !Studies.All(doc).Any(s => s.Id == study)) return;
        if (Studies.ActiveId(doc) != study) MakeActive(part, view, owner, study);
        var m = System.Text.RegularExpressions.Regex.Match(key, "^[^:]+:step(\\d)$");
        if (m.Success) { OpenStep(int.Parse(m.Groups[1].Value), part, view, owner); return; }
        if (BoundaryOfRow(key) is { } bnd) { OpenBoundaries(part, view, owner, bnd); return; }
        if (key.EndsWith(":untouched") || key.EndsWith(":untouchedslip") || key.Contains(":bnd:")) { OpenStep(2, part, view, owner); return; }
        if (RunOfRow(key) is { } run)
        {
            var r = Studies.Runs(doc, run.sid).FirstOrDefault(x => x.N == run.n);
            if (r == null) { Log.Write("row " + key + ": no such run"); return; }
            OpenResults(part, view, owner, r.JobFolder);
            return;
        }
        // a study's notes and geometry problems belong to 1 Geometry
        if (key.Contains(":notice:") || key.Contains(":geo:")) OpenStep(1, part, view, owner);
    }

    /// <summary>A face double-clicked in the 3D view: 2 Boundaries on its row, or on the face.</summary>
    public static void OpenFace(IPartModel part, IPartView view, IWin32Window owner, string face)
    {
        if (part == null || string.IsNullOrEmpty(face)) return;
        if (Busy("face " + face)) return;
        var doc = Bind(part, view, owner);
        if (!Studies.HasAny(doc)) { Ui.Notice("2 Boundaries", "This part has no Calsavel study yet: start one with New study.", false, owner); return; }
        var row = KeyForFace(part, face);
        OpenBoundaries(part, view, owner, row, row == null ? face : null);
        RunPendingNav(part, view, owner);
    }

    // The doors the drivers open with the part alone: its own view and the main window.
    public static AiStudyWindow OpenAiStudy(IPartModel part) => OpenAiStudy(part, PartViews.Of(part), Ui.Owner);
    public static Form OpenMesh(IPartModel part) => OpenMesh(part, PartViews.Of(part), Ui.Owner);
    public static RunWindow OpenRunStatus(IPartModel part) => OpenRunStatus(part, PartViews.Of(part), Ui.Owner);

    /// <summary>The size the user last gave each Explore window; ExploreRect keeps it.</summary>
    internal static readonly Dictionary<Form, Size> ExploreWant = new();
}
