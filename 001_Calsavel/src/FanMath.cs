using System.Globalization;

namespace Calsavel;

/// <summary>
/// A fan curve's arithmetic: the pressure rise at a flow, smooth (monotone cubic through the
/// datasheet points) or straight between them, the stall hump and the run-on past the last point.
/// A curve string may carry the mark <see cref="LinearMark"/>: the curve is drawn straight.
/// </summary>
public static class FanMath
{
    public const string LinearMark = "|linear";

    public static bool IsLinear(string? curve) => curve?.EndsWith(LinearMark, StringComparison.Ordinal) == true;
    public static string WithLinear(string curve, bool linear)
    {
        string bare = IsLinear(curve) ? curve.Substring(0, curve.Length - LinearMark.Length) : curve ?? "";
        return linear ? bare + LinearMark : bare;
    }

    private static List<(double q, double p)> Sorted(IEnumerable<(double, double)> pts)
        => (pts ?? Enumerable.Empty<(double, double)>()).Select(x => (q: x.Item1, p: x.Item2)).OrderBy(x => x.q).ToList();

    /// <summary>The flow at the highest pressure rise: below it the curve rises (the stall region).</summary>
    public static double PeakFlow(IEnumerable<(double, double)> pts)
    {
        var s = Sorted(pts);
        return s.Count == 0 ? 0 : s.OrderByDescending(x => x.p).ThenBy(x => x.q).First().q;
    }

    /// <summary>True when the rise climbs with the flow at first (by more than 1 % of the peak): a stall hump.</summary>
    public static bool HasStall(IEnumerable<(double, double)> pts)
    {
        var s = Sorted(pts);
        if (s.Count < 2) return false;
        double max = s.Max(x => x.p);
        return max - s[0].p > 0.01 * Math.Abs(max) && PeakFlow(s.Select(x => (x.q, x.p))) > s[0].q;
    }

    /// <summary>How far past the last datasheet flow the curve is drawn, as a multiple of it: to
    /// where the run-on reaches zero rise, between 1.05 and 1.5.</summary>
    public static double Reach(IEnumerable<(double, double)> pts)
    {
        var s = Sorted(pts);
        if (s.Count < 2 || s[s.Count - 1].q <= 0) return 1.2;
        var (a, b) = (s[s.Count - 2], s[s.Count - 1]);
        double slope = (b.p - a.p) / Math.Max(1e-15, b.q - a.q);
        if (slope >= 0 || b.p <= 0) return 1.2;
        double zero = b.q - b.p / slope;
        return Math.Min(1.5, Math.Max(1.05, zero / b.q));
    }

    /// <summary>The pressure rise at flow <paramref name="q"/>: straight or smooth between the
    /// points, held at the first point's rise below it, and run on along the last segment past the end.</summary>
    public static double Eval(IEnumerable<(double, double)> pts, double q, bool linear)
    {
        var s = Sorted(pts);
        if (s.Count == 0) return 0;
        if (s.Count == 1 || q <= s[0].q) return s[0].p;
        int n = s.Count;
        if (q >= s[n - 1].q)
        {
            var (a, b) = (s[n - 2], s[n - 1]);
            return b.p + (b.p - a.p) / Math.Max(1e-15, b.q - a.q) * (q - b.q);
        }
        int i = 0;
        while (s[i + 1].q < q) i++;
        double h = s[i + 1].q - s[i].q, t = (q - s[i].q) / h;
        if (linear || n == 2) return s[i].p + t * (s[i + 1].p - s[i].p);
        // Fritsch–Carlson slopes keep the smooth curve from overshooting the points.
        double[] d = new double[n - 1], m = new double[n];
        for (int k = 0; k < n - 1; k++) d[k] = (s[k + 1].p - s[k].p) / (s[k + 1].q - s[k].q);
        m[0] = d[0]; m[n - 1] = d[n - 2];
        for (int k = 1; k < n - 1; k++) m[k] = d[k - 1] * d[k] <= 0 ? 0 : (d[k - 1] + d[k]) / 2;
        for (int k = 0; k < n - 1; k++)
        {
            if (d[k] == 0) { m[k] = m[k + 1] = 0; continue; }
            double al = m[k] / d[k], be = m[k + 1] / d[k], r = al * al + be * be;
            if (r > 9) { double tau = 3 / Math.Sqrt(r); m[k] = tau * al * d[k]; m[k + 1] = tau * be * d[k]; }
        }
        double t2 = t * t, t3 = t2 * t;
        return (2 * t3 - 3 * t2 + 1) * s[i].p + (t3 - 2 * t2 + t) * h * m[i] + (-2 * t3 + 3 * t2) * s[i + 1].p + (t3 - t2) * h * m[i + 1];
    }
}
