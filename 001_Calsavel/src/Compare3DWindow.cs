using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel;

/// <summary>Runs A and B, each in its own 3D view: same camera in both, to read the
/// difference between two settings.</summary>
public sealed class Compare3DWindow : Form
{
    /// <summary>
    /// At most one comparison is open at a time: Open closes this one before it creates the next.
    /// </summary>
    static Compare3DWindow? current;
    readonly WebView2 va, vb;
    bool readyA, readyB;
    /// <summary>
    /// Until these times, a camera report from that pane is taken as the echo of a view just
    /// applied to it and is not sent back.
    /// </summary>
    DateTime quietA = DateTime.MinValue, quietB = DateTime.MinValue;   // after I set a view
    readonly bool internalFlow;
    /// <summary>Opens the two runs side by side, closing a comparison already open; returns
    /// why it can't, or null</summary>
    public static string? Open(Calsavel.CadShape.PartDocument doc, string labelA, RunInfo runA, string labelB, RunInfo runB, string line,
        List<string>? all = null, int ia = -1, int ib = -1)
    {
        var a = PostWindow.View3dOf(runA);
        var b = PostWindow.View3dOf(runB);
        if (a == null || b == null)
            return "Run " + (a == null ? "A" : "B") + " has no 3D result to show (runs before v0.13, or its 3D files are still on the way).";
        // The old window is closed first, so its FormClosed handler runs while it is still current
        // and clears the field before the new window takes it; a failure while closing is ignored.
        try { current?.Close(); } catch { }
        current = new Compare3DWindow(doc, labelA, a, labelB, b, line, all, ia, ib);
        Ui.Modeless(current, Ui.Owner); return null;
    }
    /// <summary>The open window, or null</summary>
    public static Compare3DWindow? Current => current is { IsDisposed: false } c ? c : null;
    bool sync = true;                            // the button can turn this off
    Label? howL;                                 // the explanation under the views
    string howOn = "";
    Compare3DWindow(Calsavel.CadShape.PartDocument doc, string labelA, string dirA, string labelB, string dirB, string line,
        List<string>? all = null, int ia = -1, int ib = -1)
    {
        Text = "Calsavel: compare in 3D"; Font = new System.Drawing.Font("Segoe UI", 9F); ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
        BackColor = System.Drawing.Color.White;
        Ui.Place(this, "compare3d", new System.Drawing.Size(Ui.Px(1200), Ui.Px(660)), new System.Drawing.Size(Ui.Px(760), Ui.Px(420)));
        try {
            // If meta.json is missing or unreadable, internalFlow stays false and A starts on the
            // "wake" recipe.
            using var m = JsonDocument.Parse(File.ReadAllText(Path.Combine(dirA, "meta.json")));
            internalFlow = m.RootElement.TryGetProperty("internal", out var e) && e.ValueKind == JsonValueKind.True;
        } catch { }
        // Both panes side by side in one grid, under the heading and the two run headers;
        // the explanation goes below the grid.
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(Ui.Px(8)) };
        this.grid = grid;
        // Until A's viewer has reported its side panel width, the two 50% columns stay as they
        // are.
        grid.Resize += (s, e) => { if (sideW > 0) Relayout(); };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        var head = new Label { Text = line ?? "", AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold),
            Margin = new Padding(0, 0, 0, Ui.Px(4)) };
        grid.Controls.Add(head, 0, 0); grid.SetColumnSpan(head, 2);
        var how = new Label { AutoSize = true, ForeColor = Card.Grey,
            Text = "With Sync views on, the same camera and the same colour range on both (A's legend): a different colour is a different flow. Change what is shown in A's Filters (left); turn or zoom either view and the other follows." };
        grid.Controls.Add(PaneLabel("A", labelA, ia, all, ia, ib), 0, 1);
        grid.Controls.Add(PaneLabel("B", labelB, ib, all, ia, ib), 1, 1);
        howOn = how.Text;
        howL = how;
        string axis = Study.Analyse(doc).UpAxis;
        bool us = Units.US(doc);
        va = (WebView2)Web.Viewer(dirA, axis, null, onMsg: (t, raw) => OnMsg(true, t, raw), mode: "compare", us: us);
        vb = (WebView2)Web.Viewer(dirB, axis, null, onMsg: (t, raw) => OnMsg(false, t, raw), mode: "twin", us: us);
        va.Dock = vb.Dock = DockStyle.Fill;
        va.Margin = new Padding(0, 0, Ui.Px(3), 0); vb.Margin = new Padding(Ui.Px(3), 0, 0, 0);
        va.AccessibleName = "Run A in 3D"; vb.AccessibleName = "Run B in 3D";
        grid.Controls.Add(va, 0, 2); grid.Controls.Add(vb, 1, 2);
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        form.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        how.Margin = new Padding(Ui.Px(10), 0, Ui.Px(10), Ui.Px(8));   // keep it off the window's edge and off B's legend below
        form.Controls.Add(grid, 0, 0); form.Controls.Add(how, 0, 1);
        Controls.Add(form);
        // Only clears current if it is still this window, so a newer window that has already taken
        // the field is left in place.
        FormClosed += (s, e) => { Ui.Remember(this, "compare3d"); try { va.Dispose(); vb.Dispose(); } catch { } if (current == this) current = null; };
    }
    /// <summary>When A's viewer reports the width of its side panel, A's column is sized to
    /// fit it, kept between a quarter and three quarters of the width; B takes the rest.</summary>
    int sideW;
    TableLayoutPanel? grid;
    void Relayout()
    {
        if (grid == null || grid.IsDisposed) return;
        int w = grid.ClientSize.Width - grid.Padding.Horizontal;
        if (w <= 0) return;
        // Gives A the side panel plus half of what is left, clamped to between a quarter and three
        // quarters of the width. For example, w=1000 and sideW=300 gives 300+350=650; sideW=0
        // gives 500; sideW=1000 gives 1000, clamped to 750.
        int cw = Math.Max(w / 4, Math.Min(w - w / 4, sideW + (w - sideW) / 2));
        grid.SuspendLayout();
        grid.ColumnStyles[0] = new ColumnStyle(SizeType.Absolute, cw);
        grid.ColumnStyles[1] = new ColumnStyle(SizeType.Percent, 100F);
        grid.ResumeLayout();
    }

    void OnMsg(bool fromA, string type, string raw)
    {
        // Messages can still arrive while the window is being torn down, and BeginInvoke needs a
        // live handle.
        if (IsDisposed) return;
        // Handled on the UI thread. The lambda is async void, so every exception has to be caught
        // inside it.
        BeginInvoke(new Action(async () =>
        {
            try
            {
                if (type == "ready")
                {
                    // Only A gets the starting recipe; B is brought into line by the first Send.
                    if (fromA) { readyA = true; await va.CoreWebView2.ExecuteScriptAsync("calsavel.recipe('" + (internalFlow ? "through" : "wake") + "')"); }
                    else readyB = true;
                    // The first sync runs only once both panes are ready, and always copies A's
                    // view onto B.
                    if (readyA && readyB) await Send(true);
                }
                else if (type == "sync")
                {
                    sync = !sync;
                    if (howL != null) howL.Text = sync ? howOn
                        : "Sync views is off: each view keeps its own camera, filters and colour range (B shows its own legend). Compare colours only with the same range; Sync views again brings B back to A's view.";
                    await vb.CoreWebView2.ExecuteScriptAsync("calsavel.setSync && calsavel.setSync(" + (sync ? "true" : "false") + ")");
                    await vb.CoreWebView2.ExecuteScriptAsync("document.body.classList.toggle('nosync', " + (sync ? "false" : "true") + ")");
                    // Turning sync back on moves B onto A's current view.
                    if (sync && readyA && readyB) await Send(true);    // reseat B on A's view
                }
                else if (type == "side" && fromA)
                {
                    // A missing "w" gives 0, and GetInt32 throws on a non-integer, which also
                    // gives 0.
                    try { using var j = JsonDocument.Parse(raw); sideW = j.RootElement.TryGetProperty("w", out var v) ? v.GetInt32() : 0; }
                    catch { sideW = 0; }
                    Relayout();
                }
                else if (type == "copyPicture")
                {
                    // "Picture of view" button on each pane: capture that pane's own view
                    var wv = fromA ? va : vb;
                    bool ok = false;
                    try
                    {
                        using var ms = new MemoryStream();
                        await wv.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                        // The capture left the position at the end, so it is rewound before the
                        // image is read.
                        ms.Position = 0;
                        using var img = System.Drawing.Image.FromStream(ms);
                        using var stamped = SoloFreeMark.Stamp(img);
                        ok = Web.ToClipboard(stamped);
                    }
                    catch (Exception ex) { Log.Write("compare 3D copy picture: " + ex.Message); }
                    // Serialize turns the message into a quoted JavaScript string literal, with
                    // its quotes escaped.
                    await wv.CoreWebView2.ExecuteScriptAsync("calsavel.flash(" + JsonSerializer.Serialize(ok
                        ? "Copied run " + (fromA ? "A" : "B") + "'s view as a picture, at the size shown: paste it into Word, PowerPoint or an e-mail."
                        : "Could not copy: Windows did not let Calsavel use the clipboard just now (another program had it, or the screen is locked). Try again in a moment.") + ")");
                }
                else if (type == "state")
                {
                    // This return ends only this message's handler.
                    if (!sync) return;                 // each view is on its own now
                    // leave the other pane alone if the reported state is what I just set on it:
                    // otherwise both loops go on forever while the camera coasts to a stop
                    if (fromA ? DateTime.Now < quietA : DateTime.Now < quietB) return;
                    if (readyA && readyB) await Send(fromA);
                }
            }
            catch (Exception ex) { Log.Write("compare 3D: " + ex.Message); }
        }));
    }

    async Task Send(bool fromA)
    {
        var src = fromA ? va : vb;
        var to = fromA ? vb : va;
        // ExecuteScriptAsync returns its result JSON-encoded. The script already returns a string,
        // so deserializing once gives the view's JSON text, which is pasted into applyView as an
        // object literal. If syncView returns undefined, the result is "null" and nothing is sent.
        string? st = JsonSerializer.Deserialize<string>(await src.CoreWebView2.ExecuteScriptAsync("JSON.stringify(calsavel.syncView())"));
        if (string.IsNullOrEmpty(st)) return;
        // The target's quiet time is set before the view is applied, so its own state reports in
        // the next 2.5 s are not echoed back.
        if (fromA) quietB = DateTime.Now.AddSeconds(2.5); else quietA = DateTime.Now.AddSeconds(2.5);
        await to.CoreWebView2.ExecuteScriptAsync("calsavel.applyView(" + st + ")");
    }

    /// <summary>Runs a script in pane A or B and returns its result</summary>
    public async System.Threading.Tasks.Task<string?> Eval(bool a, string js) => await (a ? va : vb).CoreWebView2.ExecuteScriptAsync(js);

    /// <summary>One pane's header: which run it shows, legible from a screenshot: its label, or
    /// when there is more than one run to choose from, the runs in a dropdown: pick another and
    /// both views re-open for the new pair.</summary>
    Control PaneLabel(string ab, string label, int idx, List<string>? all, int ia, int ib)
    {
        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)) };
        p.Controls.Add(new Label { Text = ab, AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold), ForeColor = Card.Ink, Padding = new Padding(0, Ui.Px(4), Ui.Px(4), 0) });
        // A plain label is shown when there are fewer than two runs to pick from or this pane has
        // no index.
        if (all == null || all.Count < 2 || idx < 0)
        {
            p.Controls.Add(new Label { Text = label, AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold), ForeColor = Card.Ink, Padding = new Padding(0, Ui.Px(4), 0, 0), AccessibleName = ab + " · " + label });
            return p;
        }
        var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(300), Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold), AccessibleName = "Run " + ab };
        foreach (string s in all) cb.Items.Add(s);
        // Set before the handler is attached, so filling the box does not reopen the views.
        cb.SelectedIndex = idx;
        cb.SelectedIndexChanged += (s, e) =>
        {
            // The other pane keeps the index it had when this window was opened.
            int na = ab == "A" ? cb.SelectedIndex : ia, nb = ab == "B" ? cb.SelectedIndex : ib;
            BeginInvoke(new Action(() => CompareWindow.Pick3D(na, nb)));     // deferred: re-pointing changes this box's SelectedIndex, noisily, under us
        };
        new SoloToolTip().SetToolTip(cb, "The run shown as " + ab + ": pick another and both views open again for the new pair");
        p.Controls.Add(cb);
        return p;
    }
}
