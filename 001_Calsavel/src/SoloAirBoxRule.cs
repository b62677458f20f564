using System;
using System.Globalization;

namespace Calsavel;

/// <summary>How the air studies size their box, kept apart from the form so the sums can be tested:
/// the part may take no more than 3 % of the box's cross-section (above that the air squeezes past
/// and the forces come out too high).</summary>
public static class SoloAirBoxRule
{
    /// <summary>The fullest a part is allowed to make a box.</summary>
    public const double BlockageMax = 0.03;
    /// <summary>The margin, in part sizes, a box is made with until its part takes too much of it.</summary>
    public const double Usual = 5;

    /// <summary>How many part sizes out the air has to reach from the part,
    /// so the part takes no more than 3 % of the box's cross-section; never fewer than the 5 part sizes
    /// Calsavel has always made with.</summary>
    public static double Margin(double seen, double width, double height, double s, bool ground)
    {
        double margin = Usual;
        // Zero, negative or NaN areas keep the 5 part sizes. With ground, air is added above only,
        // so the height grows by m·s instead of 2·m·s. The margin grows in steps of 0.5 up to 200.
        if (!(seen > 0)) return margin;
        while (seen / ((width + 2 * margin * s) * (height + (ground ? margin : 2 * margin) * s)) > BlockageMax && margin < 200) margin += .5;
        // seen 100, width 10, height 10, s 1, no ground: at 23.5 the share is 100/57² ≈ 3.08 %, at
        // 24 it is 100/58² ≈ 2.97 %, so this returns 24.
        return margin;
    }

    /// <summary>The same against a box the person already has: the 3 % cross-section is measured at the span
    /// across the wind and up, whichever the two of them say they are (it is not always the X-Y plane side).</summary>
    public static double Margin(double[] lo, double[] hi, bool ground, string up, string wind, double s)
    {
        int u = AirBox.Ax(up).axis, w = AirBox.Ax(wind).axis;
        // Up and wind on the same axis leave no cross-section, so the usual 5 is kept.
        if (u == w) return Usual;                                // no plane to measure the box's cross-section in
        // With axes 0 to 2, the third axis is what is left: wind 0 and up 2 give side 1.
        int side = 3 - w - u;
        double x = (hi[side] - lo[side]) / 100, z = (hi[u] - lo[u]) / 100;
        // The part is taken to fill its whole span rectangle, x·z.
        return Margin(x * z, x, z, s, ground);
    }

    /// <summary>The share of the box's cross-section (across the wind, up) the part takes.</summary>
    public static double Blockage((double[] Lo, double[] Hi) solid, AirBox.Spec s)
    {
        int u = AirBox.Ax(s.Up).axis, w = AirBox.Ax(s.Wind).axis;
        // NaN here and below means "no share known", and Note then gives no message.
        if (u == w) return double.NaN;
        int side = 3 - w - u;
        var (lo, hi) = AirBox.BoxAround(solid, s);
        double box = (hi[side] - lo[side]) * (hi[u] - lo[u]);
        // A 1×1 part in a 10×10 box gives 0.01, or 1 %.
        return box > 0 ? (solid.Hi[side] - solid.Lo[side]) * (solid.Hi[u] - solid.Lo[u]) / box : double.NaN;
    }

    /// <summary>The note for a box already chosen: over the 3 % it is an answer that will be wrong, so it
    /// blocks; under it, only that Calsavel's sizes were widened to fit.</summary>
    public static (string Message, bool Block) Note((double[] Lo, double[] Hi) solid, AirBox.Spec s, AirBox.Spec calsavels)
    {
        // Still-air boxes never get this note; the rule is about the forces in wind.
        if (s == null || s.Still) return (null, false);
        double b = Blockage(solid, s);
        if (double.IsNaN(b)) return (null, false);
        if (b > BlockageMax) return
            ("The part fills " + Pct(b) + " % of this box's cross-section. Above 3 % the fluid is squeezed past the part"
            + " and the forces come out too high: make the sides or the top larger, or click Calsavel's sizes.", true);
        // The widened note is shown only while the chosen box is still exactly Calsavel's.
        if (calsavels != null && s.Same(calsavels) && Widened(solid, calsavels))
            return ("We put the sides and the top further out than 5 part sizes: this part is wide, and in a narrower"
            + " box it would fill more than 3 % of the cross-section, so the forces would come out too high.", false);
        return (null, false);
    }

    /// <summary>True when Calsavel's sizes put the box out further than 5 part sizes, because the part
    /// would otherwise take more than 3 % of the cross-section.</summary>
    public static bool Widened((double[] Lo, double[] Hi) solid, AirBox.Spec d)
    {
        int u = AirBox.Ax(d.Up).axis;
        // The 1e-4 floor keeps a flat part from giving a zero size.
        double above = Math.Max(1e-4, (solid.Hi[u] - solid.Lo[u]) / 100);
        double s = 1e-4;
        for (int i = 0; i < 3; i++) s = Math.Max(s, (solid.Hi[i] - solid.Lo[i]) / 100);
        // On the ground the size is the part's height along up; otherwise it is its largest
        // extent.
        return Margin(solid.Lo, solid.Hi, d.Ground, d.Up, d.Wind, d.Ground ? above : s) > Usual;
    }

    /// <summary>
    /// Below 10 % one decimal is shown: 0.0312 → "3.1", 0.125 → "13".
    /// </summary>
    private static string Pct(double b) => (100 * b).ToString(100 * b < 10 ? "0.0" : "0", CultureInfo.InvariantCulture);
}
