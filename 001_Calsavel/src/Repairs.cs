using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// The part check's findings that do not stop a run but are worth a look: faces far smaller than
/// the rest of their body (slivers the CAD export left) and bodies the reader found open.
/// </summary>
public static class Repairs
{
    public sealed class Finding
    {
        public List<Face> Faces = new();
        public string Message;
    }

    /// <summary>A face under this share of its body's mean face area counts as tiny.</summary>
    public const double TinyShare = 1e-4;

    public static List<Finding> Find(CadShape.Application app, PartDocument doc, Study study)
    {
        var found = new List<Finding>();
        var excluded = new HashSet<SurfaceBody>(study?.Excluded ?? new List<SurfaceBody>());
        foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
        {
            if (excluded.Contains(b) || AirBox.IsOurs(b)) continue;
            var faces = b.Faces.ToList();
            if (faces.Count < 2) continue;
            double mean = faces.Average(f => f.Evaluator.Area);
            var tiny = faces.Where(f => f.Evaluator.Area < TinyShare * mean).ToList();
            if (tiny.Count > 0)
                found.Add(new Finding
                {
                    Faces = tiny,
                    Message = $"'{b.Name}' has {tiny.Count} tiny face{(tiny.Count == 1 ? "" : "s")} (under {TinyShare * mean * 100:0.###} mm²): "
                        + "slivers from the CAD export. The mesh passes over them; remove them in your CAD if the flow there matters.",
                });
            if (!b.Info.Closed && b.Info.Derived == null)
                found.Add(new Finding { Faces = faces, Message = $"'{b.Name}' is not closed: the reader found gaps between its faces. Calsavel closes small gaps itself; check the export if the mesh fails." });
        }
        return found;
    }
}
