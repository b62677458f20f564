/*
 * Turns a study file, given as a JSON object, into settings written on the part's document, and
 * turns the part's current study back into a JSON request for the machine that runs it. ApplyAsync
 * chooses a path from flow_type, air_box and fluid_body: a still or wind air box, a fluid body the
 * user picks, a wind with no face boundaries, or flow inside a part, which it handles itself. Each
 * path gathers problems as sentences instead of throwing, and does its writes inside one part.Edit
 * scope. Face selectors become face ids through the "resolve" call on part.Geo before any tag is
 * written on those faces. Export runs Study.Analyse and hands wind studies to ExportWind;
 * otherwise it rebuilds the fluid, boundary, body, force, opening and run blocks. RunJson builds
 * the run block for both exports, and Machine values override what the document stores.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Calsavel;

/// <summary>
/// Reads a study file into the part (Apply), and writes the part's study
/// out as JSON for the machine that runs it (Export).
/// </summary>
public static class StudyIO
{
    /// <summary>
    /// Settings of the machine that runs the study. Export passes them on and RunJson reads them. A
    /// null Fineness, Rounded, Sim or Results means the document's stored value is used instead.
    /// </summary>
    public sealed class Machine
    {
        public string? Fineness;
        public bool Quick;
        /// <summary>
        /// Null leaves the corner choice to the value stored for the fineness; true or false
        /// overrides it in the exported run block.
        /// </summary>
        public bool? Rounded;
        /// <summary>
        /// Cores, Run and Mode go into the exported run block unchanged, as cores, run and mode.
        /// </summary>
        public int Cores = 8;
        public int Run = 1;
        public string Mode = "run";
        /// <summary>
        /// Written into the run block as conducting_bodies_sst; nothing else in this class reads
        /// it.
        /// </summary>
        public bool ConductingBodiesSst = true;
        /// <summary>
        /// When set, Sim and Results replace the document's stored simulation and result settings
        /// as a whole in the exported run block.
        /// </summary>
        public SimSettings? Sim;
        public ResultsWanted? Results;
    }

    /// <summary>
    /// Invariant culture, so numbers written and parsed here use '.' as the decimal mark whatever
    /// the machine's locale.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    // ---------------------------------------------------------------
    // Apply
    // ---------------------------------------------------------------

    static double Num(JsonNode? n, double fallback) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : fallback;
    /// <summary>
    /// Str and the helpers beside it return the fallback when the node is missing, is an object or
    /// array, or holds a value that cannot be read as the requested type. A missing key and a
    /// wrongly typed key therefore act the same way everywhere in Apply.
    /// </summary>
    static string? Str(JsonNode? n, string? fallback) => n is JsonValue v && v.TryGetValue<string>(out var d) ? d : fallback;
    static bool Bool(JsonNode? n, bool fallback) => n is JsonValue v && v.TryGetValue<bool>(out var d) ? d : fallback;

    /// <summary>
    /// Makes sure a study is active before the writes that follow. With none, a study is added
    /// under the given name, which may be null. With one, it is renamed only when a name is given,
    /// so a study file without run.study keeps the current name.
    /// </summary>
    static void EnsureStudy(StepPartModel part, string? name)
    {
        if (part.ActiveStudyId is null) part.AddStudy(name);
        else if (name is not null) part.RenameStudy(part.ActiveStudyId, name);
    }

    /// <summary>Resolve geo2 P-items to face ids, in order.</summary>
    static async Task<List<(string face, string? problem)>> Resolve(
        StepPartModel part, JsonArray selectors, string on, string? body = null)
    {
        // The selectors are deep-cloned because a System.Text.Json node can have only one parent,
        // and the originals stay in the study document.
        var p = new JsonObject
        {
            ["selectors"] = selectors.DeepClone(),
            ["on"] = on,
        };
        // body narrows the lookup to one body; the air-box path uses it to point at the box it has
        // just built.
        if (body is not null) p["body"] = body;
        var r = await part.Geo.CallAsync("resolve", p).ConfigureAwait(false);
        // A reply with no faces array gives an empty list, not an error. Each entry carries a face
        // id and, when a selector could not be matched, a problem text that callers report in
        // place of tagging that face.
        var faces = r["faces"] as JsonArray ?? [];
        // Entries keep the reply's order, so callers handle the faces in the order the resolver
        // returned them.
        return [.. faces.Select(x => ((string)x!["face"]!, (string?)x["problem"]))];
    }

    /// <summary>
    /// Attribute set that keeps a body's display name from the study; Export reads the same set
    /// back to write name.
    /// </summary>
    public const string NameSet = "Solo.Name";

    /// <summary>
    /// Fills a study from a study file: the fluid, the air box, the
    /// boundaries, the bodies, and the run.
    /// </summary>
    public static async Task<List<string>> ApplyAsync(
        StepPartModel part, JsonObject study, CancellationToken ct = default)
    {
        // Problems are plain sentences for the user and are returned to the caller; an empty list
        // means nothing was reported.
        var problems = new List<string>();
        var doc = part.Doc;

        // A missing flow_type counts as internal.
        var type = Str(study["flow_type"], "internal");
        if (type == "internal")
        {
            // still air in a box is flow inside the box, with heat
            var isStill = Str(study["air_box"], null) == "still_defaults"
                || (study["air_box"] is JsonObject ab && Bool(ab["still"], false));
            // Still air is chosen when air_box is the string "still_defaults" or an object with
            // still set to true; either goes to the air-box path with still set.
            if (isStill) return await ApplyAirBoxAsync(part, study, true, ct).ConfigureAwait(false);
        }
        // An outside flow with an air box, whose fluid is the box (fluid_body missing or
        // "air_box"), goes to the wind-box path.
        if (type == "around"
            && study["air_box"] is not null
            && Str(study["fluid_body"], "air_box") == "air_box")
            return await ApplyAirBoxAsync(part, study, false, ct).ConfigureAwait(false);
        // ownFluid is set only for an outside flow without an air box. A fluid_body of "fill"
        // there, or none at all, falls through and is rejected by the check below.
        var ownFluid = type == "around" && study["air_box"] is null
            ? Str(study["fluid_body"], null) : null;
        if (ownFluid is not null && ownFluid != "fill")
            return await ApplyOwnFluidAsync(part, study, ownFluid, ct).ConfigureAwait(false);
        // ApplyWind is synchronous; a wind study that also carries an air box is not taken here
        // and is rejected below.
        if (type == "wind" && study["air_box"] is null)
            return ApplyWind(part, study);

        // Whatever the paths above did not take is rejected here unless it is internal without an
        // air box. For example internal with an air_box object whose still is false reports
        // "internal" with an air box, and around with fluid_body "fill" reports "around".
        if (type != "internal" || study["air_box"] is not null)
        {
            problems.Add($"This version applies studies of flow inside a part; "
                + $"\"{type}\"{(study["air_box"] is not null ? " with an air box" : "")} comes next.");
            return problems;
        }

        // ---- the fluid: through named openings, or one of the bodies ----------
        var fluidBody = Str(study["fluid_body"], "fill");
        string? fluidId;
        // With "fill", the fluid body is built from the part's named openings; any other value
        // names an existing body.
        if (fluidBody == "fill")
        {
            // A missing fill block or openings list gives no selectors, which FillAsync then
            // receives as an empty face list.
            var openings = (study["fill"]?["openings"] as JsonArray) ?? [];
            // Openings are looked up on the part, since the fill body does not exist yet.
            var conn = await Resolve(part, openings, "part").ConfigureAwait(false);
            problems.AddRange(conn.Where(p => p.problem is not null).Select(p => $"Opening: {p.problem}"));
            // Any opening that fails to resolve stops the apply before FillAsync, so no fill is
            // built from a partial set of openings and nothing is written.
            if (problems.Count > 0) return problems;

            // the bodies the study says are porous are filled too
            var bodies = (study["bodies"] as JsonArray) ?? [];
            // Bodies the study marks porous are handed to the fill so they are filled as well. An
            // entry whose name matches no body is dropped here without a message; the body loop
            // further down reports it.
            var porous = bodies.Where(b => Str(b!["role"], "solid") == "porous")
                .Select(b => part.Body(Str(b!["body"], "")!)?.Id)
                .Where(x => x is not null).ToList();
            // FillAsync is called before the Edit scope below opens; a failed fill returns its
            // text as the only problem.
            var filled = await part.FillAsync([.. conn.Select(p => p.face)], ct, porous).ConfigureAwait(false);
            if (!filled.Ok) { problems.Add(filled.Text); return problems; }
            fluidId = filled.BodyId;
        }
        else
        {
            // Any other fluid_body names a shown body by id or by name; the first match wins.
            var b = part.ShownBodies.FirstOrDefault(x => x.Id == fluidBody || x.Name == fluidBody);
            if (b is null) { problems.Add($"There is no body \"{fluidBody}\" to be the fluid."); return problems; }
            fluidId = b.Id;
        }

        // A missing fluid block is an empty object, so every field takes its fallback: density
        // 1.204, viscosity 1.516e-5 and 20 °C.
        var fl = study["fluid"] as JsonObject ?? [];
        var fluidMedium = MediumOf(fl);
        // These settings are written to the flow and copied onto the fluid body's tag inside the
        // edit, so the two agree.
        var fanFluid = new FlowSettings
        {
            Type = FlowType.Internal,
            Medium = fluidMedium,
            Rho = Num(fl["rho"], 1.204),
            Nu = Num(fl["nu"], 1.516e-5),
            TempC = Num(fl["temp_c"], 20),
            MediumSet = true,
            PressurePa = Pressure(fl),
        };

        // ApplyHeat runs only when the study has a heat object; otherwise HeatOn stays as a new
        // FlowSettings leaves it.
        var heat = study["heat"] as JsonObject;
        if (heat is not null) ApplyHeat(fanFluid, heat);

        // ---- the whole answer lands as one step in the part's history ----

        using (part.Edit("Apply study"))
        {
            // A missing run block gives an empty object, so every run setting below takes its
            // fallback.
            var run = study["run"] as JsonObject ?? [];
            var studyName = Str(run["study"], null);
            // EnsureStudy runs before any Store write in this edit.
            EnsureStudy(part, studyName);

            Store.WriteFlow(doc, fanFluid);
            // The fluid body's tag repeats the medium, density, viscosity and temperature from
            // fanFluid.
            Store.WriteBody(doc.BodyOf(fluidId), new BodyTag
            {
                Role = BodyRole.Fluid, Medium = fanFluid.Medium, Rho = fanFluid.Rho, Nu = fanFluid.Nu, TempC = fanFluid.TempC,
            });

            // ---- bodies ---------------------------------------------------------
            var bodiesArr = (study["bodies"] as JsonArray) ?? [];
            // For each body entry: an unknown id is reported and skipped, a name goes into the
            // NameSet attributes, porous bodies get a porous tag, excluded and refine go through
            // ApplyExcluded, and any other role except solid is reported.
            foreach (var b in bodiesArr)
            {
                var id = Str(b!["body"], null);
                var label = Str(b["name"], null);
                if (id is null || part.Body(id) == null) { problems.Add($"There is no body \"{id}\" in the part."); continue; }
                if (label != null) part.SetAttributes(id, NameSet, new Dictionary<string, string> { ["name"] = label });
                var role = Str(b["role"], "solid")!;
                if (role == "porous")
                {
                    // The porous tag is built fresh by PorousTag, not from the body's stored tag,
                    // and heat values are not read for it.
                    Store.WriteBody(doc.BodyOf(id), PorousTag(b["porous"] as JsonObject));
                    continue;
                }
                if (ApplyExcluded(doc, id, b, role)) continue;
                if (role != "solid") { problems.Add($"Body {id}: the role \"{role}\" is not applied by this version yet."); continue; }
                // A solid body gets heat values only when its entry has one of the keys HeatBody
                // looks for.
                HeatBody(doc, id, b, problems);
            }

            // ---- boundaries -----------------------------------------------------
            var bndArr = (study["boundaries"] as JsonArray) ?? [];
            foreach (var bnd in bndArr)
            {
                var role = Str(bnd!["role"], "")!;
                // TagOf gives null for an unknown role, or for an inlet or outlet with no value;
                // such a boundary is reported and its faces are not looked up.
                var tag = TagOf(bnd as JsonObject);
                if (tag is null) { problems.Add($"A boundary \"{role}\" with these values is not applied by this version yet."); continue; }

                var selectors = (bnd["faces"] as JsonArray) ?? [];
                // The faces of a boundary that names a body are looked up on the part; the others
                // on the fill.
                var resolved = await Resolve(part, selectors, bnd["body"] is not null ? "part" : "fill").ConfigureAwait(false);
                foreach (var (fid, problem) in resolved)
                {
                    if (problem is not null) { problems.Add($"{role}: {problem}"); continue; }
                    Roles.Write(doc.FaceOf(fid), Roles.Copy(tag));
                }
                // Only faces that resolved count towards a rough-wall group, so a boundary left
                // with one good face gets no group.
                GroupRow(doc, tag, [.. resolved.Where(x => x.problem == null).Select(x => x.face)]);
            }

            // ---- run ------------------------------------------------------------
            Store.WriteSim(doc, new SimSettings
            {
                Transient = Bool(run["transient"], false),
                Iterations = (int)Num(run["iterations"], 1500),
                EndTime = Num(run["end_time_s"], 6.0),
                Turbulence = Str(run["turbulence"], "auto (k-ω SST)"),
                StopTol = Num(run["stop_tol"], 0.01),
                Layers = (int)Num(run["layers"], 3),
                YPlus = Num(run["y_plus"], 0),
                SettleAir = Bool(run["settle_air"], false),
                RefArea = Math.Max(0.0, Num(run["ref_area_m2"], 0.0)),
            });
            // The run settings here match ApplyRun's. A missing results_wanted asks for pressure
            // drop and pictures only. Iterations and layers are truncated to int, and a negative
            // reference area is stored as 0.
            var rw = run["results_wanted"] as JsonObject ?? [];
            Store.WriteResults(doc, new ResultsWanted
            {
                Forces = Bool(rw["forces"], false),
                PressureDrop = Bool(rw["pressure_drop"], true),
                Pictures = Bool(rw["pictures"], true),
                Video = Bool(rw["video"], false),
                Report = Bool(rw["report"], false),
            });
            // fineness falls back to Standard; ApplyRounded stores the rounded choice under that
            // same label.
            Store.WriteMeshLevel(doc, Str(run["fineness"], "Standard"));
            ApplyRounded(doc, run);
            // The four sections are marked confirmed only after everything above has been written.
            foreach (var b in new[] { "geometry", "boundaries", "fluid", "mesh" }) Store.Confirm(doc, b);
        }
        return problems;
    }

    /// <summary>
    /// Applies each body of the study: its own name when the importer
    /// wrote one (Solo.Name), its role, its heat. Bodies without data keep
    /// what they have: the study says what it knows.
    /// </summary>
    static void ApplyBodies(StepPartModel part, JsonObject study, List<string> problems)
    {
        // The same handling as the body loop of the internal path, but with no porous case: a
        // porous role here is reported as not applied.
        var doc = part.Doc;
        var bodiesArr = (study["bodies"] as JsonArray) ?? [];
        foreach (var b in bodiesArr)
        {
            var id = Str(b!["body"], null);
            var label = Str(b["name"], null);
            if (id is null || part.Body(id) == null) { problems.Add($"There is no body \"{id}\" in the part."); continue; }
            if (label != null) part.SetAttributes(id, NameSet, new Dictionary<string, string> { ["name"] = label });
            var role = Str(b["role"], "solid")!;
            if (ApplyExcluded(doc, id, b, role)) continue;
            if (role != "solid") { problems.Add($"Body {id}: the role \"{role}\" is not applied by this version yet."); continue; }
            HeatBody(doc, id, b, problems);
        }
    }

    static void HeatBody(Calsavel.CadShape.PartDocument doc, string id, JsonNode b, List<string> problems)
    {
        // The keys that carry heat data. An entry with none of them returns at once and leaves the
        // stored tag as it is, role included.
        var named = new[]
        {
            "material", "power_w", "absorptivity", "emissivity", "contact_r_kcm2_w", "coat_mm", "coat_k", "outside",
        };
        if (named.All(k => b[k] is null)) return;
        var body = doc.BodyOf(id);
        // Starts from the stored tag, so any field the entry leaves out keeps its value; the role
        // is set to Solid.
        var tag = Store.ReadBody(body) ?? new BodyTag();
        tag.Role = BodyRole.Solid;
        // A material given as an object is a custom solid, and each property falls back to the
        // tag's current value.
        if (b["material"] is JsonObject m)
        {
            tag.Material = "Custom";
            tag.SolidRho = Num(m["rho"], tag.SolidRho);
            tag.K = Num(m["k"], tag.K);
            tag.Cp = Num(m["cp"], tag.Cp);
            tag.Emis = Num(m["emissivity"], tag.Emis);
            tag.KThrough = Num(m["k_through"], tag.KThrough);
        }
        else if (b["material"] is not null)
        {
            // A material given as a string is looked up by name, and "Custom" is accepted without
            // a lookup. An unknown name is reported and returns before WriteBody, so nothing
            // changed on this tag is stored.
            var name = Str(b["material"], "")!;
            var mat = name == "Custom" ? null : Materials.Find(name);
            if (mat == null && name != "Custom") { problems.Add($"Body {id}: we do not know the material \"{name}\"."); return; }
            tag.Material = mat?.Name ?? "Custom";
        }
        // power_w and absorptivity are set on every call, 0 and 0.6 when missing. The four fields
        // below change only when their key is present.
        tag.PowerW = Num(b["power_w"], 0);
        tag.Absorb = Num(b["absorptivity"], 0.6);
        if (b["emissivity"] is not null) tag.Emis = Num(b["emissivity"], tag.Emis);
        if (b["contact_r_kcm2_w"] is not null) tag.ContactR = Num(b["contact_r_kcm2_w"], 0);
        if (b["coat_mm"] is not null) tag.CoatMm = Num(b["coat_mm"], 0);
        if (b["coat_k"] is not null) tag.CoatK = Num(b["coat_k"], 0);
        // Only room and h are accepted. Any other mode, a missing one included, is reported and
        // returns before WriteBody, so the body's tag is left as stored.
        if (b["outside"] is JsonObject o)
        {
            var mode = Str(o["mode"], "insulated")!;
            if (mode != "room" && mode != "h") { problems.Add($"Body {id}: the outside \"{mode}\" is not known."); return; }
            tag.Outside = mode;
            tag.OutsideH = Num(o["h"], 0);
            // ta_c stays null when it is missing or not a number.
            tag.OutsideTaC = o["ta_c"] is JsonValue tv && tv.TryGetValue<double>(out var d) ? d : null;
            tag.OutsidePreset = Str(o["preset"], "")!;
        }
        // One write per body, after all its fields are set.
        Store.WriteBody(body, tag);
    }

    /// <summary>
    /// An air box around the parts, still or with wind: the box is built
    /// (or rebuilt) first, then its sides, the flow, the boundaries, the
    /// bodies and the run are written. The box works on the active study,
    /// so a study that does not exist yet gets its name first.
    /// </summary>
    static async Task<List<string>> ApplyAirBoxAsync(StepPartModel part, JsonObject study, bool still, CancellationToken ct)
    {
        var problems = new List<string>();
        var doc = part.Doc;
        // up falls back to +Z; ground falls back to true for wind and false for still air.
        var up = Str(study["up"], "+Z")!;
        var ground = Bool(study["ground"], !still);
        // The current bodies feed the wind guess and the default box size, and each of them is set
        // Solid inside the edit.
        var solids = Study.Bodies(doc).ToList();
        // still air has no wind to guess from the parts
        var wind = Str(study["wind"],
            still ? AirBox.WindGuess(up) : AirBox.WindGuess(up, solids))!;

        // An air_box object gives the box explicitly; the string form, or no air_box at all, leads
        // to the default sizes below.
        var ab = study["air_box"] as JsonObject;
        AirBox.Spec spec;
        if (ab is not null)
        {
            // A missing distance reads as NaN, so the check below rejects it just as it rejects
            // zero or a negative value. Below falls back to 0 and is not checked.
            spec = new AirBox.Spec
            {
                Still = Bool(ab["still"], still),
                Ground = Bool(ab["ground"], ground),
                Up = Str(ab["up"], up)!,
                Wind = Str(ab["wind"], wind)!,
                Upstream = Num(ab["upstream"], double.NaN),
                Downstream = Num(ab["downstream"], double.NaN),
                Sides = Num(ab["sides"], double.NaN),
                Top = Num(ab["top"], double.NaN),
                Below = Num(ab["below"], 0),
            };
            // still inside the object must agree with the path ApplyAsync chose; a mismatch
            // returns before any box is built.
            if (spec.Still != still)
            {
                problems.Add("The air box says still air, but the study's flow type does not "
                    + "(still air is flow inside the box, with heat).");
                return problems;
            }
            // Example: upstream 2, downstream 5, sides 0 and top 3 is rejected because sides is
            // not above 0; a missing top is rejected as NaN.
            if (new[] { spec.Upstream, spec.Downstream, spec.Sides, spec.Top }.Any(d => double.IsNaN(d) || d <= 0))
            {
                problems.Add("An air box of your own needs its four distances (upstream, downstream, "
                    + "sides, top), each greater than 0.");
                return problems;
            }
            // the air box's own values win over the study's
            up = spec.Up;
            ground = spec.Ground;
            wind = spec.Wind;
        }
        else
        {
            // With no object, StillDefaults or Defaults size the box from the solids using the
            // study's ground, up and wind.
            spec = still ? AirBox.StillDefaults(solids, ground, up, wind)
                         : AirBox.Defaults(solids, ground, up, wind);
        }

        // the box as it is built: its flags and its distances
        var ts = new JsonObject
        {
            ["still"] = spec.Still,
            ["ground"] = spec.Ground,
            ["up"] = spec.Up,
            ["wind"] = spec.Wind,
            ["upstream"] = spec.Upstream,
            ["downstream"] = spec.Downstream,
            ["sides"] = spec.Sides,
            ["top"] = spec.Top,
            ["below"] = spec.Below,
        };

        // an air box the active study already holds is rebuilt in place;
        // otherwise a fresh one is made
        var existing = part.ActiveStudyId is null ? null : Study.Analyse(doc).Fluid;
        // Only a fluid that AirBox.IsOurs recognises is rebuilt in place; otherwise the call gets
        // a null id and true as its last argument.
        var existingId = existing is not null && AirBox.IsOurs(existing) ? existing.Id : null;
        // The box is built before the Edit scope opens below; the returned id is the box the rest
        // of this method tags.
        var boxId = await part.AirBoxAsync(ts, ct, existingId, existingId is null).ConfigureAwait(false);

        // Missing blocks become empty objects, so every read below falls back.
        var fl = study["fluid"] as JsonObject ?? [];
        var heat = study["heat"] as JsonObject ?? [];
        var run = study["run"] as JsonObject ?? [];

        using (part.Edit("Apply study"))
        {
            var studyName = Str(run["study"], null);
            EnsureStudy(part, studyName);

            // The box is marked with its spec, then Fluid is set on top of any tag the box already
            // carries.
            var box = doc.BodyOf(boxId);
            AirBox.Write(box, spec, "", "", "");
            var boxTag = Store.ReadBody(box) ?? new BodyTag();
            boxTag.Role = BodyRole.Fluid;
            Store.WriteBody(box, boxTag);

            // Every body in the list taken earlier is set Solid, whatever role it had; ApplyBodies
            // later may mark some of them excluded or refine again.
            foreach (var s in solids)
            {
                var tag = Store.ReadBody(s) ?? new BodyTag();
                tag.Role = BodyRole.Solid;
                Store.WriteBody(s, tag);
            }

            // A document with no stored flow starts from terrain "II".
            var flow = Store.ReadFlow(doc) ?? new FlowSettings { Terrain = "II" };
            // Still air is an internal flow inside the box; wind makes it ExternalBox.
            flow.Type = still ? FlowType.Internal : FlowType.ExternalBox;
            flow.AirBox = true;
            Store.WriteFlow(doc, flow);
            Store.Confirm(doc, "geometry");

            // the box's sides: what the build leaves, then the default tags
            AirBox.AfterBuild(doc, box, spec);
            // The sides get a default inlet at AirBox.DefaultSpeed for the document's unit system,
            // blowing along the face normal, and terrain "II".
            AirBox.TagSides(box, spec, null, null, new Roles.Tag
            {
                Role = Role.Inlet, Kind = "speed", Value = AirBox.DefaultSpeed(Units.US(doc)), Dir = "normal",
            }, "II");

            // ---- the flow (a still box carries heat) ------------------------------
            var fh = Store.ReadFlow(doc)!;
            // Only a still box takes heat; an empty heat object still turns HeatOn on, with
            // ApplyHeat's defaults. A wind box that has a heat block reports it and does not apply
            // it.
            if (still) ApplyHeat(fh, heat);
            else if (study["heat"] is not null)
                problems.Add("Heat in a wind box is not applied by this version yet.");
            // Medium and conditions fall back exactly as on the internal path, and are written
            // after any heat settings.
            fh.Medium = MediumOf(fl);
            fh.Rho = Num(fl["rho"], 1.204);
            fh.Nu = Num(fl["nu"], 1.516e-5);
            fh.TempC = Num(fl["temp_c"], 20);
            fh.PressurePa = Pressure(fl);
            fh.MediumSet = true;
            Store.WriteFlow(doc, fh);

            // the boundaries
            var bndArr = study["boundaries"] as JsonArray ?? [];
            foreach (var bnd in bndArr)
            {
                // Boundaries here are written face by face and, unlike the internal and own-fluid
                // paths, are not passed to GroupRow.
                var tag = TagOf((JsonObject)bnd!);
                if (tag is null) { problems.Add($"A boundary \"{Str(bnd["role"], "")}\" with these values is not applied by this version yet."); continue; }
                var selectors = (bnd["faces"] as JsonArray) ?? [];
                // faces named by a body are on the part, the others on the box
                var resolved = bnd["body"] is not null
                    ? await Resolve(part, selectors, "part").ConfigureAwait(false)
                    : await Resolve(part, selectors, "airbox", boxId).ConfigureAwait(false);
                foreach (var (fid, problem) in resolved)
                {
                    if (problem is not null) { problems.Add($"{Str(bnd["role"], "")}: {problem}"); continue; }
                    // an inlet without a direction blows along the face normal
                    var tagged = Roles.Copy(tag);
                    if (tagged.Role == Role.Inlet) tagged.Dir ??= "normal";
                    Roles.Write(doc.FaceOf(fid), tagged);
                }
            }

            // Bodies, force groups, part openings and the run follow in this order, all inside the
            // same edit.
            ApplyBodies(part, study, problems);
            await ApplyForcesAsync(part, study, problems).ConfigureAwait(false);
            await ApplyPartOpeningsAsync(part, study, problems).ConfigureAwait(false);
            ApplyRun(doc, run);
        }
        return problems;
    }

    /// <summary>
    /// An outside flow through a body the user marks as the fluid: every
    /// other body is solid.
    /// </summary>
    static async Task<List<string>> ApplyOwnFluidAsync(StepPartModel part, JsonObject study, string own, CancellationToken ct)
    {
        var problems = new List<string>();
        var doc = part.Doc;
        // Only a shown body with no Derived value, so not a fill or an air box, can be the fluid;
        // it is matched by id or name.
        var fluid = part.ShownBodies.FirstOrDefault(b => b.Derived is null && (b.Id == own || b.Name == own));
        if (fluid is null) { problems.Add($"There is no body \"{own}\" to be the fluid."); return problems; }

        var fl = study["fluid"] as JsonObject ?? [];
        var run = study["run"] as JsonObject ?? [];

        // the boundaries, read on the fluid body before anything is written
        var resolved = new List<(JsonObject bnd, List<(string face, string? problem)> at)>();
        var bndArr = study["boundaries"] as JsonArray ?? [];
        foreach (var bnd in bndArr)
        {
            // "body" with the fluid's id limits the lookup to that body's faces.
            var p = new JsonObject
            {
                ["selectors"] = ((bnd!["faces"] as JsonArray) ?? []).DeepClone(),
                ["on"] = "body",
                ["body"] = fluid.Id,
            };
            // This call also passes ct, and its reply is read the same way as in Resolve.
            var r = await part.Geo.CallAsync("resolve", p, null, ct).ConfigureAwait(false);
            var faces = r["faces"] as JsonArray ?? [];
            // Each boundaries entry is cast to an object and kept with its faces for the edit
            // below.
            resolved.Add(((JsonObject)bnd, faces.Select(x => ((string)x!["face"]!, (string?)x["problem"])).ToList()));
        }
        // Every face lookup is done before the edit opens; inside it, only the force and opening
        // steps await.
        using (part.Edit("Apply study"))
        {
            var studyName = Str(run["study"], null);
            EnsureStudy(part, studyName);

            // Every body becomes Solid except the chosen fluid, which also takes the medium and
            // its conditions.
            foreach (var b in Study.Bodies(doc))
            {
                var tag = Store.ReadBody(b) ?? new BodyTag();
                tag.Role = b.Id == fluid.Id ? BodyRole.Fluid : BodyRole.Solid;
                if (tag.Role == BodyRole.Fluid)
                {
                    tag.Medium = MediumOf(fl);
                    tag.Rho = Num(fl["rho"], 1.204);
                    tag.Nu = Num(fl["nu"], 1.516e-5);
                    tag.TempC = Num(fl["temp_c"], 20);
                }
                Store.WriteBody(b, tag);
            }
            var flow = Store.ReadFlow(doc) ?? new FlowSettings { Terrain = "II" };
            flow.Type = FlowType.ExternalBox;
            flow.AirBox = false;
            // up is written and marked set only when the study gives one; otherwise the flow keeps
            // its stored up.
            if (study["up"] is not null) { flow.Up = Str(study["up"], "+Z")!; flow.UpSet = true; }
            flow.Medium = MediumOf(fl);
            flow.Rho = Num(fl["rho"], 1.204);
            flow.Nu = Num(fl["nu"], 1.516e-5);
            flow.TempC = Num(fl["temp_c"], 20);
            flow.PressurePa = Pressure(fl);
            flow.MediumSet = true;
            Store.WriteFlow(doc, flow);
            // Geometry is confirmed here; ApplyRun at the end confirms all four sections again.
            Store.Confirm(doc, "geometry");

            // A boundary with no tag is reported here, after its faces were already looked up.
            foreach (var (bnd, res) in resolved)
            {
                var tag = TagOf(bnd);
                if (tag is null) { problems.Add($"A boundary \"{Str(bnd["role"], "")}\" with these values is not applied by this version yet."); continue; }
                foreach (var (fid, problem) in res)
                {
                    if (problem is not null) { problems.Add($"{Str(bnd["role"], "")}: {problem}"); continue; }
                    var tagged = Roles.Copy(tag);
                    if (tagged.Role == Role.Inlet) tagged.Dir ??= "normal";
                    Roles.Write(doc.FaceOf(fid), tagged);
                }
                // As on the internal path, a rough wall with two or more resolved faces becomes
                // one group.
                GroupRow(doc, tag, [.. res.Where(x => x.problem == null).Select(x => x.face)]);
            }

            // Runs after the boundary tags are written and before the bodies, force groups,
            // openings and run.
            SoloHollow.Apply(part, doc);

            ApplyBodies(part, study, problems);
            await ApplyForcesAsync(part, study, problems).ConfigureAwait(false);
            await ApplyPartOpeningsAsync(part, study, problems).ConfigureAwait(false);
            ApplyRun(doc, run);
        }
        return problems;
    }

    /// <summary>
    /// An outside wind flow: every body is solid, the wind, ground and
    /// terrain go on the flow. A wind study has no face boundaries.
    /// </summary>
    static List<string> ApplyWind(StepPartModel part, JsonObject study)
    {
        var problems = new List<string>();
        var doc = part.Doc;
        var fl = study["fluid"] as JsonObject ?? [];
        var run = study["run"] as JsonObject ?? [];
        using (part.Edit("Apply study"))
        {
            var studyName = Str(run["study"], null);
            EnsureStudy(part, studyName);
            // Every body is set Solid first; ApplyBodies below may then mark some excluded or
            // refine.
            foreach (var b in Study.Bodies(doc))
            {
                var tag = Store.ReadBody(b) ?? new BodyTag();
                tag.Role = BodyRole.Solid;
                Store.WriteBody(b, tag);
            }
            var flow = Store.ReadFlow(doc) ?? new FlowSettings { Terrain = "II" };
            flow.Type = FlowType.ExternalAuto;
            flow.AirBox = false;
            // up falls back to +Z, and a missing wind direction is guessed from up alone, with no
            // bodies.
            flow.Up = Str(study["up"], "+Z")!;
            flow.WindDir = Str(study["wind"], AirBox.WindGuess(flow.Up))!;
            // wind_m_s falls back to AirBox.DefaultSpeed for the document's unit system.
            flow.WindSpeed = Num(study["wind_m_s"], AirBox.DefaultSpeed(Units.US(doc)));
            flow.Ground = Bool(study["ground"], true);
            flow.Terrain = Str(study["terrain"], "II")!;
            // With ground, Z0 is the Terrain entry whose Cat matches, or 0.05 if none does;
            // without ground it is 0.03.
            flow.Z0 = flow.Ground
                ? Terrain.All.FirstOrDefault(t => t.Cat == flow.Terrain)?.Z0 ?? 0.05
                : 0.03;
            // only "en" names a statistical wind; anything else is uniform
            flow.WindKind = Str(study["wind_kind"], "uniform") == "en" ? "en" : "uniform";
            // vb0 is read only for the en wind and falls back to 25; a uniform wind leaves Vb0 as
            // stored.
            if (flow.WindKind == "en") flow.Vb0 = Num(study["vb0"], 25);
            flow.Medium = MediumOf(fl);
            flow.Rho = Num(fl["rho"], 1.204);
            flow.Nu = Num(fl["nu"], 1.516e-5);
            flow.TempC = Num(fl["temp_c"], 20);
            flow.PressurePa = Pressure(fl);
            flow.MediumSet = true;
            // Heat and boundaries in a wind study are reported and not applied; the flow itself is
            // still written.
            if (study["heat"] is not null)
                problems.Add("Heat in the wind around a part is not applied by this version yet.");
            if (study["boundaries"] is JsonArray someb && someb.Count > 0)
                problems.Add("A wind study has no face boundaries: the wind is set on the fluid region Calsavel builds.");
            Store.WriteFlow(doc, flow);
            ApplyBodies(part, study, problems);
            ApplyRun(doc, run);
        }
        return problems;
    }

    static Roles.Tag? WallTag(JsonObject bnd)
    {
        // A missing or negative ks_m becomes 0.
        var ks = Math.Max(0.0, Num(bnd["ks_m"], 0.0));
        // Example: ks_m 0.0002 with ks_preset "own" gives Ks 0.0002 and no preset; ks_m 0 drops
        // any preset.
        var preset = Str(bnd["ks_preset"], null);
        // a preset name is kept only on a rough wall, and never an empty
        // one or the user's own
        return new Roles.Tag
        {
            Role = Role.Wall,
            Ks = ks,
            KsPreset = ks > 0 && preset is not null and not ""
                and not "own" ? preset : null,
        };
    }

    /// <summary>
    /// A rough-wall boundary written on more than one face is one
    /// surface: its faces share one group id.
    /// </summary>
    static void GroupRow(
        Calsavel.CadShape.PartDocument doc, Roles.Tag tag,
        List<string> faces)
    {
        // Smooth walls, other roles and a single face are left ungrouped.
        if (tag.Role != Role.Wall || !tag.IsRough || faces.Count < 2) return;
        // One id is made per call and set on every face of this boundary.
        var id = Roles.NewGroupId();
        foreach (var f in faces) Roles.SetGroup(doc.FaceOf(f), id);
    }

    static Roles.Tag? TagOf(JsonObject? bnd)
    {
        // TagOfKind builds the base tag from the role; the steps below add an inlet's direction
        // and temperature and a wall's heat.
        var tag = TagOfKind(bnd);
        // an inlet's own direction, when the study gives one that is not zero
        if (tag is not null && tag.Role == Role.Inlet &&
            bnd!["dir"] is JsonArray d && d.Count == 3)
        {
            // Example: dir [0, 0, -2] has length 2 and is kept through Roles.DirString; [0, 0, 0]
            // is ignored, so Dir stays unset and callers that write faces later make it normal.
            var v = new[] { Num(d[0], 0), Num(d[1], 0), Num(d[2], 0) };
            if (Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]) > 1e-9)
                tag.Dir = Roles.DirString(v);
        }
        // an inlet's own temperature, which wins over the fluid's
        if (tag is not null && tag.Role == Role.Inlet &&
            bnd!["temp_c"] is JsonValue tv && tv.TryGetValue<double>(out var tc))
            tag.TempC = tc;
        // a wall's heat: kept on the tag as kind heat_*, with its value,
        // emissivity, ambient and preset
        if (tag is not null && tag.Role == Role.Wall
            && bnd!["heat"] is JsonObject heat
            && Str(heat["mode"], null) is { } mode
            && (mode == "power" || mode == "flux" || mode == "temp"
                || mode == "room" || mode == "h" || mode == "none"))
        {
            // Example: mode flux gives kind heat_flux, which HeatMode maps back to flux on export.
            // A heat object with any other mode leaves the tag as WallTag made it.
            tag.Kind = "heat_" + mode;
            // value and emissivity fall back to 0; ta_c stays null unless it is a number; preset
            // keeps the tag's value when missing.
            tag.Value = Num(heat["value"], 0);
            tag.Emis = Num(heat["emissivity"], 0);
            tag.TaC = heat["ta_c"] is JsonValue hv && hv.TryGetValue<double>(out var hc) ? hc : null;
            tag.Preset = Str(heat["preset"], tag.Preset);
        }
        return tag;
    }

    /// <summary>
    /// The flow's heat: gravity, radiation and conduction, the wall
    /// emissivity, limit and room temperatures, the direction down, the
    /// contacts between bodies, and the sun (a place or a direction).
    /// </summary>
    static void ApplyHeat(FlowSettings f, JsonObject heat)
    {
        // HeatOn is set on every call. Each switch missing from the block becomes true, and wall
        // emissivity becomes 0.9.
        f.HeatOn = true;
        f.Gravity = Bool(heat["gravity"], true);
        f.Radiation = Bool(heat["radiation"], true);
        f.Conduction = Bool(heat["conduction"], true);
        f.EmisWalls = Num(heat["emissivity_walls"], 0.9);
        // limit_c and room_c stay null unless they are given as numbers.
        f.LimitC = heat["limit_c"] is JsonValue lv && lv.TryGetValue<double>(out var bj) ? bj : null;
        f.RoomC = heat["room_c"] is JsonValue rv && rv.TryGetValue<double>(out var rj) ? rj : null;
        // down changes only when given; otherwise the flow keeps its stored direction.
        if (Str(heat["down"], null) is { } hdown) f.Down = hdown;
        // The contacts replace the flow's list entirely. Entries that are not objects are skipped,
        // a missing kind counts as perfect, and R is read only for kind r, else 0.
        var stored = new List<HeatSetup.Contact>();
        var cArr = heat["contacts"] as JsonArray ?? [];
        foreach (var o in cArr.OfType<JsonObject>())
        {
            var kind = Str(o["kind"], "perfect")!;
            stored.Add(new HeatSetup.Contact
            {
                A = Str(o["a"], "")!,
                B = Str(o["b"], "")!,
                Kind = kind,
                R = kind == "r" ? Num(o["r_kcm2_w"], 0) : 0.0,
                Mm = Num(o["mm"], 1.0),
                K = Num(o["k"], 3.0),
            });
        }
        f.Contacts = HeatSetup.WriteContacts(stored);
        // The sun is on exactly when a sun object is present; without one, the stored sun fields
        // are left as they were.
        f.SunOn = heat["sun"] is JsonObject;
        if (heat["sun"] is JsonObject sun)
        {
            f.SunMode = Str(sun["mode"], "place")!;
            f.SunG = Num(sun["G"], 800);
            // Example: mode dir with [0, 0.5, 1] stores "0,0.5,1" in round-trip invariant form.
            // Anything else, a dir mode with a malformed array included, reads the place fields,
            // each keeping its stored value when missing.
            if (f.SunMode == "dir" && sun["dir"] is JsonArray sd && sd.Count == 3)
                f.SunDir = string.Join(",", sd.Select(x => Num(x, 0).ToString("R", CultureInfo.InvariantCulture)));
            else
            {
                f.SunDate = Str(sun["date"], f.SunDate)!;
                f.SunTime = Str(sun["time"], f.SunTime)!;
                f.SunTz = Num(sun["tz"], f.SunTz);
                f.SunLat = Num(sun["lat"], f.SunLat);
                f.SunLon = Num(sun["lon"], f.SunLon);
                f.SunNorth = Str(sun["north"], f.SunNorth)!;
            }
        }
    }

    static Roles.Tag? TagOfKind(JsonObject? bnd)
    {
        // A missing role matches no case and gives null.
        switch (Str(bnd!["role"], ""))
        {
            case "inlet":
                // The first value present decides the inlet kind, in the order flow, speed, total
                // pressure, fan curve; an entry with both speed_m_s and flow_m3_s becomes a flow
                // inlet.
                if (bnd["flow_m3_s"] != null) return new Roles.Tag { Role = Role.Inlet, Kind = "flow", Value = Num(bnd["flow_m3_s"], 0) };
                if (bnd["speed_m_s"] != null) return new Roles.Tag { Role = Role.Inlet, Kind = "speed", Value = Num(bnd["speed_m_s"], 0) };
                if (bnd["total_pa"] != null) return new Roles.Tag { Role = Role.Inlet, Kind = "ptotal", Value = Num(bnd["total_pa"], 0) };
                if (bnd["fan_curve"] is JsonArray fc) return FanTag(fc, Bool(bnd["fan_linear"], false));
                return null;
            case "outlet":
                // An outlet needs pressure_pa; without it the boundary counts as unsupported.
                if (bnd["pressure_pa"] != null) return new Roles.Tag { Role = Role.Outlet, Value = Num(bnd["pressure_pa"], 0) };
                return null;
            case "wall":
                // WallTag never gives null, so a wall is always accepted; TagOf adds any heat to
                // it.
                return WallTag(bnd);
            case "symmetry":
                return new Roles.Tag { Role = Role.SlipSymmetry };
            case "ground":
                // A ground's terrain falls back to "II".
                return new Roles.Tag { Role = Role.Ground, Terrain = Str(bnd["terrain"], "II")! };
            case "farfield":
                return new Roles.Tag { Role = Role.OpenFarField };
            default:
                return null;
        }
    }

	// Resolves each force group's selectors to faces and writes the
	// Solo.Forces tag on them, so the tool summarises forces per group.
	static async Task ApplyForcesAsync(StepPartModel part, JsonObject study, List<string> problems)
	{
		// A group without an id is reported and skipped; a missing name becomes "Force group", the
		// same fallback Export writes back.
		var groups = study["force_groups"] as JsonArray ?? [];
		foreach (var g in groups.OfType<JsonObject>())
		{
			var gid = Str(g["id"], null);
			var gname = Str(g["name"], "Force group")!;
			if (gid == null) { problems.Add("A force group has no id."); continue; }
			var selectors = (g["faces"] as JsonArray) ?? [];
			var resolved = await Resolve(part, selectors, "part").ConfigureAwait(false);
			foreach (var (fid, problem) in resolved)
			{
				if (problem is not null) { problems.Add($"Force group \"{gname}\": {problem}"); continue; }
				// Each resolved face gets the group's id and name; unresolved selectors are
				// reported under the group's name.
				Forces.Write(part.Doc.FaceOf(fid), gid, gname);
			}
		}
	}

	/// <summary>
	/// Openings on the part itself: an inlet (a flow or a speed, along the
	/// face normal) or an outlet (a flow or a static pressure).
	/// </summary>
	static async Task ApplyPartOpeningsAsync(StepPartModel part, JsonObject study, List<string> problems)
	{
		var arr = study["part_openings"] as JsonArray ?? [];
		foreach (var o in arr.OfType<JsonObject>())
		{
			// Any role other than inlet is taken as an outlet.
			var inlet = Str(o["role"], "") == "inlet";
			// flow_m3_s wins for both roles; otherwise an inlet uses speed_m_s and an outlet
			// pressure_pa, each 0 when missing. Example: {role: outlet} with no values is an
			// outlet at 0 Pa.
			var tag = o["flow_m3_s"] is not null
				? new Roles.Tag { Role = inlet ? Role.Inlet : Role.Outlet, Kind = "flow", Value = Num(o["flow_m3_s"], 0) }
				: inlet
					? new Roles.Tag { Role = Role.Inlet, Kind = "speed", Value = Num(o["speed_m_s"], 0) }
					: new Roles.Tag { Role = Role.Outlet, Value = Num(o["pressure_pa"], 0) };
			// Only inlets get a direction, and it is always the face normal.
			if (inlet) tag.Dir = "normal";
			var selectors = (o["faces"] as JsonArray) ?? [];
			var resolved = await Resolve(part, selectors, "part").ConfigureAwait(false);
			foreach (var (fid, problem) in resolved)
			{
				if (problem is not null) { problems.Add($"Opening on the part: {problem}"); continue; }
				Roles.Write(part.Doc.FaceOf(fid), Roles.Copy(tag));
			}
		}
	}

    /// <summary>
    /// A fan's curve tag from the JSON pairs ([[flow_m³/s, Pa], ...]),
    /// sorted by flow; linear marks the curve as straight between points.
    /// </summary>
    static Roles.Tag FanTag(JsonArray curve, bool linear)
    {
        // Pairs that are not two-element arrays are dropped. Sorting by flow puts the lowest-flow
        // pressure into Value. Example: [[0.2, 50], [0, 120]] sorts to (0, 120), (0.2, 50), and
        // Value is 120.
        var pairs = curve.OfType<JsonArray>().Where(p => p.Count == 2)
            .Select(p => (q: Num(p[0], 0), dp: Num(p[1], 0))).OrderBy(p => p.q).ToList();
        // With no valid pair, Value is 0 and the curve string is built from an empty list.
        return new Roles.Tag
        {
            Role = Role.Inlet, Kind = "fan",
            Curve = FanMath.WithLinear(Roles.CurveString(pairs), linear),
            Value = pairs.Count > 0 ? pairs[0].dp : 0,
        };
    }

    static BodyTag PorousTag(JsonObject? p)
    {
        // A missing porous block becomes an empty object, so each field keeps BodyTag's default.
        p ??= [];
        var t = new BodyTag { Role = BodyRole.Porous };
        t.PorMode = Str(p["mode"], t.PorMode)!;
        // the law's points, each above zero, in order of speed
        var pts = (p["points"] as JsonArray ?? [])
            .OfType<JsonArray>().Where(x => x.Count == 2)
            .Select(x => (v: Num(x[0], 0), dp: Num(x[1], 0))).Where(x => x.v > 0 && x.dp > 0)
            .OrderBy(x => x.v).ToList();
        // Example: [[2, 40], [1, 10], [0, 5]] drops (0, 5) and sorts to (1, 10), (2, 40), giving
        // V1 1, Dp1 10, V2 2 and Dp2 40. With one point V2 and Dp2 are 0; with none V1 is 1 and
        // Dp1 0.
        t.PorPoints = PorousLaw.PointsText(pts);
        t.PorV1 = pts.Count > 0 ? pts[0].v : 1.0;
        t.PorDp1 = pts.Count > 0 ? pts[0].dp : 0.0;
        t.PorV2 = pts.Count > 1 ? pts[^1].v : 0.0;
        t.PorDp2 = pts.Count > 1 ? pts[^1].dp : 0.0;
        t.PorOpen = Num(p["open_area"], t.PorOpen);
        t.PorHoleMm = Num(p["hole_mm"], t.PorHoleMm);
        t.PorThickMm = Num(p["thick_mm"], t.PorThickMm);
        t.PorCpsi = Num(p["cpsi"], t.PorCpsi);
        t.PorPitchMm = Num(p["pitch_mm"], t.PorPitchMm);
        t.PorWallMm = Num(p["wall_mm"], t.PorWallMm);
        // Honeycomb always flows along an axis; other modes take direction, falling back to thin.
        t.PorDir = t.PorMode == "honeycomb" ? "axis" : Str(p["direction"], "thin")!;
        // a flow along an axis carries its vector; any other direction none
        t.PorAxis = t.PorDir == "axis" && p["axis"] is JsonArray c && c.Count == 3
            ? PorousAxis.Text(new[] { Num(c[0], 0), Num(c[1], 0), Num(c[2], 0) }) : "";
        return t;
    }

    static void ApplyRun(Calsavel.CadShape.PartDocument doc, JsonObject run)
    {
        // Used by the air-box, own-fluid and wind paths with the same fallbacks as the internal
        // path. Iterations and layers are truncated, so 1500.9 becomes 1500, and a negative
        // reference area becomes 0.
        Store.WriteSim(doc, new SimSettings
        {
            Transient = Bool(run["transient"], false),
            Iterations = (int)Num(run["iterations"], 1500),
            EndTime = Num(run["end_time_s"], 6.0),
            Turbulence = Str(run["turbulence"], "auto (k-ω SST)"),
            StopTol = Num(run["stop_tol"], 0.01),
            Layers = (int)Num(run["layers"], 3),
            YPlus = Num(run["y_plus"], 0),
            SettleAir = Bool(run["settle_air"], false),
            RefArea = Math.Max(0.0, Num(run["ref_area_m2"], 0.0)),
        });
        var rw = run["results_wanted"] as JsonObject ?? [];
        Store.WriteResults(doc, new ResultsWanted
        {
            Forces = Bool(rw["forces"], false),
            PressureDrop = Bool(rw["pressure_drop"], true),
            Pictures = Bool(rw["pictures"], true),
            Video = Bool(rw["video"], false),
            Report = Bool(rw["report"], false),
        });
        // The mesh level is written before ApplyRounded reads the same fineness key.
        Store.WriteMeshLevel(doc, Str(run["fineness"], "Standard"));
        ApplyRounded(doc, run);
        foreach (var b in new[] { "geometry", "boundaries", "fluid", "mesh" }) Store.Confirm(doc, b);
    }

    /// <summary>
    /// The run's corner setting, kept per fineness label: a quick run
    /// says none, so the stored choice is left where it is.
    /// </summary>
    static void ApplyRounded(Calsavel.CadShape.PartDocument doc, JsonObject run)
    {
        // A quick run leaves the stored choice untouched, and so does a rounded that is missing or
        // not a boolean.
        if (Bool(run["quick"], false)) return;
        if (run["rounded"] is not JsonValue v || !v.TryGetValue<bool>(out var on)) return;
        // Stored under the run's fineness label: rounded true with fineness Fine is kept for Fine
        // only, and RunJson reads it back for that same label.
        Store.WriteRounded(doc, Str(run["fineness"], "Standard")!, on);
    }

    // ---------------------------------------------------------------
    // Export
    // ---------------------------------------------------------------

    static JsonObject Selector(PartFace f)
    {
        // a cap is named by what it seals, with its wire when it has one
        if (f.Origin is not null
            && f.Origin.TryGetValue("cap_of", out var d) && d is not null)
        {
            var capSel = new JsonObject { ["cap_of"] = new JsonObject { ["id"] = d } };
            if (f.Origin.TryGetValue("wire", out var w) && w is not null) capSel["wire"] = w;
            return capSel;
        }
        // The checks run in order, so a face carrying both cap_of and wall_of is named by cap_of.
        if (f.Origin is not null
            && f.Origin.TryGetValue("wall_of", out var wa) && wa is not null)
            // a wall band is named by the wall it was cut from
            return new JsonObject { ["wall_of"] = new JsonObject { ["id"] = wa } };
        // An air-box side is named by its side key, which Apply resolves with "airbox" and the
        // box's id.
        if (f.Origin is not null
            && f.Origin.TryGetValue("airbox_side", out var sd) && sd is not null)
            return new JsonObject { ["side"] = sd };
        // Any other face falls back to its plain face id.
        return new JsonObject { ["id"] = f.Id };
    }

    /// <summary>A number the way the tags keep it (round trip, invariant).</summary>
    static string Fmt3(double v) => v.ToString("R", C);

    /// <summary>A heat kind's mode word (kind heat_power => "power").</summary>
    static string HeatMode(string kind) => kind switch
    {
        "heat_power" => "power",
        "heat_flux" => "flux",
        "heat_temp" => "temp",
        "heat_room" => "room",
        "heat_h" => "h",
        _ => "none",
    };

    /// <summary>
    /// The heat block: gravity, conduction, radiation, the wall
    /// emissivity, limit and room temperatures, the direction down, the
    /// contacts that say something, and the sun (a place or a direction).
    /// </summary>
    internal static JsonObject HeatJson(FlowSettings fh)
    {
        // Every switch is written. A null down is written as -Z, and a null limit or room
        // temperature is written as JSON null.
        var heat = new JsonObject
        {
            ["gravity"] = fh.Gravity,
            ["conduction"] = fh.Conduction,
            ["radiation"] = fh.Radiation,
            ["emissivity_walls"] = fh.EmisWalls,
            ["limit_c"] = fh.LimitC,
            ["room_c"] = fh.RoomC,
            ["down"] = fh.Down ?? "-Z",
        };
        // the contacts with a resistance, and the perfect ones
        var said = HeatSetup.ReadContacts(fh).Where(c => c.RNow > 0 || c.Kind == "perfect").ToList();
        // Contacts that are not perfect and have no current resistance are left out; when none are
        // left, the key is left out too.
        if (said.Count > 0)
            heat["contacts"] = new JsonArray([.. said.Select(c => (JsonNode)new JsonObject
            {
                ["a"] = c.A,
                ["b"] = c.B,
                ["kind"] = c.Kind,
                ["r_kcm2_w"] = c.RNow,
                ["mm"] = c.Mm,
                ["k"] = c.K,
            })]);
        // V parses a stored comma list: null gives 0,0,1, a part that does not parse counts as 0,
        // and a result of anything but three numbers becomes 0,0,1. Example: "1, x,2" gives [1, 0,
        // 2].
        static double[] V(string? s)
        {
            double[] v = [.. (s ?? "0,0,1").Split(',').Select(x => double.TryParse(x.Trim(), NumberStyles.Float, C, out var d) ? d : 0.0)];
            return v.Length == 3 ? v : new[] { 0.0, 0.0, 1.0 };
        }
        // Without the sun, no sun key is written at all.
        if (fh.SunOn)
            heat["sun"] = fh.SunMode == "dir"
                ? new JsonObject { ["mode"] = "dir", ["dir"] = new JsonArray([.. V(fh.SunDir).Select(x => (JsonNode)x)]), ["G"] = fh.SunG }
                : (JsonNode)new JsonObject
                {
                    // north falls back to +Y when unset; date, time and zone go out as stored.
                    ["mode"] = "place",
                    ["date"] = fh.SunDate,
                    ["time"] = fh.SunTime,
                    ["tz"] = fh.SunTz,
                    ["lat"] = fh.SunLat,
                    ["lon"] = fh.SunLon,
                    ["north"] = fh.SunNorth ?? "+Y",
                    ["G"] = fh.SunG,
                };
        // ApplyHeat reads this same shape back when a study is applied.
        return heat;
    }

    /// <summary>
    /// Wind studies go to ExportWind before the fluid check, which checks for solids instead of a
    /// fluid.
    /// </summary>
    public static JsonObject Export(StepPartModel part, Machine machine)
    {
        var doc = part.Doc;
        var st = Study.Analyse(doc);
        if (st.Type == FlowType.ExternalAuto) return ExportWind(part, st, machine);
        // With no fluid body, export throws, joining the analysis issues into the message.
        if (st.Fluid is null)
            throw new InvalidOperationException(
                "The analysis found no fluid body: " + string.Join(" ", st.Issues.Select(i => i.Message)));
        var fluid = part.Body(st.Fluid.Id)!;
        var faces = part.Faces(fluid.Id);
        // flow_type is internal for Internal and around for every other type that reaches here.
        var request = new JsonObject
        {
            ["schema"] = 1,
            ["step"] = part.Path,
            ["flow_type"] = st.Type == FlowType.Internal ? "internal" : "around",
        };

        // what the fluid body is: a fill names its openings, the air box
        // its own distances, any other body its name
        if (fluid.Derived == "fill")
        {
            // the fill's openings as recorded, else the caps the body owns
            var props = part.Attributes(fluid.Id, "Solo.Fill");
            // Example: a stored openings value "f3,f7" gives ids f3 and f7. With none stored, each
            // distinct cap_of id among the fill's faces is used.
            var openings = props != null && props.TryGetValue("openings", out var saved) && !string.IsNullOrEmpty(saved)
                ? saved.Split(',').ToList()
                : faces.Where(f => f.Origin != null && f.Origin.TryGetValue("cap_of", out var cap) && cap != null)
                    .Select(f => f.Origin!["cap_of"]).Distinct().ToList();
            // These ids come back to ApplyAsync as the fill's opening selectors, resolved on the
            // part.
            request["fill"] = new JsonObject { ["openings"] = new JsonArray([.. openings.Select(id => (JsonNode)new JsonObject { ["id"] = id })]) };
            request["fluid_body"] = "fill";
        }
        else if (fluid.Derived == "airbox")
        {
            // An air box whose mark cannot be read stops the export.
            var box = AirBox.Read(st.Fluid) ?? throw new InvalidOperationException("The air box has no mark.");
            request["up"] = box.Up;
            request["ground"] = box.Ground;
            request["air_box"] = new JsonObject
            {
                ["still"] = box.Still,
                ["ground"] = box.Ground,
                ["up"] = box.Up,
                ["wind"] = box.Wind,
                ["upstream"] = box.Upstream,
                ["downstream"] = box.Downstream,
                ["sides"] = box.Sides,
                ["top"] = box.Top,
                ["below"] = box.Below,
            };
            // A still box writes heat from the stored flow; a wind box writes its wind direction
            // at the top level as well.
            if (box.Still) request["heat"] = HeatJson(Store.ReadFlow(doc)!);
            else request["wind"] = box.Wind;
        }
        else
        {
            // Any other fluid is named by its body name, which ApplyOwnFluidAsync matches by id or
            // name.
            request["fluid_body"] = fluid.Name;
            if (st.Type == FlowType.ExternalBox && !string.IsNullOrEmpty(st.UpAxis)) request["up"] = st.UpAxis;
        }

        // ---- heat of a flow inside a part (an air box wrote its own above) ----
		if (fluid.Derived != "airbox" && st.Type == FlowType.Internal)
		{
			// A flow inside a part writes heat only when HeatOn is set.
			var fieldH = Store.ReadFlow(doc);
			if (fieldH != null && fieldH.HeatOn) request["heat"] = HeatJson(fieldH);
		}

        // ---- boundaries: the ports --------------------------------------------
        var bnd = new JsonArray();
        foreach (var port in st.Ports)
        {
            // The tag of the port's first face stands for the whole port.
            var tag = Roles.Read(port.Faces[0])!;
            // Roles other than inlet, outlet and far field use their enum name in lower case.
            var role = port.Role switch
            {
                Role.Inlet => "inlet",
                Role.Outlet => "outlet",
                Role.OpenFarField => "farfield",
                _ => port.Role.ToString().ToLowerInvariant(),
            };
            var o = new JsonObject
            {
                ["role"] = role,
                ["faces"] = new JsonArray([.. port.Faces.Select(f => (JsonNode)Selector(part.Face(f.Id)))]),
            };
            // Inlet kinds are tried as flow, then speed (also when the kind is null), then total
            // pressure, then fan. Any port left over that is not an outlet throws NotInStepPart,
            // naming its role and kind.
            if (port.Role == Role.Inlet && tag.Kind == "flow") o["flow_m3_s"] = tag.Value;
            else if (port.Role == Role.Inlet && (tag.Kind ?? "speed") == "speed") o["speed_m_s"] = tag.Value;
            else if (port.Role == Role.Inlet && tag.Kind == "ptotal") o["total_pa"] = tag.Value;
            else if (port.Role == Role.Inlet && tag.Kind == "fan")
            {
                o["kind"] = "fan";
				// the fan's curve as [[flow, pressure], ...]
				o["fan_curve"] = new JsonArray([.. tag.FanCurve.Select(c => (JsonNode)new JsonArray([c.Item1, c.Item2]))]);
				// Linear is read back from the stored curve so ApplyAsync can pass it to FanTag
				// again.
				o["fan_linear"] = FanMath.IsLinear(tag.Curve);
            }
            else if (port.Role == Role.Outlet) o["pressure_pa"] = tag.Value;
            else throw new Calsavel.CadShape.NotInStepPart($"StudyIO.Export of a {port.Role} port of kind {tag.Kind}", null);
            // an inlet's own temperature, when its faces carry one
            if (port.Role == Role.Inlet && port.TempC is { } ptc) o["temp_c"] = ptc;
            // an inlet's own direction
            if (port.Role == Role.Inlet && port.Dir is { Length: 3 })
                o["dir"] = new JsonArray([.. port.Dir.Select(v => (JsonNode)v)]);
            bnd.Add(o);
        }

        // ---- the outer sides of an outside flow, by their tag ----------------
        if (st.Type == FlowType.ExternalBox)
        {
            // For ExternalBox, outer-side faces are grouped by their tag into symmetry, farfield
            // and wall rows in that fixed order; a role with no faces writes no row.
            foreach (var (tagName, blockName) in new[]
            {
                (Role.SlipSymmetry, "symmetry"), (Role.OpenFarField, "farfield"), (Role.Wall, "wall"),
            })
            {
                var sideFaces = st.OuterSide.Keys
                    .Where(f => { var t = Roles.Read(f); return t is not null && t.Role == tagName; })
                    .ToList();
                if (sideFaces.Count > 0)
                    bnd.Add(new JsonObject
                    {
                        ["role"] = blockName,
                        ["faces"] = new JsonArray([.. sideFaces.Select(f => (JsonNode)Selector(part.Face(f.Id)))]),
                    });
            }
        }

        // ---- heat and roughness on the walls of a flow inside a part ----------
		var fh = Store.ReadFlow(doc);
		// Heat and roughness rows are written only for flow inside a part.
		var heatOn = st.Type == FlowType.Internal && fh is not null && fh.HeatOn;
        var roughOn = st.Type == FlowType.Internal && Roles.Faces(st.Fluid).Any(f =>
            Roles.Read(f)?.IsRough ?? false);
        if (heatOn || roughOn)
        {
            // with conduction on, the solids are bodies of their own: their
            // outline rows are not written as walls
            var conductNames = heatOn && fh!.Conduction
                ? new HashSet<string>(st.Solids.Select(s => s.Name))
                : new HashSet<string>();
            // Rows come from BoundaryModel.Build; a row with no tag or no faces is skipped.
            foreach (var r in BoundaryModel.Build(doc, st, null))
            {
                if (r.Tag is null || r.Faces is null || r.Faces.Count == 0) continue;
                bool isBody = r.Body is not null && conductNames.Contains(r.Body.Name);
                // A heat row is either a nested row (Indent not 0) of a conducting body, or a row
                // tied to no body or to the fluid; a conducting body's top row is left out.
                var heatRow = heatOn && r.Tag.IsHeat
                    && (!isBody || r.Indent != 0)
                    && (isBody || r.Body is null || r.Body.Id == st.Fluid.Id);
                // A rough row must sit on the fluid body and be a patch or group row.
                var roughRow = roughOn && r.Tag.IsRough && r.Body?.Name == st.Fluid.Name
                    && (r.Kind == "patch" || r.Kind == "group");
                if (!heatRow && !roughRow) continue;
                var wall = new JsonObject { ["role"] = "wall" };
                // Only heat rows carry a label; a row that is only rough has none.
                if (heatRow) wall["label"] = r.Label;
                wall["faces"] = new JsonArray([.. r.Faces.Select(f => (JsonNode)Selector(part.Face(f.Id)))]);
                if (heatRow)
                {
					// The mode maps back through HeatMode, and a null preset is written as an
					// empty string.
					wall["heat"] = new JsonObject
					{
						["mode"] = HeatMode(r.Tag.Kind),
						["value"] = r.Tag.Value,
						["emissivity"] = r.Tag.Emis,
						["ta_c"] = r.Tag.TaC,
						["preset"] = r.Tag.Preset ?? "",
					};
					// a conducting body's wall is named by that body
					if (isBody) wall["body"] = r.Body!.Id;
                }
                if (roughRow)
                {
                    // Ks is written for every rough row; ks_preset only when one is stored.
                    wall["ks_m"] = r.Tag.Ks;
                    if (!string.IsNullOrEmpty(r.Tag.KsPreset)) wall["ks_preset"] = r.Tag.KsPreset;
                }
                bnd.Add(wall);
            }
        }
        // an air box's ground, with its terrain
        if (fluid.Derived == "airbox" && st.Type == FlowType.ExternalBox)
        {
            // The ground's terrain comes from the first ground face, "II" when unset.
            var gfaces = Roles.Faces(st.Fluid)
                .Where(f => Roles.Read(f)?.Role == Role.Ground).ToList();
            if (gfaces.Count > 0)
                bnd.Add(new JsonObject
                {
                    ["role"] = "ground",
                    ["faces"] = new JsonArray([.. gfaces.Select(f => (JsonNode)Selector(part.Face(f.Id)))]),
                    ["terrain"] = Roles.Read(gfaces[0])!.Terrain ?? "II",
                });
        }
        request["boundaries"] = bnd;

        // Job.Fluid's four items are passed to Fluid as medium, density, viscosity and
        // temperature.
        var ftmp = Job.Fluid(st);
        // the medium and its conditions, with the catalogue's entry for it
        request["fluid"] = Fluid(ftmp.Item1, ftmp.Item2, ftmp.Item3, ftmp.Item4, st.Flow);

        // ---- the bodies other than the fluid ------------------------------------
        var bodies = new JsonArray();
        // Derived bodies such as the fill or box, and the fluid itself, are left out.
        foreach (var b in part.ShownBodies.Where(b => b.Derived == null && b.Id != fluid.Id))
        {
            var bj = new JsonObject { ["body"] = b.Id };
            if (part.Attributes(b.Id, NameSet) is { } nameAttrs
                && nameAttrs.TryGetValue("name", out var nm)) bj["name"] = nm;
            var tb = Store.ReadBody(doc.BodyOf(b.Id));
            // An excluded body writes only its role in outside flows and air boxes; in a flow
            // inside a part it goes on to the checks below.
            if (tb is not null && tb.Role == BodyRole.Excluded)
                if (st.Type != FlowType.Internal || fluid.Derived == "airbox")
                {
                    ExcludedRole(bj, tb);
                    bodies.Add(bj);
                    continue;
                }
            if (Study.RoleOf(doc.BodyOf(b.Id)) == BodyRole.Porous)
            {
                // Without a stored tag a fresh porous one is used. Mode falls back to datasheet
                // and direction to thin, and a body with no axis writes axis as null.
                tb ??= new BodyTag { Role = BodyRole.Porous };
                bj["role"] = "porous";
                bj["porous"] = new JsonObject
                {
                    ["mode"] = tb.PorMode ?? "datasheet",
                    ["points"] = new JsonArray([.. PorousLaw.PointsOf(tb).Select(x => (JsonNode)new JsonArray([x.Item1, x.Item2]))]),
                    ["open_area"] = tb.PorOpen,
                    ["hole_mm"] = tb.PorHoleMm,
                    ["thick_mm"] = tb.PorThickMm,
                    ["cpsi"] = tb.PorCpsi,
                    ["pitch_mm"] = tb.PorPitchMm,
                    ["wall_mm"] = tb.PorWallMm,
                    ["direction"] = tb.PorDir ?? "thin",
                    // the flow axis, when the body has one
                    ["axis"] = PorousAxis.Parse(tb.PorAxis) is { } ax ? (JsonNode)new JsonArray(ax[0], ax[1], ax[2]) : null,
                };
            }
            else if (tb is not null && (!string.IsNullOrEmpty(tb.Material) || tb.PowerW > 0))
            {
                // Material and power are written for a non-porous body that has a material or
                // positive power.
                if (!string.IsNullOrEmpty(tb.Material)) bj["material"] = tb.Material;
                bj["power_w"] = tb.PowerW;
                bj["absorptivity"] = tb.Absorb;
            }
            // With heat on, every non-porous body with a tag also writes its surface values. A
            // Custom material with positive k replaces the material name with an object holding
            // its own properties.
            if (tb is not null && Study.RoleOf(doc.BodyOf(b.Id)) != BodyRole.Porous &&
                     Store.ReadFlow(doc)?.HeatOn == true)
            {
                // a custom solid's own values travel with it
                if (tb.Material == "Custom" && tb.K > 0)
                    bj["material"] = new JsonObject
                    {
                        ["name"] = "Custom",
                        ["rho"] = tb.SolidRho,
                        ["k"] = tb.K,
                        ["cp"] = tb.Cp,
                        ["emissivity"] = tb.Emis,
                        ["k_through"] = tb.KThrough,
                    };
                bj["emissivity"] = tb.Emis;
                bj["contact_r_kcm2_w"] = tb.ContactR;
                bj["coat_mm"] = tb.CoatMm;
                bj["coat_k"] = tb.CoatK;
                // outside is written only for room or h, and h itself only in the h mode.
                if (tb.Outside == "room" || tb.Outside == "h")
                    bj["outside"] = new JsonObject
                    {
                        ["mode"] = tb.Outside,
                        ["h"] = tb.Outside == "h" ? tb.OutsideH : (double?)null,
                        ["ta_c"] = tb.OutsideTaC,
                        ["preset"] = tb.OutsidePreset ?? "",
                    };
                bj["absorptivity"] = tb.Absorb;
            }
            // an excluded body says so, with its refine levels when it is refined
            if (Study.RoleOf(doc.BodyOf(b.Id)) == BodyRole.Excluded)
            {
                // With no tag, only the role excluded is written; with one, ExcludedRole adds
                // refine levels when it applies.
                if (tb is null) bj["role"] = "excluded";
                else ExcludedRole(bj, tb);
            }
            bodies.Add(bj);
        }
        request["bodies"] = bodies;

        // ---- forces: each named group of faces, in id order -----------------
        if (st.Type == FlowType.ExternalBox)
        {
            // Force groups are written in ordinal id order, each face by its plain id.
            var groups = Forces.All(doc)
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => (JsonNode)new JsonObject
                {
                    ["id"] = kv.Key,
                    ["name"] = kv.Value.Item1 ?? "Force group",
                    ["faces"] = new JsonArray([.. kv.Value.Item2.Select(f => (JsonNode)new JsonObject { ["id"] = f.Id })]),
                }).ToArray();
            if (groups.Length > 0) request["force_groups"] = new JsonArray(groups);
        }

        // ---- openings on the part itself --------------------------------------
        if (st.Type == FlowType.ExternalBox)
        {
            // Part openings write flow_m3_s, speed_m_s or pressure_pa according to ValueKind; any
            // kind other than flow or speed is written as a pressure.
            var openings = st.PartPorts
                .Select(p => (JsonNode)new JsonObject
                {
                    ["role"] = p.Role == Role.Inlet ? "inlet" : "outlet",
                    ["faces"] = new JsonArray([.. p.Faces.Select(f => (JsonNode)new JsonObject { ["id"] = f.Id })]),
                    [p.ValueKind == "flow" ? "flow_m3_s" : p.ValueKind == "speed" ? "speed_m_s" : "pressure_pa"] = p.Value,
                }).ToArray();
            if (openings.Length > 0) request["part_openings"] = new JsonArray(openings);
        }
        // Both exports end with the same run block from RunJson.
        request["run"] = RunJson(part, machine);
        return request;
    }

    /// <summary>
    /// The medium as the audit shows it: the name, the conditions, and the
    /// machine's catalogue entry for the medium when it has one, so the
    /// part says what the medium is (its sound speed, its vapour pressure).
    /// </summary>
    static JsonObject Fluid(string medium, double rho, double nu, double tempC, FlowSettings? f)
    {
        var o = new JsonObject
        {
            ["medium"] = medium,
            ["rho"] = rho,
            ["nu"] = nu,
            ["temp_c"] = tempC,
        };
        // The pressure comes from the flow, or 101325 when there is none; p_pa is written only
        // when SoloFluid.IsDefault says it is not the default.
        var p = SoloFluid.PressureOf(medium, f != null ? f.PressurePa : 101325.0);
        if (!SoloFluid.IsDefault(p)) o["p_pa"] = p;
        // The catalogue entry is added when the medium maps to one. Sound speed (gases only) and
        // vapour pressure are added only when the temperature is in the entry's range and a value
        // comes back.
        var lib = SoloLibrary.FromMedium(medium);
        if (lib != null)
        {
            var entry = new JsonObject
            {
                ["id"] = lib.Id,
                ["name"] = lib.Name,
                ["kind"] = lib.Kind,
                ["source"] = lib.Source,
            };
            if (SoloLibrary.InRange(lib, tempC))
            {
                if (lib.IsGas && SoloLibrary.SoundSpeed(lib, tempC) is { } a) entry["sound_speed_m_s"] = a;
                if (SoloLibrary.VapourPressure(lib, tempC) is { } pv) entry["vapour_pressure_pa"] = pv;
            }
            o["library"] = entry;
        }
        return o;
    }

    static string MediumOf(JsonObject fl)
    {
        // A missing medium falls back to "Air (20 °C)".
        var medium = Str(fl["medium"], "Air (20 °C)")!;
        // a catalogue entry the library no longer knows comes back as a
        // custom medium
        if (fl["library"] is JsonObject lib
            && SoloLibrary.Find(Str(lib["id"], null)) == null) return "Custom";
        // Otherwise the name is kept as given, known to the catalogue or not.
        return medium;
    }

    /// <summary>Sea level when the study's fluid block carries no pressure.</summary>
    static double Pressure(JsonObject fl) => SoloFluid.PressureOf(MediumOf(fl), Num(fl["p_pa"], 101325.0));

    /// <summary>
    /// An outside wind flow: the wind, the ground and the terrain, the
    /// fluid, the bodies standing in it, and the run.
    /// </summary>
    static JsonObject ExportWind(StepPartModel part, Study st, Machine machine)
    {
        var doc = part.Doc;
        var f = st.Flow;
        // A wind study needs at least one solid; without one, export throws with the analysis
        // issues.
        if (st.Solids.Count == 0)
            throw new InvalidOperationException(
                "The analysis found no solid body to put in the wind: " +
                string.Join(" ", st.Issues.Select(i => i.Message)));
        // A null terrain is written as "II"; the fluid block uses the flow's own medium and
        // conditions.
        var request = new JsonObject
        {
            ["schema"] = 1,
            ["step"] = part.Path,
            ["flow_type"] = "wind",
            ["up"] = f.Up,
            ["wind"] = f.WindDir,
            ["wind_m_s"] = f.WindSpeed,
            ["ground"] = f.Ground,
            ["terrain"] = f.Terrain ?? "II",
            ["fluid"] = Fluid(f.Medium, f.Rho, f.Nu, f.TempC, f),
        };
        // a statistical wind says its vb0 in place of the plain speed
        if (f.WindKind == "en")
        {
            // Example: an en wind with Vb0 27 writes wind_kind en and vb0 27 and no wind_m_s,
            // which ApplyWind reads back as the same en wind.
            request.Remove("wind_m_s");
            request["wind_kind"] = "en";
            request["vb0"] = f.Vb0;
        }
        var bodies = new JsonArray();
        // Every non-derived shown body is listed; only excluded or refined ones carry a role, and
        // the rest are set Solid when the study is applied.
        foreach (var b in part.ShownBodies.Where(b => b.Derived == null))
        {
            var bj = new JsonObject { ["body"] = b.Id };
            if (part.Attributes(b.Id, NameSet) is { } nameAttrs
                && nameAttrs.TryGetValue("name", out var nm)) bj["name"] = nm;
            var tb = Store.ReadBody(doc.BodyOf(b.Id));
            if (tb is not null && tb.Role == BodyRole.Excluded)
                ExcludedRole(bj, tb);
            bodies.Add(bj);
        }
        request["bodies"] = bodies;
        request["run"] = RunJson(part, machine);
        return request;
    }

    /// <summary>An excluded or refined body, as the study says it.</summary>
    static bool ApplyExcluded(Calsavel.CadShape.PartDocument doc, string id,
        JsonNode? b, string role)
    {
        // Returns false for any other role, so the caller goes on to its next check; true means
        // this body is done.
        if (role != "excluded" && role != "refine") return false;
        var body = doc.BodyOf(id);
        var tag = Store.ReadBody(body) ?? new BodyTag();
        tag.Role = BodyRole.Excluded;
        // Example: refine_levels 5 becomes 3, 0 becomes 1 and a missing value becomes 1; a plain
        // excluded body keeps its stored RefineLevels.
        tag.Refine = role == "refine";
        if (tag.Refine)
            tag.RefineLevels = Math.Max(
                1, Math.Min(3, (int)Num(b!["refine_levels"], 1)));
        Store.WriteBody(body, tag);
        return true;
    }

    /// <summary>An excluded body's row, as the study wrote it.</summary>
    static void ExcludedRole(JsonObject o, BodyTag tb)
    {
        o["role"] = tb.Refine ? "refine" : "excluded";
        // The levels are held to 1 through 3 on the way out, the same range ApplyExcluded stores.
        if (tb.Refine) o["refine_levels"] = Math.Max(1, Math.Min(3, tb.RefineLevels));
    }

    /// <summary>The run JSON every export writes the same way: the
    /// study name, fineness, iterations, the results it asks for and the
    /// machine's own settings.</summary>
    static JsonObject RunJson(StepPartModel part, Machine machine)
    {
        var doc = part.Doc;
        // Machine values win, then the document's, then new defaults; results with nothing stored
        // fall back to every goal the analysis offers.
        var sim = machine.Sim ?? Store.ReadSim(doc) ?? new SimSettings();
        var results = machine.Results
            ?? Store.ReadResults(doc)
            ?? Steps.AllGoals(Study.Analyse(doc));
        // First throws when no study has the active id, so export needs an active study.
        var run = new JsonObject
        {
            ["study"] = part.Studies.First(s => s.Id == part.ActiveStudyId).Name,
            ["run"] = machine.Run,
        };
        run["fineness"] = machine.Fineness ?? Store.ReadMeshLevel(doc) ?? "Standard";
        run["quick"] = machine.Quick;
        // For rounded: with Rounded null and Quick false, the stored choice for the machine's
        // fineness (else the document's, else Standard) is written; with Quick true, false is
        // written.
        run["transient"] = sim.Transient;
        // when the machine does not say, the stored choice for the
        // fineness decides (a quick run has none)
        run["rounded"] = machine.Rounded ?? (!machine.Quick
            && Store.ReadRounded(doc, machine.Fineness ?? Store.ReadMeshLevel(doc) ?? "Standard"));
        run["iterations"] = sim.Iterations;
        run["end_time_s"] = sim.EndTime;
        run["turbulence"] = sim.Turbulence;
        run["conducting_bodies_sst"] = machine.ConductingBodiesSst;
        run["stop_tol"] = sim.StopTol;
        run["layers"] = sim.Layers;
        run["y_plus"] = sim.YPlus;
        // units follows the document's unit system: us or si.
        run["units"] = Units.US(doc) ? "us" : "si";
        // A non-positive reference area is written as 0.
        run["ref_area_m2"] = sim.RefArea > 0 ? sim.RefArea : 0.0;

        // the results the user wants
        run["results_wanted"] = new JsonObject
        {
            ["forces"] = results.Forces,
            ["pressure_drop"] = results.PressureDrop,
            ["pictures"] = results.Pictures,
            ["video"] = results.Video,
            ["report"] = results.Report,
        };
        run["cores"] = machine.Cores;
        run["mode"] = machine.Mode;
        // settling the air is written only when asked and offered for this study
		if (sim.SettleAir && SoloRunTime.SettleOffered(Study.Analyse(doc), sim))
			run["settle_air"] = true;
        // The caller places this object under the request's run key.
        return run;
    }
}
