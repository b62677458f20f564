using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Calsavel.CadShape;
using Point = System.Drawing.Point;

namespace Calsavel;

/// <summary>Calsavel's own panel for a study's boundaries and the walls around a
/// solid, on a STEP model. Its controls are created once and shown or hidden for
/// the row being edited; after an accepted change it hides instead of closing.</summary>
public sealed partial class BoundaryWindow : PanelForm
{
    /// <summary>Closing on OK while the editor is a solo panel: it hides first and
    /// the study is checked behind a busy note, so the jump back does not flicker.</summary>
    bool soloOkClosing;
    IDisposable? soloOkBusy;
    double soloOkWas;
    internal static int SoloOkHides;
    FlowLayoutPanel? soloUpRow;
    Label? soloUpText;
    LinkLabel? soloUpConfirm;
    LinkLabel? soloUpChange;
    bool soloUpNeed;

    /// <summary>The one open editor.</summary>
    public static BoundaryWindow? Current;

    bool soloMeasuring;
    FlowLayoutPanel? turbPresets;
    bool turbOwn;   // the shown turbulence numbers are the user's own
    bool tempOwn;   // the shown temperature is the user's own
    TableLayoutPanel? ed;
    FlowLayoutPanel? roughBox;
    /// <summary>Makes an inner fan for the study.</summary>
    public static Action? OnInnerFan;

    const string HelpText = "Select a boundary in the Calsavel tree (↑/↓ walks it), or click a face in the 3D view, to edit it here.";
    Study? study;
    bool loading;
    InteractionEvents? ie;
    SelectEvents? se;
    KeyboardEvents? ke;
    /// <summary>The interaction under way; null or "browse" when there is none.</summary>
    string? mode;
    BRow? pickFor;
    Action<string>? onRow;
    Action<int>? nav;

    string? curKey, pendingKey;
    Face? pendingFace;
    bool prepared;
    int quietRow;   // the row changes Prepare and SelectIndex write are not the user's: no tree command runs inside
    bool treeDue;   // the tree's row is due once the quiet work has ended
    bool shownDone;
    bool hold;      // one opaque window across a whole-window swap: new frames paint only when the swap ends
    Action? afterShown;

    bool editMode, dirty;
    Point editSpot;
    bool userMoved, placing;
    readonly Label refuseL;
    const string SplitNote = " The opening must be a face of its own: if it is part of a larger face, split it in your CAD (with a sketch of the opening) and export the STEP file again.";
    const string OutletNote = "\nPressure at the outlet relative to the surroundings: 0 Pa = the flow leaves into open air. Only pressure differences drive the flow, so forces and the pressure drop do not change with it; set it only when the outlet blows into a space at another pressure (e.g. a tank at +200 Pa).";
    Role[]? typeRoles;
    bool typeHasUnset;
    int frozen;
    bool frozeDraw;
    TableLayoutPanel? content;
    public int Repaints;
    public int Relayouts;
    public static bool NoFreezeForTest;
    int syncing;
    readonly Label matL;
    readonly FlowLayoutPanel solidBox;
    readonly ComboBox mat;
    readonly Label matNote;
    readonly FlowLayoutPanel customRow;
    readonly TextBox kBox, rhoBox, cpBox, powBox, contactBox, coatMm, coatK;
    readonly ComboBox outsideBox;
    readonly TextBox outH, outEmis, outAbs;
    readonly FlowLayoutPanel outRow2;
    readonly FlowLayoutPanel porBox;
    readonly ComboBox porMode;
    readonly TextBox porTable;
    readonly Panel porCurve;
    readonly Label porTableL;
    readonly TextBox porOpen, porHole, porThick, porCpsi, porWall;
    readonly FlowLayoutPanel porSheet, porOpenRow, porHoneyRow, porAxisRow;
    readonly ComboBox porDir, porAxisBox;
    readonly Button porAxisPick;
    readonly LinkLabel porMeasure;
    readonly Label porAxisNote, porNote;
    Label? porHoleL, porThickL, porWallL, porHoleU, porThickU, porWallU;
    bool porBuilt;
    double[]? porAxisNow;
    bool porAxisGuessed;
    SurfaceBody? porBody;
    int porDirBefore;
    string? porTableShown, porWallShown, porPointsStored;
    double porWallStored;
    string? matFromInventor;
    bool matGuessed, matGeneric, matChosen, matPicked;
    FlowLayoutPanel? contactRow, coatRow;
    readonly LinkLabel coatLink, faceHeatLink;
    readonly HeatCards faceCards, bodyCards;
    FlowLayoutPanel? otherHead;
    readonly Label allWetNote;
    readonly FlowLayoutPanel contactPanel;
    readonly RadioButton cPerfect, cPaste, cMetal, cPad, cR;
    readonly TextBox cMm, cK, cRBox;
    readonly Label cNote;
    SurfaceBody? emisBody;
    readonly TextBox emisBox;
    readonly Label emisU;
    string? kindsLoaded;
    double roughCellM;
    readonly Dictionary<TextBox, (string, double)> shownVals = new();
    bool offerSeeThrough;
    readonly LinkLabel seeThrough;
    public string? FanForTest;
    bool settingMulti;

    const int GwlExStyle = -20;
    const int WsExComposited = 0x02000000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    static extern int SetWindowLong(nint h, int i, int v);
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    static extern nint SendMessage(nint h, int msg, nint w, nint l);
    [DllImport("user32.dll", EntryPoint = "RedrawWindow")]
    static extern bool RedrawWindow(nint h, nint r, nint rgn, uint flags);

    /// <summary>Hides the solo editor on OK before the study is checked, with a busy note.</summary>
    bool SoloOkHideNow()
    {
        // Only the OK close of a solo editor takes this path; any other close returns false and
        // runs as usual.
        if (!soloOkClosing || IsDisposed) return false;
        soloOkBusy = SoloBusy.Show(doc, "checking the study after the change…");
        try
        {
            // Opacity 0 rather than Hide keeps the window Visible and its controls alive while the
            // study is checked; the old opacity is kept so an error can bring it back unchanged.
            if (Visible) { soloOkWas = Opacity; Opacity = 0; }
            SoloOkHides++;
        }
        catch (Exception ex) { Log.Write("boundaries: hide on OK: " + ex.Message); }
        // True even when hiding threw: the busy note is up and the caller goes on with the check.
        return true;
    }

    /// <summary>After OK's change: an error brings the editor back; else it stays
    /// hidden, the tree and colours follow, and the timing is logged.</summary>
    bool SoloOkAfter(string? err, string what, Stopwatch sw, double tTx)
    {
        // On an error the busy note goes, the opacity comes back and the window is shown again, so
        // the user sees the editor that holds the change.
        if (err != null)
        {
            try
            {
                soloOkBusy?.Dispose();
                soloOkBusy = null;
                if (!IsDisposed)
                {
                    Opacity = soloOkWas;
                    if (!Visible) Show();
                }
            }
            catch { }
            return false;
        }
        // Success: the window is hidden for real, having been only transparent until now.
        try { if (!IsDisposed && Visible) Hide(); }
        catch (Exception ex) { Log.Write("boundaries: hide on OK: " + ex.Message); }
        try { onChanged?.Invoke(); }
        catch { }
        finally { soloOkBusy?.Dispose(); soloOkBusy = null; }
        // The tree-and-colours figure is the total less the change, e.g. total 900 ms and tTx 300
        // ms give 600 ms.
        Log.Write($"timing edit ({what}) on OK: change {tTx:F0} · the editor hidden first · tree and colours {sw.Elapsed.TotalMilliseconds - tTx:F0} · total {sw.Elapsed.TotalMilliseconds:F0} ms");
        return true;
    }

    /// <summary>Editing one row: only OK and Cancel at the bottom.</summary>
    void SoloModeControls()
    {
        if (!editMode) return;
        okBtn.Visible = cancelBtn.Visible = true;
        backBtn.Visible = doneBtn.Visible = false;
        applyBtn.Visible = stateL.Visible = false;
        footer.Visible = false;
        colourTick.Visible = false;
        seeThrough.Visible = false;
        help.Visible = false;
    }

    internal bool SoloTellingTree { get; private set; }

    internal bool SoloEditing => editMode;

    /// <summary>Tells the tree which row is edited, before the editor is placed.</summary>
    void SoloTreeFirst(int i)
    {
        if (!editMode || onRow == null || i < 0 || i >= rows.Count) return;
        // True only while onRow runs, and reset in finally even when it throws.
        SoloTellingTree = true;
        try { onRow(rows[i].Key); }
        catch (Exception ex) { Log.Write("boundaries: the tree's row before the place: " + ex.Message); }
        finally { SoloTellingTree = false; }
    }

    void SoloTreeFirst()
    {
        if (curKey != null) SoloTreeFirst(rows.FindIndex(r => r.Key == curKey));
    }

    /// <summary>Another panel takes the place: a pending change is accepted with OK,
    /// else the editor closes. True when it is gone.</summary>
    internal bool SoloTake()
    {
        if (IsDisposed) return true;
        // A pick or other interaction under way is stopped and browsing restored before the editor
        // goes.
        if (mode != null && mode != "browse") { StopInteraction(); StartBrowse(); }
        // A pending change with OK on show is accepted through OK rather than lost by a close.
        if (editMode && dirty && okBtn.Visible)
        {
            SoloSwitch.Press(okBtn);
            // OK may hide instead of close, so a hidden window or another current editor also
            // counts as gone.
            return IsDisposed || Current != this || !Visible;
        }
        Close();
        return IsDisposed || Current != this || !Visible;
    }

    /// <summary>Closes the editor the way its X does.</summary>
    internal bool SoloCloseAsX()
    {
        if (IsDisposed) return true;
        if (mode != null && mode != "browse") { StopInteraction(); StartBrowse(); }
        if (PanelClose.Has(this)) PanelClose.Press(this);
        else Close();
        return IsDisposed || Current != this || !Visible;
    }

    /// <summary>The line asking to confirm the study's up direction.</summary>
    void SoloUpBuild(TableLayoutPanel bottom)
    {
        soloUpRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, Ui.Px(4), 0, 0), Visible = false, AccessibleName = "Up to confirm" };
        soloUpText = new Label { AutoSize = true, ForeColor = Ui.Amber, UseMnemonic = false, MaximumSize = new Size(Ui.Px(460), 0), Padding = new Padding(0, Ui.Px(2), 0, 0) };
        soloUpConfirm = new LinkLabel { AutoSize = true, UseMnemonic = false, Margin = new Padding(Ui.Px(2), Ui.Px(2), Ui.Px(10), 0) };
        soloUpChange = new LinkLabel { Text = "Change…", AutoSize = true, UseMnemonic = false, Margin = new Padding(0, Ui.Px(2), 0, 0) };
        soloUpRow.Controls.Add(soloUpText);
        // The question sits on its own line, with the two links under it.
        soloUpRow.SetFlowBreak(soloUpText, true);
        soloUpRow.Controls.Add(soloUpConfirm);
        soloUpRow.Controls.Add(soloUpChange);
        tips.SetToolTip(soloUpConfirm, "Keeps this up for the study: lift is measured along it, gravity pulls against it.");
        tips.SetToolTip(soloUpChange, "Opens the study's up direction to choose another axis.");
        soloUpConfirm.LinkClicked += (s, e) => SoloUpConfirmNow();
        soloUpChange.LinkClicked += (s, e) => ShowKey("side:upaxis");
        bottom.Controls.Add(soloUpRow, 0, 4);
    }

    void SoloUpShow()
    {
        if (soloUpRow == null) return;
        // The answer is kept so SoloUpFollow can tell whether it has changed.
        bool need = soloUpNeed = SoloUpConfirm.Needed(study);
        soloUpRow.Visible = need;
        if (!need) return;
        soloUpText!.Text = SoloUpConfirm.Line(study);
        soloUpConfirm!.Text = "Confirm " + SoloUpConfirm.Pretty(study!.UpAxis);
    }

    /// <summary>Confirms the up direction; the error text, or null when done.</summary>
    internal string? SoloUpConfirmNow()
    {
        string? err;
        try { err = SoloUpConfirm.Confirm(doc); }
        catch (Exception ex)
        {
            Log.Write("confirm up: " + ex.ToString());
            err = "We could not confirm the up direction: " + ex.Message;
        }
        if (err != null)
        {
            soloUpText!.Text = err;
            return err;
        }
        Reload(curKey, null);
        try { onChanged?.Invoke(); } catch { }
        return null;
    }

    /// <summary>Follows a change of the study's up direction made elsewhere.</summary>
    internal void SoloUpFollow()
    {
        if (IsDisposed || soloUpRow == null) return;
        // A fresh analysis, since the change was made outside this editor.
        Study s = Study.Analyse(doc);
        bool need = SoloUpConfirm.Needed(s);
        // Nothing to do when the need to confirm is unchanged.
        if (need == soloUpNeed) return;
        // When browsing, a full reload replaces the narrower update below.
        if (!editMode) { Reload(curKey, null); return; }
        soloUpNeed = need;
        soloUpRow.Visible = need;
        if (need)
        {
            soloUpText!.Text = SoloUpConfirm.Line(s);
            soloUpConfirm!.Text = "Confirm " + SoloUpConfirm.Pretty(s.UpAxis);
        }
        // Showing or hiding the line changes the height, so the panel is fitted, laid out and
        // placed again.
        PanelNarrow.Fit(this);
        PerformLayout();
        PanelPlace.Again(this);
    }

    /// <summary>
    /// The editor places itself only while editing a row, not moved by the user and not held in a
    /// swap.
    /// </summary>
    bool SoloPlacesItself => editMode && !userMoved && !hold && PanelPlace.Layout != null;

    /// <summary>
    /// Changes with the row and with the chosen type, so either one calls for a new fit.
    /// </summary>
    string? SoloFitKey => editMode ? $"{curKey}|{type.SelectedIndex}" : null;

    public static void SoloUpFollowOpen()
    {
        try
        {
            var w = Current;
            if (w != null && !w.IsDisposed) w.SoloUpFollow();
        }
        catch (Exception ex) { Log.Write("up follow: " + ex.Message); }
    }

    /// <summary>Escape while editing a row cancels it, unless a list is dropped down or a pick runs.</summary>
    internal bool SoloEscape()
    {
        if (!editMode || (mode != null && mode != "browse")) return false;
        // With a list dropped down, Escape is left to close the list.
        if (ActiveControl is ComboBox c && c.DroppedDown) return false;
        cancelBtn.PerformClick();
        return true;
    }

    internal (string text, string confirm, string change)? SoloUpShown
    {
        get
        {
            if (soloUpRow == null || !soloUpNeed) return null;
            return (soloUpText!.Text, soloUpConfirm!.Text, soloUpChange!.Text);
        }
    }

    void ZoomIfHidden(BRow? r)
    {
        IPartView? view = PartViews.Of(doc.Part);
        if (view == null || r == null) return;
        view.ZoomTo(r.Faces.Select(f => f.Id).ToList());
    }

    bool SeeThroughOffer() => false;

    void MakeSeeThrough() =>
        throw new NotInStepPart("BoundaryWindow.MakeSeeThrough", "a STEP body has no appearance to change");

    public static BoundaryWindow Open(CadShape.Application app, PartDocument doc, Action onChanged,
        Face? focus = null, string? rowKey = null, Action<string>? onRow = null, Action<int>? nav = null)
    {
        // Only one editor at a time: one on another document is closed first.
        if (Current != null && !Current.IsDisposed && Current.doc != doc) Current.Close();
        if (Current == null || Current.IsDisposed)
        {
            Current = new BoundaryWindow(app, doc, onChanged) { onRow = onRow, nav = nav };
            Current.pendingKey = rowKey; Current.pendingFace = focus;
            // Held and transparent before Prepare, so the first row is built without ever being
            // seen half done.
            Current.hold = true; Current.Opacity = 0; Current.Prepare();
            Ui.Modeless(Current, Ui.Owner);
            // The tree row and the highlight go in Reveal, after a frame has opened.
        }
        else
        {
            // A null argument keeps the callback already set.
            Current.onRow = onRow ?? Current.onRow;
            Current.nav = nav ?? Current.nav;
            // An editor hidden by OK skipped its reload (SoloOkAfter): its rows follow the part
            // again, and it comes back opaque (the hide left it transparent).
            if (!Current.Visible) { Current.Reload(Current.curKey, null); Current.Opacity = 1; Current.Show(); }
            Ui.Front(Current);
            if (rowKey != null) Current.ShowKey(rowKey);   // keeps an edit in progress
            if (focus != null) Current.FocusFace(focus);
        }
        return Current;
    }

    /// <summary>Builds the editor on its first row while the window is still
    /// hidden: the picked face's row, the chosen row, or the first one with a
    /// problem.</summary>
    void Prepare()
    {
        if (prepared) return;
        prepared = true;   // before the work, so a re-entry does nothing
        // Paired with the decrement in finally, so the count returns to zero even when Prepare
        // fails.
        quietRow++;
        try
        {
            // Reading Handle creates the window handle while the form is still transparent, so
            // layout and the later BeginInvoke calls have one.
            try { _ = Handle; } catch { }
            Card.Polish(this);
            int start = pendingFace != null
                ? RowOfFace(pendingFace)
                : pendingKey != null
                    ? rows.FindIndex(r => r.Key == pendingKey)
                    : -1;
            // No face or key matched: the first row with a problem mark; with none, start stays -1
            // and row 0 is used.
            if (start < 0) start = rows.FindIndex(r => r.Dot == "✗" || r.Dot == "○" || r.Dot == "!");
            // With neither a face nor a key the editor opens browsing.
            editMode = pendingKey != null || pendingFace != null;   // a real pick or a row chosen: edit it
            SoloTreeFirst(Math.Max(0, start));
            SelectIndex(Math.Max(0, start));
            SetMode();
            PerformLayout();
            PlaceForMode();
            // placing is true only while KeepOnScreen runs; finally clears it even if that throws.
            placing = true;
            try { Ui.KeepOnScreen(this); }
            finally { placing = false; }
        }
        catch (Exception ex) { Log.Write("boundaries: prepare: " + ex.Message); }
        finally { quietRow--; }
    }

    /// <summary>Puts the finished editor on screen once it is painted and lets
    /// the tree follow. A close before this point never paints at all.</summary>
    void Reveal()
    {
        if (IsDisposed) { Ui.CloseGhost(); return; }
        try
        {
            SoloTreeFirst();
            PerformLayout();
            PlaceForMode();
            placing = true;
            try { Ui.KeepOnScreen(this); }
            finally { placing = false; }
            Ui.PaintAll(this);
            // Painting may run a close; a disposed window is not made opaque.
            if (IsDisposed) { Ui.CloseGhost(); return; }   // after the paint
            hold = false; Opacity = 1;
        }
        catch (Exception ex) { Log.Write("boundaries: reveal: " + ex.Message); }
        Ui.CloseGhost();
        // Compositing stays on until after the first shown frame, and is kept while a freeze is
        // active.
        try { BeginInvoke(new Action(() => { if (!IsDisposed && frozen == 0) SetComposited(false); })); } catch { }
        SyncTree();
    }

    /// <summary>Tells the tree the row shown, once the quiet work has ended; it
    /// runs later and is skipped when the row has changed since.</summary>
    void SyncTree()
    {
        // treeDue stays set while quiet work or a hold runs, so a later call sends the row.
        if (!treeDue || quietRow > 0 || hold) return;
        treeDue = false;
        // The key is captured now; the posted call drops it if another row has been shown since.
        string? k = curKey;
        try
        {
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed || k != curKey) return;
                try { onRow?.Invoke(k!); } catch { }
            }));
        }
        catch { }
    }

    /// <summary>Edits the row at i, in one whole-window swap.</summary>
    void ShowIndex(int i)
    {
        if (i < 0 || i >= rows.Count) return;
        // Same row, no multiple selection and already on screen: a swap here would only flicker.
        if (editMode && rows[i].Key == curKey && multi.Count == 0 && !hold && Visible && ed!.Visible) return;
        Swap(true, () => { editMode = true; SelectIndex(i); });
    }

    /// <summary>One repaint for a change of the editor. A whole-window swap is
    /// snapshotted as a ghost, the window held hidden and composited while the
    /// change, layout, placing and paint run, then shown again; a change within
    /// a boundary only freezes the controls.</summary>
    void Swap(bool whole, Action a)
    {
        // Not on screen yet: the change runs directly, still counted as quiet work.
        if (hold || !Visible || !IsHandleCreated)
        {
            // Not on screen yet: nothing to hide.
            quietRow++;
            try { a(); }
            finally { quietRow--; }
            SyncTree();
            return;
        }
        if (whole)
        {
            // Stopped so the timer does not run during the held swap.
            fade.Stop();
            // The ghost snapshot goes up before the window turns transparent, so the screen is
            // never empty.
            Ui.Ghost(this);
            hold = true; Opacity = 0;
            SetComposited(true);
            quietRow++;
            try
            {
                a();
                PerformLayout();
                PlaceForMode();
                placing = true;
                try { Ui.KeepOnScreen(this); }
                finally { placing = false; }
                Ui.PaintAll(this);
            }
            finally
            {
                // Runs even when the change throws: the hold ends, the window comes back unless
                // disposed, and the ghost always closes.
                quietRow--;
                hold = false;
                if (!IsDisposed) { Opacity = 1; SetComposited(false); }
                Ui.CloseGhost();
            }
            SyncTree();
            return;
        }
        // Within a boundary: the one freeze the controls need to swap cheaply.
        quietRow++;
        Freeze();
        try { a(); }
        finally { Thaw(); quietRow--; }
        SyncTree();
    }

    /// <summary>The row a face belongs to: a row that is not a body first,
    /// then any row holding it.</summary>
    int RowOfFace(Face f)
    {
        // A face held by both a boundary row and a body row goes to the boundary row; a match
        // needs the same transient key and the same body.
        int i = rows.FindIndex(r => r.Kind != "body" && r.Faces.Any(x => x.TransientKey == f.TransientKey && SameBody(x, f)));
        if (i < 0) i = rows.FindIndex(r => r.Faces.Any(x => x.TransientKey == f.TransientKey && SameBody(x, f)));
        return i;
    }

    // The window's own DWM bitmap hides the one behind while it changes;
    // toggled around the whole-window swaps only.
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // Read when the handle is made; SetComposited changes the live window after that.
            if (composited) cp.ExStyle |= WsExComposited;
            return cp;
        }
    }

    /// <summary>
    /// WS_EX_COMPOSITED is set or cleared on the live window; the other extended-style bits are
    /// read and written back unchanged.
    /// </summary>
    void SetComposited(bool on)
    {
        // No change, no Win32 call.
        if (composited == on) return;
        composited = on;
        if (!IsHandleCreated) return;   // CreateParams picks it up when the handle is made
        try
        {
            int ex = GetWindowLong(Handle, GwlExStyle);
            SetWindowLong(Handle, GwlExStyle,
                on ? ex | WsExComposited : ex & ~WsExComposited);
        }
        catch { }
    }

    public void WhenReady(Action a)
    {
        // Once shown, the action runs at once; before that it waits on afterShown.
        if (shownDone) { a(); return; }
        afterShown += a;
    }

    // ---------- structured accessors: the tree's menu's commands read these
    // instead of the labels ----------
    public string KeyAt(int i) => rows[i].Key;

    /// <summary>The editor's control state, for the tests: what is hidden, what is shown, and
    /// what the dropdown holds: a kind or a row built against the wrong role shows here.</summary>
    public string EditorState() =>
        $"window visible {Visible} {Width}x{Height} · type visible {type.Visible} '{type.Text}' · kind visible {kind.Visible} [{string.Join("/", kind.Items.Cast<object>())}] · value visible {value.Visible} unit '{unit.Text}'";

    /// <summary>Sets a heat card the way a user does, presses OK and returns the dump.</summary>
    public string HeatForTest(int kindIdx, double v)
    {
        // Kinds 1 and 2 both use heat_power, and 2 then switches to flux; any other index means
        // heat_none.
        string role = kindIdx switch { 1 => "heat_power", 2 => "heat_power", 3 => "heat_temp", _ => "heat_none" };
        // Invariant culture, so the decimal point does not depend on the machine's locale.
        faceCards.PickForTest(role, null, v.ToString(CultureInfo.InvariantCulture));
        if (kindIdx == 2) faceCards.FluxForTest();
        System.Windows.Forms.Application.DoEvents();
        okBtn.PerformClick(); System.Windows.Forms.Application.DoEvents();
        return Dump();
    }

    /// <summary>Presses OK the way a user's click does, after a test's own boxes are set in place.</summary>
    public string PressOk()
    {
        okBtn.PerformClick(); System.Windows.Forms.Application.DoEvents();
        return $"edit mode {editMode}, dirty {dirty}";
    }

    /// <summary>Opens the editor on a row, by the tree row's key. A row already
    /// shown is left as it is; one holding an unapplied change asks before it
    /// moves to another row.</summary>
    public void ShowKey(string key)
    {
        int i = rows.FindIndex(r => r.Key == key);
        if (i < 0) return;
        if (editMode && key == curKey && multi.Count == 0 && !hold && Visible) return;
        if (!ConfirmLeave()) return;
        ShowIndex(i);
    }

    /// <summary>Leaving a row with an Apply not pressed: keep applies it, discard drops it.</summary>
    bool ConfirmLeave()
    {
        // No change, or no current row: nothing to ask.
        if (!dirty || Cur == null) return true;
        var a = Ui.Ask("boundaries", "Keep the changes to " + Cur.Label + "?", "Keep", "Discard");
        // Any answer but false applies the change; it always returns true, so the move always goes
        // ahead.
        if (a != false) Apply(); else dirty = false;
        return true;
    }

    void MarkDirty()
    {
        // Changes made while the controls are being filled do not count as the user's.
        if (loading) return;
        dirty = true;
        stateL.Text = "○ not applied yet"; stateL.ForeColor = Color.FromArgb(176, 96, 0);
    }

    void MarkStored()
    {
        dirty = false;
        stateL.Text = "● stored"; stateL.ForeColor = Color.FromArgb(46, 125, 50);
    }
}
