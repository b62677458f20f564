/*
 * Drives a finished results window through test hooks rather than a real screen, and reads what it
 * shows back as JSON. With swaps the UI's modal and modeless hooks for this instance's handlers,
 * runs a script, then restores the hooks and gathers failures and screen-guard violations into
 * Problems. Modal answers every dialog by logging its title and texts to Messages and clicking a
 * chosen button; askName and UseAi steer that choice. The other public methods send messages to
 * the results window's private OnViewerMessage handler by reflection, then read labels, tables,
 * lists and private fields.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// Operates the finished results window the way the screen does - buttons, menus,
/// dialogs - and reads back what is actually on it.
/// </summary>
public sealed class ResultsDrive
{
    readonly StepPartModel part;
    readonly PartDocument doc;
    /// <summary>
    /// Failure text collected by With: messages of the script's exception and every screen-guard
    /// violation. Callers check this, since With itself does not rethrow.
    /// </summary>
    public readonly List<string> Problems = new();
    /// <summary>
    /// One object per modal dialog answered by Modal, holding its title and texts; Compare,
    /// CompareLists and ForceGroup read its tail or slice it.
    /// </summary>
    public readonly JsonArray Messages = new();
    /// <summary>
    /// Modeless forms handed to Ui.TestModeless while With runs; CloseAll disposes and forgets
    /// them.
    /// </summary>
    readonly List<Form> modeless = new();
    /// <summary>
    /// When set, Modal clicks a visible "Use the AI" button first, if the dialog has one.
    /// </summary>
    public bool UseAi;
    /// <summary>
    /// Set by ForceGroup only around its handler call; Modal types it into the first text box of a
    /// dialog titled with "force on faces".
    /// </summary>
    string? askName;

    /// <summary>
    /// Private: instances come only from With, which installs the hooks this object relies on.
    /// </summary>
    ResultsDrive(StepPartModel part) { this.part = part; doc = part.Doc; }

    public static ResultsDrive With(StepPartModel part, Action<ResultsDrive> script)
    {
        var d = new ResultsDrive(part);
        // The guard is installed before any hook is swapped; its Violations are read in the
        // finally block below.
        NoScreenGuard.Install();
        // Previous hooks are kept so they are put back whether the script succeeds or throws.
        var oldModal = Ui.TestModal;
        var oldModeless = Ui.TestModeless;
        Ui.TestModal = d.Modal;
        Ui.TestModeless = f => d.modeless.Add(f);
        // For the drive's own failure types only the message is recorded; any other exception is
        // stored with its full stack text. Nothing is rethrown.
        try { script(d); }
        catch (Exception ex) { d.Problems.Add(ex is DriveFailed or ShownWithoutScreen or NotInStepPart ? ex.Message : ex.ToString()); }
        finally
        {
            Ui.TestModal = oldModal;
            Ui.TestModeless = oldModeless;
            // Violations are appended after the hooks are restored, also when the script ran
            // without an exception.
            foreach (var v in NoScreenGuard.Violations) d.Problems.Add("NOT ALLOWED ON THE DESK: " + v);
        }
        return d;
    }

    /// <summary>Closes the windows this drive left open.</summary>
    public void CloseAll()
    {
        // A failing Dispose is swallowed so the remaining forms are still disposed.
        foreach (var f in modeless) { try { if (!f.IsDisposed) f.Dispose(); } catch { } }
        modeless.Clear();
        PostWindow.CloseCurrent();
        CompareWindow.CloseCurrent();
    }

    /// <summary>
    /// Stands in for showing a dialog modally: records it, optionally types a name, clicks one
    /// visible button and returns the resulting DialogResult.
    /// </summary>
    DialogResult Modal(Form f)
    {
        Drive.Open(f);
        // Texts are captured before any typing or clicking, so Messages shows the dialog as it
        // came up.
        var texts = Drive.Texts(f).ToList();
        Messages.Add(new JsonObject { ["title"] = Drive.Title(f),
            ["texts"] = new JsonArray(texts.Select(t => (JsonNode)t).ToArray()) });
        bool asksForName = Drive.Title(f).IndexOf("force on faces", StringComparison.OrdinalIgnoreCase) >= 0;
        // Only a "force on faces" dialog gets a name, and only while ForceGroup has set askName.
        if (asksForName && askName != null)
        {
            var box = Drive.All(f).OfType<TextBox>().FirstOrDefault();
            if (box != null) { box.Text = askName; Drive.Steps.Add("typed \"" + askName + "\""); }
        }
        Button? clicked = null;
        if (UseAi)
            clicked = Drive.All(f).OfType<Button>().Where(Drive.OnScreen).FirstOrDefault(x => x.Text == "Use the AI");
        // Dialogs titled "force on faces" or "new measurement" are confirmed with OK; for example
        // a "New measurement" dialog with OK and Cancel gets OK, since the title test ignores
        // case.
        if (clicked == null && (asksForName || Drive.Title(f).IndexOf("new measurement", StringComparison.OrdinalIgnoreCase) >= 0))
            clicked = Drive.All(f).OfType<Button>().Where(Drive.OnScreen).FirstOrDefault(x => x.Text == "OK");
        // Fallbacks in order: "Fixed template only", then the first visible button, in Drive.All
        // order, whose text is Close, OK, Not now or Cancel. A dialog with none of these fails the
        // drive.
        clicked ??= Drive.All(f).OfType<Button>().Where(Drive.OnScreen).FirstOrDefault(x => x.Text == "Fixed template only")
                 ?? Drive.All(f).OfType<Button>().Where(Drive.OnScreen).FirstOrDefault(
                        x => x.Text is "Close" or "OK" or "Not now" or "Cancel")
                 ?? throw new DriveFailed("A window the results driver did not expect came up: \"" + Drive.Title(f) + "\": " + string.Join(" | ", texts));
        Drive.Click(clicked);
        Drive.Register(f);
        // The form's own result wins when the click set one; otherwise the clicked button's
        // DialogResult is returned.
        return f.DialogResult == DialogResult.None ? clicked.DialogResult : f.DialogResult;
    }

    /// <summary>Opens the results window, for the latest results or for a given job folder.</summary>
    public PostWindow? OpenResults(string? jobFolder = null)
    {
        _ = Messages.Count;
        // No job folder means the latest results; a folder opens that job's results through
        // OpenPost.
        var w = jobFolder == null ? SoloWindows.OpenResults(part, null, null, null)
                                  : SoloWindows.OpenPost(part, null, null, jobFolder);
        // Null is passed on when no window comes up; Inspect turns that into a failure.
        if (w == null) return null;
        Drive.Open(w);
        // Shown handlers are raised by hand, since the window is never really displayed.
        Drive.RaiseShown(w);
        return w;
    }

    public void PickRun(PostWindow w, int n)
    {
        var picker = Field<ComboBox>(w, "picker");
        // Matches "Run n " with the trailing space, so asking for Run 1 does not pick "Run 12 …".
        var item = picker.Items.Cast<object>().Select(x => picker.GetItemText(x))
                         .FirstOrDefault(x => x.StartsWith($"Run {n} "))
                   ?? throw new DriveFailed($"Run {n} is not in the results window's run list: {string.Join(" | ", picker.Items.Cast<object>().Select(x => picker.GetItemText(x)))}");
        Drive.Pick(picker, item);
        Drive.Pump(3);
    }

    /// <summary>
    /// Snapshots the window: run identity, header labels, the results table, all texts and the
    /// pictures on disk.
    /// </summary>
    public JsonObject Read(PostWindow w)
    {
        Drive.Pump(3);
        // headSub, changed and liveRun are reported only while visible, else null; verdictLine may
        // be missing, while the other named fields must exist or Field throws.
        var o = new JsonObject { ["title"] = Drive.Title(w),
                                 ["run"] = w.ShownRun?.Label, ["run_n"] = w.ShownRun?.N,
                                 ["job_folder"] = w.ShownRun?.JobFolder,
                                 ["run_folder"] = w.ShownRun?.RunFolder,
                                 ["results_dir"] = Studies.ResultsDir(w.ShownRun),
                                 ["runs"] = new JsonArray(Field<ComboBox>(w, "picker").Items.Cast<object>()
                                    .Select(x => (JsonNode)Field<ComboBox>(w, "picker").GetItemText(x)).ToArray()),
                                 ["head"] = Field<Label>(w, "head").Text,
                                 ["head_sub"] = Field<Label>(w, "headSub") is { Visible: true } hs ? hs.Text : null,
                                 ["verdict"] = Field<Label>(w, "verdict").Text,
                                 ["verdict_line"] = TryField<Label>(w, "verdictLine")?.Text,
                                 ["changed"] = Field<Label>(w, "changed") is { Visible: true } ch ? ch.Text : null,
                                 ["live_run"] = Field<LinkLabel>(w, "liveRun") is { Visible: true } lr ? lr.Text : null };

        // Rows are (label-column, value-column) pairs in one table, so a label
        // and its value line up down every group, and the notes - full-width
        // rows - explain a value or warn of a skip.
        var rows = new JsonArray();
        // Row 0 is skipped by starting at 1; the table is read only if the window has a resTab
        // field.
        if (TryField<TableLayoutPanel>(w, "resTab") is { } t)
            for (int r = 1; r < t.RowCount; r++)
            {
                var first = t.GetControlFromPosition(0, r) as Label;
                // A label spanning all 4 columns is a note: it attaches to the previous row only
                // if that row has no note yet, and a note before any row is dropped.
                if (first != null && t.GetColumnSpan(first) == 4)
                {
                    if (rows.Count > 0 && rows[rows.Count - 1] is JsonObject prev && prev["note"] == null)
                        prev["note"] = first.Text;
                    continue;
                }
                // A Label cell gives its text directly; any other control gives the first
                // non-empty label text inside it, skipping the "ⓘ" marker.
                string? cell(int c)
                {
                    var x = t.GetControlFromPosition(c, r);
                    if (x == null) return null;
                    return (x as Label)?.Text
                        ?? Drive.All(x).OfType<Label>().Select(l2 => l2.Text).FirstOrDefault(s => !string.IsNullOrEmpty(s) && s != "ⓘ");
                }
                var key = cell(0); var value = cell(1);
                if (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(value)) continue;
                // A value with no label is treated like a note for the row above.
                if (string.IsNullOrEmpty(key))
                {
                    if (rows.Count > 0 && rows[rows.Count - 1] is JsonObject prev1 && prev1["note"] == null)
                        prev1["note"] = value;
                    continue;
                }
                // Columns 2 and 3 give the band and the row's own note; a later full-width note
                // cannot replace a note set here.
                rows.Add(new JsonObject { ["label"] = key, ["value"] = value, ["band"] = cell(2), ["note"] = cell(3) });
            }
        o["rows"] = rows;
        o["texts"] = new JsonArray(Drive.Texts(w).Select(s => (JsonNode)s).ToArray());

        o["pictures"] = Pictures(w.ShownRun);
        return o;
    }

    /// <summary>The pictures on the window, read from the file the program
    /// wrote: the page it loaded, and the image files actually on disk.</summary>
    static JsonObject Pictures(RunInfo? r)
    {
        string dir = Studies.ResultsDir(r);
        var o = new JsonObject { ["dir"] = dir };
        // With no results folder the page path falls back to a bare relative "Results.html".
        string page = Path.Combine(dir ?? "", "Results.html");
        var shown = new JsonArray();
        if (File.Exists(page))
            foreach (Match m in Regex.Matches(File.ReadAllText(page), "src=\"([^\"]+\\.png)\""))
            {
                // Escapes such as %20 are undone and forward slashes turned to the platform's separator
                // before joining to the folder.
                string rel = System.Uri.UnescapeDataString(m.Groups[1].Value).Replace('/', Path.DirectorySeparatorChar);
                string full = Path.Combine(dir, rel);
                shown.Add(new JsonObject { ["src"] = m.Groups[1].Value, ["path"] = full,
                    ["bytes"] = File.Exists(full) ? new FileInfo(full).Length : -1L });
            }
        o["results_html"] = File.Exists(page) ? page : null;
        o["shown"] = shown;
        string folder = Path.Combine(dir ?? "", "pictures");
        // Folder listing is sorted by path and empty when the pictures folder does not exist.
        o["folder"] = new JsonArray(
            Directory.Exists(folder) ? Directory.GetFiles(folder, "*.png").OrderBy(x => x)
                .Select(p => (JsonNode)new JsonObject { ["path"] = p, ["bytes"] = new FileInfo(p).Length }).ToArray()
            : Array.Empty<JsonNode>());
        return o;
    }

    /// <summary>The results window on the latest results and its Compare…; fails when either does not open.</summary>
    public JsonArray Inspect()
    {
        // Fails the drive outright when the results window does not open.
        var w = OpenResults() ?? throw new DriveFailed("6 Post-processing did not open.");
        Drive.Register(w);
        var lists = CompareLists(w);
        // CompareLists reports a missing Compare window as a one-string list rather than throwing;
        // that string becomes the failure message here.
        if (CompareWindow.Current == null) throw new DriveFailed(lists.Count > 0 ? (string?)lists[0] ?? "" : "no Compare window");
        // Windows are closed only on success; a throw above leaves them for the caller's CloseAll.
        CloseAll();
        return lists;
    }

    /// <summary>
    /// Opens Compare as the viewer would, picks run a in the first list and run b in the second,
    /// and returns the columns and rows shown.
    /// </summary>
    public JsonObject Compare(PostWindow w, int a, int b)
    {
        // This goes through the window's own viewer message handler - the
        // message the viewer sends when Compare is pressed - and then drives
        // the dialog it raises.
        string Item(ComboBox c, int n) => c.Items.Cast<object>().Select(x => c.GetItemText(x))
            .FirstOrDefault(x => x.Contains($"Run {n} ")) ?? throw new DriveFailed($"Run {n} is not in Compare's list: {string.Join(" | ", c.Items.Cast<object>().Select(x => c.GetItemText(x)))}");
        var handler = typeof(PostWindow).GetMethod("OnViewerMessage", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new DriveFailed("the results window has no viewer message handler");
        Drive.Steps.Add("viewer: RESULT › Compare (message to the results window)");
        // The handler takes the message kind and its JSON payload, the same pair the viewer sends.
        handler.Invoke(w, new object[] { "compare", "{\"type\":\"compare\"}" });
        Drive.Pump(3);
        // The last recorded dialog, if any, is added so a message box that came up in place of the
        // window is visible in the failure.
        var cw = CompareWindow.Current ?? throw new DriveFailed("Compare… opened no window" + (Messages.Count > 0 ? ": " + Messages[Messages.Count - 1]?.ToJsonString() : ""));
        CompareWindow c = cw; Drive.Open(c); Drive.RaiseShown(c);
        // The first two visible combo boxes, in control order, are taken as the two sides.
        var lists = Drive.All(c).OfType<ComboBox>().Where(Drive.OnScreen).ToList();
        if (lists.Count < 2) throw new DriveFailed("Compare has no two run lists");
        Drive.Pick(lists[0], Item(lists[0], a));
        Drive.Pick(lists[1], Item(lists[1], b));
        Drive.Pump(3);
        // First throws when Compare has no ListView; With then records the full exception text.
        var list = Drive.All(c).OfType<ListView>().First();
        return new JsonObject { ["title"] = Drive.Title(c), ["a"] = lists[0].Text, ["b"] = lists[1].Text,
            ["columns"] = new JsonArray(list.Columns.Cast<ColumnHeader>().Select(c => (JsonNode)c.Text).ToArray()),
            ["rows"] = new JsonArray(list.Items.Cast<ListViewItem>().Select(i =>
                (JsonNode)new JsonArray(i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => (JsonNode)s.Text).ToArray())).ToArray()),
            ["texts"] = new JsonArray(Drive.Texts(c).Select(s => (JsonNode)s).ToArray()) };
    }

    /// <summary>Measure -> Through a boundary…, driven the way a person picks it.
    /// The first time the menu comes up nothing is chosen; the item is picked
    /// only if the patch is really listed.</summary>
    public JsonObject MeasureBoundary(PostWindow w, string role, TimeSpan limit)
    {
        var o = new JsonObject();
        var menus = new JsonArray();
        o["menus"] = menus;
        string? want = null;
        var oldMenu = Ui.TestMenu;
        // While want is null no item matches, so the first menu only records its items and picks
        // nothing.
        Ui.TestMenu = m =>
        {
            var all = m.Items.Cast<ToolStripItem>().ToList();
            menus.Add(new JsonArray(all.Select(i => (JsonNode)i.Text).ToArray()));
            var hit = all.FirstOrDefault(i => i.Text == want);
            if (hit != null) Drive.Steps.Add("menu: \"" + hit.Text + "\"");
            return hit;
        };
        try
        {
            var handler = typeof(PostWindow).GetMethod("OnViewerMessage", BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new DriveFailed("the results window has no viewer message handler");
            var note = Field<Label>(w, "measureNote");
            // Count of the private measured dictionary before measuring, used for new_items.
            int before = ((System.Collections.IDictionary)w.GetType()
                .GetField("measured", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(w)!).Count;
            // One stopwatch spans both waits, so limit bounds the whole call rather than each
            // wait.
            var sw = Stopwatch.StartNew();
            void opens()
            {
                Drive.Steps.Add("viewer: Measure ▾ › Through a boundary (message to the results window)");
                handler.Invoke(w, new object[] { "measure", "{\"type\":\"measure\",\"i\":0}" });
                Drive.Pump(3);
            }
            void waitLists()
            {
                // Loops while the private mBusy flag is true, ticking the run, pumping and
                // sleeping 300 ms; with a 30 s limit this is at most about 100 rounds over both
                // waits.
                while (w.GetType().GetField("mBusy", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(w) is true
                    && sw.Elapsed < limit) { SoloRun.Tick(); Drive.Pump(3); System.Threading.Thread.Sleep(300); }
                Drive.Pump(3);
            }
            opens();
            waitLists();
            o["note_after_list"] = note.Text;
            o["list_seconds"] = Math.Round(sw.Elapsed.TotalSeconds, 1);

            // If runPatches is absent or of another type the cast yields null and the call returns
            // early with patches null.
            var patches = w.GetType().GetField("runPatches", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(w)
                as List<(string kind, string section, string role)>;
            o["patches"] = patches == null ? null : new JsonArray(patches.Select(p => (JsonNode)(string)$"{p.kind} · {p.section} · {p.role}").ToArray());
            if (patches == null) return o;
            // FirstOrDefault on a value tuple gives a default whose section is null when no patch
            // has the role, which triggers the failure.
            want = patches.FirstOrDefault(p => p.role == role).section
                   ?? throw new DriveFailed("the run has no " + role + ": " + o["patches"]!.ToJsonString());
            o["picked"] = want;

            // Opened again, the menu now has a patch to pick; then the list
            // is left to settle.
            opens();
            // Extra pump before waiting, letting the second menu pick start its work.
            Drive.Pump(3);
            waitLists();
            o["seconds_waited"] = Math.Round(sw.Elapsed.TotalSeconds, 1);
            var measured = (System.Collections.IDictionary)w.GetType()
                .GetField("measured", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(w)!;
            o["note"] = note.Text;
            var items = new JsonArray(); o["measured"] = items;
            foreach (System.Collections.DictionaryEntry kv in measured)
                items.Add(JsonNode.Parse(((JsonElement)kv.Value!).GetRawText()));
            o["new_items"] = measured.Count - before;

            // What the program says of each measured item, through its own Spec.
            var specOf = typeof(PostWindow).GetMethod("Spec", BindingFlags.Static | BindingFlags.NonPublic);
            // MStore is looked up as a property first, then as a field.
            var stub = w.GetType().GetProperty("MStore", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(w)
                    ?? w.GetType().GetField("MStore", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(w);
            var items2 = stub?.GetType().GetProperty("Items")?.GetValue(stub) as System.Collections.IEnumerable
                      ?? stub?.GetType().GetField("Items")?.GetValue(stub) as System.Collections.IEnumerable;
            if (specOf != null && items2 != null)
                o["specs"] = new JsonArray(items2.Cast<object>().Select(x =>
                    (JsonNode)JsonNode.Parse(JsonSerializer.Serialize(specOf.Invoke(null, new[] { x }))))!.ToArray());

            // The result list is the first ListView with columns that has a row whose text is the
            // picked section.
            var list = Drive.All(w).OfType<ListView>().FirstOrDefault(x => x.Columns.Count > 0
                && x.Items.Cast<ListViewItem>().Any(i => i.Text == want));
            if (list != null)
                o["rows"] = new JsonArray(list.Items.Cast<ListViewItem>().Select(
                    i => (JsonNode)string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray());
            return o;
        }
        finally { Ui.TestMenu = oldMenu; }
    }

    /// <summary>The same force pick from the menu - the pick a person makes
    /// with a click and Ctrl+click - which the Measure dialog then carries.</summary>
    public JsonObject ForceGroup(PostWindow w, IList<string> faceIds, string name)
    {
        var r = new JsonObject { ["faces_picked"] = new JsonArray(faceIds.Select(x => (JsonNode)x).ToArray()) };
        // The same picks a person makes: left-click and Ctrl+click. The Measure
        // menu and its dialog then do the rest the way they always do.
        for (int i = 0; i < faceIds.Count; i++)
            Drive.Steps.Add("viewer: " + (i == 0 ? "click" : "Ctrl+click") + " face " + faceIds[i]);
        // Sets the selection directly, as the click and Ctrl+click steps logged above would.
        SoloAi.Select(doc, faceIds.Select(id => doc.FaceOf(id)));
        var handler = typeof(PostWindow).GetMethod("OnViewerMessage", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new DriveFailed("the results window has no viewer message handler");
        // Modal types this name into the force dialog; the finally block clears it so later
        // dialogs are not typed into.
        askName = name;
        // Messages from this index on are exactly the dialogs this call raised.
        int before = Messages.Count;
        Drive.Steps.Add("viewer: Measure ▾ › Force on faces (message to the results window)");
        try { handler.Invoke(w, new object[] { "measure", "{\"type\":\"measure\",\"i\":3}" }); Drive.Pump(3); }
        finally { askName = null; }
        r["note"] = Field<Label>(w, "measureNote").Text;
        // Clones are needed because each node already belongs to Messages and a JsonNode can have
        // only one parent.
        r["asked"] = new JsonArray(Messages.Skip(before).Select(m => (JsonNode)m!.DeepClone()).ToArray());
        var groups = new JsonObject();
        r["groups"] = groups;
        // Every force group in the document is listed by key with its name and face count, not
        // only the new one.
        foreach (var g in Forces.All(doc))
            groups[g.Key] = new JsonObject { ["name"] = g.Value.name, ["faces"] = g.Value.faces.Count };
        // The rows come from the first ListView with a row named like the new group.
        var list = Drive.All(w).OfType<ListView>().FirstOrDefault(x => x.Columns.Count > 0
            && x.Items.Cast<ListViewItem>().Any(i => i.Text == name));
        if (list != null)
            r["rows"] = new JsonArray(list.Items.Cast<ListViewItem>().Select(
                i => (JsonNode)string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray());
        return r;
    }

    /// <summary>Opens the window's own Compare dialog - through the window's viewer
    /// message - and reports the lists it offers.</summary>
    public JsonArray CompareLists(PostWindow w)
    {
        var handler = typeof(PostWindow).GetMethod("OnViewerMessage", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new DriveFailed("the results window has no viewer message handler");
        Drive.Steps.Add("viewer: RESULT › Compare (message to the results window)");
        handler.Invoke(w, new object[] { "compare", "{\"type\":\"compare\"}" });
        Drive.Pump(3);
        var cw = CompareWindow.Current;
        // A missing window is returned as a string entry, with the last dialog if any, so callers
        // decide whether it is a failure.
        if (cw == null)
            return new JsonArray((JsonNode)("no Compare window"
                + (Messages.Count > 0 ? ": " + Messages[Messages.Count - 1]?.ToJsonString() : "")));
        CompareWindow c = cw; Drive.Open(c); Drive.RaiseShown(c);
        return new JsonArray(Drive.All(c).OfType<ComboBox>().Where(Drive.OnScreen).Select(
            cb => (JsonNode)new JsonArray(cb.Items.Cast<object>().Select(
                x => (JsonNode)cb.GetItemText(x)).ToArray())).ToArray());
    }

    /// <summary>
    /// Like TryField, but a missing or mistyped field fails the drive with the type and field
    /// names.
    /// </summary>
    static T Field<T>(object o, string name) where T : class
        => TryField<T>(o, name) ?? throw new DriveFailed(o.GetType().Name + " has no " + name);
    /// <summary>A named field when it is there - absence is not a failure of the drive.</summary>
    static T? TryField<T>(object o, string name) where T : class
        => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(o) as T;
}
