/*
 * Wraps a part document's bodies and faces as shape objects, turning the reader's millimetre
 * values into centimetres through CadUnits. SurfaceBody and Face are thin views over PartBody and
 * PartFace records. They reach faces and bodies through the PartDocument's caches, so their
 * equality depends on sharing that document. Exact extras, such as the precise box and mesh facts,
 * exist only when the part is a StepPartModel. Queries the part model cannot answer throw
 * NotInStepPart.
 */
using Calsavel.CadParts;
using System.Text.Json.Nodes;

namespace Calsavel.CadShape;

public sealed class SurfaceBody
{
    private readonly PartDocument doc;
    private readonly PartBody b;
    internal SurfaceBody(PartDocument doc, PartBody b) => (this.doc, this.b) = (doc, b);
    public string Id => b.Id;
    public string Name => b.Name;
    /// <summary>
    /// A body counts as solid only when it is both flagged solid and closed, so an open solid body
    /// reports false.
    /// </summary>
    public bool IsSolid => b.Solid && b.Closed;
    /// <summary>
    /// Faces go through doc.FaceOf, so each id yields the document's cached Face. Edges, by
    /// contrast, builds a new Edge on each call.
    /// </summary>
    public Items<Face> Faces => new(doc.Part.Faces(b.Id).Select(f => doc.FaceOf(f.Id)));
    public Items<Edge> Edges => new(doc.Part.Edges(b.Id).Select(e => new Edge(doc, e)));
    /// <summary>The body's solid shells first, then its voids.</summary>
    public Items<FaceShell> FaceShells => new(System.Linq.Enumerable.Range(0, b.Solids).Select(_ => new FaceShell(false))
        .Concat(System.Linq.Enumerable.Range(0, b.Voids).Select(_ => new FaceShell(true))));
    public PartBody Info => b;
    public JsonObject? MeshFacts => doc.Part is StepPartModel s ? s.MeshFacts(b.Id) : null;
    /// <summary>
    /// Gives the same key as Face.TransientKey for that id, using the face form without the edge
    /// bit.
    /// </summary>
    public static int KeyOfFace(string faceId) => PartDocument.KeyOf(faceId, false);
    /// <summary>
    /// The index argument is ignored, so every index returns the same body volume, converted from
    /// mm³ to cm³.
    /// </summary>
    public Indexed<double, double> Volume => new(_ => CadUnits.Cm3(b.VolumeMm3));
    public Box RangeBox => new(b.MinMm, b.MaxMm);
    /// <summary>
    /// Each corner comes from its own ExactBoxMm call, index 0 for the minimum and 1 for the
    /// maximum. A part that is not a StepPartModel throws instead of falling back to RangeBox.
    /// </summary>
    public Box PreciseRangeBox => doc.Part is StepPartModel s
        ? new Box(s.ExactBoxMm(b.Id)[0], s.ExactBoxMm(b.Id)[1])
        : throw new NotInStepPart("SurfaceBody.PreciseRangeBox", null);
    /// <summary>
    /// The reader gives no oriented box, so this is the body's exact box along the axes (its sides
    /// as directions, in cm): a box around the body, never smaller than the minimum oriented one.
    /// </summary>
    public OrientedBox OrientedMinimumRangeBox
    {
        get
        {
            var r = doc.Part is StepPartModel ? PreciseRangeBox : RangeBox;
            // Each side is one axis extent of the chosen box. For example, corners (0,0,0) and
            // (2,3,4) give sides (2,0,0), (0,3,0) and (0,0,4).
            return new OrientedBox(new Vector(r.MaxPoint.X - r.MinPoint.X, 0, 0), new Vector(0, r.MaxPoint.Y - r.MinPoint.Y, 0), new Vector(0, 0, r.MaxPoint.Z - r.MinPoint.Z));
        }
    }
    public AttributeSets AttributeSets => new(doc.Part, b.Id, false);
    public PartComponentDefinition Parent => doc.ComponentDefinition;
    /// <summary>
    /// The getter reads the body record, while the setter goes through the part model by body id.
    /// </summary>
    public bool Visible { get => b.Visible; set => doc.Part.SetVisible(b.Id, value); }

    /// <summary>
    /// Two bodies are equal only with the same id in the same document instance. The hash uses the
    /// id alone, which stays consistent because equal bodies share it.
    /// </summary>
    public override bool Equals(object? o) => o is SurfaceBody x && x.b.Id == b.Id && ReferenceEquals(x.doc, doc);
    public override int GetHashCode() => b.Id.GetHashCode();
}

/// <summary>A box by its three side vectors (cm).</summary>
public sealed class OrientedBox
{
    public OrientedBox(Vector one, Vector two, Vector three) => (DirectionOne, DirectionTwo, DirectionThree) = (one, two, three);
    public Vector DirectionOne { get; }
    public Vector DirectionTwo { get; }
    public Vector DirectionThree { get; }
}

/// <summary>A vector in cm.</summary>
public sealed class Vector
{
    public double X, Y, Z;
    public Vector(double x, double y, double z) => (X, Y, Z) = (x, y, z);
    /// <summary>
    /// This is the Euclidean length; for example, (3,4,0) gives 5.
    /// </summary>
    public double Length => System.Math.Sqrt(X * X + Y * Y + Z * Z);
}

public sealed class FaceShell
{
    /// <summary>
    /// A shell carries only whether it is a void; SurfaceBody.FaceShells builds them from the
    /// body's counts.
    /// </summary>
    internal FaceShell(bool isVoid) => IsVoid = isVoid;
    public bool IsVoid { get; }
}

public sealed class Face
{
    private readonly PartDocument doc;
    internal readonly PartFace f;
    internal Face(PartDocument doc, PartFace f)
    {
        (this.doc, this.f) = (doc, f);
        // The evaluator is made once per Face and shares its face record.
        Evaluator = new(doc, f);
    }
    public string Id => f.Id;
    internal PartDocument Doc => doc;
    public int TransientKey => PartDocument.KeyOf(f.Id, false);
    /// <summary>
    /// Unrecognised kind strings map to kUnknownSurface rather than throwing.
    /// </summary>
    public SurfaceTypeEnum SurfaceType => f.Kind switch
    {
        "plane" => SurfaceTypeEnum.kPlaneSurface, "cylinder" => SurfaceTypeEnum.kCylinderSurface, "cone" => SurfaceTypeEnum.kConeSurface,
        "sphere" => SurfaceTypeEnum.kSphereSurface, "torus" => SurfaceTypeEnum.kTorusSurface, "bspline" => SurfaceTypeEnum.kBSplineSurface,
        _ => SurfaceTypeEnum.kUnknownSurface,
    };
    /// <summary>
    /// Only plane, cylinder and cone faces build a geometry object. Every other kind throws,
    /// including ones SurfaceType names.
    /// </summary>
    public object Geometry => f.Kind switch { "plane" => new Plane(f), "cylinder" => new Cylinder(f), "cone" => new Cone(f), _ => throw new NotInStepPart("Face.Geometry of a " + f.Kind + " face", null) };
    public SurfaceEvaluator Evaluator { get; }
    public Point PointOnFace => CadUnits.P(doc.Part.PointOnFace(f.Id));
    public Items<EdgeLoop> EdgeLoops => new(f.Loops.Select(l => new EdgeLoop(doc, f.Body, l)));
    public Items<Edge> Edges
    {
        get
        {
            // Ids from all loops are gathered into a set, then the body's edges are filtered by
            // it. The result therefore follows the body's edge order and lists an edge once even
            // when two loops share it.
            var mine = new System.Collections.Generic.HashSet<string>(f.Loops.SelectMany(l => l.Edges));
            return new(doc.Part.Edges(f.Body).Where(e => mine.Contains(e.Id)).Select(e => new Edge(doc, e)));
        }
    }
    public AttributeSets AttributeSets => new(doc.Part, f.Id);
    public SurfaceBody Parent => doc.BodyOf(f.Body);
    public SurfaceBody SurfaceBody => Parent;

    public override bool Equals(object? o) => o is Face x && x.f.Id == f.Id && ReferenceEquals(x.doc, doc);
    public override int GetHashCode() => f.Id.GetHashCode();
}

public sealed class Plane
{
    /// <summary>
    /// The face must give a normal or this throws. The root point is the face centroid.
    /// </summary>
    internal Plane(PartFace f) { Normal = new(f.Normal ?? throw new NotInStepPart("Plane.Normal", "face " + f.Id + " gives none")); RootPoint = CadUnits.P(f.CentroidMm); }
    public UnitVector Normal { get; }
    public Point RootPoint { get; }
}
public sealed class Cylinder
{
    /// <summary>
    /// Axis direction and radius are required, and each throws when the face gives none. The base
    /// point is taken as given.
    /// </summary>
    internal Cylinder(PartFace f) { AxisVector = new(f.AxisDir ?? throw new NotInStepPart("Cylinder.AxisVector", "face " + f.Id + " gives none")); BasePoint = CadUnits.P(f.AxisOriginMm); Radius = CadUnits.Cm(f.RadiusMm ?? throw new NotInStepPart("Cylinder.Radius", "face " + f.Id + " gives none")); }
    public UnitVector AxisVector { get; }
    public Point BasePoint { get; }
    public double Radius { get; }
}
public sealed class Cone
{
    internal Cone(PartFace f) { AxisVector = new(f.AxisDir ?? throw new NotInStepPart("Cone.AxisVector", "face " + f.Id + " gives none")); BasePoint = CadUnits.P(f.AxisOriginMm); }
    public UnitVector AxisVector { get; }
    public Point BasePoint { get; }
}

public sealed class SurfaceEvaluator
{
    private readonly PartDocument doc;
    private readonly PartFace f;
    internal SurfaceEvaluator(PartDocument doc, PartFace f) => (this.doc, this.f) = (doc, f);
    public double Area => CadUnits.Cm2(f.AreaMm2);
    public Box RangeBox => new(f.MinMm, f.MaxMm);
    public object ParamRangeRect => throw new NotInStepPart("Face.Evaluator.ParamRangeRect", null);
    public void GetNormal(ref double[] param, ref double[] normal) => throw new NotInStepPart("Face.Evaluator.GetNormal", null);
    public void GetNormalAtPoint(ref double[] point, ref double[] normal)
    {
        // Only plane faces answer. The point is ignored because a plane's normal is the same
        // everywhere, and the normal array is replaced with a new one rather than filled in.
        if (f.Kind != "plane" || f.Normal == null) throw new NotInStepPart("Face.Evaluator.GetNormalAtPoint on a " + f.Kind + " face", null);
        normal = [f.Normal[0], f.Normal[1], f.Normal[2]];
    }
}
