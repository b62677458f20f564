using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Calsavel.CadShape;
using Calsavel.Geo;

namespace Calsavel;

/// <summary>
/// The project of a part opened from a STEP file: its attributes and derived bodies,
/// kept in one project file beside the STEP, or in the home folder when that folder
/// cannot be written. A changed STEP gets what the kernel can match carried over;
/// what cannot be placed is reported.
/// </summary>
public static class SoloProject
{
    private const string FlowSet = "Calsavel.Flow";

    /// <summary>
    /// The state lives exactly as long as its part, with no removal needed. Attaching the same part
    /// again replaces it.
    /// </summary>
    private static readonly ConditionalWeakTable<StepPartModel, State> states = new();

    private sealed class State
    {
        public ProjectFile File;
        public string Folder;       // where it is kept; null until found or saved
        public string Recorded;     // the same folder, as last noted in the home's list
        public bool Beside;         // kept beside the STEP file
        public bool Suspended;      // restoring; saving now would copy half-built state
        public bool Refused;        // the file is not a project; leave it untouched
        public ProjectOpen Open;    // most recent, so a part made afterwards can warn
        public readonly object Sync = new();
    }

    private sealed class DerivedInfo
    {
        public string Id;
        public string Kind;
        public List<string> Openings;
        public List<string> NotCutting;
        public JsonObject Spec;
        public Dictionary<string, (string sig, IReadOnlyDictionary<string, string> origin)> Faces = new();
    }

    public static async Task<ProjectOpen> OpenAsync(GeoClient geo, string stepPath,
        IProgress<GeoProgress> progress = null, CancellationToken ct = default)
    {
        // The full path is used, so the project lookup and the later path comparisons all see the
        // same form.
        var part = await StepPartModel.OpenAsync(geo, Path.GetFullPath(stepPath), progress, ct)
            .ConfigureAwait(false);
        return await AttachAsync(part, ct).ConfigureAwait(false);
    }

    /// <summary>The project of an open part; null if the part is not under Calsavel.</summary>
    public static ProjectOpen Of(IPartModel part)
        => part is StepPartModel s && states.TryGetValue(s, out var st) ? st.Open : null;

    /// <summary>What the open file asked for but could not take: settings and derived
    /// bodies carried from a saved project, with the reason. Empty when carried whole.</summary>
    public static IReadOnlyList<NotPlaced> NotPlacedOf(IPartModel part)
        => (IReadOnlyList<NotPlaced>)Of(part)?.NotPlaced ?? Array.Empty<NotPlaced>();

    /// <summary>Where the open part keeps its project; null until it was found or saved.</summary>
    public static string FolderOf(IPartModel part)
        => part is StepPartModel s && states.TryGetValue(s, out var st) ? st.Folder : null;

    public static async Task<ProjectOpen> AttachAsync(StepPartModel part, CancellationToken ct = default)
    {
        var st = new State();
        var res = new ProjectOpen { Part = part };
        st.Open = res;
        states.AddOrUpdate(part, st);

        string folder = ProjectFile.Find(part.Path);
        ProjectFile pf = null;
        if (folder != null)
        {
            try { pf = ProjectFile.Load(folder); }
            catch (ProjectRefused ex)
            {
                st.Refused = true;
                res.Refused = ex.Message;
                Log.Write("project refused: " + ex.Message);
                return res;
            }
        }
        // While this flag is set, Save returns at once. It is cleared in finally, so a restore
        // that throws still leaves the part able to save.
        st.Suspended = true;
        try
        {
            if (pf != null)
            {
                st.File = pf;
                st.Folder = folder;
                st.Beside = Same(folder, ProjectFile.BesideFolder(part.Path));
                res.Existing = true;
                res.Folder = folder;
                res.Beside = st.Beside;
                // saved_utc is written with a trailing Z. AssumeUniversal with AdjustToUniversal
                // keeps the parsed time in UTC, not local time.
                if (DateTime.TryParse((string)pf.Root["saved_utc"], CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when))
                    res.SavedUtc = when;
                // A project file without an id gets a new one on open. The next save writes it
                // back.
                part.ProjectId = pf.ProjectId ?? NewId();
                // A saved project is set back as it was only when the file hash matches and every
                // recorded face of the file keeps its id and signature. Anything less goes through
                // the kernel's match instead.
                if ((string)pf.Root["step"]?["sha256"] == part.PartId && SignaturesHold(part, pf))
                    await RestoreAsync(part, pf, res, ct).ConfigureAwait(false);
                else
                {
                    res.Changed = true;
                    await CarryOverAsync(part, pf, res, ct).ConfigureAwait(false);
                }
                if (!st.Beside)
                    res.WhereNote = WhereSentence(folder);
                // The copy that was not opened is only named in a note, never changed.
                if (ProjectFile.PassedOver(part.Path) is { } older)
                {
                    res.Notes.Add(TwoCopiesSentence(folder, older));
                    Log.Write($"project: two copies; opened {folder}, the older {older} left as it is");
                }
            }
            else
            {
                // A part without a project gets a new record with a new id. Nothing is written
                // until the first save.
                st.File = new ProjectFile(new JsonObject { ["format"] = 1, ["project_id"] = NewId() });
                part.ProjectId = st.File.ProjectId;
                // If the STEP's own results folder (made by an older build for this same
                // file) still says whose it is, the project takes that identity back, so
                // those results count as this project's again.
                if (ResultsKin(part) is { } kin)
                {
                    st.File.Root["project_id"] = kin;
                    part.ProjectId = kin;
                    Log.Write("project: none beside " + Path.GetFileName(part.Path)
                        + "; its results folder in the home was made for this file, so the project takes that folder's id again");
                }
                // A project this STEP keeps in the home folder, left there by the closing
                // prompt: warn, do not overwrite it.
                if (await SavedProjects.FolderWithSetUpAsync(part.PartId).ConfigureAwait(false) is { } other)
                    res.LeftBehind = LeftBehindSentence(other, part.Path);
            }
        }
        finally { st.Suspended = false; }

        // The up the studies confirmed wins over what the file's up record says: their
        // boundaries were made while the part pointed its up this way.
        if (res.Existing && part.UpSource != "user")
        {
            string agreed = UpOfStudies(part);
            if (agreed != null)
            {
                // The up handlers are attached only below, so this call triggers no save of its
                // own. The save at the end of this method writes it.
                part.SetUp(agreed, "user");
                res.UpFromStudies = agreed;
                Log.Write("project: the part's up " + agreed + " taken from its studies' confirmed up");
            }
        }

        part.Dirty = false;                      // restoring asserts nothing new
        // These handlers are attached after the restore on purpose. Restoring calls SetAttributes
        // and SetUp many times, and each call here would otherwise write a half-built project.
        part.AttributesChanged += (s, e) => Save(part);
        part.UpChanged += (s, e) => Save(part);
        // Carried settings shown but never asserted would leave the project's save
        // answer "no" while the model is full of attributes: write what was restored.
        if (res.Existing) Save(part);
        return res;
    }

    /// <summary>
    /// The studies' confirmed up, if every confirmed study of the part says the
    /// same one; null when there are none, or they disagree.
    /// </summary>
    internal static string UpOfStudies(StepPartModel part)
    {
        // The case set and the per-study sets named "Calsavel.Flow.s…" are read. Only those whose
        // up was confirmed ("upSet" = "1") and name an up count.
        var ups = part.AllSets()
            .Where(s => s.set == FlowSet || s.set.StartsWith("Calsavel.Flow.s", StringComparison.Ordinal))
            .Where(s => s.values.TryGetValue("upSet", out var w) && w == "1"
                        && s.values.TryGetValue("up", out var a) && !string.IsNullOrEmpty(a))
            .Select(s => s.values["up"]).Distinct().ToList();
        // Studies saying "+Z" and "+Z" give "+Z". Studies saying "+Z" and "+Y", or no confirmed
        // study at all, give null.
        return ups.Count == 1 ? ups[0] : null;
    }

    /// <summary>
    /// The project id of a file that has no project, if a results folder in the home
    /// was made for this very file under another id: its part mark names the file and
    /// the id. Takes the folder with the newest run when there are several.
    /// </summary>
    internal static string ResultsKin(StepPartModel part)
    {
        try
        {
            var doc = part?.Doc;
            if (doc == null || string.IsNullOrEmpty(part.Path)) return null;
            string rootFolder = Studies.ResultsRoot(doc);
            // The file's own results folder already carries a mark: nothing to take back.
            if (File.Exists(Path.Combine(rootFolder, ".calsavel-part.json"))) return null;
            string dir = Path.GetDirectoryName(rootFolder);
            string name = Studies.PartName(doc);
            string stepFull = Path.GetFullPath(part.Path);
            string kin = null;
            DateTime best = DateTime.MinValue;
            for (int n = 1; n < 100; n++)           // the clean name itself, then " (2)" .. " (99)"
            {
                string folder = Path.Combine(dir, (n == 1 ? name : $"{name} ({n})") + " · Calsavel");
                string owner = Path.Combine(folder, ".calsavel-part.json");
                if (!File.Exists(owner)) continue;
                JsonNode pl;
                try { pl = JsonNode.Parse(File.ReadAllText(owner)); }
                catch { continue; }
                string id = (string)pl?["part_id"];
                string belongs = (string)pl?["file"];
                // A mark under the part's own id is no kin. Only a different id for the same file
                // is taken back.
                if (string.IsNullOrEmpty(id) || id == part.PartId || string.IsNullOrEmpty(belongs)) continue;
                // A recorded path that cannot be resolved is skipped, not treated as a failure of
                // the whole search.
                try { if (!string.Equals(Path.GetFullPath(belongs), stepFull, StringComparison.OrdinalIgnoreCase)) continue; }
                catch { continue; }
                // A folder without runs counts as MinValue.
                var newest = Directory.GetFiles(folder, "run.json", SearchOption.AllDirectories)
                    .Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max();
                // The first folder found is always taken. A later one replaces it only when its
                // newest run is strictly newer, so on a tie the lower number wins.
                if (kin == null || newest > best) { kin = id; best = newest; }
            }
            return kin;
        }
        catch (Exception ex) { Log.Write("project: results folder of this file: " + ex.Message); return null; }
    }

    private static string NewId() => Guid.NewGuid().ToString("N");
    private static bool Same(string a, string b)
        => string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    private static string WhereSentence(string folder)
        => "The folder of the STEP file cannot be written, so we keep this project in " + folder + ".";

    /// <summary>Notice for a project opened while an older copy of it still exists:
    /// the newer one is opened, the older one is left as it is.</summary>
    internal static string TwoCopiesSentence(string opened, string older)
        => $"This part has two saved projects. We opened the one saved last, in {opened}. "
         + $"The older one, in {older}, is left as it is.";

    /// <summary>Notice for a new project while the file's own project is left behind in
    /// the home: names that folder and where to copy it.</summary>
    private static string LeftBehindSentence(string saved, string stepPath)
    {
        string beside = ProjectFile.BesideFolder(stepPath);
        return $"This STEP file has a saved set-up in {saved}. None came with the file here, so it opened as a new part. "
             + $"To use that set-up, close Calsavel CFD, copy that folder into {Path.GetDirectoryName(beside)} under the name "
             + $"\"{Path.GetFileName(beside)}\", then open this file again.";
    }

    /// <summary>Every recorded face of the file still there under its own id, with its
    /// signature unchanged: only then may the saved attributes be set back as they were.
    /// Faces of derived bodies are not checked.</summary>
    private static bool SignaturesHold(StepPartModel part, ProjectFile pf)
    {
        var part2 = (pf.Root["part"]?["faces"] as JsonObject) ?? new JsonObject();
        foreach (var kv in part2)
        {
            // Faces of derived bodies are skipped, because their ids depend on how the remake
            // numbers them.
            if (kv.Value?["derived"]?.GetValue<bool>() == true) continue;
            var f = part.Face(kv.Key);
            // A file with no recorded faces always holds.
            if (f == null || f.Signature != (string)kv.Value?["signature"]) return false;
        }
        return true;
    }

    /// <summary>Same ids and signatures: restore what was asserted, and rebuild the
    /// derived bodies from their recorded openings.</summary>
    private static async Task RestoreAsync(StepPartModel part, ProjectFile pf,
        ProjectOpen res, CancellationToken ct)
    {
        // A saved fill or air box failing to be made again must not stop the rest:
        // the attributes on it are reported as not placed.
        var idMap = new Dictionary<string, string>();
        foreach (var d in Derived(pf))
        {
            string now = await MakeAgainAsync(part, d, d.Openings, ct).ConfigureAwait(false);
            if (now == null)
                res.Notes.Add(FillLostSentence(d, null));
            else
            {
                if (now != d.Id) Log.Write($"project: {d.Kind} came back as {now}, was {d.Id}");
                idMap[d.Id] = now;
                foreach (var f in d.Faces)
                    if (part.Face(f.Key.Replace(d.Id + ".", now + "."))?.Signature != f.Value.sig)
                    {   // the remake cuts differently: boundaries saved on it may then
                        // point at faces that are no longer its walls
                        string what = d.Kind == "fill" ? "fluid inside the part"
                                    : d.Kind == "hollow" ? "part made from the hollow" : "air box";
                        res.Notes.Add($"The {what} came out differently from the saved one. Check its boundaries in 2 Boundaries.");
                        break;
                    }
            }
        }
        // Entries on a derived body follow it to the id it came back as.
        foreach (var e in Entries(pf))
        {
            string id = e.owner;
            // An empty owner is the case itself. It is always set and never checked against a body
            // or face.
            if (id.Length > 0)
            {
                // The first dot-separated part is the body id. With b3 remade as b5, "b3.f7"
                // becomes "b5.f7" and "b3" becomes "b5".
                string owner = id.Split('.')[0];
                if (idMap.TryGetValue(owner, out var nowId) && nowId != owner) id = nowId + id[owner.Length..];
                if (part.Body(id) == null && part.Face(id) == null)
                {
                    // The report uses the saved owner, because Named looks it up in the saved face
                    // and body records.
                    res.NotPlaced.Add(Named(e.owner, e.set, e.values, pf));
                    continue;
                }
            }
            part.SetAttributes(id, e.set, e.values, e.types);
        }
        RestoreUp(part, pf);
    }

    private static void RestoreUp(StepPartModel part, ProjectFile pf)
    {
        // Restore the recorded up as it was asserted, without writing the file back as
        // though someone chose.
        if (pf.Root["up"]?["axis"] is { } axis)
            part.SetUp(axis.GetValue<string>(), (string)pf.Root["up"]?["source"] ?? "assumed");
    }

    /// <summary>STEP changed: carry what the kernel matches to the file's new faces and
    /// bodies, make the derived bodies again, and report what could not be placed.</summary>
    private static async Task CarryOverAsync(StepPartModel part, ProjectFile pf,
        ProjectOpen res, CancellationToken ct)
    {
        // The kernel decides what fits: it is asked about the file's own faces and
        // bodies only, not those of derived bodies.
        var faces = (pf.Root["part"]?["faces"] as JsonObject) ?? new JsonObject();
        var bodies = (pf.Root["part"]?["bodies"] as JsonObject) ?? new JsonObject();
        var fileFaces = new JsonObject();
        foreach (var kv in faces)
            if (kv.Value?["derived"]?.GetValue<bool>() != true) fileFaces[kv.Key] = kv.Value.DeepClone();
        var fileBodies = new JsonObject();
        foreach (var kv in bodies)
            if ((string)kv.Value?["derived"] == null) fileBodies[kv.Key] = kv.Value.DeepClone();
        var reply = await part.Geo.CallAsync("match", new JsonObject
        {
            ["faces"] = fileFaces,
            ["bodies"] = fileBodies,
            ["diag_mm"] = pf.Root["part"]?["diag_mm"]?.DeepClone(),
        }, ct: ct).ConfigureAwait(false);
        res.MatchReply = reply;

        var fs = (reply["faces"] as JsonObject) ?? new JsonObject();
        foreach (var kv in fs)
            if ((string)kv.Value?["to"] is { } to) res.FaceMap[kv.Key] = to;
        var gb = (reply["bodies"] as JsonObject) ?? new JsonObject();
        foreach (var kv in gb)
            if ((string)kv.Value?["to"] is { } to) res.BodyMap[kv.Key] = to;
        TellBodiesToCheck(part, pf, reply, res);
        var rebuiltFill = new HashSet<string>();     // the case's, made again

        // Derived bodies are made again on the changed part; a fill from those of its
        // openings that were carried over.
        foreach (var d in Derived(pf))
        {
            List<string> openings = null;
            if (d.Kind == "fill")
            {   // only the cut exceptions whose bodies were carried over stay
                // A null list stays null. Otherwise bodies that were not carried drop out, and the
                // rest take their new ids.
                d.NotCutting = d.NotCutting?.Where(res.BodyMap.ContainsKey)
                    .Select(b => res.BodyMap[b]).ToList();
                var placed = d.Openings.Where(o => res.FaceMap.ContainsKey(o))
                    .Select(o => res.FaceMap[o]).ToList();
                var missing = d.Openings.Where(o => !res.FaceMap.ContainsKey(o)).ToList();
                openings = placed;
                if (missing.Count > 0)
                {   // some openings were not found again: if the part now suggests no
                    // more new openings than went missing, fill from those as well
                    var found = (await part.Geo.CallAsync("suggest_openings", ct: ct).ConfigureAwait(false))
                        ["faces"] as JsonArray ?? new JsonArray();
                    var all = found.Select(x => (string)x).ToList();
                    var extra = all.Where(x => !placed.Contains(x)).ToList();
                    // The suggested faces are used only when they still include every carried
                    // opening, and add at least one but no more than went missing. For example:
                    // three openings, one lost, two carried; the suggestions are those two plus
                    // one more; one extra is no more than one missing, so three openings are
                    // filled from.
                    if (placed.All(all.Contains) && extra.Count > 0 && extra.Count <= missing.Count)
                    {
                        openings = placed.Concat(extra).ToList();
                        res.Notes.Add(extra.Count == 1
                            ? "One opening of the fill changed, so we filled the inside again from the opening we found in its place. Check it in 2 Boundaries."
                            : $"{extra.Count} openings of the fill changed, so we filled the inside again from the openings we found in their place. Check them in 2 Boundaries.");
                    }
                }
                // With no opening left there is nothing to fill from, so the kernel is not asked.
                if (openings.Count == 0)
                {
                    res.NotPlaced.Add(new NotPlaced { What = "fill", Owner = d.Id, Name = FillLostSentence(d, missing) });
                    continue;
                }
            }
            // For a fill this is the list worked out above. For other kinds it is null and is not
            // used.
            string now = await MakeAgainAsync(part, d, openings, ct).ConfigureAwait(false);
            if (now == null)
                res.NotPlaced.Add(new NotPlaced { What = "fill", Owner = d.Id, Name = FillLostSentence(d, null) });
            else
            {
                // Entries owned by the saved derived body are looked up by its saved id below, so
                // the remade id goes into the body map.
                res.BodyMap[d.Id] = now;
                if (d.Kind == "fill") rebuiltFill.Add(now);
                // A face of the remade body that stands alone in its kind and origin
                // takes the place of the saved face of the same kind and origin.
                var was = new Dictionary<string, List<string>>();
                foreach (var f in part.Faces(now))
                {
                    string key = OriginKey(f.Origin, null);
                    if (key != null) (was.TryGetValue(key, out var l) ? l : was[key] = new()).Add(f.Id);
                }
                var wasNow = new Dictionary<string, List<string>>();
                foreach (var kv in d.Faces)
                {
                    string key = OriginKey(kv.Value.origin, res.FaceMap);
                    if (key != null) (wasNow.TryGetValue(key, out var l) ? l : wasNow[key] = new()).Add(kv.Key);
                }
                foreach (var (key, wasIds) in wasNow)
                    if (wasIds.Count == 1 && was.TryGetValue(key, out var now2) && now2.Count == 1)
                        res.FaceMap[wasIds[0]] = now2[0];
            }
        }

        foreach (var e in Entries(pf))
        {
            string id = e.owner;
            var values = e.values;
            // The case's contacts name bodies by name: carry them to the names the
            // carried bodies have now.
            if (id.Length == 0 && (e.set == FlowSet || e.set.StartsWith(FlowSet + ".")))
                if (values.TryGetValue("contacts", out var contacts) && !string.IsNullOrEmpty(contacts))
                    values = new Dictionary<string, string>(values) { ["contacts"] = CarryContacts(part, pf, contacts, res) };
            if (id.Length > 0)
            {
                // An id containing ".f" names a face. Any other id names a body.
                bool onFace = id.Contains(".f");
                if (!(onFace ? res.FaceMap : res.BodyMap).TryGetValue(id, out var now))
                {
                    res.NotPlaced.Add(Named(id, e.set, e.values, pf));
                    continue;
                }
                id = now;
                if (onFace) res.FoundFaces = true; else res.FoundBodies = true;
                // On a fill that was just remade, the Solo.Fill set is the recipe the fill came
                // from. Setting it again would assert it as a user value.
                if (e.set == "Solo.Fill" && rebuiltFill.Contains(id)) continue; // recipe, not an assertable value
            }
            part.SetAttributes(id, e.set, values, e.types);
        }
        RestoreUp(part, pf);
        // Faces dropped one by one would read as a hundred seams; say it once.
        var notes = res.NotPlaced.GroupBy(x => (x.What, x.Name))
            .Select(g => g.Count() == 1 ? g.First() : new NotPlaced
            {
                What = g.Key.What,
                Owner = string.Join(",", g.Select(x => x.Owner)),
                Set = g.First().Set,
                Name = g.Key.Name + $" ({g.Count()} faces)",
            }).ToList();
        res.NotPlaced.Clear();
        res.NotPlaced.AddRange(notes);
        Log.Write($"project: changed STEP: {res.FaceMap.Count} faces and {res.BodyMap.Count} bodies carried over, {res.NotPlaced.Count} not placed");
    }

    /// <summary>The case's contacts follow their bodies by name: only pairs whose two
    /// bodies were carried over stay; a contact lost with a body is reported once.</summary>
    private static string CarryContacts(StepPartModel part, ProjectFile pf, string saved, ProjectOpen res)
    {
        var oldId = new Dictionary<string, string>();
        string NowNamed(string was)
        {
            // Name leads to the saved body id, then through the body map to the body now, then to
            // that body's name. A name without a carried body gives null.
            if (!oldId.TryGetValue(was, out var oid) || !res.BodyMap.TryGetValue(oid, out var now)) return null;
            return part.Body(now)?.Name;
        }
        var file = (pf.Root["part"]?["bodies"] as JsonObject) ?? new JsonObject();
        foreach (var kv in file)
            if ((string)kv.Value?["derived"] == null) { string nm = (string)kv.Value?["name"]; if (nm != null) oldId.TryAdd(nm, kv.Key); }
        var kept = new List<HeatSetup.Contact>();
        foreach (var c in HeatSetup.ReadContacts(new FlowSettings { Contacts = saved }))
        {
            string a = NowNamed(c.A), b = NowNamed(c.B);
            if (a != null && b != null) { c.A = a; c.B = b; kept.Add(c); res.FoundContacts = true; continue; }
            // The same contact lost twice says the same thing, once.
            string name = "the contact between " + c.A + " and " + c.B;
            // The same pair can stand in the contact list more than once. The note is added only
            // for the first one.
            if (res.NotPlaced.Any(x => x.Name == name)) continue;
            res.NotPlaced.Add(new NotPlaced { What = "setting", Owner = "", Set = FlowSet, Name = name });
            res.Notes.Add($"We did not move {name} to other bodies. If the two bodies are still in the part, set their contact in 2 Boundaries.");
        }
        return HeatSetup.WriteContacts(kept);
    }

    /// <summary>For every body of the file that carried settings: one not found again
    /// says its settings went nowhere; one found again after a change, by its name
    /// only, is told to be checked.</summary>
    private static void TellBodiesToCheck(StepPartModel part, ProjectFile pf, JsonObject reply, ProjectOpen res)
    {
        // Owners without ".f" are bodies. The empty owner of the case is left out.
        var carrying = Entries(pf).Select(e => e.owner).Where(o => o.Length > 0 && !o.Contains(".f")).ToHashSet();
        var file = (pf.Root["part"]?["bodies"] as JsonObject) ?? new JsonObject();
        var bs = (reply["bodies"] as JsonObject) ?? new JsonObject();
        foreach (var kv in bs)
        {
            if (!carrying.Contains(kv.Key)) continue;
            string to = (string)kv.Value?["to"];
            if (to == null)
            {   // not found again at all: its settings have nowhere to go
                string nm = (string)file[kv.Key]?["name"] ?? kv.Key;
                res.Notes.Add($"We did not find the body {nm} again for certain, so we moved none of its settings to another body. "
                            + "If it is still in the part, set its role in 1 Geometry, and its material and power in 2 Boundaries.");
                continue;
            }
            // A body matched by anything other than its name is taken as it is. One matched by
            // name is reported only when the reply marks it as changed.
            if ((string)kv.Value["why"] != "name") continue;
            if (kv.Value["changed"]?.GetValue<bool>() != true) continue;
            res.BodiesToCheck++;
            res.Notes.Add($"The body {part.Body(to)?.Name ?? to} has another size or shape now, and we found it again by its name only. "
                        + "Check that it is the same body, then check its role in 1 Geometry, and its material and power in 2 Boundaries.");
        }
    }

    /// <summary>A face's recorded origin (cap, wall, air box side) as a key; with a
    /// face map, the face it was made from is taken as carried over.</summary>
    private static string OriginKey(IReadOnlyDictionary<string, string> origin, Dictionary<string, string> faceMap)
    {
        if (origin == null) return null;
        foreach (var k in new[] { "cap_of", "wall_of" })
            if (origin.TryGetValue(k, out var rec) && rec != null)
                return faceMap == null ? k + ":" + rec
                     : faceMap.TryGetValue(rec, out var w) ? k + ":" + w : null;
        return origin.TryGetValue("airbox_side", out var side) ? "side:" + side : null;
    }

    /// <summary>Why a derived body the file asked for is not there.</summary>
    private static string FillLostSentence(DerivedInfo d, List<string> missing)
    {
        if (d.Kind == "fill")
            return "We could not fill the inside again"
                + (missing is { Count: > 0 } ? ": " + (missing.Count == 1 ? "its opening is" : $"{missing.Count} of its openings are")
                    + " not on the changed part" : "")
                + ". Fill it again from its openings in 2 Boundaries; the boundaries on the fluid inside wait until then.";
        if (d.Kind == "hollow")
            return "We could not take the hollow as the part again on the changed file. Open 1 Geometry and press OK.";
        return "We could not make the air box again on the changed part. Make it again in 1 Geometry.";
    }

    /// <summary>Re-run one derived body from its recorded inputs; null when the part no
    /// longer allows it. openings is the opening list to ask for; null asks for the
    /// recorded ones.</summary>
    private static async Task<string> MakeAgainAsync(StepPartModel part, DerivedInfo d, List<string> openings, CancellationToken ct)
    {
        try
        {
            if (d.Kind == "fill")
            {
                var made = await part.FillAsync(openings ?? d.Openings, ct, d.NotCutting).ConfigureAwait(false);
                return made.Ok ? made.BodyId : null;
            }
            if (d.Kind == "hollow")
            {   // its own id if it is there already or comes back under it
                if (d.Spec?["of"] is JsonNode of)
                {
                    // A hollow already in the part under its saved id is kept as it is, not made
                    // again.
                    if (part.Body(d.Id)?.Derived == "hollow") return d.Id;
                    var hits = await part.HollowAsync((string)of, ct).ConfigureAwait(false);
                    // The saved id is preferred when the kernel gives it back. Otherwise the first
                    // hit is used, and no hits gives null.
                    return hits.Contains(d.Id) ? d.Id : hits.FirstOrDefault();
                }
            }
            if (d.Kind == "airbox" && d.Spec is { } spec)
            {   // replaced when the body is still there, else asked for under its own id
                // An air box still in the part is replaced in place. A missing one is asked for
                // under its saved id, so entries keep their owner.
                bool own = part.Body(d.Id) != null;
                return await part.AirBoxAsync(spec, ct, own ? null : d.Id, own).ConfigureAwait(false);
            }
        }
        catch (GeoProblem gp) { Log.Write("project: " + d.Kind + " not made again: " + gp.Message); }
        return null;
    }

    private static NotPlaced Named(string owner, string set, Dictionary<string, string> values, ProjectFile pf)
    {
        var rec = owner.Contains(".f")
            ? pf.Root["part"]?["faces"]?[owner] : pf.Root["part"]?["bodies"]?[owner];
        if (owner.Contains(".f"))
        {
            string what = FaceWords(rec);
            // Only a boundary entry with a role is worded by its role. Every other face entry is
            // worded by its set.
            if (set == "Calsavel" && values is not null && values.TryGetValue("role", out var role))
                return new NotPlaced { What = "boundary", Owner = owner, Set = set, Name = $"the {RoleWords(role, values)} ({what})" };
            return new NotPlaced { What = "setting", Owner = owner, Set = set, Name = SetWords(set) + " on " + what };
        }
        string body = (string)rec?["name"] ?? owner;
        return new NotPlaced { What = "body", Owner = owner, Set = set, Name = SetWords(set) + " of the body " + body };
    }

    /// <summary>A role as 2 Boundaries words it, with an inlet's or outlet's speed.</summary>
    private static string RoleWords(string role, Dictionary<string, string> v)
    {
        // Roles without their own wording are lower-cased, so "Inlet" reads "inlet".
        string what = role switch { "HeatSource" => "heat source", "Opening" => "opening to the air", _ => role.ToLowerInvariant() };
        // A speed is added only for a nonzero inlet or outlet value of kind "speed", as in "inlet
        // at 1.5 m/s".
        if ((role == "Inlet" || role == "Outlet") && v.TryGetValue("value", out var raw)
            && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && x != 0)
            what += (v.TryGetValue("kind", out var k) && k == "speed")
                ? " at " + Fmt.F(x, "0.###") + " m/s" : "";
        return what;
    }

    private static string SetWords(string set) => set switch
    {
        "Calsavel" => "a boundary",
        "Calsavel.Group" => "a boundary group",
        "Calsavel.Force" => "a force group",
        "Calsavel.Body" => "the role",
        "Solo.Name" => "the name",
        "Calsavel.AirBox" => "the air box",
        _ => "a setting",
    };

    private static string FaceWords(JsonNode rec)
    {
        if (rec == null) return "a face";
        string kind = (string)rec["kind"] switch
        {
            "plane" => "a flat face", "cylinder" => "a cylindrical face", "cone" => "a conical face",
            "sphere" => "a spherical face", "torus" => "a rounded face", _ => "a curved face",
        };
        // A record without an area reads as 0 mm².
        double area = (double)(rec["area_mm2"] ?? 0.0);
        return kind + " of " + Sig3(area) + " mm²";
    }

    /// <summary>
    /// Areas of 100 or more are rounded to whole numbers with grouping, so 1234.56 reads "1,235".
    /// Smaller ones keep up to two decimals, so 12.345 reads "12.35".
    /// </summary>
    private static string Sig3(double v) => v >= 100 ? Fmt.F(Math.Round(v), "#,0") : Fmt.F(v, "0.##");

    /// <summary>
    /// Makes the variant project for another STEP file: one study of the open part,
    /// carried over to the other file by the kernel's match of this part against it,
    /// and written as a new project folder beside that file. The original project
    /// folder is not touched. The other file is opened and attached to the written
    /// project.
    /// </summary>
    public static async Task<VariantMade> MakeVariantAsync(GeoClient geo, StepPartModel original,
        string studyId, string otherStep, IProgress<GeoProgress> progress = null, CancellationToken ct = default)
    {
        var made = new VariantMade { OriginalPath = original?.Path };
        // A part that was refused, or never attached, has no project to copy from.
        if (original == null || !states.TryGetValue(original, out var st) || st.File == null)
        {
            made.Refused = "Open the part with its project first: the variant is made from a study of the open part.";
            return made;
        }
        var studies = Studies.HasAny(original.Doc) ? Studies.All(original.Doc) : new List<StudyInfo>();
        var study = studies.FirstOrDefault(x => x.Id == studyId);
        if (study == null)
        {
            made.Refused = "Choose a study first: the variant carries one study's set-up over to the other file.";
            return made;
        }
        made.StudyName = study.Name;
        string full = Path.GetFullPath(otherStep);
        made.OtherName = Path.GetFileName(full);
        if (!File.Exists(full))
        {
            made.Refused = "We cannot find " + made.OtherName + ". Choose the STEP file again.";
            return made;
        }
        if (Same(full, original.Path))
        {
            made.Refused = made.OtherName + " is the file of this study. Choose the other variant's STEP file (for example valve_b.step beside valve_a.step).";
            return made;
        }
        // Any project found for the other file, whether beside it or in the home, stops this.
        string other = ProjectFile.Find(full);
        if (other != null)
        {
            // One project folder per file: a file that already has one is not given a
            // second.
            made.Refused = $"{made.OtherName} already has its own Calsavel project ({other}). "
                         + $"Open it with Open; we changed nothing. To compare it with {study.Name}, run it there and use Compare in either project.";
            return made;
        }
        // From here the original project folder is not touched: the variant is a new
        // project beside the other file.
        var pf = new ProjectFile((JsonObject)st.File.Root.DeepClone());
        // The lock is the same one Save takes, so the copy is not filled while a save of the
        // original is writing the same part.
        lock (st.Sync) Fill(original, pf);               // the freshest record of the original
        var root = VariantRoot(pf.Root, study, studies, original);
        var part = await StepPartModel.OpenAsync(geo, full, progress, ct).ConfigureAwait(false);
        made.Part = part;
        // The kernel's match against the other part: every face and body of the file
        // itself, derived ones left out. What cannot be shown to be the same stays unmapped.
        var probe = new ProjectFile(root);
        var fileFaces = (probe.Root["part"]?["faces"] as JsonObject) ?? new JsonObject();
        var fileFaces2 = new JsonObject();
        foreach (var kv in fileFaces)
            if (kv.Value?["derived"]?.GetValue<bool>() != true) fileFaces2[kv.Key] = kv.Value.DeepClone();
        var fileBodies2 = new JsonObject();
        var fileBodies = (probe.Root["part"]?["bodies"] as JsonObject) ?? new JsonObject();
        foreach (var kv in fileBodies)
            if ((string)kv.Value?["derived"] == null) fileBodies2[kv.Key] = kv.Value.DeepClone();
        var fb = await part.Geo.CallAsync("match", new JsonObject
        {
            ["faces"] = fileFaces2,
            ["bodies"] = fileBodies2,
            ["diag_mm"] = probe.Root["part"]?["diag_mm"]?.DeepClone(),
        }, ct: ct).ConfigureAwait(false);
        var fd = (fb["faces"] as JsonObject) ?? new JsonObject();
        // Only entries whose "to" is a value count as found.
        made.FacesFound = fd.Count(kv => kv.Value?["to"] is JsonValue);
        var ff = (fb["bodies"] as JsonObject) ?? new JsonObject();
        int foundBodies = ff.Count(kv => kv.Value?["to"] is JsonValue);
        made.FacesAsked = fileFaces2.Count;
        // The variant is refused when no face matched and either faces were asked or no body
        // matched. A study with no recorded faces goes on when at least one body matched.
        if (made.FacesFound == 0 && (fileFaces2.Count > 0 || foundBodies == 0))
        {   // nothing of the study's geometry is on the other file: a different part,
            // not a variant of this one
            made.Nothing = $"We found none of {study.Name}'s faces in {made.OtherName} for certain: "
                         + $"it looks like a different part, not a variant of {Path.GetFileName(original.Path)}. "
                         + "We changed nothing. Start a fresh study on it instead (New study).";
            Log.Write($"variant: nothing of {study.Id} matched in {full} ({fileFaces2.Count} faces, {fileBodies2.Count} bodies asked)");
            // Nothing has been written at this point. The other file stays open in made.Part
            // without a project.
            return made;
        }
        // The variant project lands beside its file, or in the home when that folder
        // cannot be written.
        string folder = ProjectFile.BesideFolder(full);
        try { probe.Save(folder); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {   // read-only drive or guarded folder: the home is where Open finds it again
            folder = ProjectFile.ElsewhereFolder(full);
            // In the home the relative path would not reach the STEP, so the absolute one is
            // stored.
            probe.Root["step"]["path"] = full;
            probe.Save(folder);
        }
        Log.Write($"variant: {study.Id} of {original.Path} → new project {folder}");
        // The copied record still holds the original's sha256. Attaching the other file therefore
        // takes the carry-over path unless both files hash the same and every recorded face
        // signature holds.
        var opened = await AttachAsync(part, ct).ConfigureAwait(false);
        opened.VariantOf = study.Name + " of " + Path.GetFileName(original.Path);
        made.Open = opened;
        return made;
    }

    /// <summary>
    /// The new project's records, copied from the original: a new project id, the
    /// attributes without Calsavel.Job and without the sets of other studies, the
    /// study list reduced to the chosen study and made active, only that study's
    /// record, and a variant_of note naming the original file and study.
    /// </summary>
    private static JsonObject VariantRoot(JsonObject src, StudyInfo study, List<StudyInfo> studies,
        StepPartModel original)
    {
        var others = studies.Where(x => x.Id != study.Id).Select(x => x.Id).ToList();
        var root = (JsonObject)src.DeepClone();
        root["project_id"] = NewId();
        root.Remove("saved_utc");
        var bases = Store.StudyScopedSets.Concat(new[] { "Calsavel.Runs", "Calsavel.RunCount", "Calsavel.Body" }).Distinct().ToList();
        // Sets that belong to another study are not carried.
        bool Foreign(string set, List<string> others, List<string> bases)
        {
            foreach (var o in others)
                foreach (var b in bases)
                    if (set == Store.Key(b, o)) return true;
            var g = System.Text.RegularExpressions.Regex.Match(set ?? "", @"\.(s\d+)$");
            return g.Success && g.Groups[1].Value != study.Id;
        }
        var arr = new JsonArray();
        foreach (var a in (root["attributes"] as JsonArray) ?? new JsonArray())
        {
            if (a is not JsonObject o) continue;
            string set = (string)o["set"];
            // Calsavel.Job is never carried into a variant.
            if (set == null || set == "Calsavel.Job" || Foreign(set, others, bases)) continue;
            // The project's study list keeps the chosen study's line alone, and makes it active.
            if (set == "Calsavel.Studies" && (string)o["owner"] is "" or null)
            {
                var values = (o["values"] as JsonObject) ?? new JsonObject();
                // List lines are tab-separated, with the study id first. When the chosen study has
                // no line, one is made from its id and name with an empty third field.
                var mine = ((string)values["list"] ?? "").Split('\n')
                    .FirstOrDefault(l => l.Split('\t')[0] == study.Id)
                    ?? study.Id + "\t" + study.Name + "\t";
                values["list"] = mine;
                values["active"] = study.Id;
                o["values"] = values;
            }
            arr.Add(o.DeepClone());
        }
        root["attributes"] = arr;
        root["studies"] = new JsonArray((root["studies"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>().Where(s => (string)s["id"] == study.Id).Select(s => (JsonNode)s.DeepClone()).ToArray());
        root["variant_of"] = new JsonObject
        {
            ["step"] = Path.GetFullPath(original.Path),        // the original STEP file it is a variant of
            ["name"] = Path.GetFileName(original.Path),
            ["sha256"] = original.PartId,
            ["project_id"] = original.ProjectId,
            ["study_id"] = study.Id,
            ["study_name"] = study.Name,
            ["made_utc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
        };
        return root;
    }

    /// <summary>The study a variant project is of, for the window's notice; null otherwise.</summary>
    public static string VariantOf(IPartModel part)
    {
        if (part is not StepPartModel s || !states.TryGetValue(s, out var st)) return null;
        if (st.File?.Root["variant_of"] is not JsonObject v) return null;
        return (string)v["study_name"] + " of " + (string)v["name"];
    }

    /// <summary>The mark Calsavel leaves in a project folder it has written itself.</summary>
    public const string MarkerFile = ".calsavel-project.json";

    /// <summary>Leave the project's mark in a folder Calsavel has just written, naming
    /// the project id and the STEP file. An existing mark is kept.</summary>
    public static void MarkOwn(IPartModel part, string folder)
        => MarkOwn(part?.ProjectId, part?.Path, folder);
    public static void MarkOwn(string projectId, string step, string folder)
    {
        try
        {   // The folder this copy stands in, not whichever sits on disk now: during a
            // Save As both exist and neither is the part's, and marking the source would
            // make a refresh delete the project it was copied from.
            if (projectId == null || string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            string file = Path.Combine(folder, MarkerFile);
            // The first project to mark a folder keeps it. A later copy never takes the mark over.
            if (File.Exists(file)) return;          // an existing mark is not overwritten
            File.WriteAllText(file, new JsonObject
            {
                ["project_id"] = projectId,
                ["step"] = step,
                ["made_utc"] = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture),
            }.ToJsonString());
            // The mark works as well when visible, so failing to hide it is ignored.
            try { File.SetAttributes(file, File.GetAttributes(file) | FileAttributes.Hidden); } catch { }
        }
        catch (Exception ex) { Log.Write("project marker: " + ex.Message); }
    }

    /// <summary>Owns, and the folder's mark names the STEP file the part itself was
    /// opened from: a mark naming another file is a copy of that project, which must
    /// survive a refresh of this part instead of being cleaned away as stale.</summary>
    public static bool Owns(IPartModel part, string folder, string root)
    {
        if (!Owns(part?.ProjectId, folder, root)) return false;
        try
        {
            string m = (string)JsonNode.Parse(File.ReadAllText(
                Path.Combine(Path.GetFullPath(folder).TrimEnd('\\', '/'), MarkerFile)))?["step"];
            // A mark that names no STEP, or a part without a path, counts as this part's.
            return string.IsNullOrEmpty(m) || string.IsNullOrEmpty(part.Path)
                || string.Equals(Path.GetFullPath(m), Path.GetFullPath(part.Path), StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }              // unreadable: cannot tell, keep
    }

    /// <summary>
    /// Only a folder under <paramref name="root"/> carrying the project's own
    /// <see cref="MarkerFile"/> may be deleted afterwards. A mark written by another
    /// project does not qualify.
    /// </summary>
    public static bool Owns(string projectId, string folder, string root)
    {
        try
        {
            if (projectId == null || string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(root)) return false;
            // A ".." anywhere could resolve past the home before the prefix test sees it.
            if (folder.Replace('/', '\\').Split('\\').Any(s => s == "..")) return false;
            string f = Path.GetFullPath(folder).TrimEnd('\\', '/');
            // The trailing separator keeps "C:\homeX" from passing as under "C:\home".
            string home = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // Under the home, however deep, and never the home itself.
            if (!f.StartsWith(home, StringComparison.OrdinalIgnoreCase) || f.Length <= home.Length) return false;
            string mark = Path.Combine(f, MarkerFile);
            if (!Directory.Exists(f) || !File.Exists(mark))
                return false;
            string owner = JsonNode.Parse(File.ReadAllText(mark))?["project_id"]?.GetValue<string>();
            return owner == projectId;
        }
        catch
        {
            return false;
        }
    }

    // ---------- saving ----------
    public static void Save(IPartModel model)
    {
        if (model is not StepPartModel part || !states.TryGetValue(part, out var st)
            || st.Refused || st.Suspended) return;
        lock (st.Sync)
        {
            Fill(part, st.File);
            // This is read after Fill, so it judges the set-up as it is now, not as it was last
            // written.
            bool recording = SavedProjects.HasSetUp(st.File.Root);
            // While a project of this file is left behind in the home, a new one is not
            // written until it holds a set-up or a confirmed up.
            if (st.Folder == null && st.Open.LeftBehind != null && !recording && part.UpSource != "user") return;
            string folder = st.Folder ?? ProjectFile.BesideFolder(part.Path);
            try
            {
                // Relative, so a moved folder group (case together with its project)
                // still finds its STEP.
                st.File.Root["step"]["path"] = Path.GetRelativePath(folder, part.Path);
                st.File.Save(folder);
                st.Folder = folder;
                st.Beside = Same(folder, ProjectFile.BesideFolder(part.Path));
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // A locked folder or a guarded drive: keep it in the home folder, with
                // the absolute STEP path.
                if (st.Folder != null && !st.Beside)
                {
                    Log.Write("project not saved: " + ex.Message);
                    return;
                }
                string alt = ProjectFile.ElsewhereFolder(part.Path);
                Log.Write($"project: {folder} cannot be written ({ex.Message}); kept in {alt}");
                st.File.Root["step"]["path"] = Path.GetFullPath(part.Path);
                st.File.Save(alt);
                st.Folder = alt;
                st.Beside = false;
                st.Open.WhereNote = WhereSentence(alt);
            }
            st.Open.Folder = st.Folder;
            st.Open.Beside = st.Beside;
            part.Dirty = false;
            // A project with a set-up is noted in the home's list once per folder.
            if (recording && st.Recorded != st.Folder) { SavedProjects.Record(part.PartId, st.Folder); st.Recorded = st.Folder; }
        }
    }

    /// <summary>Fill the project file with everything the project tracks: the STEP,
    /// its up, the face and body records, the attributes, the derived bodies' recipes
    /// and the studies with their runs.</summary>
    private static void Fill(StepPartModel part, ProjectFile pf)
    {
        var r = pf.Root;
        r["format"] = 1;
        r["project_id"] = part.ProjectId;
        // This is the form the open path parses back as UTC.
        r["saved_utc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        r["app"] = "Calsavel " + AddInServer.Ver;
        // An unreadable file is recorded with size 0.
        long size = 0; try { size = new FileInfo(part.Path).Length; } catch { }
        // The absolute path is written here. Save replaces it with the relative one before
        // writing.
        r["step"] = new JsonObject
        {
            ["path"] = part.Path,
            ["name"] = Path.GetFileName(part.Path),
            ["sha256"] = part.PartId,
            ["size"] = size,
            ["unit"] = part.FileUnit,
        };
        // The up counts as confirmed only when its source is "user".
        r["up"] = new JsonObject { ["axis"] = part.UpAxis, ["source"] = part.UpSource, ["confirmed"] = part.UpSource == "user" };
        var sets = part.AllSets();
        // The faces recorded: every face an attribute names, every opening of a
        // derived body, and the faces those were made from.
        var faces = new HashSet<string>(sets.Select(s => s.owner).Where(o => o.Contains(".f")));
        foreach (var d in part.Recipes)
            foreach (var o in d.Openings ?? new List<string>()) faces.Add(o);
        // Origins are followed one level only. The source faces added here are not searched for
        // origins of their own.
        foreach (var o in faces.ToList())
        {
            var org = part.Face(o)?.Origin;
            if (org != null) foreach (var k in new[] { "cap_of", "wall_of" })
                if (org.TryGetValue(k, out var wall) && wall != null) faces.Add(wall);
        }
        var faceRecs = new JsonObject();
        // Ordinal order keeps the written file the same from one save to the next when nothing
        // changed.
        foreach (var f in faces.OrderBy(x => x, StringComparer.Ordinal))
        {
            var pf2 = part.Face(f);
            if (pf2 != null) faceRecs[f] = Record(part, pf2);
        }
        // every body by its id, derived ones marked as such
        var bodyRecs = new JsonObject();
        foreach (var b in part.Bodies)
            bodyRecs[b.Id] = new JsonObject
            {
                ["name"] = b.Name,
                ["volume_mm3"] = b.VolumeMm3,
                ["area_mm2"] = b.AreaMm2,
                ["face_count"] = b.FaceCount,
                ["derived"] = b.Derived,
                ["left_out"] = b.LeftOut,
                ["min_mm"] = Arr(b.MinMm),
                ["max_mm"] = Arr(b.MaxMm),
            };
        var bb = part.Part.Box;
        r["part"] = new JsonObject
        {
            ["diag_mm"] = bb.Min != null && bb.Max != null
                ? Math.Sqrt(Enumerable.Sum(Enumerable.Range(0, 3), i => (bb.Max[i] - bb.Min[i]) * (bb.Max[i] - bb.Min[i])))
                : null,
            ["bodies"] = bodyRecs,
            ["faces"] = faceRecs,
        };
        r["attributes"] = new JsonArray(sets.Select(s => (JsonNode)new JsonObject
        {
            ["owner"] = s.owner,
            ["set"] = s.set,
            ["values"] = new JsonObject(s.values.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)kv.Value))),
            ["types"] = s.types.Count == 0 ? null : new JsonObject(s.types.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)kv.Value))),
        }).ToArray());
        // A recipe whose body is gone is not written, so it is not remade on the next open.
        r["derived"] = new JsonArray(part.Recipes.Where(x => part.Body(x.Id) != null).Select(x =>
        {
            var o = new JsonObject { ["id"] = x.Id, ["kind"] = x.Kind };
            if (x.Openings != null) o["openings"] = new JsonArray(x.Openings.Select(id => (JsonNode)id).ToArray());
            if (x.Spec != null) o["spec"] = x.Spec.DeepClone();   // the writer's own record (hollow's "of")
            if (x.NotCutting != null) o["not_cutting"] = new JsonArray(x.NotCutting.Select(id => (JsonNode)id).ToArray());
            o["faces"] = new JsonObject(part.Faces(x.Id).Select(f => KeyValuePair.Create(f.Id, (JsonNode)new JsonObject
            {
                ["signature"] = f.Signature,
                ["origin"] = f.Origin == null ? null : new JsonObject(f.Origin.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)kv.Value))),
            })));
            return (JsonNode)o;
        }).ToArray());
        // The studies of this case: id, name and folder, with each study's runs.
        var studies = new JsonArray();
        try
        {
            var doc = part.Doc;
            if (Studies.HasAny(doc))
                foreach (var s in Studies.All(doc))
                    studies.Add(new JsonObject
                    {
                        ["id"] = s.Id, ["name"] = s.Name, ["folder"] = s.Dir,
                        ["runs"] = new JsonArray(Studies.Runs(doc, s.Id, true).Select(x => (JsonNode)new JsonObject
                        {
                            ["n"] = x.N, ["job"] = x.JobFolder, ["results"] = x.RunFolder,
                            ["copy"] = SoloRunCopies.Relative(doc, s.Dir, x.RunFolder),
                        }).ToArray()),
                    });
        }
        catch (Exception ex) { Log.Write("project: study list: " + ex.Message); }
        r["studies"] = studies;
    }

    /// <summary>
    /// A direct record of the face's kind, size and place, so the kernel can match it
    /// on a changed STEP.
    /// </summary>
    private static JsonObject Record(StepPartModel part, PartFace f) => new()
    {
        ["kind"] = f.Kind,
        ["area_mm2"] = f.AreaMm2,
        ["centroid_mm"] = Arr(f.CentroidMm),
        ["min_mm"] = Arr(f.MinMm),
        ["max_mm"] = Arr(f.MaxMm),
        ["normal"] = Arr(f.Normal),
        ["radius_mm"] = f.RadiusMm,
        ["wires"] = f.Loops.Count,
        ["signature"] = f.Signature,
        ["derived"] = part.Body(f.Body)?.Derived != null,
    };

    private static JsonArray Arr(double[] v) => v == null ? null : new JsonArray(v.Select(x => (JsonNode)x).ToArray());

    /// <summary>The derived bodies the file records, in body order; a kind other than
    /// fill, air box or hollow is left out.</summary>
    private static List<DerivedInfo> Derived(ProjectFile pf)
    {
        var arr = (pf.Root["derived"] as JsonArray) ?? new JsonArray();
        return arr.OfType<JsonObject>().Select(o => new DerivedInfo
        {
            Id = (string)o["id"],
            Kind = (string)o["kind"],
            Openings = (o["openings"] as JsonArray)?.Select(x => (string)x).ToList(),
            NotCutting = (o["not_cutting"] as JsonArray)?.Select(x => (string)x).ToList(),
            Spec = o["spec"]?.DeepClone() as JsonObject,
            Faces = ((o["faces"] as JsonObject) ?? new JsonObject()).ToDictionary(
                kv => kv.Key,
                kv => ((string)kv.Value?["signature"],
                       (IReadOnlyDictionary<string, string>)((kv.Value?["origin"] as JsonObject)?.ToDictionary(x => x.Key, x => (string)x.Value)))),
        })
            .Where(d => d.Id != null && (d.Kind == "fill" || d.Kind == "airbox" || d.Kind == "hollow"))
            .OrderBy(d => StepPartModel.BodyNumber(d.Id)).ToList();
    }

    private static List<(string owner, string set, Dictionary<string, string> values, Dictionary<string, string> types)> Entries(ProjectFile pf)
    {
        var arr = (pf.Root["attributes"] as JsonArray) ?? new JsonArray();
        // A missing owner reads as the case, and entries without a set are dropped.
        return arr.OfType<JsonObject>().Select(o => (
            owner: (string)o["owner"] ?? "",
            set: (string)o["set"],
            values: ((o["values"] as JsonObject) ?? new JsonObject()).ToDictionary(kv => kv.Key, kv => (string)kv.Value),
            types: ((o["types"] as JsonObject) ?? new JsonObject()).ToDictionary(kv => kv.Key, kv => (string)kv.Value)))
            .Where(e => e.set != null).ToList();
    }
}
