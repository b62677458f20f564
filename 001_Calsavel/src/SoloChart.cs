using System.Drawing;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// Helpers for the results pages' small charts: placing labels on pixel rectangles.
/// </summary>
public static class SoloChart
{
    /// <summary>The scale-length colour.</summary>
    public static readonly Color ScaleInk = Color.FromArgb(183, 28, 28);

    /// <summary>True if the two rectangles are on the same row (their vertical extents overlap, however far apart horizontally).</summary>
    public static bool SameRow(Rectangle a, Rectangle b, int gap)
    {
        // An empty rectangle is never on anyone's row.
        if (a.IsEmpty || b.IsEmpty) return false;
        // The gap widens both extents, so rectangles within gap pixels of each other vertically
        // count as the same row.
        return a.Top < b.Bottom + gap && b.Top < a.Bottom + gap;
    }

    /// <summary>
    /// Where to put a label of the given size so it clears the other rectangle's row: just above it when there is room,
    /// else just below, else as low as the bottom allows. The caller draws at the returned spot.
    /// </summary>
    public static Rectangle Apart(Rectangle label, Rectangle other, int gap, int left, int top, int bottom)
    {
        Rectangle where = new(left, other.Top - gap - label.Height, label.Width, label.Height);
        // There is no room above the top, so the label goes just below the other rectangle.
        if (where.Top < top) where.Y = other.Bottom + gap;
        // Neither side fits, so the label is pinned to the bottom but never above top. It may then
        // cover the other rectangle.
        if (where.Bottom > bottom) where.Y = Math.Max(top, bottom - label.Height);
        return where;
    }
}
