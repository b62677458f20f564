using System.Text;

namespace Calsavel;

/// <summary>Export helpers for the part.</summary>
public static class Exporter
{
    /// <summary>Retired: the triangles of a STEP part come from the STEP reader.</summary>
    internal static List<double[][]> Facets(CadShape.Face f, double tolCm)
    {
        // This always throws, whatever the arguments.
        throw new CadShape.NotInStepPart("Exporter.Facets", "the triangles of a STEP part come from stepgeo, not from the analysis code");
    }

    // A name made safe as a key: whitespace, control and punctuation characters become '_',
    // runs of '_' collapse and are trimmed, trailing dots go, and a key that is empty or
    // starts with a digit or '.-+' gets a "b_" prefix. A key already in `used` gets
    // "_2", "_3", ... appended.
    internal static string SafeKey(string name, HashSet<string> used)
    {
        var sb = new StringBuilder();
        foreach (char c in name ?? "")
            sb.Append(char.IsWhiteSpace(c) || char.IsControl(c) ||
                      "()[]{}<>\"';,/\\:*?|&#%$=!@^~`".IndexOf(c) >= 0 ? '_' : c);
        string r = sb.ToString();
        // Underscores are collapsed and trimmed only if some character was replaced. "a__b" stays
        // "a__b", while "a  b" becomes "a_b".
        if (r != (name ?? "")) r = System.Text.RegularExpressions.Regex.Replace(r, "_+", "_").Trim('_');
        r = r.TrimEnd('.');
        // "3D part" becomes "3D_part" and then "b_3D_part"; an empty name becomes "b_".
        if (r.Length == 0 || char.IsDigit(r[0]) || r[0] is '.' or '-' or '+') r = "b_" + r;
        string key = r;
        // Add both tests and reserves the key, so the key returned is always in `used` afterwards.
        // "a" asked for twice gives "a", then "a_2".
        for (int n = 2; !used.Add(key); n++) key = r + "_" + n;
        return key;
    }
}
