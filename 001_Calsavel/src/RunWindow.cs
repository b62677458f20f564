/*
 * Shows one simulation or meshing run's progress and result on a single scrolling page, hosted in
 * a dockable window or a plain resizable tool window, built once by Build and refreshed by Update
 * from each RunState the owner polls. Update is the hub: it stores the state in last, sets the
 * title, progress line, stage dots, bar, verdict and pause boxes, result table, mesh summary and
 * chart, then sizes the chart and the window and scrolls to the top once per run, status and
 * stage. Buttons act by writing request files (stop, cancel, continue, converged) into the run's
 * folder or by calling hooks the owner assigns, then re-reading the run. SoloHold, SoloBefore and
 * SoloLineRoom reserve heights per run folder so the page does not jump as its texts change. The
 * nested Stages and Chart panels paint the stage dots and the residual and key-result curves from
 * values Update pushes into them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Calsavel.CadShape;
using Point = System.Drawing.Point;

namespace Calsavel
{
    /// The run progress in its own resizable window (A328): solver stage, a chart of the residuals and the goal
    /// (x = iteration, y = value 1 .. 1e-6), the stop buttons. A floating window, like the Inventor browser - fine on
    /// a second monitor.
    public sealed class RunWindow
    {
        readonly Calsavel.CadShape.Application app;      // the CAD application
        readonly string clientId;
        /// <summary>
        /// Typed dynamic, so Visible and Delete are bound at run time; any failure while showing it
        /// in Show clears it and the plain form is used instead.
        /// </summary>
        dynamic dw;                    // the Inventor dockable window (when in Inventor)
        /// <summary>
        /// Show puts ui into this form; Close disposes the form and nulls ui, so the next Show runs
        /// Build again and makes a new form.
        /// </summary>
        Form host;                     // the plain form window (outside Inventor); ui hosts the tabs
        UserControl ui;
        /// <summary>
        /// Tool tips for the progress line, the run-longer and transient buttons and the
        /// convergence text, all set or cleared in Update.
        /// </summary>
        private readonly ToolTip tips = new SoloToolTip();

        /// <summary>
        /// Set by the first SoloHold that finds a page, so the padding and line-room listeners are
        /// attached to the grid and line only once.
        /// </summary>
        bool soloHeld;                 // the grid's padding and the line's room are held by their listeners
        /// <summary>
        /// The head's tallest height seen for the run folder held in soloHeadFor; a different
        /// folder resets it to 0 and clears the head's minimum size.
        /// </summary>
        string soloHeadFor;            // the run the head's reserved height belongs to
        int soloHeadH;
        /// <summary>
        /// The line's reserved height soloLineH is valid only for the folder and the wrap width
        /// stored here; SoloLineRoom starts over when either one changes.
        /// </summary>
        string soloLineFor;            // the run and width the line's reserved height belongs to
        int soloLineW;
        int soloLineH;
        /// <summary>
        /// Created on first use in SoloLineRoom and never placed on a form; it copies the line's
        /// font, padding and wrap width and only measures text.
        /// </summary>
        Label soloLineProbe;           // measures the longest progress lines
        /// <summary>
        /// Six lines of the detail font plus its padding is the least room a live run's detail text
        /// gets in SoloHold.
        /// </summary>
        internal const int DetailLines = 6;   // the detail text's worst case
        /// <summary>
        /// Same per-folder scheme as the head: soloDetailH only grows while soloDetailFor names the
        /// shown run, and a new folder starts it at 0.
        /// </summary>
        string soloDetailFor;
        int soloDetailH;

        CheckBox allRes;
        Label title, line, detail, wait;
        ProgressBar bar;
        Chart chart;
        Button stopBtn, resultsBtn, folderBtn, backBtn, contBtn;
        Stages stages;
        Panel pauseBox;
        Label pauseText;
        /// <summary>
        /// Set on every Update; the timers, the button handlers and the Solo methods read the shown
        /// run's folder and status from here.
        /// </summary>
        RunState last;                 // the last status shown

        /// <summary>
        /// Hooks the owner assigns; every call site below uses ?. or a null test, so an unset hook
        /// leaves its button without effect (Back falls back to hiding the window).
        /// </summary>
        public Action OpenResults;     // when the results exist: show them (the web results tab)
        public Action Back;            // the tab's Back button: return to the earlier step
        public Action OpenResultsNow;  // a run stopped as converged enough: show its results
        public Action<string> SwitchToTransient;   // continue as a transient run (the origin run's folder)
        public Action OpenRun;                     // Next: Run > : show the Run window (A410)
        public Action<string> CancelMeshing;       // A410: cancel the meshing job (a mesh run owns no solver cancel)
        public Func<bool> AnyLive;                 // A410: another run is still in progress (queue full)
        /// <summary>
        /// Update shows changedLine only while this is set and the shown run is still live.
        /// </summary>
        public bool PartChanged;                   //   the model or the part file changed after this run was sent
        public Action<string> SaveAndPost;       // next step: save these results into the library, show them (folder = the run's folder)
        public Action<string> RunLonger;         // Next step: run longer: the same study, continuing this run (folder = the run's folder)
        public Action<string> InspectMesh;       // open the mesh viewer on this run's mesh
        public Func<string, bool> Discard;       // A340: discard the successful results (delete the run's folder; asks first)
        public Func<string, string> ShowMeshOnPart;  // A404: cut and show this run's mesh on the open part; returns an info line (or null)
        public Action HideMeshOnPart;                // A404: hide that cut
        public Func<bool> MeshShown;                 // A404: the cut is currently shown?
        Button closeBtn;
        Label changedLine;

        LinkLabel supportLink;
        Button saveBtn, discardBtn, longerBtn, vUnsteadyDone, inspectBtn;
        Label convLabel;
        Button goodBtn;
        Button showMeshBtn, runBtn2;
        Panel verdictBox;
        Label verdictText;
        Button vGood, vUnsteady, vStop, vKeep;
        /// <summary>
        /// Compared with the run folder in Update: Keep going stores the folder so the verdict box
        /// stays hidden for the rest of that run, and another folder brings it back.
        /// </summary>
        string dismissedFor;           // the run whose verdict we dismissed (the window may be reused)
        /// <summary>
        /// Set by ConvergedDone and cleared by Update the first time that run shows done or stopped
        /// with a summary.json, which is when OpenResultsNow fires.
        /// </summary>
        string autoOpenFor;            // a result we have already opened (open once, not on every refresh)
        PictureBox meshPic;            // a thumbnail of the mesh (clicked: the mesh on the part)
        Label meshText;                // the mesh's auto-check results
        /// <summary>
        /// Kept apart from meshText.Text so the show-mesh toggle can append its line and later drop
        /// it by resetting the text to this base.
        /// </summary>
        string meshTextBase = "";      // the auto-check results alone (A404: the cut line is appended/removed)
        Panel legendBox;               // the colour-by legend: "display colour by" + the gradient
        ComboBox colourBy;
        Panel legendBar;
        Label legendTitle, legendLo, legendHi;
        readonly ToolTip legendTip = new SoloToolTip();
        /// <summary>
        /// Started by Update while the run has a wait reason; each tick flips blinkOn and repaints
        /// the stages, so the waiting dot swaps between ring and filled dot.
        /// </summary>
        readonly Timer blink = new Timer { Interval = 500 };    // the waiting stage blinks (A357)
        /// <summary>
        /// Runs from construction on; its handler only touches the line while a live run is shown
        /// in the visible plain form.
        /// </summary>
        readonly Timer clock = new Timer { Interval = 1000 };   // A410: the elapsed time on the open window (the line otherwise only refreshes every few seconds)

        /// <summary>
        /// With the owner command, GetWindow returns the owner window's handle or zero; Snap uses
        /// it beside Form.Owner to report whether the form has an owner.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        static extern IntPtr GetWindow(IntPtr h, uint cmd);

        /// <summary>
        /// Only stores the host application and the id and starts the one-second clock; the page
        /// itself is built later by Show.
        /// </summary>
        public RunWindow(Calsavel.CadShape.Application app, string clientId)
        {
            this.app = app;
            this.clientId = clientId;
            clock.Tick += (_, __) =>
            {
                try
                {
                    // The checks cover a tick that arrives before Build, after Close, for a
                    // finished run or while the form is hidden; any exception is dropped so the
                    // timer keeps ticking.
                    if (line != null && !line.IsDisposed && last != null && last.Live && host != null && host.Visible)
                    {
                        line.Text = last.TimedLine;
                    }
                }
                catch { }
            };
            clock.Start();
        }

        // Keeps the grid's right padding for the scrollbar, and the head, progress line and detail text at the
        // height they once needed for this run, so the page does not jump while the run goes on.
        internal void SoloHold()
        {
            // Without a built page there is nothing to hold.
            if (grid == null || grid.IsDisposed)
            {
                return;
            }
            // The listeners below are attached on the first call only; later calls just refresh
            // the reservations.
            if (!soloHeld)
            {
                soloHeld = true;
                // Pad works on this captured grid, so its listeners keep padding the page that was
                // current when they were attached.
                TableLayoutPanel g = grid;
                void Pad()
                {
                    try
                    {
                        // reserve is the scrollbar width, at least Ui.Px(17), plus Ui.Px(4); a
                        // visible bar already takes its own width, so only the excess stays as
                        // padding. With a 17 px bar and Ui.Px returning its argument: reserve 21,
                        // right padding 4 with the bar and 21 without it.
                        int reserve = Math.Max(SystemInformation.VerticalScrollBarWidth, Ui.Px(17)) + Ui.Px(4);
                        int right = g.VerticalScroll.Visible ? Math.Max(0, reserve - SystemInformation.VerticalScrollBarWidth) : reserve;
                        // Padding is only set when it differs; Pad runs from the Layout event, and
                        // setting Padding triggers another layout, so an unconditional set would
                        // keep re-triggering it.
                        if (g.Padding.Right != right)
                        {
                            g.Padding = new Padding(g.Padding.Left, g.Padding.Top, right, g.Padding.Bottom);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("run status: hold: " + ex.Message);
                    }
                }
                // Both events re-run Pad because the vertical bar comes and goes as the content
                // height or the window size changes.
                g.Layout += (s, e) => Pad();
                g.ClientSizeChanged += (s, e) => Pad();
                Pad();
                Control lineParent = line?.Parent;
                if (lineParent != null)
                {
                    // A wider or narrower parent changes how the worst-case lines wrap, so the
                    // line's reserved height is measured again.
                    lineParent.ClientSizeChanged += (s, e) =>
                    {
                        try { SoloLineRoom(last); }
                        catch (Exception ex) { Log.Write("run status: line room: " + ex.Message); }
                    };
                }
                if (line != null)
                {
                    // New text can be taller than the worst cases measured so far; SoloLineRoom
                    // keeps the larger height.
                    line.TextChanged += (s, e) =>
                    {
                        try { SoloLineRoom(last); }
                        catch (Exception ex) { Log.Write("run status: line room: " + ex.Message); }
                    };
                }
            }
            // Runs on every call, not only the first, so the line's room follows the run now in
            // last.
            SoloLineRoom(last);
            Control head = title?.Parent;
            if (head != null && last != null)
            {
                // A new run folder starts the head's reservation over; clearing MinimumSize first
                // lets PerformLayout report the head's natural height.
                if (soloHeadFor != last.Folder)
                {
                    soloHeadFor = last.Folder;
                    soloHeadH = 0;
                    head.MinimumSize = Size.Empty;
                }
                head.PerformLayout();
                // Within one run the head's minimum height only ratchets up: a title that once
                // wrapped to two lines keeps two lines of room after it gets shorter.
                if (head.Height > soloHeadH)
                {
                    soloHeadH = head.Height;
                    head.MinimumSize = new Size(0, soloHeadH);
                }
            }
            if (detail != null && last != null)
            {
                if (soloDetailFor != last.Folder)
                {
                    soloDetailFor = last.Folder;
                    soloDetailH = 0;
                }
                // A live run reserves at least DetailLines lines; e.g. a 15 px font and 4 px
                // vertical padding give 6 × 15 + 4 = 94 px, raised to the text's wrapped height
                // when taller and never below this run's earlier reservation.
                if (last.Live)
                {
                    int room = Math.Max(soloDetailH, detail.Font.Height * DetailLines + detail.Padding.Vertical);
                    detail.PerformLayout();
                    // Width from MaximumSize and height 0 ask for the wrapped height at the page's
                    // wrap width.
                    room = Math.Max(room, detail.GetPreferredSize(new Size(detail.MaximumSize.Width, 0)).Height);
                    soloDetailH = room;
                    if (detail.MinimumSize.Height != room)
                    {
                        detail.MinimumSize = new Size(0, room);
                    }
                }
                else if (detail.MinimumSize.Height != 0)
                {
                    // A finished run drops the reservation so the detail text shrinks to its
                    // content.
                    detail.MinimumSize = Size.Empty;
                }
            }
        }

        // A run that is no longer live gives its reserved heights back.
        internal void SoloBefore(RunState r)
        {
            // Each control is checked on its own; soloLineH is only zeroed when a line reservation
            // was actually removed, and SoloLineRoom zeroes it for a finished run anyway.
            if (detail != null && r != null && !r.Live)
            {
                if (detail.MinimumSize.Height != 0)
                {
                    detail.MinimumSize = Size.Empty;
                }
            }
            if (line != null && r != null && !r.Live)
            {
                if (line.MinimumSize.Height != 0)
                {
                    line.MinimumSize = Size.Empty;
                    soloLineH = 0;
                }
            }
        }

        // The progress line's room: the height of the longest line it can show at this width, so it does not grow
        // and shrink as the meshing and solving lines change.
        internal void SoloLineRoom(RunState r)
        {
            // Needs a live line and a run; a null or disposed line or a null run leaves every
            // reservation as it is.
            if (line == null || line.IsDisposed || r == null)
            {
                return;
            }
            // A finished run no longer changes its progress line, so the reservation and the
            // cached height are dropped.
            if (!r.Live)
            {
                if (line.MinimumSize.Height != 0)
                {
                    line.MinimumSize = Size.Empty;
                }
                soloLineH = 0;
                return;
            }
            Control parent = line.Parent;
            // The wrap width starts as the label's MaximumSize width, or unbounded when it has
            // none, and is then narrowed to the parent's client width less its padding and the
            // line's margins.
            int width = line.MaximumSize.Width > 0 ? line.MaximumSize.Width : int.MaxValue;
            // H measures a text with the probe at the current width; it is only called below,
            // after the probe exists and has the line's font, padding and width.
            int H(string t)
            {
                soloLineProbe.Text = t;
                return soloLineProbe.GetPreferredSize(new Size(width, 0)).Height;
            }
            if (parent != null)
            {
                width = Math.Min(width, parent.ClientSize.Width - parent.Padding.Horizontal - line.Margin.Horizontal);
            }
            // A zero or negative width happens while the parent has no size yet; measuring then
            // would give meaningless heights, so the old reservation stays.
            if (width <= 0)
            {
                return;
            }
            // The cached height belongs to one folder and one width: a change in either makes the
            // earlier measurements invalid.
            if (soloLineFor != r.Folder || soloLineW != width)
            {
                soloLineFor = r.Folder;
                soloLineW = width;
                soloLineH = 0;
            }
            if (soloLineProbe == null)
            {
                soloLineProbe = new Label { AutoSize = true };
            }
            soloLineProbe.Font = line.Font;
            soloLineProbe.Padding = line.Padding;
            soloLineProbe.MaximumSize = new Size(width, 0);
            // room starts from the cached height and the current text, then takes the tallest of
            // the worst-case texts below.
            int room = Math.Max(soloLineH, H(line.Text ?? ""));
            // The four meshing steps with an eight-digit cell count and the longest time texts,
            // built with RunState.MeshWords and SoloCells.About; step 1 adds "before the part is
            // cut out", steps 2 to 4 add "so far".
            for (int step = 1; step <= 4; step++)
            {
                room = Math.Max(room, H($"Running · meshing {step}/4: {RunState.MeshWords(step)} · {SoloCells.About(99999999.0)} cells {(step == 1 ? "before the part is cut out" : "so far")} · 59 min 59 s so far · time left: ~23 h 59 min"));
            }
            // The solving line with five-digit iteration counts and the longest times is the other
            // worst case.
            room = Math.Max(room, H("Running · iteration 99,999 of 99,999 · 59 min 59 s so far · time left: ~23 h 59 min"));
            soloLineH = room;
            // Written only when it changed, so a text change that needs no more room causes no
            // extra layout.
            if (line.MinimumSize.Height != room)
            {
                line.MinimumSize = new Size(0, room);
            }
        }

        // A status read as "unknown" for the run that is already shown with a known status: a misread.
        internal bool SoloMisread(RunState r)
        {
            // True only when the new read says "unknown", the shown run has a known status and
            // both name the same folder ignoring case; e.g. "unknown" for the shown running run is
            // a misread, "unknown" for another folder is not.
            return r != null && last != null && r.Status == "unknown" && last.Status != null && last.Status != "unknown"
                && string.Equals(r.Folder, last.Folder, StringComparison.OrdinalIgnoreCase);
        }

        // The run's results folder as its job.json names it (null when unknown).
        static string RunFolderOf(RunState r)
        {
            // Any failure, such as a null run, a missing job.json or bad JSON, lands in the catch
            // and gives null; a run_folder that is not a string also gives null.
            try
            {
                using (var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(r.Folder, "job.json"))))
                {
                    JsonElement root = doc.RootElement;
                    return root.TryGetProperty("run_folder", out var rf) && rf.ValueKind == JsonValueKind.String ? rf.GetString() : null;
                }
            }
            catch
            {
                return null;
            }
        }

        public bool Visible
        {
            // True if either surface shows the page; dw is dynamic, so its Visible is read at run
            // time.
            get { return (dw != null && dw.Visible) || (host != null && host.Visible); }
        }

        // A picture of the window into a file, with its owner, topmost and taskbar state.
        public string Snap(string path)
        {
            // Only the plain form can be captured; when the page is docked there is no host.
            if (host == null)
            {
                return "no window";
            }
            // The bitmap has the form's full outer size and DrawToBitmap paints the form into it;
            // the returned text gives the size, whether an owner exists by either test, and the
            // topmost and taskbar flags.
            using (var bmp = new Bitmap(host.Width, host.Height))
            {
                host.DrawToBitmap(bmp, new Rectangle(0, 0, host.Width, host.Height));
                bmp.Save(path);
                // 4 = GW_OWNER
                return $"{host.Width}x{host.Height} owner={host.Owner != null || GetWindow(host.Handle, 4u) != IntPtr.Zero} topmost={host.TopMost} taskbar={host.ShowInTaskbar}";
            }
        }

        public bool Docked
        {
            // True while a dockable window is held; Show clears dw when showing it fails.
            get { return dw != null; }
        }

        public void Show()
        {
            // A form disposed from outside is forgotten so a new one is made below.
            if (host != null && host.IsDisposed)
            {
                host = null;
            }
            // Build runs on the first show and after Close, which nulls ui.
            if (ui == null || ui.IsDisposed)
            {
                ui = null;
                Build();
            }
            // Only a real Inventor dockable window counts; without one the plain window is shown.
            if (UseDock)
            {
                try
                {
                    // Throwing here sends the no-window case through the same catch as a failing
                    // dockable window: dw is cleared and the plain form is shown.
                    if (dw == null)
                    {
                        throw new NotInStepPart("RunWindow's dockable window", null);
                    }
                    dw.Visible = true;
                    // (the dockable window has no settable title, so no breadcrumb is shown; the plain window has a title)
                    return;
                }
                catch
                {
                    dw = null;
                }
            }
            if (host == null || host.IsDisposed)
            {
                // A fresh form: a sizable tool-window frame sized through Ui.Px, placed by the
                // code rather than by Windows, and kept out of the taskbar.
                host = new PanelForm
                {
                    Text = "Calsavel: run status",
                    FormBorderStyle = FormBorderStyle.SizableToolWindow,
                    ShowInTaskbar = false,
                    // Scales with Inventor's display size, like the browser (A375).
                    Size = new Size(Ui.Px(572), Ui.Px(564)),
                    MinimumSize = new Size(Ui.Px(420), Ui.Px(260)),
                    StartPosition = FormStartPosition.Manual,
                    Font = new Font("Segoe UI", 9F),
                    AutoScaleMode = AutoScaleMode.None
                };
                Ui.AsPanel(host, "Run status", false, null, false);
                Ui.NoFit(host);
                host.ControlBox = true;
                host.KeyPreview = true;
                // Escape goes the same way as the X: for a live run it offers to stop or cancel
                // the run, otherwise it hides the window.
                host.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; TryClose(); } };
                ui.Dock = DockStyle.Fill;
                host.Controls.Add(ui);
                // The chart holds the room: it grows when dragged bigger and shrinks again, only while the user has
                // dragged the window, so the first size still follows the window height.
                bool resizing = false; Size atStart = Size.Empty;
                host.ResizeBegin += (s, e) => { resizing = true; atStart = host.Size; };
                // ResizeEnd also follows a plain move of the window; only a changed size sets
                // userSized.
                host.ResizeEnd += (s, e) => { resizing = false; if (host.Size != atStart) { userSized = true; FitChart(); } };
                host.SizeChanged += (s, e) => { if (resizing && host.Size != atStart) { userSized = true; FitChart(); } };
                // A Close X does not end the RUN, just the window (A326): hide instead, keep the run going.
                host.FormClosing += (s, e) =>
                {
                    // Closes driven by the system (application exit, shutdown, Task Manager, owner
                    // closing) go through and only stop the blink timer.
                    if (e.CloseReason == CloseReason.ApplicationExitCall || e.CloseReason == CloseReason.WindowsShutDown
                        || e.CloseReason == CloseReason.TaskManagerClosing || e.CloseReason == CloseReason.FormOwnerClosing)
                    {
                        blink.Stop();
                        return;
                    }
                    // Every other close is cancelled: the user's X goes through TryClose, anything
                    // else just hides the form.
                    e.Cancel = true;
                    if (e.CloseReason == CloseReason.UserClosing)
                    {
                        // BeginInvoke runs TryClose after this handler has returned, so its
                        // confirmation dialog is not shown from inside the closing event.
                        host.BeginInvoke((Action)TryClose);    // A327: the X asks too when the run is still going (outside the handler)
                        return;
                    }
                    // The host application gets the focus back before the form hides.
                    Ui.FrontInventor();
                    host.Hide();
                };
            }
            if (!host.Visible)
            {
                // topFor is cleared before ScrollTop("show") so that call is not skipped, and
                // cleared again after it so the next Update's own key also scrolls to the top.
                topFor = null;              // fresh start for these results: show them from the top
                ScrollTop("show");
                topFor = null;              // whatever the scroll did, show the top next time too
                // The form is shown at opacity 0 and set to 1 in the BeginInvoke after a layout;
                // Fit only resizes a form that is hidden or below full opacity, so Updates in
                // between still fit its height.
                host.Opacity = 0;
                Ui.KeepOnScreen(host);
                Ui.Modeless(host, Ui.Owner);                   // A397b: hidden first at its own size, so the window never flashes white with a wrong-sized panel
                host.BeginInvoke((Action)(() =>
                {
                    try { host.PerformLayout(); host.Update(); host.Opacity = 1; } catch { }
                }));
            }
            else
            {
                // Already visible: just bring it to the front.
                Ui.Front(host);
            }
        }

        // Ask first and keep the run (A327): whatever the solver has computed so far comes as a rough result,
        // with what is left to do in words.
        void TryClose()
        {
            // Reads last once so the whole decision uses one state even if an Update arrives
            // meanwhile.
            RunState r = last;
            if (r != null && r.Live)
            {
                // The message depends on the run: a mesh run is cancelled and discarded, a queued
                // run is cancelled, a running solver is stopped; a solver run still meshing, or
                // with no phase yet, warns that there will be no result.
                bool mesh = r.IsMesh;
                string msg = mesh ? "Cancel meshing? The mesh job stops and is discarded; the Mesh step opens again with its settings."
                    : r.Status == "queued" ? "Cancel this queued simulation?"
                    : "Stop this simulation? " + (r.Phase == "meshing" || r.Phase == null
                        ? "The mesh is not finished yet, so there will be no result." : "The result so far is kept.");
                if (!Ui.Confirm(mesh ? "cancel meshing" : "stop simulation", msg,
                    mesh ? "Cancel meshing" : (r.Status == "queued" ? "Cancel run" : "Stop run"),
                    mesh ? "Keep meshing" : "Keep running", ui?.FindForm()))
                {
                    return;
                }
                // A mesh run is cancelled only through the owner's hook; no request file is
                // written here.
                if (mesh)
                {
                    CancelMeshing?.Invoke(r.Folder);
                    return;
                }
                // The request is a file in the run's folder, "stop" for a running run and "cancel"
                // otherwise, holding the machine name and UTC time; a failed write is ignored.
                try { Disk.WriteAllText(Path.Combine(r.Folder, r.Status == "running" ? "stop" : "cancel"),
                    $"requested by {Environment.MachineName} at {DateTime.UtcNow:u}\n"); } catch { }
                // Any run that was not running yet has Licence.RefundIfQueued called on its
                // folder.
                if (r.Status != "running")
                {
                    Licence.RefundIfQueued(r.Folder);  // a queued run was never worked on: A384
                }
                Update(RunState.Read(r.Folder));   // show "Stopping" now, not on the next poll
                return;
            }
            // Without a live run the window simply hides.
            Hide();
        }

        public void Hide()
        {
            // Each surface is hidden in its own try, so a failure on one still hides the other.
            Ui.FrontInventor();
            try { host?.Hide(); } catch { }
            try { if (dw != null) { dw.Visible = false; } } catch { }
        }

        public void Close()
        {
            // A249: also release the Inventor dockable window (otherwise the old run floats over the next run's results: A227)
            try { blink.Stop(); clock.Stop(); } catch { }
            // Deletes the dockable window and disposes the form, then nulls all three references,
            // so the next Show builds a new page and a new form.
            try { dw?.Delete(); } catch { }
            try { host?.Dispose(); } catch { }
            dw = null;
            host = null;
            ui = null;
        }

        void Build()
        {
            // Every control is created here once; Update only changes texts, visibility and
            // enabled state. Controls added to ui inherit its font and back colour.
            ui = new UserControl
            {
                // The Segoe UI 9pt of every other solo tab and window (A395). Everything else on the window inherits it.
                Font = new System.Drawing.Font("Segoe UI", 9F),
                BackColor = SystemColors.Window,
                Padding = new Padding(10)
            };
            Ui.NoMnemonics(ui);   // A396: the "&" must not show as underline accelerators
            int w = Ui.Px(520);   // the page's wrap width (buttons below may be wider than it: they wrap)
            // A411: one scrolling page, like the 3D Viewer tab (A339): a TableLayoutPanel that fills the window,
            // AutoScroll so anything that does not fit gets a scrollbar.
            var grid = new TopScroll { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = false, AutoScroll = true };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            title = new Label { AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), MaximumSize = new Size(w, 0) };
            line = new Label { AutoSize = true, MaximumSize = new Size(w, 0) };
            stages = new Stages { Height = Ui.Px(26), Dock = DockStyle.Top };    // the stage dots + lines, each with its name
            wait = new Label { AutoSize = true, MaximumSize = new Size(w, 0), ForeColor = Color.FromArgb(176, 96, 0) };
            // Maximum 1000 gives per-mille steps; Update maps the run's overall fraction onto this
            // range.
            bar = new ProgressBar { Height = Ui.Px(16), Dock = DockStyle.Top, Minimum = 0, Maximum = 1000, MarqueeAnimationSpeed = 40 };
            pauseText = new Label { AutoSize = true, MaximumSize = new Size(w - Ui.Px(16), 0), ForeColor = Color.FromArgb(122, 69, 0) };
            contBtn = new Button { AutoSize = true, Text = "Continue meshing" };
            // Writes a "continue" request into the shown run's folder and disables the button so
            // it is not sent twice; Update enables it again once the run is no longer paused.
            // Errors are ignored.
            contBtn.Click += (s, e) =>
            {
                try { Disk.WriteAllText(Path.Combine(last.Folder, "continue"), $"requested by {Environment.MachineName} at {DateTime.UtcNow:u}\n"); contBtn.Enabled = false; } catch { }
            };
            var pauseBtns = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            pauseBtns.Controls.AddRange(new Control[] { contBtn });
            // A124: the pause box: its text above its button
            var pauseStack = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            pauseStack.Controls.Add(pauseText);
            pauseStack.Controls.Add(pauseBtns);
            // Hidden until Update finds the run paused without a stop request.
            pauseBox = new Panel { AutoSize = true, Dock = DockStyle.Top, BackColor = System.Drawing.Color.FromArgb(255, 244, 214), Padding = new Padding(8), Visible = false };
            pauseBox.Controls.Add(pauseStack);
            // blinkOn flips on each tick and is copied into the stages, whose paint draws the
            // waiting stage as a ring while it is set.
            blink.Tick += (s, e) => { blinkOn = !blinkOn; stages.Blink = blinkOn; stages.Invalidate(); };
            detail = new Label { AutoSize = true, ForeColor = Color.DimGray, MaximumSize = new Size(w, 0) };
            chart = new Chart { Height = Ui.Px(230), Dock = DockStyle.Top };
            allRes = new CheckBox { Text = "Show all residuals", AutoSize = true, ForeColor = Color.DimGray };
            // The checkbox only flips the chart's ShowAll and repaints; with ShowAll the chart
            // also moves its plot down one row to make room for the residual key.
            allRes.CheckedChanged += (s, e) => { chart.ShowAll = allRes.Checked; chart.Invalidate(); };
            stopBtn = new Button { AutoSize = true, Text = "Stop" };
            resultsBtn = new Button { AutoSize = true, Text = "Open results" };
            folderBtn = new Button { AutoSize = true, Text = "Results folder" };
            supportLink = new LinkLabel { Text = "For support: make a support bundle (a zip in Downloads)", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
            // Asks EngineInfo.SupportBundle for a bundle path for the shown run's folder, which
            // may be null, and opens Explorer with that file selected; errors are ignored.
            supportLink.LinkClicked += (s, e) =>
            {
                try
                {
                    // A393: one audited route for a program-generated path (never a literal shell string)
                    SoloLaunch.Start("explorer.exe", "/select,\"" + EngineInfo.SupportBundle(last?.Folder) + "\"");
                }
                catch { }
            };
            backBtn = new Button { AutoSize = true, Text = "Back to the study set-up" };
            // Falls back to hiding the window when the owner set no Back hook.
            backBtn.Click += (s, e) => { if (Back != null) { Back(); } else { Hide(); } };
            // Nothing happens without a live run; a mesh run is cancelled through the owner's
            // hook, and for a solver run RunState.RequestStopOrCancel decides and, when it returns
            // true, the page is redrawn from a fresh read.
            stopBtn.Click += (s, e) =>
            {
                if (last == null || !last.Live) return;
                if (last.IsMesh)
                {
                    // A410: a mesh run owns no solver cancel; its cancel discards the job
                    CancelMeshing?.Invoke(last.Folder);
                    return;
                }
                if (RunState.RequestStopOrCancel(last, ui?.FindForm()))
                {
                    Update(RunState.Read(last.Folder));
                }
            };
            closeBtn = new Button { AutoSize = true, Text = "Close" };
            // Close only hides; the run, if any, is not touched.
            closeBtn.Click += (s, e) => { Hide(); };
            // A410: the operator changes the set-up and sends another run while this one is still in progress.
            changedLine = new Label { AutoSize = true, MaximumSize = new Size(w, 0), ForeColor = Ui.Amber, Visible = false,
                Text = "The set-up or the part changed after this run was sent (a change made here, or the STEP file read again): its result belongs to them as they were when the run was sent." };
            // Stopping early is the operator's decision to make (A165): the solver writes a result for the
            // iterations it has, and it goes on into the report and the pictures.
            goodBtn = new Button { AutoSize = true, Text = "Converged enough: stop and show results" };
            // Both converged-enough buttons share ConvergedDone, which asks first when the result
            // has not settled.
            goodBtn.Click += (s, e) => ConvergedDone();
            showMeshBtn = new Button { AutoSize = true, Text = "Show mesh on part" };
            // A toggle: a shown cut is hidden and the mesh text goes back to its base text;
            // otherwise the owner cuts the mesh and any info line it returns goes under the base
            // text. The label then follows MeshShown, so a cut that did not show leaves it reading
            // Show.
            showMeshBtn.Click += (s, e) =>
            {
                // A404: this run's mesh cut on the open part; the reply says whose mesh and how many cells
                if (MeshShown?.Invoke() == true)
                {
                    HideMeshOnPart?.Invoke();
                    showMeshBtn.Text = "Show mesh on part";
                    meshText.Text = meshTextBase;
                    return;
                }
                string mv = ShowMeshOnPart?.Invoke(last?.Folder);
                if (mv != null)
                {
                    meshText.Text = meshTextBase + "\n" + mv;
                    meshText.Visible = true;
                }
                showMeshBtn.Text = MeshShown?.Invoke() == true ? "Hide mesh on part" : "Show mesh on part";
                // Fit changes the height only of a form that is not yet fully shown.
                Fit();
            };
            inspectBtn = new Button { AutoSize = true, Text = "The mesh in 3D…" };
            inspectBtn.Click += (s, e) => { InspectMesh?.Invoke(last?.Folder); };
            // Saves the run and continues to post-processing (A362).
            saveBtn = new Button { AutoSize = true, Text = "Save results and continue to post-processing", Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            // The folder is read before Hide, and the window is hidden before the owner saves the
            // results and opens post-processing.
            saveBtn.Click += (s, e) =>
            {
                string folder = last?.Folder;
                Hide();
                SaveAndPost?.Invoke(folder);
            };
            // No silent deletion (A327, A340): a Yes-button ask.
            discardBtn = new Button { AutoSize = true, Text = "Discard results" };
            // After the Yes, the owner deletes; only when its hook returns true is the page reset
            // to an empty run and the window hidden.
            discardBtn.Click += (s, e) =>
            {
                if (!Ui.Confirm("discard results",
                    "Discard these results? Are you sure?\n\nThe run's files are deleted. The study set-up and the mesh stay.", "Yes", "No", ui?.FindForm())) return;
                if (Discard?.Invoke(last?.Folder) == true)
                {
                    Update(new RunState());
                    Hide();
                }
            };
            // A330: a run that did not settle wants a longer solver run: the same study continues from this run.
            longerBtn = new Button { AutoSize = true, Text = "Run longer (continues from this result)" };
            // Hands the shown run's folder to the owner, which continues the same study from it.
            longerBtn.Click += (s, e) =>
            {
                string folder = last?.Folder;
                RunLonger?.Invoke(folder);
            };
            convLabel = new Label { AutoSize = true, MaximumSize = new Size(w, 0), Padding = new Padding(0, 2, 0, 4), Visible = false };
            vUnsteadyDone = new Button { AutoSize = true, Text = "Continue as transient…", Visible = false };
            // Asks first, then hands the folder to the owner's transient hook; nothing is written
            // into the finished run's folder.
            vUnsteadyDone.Click += (s, e) =>
            {
                if (!Ui.Confirm("continue as transient", "Start a transient run from this result (same mesh, its flow as the start)? A transient run takes typically 5–20× as long; the run window shows its estimate.", "Start transient", "Not now", ui?.FindForm())) return;
                SwitchToTransient?.Invoke(last.Folder);
            };
            // NEXT STEP = THE RUN (A357): a finished mesh run offers "Next: Run ›".
            runBtn2 = new Button { AutoSize = true, Text = "Next: Run ›", Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            // The window hides before the owner opens the run step.
            runBtn2.Click += (s, e) => { Hide(); OpenRun?.Invoke(); };
            meshPic = new PictureBox { Height = Ui.Px(170), Dock = DockStyle.Top, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, Visible = false, Cursor = Cursors.Hand };
            // Clicking the thumbnail is the same as the Show mesh button, toggle included.
            meshPic.Click += (s, e) => { showMeshBtn.PerformClick(); };   // A404: the thumbnail shows the mesh on the part
            meshText = new Label { AutoSize = true, MaximumSize = new Size(w, 0), Visible = false };
            legendTitle = new Label { AutoSize = true, Text = "Colours on the cut through the cells:", Padding = new Padding(0, 4, 4, 0) };
            colourBy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(150) };
            // Lists the second item of each MeshView.Fields entry and selects the entry whose
            // first item equals MeshView.ColourBy, or the first one when none matches.
            foreach (var f in MeshView.Fields)
            {
                colourBy.Items.Add(f.Item2);
            }
            colourBy.SelectedIndex = System.Math.Max(0, Array.FindIndex(MeshView.Fields, x => x.Item1 == MeshView.ColourBy));
            // The bar is a gradient strip printed in the selected quantity's colour ramp.
            legendBar = new Panel { Height = Ui.Px(12), Width = Ui.Px(220), Margin = new Padding(0, 4, 0, 0) };
            // One vertical line per pixel column, coloured at the fraction i / (width − 1) of the
            // ramp, so the first column is 0 and the last 1; a 220 px bar samples 0, 1/219, … 1,
            // and Math.Max keeps the divisor at 1 for a 1 px bar.
            legendBar.Paint += (s, e) =>
            {
                string f = MeshView.Fields[Math.Max(0, colourBy.SelectedIndex)].Item1;
                int width = legendBar.Width;
                for (int i = 0; i < width; i++)
                {
                    using (var p = new Pen(MeshView.LegendColour(f, (double)i / Math.Max(1, width - 1))))
                    {
                        e.Graphics.DrawLine(p, i, 0, i, legendBar.Height);
                    }
                }
            };
            legendLo = new Label { AutoSize = true, ForeColor = Color.DimGray };
            legendHi = new Label { AutoSize = true, ForeColor = Color.DimGray };
            var rowBar = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            rowBar.Controls.AddRange(new Control[] { legendLo, legendBar, legendHi });
            var rowPick = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            rowPick.Controls.AddRange(new Control[] { legendTitle, colourBy });
            var legendStack = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            legendStack.Controls.Add(rowPick);
            legendStack.Controls.Add(rowBar);
            legendBox = new Panel { AutoSize = true, Dock = DockStyle.Top, Visible = false, Padding = new Padding(0, 2, 0, 4) };
            legendBox.Controls.Add(legendStack);
            // Stores the choice in MeshView.ColourBy; a cut already shown is redrawn with the new
            // colours instead of toggled off, then the legend and the window height follow.
            colourBy.SelectedIndexChanged += (s, e) =>
            {
                MeshView.ColourBy = MeshView.Fields[Math.Max(0, colourBy.SelectedIndex)].Item1;
                if (MeshShown?.Invoke() == true)
                {
                    // A404: same cut, new colouring is a refresh, not a toggle
                    string mv = ShowMeshOnPart?.Invoke(last?.Folder);
                    if (mv != null)
                    {
                        meshText.Text = meshTextBase + "\n" + mv;
                    }
                }
                UpdateLegend();
                Fit();
            };
            verdictText = new Label { AutoSize = true, MaximumSize = new Size(w - Ui.Px(16), 0) };
            vGood = new Button { AutoSize = true, Text = "Converged enough: show results" };
            vGood.Click += (s, e) => ConvergedDone();
            vUnsteady = new Button { AutoSize = true, Text = "Switch to unsteady flow…" };
            // After the ask, writes a "stop" request marked as a switch to transient into the
            // run's folder, then asks the owner to start the transient run from that folder.
            vUnsteady.Click += (s, e) =>
            {
                if (Ui.Confirm("switch to unsteady flow", "Stop this run and start a transient run from its current flow? A transient run takes typically 5–20× as long; the run window shows its estimate.", "Switch", "Keep this run", ui?.FindForm()))
                {
                    string folder = last.Folder;
                    Disk.WriteAllText(Path.Combine(folder, "stop"), "switch to transient\n");
                    SwitchToTransient?.Invoke(folder);     // starts the transient run whatever happens to the old one
                }
            };
            vStop = new Button { AutoSize = true, Text = "Stop run" };
            // Goes through the Stop button's handler, with its checks and its mesh-run handling.
            vStop.Click += (s, e) => { stopBtn.PerformClick(); };
            vKeep = new Button { AutoSize = true, Text = "Keep going" };
            // Remembers the run so Update keeps the box hidden for it, then hides the box and
            // refits the window.
            vKeep.Click += (s, e) => { dismissedFor = last?.Folder; verdictBox.Visible = false; Fit(); };
            // The verdict buttons wrap within the box's text width, so a narrow window puts them
            // on two rows.
            var verdictBtns = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, MaximumSize = new Size(w - Ui.Px(16), 0) };
            verdictBtns.Controls.AddRange(new Control[] { vGood, vUnsteady, vStop, vKeep });
            // Same stacking: panel padding keeps the warning clear of the frame (A203)
            var verdictStack = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            verdictStack.Controls.Add(verdictText);
            verdictStack.Controls.Add(verdictBtns);
            verdictBox = new Panel { AutoSize = true, Dock = DockStyle.Top, BackColor = Color.FromArgb(232, 241, 251), Padding = new Padding(8), Visible = false };
            verdictBox.Controls.Add(verdictStack);
            resultsBtn.Click += (s, e) => { if (OpenResults != null) { OpenResults(); } };
            // Opens the run_folder named in job.json in Explorer, and only if it exists; a null
            // path becomes "" and fails the test.
            folderBtn.Click += (s, e) =>
            {
                string dp = RunFolderOf(last);
                if (Directory.Exists(dp ?? "")) { SoloLaunch.Start("explorer.exe", "\"" + dp + "\""); }
            };
            // One wrapping row docked at the bottom holds every action button; the order here is
            // their left-to-right order, and Update decides which are visible.
            var btnRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, Ui.Px(6), 0, 0) };
            btnRow.Controls.AddRange(new Control[] { discardBtn, longerBtn, vUnsteadyDone, goodBtn, stopBtn, showMeshBtn, inspectBtn, closeBtn, saveBtn, runBtn2 });
            // All but the save and next-step buttons get the secondary style; the save button's
            // text is replaced after its styling.
            foreach (var b in new[] { discardBtn, longerBtn, vUnsteadyDone, goodBtn, stopBtn, showMeshBtn, inspectBtn, closeBtn }) { Card.AsSecondary(b); }
            Card.AsPrimary(saveBtn);
            Card.AsPrimary(runBtn2);
            saveBtn.Text = "Save and continue to post-processing ›";
            // Each button keeps a right and bottom gap, so wrapped rows do not touch.
            foreach (Control cnt in btnRow.Controls) { cnt.Margin = new Padding(0, 0, Ui.Px(6), Ui.Px(4)); }
            // The result in numbers first, between the bar and the chart (A363): the same result box as the web's
            // results page.
            resTable = new Card.Table(110, 0, 0) { Visible = false, Margin = new Padding(0, Ui.Px(4), 0, Ui.Px(6)), Dock = DockStyle.Top };
            // The head above the page: title, progress line and stages.
            var body = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 0, 0, Ui.Px(2)) };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (Control cnt in new Control[] { title, line, stages })
            {
                body.Controls.Add(cnt);
            }
            // The page's rows from top to bottom, in the single column of the scrolling grid.
            foreach (Control cnt in new Control[] { wait, bar, changedLine, pauseBox, verdictBox, resTable, convLabel, detail, chart, allRes, meshText, legendBox })
            {
                grid.Controls.Add(cnt);
            }
            // Every wrap width on the page leaves room for the vertical scrollbar (the right-hand padding is reserved for it).
            int sb = Math.Max(SystemInformation.VerticalScrollBarWidth, Ui.Px(17)) + Ui.Px(4);
            // CapWidth narrows every descendant whose wrap width exceeds w − sb; with Ui.Px
            // returning its argument, w = 520 and sb = 21, labels made with MaximumSize w wrap at
            // 499 px.
            CapWidth(grid); grid.Padding = new Padding(0, 0, sb, 0);
            // The scroll settings are changed with AutoScroll off and it is turned on last, so the
            // horizontal bar stays off and only vertical scrolling remains.
            grid.AutoScroll = false; grid.HorizontalScroll.Maximum = 0; grid.HorizontalScroll.Visible = false; grid.VerticalScroll.Visible = true; grid.AutoScroll = true;   // A402: vertical scrolling only
            void CapWidth(Control parent)
            {
                foreach (Control child in parent.Controls)
                {
                    if (child.MaximumSize.Width > w - sb) { child.MaximumSize = new Size(w - sb, child.MaximumSize.Height); }
                    CapWidth(child);
                }
            }
            // The field is set only now; SoloHold, Fit, FitChart and ScrollTop test it for null.
            this.grid = grid;
            ui.Controls.Add(btnRow);
            ui.Controls.Add(body);
            // Docking follows the z-order: brought to the front, the grid is docked last and fills
            // what the bottom button row and the top head leave.
            ui.Controls.Add(grid); grid.BringToFront();
            // An empty RunState puts every control in its starting state through the same path as
            // a real run.
            Update(new RunState());
        }

        // The stop-now ask behind both "converged enough" buttons: a result that has not settled yet asks first.
        void ConvergedDone()
        {
            // Re-reads the run from its folder instead of using last, so the check uses the newest
            // progress.
            RunState now = RunState.Read(last.Folder);
            // A transient run stops without asking only when the 95 % error of its average is
            // below 1 %: 0.8 stops at once, while 1.5 or no value asks, with StopNowLine as the
            // message when there is one.
            if (now.Transient)
            {
                if (!(now.TSePct is double se && se < 1.0)
                    && !Ui.Confirm("stop now", (now.StopNowLine ?? "The run has not averaged a pass after its start-up yet: the values are rough.")
                        + "\n\nStop now and use this result? The solver finishes its current step and writes the result (usually under a minute); then the pictures and the report are made.",
                        "Stop now", "Keep running", ui.FindForm()))
                {
                    return;
                }
            }
            else if (!now.Settled)
            {
                // A steady run that has not settled asks with the goal's range over the second
                // half, its first letter made upper case, or with a plain sentence when there is
                // no range.
                string range = now.GoalRange == null
                    ? "The result has not settled yet."
                    : char.ToUpper(now.GoalRange[0]) + now.GoalRange.Substring(1) + " over the second half so far: the result has not settled yet.";
                if (!Ui.Confirm("stop now", range + "\n\nStop now anyway? You get the result so far as a rough range; letting it run gives a number you can report.",
                    "Stop now", "Keep running", ui.FindForm()))
                {
                    return;
                }
            }
            try
            {
                // "converged" records the decision and "stop" asks the solver to stop; autoOpenFor
                // makes Update open the results once the run has them. Errors are dropped.
                Disk.WriteAllText(Path.Combine(last.Folder, "converged"), $"converged enough · {Environment.MachineName} · {DateTime.UtcNow:u}\n");
                Disk.WriteAllText(Path.Combine(last.Folder, "stop"), "converged enough\n");
                autoOpenFor = last.Folder;
                Update(RunState.Read(last.Folder));
            }
            catch { }
        }

        // The run's result as a results table, for a finished run of anything but the mesh step (A363). Cached per run
        // folder AND status, so the poll rebuilds it only when the result changes (stopped -> done).
        Card.Table resTable;
        /// <summary>
        /// The folder plus status of the table now built; e.g. the same run going from stopped to
        /// done gives a new key and a rebuild.
        /// </summary>
        string resFor;

        void ResultTable(RunState r, bool hasResult)
        {
            // A number property of an object, or null for a missing object, missing property or
            // non-number value.
            double? N(JsonElement o, string name)
            {
                if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number)
                {
                    return null;
                }
                return v.GetDouble();
            }
            // No result, or a mesh run: hide the table and forget the key, so the next result is
            // built fresh.
            if (!hasResult || r.IsMesh)
            {
                resTable.Visible = false;
                resFor = null;
                return;
            }
            // A transient run gets its own table, which shares the resFor key.
            if (r.Transient)
            {
                TransientTable(r);
                return;
            }
            // Same run and status as the table already built: only make it visible.
            if (resFor == r.Folder + r.Status)
            {
                resTable.Visible = true;
                return;
            }
            resFor = r.Folder + r.Status;
            // Layout is suspended while rows are cleared and added again; the finally resumes it
            // even when reading fails.
            resTable.SuspendLayout();
            resTable.Controls.Clear();
            resTable.RowStyles.Clear();
            try
            {
                // summary.json is opened with sharing through ReadSharedText because the solver
                // may still be writing it.
                using (var doc = JsonDocument.Parse(ReadSharedText(SoloRunCopies.Res(r.Folder, "summary.json"))))
                {
                    JsonElement root = doc.RootElement;
                    // A missing or wrongly typed object becomes a default JsonElement, which N and
                    // the ValueKind tests below treat as absent.
                    JsonElement conv = root.TryGetProperty("convergence", out var convEl) && convEl.ValueKind == JsonValueKind.Object ? convEl : default;
                    JsonElement prec = conv.ValueKind == JsonValueKind.Object && conv.TryGetProperty("precision", out var precEl) && precEl.ValueKind == JsonValueKind.Object ? precEl : default;
                    string level = prec.ValueKind == JsonValueKind.Object && prec.TryGetProperty("level", out var levelEl) ? levelEl.GetString() : null;
                    // The band comes from SoloSteady.GoalBand, or failing that from the
                    // convergence record's swing_pct.
                    double? band = SoloSteady.GoalBand(conv) ?? N(conv, "swing_pct");
                    // The averaging window defaults to 200 iterations and shrinks to a shorter
                    // run: 150 iterations give "over the last 150 iterations".
                    int window = (int)N(prec, "window").GetValueOrDefault(200);
                    if (N(conv, "iterations") is double iters && iters >= 1 && iters < window)
                    {
                        window = (int)iters;
                    }
                    string note = band.HasValue ? $"steady within {RunState.Pm(band.Value)} over the last {window} iterations" : null;
                    // good → Good, trends → Trends; with no level, a converged run is Good and a
                    // summary without a convergence record gets no grade; everything else is Not
                    // settled.
                    string grade = level == "good" ? "Good" : level == "trends" ? "Trends"
                        : level == null && r.ConvGrade == "converged" ? "Good"
                        : level == null && conv.ValueKind != JsonValueKind.Object ? "" : "Not settled";
                    // Each reversed opening is named by its label, its name or "an opening", cut
                    // at " (", then "out" for an inlet and "in" otherwise; an inlet labelled
                    // "Inlet A (left)" reads "Inlet A out".
                    if (root.TryGetProperty("reversed", out var reversed) && reversed.ValueKind == JsonValueKind.Array && reversed.GetArrayLength() > 0)
                    {
                        List<string> openings = reversed.EnumerateArray()
                            .Select(x => (NoValue.Str(x, "label") ?? NoValue.Str(x, "name") ?? "an opening").Split(" (")[0] + " " + (NoValue.Str(x, "role") == "inlet" ? "out" : "in"))
                            .ToList();
                        resTable.Add("Reverse flow", string.Join(" · ", openings), "Reversed", "the flow does not go the way the set-up says: check which way the fans blow and the pressures at the openings");
                    }
                    JsonElement bands = prec.ValueKind == JsonValueKind.Object && prec.TryGetProperty("bands_pct", out var bandsEl) && bandsEl.ValueKind == JsonValueKind.Object ? bandsEl : default;
                    // A Δp band overrides note and grade: ≤ 1 % Good, ≤ 3 % Trends, above that Not
                    // settled, passed with the level through SoloVerdict.NoBetter; 2.2 gives
                    // Trends.
                    double? dpBand = bands.ValueKind == JsonValueKind.Object && bands.TryGetProperty("Δp", out var dpBandEl) ? NoValue.Num(dpBandEl) : null;
                    if (dpBand is double dpPct)
                    {
                        note = $"steady within {RunState.Pm(dpPct)} over the last {window} iterations";
                        grade = SoloVerdict.NoBetter(dpPct <= 1 ? "Good" : dpPct <= 3 ? "Trends" : "Not settled", level);
                    }
                    // A drift replaces the note with its direction and size to one decimal: −1.24
                    // reads "still falling: −1.2 % over the last 200 iterations".
                    if (N(conv, "drift_pct") is double drift)
                    {
                        note = $"{(drift > 0 ? "still rising" : "still falling")}: {(drift > 0 ? "+" : "−")}{Math.Abs(drift).ToString("0.0", CultureInfo.InvariantCulture)} % over the last {window} iterations";
                    }
                    // A run stopped in the start-up is never graded above Trends, and its note
                    // says so.
                    if (r.StoppedInStartup && grade == "Good")
                    {
                        grade = "Trends";
                    }
                    if (r.StoppedInStartup)
                    {
                        note = "rough: stopped in the start-up";
                    }
                    // A pressure drop in the summary is the key row; without one the convergence
                    // mean is shown as the key result, except for the "T hot" goal, whose row
                    // comes from the heat block below.
                    if (root.TryGetProperty("pressure_drop", out var pd) && pd.ValueKind == JsonValueKind.Object && N(pd, "total_Pa") is double dp)
                    {
                        // A null note adds nothing, so the row's text is then just "mean of the
                        // last 10 %".
                        resTable.Add("Pressure drop", SoloOneNumber.Dp(dp, Units.US(Ui.ActiveDoc), r.Liquid, SoloOneNumber.DpDigits(root)), grade,
                            note + (note != null ? " · " : "") + "mean of the last 10 %");
                    }
                    else if (N(conv, "mean") is double mean)
                    {
                        if (r.GoalName != "T hot")
                        {
                            string goal = GoalOf(r, conv);
                            // The value is SoloResultValue.Of for the goal or else the convergence
                            // mean, written by r.GoalText and passed through SoloRefArea.WithArea.
                            resTable.Add(goal ?? "Key result",
                                SoloRefArea.WithArea(goal, r.GoalText(SoloResultValue.Of(root, goal) ?? mean), root, Units.US(Ui.ActiveDoc)), grade, note);
                        }
                    }
                    if (bands.ValueKind == JsonValueKind.Object)
                    {
                        // The other quantities' bands without Δp and Cd, largest first; only the
                        // worst gets a row, and only when it exceeds both 1 % and the Δp band and
                        // the run was not stopped in the start-up: Δp 0.5 and a worst of 2.4 give
                        // a row graded Trends before the tone cap.
                        List<JsonProperty> moving = bands.EnumerateObject()
                            .Where(x => x.Name != "Δp" && x.Name != "Cd" && x.Value.ValueKind == JsonValueKind.Number)
                            .OrderByDescending(x => x.Value.GetDouble())
                            .ToList();
                        JsonProperty worst = moving.FirstOrDefault();
                        if (moving.Count > 0 && !r.StoppedInStartup && worst.Value.GetDouble() > Math.Max(1, dpBand.GetValueOrDefault()))
                        {
                            double moved = worst.Value.GetDouble();
                            string who = RunState.Whose(worst.Name);
                            // Capitalises the first letter of RunState.Whose's words for the row
                            // label.
                            who = char.ToUpper(who[0]) + who.Substring(1);
                            resTable.Add(who, RunState.Pm(moved),
                                SoloVerdict.NoBetter(moved <= 3 ? "Trends" : "Not settled", SoloVerdict.Tone(level, r.ConvGrade, r.StoppedInStartup)),
                                $"how much it still moved over the last {window} iterations");
                        }
                    }
                    if (root.TryGetProperty("heat", out var heat) && heat.ValueKind == JsonValueKind.Object
                        && heat.TryGetProperty("hottest", out var hottest) && hottest.ValueKind == JsonValueKind.Object
                        && N(hottest, "T_max_c") is double tMax)
                    {
                        double? limit = N(heat, "limit_c");
                        double? tBand = bands.ValueKind == JsonValueKind.Object && bands.TryGetProperty("T hot", out var tBandEl) ? NoValue.Num(tBandEl) : null;
                        // Over limit when the hottest value exceeds limit_c; otherwise graded by
                        // its band (≤ 1 Good, ≤ 3 Trends, else Not settled), Good when only a
                        // limit exists, or no grade, then capped by the run's tone.
                        string tGrade = limit is double lim && tMax > lim
                            ? "Over limit"
                            : SoloVerdict.NoBetter(tBand is double tb1 ? (tb1 <= 1 ? "Good" : tb1 <= 3 ? "Trends" : "Not settled") : limit.HasValue ? "Good" : "",
                                SoloVerdict.Tone(level, r.ConvGrade, r.StoppedInStartup));
                        // "still moves by" when the run's tone is "not" or the band exceeds 3 %;
                        // otherwise "steady within".
                        string moves = SoloVerdict.Tone(level, r.ConvGrade, r.StoppedInStartup) == "not" || (tBand is double tb2 && tb2 > 3)
                            ? "still moves by" : "steady within";
                        resTable.Add("Hottest: " + (NoValue.Str(hottest, "label") ?? "the part"),
                            Units.Show(Q.Temperature, tMax, Units.US(Ui.ActiveDoc)), tGrade,
                            (limit is double lim2 ? "limit " + Units.Show(Q.Temperature, lim2, Units.US(Ui.ActiveDoc)) : "")
                            + (tBand is double tb3 ? (limit.HasValue ? " · " : "") + moves + " " + RunState.Pm(tb3) + " of its rise" : ""));
                        // balance ≤ 2 Good, ≤ 5 Trends, ≤ 10 Nearly settled; above 10 Not settled
                        // while the parts warm, else Nearly settled. 7 % reads Nearly settled with
                        // "the settled temperatures are slightly higher".
                        if (N(heat, "balance_pct") is double balance)
                        {
                            bool warming = heat.TryGetProperty("warming", out var warmEl) && warmEl.ValueKind == JsonValueKind.True;
                            // Under 0.1 % the value reads "in = out".
                            resTable.Add("Heat balance", balance < 0.1 ? "in = out" : Fmt.F(balance, "0.#") + " %",
                                SoloVerdict.NoBetter(balance <= 2 ? "Good" : balance <= 5 ? "Trends" : balance <= 10 ? "Nearly settled" : warming ? "Not settled" : "Nearly settled",
                                    SoloVerdict.Tone(level, r.ConvGrade, r.StoppedInStartup)),
                                "heat in against heat carried and radiated out"
                                + (balance > 5 && balance <= 10 ? ": the settled temperatures are slightly higher"
                                    : balance > 10 ? (warming ? ": the parts are still warming, run longer" : ": more heat leaves than goes in, so the temperatures shown are still falling (on the high side)")
                                    : ""));
                        }
                    }
                    if (N(prec, "mass_balance_pct") is double massPct)
                    {
                        // OK needs ≤ 0.5 % and no SoloVerdict.MassOff flag; below 2 % is Fair,
                        // else Poor: 1.2 % gives Fair.
                        resTable.Add("Mass balance", Fmt.F(massPct, "0.00") + " %",
                            massPct <= 0.5 && !SoloVerdict.MassOff(conv) ? "OK" : massPct < 2 ? "Fair" : "Poor", "inflow = outflow");
                    }
                    // Set only for a "warn" level; later it changes the verdict of a good or
                    // trends result into a rough-guide warning.
                    string cavitating = null;
                    if (root.TryGetProperty("cavitation", out var cav) && cav.ValueKind == JsonValueKind.Object)
                    {
                        bool likely = cav.TryGetProperty("level", out var cavLevel) && cavLevel.ValueKind == JsonValueKind.String && cavLevel.GetString() == "warn";
                        bool usC = Units.US(Ui.ActiveDoc);
                        // Pascal to bar (÷ 100000) or psi (÷ 6894.757) by the document's units, to
                        // three significant figures.
                        string P(double pa)
                        {
                            if (!usC)
                            {
                                return Fmt.SigN(pa / 100000d, 3) + " bar";
                            }
                            return Fmt.SigN(pa / 6894.757, 3) + " psi";
                        }
                        bool atEdge = cav.TryGetProperty("where", out var cavWhere) && cavWhere.ValueKind == JsonValueKind.String && cavWhere.GetString() == "edge";
                        // An edge-only case keeps the pressure drop; otherwise the reason is a
                        // pressure below a perfect vacuum when lowest_abs_Pa is negative, or below
                        // the vapour pressure.
                        string why = atEdge
                            ? "at a wall or an edge only: the pressure drop holds"
                            : N(cav, "lowest_abs_Pa") is double lowest && lowest < 0
                                ? "the lowest pressure is below a perfect vacuum"
                                : "the lowest pressure is below the liquid's vapour pressure";
                        // Likely gives "Check", anything else "Note"; an outlet gauge pressure,
                        // when given, is added as the level from which the result holds.
                        resTable.Add("Cavitation", likely ? "likely" : atEdge ? "at an edge" : "possible", likely ? "Check" : "Note",
                            why + (N(cav, "outlet_needed_gauge_Pa") is double needed
                                ? (atEdge ? "; clear of it from about " + P(needed) : ": the result holds from about " + P(needed)) + " above ambient at the outlet (the notes in 6 Post-processing)"
                                : ""));
                        if (likely)
                        {
                            cavitating = cav.TryGetProperty("liquid", out var liquid) && liquid.ValueKind == JsonValueKind.String ? liquid.GetString() : "liquid";
                        }
                    }
                    // The residual level comes from auto_stop.residual_level when present.
                    double? resLevel = root.TryGetProperty("auto_stop", out var autoStop) && autoStop.ValueKind == JsonValueKind.Object
                        ? N(autoStop, "residual_level") : null;
                    if (!resLevel.HasValue)
                    {
                        // Else the larger of res_p and res_U; with neither, DefaultIfEmpty gives
                        // NaN and no row is added.
                        resLevel = new[] { N(conv, "res_p"), N(conv, "res_U") }.Where(x => x.HasValue).Select(x => x.Value).DefaultIfEmpty(double.NaN).Max();
                    }
                    if (resLevel is double res && !double.IsNaN(res))
                    {
                        string whereOff = prec.ValueKind == JsonValueKind.Object && prec.TryGetProperty("where", out var whereEl) ? whereEl.GetString() : null;
                        // Below 1e-4 is Low: 5e-5 reads Low, 3e-3 reads Flat with the precision
                        // record's "where" text trimmed into brackets.
                        bool low = res < 1e-4;
                        resTable.Add("Residuals", SoloOneSource.ResidualRow(N(conv, "res_p"), N(conv, "res_U"), res), low ? "Low" : "Flat",
                            low ? "the equations are solved closely"
                                : "parts of the flow not converged"
                                    + (whereOff != null ? " (" + whereOff.Replace("The remaining unsettledness is ", "").TrimEnd('.') + ")" : "")
                                    + (autoStop.ValueKind == JsonValueKind.Object && autoStop.TryGetProperty("plateau", out var plateau) && plateau.ValueKind == JsonValueKind.True
                                        ? ": the run stopped on this plateau, so the result is usable for trends and comparisons"
                                        : ": fine for the key result, not for the detailed flow pattern"));
                        // Recolours the second-last control of the table, one of those the
                        // Residuals row has just added.
                        resTable.Controls[resTable.Controls.Count - 2].ForeColor = low ? Card.Good : Card.Fair;
                    }
                    // The first non-null of SoloVerdict.Sentence, SoloVerdict.Phrase and the run's
                    // own grade words; a stop by the user before settling, or likely cavitation on
                    // a good or trends result, then replaces it.
                    string verdict = SoloVerdict.Sentence(conv) ?? SoloVerdict.Phrase(level)
                        ?? (r.StoppedInStartup ? "A rough result: stopped in the start-up"
                            : r.ConvGrade == "converged" ? "Converged"
                            : r.ConvGrade != null ? "Not settled yet: run longer"
                            : "This run has no convergence record, so we cannot say how settled its numbers are.");
                    if (r.UserStopped && r.ConvGrade != "converged" && level != "good")
                    {
                        verdict = "A rough result: stopped by you before it settled";
                    }
                    else if (cavitating != null)
                    {
                        if (level == "good" || level == "trends")
                        {
                            verdict = "A rough guide only: the " + cavitating + " would cavitate in the real part";
                        }
                    }
                    // A lead from SoloVerdict.Lead goes in front of the verdict and gives it the
                    // alert colour.
                    string lead = SoloVerdict.Lead(root, Units.US(Ui.ActiveDoc));
                    if (lead != null)
                    {
                        verdict = lead + " " + verdict;
                    }
                    resTable.Add("Verdict", verdict, null, null).Value.ForeColor = lead != null
                        ? Color.FromArgb(183, 28, 28)
                        : cavitating == null && SoloVerdict.Tone(level, r.ConvGrade, r.StoppedInStartup) == "good" ? Card.Good : Card.Fair;
                    resTable.Visible = true;
                }
            }
            catch (Exception ex)
            {
                // Logs the message and the first stack line, then hides the table.
                Log.Write("result table: " + ex.Message + " @ " + (ex.StackTrace ?? "").Split('\n').FirstOrDefault()?.Trim());
                resTable.Visible = false;
            }
            finally
            {
                resTable.ResumeLayout(true);
            }
        }

        // A transient run's averaged result.
        void TransientTable(RunState r)
        {
            double? N(JsonElement o, string name)
            {
                if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number)
                {
                    return null;
                }
                return v.GetDouble();
            }
            // The same folder-plus-status cache as the steady table.
            if (resFor == r.Folder + r.Status)
            {
                resTable.Visible = true;
                return;
            }
            resFor = r.Folder + r.Status;
            resTable.SuspendLayout();
            resTable.Controls.Clear();
            resTable.RowStyles.Clear();
            try
            {
                using (var doc = JsonDocument.Parse(ReadSharedText(SoloRunCopies.Res(r.Folder, "summary.json"))))
                {
                    JsonElement root = doc.RootElement;
                    // A missing transient block becomes a default element, so every N below
                    // returns null for it.
                    JsonElement tr = root.TryGetProperty("transient", out var trEl) ? trEl : default;
                    double? dp = N(root.TryGetProperty("pressure_drop", out var pdEl) ? pdEl : default, "total_Pa");
                    double? from = N(tr, "averaged_from_s");
                    double? end = N(tr, "t_end_s");
                    double? sd = N(tr, "dp_sd_Pa");
                    double? se95 = N(tr, "dp_se95_Pa");
                    double? passes = N(tr, "passes");
                    double? planned = N(tr, "passes_planned");
                    double? averaged = N(tr, "passes_averaged");
                    if (dp is double dpv)
                    {
                        // dp 2000 Pa with se95 10 Pa gives 0.5 % → Good, 40 Pa gives 2 % → Trends;
                        // no se95, or a dp within 1e-12 of zero, gives no percentage and the grade
                        // Rough.
                        double? sePct = se95 is double s && Math.Abs(dpv) > 1e-12 ? 100d * s / Math.Abs(dpv) : (double?)null;
                        bool us = Units.US(Ui.ActiveDoc);
                        (double scale, string unit) = Units.DpUnit(dpv, us, r.Liquid);
                        // The note gives the averaged stretch in ms via Sig3: from 0.05 s to 0.2 s
                        // reads "time average 50–200 ms", then the 95 % error in the shown unit.
                        resTable.Add("Pressure drop", Units.ShowDp(dpv, us, r.Liquid),
                            sePct is double p1 ? (p1 < 1 ? "Good" : "Trends") : "Rough",
                            (from.HasValue && end.HasValue ? $"time average {Sig3(from.Value * 1000d)}–{Sig3(end.Value * 1000d)} ms" : "time average")
                            + (se95 is double s95 ? $" · ± {Sig3(s95 * scale)} {unit} (95 %)" : ""));
                        if (sd is double sdv)
                        {
                            // SoloVerdict.SteadyInTime decides the wording; an unsteady flow also
                            // gets its 1 σ swing as a percentage of the mean drop.
                            bool steady = SoloVerdict.SteadyInTime(root);
                            resTable.Add("Swing in time", "± " + Sig3(sdv * scale) + " " + unit, steady ? "Steady" : "Swings",
                                steady ? "steady in time: a steady run gives the same answer faster"
                                    : "± " + Fmt.F(100d * sdv / Math.Abs(dpv), "0.#") + " % (1 σ): the flow itself changes in time");
                        }
                        bool inStartup = tr.ValueKind == JsonValueKind.Object && tr.TryGetProperty("in_startup", out var startupEl) && startupEl.ValueKind == JsonValueKind.True;
                        if (passes is double pv)
                        {
                            // Shows passes done, of those planned, and how many were averaged: 5.3
                            // of 8 with 3.3 averaged reads OK, a run still in the start-up reads
                            // Start-up.
                            resTable.Add("Passes", Fmt.F(pv, "0.0") + (planned is double pl ? " of " + Fmt.F(pl, "0") : ""),
                                inStartup ? "Start-up" : averaged is double a1 && a1 >= 1 ? "OK" : "Few",
                                inStartup ? "still in the start-up (the first 2 passes are not averaged): a rough value"
                                    : averaged is double a2 ? Fmt.F(a2, "0.0") + " averaged (after the first 2: the start-up)"
                                    : "too short to average after the start-up");
                        }
                        // Good needs under 1 %; any percentage otherwise means trends; without one
                        // the wording tells start-up, no record or too few passes apart.
                        string verdict = sePct is double p2
                            ? (p2 < 1 ? "Good enough for engineering use" : "Usable for trends and comparisons")
                            : inStartup ? "A rough result: stopped in the start-up"
                            : tr.ValueKind != JsonValueKind.Object ? "This run has no convergence record, so we cannot say how settled its numbers are."
                            : "A rough result: too few passes";
                        if (r.Cavitation != null && sePct.HasValue)
                        {
                            verdict = "A rough guide only: the " + r.Cavitation + " would cavitate in the real part";
                        }
                        // A run stopped by the user keeps its verdict with a note appended.
                        if (r.Status == "stopped")
                        {
                            verdict += " (stopped by you)";
                        }
                        resTable.Add("Verdict", verdict, null, null).Value.ForeColor = sePct is double p3 && p3 < 1 && r.Cavitation == null ? Card.Good : Card.Fair;
                    }
                    // Rows exist only when a pressure drop was found, so an empty table stays
                    // hidden.
                    resTable.Visible = resTable.Controls.Count > 0;
                }
            }
            catch (Exception ex)
            {
                Log.Write("transient table: " + ex.Message);
                resTable.Visible = false;
            }
            finally
            {
                resTable.ResumeLayout(true);
            }
        }

        // The key result's name: the run's own, else the one its convergence record names.
        static string GoalOf(RunState r, JsonElement conv)
        {
            // The run's own goal name wins; else the convergence record's goal, and null when
            // there is no record.
            string goal = r.GoalName;
            if (goal == null)
            {
                if (conv.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }
                goal = NoValue.Str(conv, "goal");
            }
            return goal;
        }

        static string Sig3(double v)
        {
            // Rounds to three significant figures through a G3 round-trip, then prints in the
            // default format: 1234.5 → "1.23E+03" → 1230 → "1230", and 0.04567 → "0.0457".
            return double.Parse(v.ToString("G3", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        // Reads a file the solver may still be writing.
        static string ReadSharedText(string path)
        {
            // Sharing Read, Write and Delete lets the file open while the solver still has it open
            // for writing or is replacing it.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var reader = new StreamReader(fs))
            {
                return reader.ReadToEnd();
            }
        }

        public string Folder
        {
            // The shown run's folder, or null before the first Update.
            get { return last?.Folder; }
        }

        /// <summary>
        /// Flipped by the blink timer and copied into Stages.Blink.
        /// </summary>
        bool blinkOn;                 // the waiting mark toggles (A357)
        /// <summary>
        /// Static, so the choice applies to every run window; Show checks it on each call.
        /// </summary>
        public static bool UseDock;   // use the Inventor dockable window; ignored without Inventor
        TableLayoutPanel grid;        // the scrolling page (holds the chart, which grows to the room when the window is dragged)
        /// <summary>
        /// Only ever set to true here, so after one drag the chart keeps following the window's
        /// room for the life of this object.
        /// </summary>
        bool userSized;               // the user dragged the window: the chart keeps the new height
        /// <summary>
        /// Holds the key of the last scroll-to-top, so ScrollTop acts once per key.
        /// </summary>
        string topFor;                // A411: the page-scroll position was already set for (folder|status|stage)

        // The colour-by legend: what the image's colours mean (A339 1.6): the quantity chooser over a gradient bar.
        void UpdateLegend()
        {
            // Needs a run and a built page.
            if (last == null || legendBox == null) { return; }
            string f = MeshView.Fields[Math.Max(0, colourBy.SelectedIndex)].Item1;
            // MeshView.Legend's tuple supplies the tooltip (Item1), the low and high texts (Item2,
            // Item3) and whether this mesh has data for the quantity (Item5).
            var r = MeshView.Legend(last.Folder, f);
            legendLo.Text = r.Item2;
            legendHi.Text = r.Item3 + (r.Item5 ? "" : "  (no data in this mesh)");
            legendTitle.Text = "Colours on the cut through the cells:";
            legendTip.SetToolTip(legendBar, r.Item1);
            legendBar.Invalidate();
        }

        public void Update(RunState r)
        {
            // Ignored before Build or for a null state.
            if (ui == null || r == null) { return; }
            last = r;
            // "No simulation yet" for a run without a folder; otherwise the folder's shown name
            // made readable by Pretty, plus the run's mesh for a solver run.
            title.Text = string.IsNullOrEmpty(r.Folder) ? "No simulation yet"
                : SoloOneSource.KeepLevels(Pretty(SoloJobPath.Shown(r.Folder)) + (r.IsMesh ? "" : RunState.MeshOfRun(r)));
            // The clock refreshes this text every second while a live run is shown in the plain
            // form.
            line.Text = r.TimedLine;
            string timeTip = null;
            // With queue and start times the tip tells when the job was sent, how long it waited
            // and when it started; otherwise only the sent time, both in local HH:mm.
            if (r.CreatedUtc is DateTime created)
            {
                timeTip = (r.QueuedS is double queued && r.RunningUtc is DateTime started
                        ? $"Sent at {created.ToLocalTime():HH:mm}, waited {RunState.Clock(queued)} for the solver (another run went first), started at {started.ToLocalTime():HH:mm}; "
                        : $"The time counts from when the job was sent ({created.ToLocalTime():HH:mm}); ")
                    + "it is the same on every PC that shows this run.";
            }
            tips.SetToolTip(line, timeTip);
            bool live = r.Live;
            // The bar shows for a live or finished run and is hidden for failed, stopped or
            // cancelled ones.
            bar.Visible = live || r.Status == "done";
            if (bar.Style != ProgressBarStyle.Continuous) bar.Style = ProgressBarStyle.Continuous;
            // The bar reads the run's overall progress: waiting shows a sliver (A357, A358).
            bar.Value = (int)Math.Round(1000.0 * Math.Min(1.0, Math.Max(live ? 0.02 : 0.0, r.Overall)));
            stages.Mesh = r.IsMesh;
            // A413: a run stopped with a result shows its stages as done.
            bool stoppedEarly = !r.IsMesh && r.Status == "stopped"
                && File.Exists(SoloRunCopies.Res(r.Folder, "summary.json"));
            // Marks the solving stage while stopping early or while a stop is pending in the
            // solving or pictures phase.
            stages.StoppedSolving = stoppedEarly
                || (r.Live && r.StopRequested && (r.Phase == "solving" || r.Phase == "pictures"));  // A380: Stop pending: green up to solving, orange from there
            // Mesh runs use their own stage key; a run stopped with a result is passed as stage
            // and status "done".
            stages.Set(r.IsMesh ? r.MeshStageKey : (stoppedEarly ? "done" : r.Stage), stoppedEarly ? "done" : r.Status);   // mesh: the mesh steps (A358)
            // A364: a success whose result did not settle: the last dot turns orange
            bool unsettled = !r.IsMesh && r.Status == "done" && SoloVerdict.RunMark(r) == "warn";
            if (stages.Unsettled != unsettled) { stages.Unsettled = unsettled; stages.Invalidate(); }
            SoloVerdict.BarTone(bar, unsettled);
            // Mesh runs have no residuals, so the chart and its checkbox are hidden for them.
            chart.Visible = allRes.Visible = !r.IsMesh;             // mesh runs have no solver residuals
            // Offered only while a solver run is solving without a pending stop, and for a
            // transient run only once it has a mean.
            goodBtn.Visible = !r.IsMesh && r.Status == "running" && r.Phase == "solving" && !r.StopRequested && (!r.Transient || r.TMean != null);
            goodBtn.Text = r.Transient ? "Stop now and use this result" : r.Settled ? "Converged enough: stop and show results" : "Stop now and show results";
            // For a transient run the button's style follows the tightness of its average: under 1
            // % it becomes primary.
            if (r.Transient)
            {
                if (r.TSePct is double se && se < 1.0)
                {
                    Card.AsPrimary(goodBtn);                            // the averaged result is tight: "use this result" stands out
                }
                else
                {
                    Card.AsSecondary(goodBtn);
                }
            }
            // A finished mesh run offers its mesh tools and the next step; Enter then presses
            // Next: Run.
            showMeshBtn.Visible = runBtn2.Visible = inspectBtn.Visible = r.IsMesh && r.Status == "done";
            if (r.IsMesh && r.Status == "done")
            {
                // Enter = Next: Run
                var pr = ui.FindForm();
                if (pr != null) pr.AcceptButton = runBtn2;
            }
            // Enabled only when MeshView has this run's mesh; the label follows whether a cut is
            // shown.
            showMeshBtn.Enabled = MeshView.Available(r.Folder);
            this.showMeshBtn.Text = MeshShown?.Invoke() == true ? "Hide mesh on part" : "Show mesh on part";
            // Both stay hidden; their Enabled state is still kept current further down.
            resultsBtn.Visible = false;
            folderBtn.Visible = false;
            // A result means a solver run that is done or stopped and has a summary.json.
            bool hasResult = !r.IsMesh && (r.Status == "done" || r.Status == "stopped")
                && File.Exists(SoloRunCopies.Res(r.Folder, "summary.json"));
            saveBtn.Visible = hasResult;
            // Discard also covers a failed solver run, so its folder can be removed.
            discardBtn.Visible = hasResult || (!r.IsMesh && r.Status == "failed");
            // Offered after the run ends when it stopped in the start-up, its grade is "not" or
            // "nearly", or its precision level is known and not good.
            longerBtn.Visible = hasResult && !r.Live && (r.StoppedInStartup || r.ConvGrade == "not" || r.ConvGrade == "nearly"
                || (r.PrecisionLevel != null && r.PrecisionLevel != "good"));
            // A410: no second Start when another run is still in progress
            bool busyElsewhere = AnyLive?.Invoke() == true;
            longerBtn.Enabled = vUnsteadyDone.Enabled = !busyElsewhere;
            tips.SetToolTip(longerBtn, busyElsewhere ? "Available when the current run has ended." : null);
            tips.SetToolTip(vUnsteadyDone, busyElsewhere ? "Available when the current run has ended." : null);
            changedLine.Visible = r.Live && PartChanged;
            // Enter = Save (A363: the keyboard cue)
            if (hasResult)
            {
                var pf = ui.FindForm();
                if (pf != null) pf.AcceptButton = saveBtn;
            }
            // Builds or reuses the result table for this run; its visibility decides whether
            // convLabel shows.
            ResultTable(r, hasResult);
            // The text stands alone only while there is no table
            convLabel.Visible = hasResult && r.ConvText != null && !resTable.Visible;
            convLabel.Text = (r.AutoStopText != null ? SoloOneSource.StopText(r) + "\n" : "") + r.ConvText
                + (r.ConvShedding != null ? "\n" + r.ConvShedding : "");
            // The residual words from the run's summary, or none when it cannot be read.
            tips.SetToolTip(convLabel, ResidualText(r.Folder));
            // The transient offer needs a result, a shedding note and a run that can go transient.
            vUnsteadyDone.Visible = hasResult && r.ConvShedding != null && r.TransientPossible;
            if (vUnsteadyDone.Visible)
            {
                // Optional when the steady run converged and did not stop in the start-up;
                // otherwise advised, and the label's text explains which.
                bool optional = r.ConvGrade == "converged" && !r.StoppedInStartup;
                vUnsteadyDone.Text = optional ? "Continue as transient (optional: peak loads, shedding)…" : "Continue as transient (advised)…";
                tips.SetToolTip(vUnsteadyDone, optional
                    ? "Not needed for the mean values: this steady run converged. A transient run adds the peak loads and the shedding frequency, and takes 5–20× as long."
                    : "Advised: the flow did not settle in this steady run.");
                convLabel.Text += optional
                    ? "\nNo transient run is needed for the mean values above. A transient run only adds the peak loads and the shedding frequency, and takes 5–20× as long."
                    : "\nThe flow did not settle in this steady run: a transient run is advised for numbers you report.";
            }
            // One shared rule for what a stopped run is called (SoloVerdict.StartupWords, A416).
            if (r.StoppedInStartup) { convLabel.Text = SoloVerdict.StartupWords(convLabel.Text); }
            // Good tone gives the settled colour, a transient grade dim grey, anything else amber.
            convLabel.ForeColor = SoloVerdict.Tone(r.PrecisionLevel, r.ConvGrade, r.StoppedInStartup) == "good"
                ? Color.FromArgb(46, 125, 50)
                : (r.ConvGrade == "transient" ? System.Drawing.Color.DimGray : Ui.Amber);
            // The run's own mesh check (A407): the run's own copy, not the live study's latest mesh.
            bool haveCheck = false;
            // A finished solver run shows its own mesh check, read by RunState.OwnMeshCheck from
            // the run's folder.
            if (!r.IsMesh && r.Status == "done")
            {
                string check = RunState.OwnMeshCheck(r.Folder);
                if (check != null)
                {
                    meshTextBase = check;
                    // StartsWith keeps an appended cut line that belongs to the same base text.
                    if (!meshText.Text.StartsWith(meshTextBase)) { meshText.Text = meshTextBase; }
                    haveCheck = true;
                }
            }
            // A finished mesh run shows its cell count and the report's words from
            // mesh_report.json; any missing property or read error leaves the text as it was.
            if (r.IsMesh && r.Status == "done")
            {
                try
                {
                    using (var d = JsonDocument.Parse(File.ReadAllText(
                        SoloRunCopies.Res(r.Folder, "mesh_report.json"))))
                    {
                        var rt = d.RootElement;
                        meshTextBase = "Mesh ready: " + Fmt.F(rt.GetProperty("cells").GetInt64(), "N0") + " cells · "
                            + string.Join(" · ", rt.GetProperty("words").EnumerateArray().Select(x => x.GetString()));
                        // A404: keep a cut line that belongs to this mesh (a mesh refresh does not reset it)
                        if (!meshText.Text.StartsWith(meshTextBase)) { meshText.Text = meshTextBase; }
                        haveCheck = true;
                    }
                }
                catch { }
            }
            // The mesh text shows only when one of the two sources gave a check for this run.
            if (meshText.Visible != haveCheck) { meshText.Visible = haveCheck; }
            // The colour-by legend for a finished mesh run
            legendBox.Visible = r.IsMesh && r.Status == "done" && MeshView.Available(r.Folder);
            if (legendBox.Visible) { UpdateLegend(); }
            // THE VERDICT BOX (A327): when the run's observations oscillate, the operator is asked: stop, or switch
            // to unsteady (even before the end of the set number of iterations).
            (string verdict, string words) = r.Verdict;
            // No box for a run the user dismissed or one already stopping.
            bool showVerdict = verdict != null && dismissedFor != r.Folder && !r.StopRequested;
            verdictBox.Visible = showVerdict;
            if (showVerdict)
            {
                // The mark in front of the words depends on the verdict: a tick for converged, ≈
                // for unsteady or swinging, an hourglass for settling, a warning sign otherwise.
                verdictText.Text = (verdict == "converged" ? "✓ " : verdict == "unsteady" || verdict == "swinging" ? "≈ " : verdict == "settling" ? "⏳ " : "⚠ ") + words;
                vUnsteady.Text = "Switch to transient…";
                // Diverging and settling runs get no switch button.
                vUnsteady.Visible = verdict != "diverging" && verdict != "settling";   // worsening or still in the start-up: no switch button
                vKeep.Text = verdict == "unsteady" ? "Keep steady" : verdict == "settling" ? "OK" : "Keep going";
                // Fonts are reset first so a bold from an earlier verdict on the same run does not
                // stay.
                foreach (var b in new[] { vGood, vUnsteady, vStop })
                {
                    b.Font = new Font(b.Font, FontStyle.Regular);     // strip a Bold in case the box reappears on the same run
                }
                // The suggested answer is bold: converged → vGood, unsteady or swinging →
                // vUnsteady, any other → vStop.
                Control btn = verdict == "converged" ? (Control)vGood
                    : (verdict == "unsteady" || verdict == "swinging" ? (Control)vUnsteady : vStop);
                vGood.Visible = verdict == "converged" || verdict == "swinging";
                // A swinging result whose words say "not settled yet" reads as a stop here rather
                // than as converged.
                vGood.Text = verdict == "swinging" && words != null && words.Contains("not settled yet") ? "Stop here: show results" : "Converged enough: show results";   // not settled: say these numbers are the end
                btn.Font = new Font(btn.Font, FontStyle.Bold);
            }
            // A run stopped as converged enough opens its results by itself, once.
            if (autoOpenFor != null && autoOpenFor.Equals(r.Folder))
            {
                // Waits for the result: done or stopped, with a summary.json.
                if ((r.Status == "done" || r.Status == "stopped")
                    && File.Exists(SoloRunCopies.Res(r.Folder, "summary.json")))
                {
                    // Cleared before the hook runs, so the results open only once for this run
                    // even if the hook fails or a new Update comes in.
                    autoOpenFor = null;
                    try { OpenResultsNow?.Invoke(); } catch { }
                }
            }
            // The waiting note and the blinking stage (A357), the pause box
            string reason = r.WaitReason;
            // Waiting makes the active stage blink.
            stages.Waiting = reason != null;
            // The note stays empty when there is no reason, the run is paused, or the progress
            // line already contains the reason (ignoring case).
            string waitNote = reason == null || r.Paused || (r.Line ?? "").IndexOf(reason, StringComparison.OrdinalIgnoreCase) >= 0
                ? "" : "● " + reason;
            // SoloFreeCells.RunStatusLine builds the shown text from the folder and the note.
            wait.Text = SoloFreeCells.RunStatusLine(r.Folder, waitNote);
            if (reason != null)
            {
                // Started once; later Updates with a reason leave it running.
                if (!blink.Enabled) { blink.Start(); }
            }
            else
            {
                blink.Stop();
                stages.Blink = false;
            }
            // Paused runs show their message and the Continue button unless a stop is pending.
            pauseBox.Visible = r.Paused && !r.StopRequested;
            pauseText.Text = r.Message ?? "";
            // The Continue button disabled by its click comes back once the run is no longer
            // paused.
            if (!r.Paused) { contBtn.Enabled = true; }
            backBtn.Visible = false;     // the tab flow has no Back button: the studybar's Steps tab is the way (A339 2.1)
            // Close shows only when no other action ends the page: no live run, no result, no
            // finished mesh and no Discard.
            closeBtn.Visible = !r.Live && !hasResult && !(r.IsMesh && r.Status == "done") && !discardBtn.Visible;
            {
                string notes;
                // A transient run while solving: simulated time, the step count, the time step,
                // the start-up and stop-now lines, and how to read the chart.
                if (r.Status == "running" && r.Phase == "solving" && r.Transient && r.EndTime > 0)
                {
                    // Time steps below 1 ms are shown in µs (one decimal below 10 µs), others in
                    // ms: 2.5e-4 s → "250 µs", 4e-6 s → "4 µs", 0.0025 s → "2.5 ms".
                    notes = $"Phase: solving in time · {Fmt.Sig4(r.SimTime)} of {Fmt.Sig4(r.EndTime)} s simulated · time step {Fmt.F(r.Iteration, "N0")}"
                        + (r.StepsTotal is long steps ? " of ~" + Fmt.F(steps, "N0") : "")
                        + (r.Dt is double dt
                            ? " · Δt ≈ " + (dt < 0.001 ? Fmt.F(dt * 1e6, dt < 1e-5 ? "0.#" : "0") + " µs" : Fmt.F(dt * 1000, "0.##") + " ms") + " (the flow moves at most one cell per step)"
                            : "")
                        + (r.StartupLine != null ? "\n" + r.StartupLine : "")
                        + (r.StopNowLine != null
                            ? "\n" + (r.StopRequested ? r.StopNowLine.Replace("If you stop now:", "Stopping with:").Replace(", you can stop.", ".") : r.StopNowLine)
                            : r.GoalV.Count > 0 && r.StartupLine == null
                                ? $"\n{r.GoalLabel ?? "The key result"} now {r.GoalText(r.GoalV.Last())}; the average and its ± come after the start-up"
                                    + (r.AvgFrom is double avgAt ? " (from " + Fmt.Sig4(avgAt) + " s)." : ".")
                                : "")
                        + "\nThe chart: the residuals at the start of each time step (each step is solved to ~10⁻⁶ before the next), the key result in time; a tick per pass of the flow through the part"
                        + (r.AvgFrom.HasValue ? ", the stretch averaged for the result shaded." : ".");
                }
                else if (r.Status == "running" && r.Phase == "pictures")
                {
                    // A continued run names the run it came from and its iteration count first,
                    // then the pictures phase with how far the solver got.
                    notes = (r.PrevIt > 0
                            ? $"Continued from {(r.ContinuesRun is int cr1 ? $"run {cr1}" : "the earlier run")} ({Fmt.F(r.PrevIt, "N0")} iterations) · "
                            : "")
                        + "Phase: making the pictures and the report · the solver has finished"
                        + (r.Transient
                            ? (r.EndTime > 0 ? $" ({Fmt.Sig4(r.SimTime)} of {Fmt.Sig4(r.EndTime)} s simulated)" : "")
                            : r.Total > 0 ? $" (iteration {Fmt.F(r.Iteration, "N0")} of {Fmt.F(r.Total, "N0")})" : "")
                        + ". The result table appears here when they are done.";
                }
                else if (r.Status == "running" && r.Phase == "solving")
                {
                    // Steady solving: iteration n of total, the time estimate, and the band line
                    // unless the verdict box already speaks for it.
                    notes = (r.PrevIt > 0
                            ? $"Continuing from {(r.ContinuesRun is int cr2 ? $"run {cr2}" : "the earlier run")} ({Fmt.F(r.PrevIt, "N0")} iterations) · "
                            : "")
                        + "Phase: solving · iteration " + Fmt.F(r.Iteration, "N0") + " of " + Fmt.F(r.Total, "N0")
                        + (r.EtaS.HasValue ? " · " + r.EtaWords(r.EtaS.Value) : "")
                        + (r.BandLine != null && !verdictBox.Visible ? "\n" + r.BandLine : "")
                        + "\nChart: how the solution settles. Flat and below 10⁻⁴ = converged; flat at 10⁻³ to 10⁻² = part of the flow not converged, but the key result can still be steady (its band shows it).";
                }
                else if (r.Status == "running" && r.Phase == "meshing")
                {
                    // Meshing names its four steps in order.
                    notes = "Meshing in four steps: filling the fluid region with cells → fitting the cells near the part's surface → thin flat cells stacked on the walls → checking the mesh.";
                }
                else if (r.Status == "running")
                {
                    // Any other running phase, or "starting" when there is none yet.
                    notes = "Phase: " + (r.Phase ?? "starting");
                }
                else
                {
                    // A failed run explains itself from job.json; any other ended status has no
                    // notes.
                    notes = r.Status == "failed" ? FailureText(r.Folder) : "";
                }
                detail.Text = notes;
                chart.Unit = r.GoalUnit;
                // Only a steady run draws a stop band; 0 turns it off.
                chart.Tol = r.Transient ? 0.0 : (r.StopTol ?? 0.0);
                // Time on the x axis needs residual times and iterations of equal length with at
                // least two points, and matching goal times.
                bool tr = r.Transient && r.ResT.Count == r.ResIt.Count && r.ResT.Count > 1 && r.GoalT.Count == r.GoalIt.Count;
                chart.XLabel = tr
                    ? "simulated time [s]" : (r.Transient ? "time step" : null);
                chart.Transient = r.Transient;
                chart.TPass = tr ? r.TPass : null;       // a tick per pass of the flow
                chart.AvgFrom = tr ? r.AvgFrom : null;
                chart.MeanNow = r.Transient ? r.TMean : null;     // A313 red rule
                // Without its own end of the start-up, the chart takes two passes of the flow: a
                // 0.05 s pass gives 0.1 s.
                chart.StartupEnd = tr ? (r.StartupEnd ?? (r.TPass != null ? (double?)(2 * r.TPass.Value) : null)) : null;
                // Final lets the chart draw the result line instead of the current value.
                chart.Final = !r.Live && (r.Status == "done" || r.Status == "stopped");
                // A finished steady run's result from SoloResultValue.OfRun.
                chart.Result = chart.Final && !r.Transient
                    ? SoloResultValue.OfRun(r.Folder, r.GoalName) : null;     // A415
                // In time mode the earlier run is cleared by passing null; otherwise its curves
                // are drawn faint in front of this run's.
                chart.SetEarlier(tr ? null : r.PrevResIt, r.PrevResP, r.PrevResU, r.PrevGoalIt, r.PrevGoalV, r.PrevResMore, r.PrevIt,
                    r.ContinuesRun is int pc ? $"run {pc}" : "earlier run");
                // Time mode plots against simulated time, otherwise against iterations; the "T
                // hot" goal gets a readable name.
                chart.Set(tr ? r.ResT : r.ResIt, r.ResP, r.ResU, r.GoalName == "T hot" ? "Hottest rise above the room" : r.GoalName, tr ? r.GoalT : r.GoalIt, r.GoalV, r.ResMore);
                stopBtn.Visible = r.Live;
                // A queued run gets a request file too, so its stop button works now; the button says Stopping…
                // rather than promising (A337)
                stopBtn.Enabled = !r.StopRequested && !(r.CancelRequested && r.Status == "queued");
                // The label follows the run: cancel meshing, cancel a queued run, Stopping… once
                // requested, else Stop run.
                stopBtn.Text = r.IsMesh ? "Cancel meshing" : r.Status == "queued" ? "Cancel run" : r.StopRequested ? "Stopping…" : "Stop run";
                // The verdict box carries its own stop and show buttons, so the row's ones hide
                // while it shows.
                if (verdictBox.Visible)
                {
                    // A verdict already offers its answers in the box (A362).
                    stopBtn.Visible = false;
                    goodBtn.Visible = false;
                }
                // Enabled once post-processing has written summary.json.
                resultsBtn.Enabled = File.Exists(SoloRunCopies.Res(r.Folder, "summary.json"));   // the results file, once the post-processing has written it
                string rfPath = RunFolderOf(r);
                // Enabled only when the run folder holds more than one entry.
                folderBtn.Enabled = rfPath != null && Directory.Exists(rfPath) && Directory.GetFileSystemEntries(rfPath).Length > 1;   // only once there is something to open
                supportLink.Visible = false;   // A381
                // FitChart runs before Fit so the window's height includes the chart's new height.
                FitChart();
                Fit();
                // The key changes with folder, status or stage; each change scrolls to the top
                // once.
                ScrollTop(r.Folder + "|" + r.Status + "|" + r.Stage);   // A411: a run's page opens on the content, not scrolled to the bottom
            }
        }

        // A411: the page scrolls to the top once per run, status and stage.
        void ScrollTop(string key)
        {
            // The same key as last time, or no page yet: nothing to do.
            if (key == topFor || grid == null)
            {
                return;
            }
            topFor = key;
            try
            {
                // The scroll position is set only when the page is not already at the top.
                if (grid.VerticalScroll.Value != 0)
                {
                    grid.AutoScrollPosition = new Point(0, 0);
                }
            }
            catch { }
        }

        // A page that does not jump to the control that gets the focus.
        sealed class TopScroll : TableLayoutPanel {
            /// <summary>
            /// Returning the current display origin means focusing a child keeps the scroll
            /// position as it is.
            /// </summary>
            protected override Point ScrollToControl(Control activeControl) { return DisplayRectangle.Location; }
        }

        // The residual words: one definition per surface (SoloOneSource.ResidualWordsOf, A416).
        static string ResidualText(string folder)
        {
            try
            {
                // Any read or parse error, or a missing convergence block, gives null and so no
                // tooltip.
                using (var doc = JsonDocument.Parse(RunState.ReadShared(SoloRunCopies.Res(folder, "summary.json"))))
                {
                    return SoloOneSource.ResidualWordsOf(doc.RootElement.GetProperty("convergence"));
                }
            }
            catch
            {
                return null;
            }
        }

        // The chart room: the height the chart should take so the window still shows everything (A326): the work
        // area less every other row's height.
        void FitChart()
        {
            try
            {
                // Only a shown chart on a built page in a form is sized.
                Form fm = ui?.FindForm();
                if (fm == null || grid == null || chart == null || !chart.Visible) { return; }
                Rectangle wa = Ui.WorkArea(fm);
                // The room starts at the work area's top edge.
                int avail = wa.Top;
                Form ret = Finder.Current;   // a panel at the top of the same screen: the window stays under it
                // A panel from Finder.Current that overlaps horizontally and lies in the top third
                // of the screen pushes the top down to its bottom plus Ui.Px(6).
                if (ret != null && ret != fm && ret.Bounds.Bottom > avail
                    && ret.Bounds.Top < wa.Top + wa.Height / 3 && ret.Bounds.Left < fm.Right && ret.Bounds.Right > fm.Left)
                {
                    avail = ret.Bounds.Bottom + Ui.Px(6);
                }
                // At most the work area height less Ui.Px(40); e.g. a 1000 px high work area with
                // nothing above gives 960.
                int fullReserve = Math.Min(wa.Height - Ui.Px(40), wa.Bottom - avail);
                // frame is everything of the form outside the grid's client area: title bar, head,
                // button row and padding.
                int frame = fm.Height - grid.ClientSize.Height;
                // others sums every other visible row with its margins, the chart's margins and a
                // small gap; with frame 200 and others 300, room is 960 − 200 − 300 = 460.
                int others = grid.Padding.Vertical + grid.Controls.Cast<Control>().Where(c => c != chart && c.Visible)
                    .Sum(c => c.Height + c.Margin.Vertical) + chart.Margin.Vertical + Ui.Px(6);
                int room = fullReserve - frame - others;
                // A fully shown window keeps its size, so the chart may not grow past what the
                // grid has now.
                if (fm.Visible && fm.Opacity >= 1.0)
                {
                    room = Math.Min(room, grid.ClientSize.Height - others);
                }
                // After a drag the chart takes exactly the grid's leftover height.
                if (userSized)
                {
                    room = grid.ClientSize.Height - others;   // the user's drag size: the chart keeps the room the window has
                }
                // At least Ui.Px(140); without a drag, the default height plus SoloRunFit.Reserve
                // up to the room: room 460 with no reserve gives 230.
                int want = Math.Max(Ui.Px(140), userSized ? room : Math.Min(Ui.Px(230) + SoloRunFit.Reserve(last, new Control[] { verdictBox, resTable, convLabel }), room));
                // A change of 2 px or less is ignored so the layout does not flicker.
                if (Math.Abs(chart.Height - want) > 2) { chart.Height = want; chart.Invalidate(); }
            }
            catch { }
        }

        // The window's height to its content, while it is not yet shown.
        void Fit()
        {
            try
            {
                Form fm = ui?.FindForm();
                // A maximised or minimised form, or no page, is left alone.
                if (fm == null || fm.WindowState != FormWindowState.Normal || grid == null)
                {
                    return;
                }
                // A fully shown window keeps the size the user sees; only the hidden-first show is
                // fitted.
                if (fm.Visible && fm.Opacity >= 1.0)
                {
                    return;
                }
                ui.PerformLayout();
                // The grid's preferred height at the page width, plus the page padding, the form's
                // frame, a small gap and every visible sibling docked top or bottom (the head and
                // the button row).
                int want = grid.GetPreferredSize(new Size(ui.ClientSize.Width - ui.Padding.Horizontal, 0)).Height
                    + ui.Padding.Vertical + (fm.Height - fm.ClientSize.Height) + Ui.Px(6)
                    + ui.Controls.Cast<Control>().Where(c => c != grid && c.Visible && (c.Dock == DockStyle.Bottom || c.Dock == DockStyle.Top))
                        .Sum(c => c.Height);
                // The same reserve as FitChart, for the rows that appear later in the run.
                want += SoloRunFit.Reserve(last, new Control[] { verdictBox, resTable, convLabel });
                // Clamped between the form's minimum height and the work area less Ui.Px(40).
                want = Math.Max(fm.MinimumSize.Height, Math.Min(want, Ui.WorkArea(fm).Height - Ui.Px(40)));
                // Changes of Ui.Px(8) or less are skipped so small text changes do not resize the
                // window.
                if (Math.Abs(fm.Height - want) > Ui.Px(8))
                {
                    fm.Height = want;
                }
                Ui.KeepOnScreen(fm);
            }
            catch { }
        }

        // A run folder's name "study yyyy-MM-dd HHmm" as "study · d MMM HH:mm".
        public static string Pretty(string name)
        {
            // The lazy first group takes the study name; the rest must be the date and a
            // four-digit time at the very end, else the name is returned as it is.
            Match m = Regex.Match(name ?? "", @"^(.*?) (\d{4})-(\d{2})-(\d{2}) (\d{2})(\d{2})$");
            if (!m.Success)
            {
                return name;
            }
            try
            {
                // A date or time out of range throws and returns the name unchanged; a valid one
                // becomes "name · d MMM HH:mm" in invariant culture, passed through
                // SoloRunName.InName.
                var when = new DateTime(int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value),
                    int.Parse(m.Groups[5].Value), int.Parse(m.Groups[6].Value), 0);
                return SoloRunName.InName(m.Groups[1].Value + " · " + when.ToString("d MMM HH:mm", CultureInfo.InvariantCulture));
            }
            catch
            {
                return name;
            }
        }

        // A failed run's why and fix, from its job.json.
        static string FailureText(string folder)
        {
            try
            {
                // Any read or parse failure gives the fixed sentence in the catch instead.
                using (var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder ?? "", "job.json"))))
                {
                    JsonElement root = doc.RootElement;
                    string S(string key)
                    {
                        if (!root.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String)
                        {
                            return null;
                        }
                        return v.GetString();
                    }
                    (string why, string fix) = SoloFailure.Hint(folder, S("error"), S("why"), S("fix"));
                    // The why falls back to SoloEngineWords on the error, then "unknown"; the fix
                    // falls back to the general advice.
                    return "Why: " + (why ?? SoloEngineWords.Say(S("error")) ?? "unknown")
                        + "\nFix: " + (fix ?? "check the study's set-up (steps 1 to 4), then run it again; run.log in the run's folder says where it stopped");
                }
            }
            catch
            {
                return "The run failed; its job.json could not be read.";
            }
        }

        // The run's stages as dots joined by lines, each with its name; the font shrinks until they fit.
        sealed class Stages : Panel
        {
            /// <summary>
            /// Set by Update before painting; Mesh picks the stage list and the others mark
            /// waiting, blinking, a stop in solving and an unsettled result.
            /// </summary>
            public bool Mesh;
            public bool Waiting;
            public bool Blink;
            public bool StoppedSolving;
            public bool Unsettled;
            (string, string)[] All { get { return Mesh ? MeshStages : RunStages; } }
            /// <summary>
            /// The stage key and status last passed to Set; a stage not in the list paints every
            /// dot silver.
            /// </summary>
            string stage = "sent";
            string status = "none";

            public Stages()
            {
                // Double buffering avoids flicker when the blink repaints every tick.
                DoubleBuffered = true;
            }

            public void Set(string st, string stat)
            {
                // Repaints only when stage or status changed.
                if (st != stage || stat != status)
                {
                    stage = st;
                    status = stat;
                    Invalidate();
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float size = 8f;
                float gap = 12f;
                Font font = null;
                // Tries font sizes from 8 down to 6 in halves; if none fits, the size-6 font made
                // on the last pass stays in use.
                for (; size >= 6f; size -= 0.5f)
                {
                    font?.Dispose();
                    font = new Font("Segoe UI", size);
                    float dot = Height * 0.18f;
                    float need = 0f;
                    foreach (var st in All)
                    {
                        // Each stage takes its dot, a 3 px gap, its name and 4 px; e.g. 26 px high
                        // gives a dot radius of about 4.7 px.
                        need += 2f * dot + 3f + TextRenderer.MeasureText(g, st.Item2, font).Width + 4f;
                    }
                    // Below 7.5 pt the links shrink from 12 to 6 px so the stages fit sooner.
                    gap = size < 7.5f ? 6 : 12;
                    if (need + gap * (All.Length - 1) <= Width - 2)
                    {
                        break;
                    }
                }
                // The chosen font is disposed after painting; the ones tried before were disposed
                // in the loop.
                using (font)
                {
                    int active = Array.FindIndex(All, a => a.Item1 == stage);
                    // An ended run paints its active stage in the ended colour instead of the
                    // active one.
                    bool ended = status == "stopped" || status == "failed" || status == "cancelled";
                    float x = 0f;
                    float h = Height;
                    for (int i = 0; i < All.Length; i++)
                    {
                        string name = All[i].Item2;
                        Size ts = TextRenderer.MeasureText(g, name, font);
                        // Stages before the active one, or all of them once done, take the done
                        // colour; the active one the active or ended colour; later ones stay
                        // silver.
                        Color c = active < 0 ? Color.Silver
                            : i < active || status == "done" ? Color.FromArgb(67, 160, 71)
                            : i == active ? (ended ? Color.FromArgb(217, 59, 59) : Color.FromArgb(30, 136, 229))
                            : Color.Silver;
                        // The solving dot turns orange once the run is at or past solving with
                        // StoppedSolving set.
                        if (StoppedSolving && All[i].Item1 == "solving" && active >= i)
                        {
                            c = Color.FromArgb(245, 158, 11);
                        }
                        // An unsettled finished run turns only its last dot orange.
                        if (Unsettled && status == "done" && All[i].Item1 == "done")
                        {
                            c = Color.FromArgb(245, 158, 11);
                        }
                        float dot = h * 0.18f;
                        float mid = h / 2f;
                        using (var brush = new SolidBrush(c))
                        {
                            // While waiting, the active dot alternates between a ring and a filled
                            // dot with each blink.
                            if (i == active && Waiting && Blink)
                            {
                                using (var ring = new Pen(c, 1.5f))
                                {
                                    g.DrawEllipse(ring, x + 0.75f, mid - dot + 0.75f, 2f * dot - 1.5f, 2f * dot - 1.5f);
                                }
                            }
                            else
                            {
                                g.FillEllipse(brush, x, mid - dot, 2f * dot, 2f * dot);
                            }
                        }
                        // The name sits right of its dot, vertically centred; the active stage's
                        // name is black, the others grey.
                        TextRenderer.DrawText(g, name, font, new Point((int)(x + 2f * dot + 3f), (int)(mid - ts.Height / 2f)), i == active ? Color.Black : Color.Gray);
                        // x moves by the same width the fitting loop measured, so the row ends
                        // within the panel.
                        x += 2f * dot + 3f + ts.Width + 4f;
                        if (i < All.Length - 1)
                        {
                            using (var link = new Pen(Color.Gainsboro))
                            {
                                g.DrawLine(link, x, mid, x + gap - 4f, mid);
                                x += gap;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Stage keys and names; the keys match RunState's stage and phase keys used by Update.
            /// </summary>
            static readonly (string, string)[] RunStages =
            {
                ("sent", "Queued"), ("desk", "Started"), ("meshing", "Meshing"), ("solving", "Solving"), ("pictures", "Results"), ("done", "Done")
            };
            static readonly (string, string)[] MeshStages =
            {
                ("sent", "Queued"), ("desk", "Started"), ("meshing", "Meshing"), ("quality", "Quality check"), ("done", "Done")
            };
        }

        // The residuals on a log scale (1 .. 1e-6) and the key result on its own right-hand scale; an earlier run
        // this one continues is drawn faint before it.
        sealed class Chart : Panel
        {
            /// <summary>
            /// The goal's name, shown in the stop-band text and the legend.
            /// </summary>
            string gname;
            public bool ShowAll;
            public string Unit;
            public double Tol;
            public string XLabel;
            public bool Final;
            public double? Result;
            public bool Transient;
            public double? TPass;
            public double? AvgFrom;
            public double? MeanNow;
            public double? StartupEnd;
            /// <summary>
            /// The earlier run's last iteration, where the dashed divider is drawn; 0 when there is
            /// none.
            /// </summary>
            double prevEnd;
            string prevName;
            /// <summary>
            /// This run's iterations or times, pressure and velocity residuals, and goal positions
            /// and values.
            /// </summary>
            List<double> it = new List<double>(), p = new List<double>(), u = new List<double>(), git = new List<double>(), gv = new List<double>();
            Dictionary<string, List<double>> more = new Dictionary<string, List<double>>();            // the other residuals (A332)
            /// <summary>
            /// The earlier run's copies of the same series; emptied when there is no earlier run.
            /// </summary>
            List<double> eit = new List<double>(), ep = new List<double>(), eu = new List<double>(), egit = new List<double>(), egv = new List<double>();
            Dictionary<string, List<double>> emore = new Dictionary<string, List<double>>();

            // A light backing so a label stays readable over the lines.
            static void Backed(Graphics g, Rectangle r)
            {
                // A mostly opaque white box, 2 px wider on each side, under the text.
                using (var back = new SolidBrush(Color.FromArgb(220, 255, 255, 255)))
                {
                    g.FillRectangle(back, r.X - 2, r.Y, r.Width + 4, r.Height);
                }
            }

            public Chart()
            {
                DoubleBuffered = true;
                BackColor = Color.White;
                BorderStyle = BorderStyle.FixedSingle;
            }

            /// <summary>
            /// Keeps the caller's lists by reference and replaces null goal lists and residual maps
            /// with empty ones.
            /// </summary>
            public void Set(List<double> i, List<double> pr, List<double> ur, string goalName = null, List<double> goalIt = null, List<double> goalV = null, Dictionary<string, List<double>> others = null)
            {
                it = i;
                p = pr;
                u = ur;
                gname = goalName;
                git = goalIt ?? new List<double>();
                gv = goalV ?? new List<double>();
                more = others ?? new Dictionary<string, List<double>>();
                Invalidate();
            }

            /// <summary>
            /// An earlier run needs more than one point and an end above 0; otherwise every series
            /// is cleared and prevEnd is 0, though the name is still stored.
            /// </summary>
            public void SetEarlier(List<double> i, List<double> pr, List<double> ur, List<double> goalIt, List<double> goalV, Dictionary<string, List<double>> others, double end, string name)
            {
                bool has = i != null && i.Count > 1 && end > 0;
                eit = has ? i : new List<double>();
                ep = has ? pr : new List<double>();
                eu = has ? ur : new List<double>();
                egit = has ? goalIt ?? new List<double>() : new List<double>();
                egv = has ? goalV ?? new List<double>() : new List<double>();
                emore = has ? others ?? new Dictionary<string, List<double>>() : new Dictionary<string, List<double>>();
                prevEnd = has ? end : 0;
                prevName = name;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var gridPen = new Pen(Color.Gainsboro))
                using (var f = new Font("Segoe UI", 7.5f))
                {
                    // The widest left label, "1e-6", sets the left margin and its height the row
                    // height d.
                    Size label = TextRenderer.MeasureText(g, "1e-6", f);
                    int d = label.Height;
                    int x0 = label.Width + 4;
                    // The top leaves a row for the legend and, with ShowAll, another for the
                    // residual key.
                    int y0 = d + d / 2 + 6 + (ShowAll ? d + 2 : 0);
                    int w = Width - x0 - d;
                    int h = Height - y0 - 2 * d - 4;
                    // Under 20 px either way there is no room to plot.
                    if (w < 20 || h < 20)
                    {
                        return;
                    }
                    // Seven gridlines, one per decade from 1 at the top to 1e-6 at the bottom.
                    for (int s = 0; s <= 6; s++)
                    {
                        float y = y0 + h * s / 6f;
                        g.DrawLine(gridPen, x0, y, x0 + w, y);
                        string decade = s == 0 ? "1" : $"1e-{s}";
                        Size ds = TextRenderer.MeasureText(g, decade, f);
                        TextRenderer.DrawText(g, decade, f, new Point(x0 - 3 - ds.Width, (int)(y - d / 2f)), Color.Gray);
                    }
                    using (var axis = new Pen(Color.Silver))
                    {
                        g.DrawLine(axis, x0, y0, x0, y0 + h);
                        g.DrawLine(axis, x0, y0 + h, x0 + w, y0 + h);
                    }
                    // An earlier run alone is enough to draw, with this run's curves still to
                    // come.
                    bool earlier = eit.Count > 1;
                    if (it.Count < 2 && !earlier)
                    {
                        TextRenderer.DrawText(g, "Residuals appear when the solver starts.", f, new Point(x0 + 6, y0 + h / 2 - d / 2), Color.Gray);
                        return;
                    }
                    // Time mode is set by the x label Update chose for aligned time data.
                    bool inTime = Transient && XLabel != null && XLabel.StartsWith("simulated");
                    // In time mode the axis spans this run's times; otherwise it spans at least 1
                    // and reaches the highest of this run's iterations, the earlier run's and its
                    // end, so both runs share one axis.
                    double imax = inTime
                        ? Math.Max(1e-12, it.Max())
                        : Math.Max(1d, Math.Max(it.Count > 0 ? it.Max() : 0d, earlier ? Math.Max(eit.Max(), prevEnd) : 0d));
                    // Three ticks at 0, the middle and the end; in iteration mode the middle is
                    // rounded: 1501 gives 750 (Math.Round rounds .5 to even).
                    foreach (double tick in new double[] { 0d, inTime ? imax / 2d : Math.Round(imax / 2d), imax })
                    {
                        float tickX = x0 + (float)(w * tick / imax);
                        string tickText = inTime
                            ? Fmt.Sig4(double.Parse(tick.ToString("G3", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
                            : Fmt.F(tick, "N0");
                        Size tickSize = TextRenderer.MeasureText(g, tickText, f);
                        g.DrawLine(Pens.Silver, tickX, (float)(y0 + h), tickX, (float)(y0 + h + 3));
                        // Tick labels are kept inside the panel at both edges.
                        TextRenderer.DrawText(g, tickText, f,
                            new Point((int)Math.Min(Math.Max(tickX - tickSize.Width / 2f, 0f), (float)(Width - tickSize.Width - 2)), y0 + h + 3), Color.Gray);
                    }
                    string xText = XLabel ?? "iteration";
                    Size xSize = TextRenderer.MeasureText(g, xText, f);
                    TextRenderer.DrawText(g, xText, f, new Point(x0 + (w - xSize.Width) / 2, y0 + h + 3 + d), Color.DimGray);
                    // A scale factor from Ui.Px for line widths.
                    float S = Ui.Px(100) / 100f;

                    // One residual series on the log scale; a NaN breaks the line.
                    void Line(List<double> v, Color c, float width = 0f, List<double> xsOf = null)
                    {
                        // Default width is 2 px times the scale; x values come from the given list
                        // or this run's iterations.
                        float lineWidth = width > 0f ? width : 2f * S;
                        List<double> xv = xsOf ?? it;
                        var pts = new List<PointF>();
                        void Flush()
                        {
                            if (pts.Count > 1)
                            {
                                using (var pen = new Pen(c, lineWidth))
                                {
                                    g.DrawLines(pen, pts.ToArray());
                                }
                            }
                            pts.Clear();
                        }
                        // Pairs only as many points as both lists have.
                        for (int i = 0; i < Math.Min(xv.Count, v.Count); i++)
                        {
                            if (double.IsNaN(v[i]))
                            {
                                Flush();
                            }
                            else
                            {
                                // log10 is clamped to [−6, 0]: 1e-3 plots halfway down, 3e-4 about
                                // 59 % down, and anything at or below 1e-6 at the bottom.
                                double lg = Math.Max(-6d, Math.Min(0d, Math.Log10(Math.Max(1e-12, v[i]))));
                                pts.Add(new PointF(x0 + (float)(w * xv[i] / imax), y0 + (float)(h * -lg / 6d)));
                            }
                        }
                        Flush();
                    }

                    // The extra residuals, drawn faint for the earlier run and stronger for this
                    // one.
                    if (ShowAll)
                    {
                        var all = new (string key, Color colour, string text)[]
                        {
                            ("Ux", Color.FromArgb(156, 204, 101), "Ux"),
                            ("Uy", Color.FromArgb(38, 166, 154), "Uy"),
                            ("Uz", Color.FromArgb(126, 87, 194), "Uz"),
                            ("k", Color.FromArgb(239, 108, 0), "k (turbulence)"),
                            ("omega", Color.FromArgb(141, 110, 99), "ω (turbulence)"),
                            ("cont", Color.Gray, "continuity")
                        };
                        foreach (var (key, colour, _) in all)
                        {
                            if (emore.TryGetValue(key, out var earlierSeries))
                            {
                                Line(earlierSeries, Color.FromArgb(70, colour), 1.2f * S, eit);
                            }
                        }
                        foreach (var (key, colour, _) in all)
                        {
                            if (more.TryGetValue(key, out var series))
                            {
                                // NaN becomes 1e-12, which clamps to the bottom line, so these
                                // series are not broken by gaps.
                                Line(series.Select(x => double.IsNaN(x) ? 1e-12 : x).ToList(), Color.FromArgb(215, colour), 1.5f * S);
                            }
                        }
                        // The key is laid out right to left from the plot's right edge and stops
                        // when it would pass the left edge.
                        int keyX = x0 + w;
                        int keyY = d + 4;
                        foreach (var (key, colour, text) in Enumerable.Reverse(all))
                        {
                            if (!more.ContainsKey(key))
                            {
                                continue;
                            }
                            int textW = TextRenderer.MeasureText(g, text, f).Width;
                            keyX -= textW + d + 10;
                            if (keyX < 2)
                            {
                                break;
                            }
                            using (var pen = new Pen(colour, 2.5f * S))
                            {
                                g.DrawLine(pen, keyX + 2, keyY + d / 2, keyX + d, keyY + d / 2);
                            }
                            TextRenderer.DrawText(g, text, f, new Point(keyX + d + 4, keyY), Color.DimGray);
                        }
                    }
                    // A dashed mark at the end of the start-up, drawn only inside the axis; the
                    // start-up label is always drawn.
                    if (inTime && StartupEnd is double startupEnd)
                    {
                        float sx = x0 + (float)(w * Math.Min(startupEnd, imax) / imax);
                        using (var pen = new Pen(Color.FromArgb(176, 190, 197), 1f) { DashStyle = DashStyle.Dash })
                        {
                            if (startupEnd < imax)
                            {
                                g.DrawLine(pen, sx, (float)y0, sx, (float)(y0 + h));
                            }
                        }
                        TextRenderer.DrawText(g, "start-up (not averaged)", f, new Point(x0 + 4, y0 + h - d - 2), Color.FromArgb(138, 148, 163));
                    }
                    // The averaged stretch is shaded from its start to the right edge.
                    if (inTime && AvgFrom is double avgFrom && avgFrom < imax)
                    {
                        float ax = x0 + (float)(w * avgFrom / imax);
                        using (var shade = new SolidBrush(Color.FromArgb(22, 30, 136, 229)))
                        {
                            g.FillRectangle(shade, ax, (float)y0, x0 + w - ax, (float)h);
                        }
                        TextRenderer.DrawText(g, "averaged for the result (from " + Fmt.Sig4(avgFrom) + " s)", f, new Point((int)ax + 3, y0 + h - d - 2), Color.FromArgb(30, 96, 165));
                    }
                    // Pass ticks are drawn only when fewer than 200 fit on the axis.
                    if (inTime && TPass is double pass && pass > 0 && imax / pass < 200)
                    {
                        using (var pen = new Pen(Color.FromArgb(176, 190, 197), 1f) { DashStyle = DashStyle.Dot })
                        {
                            for (double t = pass; t < imax; t += pass)
                            {
                                float px = x0 + (float)(w * t / imax);
                                g.DrawLine(pen, px, (float)(y0 + h - Ui.Px(8)), px, (float)(y0 + h));
                            }
                        }
                    }
                    Rectangle convergedR = Rectangle.Empty;
                    // Steady runs get the dashed converged line at 4/6 of the height, which is
                    // 1e-4 on this scale.
                    if (!Transient)
                    {
                        float cy = y0 + h * 4 / 6f;
                        using (var pen = new Pen(Color.FromArgb(46, 125, 50), 1f) { DashStyle = DashStyle.Dash })
                        {
                            g.DrawLine(pen, (float)(x0 + 1), cy, (float)(x0 + w), cy);
                            convergedR = new Rectangle(new Point(x0 + 4, (int)cy + 1), TextRenderer.MeasureText(g, "converged below", f));
                            TextRenderer.DrawText(g, "converged below", f, convergedR.Location, Color.FromArgb(46, 125, 50));
                        }
                    }
                    // The earlier run's pressure and velocity residuals, faint, and a dashed
                    // divider at its end.
                    if (earlier)
                    {
                        Line(ep, Color.FromArgb(80, 21, 101, 192), 1.5f * S, eit);
                        Line(eu, Color.FromArgb(80, 46, 125, 50), 1.5f * S, eit);
                        float ex = x0 + (float)(w * Math.Min(prevEnd, imax) / imax);
                        using (var pen = new Pen(Color.FromArgb(144, 164, 174), 1f) { DashStyle = DashStyle.Dash })
                        {
                            g.DrawLine(pen, ex, (float)y0, ex, (float)(y0 + h));
                        }
                        string before = prevName ?? "earlier run";
                        string thisRun = it.Count < 2 ? "this run: residuals appear when the solver starts" : "this run";
                        Size beforeSize = TextRenderer.MeasureText(g, before, f);
                        int labelY = y0 + h - d - 2;
                        // Each label is drawn only where it fits beside the divider.
                        if (ex - x0 > beforeSize.Width + 6)
                        {
                            TextRenderer.DrawText(g, before, f, new Point((int)ex - beforeSize.Width - 3, labelY), Color.FromArgb(144, 164, 174));
                        }
                        if (x0 + w - ex > TextRenderer.MeasureText(g, thisRun, f).Width + 6)
                        {
                            TextRenderer.DrawText(g, thisRun, f, new Point((int)ex + 3, labelY), Color.DimGray);
                        }
                        else if (it.Count < 2)
                        {
                            TextRenderer.DrawText(g, "This run's residuals appear when the solver starts.", f, new Point(x0 + 6, y0 + d / 2), Color.Gray);
                        }
                    }
                    Line(p, Color.FromArgb(21, 101, 192));
                    Line(u, Color.FromArgb(46, 125, 50));
                    // The earlier goal values join this run's until this run has 30 points or the
                    // earlier run has at most one; that series also sets the goal scale.
                    IEnumerable<double> goalSeq = egv.Count <= 1 || gv.Count >= 30 ? (gv.Count > 1 ? gv : egv) : egv.Concat(gv);
                    List<double> goal = goalSeq.Where(x => !double.IsNaN(x)).ToList();
                    if (goal.Count > 1)
                    {
                        // The scale ignores the first third, where the start-up swings.
                        List<double> tail = goal.Skip(goal.Count / 3).ToList();
                        double mid = (tail.Min() + tail.Max()) / 2d;
                        // The half range is 60 % of the tail's spread, at least 10 % of its middle
                        // and at least 1e-6: a tail from 98 to 102 gives mid 100, half 10, so the
                        // scale runs from 90 to 110.
                        double half = Math.Max(Math.Max(1e-6, (tail.Max() - tail.Min()) * 0.6), 0.1 * Math.Abs(mid));
                        double lo = mid - half;
                        double hi = mid + half;
                        float GoalY(double v) => y0 + (float)(h * (hi - v) / (hi - lo));
                        string unit = string.IsNullOrEmpty(Unit) ? "" : " " + Unit;
                        // recent is the mean of the last quarter of the goal series.
                        double recent = goal.Skip(goal.Count * 3 / 4).ToList().Average();
                        Action bandLabel = null;
                        // The stop band is recent ± Tol, clipped to the plot: recent 100 with Tol
                        // 0.01 shades 99 to 101.
                        if (Tol > 0)
                        {
                            float top = Math.Max((float)y0, GoalY(recent * (1d + Tol)));
                            float bottom = Math.Min((float)(y0 + h), GoalY(recent * (1d - Tol)));
                            if (bottom > top)
                            {
                                using (var shade = new SolidBrush(Color.FromArgb(28, 229, 57, 53)))
                                {
                                    g.FillRectangle(shade, (float)(x0 + 1), top, (float)(w - 1), bottom - top);
                                }
                            }
                            string bandText = $"stop band: {gname ?? "key result"} ±{Fmt.F(Tol * 100d, "0.#")} % (red line, right scale)";
                            Rectangle bandR = new Rectangle(new Point(x0 + 4, Math.Max(y0 + 1, (int)top - d - 1)), TextRenderer.MeasureText(g, bandText, f));
                            // When the band text would sit on the converged label's row,
                            // SoloChart.Apart moves it.
                            if (SoloChart.SameRow(bandR, convergedR, Ui.Px(4)))
                            {
                                bandR = SoloChart.Apart(bandR, convergedR, Ui.Px(4), x0 + 4, y0 + 1, y0 + h);
                            }
                            // The band label is drawn later, after the goal line, so it stays on
                            // top.
                            bandLabel = () =>
                            {
                                Backed(g, bandR);
                                TextRenderer.DrawText(g, bandText, f, bandR.Location, Color.FromArgb(198, 40, 40));
                            };
                        }
                        if (egv.Count > 1)
                        {
                            using (var epen = new Pen(Color.FromArgb(80, 211, 47, 47), 1.8f * S))
                            {
                                var eps = new List<PointF>();
                                void FlushEarlier()
                                {
                                    if (eps.Count > 1)
                                    {
                                        g.DrawLines(epen, eps.ToArray());
                                    }
                                    eps.Clear();
                                }
                                for (int i = 0; i < Math.Min(egit.Count, egv.Count); i++)
                                {
                                    // An earlier value outside the scale breaks its line instead
                                    // of drawing off the plot.
                                    if (double.IsNaN(egv[i]) || egv[i] < lo || egv[i] > hi)
                                    {
                                        FlushEarlier();
                                    }
                                    else
                                    {
                                        eps.Add(new PointF(x0 + (float)(w * egit[i] / imax), GoalY(egv[i])));
                                    }
                                }
                                FlushEarlier();
                            }
                        }
                        using (var gpen = new Pen(Color.FromArgb(211, 47, 47), 2.4f * S))
                        {
                            var gps = new List<PointF>();
                            void FlushGoal()
                            {
                                if (gps.Count > 1)
                                {
                                    g.DrawLines(gpen, gps.ToArray());
                                }
                                gps.Clear();
                            }
                            // The goal line skips the first tenth of its points; values outside
                            // the scale break it.
                            for (int i = gv.Count / 10; i < Math.Min(git.Count, gv.Count); i++)
                            {
                                if (gv[i] < lo || gv[i] > hi)
                                {
                                    FlushGoal();
                                }
                                else
                                {
                                    gps.Add(new PointF(x0 + (float)(w * git[i] / imax), y0 + (float)(h * (hi - gv[i]) / (hi - lo))));
                                }
                            }
                            FlushGoal();
                        }
                        // Drawn now, over the goal line.
                        bandLabel?.Invoke();
                        // The scale's top and bottom values at the right edge, to three
                        // significant figures.
                        foreach (var (val, at) in new (double, float)[] { (hi, y0 + d / 2f + 1f), (lo, y0 + h - d / 2f - 1f) })
                        {
                            string scaleText = Fmt.F(val, "G3") + unit;
                            Size scaleSize = TextRenderer.MeasureText(scaleText, f);
                            TextRenderer.DrawText(g, scaleText, f, new Point(x0 + w - scaleSize.Width - 2, (int)(at - d / 2f)), SoloChart.ScaleInk);
                        }
                        if (gv.Count > 1)
                        {
                            using (var bold = new Font(f, FontStyle.Bold))
                            {
                                double shown = gv.Last();
                                string kind = "now";
                                // A finished transient run draws its mean from the averaged
                                // stretch to the right edge.
                                if (Final && Transient && MeanNow is double meanNow && AvgFrom is double meanFrom && inTime)
                                {
                                    shown = meanNow;
                                    kind = "tmean";
                                    float fx = x0 + (float)(w * meanFrom / imax);
                                    float fy = GoalY(shown);
                                    using (var pen = new Pen(Color.FromArgb(127, 0, 0), 2.5f * S))
                                    {
                                        g.DrawLine(pen, fx, fy, (float)(x0 + w), fy);
                                    }
                                }
                                else if (Final && Result is double result)
                                {
                                    // A finished run with a result draws it across the last tenth
                                    // of the points: 500 points start at 450.
                                    int start = gv.Count - Math.Max(1, gv.Count / 10);
                                    shown = result;
                                    kind = "result";
                                    float fx = x0 + (float)(w * git[Math.Min(start, git.Count - 1)] / imax);
                                    float fy = GoalY(shown);
                                    using (var pen = new Pen(Color.FromArgb(127, 0, 0), 2.5f * S))
                                    {
                                        g.DrawLine(pen, fx, fy, (float)(x0 + w), fy);
                                    }
                                }
                                else if (Final && gv.Count > 10)
                                {
                                    // With no result and more than 10 points, the mean of the last
                                    // tenth is drawn instead.
                                    int start = gv.Count - Math.Max(1, gv.Count / 10);
                                    shown = gv.Skip(start).Average();
                                    kind = "mean";
                                    float fx = x0 + (float)(w * git[Math.Min(start, git.Count - 1)] / imax);
                                    float fy = GoalY(shown);
                                    using (var pen = new Pen(Color.FromArgb(127, 0, 0), 2.5f * S))
                                    {
                                        g.DrawLine(pen, fx, fy, (float)(x0 + w), fy);
                                    }
                                }
                                string text = kind == "tmean" ? "mean " + Fmt.Sig4(shown) + unit + " (averaged stretch)"
                                    : kind == "result" ? "result " + Fmt.Sig4(shown) + unit
                                    : kind == "mean" ? "mean " + Fmt.Sig4(shown) + unit + " (last 10 %)"
                                    : "now " + Fmt.Sig4(shown) + unit;
                                Size textSize = TextRenderer.MeasureText(text, bold);
                                // The label follows its value but stays 1.6 rows inside the plot's
                                // top and bottom.
                                float ty = Math.Max(y0 + d * 1.6f, Math.Min(y0 + h - d * 1.6f, GoalY(shown)));
                                var labelAt = new Point(x0 + w - textSize.Width - 2, (int)(ty - d - 2f));
                                Backed(g, new Rectangle(labelAt, textSize));
                                TextRenderer.DrawText(g, text, bold, labelAt, Color.FromArgb(198, 40, 40));
                            }
                        }
                    }
                    // The legend always lists pressure and velocity, plus the goal when it was
                    // drawn, laid out right to left from the plot's right edge.
                    var legend = new List<(string, Color)>
                    {
                        ("p (pressure)", Color.FromArgb(30, 136, 229)),
                        ("U (velocity)", Color.FromArgb(67, 160, 71))
                    };
                    if (goal.Count > 1)
                    {
                        legend.Add(((gname ?? "goal") + (string.IsNullOrEmpty(Unit) ? "" : " [" + Unit + "]") + " (right axis)", Color.FromArgb(229, 57, 53)));
                    }
                    int legendX = x0 + w;
                    int legendY = 2;
                    for (int i = legend.Count - 1; i >= 0; i--)
                    {
                        int textW = TextRenderer.MeasureText(g, legend[i].Item1, f).Width;
                        legendX -= textW + d + 10;
                        using (var pen = new Pen(legend[i].Item2, 2f))
                        {
                            g.DrawLine(pen, legendX + 2, legendY + d / 2, legendX + d, legendY + d / 2);
                        }
                        TextRenderer.DrawText(g, legend[i].Item1, f, new Point(legendX + d + 4, legendY), Color.DimGray);
                    }
                }
            }
        }
    }
}
