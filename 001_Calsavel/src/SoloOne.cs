using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>The pressure drop and flow a result states, in the units and digits it is shown with.</summary>
public static class SoloOneNumber
{
    public static string Dp(double pa, bool us, bool liquid, int digits)
    {
        var (factor, name) = Units.DpUnit(pa, us, liquid);
        return Fmt.SigN(pa * factor, digits) + " " + name;
    }

    public static string Flow(double q3, bool us, bool liquid, int digits)
    {
        var f = Units.FlowUnit(us, liquid);
        return Fmt.SigN(q3 * f.Item1, digits) + " " + f.Item2;
    }

    public static string DpLead(double pa, double q3, bool us, bool liquid, int dpDigits, int qDigits)
    {
        var dp = Dp(pa, us, liquid, dpDigits);
        // A metric liquid drop still shown in Pa also gets its bar value, e.g. 25000 Pa reads
        // "(0.25 bar)" with the same digits.
        if (liquid && !us && Units.DpUnit(pa, false, true).Item2 == "Pa")
            dp += " (" + Fmt.SigN(pa / 100000.0, dpDigits) + " bar)";
        return "Pressure drop " + dp + " at " + Flow(q3, us, liquid, qDigits);
    }

    /// <summary>How many digits show a number, from the measurement's own record.</summary>
    public static int DpDigits(JsonElement s)
    {
        // Transient records always get 4 digits and never use the convergence band.
        if (s.ValueKind == JsonValueKind.Object && s.TryGetProperty("transient", out var tr) && tr.ValueKind == JsonValueKind.Object)
            return 4;
        return Fmt.DigitsFor(Band(s, n => n == "Δp"));
    }

    public static int FlowDigits(JsonElement s)
    {
        // "flow total" wins; only without it does the widest "flow …" band apply.
        var band = Band(s, n => n == "flow total") ?? Band(s, n => n.StartsWith("flow "));
        return Fmt.DigitsFor(band);
    }

    /// <summary>The band a number is quoted to, from the stop's own precision record.</summary>
    private static double? Band(JsonElement s, Func<string, bool> key)
    {
        if (s.ValueKind != JsonValueKind.Object
            || !s.TryGetProperty("convergence", out var cv) || cv.ValueKind != JsonValueKind.Object)
            return null;
        // A run that was stopped gives no band.
        if (SoloStartup.Stopped(cv)) return null;
        if (!cv.TryGetProperty("precision", out var p) || p.ValueKind != JsonValueKind.Object
            || !p.TryGetProperty("bands_pct", out var bands) || bands.ValueKind != JsonValueKind.Object)
            return null;
        double? band = null;
        foreach (var q in bands.EnumerateObject())
            if (key(q.Name))
            {
                if (NoValue.Num(q.Value) == null) continue;
                // Where several keys match, the widest band sets the digits; non-numeric entries
                // are skipped.
                band = Math.Max(band ?? 0, q.Value.GetDouble());
            }
        if (band == null) return null;
        // Below 0.1 the band is quoted at 0.1, above it to one decimal.
        return band < 0.1 ? 0.1 : double.Parse(Fmt.F(band.Value, "0.#"), Fmt.Num);
    }

    /// <summary>The one number rewritten in place: having both leads would be two answers to
    /// the same question on one card.</summary>
    public static void InHead(Label head, Label headSub, string lead)
    {
        foreach (var l in new[] { head, headSub })
            if (l != null && !string.IsNullOrEmpty(l.Text) && Seg.IsMatch(l.Text))
                l.Text = Seg.Replace(l.Text, lead, 1);
    }

    /// <summary>
    /// Matches one "Pressure drop &lt;number&gt; …" segment at the start or after "· ", up to the
    /// next " · " or the end, so neighbouring segments survive the replace.
    /// </summary>
    private static readonly Regex Seg = new(@"(?<=^|·\s)Pressure drop -?\d[^·]*?(?=\s·\s|$)");
}

/// <summary>Wordings the result dialog states, read from the run's records.</summary>
public static class SoloOneSource
{
    /// <summary>The positive pressure and velocity residuals, joined in one line.</summary>
    public static string Residuals(double? p, double? u)
    {
        var named = new List<string>();
        // Zero, negative and NaN residuals are left out; with none left the result is null, which
        // lets ResidualRow fall back to the level.
        if (p is double rp && rp > 0 && !double.IsNaN(rp)) named.Add("pressure " + Res(rp));
        if (u is double ru && ru > 0 && !double.IsNaN(ru)) named.Add("velocity " + Res(ru));
        return named.Count > 0 ? string.Join(" · ", named) : null;
    }

    public static string ResidualRow(double? p, double? u, double level) =>
        Residuals(p, u) ?? "the larger of pressure and velocity about " + Res(level);

    /// <summary>The residual sentence with its ending matched to the verdict's level.</summary>
    public static string ResidualWords(string text, string level)
    {
        if (string.IsNullOrEmpty(text) || level == null || level == "good") return text;
        // Only a sentence ending exactly ", so it is settled." is rewritten; "trends" gets the
        // usable wording, any other level other than "good" gets the not-settled one.
        if (!text.EndsWith(", so it is settled.")) return text;
        return text[..^", so it is settled.".Length] + (level == "trends"
            ? ": steady, and usable for trends and comparisons, as the verdict says."
            : ": not settled yet, as the verdict says.");
    }

    /// <summary>The residual sentence from the convergence record, with the pressure and
    /// velocity residuals named, larger first, where it says they levelled off.</summary>
    public static string ResidualWordsOf(JsonElement convergence)
    {
        // A key that is missing or not a number counts as absent.
        double? Num(string k) => convergence.TryGetProperty(k, out var v)
            && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
        if (convergence.ValueKind != JsonValueKind.Object
            || !convergence.TryGetProperty("precision", out var p) || p.ValueKind != JsonValueKind.Object
            || !p.TryGetProperty("residual_text", out var rt) || rt.ValueKind != JsonValueKind.String)
            return null;
        string level = p.TryGetProperty("level", out var l) && l.ValueKind == JsonValueKind.String
            ? l.GetString() : null;
        var t = ResidualWords(rt.GetString(), level);
        var rp = Num("res_p");
        var ru = Num("res_U");
        if (rp != null || ru != null)
        {
            // The larger residual is named first; on a tie, velocity leads.
            var named = (ru ?? 0) >= (rp ?? 0) ? Residuals(null, ru) + (rp != null ? ", " + Residuals(rp, null) : "")
                : Residuals(rp, null) + (ru != null ? ", " + Residuals(null, ru) : "");
            // The names go in only right after "levelled off at about …" or "below the usual 10⁻⁴"
            // before a comma or period. The one-second timeout throws if it is exceeded.
            t = Regex.Replace(t, @"(levelled off (?:at about [^,.(]+?|below the usual 10⁻⁴))(?=[,.])",
                m => m.Groups[1].Value + " (" + named + ")", RegexOptions.None, TimeSpan.FromSeconds(1));
        }
        return t;
    }

    /// <summary>The active study's example name without the mesh level.</summary>
    public static string StudyName(Calsavel.CadShape.PartDocument doc, string level, bool quick) =>
        ExampleName(doc);

    /// <summary>Renames studies that carry an example's name with a mesh level to the name alone,
    /// and returns the active study's new name.</summary>
    public static string ExampleName(Calsavel.CadShape.PartDocument doc)
    {
        // Any failure is logged and gives null; studies already renamed stay renamed.
        try
        {
            if (doc == null || !Studies.HasAny(doc)) return null;
            var aid = Studies.ActiveId(doc);
            string active = null;
            foreach (var st in Studies.All(doc))
            {
                var m = LevelEnd.Match(st.Name ?? "");
                if (!m.Success) continue;
                var head = m.Groups["head"].Value;
                // Only a study whose document lies in that example's working copy is renamed; a
                // user's own title that happens to end in ", level" stays as it is.
                if (!Automatic(doc, head)) continue;
                // The rename is skipped when another study already has the bare name, so two
                // studies never end up sharing it.
                if (Studies.All(doc).Any(x => x.Id != st.Id && x.Name == head)) continue;
                Studies.Rename(doc, st.Id, head);
                Log.Write($"study name: \"{st.Name}\" is the example's own name, without the mesh level: \"{head}\"");
                if (st.Id == aid) active = head;
            }
            return active;
        }
        catch (Exception e)
        {
            Log.Write("study name: " + e.Message);
            return null;
        }
    }

    /// <summary>A title's own name, with a level appended the way the seeder writes one.</summary>
    public static string TitleHead(string title)
    {
        var m = LevelEnd.Match(title ?? "");
        return m.Success ? m.Groups["head"].Value : title;
    }

    /// <summary>Whether the document lies in the working copy of an example with this name.</summary>
    private static bool Automatic(Calsavel.CadShape.PartDocument doc, string head)
    {
        var dir = doc.FullFileName;
        if (string.IsNullOrEmpty(dir)) return false;
        foreach (var e in SoloExamples.List())
        {
            if (TitleHead(e.Title) != head) continue;
            // The trailing backslash keeps a sibling folder whose name only starts with the key,
            // such as "pipe2" beside "pipe", from counting as inside the copy.
            var home = Path.GetFullPath(Path.Combine(SoloExamples.CopiesDir, e.Key)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (Path.GetFullPath(dir).StartsWith(home, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>The name of the study that owns the given folder.</summary>
    public static string StudyTitle(Calsavel.CadShape.PartDocument doc, string studyDir)
    {
        List<StudyInfo> all = null;
        string active = null;
        // A failure here leaves the list null, so the folder-name fallback still applies.
        try { if (doc != null && Studies.HasAny(doc)) { all = Studies.All(doc); active = Studies.Active(doc)?.Name; } }
        catch (Exception e) { Log.Write("study title: " + e.Message); }
        return StudyTitle(all, active, studyDir);
    }

    public static string StudyTitle(IEnumerable<StudyInfo> studies, string active, string studyDir)
    {
        if (string.IsNullOrEmpty(studyDir)) return active ?? "Study";
        // Trailing separators are trimmed so the leaf is the folder name, not empty.
        var leaf = Path.GetFileName(studyDir.TrimEnd('\\', '/'));
        foreach (var st in studies ?? Enumerable.Empty<StudyInfo>())
            if (string.Equals(st.Dir, leaf, StringComparison.OrdinalIgnoreCase)
                || string.Equals(st.OldDir, leaf, StringComparison.OrdinalIgnoreCase))
                return st.Name;
        // With no study matching, the folder name is shown without its tag, e.g. "pipe ~7f09"
        // becomes "pipe".
        return SafeTag.Replace(leaf, "");
    }

    /// <summary>Keeps "level 1.25 k" together with no-break spaces.</summary>
    public static string KeepLevels(string text) =>
        string.IsNullOrEmpty(text) ? text :
        LevelWords.Replace(text, m => "level\u00A0" + m.Groups[1].Value + "\u00A0" + m.Groups[2].Value);

    /// <summary>The iteration the automatic stop names, counted from the run's start; a steady
    /// run already past it gives its current iteration.</summary>
    public static int? StopIteration(RunState r)
    {
        if (r == null || r.AutoStopText == null) return null;
        var m = StopAt.Match(r.AutoStopText);
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out var at)) return null;
        // The stop text counts from this run's own start, so PrevIt is added: "iteration 300"
        // after 200 earlier iterations is 500. A steady run already at 650 reports 650; a
        // transient run keeps 500.
        at += r.PrevIt;
        return !r.Transient && r.Iteration > at ? r.Iteration : at;
    }

    public static string StopIt(RunState r) => StopIteration(r) is int at ? Fmt.F(at, "N0") : null;

    /// <summary>The stop rule's sentence with the iteration it names replaced by the one above.</summary>
    public static string StopText(RunState r)
    {
        if (r == null || r.AutoStopText == null) return null;
        var m = StopAt.Match(r.AutoStopText);
        var at = m.Success ? StopIt(r) : null;
        return at == null ? r.AutoStopText
            : r.AutoStopText[..m.Index] + "iteration " + at + r.AutoStopText[(m.Index + m.Length)..];
    }

    public static string ItOf(int it, int total) => Fmt.F(it, "N0") + " of " + Fmt.F(total, "N0");

    /// <summary>The solving step as a tree label carries it.</summary>
    public static string TreeSolving(RunState rs) =>
        rs.Total <= 0 ? "solving"
        : $"solving · {(rs.Transient ? "time step" : "iteration")} {Fmt.F(rs.Iteration, "N0")} of {Fmt.F(rs.Total, "N0")}";

    /// <summary>The tree label with the solving step brought up to the given state while it runs.</summary>
    public static string TreeLabelNow(string label, RunState rs) =>
        label != null && rs != null && rs.Status == "running" && rs.Phase == "solving" && !rs.StopRequested
            ? Solving.Replace(label, TreeSolving(rs), 1) : label;

    /// <summary>The cell count the run wrote about itself, or the fallback.</summary>
    public static string Cells(string folder, string fallback)
    {
        long n = 0;
        // Any failure or a count of zero or less shows the fallback.
        try { n = RunState.RunCells(folder).Item1; } catch { }
        return n > 0 ? Fmt.F(n, "N0") : fallback;
    }

    /// <summary>A residual in short scientific notation, such as 1.8e-5.</summary>
    public static string Res(double v) => v.ToString("0.0e+0", C).Replace("e+", "e");

    /// <summary>
    /// Invariant culture keeps the period in "1.8e-5" whatever the user's locale; "e+3" is
    /// shortened to "e3".
    /// </summary>
    private static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>A title ending in ", level" and the mesh level.</summary>
    private static readonly Regex LevelEnd = new("^(?<head>.*), level \\S+(?:[ \u00A0][kM])?$");

    /// <summary>A leftover " ~7f09" tag at the end of a folder name.</summary>
    private static readonly Regex SafeTag = new(@" ~[0-9a-f]{4,}$");

    /// <summary>
    /// Accepts a comma decimal and plain, no-break or narrow no-break spaces, e.g. "level 1,25 k".
    /// </summary>
    private static readonly Regex LevelWords = new(@"\blevel[ \u00A0\u202F](\d+(?:[.,]\d+)?)[ \u00A0\u202F]([kM])\b");

    private static readonly Regex StopAt = new(@"iteration (\d+)");
    /// <summary>
    /// Counts may carry commas or no-break spaces as group separators, as N0 output can.
    /// </summary>
    private static readonly Regex Solving = new(@"solving · (?:iteration|time step) \d[\d,\u202F\u00A0]* of \d[\d,\u202F\u00A0]*");
}
