/*
 * Drives the video studio from end to end inside the self-test and records each observation in the
 * report's "video" object, which later checks read. If the spec asks for one, a second run is set
 * up and followed to its end first. Then test hooks are swapped in: scripts posted to the page are
 * collected, and shell launches are recorded instead of started. Inside ResultsDrive.With the
 * studio is opened by one of two routes. Its private handlers, reached by reflection, are fed a
 * plan, narration, frames drawn by an external renderer, and the film's end. The finally block
 * puts SoloRun.Hold and both hooks back whatever happened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Calsavel;

internal static partial class SelfTest
{
    /// <summary>The video branch. It opens the studio on the run's results, from the results window or,
    /// after a second run, from Find. It feeds the renderer's frames through the page's own "frame"
    /// handler and lets "videoEnd" encode the film. It then checks the file and that Play and Open folder
    /// are handed to the operating system under a faked shell.</summary>
    private static void VideoChecks(StepPartModel part, JsonObject study, string file, CheckFn Check, JsonObject report)
    {
        var v = new JsonObject();
        // The report entry is attached before any work, so values written so far still appear in
        // the report if a later step throws.
        report["video"] = v;
        var spec = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        var doc = part.Doc;
        SoloWindows.Tick(part);
        // The result is asserted non-null, so the study must already hold a finished run when this
        // branch starts.
        var run = Studies.LastRun(doc)!;
        v["run"] = RunJson(run);

        // the second run is set up and sent through the windows while SoloRun.Hold is set, then followed to its end
        RunInfo? run2 = null;
        // A missing "second_speed" key casts to null and skips the branch, which leaves run2 null
        // and selects the results-window route further down.
        if ((double?)spec["second_speed"] is double speed2)
        {
            // Hold is forced on only while the second run is set up and sent, and the saved value
            // is put back before Follow waits for the run.
            bool hold2 = SoloRun.Hold;
            SoloRun.Hold = true;
            var drive2 = WindowDrive.SecondRun(part, study, speed2);
            Check("M12x: the second run is set up and sent through the windows", drive2.Problems.Count == 0,
                string.Join(" | ", drive2.Problems));
            SoloRun.Hold = hold2;
            // "run_minutes" bounds how long the run is followed and defaults to 10 minutes.
            var runX = RunDrive.Follow(part, "run", TimeSpan.FromMinutes((double?)spec["run_minutes"] ?? 10));
            Check("M12x: the second run was followed to its end", runX.Problems.Count == 0,
                string.Join(" | ", runX.Problems));
            SoloWindows.Tick(part);
            // After the second run this is the newest run, which the Find route later expects the
            // studio to open on.
            run2 = Studies.LastRun(doc)!;
            v["run2"] = RunJson(run2);
        }

        // the scripts the studio posts back to its page are caught here instead
        var said = new List<string>();
        // The previous hook is kept so the finally block can restore it. Each script is appended
        // to said in order, so Said can search from a given count onward.
        var evalOld = VideoStudio.TestJs;
        VideoStudio.TestJs = s => said.Add(s);

        // Defaults when the spec omits them: 12 fps, a 640x360 film, a 10-minute limit for the
        // frame renderer, and a fixed film name.
        int fps = spec["fps"]?.GetValue<int>() ?? 12;
        int width = spec["width"]?.GetValue<int>() ?? 640, height = spec["height"]?.GetValue<int>() ?? 360;
        double minutes = spec["minutes"]?.GetValue<double>() ?? 10;
        string name = (string?)spec["name"] ?? "Solo video check";

        // Play and Open folder hand the film to the operating system: here that is recorded instead of launched
        var opened = new JsonArray();
        v["shell_opened"] = opened;
        var openShellOld = Ui.TestShellOpen;
        // The fake records the target, its argument, and whether the target file or the unquoted
        // argument folder exists. Explorer receives a quoted folder path, which is why quotes are
        // trimmed before Directory.Exists.
        Ui.TestShellOpen = (exe, arg) =>
        {
            opened.Add(new JsonObject
            {
                ["exe"] = exe,
                ["arg"] = arg,
                ["exists"] = File.Exists(exe) || Directory.Exists(arg?.Trim('"')),
            });
            // Each hand-off also goes into the drive's step log, so the report shows when Play or
            // Open folder fired.
            Drive.Steps.Add($"handed to Windows: {exe}" + (arg != null ? " " + arg : ""));
        };

        // the test licence is activated through Solo's own Licence before the studio is opened
        if (spec["activate"] is JsonValue activate)
        {
            string key = (string)activate!;
            // Task.Run keeps the awaited activation off the caller's synchronization context while
            // the result is waited for synchronously.
            Licence.Answer actv = Task.Run(() => Licence.Activate(key)).GetAwaiter().GetResult();
            Check("the test licence is activated through Solo's own Licence (the test copy)", actv.Ok, actv.Ok ? Licence.Api : actv.Message);
        }

        // Hold stays set for the whole studio drive and is restored in the finally block, even
        // when a check or DriveFailed ends the drive early.
        bool hold = SoloRun.Hold;
        SoloRun.Hold = true;
        try
        {
            var dr = ResultsDrive.With(part, rd =>
            {
                // The page handler and outDir field are required and stop the drive when absent.
                // VideoDir is optional, and without it FilmDir yields null.
                var onMsg = typeof(VideoStudio).GetMethod("OnMsg", BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? throw new DriveFailed("the Video studio has no page message handler");
                var outDir = typeof(VideoStudio).GetField("outDir", BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? throw new DriveFailed("the Video studio has no outDir");
                var mDir = typeof(VideoStudio).GetMethod("VideoDir", BindingFlags.NonPublic | BindingFlags.Instance);

                VideoStudio st;
                List<string>? lines;
                // Send and FilmDir read st when they are called, so once st is reassigned after
                // the "Film of" switch they act on the new studio.
                void Send(string type, string m) => onMsg.Invoke(st, [type, m]);
                string? FilmDir() => (string?)mDir?.Invoke(st, null);

                if (run2 == null)
                {
                    // the first route: this run's results window, the studio from its viewer
                    var winc = rd.OpenResults(run.JobFolder)
                        ?? throw new DriveFailed("the run's results did not open: " + rd.Messages.ToJsonString());
                    var onm = typeof(PostWindow).GetMethod("OnViewerMessage", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (onm == null) throw new DriveFailed("the results window has no viewer message handler");
                    Drive.Steps.Add("viewer: Video (message to the results window)");
                    // The results window's viewer handler gets the same type and JSON message its
                    // page would post for the Video button.
                    onm.Invoke(winc, ["video", "{\"type\":\"video\"}"]);
                    Drive.Pump(3);
                    st = VideoStudio.Current ?? throw new DriveFailed("Video did not open the Video studio");
                    Drive.Open(st);
                }
                else
                {
                    // Find's Video on a study of two runs: the studio opens on the newest run and its
                    // "Film of" list holds both; picking the other run reopens the studio on that run
                    Drive.Steps.Add("Find: Video");
                    // Only the callback that reports what Find found is wired. Its text is stored
                    // as find_said and quoted if no studio opens.
                    var toolsFind = new SoloFindShell(
                        () => part, () => null, null, hue => { }, found => v["find_said"] = found, null, null, null);
                    toolsFind.Video();
                    Drive.Pump(3);
                    st = VideoStudio.Current ?? throw new DriveFailed("Find's Video did not open the Video studio: " + (string?)v["find_said"]);
                    Drive.Open(st);
                    // The "Film of" list is found by its accessible name "Run" among all of the
                    // studio's controls.
                    var film = Drive.All(st).OfType<ComboBox>().FirstOrDefault(c => c.AccessibleName == "Run")
                        ?? throw new DriveFailed("the studio has no \"Film of\" list with two runs");
                    v["film_of"] = new JsonObject
                    {
                        ["items"] = new JsonArray(film.Items.Cast<object>().Select(x => (JsonNode)x.ToString()!).ToArray()),
                        ["index_before"] = film.SelectedIndex,
                        ["out_before"] = (string)outDir.GetValue(st)!,
                        ["title_before"] = st.Text,
                    };
                    // The first studio is kept so that, after the pick, the code can tell whether
                    // a new instance replaced it and whether the old one was closed.
                    var st0 = st;
                    Drive.Steps.Add("studio: Film of → " + film.Items[0]?.ToString());
                    // Index 0 is run 1, since the check below expects the newest run at index 1
                    // when the studio opens from Find.
                    film.SelectedIndex = 0;
                    Drive.Pump(6);
                    st = VideoStudio.Current ?? throw new DriveFailed("after \"Film of\" no studio is open");
                    var fo = (JsonObject)v["film_of"]!;
                    fo["switched"] = !ReferenceEquals(st, st0);
                    // The old studio counts as closed if it is disposed or its window handle no
                    // longer exists.
                    fo["old_closed"] = st0.IsDisposed || !st0.Created;
                    Drive.Open(st);
                    var filmAfter = Drive.All(st).OfType<ComboBox>().FirstOrDefault(c => c.AccessibleName == "Run");
                    fo["index_after"] = filmAfter?.SelectedIndex ?? -1;
                    fo["out_after"] = (string)outDir.GetValue(st)!;
                    fo["title_after"] = st.Text;
                    fo["run1_results"] = Studies.ResultsDir(run);
                    fo["run2_results"] = Studies.ResultsDir(run2);
                    // Passes only with exactly two list entries, the second one selected, and
                    // outDir on run 2's results folder.
                    Check("M12x: Film of: Find's Video opens on the newest run and the list holds both runs",
                        film.Items.Count == 2 && (int)fo["index_before"]! == 1
                            && SameDir((string)fo["out_before"]!, Studies.ResultsDir(run2)),
                        fo.ToJsonString());
                    // Also requires run 1 and run 2 to have different results folders, otherwise
                    // matching run 1's folder would prove nothing.
                    Check("M12x: Film of: picking run 1 makes the studio again on run 1 (its results, its title, the list on run 1)",
                        (bool)fo["switched"]! && SameDir((string)fo["out_after"]!, Studies.ResultsDir(run))
                            && (int)fo["index_after"]! == 0 && st.Text.Contains(run.Label)
                            && !SameDir(Studies.ResultsDir(run), Studies.ResultsDir(run2)),
                        fo.ToJsonString());
                }

                v["studio_title"] = st.Text;
                v["studio_out"] = (string)outDir.GetValue(st)!;
                v["video_dir"] = FilmDir();

                // "ready" is sent first, as the page does on load, before StudioControls works the
                // studio's other controls.
                Send("ready", "{\"type\":\"ready\"}");
                StudioControls(st, spec, v, Send, FilmDir, said, Check);

                // The films folder is read again because StudioControls may have changed it, for
                // example by choosing another folder.
                string? vdir = FilmDir();
                v["video_dir"] = vdir;
                // With "film": false the drive stops after the controls. Messages are kept, the
                // studio and windows are closed, and the outer code returns before the film
                // checks.
                if (spec["film"] is JsonValue fj && !(bool)fj)
                {
                    v["messages"] = rd.Messages.DeepClone();
                    try { st.Dispose(); } catch { }
                    rd.CloseAll();
                    return;
                }

                // the run whose results folder the studio has open gives the job folder for the frames
                string srcJob = (Studies.Runs(doc).FirstOrDefault(r => SameDir(Studies.ResultsDir(r), (string)v["studio_out"]!))
                    ?? throw new DriveFailed("no run of this study has the studio's results folder " + (string?)v["studio_out"])).JobFolder;
                v["film_job"] = srcJob;

                // the plan is asked for through the studio's own handler; the request folder it leaves
                // under the jobs' _ai folder is copied aside for the report
                string? planText = (string?)spec["plan"];
                if (planText != null)
                {
                    Drive.Steps.Add($"studio: typed \"{planText}\", Plan the film");
                    string aiLog = Path.Combine(SoloPaths.Jobs, "_ai");
                    // Folders already under _ai are noted so that the one the plan request creates
                    // can be found by difference. If several appear, the first listed is taken.
                    var beforeAi = Directory.Exists(aiLog) ? Directory.GetDirectories(aiLog).ToHashSet(StringComparer.OrdinalIgnoreCase) : new HashSet<string>();
                    // Send returns only after the handler does, so the request folder is looked
                    // for right away. The plan's "seconds" defaults to 0 here but to 3.0 in the
                    // renderer spec.
                    Send("plan", JsonSerializer.Serialize(new { type = "plan", text = planText, commentary = new { }, slow = true, seconds = (int?)spec["seconds"] ?? 0 }));
                    string? reqDir = Directory.Exists(aiLog) ? Directory.GetDirectories(aiLog).FirstOrDefault(x => !beforeAi.Contains(x)) : null;
                    v["plan_request_dir"] = reqDir;
                    if (reqDir != null)
                    {
                        // The request is copied to Home/ai-kept/video_plan, overwriting any
                        // earlier copy, so it survives whatever happens to the request folder
                        // later.
                        string keep = Path.Combine(SoloPaths.Home, "ai-kept", "video_plan");
                        Directory.CreateDirectory(keep);
                        File.Copy(Path.Combine(reqDir, "request.json"), Path.Combine(keep, "request.json"), true);
                        v["plan_request_kept"] = Path.Combine(keep, "request.json");
                        v["plan_sidecar_at_send"] = File.Exists(Path.Combine(reqDir, "licence.json"));
                    }
                    var swp = Stopwatch.StartNew();
                    // Waits up to four minutes for the status "planned" or one starting "plan
                    // failed", ticking runs and pumping messages meanwhile.
                    while (swp.Elapsed < TimeSpan.FromMinutes(4)
                        && st.LastStatus != "planned" && !st.LastStatus.StartsWith("plan failed"))
                    { SoloRun.Tick(); Drive.Pump(3); Thread.Sleep(500); }
                    v["plan_status"] = st.LastStatus;
                    v["plan_seconds"] = Math.Round(swp.Elapsed.TotalSeconds, 1);
                    try
                    {
                        // A kept request that cannot be read or parsed is ignored, and
                        // plan_request is left unset.
                        if (v["plan_request_kept"] is JsonValue kp)
                            v["plan_request"] = JsonNode.Parse(File.ReadAllText((string)kp!));
                    }
                    catch { }
                    // These record whether the request folder and its licence sidecar are still
                    // there after the plan finished, to compare with the state at sending.
                    v["plan_folder_left"] = reqDir != null && Directory.Exists(reqDir);
                    v["plan_sidecar_after"] = reqDir != null && File.Exists(Path.Combine(reqDir, "licence.json"));
                }

                // the narration: the studio's "voices" handler speaks the lines, with the picked voice if one is given
                lines = spec["voice_lines"] is JsonArray arr ? arr.Select(x => (string)x!).ToList() : null;
                if (lines != null)
                {
                    Drive.Steps.Add($"studio: narration of {lines.Count} lines, voice \"{(string?)spec["voice_pick"] ?? "Windows"}\"");
                    Send("voices", JsonSerializer.Serialize(new { type = "voices", text = lines, voice = (string?)spec["voice_pick"] }));
                    var sw = Stopwatch.StartNew();
                    // Waits up to three minutes for a voice name. On timeout, voice_name is
                    // recorded as null and the drive goes on.
                    while (st.VoiceName == null && sw.Elapsed < TimeSpan.FromMinutes(3)) { Drive.Pump(3); Thread.Sleep(300); }
                    Drive.Pump(3);
                    v["voice_name"] = st.VoiceName;
                    v["voice_seconds"] = Math.Round(sw.Elapsed.TotalSeconds, 1);
                    v["voice_status"] = st.LastStatus;
                    // voiceDir is a private field that must exist, otherwise the null-forgiving
                    // access throws. Only the .wav files in it are counted.
                    string? vd = (string?)typeof(VideoStudio).GetField("voiceDir", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(st);
                    v["voice_wavs"] = vd != null && Directory.Exists(vd) ? Directory.GetFiles(vd, "*.wav").Length : 0;
                    v["voice_engine_python_touched"] = false;
                }

                // the frames: the renderer draws them from the run's job folder after the spec written here
                string work = SoloPaths.Home;
                // The folder is named by UTC time to the second, so two drives started in the same
                // second would share it.
                string frames = Path.Combine(work, "video-frames", DateTime.UtcNow.ToString("yyyyMMddTHHmmss"));
                Directory.CreateDirectory(frames);
                // The spec sits beside the frames folder, not inside it: ".../video-frames/T"
                // gives ".../video-frames/T.spec.json". The ".." is resolved later by GetFullPath.
                string specFile = Path.Combine(frames, "..", Path.GetFileName(frames) + ".spec.json");
                File.WriteAllText(specFile, new JsonObject
                {
                    ["kind"] = (string?)spec["kind"] ?? "sweep",
                    ["field"] = (string?)spec["field"] ?? "speed",
                    ["seconds"] = ((double?)spec["seconds"]) ?? 3.0,
                    ["fps"] = fps,
                    ["title"] = name,
                }.ToJsonString());
                // The frames need a GuardRunner. Any other runner, or none, stops the drive here.
                var geo = SoloRun.Runner as GuardRunner ?? throw new DriveFailed("no guard runner on this PC: the frames need pvpython through the guard");
                var info = geo.StartInfo(srcJob);
                // The guard's start info is kept for the job, but its argument list is replaced
                // entirely by the renderer script and its options.
                info.ArgumentList.Clear();
                foreach (var arg in new[]
                {
                    Path.Combine(geo.Tools, "video_frames_solo.py"), Path.GetFullPath(srcJob),
                    "--spec", Path.GetFullPath(specFile), "--frames", frames, "--log", frames + ".guard.json",
                })
                    info.ArgumentList.Add(arg);
                var sw2 = Stopwatch.StartNew();
                using (var proc = SoloLaunch.Start(info)!)
                {
                    // Both pipes are read asynchronously before the wait, so the renderer cannot
                    // stall on a full output buffer.
                    var so = proc.StandardOutput.ReadToEndAsync();
                    var se = proc.StandardError.ReadToEndAsync();
                    while (!proc.HasExited && sw2.Elapsed < TimeSpan.FromMinutes(minutes)) { Drive.Pump(3); Thread.Sleep(500); }
                    // Past the limit, the renderer and its child processes are killed. A failed
                    // kill is ignored, and DriveFailed is thrown either way.
                    if (!proc.HasExited) { try { proc.Kill(true); } catch { } throw new DriveFailed($"the frames took longer than {minutes} min"); }
                    v["frames_exit"] = proc.ExitCode;
                    v["frames_out"] = so.Result.Trim();
                    // Only the last 400 characters of the error output are kept.
                    v["frames_err_tail"] = se.Result.Length > 400 ? se.Result[^400..] : se.Result;
                }
                v["frames_seconds"] = Math.Round(sw2.Elapsed.TotalSeconds, 1);
                // An ordinal sort on file names sets the frame order, so the renderer's names must
                // sort in drawing order.
                var pngs = Directory.GetFiles(frames, "*.png").OrderBy(x => x, StringComparer.Ordinal).ToList();
                v["frames"] = pngs.Count;
                // Fewer than two frames cannot make a film, so the drive stops and quotes the
                // renderer's output.
                if (pngs.Count < 2) throw new DriveFailed($"the renderer drew {pngs.Count} frames: {(string?)v["frames_out"]}");

                // hand the frames through the page's own handler, shrunk to the film's size, pumping every tenth
                Drive.Steps.Add($"studio page: videoStart, {pngs.Count} frames at {width}x{height}, videoEnd \"{name}\" at {fps} fps");
                Send("videoStart", "{\"type\":\"videoStart\"}");
                for (int i = 0; i < pngs.Count; i++)
                {
                    // Each PNG is stretched to width by height without keeping its aspect ratio,
                    // saved as JPEG, and sent as a base64 data URL with its index.
                    using (var bmp = Image.FromFile(pngs[i]))
                    using (var shrunk = new Bitmap(width, height))
                    {
                        using (var gg = Graphics.FromImage(shrunk))
                        {
                            gg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            gg.DrawImage(bmp, 0, 0, width, height);
                        }
                        using var ms = new MemoryStream();
                        shrunk.Save(ms, ImageFormat.Jpeg);
                        onMsg.Invoke(st, ["frame", JsonSerializer.Serialize(new
                        {
                            type = "frame", i, id = "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray())
                        })]);
                        // Messages are pumped on frames 0, 10, 20 and so on, which lets the UI
                        // keep up without pumping after every frame.
                        if (i % 10 == 0) Drive.Pump(3);
                    }
                }
                Drive.Pump(3);
                // frameCount is the studio's private count of frames it accepted. It is compared
                // with the number sent.
                v["frames_received"] = (int)typeof(VideoStudio).GetField("frameCount", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(st)!;
                // The film length in seconds: 36 frames at 12 fps gives 3.0.
                double len = pngs.Count / (double)fps;

                // the narration lines ride the end, spread over the film's length
                object Cue(string line, int index) => new { text = line, at = Math.Round(index * len / lines!.Count, 2) };
                List<object> commentary = lines == null ? new List<object>() : lines.Select(Cue).ToList();
                Send("videoEnd", JsonSerializer.Serialize(new
                {
                    type = "videoEnd", name, fps,
                    commentary = lines == null ? "none" : "voice", voiceLines = commentary,
                }));
                var sw3 = Stopwatch.StartNew();
                // Waits up to five minutes for a finished video, or for a status starting "The
                // MP4" or "No frames".
                while (st.LastVideo == null && sw3.Elapsed < TimeSpan.FromMinutes(5)
                    && !st.LastStatus.StartsWith("The MP4") && !st.LastStatus.StartsWith("No frames")) { Drive.Pump(3); Thread.Sleep(300); }
                Drive.Pump(3);
                v["encode_seconds"] = Math.Round(sw3.Elapsed.TotalSeconds, 1);
                v["status"] = st.LastStatus;
                v["video"] = st.LastVideo;
                // A null frames field is recorded as the studio having let go of its frame folder
                // after encoding.
                v["frames_folder_gone"] = typeof(VideoStudio).GetField("frames", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(st) == null;

                // Play, the film picked from the list, Open folder: each is handed to the (faked) shell
                Drive.Steps.Add("studio: ▶ Play the video, the film in the list, Open folder, the list again");
                // Play and playFile should each hand the film to the shell, which is why the later
                // check expects exactly two hand-offs of the film.
                Send("playVideo", "{\"type\":\"playVideo\"}");
                if (st.LastVideo != null) { Send("playFile", JsonSerializer.Serialize(new { type = "playFile", file = Path.GetFileName(st.LastVideo) })); }
                Send("openFolder", "{\"type\":\"openFolder\"}");
                // the films list comes back to the page through calsavel.storyFilms
                int asked0 = said.Count;
                Send("films", "{\"type\":\"films\"}");
                v["films_listed"] = Said(said, "calsavel.storyFilms(", asked0)?.DeepClone();
                v["messages"] = rd.Messages.DeepClone();
                try { st.Dispose(); } catch { }
                rd.CloseAll();
            });
            v["problems"] = new JsonArray(dr.Problems.Select(p => (JsonNode)p).ToArray());
            Check("the Video studio is driven through its own handlers", dr.Problems.Count == 0, string.Join(" | ", dr.Problems));
            // Without a film there is nothing to check. The finally block still restores the
            // hooks.
            if (spec["film"] is JsonValue fl2 && !(bool)fl2) return;

            string? video = (string?)v["video"];
            // The folder check runs only when the report holds a chosen folder. The film must sit
            // in that folder and appear by file name in the listed films.
            if (v["folder"] is JsonObject folder && (string?)folder["chosen"] is string chosen)
            {
                var listed = (v["films_listed"] as JsonArray)?.Select(x => (string?)x?["file"]).ToList() ?? new List<string?>();
                Check("M12x: folder: the film is saved into the chosen folder and the films list shows it",
                    video != null && SameDir(Path.GetDirectoryName(video)!, chosen) && listed.Contains(Path.GetFileName(video)),
                    video + " · listed " + string.Join(", ", listed));
            }
            if (v["film_of"] is JsonObject)
                Check("M12x: Film of: the film is made from run 1's results (the frames from run 1's job folder)",
                    SameDir((string)v["film_job"]!, run.JobFolder) && !SameDir((string)v["film_job"]!, run2?.JobFolder!),
                    (string?)v["film_job"]);
            // The film's directory must equal the studio's films folder, compared
            // case-insensitively with trailing separators trimmed.
            Check("the film is written in the studio's films folder (the run's videos folder or the one chosen)",
                video != null && File.Exists(video)
                    && string.Equals(Path.GetDirectoryName(video), ((string?)v["video_dir"])?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase),
                video ?? (string?)v["status"]);
            var handed = opened.OfType<JsonObject>().ToList();
            Check("Play hands the film to Windows' video player",
                video != null && handed.Count(x => string.Equals((string?)x["exe"], video, StringComparison.OrdinalIgnoreCase)) == 2,
                opened.ToJsonString());
            // Explorer must get the films folder, compared without quotes, and the recorded
            // existence flag must be true.
            Check("Open folder hands the films' folder to Explorer",
                handed.Any(x => (string?)x["exe"] == "explorer.exe"
                    && string.Equals(((string?)x["arg"])?.Trim('"'), (string?)v["video_dir"], StringComparison.OrdinalIgnoreCase)
                    && (bool)x["exists"]!),
                opened.ToJsonString());
        }
        finally
        {
            // Hold and both hooks get their saved values back. The test dialog hook is cleared to
            // null, not restored.
            SoloRun.Hold = hold;
            Ui.TestShellOpen = openShellOld;
            VideoStudio.TestJs = evalOld;
            Ui.TestDialog = null;
        }
    }
}
