using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>The app's DPI, applied to the icon set.</summary>
public static class SoloDpi
{
    [DllImport("user32.dll")] private static extern uint GetDpiForSystem();

    public static void Apply(float dpi)
    {
        // Anything below 96 is raised to 96, so icons never scale below 100 %.
        Icons.ScaleDpi = Math.Max(96f, dpi);
        Icons.Pair = Icons.PairFor(Icons.ScaleDpi);
        Icons.Diag = $"icons {Icons.Pair.icons}/{Icons.Pair.pair} at {Icons.ScaleDpi:0} dpi (Solo: the app's own DPI)";
    }

    /// <summary>Applies the system's DPI; 96 when user32 does not
    /// answer.</summary>
    public static void FromSystem()
    {
        // Any failure here, including a missing entry point, falls back to 96.
        try { Apply(GetDpiForSystem()); }
        catch { Apply(96f); }
    }
}
