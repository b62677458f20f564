using System.Text.Json;

namespace Calsavel
{
    public enum FlowType { ExternalAuto, Internal, ExternalBox }
    public enum BodyRole { Fluid, Solid, Excluded, Porous }

    /// <summary>
    /// Values follow declaration order, so inserting a member renumbers every member after it.
    /// </summary>
    public enum Q
    {
        Speed,
        WindSpeed,
        FlowRate,
        Pressure,
        WindPressure,
        Force,
        Length,
        SmallLength,
        Density,
        KinViscosity,
        Temperature,
        LiquidPressure,
        AbsPressure,
    }
}
