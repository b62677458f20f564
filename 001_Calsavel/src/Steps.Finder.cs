/*
 * Connects the step finder to the Solo window. Each action either forwards to a delegate given at
 * construction or opens one of Solo's windows for the current part. When no part or study is open
 * it refuses with a notice. The part and its view are fetched through functions each time, so the
 * shell follows whatever part the window holds at that moment. Report and Video check for a study
 * first, and Video collects the runs' results before choosing the ones that can be filmed.
 */
using Calsavel.CadShape;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// The finder's shell for Solo: the part, its view and the owning window, plus
/// the step turns and notices the finder asks for.
/// </summary>
public sealed class SoloFindShell : IFinderShell {
    /// <summary>
    /// These are functions, not values: P and view() call them again on each use, so a part opened
    /// after construction is seen.
    /// </summary>
    private readonly Func<IPartModel> part;
    private readonly Func<IPartView> view;
    private readonly IWin32Window owner;
    private readonly Action<int> step;
    private readonly Action<string> say;
    private readonly Action openFile;
    private readonly Action refresh;
    private readonly Action aiStudy;

    public SoloFindShell(Func<IPartModel> part, Func<IPartView> view, IWin32Window owner,
        Action<int> step, Action<string> say, Action openFile, Action refresh, Action aiStudy)
    {
        this.part = part;
        this.view = view;
        this.owner = owner;
        this.step = step;
        this.say = say;
        this.openFile = openFile;
        this.refresh = refresh;
        this.aiStudy = aiStudy;
    }

    private IPartModel P => part();

    /// <summary>
    /// Null when no part is open or the part is not a StepPartModel.
    /// </summary>
    public PartDocument Doc => (P as StepPartModel)?.Doc;

    public void Step(int n) => step(n);

    public void Say(string text) => say(text);

    public void NewStudy()
    {
        if (P == null)
        {
            Say("Open a STEP file first.");
            return;
        }
        SoloWindows.NewStudy(P, view(), owner);
        // Unlike the other delegates, refresh is null-checked, so leaving it null only skips the
        // refresh.
        refresh?.Invoke();
    }

    public void AiStudy() => aiStudy();

    public void Compare()
    {
        if (P != null)
        {
            SoloWindows.OpenCompare(P, view(), owner);
            return;
        }
        Say("Open a STEP file first.");
    }

    public void Settings() => SettingsDialog.Show(null);

    public void Explore() => SoloWindows.OpenExplore(owner);

    public void OpenStep() => openFile();

    public void Report()
    {
        if (!HasStudy("Report"))
        {
            return;
        }
        // Stage 3 is only asked for when a post window already exists after step 6 has been
        // opened.
        step(6);
        if (PostWindow.Current != null)
        {
            PostWindow.ShowStage(3);
        }
    }

    public void Video()
    {
        if (!HasStudy("Video"))
        {
            return;
        }
        PartDocument doc = Doc;
        // Results are collected for each run before the filter below, so the 3D check sees runs
        // whose results were just gathered.
        foreach (RunInfo run in Studies.Runs(doc, null, false))
        {
            Studies.CollectResults(run);
        }
        // Only runs with 3D results can be filmed.
        List<RunInfo> runs = Studies.Runs(doc, null, false)
            .Where(r => PostWindow.View3dOf(r) != null)
            .ToList();
        // With no filmable run the user may jump to step 5 to run the study; either way nothing is
        // filmed this time.
        if (runs.Count == 0)
        {
            if (Ui.Choice("Video", "A video needs a run with 3D results: run the study (5 Run); "
                + "its film can be made here when it has finished.", "Open 5 Run", "Close"))
            {
                step(5);
            }
            return;
        }
        // The studio gets every filmable run, and the last of them is passed again as a separate
        // argument.
        SoloWindows.OpenVideoStudio(P, view(), owner, runs, runs[runs.Count - 1]);
    }

    /// <summary>
    /// Checks in order: a part must be open, then it must have at least one study. Each refusal
    /// says why, and the second names the action.
    /// </summary>
    private bool HasStudy(string what)
    {
        if (P == null)
        {
            Say("Open a STEP file first.");
            return false;
        }
        if (P.Studies.Count == 0)
        {
            Say(what + ": this part has no study yet: start one with New study.");
            return false;
        }
        return true;
    }
}

/// <summary>One entry of a row's menu.</summary>
public sealed class RowMenuItem {
    public string Label { get; init; }
    public string Tip { get; init; }
    public Action Do { get; init; }
}
