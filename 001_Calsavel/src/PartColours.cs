using Calsavel.CadShape;

namespace Calsavel;

/// <summary>The per-face colours of a part.</summary>
public static class PartColours
{
    /// <summary>Retired: the STEP reader keeps no per-face colour.</summary>
    public static string Dump(IEnumerable<SurfaceBody> bodies)
    {
        // This always throws, whatever `bodies` holds.
        throw new CadShape.NotInStepPart("PartColours.Dump", "the STEP reader keeps no per-face colour for the AI yet");
    }
}
