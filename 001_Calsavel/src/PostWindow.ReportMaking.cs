using System.Linq.Expressions;
using System.Diagnostics;
using System.Text.Json;
using Calsavel.CadShape;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    private void ShowSaveTo()
    {
        UserSettings cfg = UserSettings.Load();
        bool isDown = cfg.ReportDir == Ui.Downloads;
        saveTo.Text =
        isDown
        ? "Downloads"
        : System.IO.Path.GetFileName(cfg.ReportDir.TrimEnd('\\'));
        tip.SetToolTip(saveTo, cfg.ReportDir);
        backToDl.Visible = !isDown;
    }
    private void Chip()
    {
        int warn = 0;
        string first = null;
        int alarm = 0;          // of the warnings, those that say the AI review found a problem
        void Count(Control p)
        {
            foreach (Control c in p.Controls)
            {
                if (c is Label l)
                {
                    string t = l.Text.TrimStart();
                    if (t.StartsWith("⚠") || t.StartsWith("•"))
                    {
                        warn++;
                        if (t.StartsWith("⚠")) alarm++;
                        // Keeps the first marked label found, in control order, with its marks and
                        // spaces stripped.
                        if (first == null) first = t.TrimStart('⚠', '•', ' ');
                    }
                }
                if (c.HasChildren) Count(c);
            }
        }
        try
        {
            // Counting failures are ignored; the counts then stay at what was reached.
            if (aiRev.Visible || aiRev.Controls.Count > 0) Count(aiRev);
        }
        catch { }
        // Colours are compared by ARGB value because Color equality also compares how the colour
        // was made, not just its value.
        bool green = chipBack.ToArgb() == Color.FromArgb(232, 245, 233).ToArgb();
        // When the review raises an alarm the ✓ no longer fits the line, so it is dropped.
        string chipIcon = alarm > 0 && chipText.StartsWith("✓ ") ? chipText.Substring(2) : chipText;
        if (alarm > 0)
        {
            chipIcon = chipIcon.Replace("Good enough for engineering use",
                "Settled, not yet checked");
        }
        // With 2 warnings, one of them an alarm, the line ends in " · ⚠ 2 to check ›".
        verdictLine.Text = chipKey + chipIcon + (warn > 0 ? $" · {(alarm > 0 ? "⚠ " : "")}{warn} to check ›" : "");
        alarmLine.Text = alarm > 0 ? "⚠ The AI review asks you to check: " + first + " ›" : "";
        alarmLine.Visible = alarm > 0;
        // When the reviewer raises an alarm, the main sentence is rewritten to
        // say the result is settled once the point below is checked, in amber.
        try
        {
            if (alarm > 0
            && verdict.Text.StartsWith("Good enough for engineering use."))
            {
                verdict.Text =
                "Settled well enough for engineering use, once the point below is checked."
                + verdict.Text.Substring("Good enough for engineering use.".Length);
                verdict.BackColor = Color.FromArgb(0xFF, 0xF3, 0xE0);
                verdict.ForeColor = Color.FromArgb(0x7A, 0x45, 0x00);   // the amber this product uses for "check this"
            }
        }
        catch { }
        // A green line with an alarm from the reviewer turns amber too.
        verdictLine.BackColor = alarm > 0 && green ? Color.FromArgb(0xFF, 0xF3, 0xE0) : chipBack;
        verdictLine.ForeColor = alarm > 0 && green ? Color.FromArgb(0x7A, 0x45, 0x00) : chipFore;
        verdictLine.Visible = verdictLine.Text.Length > 0;
        if (verdictLine.Parent is FlowLayoutPanel fp)
            SoloChip.Fit(verdictLine, fp, fp.Parent);
        else
            verdictLine.Width = Math.Min(Ui.Px(600), TextRenderer.MeasureText(verdictLine.Text, verdictLine.Font).Width + verdictLine.Padding.Horizontal + Ui.Px(warn > 0 ? RowAt100 : 8));
        // The same words again for screen readers and the tooltip.
        verdictLine.AccessibleDescription =
        verdictLine.Text;
        // The line text is added only when it differs from chipTip, so the tooltip does not say
        // the same thing twice.
        tip.SetToolTip(verdictLine, (verdictLine.Text != chipTip ? verdictLine.Text + "\n\n" : "")
        + chipTip
        + (warn > 0 ? $"\n\nThe AI review asks you to check {warn} thing{(warn > 1 ? "s" : "")}: {first}" : "")
        + "\n\nClick for the result and its checks.");
    }
  static int MinMade
    {
        get => Ui.Px(220);
    }
    private List<string> Presets()
    {
        return chipButtons.Where(b => b.Checked && b.Text != "Standard report")
                          .Select(b => (string)b.Tag).ToList();
    }

    static string RequestText(JsonElement rq)
    {
        // Anything but a JSON object gives an empty request text.
        if (rq.ValueKind != JsonValueKind.Object) return "";
        List<string> said = new List<string>();
        if (rq.TryGetProperty("presets", out JsonElement p) && p.ValueKind == JsonValueKind.Array)
            said.AddRange(p.EnumerateArray().Select(x => x.GetString().TrimEnd('.')));
        if (rq.TryGetProperty("brief", out JsonElement b) && b.ValueKind == JsonValueKind.String && b.GetString().Trim().Length > 0)
            said.Add(b.GetString().Trim().TrimEnd('.'));
        return said.Count == 0 ? "" : string.Join(". ", said) + ".";
    }

    int RowW
    {
        // The row width never drops below Ui.Px(120), however narrow the outputs list gets.
        get => Math.Max(Ui.Px(120), outputs.ClientSize.Width - Ui.Px(RowAt100));
    }

    void SetMaking(string dir)
    {
        makingDir = dir;
        // A null folder means nothing is being made.
        bool busy = dir != null;
        UserSettings cfg = UserSettings.Load();
        // @@NATIVE-SLICE-START swerve
        bool aiOn = cfg.AiReports == "yes" && !SoloPlan.IsFree;
        //  @@NATIVE-SLICE-END swerve
        make.Text = busy ? "Stop making" : previousId != null ? "Make it again" : "Make it";
        brief.ReadOnly = busy;
        // @@NATIVE-SLICE-START swerve
        brief.Enabled = aiOn;

        brief.BackColor = busy || !aiOn ? Color.FromArgb(243, 245, 248) : SystemColors.Window;
        //  @@NATIVE-SLICE-END swerve
        // @@NATIVE-SLICE-START swerve
        lang.Enabled = anon.Enabled = aiOn && !busy;
        //  @@NATIVE-SLICE-END swerve
        // @@NATIVE-SLICE-START swerve
        foreach (CheckBox b in chipButtons)
        {
            // While idle, a preset is open when AI reports are on, when its tag mentions video, or
            // when SoloFree allows it by its text.
            b.Enabled = !busy && (aiOn || ((string)b.Tag).Contains("video") || SoloFree.OpenOnFree(b.Text));
            b.ForeColor = b.Enabled ? Card.Ink : Color.Silver;
        }

        //  @@NATIVE-SLICE-END swerve
        foreach (var f in formats) f.Value.Enabled = !busy;
        // @@NATIVE-SLICE-START swerve
        noVideo.Visible = false;
        // @@NATIVE-SLICE-END swerve
        if (chipsRef != null && chipsRef.Visible == busy)
        {
            chipsRef.Visible = !busy;
            chipsRef.Parent?.PerformLayout();
        }
    }
    bool InternalFlow
    {
        get
        {
            // The flow type is analysed once and cached for this window.
            internalFlow ??= Study.Analyse(doc).Type == FlowType.Internal;
            return internalFlow.Value;
        }
    }

    void StopMaking()
    {
        string dir = makingDir;
        if (dir == null) return;
        if (!Ui.Confirm("stop making",
        "Stop and discard this report? Files already made will be deleted.", "Stop", "Keep making", this)) return;
        DiscardRequest(dir);
        // The answer state belongs to the discarded request, so it is dropped with it.
        if (answerDir == dir) { answerDir = null; answerBox = null; }
        SetMaking(null);
        aiNote.Text = "Stopped and discarded. Your request is still here: change it or click Make it.";
        ListOutputs();
    }

    static void DiscardRequest(string dir)
    {
        // The cancel marker is written before anything is deleted, so if the folder delete fails
        // the folder still carries it and PendingRequest skips it.
        try { Disk.WriteAllText(System.IO.Path.Combine(dir, "cancel"), $"stop making · {System.Environment.MachineName} · {DateTime.UtcNow:u}\n"); }
        catch { }
        try
        {
            string made = System.IO.Path.Combine(dir, "copied.txt");
            if (System.IO.File.Exists(made))
            {
                string dest = System.IO.File.ReadAllText(made).Trim();
                // The copy named in copied.txt is deleted first, because that file sits inside the
                // request folder and is gone once the folder below is deleted.
                if (System.IO.Directory.Exists(dest)) System.IO.Directory.Delete(dest, true);
            }
        }
        catch (Exception x) { Log.Write("stop making: copy: " + x.Message); }
        try { System.IO.Directory.Delete(dir, true); }
        catch (Exception x) { Log.Write("stop making: " + x.Message + " (the watcher removes it)"); }
        Log.Write("stop making: " + dir);
    }

  private string PendingRequest()
    {
        string root = run == null ? "" : SoloReportsRoot();
        if (run == null || !System.IO.Directory.Exists(root)) return null;
        // Folders are tried from the last name in ordinal order backwards; the first one that is
        // not built, not cancelled and not ended is returned.
        foreach (string d in System.IO.Directory.GetDirectories(root).OrderByDescending(x => x, StringComparer.Ordinal))
        {
            if (System.IO.File.Exists(System.IO.Path.Combine(d, "copied.txt"))) continue;   // this report is built
            if (System.IO.File.Exists(System.IO.Path.Combine(d, "cancel"))) continue;       // taken back before it was read
            // A job that already ended is not this report waiting to be collected, even though its request file is still sitting there.
            string state = null;
            // A missing or unreadable status.json leaves state null, so the folder counts as
            // waiting.
            try { using var st = JsonDocument.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(d, "status.json"))); state = st.RootElement.TryGetProperty("status", out JsonElement sv) ? sv.GetString() : null; } catch { /* no status yet: this job is the one in flight */ }
            if (state == "done" || state == "failed") continue;
            return d;
        }
        return null;
    }

    // A run whose run.json carries `example: true`, or a single run whose results sit in the installed examples folder.
    internal static bool ShippedExampleRun(RunInfo r)
    {
        if (r == null) return false;
        try
        {
            string rj = System.IO.Path.Combine(r.RunFolder ?? "", "run.json");
            if (!string.IsNullOrEmpty(r.RunFolder) && System.IO.File.Exists(rj))
            {
                using var d = JsonDocument.Parse(System.IO.File.ReadAllText(rj));
                if (d.RootElement.TryGetProperty("example", out JsonElement ex) && ex.ValueKind == JsonValueKind.True) return true;
            }
        }
        catch { }
        // Without the run.json flag, only a single run is checked against the installed examples
        // path.
        if (r.N == 1)
        {
            string rd = Studies.ResultsDir(r) ?? "";
            return rd.IndexOf("\\Calsavel\\examples\\", StringComparison.OrdinalIgnoreCase) >= 0;   // installed: results only
        }
        return false;
    }

    void Load(string jobFolder)
    {
    var sw = Stopwatch.StartNew();
        // Results are collected before runs are listed, so runs whose summary.json was just
        // collected pass the filter below.
        foreach (var sr in Studies.Runs(doc, null, false)) Studies.CollectResults(sr);
    var tCollect = sw.ElapsedMilliseconds;
        runs = Studies.Runs(doc, null, false).Where(r => System.IO.File.Exists(System.IO.Path.Combine(Studies.ResultsDir(r) ?? "", "summary.json"))).ToList();
        loadTimes = $"collect {tCollect} · runs {sw.ElapsedMilliseconds - tCollect}";
        // The list is refilled with rebuilding set, so its selection changes switch nothing.
        rebuilding = true;
        picker.Items.Clear();
        foreach (var r in runs) picker.Items.Add(r.Label + " · " + (ShippedExampleRun(r) ? "solved for the example" : RunWindow.Pretty(System.IO.Path.GetFileName(r.JobFolder ?? "")).Split(" · ").LastOrDefault()));
        // The requested job folder wins, matched without regard to case; otherwise the last run
        // with results opens.
        RunInfo open = runs.FirstOrDefault(r => jobFolder != null && string.Equals(r.JobFolder, jobFolder, StringComparison.OrdinalIgnoreCase))
                    ?? runs.LastOrDefault();
        if (open != null) picker.SelectedIndex = runs.IndexOf(open);
        rebuilding = false;
        if (open == null) { head.Text = "No finished run with results in this study yet."; return; }
        // Showing is skipped when the run is already the one on screen.
        if (!ReferenceEquals(run, open)) Show(open);
    }

    /// <summary>Conclusive, or the one-line reason it is not — read from the run's own summary.json.
    /// Empty when the summary is missing, unreadable or carries no grade.</summary>
    internal static string Grade(string dir)
    {
        try { using var d = JsonDocument.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "summary.json")));
            // A run stopped in the start-up says so before any level or grade.
            bool cavWarn = d.RootElement.TryGetProperty("cavitation", out var cv)
                        && cv.ValueKind == JsonValueKind.Object
                        && cv.TryGetProperty("level", out var cvl) && cvl.ValueKind == JsonValueKind.String
                        && cvl.GetString() == "warn";
            // A run stopped in the start-up reports that before any precision level or grade.
            if (d.RootElement.TryGetProperty("convergence", out var cvq)
             && SoloVerdict.StoppedInStartup(cvq) == true) return " · stopped in the start-up";
            // @@NATIVE-SLICE-START swerve
            // Runs that write a precision level are graded by it; with a
            // cavitation warning a good or trend-level result reads as a
            // rough guide only.
            if (d.RootElement.TryGetProperty("convergence", out var rc)
             && rc.TryGetProperty("precision", out var pr) && pr.TryGetProperty("level", out var prl))
                return (cavWarn && (prl.GetString() == "good" || prl.GetString() == "trends")
                        ? " · a rough guide only: cavitation"
                        : prl.GetString() switch { "good" => " · good enough for engineering use",
                                                   "trends" => " · usable for trends", _ => " · not settled yet" });
            //  @@NATIVE-SLICE-END swerve
            if (d.RootElement.TryGetProperty("convergence", out var c) && c.TryGetProperty("grade", out var g))
                return g.GetString() switch { "converged" => " · converged", "nearly" => " · nearly converged", "not" => " · not converged", "transient" => " · transient", _ => "" };
        } catch { }
        // Missing, unreadable or ungraded summaries all give an empty grade.
        return "";
    }

    string ResDir
    {
        get => Studies.ResultsDir(run);
    }
    private string OutRoot
    {
        get => SoloOutRoot();
    }

    private void Show(RunInfo r)
    {
        // The layout hold is released even when ShowCore throws.
        try { ShowCore(r); }
        finally { SoloLayoutHold.Release(soloHeld); soloHeld = null; }
    }
}
