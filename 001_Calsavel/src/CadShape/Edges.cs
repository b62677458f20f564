/*
 * Exposes a part document's edges and edge loops. A loop resolves its edge ids among its body's
 * edges, and an edge reaches its faces through the document's face cache. An edge offers only a
 * length-based evaluator; most other queries throw NotInStepPart.
 */
using Calsavel.CadParts;
using System.Dynamic;

namespace Calsavel.CadShape;

public sealed class EdgeLoop
{
    private readonly PartDocument doc;
    private readonly string body;
    private readonly PartLoop l;
    internal EdgeLoop(PartDocument doc, string body, PartLoop l) => (this.doc, this.body, this.l) = (doc, body, l);
    public bool IsOuterEdgeLoop => l.Outer;
    public Items<Edge> Edges
    {
        get
        {
            // The body's edges are keyed by id on every call, and the result follows the loop's
            // own order. ToDictionary throws on duplicate ids, and the lookup throws if the loop
            // names an edge not in the body.
            var all = doc.Part.Edges(body).ToDictionary(e => e.Id);
            return new(l.Edges.Select(id => new Edge(doc, all[id])));
        }
    }
}

public sealed class Edge
{
    private readonly PartDocument doc;
    private readonly PartEdge e;
    internal Edge(PartDocument doc, PartEdge e) => (this.doc, this.e) = (doc, e);
    public string Id => e.Id;
    /// <summary>
    /// The edge bit (1 &lt;&lt; 30) keeps edge keys apart from face keys with the same numbers.
    /// </summary>
    public int TransientKey => PartDocument.KeyOf(e.Id, true);
    public Items<Face> Faces => new(e.Faces.Select(f => doc.FaceById(f)));
    public AttributeSets AttributeSets => new(doc.Part, e.Id, true);
    /// <summary>Lengths in centimetres.</summary>
    public EdgeEvaluator Evaluator => new(e.LengthMm / 10d);
    public CurveTypeEnum GeometryType => throw new NotInStepPart("Edge.GeometryType", null);

    /// <summary>
    /// Vertices are new empty objects and carry no position.
    /// </summary>
    public Vertex StartVertex => new();
    public Vertex StopVertex => new();
    public void CalculateStrokes(double tol, out int nv, out int ns, out double[] coords, out int[] idx)
        => throw new NotInStepPart("Edge.CalculateStrokes", null);

    /// <summary>
    /// Unlike Face and SurfaceBody, equality uses the edge id alone, not the document.
    /// </summary>
    public override bool Equals(object? o) => o is Edge x && x.e.Id == e.Id;
    public override int GetHashCode() => e.Id.GetHashCode();
}

/// <summary>
/// The parameter runs from 0 to the length in cm, so a length is just the gap between two
/// parameters; for example, from 2 to 0.5 gives 1.5. Any other member reached dynamically throws
/// NotInStepPart naming it.
/// </summary>
public sealed class EdgeEvaluator : DynamicObject
{
    private readonly double cm;
    public EdgeEvaluator(double lengthCm) => cm = lengthCm;
    public void GetParamExtents(out double min, out double max) { min = 0; max = cm; }
    public void GetLengthAtParam(double from, double to, out double length) => length = System.Math.Abs(to - from);
    public override bool TryGetMember(GetMemberBinder b, out object? r) => throw new NotInStepPart("Edge.Evaluator." + b.Name, null);
    public override bool TryInvokeMember(InvokeMemberBinder b, object?[]? a, out object? r) => throw new NotInStepPart("Edge.Evaluator." + b.Name + "()", null);
}
