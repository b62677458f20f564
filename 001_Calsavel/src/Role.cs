namespace Calsavel
{
    /// <summary>
    /// Inlet is member zero, so a default Role value is Inlet.
    /// </summary>
    public enum Role { Inlet, Outlet, OpenFarField, Wall, SlipSymmetry, Ground }
}
