namespace Calsavel;

/// <summary>The kinds of study the checks name, as the <see cref="FlowType"/> each one is: compared
/// with <see cref="Study.Type"/>.</summary>
public static class StudyType
{
    /// <summary>A flow through the part's own openings: the fluid is inside the part.</summary>
    public const FlowType Openings = FlowType.Internal;
    /// <summary>The air Calsavel builds round the part, driven by the wind on its upstream side.</summary>
    public const FlowType NaturalConvection = FlowType.ExternalAuto;
}
