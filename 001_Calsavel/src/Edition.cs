using System.Linq;

namespace Calsavel;

/// <summary>
/// What this build simulates. CALSAVEL_FEATURES (an env var read at process start) can switch
/// a feature off.
/// </summary>
public static class Edition
{
    /// <summary>The text shown for a part with heat settings while heat transfer is switched off.</summary>
    public const string HeatKept = "This part has heat settings. They are kept in the part; heat transfer is switched off for this test session, which simulates the flow only.";
    /// <summary>Shown after a body's name when porous bodies are not simulated.</summary>
    public const string PorousKept = "is set as a porous body, which this edition doesn't simulate: set its Role to Solid body or Shall be excluded from study (1 Geometry).";

    /// <summary>Heat transfer is always on.</summary>
    public static bool Heat => true;

    /// <summary>
    /// Read once, when the type is first used. Entries are split on comma, semicolon or space and
    /// compared in lower case, so "NoPorous; x" gives "noporous" and "x". When the variable is
    /// unset, nothing is switched off.
    /// </summary>
    static readonly string[] On = (Environment.GetEnvironmentVariable("CALSAVEL_FEATURES") ?? "")
        .Split(',', ';', ' ').Where(s => s.Length > 0).Select(s => s.Trim().ToLowerInvariant()).ToArray();
    /// <summary>On unless CALSAVEL_FEATURES names noporous.</summary>
    public static readonly bool Porous = !On.Contains("noporous");
}
