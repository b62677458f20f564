using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>The AI side of the Tutor: its question, the part it sees, and what one of its sentences may do.</summary>
public static class SoloAi
{
    public const string NoPart = "(no part is open: a general question, answer it without a study)";

    // ---------- the part it sees: where forward is, which face is which, which way is up ----------

    /// <summary>Up as the part says it, or +Z when it says none.</summary>
    public static string UpGuess(PartDocument doc)
    {
        // Either a null document or a null part falls back to +Z, so the caller never gets null
        // here.
        return doc?.Part?.UpAxis ?? "+Z";
    }

    /// <summary>
    /// Selected ids that no longer resolve to a face are dropped rather than passed on as nulls.
    /// </summary>
    public static List<Face> Selected(PartDocument doc) =>
        doc.Part.Selection.Select(doc.FaceById).Where(f => f != null).ToList();

    public static void Select(PartDocument doc, IEnumerable<Face> faces) =>
        doc.Part.SetSelection(faces.Select(f => f.Id).ToList());

    /// <summary>While a part is open, its study is what the Tutor is shown every time: it is
    /// told that first, before anything it might answer with. No part: no changes at all.</summary>
    public static void HookFinder(IPartModel part)
    {
        // With no part, the study text is the fixed NoPart sentence and the units are always SI.
        if (part == null)
        {
            Finder.StudyText = () => NoPart;
            Finder.UnitsText = () => "SI (mm, m/s, l/s, Pa, °C)";
            return;
        }
        // If reading the tree throws, the Tutor is sent a null study rather than the question
        // failing.
        Finder.StudyText = () => { try { return part.Studies.Count == 0 ? "(this part has no study yet)" : StudyText(part); } catch { return null; } };
        // If the unit lookup throws, the short "SI" is sent instead of the full list.
        Finder.UnitsText = () => { try { return Units.US(part) ? "US (inch, ft/s, CFM, inH2O, °F)" : "SI (mm, m/s, l/s, Pa, °C)"; } catch { return "SI"; } };
    }

    /// <summary>The open part as the Tutor is shown it: the same list the software draws, with the
    /// look in angle brackets where a study has one.</summary>
    public static string StudyText(IPartModel part) =>
        string.Join("\n", ShellState.Of(part).Tree.SelectMany(r => r.Flatten()).Select(r =>
            (r.Kids.Count == 0 && !(r.Key ?? "").StartsWith("study:") && r.Key != "new" ? "    " : "") +
            "[" + r.Icon + "] " + r.Label + (r.Look != null ? "  <" + r.Look + ">" : "")));

    /// <summary>What the search box of the software holds, for the Tutor: the commands it may choose,
    /// after the licence has taken away what this computer may not open.</summary>
    public static (string Title, string Where)[] TutorCommands =>
        SoloFinder.Index().Select(c => (c.Title, c.Where)).ToArray();

    // ---------- the AI's question ----------

    /// <summary>One question to the AI, and the words its sentences say: or nothing, and say why.</summary>
    public static Action AskTutor(IPartModel part, string question, Action<JsonElement> done, Action<string> failed)
    {
        // This has to run before the request is built, because the units and study below are read
        // through Finder.
        HookFinder(part);
        // Each early return hands back an empty action, so the result is never null.
        if (SoloPlan.IsFree) { failed("The Tutor's AI answers are in the full version. Without them, type what you want to do: Calsavel lists its commands for those words."); return () => { }; }
        if (!AiAssist.Allowed()) { failed("The AI is switched off in Settings."); return () => { }; }
        // Command ids are positions in TutorCommands: "c0" is the first title, "c3" the fourth.
        object request = new
        {
            op = "ask",
            question,
            units = Finder.UnitsText(),        // the unit system in force
            study = Finder.StudyText(),        // the open part, as the person sees it
            features = Licence.JobFeatures,    // the features this computer's licence allows
            commands = TutorCommands.Select((c, i) => new { id = "c" + i, title = c.Title, where = c.Where }).ToList(),
            topics = Info.Topics.Where(kv => Info.InEdition(kv.Key)).ToDictionary(kv => kv.Key, kv => new { title = kv.Value.Title, text = kv.Value.Text })
        };
        string sent;
        try { sent = AiAssist.Send(request, null); }
        catch (Exception e) { failed("The question could not be sent: " + e.Message); return () => { }; }
        // The question is logged only once it has been sent.
        Log.Write("tutor: ask \"" + question + "\"");
        return AiAssist.Wait(sent, _ => { }, done, failed, 300, false);
    }

    // ---------- what its sentences may do ----------

    /// <summary>The face-level tools of the tutor act through this: one host per open part.
    /// Every change runs through the software's own wrappers, so Undo, the model-tree refresh and the
    /// dirty flag behave exactly as when a person changes the part.</summary>
    public sealed class Host
    {
        readonly IPartModel part;
        readonly IPartView view;
        readonly IWin32Window owner;
        public Host(IPartModel part, IPartView view, IWin32Window owner) { this.part = part; this.view = view; this.owner = owner; Api = new AiApi(this); }
        /// <summary>
        /// Doc is looked up on every use, not kept.
        /// </summary>
        internal PartDocument Doc => SoloWindows.DocOf(part, view, owner);
        internal IPartModel Part => part;
        public AiApi Api { get; }
        /// <summary>One thing the Tutor changes: undo-able, like any other change.</summary>
        internal T Tx<T>(string label, Func<T> f) { using (part.Edit(label)) return f(); }
        /// <summary>Keeps the part's saved/unsaved state across a change the person did not make.</summary>
        internal T KeepSaved<T>(Func<T> f) { bool saved = !part.Dirty; T r = f(); if (saved) part.Dirty = false; return r; }
        /// <summary>
        /// Callers call this after Tx returns, so the display updates once the edit has closed.
        /// </summary>
        internal void Refresh() => SoloWindows.Raise(part);

        /// <summary>One change an AI study makes, undo-able like any other, then shown.</summary>
        public void AiTx(PartDocument doc, string name, Action a) { Tx(name, () => { a(); return 0; }); Refresh(); }

        public void EnterEnv(PartDocument doc) { }

        /// <summary>
        /// A failed save is only logged; the result is always true, so the study goes on either
        /// way.
        /// </summary>
        public bool AiSaveFirst(PartDocument doc)
        {
            try { SoloProject.Save(part); }
            catch (Exception e) { Log.Write("ai study: save: " + e.Message); }
            return true;
        }

        public void AiOpenPost(string jobFolder)
        {
            // A failure here is only logged, and the refresh still happens.
            try { SoloWindows.OpenPost(part, view, owner, jobFolder); }
            catch (Exception e) { Log.Write("ai study: results: " + e.Message); }
            Refresh();
        }

        public void AiDeleteStudy(PartDocument doc, string id) => SoloWindows.DeleteStudy(part, view, owner, id, false);

        /// <summary>Why a run failed, as its job file says it, with a hint and a fix where there is one.</summary>
        public (string Error, string Why, string Fix) AiFailure(string folder)
        {
            // A missing file, bad JSON or a non-string value all end in the catch below.
            try
            {
                using JsonDocument json = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "job.json")));
                JsonElement root = json.RootElement;
                // A missing key gives null; a value that is not a string makes GetString throw.
                string Get(string key) => root.TryGetProperty(key, out JsonElement e) ? e.GetString() : null;
                var (why, fix) = SoloFailure.Hint(folder, Get("error"), Get("why"), Get("fix"));
                return (SoloEngineWords.Say(Get("error")) ?? "unknown error", why, fix);
            }
            catch { return ("job.json unreadable", null, null); }
        }

        /// <summary>Runs a job of this part longer: the new job's folder, or null when none was started.</summary>
        public string AiRunLonger(PartDocument doc, string fromJob)
        {
            // Runs are matched on the last folder name only, with trailing slashes ignored and
            // case ignored: "C:\jobs\run3\" matches "run3". A job that is not one of this part's
            // runs starts nothing.
            string name = Path.GetFileName((fromJob ?? "").TrimEnd('\\', '/'));
            if (!Studies.Runs(doc, null, false).Any(x => string.Equals(Path.GetFileName((x.JobFolder ?? "").TrimEnd('\\', '/')), name, StringComparison.OrdinalIgnoreCase)))
                return null;
            // RunLonger returns no folder, so a new job shows up only as a change in the latest
            // run. An unchanged latest run means null.
            string before = Studies.LastRun(doc, null)?.JobFolder;
            SoloWindows.RunLonger(part, view, owner, fromJob);
            string after = Studies.LastRun(doc, null)?.JobFolder;
            return after == null || string.Equals(after, before, StringComparison.OrdinalIgnoreCase) ? null : after;
        }
    }

    public sealed class AiApi
    {
        readonly Host s;
        internal AiApi(Host host) { s = host; }
        PartDocument Doc => s.Doc;
        /// <summary>
        /// Names match exactly and case-sensitively. An unknown name throws
        /// InvalidOperationException; with duplicate names the first one wins.
        /// </summary>
        SurfaceBody Body(string name) => Doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == name);

        /// <summary>A new study from the study questions: where the fluid is, which body it is, and which bodies are left out.</summary>
        public string NewStudy11(string name, string where, string fluid, string excluded)
        {
            List<SurfaceBody> bodies = Study.Bodies(Doc);
            // "a, b,," gives {a, b}: entries are trimmed and empty ones are dropped.
            HashSet<string> skip = (excluded ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToHashSet();
            // A fluid body is taken only for "own" and "inside", and a fluid name that matches no
            // body throws.
            var r = new GeometryDialog.Result { Name = name, Openings = where == "openings",
                Fluid = where == "own" || where == "inside" ? bodies.First(b => b.Name == fluid) : null };
            // The fluid role is checked first, so a fluid body also named in the exclusions stays
            // fluid.
            foreach (SurfaceBody b in bodies)
                r.Roles[b] = b == r.Fluid ? BodyRole.Fluid : skip.Contains(b.Name) ? BodyRole.Excluded : BodyRole.Solid;
            List<SurfaceBody> kept = bodies.Where(b => r.Roles[b] != BodyRole.Excluded).ToList();
            // "inside" is always Internal. With no fluid body, openings give Internal and
            // otherwise ExternalAuto. With a fluid body, it is ExternalBox only when more than one
            // body is kept and that body encloses the others.
            r.Type = where == "inside" ? FlowType.Internal
                : r.Fluid == null ? (r.Openings ? FlowType.Internal : FlowType.ExternalAuto)
                : kept.Count > 1 && Steps.Encloser(kept) == r.Fluid ? FlowType.ExternalBox : FlowType.Internal;
            // Defaults and Apply take only the document, so the new study is made active first.
            // All three steps are one undo step.
            s.Tx("new study", () => {
                StudyInfo st = Studies.Create(Doc, name, ""); Studies.SetActive(Doc, st.Id);
                Templates.Defaults(Doc, r.Type); GeometryDialog.Apply(Doc, r);
                return 0;
            });
            s.Refresh();
            return Studies.Active(Doc).Id + " " + Studies.Active(Doc).Name + " · " + r.Type;
        }

        /// <summary>A still-air cooling study in an air box made around the part, with heat on. <paramref name="up"/>
        /// is where the person said up is; left out, the part's own up is taken.</summary>
        public string NewStudyStill(string name, bool ground, string up)
        {
            List<SurfaceBody> every = Study.Bodies(Doc);
            // Air-box bodies from an earlier study are kept out of the sizing of the new box.
            List<SurfaceBody> solids = every.Where(b => !AirBox.IsOurs(b)).ToList();
            if (string.IsNullOrEmpty(up)) up = UpGuess(Doc);                 // nothing said: up where the part says
            var r = new GeometryDialog.Result {
                Name = name, Type = FlowType.ExternalBox, Air = AirBox.StillDefaults(solids, ground, up, AirBox.WindGuess(up, solids)), AirMake = true, Heat = true };
            SurfaceBody kind = SoloKind.ModelledFluid(every);                // a drawn fluid is left out, like the air box
            foreach (SurfaceBody b in every) r.Roles[b] = AirBox.IsOurs(b) || b == kind ? BodyRole.Excluded : BodyRole.Solid;
            s.Tx("new study", () => {
                StudyInfo st = Studies.Create(Doc, name, "cooling"); Studies.SetActive(Doc, st.Id);
                Templates.Defaults(Doc, FlowType.Internal); SoloWindows.ApplyGeometry(s.Part, Doc, r, true);
                return 0;
            });
            s.Refresh();
            // The type reported is the one the analysis finds after the geometry is applied, not
            // r.Type.
            return Studies.Active(Doc).Id + " " + Studies.Active(Doc).Name + " · " + Study.Analyse(Doc).Type;
        }

        /// <summary>An air study in a box made around the part, the wind coming from the side the person gave,
        /// or from a guessed one when they gave none.</summary>
        public string NewStudyAirWind(string name, bool ground, string up, string wind)
        {
            List<SurfaceBody> every = Study.Bodies(Doc);
            List<SurfaceBody> solids = every.Where(b => !AirBox.IsOurs(b)).ToList();
            if (string.IsNullOrEmpty(up)) up = UpGuess(Doc);
            var r = new GeometryDialog.Result {
                Name = name, Type = FlowType.ExternalBox, Air = AirBox.Defaults(solids, ground, up, string.IsNullOrEmpty(wind) ? AirBox.WindGuess(up, solids) : wind), AirMake = true };
            SurfaceBody kind = SoloKind.ModelledFluid(every);                // a drawn fluid is left out, like the air box
            foreach (SurfaceBody b in every) r.Roles[b] = AirBox.IsOurs(b) || b == kind ? BodyRole.Excluded : BodyRole.Solid;
            s.Tx("new study", () => {
                StudyInfo st = Studies.Create(Doc, name, ""); Studies.SetActive(Doc, st.Id);
                Templates.Defaults(Doc, r.Type); SoloWindows.ApplyGeometry(s.Part, Doc, r, true);
                return 0;
            });
            s.Refresh();
            return Studies.Active(Doc).Id + " " + Studies.Active(Doc).Name + " · " + Study.Analyse(Doc).Type;
        }

        public string TagKind(string bodyName, int faceIndex, string role, string kind, double value)
        {
            SurfaceBody b = Body(bodyName);
            // The role name must match a Role member exactly, or Enum.Parse throws. A face index
            // out of range throws as well.
            s.Tx("test tag", () => { Roles.Write(b.Faces[faceIndex], new Roles.Tag { Role = (Role)Enum.Parse(typeof(Role), role), Kind = kind, Value = value }); return 0; });
            s.Refresh();
            return "ok";
        }

        /// <summary>The temperature of one inlet face in °C; NaN clears it. Any other face: "not an inlet".</summary>
        public string SetFaceTemp(string body, int i, double c) {
            // The tag is read outside the edit; only the write is undo-able.
            Face f = Body(body).Faces[i]; Roles.Tag t = Roles.Read(f);
            if (t == null || t.Role != Role.Inlet) return "not an inlet";
            t.TempC = double.IsNaN(c) ? (double?)null : c;
            s.Tx("inlet temperature", () => { Roles.Write(f, t); Roles.SetGroup(f, Roles.NewGroupId()); return 0; });
            // The value is read back from the face; a cleared temperature prints as "ok " with
            // nothing after it.
            return "ok " + Roles.Read(f).TempC;
        }

        public string ConfirmAll()
        {
            s.Tx("confirm", () => {
                foreach (string step in new[] { "fluid", "goals", "mesh" }) Store.Confirm(Doc, step, true);
                // A mesh level already chosen is kept; "Standard" is written only when there is
                // none.
                if (Store.ReadMeshLevel(Doc) == null) Store.WriteMeshLevel(Doc, "Standard");
                return 0;
            });
            s.Refresh();
            return "ok";
        }

// ---------- heat ----------

/// <summary>Turns heat, gravity and radiation on or off and sets the temperature limit; returns the study's issues.</summary>
public string HeatSetup(bool on, bool gravity, bool radiation, double limitC)
{
    s.Tx("heat", () => {
        // A study with no flow settings yet gets new ones of type Internal.
        FlowSettings f = Store.ReadFlow(Doc) ?? new FlowSettings { Type = FlowType.Internal };
        // Zero, negative or NaN clears the limit: 0 → null, 85 → 85.
        f.HeatOn = on; f.Gravity = gravity; f.Radiation = radiation; f.LimitC = limitC > 0 ? limitC : (double?)null;
        Store.WriteFlow(Doc, f);
        return 0;
    });
    s.Refresh();
    // With no issues this returns an empty string.
    return string.Join(" || ", Study.Analyse(Doc).Issues.Select(i => (i.Blocking ? "BLOCK " : "note ") + i.Message));
}

/// <summary>Turns conduction in the solids on or off; turning it on turns heat on as well.</summary>
public string ConductionSetup(bool on)
{
    s.Tx("conduction", () => {
        FlowSettings f = Store.ReadFlow(Doc) ?? new FlowSettings { Type = FlowType.Internal };
        // Turning conduction on forces heat on; turning it off leaves heat as it was.
        f.HeatOn = f.HeatOn || on; f.Conduction = on;
        Store.WriteFlow(Doc, f);
        return 0;
    });
    s.Refresh();
    return string.Join(" || ", Study.Analyse(Doc).Issues.Select(i => (i.Blocking ? "BLOCK " : "note ") + i.Message));
}

public string BodySet(string body, string material, double powerW, double contactR, double coatMm, double coatK)
{
    SurfaceBody b = Body(body);
    s.Tx("body heat", () => {
        BodyTag t = Store.ReadBody(b) ?? new BodyTag { Role = BodyRole.Solid };
        // An unknown material leaves the old material values in place. The power and coat values
        // below are written either way.
        Materials.Mat m = Materials.Find(material); if (m != null) { t.Material = m.Name; t.K = m.K; t.SolidRho = m.Rho; t.Cp = m.Cp; t.KThrough = m.KThrough; }
        t.PowerW = powerW; t.ContactR = contactR; t.CoatMm = coatMm; t.CoatK = coatK;
        Store.WriteBody(b, t);
        return 0;
    });
    s.Refresh();
    BodyTag r = Store.ReadBody(b);
    // Invariant culture prints 2.5 as "2.5" whatever the Windows locale.
    return FormattableString.Invariant($"{b.Name}: {r.Material} · {r.PowerW} W · contact {r.ContactR} · coat {r.CoatMm} mm k {r.CoatK}");
}

public string BodyPorous(string body, string mode, double v1, double dp1, double v2, double dp2, double open)
{
    SurfaceBody b = Body(body);
    // The role is set to Porous whatever the body was before.
    s.Tx("porous", () => { BodyTag t = Store.ReadBody(b) ?? new BodyTag(); t.Role = BodyRole.Porous; t.PorMode = mode; t.PorV1 = v1; t.PorDp1 = dp1;
        t.PorV2 = v2; t.PorDp2 = dp2; t.PorOpen = open; Store.WriteBody(b, t); return 0; });
    s.Refresh();
    return "ok";
}



        public string CheckReport() { Study st = Study.Analyse(Doc); return (st.Ok ? "OK\n" : "BLOCKED\n") + st.Report(); }

        /// <summary>The mesh level a run is made with; left empty, the level remembered for the study.</summary>
        public string QuickFineness { get; set; }

        public string Submit()
        {
            Study st = Study.Analyse(Doc);
            // A study that does not pass the check returns before any settings are read or any job
            // is made.
            if (!st.Ok) return "BLOCKED\n" + st.Report();
            SimSettings sim = Store.ReadSim(Doc) ?? new SimSettings();
            ResultsWanted rw = Steps.AllGoals(st);
            // When jobs are not sent, the study has still been checked, but nothing is submitted.
            if (!SoloWindows.SendJobs) return "ERROR This check sets the study up and sends no job.";
            try
            {
                // KeepSaved wraps the edit, so a part that was saved stays marked saved after the
                // run starts. Only null falls back to the remembered level, and only "Quick" sets
                // Make's last flag.
                JobState lastJob = s.KeepSaved(() => s.Tx("run", () => Job.Submit(Doc, st, sim, rw, Job.Make(st, sim, QuickFineness ?? SoloMemory.Level(Doc, st, sim), QuickFineness == "Quick"))));
                s.Refresh();
                return "OK " + lastJob.Folder;
            }
            catch (Licence.Blocked) { return "ERROR The run was not started (see the message)."; }
            catch (Exception e) { return "ERROR " + e; }
        }
    }
}
