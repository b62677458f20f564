/*
 * Reads a combo box item's display text for a form, giving empty text instead of null.
 */
namespace Calsavel;

using System.Windows.Forms;
using Calsavel.Shell;

internal static class WindowDriveExt
{
    public static string GetItemTextOf(this Form a, ComboBox c, object i)
    {
        return c.GetItemText(i) ?? "";
    }
}
