/*
 * Wraps a part document in an application-style object model: an application with status text,
 * commands, transactions, distance measuring, interactive face selection and highlight sets, while
 * many geometry members throw NotInStepPart. Application owns the CommandManager and
 * TransactionManager, and the CommandManager creates InteractionEvents. Start makes an
 * InteractionEvents the running command, attaches its SelectEvents to the part's SelectionChanged
 * and arms an asynchronous face pick. When a pick answers, Done reports it as an OnSelect, or for
 * a multi pick as a whole selection followed by an Enter key press, and then arms the next pick. A
 * generation counter discards answers from picks that are no longer current. HighlightSet keeps a
 * static registry per document, so the viewer shows the union of the faces of every live set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Calsavel.CadShape
{
    /// <summary>
    /// Only Name holds data; reading Point or IsCoordinateSystemElement throws NotInStepPart.
    /// </summary>
    public sealed class WorkPoint
    {
        public string Name { get; set; }

        public Point Point => throw new NotInStepPart("WorkPoint.Point", null);

        public bool IsCoordinateSystemElement => throw new NotInStepPart(
            "WorkPoint.IsCoordinateSystemElement", null);
    }

    public sealed class WorkAxis
    {
        public string Name { get; set; }
        public WorkGeometryLine Line => throw new NotInStepPart("WorkAxis.Line", null);
        public bool IsCoordinateSystemElement => throw new NotInStepPart(
            "WorkAxis.IsCoordinateSystemElement", null);
    }

    public sealed class WorkGeometryPlane
    {
        public UnitVector Normal { get; }
        public Point RootPoint { get; }
    }

    public sealed class WorkGeometryLine
    {
        public UnitVector Direction { get; }
        public Point RootPoint { get; }
    }

    public sealed class EllipticalCylinder
    {
        public void GetEllipticalCylinderData(
            ref double[] basePoint, ref double[] axis, ref double[] major, out double ratio)
        {
            throw new NotInStepPart("EllipticalCylinder.GetEllipticalCylinderData", null);
        }
    }

    public sealed class Vertex
    {
        public Point Point => throw new NotInStepPart(
            "Vertex.Point", "edge end points are not a server fact yet");
    }

    public sealed class Asset
    {
        public string DisplayName => throw new NotInStepPart("Asset.DisplayName", null);
    }

    public sealed class Point2d { }

    public sealed class View { }

    public sealed class ObjectsEnumerator : Items<object>
    {
        public ObjectsEnumerator(IEnumerable<object> items) : base(items) { }
    }

    public sealed class Application
    {
        private readonly PartDocument doc;
        /// <summary>
        /// Never null: the StatusBarText setter turns null into an empty string.
        /// </summary>
        private string status = "";
        /// <summary>
        /// Created on the first read of MeasureTools and reused after that.
        /// </summary>
        private MeasureTools measure;

        internal Application(PartDocument doc)
        {
            this.doc = doc;
            CommandManager = new CommandManager(doc);
            TransactionManager = new TransactionManager();
        }

        // The command machinery: the picker hangs off InteractionEvents.
        public CommandManager CommandManager { get; }
        public TransactionManager TransactionManager { get; }

        public string StatusBarText
        {
            get { return status; }
            // Listeners get the text without the product prefix, e.g. "Calsavel: Pick a face"
            // becomes "Pick a face"; the getter keeps the full text.
            set { status = value ?? ""; StatusChanged?.Invoke(SoloText(status)); }
        }

        /// <summary>
        /// Raised on every set, even when the text has not changed, with the prefix already
        /// stripped by SoloText.
        /// </summary>
        public event Action<string> StatusChanged;

        // The window dialogs are parented to: the owner's handle, or zero when there is none.
        public int MainFrameHWND =>
            Ui.Owner is System.Windows.Forms.Control c ? (c.IsDisposed || c.Disposing ? 0 : (int)c.Handle)
            : Ui.Owner is System.Windows.Forms.IWin32Window w ? (int)w.Handle : 0;

        /// <summary>
        /// Reading these properties does not throw; each read returns a new Unanswerable that
        /// carries the member's name.
        /// </summary>
        public object ActiveView => new Unanswerable("Application.ActiveView (the camera is the viewer's)");
        public object TransientObjects => new Unanswerable("Application.TransientObjects");
        public object TransientGeometry => new Unanswerable("Application.TransientGeometry");

        public MeasureTools MeasureTools => measure ??= new MeasureTools(doc);

        public PartDocument ActiveDocument => doc;

        /// <summary>
        /// Only the first matching prefix is removed, and only once: "Calsavel · Select edges"
        /// gives "Select edges", "Calsavel: Calsavel: x" gives "Calsavel: x", and null gives "".
        /// </summary>
        internal static string SoloText(string s)
        {
            if (s == null) s = "";
            foreach (var p in new[] { "Calsavel: ", "Calsavel · " })
                if (s.StartsWith(p, StringComparison.Ordinal)) return s.Substring(p.Length);
            return s;
        }
    }

    public sealed class MeasureTools
    {
        private readonly PartDocument doc;
        internal MeasureTools(PartDocument doc) { this.doc = doc; }

        // The gap between two bodies, cm, from the engine's own measure.
        public double GetMinimumDistance(object a, object b)
        {
            // Both arguments must be SurfaceBody and the document's Part must be a StepPartModel;
            // any other combination falls through to the throw at the end.
            if (a is SurfaceBody x && b is SurfaceBody y)
            {
                if (doc.Part is StepPartModel sp)
                {
                    var gap = sp.BodyGapMm(x.Id, y.Id);
                    // BodyGapMm answers in millimetres or null, and dividing by 10 gives
                    // centimetres, so 25 mm returns 2.5. A null answer throws.
                    return gap is double v ? v / 10.0
                        : throw new NotInStepPart("MeasureTools.GetMinimumDistance",
                            "the geometry server could not measure this pair");
                }
            }
            throw new NotInStepPart("MeasureTools.GetMinimumDistance", "only between two bodies");
        }

        /// <summary>
        /// The inferred types and the context are ignored; this overload only forwards the two
        /// objects.
        /// </summary>
        public double GetMinimumDistance(object a, object b,
            InferredTypeEnum ia, InferredTypeEnum ib, ref object context) =>
            GetMinimumDistance(a, b);
    }

    public sealed class CommandManager
    {
        private readonly PartDocument doc;
        internal CommandManager(PartDocument doc) { this.doc = doc; }

        public InteractionEvents CreateInteractionEvents() => new InteractionEvents(doc);

        /// <summary>
        /// Set by InteractionEvents.Start; Stop clears it only while it still refers to that same
        /// instance.
        /// </summary>
        public InteractionEvents Running { get; internal set; }
    }

    public sealed class TransactionManager
    {
        /// <summary>
        /// The document must be a PartDocument, or the cast throws. The label loses its product
        /// prefix, and the IDisposable returned by Part.Edit becomes the transaction's scope.
        /// </summary>
        public Transaction StartTransaction(_Document doc, string label) =>
            new Transaction(((PartDocument)doc).Part.Edit(Application.SoloText(label)));
    }

    public sealed class Transaction
    {
        private IDisposable scope;
        internal Transaction(IDisposable scope) { this.scope = scope; }
        /// <summary>
        /// End and Abort both dispose the edit scope in the same way; setting it to null makes any
        /// later End or Abort a no-op.
        /// </summary>
        public void End() { scope?.Dispose(); scope = null; }
        public void Abort() { scope?.Dispose(); scope = null; }
    }

    // Interactive selection over the viewer. A second Start while a command is running
    // terminates the running one.
    public sealed class InteractionEvents
    {
        private readonly PartDocument doc;
        private bool running;
        /// <summary>
        /// The generation of the current pick; Arm, Terminate and Stop each increment it, so Done
        /// can drop answers from older picks.
        /// </summary>
        private int gen;
        /// <summary>
        /// The request of the latest Arm; Stop compares it by reference with the part's PendingPick
        /// so it cancels only its own pick.
        /// </summary>
        private PickRequest asked;
        private string status = "";
        public string Name { get; set; }

        public string StatusBarText
        {
            get { return status; }
            // The application's status bar changes only while this command runs; Start pushes the
            // stored text once when it begins.
            set { status = value ?? ""; if (running) doc.App.StatusBarText = status; }
        }

        internal InteractionEvents(PartDocument doc)
        {
            this.doc = doc;
            SelectEvents = new SelectEvents(doc, this);
            KeyboardEvents = new KeyboardEvents();
        }

        public SelectEvents SelectEvents { get; }
        public KeyboardEvents KeyboardEvents { get; }
        public event InteractionEventsSink_OnTerminateEventHandler OnTerminate;
        public bool Running => running;
        public PickRequest Request => asked;

        /// <summary>
        /// The order matters: running must be true before Attach and Arm, because Changed and Done
        /// ignore everything while it is false.
        /// </summary>
        public void Start()
        {
            var cm = doc.App.CommandManager;
            // The other command is ended through Terminate, so its OnTerminate fires; Terminate
            // does not call CancelPick.
            if (cm.Running != null && !ReferenceEquals(cm.Running, this) && cm.Running.running)
                cm.Running.Terminate();
            cm.Running = this;
            running = true;
            doc.App.StatusBarText = status;
            SelectEvents.Attach();
            Arm();
        }

        // One asked pick at a time; its answer comes back through the selection itself.
        // Filters the viewer cannot name (anything but faces) are refused at once.
        private void Arm()
        {
            // An empty filter list counts as any face. Faces only {kPartFacePlanarFilter} gives
            // PlanarOnly true, both face filters give false, and an edge filter alone throws.
            var filters = SelectEvents.Filters;
            if (filters.Count > 0 && !filters.Contains(SelectionFilterEnum.kPartFaceFilter)
                                  && !filters.Contains(SelectionFilterEnum.kPartFacePlanarFilter))
            {
                running = false;
                SelectEvents.Detach();
                throw new NotInStepPart(
                    "Picking " + string.Join(", ", filters),
                    "the viewer picks faces only; type the value instead");
            }
            // The generation is captured before the request, so its answer can later be checked
            // against gen.
            var my = ++gen;
            asked = new PickRequest {
                Prompt = Application.SoloText(status),
                Mode = "face",
                Multi = !SelectEvents.SingleSelectEnabled,
                PlanarOnly = !filters.Contains(SelectionFilterEnum.kPartFaceFilter)
                             && filters.Contains(SelectionFilterEnum.kPartFacePlanarFilter),
            };
            // With a synchronization context, such as a UI thread, Done and the events it raises
            // run on that context; without one they run on a pool thread.
            doc.Part.PickAsync(asked).ContinueWith(
                x => Done(my, x), System.Threading.SynchronizationContext.Current != null
                    ? System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext()
                    : System.Threading.Tasks.TaskScheduler.Default);
        }

        private void Done(int my, System.Threading.Tasks.Task<IReadOnlyList<string>> t)
        {
            // Drops stale or stopped answers: Arm sets gen to 3, Stop makes it 4, and a late
            // answer carrying 3 is ignored.
            if (my != gen || !running) return;
            // A cancelled or failed pick ends the command and raises OnTerminate.
            if (t.IsCanceled || t.IsFaulted) { Terminate(); return; }
            var ids = t.Result ?? Array.Empty<string>();
            if (!SelectEvents.SingleSelectEnabled)
            {
                // A multi pick: the whole selection lands, and the command moves on.
                SelectEvents.Quiet(() => doc.Part.SetSelection(ids));
                // Re-arming before the Enter key means a handler that calls Stop cancels the new
                // pending pick, which is then the one in asked.
                if (running) Arm();
                KeyboardEvents.Raise(13); // Enter: "that is all, move on"
                return;
            }
            var id = ids.FirstOrDefault();
            if (running) Arm(); // re-arm before raising
            // An empty answer raises nothing and leaves the selection unchanged; the next pick is
            // already waiting.
            if (id != null)
            {
                SelectEvents.Quiet(() => doc.Part.SetSelection(new[] { id }));
                SelectEvents.RaiseSelect(new[] { id });
            }
        }

        /// <summary>
        /// Unlike Stop, this raises OnTerminate but neither cancels the part's pending pick nor
        /// clears CommandManager.Running.
        /// </summary>
        private void Terminate()
        {
            running = false; gen++;
            SelectEvents.Detach();
            OnTerminate?.Invoke();
        }

        /// <summary>
        /// Does nothing when the command is not running, and raises no OnTerminate.
        /// </summary>
        public void Stop()
        {
            if (!running) return;
            running = false; gen++;
            SelectEvents.Detach();
            if (ReferenceEquals(doc.Part.PendingPick, asked)) doc.Part.CancelPick();
            if (ReferenceEquals(doc.App.CommandManager.Running, this))
                doc.App.CommandManager.Running = null;
        }
    }

    public sealed class SelectEvents
    {
        private readonly PartDocument doc;
        private readonly InteractionEvents ie;
        /// <summary>
        /// A counter, so nested Quiet calls stay silent until the outermost one finishes.
        /// </summary>
        private int quiet;
        private bool attached;
        /// <summary>
        /// AddSelectionFilter keeps it free of duplicates. Arm reads it on every arm, so a filter
        /// added after Start takes effect at the next re-arm.
        /// </summary>
        internal readonly List<SelectionFilterEnum> Filters = new List<SelectionFilterEnum>();
        public bool SingleSelectEnabled { get; set; } = true;

        // The last selection seen, so a change is reported as a diff:
        // OnSelect of the added faces, OnUnSelect of the removed.
        private List<string> last = new List<string>();

        internal SelectEvents(PartDocument doc, InteractionEvents ie)
        {
            this.doc = doc;
            this.ie = ie;
        }

        public bool WindowSelectEnabled { get; set; } = false;

        public event SelectEventsSink_OnSelectEventHandler OnSelect;
        public event SelectEventsSink_OnUnSelectEventHandler OnUnSelect;

        public void AddSelectionFilter(SelectionFilterEnum f) { if (!Filters.Contains(f)) Filters.Add(f); }

        /// <summary>
        /// Looks up every selected id through FaceById on each read and returns a new enumerator.
        /// </summary>
        public ObjectsEnumerator SelectedEntities =>
            new ObjectsEnumerator(doc.Part.Selection.Select(id => (object)doc.FaceById(id)));

        public void AddToSelectedEntities(object o)
        {
            // Only a Face is accepted; its id is appended to the current selection without raising
            // OnSelect.
            if (o is not Face f)
                throw new NotInStepPart("SelectEvents.AddToSelectedEntities of a " + (o?.GetType().Name ?? "null"), null);
            Quiet(() => doc.Part.SetSelection(doc.Part.Selection.Concat(new[] { f.Id })));
        }

        public void ResetSelections() => Quiet(() => doc.Part.SetSelection(Array.Empty<string>()));

        // Selection changes made by the application raise no events.
        internal void Quiet(Action a)
        {
            quiet++;
            // last is refreshed in finally, even if the action throws, so Changed never reports
            // the quiet change later as a diff.
            try { a(); } finally { quiet--; last = doc.Part.Selection.ToList(); }
        }

        internal void Attach()
        {
            if (attached) return;
            attached = true;
            // The snapshot keeps faces selected before Start from being reported as newly added.
            last = doc.Part.Selection.ToList();
            doc.Part.SelectionChanged += Changed;
        }

        internal void Detach()
        {
            if (!attached) return;
            attached = false;
            // Later changes go unobserved; the next Attach takes a fresh snapshot.
            doc.Part.SelectionChanged -= Changed;
        }

        private void Changed(object s, EventArgs e)
        {
            // For example, last [A,B] and now [B,C] raise OnSelect with C and OnUnSelect with A.
            if (quiet > 0 || !ie.Running) return;
            var now = doc.Part.Selection.ToList();
            var added = now.Except(last).ToList();
            var removed = last.Except(now).ToList();
            last = now;
            if (added.Count > 0) RaiseSelect(added);
            if (removed.Count > 0)
                OnUnSelect?.Invoke(new ObjectsEnumerator(removed.Select(id => (object)doc.FaceById(id))),
                    SelectionDeviceEnum.kGraphicsWindowSelection, null, null, null);
        }

        /// <summary>
        /// The device is always the graphics window, and the other three arguments are null.
        /// </summary>
        internal void RaiseSelect(IEnumerable<string> ids) =>
            OnSelect?.Invoke(new ObjectsEnumerator(ids.Select(id => (object)doc.FaceById(id))),
                SelectionDeviceEnum.kGraphicsWindowSelection, null, null, null);
    }

    public sealed class KeyboardEvents
    {
        public event KeyboardEventsSink_OnKeyPressEventHandler OnKeyPress;
        /// <summary>
        /// Within this code it is called only from Done, with 13, the Enter key.
        /// </summary>
        internal void Raise(int ascii) => OnKeyPress?.Invoke(ascii);
    }

    // Highlight sets over the engine's own marks: the faces of every live set on a
    // document are shown together.
    public sealed class HighlightSet
    {
        private readonly PartDocument doc;
        private readonly List<string> faces = new List<string>();
        /// <summary>
        /// Shared by all sets and guarded by its own lock. A document's entry stays in the
        /// registry, possibly as an empty list, after its last set is deleted.
        /// </summary>
        private static readonly Dictionary<PartDocument, List<HighlightSet>> live = new();

        /// <summary>
        /// The set registers itself here, so its faces count toward the shown union as soon as they
        /// are added.
        /// </summary>
        internal HighlightSet(PartDocument doc)
        {
            this.doc = doc;
            lock (live)
            {
                if (!live.TryGetValue(doc, out var l)) live[doc] = l = new List<HighlightSet>();
                l.Add(this);
            }
        }

        public object Color { get; set; }
        public IReadOnlyList<string> Faces => faces;
        public int Count => faces.Count;

        public void AddItem(object o)
        {
            // Non-faces and faces already in the set are ignored; each real addition redraws the
            // union.
            if (o is Face f && !faces.Contains(f.Id)) { faces.Add(f.Id); Push(); }
        }

        public void Clear()
        {
            // Clearing an empty set skips the redraw.
            if (faces.Count == 0) return;
            faces.Clear();
            Push();
        }

        public void Delete()
        {
            // Removing the set from the registry before Push takes its faces out of the union the
            // viewer shows.
            lock (live) if (live.TryGetValue(doc, out var l)) l.Remove(this);
            faces.Clear();
            Push();
        }

        private void Push()
        {
            List<string> all;
            // The union is built under the lock and shown outside it. Sets {F1,F2} and {F2,F3}
            // show F1, F2 and F3. If PartViews.Of returns null, nothing is shown.
            lock (live) all = live.TryGetValue(doc, out var l)
                ? l.SelectMany(h => h.faces).Distinct().ToList() : new List<string>();
            PartViews.Of(doc.Part)?.ShowSelection(all);
        }

        // The marks of every live set on this document.
        public static IReadOnlyList<string> Shown(PartDocument doc)
        {
            // Builds the same union as Push but does not send it to the viewer.
            lock (live) return live.TryGetValue(doc, out var l)
                ? l.SelectMany(h => h.faces).Distinct().ToList() : new List<string>();
        }
    }
}
