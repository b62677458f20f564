using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Calsavel;

// PorousLaw.cs — the pressure-drop law of a porous body.
//
// The loss K:
//
//   plate   (0.5*(1-phi)^0.75 + tau(t/d_h)*(1-phi)^1.375 + (1-phi)^2 + 0.02*(t/d_h)) / phi^2,
//           tau from its 10-point table
//   screen  1.3*(1-phi) + ((1-phi)/phi)^2
//   honeycomb  linear 28.455*nu*rho*L/(d_h^2*phi), quadratic
//           (0.5*(1-phi)^0.75 + 1.43 + (1-phi)^2)*rho/(2*phi^2)
//   datasheet / anything else: dp = a*V + b*V^2 fitted to the measured points
//
// Plate and screen give dp = K*(rho/2)*V^2.
public static class PorousLaw
{
    /// <summary>
    /// PorMode values are matched in Law, Given, Summary and ModeText; anything but "plate",
    /// "screen" or "honeycomb" takes the datasheet branch.
    /// </summary>
    public static readonly string[] Modes = { "datasheet", "plate", "screen", "honeycomb" };
    public static readonly string[] Dirs = { "thin", "axis", "all" };

    private static readonly CultureInfo C = CultureInfo.InvariantCulture;
    // tau(t/d_h) from the 10-point source table.
    private static readonly double[] TauX = { 0, 0.2, 0.4, 0.6, 0.8, 1, 1.2, 1.6, 2, 2.4 };
    /// <summary>
    /// Tau falls to 0 at t/d_h = 2.4, and KPlate keeps 0 beyond it. For t/d_h = 0.5: 1.10 + (0.84 -
    /// 1.10) * 0.5 = 0.97.
    /// </summary>
    private static readonly double[] TauY = { 1.35, 1.22, 1.10, 0.84, 0.42, 0.24, 0.16, 0.07, 0.02, 0 };
    /// <summary>
    /// 60 s / 0.3048 m per ft, so 1 m/s shows as about 196.85 ft/min.
    /// </summary>
    public const double FtMin = 196.8503937;        // ft/min per m/s

    public static string PUnit(bool us, bool liquid) => !us ? "Pa" : liquid ? "psi" : "inH₂O";
    /// <summary>
    /// Multiplies Pa into the shown unit: 1 psi = 6894.757 Pa, 1 inH₂O = 249.0889 Pa.
    /// </summary>
    public static double PK(bool us, bool liquid) => !us ? 1 : liquid ? 1 / 6894.757 : 1 / 249.0889;
    public static string ShowV(double si, bool us) => Fmt.SigN(VOut(si, us), 3) + " " + VUnit(us);
    /// <summary>
    /// SI liquid drops of 10 kPa or more switch to bar, so 25000 Pa shows as 0.25 bar.
    /// </summary>
    public static string ShowP(double pa, bool us, bool liquid) => !us && liquid && Math.Abs(pa) >= 1e4 ? Fmt.SigN(pa / 1e5, 3) + " bar" : Fmt.SigN(pa * PK(us, liquid), 3) + " " + PUnit(us, liquid);
    public static string VUnit(bool us) => us ? "ft/min" : "m/s";
    public static double VOut(double si, bool us) => us ? si * FtMin : si;
    /// <summary>
    /// The inverse of VOut, so a speed typed in ft/min is stored in m/s.
    /// </summary>
    public static double VIn(double shown, bool us) => us ? shown / FtMin : shown;

    /// <summary>the points as stored: "v:dp", ";"-joined, in SI (m/s, Pa); only positive pairs,
    /// sorted by speed</summary>
    public static List<(double v, double dp)> Points(string s) => (s ?? "")
        .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':')).Where(p =>
            p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, C, out _) && double.TryParse(p[1], NumberStyles.Float, C, out _) &&
            double.Parse(p[0], NumberStyles.Float, C) > 0 && double.Parse(p[1], NumberStyles.Float, C) > 0)
        .Select(p => (double.Parse(p[0], NumberStyles.Float, C), double.Parse(p[1], NumberStyles.Float, C))).OrderBy(p => p.Item1).ToList();
    /// <summary>
    /// "R" round-trips each double, so Points reads back the same values; the order is written as
    /// given.
    /// </summary>
    public static string PointsText(IEnumerable<(double v, double dp)> pts) => string.Join(";", pts.Select(p => p.v.ToString("R", C) + ":" + p.dp.ToString("R", C)));
    /// <summary>the points a body was measured at: its own list, else its two V/dp pairs</summary>
    public static List<(double v, double dp)> PointsOf(BodyTag t)
    {
        var pts = Points(t.PorPoints);
        // The two legacy V/dp pairs count only when the stored list yields no valid point, and
        // each needs both values positive.
        if (pts.Count == 0)
        {
            if (t.PorV1 > 0 && t.PorDp1 > 0) pts.Add((t.PorV1, t.PorDp1));
            if (t.PorV2 > 0 && t.PorDp2 > 0) pts.Add((t.PorV2, t.PorDp2));
        }
        return pts.OrderBy(p => p.Item1).ToList();
    }

    /// <summary>the least-squares fit dp = a*V + b*V^2 with a, b >= 0; one point gives the
    /// quadratic term alone; a negative coefficient falls back to the other term alone.</summary>
    public static (double a, double b) Fit(IList<(double v, double dp)> pts)
    {
        if (pts == null || pts.Count == 0) return (0, 0);
        // With one point the whole drop goes to the quadratic term: 50 Pa at 2 m/s gives b = 12.5.
        // Speeds are positive here, so there is no division by zero.
        if (pts.Count == 1) return (0, pts[0].dp / (pts[0].v * pts[0].v));
        // Normal equations for a fit with no constant term, so the law passes through zero drop at
        // zero speed.
        double s11 = pts.Sum(p => p.v * p.v), s12 = pts.Sum(p => p.v * p.v * p.v), s22 = pts.Sum(p => Math.Pow(p.v, 4));
        double s1y = pts.Sum(p => p.dp * p.v), s2y = pts.Sum(p => p.dp * p.v * p.v);
        double det = s11 * s22 - s12 * s12;
        double a = -1, b = -1;
        // A near-singular system leaves a = b = -1 and falls to quadratic only. Points all at one
        // speed give det = 0.
        if (det > 1e-9 * s11 * s22) { a = (s1y * s22 - s2y * s12) / det; b = (s11 * s2y - s12 * s1y) / det; }
        // Coefficients that are only rounding noise against their one-term scale snap to zero.
        if (Math.Abs(a) < 1e-9 * Math.Max(Math.Abs(s1y / s11), 1e-30)) a = 0;
        if (Math.Abs(b) < 1e-9 * Math.Max(Math.Abs(s2y / s22), 1e-30)) b = 0;
        // s2y/s22 is the least-squares b of dp = b*V^2 alone.
        if (a < 0 || (a <= 0 && b <= 0)) return (0, s2y / s22);       // quadratic only
        // s1y/s11 is the least-squares a of dp = a*V alone.
        if (b < 0) return (s1y / s11, 0);                              // linear only
        return (a, b);
    }

    /// <summary>K of a perforated plate: tau interpolated in t/d_h from the 10-point table</summary>
    public static double KPlate(double phi, double t, double dh)
    {
        // With no hole size, t/d_h reads as 0: tau = 1.35 and no thickness term.
        double x = dh > 0 ? t / dh : 0;
        double tau = 0;
        // Above t/d_h = 2.4 no segment matches and tau stays 0.
        if (x <= 0) tau = TauY[0]; else for (int i = 0; i < TauX.Length - 1; i++)
                if (x <= TauX[i + 1]) { tau = TauY[i] + (TauY[i + 1] - TauY[i]) * (x - TauX[i]) / (TauX[i + 1] - TauX[i]); break; }
        // Divides by phi²; Law only calls this with phi between 0.02 and 0.98.
        return (0.5 * Math.Pow(1 - phi, 0.75) + tau * Math.Pow(1 - phi, 1.375) + Math.Pow(1 - phi, 2) + 0.02 * x) / (phi * phi);
    }
    /// <summary>K of a wire screen</summary>
    public static double KScreen(double phi) { double r = 1 - phi; return 1.3 * r + (r / phi) * (r / phi); }

    /// <summary>this body's honeycomb: the pitch as given, else from the cells per square inch;
    /// the channel is the pitch less the wall, the open share its square over the pitch's --
    /// null when the data does not make a honeycomb</summary>
    public static (double pitch, double hyd, double phi)? Honeycomb(BodyTag t)
    {
        // A given pitch wins. Otherwise square cells at n per in² give 1 in / sqrt(n): 400 cpsi
        // gives 1.27 mm.
        double pitch = t.PorPitchMm > 0 ? t.PorPitchMm / 1000 : (t.PorCpsi > 0 ? 0.0254 / Math.Sqrt(t.PorCpsi) : 0);
        double wall = t.PorWallMm / 1000;
        // A wall as thick as the pitch leaves no channel.
        if (pitch <= 0 || wall < 0 || wall >= pitch) return null;
        double hyd = pitch - wall;
        // Pitch 1.27 mm with a 0.1 mm wall gives a 1.17 mm channel and phi = 0.92² ≈ 0.849.
        return (pitch, hyd, (hyd / pitch) * (hyd / pitch));
    }

    /// <summary>the drop law's two coefficients (linear, quadratic in V) for this body in this
    /// fluid</summary>
    public static (double c1, double c2) Law(BodyTag t, double rho, double nu, double lengthM)
    {
        switch (t.PorMode)
        {
            case "plate":
                // Outside 2 %–98 % open the body gets no resistance, the same bounds as Given and
                // PorousHoles.
                return t.PorOpen > 0.02 && t.PorOpen < 0.98
                    ? (0, KPlate(t.PorOpen, t.PorThickMm / 1000, t.PorHoleMm / 1000) * rho / 2) : (0, 0);
            case "screen":
                return t.PorOpen > 0.02 && t.PorOpen < 0.98 ? (0, KScreen(t.PorOpen) * rho / 2) : (0, 0);
            case "honeycomb":
                var hc = Honeycomb(t);
                // A zero or negative length gives no drop.
                if (hc == null || lengthM <= 0) return (0, 0);
                double phi = hc.Value.phi, dh = hc.Value.hyd;
                // rho/2 is already folded in, so c1*V + c2*V² is in Pa.
                return (28.455 * nu * rho * lengthM / (dh * dh * phi),
                        (0.5 * Math.Pow(1 - phi, 0.75) + 1.43 + Math.Pow(1 - phi, 2)) * rho / (2 * phi * phi));
            default:
                // Fitted coefficients come straight from measured Pa, so rho and nu do not enter
                // here.
                return Fit(PointsOf(t));
        }
    }
    /// <summary>enough data to build a law for this body</summary>
    public static bool Given(BodyTag t) => t.PorMode switch
    {
        "plate" or "screen" => t.PorOpen > 0.02 && t.PorOpen < 0.98,
        "honeycomb" => Honeycomb(t) != null,
        _ => PointsOf(t).Count > 0,
    };

    // ---- one-line summaries ----
    public static string Summary(BodyTag t, bool us, bool liquid)
    {
        switch (t.PorMode)
        {
            case "plate":
                return Fmt.SigN(t.PorOpen * 100, 3) + " % open, holes " + Units.Show3(Q.SmallLength, t.PorHoleMm / 1000, us) +
                       ", " + Units.Show3(Q.SmallLength, t.PorThickMm / 1000, us) + " thick";
            case "screen":
                return Fmt.SigN(t.PorOpen * 100, 3) + " % open";
            case "honeycomb":
                var hc = Honeycomb(t);
                if (hc == null) return "cell density and wall thickness not given yet";
                return (t.PorPitchMm > 0 ? "pitch " + Units.Show3(Q.SmallLength, hc.Value.pitch, us) : Fmt.SigN(t.PorCpsi, 3) + " cells per in²") +
                       ", walls " + (us ? Fmt.SigN(t.PorWallMm / 0.0254, 3) + " mil" : Fmt.SigN(t.PorWallMm, 3) + " mm") + ", " + Fmt.SigN(hc.Value.phi * 100, 2) + " % open";
            default:
                var pts = PointsOf(t);
                if (pts.Count == 0) return "resistance not given yet";
                // Points are sorted by speed, so beyond two the summary runs from the slowest to
                // the fastest.
                if (pts.Count <= 2) return string.Join(", ", pts.Select(x => ShowP(x.dp, us, liquid) + " at " + ShowV(x.v, us)));
                return pts.Count + " points, " + ShowP(pts[0].dp, us, liquid) + " at " + ShowV(pts[0].v, us) + " to " +
                       ShowP(pts[^1].dp, us, liquid) + " at " + ShowV(pts[^1].v, us);
        }
    }
    public static string ModeText(BodyTag t) => t.PorMode switch { "plate" => "perforated plate", "screen" => "wire screen", "honeycomb" => "honeycomb", _ => "from its datasheet" };
    /// <summary>
    /// A null direction reads as "thin".
    /// </summary>
    public static string DirText(BodyTag t, string axisName) => (t.PorDir ?? "thin") switch { "axis" => "one way only, along " + axisName, "all" => "the same every way", _ => "through its thin side" };
}
