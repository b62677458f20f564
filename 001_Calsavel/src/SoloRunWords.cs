using System;

namespace Calsavel;

/// <summary>Pure words of the run routine, kept out of the forms so the tests
/// reach the decisions that matter rather than the window around them.</summary>
public static class SoloRunWords
{
    /// <summary>The first second, before there is anything to keep: a number
    /// beside a word that changes as it is read costs a second a time.</summary>
    public const string Estimating = "time left: estimating…";

    /// <summary>A progress line with the running total kept in it. A total already
    /// being kept is what <c>eta</c> is put back on: the line's own might be one
    /// step old and must not undo it, and the remaining-time sits at the end,
    /// after the total.</summary>
    public static string SoFar(string line, string eta, string soFar)
    {
        // An empty line gives the total alone, with no leading separator.
        if (string.IsNullOrEmpty(line)) return soFar;
        string tail = " · " + eta;
        // An empty eta is not spliced: its tail would be a bare " · ". Example: line "step 3 · 2
        // min", eta "2 min", total "40 s" -> "step 3 · 40 s · 2 min".
        if (!string.IsNullOrEmpty(eta) && line.EndsWith(tail))
            return line.Substring(0, line.Length - tail.Length) + " · " + soFar + tail;
        return line + " · " + soFar;
    }
}
