using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>Shared look and little behaviours for the plain windows.</summary>
static partial class Ui
{
  private static bool noScreen;
  public static Func<Form, DialogResult>? TestModal;
  public static Action<Form>? TestModeless;
  public static Func<string, string, DialogResult>? TestMsgBox;
  public static Func<CommonDialog, DialogResult>? TestDialog;
  private static readonly ConditionalWeakTable<Form, Form> closeKeyed = new();
  public static Func<ContextMenuStrip, ToolStripItem?>? TestMenu;
  public static Action<string, string?>? TestShellOpen;
  public static Action<ProcessStartInfo>? TestShellStart;
  public static Action<Toasted>? TestToast;
  public static Func<bool> AppInFront = OwnWindowInFront;
  private static NotifyIcon? tray;
  private static Action? trayClick;
  public static IWin32Window? Owner;
  public static Action<bool>? UndoRedo;
  public static Func<IPartModel?>? PartOf;

  /// <summary>De-emphasised instruction text.</summary>
  public static readonly Color Note = Color.DimGray;

  /// <summary>The Tag that marks a panel's button bar.</summary>
  public const string BarTag = "calsavel:bar";

  /// <summary>A screen height from the environment, for tests: above 200 it caps the work area.</summary>
  private static readonly int TestH = int.TryParse(Environment.GetEnvironmentVariable("CALSAVEL_TEST_SCREEN_H"), out var h) ? h : 0;

  private static bool loggedArea;

  /// <summary>Forms already fitted, and forms never to be fitted.</summary>
  private static readonly WeakForms fitted = new(), noFit = new();

  /// <summary>Per panel: what Unlock runs instead of its own resizing.</summary>
  private static readonly ConditionalWeakTable<Form, Action> unlockers = new();

  public static readonly Color Amber = Color.FromArgb(154, 91, 0);
  private static readonly Color HeadBand = Color.FromArgb(51, 65, 85);
  private static readonly Color HeadHover = Color.FromArgb(65, 82, 106);
  private static readonly Color HeadButton = Color.FromArgb(78, 97, 123);
  private static readonly Color HeadGlyph = Color.FromArgb(213, 220, 230);
  private static bool dragTipShown;

  /// <summary>Each panel's header height.</summary>
  private static readonly ConditionalWeakTable<Form, object> PanelHead = new();
  private static readonly Font PanelTitleFont = new("Segoe UI", 9.5f, FontStyle.Bold);
  private static readonly Font PanelXFont = new("Segoe UI", 10f);

  public static int? PendingNav;
  public static string? PendingRow;
  private static Form? ghost;
  private static System.Windows.Forms.Timer? ghostTimer;
  public static string? TestAnswer;
  private static readonly ConditionalWeakTable<Control, object> WatchedForMnemonics = new();
  public static Queue<string>? TestScript;
  public static readonly List<string> TestLog = new();

  private const int WM_NCLBUTTONDOWN = 0xA1, WM_NCHITTEST = 0x84;
  private const int HTCLIENT = 1, HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14,
    HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;

  [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
  [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
  [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
  [DllImport("shell32.dll")] private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string? cls, string? title);
  [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
  [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint h, int flags);
  [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint hm, ref MONITORINFO mi);
  [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint h, int attr, ref int value, int size);
  [DllImport("user32.dll")] private static extern bool GetClientRect(nint h, out RECTP r);
  [DllImport("user32.dll")] private static extern bool ClientToScreen(nint h, ref Point p);
  [DllImport("user32.dll")] private static extern bool IsIconic(nint h);
  [DllImport("user32.dll")] private static extern bool RedrawWindow(nint h, nint r, nint rgn, uint flags);
  [DllImport("user32.dll")] private static extern bool ReleaseCapture();
  [DllImport("user32.dll")] private static extern nint SendMessage(nint h, int msg, nint w, nint l);
  [DllImport("user32.dll")] private static extern bool GetWindowRect(nint h, out RECTP r);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindowEx(nint parent, nint after, string? cls, string? title);

  private sealed class WeakForms
  {
    private readonly ConditionalWeakTable<Form, object> t = new();
    public bool Contains(Form f) => f != null && t.TryGetValue(f, out _);
    public bool Add(Form f)
    {
      // ConditionalWeakTable.Add throws on a form already present, so a duplicate is turned away
      // first.
      if (f == null || Contains(f)) return false;
      t.Add(f, null);
      return true;
    }
    public bool Remove(Form f) => f != null && t.Remove(f);
  }

  /// <summary>Lets a borderless panel be resized from any of its edges.</summary>
  private sealed class EdgeSizer : NativeWindow
  {
    private readonly Form f;
    private EdgeSizer(Form f) { this.f = f; }

    public static void Attach(Form f)
    {
      var s = new EdgeSizer(f);
      if (f.IsHandleCreated) s.AssignHandle(f.Handle);
      // A NativeWindow holds one handle, so it is released before it takes a recreated one.
      f.HandleCreated += (_, _) => { try { s.ReleaseHandle(); s.AssignHandle(f.Handle); } catch { } };
      f.HandleDestroyed += (_, _) => { try { s.ReleaseHandle(); } catch { } };
    }

    protected override void WndProc(ref Message m)
    {
      // Unlock before a resize from the edge starts: the dragged size is then the panel's own.
      if (m.Msg == WM_NCLBUTTONDOWN && (int)m.WParam is >= HTLEFT and <= HTBOTTOMRIGHT) Ui.Unlock(f);
      base.WndProc(ref m);
      // Only a point that Windows called client, on a normal-state window, is changed into an
      // edge.
      if (m.Msg != WM_NCHITTEST || (int)m.Result != HTCLIENT || f.WindowState != FormWindowState.Normal) return;
      try
      {
        long l = m.LParam.ToInt64();   // Signed: a secondary monitor's left is negative
        // The low and high words are signed 16-bit. For example, LParam 0x0064FF9C gives x −100
        // and y 100.
        var p = f.PointToClient(new Point((short)(l & 0xFFFF), (short)((l >> 16) & 0xFFFF)));
        int w = Ui.Px(5), cw = f.ClientSize.Width, ch = f.ClientSize.Height;
        // The edges are 5 px on the left, right and bottom and 3 px on top, at 96 DPI. Corners are
        // tested before sides.
        bool l_ = p.X < w, r_ = p.X >= cw - w, t_ = p.Y < Ui.Px(3), b_ = p.Y >= ch - w;
        int hit = t_ && l_ ? HTTOPLEFT : t_ && r_ ? HTTOPRIGHT : b_ && l_ ? HTBOTTOMLEFT : b_ && r_ ? HTBOTTOMRIGHT
          : l_ ? HTLEFT : r_ ? HTRIGHT : t_ ? HTTOP : b_ ? HTBOTTOM : HTCLIENT;
        // HTCLIENT is left as Windows gave it, so clicks still reach the panel.
        if (hit != HTCLIENT) m.Result = (IntPtr)hit;
      }
      catch { }
    }
  }

  private sealed class Hwnd : IWin32Window
  {
    public nint Handle { get; init; }
  }

  /// <summary>
  /// The layout follows Win32's MONITORINFO, and cbSize must be set before use.
  /// </summary>
  private struct MONITORINFO
  {
    public int cbSize;
    public RECTP rcMonitor;
    public RECTP rcWork;
    public int dwFlags;
  }

  /// <summary>
  /// The fields are in Win32 RECT order: left, top, right, bottom.
  /// </summary>
  private struct RECTP
  {
    public int L;
    public int T;
    public int R;
    public int B;
  }

  // --- Showing windows -------------------------------------------------

  /// <summary>True where there is no screen to show windows on.</summary>
  public static bool NoScreen
  {
    get => noScreen || SoloLaunch.NeverShow;
    set => noScreen = value;
  }

  /// <summary>A window's accessible name follows its title.</summary>
  public static void TitleAsName(Form? f)
  {
    // An accessible name already set is kept.
    if (f == null || f.AccessibleName != null) return;
    f.AccessibleName = f.Text;
    f.TextChanged += (_, _) => f.AccessibleName = f.Text;
  }

  public static DialogResult Modal(Form f, IWin32Window? owner = null)
  {
    SoloBrand.Apply(f);
    TitleAsName(f);
    PanelWide.Attach(f, true);
    NoMnemonics(f);
    SoloSwitch.Seen(f);
    SoloQuestionBar.Mark(f);
    bool switching = SoloSwitch.RoleOf(f) != null;
    // With no screen and no test hook, this throws rather than wait on a window nobody sees.
    if (TestModal == null && NoScreen) throw new ShownWithoutScreen("dialog \"" + f.Text + "\"");
    PlaceFirst(f);
    SoloSwitch.ModalIn(f);
    try
    {
      if (TestModal != null)
      {
        // In tests, Reach is called at once; on screen, it is called when the window shows.
        if (switching) SoloSwitch.Reach?.Invoke(true);
        var r = TestModal(f);
        // The test result is copied to the form, so code that reads f.DialogResult afterwards sees
        // it.
        f.DialogResult = r;
        return r;
      }
      if (switching)
        f.Shown += (_, _) =>
        {
          try { SoloSwitch.Reach?.Invoke(true); }
          catch (Exception e) { Log.Write("switch: reach: " + e.Message); }
        };
      // ModalOut runs however the dialog ends.
      return f.ShowDialog(owner ?? Owner);
    }
    finally { SoloSwitch.ModalOut(f); }
  }

  public static DialogResult Modal(CommonDialog d, IWin32Window? owner = null)
  {
    // The test hook answers before the screen check.
    if (TestDialog != null) return TestDialog(d);
    if (NoScreen) throw new ShownWithoutScreen("file or folder dialog " + d.GetType().Name);
    return d.ShowDialog(owner ?? Owner);
  }

  /// <summary>Ctrl+W on a panel.</summary>
  public static event Action<Form>? CloseKey;

  internal static bool PanelKey(Form f, KeyEventArgs e)
  {
    // Only a plain Ctrl+W counts, with no Shift or Alt.
    if (e.KeyCode != Keys.W || !e.Control || e.Shift || e.Alt) return false;
    e.Handled = true;
    e.SuppressKeyPress = true;
    CloseKey?.Invoke(f);
    return true;
  }

  public static void Modeless(Form f, IWin32Window? owner = null)
  {
    SoloBrand.Apply(f);
    TitleAsName(f);
    PanelWide.Attach(f, false);
    NoMnemonics(f);
    // The key hook is added once per form, so calling Modeless again does not raise CloseKey
    // twice.
    if (!closeKeyed.TryGetValue(f, out _))
    {
      closeKeyed.Add(f, f);
      f.KeyPreview = true;
      f.KeyDown += (_, e) => PanelKey(f, e);
    }
    SoloSwitch.Seen(f);
    // Without a screen and without a test hook the window is not placed, and the next check
    // throws.
    if (TestModeless != null || !NoScreen) PlaceFirst(f);
    if (TestModeless != null)
    {
      TestModeless(f);
      SoloSwitch.Raise();
      return;
    }
    if (NoScreen) throw new ShownWithoutScreen("window \"" + f.Text + "\"");
    if (owner != null) f.Show(owner);
    else f.Show();
    SoloSwitch.Raise();
  }

  /// <summary>Shows a menu under <paramref name="at"/>, or at the mouse.</summary>
  public static void Menu(ContextMenuStrip m, Control? at = null)
  {
    // The test picks an item to click; null clicks nothing.
    if (TestMenu != null) { TestMenu(m)?.PerformClick(); return; }
    if (NoScreen) throw new ShownWithoutScreen("menu: " + string.Join(" | ", m.Items.Cast<ToolStripItem>().Select(i => i.Text)));
    // The menu opens at the bottom left of a visible control.
    if (at != null && at.Visible) { m.Show(at, new Point(0, at.Height)); return; }
    m.Show(Cursor.Position);
  }

  public static void Front(Form f)
  {
    if (NoScreen || TestModeless != null) return;
    f.Activate();
  }

  public static DialogResult MsgBox(string text) =>
    MsgBox((IWin32Window?)null, text, "", MessageBoxButtons.OK, MessageBoxIcon.None);

  public static DialogResult MsgBox(IWin32Window? owner, string text, string caption = "",
    MessageBoxButtons b = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
  {
    // The test hook receives the caption first, then the text.
    if (TestMsgBox != null) return TestMsgBox(caption, text);
    if (NoScreen) throw new ShownWithoutScreen("message box \"" + caption + "\": " + text);
    if (owner == null) return MessageBox.Show(text, caption, b, icon);
    return MessageBox.Show(owner, text, caption, b, icon);
  }

  public static DialogResult MsgBox(string text, string caption, MessageBoxButtons b = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None) =>
    MsgBox((IWin32Window?)null, text, caption, b, icon);

  // --- Shown dialogs ---------------------------------------------------

  public static int Ask3(string title, string text, string a, string b, string c, IWin32Window? owner = null)
  {
    // The default of 2 means closing by ✕ or Escape gives the third choice. The buttons set res
    // themselves, and Modal's result is ignored.
    int res = 2;
    using var f = NewForm(title);
    var flow = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.TopDown,
      Dock = DockStyle.Fill,
    };
    flow.Controls.Add(new System.Windows.Forms.Label { Text = text, AutoSize = true, MaximumSize = new Size(Px(460), 0), Padding = new Padding(0, 0, 0, 8) });
    var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
    (string text, int v)[] options = { (a, 0), (b, 1), (c, 2) };
    foreach (var opt in options)
    {
      var btn = new Button { Text = opt.text, AutoSize = true, MinimumSize = new Size(Px(90), 0) };
      int v = opt.v;
      btn.Click += (_, _) => { res = v; f.Close(); };
      bar.Controls.Add(btn);
      if (opt.v == 0) f.AcceptButton = btn;
      if (opt.v == 2) f.CancelButton = btn;
    }
    flow.Controls.Add(bar);
    f.Controls.Add(flow);
    Modal(f, owner ?? Owner);
    return res;
  }

  /// <param name="owner">The window to wait in; the main window when absent.</param>
  /// <summary>A yes/no confirmation where <b>neither button is a gate</b>: <paramref name="dangerLabel"/>, the choice
  /// that throws work away, is a secondary button; <paramref name="safeLabel"/>, the one that leaves everything as it
  /// is, is the default (Enter) and receives the initial focus.</summary>
  public static bool Confirm(string title, string text, string dangerLabel, string safeLabel, IWin32Window? owner = null)
  {
    if (!string.IsNullOrEmpty(title)) title = char.ToUpper(title[0]) + title.Substring(1);
    using var f = NewForm(title);
    var label = new System.Windows.Forms.Label
    {
      Text = text, AutoSize = true, MaximumSize = new Size(Px(420), 0), Padding = new Padding(0, 0, 0, 8),
    };
    var danger = Card.Secondary(dangerLabel);
    danger.DialogResult = DialogResult.Yes; danger.MinimumSize = new Size(Px(90), danger.MinimumSize.Height);
    var safe = Card.Primary(safeLabel);
    safe.DialogResult = DialogResult.No; safe.MinimumSize = new Size(Px(90), safe.MinimumSize.Height);
    // Enter and Escape both choose the safe answer, and the right-to-left bar puts it rightmost.
    f.AcceptButton = safe; f.CancelButton = safe;

    var bar = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.RightToLeft,
      Dock = DockStyle.Fill,
    };
    bar.Controls.AddRange(new Control[] { safe, danger });

    var content = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.TopDown,
      Dock = DockStyle.Fill,
    };
    content.Controls.AddRange(new Control[] { label, bar });
    f.Controls.Add(content);

    // Initial focus to the "safe" button: pressing the wrong key can otherwise confirm a destructive action.
    f.Shown += (_, _) => safe.Focus();
    return Modal(f, owner ?? Owner) == DialogResult.Yes;
  }

  /// <summary>The "Run longer" question, with a tick to run until the air flow has settled too. Null when the run is
  /// not to go on; otherwise the tick.</summary>
  /// <param name="settleNow">The tick's state when the window opens.</param>
  /// <param name="iterations">The run's iterations now: the note shows only when they are fewer than settling needs.</param>
  public static bool? RunLongerSettle(bool settleNow, int iterations, IWin32Window? owner = null)
  {
    using var f = NewForm("Run longer");
    var label = new System.Windows.Forms.Label
    {
      Text = RunLongerText, AutoSize = true,
      MaximumSize = new Size(Px(420), 0), Padding = new Padding(0, 0, 0, 6), UseMnemonic = false,
    };
    var tick = new CheckBox
    {
      Text = "Run until the air flow has settled too (about 75 % longer)", AccessibleName = "Run until the air flow has settled too (about 75 % longer)",
      AutoSize = true, Checked = settleNow, Margin = new Padding(0, 0, 0, Px(4)),
    };
    string SettleNote()
    {
      // The note is empty when the box is unticked or the run already has at least 3000
      // iterations.
      if (!tick.Checked || iterations >= 3000) return "";
      return "With the tick the run goes on for at most 3000 iterations (the air flow needs them to settle).";
    }
    var note = new System.Windows.Forms.Label
    {
      Text = SettleNote(), AutoSize = true, MaximumSize = new Size(Px(420), 0),
      Padding = new Padding(0, 0, 0, 8), UseMnemonic = false, ForeColor = Card.Grey,
    };
    tick.CheckedChanged += (_, _) => note.Text = SettleNote();
    var danger = Card.Secondary("Run longer"); danger.DialogResult = DialogResult.Yes;
    danger.MinimumSize = new Size(Px(90), danger.MinimumSize.Height);
    // Default = the safe one.
    var safe = Card.Primary("Not now"); safe.DialogResult = DialogResult.No;
    safe.MinimumSize = new Size(Px(90), safe.MinimumSize.Height);
    f.AcceptButton = safe; f.CancelButton = safe;

    var bar = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.RightToLeft,
      Dock = DockStyle.Fill,
    };
    bar.Controls.AddRange(new Control[] { safe, danger });

    var content = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.TopDown,
      Dock = DockStyle.Fill,
    };
    content.Controls.AddRange(new Control[] { label, tick, note, bar });
    f.Controls.Add(content);

    // Initial focus to the "safe" button: pressing the wrong key can otherwise confirm a destructive action.
    f.Shown += (_, _) => safe.Focus();
    // Anything but "Run longer", including ✕, returns null.
    if (Modal(f, owner ?? Owner) != DialogResult.Yes) return null;
    return tick.Checked;
  }

  /// <summary>A yes/no question that Enter does not answer. Null if dismissed without choosing.</summary>
  public static bool? AskSafe(string title, string text, string primary, string secondary)
  {
    if (Scripted("ask: " + primary + " / " + secondary, title, text, out var scripted))
      return scripted == "yes" ? true : scripted == "no" ? false : null;
    using var f = NewForm(title);
    var label = new System.Windows.Forms.Label
    {
      Text = text, AutoSize = true, MaximumSize = new Size(Px(460), 0), Padding = new Padding(0, 0, 0, 8), UseMnemonic = false,
    };
    var go = new Button { Text = primary, DialogResult = DialogResult.Yes, AutoSize = true, MinimumSize = new Size(Px(90), 0), TabIndex = 1 };
    var no = new Button { Text = secondary, DialogResult = DialogResult.No, AutoSize = true, MinimumSize = new Size(Px(80), 0), TabIndex = 2 };
    // No default button and no initial focus: Enter does not answer the question. Escape is Cancel.
    f.AcceptButton = null;
    f.KeyDown += (_, e) =>
    {
      // There is no Cancel button, so Escape is handled here. AsPanel turns on KeyPreview, so keys
      // reach the form first.
      if (e.KeyCode == Keys.Escape) { e.Handled = true; f.DialogResult = DialogResult.Cancel; f.Close(); }
      // Enter presses a focused button only.
      else if (e.KeyCode == Keys.Enter && f.ActiveControl is not Button) { e.Handled = true; e.SuppressKeyPress = true; }
    };
    var bar = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.RightToLeft,
      Dock = DockStyle.Fill,
    };
    bar.Controls.AddRange(new Control[] { no, go });

    var content = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.TopDown,
      Dock = DockStyle.Fill,
    };
    content.Controls.AddRange(new Control[] { label, bar });
    f.Controls.Add(content);

    // No control is focused at the start, so Enter alone answers nothing.
    f.Shown += (_, _) => f.ActiveControl = null;
    var res = Modal(f, Owner);
    return res == DialogResult.No ? false : res == DialogResult.Yes ? true : null;
  }

  /// <summary>Delivers a key to a window's own key handler: KeyEventArgs is public-constructible and OnKeyDown is
  /// protected, so it is invoked by reflection. True when the key was handled.</summary>
  internal static bool AskSafeKey(Form f, Keys k)
  {
    var e = new KeyEventArgs(k);
    typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
      .Invoke(f, new object[] { e });
    return e.Handled;
  }

  /// <summary>A yes/no question with a tick box above the buttons. The secondary button is disabled while the tick is
  /// set, and <paramref name="ticked"/> is the tick's last state. Null if dismissed without choosing.</summary>
  public static bool? AskTick(string title, string text, string primary, string secondary, string tickText, out bool ticked)
  {
    using var f = NewForm(title);
    var label = new System.Windows.Forms.Label
    {
      Text = text, AutoSize = true, MaximumSize = new Size(Px(460), 0), Padding = new Padding(0, 0, 0, 6), UseMnemonic = false,
    };
    var tick = new CheckBox { Text = tickText, AutoSize = true, Margin = new Padding(0, 0, 0, Px(8)) };
    var go = new Button { Text = primary, DialogResult = DialogResult.Yes, AutoSize = true, MinimumSize = new Size(Px(90), 0) };
    var no = new Button { Text = secondary, DialogResult = DialogResult.No, AutoSize = true, MinimumSize = new Size(Px(80), 0) };
    f.AcceptButton = go;     // No cancel button: Escape cancels
    f.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { f.DialogResult = DialogResult.Cancel; f.Close(); } };
    no.Enabled = true;
    // Only the tick disables the secondary button.
    tick.CheckedChanged += (_, _) => no.Enabled = !tick.Checked;

    var bar = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.RightToLeft,
      Dock = DockStyle.Fill,
    };
    bar.Controls.AddRange(new Control[] { no, go });
    var content = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.TopDown,
      Dock = DockStyle.Fill,
    };
    content.Controls.AddRange(new Control[] { label, tick, bar });
    f.Controls.Add(content);

    f.Shown += (_, _) => go.Focus();
    var res = Modal(f, Owner);
    // The tick is read after the window closes but before it is disposed.
    ticked = tick.Checked;
    return res == DialogResult.No ? false : res == DialogResult.Yes ? true : null;
  }

  /// <summary>A yes/no as two buttons with the choices' own words. True for the first.</summary>
  public static bool Choice(string title, string text, string primary, string secondary)
  {
    // Only "yes" is true, so a script that has run out answers false.
    if (Scripted("choice: " + primary + " / " + secondary, title, text, out var scripted)) return scripted == "yes";
    using var f = NewForm(title);
    var label = new System.Windows.Forms.Label
    {
      Text = text, AutoSize = true, MaximumSize = new Size(Px(460), 0), Padding = new Padding(0, 0, 0, 8),
    };
    var go = new Button { Text = primary, DialogResult = DialogResult.Yes, AutoSize = true, MinimumSize = new Size(Px(90), 0) };
    var no = new Button { Text = secondary, DialogResult = DialogResult.No, AutoSize = true, MinimumSize = new Size(Px(80), 0) };
    f.AcceptButton = go;
    // Escape picks the secondary answer. ✕ closes with Cancel, which also gives false.
    f.CancelButton = no;
    var bar = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.RightToLeft,
      Dock = DockStyle.Fill,
    };
    bar.Controls.AddRange(new Control[] { no, go });

    var content = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.TopDown,
      Dock = DockStyle.Fill,
    };
    content.Controls.AddRange(new Control[] { label, bar });
    f.Controls.Add(content);
    f.Shown += (_, _) => go.Focus();
    return Modal(f, Owner) == DialogResult.Yes;
  }

  /// <summary>Asks for one line of text. Null when cancelled.</summary>
  public static string? Ask(string title, string prompt, string value)
  {
    // A test answer is used once, then cleared.
    if (TestAnswer != null)
    {
      var answer = TestAnswer;
      TestAnswer = null;
      return answer;
    }
    using var f = NewForm(title);
    var box = new TextBox { Width = Px(320), Text = value };
    var content = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.TopDown,
      Dock = DockStyle.Fill,
    };
    content.Controls.Add(new System.Windows.Forms.Label { Text = prompt, AutoSize = true });
    content.Controls.Add(box);
    content.Controls.Add(Buttons(f, out _));
    f.Controls.Add(content);
    f.Shown += (_, _) => { box.Focus(); box.SelectAll(); };
    // The text is trimmed, and only OK returns it.
    return Modal(f, Owner) == DialogResult.OK ? box.Text.Trim() : null;
  }

  /// <summary>A yes/no question whose first button is the default. Null if dismissed without choosing.</summary>
  public static bool? Ask(string title, string text, string primary, string secondary)
  {
    if (Scripted("ask: " + primary + " / " + secondary, title, text, out var scripted))
      return scripted == "yes" ? true : scripted == "no" ? false : null;
    using var f = NewForm(title);
    var label = new System.Windows.Forms.Label
    {
      Text = text, AutoSize = true, MaximumSize = new Size(Px(460), 0), Padding = new Padding(0, 0, 0, 8),
    };
    var go = new Button { Text = primary, DialogResult = DialogResult.Yes, AutoSize = true, MinimumSize = new Size(Px(90), 0) };
    var no = new Button { Text = secondary, DialogResult = DialogResult.No, AutoSize = true, MinimumSize = new Size(Px(80), 0) };
    // There is no Cancel button, so Escape closes with Cancel and the method returns null.
    f.AcceptButton = go;
    f.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { f.DialogResult = DialogResult.Cancel; f.Close(); } };
    var bar = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.RightToLeft,
      Dock = DockStyle.Fill,
    };
    bar.Controls.AddRange(new Control[] { no, go });
    var content = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.TopDown,
      Dock = DockStyle.Fill,
    };
    content.Controls.AddRange(new Control[] { label, bar });
    f.Controls.Add(content);
    f.Shown += (_, _) => go.Focus();
    var res = Modal(f, Owner);
    return res == DialogResult.No ? false : res == DialogResult.Yes ? true : null;
  }

  /// <summary>A notice with an OK button; with <paramref name="ok"/> false, a warning in bold.</summary>
  public static void Notice(string title, string text, bool ok = true, IWin32Window? owner = null)
  {
    // A scripted answer is only logged.
    if (Scripted(ok ? "note" : "warning", title, text, out _)) return;
    title = InsideTitle(title, owner);
    using var f = NewForm(title);
    BelowHeader(f, owner);
    var label = new System.Windows.Forms.Label
    {
      Text = text, AutoSize = true, MaximumSize = new Size(Px(460), 0), Padding = new Padding(0, 0, 0, 8), UseMnemonic = false,
      ForeColor = ok ? Card.Ink : Card.Fair, Font = new Font("Segoe UI", 9.5f, ok ? FontStyle.Regular : FontStyle.Bold),
    };
    // At least as wide as the title needs.
    using (var head = new Font("Segoe UI", 10.5f, FontStyle.Bold))
      label.MinimumSize = new Size(Math.Min(Px(460), TextRenderer.MeasureText(title, head).Width + Px(110)), 0);
    var go = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(Px(80), 0) };
    f.AcceptButton = go;
    f.CancelButton = go;
    var bar = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.RightToLeft,
      Dock = DockStyle.Fill,
    };
    bar.Controls.Add(go);
    var content = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.TopDown,
      Dock = DockStyle.Fill,
    };
    content.Controls.AddRange(new Control[] { label, bar });
    f.Controls.Add(content);
    f.Shown += (_, _) => go.Focus();
    Modal(f, owner ?? Owner);
  }

  /// <summary>A question in one line, with notes under it, the reason behind a "Why?" link, and one button per
  /// answer plus Cancel. The index of the answer chosen; -1 for Cancel.</summary>
  public static int AskLine(string title, string line, string[]? more, string[] answers, string? why = null, IWin32Window? owner = null)
  {
    more ??= Array.Empty<string>();
    // For example, "Save?" with note "a" and answers Yes and No reads "Save? | a [Yes] [No]
    // [Cancel]".
    string said = line + (more.Length != 0 ? " | " + string.Join(" | ", more) : "") + " [" + string.Join("] [", answers) + "] [Cancel]" + (why != null ? " || " + why : "");
    if (Scripted("question", title, said, out var answer))
      return Array.FindIndex(answers, a => string.Equals(a, answer, StringComparison.OrdinalIgnoreCase));
    Log.Write("question: " + title + ": " + said);
    using var f = NewForm(title);
    int w = Px(460);
    var content = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.TopDown,
      WrapContents = false,
      Dock = DockStyle.Fill,
    };
    content.Controls.Add(new System.Windows.Forms.Label
    {
      Text = line, AutoSize = true, MaximumSize = new Size(w, 0), UseMnemonic = false, ForeColor = Card.Ink,
      Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(0, 0, 0, Px(6)), AccessibleName = line,
    });
    // Blank notes are skipped.
    foreach (var m in more.Where(x => !string.IsNullOrWhiteSpace(x)))
      content.Controls.Add(new System.Windows.Forms.Label
      {
        Text = m, AutoSize = true, MaximumSize = new Size(w, 0), UseMnemonic = false, ForeColor = Note,
        Margin = new Padding(0, 0, 0, Px(4)), AccessibleName = m,
      });
    if (!string.IsNullOrEmpty(why))
    {
      var whyAll = why.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
      var whyText = new TextBox
      {
        Text = whyAll, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.None, BackColor = Card.Soft, AccessibleName = "Why: the whole text",
      };
      // This box is capped at 220 px.
      int height = Math.Min(Px(220), TextRenderer.MeasureText(whyAll, f.Font, new Size(w - Px(24), 0),
        TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + Px(12));
      var whyBox = new Panel
      {
        Width = w, Height = Math.Max(Px(60), height), Visible = false, BackColor = Card.Soft, Padding = new Padding(Px(6)),
        AccessibleName = "Why: the whole text", AccessibleRole = AccessibleRole.Pane, Margin = new Padding(0, 0, 0, Px(6)),
      };
      whyBox.Controls.Add(whyText);
      var link = new LinkLabel { Text = "Why?", AutoSize = true, AccessibleName = "Why? Shows the whole text", Margin = new Padding(0, 0, 0, Px(4)) };
      link.LinkClicked += (_, _) =>
      {
        whyBox.Visible = !whyBox.Visible;
        link.Text = whyBox.Visible ? "Why? ▾" : "Why?";
      };
      content.Controls.Add(link);
      content.Controls.Add(whyBox);
    }
    // Closing by ✕ or Escape leaves −1, the same as Cancel.
    int res = -1;
    var bar = new FlowLayoutPanel
    {
      AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
      MaximumSize = new Size(w, 0), Margin = new Padding(0, Px(4), 0, 0),
    };
    Button? first = null;
    for (int i = 0; i < answers.Length; i++)
    {
      int k = i;
      var b = i == 0 ? Card.Primary(answers[i]) : Card.Secondary(answers[i]);
      b.AutoSize = true;
      b.UseMnemonic = false;
      b.AccessibleName = answers[i];
      b.MinimumSize = new Size(Px(90), b.MinimumSize.Height);
      b.Click += (_, _) => { res = k; f.Close(); };
      bar.Controls.Add(b);
      first ??= b;
    }
    var cancel = Card.Secondary("Cancel");
    cancel.AutoSize = true;
    cancel.UseMnemonic = false;
    cancel.MinimumSize = new Size(Px(90), cancel.MinimumSize.Height);
    cancel.Click += (_, _) => { res = -1; f.Close(); };
    bar.Controls.Add(cancel);
    content.Controls.Add(bar);
    f.Controls.Add(content);
    // Enter gives the first answer. With no answers, there is no default button.
    f.AcceptButton = first;
    f.CancelButton = cancel;
    f.Shown += (_, _) => first?.Focus();
    Modal(f, owner ?? Owner);
    return res;
  }

  /// <summary>A test's scripted answer, when a test has queued answers; "no" once they run out. Each question is
  /// logged with its answer.</summary>
  private static bool Scripted(string kind, string title, string text, out string? answer)
  {
    answer = null;
    if (TestScript == null) return false;
    // A dequeued answer is used once.
    answer = TestScript.Count > 0 ? TestScript.Dequeue() : "no";
    TestLog.Add($"[{kind} · {title}] {text} -> {answer}");
    return true;
  }

  /// <summary>A panel's button bar, right to left.</summary>
  public static FlowLayoutPanel Bar() => new FlowLayoutPanel
  {
    AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
    Padding = new Padding(0, 10, 0, 0), Tag = BarTag, AccessibleName = "",
  };

  /// <summary>OK and Cancel as a panel's button bar, with "Reset to defaults" when <paramref name="reset"/> is given.</summary>
  public static FlowLayoutPanel Buttons(Form f, out Button ok, Action? reset = null)
  {
    // A bar marked with BarTag is found by Fit, FitTall, Unlock and PinTo as the last child
    // carrying the tag.
    ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(80, 0) };
    var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(80, 0) };
    f.AcceptButton = ok;
    f.CancelButton = cancel;
    var bar = new FlowLayoutPanel
    {
      AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
      Padding = new Padding(0, 10, 0, 0), Tag = BarTag, AccessibleName = "",
    };
    // In a right-to-left flow Cancel ends up rightmost. The reset button goes leftmost, set apart
    // by its wider right margin.
    bar.Controls.AddRange(new Control[] { cancel, ok });
    if (reset != null)
    {
      var defaults = new Button { Text = "Reset to defaults", AutoSize = true, Margin = new Padding(3, 3, 24, 3) };
      defaults.Click += (_, _) => reset();
      bar.Controls.Add(defaults);
    }
    return bar;
  }

  /// <summary>Adds the step buttons ("‹ previous" and "Next: …") to a step's button bar. A step button commits the
  /// step, and on success leaves <see cref="PendingNav"/> set to the step to go to.</summary>
  public static void AddNav(FlowLayoutPanel bar, Form f, Button ok, int step, bool nextIsDefault = false, Func<bool>? commit = null)
  {
    // This clears any target left from an earlier step.
    PendingNav = null;
    // With commit, the step buttons go first, rightmost. Without it, they go after Cancel and OK.
    int at = commit != null ? 0 : 2;
    Button NavButton(int target, string text)
    {
      var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(Px(80), 0) };
      b.Click += (_, _) =>
      {
        // The target is set before commit runs and cleared when commit or OK fails.
        PendingNav = target;
        if (commit != null)
        {
          if (commit())
          {
            // The ghost is taken before closing, so a picture stays until the next window shows.
            Ghost(f);
            f.DialogResult = DialogResult.OK;
            f.Close();
            return;
          }
          PendingNav = null;
          return;
        }
        // Without commit, the step goes through OK's own click and counts only if that leaves OK.
        ok.PerformClick();
        if (f.DialogResult != DialogResult.OK) { PendingNav = null; return; }
        Ghost(f);
        f.Close();
      };
      return b;
    }
    // Steps run from 1 to 6. Titles is indexed from 0 for step 1, so Titles[step] is the next
    // step's title. "&" is doubled so it shows as written.
    if (step < 6)
    {
      var next = NavButton(step + 1, "Next: " + Steps.Titles[step].Replace("&", "&&") + " ›");
      if (nextIsDefault)
      {
        next.Font = new Font(next.Font, FontStyle.Bold);
        f.AcceptButton = next;
      }
      bar.Controls.Add(next);
      bar.Controls.SetChildIndex(next, at);
    }
    if (step > 1)
    {
      var back = NavButton(step - 1, "‹ " + Steps.Titles[step - 2].Replace("&", "&&"));
      bar.Controls.Add(back);
      // The back button goes just left of Next, or in Next's slot on the last step.
      bar.Controls.SetChildIndex(back, step < 6 ? at + 1 : at);
    }
    f.FormClosed += (_, _) =>
    {
      // Any close other than OK drops the target.
      if (f.DialogResult != DialogResult.OK) PendingNav = null;
      FrontInventor();
    };
  }

  /// <summary>Device pixels for a size given at 96 DPI.</summary>
  public static int Px(int at96)
  {
    // For example, at a ScaleDpi of 144, Px(34) is 51. On failure the 96 DPI size is returned.
    try { return (int)Math.Round(at96 * Icons.ScaleDpi / 96f); } catch { return at96; }
  }

  /// <summary>
  /// This parses in the invariant culture, after Fmt.Typed.
  /// </summary>
  public static bool Num(TextBox t, out double v) =>
    double.TryParse(Fmt.Typed(t.Text), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

  /// <summary>
  /// Six significant digits in the invariant culture; for example, 0.1234567 becomes "0.123457".
  /// </summary>
  public static string S(double v) => v.ToString("g6", CultureInfo.InvariantCulture);

  /// <summary>Labels under <paramref name="root"/>, now and added later, show their &amp; as written.</summary>
  public static void NoMnemonics(Control root)
  {
    try
    {
      MuteMnemonics(root);
      WatchMnemonics(root);
    }
    catch { }
  }

  internal static void MuteMnemonics(Control c)
  {
    if (c is System.Windows.Forms.Label l) l.UseMnemonic = false;
    foreach (Control k in c.Controls) MuteMnemonics(k);
  }

  internal static void WatchMnemonics(Control c)
  {
    // Each control is hooked once.
    if (WatchedForMnemonics.TryGetValue(c, out _)) return;
    WatchedForMnemonics.Add(c, null!);
    // A control added later is muted and hooked, along with its own children.
    c.ControlAdded += (_, e) => { MuteMnemonics(e.Control!); WatchMnemonics(e.Control!); };
    foreach (Control k in c.Controls) WatchMnemonics(k);
  }

  /// <summary>Online voices are not available; says why.</summary>
  public static bool OnlineVoices(ref string why)
  {
    // This always returns false.
    why = "the online voices are not part of Calsavel CFD, so the Windows voice speaks";
    return false;
  }

  /// <summary>Opens <paramref name="exe"/> — a file or a program — with Windows, with <paramref name="arg"/> when
  /// given.</summary>
  public static void ShellOpen(string exe, string? arg = null)
  {
    // TestShellOpen is used only while TestShellStart is unset. With both set, the start info goes
    // to TestShellStart.
    if (TestShellOpen != null && TestShellStart == null) { TestShellOpen(exe, arg); return; }
    var psi = arg != null
      ? new ProcessStartInfo(exe, arg) { UseShellExecute = true }
      : new ProcessStartInfo(exe) { UseShellExecute = true };
    ShellStart(psi);
  }

  /// <summary>Opens a file with its program; with <paramref name="defaultVerb"/>, with its default verb.</summary>
  public static void OpenFile(string path, bool defaultVerb = false)
  {
    if (TestShellOpen != null && TestShellStart == null) { TestShellOpen(path, null); return; }
    var psi = new ProcessStartInfo(path) { UseShellExecute = true, ErrorDialog = false };
    // Without defaultVerb the "open" verb is asked for; with it, Windows picks the default.
    if (!defaultVerb) psi.Verb = "open";
    ShellStart(psi);
  }

  private static void ShellStart(ProcessStartInfo psi)
  {
    if (TestShellStart != null) { TestShellStart(psi); return; }
    if (NoScreen) throw new ShownWithoutScreen("opened with Windows: " + psi.FileName + (string.IsNullOrEmpty(psi.Arguments) ? "" : " " + psi.Arguments));
    // The returned handle is disposed at once.
    using (SoloLaunch.Start(psi)) { }
  }

  /// <summary>An error in a window's action: logged, and shown to the user where there is a screen.</summary>
  public static void Err(IWin32Window? owner, string text)
  {
    Log.Write("error: " + text.Replace("\n", " "));
    if (NoScreen && TestMsgBox == null) { Refused++; return; }
    MsgBox(owner, text, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
  }

  /// <summary>A panel window of <paramref name="w"/> x <paramref name="h"/> (at 96 dpi) that the caller fills.</summary>
  public static Form Get(string title, int w, int h)
  {
    var f = NewForm(title);
    f.AutoSize = false;
    f.ClientSize = new Size(Px(w), Px(h));
    return f;
  }

  /// <summary>Called by a picture render when it is done (a test's hook).</summary>
  public static Action? RenderDone;

  /// <summary>Lets a window slide in from the right edge of its screen to its place, at least
  /// <paramref name="minW"/> x <paramref name="minH"/> (at 96 dpi).</summary>
  public static void FlyIn(Form f, int minW, int minH)
  {
    if (NoScreen || f.IsDisposed) return;
    var to = f.Bounds;
    to.Width = Math.Max(to.Width, Px(minW));
    to.Height = Math.Max(to.Height, Px(minH));
    var work = Screen.FromControl(f).WorkingArea;
    int from = work.Right, steps = 8, i = 0;
    f.Bounds = new Rectangle(from, to.Y, to.Width, to.Height);
    var t = new System.Windows.Forms.Timer { Interval = 15 };
    t.Tick += (_, _) =>
    {
      i++;
      if (f.IsDisposed || i >= steps) { t.Dispose(); if (!f.IsDisposed) { f.Bounds = to; KeepOnScreen(f); } return; }
      f.Left = from + (to.X - from) * i / steps;
    };
    t.Start();
  }

  /// <summary>Notifications not shown for want of a screen, counted.</summary>
  public static int Refused { get; private set; }

  /// <summary>A notification as a test sees it.</summary>
  public sealed record Toasted(string Title, string Text, bool Warning, Action Click);

  /// <summary>Shows a balloon from the tray icon; <paramref name="onClick"/> runs when it is clicked. False when
  /// notifications are off, or where there is no screen (then counted in <see cref="Refused"/>).</summary>
  public static bool Toast(string title, string text, bool warning, Action onClick)
  {
    try
    {
      // The setting is checked first, so with notifications off a test hook sees nothing either.
      if (!UserSettings.Load().Notifications) return false;
      title = SoloBrand.Title(title);
      if (TestToast != null) { TestToast(new Toasted(title, text, warning, onClick)); return true; }
      if (NoScreen) { Refused++; Log.Write("notification not shown (no screen): " + title + ": " + text.Replace("\n", " | ")); return false; }
      // The tray icon is made once, on the first notification.
      if (tray is null)
      {
        tray = new NotifyIcon
        {
          Icon = SoloBrand.Icon ?? (Owner is Form fo && fo.Icon != null ? fo.Icon : SystemIcons.Information),
          Text = "Calsavel CFD", Visible = true,
        };
        // The click goes to whoever asked for the balloon, once; the window comes forward too.
        tray.BalloonTipClicked += (_, _) =>
        {
          // The action is taken and cleared before it runs, so a click runs it at most once.
          var a = trayClick; trayClick = null;
          if (Owner is Form w && !w.IsDisposed) { if (w.WindowState == FormWindowState.Minimized) w.WindowState = FormWindowState.Normal; w.Activate(); }
          try { if (a != null) a(); } catch (Exception e) { Log.Write("notification: " + e.Message); }
        };
        tray.Click += (_, _) => { if (Owner is Form w && !w.IsDisposed) w.Activate(); };
        // The icon is hidden and disposed on exit so it does not linger in the tray.
        System.Windows.Forms.Application.ApplicationExit += (_, _) => { try { tray!.Visible = false; tray.Dispose(); } catch { } };
      }
      // Each notification replaces the action, so only the latest balloon's click runs.
      trayClick = onClick;
      // The balloon is asked to show for 10000 ms.
      tray.ShowBalloonTip(10000, title, text, warning ? ToolTipIcon.Warning : ToolTipIcon.Info);
      return true;
    }
    catch (Exception e) { Log.Write("notification: " + e.Message); return false; }
  }

  /// <summary>Whether this process owns the window in front; no when Windows will not say.</summary>
  private static bool OwnWindowInFront() { try { GetWindowThreadProcessId(GetForegroundWindow(), out uint pid); return pid == Environment.ProcessId; } catch { return false; } }

  public static CadShape.PartDocument? ActiveDoc => (ActivePart as StepPartModel)?.Doc;

  public static CadShape.Application? App => ActiveDoc?.App;

  /// <summary>Ctrl+Z and Ctrl+Y on a window go to <see cref="UndoRedo"/>, unless a text box or an editable combo box
  /// has the focus.</summary>
  public static void PassUndo(Form f)
  {
    f.KeyPreview = true;
    f.KeyDown += (_, e) =>
    {
      if (!e.Control || e.Alt || (e.KeyCode != Keys.Z && e.KeyCode != Keys.Y)) return;
      // Shift is allowed. Alt, and keys other than Z and Y, pass through.
      if (f.ActiveControl is TextBoxBase) return;       // The box's own undo
      if (f.ActiveControl is ComboBox cb && cb.DropDownStyle != ComboBoxStyle.DropDownList) return;   // Its box's text editing
      // The key counts as handled only when a handler is set.
      try { if (UndoRedo != null) { UndoRedo(e.KeyCode == Keys.Z); e.Handled = e.SuppressKeyPress = true; } }
      catch { }
    };
  }

  public static IPartModel? ActivePart { get { try { return PartOf?.Invoke(); } catch { return null; } } }

  /// <summary>The window the dialogs belong to, by its handle; none for a zero handle.</summary>
  public static void SetOwner(nint hwnd)
  {
    // A zero handle clears the owner.
    Owner = hwnd != IntPtr.Zero ? new Hwnd { Handle = hwnd } : null;
  }

  /// <summary>Brings the owner window to the front.</summary>
  public static void FrontInventor()
  {
    try { if (Owner != null && !NoScreen) SetForegroundWindow(Owner.Handle); } catch { }
  }

  // --- Placing ---------------------------------------------------------

  /// <summary>The Downloads folder: the environment's override when set, else the user's known Downloads folder.</summary>
  public static string Downloads
  {
    get
    {
      // A blank or whitespace override is ignored.
      string asc = System.Environment.GetEnvironmentVariable("CALSAVEL_SOLO_DOWNLOADS") ?? "";
      if (!string.IsNullOrWhiteSpace(asc)) return asc;
      try
      {
        if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out nint p) == 0)
        {
          // The shell allocates the path, and it is freed here once copied.
          string s = Marshal.PtrToStringUni(p)!; Marshal.FreeCoTaskMem(p);
          if (!string.IsNullOrEmpty(s)) return s;
        }
      }
      catch { }
      // This fallback is used when the known folder cannot be read.
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }
  }

  /// <summary>Lowers a window whose top is under the tutor window's bar to just below it, whole where the screen
  /// allows.</summary>
  private static void AvoidTutor(ref Rectangle r, Size min)
  {
    try
    {
      // The tutor window is found by its exact title.
      var t = FindWindow(null, "Calsavel CFD: Tutor");
      if (t == IntPtr.Zero || !IsWindowVisible(t) || !GetWindowRect(t, out var tr)) return;
      var tb = Rectangle.FromLTRB(tr.L, tr.T, tr.R, tr.B);
      // The window is left as it is when it does not overlap the bar, or when the bar's bottom
      // leaves less than the minimum height. For example, with r 100–700, min 300 and bar bottom
      // 450, nothing changes.
      if (!tb.IntersectsWith(r) || tb.Bottom >= r.Bottom - min.Height) return;
      int top = tb.Bottom + Px(6), bottom = r.Bottom;
      var work = Screen.FromRectangle(r).WorkingArea;
      // Kept whole where it fits the space below the bar.
      if (r.Height <= work.Bottom - top) bottom = top + r.Height;
      r = Rectangle.FromLTRB(r.Left, top, r.Right, Math.Min(bottom, work.Bottom));
    }
    catch { }
  }

  /// <summary>Places a form where the user last left it (by <paramref name="key"/>) when that still fits the
  /// screen, else centred at <paramref name="want"/>; kept clear of the tutor window and on screen.</summary>
  public static void Place(Form f, string key, Size want, Size min)
  {
    PageWheel.Attach(f);
    f.Shown += (_, _) => KeepOnScreen(f);
    f.ResizeEnd += (_, _) => KeepOnScreen(f);
    // BeginInvoke lets WinForms rescale for the new DPI first (Mono has no DpiChanged: a DPI change rescales the font).
    f.FontChanged += (_, _) => f.BeginInvoke(() => KeepOnScreen(f));
    Rectangle scr;
    try { scr = Owner != null ? Screen.FromHandle(Owner.Handle).WorkingArea : Screen.PrimaryScreen!.WorkingArea; }
    catch { scr = Screen.PrimaryScreen!.WorkingArea; }
    // The test height applies only above 200 and below the real height.
    if (TestH > 200 && TestH < scr.Height) scr.Height = TestH;
    scr = InsideInventor(scr);
    // The minimum size is limited to the area available.
    f.MinimumSize = new Size(Math.Min(min.Width, scr.Width), Math.Min(min.Height, scr.Height));
    try
    {
      var s = UserSettings.Load();
      if (s.Windows != null && s.Windows.TryGetValue(key, out var v))
      {
        // The value is "x,y,w,h" in the invariant culture. A short or unreadable value throws, and
        // the window is then centred.
        var p = v.Split(',').Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        var r = new Rectangle(p[0], p[1], p[2], p[3]);
        var rscr = Screen.FromRectangle(r).WorkingArea; if (TestH > 200 && TestH < rscr.Height) rscr.Height = TestH;
        // Clipped to the monitor it was last shown on.
        rscr = InsideInventor(rscr);
        // The remembered rectangle is used only if it still touches a monitor and is not below the
        // minimum size.
        if (rscr.IntersectsWith(r) && r.Width >= f.MinimumSize.Width && r.Height >= f.MinimumSize.Height)
        {
          r.Width = Math.Min(r.Width, rscr.Width); r.Height = Math.Min(r.Height, rscr.Height);
          r.X = Math.Max(rscr.Left, Math.Min(r.X, rscr.Right - r.Width));
          r.Y = Math.Max(rscr.Top, Math.Min(r.Y, rscr.Bottom - r.Height));
          AvoidTutor(ref r, f.MinimumSize);
          f.StartPosition = FormStartPosition.Manual; f.Bounds = r;
          return;
        }
      }
    }
    catch { }
    var sz = new Size(Math.Min(want.Width, scr.Width), Math.Min(want.Height, scr.Height));
    f.StartPosition = FormStartPosition.Manual;
    var r0 = new Rectangle(scr.Left + (scr.Width - sz.Width) / 2, scr.Top + (scr.Height - sz.Height) / 2, sz.Width, sz.Height);
    AvoidTutor(ref r0, f.MinimumSize);
    f.Bounds = r0;
  }

  /// <summary>The window's usable area: its monitor's work area, cut to the owner window's client. Where Windows
  /// reports a smaller work area for the window's own monitor and scale, the smaller is used.</summary>
  public static Rectangle WorkArea(Control c)
  {
    // An override from PanelPlace replaces the whole calculation.
    if (PanelPlace.UiWork is { } w && w(c) is Rectangle r) return r;
    var scr = Screen.FromControl(c).WorkingArea;
    if (TestH > 200 && TestH < scr.Height) scr.Height = TestH;
    var usable = InsideInventor(scr);
    try
    {
      var fm = c as Form ?? c.FindForm();
      if (fm != null && fm.IsHandleCreated && fm.Width > 0 && GetWindowRect(fm.Handle, out var wr) && wr.R > wr.L)
      {
        var mi = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
        if (GetMonitorInfo(MonitorFromWindow(fm.Handle, 2), ref mi))
        {
          var real = new Rectangle(mi.rcWork.L, mi.rcWork.T, mi.rcWork.R - mi.rcWork.L, mi.rcWork.B - mi.rcWork.T);
          // The owner's client area limits the monitor's work area only where they overlap.
          if (Owner is not null && !IsIconic(Owner.Handle) && GetClientRect(Owner.Handle, out var cl))
          {
            var tl = new Point(0, 0);
            if (ClientToScreen(Owner.Handle, ref tl))
            {
              var server = Rectangle.Intersect(real, new Rectangle(tl.X, tl.Y, cl.R - cl.L, cl.B - cl.T));
              if (server.Width > 0 && server.Height > 0) real = server;
            }
          }
          // The window's own width against its real width converts Windows' rectangle to the form's scale.
          double ratio = (double)fm.Width / (wr.R - wr.L);
          // For example, a form 800 wide whose window rectangle is 1200 wide gives a ratio of
          // 0.667. A work left 300 px left of the window, with fm.Left 200, maps to 0.
          var areaMdp = new Rectangle((int)Math.Round(fm.Left + (real.Left - wr.L) * ratio),
                                      (int)Math.Round(fm.Top + (real.Top - wr.T) * ratio),
                                      (int)Math.Round(real.Width * ratio), (int)Math.Round(real.Height * ratio));
          if (TestH > 200 && TestH < areaMdp.Height) areaMdp.Height = TestH;
          // An area under 320×240 is ignored.
          if (areaMdp.Width >= Px(320) && areaMdp.Height >= Px(240))
          {
            // Windows' area replaces Screen's only when it is more than 2 px smaller in a
            // dimension.
            if (areaMdp.Height < usable.Height - 2 || areaMdp.Width < usable.Width - 2)
            {
              // The mismatch is logged once per process.
              if (!loggedArea)
              {
                loggedArea = true;
                Log.Write($"work area: Screen says {usable}, Windows says {areaMdp} (window {fm.Bounds}, real {wr.L},{wr.T}-{wr.R},{wr.B}): the smaller is used");
              }
              usable = areaMdp;
            }
          }
        }
      }
    }
    catch { }
    return usable;
  }

  /// <summary>A window's title bar turned dark, in the header colour with white text, once it has a handle.</summary>
  public static void DarkCaption(Form f)
  {
    void Apply()
    {
      try
      {
        // The colour goes in the 0x00BBGGRR order. For example, HeadBand (51,65,85) gives
        // 0x554133, and text is white.
        int dark = 1, head = HeadBand.R | HeadBand.G << 8 | HeadBand.B << 16, text = 0xFFFFFF;
        DwmSetWindowAttribute(f.Handle, 20, ref dark, 4);    // Dark mode: the caption buttons
        DwmSetWindowAttribute(f.Handle, 35, ref head, 4);    // Caption colour
        DwmSetWindowAttribute(f.Handle, 36, ref text, 4);    // Caption text
      }
      catch { }
    }
    // The colours are applied now if there is a handle. Otherwise they are applied on creation; a
    // recreated handle gets them again.
    if (f.IsHandleCreated) { Apply(); return; }
    f.HandleCreated += (_, _) => Apply();
  }

  /// <summary>The part of <paramref name="scr"/> inside the owner window's client area, below its MDI tab bar; the
  /// whole of it when that part is too small or there is no owner.</summary>
  public static Rectangle InsideInventor(Rectangle scr)
  {
    try
    {
      if (Owner is null || IsIconic(Owner.Handle) || !GetClientRect(Owner.Handle, out var cl)) return scr;
      var tl = new System.Drawing.Point(0, 0);
      if (!ClientToScreen(Owner.Handle, ref tl)) return scr;
      var u = new Rectangle(tl.X, tl.Y, cl.R - cl.L, cl.B - cl.T);
      // The MDI client's top is under the tab bar when tabs are used.
      nint mdi = FindWindowEx(Owner.Handle, 0, "MDIClient", null); RECTP mr;
      // The MDI client's top is used only when it is below the client's top and within the top
      // half.
      if (mdi != 0 && GetWindowRect(mdi, out mr) && mr.T > u.Top && mr.T < u.Top + u.Height / 2)
        u = Rectangle.FromLTRB(u.Left, mr.T, u.Right, u.Bottom);
      var inside = Rectangle.Intersect(scr, u);
      // A part under 320×240 falls back to the whole of scr.
      return inside.Width >= Px(320) && inside.Height >= Px(240) ? inside : scr;
    }
    catch { return scr; }
  }

  /// <summary>A window that Fit leaves alone.</summary>
  public static void NoFit(Form f)
  {
    noFit.Add(f);
    f.FormClosed += (_, _) => noFit.Remove(f);
  }

  /// <summary>A panel taller than its work area gets a scrolling page, with its button bar pinned below when it has
  /// one; then it is kept on screen.</summary>
  public static void Fit(Form f)
  {
    try
    {
      var scr = WorkArea(f);
      if (f.AutoSize && !noFit.Contains(f))
      {
        // This keeps an 8 px margin below the work area's height.
        if (f.Height > scr.Height - Px(8) || SoloFitTaller.Cut(f, scr.Height - Px(8)))
        {
          // Wrapping is done once per form, and only for a form with a single root control.
          if (!fitted.Contains(f) && f.Controls.Count == 1)
          {
            var root = f.Controls[0];
            var bar = root.Controls.Cast<Control>().LastOrDefault(c => Equals(c.Tag, BarTag));
            // The form is marked before it is reshaped, so the SizeChanged watch cannot wrap it
            // again.
            fitted.Add(f);
            f.FormClosed += (_, _) => fitted.Remove(f);
            if (bar is not null) FitTall(f, root, bar);
            else
            {
              // No button bar: the whole content scrolls.
              int wider = Wider(f, scr);
              f.SuspendLayout();
              // For example, on a work area 1040 high the panel becomes 1032 high.
              f.AutoSize = false; f.Width = wider; f.Height = scr.Height - Px(8);
              f.Controls.Remove(root);
              var page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = root.BackColor };
              root.Dock = DockStyle.Top;
              page.Controls.Add(root);
              f.Controls.Add(page);
              f.ResumeLayout(true);
            }
          }
        }
      }
      // The panel is kept on screen whether or not it was reshaped.
      KeepOnScreen(f);
    }
    catch (Exception e) { Log.Write("Fit: " + e.Message); }
  }

  // A shown window that grows off its work area is fitted again.
  private static void WatchFit(Form f)
  {
    // busy stops Fit's own size change from calling Fit again.
    bool busy = false;
    f.SizeChanged += (_, _) =>
    {
      // This is skipped while the panel is hidden, while AsPanel holds it at Opacity 0 (PanelShown
      // fits it then), and for a panel that places itself.
      if (busy || !f.Visible || f.Opacity < 1 || PanelPlace.PlacesItself(f)) return;
      try
      {
        if (WorkArea(f).Contains(f.Bounds)) return;
        busy = true;
        Fit(f);
      }
      catch { }
      finally { busy = false; }
    };
  }

  public static void LayoutNow(Form f)
  {
    try { _ = f.Handle; f.PerformLayout(); } catch { }
  }

  /// <summary>Redraws the whole window, frame and children, now.</summary>
  public static void PaintAll(Form f)
  {
    try { RedrawWindow(f.Handle, IntPtr.Zero, IntPtr.Zero, 1413u); } catch { }
  }

  // The width plus a scrollbar's, within the work area.
  private static int Wider(Form f, Rectangle scr) =>
    Math.Min(f.Width + SystemInformation.VerticalScrollBarWidth, Math.Max(f.Width, scr.Width - Px(8)));

  /// <summary>Caps <paramref name="f"/> at <paramref name="maxH"/>: <paramref name="content"/> goes into a scrolling
  /// page, its button bar pinned below. Null when nothing needed doing; with <paramref name="force"/>, done at the
  /// present size.</summary>
  /// <param name="pinFirst">Also pins the content's first control above the page.</param>
  public static Panel? PinTo(Form f, Control content, int maxH, bool pinFirst = false, bool force = false)
  {
    try
    {
      if (f.Height <= maxH && !force) return null;
      var bar = content.Controls.Cast<Control>().LastOrDefault(c => Equals(c.Tag, BarTag));
      int width = force ? f.Width
        : content.GetPreferredSize(Size.Empty).Width + f.Padding.Horizontal + (f.Width - f.ClientSize.Width) + SystemInformation.VerticalScrollBarWidth;
      // With force, the present height is kept.
      if (force) maxH = f.Height;
      f.SuspendLayout();
      f.AutoSize = false;
      f.Size = new Size(width, maxH);
      f.Controls.Remove(content);
      var page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = content.BackColor };
      content.Dock = DockStyle.Top;
      page.Controls.Add(content);
      if (bar != null)
      {
        content.Controls.Remove(bar);
        bar.Dock = DockStyle.Bottom;
        f.Controls.Add(bar);
      }
      if (pinFirst && content.Controls.Count > 0)
      {
        var first = content.Controls[0];
        content.Controls.Remove(first);
        first.Dock = DockStyle.Top;
        f.Controls.Add(first);
      }
      // The page is added last and brought to the front. It is docked last, so it fills what the
      // bar and the first control leave.
      f.Controls.Add(page);
      page.BringToFront();
      f.ResumeLayout(true);
      return page;
    }
    catch (Exception e) { Log.Write("PinTo: " + e.Message); return null; }
  }

  /// <summary>What Unlock runs for <paramref name="f"/> instead of its own resizing.</summary>
  public static void OnUnlock(Form f, Action a)
  {
    unlockers.AddOrUpdate(f, a);
    f.FormClosed += (_, _) => unlockers.Remove(f);
  }

  /// <summary>Fits a panel to its work area's height, its content scrolling and its button bar pinned below, at the
  /// top of the work area.</summary>
  public static void FitTall(Form f, Control content, Control bar)
  {
    try
    {
      var work = WorkArea(f);
      // This uses the same test as Fit: the panel must be taller than the work area less 8 px, or
      // SoloFitTaller.Cut must say so.
      if (f.Height <= work.Height - Px(8) && !SoloFitTaller.Cut(f, work.Height - Px(8))) return;
      int width = Wider(f, work);
      f.SuspendLayout();
      f.AutoSize = false;
      f.Width = width;
      f.Height = work.Height - Px(8);
      // The bar leaves the content before the content moves into the page.
      content.Controls.Remove(bar);
      f.Controls.Remove(content);
      var page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = content.BackColor };
      content.Dock = DockStyle.Top;
      page.Controls.Add(content);
      bar.Dock = DockStyle.Bottom;
      f.Controls.Add(bar);
      f.Controls.Add(page);
      page.BringToFront();
      f.ResumeLayout(true);
      // This is set after layout resumes, so the panel starts 4 px below the work area's top.
      f.Top = work.Top + Px(4);
    }
    catch (Exception e) { Log.Write("FitTall: " + e.Message); }
  }

  // --- Panels ----------------------------------------------------------

  /// <summary>A new dialog window, made a panel, titled "Calsavel: " and its title.</summary>
  public static Form NewForm(string title)
  {
    var f = new PanelForm();
    f.Text = "Calsavel: " + (string.IsNullOrEmpty(title) ? title : char.ToUpper(title[0]) + title.Substring(1));
    f.FormBorderStyle = FormBorderStyle.FixedDialog;
    f.MaximizeBox = false;
    f.MinimizeBox = false;
    f.StartPosition = FormStartPosition.CenterParent;
    f.ShowInTaskbar = false;
    f.AutoSize = true;
    f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
    f.Padding = new Padding(12);
    f.Font = new Font("Segoe UI", 9f);
    AsPanel(f, title, true, null, true);
    return f;
  }

  /// <summary>Makes <paramref name="f"/> a borderless panel with its own header: the title, a fold button and a
  /// close button, dragged by the header or any plain background, resized by its edges. With
  /// <paramref name="place"/>, it opens where it was last left beside the owner window; with <paramref name="hold"/>,
  /// it stays invisible until it has been fitted.</summary>
  public static void AsPanel(Form f, string title, bool place = true, Action? onClose = null, bool hold = true)
  {
    PageWheel.Attach(f);
    if (!string.IsNullOrEmpty(title)) title = char.ToUpper(title[0]) + title.Substring(1);
    f.FormBorderStyle = FormBorderStyle.None;
    f.ShowInTaskbar = false;
    f.KeyPreview = true;
    PassUndo(f);
    f.ResizeEnd += (_, _) => KeepOnScreen(f);
    f.SizeChanged += (_, _) => f.Invalidate();
    if (place) f.StartPosition = FormStartPosition.Manual;
    // DoubleBuffered is protected, so it is set by reflection to keep the painted header from
    // flickering.
    try { typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(f, true); }
    catch { }
    if (hold)
    {
      // The panel stays invisible at Opacity 0 until PanelShown. BeginInvoke lets the other Shown
      // handlers run first.
      f.Opacity = 0;
      f.Shown += (_, _) => f.BeginInvoke(new Action(PanelShown));
    }
    WatchFit(f);
    int hh = Px(34);
    // The header's height is added to the top padding so docked content starts below it. The other
    // three sides then get 4 px. For example, Padding(12) at 96 DPI becomes 16, 46, 16, 16.
    f.Padding = new Padding(f.Padding.Left, f.Padding.Top + hh, f.Padding.Right, f.Padding.Bottom);
    f.Padding = new Padding(f.Padding.Left + Px(4), f.Padding.Top, f.Padding.Right + Px(4), f.Padding.Bottom + Px(4));
    EdgeSizer.Attach(f);
    // The height is stored boxed; HeadOf unboxes it.
    PanelHead.AddOrUpdate(f, hh);
    var titleFont = PanelTitleFont;
    var xFont = PanelXFont;
    bool overX = false;
    PanelClose.Set(f, CloseNow, CloseRect);
    bool overT = false;
    bool tucked = false;
    var hidden = new List<Control>();
    var minBefore = Size.Empty;
    int hBefore = 0;
    var headTip = new SoloToolTip { ShowAlways = true };
    string? tipNow = null;
    var tipWait = new System.Windows.Forms.Timer { Interval = 400 };
    string? tipNext = null;
    // The delayed tip shows only if the mouse is still over a header button.
    tipWait.Tick += (_, _) =>
    {
      tipWait.Stop();
      if (tipNext != null && (overT || overX)) Tip(overT ? TuckTip() : "Close", true);
    };
    f.FormClosed += (_, _) => { tipWait.Stop(); tipWait.Dispose(); headTip.Dispose(); };
    bool overH = false;
    f.Paint += (_, e) =>
    {
      var g = e.Graphics;
      using (var band = new SolidBrush(overH ? HeadHover : HeadBand)) g.FillRectangle(band, 0, 0, f.ClientSize.Width, hh);
      if (overX) using (var red = new SolidBrush(Color.FromArgb(198, 40, 40))) g.FillRectangle(red, CloseRect());
      if (overT) using (var lit = new SolidBrush(HeadButton)) g.FillRectangle(lit, TuckRect());
      // The grip: two columns of three dots.
      using (var dots = new SolidBrush(Color.FromArgb(159, 174, 194)))
        for (int row = 0; row < 3; row++)
          for (int col = 0; col < 2; col++)
            g.FillEllipse(dots, Px(9) + col * Px(5), hh / 2 - Px(6) + row * Px(5), Px(3), Px(3));
      var t = TuckRect();
      // Unfolded, the chevron points up; folded, it points down.
      int cx = t.Left + t.Width / 2, cy = t.Top + t.Height / 2, dx = Px(6), dy = Px(3);
      var mode = g.SmoothingMode;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      using (var pen = new Pen(overT ? Color.White : HeadGlyph, Math.Max(2f, Px(2))) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        g.DrawLines(pen, tucked
          ? new[] { new Point(cx - dx, cy - dy), new Point(cx, cy + dy), new Point(cx + dx, cy - dy) }
          : new[] { new Point(cx - dx, cy + dy), new Point(cx, cy - dy), new Point(cx + dx, cy + dy) });
      g.SmoothingMode = mode;
      // The title is drawn from 24 px to 96 px short of the right edge, clear of the two header
      // buttons.
      TextRenderer.DrawText(g, title, titleFont, new Rectangle(Px(24), 0, f.ClientSize.Width - Px(96), hh), Color.White,
        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
      TextRenderer.DrawText(g, "✕", xFont, CloseRect(), overX ? Color.White : HeadGlyph,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
      using (var edge = new Pen(Color.FromArgb(140, 153, 170))) g.DrawRectangle(edge, 0, 0, f.Width - 1, f.Height - 1);
    };
    var dragTip = new SoloToolTip { InitialDelay = 300 };
    f.MouseMove += (_, e) =>
    {
      bool onX = CloseRect().Contains(e.Location);
      bool onT = TuckRect().Contains(e.Location);
      bool onH = e.Y <= hh && !onX && !onT;
      if (onX != overX || onT != overT || onH != overH)
      {
        overX = onX; overT = onT; overH = onH;
        // Only the header is repainted, and only when the hover state changes.
        f.Invalidate(new Rectangle(0, 0, f.ClientSize.Width, hh));
        Tip(onT ? TuckTip() : onX ? "Close" : null);
      }
      f.Cursor = onX || onT ? Cursors.Hand : e.Y <= hh ? Cursors.SizeAll : Cursors.Default;
      // The drag tip is shown once ever.
      if (onH && !dragTipShown)
      {
        dragTipShown = true;
        try
        {
          var s = UserSettings.Load();
          s.Windows ??= new();
          if (!s.Windows.ContainsKey("tip.drag"))
          {
            s.Windows["tip.drag"] = "1";
            s.Save();
            dragTip.Show("Drag here to move this panel", f, e.X + Px(12), hh + Px(4), 3000);
          }
        }
        catch { }
      }
    };
    f.MouseLeave += (_, _) =>
    {
      if (overX || overT || overH)
      {
        overX = overT = overH = false;
        f.Invalidate(new Rectangle(0, 0, f.ClientSize.Width, hh));
      }
      f.Cursor = Cursors.Default;
      Tip(null);
    };
    f.FormClosed += (_, _) => dragTip.Dispose();
    f.Disposed += (_, _) =>
    {
      tipWait.Stop();
      tipWait.Dispose();
      headTip.Dispose();
      dragTip.Dispose();
    };
    f.MouseDown += (_, e) =>
    {
      if (e.Button != MouseButtons.Left) return;
      if (e.Y <= hh && CloseRect().Contains(e.Location)) { PanelClose.Press(f); return; }
      if (e.Y <= hh && TuckRect().Contains(e.Location)) { Tuck(); return; }
      Drag();
    };
    // Controls added later are moved below the header and made to drag the panel.
    f.ControlAdded += (_, e) => { BelowHead(e.Control!); DragFrom(e.Control!); };
    f.Load += (_, _) => { foreach (Control c in f.Controls) BelowHead(c); };
    // The 2 px right and bottom strips are repainted so the edge rectangle follows a resize.
    f.Resize += (_, _) =>
    {
      f.Invalidate(new Rectangle(0, 0, f.ClientSize.Width, hh));
      f.Invalidate(new Rectangle(f.ClientSize.Width - 2, 0, 2, f.ClientSize.Height));
      f.Invalidate(new Rectangle(0, f.ClientSize.Height - 2, f.ClientSize.Width, 2));
    };
    // A " · …" suffix is dropped, so the variants of one panel share a place. For example, "Mesh ·
    // step 2" gives "panel.Mesh".
    string key = "panel." + Regex.Replace(title, @"\s·.*$", "");
    // Where it was left, as an offset from the owner window.
    f.ResizeEnd += (_, _) =>
    {
      try
      {
        if (Owner != null && GetWindowRect(Owner.Handle, out var o))
        {
          var s = UserSettings.Load();
          s.Windows ??= new();
          s.Windows[key] = $"{f.Left - o.L},{f.Top - o.T}";
          s.Save();
        }
      }
      catch { }
    };
    if (place)
    {
      SoloPlaceKey(f, key);
      // This covers a panel that PlaceFirst did not mark as placed.
      f.Shown += (_, _) =>
      {
        try { if (!SoloPlacedFirst(f)) PlacePanel(f, key); }
        catch { }
      };
    }

    void PanelShown()
    {
      try
      {
        Card.Polish(f);
        f.PerformLayout();
        Fit(f);
        PaintAll(f);
      }
      catch (Exception e) { Log.Write("Panel shown: " + e.Message); }
      finally
      {
        // In finally, so a failed fit still shows the panel. The ghost of the step before goes
        // now.
        try { if (!f.IsDisposed) f.Opacity = 1; } catch { }
        try { CloseGhost(); } catch { }
      }
    }

    // The close button is 36 px at the right, and the fold button sits 34 px to its left. For
    // example, at width 400 and 96 DPI, close is 364–400 and fold is 330–364.
    Rectangle CloseRect() => new Rectangle(f.ClientSize.Width - Px(36), 0, Px(36), hh);

    void CloseNow()
    {
      // onClose replaces closing entirely.
      if (onClose != null) { onClose(); return; }
      if (f.Modal) f.DialogResult = DialogResult.Cancel;
      f.Close();
    }

    Rectangle TuckRect() => new Rectangle(f.ClientSize.Width - Px(70), 0, Px(34), hh);

    // Folds the panel up to its header, and back.
    void Tuck()
    {
      tucked = !tucked;
      if (tucked)
      {
        minBefore = f.MinimumSize;
        hBefore = f.Height;
        // The minimum height drops to 0 so the panel can shrink to its header. The old minimum and
        // height are restored on unfold.
        f.MinimumSize = new Size(f.Width, 0);
        hidden.Clear();
        // Only visible controls are hidden and recorded, so controls hidden before stay hidden on
        // unfold.
        foreach (Control c in f.Controls)
          if (c.Visible) { hidden.Add(c); c.Visible = false; }
        // An AutoSize form shrinks by itself once its children are hidden. Any other form is set
        // to the header plus 2 px.
        if (!f.AutoSize) f.Height = hh + 2;
      }
      else
      {
        foreach (var c in hidden) c.Visible = true;
        hidden.Clear();
        f.MinimumSize = minBefore;
        if (!f.AutoSize) f.Height = hBefore;
      }
      f.Invalidate();
      if (overT) Tip(TuckTip(), true);
    }

    string TuckTip() => !tucked ? "Fold up — the panel stays open" : "Unfold";

    // A header button's tip: at once with now, else after a short wait; null hides it.
    void Tip(string? text, bool now = false)
    {
      // The same text is not shown again unless now is set.
      if (text == tipNow && !now) return;
      tipWait.Stop();
      tipNext = text;
      if (text == null)
      {
        tipNow = null;
        try { headTip.Hide(f); } catch { }
        return;
      }
      if (now)
      {
        tipNow = text;
        try
        {
          var r = text == "Close" ? CloseRect() : TuckRect();
          // The tip is right-aligned under its button, starting 160 px to the left and never past
          // the left edge.
          headTip.Show(text, f, Math.Max(0, r.Right - Px(160)), hh + Px(2), 4000);
        }
        catch { }
      }
      else
      {
        if (tipNow != null)
        {
          tipNow = null;
          try { headTip.Hide(f); } catch { }
        }
        tipWait.Start();
      }
    }

    void Drag()
    {
      // Releasing capture and sending a caption press hands the move to Windows, as if the press
      // were on a title bar.
      ReleaseCapture();
      SendMessage(f.Handle, WM_NCLBUTTONDOWN, HTCAPTION, IntPtr.Zero);
    }

    // Plain containers drag the panel too.
    void DragFrom(Control c)
    {
      // Only a plain Panel without AutoScroll, or a layout panel, drags. Scrolling pages and
      // derived panels keep their own mouse handling.
      if (c is TableLayoutPanel || c is FlowLayoutPanel || (c.GetType() == typeof(Panel) && !((Panel)c).AutoScroll))
      {
        c.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) Drag(); };
        foreach (Control k in c.Controls) DragFrom(k);
        c.ControlAdded += (_, e) => DragFrom(e.Control!);
      }
    }

    // A control placed by hand goes below the header.
    void BelowHead(Control c)
    {
      // Only an undocked control whose top is inside the header area moves, and it moves down by
      // the whole top padding.
      if (c.Dock == DockStyle.None && c.Top < f.Padding.Top)
        c.Location = new Point(Math.Max(c.Left, f.Padding.Left), c.Top + f.Padding.Top);
    }
  }

  /// <summary>The height of a panel's header; 0 for a window without one.</summary>
  public static int HeadOf(Form f) => PanelHead.TryGetValue(f, out var a) ? (int)a : 0;

  /// <summary>Puts a panel at its remembered offset from the owner window, or at its usual place beside it.</summary>
  public static void PlacePanel(Form f, string? key = null)
  {
    var work = WorkArea(f);
    // Without an owner, the panel goes at a fixed place in the work area.
    int x = work.Left + Px(360), y = work.Top + Px(190);
    if (Owner != null && GetWindowRect(Owner.Handle, out var o))
    {
      // The default offset from the owner's top-left is 372,178.
      x = o.L + Px(372);
      y = o.T + Px(178);
      try
      {
        var s = UserSettings.Load();
        if (key != null && s.Windows != null && s.Windows.TryGetValue(key, out var v))
        {
          var p = v.Split(',');
          // Only a two-part "dx,dy" value counts. Anything else, or a number that does not parse,
          // keeps the default.
          if (p.Length == 2)
          {
            x = o.L + int.Parse(p[0]);
            y = o.T + int.Parse(p[1]);
          }
        }
      }
      catch { }
    }
    f.Location = new Point(x, y);
    // The remembered place is then kept on screen.
    KeepOnScreen(f);
  }

  /// <summary>Leaves a picture of <paramref name="f"/> where it was for a moment, while the next window opens.</summary>
  public static void Ghost(Form f)
  {
    try
    {
      // Only one ghost exists at a time.
      CloseGhost();
      var shot = new Bitmap(f.Width, f.Height);
      f.DrawToBitmap(shot, new Rectangle(0, 0, f.Width, f.Height));
      var g = new Form
      {
        Text = f.Text,
        FormBorderStyle = FormBorderStyle.None,
        ShowInTaskbar = false,
        StartPosition = FormStartPosition.Manual,
        Bounds = f.Bounds,
        BackgroundImage = shot,
        TopMost = false,
      };
      ghost = g;
      // It is shown through Modeless so the test hooks apply.
      Modeless(ghost, Owner);
      // The ghost goes after 1.5 s, or sooner when the next panel shows.
      ghostTimer = new System.Windows.Forms.Timer { Interval = 1500 };
      ghostTimer.Tick += (_, _) => CloseGhost();
      ghostTimer.Start();
    }
    catch { CloseGhost(); }
  }

  public static void CloseGhost()
  {
    try
    {
      ghostTimer?.Stop();
      ghostTimer?.Dispose();
      ghostTimer = null;
    }
    catch { }
    try
    {
      var g = ghost;
      // The field is cleared first, so a call during closing finds no ghost.
      ghost = null;
      if (g != null)
      {
        // The bitmap made in Ghost is disposed along with its window.
        g.BackgroundImage?.Dispose();
        g.Close();
        g.Dispose();
      }
    }
    catch { }
  }
}
