using System.Windows.Forms;

namespace Calsavel
{
    public static class SoloFitTaller
    {
        /// <summary>Whether a form with a single child control would need more than <paramref name="most"/>
        /// pixels of height to show that child at the form's client width.</summary>
        public static bool Cut(Form f, int most)
        {
            try
            {
                if (f == null || f.Controls.Count != 1) return false;
                // The height the form adds around its client area (title bar and borders) plus its
                // own padding. This is added to the child's height to get the whole form height.
                int border = f.Height - f.ClientSize.Height + f.Padding.Vertical;
                var c = f.Controls[0];
                // A height of 0 in the proposed size leaves the height free, so the child reports
                // what it needs when wrapped to the client width.
                return c.GetPreferredSize(new System.Drawing.Size(f.ClientSize.Width, 0)).Height + border > most;
            }
            catch { return false; }
        }
    }
}
