/*
 * Declares a private nested struct of four int fields inside the BoundaryWindow partial class.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Windows.Forms;

namespace Calsavel;

public sealed partial class BoundaryWindow : PanelForm
{
    private struct RECT
    {
        public int L;
        public int T;
        public int R;
        public int B;
    }
}
