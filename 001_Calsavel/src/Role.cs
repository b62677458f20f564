namespace Calsavel
{
    /// <summary>
    /// Inlet is member zero, so a default Role value is Inlet. The roles after Ground are not
    /// offered in the tag dialog: Opening (an opening of the part to the air), HeatSource and Solid
    /// (a solid body's card), None and Unset (no type chosen).
    /// </summary>
    public enum Role { Inlet, Outlet, OpenFarField, Wall, SlipSymmetry, Ground, Opening, HeatSource, Solid, None, Unset }
}
