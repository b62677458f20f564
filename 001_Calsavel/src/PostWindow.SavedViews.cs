/*
 * Builds and keeps up the post window's side panel: folding sections whose open state is stored in
 * user settings, a "shown" list that mirrors the rows the 3D viewer reports and sends row actions
 * back to it by script, a bridge for the measure buttons in the viewer's toolbar, and a per-study
 * JSON file of saved views that fills the saved-views list and the report tray. The store loads
 * lazily through Store. ReadStore retries a busy file. SaveStore will not overwrite a file it
 * failed to read until it can merge with that file or has copied it aside. FillViews and FillTray
 * hold the filling flag true while they rebuild the lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Forms;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    // A folding section's header row; whether it opens is remembered per section, except for the result.
    Button SectionRow(string key, string title, bool open, Control body)
    {
        // Reading the setting is best effort, and any failure keeps the caller's value. The
        // "result" section always uses the passed value, even though OpenSection still stores a
        // state for it.
        try
        {
            // A stored "1" opens the section and any other stored value folds it. For example, a
            // stored "0" for "measure" folds that section even when the caller passed true.
            if (key != "result" && UserSettings.Load().Windows is { } saved && saved.TryGetValue("post.sec." + key, out var state))
                open = state == "1";
        }
        catch { }
        var b = new Button
        {
            AutoSize = false,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Height = Ui.Px(RowAt100),
            MinimumSize = new Size(0, Ui.Px(RowAt100)),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(29, 39, 51),
            BackColor = Color.FromArgb(238, 241, 245),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, Ui.Px(3), 0, Ui.Px(1)),
            Padding = new Padding(Ui.Px(2), 0, 0, 0),
            UseMnemonic = false,
            FlatStyle = FlatStyle.Flat
        };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(226, 232, 239);
        // The section has to be in secs before SectionTitle runs, because SectionTitle returns
        // without a word for unknown keys and the header would then stay blank. Calling this again
        // with the same key replaces the entry.
        secs[key] = new Sec { Row = b, Body = body, Title = title, Open = open };
        // The click reads secs[key].Open at click time, so the toggle stays correct after
        // OpenSection has been called from elsewhere.
        b.Click += (_, _) => Guard(() => OpenSection(key, !secs[key].Open));
        body.Visible = open;
        SectionTitle(key);
        return b;
    }

    /// <summary>
    /// Folds or opens a registered section, redraws its header and stores the choice. An unknown
    /// key does nothing. Errors from the settings are swallowed, so the visible change stays even
    /// when saving fails.
    /// </summary>
    void OpenSection(string key, bool open)
    {
        if (!secs.TryGetValue(key, out var sec)) return;
        sec.Open = open;
        sec.Body.Visible = open;
        SectionTitle(key);
        try
        {
            var settings = UserSettings.Load();
            settings.Windows ??= new Dictionary<string, string>();
            settings.Windows["post.sec." + key] = open ? "1" : "0";
            settings.Save();
        }
        catch { }
    }

    /// <summary>
    /// Builds the header from an arrow, the title and an optional count. "saved" counts views whose
    /// Kind is null, the same filter FillViews uses. "shown" counts shownRows unless meshMode is
    /// set. For example, an open "saved" section with three such views reads "▾  Saved  (3)". There
    /// is no count while store is still null.
    /// </summary>
    void SectionTitle(string key)
    {
        if (!secs.TryGetValue(key, out var sec)) return;
        string? count = key == "saved"
            ? store?.Views.Count(v => v.Kind == null).ToString()
            : key == "shown" && shownRows != null && !meshMode ? shownRows.Count.ToString() : null;
        sec.Row.Text = (sec.Open ? "▾  " : "▸  ") + sec.Title + (count != null ? "  (" + count + ")" : "");
        sec.Row.AccessibleName = sec.Title + (sec.Open ? ", open" : ", folded");
        // Only the checks section also hands its row and open state to SoloChecksRow.
        if (key == "checks") SoloChecksRow(sec.Row, sec.Open);
    }

    void SectionTitles()
    {
        // Walks a copy of the keys, so the loop doesn't depend on secs staying unchanged during
        // the calls.
        foreach (var key in secs.Keys.ToList()) SectionTitle(key);
    }

    public static string TestSections()
    {
        // Test hook: the header texts joined with " | ", or "no window" when there is no current
        // window.
        if (current != null) return string.Join(" | ", current.secs.Select(kv => kv.Value.Row.Text));
        return "no window";
    }

    // The rows of what the 3D view shows, as the viewer reports them.
    void FillShown(JsonElement m)
    {
        // Every row must carry nm, on, k, eye, x and dup; GetProperty throws if one is missing. K
        // is kept but not used here.
        var rows = new List<(string Name, bool On, string K, bool Eye, bool X, bool Dup)>();
        shownIdx.Clear();
        foreach (var r in m.GetProperty("rows").EnumerateArray())
        {
            rows.Add((r.GetProperty("nm").GetString()!, r.GetProperty("on").GetBoolean(), r.GetProperty("k").GetString()!,
                r.GetProperty("eye").GetBoolean(), r.GetProperty("x").GetBoolean(), r.GetProperty("dup").GetBoolean()));
            // shownIdx maps each display position to the viewer's index. It uses the row's "i"
            // when present and otherwise the position itself, so three rows without "i" map to 0,
            // 1, 2.
            shownIdx.Add(r.TryGetProperty("i", out var i) ? i.GetInt32() : shownIdx.Count);
        }
        bool noCut = m.TryGetProperty("noCut", out var nc) && nc.GetBoolean();
        shownRows = rows;
        // Layout is suspended while the list is torn down and rebuilt; the finally block resumes
        // it even if building throws.
        shownBody!.SuspendLayout();
        try
        {
            // A copy is iterated because Remove changes the collection.
            foreach (var old in shownBody.Controls.Cast<Control>().ToList())
            {
                shownBody.Controls.Remove(old);
                old.Dispose();
            }
            int rowH = Ui.Px(RowAt100);
            var lines = new List<Control>();
            if (noCut)
            {
                var add = new Button { Text = "No cut shown · ＋ Add a cut", Dock = DockStyle.Top, Height = rowH, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(178, 106, 0), BackColor = Color.White, AccessibleName = "Add a cut", FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
                add.FlatAppearance.BorderSize = 0;
                // Index -1 is outside shownIdx, so ShownAct passes it to the viewer unchanged.
                add.Click += (_, _) => Guard(() => ShownAct(-1, "addCut"));
                lines.Add(add);
            }
            for (int p = 0; p < rows.Count; p++)
            {
                var row = rows[p];
                string nm = row.Name;
                bool on = row.On, eye = row.Eye, x = row.X, dup = row.Dup;
                // Each click handler needs its own copy of the index. Captured directly, p would
                // be shared by every handler and read as rows.Count by the time anyone clicks.
                int k = p;
                // Builds a right-docked icon button that is hidden when its flag is false and
                // sends its action for this row.
                Button Icon(bool show, string glyph, string text, string act)
                {
                    var ib = new Button { Text = glyph, Dock = DockStyle.Right, Width = Ui.Px(24), Visible = show, Font = new Font("Segoe MDL2 Assets", 9f), ForeColor = Card.Grey, BackColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, AccessibleName = text, TabStop = false };
                    ib.FlatAppearance.BorderSize = 0;
                    tip.SetToolTip(ib, text);
                    ib.Click += (_, _) => Guard(() => ShownAct(k, act));
                    return ib;
                }
                var line = new Panel { Dock = DockStyle.Top, Height = rowH, BackColor = Color.White };
                var name = new Button { Text = nm, Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = on ? Card.Ink : Color.FromArgb(154, 165, 177), BackColor = Color.White, Cursor = Cursors.Hand, UseMnemonic = false, AccessibleName = nm, FlatStyle = FlatStyle.Flat, Padding = new Padding(0), Margin = new Padding(0) };
                name.FlatAppearance.BorderSize = 0;
                name.FlatAppearance.MouseOverBackColor = Color.FromArgb(238, 243, 249);
                if (nm == shownSel) name.BackColor = Color.FromArgb(220, 234, 248);
                // The name is stored before the action so the next FillShown highlights it. Rows
                // with equal names are highlighted together, because the match is by name.
                name.Click += (_, _) => Guard(() => { shownSel = nm; ShownAct(k, "open"); });
                tip.SetToolTip(name, nm + (on ? "" : " (hidden)") + ": click for its settings, over the 3D view");
                line.Controls.Add(name);
                line.Controls.Add(Icon(dup, "\uE8C8", "A copy beside it: " + nm, "dup"));
                line.Controls.Add(Icon(eye, on ? "\uE890" : "\uED1A", (on ? "Hide: " : "Show: ") + nm, "eye"));
                line.Controls.Add(Icon(x, "\uE74D", "Remove: " + nm, "x"));
                // Bringing the fill button to the front makes it dock last, so it takes the space
                // left over by the right-docked icons instead of lying under them.
                name.BringToFront();
                lines.Add(line);
            }
            // The empty note appears only when there are no rows and no add-cut button.
            if (lines.Count == 0)
                lines.Add(new Label { Text = "Nothing shown: add a cut, streamlines or colours from the toolbar over the 3D view.", Dock = DockStyle.Top, Height = rowH, ForeColor = Card.Grey, TextAlign = ContentAlignment.MiddleLeft });
            // Top-docked controls stack in reverse order of adding.
            for (int z = lines.Count - 1; z >= 0; z--) shownBody.Controls.Add(lines[z]);
            // The height fits the lines exactly, plus Ui.Px(2). For example, three lines at a rowH
            // of 28 give 86.
            shownBody.Height = lines.Count * rowH + Ui.Px(2);
        }
        finally
        {
            shownBody.ResumeLayout();
        }
        SectionTitle("shown");
    }

    /// <summary>
    /// Removes the full-width plus and trims, so "＋ Cut" gives "Cut".
    /// </summary>
    static string MeasureWord(Button b) => b.Text.Replace("＋", "").Trim();

    void PushMeasures()
    {
        if (!viewerReady || Wv?.CoreWebView2 == null) return;
        // mFaces is sent only when AroundPart is true. The script checks that setMeasures exists,
        // and the call is not awaited.
        var words = new[] { mBoundary, mCut, mBody, mFaces }.Where(b => b != mFaces || AroundPart).Select(MeasureWord).ToList();
        _ = Wv.CoreWebView2.ExecuteScriptAsync("calsavel.setMeasures && calsavel.setMeasures(" + JsonSerializer.Serialize(words) + ")");
    }

    void MeasureFromToolbar(int i)
    {
        // This has to filter exactly as PushMeasures does, so the viewer's button i lands on the
        // same button here. With AroundPart false, i = 3 is out of range and ignored.
        var buttons = new[] { mBoundary, mCut, mBody, mFaces }.Where(b => b != mFaces || AroundPart).ToList();
        if (i < 0 || i >= buttons.Count) return;
        ShowReport(false);
        // The measure section is opened, and stored as open, so measureBox is visible before the
        // scroll below.
        OpenSection("measure", true);
        var picked = buttons[i];
        if (picked == mBoundary) PatchMenu(mBoundary, false);
        else if (picked == mBody) PatchMenu(mBody, true);
        else if (picked == mCut) StartMeasurePick();
        else if (picked == mFaces) StartFacePick();
        try
        {
            // Climbs to the nearest auto-scrolling parent and scrolls measureBox into view. It
            // does nothing when there is no such parent, and failures are ignored.
            var scroller = measureBox.Parent;
            while (scroller != null && !(scroller is ScrollableControl sc && sc.AutoScroll)) scroller = scroller.Parent;
            (scroller as ScrollableControl)?.ScrollControlIntoView(measureBox);
        }
        catch { }
    }

    /// <summary>
    /// Replaces the shown list with a single label for the run's mesh. shownRows becomes empty, so
    /// TestShown returns an empty string rather than "none".
    /// </summary>
    void ShownMesh()
    {
        if (shownBody == null) return;
        foreach (var old in shownBody.Controls.Cast<Control>().ToList())
        {
            shownBody.Controls.Remove(old);
            old.Dispose();
        }
        var label = new Label { Text = "The run's mesh, on a cut", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Card.Ink, AutoEllipsis = true };
        tip.SetToolTip(label, "The cells this run solved on, coloured on a cut through them. Flow (left of the toolbar above the view) goes back.");
        shownBody.Controls.Add(label);
        shownBody.Height = Ui.Px(28);
        shownRows = new();
        SectionTitle("shown");
    }

    void ShownAct(int i, string act)
    {
        // Turns a display position into the viewer's index. Values outside shownIdx, such as -1,
        // pass through unchanged. Nothing is sent until the viewer is ready, and the script call
        // is not awaited.
        if (i >= 0 && i < shownIdx.Count) i = shownIdx[i];
        if (viewerReady && Wv?.CoreWebView2 != null)
            _ = Wv.CoreWebView2.ExecuteScriptAsync($"calsavel.shownAct({i}, '{act}')");
    }

    public static string TestShown()
    {
        // Lists names, adding " (hidden)" to rows whose On is false; "none" before any rows are
        // known.
        if (current?.shownRows != null)
            return string.Join(" | ", current.shownRows.Select(r => r.Item1 + (r.Item2 ? "" : " (hidden)")));
        return "none";
    }

    Control NextBar(string text, int stage)
    {
        // The right-to-left flow puts the single button at the right edge. Its click jumps to the
        // tab at index stage.
        var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, Ui.Px(6), 0, 0) };
        var b = new Button { Text = text, AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        b.Click += (_, _) => tabs.SelectedIndex = stage;
        bar.Controls.Add(b);
        return bar;
    }

    /// <summary>
    /// Loads on first use. Setting store to null forces the next access to read the file again, as
    /// StagesForRun does.
    /// </summary>
    ViewStore Store => store ??= LoadStore();

    string StudyFolder()
    {
        try
        {
            // With a run, the study folder is the run folder's parent, so a run folder "X\Run"
            // gives "X". Any error falls through to the active study's folder under the results
            // root, or "Study" when there is none.
            if (!string.IsNullOrEmpty(run?.RunFolder)) return Path.GetDirectoryName(run!.RunFolder)!;
        }
        catch { }
        var study = Studies.Active(doc);
        return Path.Combine(Studies.ResultsRoot(doc), study?.Dir ?? "Study");
    }

    static ViewStore ReadStore(string file, out bool unread) => ReadStore(file, out unread, out _);

    // A file held by another program (a sync, a backup) is retried a few times before it counts as unread.
    static ViewStore ReadStore(string file, out bool unread, out bool busy)
    {
        // A missing file gives an empty store with unread false, as for a new study. A JSON null
        // also gives an empty store.
        unread = false;
        busy = false;
        if (!File.Exists(file)) return new ViewStore();
        // I/O and access errors mark the file busy and retry 150 ms later, up to four tries, about
        // 0.6 s on the calling thread. Any other error, such as bad JSON, stops at once with busy
        // false.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                return JsonSerializer.Deserialize<ViewStore>(File.ReadAllText(file)) ?? new ViewStore();
            }
            catch (IOException ex)
            {
                busy = true;
                Log.Write("views: " + ex.Message);
                Thread.Sleep(150);
            }
            catch (UnauthorizedAccessException ex)
            {
                busy = true;
                Log.Write("views: " + ex.Message);
                Thread.Sleep(150);
            }
            catch (Exception ex)
            {
                busy = false;
                Log.Write("views: " + ex.Message);
                break;
            }
        }
        // Unread means the file exists but was not parsed. The empty store returned here must not
        // be written over it, which SaveStore checks through storeUnread.
        unread = true;
        return new ViewStore();
    }

    ViewStore LoadStore()
    {
        // storeFile is kept so SaveStore and StagesForRun work against the same path.
        storeFile = Path.Combine(StudyFolder(), "Calsavel views.json");
        return ReadStore(storeFile, out storeUnread, out storeBusy);
    }

    void SaveStore()
    {
        try
        {
            if (storeUnread)
            {
                // While the file stays busy, it is re-read at most once every three seconds, and
                // saves inside that window are skipped.
                if (storeBusy && DateTime.UtcNow < storeBusyUntil) return;
                var onDisk = ReadStore(storeFile!, out bool stillUnread, out storeBusy);
                if (!stillUnread)
                {
                    // Readable again: merge what it holds into this session's views before writing.
                    foreach (var v in onDisk.Views)
                        if (!store!.Views.Any(x => x.Id == v.Id)) store.Views.Add(v);
                    store!.Last ??= onDisk.Last;
                    storeUnread = false;
                    // The list refresh is posted to the UI thread rather than run inside the save;
                    // a failure to post is ignored.
                    try { BeginInvoke(new Action(() => { FillViews(); FillTray(); })); }
                    catch { }
                }
                else
                {
                    if (storeBusy)
                    {
                        storeBusyUntil = DateTime.UtcNow.AddSeconds(3);
                        // storeBackedUp is never reset here, so this message appears once per
                        // window.
                        if (!storeBackedUp)
                        {
                            storeBackedUp = true;
                            Flash("This study's saved views could not be read just now (the file is in use, by OneDrive or Dropbox perhaps). They are safe; new views are kept once it can be read.");
                        }
                        Log.Write("views: not saved, the file could not be read");
                        return;
                    }
                    try
                    {
                        // The file exists but failed for another reason, such as bad JSON. It is
                        // copied aside under a timestamped name and then overwritten with this
                        // session's views. A failed copy is logged, and the write still goes
                        // ahead.
                        File.Copy(storeFile!, Path.Combine(Path.GetDirectoryName(storeFile)!, $"Calsavel views (unreadable, kept {DateTime.Now:yyyy-MM-dd HHmm}).json"), true);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("views: keep the unreadable file: " + ex.Message);
                    }
                    storeUnread = false;
                }
            }
            // Creates the folder for a new study. The method logs and swallows every error, so
            // callers can't tell when a save failed.
            Directory.CreateDirectory(Path.GetDirectoryName(storeFile)!);
            Disk.WriteAllText(storeFile!, JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Log.Write("views: " + ex.Message);
        }
    }

    void StagesForRun()
    {
        FillLook();
        string file = Path.Combine(StudyFolder(), "Calsavel views.json");
        // The store is reloaded only when the study's file path changes, compared without case.
        // Thumbnails are cleared then, so images from the previous study don't linger.
        if (store == null || !string.Equals(file, storeFile, StringComparison.OrdinalIgnoreCase))
        {
            store = null;
            _ = Store;
            thumbs.Images.Clear();
        }
        FillViews();
        FillTray();
        // Clearing the edited flag lets MakeOutline rebuild the outline for this run, even when
        // FillTray skipped it just before.
        outlineEdited = false;
        MakeOutline();
    }

    void FillViews()
    {
        filling = true;
        try
        {
            LoadThumbs();
            viewList.Items.Clear();
            // Views with a Kind set are left out here and from the saved count, but FillTray still
            // lists them.
            var views = Store.Views.Where(x => x.Kind == null).ToList();
            foreach (var v in views)
                viewList.Items.Add(new ListViewItem(new[] { v.Name, v.Star ? "in the report" : "" }) { Tag = v, Checked = v.Star, ImageKey = v.Id });
            if (views.Count == 0)
                viewList.Items.Add(new ListViewItem(new[] { "(none yet: arrange the 3D view, then ＋ Save this view above it)", "" }) { ForeColor = Color.Gray });
            viewList.CheckBoxes = false;
        }
        finally
        {
            // The finally block clears filling and runs the button sync and header update even if
            // loading the thumbnails throws.
            filling = false;
            syncViewButtons?.Invoke();
            SectionTitle("saved");
        }
    }

    // The report's views first, numbered in their order, then the rest greyed out.
    void FillTray()
    {
        filling = true;
        try
        {
            trayList.Items.Clear();
            int count = 0;
            LoadThumbs();
            // Numbers are positions, not Order values. Ticked views with Orders 5, 2 and 9 are
            // listed as 1, 2 and 3 in the order 2, 5, 9.
            foreach (var v in Store.Views.Where(x => x.Star).OrderBy(x => x.Order))
                trayList.Items.Add(new ListViewItem(new[] { (++count).ToString(), v.Name, v.Caption ?? "" }) { Tag = v, ImageKey = v.Id, Checked = true });
            foreach (var v in Store.Views.Where(x => !x.Star).OrderBy(x => x.Order))
                trayList.Items.Add(new ListViewItem(new[] { "", v.Name, v.Caption ?? "" }) { Tag = v, ImageKey = v.Id, Checked = false, ForeColor = Color.Gray });
            foreach (ListViewItem it in trayList.Items)
                if (it.Tag is SavedView v) CaptionCell(it, v);
            // The note covers three states: some views ticked (no note), views but none ticked,
            // and no views at all.
            trayNote.Text = count == 0
                ? trayList.Items.Count > 0
                    ? "No view ticked: tick the ones the report shows (without any, it uses Calsavel's standard pictures)."
                    : "No views yet: ＋ Save this view above the 3D view keeps one (the report then uses Calsavel's standard pictures)."
                : "";
        }
        finally
        {
            filling = false;
        }
        StageTitles();
        PushCount();
        // The outline is rebuilt after every refill unless the user has edited it.
        if (!outlineEdited) MakeOutline();
    }

    /// <summary>
    /// Updates only the second column's text in place, without rebuilding the list; errors are
    /// logged.
    /// </summary>
    void ViewLabels()
    {
        filling = true;
        try
        {
            foreach (ListViewItem it in viewList.Items)
                if (it.Tag is SavedView v && it.SubItems.Count > 1)
                    it.SubItems[1].Text = v.Star ? "in the report" : "";
        }
        catch (Exception ex)
        {
            Log.Write("view labels: " + ex.Message);
        }
        finally
        {
            filling = false;
        }
    }

    // Edits a caption in place, in a text box over the row's caption cell.
    void CaptionIn(ListViewItem it)
    {
        if (it?.Tag is not SavedView v || it.SubItems.Count < 3) return;
        // Focusing an editor that is already open means the new box's Focus below takes focus away
        // from it, and its LostFocus then commits its edit.
        foreach (var open in trayList.Controls.OfType<TextBox>().ToList()) open.Focus();
        it.Selected = true;
        it.EnsureVisible();
        var cell = it.SubItems[2].Bounds;
        // The box is no taller than a row and is centred in the cell. Its width runs to the list's
        // right edge but is at least Ui.Px(120). For example, with cell.X at 300 and a client
        // width of 500, it is 198 at a Ui.Px scale of one.
        int h = Math.Min(cell.Height, Ui.Px(RowAt100));
        var tb = new TextBox
        {
            Text = v.Caption ?? "",
            Font = trayList.Font,
            Bounds = new Rectangle(cell.X + 1, cell.Y + (cell.Height - h) / 2, Math.Max(Ui.Px(120), trayList.ClientSize.Width - cell.X - 2), h),
            AccessibleName = "Caption of " + v.Name
        };
        // done stops a second Finish: removing the box after Enter can raise LostFocus, which
        // would otherwise save and dispose again.
        bool done = false;
        void Finish(bool keep)
        {
            if (done) return;
            done = true;
            if (keep)
            {
                // A blank caption is stored as null so CaptionCell shows the hint; any other
                // caption is trimmed.
                v.Caption = string.IsNullOrWhiteSpace(tb.Text) ? null : tb.Text.Trim();
                SaveStore();
                CaptionCell(it, v);
            }
            trayList.Controls.Remove(tb);
            tb.Dispose();
        }
        tb.KeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Enter or Keys.Tab) { e.SuppressKeyPress = true; Finish(true); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Finish(false); }
        };
        tb.PreviewKeyDown += (_, e) =>
        {
            // Marking these keys as input keys lets KeyDown see them before the form uses them for
            // focus or dialog handling.
            if (e.KeyCode is Keys.Tab or Keys.Enter or Keys.Escape) e.IsInputKey = true;
        };
        // Clicking elsewhere keeps the edit, just as Enter does.
        tb.LostFocus += (_, _) => Finish(true);
        trayList.Controls.Add(tb);
        tb.Focus();
        tb.SelectAll();
    }

    static void CaptionCell(ListViewItem it, SavedView v)
    {
        // Sub-item colours only take effect once the item style is switched off. An empty caption
        // shows CaptionHint in grey; otherwise the text takes the row's colour, which is grey for
        // unticked views.
        it.UseItemStyleForSubItems = false;
        bool empty = string.IsNullOrWhiteSpace(v.Caption);
        it.SubItems[2].Text = empty ? CaptionHint : v.Caption;
        it.SubItems[2].ForeColor = empty ? Color.Gray : it.ForeColor;
    }

    void MoveTray(int d)
    {
        // d is the step, -1 up and +1 down. Only ticked views move, and a move past either end is
        // ignored.
        var starred = Store.Views.Where(x => x.Star).OrderBy(x => x.Order).ToList();
        if (trayList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag is not SavedView v) return;
        int from = starred.IndexOf(v);
        if (from < 0) return;
        int to = from + d;
        if (to < 0 || to >= starred.Count) return;
        (starred[from], starred[to]) = (starred[to], starred[from]);
        // Orders are renumbered 1..n, which closes gaps: Orders 2, 5, 9 with the second moved up
        // become 1, 2, 3 with the two swapped.
        for (int k = 0; k < starred.Count; k++) starred[k].Order = k + 1;
        SaveStore();
        FillTray();
        // FillTray lists ticked views first, in Order, so position to in the tray is the moved
        // view.
        trayList.Items[to].Selected = true;
    }

    void AddView(bool toReport) => AddView(toReport, null);
}
