/*
 * Works out how much space to reserve after a finished run. It reserves none without a non-mesh
 * run that has a folder, or while any later control is shown, and otherwise reserves a scaled
 * fixed amount.
 */
using System.Linq;
using System.Windows.Forms;
namespace Calsavel
{
    public static class SoloRunFit
    {
        public const int Extra = 270;
        static readonly System.Reflection.FieldInfo getState =
            typeof(Control).GetField("is_visible",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        public static bool Own(Control c) { return c != null && (bool)getState.GetValue(c); }
        public static int Reserve(RunState last, params Control[] later)
        {
            if (last == null || string.IsNullOrEmpty(last.Folder) || last.IsMesh) return 0;
            // A null control counts as not shown, and with no later controls this check never
            // blocks the reservation.
            if (later.Any(Own)) return 0;
            return Ui.Px(Extra);
        }
    }
}
