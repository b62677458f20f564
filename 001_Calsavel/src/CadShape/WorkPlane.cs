/*
 * A work plane whose name can be set, while its other members throw NotInStepPart.
 */
namespace Calsavel.CadShape;

public sealed class WorkPlane
{
    public string Name { get; set; }
    public bool IsCoordinateSystemElement => throw new NotInStepPart("WorkPlane.IsCoordinateSystemElement", null);
    public WorkGeometryPlane Plane => throw new NotInStepPart("WorkPlane.Plane", null);
    public bool Visible => throw new NotInStepPart("WorkPlane.Visible", null);
}
