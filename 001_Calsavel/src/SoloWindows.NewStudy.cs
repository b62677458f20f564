using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Forms;
using Calsavel.CadShape;

namespace Calsavel
{
    /// <summary>
    /// The SOLO windows and the new-study flow: new study, 1 Geometry (the dialog, the air box and the fill), and the notes on what comes next.
    /// </summary>
    public static partial class SoloWindows
    {
        /// <summary>New study: pick the solid's fluid region and how the fluid flows; on create go on to the boundary types.</summary>
        public static bool NewStudy(IPartModel part, IPartView view, IWin32Window owner)
        {
            var doc = Bind(part, view, owner);
            int number = Studies.NameNumber(doc);
            var bodies = Study.Bodies(doc);
            // Bodies that are all surfaces are caught before the empty check, with their count in
            // the notice.
            if (bodies.Count > 0 && bodies.All(b => !b.IsSolid))
            {
                int n = bodies.Count;
                Ui.Notice("new study",
                    $"The part has no bodies: only {n} surface{(n == 1 ? "" : "s")}. The STEP file holds surfaces, not a closed solid (common when its faces do not quite meet): export the part as a solid from your CAD." +
                    " Export the part as a solid from your CAD, then New study again.");
                return false;
            }
            if (bodies.Count == 0)
            {
                string why = Study.NoBodies(doc);
                // A reason holding "only" comes from a part with surfaces alone, so it gets the
                // export hint added.
                Ui.Notice("new study", why.Contains("only") ? why + " Export the part as a solid from your CAD, then New study again." : "The part has no bodies. Open a STEP file with the part's solid bodies.");
                return false;
            }
            var air = AirPanel(part, doc, null, true);
            // Read and cleared at once, so a typed name comes back on one reopen only.
            string again = GeometryDialog.NameAgain; GeometryDialog.NameAgain = null;   // 'the name must be unique' — back with what was typed
            GeometryDialog.Result r;
            using (SoloSwitch.Expect("1 Geometry", "New study"))
                r = GeometryDialog.Show("new study", bodies, null, string.IsNullOrWhiteSpace(again) ? "Study " + number : again,
                    null, "Create study", air);
            // No result: cancelled, or the fill was asked for. FillAsked is reset before the fill
            // starts, so a later cancel does not open it again.
            if (r == null)
            {
                if (GeometryDialog.FillAsked)
                {
                    GeometryDialog.FillAsked = false;
                    StartFill(part, view, owner, () => NewStudy(part, view, owner));
                }
                SoloIntent.AfterNewStudy();
                return false;
            }
            // ports already in the part, before the air box: the heads-up names what we replace
            string kept = r.AirMake ? Roles.Summary(doc, b => !AirBox.IsOurs(b)) : null;
            Calsavel.CadShape.SurfaceBody made = null;
            // A cooling run with a chosen fluid body runs as an internal flow, so the heat
            // settings below apply to it.
            if (r.Heat && r.Type == FlowType.ExternalBox && r.Fluid != null) r.Type = FlowType.Internal;
            // Still makes ApplyGeometry size the box with the still-air defaults and set the type
            // to Internal, so the heat block below runs for a made box too.
            if (r.Heat && r.AirMake && r.Air != null) r.Air.Still = true;    // a cooling run is in still air
            using (SoloBusy.Show(doc, "making " + ((string.IsNullOrWhiteSpace(r.Name) ? "Study " + number : r.Name.Trim()) + "…")))
            {
            Tx(part, "new study", () =>
            {
                CreateStudyIn(doc, string.IsNullOrWhiteSpace(r.Name) ? "Study " + number : r.Name, r.Question ?? "", r.Type);
                            // fresh: the box is sized by the defaults around the solids, not by
                            // the dialog's numbers.
                            ApplyGeometry(part, doc, r, fresh: true);
                            // ApplyGeometry has just set r.Fluid to the new box, so made is null
                            // unless a box was built.
                            if (r.AirMake) made = r.Fluid;
                if (r.Heat && r.Type == FlowType.Internal)   // the cooling conditions, so the run is ready
                {
                    var fs = Store.ReadFlow(doc) ?? new FlowSettings { Type = r.Type };
                    fs.HeatOn = true; fs.Gravity = true; fs.Radiation = true;
                                // Conduction is on only when some body is a solid.
                                var solids = r.Roles.Values.Where(x => x == BodyRole.Solid).ToList();
                                fs.Conduction = solids.Count > 0;
                                // Only a fluid that is not our air box takes its down from the
                                // CAD's up, and only when no down was set; Opp turns up into down.
                                // The box carries its own up.
                                if (r.Fluid == null || !AirBox.IsOurs(r.Fluid))
                        if (!fs.DownSet) fs.Down = FlowSettings.Opp(HeatSetup.InventorUp(doc));
                    Store.WriteFlow(doc, fs);
                }
                return 0;
            });
            Raise(part);
            }
            // CreateStudyIn made the new study active, so this is its name.
            string study = Studies.Active(doc).Name;
            // the air around the part IS a flow region, so the natural continuation is its setup: for a cooling run the
            // still-air box routine (first air, then 2 Boundaries), for an external flow the wind panel
            if (r.AirMake && made != null)
            {
                var aru = AirBox.Read(made) ?? r.Air;
                // A still-air box returns here, so the block below only ever runs for a wind box.
                if (aru.Still)
                {
                    try { PartViews.Of(part)?.Fit(); } catch { }
                    // Only the text before the first " · " of the box line is kept, with "air box
                    // " dropped; a null line leaves the brackets empty. Gravity flips the sign of
                    // Up and keeps its axis letter: "+Z" gives "-Z".
                    string n = study + " is created. The still air around your part is now a see-through body \"" + made.Name + "\" (" +
                        AirBox.Line(Study.Analyse(doc))?.Split(new[] { " · " }, System.StringSplitOptions.None)[0].Replace("air box ", "") + "):" +
                        " you can see it, and resize it in 1 Geometry.\n\n" +
                        "Calsavel has set it up for cooling in still air: the box's sides are open to the room, the warm air leaves through the top, " +
                        (aru.Ground ? "the part stands on the floor (a wall), " : "there is room below the part, ") +
                        "gravity pulls towards " + AirBox.Pretty((aru.Up[0] == '-' ? "+" : "-") + aru.Up[1]) +
                        ", the solid bodies conduct heat, and radiation to the room is on.\n\nNext, in Boundaries: give each body the heat it makes (W) and check its material.";
                    if (Ui.Choice("new study", n, "Let's define boundaries", "Later"))
                        OpenStep(2, part, view, owner);
                    return true;
                }
            }
            if (r.AirMake && made != null)
            {
                try { PartViews.Of(part)?.Fit(); } catch { }   // the part, the box and the run's fluid as ghosts: frame them all
                // kept is only set for a made box, and it leaves out the box's own sides.
                if (kept != null)
                {
                    bool? keep = Ui.Ask("new study", study + " is created. This part's faces already have boundary types from an earlier study: " + kept + ".\n\nKeep them, or start with no boundaries (every face a wall)?", "Keep them", "Start empty");
                    if (keep == false)
                    {
                        // Our air box is left out of the clear, so the sides just tagged on it
                        // keep their types.
                        Tx(part, "start empty", () => { Roles.ClearAll(doc, b => !AirBox.IsOurs(b)); return 0; });
                        Raise(part);
                    }
                }
                var aru = AirBox.Read(made) ?? r.Air;
                // The first inlet's speed. Without an inlet the notice shows 10 m/s.
                var target = Study.Analyse(doc).Inlets.FirstOrDefault();
                string speed = target != null ? Units.Show3(Q.WindSpeed, target.Speed, Units.US(doc)) : "10 m/s";
                string n = study + " is created. The fluid around your part is now a see-through body \"" + made.Name + "\" (" +
                    AirBox.Line(Study.Analyse(doc))?.Split(new[] { " · " }, System.StringSplitOptions.None)[0].Replace("air box ", "") + "):" +
                    " you can see it, and resize it in 1 Geometry.\n\n" +
                    "Calsavel has set its sides: the wind blows towards " + AirBox.Pretty(aru.Wind) + " at " + speed +
                    (AirBox.BroadSideWind(Study.Analyse(doc).Solids, aru.Up) == aru.Wind ? " (square onto the part's broad side: it is thin along " + aru.Wind[1] + ")" : "") +
                    ", in through the upstream side (" + Sd(AirBox.UpstreamSide(aru)) + ") and out through the downstream side (" +
                    Sd(AirBox.DownstreamSide(aru)) + "); " + (aru.Ground ? "the floor (" + Sd(AirBox.FloorSide(aru)) + ") is the ground: open country, low vegetation (2 Boundaries changes it)" : "there is room below the part, and the floor (" + Sd(AirBox.FloorSide(aru)) + ") is a slip wall") +
                    "; the other sides are slip walls (symmetry). Up is " + AirBox.Pretty(aru.Up) + ".\n\nNext, check the wind in Boundaries: its speed, and the direction if the part faces another way.";
                if (Ui.Choice("new study", n, "Let's define boundaries", "Later"))
                    OpenStep(2, part, view, owner);   // 2 BOUNDARIES
                return true;
            }
            // A side name ending in "min" gives the minus sign and the rest the plus sign, with
            // the first letter as the axis: "zmin" gives "−Z" and "ymax" gives "+Y".
            string Sd(string side) => (side.EndsWith("min") ? "−" : "+") + char.ToUpperInvariant(side[0]);
            // Reached with no box built: an external flow with no fluid body, or a fluid body
            // picked in the dialog.
            NextAfterNewStudy(part, view, owner, doc, study, r);
            return true;
        }

        // ---------- the new-study flow ----------

        /// <summary>Create a study with the given name and flow type, and make it the active one.</summary>
        public static StudyInfo CreateStudy(IPartModel part, string name, FlowType type = FlowType.Internal)
        {
            var doc = Bind(part, null, null);
            var info = Tx(part, "new study", () => CreateStudyIn(doc, name, "", type));
            Raise(part);
            return info;
        }

        private static StudyInfo CreateStudyIn(Calsavel.CadShape.PartDocument doc, string name, string question, FlowType type)
        {
            var info = Studies.Create(doc, name, question);
            // The study is made active before its defaults are applied; keep this order.
            Studies.SetActive(doc, info.Id);
            Templates.Defaults(doc, type);   // a study starts on the defaults for its flow type
            return info;
        }

        /// <summary>The wizard's last notice names what a face left without a type does: the two external flows leave it open.</summary>
        internal static string UntypedFaces(FlowType t) => t == FlowType.Internal
            ? "Faces you leave without a type are walls."
            : "Outer faces of the box you leave without a type are slip sides: the fluid slides along them without friction, as along a plane of symmetry. The faces round the part are walls.";

        /// <summary>The notice between geometry and boundaries: name the fluid the study runs in, and what Boundaries then needs per type.</summary>
        private static void NextAfterNewStudy(IPartModel part, IPartView view, IWin32Window owner,
            Calsavel.CadShape.PartDocument doc, string name, GeometryDialog.Result r)
        {
            // Outside ExternalAuto, r.Fluid must be set; its name is used here.
            string n = r.Type == FlowType.ExternalAuto  // External with no fluid body: the box is the fluid
                ? name + " is created.\n\n" +
                  "Next, the boundaries: set the wind on the fluid region's upstream side (a velocity or the EN 1991-1-4 profile, and its direction) and what the floor is (ground with its terrain, or open air)."
                : name + " is created, with the body '" + r.Fluid.Name + "' as the fluid.\n\n" +
                  "Next, the boundaries: give each face of '" + r.Fluid.Name + "' its type: where the flow comes in (an Inlet: a velocity, a flow rate, a pressure or a fan curve), where it leaves (Outlet), and what the other sides are (wall, slip or open). " + UntypedFaces(r.Type);
            try { doc.App.StatusBarText = "Calsavel · " + name + " · Next: Boundaries"; } catch { }
            // boundary types left on the part by an earlier study
            string kept = Roles.Summary(doc);
            // No box was built on this path, so every body's types count.
            if (kept != null)
            {
                bool? keep = Ui.Ask("new study", name + " is created. This part's faces already have boundary types from an earlier study: " + kept + ".\n\nKeep them, or start with no boundaries (every face a wall)?", "Keep them", "Start empty");
                // Closing the question counts as keeping them.
                if (keep == false)
                {
                    Tx(part, "start empty", () => { Roles.ClearAll(doc); return 0; });
                    Raise(part);
                }
                else
                {
                    // Raised before the analysis, so it sees the kept types.
                    Raise(part);
                    var st = Study.Analyse(doc);
                    // With inlets and outlets already set, the user may skip to Fluid & flow.
                    // Closing this question ends the flow with no further notice.
                    if (st.Inlets.Any() && st.Outlets.Any())
                    {
                        bool? done = Ui.Ask("new study", "The boundaries are set (" + kept + "). Check them, or go on to Fluid & flow?", "Check the boundaries", "Fluid & flow");
                        if (done == true) { OpenStep(2, part, view, owner); return; }
                        if (done == false) OpenStep(3, part, view, owner);                  // 3 FLUID & FLOW
                        return;
                    }
                }
            }
            if (Ui.Choice("new study", n, "Let's define boundaries", "Later"))
                OpenStep(2, part, view, owner);   // 2 BOUNDARIES
        }

        /// <summary>The air-box panel for 1 Geometry and the new-study dialog: an existing box's numbers or the defaults around the solids, and the sizer the dialog wraps around the body it builds. Null when there are no bodies.</summary>
        private static AirBox.Panel AirPanel(IPartModel part, Calsavel.CadShape.PartDocument doc, Study st, bool newStudy)
        {
            // Any failure is logged and gives no panel, so the dialog opens without the air box.
            try
            {
                // The box's own body is none of the solids it goes around (else it measures 0 from itself).
                List<Calsavel.CadShape.SurfaceBody> Solids() => Study.Bodies(doc).Where(b => !AirBox.IsOurs(b)).ToList();
                var solids = Solids();
                if (solids.Count == 0) return null;
                // A new study never reuses a box. Otherwise the active study's own box comes
                // first, then the first box in the part that is not one of the solids.
                var have = newStudy ? null : AirBox.Of(st) ?? AirBox.All(doc).FirstOrDefault(b => !solids.Contains(b));   // one box; the active study's own box first
                bool want = !newStudy && st.Type == FlowType.ExternalAuto;
                AirBox.Spec spec;
                if (have != null)
                {
                    var saved = AirBox.Read(have);
                    spec = AirBox.Measure(have, solids, saved) ?? saved;
                }
                else
                {
                    // st is null for a new study, so own and want are both false and up comes from
                    // the part, "+Z" by default.
                    bool own = want || (st != null && st.Flow.AirBox);   // the study's own box settings
                    string up = own ? st.Flow.Up ?? "+Z" : part.UpAxis ?? "+Z";
                    // the wind's direction: the study's own, unless it runs along up; else a guess from the solids
                    string wind = own && st.Flow.WindDir != null && st.Flow.WindDir[1] != up[1] ? st.Flow.WindDir : AirBox.WindGuess(up, solids);
                    // The still-air defaults apply only to a study whose own settings say still
                    // air. Without own settings the box stands on the ground.
                    spec = own && st.Flow.StillAir ? AirBox.StillDefaults(solids, st.Flow.Ground, up, wind)
                        : AirBox.Defaults(solids, own ? st.Flow.Ground : true, up, wind);
                }
                return new AirBox.Panel(newStudy, spec,
                    (g, u, w) => AirBox.Defaults(Solids(), g, u, w),   // the body as it is when you save: one of the run's solids may have changed since 1 Geometry opened
                    Units.US(doc), have, wantSizer: want)
                { sizesSolids = Solids, stillSizes = sp => AirBox.StillDefaults(Solids(), sp.Ground, sp.Up, sp.Wind) };
            }
            catch (Exception ex) { Log.Write("air box: section: " + ex); return null; }
        }

        /// <summary>Everything 1 Geometry's OK commits: the reroles, and the air box — made, rebuilt, or deleted. Returns a notice for something the user should know (a box not removed because studies still use it, a fill or hollow that failed).</summary>
        /// <param name="fresh">A new study: the box is sized by the defaults around the solids.</param>
        internal static string ApplyGeometry(IPartModel part, Calsavel.CadShape.PartDocument doc, GeometryDialog.Result r, bool fresh)
        {
            // the study's solids now
            var solids = () => r.Roles.Where(kv => (kv.Value == BodyRole.Solid || kv.Value == BodyRole.Porous) && !AirBox.IsOurs(kv.Key)).Select(kv => kv.Key).ToList();
            Calsavel.CadShape.SurfaceBody made = null;
            string notice = null;
            // Read before anything changes, so the new wind tag below takes the speed the setup
            // had before this commit.
            var fs = Store.ReadFlow(doc);
            if (r.AirRemove != null)
            {
                string gone = r.AirRemove.Name, stu = Studies.ActiveId(doc);
                var used = AirBox.UsedBy(doc, r.AirRemove, stu);
                // If other studies use the box, it stays and only this study excludes it.
                // Otherwise the body is deleted, forgotten and dropped from the roles.
                if (used.Count > 0) Store.SetRoleIn(r.AirRemove, stu, BodyRole.Excluded);   // the others keep it
                else { Sp(part).RemoveDerived(r.AirRemove.Id); doc.Forget(r.AirRemove.Id); Log.Write("air box: '" + gone + "' deleted"); r.Roles.Remove(r.AirRemove); }
                notice = used.Count > 0
                    ? "\"" + gone + "\" stays in the part: " + string.Join(", ", used) + (used.Count == 1 ? " uses it" : " use it") + " too. This study now lets Calsavel build the air box at the run, without showing it."
                    : "The air box \"" + gone + "\" is removed. The study keeps working: Calsavel builds the air box at the run, without showing it.";
            }
            else if (r.AirRebuild && r.AirBody != null)   // the setup's ports belong on the NEW box
            {
                var old = r.AirBody;
                var oldSpec = AirBox.Read(old) ?? r.Air;   // the run's size: tag by proximity when the new box is another
                var keep = new Dictionary<string, Roles.Tag>();   // this study's old tags, to carry to the new box
                // This study's tags are read per side before the old box is replaced, so TagSides
                // can put them on the same sides of the new one.
                foreach (var (side, f) in AirBox.Sides(old))
                    if (Roles.Read(f) is { } t) keep[side] = t;
                // The old box leaves the roles, and the rebuilt one is added as Fluid below.
                r.Roles.Remove(old);   // the new box arrives as Fluid
                made = MakeAirBox(Sp(part), doc, r.Air, old.Id);
                string carried = AirBox.TagSides(made, r.Air, keep, oldSpec, terrain: "II");
                Log.Write($"air box: rebuilt '{made.Name}' {AirBox.Dims(made)} m · ground {r.Air.Ground} up {r.Air.Up} wind {r.Air.Wind} · {carried}");
                r.Fluid = made; r.Roles[made] = BodyRole.Fluid;
            }
            if (r.AirMake)
            {
                var sp4 = solids();
                // Outside a new study the box takes the dialog's numbers. In a new study it takes
                // the defaults around the solids as they are now, still or windy.
                var make = !fresh ? r.Air : r.Air.Still ? AirBox.StillDefaults(sp4, r.Air.Ground, r.Air.Up, r.Air.Wind) : AirBox.Defaults(sp4, r.Air.Ground, r.Air.Up, r.Air.Wind);
                made = MakeAirBox(Sp(part), doc, make);
                r.Air = make; r.Fluid = made; r.Roles[made] = BodyRole.Fluid;
                r.Type = make.Still ? FlowType.Internal : FlowType.ExternalBox;
            }
            GeometryDialog.Apply(doc, r);
            // Later notices win: a failed hollow over a failed fill, and a failed fill over the
            // removal notice.
            notice = FillAgainForPorous(part, doc, r) ?? notice;
            try { notice = SoloHollow.Apply(part, doc) ?? notice; }
            catch (Exception ex) { Log.Write("hollow: " + ex); notice = "We could not take the hollow in the fluid body as the part: " + ex.Message; }
            if (made != null)
            {
                AirBox.AfterBuild(doc, made, r.Air);
                // Only a new box gets a fresh inlet tag. A rebuilt one keeps its carried tags. The
                // speed is the setup's only when it was ExternalAuto with a positive wind, else
                // the default for the units.
                if (r.AirMake)   // a new wind tag at the setup's speed, normal to the inlet side
                    AirBox.TagSides(made, r.Air, null, null, new Roles.Tag { Role = Role.Inlet, Kind = "speed", Value = fs != null && fs.Type == FlowType.ExternalAuto && fs.WindSpeed > 0 ? fs.WindSpeed : AirBox.DefaultSpeed(Units.US(doc)), Dir = "normal" }, terrain: fs?.Terrain ?? "II");
            }
            return notice;
        }

        /// <summary>The fluid made by a fill is made again when the porous bodies it should not cut have changed. Returns a notice when that fails.</summary>
        private static string FillAgainForPorous(IPartModel part, Calsavel.CadShape.PartDocument doc, GeometryDialog.Result r)
        {
            // Only a fluid made by a fill on a STEP part, with its openings kept, can be made
            // again.
            if (r.Fluid == null || !(part is StepPartModel sp)) return null;
            var recipe = sp.Recipes.FirstOrDefault(x => x.Id == r.Fluid.Id && x.Kind == "fill");
            if (recipe?.Openings == null) return null;
            // Porous ids are sorted by body number, so the comparison with the recipe's list does
            // not depend on order. A missing list counts as empty.
            var porous = r.Roles.Where(kv => kv.Value == BodyRole.Porous && !AirBox.IsOurs(kv.Key))
                .Select(kv => kv.Key.Id).OrderBy(id => StepPartModel.BodyNumber(id)).ToList();
            if (porous.SequenceEqual(recipe.NotCutting ?? new List<string>())) return null;
            // Blocks until the fill is done.
            var res = sp.FillAsync(recipe.Openings, CancellationToken.None, porous).GetAwaiter().GetResult();
            doc.Forget(recipe.Id);
            Log.Write("fill: made again " + (porous.Count > 0 ? "without cutting the porous " + string.Join(", ", porous) : "with every solid") + ": " + (res.Ok ? "ok" : res.Text));
            return res.Ok ? null : "We could not make the fluid inside the part again with the porous body in it: " + res.Text;
        }

        /// <summary>Builds the air box as a derived body (or rebuilds the one with rebuildId) and writes its spec on it.</summary>
        private static Calsavel.CadShape.SurfaceBody MakeAirBox(StepPartModel sp, Calsavel.CadShape.PartDocument doc, AirBox.Spec spec, string rebuildId = null)
        {
            var args = new JsonObject
            {
                ["still"] = spec.Still, ["ground"] = spec.Ground, ["up"] = spec.Up, ["wind"] = spec.Wind,
                ["upstream"] = spec.Upstream, ["downstream"] = spec.Downstream, ["sides"] = spec.Sides, ["top"] = spec.Top, ["below"] = spec.Below
            };
            // A null rebuildId asks for a new box, and the call blocks until the box exists.
            string id = sp.AirBoxAsync(args, CancellationToken.None, rebuildId, rebuildId == null).GetAwaiter().GetResult();
            doc.Forget(id);
            var body = doc.BodyById(id);
            AirBox.Write(body, spec, "", "", "");
            return body;
        }

        /// <summary>Opens the fill window; when it makes a fluid body, the flow that asked for it runs again.</summary>
        private static void StartFill(IPartModel part, IPartView view, IWin32Window owner, Action again)
        {
            var doc = Bind(part, view, owner);
            try
            {
                // Any fill window already open is closed first, so only one runs.
                FillInside.Window.Current?.Close();
                new FillInside.Window(doc.App, doc, (fluid, text) =>
                {
                    if (fluid == null)   // no fluid made: don't carry the name box or the heat tick into the reopen
                    {
                        GeometryDialog.NameAgain = null; GeometryDialog.HeatAgain = false;
                        return;
                    }
                    // The note and the raise come before the flow runs again, so the reopened
                    // dialog shows them.
                    GeometryDialog.FillNote = text; Raise(part);
                    again();
                }).Start();
            }
            catch (ShownWithoutScreen) { throw; }
            catch (Exception ex)
            {
                Log.Write("fill window: " + ex);
                Ui.Notice("fill the inside", "The fill window could not open: " + ex.Message);
            }
        }

        public static void OpenGeometry(IPartModel part, IPartView view, IWin32Window owner)
        {
            Calsavel.CadShape.PartDocument doc = Bind(part, view, owner);
            var bodies = Study.Bodies(doc);
            Study st = Study.Analyse(doc);
            var air = AirPanel(part, doc, st, false);
            // Tracked, so the preview is only hidden when it was shown.
            bool previewed = false;
            if (air != null && view != null) air.OnBox = (lo, hi) => { previewed = true; PreviewAirBox(view, lo, hi); };
            GeometryDialog.Result r;
            try
            {
                using (SoloSwitch.Expect("1 Geometry", "1 Geometry"))
                    r = GeometryDialog.Show("1 Geometry", bodies, st.TypeDetected ? null : Store.ReadFlow(doc), null, PartCheck(doc, st, bodies, view), "OK", air);
            }
            finally
            {
                if (previewed) PreviewAirBox(view, null, null);
                try { view?.Highlight(new List<string>()); } catch (Exception ex) { Log.Write("part check highlight: " + ex.Message); }   // the check's coloured ports go when 1 Geometry closes
            }
            if (r == null)   // cancelled: a fill window that opened from 1 Geometry comes back with the tick on
            {
                if (GeometryDialog.FillAsked) { GeometryDialog.FillAsked = false; GeometryDialog.NameAgain = null; StartFill(part, view, owner, () => OpenGeometry(part, view, owner)); }
                return;
            }
            // Air box changes commit in a plain transaction. Other geometry changes go through
            // KeepSaved.
            string notice = r.AirMake || r.AirRebuild || r.AirRemove != null
                ? Tx(part, "air box", () => ApplyGeometry(part, doc, r, false))
                : KeepSaved(part, () => Tx(part, "geometry", () => ApplyGeometry(part, doc, r, false)));
            Raise(part);
            if (notice != null) Ui.Notice("1 Geometry", notice, true);
        }

        /// <summary>Turn the air box's box on the viewport (corners in cm): a box in a distinct colour that moves as the dims do, off at null — its own layer, never a highlight flash.</summary>
        internal static void PreviewAirBox(IPartView view, double[] lo, double[] hi)
        {
            try
            {
                // Either corner missing hides the preview.
                if (lo == null || hi == null) view.HideAirBox();
                else view.ShowAirBox(lo.Select(x => x / 100).ToArray(), hi.Select(x => x / 100).ToArray());   // cm to m
            }
            catch (Exception ex) { Log.Write("air box preview: " + ex.Message); }   // begun without Inventor, or a view that will not be told: the box simply does not show
        }
    }
}
