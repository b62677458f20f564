namespace Calsavel;

/// <summary>The splash shown while the program starts: the product's name on a plain card. It
/// closes when the main window shows (or before the sign-up window).</summary>
public sealed class SoloSplash : IDisposable
{
    private Form? f;

    private SoloSplash(Form f) { this.f = f; }

    /// <summary>Shows the splash; null where no window may show or it cannot be shown.</summary>
    public static SoloSplash? Arm()
    {
        if (SoloLaunch.NeverShow || Ui.NoScreen) return null;
        try
        {
            var f = new Form
            {
                FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterScreen,
                ShowInTaskbar = false, TopMost = true, BackColor = Color.FromArgb(43, 51, 61),
                Size = new Size(Ui.Px(360), Ui.Px(140)), Text = Ui.Product
            };
            f.Controls.Add(new Label
            {
                Text = Ui.Product + "\nstarting…", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White, Font = new Font("Segoe UI", 14f), UseMnemonic = false
            });
            f.Show();
            f.Refresh();
            return new SoloSplash(f);
        }
        catch (Exception e) { Log.Write("splash: " + e.Message); return null; }
    }

    public void Close()
    {
        var g = f; f = null;
        if (g == null) return;
        try { g.Close(); g.Dispose(); } catch { }
    }

    public void Dispose() => Close();
}
