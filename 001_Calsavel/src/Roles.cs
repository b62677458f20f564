using System.Globalization;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// The face tags: a face's role and its values, kept in the face attribute set
/// <see cref="StepPartModel.TagSet"/>, and face groups in <see cref="StepPartModel.GroupSet"/>.
/// </summary>
public static class Roles
{
    /// <summary>A face's role and the values riding along with it. Fields, so a value can be passed by ref.</summary>
    public sealed class Tag
    {
        public Role Role;
        /// <summary>What <see cref="Value"/> is: "speed", "flow", "ptotal", "fan", "wind", "heat_…" …</summary>
        public string Kind = "speed";
        public double Value;
        /// <summary>"normal", a vector "x,y,z", or a feature (<see cref="FeatureDir"/>).</summary>
        public string Dir = "normal";
        public string? Terrain;
        public double TurbI, TurbL;
        public bool TurbOwn;
        public double? TempC;
        public double Emis;
        public string? Preset;
        public double? TaC;
        public double Ks;
        public string? KsPreset;
        /// <summary>A fan's curve as <see cref="CurveString"/> writes it (with FanMath's linear mark).</summary>
        public string? Curve;

        /// <summary>The fixed direction <see cref="Dir"/> holds; null for "normal" or a feature.</summary>
        public double[]? DirVector => VectorOf(Dir);
        /// <summary>The fan curve <see cref="Curve"/> holds, flow m³/s and pressure rise Pa.</summary>
        public List<(double FlowM3S, double Pa)> FanCurve => ParseCurve(Curve);
        public bool IsHeat => Kind?.StartsWith("heat_", StringComparison.Ordinal) == true;
        public bool IsRough => Role == Role.Wall && Ks > 0;
        internal Tag Clone() => (Tag)MemberwiseClone();
    }

    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    private static readonly RoleInfo[] all =
    [
        new() { Role = Role.Inlet, Label = "Inlet", HasValue = true, ValueName = "Velocity", Unit = "m/s", Default = 1, Patch = "inlet" },
        new() { Role = Role.Outlet, Label = "Outlet", HasValue = true, ValueName = "Pressure", Unit = "Pa", Default = 0, Patch = "outlet" },
        new() { Role = Role.OpenFarField, Label = "Open (far field)", Patch = "farfield" },
        new() { Role = Role.Wall, Label = "Wall (no-slip)", Patch = "wall" },
        new() { Role = Role.SlipSymmetry, Label = "Symmetry / slip wall", Patch = "symmetry" },
        new() { Role = Role.Ground, Label = "Ground", Patch = "ground" },
    ];
    private static readonly RoleInfo[] more =
    [
        new() { Role = Role.Opening, Label = "Opening", HasValue = true, ValueName = "Pressure", Unit = "Pa", Patch = "opening" },
        new() { Role = Role.HeatSource, Label = "Heat source", HasValue = true, ValueName = "Power", Unit = "W", Patch = "heat" },
        new() { Role = Role.Solid, Label = "Solid", Patch = "solid" },
        new() { Role = Role.None, Label = "None", Patch = "wall" },
        new() { Role = Role.Unset, Label = "(not set)", Patch = "wall" },
    ];

    /// <summary>The roles a face can be tagged with, in the order the tag dialog lists them.</summary>
    public static RoleInfo[] All => all;
    public static RoleInfo Info(Role r) => all.Concat(more).First(i => i.Role == r);

    // ---- tags ----

    public static Tag? Read(Face f) => Read(f.Doc.Part, f.Id);
    /// <summary>Edges keep no tags in a STEP part, so this is null unless the edge has the set.</summary>
    public static Tag? Read(Edge e) => e.AttributeSets.NameIsUsed[StepPartModel.TagSet] ? FromValues(e.AttributeSets[StepPartModel.TagSet].ToDictionary(a => a.Name, a => Convert.ToString(a.Value, C) ?? "")) : null;
    public static Tag? Read(IPartModel part, string faceId)
        => part.Attributes(faceId, StepPartModel.TagSet) is { } a ? FromValues(a) : null;

    private static Tag? FromValues(IReadOnlyDictionary<string, string> a)
    {
        if (!a.TryGetValue("role", out var role) || !Enum.TryParse(role, out Role r)) return null;
        string? S(string k) => a.TryGetValue(k, out var v) && v != "" ? v : null;
        double? N(string k) => S(k) is { } v && double.TryParse(v, NumberStyles.Float, C, out var x) ? x : null;
        return new Tag
        {
            Role = r, Kind = S("kind") ?? "speed", Value = N("value") ?? 0, Dir = S("dir") ?? "normal", Terrain = S("terrain"),
            TurbI = N("turbI") ?? 0, TurbL = N("turbL") ?? 0, TurbOwn = S("turbOwn") == "1", TempC = N("tempC"), Emis = N("emis") ?? 0,
            Preset = S("preset"), TaC = N("taC"), Ks = N("ks") ?? 0, KsPreset = S("ksPreset"), Curve = S("curve"),
        };
    }

    private static (Dictionary<string, string> v, Dictionary<string, string> t) ToValues(Tag t)
    {
        var v = new Dictionary<string, string> { ["role"] = t.Role.ToString(), ["schema"] = "1", ["kind"] = t.Kind ?? "speed", ["value"] = StepPartModel.Num(t.Value), ["dir"] = t.Dir ?? "normal" };
        var ty = new Dictionary<string, string> { ["value"] = "double" };
        void D(string k, double? x) { if (x is double d) { v[k] = StepPartModel.Num(d); ty[k] = "double"; } }
        void S(string k, string? s) { if (!string.IsNullOrEmpty(s)) v[k] = s!; }
        S("terrain", t.Terrain);
        if (t.TurbOwn || t.TurbI != 0 || t.TurbL != 0) { D("turbI", t.TurbI); D("turbL", t.TurbL); v["turbOwn"] = t.TurbOwn ? "1" : "0"; }
        D("tempC", t.TempC); if (t.Emis != 0) D("emis", t.Emis); S("preset", t.Preset); D("taC", t.TaC);
        if (t.Ks != 0) D("ks", t.Ks); S("ksPreset", t.KsPreset); S("curve", t.Curve);
        return (v, ty);
    }

    public static void Write(Face f, Tag t) => Write(f.Doc.Part, f.Id, t);
    /// <summary>Throws NotInStepPart: a STEP part keeps no tags on edges.</summary>
    public static void Write(Edge e, Tag t) => e.AttributeSets.Add(StepPartModel.TagSet);
    public static void Write(IPartModel part, string faceId, Tag t)
    {
        var (v, ty) = ToValues(t);
        part.SetAttributes(faceId, StepPartModel.TagSet, v, ty);
    }
    public static void Write(IPartModel part, string faceId, Role role, double value)
        => Write(part, faceId, new Tag { Role = role, Value = value });

    public static void Clear(Face f) { if (f.Doc.Part.HasAttributes(f.Id, StepPartModel.TagSet)) f.Doc.Part.SetAttributes(f.Id, StepPartModel.TagSet, null); }
    public static void Clear(Edge e) { if (e.AttributeSets.NameIsUsed[StepPartModel.TagSet]) e.AttributeSets[StepPartModel.TagSet].Delete(); }

    /// <summary>Takes the tags and groups off every face of the bodies <paramref name="which"/> passes (all when null).</summary>
    public static void ClearAll(PartDocument doc, Func<SurfaceBody, bool>? which = null)
    {
        using (doc.Part.Edit("Clear boundaries"))
            foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
                if (which?.Invoke(b) ?? true)
                    foreach (Face f in b.Faces) { Clear(f); SetGroup(f, null); }
    }

    public static Tag Copy(Tag t) => t.Clone();

    public static IEnumerable<Face> Faces(SurfaceBody b) => b.Faces;

    /// <summary>The tagged faces of the bodies <paramref name="which"/> passes, counted by role, e.g.
    /// "1 inlet, 2 outlet"; null when no face has a tag.</summary>
    public static string? Summary(PartDocument doc, Func<SurfaceBody, bool>? which = null)
    {
        var n = new List<Role>();
        foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
            if (which?.Invoke(b) ?? true)
                foreach (Face f in b.Faces) if (Read(f) is { } t) n.Add(t.Role);
        return n.Count == 0 ? null : string.Join(", ", n.GroupBy(r => r).OrderBy(g => g.Key).Select(g => g.Count() + " " + Info(g.Key).Label.ToLowerInvariant()));
    }

    /// <summary>The tagged edges (openings) of every body. A STEP part keeps openings as faces, so its
    /// edges are read only when some tag sits on an owner that is not a body or face.</summary>
    public static IEnumerable<(SurfaceBody body, Edge edge, Tag op)> Openings(PartDocument doc)
    {
        if (doc.Part is StepPartModel s && s.OwnersOf(StepPartModel.TagSet).All(o => s.Face(o) != null || s.Body(o) != null)) yield break;
        foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
            foreach (Edge e in b.Edges)
                if (Read(e) is { } t) yield return (b, e, t);
    }

    // ---- groups ----

    public static string? Group(Face f)
        => f.Doc.Part.Attributes(f.Id, StepPartModel.GroupSet) is { } a && a.TryGetValue("id", out var g) && g != "" ? g : null;
    public static void SetGroup(Face f, string? id)
    {
        if (id is null) { if (f.Doc.Part.HasAttributes(f.Id, StepPartModel.GroupSet)) f.Doc.Part.SetAttributes(f.Id, StepPartModel.GroupSet, null); }
        else f.Doc.Part.SetAttributes(f.Id, StepPartModel.GroupSet, new Dictionary<string, string> { ["id"] = id });
    }
    public static string NewGroupId() => "g" + Guid.NewGuid().ToString("N").Substring(0, 12);

    // ---- directions ----

    /// <summary>"x,y,z" for a vector; "normal" for none.</summary>
    public static string DirString(double[]? v)
        => v is null || v.Length < 3 ? "normal" : string.Join(",", v.Take(3).Select(x => x.ToString("R", C)));
    private static double[]? VectorOf(string? dir)
    {
        var p = (dir ?? "").Split(',');
        if (p.Length != 3) return null;
        var v = new double[3];
        for (int i = 0; i < 3; i++) if (!double.TryParse(p[i], NumberStyles.Float, C, out v[i])) return null;
        return v;
    }
    /// <summary>A direction along a work plane's normal ("wp") or a work axis ("wa"), kept by name and sign.</summary>
    public static string FeatureDir(string kind, string name, int sign) => kind + ":" + (sign < 0 ? "-" : "+") + ":" + name;
    /// <summary>The feature a direction follows: (kind, name, sign); null for "normal" or a vector.</summary>
    public static (string, string, int)? FeatureOf(string? dir)
    {
        var p = (dir ?? "").Split([':'], 3);
        return p.Length == 3 && p[0] is "wp" or "wa" && p[1] is "+" or "-" ? (p[0], p[2], p[1] == "-" ? -1 : 1) : null;
    }
    /// <summary>The tag's direction as a vector: its feature's (null when the feature is gone) or its fixed one.</summary>
    public static double[]? DirOf(PartDocument doc, Tag? t)
    {
        if (t is null) return null;
        if (FeatureOf(t.Dir) is not var (kind, name, sign)) return t.DirVector;
        try
        {
            var cd = doc.ComponentDefinition;
            double[]? v = kind == "wp"
                ? cd.WorkPlanes.Where(w => w.Name == name).Select(w => w.Plane.Normal).Select(n => new[] { n.X, n.Y, n.Z }).FirstOrDefault()
                : cd.WorkAxes.Where(w => w.Name == name).Select(w => w.Line.Direction).Select(n => new[] { n.X, n.Y, n.Z }).FirstOrDefault();
            return v?.Select(x => x * sign).ToArray();
        }
        catch (NotInStepPart) { return null; }
    }

    // ---- fan curves ----

    /// <summary>"q:p;q:p…" in m³/s and Pa.</summary>
    public static string CurveString(IEnumerable<(double, double)> pts)
        => string.Join(";", pts.Select(x => x.Item1.ToString("R", C) + ":" + x.Item2.ToString("R", C)));
    /// <summary>The points of a curve string; FanMath's linear mark and bad pairs are skipped.</summary>
    public static List<(double FlowM3S, double Pa)> ParseCurve(string? s)
    {
        var r = new List<(double, double)>();
        foreach (var pair in (s ?? "").Split('|')[0].Split(';'))
        {
            var p = pair.Split(':');
            if (p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, C, out var q) && double.TryParse(p[1], NumberStyles.Float, C, out var pa))
                r.Add((q, pa));
        }
        return r;
    }
}

/// <summary>How a role is shown and what value it takes.</summary>
public sealed class RoleInfo
{
    public Role Role { get; init; }
    public string Label { get; init; } = "";
    public bool HasValue { get; init; }
    public string ValueName { get; init; } = "";
    public string Unit { get; init; } = "";
    public double Default { get; init; }
    /// <summary>The mesh patch name the role becomes.</summary>
    public string Patch { get; init; } = "";
}
