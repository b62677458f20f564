using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Calsavel;

/// <summary>
/// Everything the run chose on its own - one reader, one table, every place that shows it.
/// The JSON is <c>summary.assumptions</c>; the fields are named in whose terms the reader thinks
/// - What / Is / Where - and the words and the wording live here, not in any window that shows
/// them. Nothing here judges a result and nothing swallows a mistake: anything in the list that
/// cannot be read is <b>counted</b>, not dropped, and a JSON that is not there or not an object is
/// "no list" - never an empty one.
/// </summary>
public static class Assumptions
{
    /// <summary>
    /// Anything other than may_change or check, including an unknown word, ranks with info.
    /// </summary>
    public static readonly string[] Weights = { "may_change", "check", "info" };
    public static readonly string[] Categories = {
        "material", "boundary", "model",
        "mesh", "numerics", "limits",
    };

    // The names the run may say, in the order of the registry below.
    public static readonly string[] Ids =
    {
        "material.fluid_constant", "material.table_end", "material.water_expansion", "material.water_hot",
        "material.custom_mixing", "material.custom_newtonian", "material.library_fluid", "material.solid_guessed",
        "material.measure_cp", "boundary.outside_emissivity", "boundary.room_h_fixed", "boundary.outside_h_estimate",
        "boundary.outlets_one_way", "boundary.backflow_temperature", "boundary.inlet_direction_unused", "boundary.wind_blockage",
        "boundary.turbulence_default", "boundary.turbulence_not_applied", "boundary.fan_curve_range", "boundary.inner_fan_zero",
        "model.turbulence_auto", "model.sst_instead", "model.sweep_mixed", "model.radiation_rays",
        "model.still_rescale", "model.still_length_fallback", "model.incompressible", "model.sound_speed_air",
        "model.porous_fit", "model.porous_across", "model.porous_thickness", "model.body_stands_still",
        "model.steady_mean", "model.roughness_low", "mesh.one_mesh", "mesh.draft",
        "mesh.joined_bodies", "mesh.cell_limit", "mesh.reused", "mesh.still_uniform",
        "mesh.details_not_checked", "mesh.passages_not_checked", "mesh.roughness_planned", "numerics.heat_not_checked",
        "numerics.extended", "numerics.residual_plateau", "numerics.iteration_limit", "numerics.schemes",
        "numerics.verify_steady", "numerics.mesh_order", "numerics.passive_range", "numerics.transient_mean",
        "limits.temperature_limit", "limits.warm_up", "limits.one_limit", "limits.forces_incomplete",
        "limits.pressure_basis", "limits.legend_left_out", "limits.cases_missing",
    };

    /// Each known id with its place in <see cref="Ids"/> - the tie-break within a weight.
    public static readonly IReadOnlyDictionary<string, int> Registry =
        Ids.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);

    /// may_change first, then check, then everything else.
    public static int WeightRank(string w) => w == "may_change" ? 0 : w == "check" ? 1 : 2;

    /// <summary>
    /// An unknown or missing source gives null, and Val then adds no parentheses.
    /// </summary>
    public static string SourceWords(string source) => source switch
    {
        "typed" => "typed by you",
        "picked" => "picked by you",
        "default" => "our default",
        "derived" => "worked out by us",
        _ => null,
    };

    // ---- links, from data ---------------------------------------------------------------------
    // The NAME says where the fix is, not the sentence: the sentence is free text and free text
    // is never parsed - the words of THIS table are the ones that speak.

    /// The window each reader-name points at - each name names exactly one step window.
    public static readonly IReadOnlyDictionary<string, (int num, string where)> StepWindows =
        new Dictionary<string, (int, string)>
        {
            // The number is the argument passed to OpenStep; the text is what LinkText shows.
            ["open:geometry"]    = (1, "1 Geometry"),
            ["open:boundaries"]  = (2, "2 Boundaries"),
            ["open:fluid_flow"]  = (3, "3 Fluid & flow"),
            ["open:mesh"]        = (4, "4 Mesh"),
            ["open:run"]         = (5, "5 Run"),
        };

    /// Act names the window already runs - one table feeding every place that shows the words.
    public static readonly IReadOnlyDictionary<string, string> QualityActions =
        new Dictionary<string, string>
        {
            ["check_mesh"    ] = "Check the mesh",
            ["verify"        ] = "Verify ×3",
            ["verify_finer"  ] = "Check on a finer mesh",
            ["run_longer"    ] = "Run longer",
            ["run_standard"  ] = "Run on the Standard mesh",
            ["run_fine"      ] = "Run on the Fine mesh",
            ["transient"     ] = "Continue as transient",
        };

    /// The opener the step windows register, read only at the moment the reader clicks.
    public static Action<int> OpenStep;
    public static string LastOpened;  // the last thing a link did

    /// <summary>
    /// The link text for a name the windows speak, else null (no link, no arrow - never a dead
    /// link). Step names say WHERE the fix is; act names say what the run is about to DO.
    /// </summary>
    public static string LinkText(string action)
    {
        if (action == null) return null;
        // "open:fluid_flow" gives "Change it in 3 Fluid & flow ›"; "run_longer" gives "Run longer
        // ›".
        return StepWindows.TryGetValue(action, out var s) ? "Change it in " + s.where + " ›"
             : QualityActions.TryGetValue(action, out var a) ? a + " ›"
             : null;
    }

    /// <summary>
    /// Open what the reader's words point at: a step window (<see cref="OpenStep"/> set once
    /// registered), else a quality action (<see cref="PostWindow.Act"/>). False when the name is
    /// unknown, so a caller prints a fallback sentence instead of a dead click.
    /// </summary>
    public static bool Open(string action, string jobFolder)
    {
        if (action == null) return false;
        // LastOpened is set and true is returned even when no opener is registered yet.
        if (StepWindows.TryGetValue(action, out var s)) { LastOpened = $"step {s.num}"; OpenStep?.Invoke(s.num); return true; }
        // A null Act still returns true, because the name is known.
        if (QualityActions.ContainsKey(action)) { LastOpened = $"quality {action}"; PostWindow.Act?.Invoke(action, jobFolder); return true; }
        return false;
    }

    public static AssumptionList Read(JsonElement summary)
    {
        if (summary.ValueKind != JsonValueKind.Object || !summary.TryGetProperty("assumptions", out var rule) ||
            rule.ValueKind != JsonValueKind.Object) return null;   // missing or not an object = no list, never an empty one
        // Version is 0 when it is missing, not a number, or outside Int32.
        int version = rule.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

        var list = new List<Assumption>();
        int skipped = 0, idx = 0;
        if (rule.TryGetProperty("entries", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var item in items.EnumerateArray())
            {
                // idx advances for every array element, including skipped ones, so Index is the
                // position in the raw array.
                var e = Entry(item, idx++);
                if (e == null) skipped++; else list.Add(e);
            }

        // Two entries claiming one id (hand-edited file, a run's bug) - the first wins, the rest
        // are counted: a duplicate must not crash the list or print the same line twice.
        var seen = new HashSet<string>();
        var uniq = new List<Assumption>();
        // The first entry in array order keeps the id; each later one adds to Skipped.
        foreach (var e in list) { if (seen.Add(e.Id)) uniq.Add(e); else skipped++; }

        return new AssumptionList { Version = version, Entries = Order(uniq), Skipped = skipped };
    }

    /// <summary>
    /// The summary FILE, read where it stands - vanished or unreadable = no list, like every
    /// reader here; never a throw on the GUI thread.
    /// </summary>
    public static AssumptionList ReadFile(string summaryPath)
    {
        // Any failure, such as a missing file, a read error or bad JSON, returns null. Read has
        // built its strings before the document is disposed.
        try { using var doc = JsonDocument.Parse(File.ReadAllText(summaryPath)); return Read(doc.RootElement); }
        catch { return null; }
    }

    /// Weight first, then the run's own order.
    public static List<Assumption> Order(System.Collections.Generic.IEnumerable<Assumption> entries) =>
        entries.OrderBy(e => e.WeightRank).ThenBy(e => e.Index).ToList();

    /// <summary>
    /// The weight first, exactly like <see cref="Order"/>; within a weight, the place of the id
    /// in <see cref="Registry"/>. A name unknown to this build sorts after every known one.
    /// </summary>
    public static List<Assumption> OrderByRegistry(System.Collections.Generic.IEnumerable<Assumption> entries) =>
        entries.OrderBy(e => e.WeightRank)
               .ThenBy(e => Registry.TryGetValue(e.Id, out var r) ? r : int.MaxValue)
               .ThenBy(e => e.Index).ToList();

    // ---- reading ------------------------------------------------------------------------------

    static string Str(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => string.IsNullOrWhiteSpace(v.GetString()) ? null : v.GetString().Trim(),
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "yes",
            JsonValueKind.False => "no",
            _ => null,
        } : null;

    // A number as JSON wrote it, unless it carries more than six significant digits - then a
    // shorter form for reading.
    static string Short(string raw, bool number)
    {
        if (!number || raw == null) return raw;
        // An integer is kept whole however long it is.
        if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) < 0) return raw;                 // an integer: JSON said it exactly once
        // Counts significant digits by dropping the sign, the exponent, the point and leading and
        // trailing zeros. "-0.00123456789" gives 9 digits and "1.500000000" gives 2.
        var digits = raw.TrimStart('-').Split('e', 'E')[0].Replace(".", "").TrimStart('0').TrimEnd('0').Length;
        if (digits <= 6) return raw;                                                 // already short - leave it alone
        // Text that will not parse as a double is shown as written.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return raw;
        var inv = CultureInfo.InvariantCulture;
        // "-0.00123456789" becomes "-0.001235" through G4; "1234567.8" is at least 1e6 and becomes
        // "1.235e+6".
        return Math.Abs(d) is >= 1e-3 and < 1e6
            ? double.Parse(d.ToString("G4", inv), inv).ToString("0.##########", inv)  // 6-7 digits of air speed -> 2.0117
            : d.ToString("0.###e+0", inv);                                         // out of the ordinary -> e-notation, still shorter
    }

    static Assumption Entry(JsonElement e, int index)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        var id = Str(e, "id");
        var text = Str(e, "text");
        // Str turns a number or boolean into text, so this second test is what rejects an id that
        // is not a JSON string.
        if (id == null || text == null || !e.TryGetProperty("id", out var r) || r.ValueKind != JsonValueKind.String)
            return null;                                                             // the id is the identity, the text is the promise
        // A null here is counted in Skipped by Read like any other unreadable entry.
        if (text.Contains('‹')) return null;                                         // an unfilled hole is never a promise - quiet skip, not an error

        string what = null, is2 = null, unit = null;
        if (e.TryGetProperty("value", out var val) && val.ValueKind == JsonValueKind.Object)
        {
            what = Str(val, "what");
            // Only a JSON number is shortened; the same digits sent as a string stay as they are.
            is2 = Short(Str(val, "is"), val.TryGetProperty("is", out var iv) && iv.ValueKind == JsonValueKind.Number);
            unit = Str(val, "unit");
        }
        var where = new List<string>();
        // Blank or non-string elements are left out without adding to Skipped.
        if (e.TryGetProperty("where", out var wa) && wa.ValueKind == JsonValueKind.Array)
            foreach (var w in wa.EnumerateArray())
                if (w.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(w.GetString())) where.Add(w.GetString());

        // The category falls back to the id's dotted prefix.
        var cat = Str(e, "category") ?? (id.Contains('.') ? id[..id.IndexOf('.')] : null);
        // A missing weight becomes "info" (rank 2). Category stays null when it is not given and
        // the id has no dot.
        return new Assumption
        {
            Id = id, Category = cat, Weight = Str(e, "weight") ?? "info", Text = text,
            What = what, Is = is2, Unit = unit, Source = Str(e, "source"), When = Str(e, "when"),
            Where = where, Action = Str(e, "action"), Index = index,
        };
    }

    // ---- compare ------------------------------------------------------------------------------

    /// <summary>
    /// What two runs actually chose DIFFERENTLY - from their two lists, never from a free text
    /// beside them. Pairs entries up by <c>id</c> (the stable identity - weight/text/category may
    /// change between builds without it meaning "a choice changed").
    /// </summary>
    public static List<string> Differences(AssumptionList a, AssumptionList b, string nameA = "A", string nameB = "B")
    {
        if (a == null || b == null) return null;   // no honest list to read - the caller says that, no line here
        // Requires unique ids in both lists. Lists from Read meet this; a list built another way
        // with a repeated id would throw here.
        var A = a.Entries.ToDictionary(e => e.Id);  // ids are unique after Read - the ToDictionary cannot throw on a hand-edited file
        var B = b.Entries.ToDictionary(e => e.Id);
        var lines = new List<(int, int, string)>();   // (weight, index, sentence) - sorted below: weight first, then where each one lives

        foreach (var id in A.Keys.Union(B.Keys))
        {
            A.TryGetValue(id, out var ea); B.TryGetValue(id, out var eb);
            var e0 = ea ?? eb;                        // id, category, weight are the same named thing either way
            // A missing side counts as rank 9, so the minimum is the rank of whichever side has
            // the entry. When both have it, the heavier weight wins.
            int w = Math.Min(ea?.WeightRank ?? 9, eb?.WeightRank ?? 9);
            // Entries found only in B get 100000 added to their index, so within one weight every
            // entry A has sorts before the B-only ones. This holds only while A has fewer than
            // 100000 entries.
            int ix = ea != null ? ea.Index : 100000 + eb.Index;
            string subject = Subject(e0);
            if (ea != null && eb != null)
            {
                if (ea.ValueKey != eb.ValueKey)
                    lines.Add((w, ix, $"{subject}: {Val(ea)} in {nameA}, {Val(eb)} in {nameB}."));
            }
            else if (ea != null) lines.Add((w, ix, "Only in " + nameA + ": " + ea.Text));
            else lines.Add((w, ix, "Only in " + nameB + ": " + eb.Text));
        }

        // No differences = no panel - but two runs on different assumptions never print as
        // "Same run" either.
        if (lines.Count == 0) return null;
        // Reached only when every line is an info entry and every shared id has the same value, so
        // all lines are "Only in" info entries. They are folded into one sentence instead of being
        // listed.
        if (lines.All(z => z.Item1 == 2) && A.Keys.Intersect(B.Keys).All(k => A[k].ValueKey == B[k].ValueKey))
            return new List<string> { "The runs rest on different assumptions: an information entry is told in one run only." };
        // A check firing in one run only prints first, then each line in its own place.
        return lines.OrderBy(z => z.Item1).ThenBy(z => z.Item2).Select(z => z.Item3).ToList();
    }

    // The thing itself, for a line that starts with it: the reader's own words for the choice
    // when the entry has them, else the leaf of the dotted id with its underscores as spaces.
    static string Subject(Assumption e)
    {
        if (!string.IsNullOrWhiteSpace(e.What)) return char.ToUpperInvariant(e.What[0]) + e.What[1..];
        // "material.fluid_constant" becomes "Fluid constant"; an id with no dot is used whole.
        string s = e.Id.Contains('.') ? e.Id[(e.Id.IndexOf('.') + 1)..] : e.Id;
        s = s.Replace('_', ' ');
        return char.ToUpperInvariant(s[0]) + s[1..];
    }

    static string Val(Assumption e)
    {
        // Is "2.012", Unit "m/s" and Source "default" give "2.012 m/s (our default)". With no Is,
        // the value reads "as told".
        var v = string.IsNullOrWhiteSpace(e.Is) ? "as told" : e.Is + (string.IsNullOrWhiteSpace(e.Unit) ? "" : " " + e.Unit);
        var src = SourceWords(e.Source);
        return src == null ? v : v + " (" + src + ")";
    }
}
