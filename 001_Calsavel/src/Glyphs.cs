namespace Calsavel;

/// <summary>The viewer's gizmo glyphs.</summary>
public static class Glyphs
{
    /// <summary>The probe's symbol in the plane spanned by e1 and e2. Retired: drawing on the part is the viewer's.</summary>
    public static List<double[]> FanSymbol(double[] c, double[] e1, double[] e2, double r)
    {
        // This always throws; the parameters are never read.
        throw new CadShape.NotInStepPart("Glyphs.FanSymbol", "drawing on the part is the viewer's (IPartView)");
    }
}
