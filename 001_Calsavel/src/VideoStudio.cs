using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Calsavel.CadShape;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel;

/// <summary>Video studio: a film of the current 3D view, set up in the browser (shots, captions, voice) and encoded to MP4
/// in the study's films folder.</summary>
public sealed class VideoStudio : Form
{
    static VideoStudio? current;

    public static void Open(string view3d, string upAxis, bool us, string outDir, string where, IEnumerable<(string Label, string JsonObject)>? views, string? startView, string? defaults, IList<string>? runLabels = null, int runIndex = -1, Action<int>? pickRun = null, PartDocument? doc = null)
    {
        // Only one studio is open at a time; opening one closes the previous one.
        try { current?.Close(); } catch { }
        // part is set after construction. It is used only when the page reports "ready".
        current = new VideoStudio(view3d, upAxis, us, outDir, where, views, startView, defaults, runLabels, runIndex, pickRun) { part = doc };
        Ui.Modeless(current, Ui.Owner);
    }
    public static VideoStudio? Current => current;
    readonly string view3d, outDir, where, startView, defaults;
    readonly List<(string Label, string Json)> views;
    readonly WebView2? wv;
    string? frames;
    int frameCount;
    Action? stopAi;
    SoloAiReach.Watch soloReach;
    bool soloFree;
    public string? LastVideo, LastStatus = "", LastConsent;
    public bool FakeAi, OpenWhenDone;
    public string? ConsentAnswerForTest;
    /// <summary>How many pictures the last plan actually sent: -1 when the question about the pictures was closed without an
    /// answer, otherwise the count (0 when only the words went).</summary>
    public int LastPicturesSent = -1;
    PartDocument? part;
    internal PartDocument? Part => part;
    /// <summary>What the viewer answered to the part's geometry.</summary>
    public string? GeometryResult;
    public static Action<string>? TestJs;
    Action? stopIdeas;
    public int IdeasAsked;
    public int IdeasFromFile;
    string? voiceDir;
    public string? VoiceName;
    public string? AutoPrompt;
    public bool AutoOwn;
    public Action<string?, string?>? AutoDone;
    System.Windows.Forms.Timer? autoTimer;

    VideoStudio(string view3d, string upAxis, bool us, string outDir, string where, IEnumerable<(string, string)>? views, string? startView, string? defaults, IList<string>? runLabels, int runIndex, Action<int>? pickRun)
    {
        this.view3d = view3d; this.outDir = outDir; this.where = where;
        this.views = views?.ToList() ?? []; this.startView = startView; this.defaults = defaults;
        Text = "Calsavel: Video studio · " + where;
        Font = new Font("Segoe UI", 9f);
        ShowInTaskbar = false;
        BackColor = Color.White;
        StartPosition = FormStartPosition.Manual;
        // OWNER, not taskbar: "no taskbar" alone dropped the studio behind Inventor whenever Inventor was clicked, and a window
        // that vanishes behind its own app reads as the studio having been closed. It belongs to Inventor's window tree, stays
        // above it, and closes with it; the user switches normally (Alt-tab, taskbar) and nothing is on the taskbar twice.
        MinimizeBox = true;
        MaximizeBox = true;
        Ui.Place(this, "studio", new Size(Ui.Px(1240), Ui.Px(700)), new Size(Ui.Px(820), Ui.Px(480)));

        var web = Web.Viewer(view3d, upAxis, null, "studio", us, OnMsg, [("films.calsavel", VideoDir())]);
        web.Dock = DockStyle.Fill;
        Controls.Add(web);
        wv = web as WebView2;
        soloReach = SoloAiReach.Studio(this, web, Js);

        // Which run is filmed: switch after the fact, so a design that has been re-run since the film was started can still be
        // filmed from the latest run - the studio shows what it is about.
        if (runLabels is { Count: > 0 } && pickRun != null)
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Ui.Px(38), WrapContents = false, BackColor = Color.White,
                Padding = new Padding(Ui.Px(12), Ui.Px(6), Ui.Px(12), 0) };
            var kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(420), AccessibleName = "Run" };
            foreach (var l in runLabels) kind.Items.Add(l);
            // runIndex is clamped into the list, so -1 selects the first run.
            kind.SelectedIndex = Math.Max(0, Math.Min(runLabels.Count - 1, runIndex));
            kind.SelectedIndexChanged += (_, _) =>
            {
                var c = kind.SelectedIndex;
                // The pick is posted rather than run inside the combo's event, and choosing the
                // run already shown does nothing.
                if (c != runIndex && c >= 0)
                    BeginInvoke(new Action(() => pickRun(c)));
            };
            bar.Controls.Add(new Label { Text = "Film of:", AutoSize = true, Padding = new Padding(0, Ui.Px(4), Ui.Px(6), 0) });
            bar.Controls.Add(kind);
            Controls.Add(bar);
            // WinForms docks controls in reverse z-order. The Fill viewer is brought to the front
            // so it is laid out last and takes only the space the top bars leave.
            web.BringToFront();
        }
        // A run that has not converged will be filmed as it was, still changing: say so here, before the studio is used, so nobody
        // first makes a company film and is surprised only afterwards. Waiting on an unsettled run is the fix.
        try
        {
            var grade = PostWindow.Grade(outDir) ?? "";
            if (grade.Contains("not converged") || grade.Contains("not settled"))
            {
                Controls.Add(new Label
                {
                    Dock = DockStyle.Top, AutoSize = false, Height = Ui.Px(30), TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(Ui.Px(12), 0, Ui.Px(12), 0), BackColor = Color.FromArgb(255, 243, 224),
                    ForeColor = Color.FromArgb(122, 69, 0),
                    Text = "⚠ This run has not converged: the flow in the film may still change. For a film you rely on, run it longer (or film a converged run) first."
                });
                // Same reason: the warning bar is docked above the viewer, not under it.
                web.BringToFront();
            }
        }
        catch { }

        // Close order: remember the placement, stop pending AI waits, then delete the frames and
        // voice workspaces. current is cleared only if it still points at this window.
        FormClosed += (_, _) => { Ui.Remember(this, "studio"); stopAi?.Invoke(); stopIdeas?.Invoke(); Clean(); try { if (voiceDir != null) Directory.Delete(voiceDir, true); } catch { } if (ReferenceEquals(current, this)) current = null; Ui.FrontInventor(); };
    }

    void Js(string script)
    {
        // TestJs sees every script, even when there is no viewer. A failing hook never stops the
        // script from reaching the page.
        try { TestJs?.Invoke(script); } catch { }
        try { if (wv?.CoreWebView2 != null) wv.CoreWebView2.ExecuteScriptAsync(script); } catch { }
    }

    async Task SendGeometry(string js)
    {
        try
        {
            var r = await wv!.CoreWebView2.ExecuteScriptAsync(js);
            GeometryResult += " · viewer: " + r;
            Log.Write("video studio geometry: " + r);
        }
        catch (Exception x) { Log.Write("video studio geometry: " + x.Message); }
    }

    public async Task<string> Eval(string script)
    {
        // With no viewer the result is the text "no viewer" rather than an exception.
        if (wv?.CoreWebView2 == null) return "no viewer";
        return await wv.CoreWebView2.ExecuteScriptAsync(script);
    }

    void Status(string text, bool ok)
    {
        LastStatus = text;
        Js("calsavel.studioDone(" + JsonSerializer.Serialize(new { ok, text }) + ")");
    }

    void OnMsg(string type, string raw)
    {
        if (IsDisposed) return;
        // Messages are handled on the window's thread. The IsDisposed check comes first because
        // BeginInvoke on a disposed form throws.
        BeginInvoke(new Action(() =>
        {
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var m = doc.RootElement;
                switch (type)
                {
                    case "ready":
                        // Defaults first (commas, narration timing), then start in the GUI view - the story opens on the screen you
                        // pressed the button on.
                        if (!string.IsNullOrEmpty(defaults)) Js("calsavel.setDefaults(" + defaults + ")");
                        if (!string.IsNullOrEmpty(startView)) Js("calsavel.apply('start', " + startView + ")");
                        // A view whose JSON does not parse is left out rather than failing the
                        // whole init.
                        var offered = views.Select(v => { try { return new { label = v.Label, option = JsonDocument.Parse(v.Json).RootElement.Clone() }; } catch { return null; } })
                            .Where(v => v != null).ToList();
                        var (aiOk, aiWhy) = SoloAiReach.StudioStart(AiAssist.Allowed(), soloReach);
                        Js("calsavel.studioInit(" + JsonSerializer.Serialize(new { where = where + " · what you see in this 3D view is what the video shows", views = offered,
                            ai = aiOk, aiWhy = aiWhy, free = SoloPlan.IsFree, part = where }) + ")");
                        var (story, storyAt) = ReadStory();
                        Js("calsavel.storyInit(" + JsonSerializer.Serialize(new { folder = VideoDir(), defaultFolder = !ReadVideoJson().ContainsKey("folder"),
                            consent = ConsentWords(), ai = aiOk, audit = PostWindow.Grade(outDir) ?? "", fake = FakeAi,
                            story, storyAt, aiWhy, free = SoloPlan.IsFree }) + ")");
                        Films();
                        // The part's geometry goes to the viewer, once.
                        if (part != null)
                        {
                            var js = PostWindow.GeometryJs(part, out GeometryResult);
                            if (js != null) _ = SendGeometry(js);
                        }
                        AutoStart();
                        break;
                    case "autoFailed":
                        AutoEnd(null, m.TryGetProperty("why", out var reason) ? reason.GetString() : null);
                        break;
                    case "plan":
                        var prompt = m.GetProperty("prompt").GetString()!;
                        var factsJson = m.GetProperty("facts").GetRawText();
                        // Narration is on unless the page sends narrate: false.
                        var narrate = !m.TryGetProperty("narrate", out var n) || n.GetBoolean();
                        JsonElement? story2 = m.TryGetProperty("story", out var sEl) && sEl.ValueKind == JsonValueKind.Array ? sEl.Clone() : null;
                        Plan(prompt, factsJson, narrate, story2,
                             m.TryGetProperty("length", out var lenEl) && lenEl.ValueKind == JsonValueKind.Number ? lenEl.GetInt32() : 0);
                        break;
                    case "ideas":
                        Ideas(m.GetProperty("facts").GetRawText(),
                              m.TryGetProperty("force", out var fEl) && fEl.ValueKind == JsonValueKind.True,
                              m.TryGetProperty("keptOnly", out var koEl) && koEl.ValueKind == JsonValueKind.True);
                        break;
                    case "saveStory":
                        SaveStory(m.GetProperty("story").GetRawText());
                        break;
                    case "cancelPlan":
                        stopAi?.Invoke(); stopAi = null;
                        LastStatus = "plan cancelled"; Log.Write("video studio: planning cancelled");
                        break;
                    case "folder":
                        PickFolder();
                        break;
                    case "films":
                        Films();
                        break;
                    case "consentReset":
                        var d = ReadVideoJson();
                        d.Remove("pictures");
                        WriteVideoJson(d);
                        Js("calsavel.storyConsent(" + JsonSerializer.Serialize(ConsentWords()) + ")");
                        break;
                    case "openFolder":
                        try { Directory.CreateDirectory(VideoDir()); Ui.ShellOpen("explorer.exe", "\"" + VideoDir() + "\""); }
                        catch { }
                        break;
                    case "playFile":
                        // Only the file name is kept, so the page can open files only inside the
                        // films folder.
                        var pf = Path.Combine(VideoDir(), Path.GetFileName(m.GetProperty("file").GetString() ?? ""));
                        if (!File.Exists(pf)) break;
                        try { Ui.ShellOpen(pf, null); } catch { }
                        break;
                    case "voices":
                        Voices((m.GetProperty("lines").EnumerateArray().Select(x => x.GetString() ?? "").ToList()),
                               m.TryGetProperty("voice", out var vEl) ? vEl.GetString() : null);
                        break;
                    case "videoStart":
                        Clean();
                        frames = SoloVideoFiles.TempDir("calsavel-video-");
                        frameCount = 0;
                        // Free stamps every frame the encoder counted. Decided at the START: a licence that comes in mid-film
                        // reaches the next one rather than half of this one.
                        soloFree = SoloTrialMark.FreeNow();
                        break;
                    case "frame":
                        if (frames is null) break;
                        var b64 = m.GetProperty("data").GetString()!;
                        var comma = b64.IndexOf(',');
                        // The page sends a data URL, and the part before the comma is dropped.
                        // With no comma, IndexOf gives -1 and the whole string is decoded.
                        var jpeg = Convert.FromBase64String(b64[(comma + 1)..]);
                        // The frame index comes from the page and is padded to five digits,
                        // matching f%05d in Encode.
                        File.WriteAllBytes(Path.Combine(frames, $"f{m.GetProperty("i").GetInt32():D5}.jpg"), SoloFreeMark.Frame(jpeg, soloFree));
                        frameCount++;
                        break;
                    case "videoCancel":
                        Clean();
                        AutoEnd(null, "the film was stopped before it was finished");
                        break;
                    case "playVideo":
                        if (LastVideo is null || !File.Exists(LastVideo)) break;
                        try { Ui.ShellOpen(LastVideo, null); }
                        catch (Exception e) { Status("The video could not be opened: " + e.Message, false); }
                        break;
                    case "videoEnd":
                        _ = Encode(m.GetProperty("name").GetString()!, m.GetProperty("fps").GetInt32(), m.Clone());
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Write("video studio: " + type + ": " + e.Message);
                if (type == "plan")
                    Js("calsavel.studioPlan(" + JsonSerializer.Serialize(new { error = "The plan could not be asked for: " + e.Message }) + ")");
            }
        }));
    }

    /// <summary>Whether the plan may send the story's pictures: the study's kept answer, or the user is asked.</summary>
    string? PicturesAnswer(int n)
    {
        var kept = ReadVideoJson().GetValueOrDefault("pictures");
        // A kept answer for the study wins, so the question is asked only once when it was
        // remembered.
        if (kept is "send" or "text") return kept;
        // "none" stands for the question closed without an answer.
        if (ConsentAnswerForTest != null) return ConsentAnswerForTest == "none" ? null : ConsentAnswerForTest;
        using var f = Ui.NewForm("pictures to the AI");
        var q = new Label
        {
            AutoSize = true, MaximumSize = new Size(Ui.Px(470), 0), Padding = new Padding(0, 0, 0, Ui.Px(6)), UseMnemonic = false,
            Text = $"Your story has {n} picture{(n == 1 ? "" : "s")}. To plan the film from {(n == 1 ? "it" : "them")}, Calsavel sends your "
                 + $"words and the picture{(n == 1 ? "" : "s")} to its AI service (Claude by Anthropic, through Calsavel's licence service). "
                 + "Pictures sent to the AI show your part's shape. With \"Send the words only\", the picture" + $"{(n == 1 ? " stays" : "s stay")} on this PC.\n\n"
                 + "\"Leave part and study names out\" cannot hide what a picture shows: a part, a customer's name in a screenshot, another "
                 + "program's window. Send only pictures you may share."
        };
        var remember = new CheckBox { Text = "Don't ask again for this study", AutoSize = true, Margin = new Padding(0, 0, 0, Ui.Px(8)) };
        var send = new Button { Text = "Send with the pictures", DialogResult = DialogResult.Yes, AutoSize = true, MinimumSize = new Size(Ui.Px(150), 0) };
        var words = new Button { Text = "Send the words only", DialogResult = DialogResult.No, AutoSize = true, MinimumSize = new Size(Ui.Px(130), 0) };
        f.KeyPreview = true;
        f.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { f.DialogResult = DialogResult.Cancel; f.Close(); } };
        var row1 = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        row1.Controls.AddRange([words, send]);
        var cards = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Fill };
        cards.Controls.AddRange([q, remember, row1]);
        f.Controls.Add(cards);
        f.Shown += (_, _) => send.Focus();
        var answer = Ui.Modal(f, this);
        // Cancel is treated as the safe answer: nothing is sent.
        string? outcome = answer switch { DialogResult.No => "text", DialogResult.Yes => "send", _ => null };
        // Only a real answer is remembered; a cancelled question is asked again next time.
        if (outcome != null && remember.Checked)
        {
            var d = ReadVideoJson();
            d["pictures"] = outcome;
            WriteVideoJson(d);
        }
        Log.Write("video studio: pictures to the AI: " + (outcome ?? "no answer (nothing sent)") + (outcome != null && remember.Checked ? ", kept for the study" : ""));
        return outcome;
    }
    void PickFolder()
    {
        using var d = new FolderBrowserDialog { Description = "Where the films of this study are saved", UseDescriptionForTitle = true,
            SelectedPath = VideoDir(), ShowNewFolderButton = true };
        if (Ui.Modal(d, this) == DialogResult.OK && Directory.Exists(d.SelectedPath)) SetFolder(d.SelectedPath);
        else Js("calsavel.storyFolder(" + JsonSerializer.Serialize(new { folder = VideoDir(), defaultFolder = !ReadVideoJson().ContainsKey("folder") }) + ")");
    }

    /// <summary>The folder the films are saved in: the study's own "videos" folder until the user picks another place.</summary>
    public void SetFolder(string path)
    {
        var kept = ReadVideoJson();
        // Setting it back to the default clears the choice rather than remembering the default as a choice, so a later
        // default that moves is used too.
        if (string.IsNullOrEmpty(path) || string.Equals(Path.GetFullPath(path).TrimEnd('\\'),
            Path.GetFullPath(Path.Combine(outDir, "videos")).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            kept.Remove("folder");
        else
            kept["folder"] = path;
        WriteVideoJson(kept);
        // The viewer's films.calsavel host is mapped again, so it points at the new folder.
        MapFilms();
        Log.Write("video studio: films folder " + VideoDir());
        Js("calsavel.storyFolder(" + JsonSerializer.Serialize(new { folder = VideoDir(), defaultFolder = !ReadVideoJson().ContainsKey("folder"), saved = true }) + ")");
        Films();
    }

    /// <summary>The story is kept in the run's folder between openings.</summary>
    string StoryPath => Path.Combine(outDir, "video story.json");

    void SaveStory(string json)
    {
        try { File.WriteAllText(StoryPath, json, new UTF8Encoding(false)); }
        catch (Exception e) { Log.Write("video studio: keep the story: " + e.Message); }
    }

    (JsonElement? story, string? at) ReadStory()
    {
        try
        {
            if (!File.Exists(StoryPath)) return (null, null);
            using var doc = JsonDocument.Parse(File.ReadAllText(StoryPath));
            // The root is cloned because the document is disposed on return.
            return (doc.RootElement.Clone(), File.GetLastWriteTime(StoryPath)
                .ToString("d MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception e) { Log.Write("video studio: the kept story: " + e.Message); return (null, null); }
    }

    /// <summary>The narration voice, rendered beside the film. Windows' own voices serve where there is no network; a neural
    /// voice when there is one. Reports what the lines take in seconds, so the film can be cut to go with the words.</summary>
    async Task Voices(List<string> lines, string? voice = null)
    {
        try
        {
            // Each request starts from an empty folder, so recordings from an earlier narration
            // cannot be picked up by index.
            try { if (voiceDir != null) Directory.Delete(voiceDir, true); } catch { }
            voiceDir = SoloVideoFiles.TempDir("calsavel-voice-");
            string? fellBack = null;
            // The online voice is tried only for a name in Neural, and only when Ui.OnlineVoices
            // allows it. Otherwise the Windows voice speaks.
            if (voice != null && Neural.Contains(voice) && Ui.OnlineVoices(ref fellBack))
            {
                // The voices are recorded off the window's thread; progress is reported back on it.
                var got = await Task.Run(() => NeuralVoices(lines, voice, voiceDir, t => BeginInvoke(new Action(() => Status(t, true)))));
                // A failed asker (service not reachable, packages missing) falls through to Windows' own voice rather than
                // giving the narrator a silent language they did not ask for.
                if (got.OK)
                {
                    VoiceName = voice.Replace("Neural", "").Split('-').Last() + " (Microsoft, online)";
                    // A line with no file counts 0 s. The page gets one entry per line, in the
                    // same order as the lines it sent.
                    var took = lines.Select((t, i) => WavSeconds(Path.Combine(voiceDir, $"v{i:D2}.wav"))).ToList();
                    Log.Write($"video studio: narration by '{voice}', {took.Count(d => d > 0)} lines, {took.Sum():0.0} s");
                    Js("calsavel.studioVoices(" + JsonSerializer.Serialize(new { busy = took, voice = VoiceName }) + ")");
                    return;
                }
                Log.Write($"video studio: {voice}: {got.Why}; the Windows voice instead");
                fellBack = got.Why;
                // Partial neural files are removed before the Windows voice runs. Durations are
                // read by line index, so a leftover v{i}.wav would be timed as if the Windows
                // voice had spoken it.
                foreach (var stale in Directory.GetFiles(voiceDir)) { try { File.Delete(stale); } catch { } }
            }
            var json = Path.Combine(voiceDir, "lines.json");
            File.WriteAllText(json, JsonSerializer.Serialize(lines), new UTF8Encoding(false));
            var ps1 = Path.Combine(voiceDir, "say.ps1");
            File.WriteAllText(ps1, string.Join("\r\n",
                "param($json, $dir)",
                "Add-Type -AssemblyName System.Speech",
                "$s = New-Object System.Speech.Synthesis.SpeechSynthesizer",
                "$v = $s.GetInstalledVoices() | Where-Object { $_.Enabled -and $_.VoiceInfo.Culture.Name -eq 'en-GB' } | Select-Object -First 1",
                "if (-not $v) { $v = $s.GetInstalledVoices() | Where-Object { $_.Enabled -and $_.VoiceInfo.Culture.Name -like 'en-*' } | Select-Object -First 1 }",
                "if ($v) { $s.SelectVoice($v.VoiceInfo.Name) }",
                "$s.Rate = -1",
                "$x = Get-Content -Raw -Encoding UTF8 $json | ConvertFrom-Json; $lines = @($x)",
                "for ($i = 0; $i -lt $lines.Count; $i++) {",
                "  if ([string]::IsNullOrWhiteSpace($lines[$i])) { continue }",
                "  $s.SetOutputToWaveFile((Join-Path $dir ('v{0:D2}.wav' -f $i))); $s.Speak([string]$lines[$i]); $s.SetOutputToNull()",
                "}",
                "$s.Voice.Name"), new UTF8Encoding(true));
            // Windows PowerShell 5.1 reads a .ps1 WITHOUT a byte-order mark as the ANSI code page, so the script is written with
            // the mark. The lines themselves travel in a UTF-8 JSON file; keep the script's literals ASCII above.
            var ran = await Task.Run(() => RunToolOut("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{ps1}\" -json \"{json}\" -dir \"{voiceDir}\"", 300));
            // The script's last statement prints the voice it used, so the last line of output is
            // its name.
            VoiceName = (ran.Out ?? "").Trim().Split('\n').LastOrDefault()?.Trim();
            // The seconds each voice line takes, read off the files they were saved as, so the look and the ear are timed
            // together when the film is made.
            var busy = lines.Select((t, i) => WavSeconds(Path.Combine(voiceDir, $"v{i:D2}.wav"))).ToList();
            Log.Write($"video studio: narration by '{VoiceName}', {busy.Count(d => d > 0)} lines, {busy.Sum():0.0} s");
            // No line gave any audio, so the page gets an error rather than a narration of
            // silences.
            if (busy.All(d => d <= 0))
            {
                Js("calsavel.studioVoices(" + JsonSerializer.Serialize(new { error = "No Windows voice could speak the narration on this PC." }) + ")");
                return;
            }
            Js("calsavel.studioVoices(" + JsonSerializer.Serialize(new { busy, voice = VoiceName + (fellBack != null ? " (" + fellBack + ")" : "") }) + ")");
        }
        catch (Exception e)
        {
            Log.Write("video studio: voices: " + e.Message);
            Js("calsavel.studioVoices(" + JsonSerializer.Serialize(new { error = "The narration could not be recorded (" + e.Message + ")." }) + ")");
        }
    }

    public static readonly string[] Neural = ["en-GB-RyanNeural", "en-GB-SoniaNeural", "en-US-AndrewNeural", "en-US-AvaNeural"];

    /// <summary>The online neural voices, recorded with edge-tts in the engine's Python (set up once on first use) and
    /// converted to .wav with ffmpeg, one file per line.</summary>
    static (bool OK, string? Why) NeuralVoices(List<string> lines, string voice, string dir, Action<string> say)
    {
        string? py = null;
        try
        {
            using var e = JsonDocument.Parse(File.ReadAllText(EngineInfo.JsonPath));
            if (e.RootElement.TryGetProperty("python", out var p)) py = p.GetString();
        }
        catch { }
        if (string.IsNullOrEmpty(py) || !File.Exists(py)) return (false, "no Python in the engine");

        // The import is the test for edge-tts. pip runs only when it fails, and the import is
        // tried once more after the install.
        if (RunTool(py, "-c \"import edge_tts\"", 60).Code != 0)
        {
            say("Getting the voices (edge-tts, once) …");
            RunTool(py, "-m pip install --disable-pip-version-check --quiet edge-tts", 600);
            if (RunTool(py, "-c \"import edge_tts\"", 60).Code != 0) return (false, "edge-tts could not be set up");
        }
        var ff = Ffmpeg(say);	
        if (ff == null) return (false, "no ffmpeg");
        for (int i = 0; i < lines.Count; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            say($"Recording line {i + 1} of {lines.Count} ({voice.Replace("Neural", "").Split('-').Last()}) …");
            var txt = Path.Combine(dir, $"v{i:D2}.txt");
            var mp3 = Path.Combine(dir, $"v{i:D2}.mp3");
            var wav = Path.Combine(dir, $"v{i:D2}.wav");
            File.WriteAllText(txt, lines[i], new UTF8Encoding(false));
            // A slightly slower rate (-4%) for narration.
            var r = RunTool(py, $"-m edge_tts --voice {voice} --rate=-4% --file \"{txt}\" --write-media \"{mp3}\"", 120);
            // The first line that fails stops the whole set. Voices then records every line again
            // with the Windows voice, so neural and Windows lines are never mixed.
            if (r.Code != 0 || !File.Exists(mp3)) return (false, (r.Out ?? "").Trim().Split('\n').LastOrDefault() ?? "no answer");
            // The result is mono 16-bit PCM at 24 kHz. No metadata or encoder tag is written, so
            // the samples follow the 44 header bytes that WavSeconds counts on.
            var conv = RunTool(ff, $"-y -loglevel error -i \"{mp3}\" -ac 1 -ar 24000 -c:a pcm_s16le -map_metadata -1 -fflags +bitexact -flags:a +bitexact \"{wav}\"", 120);
            if (conv.Code != 0 || !File.Exists(wav)) return (false, "the voice could not be converted");
        }
        return (true, null);
    }

    /// <summary>Seconds of a .wav, read from the file rather than guessed: 44 header bytes, then the data at the byte rate the
    /// header gives.</summary>
    static double WavSeconds(string p)
    {
        // The byte rate sits at offset 28 of a standard 44-byte WAV header. For example, mono
        // 16-bit at 24000 Hz is 48000 bytes/s, so a 96044-byte file is (96044 − 44) / 48000 = 2.0
        // s. A missing file, a zero rate or a read error gives 0, which callers count as "not
        // spoken".
        try { if (!File.Exists(p)) return 0; var b = File.ReadAllBytes(p); int rate = BitConverter.ToInt32(b, 28); return rate > 0 ? (b.Length - 44D) / rate : 0; }
        catch { return 0; }
    }

    /// <summary>SubRip time: hh:mm:ss,mmm.</summary>
    static string Srt(double t)
    {
        // Negative times are clamped to zero.
        var ts = TimeSpan.FromSeconds(Math.Max(0, t));
        // Hours come from TotalHours, so a time past a day does not wrap. For example, 3725.5 s
        // gives 01:02:05,500.
        return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00},{ts.Milliseconds:000}";
    }

    /// <summary>The JPEGs are frames of a 3D view already rendered on the GPU, so turning them into an MP4 is ffmpeg's job, not the
    /// workstation's: it gets the frame rate and writes H.264 in MP4, the format that plays everywhere.</summary>
    async Task Encode(string name, int fps, JsonElement? end = null)
    {
        // The count and the folder are taken before the first await. Messages handled while ffmpeg
        // runs can change frameCount and frames.
        var n = frameCount;
        var kept = frames;
        string? mp4 = null;
        string? done = null;
        string? why = null;
        string? keptFolder = null;
        // At least two frames are needed for a film. The early return skips the finally below, so
        // the robot is told here.
        if (kept == null || n < 2)
        {
            Status("No frames came: no video was made.", false);
            AutoEnd(null);
            if (!IsDisposed) { SoloAttention.Flash(this); SoloReadyPopup.Failed(this, "video", LastStatus, null, null, null); }
            return;
        }
        try
        {
            var ff = await Task.Run(() => Ffmpeg(t => BeginInvoke(new Action(() => Status(t, true)))));
            if (ff == null)
            {
                Log.Write(SoloVideoFiles.NoEncoderLog());
                Directory.CreateDirectory(VideoDir());
                var moved = SoloVideoFiles.FramesFolder(VideoDir(), Safe(name));
                // The frames go to the films folder rather than being deleted. frames is cleared
                // so the finally's Clean and SoloFilming no longer point at them.
                Directory.Move(kept, moved);
                frames = null;
                keptFolder = moved;
                why = "The video encoder (ffmpeg) is not on this PC and could not be set up, so the frames could not be turned into an MP4.";
                Status("The video could not be made: the video encoder (ffmpeg) was not found on this PC. The frames are kept: open the frames.", false);
                return;
            }
            Directory.CreateDirectory(VideoDir());
            var final = Path.Combine(VideoDir(), Safe(name) + ".mp4");
            // The MP4 is made in a work file and put in place beside the other films at the end.
            mp4 = SoloVideoFiles.WorkMp4(kept);
            var C = System.Globalization.CultureInfo.InvariantCulture;
            string narration = "none"; var cues = new List<(double a, double b, string t)>();
            bool gif = false, webm = false, poster = false;
            if (end is { } e)
            {
                if (e.TryGetProperty("narration", out var nar)) narration = nar.GetString() ?? "none";
                if (e.TryGetProperty("cues", out var c)) foreach (var q in c.EnumerateArray())
                    cues.Add((q.GetProperty("start").GetDouble(), q.GetProperty("end").GetDouble(), q.GetProperty("text").GetString() ?? ""));
                gif = e.TryGetProperty("gif", out var g2) && g2.GetBoolean();
                webm = e.TryGetProperty("webm", out var w2) && w2.GetBoolean();
                poster = e.TryGetProperty("poster", out var p2) && p2.GetBoolean();
            }
            // The voice's lines, in order, each at its own second: the film mixes them in, so the words a customer reads are the
            // words they hear - the same lines the subtitles were cut into.
            var busy = new List<(string path, double at)>();
            if (narration == "voice" && voiceDir != null)
                for (int i = 0, j = 0; i < 64 && j < cues.Count; i++)
                {
                    var wav = Path.Combine(voiceDir, $"v{i:D2}.wav");
                    if (File.Exists(wav)) busy.Add((wav, cues[j++].a));
                }
            // Input 0 is the image sequence and the voice files follow it as inputs 1, 2, and so
            // on. That is why the filter below names them [i+1:a]. The f%05d pattern must match
            // the frame names written for the "frame" message.
            var inputs = $"-framerate {fps} -i \"{Path.Combine(kept, "f%05d.jpg")}\"" + string.Concat(busy.Select(x => $" -i \"{x.path}\""));
            string audio = "";
            if (busy.Count > 0)
            {
                // Each voice input is delayed to its cue's start, in milliseconds, on both
                // channels of the adelay pair. For example, a cue at 2.5 s gives adelay=2500|2500.
                // normalize=0 keeps amix from dividing every line's volume by the number of
                // inputs, so four lines are not each played at a quarter loudness.
                var delay = string.Concat(busy.Select((x, i) => $"[{i + 1}:a]adelay={(int)(x.at * 1000)}|{(int)(x.at * 1000)},volume=1.2[a{i}];"));
                var mix = string.Concat(busy.Select((_, i) => $"[a{i}]")) + $"amix=inputs={busy.Count}:normalize=0[aud]";
                audio = $" -filter_complex \"{delay}{mix}\" -map 0:v -map \"[aud]\" -c:a aac -b:a 160k";
            }
            Status($"Making the MP4 from {n} frames …", true);
            // Limited (TV) range, width and height padded to even numbers, 4:2:0 - the form of H.264 that plays everywhere.
            var mp4Video = " -c:v libx264 -vf \"scale=in_range=pc:out_range=tv,pad=ceil(iw/2)*2:ceil(ih/2)*2,format=yuv420p\" -color_range tv";
            // -t cuts the film to the frames' own length, so a voice line that runs past the last
            // frame cannot lengthen the video. For example, 150 frames at 30 fps gives -t 5.
            var makeMp4 = await Task.Run(() => RunTool(ff, $"-y -loglevel error {inputs}{audio}{mp4Video} -crf 20 -movflags +faststart -t {((double)n / fps).ToString("0.###", C)} \"{mp4}\"", 900));
            if (makeMp4.Code != 0 || !File.Exists(mp4))
            {
                why = "The video encoder (ffmpeg) stopped with an error while it made the MP4.";
                Log.Write(SoloVideoFiles.EncoderLog(ff, makeMp4.Code, makeMp4.Out, kept, n, mp4, final));
                SoloVideoFiles.DropWork(mp4);
                // The frames are all there is left of the film - keep them on the study's drive where the user goes to find it,
                // rather than deleting the only copy. Moved off the workspace so the next film can make its own.
                try
                {
                    var keepers = SoloVideoFiles.FramesFolder(VideoDir(), Safe(name));
                    Directory.Move(kept, keepers);
                    frames = null;
                    keptFolder = keepers;
                }
                catch (Exception e2) { Log.Write("video studio: keep frames: " + e2.Message); }
                Status(SoloVideoFiles.Line(keptFolder != null), false);
                return;
            }
            // The words the film's own narration speaks become sidecars beside it; the narration AUDIO is mixed in above.
            var extra = new List<string>();
            // Subtitles are written only when the film has narration and cues. Cue numbers start
            // at 1, as SubRip expects.
            if (narration != "none" && cues.Count > 0)
            {
                var srt = Path.ChangeExtension(mp4, ".srt");
                var sb = new StringBuilder();
                for (int i = 0; i < cues.Count; i++) sb.Append($"{i + 1}\n{Srt(cues[i].a)} --> {Srt(cues[i].b)}\n{cues[i].t}\n\n");
                File.WriteAllText(srt, sb.ToString(), new UTF8Encoding(false));
                extra.Add("subtitles");
            }
            if (gif)
            {
                var gf = Path.ChangeExtension(mp4, ".gif");
                // The GIF holds only the first 15 s, at 12 fps and 640 px wide. Its palette is
                // generated from the clip itself, then applied in the same pass.
                var mk = await Task.Run(() => RunTool(ff, $"-y -loglevel error -t 15 -i \"{mp4}\" -vf \"fps=12,scale=640:-1:flags=lanczos,split[a][b];[a]palettegen[p];[b][p]paletteuse\" \"{gf}\"", 600));
                if (mk.Code == 0 && File.Exists(gf)) extra.Add("GIF");
            }
            if (webm)
            {
                var wf = Path.ChangeExtension(mp4, ".webm");
                // -b:v 0 with -crf makes VP9 encode at constant quality, with no bitrate target.
                var mk = await Task.Run(() => RunTool(ff, $"-y -loglevel error -i \"{mp4}\" -c:v libvpx-vp9 -crf 34 -b:v 0 -c:a libopus \"{wf}\"", 1800));
                if (mk.Code == 0 && File.Exists(wf)) extra.Add("WebM");
            }
            if (poster)
            {
                var pf = Path.ChangeExtension(mp4, ".png");
                // The cover picture is taken at 35% of the film. For example, 300 frames at 30 fps
                // gives -ss 3.5.
                var mk = await Task.Run(() => RunTool(ff, $"-y -loglevel error -ss {(n / (double)fps * 0.35).ToString("0.##", C)} -i \"{mp4}\" -frames:v 1 \"{pf}\"", 120));
                if (mk.Code == 0 && File.Exists(pf)) extra.Add("cover picture");
            }
            mp4 = SoloVideoFiles.Place(mp4, Unique(final));
            LastVideo = mp4;
            done = mp4;
            Log.Write($"video studio: {mp4} ({n} frames, {new FileInfo(mp4).Length / 1024} kB, voice {busy.Count} lines{(extra.Count > 0 ? ", " + string.Join(", ", extra) : "")})");
            Status($"Saved: {Path.GetFileName(mp4)} ({(n / (double)fps).ToString("0.#", C)} s, {(new FileInfo(mp4).Length / 1048576.0).ToString("0.#", C)} MB"
                + $"{(busy.Count > 0 ? ", with the voice" : "")}{(extra.Count > 0 ? "; also " + string.Join(", ", extra) : "")}), in "
                + $"{(ReadVideoJson().ContainsKey("folder") ? VideoDir() : "the run's videos folder")}." + (OpenWhenDone ? " It opens now." : ""), true);
            Js("calsavel.studioDone(" + JsonSerializer.Serialize(new { ok = true, text = LastStatus, file = Path.GetFileName(mp4), dur = n / (double)fps,
                mb = new FileInfo(mp4).Length / 1048576.0, dropped = 0 }) + ")");
            Films();
            if (!IsDisposed)
            {
                SoloAttention.Flash(this);
                SoloReadyPopup.Ready(this, "video", [mp4], null);
            }
        }
        catch (Exception e)
        {
            why = SoloVideoFiles.Why(e);
            Log.Write("video studio: " + e);
            Status(SoloVideoFiles.Line(keptFolder != null), false);
        }
        finally
        {
            Clean();
            // A film that ends with no path reports LastStatus as its reason. Because AutoEnd
            // reports only once, this call does nothing when an earlier branch already reported.
            AutoEnd(done);
            if (done == null && !IsDisposed)
            {
                SoloAttention.Flash(this);
                SoloReadyPopup.Failed(this, "video", LastStatus, why, keptFolder != null ? "Show the frames" : null,
                    keptFolder != null ? new Action(() => SoloReadyPopup.ShowFolder(keptFolder)) : null);
            }
        }
    }

    /// <summary>If the studio was opened by the robot, start filming itself shortly after the page is ready: the camera has had its
    /// moment to draw the part, and the film is made from the 3D view exactly as a person would get it.</summary>
    void AutoStart()
    {
        // Auto-filming starts once per studio, and only when a prompt was given.
        if (AutoPrompt is null || autoTimer != null) return;
        // The timer fires once; Tick stops it before filming starts.
        autoTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        autoTimer.Tick += (_, _) =>
        {
            autoTimer.Stop();
            if (IsDisposed) return;
            Js("calsavel.studioAutoFilm(" + JsonSerializer.Serialize(new { prompt = AutoPrompt, useForNext = AutoOwn }) + ")");
        };
        autoTimer.Start();
        Disposed += (_, _) => { try { autoTimer?.Stop(); autoTimer?.Dispose(); } catch { } };
        // A closed window with a waiting robot is a reply that never comes: report it as such rather than leaving it to guess.
        FormClosed += (_, _) => AutoEnd(null, "the Video studio was closed before the film was made");
    }

    /// <summary>Report a film's end to whoever asked for it, once, on the studio's own thread. A film the robot asked for must
    /// always come back one way or the other: a path, or an explanation.</summary>
    void AutoEnd(string? mp4, string? why = null)
    {
        var done = AutoDone;
        // AutoDone and AutoPrompt are cleared before the callback runs, so a second report, even
        // from inside the callback, does nothing.
        if (done is null) return;
        AutoDone = null;
        AutoPrompt = null;
        try { done(mp4, mp4 == null ? (why ?? LastStatus) : null); }
        catch (Exception e) { Log.Write("video studio: auto film: " + e.Message); }
    }

    void Clean()
    {
        // The frames folder is only a workspace: it is removed once the film is done or dropped.
        try { if (frames != null && Directory.Exists(frames)) Directory.Delete(frames, true); }
        catch { }
        frames = null;
    }

    /// <summary>A film is in progress: frames are being collected.</summary>
    internal bool SoloFilming => frames is not null;

    static string Safe(string s)
    {
        // Characters not allowed in file names, plus '#' and '&', become spaces. Runs of spaces
        // are collapsed, and the name is cut at a word within 60 characters. For example, "Flow #2
        // & heat" gives "Flow 2 heat".
        foreach (var c in Path.GetInvalidFileNameChars().Concat(['#', '&']))
            s = s.Replace(c, ' ');
        s = Regex.Replace(s, @"\s{2,}", " ").Trim();
        // A name left empty becomes the default film name.
        if (s.Length == 0) return "Calsavel video";
        return SoloFileName.CutAtWord(s, 60);
    }

    static string Unique(string p) => SoloVideoFiles.Mp4(p);

    /// <summary>ffmpeg, found rather than shipped: it is on this PC, inside Python's own packages. If it is not there (the
    /// packages are a separate install from the engine) it can be fetched once - same service, same first-use experience as
    /// the narration voices.</summary>
    static string? Ffmpeg(Action<string>? say)
    {
        string? py = null;
        string? Find() => SoloVideoFiles.FindEncoder(py);
        try
        {
            using var e = JsonDocument.Parse(File.ReadAllText(EngineInfo.JsonPath));
            if (e.RootElement.TryGetProperty("python", out var p)) py = p.GetString();
        }
        catch { }
        // With no Python in the engine, no download is tried.
        if (string.IsNullOrEmpty(py) || !File.Exists(py)) return null;
        var have = Find();
        if (have != null) return have;
        say?.Invoke("Getting the video encoder (ffmpeg, about 30 MB, once) …");
        RunTool(py, "-m pip install --disable-pip-version-check --quiet imageio-ffmpeg", 600);
        return Find();
    }

    static (int Code, string? Out) RunToolOut(string exe, string args, int timeoutS)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        using var p = SoloLaunch.Start(psi)!;
        // Both pipes are read while the process runs. A child that fills the unread pipe would
        // block, and WaitForExit would only end at the timeout. This variant returns standard
        // output; a timeout kills the child and gives code -1.
        var drained = p.StandardOutput.ReadToEndAsync();
        var err = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(timeoutS * 1000)) { try { p.Kill(); } catch { } return (-1, ""); }
        return (p.ExitCode, drained.Result);
    }

    static (int Code, string? Out) RunTool(string exe, string args, int timeoutS)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        using var p = SoloLaunch.Start(psi)!;
        // Unlike RunToolOut, this returns standard error as Out, which is where ffmpeg and pip put
        // their messages. Standard output is still drained so the child cannot block on it.
        var err = p.StandardError.ReadToEndAsync();
        var drained = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(timeoutS * 1000)) { try { p.Kill(); } catch { } return (-1, "took too long"); }
        return (p.ExitCode, err.Result);
    }

    /// <summary>Ask the AI for a film plan from the prompt, the 3D view's facts and the story. Pictures in the story only go
    /// with the user's answer; off, nothing is asked.</summary>
    void Plan(string prompt, string factsJson, bool narrate, JsonElement? story = null, int length = 0)
    {
        // A new plan stops the wait on the previous one.
        stopAi?.Invoke(); stopAi = null;
        if (!AiAssist.Allowed())
        {
            Js("calsavel.studioPlan(" + JsonSerializer.Serialize(new { error = SoloPlan.IsFree
                ? "AI planning is in the full version. Without it, make Calsavel's own film: check its shots in 3D and type the narration yourself."
                : "The AI is switched off in Settings. Add the shots with the ＋ buttons." }) + ")");
            return;
        }
        // Malformed facts throw here. OnMsg catches the error and reports it to the page as a plan
        // error.
        var facts = JsonDocument.Parse(factsJson).RootElement.Clone();
        // The story's images: each one is a shot's own. What happens with them is the customer's to say, the first time: sent with
        // the words to the same service the AI already uses, or their words only (then they stay on this PC). The answer is kept for the
        // study, so it is asked once.
        var stories = new List<Dictionary<string, string>>();
        if (story is { } s) foreach (var step in s.EnumerateArray())
        {
            // A step with both an image and text counts as an image only.
            if (step.TryGetProperty("image", out var img) && img.ValueKind == JsonValueKind.String)
                stories.Add(new() { ["image"] = img.GetString()! });
            else if (step.TryGetProperty("text", out var txt) && txt.ValueKind == JsonValueKind.String)
                stories.Add(new() { ["text"] = txt.GetString()! });
        }
        var pictures = stories.Count(p => p.ContainsKey("image"));
        LastConsent = null;
        if (pictures > 0)
        {
            var answer = PicturesAnswer(pictures);
            // "none" records that the question was closed, for LastConsent.
            LastConsent = answer ?? "none";
            if (answer == null)
            {
                LastPicturesSent = -1;
                Js("calsavel.studioPlan(" + JsonSerializer.Serialize(new { error = "Nothing was sent: the question about the pictures was closed without an answer. Plan the film again to answer it." }) + ")");
                return;
            }
            // "text" drops every image step and keeps the paragraphs.
            if (answer == "text") stories = stories.Where(p => !p.ContainsKey("image")).ToList();
            Js("calsavel.storyConsent(" + JsonSerializer.Serialize(ConsentWords()) + ")");
        }
        // The picture count is taken after the filter, so it is 0 when only the words go.
        LastPicturesSent = stories.Count(p => p.ContainsKey("image"));

        // The run's summary travels beside the 3D facts.
        JsonElement? steps = null;
        try
        {
            var f = Path.Combine(outDir, "summary.json");
            if (File.Exists(f)) { using var summary = JsonDocument.Parse(File.ReadAllText(f)); steps = summary.RootElement.Clone(); }
        }
        catch { }
        // Empty stories and a length of 0 are sent as null, not as empty values.
        var req = new { task = "video_plan", prompt, where, facts, steps, narrate, stories = stories.Count > 0 ? stories : null, length = length > 0 ? length : (int?)null,
            audit = PostWindow.Grade(outDir), fake = FakeAi ? (bool?)true : null };
        var id = AiAssist.Send(req);
        Log.Write($"video studio: plan asked ({stories.Count(p => p.ContainsKey("text"))} paragraphs, {LastPicturesSent} pictures, length {(length > 0 ? length + " s" : "free")})");
        // Progress is recorded every 5 s while the plan is awaited.
        stopAi = AiAssist.Wait(id, s => { if (s % 5 == 0 && s > 0) LastStatus = $"planning {s} s"; },
            el =>
            {
                stopAi = null;
                LastStatus = "planned";
                Js("calsavel.studioPlan(" + el.GetRawText() + ")");
            },
            why =>
            {
                stopAi = null;
                LastStatus = "plan failed: " + why;
                Js("calsavel.studioPlan(" + JsonSerializer.Serialize(new { error = why }) + ")");
            }, timeoutS: 180);    }

    /// <summary>The study's remembered video settings (films folder, the answer to the pictures question), kept beside the
    /// run's folder so a study asks once only.</summary>
    string VideoJsonPath => Path.Combine(Path.GetDirectoryName(outDir.TrimEnd('\\', '/')) ?? outDir, "Calsavel video.json");

    /// <summary>
    /// A missing, unreadable or malformed file reads as no settings.
    /// </summary>
    Dictionary<string, string> ReadVideoJson()
    {
        try { if (File.Exists(VideoJsonPath)) return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(VideoJsonPath)) ?? new(); }
        catch { }
        return new();
    }

    void WriteVideoJson(Dictionary<string, string> d)
    {
        try { File.WriteAllText(VideoJsonPath, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception e) { Log.Write("video studio: settings: " + e.Message); }
    }

    /// <summary>Where this study's films are saved: its own folder by default, or the folder the user picked with Browse.</summary>
    string VideoDir()
    {
        var v = ReadVideoJson().GetValueOrDefault("folder");
        // A picked folder that no longer exists falls back to the run's videos folder.
        return string.IsNullOrWhiteSpace(v) || !Directory.Exists(v) ? Path.Combine(outDir, "videos") : v;
    }

    /// <summary>Makes the chosen folder addressable in the viewer as films.calsavel/<file>, so a saved film plays in the page beside
    /// a story without the browser's local-file security and without a second player.</summary>
    void MapFilms()
    {
        try
        {
            var dir = VideoDir();
            Directory.CreateDirectory(dir);
            wv?.CoreWebView2?.SetVirtualHostNameToFolderMapping("films.calsavel", dir,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
        }
        catch (Exception e) { Log.Write("video studio: films folder: " + e.Message); }
    }

    object ConsentWords()
    {
        var v = ReadVideoJson().GetValueOrDefault("pictures");
        string text = v == "send" ? "Pictures in the story go to the AI with the words (your answer for this study). Pictures sent to the AI show your part's shape."
            : v == "text" ? "Only the words go to the AI; the pictures stay on this PC (your answer for this study)."
            : "Before pictures go to the AI, Calsavel asks. Pictures sent to the AI show your part's shape.";
        // With no kept answer the page is told "ask".
        return new { pictures = v ?? "ask", text };
    }
    void Films()
    {
        try
        {
            var dir = VideoDir();
            // Only the 40 newest MP4s are listed, each with the sidecars found beside it.
            var list = Directory.Exists(dir) ? new DirectoryInfo(dir).GetFiles("*.mp4").OrderByDescending(f => f.LastWriteTimeUtc).Take(40).Select(f => new
            {
                name = Path.GetFileNameWithoutExtension(f.Name), file = f.Name, mb = Math.Round(f.Length / 1048576.0, 1),
                at = f.LastWriteTime.ToString("d MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                extra = new[] { (".srt", "subtitles"), (".gif", "GIF"), (".webm", "WebM"), (".png", "cover picture") }
                    .Where(x => File.Exists(Path.ChangeExtension(f.FullName, x.Item1))).Select(x => x.Item2).ToArray()
            }).ToList() : new();
            Js("calsavel.storyFilms(" + JsonSerializer.Serialize(list) + ")");
        }
        catch (Exception e) { Log.Write("video studio: films: " + e.Message); }
    }

    /// <summary>Ask the AI for ideas for a video from the 3D view's facts and the run's summary; ideas once made are kept
    /// beside the study and offered again from the file.</summary>
    void Ideas(string factsJson, bool force = false, bool keptOnly = false)
    {
        if (!AiAssist.Allowed()) { Js("calsavel.storyIdeas(" + JsonSerializer.Serialize(new { error = "off" }) + ")"); return; }
        var kept = Path.Combine(outDir, "video ideas.json");
        // force skips the kept file and asks the AI again.
        if (!force && File.Exists(kept))
        {
            // Ideas are kept beside the study, so opening it again is free of charge and EARLIER than the robot's brain's reply
            // would come. The window is told whether they came from a file or were just made.
            try
            {
                using var keptDoc = JsonDocument.Parse(File.ReadAllText(kept));
                Js("calsavel.storyIdeas(" + JsonSerializer.Serialize(new { ideas = keptDoc.RootElement.GetProperty("ideas").Clone(), kept = true,
                    when = File.GetLastWriteTime(kept).ToString("d MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture) }) + ")");
                IdeasFromFile++;
                return;
            }
            catch (Exception e) { Log.Write("video studio: kept ideas: " + e.Message); }
        }
        // keptOnly never asks the AI; the page is only offered to ask.
        if (keptOnly) { Js("calsavel.storyIdeas(" + JsonSerializer.Serialize(new { offer = true }) + ")"); return; }
        JsonElement? summary = null;
        try { var f = Path.Combine(outDir, "summary.json"); if (File.Exists(f)) { using var doc = JsonDocument.Parse(File.ReadAllText(f)); summary = doc.RootElement.Clone(); } }
        catch { }
        var facts = JsonDocument.Parse(factsJson).RootElement.Clone();
        var req = new { task = "video_ideas", where, facts, summary, audit = PostWindow.Grade(outDir), fake = FakeAi ? (bool?)true : null };
        var id = AiAssist.Send(req);
        Log.Write("video studio: ideas asked");
        // A new ideas request stops the wait on the previous one.
        stopIdeas?.Invoke(); IdeasAsked++;
        stopIdeas = AiAssist.Wait(id, _ => { },
            el =>
            {
                stopIdeas = null;
                Js("calsavel.storyIdeas(" + el.GetRawText() + ")");
                // Only a non-empty list of real AI ideas is kept; fake answers are never written
                // to the file.
                try { if (el.TryGetProperty("ideas", out var fromAi) && fromAi.GetArrayLength() > 0 && !FakeAi)
                    File.WriteAllText(kept, JsonSerializer.Serialize(new { ideas = fromAi })); }
                catch (Exception e) { Log.Write("video studio: keep ideas: " + e.Message); }
            },
            why => { stopIdeas = null; Js("calsavel.storyIdeas(" + JsonSerializer.Serialize(new { error = why }) + ")"); }, timeoutS: 180);
    }
}
