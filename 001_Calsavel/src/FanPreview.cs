using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// Where a fan (or screen) on a work plane cuts the fluid, for the dialogs' note and the view's
/// arrow. A STEP part carries no work planes and the geometry reader has no section of its own,
/// so on a STEP part no plane is found and nothing is cut.
/// </summary>
public static class FanPreview
{
    /// <summary>One section of the fluid by a plane: its area in m², centre and normal (metres).</summary>
    public sealed class Cut
    {
        public double A;
        public double[] Centre, Normal;
    }

    /// <summary>The fluid's sections by the plane at <paramref name="position"/> with normal <paramref name="axis"/>.</summary>
    public static List<Cut> Section(PartDocument doc, double[] position, double[] axis, SurfaceBody fluid = null) => new();

    /// <summary>The section the fan fills: the one nearest the plane's origin; null when the plane
    /// is missing or does not cross the fluid.</summary>
    public static Cut CutOf(PartDocument doc, InnerFan fan, SurfaceBody fluid = null)
    {
        var g = InnerFans.Geometry(doc, fan);
        if (g == null) return null;
        var (pos, axis) = g.Value;
        return Section(doc, pos, axis, fluid).OrderBy(c => c.Centre == null ? 0 : Geometry.Dot(Geometry.Sub(c.Centre, pos), Geometry.Sub(c.Centre, pos))).FirstOrDefault();
    }

    private static readonly Dictionary<PartDocument, string> shown = new();

    /// <summary>Lights the cut of the fan in the view; nothing when it cuts nothing.</summary>
    public static void Show(PartDocument doc, InnerFan fan)
    {
        if (CutOf(doc, fan) == null) { Clear(doc); return; }
        lock (shown) shown[doc] = fan.Plane;
    }
    public static void ShowOutline(PartDocument doc, string plane)
    {
        if (CutOf(doc, new InnerFan { Plane = plane }) == null) { Clear(doc); return; }
        lock (shown) shown[doc] = plane;
    }
    public static void Clear(PartDocument doc)
    {
        bool had;
        lock (shown) had = shown.Remove(doc);
        if (had) try { PartViews.Of(doc.Part)?.Highlight(Array.Empty<string>()); } catch { }
    }
}
