using Calsavel.CadShape;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// The measurements of the post-processing window: keeping them with the study, working
/// them out for the selected run, and adding new ones.
/// </summary>
public sealed partial class PostWindow
{
    // ---------------- Measurements ----------------

    private PostWindow.MeasureStore LoadMeasures()
    {
        // Setting mstoreFile here is what MeasureForRun compares against to notice that the study
        // has changed.
        mstoreFile = System.IO.Path.Combine(StudyFolder(), "Calsavel measurements.json");
        try
        {
            if (File.Exists(mstoreFile))
            {
                // A file holding JSON null gives an empty store. A file that fails to read is
                // logged, and an empty store is returned too.
                return JsonSerializer.Deserialize<PostWindow.MeasureStore>(File.ReadAllText(mstoreFile)) ?? new PostWindow.MeasureStore();
            }
        }
        catch (Exception ex)
        {
            Log.Write("measurements: " + ex.Message);
        }
        return new PostWindow.MeasureStore();
    }

    private void SaveMeasures()
    {
        try
        {
            // The study folder may not exist yet. mstoreFile must already have been set by
            // LoadMeasures.
            Directory.CreateDirectory(Path.GetDirectoryName(mstoreFile)!);
            Disk.WriteAllText(mstoreFile, JsonSerializer.Serialize(mstore,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Log.Write("measurements: " + ex.Message);
        }
    }

    /// <summary>The measurements saved with the current study.</summary>
    public static List<PostWindow.MeasureDef> StudyMeasures(string studyFolder)
    {
        try
        {
            string f = Path.Combine(studyFolder, "Calsavel measurements.json");
            if (File.Exists(f))
            {
                // Must use the same file name as LoadMeasures, or the report and the window would
                // list different measurements.
                return JsonSerializer.Deserialize<PostWindow.MeasureStore>(File.ReadAllText(f))?.Items ?? [];
            }
        }
        catch (Exception ex)
        {
            Log.Write("study measurements: " + ex.Message);
        }
        return [];
    }

    /// <summary>The colour scale put aside with the current study, as the node to apply (or
    /// null). The report must read the same saved scale the viewer applies, or they disagree.</summary>
    public static System.Text.Json.Nodes.JsonNode? StudyColours(string studyFolder, string? lastView = null)
    {
        try
        {
            string vf = Path.Combine(studyFolder, "Calsavel views.json");
            // The view the viewer is on right now where it has passed one, else the last saved.
            string? last = lastView ?? (File.Exists(vf)
                ? JsonSerializer.Deserialize<PostWindow.ViewStore>(File.ReadAllText(vf))?.Last : null);
            // Its colour scale, converted to the saved form the viewer applies.
            if (last != null
                && System.Text.Json.Nodes.JsonNode.Parse(last) is System.Text.Json.Nodes.JsonObject sv
                && (sv.ContainsKey("pal") || sv.ContainsKey("scale")))
            {
                var pal = new System.Text.Json.Nodes.JsonObject { ["pal"] = sv["pal"]?.DeepClone() ?? new System.Text.Json.Nodes.JsonObject(), ["bg"] = sv["bg"]?.DeepClone() ?? (System.Text.Json.Nodes.JsonNode)"light" };
                var scales = new System.Text.Json.Nodes.JsonObject();
                if (sv["scales"] is System.Text.Json.Nodes.JsonObject sc)
                {
                    foreach (var kv in sc)
                    {
                        // Entries lacking lo or hi are skipped. A non-numeric lo or hi throws, and
                        // the whole call returns null instead of falling back to the user's
                        // colours.
                        if (kv.Value is System.Text.Json.Nodes.JsonObject so && so["lo"] != null && so["hi"] != null)
                        {
                            scales[kv.Key] = new System.Text.Json.Nodes.JsonArray((System.Text.Json.Nodes.JsonNode)so["lo"]!.GetValue<double>(), (System.Text.Json.Nodes.JsonNode)so["hi"]!.GetValue<double>());
                        }
                    }
                }
                // The single-field form is used only when there are no per-field scales. For
                // example, field "p" with scale [0,5] gives range {"p":[0,5]}.
                if (scales.Count == 0 && sv["scale"] is System.Text.Json.Nodes.JsonArray sa && sa.Count == 2 && sv["field"] != null)
                {
                    scales[sv["field"]!.GetValue<string>()] = new System.Text.Json.Nodes.JsonArray((System.Text.Json.Nodes.JsonNode)sa[0]!.GetValue<double>(), (System.Text.Json.Nodes.JsonNode)sa[1]!.GetValue<double>());
                }
                if (scales.Count > 0)
                {
                    pal["range"] = scales;
                }
                // A view with a scale but no field and no pal has nothing to apply, so it falls
                // through to the user's colours.
                if (sv.ContainsKey("pal") || scales.Count > 0)
                {
                    return pal;
                }
            }
            // Otherwise the easy-case colours put aside on its own.
            string colours = Calsavel.UserSettings.Load().Colours;
            // No saved view scale and no saved colours gives null.
            return string.IsNullOrEmpty(colours) ? null : System.Text.Json.Nodes.JsonNode.Parse(colours);
        }
        catch (Exception ex)
        {
            Log.Write("study colours: " + ex.Message);
            return null;
        }
    }

    private List<PostWindow.MeasureDef> SelectedDefs()
    {
        var defs = new List<PostWindow.MeasureDef>();
        foreach (var item in measureList.SelectedItems.Cast<ListViewItem>())
        {
            if (item.Tag is PostWindow.MeasureDef d)
            {
                defs.Add(d);
            }
        }
        return defs;
    }

    /// <summary>Begin looking at the selected run's measurements: what is already there
    /// shows at once, and anything in the library that has not been worked out for this
    /// run yet is worked out now, without asking.</summary>
    private void MeasureForRun()
    {
        // Measurements kept with the study belong to the study - not to the machine the
        // user happens to be sitting at, and not to whatever run is selected. Re-read
        // them whenever the open study changes.
        string studyFile = System.IO.Path.Combine(StudyFolder(), "Calsavel measurements.json");
        if (mstore == null || !string.Equals(studyFile, mstoreFile, System.StringComparison.OrdinalIgnoreCase))
        {
            mstore = null;
        }
        // A different run: its own numbers, and a round-trip still running for the run we
        // left must not land in this one.
        if (mFor != run?.JobFolder)
        {
            measured.Clear();
            runPatches = null;
            runCp = double.NaN;
            // Stops polling for the run we left. Clearing mBusy lets this run start its own
            // request at once.
            mStopWait?.Invoke();
            mStopWait = null;
            mBusy = false;
        }
        mFor = run?.JobFolder;
        ReadMeasured();
        FillMeasures();
        // "faces" entries are never worked out automatically.
        var unanswered = MStore.Items.Where(d => d.Kind != "faces" && !measured.ContainsKey(d.Id)).ToList();
        if (unanswered.Count > 0)
        {
            Measure(unanswered, auto: true);
        }
        mFaces.Visible = AroundPart;
        SyncFaceGroups();
        FillAbout();
    }

    private IEnumerable<string> MeasuredFiles()
    {
        // The run's own folder first; anything copied alongside it afterwards would
        // otherwise shadow what the run actually gave.
        if (!string.IsNullOrEmpty(run?.JobFolder))
            yield return System.IO.Path.Combine(run.JobFolder, "results", "measurements.json");
        if (!string.IsNullOrEmpty(ResDir))
            yield return System.IO.Path.Combine(ResDir, "measurements.json");
    }

    /// <summary>Read any measurements already kept for the selected run.</summary>
    private void ReadMeasured()
    {
        foreach (string file in MeasuredFiles())
        {
            try
            {
                if (!System.IO.File.Exists(file))
                {
                    continue;
                }
                var doc = JsonDocument.Parse(System.IO.File.ReadAllText(file));
                // Cloned so the stored elements stay valid independently of doc.
                var root = doc.RootElement.Clone();
                // cp is taken from every file read, so a later file replaces an earlier value,
                // unlike the items. heat is only ever set to true here, never back to false.
                if (root.TryGetProperty("cp", out var cp) && cp.ValueKind == JsonValueKind.Number)
                {
                    runCp = cp.GetDouble();
                }
                if (root.TryGetProperty("heat", out var heat) && heat.ValueKind == JsonValueKind.True)
                {
                    runHeat = true;
                }
                if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in items.EnumerateObject())
                    {
                        // The first file to give an id keeps it, and so does anything already in
                        // the dictionary, so the run's own folder wins over the results folder.
                        if (!measured.ContainsKey(p.Name))
                        {
                            measured[p.Name] = p.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("measurements read: " + ex.Message);
            }
        }
    }

    /// <summary>A measurement's description, as it is sent with the request.</summary>
    private static object Spec(PostWindow.MeasureDef d) => new {
        id = d.Id, name = d.Name, kind = d.Kind,
        patches = d.Patches,
        p0 = d.P0, n = d.N, cofr = d.Cofr, pick = d.Pick ?? "nearest",
    };

    /// <summary>Work out the library entries that are asked for, each on the patches it
    /// was bound to.</summary>
    private void Measure(List<PostWindow.MeasureDef> defs, bool auto = false, Action? then = null)
    {
        if (run?.JobFolder == null)
        {
            return;
        }
        // One measurement at a time, and the note under the buttons belongs to whichever
        // one is out still: a second request would look finished while nothing had
        // started on it.
        if (mBusy)
        {
            if (!auto)
            {
                measureNote.Text = "Still measuring the one before: one request at a time.";
            }
            return;
        }
        mBusy = true;
        measureNote.Text = defs.Count == 0 ? (Job.RemoteSolver() != null ? "Asking the solver PC for this run's boundaries…" : "Reading this run's boundaries…")
            : $"Measuring {(defs.Count == 1 ? $"\"{defs[0].Name}\"" : defs.Count + " measurements")} on {AiAssist.Who()}…";
        string baseNote = measureNote.Text;
        string dir;
        try
        {
            dir = AiAssist.Send(new { run = Path.GetFileName(run.JobFolder),
                                 studyCase = ShippedExampleRun(run) ? true : (bool?)null,
                                 measurements = defs.Select(Spec).ToList(), boundaries = defs.Count == 0 },
                          null, "_measure");
        }
        catch (Exception ex)
        {
            mBusy = false;
            measureNote.Text = (Job.RemoteSolver() != null ? "Could not reach the solver PC: " : "Could not start the measurement: ") + ex.Message;
            return;
        }
        string forRun = run.JobFolder;
        mStopWait = AiAssist.Wait(dir, secs => {
            if (secs % 2 == 0) measureNote.Text = baseNote.TrimEnd('…') + $"… {secs} s." + SoloRun.MeasureWaits(dir); },
            el => {
                mBusy = false;
                mStopWait = null;
                // A reply for a run that is no longer selected is dropped. mBusy has already been
                // cleared above, so the next request can still go out.
                if (forRun != run?.JobFolder)
                {
                    return; // the run has changed while this was out
                }
                TakePatches(el);
                if (el.TryGetProperty("cp", out var cp2) && cp2.ValueKind == JsonValueKind.Number)
                {
                    runCp = cp2.GetDouble();
                }
                // Unlike ReadMeasured, a heat value present but not true resets runHeat to false.
                if (el.TryGetProperty("heat", out var heat2))
                {
                    runHeat = heat2.ValueKind == JsonValueKind.True;
                }
                int done = 0;
                var notDone = new List<string>();
                if (el.TryGetProperty("items", out var items))
                {
                    foreach (var item in items.EnumerateArray())
                    {
                        string id = item.GetProperty("id").GetString()!;
                        // Cloned so the stored element stays valid independently of the reply.
                        measured[id] = item.Clone();
                        if (item.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                        {
                            done++;
                        }
                        else
                        {
                            notDone.Add((item.TryGetProperty("name", out var nm) ? nm.GetString() : id) + ": " + (item.TryGetProperty("error", out var er) ? er.GetString() : "not measured"));
                        }
                    }
                }
                // A boundaries-only request leaves no note behind.
                measureNote.Text = defs.Count == 0 ? ""
                    : notDone.Count == 0
                        ? "Measured in " + (el.TryGetProperty("seconds", out var s2) ? Fmt.F(s2.GetDouble(), "0") : "?") + " s."
                        : string.Join("\n", notDone);
                FillMeasures();
                then?.Invoke();
                // Whatever else is waiting – entries added while this ran, or that the
                // executable gave nothing for – goes out now, as one more request.
                var asked = new HashSet<string>(defs.Select(d => d.Id));
                var again = MStore.Items
                    .Where(d => d.Kind != "faces" && !measured.ContainsKey(d.Id) && !asked.Contains(d.Id))
                    .ToList();
                // Only follows a real measuring request, not a boundaries-only one. `then` may
                // already have started a request (PatchMenu leading to AddDef), hence the mBusy
                // check.
                if (defs.Count > 0 && again.Count > 0 && !mBusy)
                {
                    Measure(again, auto: true);
                }
            },
            why => {
                mBusy = false;
                mStopWait = null;
                measureNote.Text = why.Replace("the AI cannot answer now", "nothing can be measured now");
            }, timeoutS: 600);
    }

    /// <summary>Remember the labelled boundaries the executable reported, so a measurement
    /// can be bound to one of them.</summary>
    private void TakePatches(JsonElement el)
    {
        if (!el.TryGetProperty("patches", out var ps) || ps.ValueKind != JsonValueKind.Array)
        {
            return;
        }
        runPatches = [.. ps.EnumerateArray().Select(p => (
            name: p.GetProperty("name").GetString()!,
            label: p.TryGetProperty("label", out var lb) ? lb.GetString()! : p.GetProperty("name").GetString()!,
            role: p.TryGetProperty("role", out var ro) ? ro.GetString()! : "opening"))];
    }

    /// <summary>Add measurements by hand: these openings, or every outlet together, for a
    /// flow rate; these walls and bodies or all of them together for forces.</summary>
    private void PatchMenu(Control at, bool body)
    {
        // The boundaries are not known yet, so a boundaries-only request is made and the menu
        // reopens when it answers. If the request fails or there is no run, no menu appears.
        if (runPatches == null)
        {
            Measure([], then: () => PatchMenu(at, body));
            return;
        }
        var m = new ContextMenuStrip();
        var pick = runPatches.Where(p => body ? (p.role == "body" || p.role == "walls") : (p.role == "inlet" || p.role == "outlet" || p.role == "opening")).ToList();
        if (pick.Count == 0)
        {
            measureNote.Text = body ? "This run has no walls or bodies to measure."
                : "This run has no openings to measure.";
            return;
        }
        foreach (var p in pick)
        {
            m.Items.Add(p.label, null, (s, e) => Guard(() => AddDef(new PostWindow.MeasureDef {
                Kind = body ? "body" : "patch", Patches = [p.name], Name = p.label,
                // A body's forces are about turning it, so about its middle.
                Cofr = body ? BodyCentre() : null })));
        }
        // Several at once: every outlet together (or every body together).
        if (!body && pick.Count(p => p.role == "outlet") > 1)
        {
            m.Items.Add("Every outlet together", null, (s, e) => Guard(() => AddDef(new PostWindow.MeasureDef {
                Kind = "patch", Patches = pick.Where(p => p.role == "outlet").Select(p => p.name).ToList(),
                Name = "Every outlet" })));
        }
        if (body && pick.Count > 1)
        {
            m.Items.Add("All of them together", null, (s, e) => Guard(() => AddDef(new PostWindow.MeasureDef {
                Kind = "body", Patches = [.. pick.Select(p => p.name)], Name = "All walls and bodies", Cofr = BodyCentre() })));
        }
        Ui.Menu(m, at);
    }

    /// <summary>The part's middle: its solids' middle when it has any, else the middle of
    /// its bounding box.</summary>
    private double[] BodyCentre()
    {
        if (SoloMoments.SolidsMiddle(doc) is double[] o)
        {
            return o;
        }
        try
        {
            var b = doc.ComponentDefinition.RangeBox;
            // Averages the two corners and divides by 100 in one step: X from 0 to 20 gives 0.1.
            return [(b.MinPoint.X + b.MaxPoint.X) / 200.0,
                    (b.MinPoint.Y + b.MaxPoint.Y) / 200.0,
                    (b.MinPoint.Z + b.MaxPoint.Z) / 200.0];
        }
        catch
        {
            return [0, 0, 0];
        }
    }

    /// <summary>Remember a measurement and work it out.</summary>
    private void AddDef(PostWindow.MeasureDef d)
    {
        // Cancelling or leaving the name blank adds nothing.
        string? nm = Ui.Ask("new measurement", "Name of the measurement:", UniqueName(d.Name));
        if (string.IsNullOrWhiteSpace(nm))
        {
            return;
        }
        d.Name = nm.Trim();
        // An "m" followed by the first 8 hex digits of a new GUID.
        d.Id = "m" + Guid.NewGuid().ToString("N")[..8];
        d.Made = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") + "Z";
        // The entry is saved before it is measured, so it stays in the study even if measuring
        // fails.
        MStore.Items.Add(d);
        SaveMeasures();
        FillMeasures();
        Measure([d]);
    }

    /// <summary>
    /// Exact, case-sensitive match: "Flow" becomes "Flow 2", then "Flow 3".
    /// </summary>
    private string UniqueName(string n)
    {
        if (!MStore.Items.Any(x => x.Name == n))
        {
            return n;
        }
        for (int i = 2; ; i++)
        {
            if (!MStore.Items.Any(x => x.Name == n + " " + i))
            {
                return n + " " + i;
            }
        }
    }

    private void StartMeasurePick()
    {
        // Choosing the command again while picking cancels the pick.
        if (mPicking)
        {
            StopMeasurePick("Cancelled.");
            return;
        }
        var s = SoloAi.Selected(doc).Cast<object>().ToList();
        // Exactly one selected item is needed; anything else just shows the hint.
        if (s.Count == 1 && CutDef(s[0]) is PostWindow.MeasureDef cd)
        {
            AddDef(cd);
            return;
        }
        measureNote.Text = "First pick one face in the part's 3D view: a round face (across that pipe) or a flat face. "
            + "Then choose Across a passage again.";
    }

    /// <summary>Show the row with the stop button while something is being picked, and hide
    /// it otherwise.</summary>
    private void AddRow()
    {
        if (mRow1 != null)
        {
            mRow1.Visible = mPicking || fPicking;
        }
    }
    private void StopMeasurePick(string? msg)
    {
        mPicking = false;
        mCut.Text = "＋ Across a passage…";
        AddRow();
        try { mIe?.Stop(); } catch { }
        mIe = null;
        mSel = null;
        if (msg != null) measureNote.Text = msg;
    }

    /// <summary>The cut a selected face asks about.</summary>
    private static PostWindow.MeasureDef? CutDef(object o)
    {
        static double[]? Unit(double[] q)
        {
            double l = System.Math.Sqrt(q[0] * q[0] + q[1] * q[1] + q[2] * q[2]);
            // A vector shorter than 1e-12 has no direction, so it gives null.
            return l < 1e-12 ? null : new double[] { q[0] / l, q[1] / l, q[2] / l };
        }
        if (o is WorkPlane wp)
        {
            var pl = wp.Plane;
            // A work plane asks for "all", while faces ask for "nearest". Spec sends "nearest"
            // whenever Pick is null.
            return new PostWindow.MeasureDef { Kind = "cut", Pick = "all",
                P0 = [pl.RootPoint.X / 100, pl.RootPoint.Y / 100, pl.RootPoint.Z / 100],
                N = Unit(DirXyz(pl.Normal)), Name = "In " + wp.Name };
        }
        if (o is Face f && f.SurfaceType == SurfaceTypeEnum.kCylinderSurface)
        {
            dynamic jg = f.Geometry;
            double[] bp = DirXyz((object)jg.BasePoint), ax = Unit(DirXyz((object)jg.AxisVector))!;
            double[] c = Geometry.Center(f);
            if (ax == null)
            {
                return null;
            }
            bp = [bp[0] / 100, bp[1] / 100, bp[2] / 100];
            // Projects the face's centre onto the pipe axis, so the cut sits on the axis level
            // with the face. With base (0,0,0), axis (0,0,1) and centre (0.1,0.2,0.5), t is 0.5
            // and p0 is (0,0,0.5).
            double t = (c[0] - bp[0]) * ax[0] + (c[1] - bp[1]) * ax[1] + (c[2] - bp[2]) * ax[2];
            double[] p0 = [bp[0] + t * ax[0], bp[1] + t * ax[1], bp[2] + t * ax[2]];
            // Twice the radius, divided by 100; the label multiplies by 1000 for mm. A radius of
            // 1.25 gives 0.025, shown as "Ø25 mm".
            double rp = 2.0 * (double)jg.Radius / 100;
            return new PostWindow.MeasureDef { Kind = "cut", Pick = "nearest", P0 = p0, N = ax,
                Name = "Across the Ø" + Fmt.Sig4(rp * 1000) + " mm pipe" };
        }
        if (o is Face pf && pf.SurfaceType == SurfaceTypeEnum.kPlaneSurface)
        {
            return new PostWindow.MeasureDef { Kind = "cut", Pick = "nearest", P0 = Geometry.Center(pf),
                N = Geometry.Normal(pf), Name = "In the plane of the face" };
        }
        return null;
    }
}
