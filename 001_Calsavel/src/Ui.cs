using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Calsavel;

/// <summary>
/// The WinForms half of the UI: places a panel, colours a window's title bar, fits a panel to the screen, remembers where
/// it was put, and the little dialogs. Nothing here belongs to any one panel; each panel supplies its own rows.
/// </summary>
static partial class Ui
{
    /// <summary>The product's name as the windows show it.</summary>
    public const string Product = "Calsavel CFD";
  /// <summary>
  /// ConditionalWeakTable entries go with their form once it is collected, so none of these tables
  /// needs clearing on close.
  /// </summary>
  private static readonly ConditionalWeakTable<Form, string> soloPlaceKeys = new();
  private static readonly ConditionalWeakTable<Form, object> soloPlaced = new();
  private static readonly ConditionalWeakTable<Form, Action> soloAfter = new();
  internal static Action<Form>? TestBeforeShow;

  /// <summary>
  /// Thread-static, so each UI thread has its own pending centring request. CentredOver sets it and
  /// PlaceFirst takes it.
  /// </summary>
  [ThreadStatic]
  private static bool soloCentre;

  /// <summary>What a centred window is centred on, when it has one; otherwise, with the flag above, the
  /// screen.</summary>
  [ThreadStatic]
  private static Form? soloCentreOver;

  private static readonly ConditionalWeakTable<Form, Action> follows = new();

  /// <summary>The question the "Run longer" window asks.</summary>
  public const string RunLongerText = "Continue this run from its result for another full run length?";

  private static readonly Dictionary<string, DateTime> shownErrors = new();
  private static bool showingError;

  internal static void SoloAfterPlace(Form f, Action a)
  {
    // A second registration replaces the first. A failure is swallowed and leaves the form
    // unregistered.
    try { soloAfter.AddOrUpdate(f, a); } catch { }
  }

  internal static void SoloPlaceKey(Form f, string key)
  {
    try { soloPlaceKeys.AddOrUpdate(f, key); } catch { }
  }

  internal static bool SoloPlacedFirst(Form f) => f != null && soloPlaced.TryGetValue(f, out _);

  /// <summary>Sizes and places a window before it is first shown: by its panel key, by what it is to be centred on,
  /// or by its own placing. Each step is tried on its own, and a failure is logged.</summary>
  internal static void PlaceFirst(Form f)
  {
    // The test hook runs for every form, even one that is then skipped below.
    try { TestBeforeShow?.Invoke(f); } catch (Exception e) { Log.Write("place first (test): " + e.Message); }

    var o = soloCentreOver;
    // An owner that is this form, closed or minimised is dropped. If soloCentre is still set, the
    // form is then centred on the screen instead.
    var centreOver = o is not null && o != f && MainThere(o) ? o : null;
    var centre = soloCentre && centreOver == null;
    if (f is null || f.IsDisposed || f.Visible || SoloPlacedFirst(f)) return;
    bool have = soloPlaceKeys.TryGetValue(f, out var key);
    // With no key and no centring request there is nothing to place by, so the form keeps its own
    // StartPosition.
    if (!have && centreOver == null && !centre) return;
    // The request is cleared before the steps run, so a window shown during them is not centred
    // again. It is cleared only by a form that uses it; a skipped form leaves it for the next one
    // on this thread.
    if (centreOver != null || centre) { soloCentreOver = null; soloCentre = false; }

    void Step(string what, Action a)
    {
      try { a(); }
      catch (Exception e) { Log.Write($"place first ({what}, \"{f.Text}\"): {e.Message}"); }
    }

    // Reading Handle creates the window first, so the later steps measure a real window.
    // WorkArea's Windows check needs a created handle.
    Step("handle", () => { _ = f.Handle; });
    Step("look", () => { Card.Polish(f); f.PerformLayout(); });
    Step("fit", () => Fit(f));
    bool placed = false;
    if (have) Step("place", () => { PlacePanel(f, key); placed = true; });
    // The steps run in a fixed order: fit, then the panel key, then the window's own placing, with
    // centring last so that it wins.
    if (have) Step("the panel's place", () => PanelPlace.PlaceNow(f));
    if (soloAfter.TryGetValue(f, out var after)) Step("its own place", after);
    if (centreOver != null) Step("centred on its window", () => { CentreOn(f, centreOver!); placed = true; });
    if (centre) Step("centred on the screen", () => { CentreOnScreen(f); placed = true; });
    // Only presence counts, so the value is null. The mark stops the Shown handlers in AsPanel and
    // BelowHeader from placing the form a second time. It is set only when PlacePanel or a
    // centring step succeeded.
    if (placed) soloPlaced.AddOrUpdate(f, null!);
  }

  // A window is worth centring over if it is a real one — not closed, not minimised.
  private static bool MainThere(Form o) => !o.IsDisposed && o.WindowState != FormWindowState.Minimized;

  private static void CentreOnScreen(Form f)
  {
    var s = f.Size;
    var p = f.AutoSize ? f.PreferredSize : Size.Empty;
    // An AutoSize form may not have grown to its preferred size yet, so the larger of each
    // dimension is used. For example, size 300×200 with preferred 420×180 centres as 420×200.
    if (p.Width > s.Width || p.Height > s.Height) s = new Size(Math.Max(s.Width, p.Width), Math.Max(s.Height, p.Height));
    // This falls back to 1366×768 when no primary screen is reported. The same rectangle is both
    // what the window is centred on and the area it is clamped into.
    var scr = PanelPlace.Work(Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1366, 768));
    f.StartPosition = FormStartPosition.Manual;
    f.Location = Centred(scr, s, scr);
  }

  /// <summary>Runs <paramref name="show"/> with the window it opens centred over <paramref name="over"/> — or over
  /// the screen when that window is gone or minimised.</summary>
  internal static void CentredOver(Form over, Action show)
  {
    var prev = soloCentreOver; var on = soloCentre;
    soloCentreOver = over; soloCentre = true;
    // The earlier request is restored even if show throws, so a nested call leaves the outer
    // request as it was.
    try { show(); } finally { soloCentreOver = prev; soloCentre = on; }
  }

  /// <summary>The point a window of <paramref name="size"/> goes at so it sits over the middle of <paramref name="over"/>
  /// — clamped into <paramref name="work"/>.</summary>
  internal static Point Centred(Rectangle over, Size size, Rectangle work)
  {
    // For example, over (100,100,800,600) and size 400×300 give (300,250).
    var x = over.Left + (over.Width - size.Width) / 2;
    var y = over.Top + (over.Height - size.Height) / 2;
    // Max is applied after Min, so a window wider or taller than work keeps its left or top edge
    // on work.
    x = Math.Max(work.Left, Math.Min(x, work.Right - size.Width));
    y = Math.Max(work.Top, Math.Min(y, work.Bottom - size.Height));
    return new Point(x, y);
  }

  private static void CentreOn(Form f, Form over)
  {
    var s = f.Size;
    var p = f.AutoSize ? f.PreferredSize : Size.Empty;
    if (p.Width > s.Width || p.Height > s.Height) s = new Size(Math.Max(s.Width, p.Width), Math.Max(s.Height, p.Height));
    f.StartPosition = FormStartPosition.Manual;
    f.Location = Centred(over.Bounds, s, PanelPlace.Work(over.Bounds));
  }

  /// <summary>Says why something cannot be done, with its fix as a button when there is one and the whole reason
  /// behind a "Why?" link. True when the fix was run.</summary>
  public static bool Refuse(string title, SoloRefusal.Short r, IWin32Window? owner = null)
  {
    // The scripted form is the line, [fix], | more and || why. Only the answer "fix" runs the fix,
    // and only when there is one. Any other answer returns false without showing a window.
    if (Scripted("refusal", title, r.Line + (r.FixText != null ? " [" + r.FixText + "]" : "") + (r.More != null ? " | " + r.More : "") + " || " + r.Why, out var scripted))
    {
      if (scripted == "fix" && r.Fix != null) { r.Fix(); return true; }
      return false;
    }
    // The title is adjusted before NewForm, because NewForm fixes it into the window's text.
    title = InsideTitle(title, owner);
    using var f = NewForm(title);
    BelowHeader(f, owner);
    int w = Px(460);
    var line = new System.Windows.Forms.Label
    {
      Text = r.Line, AutoSize = true, MaximumSize = new Size(w, 0), UseMnemonic = false, ForeColor = Card.Fair,
      Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(0, 0, 0, Px(6)), AccessibleName = r.Line,
    };
    var content = new FlowLayoutPanel
    {
      AutoSize = true,
      FlowDirection = FlowDirection.TopDown,
      WrapContents = false,
      Dock = DockStyle.Fill,
    };
    content.Controls.Add(line);
    Button? fix = null;
    if (r.Fix != null && r.FixText != null)
    {
      fix = Card.Primary(r.FixText);
      fix.AutoSize = true;
      fix.UseMnemonic = false;
      fix.AccessibleName = r.FixText;
      fix.Margin = new Padding(0, 0, 0, Px(6));
      // Yes is how the fix is told apart from OK, which closes with OK.
      fix.DialogResult = DialogResult.Yes;
      content.Controls.Add(fix);
    }
    if (!string.IsNullOrEmpty(r.More))
      content.Controls.Add(new System.Windows.Forms.Label
      {
        Text = r.More, AutoSize = true, MaximumSize = new Size(w, 0), UseMnemonic = false, ForeColor = Note,
        Margin = new Padding(0, 0, 0, Px(4)), AccessibleName = r.More,
      });
    // Every line break becomes Environment.NewLine, because a multiline TextBox shows a lone \n as
    // no break.
    var why = (r.Why ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
    var whyText = new TextBox
    {
      Text = why, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
      BorderStyle = BorderStyle.None, BackColor = Card.Soft, AccessibleName = "Why: the whole text",
    };
    // The height is capped at 260 px at 96 DPI, and whyBox gives it at least 60. Text longer than
    // that scrolls.
    int height = Math.Min(Px(260), TextRenderer.MeasureText(why, f.Font, new Size(w - Px(24), 0),
      TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + Px(12));
    var whyBox = new Panel
    {
      Width = w, Height = Math.Max(Px(60), height), Visible = false, BackColor = Card.Soft, Padding = new Padding(Px(6)),
      AccessibleName = "Why: the whole text", AccessibleRole = AccessibleRole.Pane, Margin = new Padding(0, 0, 0, Px(6)),
    };
    whyBox.Controls.Add(whyText);
    var whyLink = new LinkLabel { Text = "Why?", AutoSize = true, AccessibleName = "Why? Shows the whole text", Margin = new Padding(0, 0, 0, Px(4)) };
    whyLink.LinkClicked += (_, _) =>
    {
      whyBox.Visible = !whyBox.Visible;
      whyLink.Text = whyBox.Visible ? "Why? ▾" : "Why?";
    };
    content.Controls.Add(whyLink);
    content.Controls.Add(whyBox);
    var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(Px(80), 0) };
    f.CancelButton = ok;
    // Escape always means OK. Enter runs the fix when there is one.
    f.AcceptButton = fix ?? ok;
    var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Width = w, AccessibleName = "" };
    bar.Controls.Add(ok);
    content.Controls.Add(bar);
    f.Controls.Add(content);
    f.Shown += (_, _) => (fix ?? ok).Focus();
    // The fix runs after the window has closed. A Yes with no fix returns false.
    if (Modal(f, owner ?? Owner) == DialogResult.Yes && r.Fix != null)
    {
      r.Fix();
      return true;
    }
    return false;
  }

  /// <summary>The panel a pop-up is opened over: the owner, when it is one of the borderless panels that is up.</summary>
  private static Form? Dialog(IWin32Window? owner) =>
    owner is Form f && !f.IsDisposed && (f.IsHandleCreated || f.Visible) && f.FormBorderStyle == FormBorderStyle.None ? f : null;

  /// <summary>A pop-up whose title repeats the panel it is opened over is titled "Not yet · " and its own title.</summary>
  public static string InsideTitle(string title, IWin32Window? owner)
  {
    // The title is returned unchanged when the owner is not a panel or when the titles differ.
    if (Dialog(owner) is not { } d || !SameTitle(title, d.Text)) return title;
    return "Not yet · " + title;
  }

  /// <summary>Puts a pop-up just under the header of the panel it is opened over, when its owner is one.</summary>
  public static void BelowHeader(Form f, IWin32Window? owner)
  {
    var d = Dialog(owner);
    if (d == null) return;
    void Inside()
    {
      try { if (!d.IsDisposed) PlaceInside(f, d); }
      catch (Exception e) { Log.Write("popup place: " + e.Message); }
    }
    // The placing is registered for PlaceFirst. The Shown handler covers a pop-up that PlaceFirst
    // did not mark as placed.
    SoloAfterPlace(f, Inside);
    f.Shown += (_, _) => { if (!SoloPlacedFirst(f)) Inside(); };
  }

  // The panel's title without its "…: " prefix and without anything after " · ".
  private static bool SameTitle(string title, string dialogText)
  {
    string a = (title ?? "").Trim();
    string b = CadShape.Application.SoloText(dialogText ?? "");
    int colon = b.IndexOf(": ", StringComparison.Ordinal);
    // Only the first ": " is cut. For example, "Calsavel: Mesh · step 2" becomes "Mesh", which
    // equals "mesh", since case is ignored.
    if (colon >= 0) b = b[(colon + 2)..];
    int dash = b.IndexOf(" · ", StringComparison.Ordinal); if (dash >= 0) b = b[..dash];
    return string.Equals(a, b.Trim(), StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>Puts <paramref name="f"/> just under <paramref name="dialog"/>'s header, centred sideways, kept on the
  /// screen.</summary>
  internal static void PlaceInside(Form f, Form dialog)
  {
    var work = Screen.FromControl(dialog).WorkingArea;
    var top = dialog.Top + HeadOf(dialog) + Px(24);
    int x = dialog.Left + (dialog.Width - f.Width) / 2, y = top;
    // This moves the window up when it would run past the work area's bottom, but no higher than 4
    // px under the header. The clamp below still wins. For example, with dialog top 100, header
    // 34, work bottom 700 and height 600, y becomes 138 and then 100.
    if (y + f.Height > work.Bottom) y = Math.Max(dialog.Top + HeadOf(dialog) + Px(4), work.Bottom - f.Height);
    x = Math.Max(work.Left, Math.Min(x, work.Right - f.Width));
    y = Math.Max(work.Top, Math.Min(y, work.Bottom - f.Height));
    f.StartPosition = FormStartPosition.Manual;
    f.Location = new Point(x, y);
  }

  /// <summary>Runs what a window registered to keep itself current — a live question asks again.</summary>
  public static void Follow(Form? f)
  {
    // Nothing happens for a window that registered nothing.
    if (f is not null && follows.TryGetValue(f, out var keep)) keep();
  }

  /// <summary>The current question: what to ask now, and the buttons to ask it with. "Yes" is shown only while it is
  /// set; "No" is the safe answer.</summary>
  public sealed class LiveQuestion
  {
    public string Title;
    public string Text;
    public string? Yes;
    public string No;
  }

  /// <summary>Like <see cref="Modal(Form, IWin32Window?)"/> for a question that stays true only while the window is
  /// up: <paramref name="now"/> is asked when the window opens and again while it is open, once a second, and its
  /// answer replaces the words and the buttons. Only the Yes button counts as yes, and only while the question still
  /// offers it.</summary>
  public static bool ConfirmLive(Func<LiveQuestion?> now, out LiveQuestion answered, IWin32Window? owner = null)
  {
    // The first answer must not be null, because the title and buttons are built from it.
    var q = now();
    using var f = NewForm(q!.Title);
    var msg = new System.Windows.Forms.Label { Text = q.Text, AutoSize = true,
      MaximumSize = new Size(Px(420), 0), Padding = new Padding(0, 0, 0, 8), UseMnemonic = false };
    var danger = Card.Secondary(q.Yes ?? "");
    danger.DialogResult = DialogResult.Yes; danger.MinimumSize = new Size(Px(90), danger.MinimumSize.Height);
    var safe = Card.Primary(q.No);
    safe.DialogResult = DialogResult.No; safe.MinimumSize = new Size(Px(90), safe.MinimumSize.Height);
    // The Yes button is built even without Yes words, so a later answer can show it.
    danger.Visible = q.Yes != null;
    // Enter and Escape both answer No.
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
    content.Controls.AddRange(new Control[] { msg, bar });
    f.Controls.Add(content);

    f.Shown += (_, _) =>
    {
      // Keeps the text's width once shown, then focus to the safe button.
      msg.MinimumSize = new Size(msg.Width, 0);
      safe.Focus();
    };

    void Refresh()
    {
      LiveQuestion? a;
      try { a = now(); } catch (Exception e) { Log.Write("live question: " + e.Message); return; }
      if (a is null) return;   // Nothing new to ask: keep the wording from a moment ago
      // q follows the latest answer, so both answered and the result reflect what was last asked.
      q = a;
      if (msg.Text != a.Text) msg.Text = a.Text;
      danger.Visible = a.Yes != null;
      if (a.Yes != null && danger.Text != a.Yes) danger.Text = a.Yes;
      if (safe.Text != a.No) safe.Text = a.No;
    }

    // Asked again once a second while open, and whenever Follow is called for the window.
    follows.Add(f, Refresh);
    var timer = new System.Windows.Forms.Timer { Interval = 1000 };
    timer.Tick += (_, _) => Refresh();
    // The timer starts only once the window is shown, and Refresh then runs every 1000 ms.
    f.Shown += (_, _) => timer.Start();
    f.FormClosed += (_, _) => timer.Stop();
    try
    {
      var result = Modal(f, owner ?? Owner) == DialogResult.Yes;
      answered = q;
      // A Yes click counts only if the latest answer still offers Yes.
      return result && q.Yes != null;
    }
    finally
    {
      // The timer and the Follow entry are cleared even when Modal throws.
      timer.Dispose();
      follows.Remove(f);
    }
  }

  /// <summary>Makes an auto-sized panel resizable by the user: its content goes into a scrolling page, with its
  /// button bar pinned below.</summary>
  public static void Unlock(Form f)
  {
    try
    {
      if (!f.AutoSize) return;
      // A panel's own unlocker replaces the default reshaping, but the minimum size is still
      // applied.
      if (unlockers.TryGetValue(f, out var r)) { r(); f.MinimumSize = new Size(Px(300), Px(140)); return; }
      var was = f.Size;
      // Only a form with a single root that is not NoFit gets a scrolling page. Any other form
      // only loses AutoSize.
      if (f.Controls.Count == 1 && !noFit.Contains(f))
      {
        var root = f.Controls[0];
        var strip = root.Controls.Cast<Control>().LastOrDefault(c => Equals(c.Tag, BarTag));
        f.SuspendLayout();
        // The size is restored after AutoSize goes off, so the window does not jump.
        f.AutoSize = false; f.Size = was;
        if (strip != null) root.Controls.Remove(strip);
        f.Controls.Remove(root);
        var page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = root.BackColor };
        root.Dock = DockStyle.Top;
        page.Controls.Add(root);
        if (strip != null) { strip.Dock = DockStyle.Bottom; f.Controls.Add(strip); }
        f.Controls.Add(page); page.BringToFront();
        // The form is marked as fitted so Fit does not wrap it a second time.
        fitted.Add(f);
        f.FormClosed += (_, _) => fitted.Remove(f);
        f.ResumeLayout(true);
      }
      else { f.AutoSize = false; f.Size = was; }
      f.MinimumSize = new Size(Px(300), Px(140));
    }
    catch (Exception e) { Log.Write("resize: " + e.Message); }
  }

  /// <summary>Keeps the window on its own work area — it can be dragged, or Windows taskbar can appear.</summary>
  public static void KeepOnScreen(Form f)
  {
    try
    {
      // A maximised or minimised window is left alone.
      if (f.WindowState != FormWindowState.Normal) return;
      var work = WorkArea(f);
      var b = f.Bounds;
      if (!work.Contains(b))
      {
        // The window is shrunk before it is clamped, so its left and top land inside. For example,
        // on work 0,0,1920,1040, X 1800 with width 400 becomes 1520.
        b.Width = Math.Min(b.Width, work.Width);
        b.Height = Math.Min(b.Height, work.Height);
        b.X = Math.Max(work.Left, Math.Min(b.X, work.Right - b.Width));
        b.Y = Math.Max(work.Top, Math.Min(b.Y, work.Bottom - b.Height));
        f.Bounds = b;
      }
      // Also moves it off the finder window it overlaps.
      BelowTutorBar(f);
    }
    catch { }
  }

  /// <summary>The height left for this panel above or below the finder window beside it; the whole work area's
  /// height when there is none.</summary>
  public static int FreeHeight(Form f)
  {
    var work = WorkArea(f);
    try
    {
      if (Finder.Current is { } src && src != f && !src.IsDisposed && src.Visible)
      {
        var s = src.Bounds;
        // The finder counts only when it overlaps this panel sideways and the work area
        // vertically.
        if (s.Left < f.Right && s.Right > f.Left && s.Bottom > work.Top && s.Top < work.Bottom)
          return Math.Max(s.Top - Px(6) - work.Top, work.Bottom - (s.Bottom + Px(6)));
      }
    }
    catch { }
    return work.Height;
  }

  /// <summary>Moves this window off the finder window it overlaps, to the space above it or below. Reached from
  /// KeepOnScreen.</summary>
  public static void BelowTutorBar(Form f)
  {
    try
    {
      if (Finder.Current is not { } src || src == f || src.IsDisposed || !src.Visible) return;
      var sb = src.Bounds; var fb = f.Bounds;
      if (!sb.IntersectsWith(fb)) return;              // Not over it
      var work = WorkArea(f);
      int above = sb.Top - Px(6) - work.Top, below = work.Bottom - (sb.Bottom + Px(6));
      // Where it fits both ways, it goes to the side its middle is on.
      bool fitsAbove = fb.Height <= above, fitsBelow = fb.Height <= below;
      // When the panel fits on both sides, it goes to the side its middle is on. When it fits on
      // one side, it goes there. When it fits on neither, it goes to the larger space.
      bool toAbove = fitsAbove && fitsBelow ? fb.Top + fb.Height / 2 < sb.Top + sb.Height / 2
                   : fitsAbove || (!fitsBelow && above > below);
      int height = Math.Min(fb.Height, toAbove ? above : below);
      // A result shorter than the panel's minimum, or shorter than 120 px, leaves the panel where
      // it is.
      if (height < Math.Max(f.MinimumSize.Height, Px(120))) return;
      // The current top is kept where it can be. Above means the bottom is at most 6 px over the
      // finder; below means the top is at least 6 px under it.
      int top = toAbove ? Math.Max(work.Top, Math.Min(fb.Top, sb.Top - Px(6) - height))
                        : Math.Max(sb.Bottom + Px(6), Math.Min(fb.Top, work.Bottom - height));
      // A panel that has to get shorter becomes resizable, and takes the width for a scrollbar.
      int width = fb.Width;
      // Unlock comes before Bounds is set, because AutoSize would otherwise take back the height.
      if (height < fb.Height && f.AutoSize) { Unlock(f); width = Wider(f, work); }
      f.Bounds = new Rectangle(Math.Max(work.Left, Math.Min(fb.X, work.Right - width)), top, width, height);
    }
    catch { }
  }

  /// <summary>Remembers where the panel was moved to, by what it is called, so it reopens there.</summary>
  public static void Remember(Form f, string key)
  {
    try
    {
      if (f.WindowState != FormWindowState.Normal) return;
      var s = UserSettings.Load();
      s.Windows ??= new();
      // The bounds are stored as "x,y,w,h" in the invariant culture, the form in which Place reads
      // them back.
      var b = f.Bounds; s.Windows[key] = string.Join(",", new[] { b.X, b.Y, b.Width, b.Height }.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)));
      s.Save();
    }
    catch { }
  }

  public static void ErrorOnce(string text, string title)
  {
    // The error is always logged, even when no box is shown.
    Log.Write("error: " + text.Replace("\n", " "));
    // While an error box is up, further errors are only logged.
    if (showingError) return;
    // The same text is shown at most once a minute. The time is stored when the box closes, so the
    // minute counts from then.
    if (shownErrors.TryGetValue(text, out var at) && (DateTime.UtcNow - at).TotalSeconds < 60) return;
    showingError = true;
    try { MsgBox(Owner, text, title, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    finally { showingError = false; shownErrors[text] = DateTime.UtcNow; }
  }
}
