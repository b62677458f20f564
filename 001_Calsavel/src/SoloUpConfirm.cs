using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// The up axis is confirmed before lift is reported along it. An external-box
/// study whose up came from the importer ("inventor") and that the part does
/// not confirm is asked about before a run; a run sent without confirmation
/// gets a marker file, and its lift lines say the axis was assumed.
/// </summary>
public static class SoloUpConfirm
{
    /// <summary>The run's marker file: the assumed axis and whether it was confirmed.</summary>
    public const string RunMarker = "solo_up.json";

    /// <summary>The id of the assumption in the Problems list.</summary>
    public const string AssumptionId = "boundary.up_assumed";

    /// <summary>Whether the study would report lift along an up nobody confirmed: an external-box study whose up came from the importer and that the part does not confirm.</summary>
    public static bool Needed(Study? st) =>
        st != null && st.Type == FlowType.ExternalBox && st.UpSource == "inventor" && !PartConfirmed(st);

    /// <summary>Whether the part itself holds the study's up axis as chosen by the user.</summary>
    public static bool PartConfirmed(Study? st)
    {
        try
        {
            // Both must hold: a user-chosen part axis that differs from the study's axis does not
            // confirm the study.
            return st?.Doc?.Part is { } p && p.UpSource == "user" && p.UpAxis == st.UpAxis;
        }
        catch { return false; }
    }

    /// <summary>Sets the user's chosen axis on the part when it differs.</summary>
    public static void PartTakes(PartDocument doc, string axis)
    {
        try
        {
            // An empty axis is ignored; an axis the user already set is not set again, so the part
            // is not touched needlessly.
            if (doc?.Part is { } p && !string.IsNullOrEmpty(axis) && (p.UpAxis != axis || p.UpSource != "user"))
                p.SetUp(axis, "user");
        }
        catch (Exception e) { Log.Write("up for the part: " + e.Message); }
    }

    /// <summary>
    /// Before a run starts: ask, when the study would report lift along an
    /// axis nobody confirmed. Confirm sets the axis; Change… hands over to the
    /// caller; anything else cancels the run. Returns whether the run may start.
    /// </summary>
    public static bool AskBeforeRun(PartDocument doc, Action? change, System.Windows.Forms.IWin32Window? owner = null)
    {
        Study st;
        try { st = Study.Analyse(doc); }
        catch (Exception e) { Log.Write("up before the run: " + e.Message); return true; }      // no question, no block
        if (!Needed(st)) return true;

        var ax = Pretty(st.UpAxis);
        // Answer 0 is Confirm and 1 is Change…; any other answer, such as closing the question,
        // falls through to cancel the run.
        var idx = Ui.AskLine("Up direction", RunAskLine(st), null,
            new[] { "Confirm " + ax, "Change…" },
            $"Lift is measured along the up direction and side force square to it and the flow; gravity, when the study has it, pulls against it. Nobody has chosen the up for this study: {ax} is what a STEP file gives when it says nothing. If the part's up is another axis, the lift comes out along the span or the drag, and the pitching moment under another name. Confirm {ax} if it points to the sky when the part is in use; otherwise choose the axis that does (Change…).", owner);
        if (idx == 0)
        {
            // When confirming fails the run does not start, since the axis would still be
            // unconfirmed.
            var err = Confirm(doc);
            if (err != null) { Ui.Notice("Up direction", err, false, owner); return false; }
            return true;
        }
        if (idx == 1)
        {
            // Even after Change… the run does not start; the user sends it again once the axis is
            // chosen, and a failing change is only logged.
            try { change?.Invoke(); }
            catch (Exception e) { Log.Write("up before the run: change: " + e.Message); }
        }
        return false;
    }

    /// <summary>Writes the run's marker when the run is sent with an unconfirmed up (not for a mesh-only run).</summary>
    public static void MarkRun(PartDocument doc, string jobDir, bool meshOnly)
    {
        // An empty job folder would put the marker beside the working directory, so nothing is
        // written.
        if (meshOnly || string.IsNullOrEmpty(jobDir)) return;
        try
        {
            var st = Study.Analyse(doc);
            // A confirmed study leaves no marker at all, which AssumedAtRun reads as nothing
            // assumed.
            if (!Needed(st)) return;
            File.WriteAllText(Path.Combine(jobDir, RunMarker),
                new JsonObject { ["axis"] = st.UpAxis, ["confirmed"] = false, ["line"] = LiftLine(st.UpAxis) }.ToJsonString());
        }
        catch (Exception e) { Log.Write("up of the run: " + e.Message); }
    }

    /// <summary>The axis the run's marker says was assumed, or null when there is no marker or it was confirmed.</summary>
    public static string? AssumedAtRun(string? jobFolder)
    {
        try
        {
            var p = string.IsNullOrEmpty(jobFolder) ? null : Path.Combine(jobFolder, RunMarker);
            if (p == null || !File.Exists(p)) return null;
            var j = JsonNode.Parse(File.ReadAllText(p));
            // Only an explicit boolean false yields an axis; a missing or non-boolean "confirmed"
            // gives null. A missing "axis" falls back to "+Z", as Pretty does.
            return j?["confirmed"] is JsonValue v && v.TryGetValue<bool>(out var c) && !c ? (string?)j?["axis"] ?? "+Z" : null;
        }
        catch { return null; }
    }

    /// <summary>The one sentence the run's marker, its summary and the Problems list say.</summary>
    public static string LiftLine(string axis) =>
        "Lift and the moments' names (pitch, yaw, roll) rest on up " + Pretty(axis) + ", assumed, not confirmed, when this run was sent: confirm Up and run again.";

    /// <summary>The axis assumed at run time, unless the open study has since chosen or confirmed that same axis.</summary>
    public static string? StillAssumed(string? jobFolder, PartDocument? doc)
    {
        var ax = AssumedAtRun(jobFolder);
        if (ax == null) return null;
        try
        {
            var now = doc == null ? null : Study.Analyse(doc);
            // Cleared only when the same axis is now chosen or confirmed; a different axis now
            // still leaves this run's lift on the old one.
            if (now != null && now.UpAxis == ax && (now.UpSource == "chosen" || PartConfirmed(now))) return null;
        }
        catch (Exception e) { Log.Write("up of the run, now: " + e.Message); }
        // When the study cannot be analysed, the assumption stays shown rather than hidden.
        return ax;
    }

    /// <summary>The assumption as a Problems entry; null when there is no assumed axis.</summary>
    public static Assumption? AssumptionOf(string? axis) => axis == null ? null : new()
    {
        Id = AssumptionId, Category = "boundary", Weight = "may_change",
        Text = LiftLine(axis), What = "up direction", Is = Pretty(axis),
        Source = "default", Action = "open:boundaries", Index = -1,
    };

    /// <summary>The question's headline line.</summary>
    public static string RunAskLine(Study st) =>
        "Up is " + Pretty(st.UpAxis) + " by assumption: lift is measured along it.";

    /// <summary>Whether an open document's study needs the up confirmed; false when it cannot be analysed.</summary>
    public static bool Needed(PartDocument? doc)
    {
        try { return doc != null && Needed(Study.Analyse(doc)); }
        catch (Exception e) { Log.Write("up to confirm: " + e.Message); return false; }
    }

    /// <summary>The up row's suffix.</summary>
    public static string RowWords(Study st) => Needed(st) ? " (assumed: confirm)" : " (chosen)";

    /// <summary>The axis for display: a real minus sign for the hyphen, "+Z" when none.</summary>
    public static string Pretty(string? axis) => (axis ?? "+Z").Replace("-", "−");

    /// <summary>The picker's line about an assumed up.</summary>
    public static string Line(Study st) =>
        "Up = " + Pretty(st.UpAxis) + " is assumed, not confirmed: lift is measured along it and gravity pulls against it. Confirm it, or choose another axis (the top bar's Up: does the same).";

    /// <summary>The report's note about an assumed up; null when nothing needs confirming.</summary>
    public static string? RunLine(Study st)
    {
        if (!Needed(st)) return null;
        return "Up = " + Pretty(st.UpAxis) +
               " is assumed, not confirmed: lift is measured along it. Confirm it in the top bar's Up: picker or in 2 Boundaries.";
    }

    /// <summary>Confirm pressed: chooses the study's current up axis for the part; returns an error text or null.</summary>
    public static string? Confirm(PartDocument doc)
    {
        // Checked before Analyse, so without a part the user gets words instead of an exception.
        if (doc?.Part == null) return "Open a STEP file first.";
        var st = Study.Analyse(doc);
        return ShellState.ChooseUp(doc.Part, st.UpAxis);
    }
}
