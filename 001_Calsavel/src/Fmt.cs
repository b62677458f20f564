using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Calsavel;

/// <summary>
/// Display formatting for figures, durations and sizes.
///
/// The number shape is fixed: a narrow no-break space every three digits and a
/// decimal point, so twelve thousand comes out "12 048.7". It is supplied at the
/// call site rather than set as the thread's culture.<para/>
///<para/>
/// Formatting only describes a value; it never changes it.
///<list type="bullet">
///  <item><description><b>Duration</b> — whole minutes, hours and minutes from an hour on.</description></item>
///  <item><description><b>About‑time band</b>: under a minute → "under a minute"; up to a minute and a half → "~1½ min"; beyond → the rounded‑up duration.</description></item>
///  <item><description><b>Cell counts</b> — k under 250 k, M from there on (two decimals below 1 M, one at 1 M and above).</description></item>
///  <item><description><b>Significant digits</b> — four (or n) significant digits, trailing zeros dropped; exponent notation from 10 000 000 on.</description></item>
///  <item><description><b>Percent precision</b> — decimals for a percentage, clamped to 2–4.</description></item>
///</list>
/// </summary>
public static class Fmt
{
    // The shared number culture: narrow no-break space groups, decimal point.
    private static CultureInfo MakeNum()
    {
        // InvariantCulture is read-only; the clone is a writable copy whose separators can be set.
        var ic = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        // A narrow no-break space: ordinary spaces vanish in the body text's word spacing.
        ic.NumberFormat.NumberGroupSeparator = "\u202F";
        ic.NumberFormat.NumberDecimalSeparator = ".";
        // The percent pair is set too, so "P" formats group and separate like plain numbers.
        ic.NumberFormat.PercentGroupSeparator = "\u202F";
        ic.NumberFormat.PercentDecimalSeparator = ".";
        return ic;
    }
    /// <summary>
    /// Built once and shared; each formatter here passes it explicitly, so the thread culture does
    /// not enter the output.
    /// </summary>
    public static readonly CultureInfo Num = MakeNum();

    // ---------------------------------------------------------------- time

    /// <summary>About‑time band — expectation, not a promise or a record.</summary>
    public static string About(double minutes)
    {
        // NaN is tested on its own because NaN < 1 is false and would otherwise fall through to
        // the rounding below.
        if (double.IsNaN(minutes) || minutes < 1) return "under a minute";
        if (minutes <= 1.5) return "~1½ min";
        // Rounded up before Dur, so 2.3 minutes shows "~3 min", never less than the estimate.
        return "~" + Dur(Math.Ceiling(minutes));
    }

    /// <summary>Duration rounded to whole minutes.</summary>
    public static string Dur(double minutes)
    {
        if (double.IsNaN(minutes) || minutes < 1) return "under a minute";
        // Math.Round rounds halves to even, and the hour test runs after rounding, so 59.6 becomes
        // "1 h".
        int m = (int)Math.Round(minutes);
        // 125 gives "2 h 05 min"; 120 gives "2 h 00 min", which the Replace trims to "2 h".
        if (m >= 60) return $"{m / 60} h {m % 60:00} min".Replace(" 00 min", "");
        return $"{m} min";
    }

    // ------------------------------------------------- typed‑number syntax

    /// <summary>
    /// Normalises a number the user TYPED into invariant form. Whitespace and
    /// apostrophes are dropped. When both ',' and '.' occur, the later one is the
    /// decimal separator and the other is removed as grouping (1.234.567,89 and
    /// 1,234,567.89 both give 1234567.89). A comma in grouped form is removed as
    /// grouping when there is more than one, or when the culture groups with ',';
    /// points in grouped form are removed only when there is more than one. Any
    /// other comma becomes a decimal point.
    /// </summary>
    public static string Typed(string s) => Typed(s, CultureInfo.CurrentCulture);

    public static string Typed(string s, CultureInfo? pc)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char ch in s)
            if (!char.IsWhiteSpace(ch) && ch != '\'' && ch != '\u2019') sb.Append(ch);
        string t = sb.ToString();
        int lc = t.LastIndexOf(','), ld = t.LastIndexOf('.');
        if (lc >= 0 && ld >= 0)                              // both present: the later is the decimal point
        {
            char dec = lc > ld ? ',' : '.', grp = dec == ',' ? '.' : ',';
            return t.Replace(grp.ToString(), "").Replace(dec, '.');
        }
        // A single comma, as in 1,234, is grouping only under a culture that groups with ','. With
        // a null culture or any other culture it falls through and becomes a decimal point, giving
        // 1.234.
        if (lc >= 0 && Grouped(t, ','))                      // 1,234,567, or 1,234 where ',' groups
            if (t.IndexOf(',') != lc || pc?.NumberFormat.NumberGroupSeparator == ",")
                return t.Replace(",", "");
        if (ld >= 0 && Grouped(t, '.'))                      // 1.234.567 — only with more than one point
            if (t.IndexOf('.') != ld) return t.Replace(".", "");
        return t.Replace(',', '.');
    }

    /// <summary>
    /// The leading digit must be 1–9, so 0,123 never counts as grouped and stays a decimal.
    /// </summary>
    private static bool Grouped(string t, char g) =>
        Regex.IsMatch(t, @"^[-+]?[1-9]\d{0,2}(" + Regex.Escape(g.ToString()) + @"\d{3})+$");

    public static string F(object? v, string format)
    {
        var r = v as IFormattable;
        // Non-formattable values fall back to ToString, and null yields an empty string.
        return r != null ? r.ToString(format, Num) : v?.ToString() ?? "";
    }

    // -------------------------------------------------- sig‑4 size & percent

    /// <summary>
    /// Four significant digits. Picks decimals per magnitude so a value below 10 000
    /// keeps four significant digits (89.233 → 89.23) and a larger one is rounded to
    /// four significant digits with no decimals. Trailing zeros are dropped; from
    /// 10 000 000 on the exponent form is used.
    /// </summary>
    public static string Sig4(double? value)
    {
        if (value is not double v || double.IsNaN(v) || double.IsInfinity(v)) return "–";
        if (v == 0) v = 0;
        if (v == 0) return "0";
        // From 1e7 on the exponent form is used, e.g. 12 345 678 → "1.235e7".
        if (Math.Abs(v) >= 1e7) return v.ToString("0.###e0", Num);
        // These are the decimals needed for four significant digits. 89.233 has floor(log10) = 1,
        // giving 2 decimals; 12 345 has 4, giving −1.
        int decimals = 3 - (int)Math.Floor(Math.Log10(Math.Abs(v)));
        // Math.Round accepts only 0–15 digits, hence the clamp. Values at or above 10 000 are
        // rounded again below.
        double r = Math.Round(v, Math.Max(0, Math.Min(15, decimals)), MidpointRounding.AwayFromZero);
        if (decimals < 0)
        {
            // 4 significant digits of a value at or above 10 000.
            double unit = Math.Pow(10, -decimals);
            // With decimals = −1 the unit is 10, so 12 345 → 1 234.5 → 1 235 → 12 350.
            r = Math.Round(v / unit, MidpointRounding.AwayFromZero) * unit;
        }
        // Rounding can carry into the next power of ten (99.996 → 100.00): take one
        // decimal fewer so four significant digits remain.
        if (r != 0 && (int)Math.Floor(Math.Log10(Math.Abs(r))) != (int)Math.Floor(Math.Log10(Math.Abs(v))))
            decimals--;
        string s = r.ToString("N" + Math.Max(0, decimals), Num);
        string dec = Num.NumberFormat.NumberDecimalSeparator;
        // Zeros are trimmed only when a decimal separator is present, so the zeros of 12 350
        // survive.
        if (s.Contains(dec)) s = s.TrimEnd('0').TrimEnd(dec.ToCharArray());
        return s;
    }

    /// <summary>n significant digits (clamped 1–4), same adaptive rules.</summary>
    public static string SigN(double? value, int n)
    {
        if (value is not double v || double.IsNaN(v) || double.IsInfinity(v)) return "–";
        if (v == 0) return "0";
        n = Math.Max(1, Math.Min(4, n));
        if (Math.Abs(v) >= 1e7) return v.ToString("0." + new string('#', n - 1) + "e0", Num);
        int decimals = n - 1 - (int)Math.Floor(Math.Log10(Math.Abs(v)));
        // Same magnitude steps as Sig4, with n − 1 in place of 3.
        double r = decimals >= 0
            ? Math.Round(v, Math.Min(15, decimals), MidpointRounding.AwayFromZero)
            : Math.Round(v / Math.Pow(10, -decimals), MidpointRounding.AwayFromZero) * Math.Pow(10, -decimals);
        if (r != 0 && (int)Math.Floor(Math.Log10(Math.Abs(r))) != (int)Math.Floor(Math.Log10(Math.Abs(v))))
            decimals--;
        string s = r.ToString("N" + Math.Max(0, decimals), Num);
        string dec = Num.NumberFormat.NumberDecimalSeparator;
        if (s.Contains(dec)) s = s.TrimEnd('0').TrimEnd(dec.ToCharArray());
        return s;
    }

    /// <summary>Decimals to show for a percentage (clamped 2–4); 4 when there is no positive value.</summary>
    public static int DigitsFor(double? pct)
    {
        double p = pct ?? 0;
        // Written as !(p > 0) so that NaN also gets 4.
        if (!(p > 0)) return 4;
        // 0.5 % → −log10(0.005) ≈ 2.3 → 3 + 1 = 4 decimals; 12 % → 0.92 → 1 + 1 = 2; 100 % → 1,
        // raised to 2.
        return Math.Max(2, Math.Min(4, (int)Math.Ceiling(-Math.Log10(p / 100)) + 1));
    }

    // ------------------------------------------------------ counts & mem

    public static string Cells(long n) =>
        n < 1_000_000 && n < 250_000
            ? F(Math.Round(n / 1000d), "0") + "\u00A0k"
            : F(n / 1e6, n >= 1_000_000 ? "0.#" : "0.##") + "\u00A0M";

    /// <summary>
    /// Replaces the space between a digit and a following unit with a no-break
    /// space, so "12 cm" does not split at the line end.
    /// </summary>
    public static string Nb(string? s) =>
        string.IsNullOrEmpty(s) ? s! : Regex.Replace(s,
            @"(?<=\d) (?=(?:[kMGT]?B|[kMG]?Hz|k\b|M\b|%|°|mm|cm|m\b|m/s|m²|m³|km|in\b|ft\b|mph|psi|psf|Pa|kPa|bar|N\b|kN|lbf|kg|lb|W|kW|s\b|ms\b|µs|min\b|h\b|cells?\b|°C|°F|K\b|l/s|l\b|gpm|cfm))",
            "\u00A0");

    /// <summary>
    /// Below 0.95 GB the size shows in MB rounded to tens, never under 10: 0.5 GB → 512 → "~510
    /// MB". From 0.95 on it shows one GB decimal, so 0.95 gives "~1 GB".
    /// </summary>
    public static string Mem(double gb) =>
        gb < 0.95 ? "~" + F(Math.Max(10, Math.Round(gb * 1024 / 10) * 10), "0") + " MB"
                  : "~" + F(gb, "0.#") + " GB";
}

/// <summary>
/// A face's force group. The group is the attribute set <c>Calsavel.Force</c> with
/// string members <c>id</c> (the group's identity) and <c>name</c> (the user's label).
/// Reads are null‑safe: untagged faces yield no group.
/// </summary>
public static class Forces
{
    private const string SetName = "Calsavel.Force";

    public static (string? id, string? name) Read(CadShape.Face f)
    {
        // Any failure reading attributes counts as untagged, so one bad face does not stop a scan.
        try
        {
            if (!f.AttributeSets.NameIsUsed[SetName]) return (null, null);
            var set = f.AttributeSets[SetName];
            // A set without a name member reads with the default label "Force group", the same
            // default Write uses.
            return ((string?)set["id"].Value,
                    set.NameIsUsed["name"] ? (string?)set["name"].Value : "Force group");
        }
        catch { return (null, null); }
    }

    /// <summary>
    /// Tag a face with its group. Passing a null id clears the tag.
    /// </summary>
    public static void Write(CadShape.Face f, string? id, string? name)
    {
        // The old set is always deleted first, so a rewrite leaves exactly the id and name
        // members, and a null id leaves the face untagged.
        if (f.AttributeSets.NameIsUsed[SetName]) f.AttributeSets[SetName].Delete();
        if (id == null) return;
        var set = f.AttributeSets.Add(SetName);
        set.Add("id", CadShape.ValueTypeEnum.kStringType, id);
        set.Add("name", CadShape.ValueTypeEnum.kStringType, name ?? "Force group");
    }

    /// <summary>
    /// A fresh group id: "f" + 8 hex digits. The id stays the same when the group is renamed.
    /// </summary>
    public static string NewId() => "f" + Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>
    /// The patch id for a force-group id: "force_" followed by the id's ASCII letters and digits.
    /// </summary>
    public static string PatchOf(string id) =>
        "force_" + new string((id ?? "x").Where(c => char.IsLetterOrDigit(c) && c < 0x80).ToArray());

    /// <summary>
    /// The faces carrying any group, gathered by id. The name (first seen) rides along.
    /// </summary>
    public static Dictionary<string, (string? name, List<CadShape.Face> faces)> All(CadShape.PartDocument doc)
    {
        var groups = new Dictionary<string, (string? name, List<CadShape.Face> faces)>();
        foreach (CadShape.SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
            foreach (CadShape.Face f in b.Faces)
            {
                var (id, name) = Read(f);
                if (id == null) continue;
                // The first face seen fixes the group's name; later faces with another name join
                // under it.
                if (!groups.TryGetValue(id, out var g)) groups[id] = g = (name, new List<CadShape.Face>());
                g.faces.Add(f);
            }
        return groups;
    }

    public static void Rename(CadShape.PartDocument doc, string id, string name)
    {
        // Each call rescans every face of every body. Rewriting with the same id keeps the group
        // and changes only its label.
        if (All(doc).TryGetValue(id, out var g))
            foreach (CadShape.Face f in g.faces) Write(f, id, name);
    }

    /// <summary>Clear the group tag from every face of the group.</summary>
    public static void Remove(CadShape.PartDocument doc, string id)
    {
        if (All(doc).TryGetValue(id, out var g))
            foreach (CadShape.Face f in g.faces) Write(f, null, null);
    }
}

/// <summary>
/// Memoised body geometry — volume and bounding‑box shape.<para/>
///<para/>
/// Entries are keyed by the document's internal name and its model geometry
/// version. Entries of any other version are dropped on sight.
/// </summary>
public static class GeoCache
{
    private static string? version;
    private static readonly Dictionary<string, object?> memo = new();
    public static int Hits, Misses;

    /// <summary>
    /// The memo's version key: the document's internal name and its model geometry
    /// version. A failing query yields "" — uncached rather than mis-keyed.
    /// </summary>
    public static string Version(CadShape.PartDocument doc)
    {
        // A failure becomes "", which Usable treats as not cacheable.
        try { return doc.InternalName + "|" + doc.ComponentDefinition.ModelGeometryVersion; }
        catch { return ""; }
    }

    private static string VersionOf(CadShape.SurfaceBody b)
    {
        // Also catches a failing Parent or Document lookup, not just the version query.
        try { return Version(b.Parent.Document); }
        catch { return ""; }
    }

    /// <summary>
    /// True when reads under this version may be cached; drops every entry of any
    /// other version first.
    /// </summary>
    private static bool Usable(string v)
    {
        if (string.IsNullOrEmpty(v)) return false;
        // Only one version is held at a time, so switching documents or any geometry change
        // empties the memo.
        if (v != version) { memo.Clear(); version = v; }
        return true;
    }

    public static T Get<T>(CadShape.SurfaceBody b, string what, Func<T> f) =>
        Get<T>(VersionOf(b), b.Name + "|" + what, f);

    public static T Get<T>(CadShape.PartDocument doc, string what, Func<T> f) =>
        Get<T>(Version(doc), what, f);

    private static T Get<T>(string v, string key, Func<T> f)
    {
        // When the version is not cacheable, the query runs each time and the counters are left
        // alone.
        if (!Usable(v)) return f();
        // A stored null fails the `is T` test, so a null result (as Shape gives on failure) is
        // recomputed and counted as a miss on every call.
        if (memo.TryGetValue(key, out object? o) && o is T t) { Hits++; return t; }
        Misses++;
        T r = f();
        memo[key] = r;
        return r;
    }

    public static double Volume(CadShape.SurfaceBody b) => Get(b, "volume", () => b.Volume[0.01]);

    /// <summary>
    /// The body's bounding‑box shape: summed over its faces, the box centres
    /// (0..2), extents (3..5), squared centres (6..8) and centre products
    /// xy, yz, zx (9..11). Null when a value is not finite or the query fails.
    /// </summary>
    public static double[]? Shape(CadShape.SurfaceBody b) => Get(b, "shape12", () =>
    {
        try
        {
            var s = new double[12];
            foreach (CadShape.Face f in b.Faces)
            {
                var r = f.Evaluator.RangeBox;
                double x1 = (r.MinPoint.X + r.MaxPoint.X) / 2, x2 = (r.MinPoint.Y + r.MaxPoint.Y) / 2,
                       x3 = (r.MinPoint.Z + r.MaxPoint.Z) / 2;
                s[0] += x1; s[1] += x2; s[2] += x3;
                s[3] += r.MaxPoint.X - r.MinPoint.X; s[4] += r.MaxPoint.Y - r.MinPoint.Y; s[5] += r.MaxPoint.Z - r.MinPoint.Z;
                s[6] += x1 * x1; s[7] += x2 * x2; s[8] += x3 * x3;
                s[9] += x1 * x2; s[10] += x2 * x3; s[11] += x3 * x1;
            }
            // The values are sums, so face order does not matter; one NaN or infinite box anywhere
            // voids the whole result.
            return s.Any(v => double.IsNaN(v) || double.IsInfinity(v)) ? null : s;
        }
        catch { return null; }
    });

    /// <summary>Drop every memoised geometry fact.</summary>
    public static void Clear()
    {
        // Hits and Misses are not reset here.
        memo.Clear();
        version = null;
    }

    public static string Report() => $"version {version} · {memo.Count} remembered · {Hits} hits · {Misses} misses";
}
