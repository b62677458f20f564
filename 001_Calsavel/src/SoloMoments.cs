using System.Globalization;
using System.Linq;
using System.Text.Json;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>The results page's moments readout: the run's own moment point where the
/// engine leaves one, else the part's origin — always a point the words can say.</summary>
public static class SoloMoments
{
    /// <summary>The point and its words: the engine's own point when the run left one
    /// (3 numbers), else the origin. The words name what the point is: the middle of the
    /// part's box or of its base when it really is one, else "the run's moment centre".</summary>
    public static double[] EnginePoint(JsonElement summary, PartDocument doc, bool us, out string words)
    {
        try
        {
            if (summary.ValueKind == JsonValueKind.Object && summary.TryGetProperty("forces", out var forces)
                && forces.ValueKind == JsonValueKind.Object)
            {
                // Only the first force entry's point is read. With no entries the default element
                // is Undefined, and the check below fails over to the origin.
                var first = forces.EnumerateObject().Select(p => p.Value).FirstOrDefault();
                // Anything but exactly three numbers leaves the origin as the point.
                if (first.ValueKind == JsonValueKind.Object && first.TryGetProperty("cofr_m", out var c)
                    && c.ValueKind == JsonValueKind.Array && c.GetArrayLength() == 3
                    && c.EnumerateArray().All(e => e.ValueKind == JsonValueKind.Number))
                {
                    var o = c.EnumerateArray().Select(e => e.GetDouble()).ToArray();
                    words = "about " + WhatPoint(o, doc) + " " + Coords(o, us);
                    return o;
                }
            }
        }
        catch (Exception e) { Log.Write("moments' point: " + e.Message); }
        words = "about the part's origin " + Coords(new double[] { 0, 0, 0 }, us);
        return new double[] { 0, 0, 0 };
    }

    /// <summary>The solids' middle in metres: null when the document shows none.</summary>
    public static double[] SolidsMiddle(PartDocument doc)
    {
        try
        {
            var solids = Study.Analyse(doc).Solids;
            if (solids.Count == 0) return null;
            // These seeds are always replaced, since at least one solid is present by here.
            var lo = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var hi = new[] { double.MinValue, double.MinValue, double.MinValue };
            foreach (var b in solids)
            {
                var bx = b.RangeBox;
                double[] a = { bx.MinPoint.X, bx.MinPoint.Y, bx.MinPoint.Z },
                         z = { bx.MaxPoint.X, bx.MaxPoint.Y, bx.MaxPoint.Z };
                for (int i = 0; i < 3; i++)
                {
                    lo[i] = Math.Min(lo[i], a[i]);
                    hi[i] = Math.Max(hi[i], z[i]);
                }
            }
            // The box figures are divided by 100 to give metres, the same unit as the engine's
            // point.
            return Enumerable.Range(0, 3).Select(i => (lo[i] + hi[i]) / 2 / 100).ToArray();
        }
        catch (Exception e) { Log.Write("solids' middle: " + e.Message); return null; }
    }

    /// <summary>mm with 1 decimal (metric) or in with 3 decimals (imperial), signed zero
    /// kept out.</summary>
    public static string Coords(double[] p, bool us)
        => "(" + string.Join(", ", p.Select(m =>
            (us ? (m / 0.0254).ToString("0.000", CultureInfo.InvariantCulture) + " in"
                : (m * 1000).ToString("0.0", CultureInfo.InvariantCulture) + " mm")
                .Replace("-0.000 in", "0.000 in").Replace("-0.0 mm", "0.0 mm"))) + ")";

    /// <summary>What the point is, for its words: the middle of the part's box (within a
    /// small tolerance), or of its base, or the general words.</summary>
    private static string WhatPoint(double[] p, PartDocument doc)
    {
        try
        {
            var st = Study.Analyse(doc);
            var solids = st.Solids.Count > 0 ? st.Solids : null;
            if (solids == null) return "the run's moment centre";
            var lo = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var hi = new[] { double.MinValue, double.MinValue, double.MinValue };
            foreach (var b in solids)
            {
                var bx = b.RangeBox;
                // The same division by 100 as SolidsMiddle, so the box and the engine's point
                // compare in metres.
                double[] a = { bx.MinPoint.X / 100, bx.MinPoint.Y / 100, bx.MinPoint.Z / 100 },
                         z = { bx.MaxPoint.X / 100, bx.MaxPoint.Y / 100, bx.MaxPoint.Z / 100 };
                for (int i = 0; i < 3; i++)
                {
                    lo[i] = Math.Min(lo[i], a[i]);
                    hi[i] = Math.Max(hi[i], z[i]);
                }
            }
            // The tolerance is 0.1% of the box's longest side, with that side floored at 1 mm. A 2
            // m part matches within 2 mm.
            double tol = 0.001 * Math.Max(0.001, Enumerable.Range(0, 3).Max(i => hi[i] - lo[i]));
            if (Enumerable.Range(0, 3).All(i => Math.Abs(p[i] - (lo[i] + hi[i]) / 2) <= tol))
                return "the middle of the part's box";
            // The up axis is read from the last letter of UpAxis, so "+Z" and "-Z" both give Z,
            // and null counts as Z. Any other letter gives -1 and skips the base test.
            int up = "XYZ".IndexOf(char.ToUpperInvariant((st.UpAxis ?? "+Z")[^1]));
            // The base test needs the middle on the two other axes, and the top or bottom face on
            // the up axis.
            if (up >= 0 && Enumerable.Range(0, 3).All(i => i == up || Math.Abs(p[i] - (lo[i] + hi[i]) / 2) <= tol)
                && (Math.Abs(p[up] - lo[up]) <= tol || Math.Abs(p[up] - hi[up]) <= tol))
                return "the middle of the part's base";
        }
        catch (Exception e) { Log.Write("moments' point: " + e.Message); }
        return "the run's moment centre";
    }
}
