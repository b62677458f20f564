/*
 * Holds the enum constants and event delegate shapes used by the shape layer for colors, curves,
 * surfaces, selection filters and event sinks.
 */
namespace Calsavel.CadShape
{
    /// <summary>
    /// Members get explicit integer values, so each number stays fixed even if members are added or
    /// reordered.
    /// </summary>
    public enum ColorBindingEnum
    {
        kOverallColor = 33793,
    }

    public enum CurveTypeEnum
    {
        /// <summary>
        /// Members run on from 5124, so casting an int outside 5124 to 5126 gives a value with no
        /// named member.
        /// </summary>
        kLineSegmentCurve = 5124,
        kCircleCurve = 5125,
        kUnknownCurve = 5126,
    }

    public enum InferredTypeEnum
    {
        kNoInference = 25089,
    }

    /// <summary>
    /// The terminate handler takes no arguments.
    /// </summary>
    public delegate void InteractionEventsSink_OnTerminateEventHandler();

    /// <summary>
    /// The key arrives as an int code named KeyASCII.
    /// </summary>
    public delegate void KeyboardEventsSink_OnKeyPressEventHandler(int KeyASCII);

    public enum LineTypeEnum
    {
        kContinuousLineType = 28673,
    }

    /// <summary>
    /// A select handler gets the newly selected entities, the selection device, the model and view
    /// positions, and the view.
    /// </summary>
    public delegate void SelectEventsSink_OnSelectEventHandler(ObjectsEnumerator JustSelectedEntities, SelectionDeviceEnum SelectionDevice,
        Point ModelPosition, Point2d ViewPosition, View View);

    /// <summary>
    /// Has the same parameter shape as the select handler, but carries the entities that were
    /// unselected.
    /// </summary>
    public delegate void SelectEventsSink_OnUnSelectEventHandler(ObjectsEnumerator UnSelectedEntities, SelectionDeviceEnum SelectionDevice,
        Point ModelPosition, Point2d ViewPosition, View View);

    public enum SelectionDeviceEnum
    {
        kGraphicsWindowSelection = 33025,
    }

    public enum SelectionFilterEnum
    {
        kPartFaceFilter = 15873,
        kPartFacePlanarFilter = 15874,
        kPartEdgeFilter = 15875,
        kPartEdgeLinearFilter = 15876,
        kWorkAxisFilter = 15877,
        kWorkPlaneFilter = 15878,
        kPartFaceCylindricalFilter = 15879,
        kPartVertexFilter = 15880,
        kWorkPointFilter = 15881,
    }

    public enum SurfaceTypeEnum
    {
        kPlaneSurface = 5890,
        kCylinderSurface = 5891,
        kConeSurface = 5892,
        kSphereSurface = 5893,
        kTorusSurface = 5894,
        kBSplineSurface = 5895,
        kUnknownSurface = 5896,
        kEllipticalCylinderSurface = 5897,
    }

    public enum ValueTypeEnum
    {
        kStringType = 14593,
        kDoubleType = 14594,
        kIntegerType = 14595,
    }
}
