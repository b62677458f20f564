using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Calsavel.CadShape;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    private void Poll()
    {
        if (run == null) return;
        FlushLast();
        // The view follows the run: refreshed while it is live, switched once when that changes.
        if (liveShown != RunLive || RunLive) { try { ShowLive(); } catch { } }
        string reports = SoloReportsRoot();
        if (!Directory.Exists(reports)) return;
        bool changed = false;
        foreach (string d in Directory.GetDirectories(reports))
        {
            if (File.Exists(Path.Combine(d, "copied.txt"))) continue;
            string? status = null, title = null;
            try
            {
                using var sj = JsonDocument.Parse(File.ReadAllText(Path.Combine(d, "status.json")));
                status = sj.RootElement.TryGetProperty("status", out var sv) ? sv.GetString() : null;
                title = sj.RootElement.TryGetProperty("title", out var sv2) && sv2.ValueKind == JsonValueKind.String ? sv2.GetString() : null;
            }
            catch { }
            string? step = null;
            try { using var wj = JsonDocument.Parse(File.ReadAllText(Path.Combine(d, "status.json"))); step = wj.RootElement.TryGetProperty("step", out var sw) ? sw.GetString() : null; } catch { }
            // The stamp changes whenever the status, the step or the presence of answer.json
            // changes, and for a run with no status yet also when the watcher's state changes.
            // Only a changed stamp marks the listing for a refresh, so an idle folder costs one
            // read per poll and no redraw.
            string stamp = (status ?? "queued") + "|" + step + (File.Exists(Path.Combine(d, "answer.json")) ? "+answer" : "") + (status == null ? "|" + RunState.Watcher().Item2 : "");
            if (seen.TryGetValue(d, out var prev) && prev == stamp) continue;
            seen[d] = stamp;
            changed = true;
            // Runs that are not done still update the stamp and the listing, but only done runs
            // are copied.
            if (status != "done") continue;
            try
            {
                // The base name is a FOLDER, and a folder has no extension: take it whole.
                // The folder is named by the clock; the title goes after it.
                string raw = Path.GetFileName(d);
                // A name in the form "yyyy-MM-dd HH.mm.ss" loses its seconds and becomes
                // "yyyy-MM-dd HH.mm". Any other folder name is used unchanged.
                string at = DateTime.TryParseExact(raw, "yyyy-MM-dd HH.mm.ss", null,
                        System.Globalization.DateTimeStyles.None, out var sw)
                    ? sw.ToString("yyyy-MM-dd HH.mm") : raw;
                string? t = title;
                // A missing title becomes "output". This removes an optional "QUICK LOOK ·" prefix
                // together with a leading .ipt file name and its colon, which may be ':' or '꞉'.
                t = Regex.Replace(t ?? "output", @"^(QUICK LOOK\s*·\s*)?[^·:]*\.ipt\s*[:꞉]\s*", "");
                // Path.GetInvalidFileNameChars() does not catch everything a synced folder refuses:
                // ':' and '/' become "-", the arrow becomes "to".
                t = t.Replace("→", "to").Replace("±", "+-").Replace("/", "-").Replace(":", "-").Replace("꞉", "-");
                // Invalid characters are removed after the replacements, so the replacement text
                // is not stripped.
                t = new string(t.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
                // For example, a 55-character title is cut to 40. If its last space or comma is at
                // 33, it is cut again to 33 characters. A '(' after position 20 with no ')'
                // following it is then dropped with everything after it.
                if (t.Length > 40)   // a whole numbers sentence in a folder name is just noise; long
                {                    // enough to name the run
                    t = t.Substring(0, 40);
                    int cut = t.LastIndexOfAny(new[] { ' ', ',' });
                    if (cut > 20) t = t.Substring(0, cut);
                    // A tidy name leaves no bracket open:
                    int bracket = t.LastIndexOf('(');
                    if (bracket > 20 && t.IndexOf(')', bracket) < 0) t = t.Substring(0, bracket);
                    t = t.Trim(new[] { ' ', ',', '·', '-' });
                }
                string dst = Path.Combine(OutRoot, $"{at} · {t}");
                Directory.CreateDirectory(dst);
                List<string> delivered = Deliver(d, t, at);
                // The report this window asked for is ready.
                if (string.Equals(d, makingDir, StringComparison.OrdinalIgnoreCase)) ReportReady(delivered);
                // The run's own record, so a folder sent onwards explains itself.
                foreach (string name in new[] { "report.json", "status.json", "request.json" })
                    if (File.Exists(Path.Combine(d, name))) Disk.Copy(Path.Combine(d, name), Path.Combine(dst, name), true);
                // The delivered paths written here are what Recorded reads back later.
                Disk.WriteAllText(Path.Combine(dst, "record.json"),
                    JsonSerializer.Serialize(new { files = delivered, title, at }, new JsonSerializerOptions { WriteIndented = true }));
                Disk.WriteAllText(Path.Combine(dst, "source.txt"), raw);
                try
                {
                    using var rq = JsonDocument.Parse(File.ReadAllText(Path.Combine(d, "request.json")));
                    JsonElement r = rq.RootElement;
                    // A missing key or a non-string value gives "", so the feedback section is
                    // left out.
                    string Field(string key) => r.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
                    Disk.WriteAllText(Path.Combine(dst, "Your request.txt"),
                        $"Request ({raw}):\r\n{RequestText(r)}\r\n"
                        + (Field("feedback").Length > 0 ? "\r\nChange asked for:\r\n" + Field("feedback") + "\r\n" : ""));
                }
                catch { }
                // copied.txt is written last and holds the destination path. If any step above
                // throws, the folder stays unmarked and is tried again on the next poll.
                Disk.WriteAllText(Path.Combine(d, "copied.txt"), dst);
            }
            catch (Exception ex) { seen.Remove(d); Log.Write("post-processing copy: " + ex.Message); }
        }

        if (makingDir != null)
        {
            string? ms = null;
            try { using var sj = JsonDocument.Parse(File.ReadAllText(Path.Combine(makingDir, "status.json"))); ms = sj.RootElement.TryGetProperty("status", out var sv) ? sv.GetString() : null; }
            catch { }
            // No status and nobody took the job: it counts as failed.
            if (ms == null && SoloReportWait.NobodyTook(makingDir)) ms = "failed";
            // A folder that has disappeared also ends the wait, the same as done or failed.
            if (!Directory.Exists(makingDir) || ms == "done" || ms == "failed")
            {
                // A finished report clears the request before the next one.
                if (ms == "done") { brief.Text = ""; foreach (var c in chipButtons) c.Checked = false; SoloFree.ReTick(chipButtons); }
                SetMaking(null); changed = true;
            }
        }
        if (changed) ListOutputs();
    }

    private List<string> Deliver(string d, string title, string @when)
    {
        string reportDir = UserSettings.Load().ReportDir; Directory.CreateDirectory(reportDir);
        HashSet<string> wanted = new();
        try
        {
            using var rj = JsonDocument.Parse(File.ReadAllText(Path.Combine(d, "request.json")));
            // Each format is stored with a leading dot, for example "pdf" becomes ".pdf". When no
            // formats are listed, the set stays empty and every document type is delivered.
            if (rj.RootElement.TryGetProperty("formats", out var formatList))
                foreach (var e in formatList.EnumerateArray()) wanted.Add("." + e.GetString());
        }
        catch { }
        string study = new string(Studies.Active(doc).Name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        string head = Studies.PartName(doc) + " · " + study + " · ";
        List<string> out_ = new();
        foreach (string f in Directory.GetFiles(d).OrderBy(x => x))
        {
            string ext = Path.GetExtension(f).ToLowerInvariant();
            // Names starting with "~$" are Office lock files, not reports.
            if (Path.GetFileNameWithoutExtension(f).StartsWith("~$")) continue;
            if (!new[] { ".pdf", ".docx", ".pptx", ".html", ".mp4", ".gif" }.Contains(ext)) continue;
            // Only the HTML report itself, not any other .html beside it:
            if (ext == ".html" && !Path.GetFileNameWithoutExtension(f).StartsWith("Report", StringComparison.OrdinalIgnoreCase)) continue;
            // The format choice filters only document types. Videos always pass.
            if (wanted.Count > 0 && (ext == ".html" || ext == ".pdf" || ext == ".docx" || ext == ".pptx") && !wanted.Contains(ext)) continue;
            // A video named Report* takes the plain base name. Any other video adds its own name,
            // so two videos from one run don't share a name.
            string extra = ext == ".mp4" || ext == ".gif" ? Path.GetFileNameWithoutExtension(f).StartsWith("Report", StringComparison.OrdinalIgnoreCase) ? "" : " · " + Path.GetFileNameWithoutExtension(f) : "";
            string baseName = head + title + extra + " · " + @when;
            string tryName = Path.Combine(reportDir, baseName + ext);
            int r = 2;
            // An earlier delivery is never overwritten: the same name again gets (2), (3), ...
            while (File.Exists(tryName)) tryName = Path.Combine(reportDir, $"{baseName} ({r++}){ext}");
            Disk.Copy(f, tryName);
            out_.Add(tryName);
            if (ext == ".html" && Directory.Exists(Path.Combine(d, "pictures")))
            {
                string folder = Path.Combine(reportDir, Path.GetFileNameWithoutExtension(tryName) + " files");
                CopyDir(Path.Combine(d, "pictures"), folder);
                // The copied pictures now sit in "<report name> files" beside the HTML, so quoted
                // "pictures/ references are pointed there. The folder name is escaped because it
                // holds spaces and '·'.
                string html = File.ReadAllText(tryName).Replace("\"pictures/", "\"" + Uri.EscapeDataString(Path.GetFileName(folder)) + "/");
                Disk.WriteAllText(tryName, html);
            }
        }
        return out_;
    }

    // The outputs' own table (the run's record.json): exactly what was delivered. No record (a folder
    // filled by hand, or an older item), the names are all there is.
    static List<string>? Recorded(string dir)
    {
        try
        {
            string rec = Path.Combine(dir, "record.json");
            if (!File.Exists(rec)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(rec));
            // Any read or parse failure returns null, exactly as a missing record does.
            return doc.RootElement.GetProperty("files").EnumerateArray().Select(x => x.GetString()!).ToList();
        }
        catch { return null; }
    }

    static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (string f in Directory.GetFiles(src))
        {
            string n = Path.GetFileName(f);
            // Temporary files and the delivery marker are not carried along. Existing files at the
            // target are overwritten.
            if (n.EndsWith(".tmp") || n == "copied.txt") continue;
            Disk.Copy(f, Path.Combine(dst, n), true);
        }
        foreach (string sub in Directory.GetDirectories(src)) CopyDir(sub, Path.Combine(dst, Path.GetFileName(sub)));
    }

    /// <summary>True: use the AI. False: the fixed template only. null: the user closed the dialog.</summary>
    public static bool? OptIn()
    {
        using var d = Ui.NewForm("AI post-processing");
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Fill };
        panel.Controls.Add(new Label { Text = "Post-processing in your own words", AutoSize = true, Font = new Font("Segoe UI", 11, FontStyle.Bold) });
        panel.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(520), 0), Padding = new Padding(0, 6, 0, 6), Text = "Calsavel can make reports, pictures and videos the way you describe them: what to show, for whom, in which language. You type the request under Report, at the top of the results' 3D view. The text is written by Claude, an AI by Anthropic.\n\nWhat is sent for a report: this run's numbers, pictures of the results (they show your part's shape) and your request. Your CAD model never leaves your PC. Part and study names are left out unless you choose otherwise.\n\nEvery number in a report is inserted from your run by Calsavel and checked; the AI only writes the words around them.\n\nWith the AI on, Calsavel also checks every run with it: once as the run starts, and again when its result opens in 6 Post-processing. For these checks it sends the study as the tree shows it (the names in it, such as the study, its bodies and boundaries, and their settings), the units, Calsavel's own check notes and the run's result numbers. No CAD geometry and no pictures are sent for the checks. You can switch the checks off in Settings › AI Checks.\n\nWithout the AI, Calsavel uses a fixed template and makes no AI checks. You can change this later in Settings." });
        var use = new Button { Text = "Use the AI", AutoSize = true, DialogResult = DialogResult.Yes, MinimumSize = new Size(Ui.Px(120), 0) };
        var bare = new Button { Text = "Fixed template only", AutoSize = true, DialogResult = DialogResult.No, MinimumSize = new Size(Ui.Px(120), 0) };
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        // Right-to-left flow puts "Fixed template only" at the far right with "Use the AI" to its
        // left.
        row.Controls.AddRange(new Control[] { bare, use });
        panel.Controls.Add(row);
        d.Controls.Add(panel);
        // Enter chooses the AI. Escape below sets Cancel, which maps to null.
        d.AcceptButton = use;
        SoloAiReach.Guard(d, panel, 1, new[] { use });
        d.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { d.DialogResult = DialogResult.Cancel; d.Close(); } };
        return Ui.Modal(d, Ui.Owner) switch { DialogResult.No => false, DialogResult.Yes => true, _ => null };
    }

    Control StageHost()
    {
        // Flat buttons with a fixed 1-pixel item height hide the tab headers, and the stage labels
        // above act as the tabs.
        tabs.Appearance = TabAppearance.FlatButtons;
        tabs.ItemSize = new Size(0, 1);
        tabs.SizeMode = TabSizeMode.Fixed;
        for (int i = 0; i < 4; i++)
        {
            // k, not i: each label keeps its own stage.
            int k = i;
            // Four equal columns to start with. FitStrip later turns them into absolute widths.
            strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            var l = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(i == 0 ? 0 : 2, 0, 0, 0), Cursor = Cursors.Hand, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            l.Click += (_, _) => tabs.SelectedIndex = k;
            stageLabels[i] = l; strip.Controls.Add(l, i, 0);
        }
        // The note's link leads to stage ②, index 1.
        stageNote.LinkClicked += (_, _) => tabs.SelectedIndex = 1;
        var host = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, Ui.Px(4), 0, 0) };
        // The tab control fills the host (its own Dock), so the page on show fills the column.
        host.Controls.Add(tabs);
        tabs.SelectedIndexChanged += (_, _) => StageTitles();
        strip.SizeChanged += (_, _) => FitStrip();
        StageTitles();
        return host;
    }

    // What the strip's labels say: ✓ on the stages behind, the current one filled, and the
    // number of picked figures on stage ③.
    void StageTitles()
    {
        // SelectedIndex is -1 when nothing is selected, and that is treated as stage ①.
        int at = Math.Max(0, tabs.SelectedIndex);
        int shown = store == null ? 0 : store.Views.Count(x => x.Star);
        for (int i = 0; i < 4; i++)
        {
            var l = stageLabels[i];
            if (l == null) continue;
            string name = (shortStages ? StageShort : StageNames)[i];
            l.Text = (i < at ? "✓ " : "") + name + (i == 2 && shown > 0 ? $" ({shown})" : "");
            // The settled stages stay readable: green behind, blue here, grey ahead.
            l.BackColor = i == at ? Color.FromArgb(30, 96, 176) : i < at ? Color.FromArgb(232, 245, 233) : Color.FromArgb(240, 242, 245);
            l.ForeColor = i == at ? Color.White : i < at ? Color.FromArgb(27, 94, 32) : Color.FromArgb(96, 102, 112);
        }
        // The tray page always shows the long name.
        if (trayPage != null) trayPage.Text = StageNames[2] + (shown > 0 ? $" ({shown})" : "");
        // Stage ④ with no figures picked says where to pick them.
        if (at == 3 && shown == 0)
        {
            stageNote.Text = "No figures picked yet: the report uses Calsavel's standard pictures. Pick your own in ② Explore and pick.";
            // The link covers just the stage name inside the sentence.
            stageNote.LinkArea = new LinkArea(stageNote.Text.IndexOf("② Explore and pick", StringComparison.Ordinal), "② Explore and pick".Length);
            stageNote.Visible = true;
        }
        else stageNote.Visible = false;
        // View ② with the viewer ready: make the thumbnails the run skipped.
        if (at == 1 && viewerReady) GuardAsync(MakeMissingThumbs);
        // FitStrip may call StageTitles again when the name length flips. That second pass ends
        // because FitStrip decides from the long names, so the answer doesn't flip again.
        FitStrip();
    }

    // The strip fills its own width: short stage names when the long ones don't fit, and the
    // largest font that does.
    void FitStrip()
    {
        // Skip this before the labels exist or while the strip is too narrow to measure.
        if (stageLabels[0] == null || strip.Width < 50) return;
        int pad = Ui.Px(14), avail = strip.ClientSize.Width - Ui.Px(6);
        int cur = Math.Max(0, tabs.SelectedIndex);
        int withStars = store == null ? 0 : store.Views.Count(x => x.Star);
        // Short names when the long ones don't fit at 8.5 pt.
        using var bold = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        // The decision always measures the long names at 8.5 pt, whatever names are currently
        // shown.
        bool want = Enumerable.Range(0, 4).Sum(i => TextRenderer.MeasureText((i < cur ? "✓ " : "") + StageNames[i] + (i == 2 && withStars > 0 ? $" ({withStars})" : ""), bold).Width + pad) > avail;
        if (want != shortStages)
        {
            shortStages = want;
            StageTitles();
        }
        foreach (float sz in new float[] { 9.5f, 9f, 8.5f, 8f, 7.5f })
        {
            using var font = new Font("Segoe UI", sz, FontStyle.Bold);
            int[] widths = stageLabels.Select(l => TextRenderer.MeasureText(l.Text, font).Width + pad).ToArray();
            // Sizes are tried from largest to smallest. 7.5 pt is taken even when it still
            // overflows.
            if (widths.Sum() > avail && sz > 7.5f) continue;
            // Leftover width is shared evenly. For example, with 400 available and labels summing
            // to 360, each column gets 10 more. Integer division drops any remainder.
            int extra = Math.Max(0, (avail - widths.Sum()) / 4);
            strip.SuspendLayout();
            for (int i = 0; i < 4; i++)
            {
                strip.ColumnStyles[i].SizeType = SizeType.Absolute; strip.ColumnStyles[i].Width = widths[i] + extra;
                // The font is replaced only when its size changes, which avoids a needless
                // relayout.
                if (Math.Abs(stageLabels[i].Font.Size - sz) > 0.01) stageLabels[i].Font = new Font("Segoe UI", sz, FontStyle.Bold);
            }
            strip.ResumeLayout();
            // The height is measured from the font the label draws with, so no descender is clipped.
            strip.Height = TextRenderer.MeasureText("①", stageLabels[0]!.Font).Height + Ui.Px(16); break;
        }
    }

    // The sweep picture: the run's own if it was made, else one in the results folder, in the part's units.
    void ShowPath(string? resDir)
    {
        try
        {
            string one = (Units.US(doc) ? "sweep_us.png" : "sweep_si.png");
            // The run's own picture comes first, then the unit-specific file (in pictures, then in
            // the folder), then the generic one.
            pathFile = new[] { paramPng, Path.Combine(resDir ?? "", "pictures", one), Path.Combine(resDir ?? "", one),
                Path.Combine(resDir ?? "", "pictures", "sweep.png"), Path.Combine(resDir ?? "", "sweep.png") }
                .FirstOrDefault(x => x != null && File.Exists(x));
            pathPic.Image?.Dispose(); pathPic.Image = null;
            if (pathFile != null)
            {
                // ReadWrite sharing lets a picture still held open by the run be read. Copying
                // into a new Bitmap lets the stream close, because an image from FromStream needs
                // its stream while it lives.
                using var f = new FileStream(pathFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using Image img = Image.FromStream(f); pathPic.Image = new Bitmap(img);
                pathPic.Height = Ui.Px(230); pathPic.Visible = true;
            }
            else pathPic.Visible = false;
        }
        catch { pathPic.Visible = false; }
    }

    // The quality note's height in device pixels, from its content's height in CSS pixels.
    void FitQuality(int cssPx)
    {
        double s = this.DeviceDpi / 96.0;
        // For example, at 144 DPI the scale is 1.5, so 200 CSS pixels become 300 plus Px(6). The
        // height never goes below Px(120).
        int want = Math.Max(Ui.Px(120), (int)Math.Ceiling(cssPx * s) + Ui.Px(6));
        // Changes of 2 pixels or less are ignored so that small rounding differences don't keep
        // resizing the host.
        if (Math.Abs(qualityHost.Height - want) > 2) qualityHost.Height = want;
    }

    /// <summary>Current host height: how far down the rest of the tab moves.</summary>
    public int QualityHeight => qualityHost.Height;

    // Re-wraps every label whose MaximumSize width differs to the width it actually sits in.
    static void WrapIn(Control box, int w)
    {
        foreach (Control c in box.Controls)
        {
            if (c is Label lab) { if (lab.MaximumSize.Width != w) lab.MaximumSize = new Size(Math.Max(Ui.Px(120), w), 0); }
            else if (c.HasChildren) WrapIn(c, w - c.Padding.Horizontal);
        }
    }

    // Does this run's summary hold a heat answer with a hottest point?
    bool HeatRun
    {
        get
        {
            try
            {
                string p = Path.Combine(ResDir ?? "", "summary.json"); if (!File.Exists(p)) return false;
                using var j = JsonDocument.Parse(File.ReadAllText(p));
                // Both heat and heat.hottest must be objects. Any read or parse error counts as no
                // heat run.
                return j.RootElement.TryGetProperty("heat", out var x) && x.ValueKind == JsonValueKind.Object
                    && x.TryGetProperty("hottest", out var h) && h.ValueKind == JsonValueKind.Object;
            }
            catch { return false; }
        }
    }

    // Hands the whole looks list to the viewer again.
    void PushLooks() { try { if (viewerReady && Wv?.CoreWebView2 != null) Wv.CoreWebView2.ExecuteScriptAsync("calsavel.setLooks && calsavel.setLooks(" + JsonSerializer.Serialize(looks) + ")"); } catch { } }
}
