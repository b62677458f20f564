using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>A fan that lives INSIDE the geometry: anchored to a work plane of the CAD part.
/// Orientation = the work plane's normal.</summary>
public sealed class InnerFan
{
    /// <summary>Work plane name in the part.</summary>
    public string Plane { get; set; }
    /// <summary>Pressure-rise curve text.</summary>
    public string Curve { get; set; }
    /// <summary>
    /// Parsed from Curve on every access, so change Curve, not this list.
    /// </summary>
    public List<(double Q, double P)> Points => Roles.ParseCurve(Curve);
    /// <summary>+1: discharge runs with the plane's normal (exhaust); -1: against it (intake).</summary>
    public int Sign { get; set; } = 1;
}

/// <summary>Read/write the part's Calsavel.InnerFans attribute set (per study — so a part
/// with several studies keeps each one's fans).</summary>
public static class InnerFans
{
    private const string Set = "Calsavel.InnerFans";

    /// <summary>
    /// The key includes the active study id, so each study keeps its own fans.
    /// </summary>
    private static string Key(PartDocument doc) => Store.Key(Set, Studies.ActiveId(doc));

    public static List<InnerFan> Read(PartDocument doc)
    {
        // An unreadable set or malformed JSON yields an empty list instead of an exception.
        try
        {
            string name = Key(doc);
            if (!doc.AttributeSets.NameIsUsed[name]) return new();
            foreach (CadShape.Attribute a in doc.AttributeSets[name])
                if (a.Name == "fans")
                    return JsonSerializer.Deserialize<List<InnerFan>>(Convert.ToString(a.Value)) ?? new();
        }
        catch { }
        return new();
    }

    /// <summary>Write the set, REPLACING this study's previous fans. Empty list → set removed.</summary>
    public static void Write(PartDocument doc, List<InnerFan> fans)
    {
        string name = Key(doc);
        // The old set is deleted first, so an empty or null list leaves no set at all.
        if (doc.AttributeSets.NameIsUsed[name]) doc.AttributeSets[name].Delete();
        if (fans == null || fans.Count == 0) return;
        doc.AttributeSets.Add(name).Add("fans",
            ValueTypeEnum.kStringType, JsonSerializer.Serialize(fans));
    }

    public static WorkPlane PlaneOf(PartDocument doc, InnerFan f)
    {
        foreach (WorkPlane wp in doc.ComponentDefinition.WorkPlanes)
            if (wp.Name == f.Plane) return wp;
        return null;
    }

    /// <summary>Export geometry: the plane's root point + oriented unit normal,
    /// both in the part's coordinates (in METRES — cm ÷ 100); null if the
    /// plane is absent.</summary>
    public static (double[] Position, double[] Axis)? Geometry(PartDocument doc, InnerFan f)
    {
        try
        {
            var wp = PlaneOf(doc, f);
            if (wp == null) return null;
            var p = wp.Plane.RootPoint; var n = wp.Plane.Normal;
            double len = Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
            // cm ÷ 100 gives metres (a root X of 250 cm becomes 2.5). The normal is rescaled to
            // unit length, then flipped by Sign.
            return (new[] { p.X / 100, p.Y / 100, p.Z / 100 },
                    new[] { f.Sign * n.X / len, f.Sign * n.Y / len, f.Sign * n.Z / len });
        }
        catch { return null; }
    }

    /// <summary>Which study port does this fan's discharge reach? Dot product of the plane
    /// normal with (outlet centroid − inlet centroid): positive → discharge follows the normal
    /// (+1, exhaust); negative → against it (−1, intake). 0 when the ports can't be decided.</summary>
    public static int DownstreamSign(PartDocument doc, string plane, Study st = null)
    {
        try
        {
            WorkPlane wp = null;
            foreach (WorkPlane w in doc.ComponentDefinition.WorkPlanes)
                if (w.Name == plane) { wp = w; break; }
            if (wp == null) return 0;
            UnitVector n = wp.Plane.Normal;
            st ??= Study.Analyse(doc);
            double[] In = C(st.Inlets), Out = C(st.Outlets);
            if (In == null || Out == null) return 0;
            double dot = n.X * (Out[0] - In[0]) + n.Y * (Out[1] - In[1]) + n.Z * (Out[2] - In[2]);
            // Ports lying in the plane, or sharing a centroid, give a dot near zero; report 0
            // (undecided) rather than a sign from rounding noise.
            return Math.Abs(dot) < 1e-9 ? 0 : Math.Sign(dot);
        }
        catch { return 0; }

        // Area-weighted centroid of the ports with a centre
        static double[] C(IEnumerable<Study.Port> ps)
        {
            var w = ps.Where(p => p.Centre != null).ToList();
            if (w.Count == 0) return null;
            // Zero or negative port areas are floored to 1e-12 so such ports still count and the
            // total is never zero; with all areas zero the result is the plain mean of the
            // centres.
            double a = w.Sum(p => Math.Max(1e-12, p.AreaM2));
            return new[]
            {
                w.Sum(p => p.Centre[0] * Math.Max(1e-12, p.AreaM2)) / a,
                w.Sum(p => p.Centre[1] * Math.Max(1e-12, p.AreaM2)) / a,
                w.Sum(p => p.Centre[2] * Math.Max(1e-12, p.AreaM2)) / a,
            };
        }
    }

    /// <summary>Study-taint signature: any change to a fan's plane, sign or curve — or to the
    /// plane it sits ON (moved/flipped → the export geometry is stale) stales the model.</summary>
    public static string Signature(PartDocument doc)
    {
        var fans = Read(doc);
        if (fans.Count == 0) return "";
        return "fans:" + string.Join(";", fans.Select(f =>
        {
            var g = Geometry(doc, f);
            // "missing" makes deleting or renaming the plane change the signature.
            return $"{f.Plane}|{f.Sign}|{f.Curve}|" +
                   (g == null ? "missing" : string.Join(",",
                       g.Value.Position.Concat(g.Value.Axis).Select(x => x.ToString("F5", CultureInfo.InvariantCulture))));
        }));
    }

    public static string Line(PartDocument doc, InnerFan f, bool us)
    {
        string curve = FanEditor.Summary(f.Points, us);
        bool missing = PlaneOf(doc, f) == null;
        return $"Fan inside · {f.Plane}{(missing ? " (plane missing!)" : "")} · {curve}";
    }
}
