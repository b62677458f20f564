using System.Drawing;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    /// <summary>The verdict on one row with its actions: "Run longer" when the run only shows trends or
    /// did not settle, and "Why?", which opens the whole verdict in a box below.</summary>
    private Control VerdictRow()
    {
        verdictRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, Ui.Px(4)), AccessibleName = "The verdict's actions" };
        verdictLonger = new Button { Text = "Run longer", AutoSize = true, UseMnemonic = false, AccessibleName = "Run longer", Visible = false, Margin = new Padding(0, 0, Ui.Px(8), 0) };
        Card.AsSecondary(verdictLonger);
        verdictLonger.Click += (_, _) => Guard(() =>
        {
            if (verdictJob != null) Act?.Invoke("run_longer", verdictJob);
        });
        verdictWhy = new LinkLabel { Text = "Why?", AutoSize = true, AccessibleName = "Why? The whole verdict", Margin = new Padding(0, Ui.Px(6), 0, 0) };
        verdictWhy.LinkClicked += (_, _) =>
        {
            verdictOpen = !verdictOpen;
            VerdictFit();
        };
        // The verdict may already sit in another container, and a control can have only one
        // parent.
        try { verdict.Parent?.Controls.Remove(verdict); }
        catch { /* not placed yet */ }
        verdict.Margin = new Padding(0, Ui.Px(6), Ui.Px(8), 0);
        verdictRow.Controls.Add(verdict);
        verdictRow.Controls.Add(verdictLonger);
        verdictRow.Controls.Add(verdictWhy);
        verdictLonger.SizeChanged += (_, _) => VerdictFit();
        verdictWhy.SizeChanged += (_, _) => VerdictFit();
        whyText = new TextBox
        {
            Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(246, 248, 250), ScrollBars = ScrollBars.None,
            TabStop = true, AccessibleName = WhyName, Dock = DockStyle.Fill,
        };
        whyBox = new Panel
        {
            Visible = false, AccessibleName = WhyName, AccessibleRole = AccessibleRole.Pane,
            BackColor = whyText.BackColor, Padding = new Padding(Ui.Px(6)), Margin = new Padding(0, Ui.Px(4), 0, 0),
        };
        whyBox.Controls.Add(whyText);
        // The break after "Why?" puts the why box on a line of its own below.
        verdictRow.SetFlowBreak(verdictWhy, true);
        verdictRow.Controls.Add(whyBox);
        verdict.AutoEllipsis = false;
        verdict.SizeChanged += (_, _) => VerdictFit();
        verdict.FontChanged += (_, _) => VerdictFit();
        verdict.PaddingChanged += (_, _) => VerdictFit();
        verdict.ParentChanged += (_, _) => VerdictFit();   // Mono has no DpiChangedAfterParent: a DPI change comes as FontChanged
        verdictRow.SizeChanged += (_, _) => VerdictFit();
        return verdictRow;
    }

    /// <summary>Shows the verdict in its short form; its tooltip holds the whole of it and the residuals.</summary>
    private void VerdictCompact(string tone, string? job, string? residualTip)
    {
        if (verdictRow == null) return;
        verdictJob = job;
        // A new verdict always starts with the why box closed.
        verdictOpen = false;
        tip.SetToolTip(verdict, verdict.Text + (string.IsNullOrEmpty(residualTip) ? "" : "\n\n" + residualTip));
        // "Run longer" needs a trend or unsettled tone, a job to pass, and someone listening to
        // Act.
        verdictLonger!.Visible = (tone == "trends" || tone == "not") && job != null && Act != null;
        VerdictFit();
    }

    internal (int, int, bool, bool, bool) VerdictForTest =>
        (verdict.Height, OneLine(), verdictOpen, SoloRunFit.Own(verdictLonger) && SoloRunFit.Own(verdictRow), SoloRunFit.Own(verdictWhy));

    internal (Panel?, TextBox?, LinkLabel?) WhyForTest => (whyBox, whyText, verdictWhy);

    internal void VerdictWhyForTest()
    {
        verdictOpen = !verdictOpen;
        VerdictFit();
    }

    internal void VerdictLongerForTest() => verdictLonger?.PerformClick();

    /// <summary>
    /// "Ag" has both a tall and a descending letter, so this is a full line's height.
    /// </summary>
    private int OneLine() => TextRenderer.MeasureText("Ag", verdict.Font).Height + verdict.Padding.Vertical;

    /// <summary>We write the verdict's size, and writing it raises SizeChanged: so a fit that starts while
    /// the last is still running is skipped.</summary>
    private void VerdictFit()
    {
        // VerdictFitNow writes the verdict's size, margin and visibility, and each of those raises
        // handlers that call back here. Without this flag the fit would recurse on itself.
        if (verdictRow == null || verdict.IsDisposed || verdictFitting) return;
        verdictFitting = true;
        // The flag is cleared in finally, so a throwing fit still lets later fits run.
        try { VerdictFitNow(); }
        finally { verdictFitting = false; }
    }

    /// <summary>Sizes the verdict to the room it has: beside its buttons when it fits, on a line of its own
    /// when it does not; shows "Why?" when the text is cut or the box is open.</summary>
    private void VerdictFitNow()
    {
        int room = verdict.MaximumSize.Width > 0
            ? verdict.MaximumSize.Width
            : Math.Max(Ui.Px(200), (verdict.Parent?.ClientSize.Width ?? Ui.Px(300)) - verdict.Margin.Horizontal);
        // The 2 extra pixels keep a measured fit from being cut by rounding.
        int wanted = TextRenderer.MeasureText(verdict.Text ?? "", verdict.Font).Width + verdict.Padding.Horizontal + 2;
        int line = room - verdict.Margin.Horizontal - Ui.Px(20);
        int beside = line - (SoloRunFit.Own(verdictLonger)
            ? verdictLonger!.GetPreferredSize(Size.Empty).Width + verdictLonger.Margin.Horizontal : 0);
        // Whether the text is too long is judged before the room for "Why?" is taken off, so the
        // link's own width never decides that the text is cut.
        bool tooLong = wanted > beside;
        if (tooLong || verdictOpen)
            beside -= verdictWhy!.GetPreferredSize(Size.Empty).Width + verdictWhy.Margin.Horizontal + Ui.Px(4);
        // A flow break after the verdict pushes its buttons to the next line, and the verdict then
        // gets the whole line.
        bool ownLine = tooLong && line > beside;
        // Properties are written only when they differ, because every write raises a layout or
        // SizeChanged and starts another fit.
        if (verdictRow!.GetFlowBreak(verdict) != ownLine) verdictRow.SetFlowBreak(verdict, ownLine);
        if (ownLine) beside = line;
        // The 6 px top margin lines the text up with the buttons beside it. On a line of its own
        // the verdict needs none.
        var margin = new Padding(0, ownLine ? 0 : Ui.Px(6), Ui.Px(8), 0);
        if (verdict.Margin != margin) verdict.Margin = margin;
        if (verdict.AutoSize) verdict.AutoSize = false;
        if (verdict.AutoEllipsis) verdict.AutoEllipsis = false;
        // The width is never under 80 px and never more than the text needs. For example, beside
        // 50 and wanted 300 give 80.
        int width = Math.Max(Ui.Px(80), Math.Min(beside, wanted));
        int height = OneLine();
        // Only this label type can wrap, so only it grows to the height of its wrapped lines. Any
        // other label stays one line high.
        if (verdict is SoloVerdictLabel)
            height = Math.Max(OneLine(), SoloVerdictLabel.Fit(verdict.Text, verdict.Font, width - verdict.Padding.Horizontal).Item1 + verdict.Padding.Vertical);
        var size = new Size(width, height);
        if (verdict.Size != size) verdict.Size = size;
        if (whyBox != null)
        {
            var text = tip.GetToolTip(verdict);
            if (string.IsNullOrEmpty(text)) text = verdict.Text ?? "";
            // \r\n is folded to \n first, so the next step gives one NewLine per break and never a
            // doubled \r.
            text = text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            if (whyText!.Text != text) whyText.Text = text;
            if (verdictOpen)
            {
                int inner = Math.Max(Ui.Px(160), room - whyBox.Padding.Horizontal - whyBox.Margin.Horizontal);
                int textHeight = TextRenderer.MeasureText(text, whyText.Font, new Size(inner - Ui.Px(8), 0),
                    TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + Ui.Px(8);
                // The box grows to at most 14 lines of the verdict's font, and a scrollbar shows
                // past that.
                int most = OneLine() * 14;
                whyText.ScrollBars = textHeight > most ? ScrollBars.Vertical : ScrollBars.None;
                var box = new Size(inner + whyBox.Padding.Horizontal, Math.Min(textHeight, most) + whyBox.Padding.Vertical);
                if (whyBox.Size != box) whyBox.Size = box;
            }
            if (SoloRunFit.Own(whyBox) != verdictOpen) whyBox.Visible = verdictOpen;
        }
        var why = verdictOpen ? "Why? ▾" : "Why?";
        if (verdictWhy!.Text != why) verdictWhy.Text = why;
        bool showWhy = tooLong || verdictOpen;
        // The row hides only when there is no text, no "Run longer" and no "Why?".
        bool showRow = showWhy || SoloRunFit.Own(verdictLonger) || !string.IsNullOrEmpty(verdict.Text);
        if (SoloRunFit.Own(verdictWhy) != showWhy) verdictWhy.Visible = showWhy;
        if (SoloRunFit.Own(verdictRow) != showRow) verdictRow.Visible = showRow;
    }

    /// <summary>The part of a page that is on screen in its column, in the page's own CSS pixels (k is the
    /// device pixels per CSS pixel); null when none of it is.</summary>
    internal static (int upper, int lower)? VisiblePart(int pageTop, int pageHeight, int columnHeight, double k)
    {
        // A zero or negative scale is treated as 1, so the division below stays finite.
        if (k <= 0) k = 1;
        // Worked example: pageTop -150, pageHeight 1000, columnHeight 600 and k 1.5 give top 150
        // and bottom 750. That returns (100, 500). Floor and Ceiling widen the range so
        // part-pixels count as seen.
        int top = Math.Max(0, -pageTop);
        int bottom = Math.Min(pageHeight, columnHeight - pageTop);
        if (bottom <= top) return null;
        return ((int)Math.Floor(top / k), (int)Math.Ceiling(bottom / k));
    }

    private void SoloFit(int cssPx)
    {
        FitQuality(cssPx);
        SoloTellVisible();
    }

    /// <summary>Tells the quality page which part of it is on screen; sent again only when it changes.</summary>
    private void SoloTellVisible()
    {
        try
        {
            var column = resultPage.Controls.OfType<TableLayoutPanel>().FirstOrDefault();
            var view = qualityHost.Controls.OfType<WebView2>().FirstOrDefault();
            if (column == null || view == null || !SoloRunFit.Own(qualityHost)) return;
            int top = 0;
            // Offsets are summed up to the column, giving the view's top inside the scrolled
            // column.
            for (Control? c = view; c != null && c != column; c = c.Parent) top += c.Top;
            // At 96 DPI one device pixel is one CSS pixel.
            var part = VisiblePart(top, view.Height, column.ClientSize.Height, this.DeviceDpi / 96.0);
            // When the page is off screen nothing is sent, so the page keeps the last part it was
            // told.
            if (part is not { } p) return;
            VisiblePartSeen = part;
            // The page function is tested first, so a page that has not defined it yet raises no
            // script error.
            var script = $"window.__lamVisible&&window.__lamVisible({p.Item1},{p.Item2})";
            // The script is remembered only once it is sent. A view whose core is not ready yet
            // gets it again on the next call.
            if (script == visibleSent || view.CoreWebView2 == null) return;
            visibleSent = script;
            _ = view.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch (Exception e) { Log.Write("results page visible part: " + e.Message); }
    }

    private void SoloVisibleWatch(Control column)
    {
        // Scrolling, layout, resizing and the checks section moving can each change which part is
        // on screen.
        if (column is ScrollableControl scroll) scroll.Scroll += (_, _) => SoloTellVisible();
        column.Layout += (_, _) => SoloTellVisible();
        column.SizeChanged += (_, _) => SoloTellVisible();
        if (secs.TryGetValue("checks", out var checks)) checks.Body.LocationChanged += (_, _) => SoloTellVisible();
    }

    /// <summary>
    /// Without a base or a job folder, this is the relative "reports".
    /// </summary>
    private string SoloReportsRoot() => Path.Combine(SoloReports.Base(doc, run, out _) ?? run?.JobFolder ?? "", "reports");

    /// <summary>Where this run's post-processing outputs go.</summary>
    private string SoloOutRoot()
    {
        var root = SoloReports.Base(doc, run, out _);
        // A run whose folders are in another home writes under the project's base and never into
        // the run's own folders.
        if (SoloReports.Elsewhere(run) && root != null) return Path.Combine(root, "post-processing");
        // The run folder is used only when it still exists. Otherwise the job's results folder is
        // used.
        var folder = !string.IsNullOrEmpty(run.RunFolder) && Directory.Exists(run.RunFolder)
            ? run.RunFolder : Path.Combine(run.JobFolder, "results");
        return Path.Combine(folder, "post-processing");
    }

    /// <summary>Where a report goes; when the project has no copy of the run it refuses and says what to do
    /// instead, rather than writing into another Calsavel's home.</summary>
    private string? SoloReportDir(string id)
    {
        var root = SoloReports.Base(doc, run, out var why);
        if (root == null)
        {
            SoloReports.Refuse(doc, why!,
                why!.Contains("another Calsavel home")
                    ? "A report of this run cannot be made here: its results are in another Calsavel home's folder and the project has no copy of them."
                    : "A report of this run cannot be made here: its results are in a folder outside this home and the project has no copy of them.", this);
            return null;
        }
        // The report writer on this PC is asked before anything is done whether it would refuse this folder.
        var probable = SoloRun.Runner.ReportRefusal(root);
        if (probable != null)
        {
            SoloReports.Refuse(doc, "The report writer on this PC would refuse it: " + probable + ".",
                "A report of this run cannot be made in its folder on this PC.", this);
            return null;
        }
        if (SoloReports.Elsewhere(run))
        {
            var line = "Made with the project: " + Path.Combine(root, "reports") +
                " (this run's own folders are in another Calsavel home, which is never written into).";
            // Earlier "Made with the project" notes are replaced rather than stacked. Any other
            // note is kept and the line is added after it.
            aiNote!.Text = string.IsNullOrEmpty(aiNote.Text) || aiNote.Text.StartsWith("Made with the project")
                ? line : aiNote.Text + "\n" + line;
            Log.Write("report: " + line);
        }
        return Path.Combine(root, "reports", id);
    }

    /// <summary>The done note's "from run ..." reads, over a run that is not the project's, that it is not
    /// what the project shows.</summary>
    internal void RunFrameTip(Label? note)
    {
        try
        {
            if (note == null || string.IsNullOrEmpty(note.Text)) return;
            var frame = SoloRunFrame.Differs(run?.JobFolder, ResDir, doc);
            // The tooltip is set only when the note shows the short "from run" text for this same
            // pair of folders.
            if (frame is not { } f || f.run == null || f.now == null || !note.Text.Contains(SoloRunFrame.Short(f.run, f.now))) return;
            var line = SoloRunFrame.Line(f.run, f.now);
            tip.SetToolTip(note, line);
            note.AccessibleDescription = line;
        }
        catch (Exception e) { Log.Write("run frame, tooltip: " + e.Message); }
    }

    internal bool SoloOnReportPage => !IsDisposed && tabs.SelectedIndex == 1;

    /// <summary>Runs the action whenever another page of the window is selected.</summary>
    internal void SoloPageChanged(Action a) => tabs.SelectedIndexChanged += (_, _) => a();

    internal string? SoloMakingWhat()
    {
        if (makingFigures) return "The report's pictures are being made in this window; closing it stops them.";
        return makingDir == null ? null
            : "A report is being made. It goes on without this window; the made report is in the run's reports folder.";
    }

    /// <summary>Whether the study is a flow around the part (an external box).</summary>
    private bool AroundPart { get { try { return Calsavel.Store.ReadFlow(doc)?.Type == FlowType.ExternalBox; } catch { return false; } } }

    private Control BuildMomentRow()
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, Ui.Px(4)) };
        row.Controls.Add(new Label { Text = "Moments about", AutoSize = true, Margin = new Padding(0, Ui.Px(6), Ui.Px(4), 0) });
        row.Controls.Add(mAbout);
        mAbout.Visible = false;
        row.Controls[0].Visible = false; // hidden with the choice it names
        Card.AsSecondary(mCopyF);
        mCopyF.Margin = new Padding(Ui.Px(8), 0, 0, 0);
        row.Controls.Add(mCopyF);
        tip.SetToolTip(mAbout, "The point the pitch, yaw and roll moments are taken about. The centre of gravity is that of " +
            "the part's solid bodies (one material); or the part's origin.");
        mAbout.SelectedIndexChanged += (_, _) => Guard(() =>
        {
            // FillAbout sets SelectedItem while refilling the list. The flag stops that from being
            // saved as the user's choice.
            if (fillingAbout || mAbout.SelectedItem is not AboutItem a) return;
            MStore.MomentAbout = a.Key;
            SaveMeasures();
            FillMeasures(); // the group moments are about it
            RefreshAnswer();
        });
        // About the whole part: each group's and the part's force and moment, in the part's axes - pasteable
        // into the stress analysis or a spreadsheet.
        mCopyF.Click += (_, _) => Guard(() => Flash(SoloForceCopy.ToClipboard(ForceValuesText(), ToClipboard) ? "Copied the forces and moments: paste them into your stress analysis or a spreadsheet."
            : ClipBusy));
        mAboutRow = row;
        return row;
    }

    /// <summary>Makes a faces group for each force set on the part that has none yet, and shows the moments
    /// row and the copy button as far as the run has moments.</summary>
    private void SyncFaceGroups()
    {
        bool changed = false;
        if (AroundPart)
        try
        {
            foreach (var (id, (name, _)) in Forces.All(doc))
            {
                // Force sets that already have a faces group are skipped, so repeated syncs never
                // duplicate groups.
                if (MStore.Items.Any(d => d.Kind == "faces" && d.Pick == id)) continue;
                MStore.Items.Add(new MeasureDef
                {
                    Id = "m" + Guid.NewGuid().ToString("N")[..8], Kind = "faces",
                    Pick = id, Patches = new List<string> { Forces.PatchOf(id) },
                    Name = name, Made = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") + "Z",
                });
                changed = true;
            }
        }
        catch (Exception e) { Log.Write("force groups: " + e.Message); }
        // The list is refilled only when a group was added.
        if (changed) FillMeasures();
        // No moments: a run made before 1.0.58.
        bool hasForces = runSummary.ValueKind == JsonValueKind.Object
            && runSummary.TryGetProperty("forces", out var f) && f.ValueKind == JsonValueKind.Object
            && f.EnumerateObject().Any(p => p.Value.TryGetProperty("M_Nm", out _));
        if (mAboutRow != null) mAboutRow.Visible = AroundPart && (hasForces || MStore.Items.Any(d => d.Kind == "faces"));
        mCopyF.Enabled = hasForces;
        tip.SetToolTip(mCopyF, hasForces
            ? "Copies each force group's and the whole part's force and moment, in the part's axes, as text: paste them into your stress analysis (a force and a moment on those faces) or a spreadsheet."
            : "This run was made before Calsavel 1.0.58: it has no moments. Run it again for them.");
    }

    private void FillAbout()
    {
        fillingAbout = true;
        try
        {
            mAbout.Items.Clear();
            // The base is offered only on a ground model. It comes first, so it is also the
            // fallback below.
            if (OnGround) mAbout.Items.Add(new AboutItem { Key = "base", Text = "the base, on the ground" });
            mAbout.Items.Add(new AboutItem { Key = "cog", Text = "the centre of gravity" });
            mAbout.Items.Add(new AboutItem { Key = "origin", Text = "the part's origin" });
            try { foreach (CadShape.WorkPoint w in doc.ComponentDefinition.WorkPoints)
                if (w.Name != null && !w.IsCoordinateSystemElement) mAbout.Items.Add(new AboutItem { Key = "wp:" + w.Name, Text = "work point " + w.Name }); }
            catch { /* no work points */ }
            var want = MStore.MomentAbout ?? DefaultAbout;
            // A saved key that no longer exists, such as a removed work point or a model no longer
            // on the ground, falls back to the first entry.
            mAbout.SelectedItem = mAbout.Items.Cast<AboutItem>().FirstOrDefault(i => i.Key == want) ?? mAbout.Items[0];
        }
        finally { fillingAbout = false; }
    }

    /// <summary>The note beside the pitching moment: the point it is about, the yaw and roll moments, and
    /// which way pitch counts.</summary>
    private static string PitchNote(double yaw, double roll, string about, bool us) =>
        $"{about} · yaw {MomentText(yaw, us)} · roll {MomentText(roll, us)} · pitch + = the upstream end up";

    /// <summary>Re-reads the whole part's moments and shows the pitching moment and its note again.</summary>
    private void RefreshAnswer()
    {
        try
        {
            var (p, yaw, roll, pitchWords) = WholeMoments(runSummary);
            // Without words for the point there is no sentence to show, so the old values stay.
            if (pitchWords == null || pitchVal == null) return;
            bool us = Units.US(doc);
            pitchVal.Text = MomentText(p, us);
            if (pitchNote != null) pitchNote.Text = PitchNote(yaw, roll, pitchWords, us);
        }
        catch (Exception e) { Log.Write("pitching moment again: " + e.Message); }
    }

    private bool OnGround { get { try { var st = Study.Analyse(doc);
        return st.UpSource == "ground" || st.Fluid != null && AirBox.Read(st.Fluid) is { Ground: true }; } catch { return false; } } }
    private string DefaultAbout => OnGround ? "base" : "cog";

    /// <summary>The base: the solids' centre, brought down to their lowest point along the up axis (+Z when
    /// the study names none; the highest point when the axis points down): the point overturning moments
    /// are usually taken about.</summary>
    private double[] BasePoint()
    {
        var fallback = SolidsCentre().ToArray();
        try
        {
            var s = Study.Analyse(doc);
            var axis = s.UpAxis ?? "+Z";
            // Only the last character names the axis: "-Y" gives index 1, and a sign is read from
            // the start.
            int a = "XYZ".IndexOf(char.ToUpperInvariant(axis[^1]));
            bool neg = axis.StartsWith("-");
            if (a < 0) return fallback;
            double lowest = double.PositiveInfinity, highest = double.NegativeInfinity;
            foreach (var b in s.Solids)
            {
                var r = b.RangeBox;
                double lo = (a == 0 ? r.MinPoint.X : a == 1 ? r.MinPoint.Y : r.MinPoint.Z) / 100.0;
                double hi = (a == 0 ? r.MaxPoint.X : a == 1 ? r.MaxPoint.Y : r.MaxPoint.Z) / 100.0;
                lowest = Math.Min(lowest, lo); highest = Math.Max(highest, hi);
            }
            // Only the up coordinate is replaced, and the other two keep the solids' centre. With
            // no solids the centre is returned as it is.
            if (!double.IsInfinity(lowest)) fallback[a] = neg ? highest : lowest;
        }
        catch (Exception e) { Log.Write("base point: " + e.Message); }
        return fallback;
    }

    /// <summary>The point the moments are taken about, and how the sentence names it: the engine's own
    /// point when the run has one, else the chosen point (by default the base on a ground model, the
    /// centre of gravity otherwise).</summary>
    private double[] MomentPoint(out string words)
    {
        // The engine's own point wins over any choice in the list.
        var engine = SoloMoments.EnginePoint(runSummary, doc, Units.US(doc), out words);
        if (engine != null) return engine;
        var want = MStore.MomentAbout ?? DefaultAbout;
        if (want == "base") { words = "about the base, on the ground below the centre of gravity (the overturning moment)"; return BasePoint(); }
        if (want == "origin") { words = "about the part's origin"; return new double[] { 0, 0, 0 }; }
        if (want.StartsWith("wp:"))
            try
            {
                foreach (CadShape.WorkPoint w in doc.ComponentDefinition.WorkPoints)
                    if (w.Name == want[3..]) { words = "about work point " + w.Name; var p = w.Point; return new[] { p.X / 100.0, p.Y / 100.0, p.Z / 100.0 }; }
            }
            catch { /* fall through */ }
        words = "about the centre of gravity";
        return SolidsCentre();
    }
}
