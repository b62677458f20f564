/*
 * Turns the post window's report form into request folders that a solver watches, and shows every
 * report folder as a row. Submit saves the settings, claims a folder and may render figures into
 * it. It then writes request.json and, for a folder outside the job root, a pointer file, and
 * redraws the list. ListOutputs builds one row per folder through Row, which reads that folder's
 * status.json and request.json to choose between a question, progress, failure or finished-files
 * view. Answer and the Send button write answer.json back into a folder, and OpenFile opens a
 * produced document and brings its window forward.
 */
namespace Calsavel;

using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed partial class PostWindow : Form
{
    /// <summary>
    /// Builds and writes one report request; when previousId is set it asks for a change to an
    /// earlier report instead, so figures, outline and presets are skipped and the brief text
    /// becomes the change.
    /// </summary>
    async void Submit()
    {
        UiContext();
        if (run is null) return;
        // Figure making awaits while the UI stays live, so this flag stops a second click from
        // starting an overlapping request.
        if (makingFigures) return;
        UserSettings settings = UserSettings.Load();
        bool ai = settings.AiReports == "yes" && !SoloPlan.IsFree;
        List<string> picked = formats.Where(kv => kv.Value.Checked).Select(kv => kv.Key).ToList();
        if (picked.Count == 0)
        {
            Ui.Notice("note", "Tick at least one kind of file (PDF, Word, PowerPoint or HTML).", true, this);
            return;
        }
        // Presets belong only to a new report; a change request sends none.
        List<string>? presets = previousId is null ? Presets() : null;
        settings.ReportLanguage = lang.Text;
        settings.AnonymiseReports = anon.Checked;
        // Language and anonymise choices are saved before the folder is claimed, so they persist
        // even if claiming fails.
        settings.Save();
        string? dir = SoloReportId.Claim(SoloReportDir);
        // Without a claimed folder nothing is written and the form stays as it is.
        if (dir is null) return;

        List<object> figures = new();
        if (previousId is null)
        {
            try
            {
                makingFigures = true;
                make.Enabled = false;
                // Figures are written into the claimed folder; a failure is only logged and noted,
                // and the request still goes out with no figures.
                figures = await MakeFigures(dir);
            }
            catch (Exception e)
            {
                Log.Write("figures: " + e.Message);
                aiNote.Text = "The figures could not be made (" + e.Message + "); the report uses Calsavel's standard pictures.";
            }
            finally
            {
                makingFigures = false;
                make.Enabled = true;
            }
        }

        List<string>? outline = previousId is null ? OutlineLines() : null;
        // Adds a convergence chart line when that chip is ticked and no line already mentions both
        // convergence and a chart; the "onvergence" match covers either capitalisation of the
        // first letter.
        if (outline is not null
            && chipButtons.Any(b => b.Checked && b.Text == "Convergence plot")
            && !outline.Any(l => l.IndexOf("onvergence", StringComparison.OrdinalIgnoreCase) >= 0 && l.Contains("chart")))
            outline.Insert(Math.Max(0, outline.Count - 1), "Mesh and convergence (chart)");
        // Same rule for shedding charts, only for runs that have shedding.
        if (outline is not null && ShedRun
            && chipButtons.Any(b => b.Checked && b.Text == "Shedding charts")
            && !outline.Any(l => l.IndexOf("shedding", StringComparison.OrdinalIgnoreCase) >= 0))
            outline.Insert(Math.Max(0, outline.Count - 1), ShedLine);

        // Empty lists and unused values are turned into null here so the WhenWritingNull option
        // leaves them out of request.json; fake and ask are likewise either true or absent.
        var request = new
        {
            figures = figures.Count > 0 ? figures : null,
            outline = outline?.Count > 0 ? outline : null,
            brief = previousId is null ? brief.Text.Trim() : previousBrief,
            presets = presets?.Count > 0 ? presets : null,
            change = previousId is null ? null : brief.Text.Trim(),
            previous = previousId,
            language = lang.Text,
            ai,
            anonymise = anon.Checked,
            formats = picked,
            created = DateTime.UtcNow.ToString("u"),
            units = Units.US(doc) ? "us" : "si",
            colours = StudyColours(StudyFolder(), lastViewJson ?? Store.Last),
            fake = testFlags?.Contains("fake") == true ? true : (bool?)null,
            ask = testFlags?.Contains("ask") == true ? true : (bool?)null,
        };
        // Test flags apply to this one request only.
        testFlags = null;
        Licence.WriteSidecar(dir);
        // request.json is written after the licence sidecar, and the pointer is written only once
        // the request file exists.
        Disk.WriteAllText(Path.Combine(dir, "request.json"), JsonSerializer.Serialize(request,
            new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull }));
        PointWatcherAt(dir);
        // Clearing these ends change mode, so the next Submit starts a new report.
        previousId = null;
        previousBrief = null;
        SetMaking(dir);
        ListOutputs();
    }

    /// <summary>A request folder outside the job root gets a pointer file in
    /// the root's _reports folder, so the solver finds it.</summary>
    internal static void PointWatcherAt(string dir)
    {
        try
        {
            // The trailing backslash stops a sibling such as a root name followed by "2" from
            // passing the prefix test.
            string root = Path.GetFullPath(Job.Root()).TrimEnd('\\') + "\\";
            // Folders inside the job root are already visible to the solver and need no pointer.
            if (Path.GetFullPath(dir).StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
            string outbox = Path.Combine(root, "_reports");
            Directory.CreateDirectory(outbox);
            // The pointer is named after the folder name plus eight hex digits hashed from its
            // lower-cased full path, so two folders with the same name in different places get
            // different pointer files.
            string name = Path.GetFileName(dir) + " " + ((uint)Path.GetFullPath(dir).ToLowerInvariant().GetHashCode()).ToString("x8") + ".json";
            Disk.WriteAllText(Path.Combine(outbox, name), JsonSerializer.Serialize(new { folder = Path.GetFullPath(dir) }));
        }
        catch (Exception e) { Log.Write("report pointer: " + e.Message); }
    }

    /// <summary>
    /// Rebuilds the whole output list; Submit, Answer and the row buttons call it after they change
    /// a folder.
    /// </summary>
    void ListOutputs()
    {
        if (run is null) return;
        outputs.SuspendLayout();
        outputs.Controls.Clear();
        listedWidth = outputs.ClientSize.Width;
        List<(string name, Control row)> rows = new();
        // Folders under OutRoot are shown as finished, with their files listed.
        if (Directory.Exists(OutRoot))
            foreach (string d in Directory.GetDirectories(OutRoot))
                rows.Add((Path.GetFileName(d), Row(d, true)));
        string soloRoot = SoloReportsRoot();
        if (Directory.Exists(soloRoot))
            foreach (string d in Directory.GetDirectories(soloRoot))
                if (!File.Exists(Path.Combine(d, "copied.txt")) && !File.Exists(Path.Combine(d, "cancel")))
                    rows.Add((Path.GetFileName(d), Row(d, false)));
        // Both sources are merged and ordered by folder name, descending in ordinal order.
        foreach (var (_, row) in rows.OrderByDescending(x => x.name, StringComparer.Ordinal))
            outputs.Controls.Add(row);
        if (rows.Count == 0)
            outputs.Controls.Add(new Label { Text = "Nothing yet: say what you want and click Make it.", AutoSize = true, ForeColor = Ui.Note });
        outputs.ResumeLayout();
    }

    /// <summary>
    /// Builds one row; done selects the finished-files view, otherwise status.json decides between
    /// question, progress and failure.
    /// </summary>
    Control Row(string dir, bool done)
    {
        // A missing or unreadable status or request file leaves its element undefined, and every
        // later ValueKind check then treats it as absent.
        JsonElement status = default;
        JsonElement rq = default;
        try
        {
            using JsonDocument d = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "status.json")));
            status = d.RootElement.Clone();
        }
        catch { }
        try
        {
            using JsonDocument d = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "request.json")));
            rq = d.RootElement.Clone();
        }
        catch { }

        // A folder with no status yet counts as queued and falls through to the progress view.
        string state = NoValue.Str(status, "status") ?? "queued";
        TableLayoutPanel row = new() { AutoSize = true, ColumnCount = 1, Margin = new(0, 0, 0, Ui.Px(8)), Width = RowW };
        string? title = NoValue.Str(status, "title");
        string asked = RequestText(rq);
        string name = Path.GetFileName(dir);
        // The heading uses at most the first 16 characters of the folder name with dots shown as
        // colons, for example "ab.cd" becomes "ab:cd"; a finished folder without a title shows its
        // full name unchanged.
        row.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(RowW, 0), Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Text = title is not null ? name[..Math.Min(16, name.Length)].Replace('.', ':') + " · " + title
                : done ? name : name.Replace('.', ':')[..Math.Min(16, name.Length)]
        });
        // Request text over 140 characters is cut to 137 plus an ellipsis.
        if (asked.Length > 0)
            row.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(RowW, 0), ForeColor = Ui.Note,
                Text = "“" + (asked.Length > 140 ? asked[..137] + "…" : asked) + "”"
            });

        if (!done && state == "question")
        {
            // An existing answer.json means the question was answered, so the row shows writing
            // and hides the answer box.
            bool answered = File.Exists(Path.Combine(dir, "answer.json"));
            double fraction = status.ValueKind == JsonValueKind.Object && status.TryGetProperty("fraction", out JsonElement fr)
                && fr.ValueKind == JsonValueKind.Number ? fr.GetDouble() : 0.3;
            row.Controls.Add(new ReportProgress(answered ? "writing" : "question", fraction, null) { Width = RowW, Height = Ui.Px(34) });
            row.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(RowW, 0), ForeColor = Color.FromArgb(30, 96, 176),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Text = answered ? "Answer sent: Claude continues with the report." : "Claude has a question:"
            });
            if (status.ValueKind == JsonValueKind.Object && status.TryGetProperty("questions", out JsonElement questions))
                foreach (JsonElement q in questions.EnumerateArray())
                    row.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(RowW, 0), Text = "• " + q.GetString() });
            if (!answered)
            {
                TextBox box = new() { Multiline = true, Width = RowW - Ui.Px(20), Height = Ui.Px(52), ScrollBars = ScrollBars.Vertical };
                Button send = new() { Text = "Send", AutoSize = true, MinimumSize = new Size(Ui.Px(80), 0) };
                send.Click += (_, _) => Answer(dir, box.Text.Trim());
                row.Controls.Add(box);
                row.Controls.Add(send);
                // These fields keep the box and folder of the last unanswered question row drawn,
                // so a later question row replaces an earlier one.
                answerBox = box;
                answerDir = dir;
            }
            return row;
        }

        if (!done && state != "failed")
        {
            double fraction = status.ValueKind == JsonValueKind.Object && status.TryGetProperty("fraction", out JsonElement fr)
                && fr.ValueKind == JsonValueKind.Number ? fr.GetDouble() : 0d;
            // The stage falls back to "reading" when a status file exists without a stage, and to
            // "sent" when there is no status file at all.
            string stage = NoValue.Str(status, "stage") ?? (status.ValueKind == JsonValueKind.Object ? "reading" : "sent");
            string? waitNote = null;
            // With no status file yet, the wait note explains why from the watcher's state: not
            // alive, busy with a simulation, or about to pick the request up.
            if (status.ValueKind != JsonValueKind.Object)
            {
                var (alive, watcherState) = RunState.Watcher();
                if (!alive)
                    waitNote = RunState.SolvesHere() ? RunState.ReviveAndSay()
                        : "the solver PC has not reported for a few minutes: it may be asleep or off, or its Calsavel watcher stopped. Wake it, or start Calsavel there.";
                else if (watcherState is not null && (watcherState.StartsWith("running") || watcherState.StartsWith("meshing") || watcherState.StartsWith("solving")))
                    waitNote = Job.RemoteSolver() is not null
                        ? "waiting for the solver PC: a simulation is running (reports are made between simulations)"
                        : "waiting: a simulation is running on this PC (reports are made between simulations)";
                else
                    waitNote = Job.RemoteSolver() is not null ? "sending the request to the solver PC" : "starting the report";
            }
            // The bar is taller when it has a wait note to show.
            row.Controls.Add(new ReportProgress(stage, fraction, waitNote) { Width = RowW, Height = Ui.Px(waitNote is not null ? 50 : 34) });
            row.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(RowW, 0), ForeColor = Color.FromArgb(30, 96, 176),
                Text = NoValue.Str(status, "step") ?? "Queued"
            });
            return row;
        }

        if (!done)
        {
            row.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(RowW, 0), ForeColor = Ui.Amber,
                Text = "Could not be made: " + (SoloEngineWords.Say(NoValue.Str(status, "note")) ?? "see the solver PC's log")
            });
            return row;
        }

        // Finished rows show the first sentence or clause of a note. For "Mesh too coarse. Try
        // finer." the split gives "Mesh too coarse", which is shorter than the full note without
        // its final dot, so " (more)" is added and the whole note goes in the tooltip.
        string? note = SoloEngineWords.Say(NoValue.Str(status, "note"));
        if (note is not null)
        {
            string shortNote = note.Split(new[] { ". ", ": " }, 2, StringSplitOptions.None)[0].TrimEnd('.');
            if (shortNote.Length > 90) shortNote = shortNote[..87] + "…";
            Label noteLabel = new()
            {
                AutoSize = true, MaximumSize = new Size(RowW, 0), ForeColor = Ui.Amber,
                Text = shortNote + (shortNote.Length < note.TrimEnd('.').Length ? " (more)" : "")
            };
            tip.SetToolTip(noteLabel, note);
            row.Controls.Add(noteLabel);
        }

        FlowLayoutPanel bar = new() { AutoSize = true, WrapContents = true, MaximumSize = new Size(RowW, 0) };
        void AddLink(string text, Action open, bool enabled)
        {
            Button b = new() { Text = text, AutoSize = true, Enabled = enabled };
            b.Click += (_, _) => open();
            bar.Controls.Add(b);
        }

        // The recorded file list wins; without one, the folder's files are listed in name order.
        List<string>? recorded = Recorded(dir);
        List<string> files = recorded ?? Directory.GetFiles(dir).OrderBy(x => x).ToList();
        bool missing = false;
        string? first = null;
        foreach (string file in files)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string fileName = Path.GetFileName(file);
            // Only known document and media kinds get a button. An MP4 named like "Run ·
            // video2.mp4" takes the part after the last " · " and shows "MP4 video 2".
            string? kind = ext switch
            {
                ".pdf" => "PDF",
                ".docx" => "Word",
                ".pptx" => "PowerPoint",
                ".html" => recorded is null && !fileName.StartsWith("Report") ? null : "HTML",
                ".mp4" => "MP4" + (fileName.Contains("video")
                    ? " " + Path.GetFileNameWithoutExtension(fileName).Split(" · ").Last().Replace("video", "video ").Trim()
                    : ""),
                ".gif" => "GIF",
                _ => null
            };
            if (kind is null) continue;
            // Without a recorded list, an HTML file is shown only if its name starts with "Report"
            // and the request asked for html.
            if (recorded is null && ext == ".html")
            {
                if (rq.ValueKind != JsonValueKind.Object || !rq.TryGetProperty("formats", out JsonElement wanted)) continue;
                if (!wanted.EnumerateArray().Any(x => x.GetString() == "html")) continue;
            }
            string path = file;
            bool exists = File.Exists(path);
            // Files named in the record but gone from disk get a disabled button, and the first
            // existing one becomes the Show in folder target.
            if (!exists) missing = true;
            else if (first is null) first = path;
            bool document = ext == ".pdf" || ext == ".docx" || ext == ".pptx" || ext == ".html";
            AddLink(document ? ShowWords(path) : kind, () => SoloReadyPopup.Open(path), exists);
        }

        if (recorded is not null)
        {
            if (first is not null)
            {
                // The local copy keeps the Show in folder target that was current when the button
                // was made.
                string shown = first;
                AddLink("Show in folder", () => ShowInFolder(shown), true);
            }
            if (missing)
                row.Controls.Add(new Label
                {
                    AutoSize = true, MaximumSize = new Size(RowW, 0), ForeColor = Ui.Note,
                    Text = first is null ? "The files were moved or deleted (filed elsewhere)." : "Some files were moved or deleted (filed elsewhere)."
                });
        }
        else AddLink("Show in folder", () => Ui.ShellOpen(dir, null), true);

        // Change it… needs AI reports switched on, a paid plan, and the report.json that the
        // change request builds on.
        if (UserSettings.Load().AiReports == "yes" && !SoloPlan.IsFree && File.Exists(Path.Combine(dir, "report.json")))
            AddLink("Change it…", () => ChangeReport(dir), true);

        row.Controls.Add(bar);
        return row;
    }

    /// <summary>
    /// Writes the reply that the question row looks for, then drops the folder from seen and
    /// redraws, so the row switches to the writing state.
    /// </summary>
    void Answer(string dir, string text)
    {
        Disk.WriteAllText(Path.Combine(dir, "answer.json"),
            JsonSerializer.Serialize(new { answer = text, at = DateTime.UtcNow.ToString("u") }, new JsonSerializerOptions { WriteIndented = true }));
        seen.Remove(dir);
        ListOutputs();
    }

    /// <summary>
    /// Opens one produced file through the shell; a file not on disk yet gets a notice instead.
    /// </summary>
    static void OpenFile(string p)
    {
        try
        {
            if (!File.Exists(p))
            {
                Ui.Notice("note", "The file is not here (yet):\n" + p + "\n\nIf the report was just made, a sync app (OneDrive, Dropbox) may still be copying it; try again in a moment, or Show in folder.", true, null);
                return;
            }
            // Passing -1 lets any process take the foreground, so the program that opens the
            // document can come to the front.
            AllowSetForegroundWindow(-1);
            Ui.ShellOpen(p, null);
            // bring the opened document's window to the front once it appears
            string stem = Path.GetFileNameWithoutExtension(p);
            int tries = 0;
            // Polls every 250 ms for the new window and gives up after 21 ticks, about five
            // seconds.
            System.Windows.Forms.Timer t = new() { Interval = 250 };
            t.Tick += (_, _) =>
            {
                tries++;
                nint found = IntPtr.Zero;
                EnumWindows((h, _) =>
                {
                    StringBuilder title = new(512);
                    GetWindowText(h, title, 512);
                    // A visible window matches if its title contains the file stem, or if the stem
                    // starts with the part of the title before " - " and the title is longer than
                    // 12 characters.
                    if (IsWindowVisible(h) && title.Length > 0
                        && (title.ToString().Contains(stem)
                            || stem.StartsWith(title.ToString().Split(" - ")[0].Trim()) && title.Length > 12))
                    {
                        found = h;
                        // Returning false ends the window enumeration at the first match.
                        return false;
                    }
                    return true;
                }, IntPtr.Zero);
                if (found != IntPtr.Zero)
                {
                    ShowWindow(found, 9);   // restore
                    SetForegroundWindow(found);
                }
                if (found != IntPtr.Zero || tries > 20)
                {
                    t.Stop();
                    t.Dispose();
                }
            };
            t.Start();
        }
        catch (Exception e)
        {
            Log.Write("open file: " + e.Message);
            Ui.Notice("note", $"Could not open {Path.GetFileName(p)}: {e.Message}\n\nUse Show in folder.", true, null);
        }
    }
}
