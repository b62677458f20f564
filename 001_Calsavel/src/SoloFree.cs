using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// What the free version leaves out: AI study, morphing, narration, datasheets and the Tutor's AI
/// mode. Each feature changes to a clearly marked affordance: a line saying the full version is
/// needed plus Get the full version and Enter licence key.
/// </summary>
public static class SoloFree
{
    /// <summary>The name of the Full version plan, in full.</summary>
    public const string FullVersion = "Full version";
    /// <summary>Beside the disabled study buttons.</summary>
    public const string StudyLine = "AI study is in the full version. Without it, set up the study by hand in the six steps, run it, and read the results and the verdict.";
    /// <summary>Beside a Tutor AI chip when the plan is free.</summary>
    public const string TutorLine = "The Tutor's AI answers are in the full version. Without them, type what you want to do: Calsavel lists its commands for those words.";
    /// <summary>Beside the disabled AI post-processing switch.</summary>
    public const string ReportLine = "The AI-written report is in the full version. Without it, the free version makes the standard report from a fixed template: the same numbers, pictures and verdict.";
    /// <summary>The note under the free version's disabled report switch.</summary>
    public const string ReportNoteFree = "The standard report, made from the fixed template.";
    /// <summary>Beside the disabled AI review button.</summary>
    public const string ReviewLine = "The AI review is in the full version. Calsavel's own checks and the verdict work without it.";
    /// <summary>Beside the disabled AI planning.</summary>
    public const string VideoLine = "AI planning is in the full version. Without it, make Calsavel's own film: check its shots in 3D and type the narration yourself.";
    /// <summary>Beside the disabled datasheet reading.</summary>
    public const string FanLine = "Reading a datasheet is in the full version. Type or paste the fan's points into the table.";
    /// <summary>Any other disabled AI control.</summary>
    public const string AiLine = "The AI is in the full version. Everything else works without it.";
    /// <summary>The report chip the free version keeps: ticked and locked.</summary>
    public const string StandardReport = "Standard report";
    /// <summary>Beside the disabled Cut behind the part chip.</summary>
    public const string CutLine = "The cut behind the part is drawn by the AI, which is in the full version. Without it, the standard report has the run's own pictures.";
    /// <summary>The buy button.</summary>
    public const string GetFull = "Get the full version";
    /// <summary>Where a licence key is typed.</summary>
    public const string EnterKey = "Enter licence key";
    /// <summary>The refusal when the AI is asked for while the plan is free.</summary>
    public const string Refused = "Not sent: the AI is in the full version.";
    /// <summary>Beside the disabled report options.</summary>
    public const string FullVersionOnly = "Full version only";
    /// <summary>Under the standard report chip.</summary>
    public const string StandardTag = "The standard report from Calsavel's fixed template";
    /// <summary>The standard report chip's tip.</summary>
    public const string StandardTip = "The free version makes this report from a fixed template: the same numbers, pictures and verdict.";
    /// <summary>The convergence chip's tip in the free version.</summary>
    public const string ConvergenceTip = "The standard report always has the convergence chart (residuals and Cd).";
    /// <summary>The figures a free report has: from these views, in this order and with these captions.</summary>
    public const string FiguresFree = "The figures are made from these views when you click Make it, in this order, with these captions.";

    /// <summary>
    /// The free version never suggests: no autocomplete list under a text box, and the bare words
    /// are never read as a typed-up topic.
    /// </summary>
    public static bool NoSuggest => true;

    /// <summary>The text with the full version's name added at the end, once and only once.</summary>
    public static string Marked(string text)
    {
        // The check makes the marking idempotent. "Run" becomes "Run (Full version)", and marking
        // that again returns it unchanged. Null or empty text is returned as it is, with no bare
        // "(Full version)" suffix.
        return string.IsNullOrEmpty(text) || text.EndsWith($"({FullVersion})") ? text : $"{text} ({FullVersion})";
    }

    /// <summary>The plain words for a window's AI control when the plan is free.</summary>
    public static string LineFor(Form f)
    {
        // The Tutor is matched by its type before any title test, so it gets the Tutor line
        // whatever its caption says. A null form skips this test, reads as an empty title, and
        // gets the general AI line.
        if (f is Shell.TutorWindow) return TutorLine;
        string t = f?.Text ?? "";
        if (t.Contains("AI study")) return StudyLine;
        // The titles are tested in order and the match is case-sensitive. A title holding both "AI
        // study" and "Report" gets the study line. Any title containing "Report" gets the report
        // line.
        if (t.Contains("AI post-processing") || t.Contains("Report")) return ReportLine;
        return AiLine;
    }

    /// <summary>
    /// Keep a disabled control's words ("(Full version)" at the end), mark it with the words and
    /// show them where a control has none, and say why in its tip.
    /// </summary>
    public static void Mark(Button b, string line, ToolTip tips, bool words = true)
    {
        // A null or disposed button is left alone. With words false, the caption stays as it is
        // and the button is only disabled and described.
        if (b == null || b.IsDisposed) return;
        b.Enabled = false;
        if (words) b.Text = Marked(b.Text);
        b.AccessibleDescription = line;
        tips?.SetToolTip(b, line);
    }

    /// <summary>
    /// A window whose whole job is the AI: the free version shows its plain words and a Close
    /// button, and nothing else (no AI button, no field).
    /// </summary>
    public static Button StudyOnly(Form f, TableLayoutPanel t)
    {
        t.SuspendLayout();
        t.Controls.Clear();
        t.RowStyles.Clear();
        t.RowCount = 2;
        t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        t.Controls.Add(Bar(StudyLine, Ui.Px(460)), 0, 0);
        var close = Card.Secondary("Close");
        close.Click += (_, _) => f.Close();
        t.Controls.Add(Card.Buttons(Array.Empty<Control>(), close), 0, 1);
        // Undocking and auto-sizing let the window shrink around the bar and the Close button
        // instead of keeping its old size.
        t.Dock = DockStyle.None;
        t.AutoSize = true;
        t.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        f.AutoSize = true;
        f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Esc closes the window. Accept is cleared so Enter fires no button that is no longer
        // shown.
        f.CancelButton = close;
        f.AcceptButton = null;
        // Layout runs once, after all the rows and sizes are set.
        t.ResumeLayout(true);
        return close;
    }

    /// <summary>The marked, left-to-right bar with the full version's line.</summary>
    public static Control Bar(string line, int width)
    {
        return new FlowLayoutPanel { AutoSize = true, WrapContents = false,
            BackColor = Color.FromArgb(232, 241, 251),
            Padding = new Padding(Ui.Px(6), Ui.Px(4), Ui.Px(6), Ui.Px(4)),
            Margin = new Padding(0, 0, 0, Ui.Px(6)), AccessibleName = FullVersion,
            Controls = { new Label { Text = line, AutoSize = true, UseMnemonic = false, MaximumSize = new Size(width, 0),
                ForeColor = Color.FromArgb(22, 50, 79), Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)), AccessibleName = line } } };
    }

    /// <summary>
    /// The free version checks the result itself and says where it looks. True only on the free
    /// plan: for the licensed version the caller keeps its own AI review.
    /// </summary>
    public static bool Review(FlowLayoutPanel host, string resDir)
    {
        // False means nothing was touched. That is the licensed plan, or a missing host or folder,
        // and in each case the caller shows its own review.
        if (!SoloPlan.IsFree || host == null || resDir == null) return false;
        host.Controls.Clear();
        host.Controls.Add(new Label { Text = "AI review of the result", AutoSize = true, UseMnemonic = false,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), Margin = new Padding(0, Ui.Px(4), 0, Ui.Px(2)) });
        host.Controls.Add(new Label { Text = ReviewLine, AutoSize = true, UseMnemonic = false,
            MaximumSize = new Size(Ui.Px(560), 0), ForeColor = Ui.Note,
            Margin = new Padding(0, Ui.Px(1), 0, Ui.Px(3)), AccessibleName = ReviewLine });
        // The host is made visible because it may have started hidden.
        host.Visible = true;
        return true;
    }

    /// <summary>The Settings box's head, marked "Full version only" on the free plan.</summary>
    public static string SettingsHead(string head) => SoloPlan.IsFree ? $"{head} · {FullVersionOnly}" : head;

    /// <summary>
    /// The Settings box's AI answers on the free plan: each box is unticked and disabled, not
    /// hidden, with the full version's words in its accessible description.
    /// </summary>
    public static void SettingsBox(params CheckBox[] boxes)
    {
        if (!SoloPlan.IsFree) return;
        // Null entries are skipped. Each box is unticked before it is disabled, so a disabled box
        // never shows as on.
        foreach (var b in boxes.Where(c => c != null))
        {
            b.Checked = false;
            b.Enabled = false;
            b.AccessibleDescription = AiLine;
        }
    }

    /// <summary>
    /// On the free plan, hide the licence card and put the row above a Get the full version and
    /// Enter licence key pair; the latter shows the card. The licensed version keeps the row.
    /// </summary>
    public static Control LicenceRow(FlowLayoutPanel row, Button card, Action showCard)
    {
        // On the licensed plan the row itself comes back unchanged, and a null row comes back as
        // null. Either way the caller can always place whatever is returned.
        if (!SoloPlan.IsFree || row == null) return row;
        if (card != null) card.Visible = false;
        var column = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Margin = new Padding(0) };
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = true,
            Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(4)) };
        var buy = Card.Primary(GetFull);
        buy.AccessibleName = GetFull;
        // With no shop address the buy button is hidden, and only the key button shows.
        buy.Visible = SoloLicence.ShopUrl != null;
        buy.Click += (_, _) => SoloLicence.OpenShop();
        var key = Card.Secondary(EnterKey);
        key.AccessibleName = EnterKey;
        key.Click += (_, _) => showCard?.Invoke();
        buttons.Controls.Add(buy);
        buttons.Controls.Add(key);
        // Adding the row here takes it out of its old parent, so the caller must put the returned
        // column where the row used to be. Otherwise the row disappears from the window.
        column.Controls.Add(row);
        column.Controls.Add(buttons);
        return column;
    }

    /// <summary>
    /// Write the AI answers that are on into Settings. The licensed version always writes; the
    /// free version never does, on any answer, so a free user's saved answers stay as they are.
    /// </summary>
    public static bool SaveAiChoices => !SoloPlan.IsFree;

    /// <summary>
    /// The plain words under a report switch: the standard version says what the free version's
    /// report is made of; the licensed one keeps the words it has always had.
    /// </summary>
    public static string ReportNote(bool ai, string aiWords, string offWords)
    {
        // On the free plan both word arguments and the switch state are ignored.
        return !SoloPlan.IsFree ? (ai ? aiWords : offWords) : ReportNoteFree;
    }

    /// <summary>
    /// The report's chips on the free plan: the standard report chip ticks and is locked, the
    /// convergence chip ticks and is locked, and the cut chip gets the plain words in its tip.
    /// Returns false for the standard report chip when the plan is not free.
    /// </summary>
    public static bool ReportChip(CheckBox b, ToolTip tip)
    {
        // A null chip counts as handled. The only false result is the standard report chip on the
        // licensed plan.
        if (b == null) return true;
        bool free = SoloPlan.IsFree;
        // Chips are matched by their exact caption. Renaming a chip's text, here or in OpenOnFree,
        // silently drops its lock or tip.
        if (b.Text == StandardReport)
        {
            if (!free) return false;
            b.Checked = true;
            // The tick is set before AutoCheck is turned off. Once it is off, clicks no longer
            // toggle the chip, but code can still change Checked.
            b.AutoCheck = false;
            tip?.SetToolTip(b, StandardTip);
            b.AccessibleDescription = StandardTip;
        }
        else if (free && b.Text == "Convergence plot")
        {
            b.Checked = true;
            b.AutoCheck = false;
            tip?.SetToolTip(b, ConvergenceTip);
            b.AccessibleDescription = ConvergenceTip;
        }
        else if (free && b.Text == "Cut behind the part")
        {
            tip?.SetToolTip(b, CutLine);
            b.AccessibleDescription = CutLine;
        }
        return true;
    }

    /// <summary>
    /// The report chips the standard report always opens on in the free version: the standard
    /// report and what everyone needs (the convergence chart). The AI chips are left out.
    /// </summary>
    public static bool OpenOnFree(string chip) =>
        SoloPlan.IsFree && (chip == StandardReport || chip == "Convergence plot");

    /// <summary>
    /// Tick the chips the standard report always includes: the standard report and the
    /// convergence chart.
    /// </summary>
    public static void ReTick(System.Collections.Generic.IEnumerable<CheckBox> chips)
    {
        if (!SoloPlan.IsFree || chips == null) return;
        foreach (var b in chips)
            if (OpenOnFree(b.Text)) b.Checked = true;
    }

    /// <summary>
    /// The report window's figures line: the free plan's fixed words, or the full version's line.
    /// </summary>
    public static string FiguresLine(string full) =>
        SoloPlan.IsFree ? FiguresFree : full;

    /// <summary>
    /// True when the report window's question box is shown. The free version's report has no
    /// question (it is the standard report), so the box is hidden. True on the full version, so
    /// Show with the AI report shows it as before.
    /// </summary>
    public static bool AskShown => !SoloPlan.IsFree;

    /// <summary>
    /// Hide the report window's question box and its label, and shrink its row, for the free
    /// version's standard report.
    /// </summary>
    public static void ReportAsk(TableLayoutPanel rep, TextBox brief)
    {
        // The licensed plan and a null table leave the window exactly as it is.
        if (AskShown || rep == null) return;
        foreach (Control c in rep.Controls)
            if (c is Label l && l.Text.StartsWith("What should the report show")) l.Visible = false;
        if (brief != null) brief.Visible = false;
        // The question is taken to sit in row 1. Its height becomes zero so the hidden box leaves
        // no gap. The count guard avoids an index error on a table with one row.
        if (rep.RowStyles.Count > 1) rep.RowStyles[1] = new RowStyle(SizeType.Absolute, 0f);
    }

    /// <summary>
    /// On the free plan, lock the outline and its New link and put the full version's line in
    /// the panel's first row.
    /// </summary>
    public static void ReportTop(TableLayoutPanel panel, TextBox outline, LinkLabel newOutline)
    {
        if (!SoloPlan.IsFree || panel == null) return;
        if (outline != null)
        {
            outline.ReadOnly = true;
            // Read-only and disabled together stop both typing and focus. The grey background
            // shows the box is locked.
            outline.Enabled = false;
            outline.BackColor = Color.FromArgb(243, 245, 248);
            outline.AccessibleDescription = ReportLine;
        }
        if (newOutline != null) newOutline.Enabled = false;
        SoloAiReach.TableRow(panel, 0).Invoke(Bar(ReportLine, Ui.Px(460)));
    }
}
