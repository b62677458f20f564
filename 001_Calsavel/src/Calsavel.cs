using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Calsavel.CadShape;

namespace Calsavel
{
/// <summary>
/// "This is a suggestion" from the help card. Calsavel writes you a letter: you say what would make
/// it better for your work, Calsavel attaches a picture of its own window and a few words to say
/// which version and where in it you were, and Licence.Suggest posts it to the service. Posting
/// fails when you have no internet, so the letter stays on disk in the outbox and goes the next
/// time Calsavel starts with a connection: losing your typing to a brownout would be worse than
/// sending it later.
/// </summary>
internal static class Suggest
{
    /// <summary>What you may type at most. A letter, not an essay.</summary>
    public const int MaxText   = 5_000;
    /// <summary>The screenshot, after compression. Two megabytes is already more than a window needs.</summary>
    public const int MaxShot   = 2_097_152;

    internal static string Outbox => SoloPaths.Under("outbox");

    /// <summary>The window the user was looking at a moment ago: of Calsavel's visible, titled
    /// forms, the one that has the focus, else one that is topmost, else the first.</summary>
    private static System.Windows.Forms.Form Front(System.Windows.Forms.Form except = null)
        => System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>()
            .Where(f => f != except && f.Visible && f.Opacity > 0 && !f.IsDisposed
                        && f.Text.Length > 0)
            .OrderByDescending(f => f.ContainsFocus)
            .ThenByDescending(f => f.TopMost)
            .FirstOrDefault();

    /// <summary>
    /// Titles longer than 80 characters are cut to their first 80.
    /// </summary>
    private static string Where(System.Windows.Forms.Form f) => f == null
        ? "the main window"
        : SoloBrand.Bare(f.Text).Length <= 80 ? SoloBrand.Bare(f.Text)
          : SoloBrand.Bare(f.Text).Substring(0, 80);

    /// <summary>What Calsavel can say about itself without asking: version, window, scaling,
    /// licence and time. Empty entries are left out.</summary>
    private static Dictionary<string, string> Context(string where)
    {
        int scale;
        // 96 DPI is 100 %, so 120 DPI gives 125 % and 144 DPI gives 150 %.
        using (var g = Graphics.FromHwnd(IntPtr.Zero)) scale = (int)Math.Round(g.DpiX / 96.0 * 100);
        var (licence, email) = Licence.WhoForSuggest();
        var now = DateTimeOffset.Now;
        var c = new Dictionary<string, string> {
            ["version"]  = AddInServer.Ver ?? "",
            ["where"]    = where,
            ["product"]  = "stand-alone (STEP files)",
            ["scaling"]  = scale + " %",
            ["licence"]  = licence,
            ["email"]    = email,
            // The same instant twice: the local clock with its offset, and UTC.
            ["time"]     = $"{now:yyyy-MM-dd HH\\:mm} (UTC{now:zzz}) = {now.UtcDateTime:HH\\:mm} UTC"
        };
        // The keys are copied to a list first, because a Dictionary cannot be changed while it is
        // enumerated. Line reads product, licence and email with TryGetValue because they can be
        // dropped here.
        foreach (var k in c.Where(kv => string.IsNullOrEmpty(kv.Value)).Select(kv => kv.Key).ToList()) c.Remove(k);
        return c;
    }

    /// <summary>The add-in's Inventor version, or null when asking it fails.</summary>
    private static string SafeVersion() { try { return InventorVersion(); } catch { return null; } }

    private static string Line(Dictionary<string, string> c)
        => "Added by itself: Calsavel CFD " + c["version"] +
           " · " + c["where"] +
           (c.TryGetValue("product", out var product) ? " · " + product : "") +
           " · Windows scaling " + c["scaling"] +
           (c.TryGetValue("licence", out var lic) ? " · licence " + lic : "") +
           (c.TryGetValue("email", out var em) ? " · " + em : "") + " · " + c["time"];

    /// <summary>A screenshot of one window, as it is: PrintWindow draws the window whether or not
    /// it is in front, and falls back to the screen for the few that refuse. A picture that will
    /// not fit the letter comes out smaller rather than not at all.</summary>
    private static byte[] Shot(IntPtr h)
    {
        try
        {
            // A window under 20 px on either side gives no picture.
            if (h == IntPtr.Zero || !GetWindowRect(h, out var r) || r.R - r.L < 20 || r.B - r.T < 20) return null;
            using (var bmp = new Bitmap(r.R - r.L, r.B - r.T))
            {
                using (var big = Graphics.FromImage(bmp))
                {
                    // The HDC is released before CopyFromScreen, because a Graphics whose HDC is
                    // held throws on any other drawing call.
                    var dc  = big.GetHdc();
                    bool ok;
                    try { ok = PrintWindow(h, dc, 0x2); }   // PW_RENDERFULLCONTENT
                    finally { big.ReleaseHdc(dc); }
                    if (!ok) big.CopyFromScreen(r.L, r.T, 0, 0, bmp.Size);
                }
                // Full size is tried first as PNG, then each further try is 75 % of the last, as
                // JPEG, down to just above 20 %. A 1600 px wide window is tried at 1600, 1200,
                // 900, 675, 506 and 379 px. If none fits in MaxShot, there is no picture.
                for (double scale = 1.0; scale > 0.2; scale *= 0.75)
                    using (var img = scale == 1.0 ? (Bitmap)bmp.Clone()
                                   : new Bitmap(bmp, new Size((int)(bmp.Width * scale), (int)(bmp.Height * scale))))
                    using (var m = new MemoryStream())
                    {
                        img.Save(m, scale == 1.0 ? System.Drawing.Imaging.ImageFormat.Png
                                                 : System.Drawing.Imaging.ImageFormat.Jpeg);
                        if (m.Length <= MaxShot) return m.ToArray();
                    }
            }
        } catch (Exception ex) { Log.Write("suggest screenshot: " + ex.Message); }
        return null;
    }

    /// <summary>What is on screen at this window's place, copied from the screen rather than
    /// asked of the window itself.</summary>
    private static byte[] ScreenOf(IntPtr h)
    {
        try
        {
            if (h == IntPtr.Zero || !GetWindowRect(h, out var r)
                || r.R - r.L < 20 || r.B - r.T < 20) return null;
            using (var bmp = new Bitmap(r.R - r.L, r.B - r.T))
            {
                using (var g = Graphics.FromImage(bmp))
                    g.CopyFromScreen(r.L, r.T, 0, 0, bmp.Size);
                for (double scale = 1.0; scale > 0.2; scale *= 0.75)
                    using (var img = scale == 1.0 ? (Bitmap)bmp.Clone()
                                   : new Bitmap(bmp, new Size((int)(bmp.Width * scale), (int)(bmp.Height * scale))))
                    using (var m = new MemoryStream())
                    {
                        img.Save(m, scale == 1.0 ? System.Drawing.Imaging.ImageFormat.Png
                                                 : System.Drawing.Imaging.ImageFormat.Jpeg);
                        if (m.Length <= MaxShot) return m.ToArray();
                    }
            }
        }
        catch (Exception ex) { Log.Write("suggest screenshot: " + ex.Message); }
        return null;
    }

    /// <summary>The letter.</summary>
    public static void Show(IWin32Window owner = null)
    {
        if (SoloFree.NoSuggest) { Log.Write("suggest: not in this version (removed for launch)"); return; }
        var front = Front();
        string where = Where(front);
        // The picture follows the window the user was looking at; when there is none, or it is
        // too small to say much, the main window is taken from the screen instead.
        bool none = front == null || front.Width < Ui.Px(600) || front.Height < Ui.Px(300);
        // The picture is taken before the letter is created, so it shows the user's window and not
        // the letter on top of it.
        byte[] shot = none ? ScreenOf(Ui.Owner?.Handle ?? IntPtr.Zero) : Shot(front.Handle);
        var ctx = Context(where);

        using (var f = Ui.NewForm("Suggest an improvement"))
        {
            var col = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            col.Controls.Add(Card.Caption("What would make Calsavel better for your work?"));

            var text = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical,
                                     AcceptsReturn = true, MaxLength = MaxText,
                                     Width = Ui.Px(460), Height = Ui.Px(130),
                                     Margin = new Padding(0, 0, 0, Ui.Px(6)) };
            col.Controls.Add(text);

            string view = none ? "Calsavel CFD's main window"
                               : "the " + SoloBrand.Bare(front.Text ?? "").Trim() + " window";
            // The box is off by default, and greyed out when no picture could be taken.
            var tick = new CheckBox
            {
                Text = "Include a picture of " + view + ", as it was when you clicked Suggest",
                AutoSize = true, Checked = false, Enabled = shot != null,
                ForeColor = Card.Ink, Margin = new Padding(0, 0, 0, Ui.Px(6))
            };
            col.Controls.Add(tick);
            col.Controls.Add(Para(Line(ctx), Card.Grey, 8f));
            var note = Para("", Card.Grey);
            col.Controls.Add(note);

            var send   = Card.Primary("Send");
            var cancel = Card.Secondary("Cancel");
            cancel.DialogResult = DialogResult.Cancel;
            col.Controls.Add(Card.Buttons(Array.Empty<System.Windows.Forms.Control>(),
                                          new System.Windows.Forms.Control[] { cancel, send }));

            f.Controls.Add(col);
            f.CancelButton = cancel;
            // Only a red note is cleared on typing; the grey "Sending…" note stays.
            text.TextChanged += (s, e) => { if (note.ForeColor == Card.Bad) { note.Text = ""; note.ForeColor = Card.Grey; } };

            // This is non-null only when a notice should follow the closed letter.
            string done = null;
            send.Click += async (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(text.Text))
                {
                    note.Text = "Type your suggestion first."; note.ForeColor = Card.Bad; text.Focus(); return;
                }
                // Both buttons stay disabled while the request is out, so a second click cannot
                // send twice and Cancel cannot close the letter mid-send.
                send.Enabled = cancel.Enabled = false;
                note.ForeColor = Card.Grey; note.Text = "Sending…";
                var body = Body(text.Text.Trim(), ctx, tick.Checked ? shot : null);
                var a = await Licence.Suggest(body);
                send.Enabled = cancel.Enabled = true;
                if (a.Ok) { done = "Sent, thank you."; f.DialogResult = DialogResult.OK; f.Close(); return; }
                if (a.Error == "offline")
                {
                    var path = Queue(body);
                    done = path != null
                        ? "Not sent yet: Calsavel is not connected to its service. We saved your suggestion in " + path
                          + ", and send it the next time Calsavel starts with a connection."
                        : "It could not be sent and could not be saved: " + (a.Message ?? "try again in a minute.");
                    // When saving failed too, DialogResult None keeps the letter open with the
                    // text still in it. The message goes to the note, and done goes back to null
                    // so no notice follows the close.
                    f.DialogResult = path != null ? DialogResult.OK : DialogResult.None;
                    if (path != null) { f.Close(); return; }
                    note.Text = done; done = null; note.ForeColor = Card.Bad; return;
                }
                // Refusals other than offline are not queued. The letter stays open, so the user
                // can try again or copy the text.
                note.Text = a.Message ?? "It could not be sent: try again in a minute.";
                note.ForeColor = Card.Bad;
            };
            f.Shown += (s, e) => text.Focus();
            // Owned by the caller, else by the window the user was looking at, else by the helper.
            Ui.Modal(f, owner ?? front ?? Ui.Owner);

            // The answer is shown only after the letter closes, so it is not answered inside its
            // modal loop; it goes over the window the user is back on, if that is still there.
            if (done != null)
                Ui.Notice("Suggest an improvement", done, true,
                          owner ?? (front != null && !front.IsDisposed && front.Visible ? front : null));
        }
    }

    private static Dictionary<string, object> Body(string text, Dictionary<string, string> ctx, byte[] shot)
    {
        var o = new Dictionary<string, object> {
            ["text"] = text, ["context"] = ctx,
            ["machine"] = Licence.Machine,
            ["made_utc"] = DateTime.UtcNow.ToString("u")
        };
        if (shot != null) { o["screenshot"] = System.Convert.ToBase64String(shot);
                            // PNG data always begins with the byte 0x89 and JPEG with 0xFF, so the
                            // first byte tells which of Shot's two formats this is.
                            o["screenshot_type"] = shot.Length > 4 && shot[0] == 0x89 ? "image/png" : "image/jpeg"; }
        return o;
    }

    private static string Queue(Dictionary<string, object> body)
    {
        try
        {
            Directory.CreateDirectory(Outbox);
            // The time is UTC with milliseconds, and dots stand in for colons because colons are
            // not allowed in Windows file names. The name sorts by time, which FlushOutbox relies
            // on.
            var path = Path.Combine(Outbox, $"suggestion {DateTime.UtcNow:yyyy-MM-dd HH.mm.ss.fff}.json");
            Disk.WriteAllText(path, JsonSerializer.Serialize(body));
            return path;
        }
        catch (Exception ex) { Log.Write("suggest queue: " + ex.Message); return null; }
    }

    /// <summary>Sends what a previous session could not. Called once Calsavel is up: a letter
    /// stays until the service has it, and a letter the service refuses as malformed or too large
    /// is dropped, because sending it again would be refused forever.</summary>
    public static async Task FlushOutbox()
    {
        if (SoloFree.NoSuggest) return;
        try
        {
            if (!Directory.Exists(Outbox)) return;
            // File names are UTC timestamps with fixed-width fields, so sorting them by name sends
            // the oldest letter first.
            foreach (var f in Directory.GetFiles(Outbox, "*.json").OrderBy(x => x))
            {
                Dictionary<string, object> body;
                // A file that cannot be read or parsed as JSON is deleted unsent, because it would
                // fail the same way on every start.
                try { body = JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(f)); }
                catch { File.Delete(f); continue; }
                var a = await Licence.Suggest(body);
                // Any other failure, offline included, stops the run at this letter. Later letters
                // are not sent ahead of it, and an offline start makes one request rather than one
                // per letter.
                bool gone = a.Ok || a.Error == "bad_request" || a.Error == "suggest_size";
                if (gone)
                {
                    try { File.Delete(f); } catch { }
                    Log.Write("suggest outbox: " + Path.GetFileName(f) + " " + (a.Ok ? "sent" : "refused: " + a.Error));
                }
                else { Log.Write("suggest outbox: waits (" + a.Error + ")"); return; }
            }
        }
        catch (Exception ex) { Log.Write("suggest outbox: " + ex.Message); }
    }

    /// <summary>How many letters are still waiting, for the help card. -1 when the outbox cannot
    /// be read.</summary>
    public static int OutboxCount()
    {
        // Returns 0 when the outbox folder does not exist yet.
        try { return Directory.Exists(Outbox) ? Directory.GetFiles(Outbox, "*.json").Length : 0; }
        catch { return -1; }
    }

    /// <summary>Set by the add-in to its own Inventor version; standalone has none.</summary>
    public static Func<string> InventorVersion = () => null;

    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int L, T, R, B; }
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);

    /// <summary>
    /// UseMnemonic is off, so an &amp; in a path or message shows as typed. A maximum height of 0
    /// means no limit, so long text wraps at 460 px and grows downward.
    /// </summary>
    internal static Label Para(string t, System.Drawing.Color c, float size = 9f)
        => new Label { Text = t, AutoSize = true, ForeColor = c, UseMnemonic = false,
                       Font = new Font("Segoe UI", size), MaximumSize = new Size(Ui.Px(460), 0),
                       Margin = new Padding(0, 0, 0, Ui.Px(6)) };
}
}

namespace Calsavel
{

/// <summary>Modal dialog to tag the selected faces with a boundary role.</summary>
public sealed class TagDialog : Form
{
    private readonly ComboBox role;
    private readonly Label valueLabel;
    private readonly TextBox value;
    private readonly Label unit;

    public Role SelectedRole => Roles.All[role.SelectedIndex].Role;
    public double Value { get; private set; }
    /// <summary>True when the user chose to remove the role.</summary>
    public bool ClearTags { get; private set; }

    public TagDialog(int faceCount, Roles.Tag current)
    {
        Text = $"Calsavel: tag {faceCount} face(s)";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);
        Font = new Font("Segoe UI", 9f);
        PageWheel.Attach(this);

        role = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(220) };
        foreach (RoleInfo i in Roles.All) role.Items.Add(i.Label);
        // Selects the current tag's role, or the first role when the faces carry none.
        role.SelectedIndex = current != null
            ? Array.FindIndex(Roles.All, i => i.Role == current.Role)
            : 0;
        // Switching role resets the value to that role's default. The current tag's value is shown
        // only by the first Sync.
        role.SelectedIndexChanged += (s, e) => Sync(null);

        valueLabel = new Label { AutoSize = true };
        value = new TextBox { Width = Ui.Px(90) };
        unit = new Label { AutoSize = true };

        var apply = new Button { Text = "Apply", AutoSize = true, MinimumSize = new Size(Ui.Px(80), 0) };
        var remove = new Button { Text = "Remove tag", AutoSize = true, MinimumSize = new Size(Ui.Px(90), 0) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(Ui.Px(80), 0) };
        // ClearTags also comes with OK, so the caller must check it before using SelectedRole or
        // Value.
        remove.Click += (s, e) => { ClearTags = true; DialogResult = DialogResult.OK; Close(); };

        AcceptButton = apply;
        CancelButton = cancel;
        // Apply has no DialogResult of its own (under Mono it would close the dialog before Click
        // runs): the dialog closes with OK once the value is read, and stays open after a bad number.
        apply.Click += (s, e) =>
        {
            RoleInfo r = Roles.All[role.SelectedIndex];
            // Roles without a value report 0, and the dialog still closes with OK.
            if (!r.HasValue) { Value = 0; DialogResult = DialogResult.OK; return; }
            double v;
            // Sync writes the value with the invariant culture, so parsing with it too
            // round-trips: 1.5 shows as "1.5" on every locale.
            if (!double.TryParse(Fmt.Typed(value.Text), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v))
            { Ui.Notice("note", r.ValueName + " must be a number in " + r.Unit + ".", true, this); DialogResult = DialogResult.None; return; }
            Value = v; DialogResult = DialogResult.OK;
        };

        var table = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Dock = DockStyle.Fill };
        table.Controls.Add(new Label { Text = "Boundary type:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        table.Controls.Add(role, 1, 0);
        table.SetColumnSpan(role, 2);
        table.Controls.Add(valueLabel, 0, 1);
        table.Controls.Add(value, 1, 1);
        table.Controls.Add(unit, 2, 1);
        var flow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
                                         Padding = new Padding(0, 10, 0, 0) };
        // The flow runs right to left, so Cancel ends up rightmost, then Apply, with Remove tag
        // leftmost.
        flow.Controls.AddRange(new System.Windows.Forms.Control[] { cancel, apply, remove });
        table.Controls.Add(flow, 0, 2);
        table.SetColumnSpan(flow, 3);
        Controls.Add(table);

        Sync(current);
    }

    private void Sync(Roles.Tag current)
    {
        RoleInfo r = Roles.All[role.SelectedIndex];
        // The value row is hidden for roles that take no value.
        valueLabel.Visible = value.Visible = unit.Visible = r.HasValue;
        if (!r.HasValue) return;
        valueLabel.Text = r.ValueName + ":";
        unit.Text = r.Unit;
        double v = current != null && current.Role == r.Role ? current.Value : r.Default;
        value.Text = v.ToString("g", System.Globalization.CultureInfo.InvariantCulture);
    }
}
}

namespace Calsavel
{

/// <summary>
/// Ready-made setups: each one sets the fluid, the flow type, the solver settings and the results
/// to produce in one go.
/// </summary>
public static class Templates
{
    public sealed class T
    {
        public string Name;
        public FlowType Type;
        public bool Forces, PressureDrop;
        public string Medium = "Air (20 °C)";
        public double Wind = 10;
        public bool Ground = true;
        public string Terrain = "II";
        public string WindKind = "uniform";
        public double Vb0 = 25;
        public bool Pictures = true;
        public int Iterations = 1500;
    }

    /// <summary>
    /// In existing flow settings only the flow type changes. The four sections are marked
    /// unconfirmed, and solver settings go back to their defaults.
    /// </summary>
    public static void Defaults(PartDocument doc, FlowType type)
    {
        FlowSettings s = Store.ReadFlow(doc);
        if (s == null) { s = new FlowSettings(); s.Terrain = "II"; }
        s.Type = type;
        Store.WriteFlow(doc, s);
        foreach (string sub in new[] { "fluid", "goals", "mesh", "boundaries" })
            Store.Confirm(doc, sub, false);
        Store.WriteSim(doc, new SimSettings());
        Store.MarkRoundedNew(doc);
    }

    public static readonly T[] All = new[]
    {
        new T { Name = "Wind load",       Type = FlowType.ExternalAuto, WindKind = "en",
                Vb0 = 25, Ground = true,  Terrain = "II", Forces = true },
        new T { Name = "Pressure drop",   Type = FlowType.Internal,     PressureDrop = true },
        new T { Name = "Pressure drop, water", Type = FlowType.Internal, PressureDrop = true,
                Medium = "Water (20 °C)" },
    };

    public static void Apply(PartDocument doc, T t)
    {
        // First throws when no preset has this exact name, so T.Medium must match a preset's Name
        // character for character.
        Medium med = Medium.Presets.First(p => p.Name == t.Medium);
        // Fields the template does not set keep their stored values.
        FlowSettings s = Store.ReadFlow(doc) ?? new FlowSettings();
        s.Type = t.Type;
        s.Medium = med.Name; s.Rho = med.Rho; s.Nu = med.Nu; s.TempC = med.TempC; s.MediumSet = true;
        // Wind settings are written only for external flow. An internal template leaves the stored
        // wind values as they were.
        if (t.Type == FlowType.ExternalAuto)
        {
            s.WindSpeed = t.Wind;
            s.Ground = t.Ground; s.Terrain = t.Terrain;
            s.WindKind = t.WindKind; s.Vb0 = t.Vb0;
        }
        Store.WriteFlow(doc, s);
        // Solver and results settings are replaced outright, not merged: steady flow with the
        // template's iteration count, which is 1500 unless the template sets it.
        Store.WriteSim(doc, new SimSettings { Transient = false, Iterations = t.Iterations });
        Store.WriteResults(doc, new ResultsWanted { Forces = t.Forces, PressureDrop = t.PressureDrop,
                                                    Pictures = t.Pictures });
    }
}
}
