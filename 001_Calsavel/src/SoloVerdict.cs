using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// The one wording of how settled a run is: the bar beside a run, a report's
/// outcome line, and the plan's summary table.
/// </summary>
static class SoloVerdict
{
    /// <summary>The words for a run without a convergence record.</summary>
    public const string NoRecord = "This run has no convergence record, so we cannot say how settled its numbers are.";

    /// <summary>Used to set a progress bar's state.</summary>
    [DllImport("user32.dll")] static extern nint SendMessage(nint h, int msg, nint w, nint l);

    /// <summary>The precision level the engine named ("good"/"trends"/"not").</summary>
    public static string? Level(JsonElement cv) => NoValue.Obj(cv, "precision", out var p) ? NoValue.Str(p, "level") : null;

    /// <summary>The record's text up to its first full stop or colon; the whole text when that is empty.</summary>
    public static string? Sentence(JsonElement cv)
    {
        var t = NoValue.Str(cv, "text");
        if (string.IsNullOrWhiteSpace(t)) return null;
        // Lazy match up to the first "." or ":" followed by a space or the end, so a decimal point
        // such as "1.5" does not cut. "Converged: residuals fell." gives "Converged". With no such
        // stop the match is empty and the whole text is returned.
        var s = Regex.Match(t!, @"^.*?[.:](\s|$)").Value.Trim().TrimEnd(':', '.');
        return s.Length > 0 ? s : t!.Trim();
    }

    /// <summary>The phrase for a precision level.</summary>
    public static string? Phrase(string? level) => level switch
    {
        "good" => "Good enough for engineering use",
        "trends" => "Usable for trends and comparisons",
        "not" => "Not settled yet",
        _ => null,
    };

    /// <summary>The text's first sentence, with its first letter lower-cased.</summary>
    public static string? Short(string? convText)
    {
        if (string.IsNullOrWhiteSpace(convText)) return null;
        // Same cut as Sentence but without the fallback: text with no stop gives null.
        var s = Regex.Match(convText!, @"^.*?[.:](\s|$)").Value.Trim().TrimEnd(':', '.');
        if (s.Length == 0) return null;
        char l = char.ToLowerInvariant(s[0]);
        // Only the first letter is lowered: "Converged: x" gives "converged".
        return l + s[1..];
    }

    /// <summary>
    /// "Not settled" and any unknown badge rank 0, so they can never be lowered.
    /// </summary>
    private static int Rank(string? badge) => badge switch
    {
        "Good" => 3, "Trends" => 2, "Nearly settled" => 1, _ => 0
    };

    /// <summary>The badge, lowered to the level's badge when the level ranks below it; never raised.</summary>
    public static string? NoBetter(string badge, string? level)
    {
        // An unknown or null level leaves the badge as it is.
        var cap = level == "good" ? "Good" : level == "trends" ? "Trends" : level == "not" ? "Not settled" : null;
        // Badge "Good" with level "trends" gives "Trends"; "Nearly settled" (1) with "trends" (2)
        // stays, since a badge is never raised.
        return cap != null && Rank(badge) > Rank(cap) ? cap : badge;
    }

    /// <summary>A run's tone: the level, or the grade's level when there is none, stepped down from "good" to "trends" when the run stopped in its start-up.</summary>
    public static string? Tone(string? level, string? grade, bool stoppedInStartup)
    {
        // The engine's level wins over the grade; the grade is read only when the level is null.
        var tone = level ?? (grade == "converged" ? "good" : grade == "nearly" ? "trends" : grade == "not" ? "not" : null);
        // Only "good" is stepped down; "not" and "trends" are already no better.
        return stoppedInStartup && tone == "good" ? "trends" : tone;
    }

    /// <summary>Whether a done or stopped run is unsettled: it stopped in its start-up, or its tone is "trends" or "not".</summary>
    public static bool Unsettled(RunState? r) =>
        r is { Status: "done" or "stopped" } && (r.StoppedInStartup || Tone(r.PrecisionLevel, r.ConvGrade, r.StoppedInStartup) is "trends" or "not");

    /// <summary>One run's mark in the plan's summary table.</summary>
    public static string RunMark(RunState? r) => r?.Status switch
    {
        "done" when Unsettled(r) => "warn",
        "done" => "done",
        "stopped" when SoloClosedRun.Is(r) => "todo",
        "stopped" or "failed" => "warn",
        "running" or "queued" => "run",
        _ => "todo",
    };

    /// <summary>One run's tail words in the plan's summary table; null when there is nothing to add.</summary>
    public static string? RunWords(RunState? r)
    {
        if (r == null) return null;
        // Checked first, so a run ended by closing is not also described as stopped in the
        // start-up.
        if (SoloClosedRun.Is(r)) return "ended when Calsavel was closed";
        // Parsed as (done or stopped) and StoppedInStartup.
        if (r.Status is "done" or "stopped" && r.StoppedInStartup) return "stopped in the start-up";
        if (r.Status == "done" && Unsettled(r))
            return "done · " + (Tone(r.PrecisionLevel, r.ConvGrade, false) == "trends" ? "usable for trends" : "not settled yet");
        return null;
    }

    /// <summary>The text with a leading "Converged:" or "Good enough for engineering use." removed from each sentence.</summary>
    public static string? StartupWords(string? text) => text == null ? null
        : Regex.Replace(text, @"(^|(?<=[.\n]\s*))(Converged:|Good enough for engineering use\.)\s*", "");

    /// <summary>Whether the record's text says the mass balance is off.</summary>
    public static bool MassOff(JsonElement cv) =>
        (NoValue.Str(cv, "text") ?? "").Contains("The mass balance is off");

    /// <summary>Whether a note says the numbers hardly change in time; false without notes.</summary>
    public static bool SteadyInTime(JsonElement s) =>
        NoValue.Arr(s, "notes", out var n) && n.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && x.GetString()!.Contains("hardly changes in time"));

    /// <summary>The record's "stopped_in_startup" flag; null when the record is not an object.</summary>
    public static bool? StoppedInStartup(JsonElement cv) => cv.ValueKind == JsonValueKind.Object
        ? cv.TryGetProperty("stopped_in_startup", out var f) && f.ValueKind == JsonValueKind.True : null;

    /// <summary>A run's lead words: the reversed-flow sentence first, then how far the hottest place is over the limit.</summary>
    public static string? Lead(JsonElement s, bool us)
    {
        string? lead = null;
        // A negative margin means over the limit. A kelvin difference becomes °F by ×1.8 with no
        // offset: a margin of −5 K reads "9 °F".
        if (NoValue.Obj(s, "heat", out var h) && NoValue.Num(h, "margin_K") is { } m && m < 0)
            lead = "Too hot: the hottest place is " + (us ? Fmt.SigN(-m * 1.8, 2) + " °F" : Fmt.SigN(-m, 2) + " K") + " above your limit.";
        if (NoValue.Str(s, "reversed_text") is { } rv)
        {
            // Unlike Sentence, the stop is kept, because the heat line may follow it.
            var first = Regex.Match(rv, @"^.*?[.:](\s|$)").Value.Trim();
            // The reversed-flow sentence is put before the heat line, never after.
            lead = (first.Length > 0 ? first : rv) + (lead != null ? " " + lead : "");
        }
        return lead;
    }

    /// <summary>Bars already hooked to re-send their state when their handle is created.</summary>
    static readonly ConditionalWeakTable<ProgressBar, object?> hooked = new();

    /// <summary>Sets a bar amber (paused state) or normal, now and whenever its handle is recreated.</summary>
    public static void BarTone(ProgressBar? bar, bool amber)
    {
        if (bar == null) return;
        // AccessibleDescription doubles as the stored tone that Send reads, so a recreated handle
        // gets the latest tone, not the one from when it was hooked.
        bar.AccessibleDescription = amber ? "finished, not settled" : null;
        if (bar.IsHandleCreated) Send();
        // The weak table does not keep a disposed bar alive, and it stops a second HandleCreated
        // hook on repeated calls.
        if (!hooked.TryGetValue(bar, out _))
        {
            hooked.Add(bar, null);       // one hook per bar
            bar.HandleCreated += (_, _) => Send();
        }
        void Send()
        {
            // 0x0410 is PBM_SETSTATE; 3 is the paused (amber) state and 1 is normal. A failing
            // handle is ignored, so a colour never throws.
            try { SendMessage(bar.Handle, 0x0410, bar.AccessibleDescription != null ? 3 : 1, nint.Zero); }
            catch { }
        }
    }
}

/// <summary>
/// A label that shows its text whole when it fits, and otherwise the first
/// sentence plus as many following words as fit, ended with the More mark.
/// </summary>
public sealed class SoloVerdictLabel : Label
{
    /// <summary>The flags used to measure and draw the text.</summary>
    public const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak
        | TextFormatFlags.TextBoxControl;

    /// <summary>The mark that says more text follows.</summary>
    public const string More = "\u00A0…";

    public SoloVerdictLabel()
    {
        // ResizeRedraw repaints on every resize, because the cut depends on the width and height.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        AutoEllipsis = false;          // the end mark is ours
    }

    /// <summary>First sentence including its full stop; the whole text when there is no ". ".</summary>
    public static string FirstSentence(string text)
    {
        text ??= "";
        var end = text.IndexOf(". ", StringComparison.Ordinal);
        // With no ". ", or one at the very start, the whole text is returned. "Done. Next" gives
        // "Done.".
        return end <= 0 ? text : text[..(end + 1)];
    }

    /// <summary>The words' height at a width.</summary>
    public static int TextHeight(string? s, Font font, int width) => string.IsNullOrEmpty(s) ? 0
        : TextRenderer.MeasureText(s, font, new Size(Math.Max(1, width), int.MaxValue), Flags).Height;

    /// <summary>
    /// The height the text needs at this width, and whether it is cut: the whole
    /// text when it fits within the first sentence's height or two lines, else
    /// the first sentence with the More mark (at least up to two lines).
    /// </summary>
    public static (int Height, bool More) Fit(string? text, Font font, int width)
    {
        text ??= "";
        // "Ag" spans ascender and descender, so its height serves as one line.
        var lh = TextRenderer.MeasureText("Ag", font).Height;
        int full = TextHeight(text, font, width), showing = TextHeight(FirstSentence(text), font, width);
        // Not cut when the whole text is no taller than the first sentence or two lines.
        if (full <= Math.Max(showing, lh * 2))
            return (Math.Max(full, lh), false);
        // When cut, the height is at least the text's own height up to two lines, so a short first
        // sentence still leaves room for more words.
        return (Math.Max(TextHeight(FirstSentence(text) + More, font, width), Math.Min(full, lh * 2)), true);
    }

    /// <summary>
    /// The text when it fits the face; otherwise the first sentence plus the
    /// following words that fit together with the More mark, ended with it.
    /// </summary>
    public static string Shown(string text, Font font, int width, int height)
    {
        text ??= "";
        if (TextHeight(text, font, width) <= height) return text;
        var first = FirstSentence(text);
        var shown = first;
        // Split drops the space after the first sentence and any runs of spaces; each word is
        // added back with one space.
        foreach (var word in text[first.Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var longer = shown + " " + word;
            // Measured with the More mark, since the mark has to fit on the face too.
            if (TextHeight(longer + More, font, width) > height) break;
            shown = longer;
        }
        // The mark is added even when no further word fits; the first sentence is always kept,
        // even when it overflows.
        return shown + More;
    }

    /// <summary>The face's own place inside the padding.</summary>
    public Rectangle Face => new(Padding.Left, Padding.Top,
        Math.Max(0, ClientSize.Width - Padding.Horizontal), Math.Max(0, ClientSize.Height - Padding.Vertical));

    /// <summary>What Paint draws right now.</summary>
    public string ShownNow => Shown(Text, Font, Face.Width, Face.Height);

    internal string ShownForTest() => ShownNow;

    protected override void OnPaint(PaintEventArgs e)
    {
        var face = Face;
        // The same Flags are used as in measuring, so the drawn wrap matches the measured cut.
        TextRenderer.DrawText(e.Graphics, ShownNow, Font, face,
            Enabled ? ForeColor : SystemColors.GrayText, Flags);
    }

    /// <summary>
    /// Font, padding and text all change the cut, so each one repaints.
    /// </summary>
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Invalidate(); }
    protected override void OnPaddingChanged(EventArgs e) { base.OnPaddingChanged(e); Invalidate(); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
}
