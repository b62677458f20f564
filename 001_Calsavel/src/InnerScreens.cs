using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// A porous screen at a piece's inner fan: a filter or cellular core carried on the same plane and disc as the
/// inner fan, described as its own porous <see cref="BodyTag"/>.
/// </summary>
public sealed class InnerScreen
{
    public string Plane { get; set; }                           // owning inner fan's plane (the face the piece carries the screen on)
    public string Mode { get; set; } = "datasheet";
    public string Points { get; set; } = "";
    public double Open { get; set; } = 0.40;
    public double HoleMm { get; set; } = 3;
    public double ThickMm { get; set; } = 2;
    /// <summary>
    /// A null Mode or Points, as deserialized JSON can give, falls back to the defaults.
    /// </summary>
    public BodyTag Tag() => new()
    {
        Role = BodyRole.Porous, PorMode = Mode ?? "datasheet", PorPoints = Points ?? "", PorOpen = Open, PorHoleMm = HoleMm, PorThickMm = ThickMm
    };
}

public static class InnerScreens
{
    const string Set = "Calsavel.InnerScreens";
    /// <summary>
    /// Screens are stored per active study, so each study keeps its own list.
    /// </summary>
    static string Key(PartDocument doc) => Store.Key(Set, Studies.ActiveId(doc));

    /// <summary>
    /// Any failure while reading yields an empty list, and the first attribute named "screens"
    /// wins.
    /// </summary>
    public static List<InnerScreen> Read(PartDocument doc)
    {
        try
        {
            var key = Key(doc);
            if (!doc.AttributeSets.NameIsUsed[key]) return new List<InnerScreen>();
            foreach (Calsavel.CadShape.Attribute a in doc.AttributeSets[key])   // ManagedWrapper breaks LINQ Where
                if (a.Name == "screens") return JsonSerializer.Deserialize<List<InnerScreen>>(Convert.ToString(a.Value)) ?? new List<InnerScreen>();
        }
        catch { }
        return new List<InnerScreen>();
    }
    public static void Write(PartDocument doc, List<InnerScreen> l)
    {
        var key = Key(doc);
        // The whole set is dropped before writing, so a null or empty list leaves nothing stored,
        // which Read returns as an empty list.
        if (doc.AttributeSets.NameIsUsed[key]) doc.AttributeSets[key].Delete();
        if (l == null || l.Count == 0) return;
        doc.AttributeSets.Add(key).Add("screens", ValueTypeEnum.kStringType, JsonSerializer.Serialize(l));
    }
    /// <summary>The screen's plane — the name-match lives in one place so every caller resolves it the same way.</summary>
    public static WorkPlane PlaneOf(PartDocument doc, InnerScreen s) =>
        doc.ComponentDefinition.WorkPlanes.Cast<WorkPlane>().FirstOrDefault(w => w.Name == s.Plane);

    /// <summary>
    /// The screen's disc on its plane — the inner fan's disc.
    /// </summary>
    public static (double[] ctr, double[] axis)? Geometry(PartDocument doc, InnerScreen s) =>
        InnerFans.Geometry(doc, new InnerFan { Plane = s.Plane, Sign = 1 });   // the screen's disc IS its fan's disc

    /// <summary>Fingerprint of every MEMBERSHIP + SHAPE the screens carry — the screen summary's dependency.</summary>
    public static string Signature(PartDocument doc)
    {
        // This is empty when Edition.Porous is false or there are no screens, so the fingerprint
        // is unchanged by them.
        if (!Edition.Porous) return "";
        var ks = Read(doc);
        if (ks.Count == 0) return "";
        return "screens:" + string.Join(";", ks.Select(s =>
        {
            // Doubles use the round-trip format and coordinates use five fixed decimals in
            // invariant culture, so the text does not change with culture. A plane that cannot be
            // resolved still contributes "missing".
            var g = Geometry(doc, s);
            return $"{s.Plane}|{s.Mode}|{s.Points}|{s.Open:R}|{s.HoleMm:R}|{s.ThickMm:R}|" +
                   (g is null ? "missing" : string.Join(",", g.Value.ctr.Concat(g.Value.axis).Select(x => x.ToString("F5", CultureInfo.InvariantCulture))));
        }));
    }

    /// <summary>The mesh fingerprint's screen facet — plane + disc only, never the screen parameters.</summary>
    public static string MeshSignature(PartDocument doc)
    {
        if (!Edition.Porous) return "";
        var ks = Read(doc);
        if (ks.Count == 0) return "";
        return "screens:" + string.Join(";", ks.Select(s => {
            // Open, hole and thickness stay out here, so changing them leaves the mesh fingerprint
            // alone.
            var g = Geometry(doc, s);
            return s.Plane + "|" + (g is null ? "missing" : string.Join(",", g.Value.ctr.Concat(g.Value.axis).Select(x => x.ToString("F5", CultureInfo.InvariantCulture))));
        }));
    }

    /// <summary>Words for the screen summary / experts / footprint sentence.</summary>
    public static string Line(PartDocument doc, InnerScreen s, bool us, bool liquid)
    {
        var tag = s.Tag();
        return $"Porous screen inside · {s.Plane}{(PlaneOf(doc, s) == null ? " (plane missing!)" : "")} · {PorousLaw.ModeText(tag)} · {PorousLaw.Summary(tag, us, liquid)}";
    }
}
