using System;
using System.Globalization;
using System.Linq;

namespace Calsavel;

/// <summary>Copying the forces table: number formatting, run names, moment columns and the signs line.</summary>
public static class SoloForceCopy
{
    /// <summary>Set by the tests; the app's clipboard is Windows's.</summary>
    public static Func<string, bool> TestClipboard;
    public static bool ToClipboard(string text, Func<object, bool> windows)
        => TestClipboard == null ? windows(text) : TestClipboard(text);
    public static string Num(double x)
    {
        // Invariant G6 gives '.', which is then swapped for the user's separator so a pasted table
        // parses. For example, 1234.5678 gives "1234.57", or "1234,57" under a comma.
        var s = x.ToString("G6", CultureInfo.InvariantCulture);
        var sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        return string.IsNullOrEmpty(sep) || sep == "." ? s : s.Replace(".", sep);
    }
    /// <summary>How a run is named in a sentence: the label itself when it already starts with "run", otherwise
    /// "run " before it.</summary>
    public static string RunName(string label)
    {
        // No label at all: say "this run" rather than invent one.
        if (string.IsNullOrWhiteSpace(label)) return "this run";
        label = label.Trim();
        // Any label beginning "run", in any case, is kept as it is.
        return label.StartsWith("run", StringComparison.OrdinalIgnoreCase) ? label : "run " + label;
    }
    /// <summary>
    /// Each vector must have at least three components.
    /// </summary>
    static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    /// <summary>One load's moment as three tab-separated columns: about the side, up and flow axes; empty columns
    /// when any vector is missing.</summary>
    public static string Turns(double[] M, double[] flow, double[] up, double[] side)
        => M == null || flow == null || up == null || side == null ? "\t\t\t"
            : $"\t{Num(Dot(M, side))}\t{Num(Dot(M, up))}\t{Num(Dot(M, flow))}";
    /// <summary>The table's signs line. The side axis is followed by the part's axis it lies on, or by its vector
    /// when it lies on none.</summary>
    public static string Signs(double[] side)
    {
        string s = "the side axis";
        if (side != null)
        {
            // The largest component picks the axis. On a tie, the lowest index wins.
            var k = Enumerable.Range(0, 3).OrderByDescending(i => Math.Abs(side[i])).First();
            // For example, (0, -1, 0) reads as "the part's -y", and (0.7071, 0.7071, 0) as "0.707;
            // 0.707; 0".
            s += Math.Abs(Math.Abs(side[k]) - 1) < 1e-6
                ? $" (the part's {(side[k] < 0 ? "-" : "+")}{"xyz"[k]})"
                : " (" + string.Join("; ", side.Select(v =>
                {
                    var t = Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
                    // A small negative component rounds to "-0", which is shown as "0".
                    return t == "-0" ? "0" : t;
                })) + " in the part's axes)";
        }
        return "Signs: Mx, My, Mz turn about the part's +x, +y, +z (right-hand rule); pitch turns about " + s + ", + = the upstream end up; yaw about up, roll about the flow.";
    }
}
