using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Calsavel;

/// <summary>Which colour each boundary-condition row uses on a part. Each role
/// has a family of colours, and a condition takes a member of its role's
/// family, so a boundary condition has one colour wherever it appears.</summary>
public static class BoundaryColours
{
    const string VeilId = "Calsavel.Veils";
    public const double VeilOpacity = 0.15;
    public const double VeilFaded = 0.05;
    public const double VeilLit = 0.8;
    const double OutlineWeight = 3;
    const string KeyId = "Calsavel.Key";

    public static readonly Color Wall = C(0x9E9E9E);
    public static readonly Color SetWall = C(0xB0BEC5);
    public static readonly Color Editing = C(0xFFEB3B);

    // Each role's run of colours: a condition takes its place along the run
    // of its own role.
    static readonly Dictionary<Role, Color[]> Family = new()
    {
        [Role.Inlet] = new[] { C(0x1E88E5), C(0x64B5F6), C(0x0D47A1), C(0x4FC3F7), C(0x3949AB), C(0x90CAF9) },
        [Role.Outlet] = new[] { C(0xFB8C00), C(0xE53935), C(0xFFB74D), C(0xBF360C), C(0xF06292), C(0xFFCC80) },
        [Role.OpenFarField] = new[] { C(0x43A047), C(0x9CCC65), C(0x1B5E20), C(0x81C784) },
        [Role.SlipSymmetry] = new[] { C(0x8E24AA), C(0xBA68C8), C(0x6A1B9A) },
        [Role.Ground] = new[] { C(0x8D6E63), C(0x5D4037), C(0xA1887F) },
    };

    // A marked face's gradient run is ordered with its meaning: for an inlet
    // pale = slow and dark = fast, for an outlet pale = low pressure and
    // dark = high.
    static readonly Dictionary<Role, Color[]> Ramp = new()
    {
        [Role.Inlet] = new[] { C(0xB3E5FC), C(0x4FC3F7), C(0x1E88E5), C(0x3949AB), C(0x5E35B1), C(0x311B92) },
        [Role.Outlet] = new[] { C(0xFFE0B2), C(0xFFB74D), C(0xFB8C00), C(0xE64A19), C(0xC62828), C(0x7F0000) },
    };

    /// <summary>
    /// Builds an opaque colour from 0xRRGGBB. Alpha is 255 and any bits above 24 are dropped.
    /// </summary>
    static Color C(int rgb) => Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);

    /// <summary>The colour a role you are choosing right now gets: the first
    /// member of its family, the set-wall colour for a wall, and the plain
    /// wall colour while the role is unpicked.</summary>
    public static Color Preview(Role? r)
    {
        if (r == null) return Wall;
        if (r == Role.Wall) return SetWall;
        return Family.TryGetValue(r.Value, out var f) ? f[0] : Wall;
    }

    /// <summary>Every row's colour, keyed by RowKey.  Inlets and outlets with
    /// a marked range spread over their ramp by ascending value, heated walls
    /// climb the heat ramp by kind and value, and other conditions take the
    /// next member of their role's family in order of appearance.</summary>
    public static Dictionary<string, Color> Assign(IEnumerable<BRow> rows)
    {
        var res = new Dictionary<string, Color>();
        // First pass collects each distinct inlet and outlet condition that owns faces. Sorting by
        // kind, then value, lets ramp position follow the value.
        var heat = new Dictionary<Role, List<(string cond, string kind, double value)>>();
        foreach (var r in rows)
        {
            if (r.Tag is not { } t) continue;
            if (t.Role != Role.Inlet && t.Role != Role.Outlet) continue;
            if (r.Faces == null || r.Faces.Count == 0) continue;
            if (!heat.TryGetValue(t.Role, out var kinds)) heat[t.Role] = kinds = new();
            var cond = ConditionKey(t);
            // Rows with the same condition share one slot, so they get the same colour.
            if (kinds.Any(x => x.cond == cond)) continue;
            kinds.Add((cond, t.Kind ?? "", t.Value));
        }
        foreach (var list in heat.Values)
            list.Sort((a, b) => a.kind != b.kind
                ? string.CompareOrdinal(a.kind, b.kind)
                : a.value.CompareTo(b.value));

        var patchExtent = new Dictionary<Role, List<string>>();
        foreach (var r in rows)
        {
            if (r.Faces == null || r.Faces.Count == 0 || r.Kind == "side") continue;   // a group heads its boxes, it owns no faces
            var t = r.Tag;
            if (t is { IsHeat: true, Kind: not "heat_none" } && r.Kind != "body")
            {
                var kinds = rows.Where(x => x.Tag is { IsHeat: true, Kind: not "heat_none" })
                    .Select(x => (x.Tag.Kind, x.Tag.Value))
                    .Distinct()
                    .OrderBy(x => x.Kind)
                    .ThenBy(x => x.Value)
                    .ToList();
                int at = kinds.IndexOf((t.Kind, t.Value));
                int span = kinds.Count;
                var ramp = new[] { C(0xFFCC80), C(0xFFA726), C(0xF57C00), C(0xE64A19), C(0xC62828) };
                // Spreads distinct heat kinds and values over five shades. With 3 of them, the
                // indices are 0, 2 and 4. A single one takes index 3.
                res[r.Key] = ramp[span <= 1 ? 3 : (int)Math.Round(at * (ramp.Length - 1) / (double)(span - 1))];
            }
            else if (t is { Role: Role.Wall } && r.Kind != "body") res[r.Key] = SetWall;
            else if (t is not { Role: not Role.Wall } || !Family.ContainsKey(t.Role)) { if (r.Kind != "body") res[r.Key] = Wall; }
            else if (Ramp.TryGetValue(t.Role, out var run) && heat.TryGetValue(t.Role, out var kinds2))
            {
                int span = kinds2.Count;
                int at = kinds2.FindIndex(x => x.cond == ConditionKey(t));
                // A single condition sits mid-ramp, at index 2 of 6. Math.Round rounds halves to
                // even: 3 conditions give 1*5/2 = 2.5, so index 2.
                int stop = span == 1 ? run.Length / 2 - 1
                    : (int)Math.Round(at * (run.Length - 1) / (double)(span - 1));
                // Past six conditions the ramp cycles, so neighbours still differ but pale-to-dark
                // no longer follows the value.
                if (span > run.Length) stop = at % run.Length;
                // The clamp keeps the index within the run even if the condition isn't found (-1).
                res[r.Key] = run[Math.Max(0, Math.Min(run.Length - 1, stop))];
            }
            else
            {
                // This key rounds the value to nine decimal places, so family roles tell apart
                // values that ConditionKey would merge.
                string cond = $"{t.Kind}|{Math.Round(t.Value, 9).ToString("R", CultureInfo.InvariantCulture)}|{t.Terrain}|{t.Dir}";
                if (!patchExtent.TryGetValue(t.Role, out var ex)) patchExtent[t.Role] = ex = new();
                int at = ex.IndexOf(cond);
                if (at < 0) { ex.Add(cond); at = ex.Count - 1; }
                var famRun = Family[t.Role];
                // Colours repeat when there are more conditions than family members. The fifth
                // symmetry condition (index 4) reuses index 1.
                res[r.Key] = famRun[at % famRun.Length];
            }
        }
        return res;
    }

    // ---- the key --------------------------------------------------------

    internal static bool Veiled(BRow r, bool box)
        => box && r.Indent == 0 && r.Kind is "patch" or "group" && r.Body != null;

    /// <summary>The colour key's lines: each colour that actually stands in
    /// the list and what it means, plus a line for what has no colour.</summary>
    internal static List<(Color? colour, string meaning)> KeyLines(List<BRow> rows,
        Dictionary<string, Color> col, bool box)
    {
        var res = new List<(Color? colour, string meaning)>();
        if (rows == null || rows.Count == 0) return res;
        // Rows in the plain wall colour are left out, so unpicked rows never make a key line.
        var coloured = rows.Where(r => r.Faces != null && r.Faces.Count > 0
            && col.TryGetValue(r.Key, out var co) && co != Wall).ToList();
        void Use(Role role, string range)
        {
            // Heated conditions are left out here because they get their own line below.
            var shown = coloured.Where(r => r.Tag is { } t && t.Role == role && !t.IsHeat)
                .ToList();
            // Only set walls count. In the box view they also have to be veiled rows.
            if (role == Role.Wall) shown = shown.Where(r => col[r.Key] == SetWall
                && (!box || Veiled(r, box))).ToList();
            var colours = shown.Select(r => col[r.Key]).Distinct().ToList();
            if (colours.Count == 0) return;
            // The middle one of the distinct colours stands for the role: with 4 colours, index 2.
            // The range note is added only when more than one colour shows.
            res.Add((colours[colours.Count / 2], Roles.Info(role).Label + (role == Role.Wall ? ", set" : "")
                + (colours.Count > 1 && range != null ? " " + range : "")));
        }
        Use(Role.Inlet, "(pale = slow, dark = fast)");
        Use(Role.Outlet, "(pale = low, dark = high pressure)");
        Use(Role.SlipSymmetry, null);
        Use(Role.OpenFarField, null);
        Use(Role.Ground, null);
        var heated = coloured.Where(r => r.Tag is { IsHeat: true, Kind: not "heat_none" } && r.Kind != "body")
            .Select(r => col[r.Key]).Distinct().ToList();
        if (heated.Count > 0) res.Add((heated[heated.Count / 2], "Heated wall"
            + (heated.Count > 1 ? " (pale = little heat, deep red = a lot)" : "")));
        Use(Role.Wall, null);

        string left = Roles.Info(Role.Wall).Label, right = Roles.Info(Role.SlipSymmetry).Label;
        if (box)
        {
            res.Add((null, "No colour on the part: " + left));
            // This line appears only when a veiled, untagged row defaults to slip/symmetry.
            if (rows.Any(r => Veiled(r, box) && r.Tag == null && r.Default == right))
                res.Add((null, "No colour on the box: " + right));
        }
        else res.Add((null, "No colour: " + left));
        return res;
    }

    /// <summary>
    /// Condition identity rounds the value to three significant digits, so 1.2345 and 1.23 match,
    /// and 12345 becomes 12300.
    /// </summary>
    internal static string ConditionKey(Roles.Tag t) => $"{t.Kind}|{double.Parse(t.Value.ToString("G3", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture)}|{t.Terrain}|{t.Dir}";
}
