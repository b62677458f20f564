namespace Calsavel;

// Draws the eye to a window whose long job has ended while the user was elsewhere: its caption
// blinks a few times (a window in front is left alone).
public static class SoloAttention
{
    public static void Flash(Form f)
    {
        if (f == null || f.IsDisposed || Form.ActiveForm == f) return;
        string text = f.Text;
        int n = 0;
        var t = new System.Windows.Forms.Timer { Interval = 500 };
        t.Tick += (_, _) =>
        {
            // Six changes, three seconds; it stops at once when the window is activated.
            if (f.IsDisposed || ++n > 6 || Form.ActiveForm == f) { t.Stop(); t.Dispose(); if (!f.IsDisposed) f.Text = text; return; }
            f.Text = n % 2 == 1 ? "● " + text : text;
        };
        t.Start();
    }
}
