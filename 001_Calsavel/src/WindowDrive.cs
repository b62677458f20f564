/*
 * Drives the app's study windows from a JSON study description, typing into boxes, picking list
 * items and pressing buttons the way a user would. It records the windows it met, the steps'
 * states after each stage, and any problems. Each public entry point builds an instance and swaps
 * Ui.TestModal and Ui.TestModeless, so modal windows reach Modal and modeless ones are collected;
 * it runs its route inside a try, then restores the hooks and disposes the collected windows in
 * finally. A modal window can only be answered by a script that Want registered before the app
 * call that opens it, because Modal runs inside that call. Apply picks one route from flow_type,
 * fluid_body and air_box, then always ends with Fluid and Mesh; SecondRun, SetAgain and RunAgain
 * repeat parts of that route on a study that already exists.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Calsavel
{
    /// <summary>
    /// The route a new study follows, carried out against the app's own windows by writing in them and pressing their buttons,
    /// as a user would. Modal windows come to this drive through Ui.TestModal and are matched to the scripts it waits with;
    /// modeless windows come through Ui.TestModeless, are kept, and are disposed when the drive ends.
    /// No window is ever shown: Drive.Open is given the window directly and <see cref="Drive.RaiseShown"/> raises the event
    /// Form.Show would raise.
    /// </summary>
    public sealed class WindowDrive
    {
        /// <summary>How the mesh step ends: "mesh" presses Generate mesh only, "run" meshes and runs.</summary>
        public static string RunMode;
        /// <summary>Told of every modeless window the app opens while a drive runs.</summary>
        public static Action<Form> OnModeless;
        /// <summary>
        /// The part model that every window is opened on; the route reads and changes its Doc, Geo,
        /// selection, bodies and tree.
        /// </summary>
        private readonly StepPartModel part;
        /// <summary>
        /// Taken from part.Doc once in the constructor, and read by Mark, Shown, SpeedQ and the
        /// unit choices in OwnBox.
        /// </summary>
        private readonly Calsavel.CadShape.PartDocument doc;
        /// <summary>
        /// The study file as given. Str, Num, Bool and Whole read it with defaults, so a missing
        /// key or one of the wrong JSON kind takes the default instead of failing.
        /// </summary>
        private readonly JsonObject study;
        /// <summary>
        /// Messages for what went wrong. Empty after Apply means no exception stopped the route,
        /// the guard turned nothing away, and every awaited window came.
        /// </summary>
        public readonly List<string> Problems = new();
        // The state and line of every step after each stage of the route.
        public readonly JsonArray Trail = new();
        /// <summary>
        /// Each window's title and visible texts, in the order the drive met them, plus a few full
        /// dumps.
        /// </summary>
        public readonly List<string> Seen = new();
        /// <summary>
        /// Scripts waiting for modal windows, in the order Want added them; Modal gives each window
        /// to the first entry not yet done whose Match accepts it.
        /// </summary>
        private readonly List<Expect> expect = new();
        // Every window that opened modeless, disposed when the drive ends.
        private readonly List<Form> modeless = new();

        /// <summary>
        /// One awaited modal window: Match says whether a form is it, and Script fills it and
        /// returns the answer that Modal hands back as the dialog result.
        /// </summary>
        private sealed class Expect
        {
            public string Name;
            public Func<Form, bool> Match;
            public Func<Form, DialogResult> Script;
            /// <summary>
            /// Modal sets this before Script runs. The entry is therefore spent even if its script
            /// throws, and a modal window that the script itself brings up cannot go to the same
            /// entry again.
            /// </summary>
            public bool Done;
        }

        /// <summary>
        /// Only the static members create drives, and only Apply, SecondRun, SetAgain and RunAgain
        /// install and restore the Ui hooks around one.
        /// </summary>
        private WindowDrive(StepPartModel part, JsonObject study)
        {
            this.part = part;
            doc = part.Doc;
            this.study = study;
        }

        /// <summary>
        /// Gives d for a missing node, for a node that is not a value, or for a value that is not a
        /// string, such as a number.
        /// </summary>
        private static string Str(JsonNode n, string d = null) => n is JsonValue v && v.TryGetValue(out string s) ? s : d;
        /// <summary>
        /// Gives d in the same cases, and also for a value that is not a JSON number, such as the
        /// string "5".
        /// </summary>
        private static double Num(JsonNode n, double d) => n is JsonValue v && v.TryGetValue(out double x) ? x : d;
        // Round-trip spelling in the invariant culture, so the typed text reads back as the same double.
        private static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        // The number a box shows for an SI value, in the document's units.
        private string Shown(Q q, double si) => N(Units.Out(q, si, Units.US(doc)));

        /// <summary>
        /// Opens every window the route needs, in order, and applies the study file to them, then returns what happened.
        /// Windows the drive opens modeless are disposed after it.
        /// </summary>
        public static WindowDrive Apply(StepPartModel part, JsonObject study)
        {
            // The drive exists before the hooks change, so the lambdas below can capture its Modal
            // method and its modeless list.
            var drive = new WindowDrive(part, study);
            // The guard is installed before any window is made. Clearing its Violations means that
            // only this drive's violations end up in Problems.
            NoScreenGuard.Install();
            Drive.Reset(); NoScreenGuard.Violations.Clear();
            // Modal windows go to this drive's scripts; modeless ones are kept for disposal and passed on to OnModeless.
            var modal0 = Ui.TestModal; var modeless0 = Ui.TestModeless;
            // The previous hooks are held in modal0 and modeless0 and put back in finally, so code
            // after the drive sees whatever was there before it.
            Ui.TestModal = drive.Modal;
            Ui.TestModeless = f => { drive.modeless.Add(f); OnModeless?.Invoke(f); };
            // An exception ends the route at the step that raised it. The route's own failure
            // types report only their message; any other exception is recorded with its full text
            // and stack trace.
            try { drive.Run(); }
            catch (Exception x) { drive.Problems.Add(x is DriveFailed or CadShape.NotInStepPart or ShownWithoutScreen ? x.Message : x.ToString()); }
            finally
            {
                // The hooks are restored before the windows are disposed, so any window opened
                // during disposal does not reach this drive.
                Ui.TestModal = modal0; Ui.TestModeless = modeless0;
                // Each Dispose sits in its own try, so one window that throws while disposing does
                // not keep the rest alive or stop the problems below from being gathered.
                foreach (var f in drive.modeless) { try { if (!f.IsDisposed) f.Dispose(); } catch { } }
                // What the guard turned away is named as a problem.
                foreach (var v in NoScreenGuard.Violations) drive.Problems.Add("NOT ALLOWED ON THE DESK: " + v);
                // A window that was expected and never opened is stated too.
                var missing = drive.expect.Where(x => !x.Done).Select(x => x.Name).ToList();
                // Awaited windows that never came are named only when nothing else went wrong,
                // since an earlier failure stops the route before the calls that would have opened
                // them.
                if (missing.Count > 0 && drive.Problems.Count == 0)
                    drive.Problems.Add("Windows the script waited for did not come: " + string.Join(", ", missing));
            }
            // The drive is returned even when it failed; callers read Problems, Trail and Seen
            // from it.
            return drive;
        }

        // Any modal window the app opens while the drive runs: the first waiting script that matches it fills it and answers.
        private DialogResult Modal(Form f)
        {
            // The texts are read after Drive.Open, so Seen and the failure message below show what
            // the window holds as it comes up.
            Drive.Open(f);
            var words = string.Join(" | ", Drive.Texts(f));
            Seen.Add($"[{Drive.Title(f)}] {words}");
            // The first matching entry that is not done wins. When two waiting scripts accept the
            // same title, the one added earlier takes the first such window and the other takes
            // the next. A window that no script accepts stops the whole drive, with its texts and
            // dump in the message.
            var e = expect.FirstOrDefault(x => !x.Done && x.Match(f))
                ?? throw new DriveFailed($"A window the script did not expect came up: \"{Drive.Title(f)}\": {words}\n{Drive.Dump(f)}");
            e.Done = true; Drive.Steps.Add("window: " + e.Name);
            // The script's result goes back through Ui.TestModal to the app code that opened the
            // window.
            var result = e.Script(f); Drive.Register(f); return result;
        }

        /// <summary>
        /// Must be called before the app call that brings the window up, because Modal answers it
        /// inside that call.
        /// </summary>
        private void Want(string name, Func<Form, bool> match, Func<Form, DialogResult> script)
            => expect.Add(new Expect { Name = name, Match = match, Script = script });

        /// <summary>
        /// Case-insensitive substring test, so "Run" accepts "5 Run" and any other title holding
        /// those letters.
        /// </summary>
        private static bool Titled(Form f, string t) => Drive.Title(f).IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;
        // Presses a button by its text and answers with the form's result, or the button's own where the form has none.
        private static Func<Form, DialogResult> Press(string button) => f =>
        {
            // Suppose a click sets the form's DialogResult to OK: Press returns OK. If the form is
            // still at None after the click, the button's own DialogResult is returned instead.
            var b = Drive.FindText<Button>(f, button);
            Drive.Click(b);
            return f.DialogResult != DialogResult.None ? f.DialogResult : b.DialogResult;
        };
        // The most recently opened window of a kind (the windows this drive routes through open modeless).
        private T Window<T>() where T : Form => modeless.OfType<T>().LastOrDefault(w => !w.IsDisposed) ?? throw new DriveFailed($"The {typeof(T).Name} window did not open.");

        // Records every step's state and line after a stage. Never raises.
        private void Mark(string stage)
        {
            // Evaluate runs anew after every stage, so successive Trail entries show how each step
            // changed as the route went on.
            var ship = Steps.Evaluate(doc);
            // The states and lines arrays run in parallel: index i of both belongs to the same
            // step, in the order Evaluate returned the steps.
            Trail.Add(new JsonObject { ["after"] = stage, ["states"] = new JsonArray(ship.Select(s => (JsonNode)s.State).ToArray()), ["lines"] = new JsonArray(ship.Select(s => (JsonNode)s.Line).ToArray()) });
        }

        // The faces a route's selectors resolve to; a selector problem stops the drive.
        private List<string> Faces(JsonArray selectors, string on, string body = null)
        {
            // The selectors are deep-cloned because a System.Text.Json node can have only one
            // parent, and these still belong to the study file.
            var q = new JsonObject { ["selectors"] = selectors.DeepClone(), ["on"] = on };
            // Only when no body was passed and the target is the air box does the query name the
            // fluid body that Study.Analyse finds, and only if AirBox.IsOurs accepts it; otherwise
            // the resolver gets no body.
            if (body == null && on == "airbox")
            {
                // On the air box, the study's own fluid body is the one meant.
                var f = Study.Analyse(part.Doc).Fluid;
                if (f != null && AirBox.IsOurs(f)) body = f.Id;
            }
            if (body != null) q["body"] = body;
            // The geometry call is waited on synchronously, so the drive blocks here until
            // "resolve" answers.
            var r = part.Geo.CallAsync("resolve", q).GetAwaiter().GetResult();
            var faces = new List<string>();
            // Each entry either names a face or carries a problem. A single problem stops the
            // drive even when other faces resolved; otherwise the face ids keep the resolver's
            // order.
            foreach (var n in r["faces"].AsArray())
            {
                var problem = Str(n["problem"]);
                if (problem != null) throw new DriveFailed("Where to click: " + problem);
                faces.Add(Str(n["face"]));
            }
            return faces;
        }

        /// <summary>
        /// Clicks faces in the viewer for the window waiting for a pick: the first face is a plain click,
        /// every further face a Ctrl+click.
        /// </summary>
        private void ClickFaces(IReadOnlyList<string> ids)
        {
            // If no pick is waiting, a selection would reach no window, so the drive fails here
            // before any face is set.
            if (part.PendingPick == null) throw new DriveFailed("No pick is waiting: the user's clicks in the viewer would select nothing for the window.");
            var set = new List<string>();
            // The selection grows one click at a time. For ids ["a","b","c"], SetSelection gets
            // [a], then [a,b], then [a,b,c]: one plain click followed by two Ctrl+clicks.
            for (var i = 0; i < ids.Count; i++)
            {
                if (i == 0) set.Clear();   // a plain click is a new selection
                set.Add(ids[i]);
                // ToList hands over a fresh copy each time, so the list already passed is not
                // changed by the next Add.
                part.SetSelection(set.ToList());
                Drive.Steps.Add("viewer: " + (i == 0 ? "click" : "Ctrl+click") + " face " + ids[i]);
                Drive.Pump(3);
            }
        }

        // The route of a new study, chosen by the study file's flow type, fluid body and air box.
        private void Run()
        {
            // flow_type defaults to "internal". A value that none of the branches below names ends
            // in the last else.
            var flow = Str(study["flow_type"], "internal");
            // This check runs before any window opens, so keys that a new study would ignore stop
            // the route up front rather than letting it run with a new study's values.
            var notEntered = NotEntered(study);
            if (notEntered.Count > 0)
                throw new DriveFailed("The study file sets what this route does not enter (it would run with a new study's value): " + string.Join("; ", notEntered) + ".");
            // The first Trail entry holds the states before anything is entered.
            Mark("open");
            // The branches are tried in order. For example, {"flow_type":"internal"} with no
            // fluid_body and no air_box takes this fill route.
            if (flow == "internal" && Str(study["fluid_body"], "fill") == "fill" && study["air_box"] == null)
            {
                NewStudyFill();
                Boundaries("fill");
                PorousBodies();
            }
            else if (flow == "internal" && Str(study["air_box"]) == "still_defaults")
            {
                // fluid_body is not read here: an internal study whose air_box is "still_defaults"
                // takes this still-air heat route whatever fluid body it names.
                NewStudyAir(true);
                BodyHeat();
            }
            else if (flow == "around" && Str(study["air_box"]) == "defaults" && Str(study["fluid_body"], "air_box") == "air_box")
            {
                // An air_box of "defaults" is a string, so it lands here, while an air_box object
                // falls to the branch after next. A missing fluid_body counts as "air_box".
                NewStudyAir(false);
                Boundaries("airbox");
                ForceGroups();
            }
            else if (flow == "around" && study["air_box"] == null && Str(study["fluid_body"]) is string own && own != "fill")
            {
                // An around study with no air_box and a fluid_body naming anything but "fill" uses
                // that body as the fluid. Its boundaries resolve on that body, and the up
                // direction is set through the tree row.
                NewStudyOwn(own);
                Boundaries("body", own);
                UpRow();
            }
            else if (flow == "around" && study["air_box"] is JsonObject box && Str(study["fluid_body"], "air_box") == "air_box")
            {
                // ground is taken from the air box object's own "ground" key. When that is null,
                // NewStudyAir falls back to the study's top-level "ground", and then to true.
                NewStudyAir(false, Bool(box["ground"]));
                OwnBox(box);
                Boundaries("airbox");
                ForceGroups();
            }
            else if (flow == "wind" && study["air_box"] == null)
            {
                // A wind study first gets the app's air box, then removes it in 1 Geometry and
                // sets the wind and the floor on the box's sides.
                NewStudyAir(false);
                RemoveBox();
                WindSides();
            }
            else throw new DriveFailed($"The window script for a \"{flow}\" study is not written yet.");
            // Every route that does not throw ends here, with the fluid step first and the mesh
            // step second.
            Fluid();
            Mesh();
        }

        /// <summary>
        /// run.study names the study; when it is missing the name is "Study 1".
        /// </summary>
        private string StudyName => Str(study["run"]?["study"], "Study 1");
        /// <summary>
        /// Any analysed flow type other than internal, wind and around included, converts inlet
        /// speeds as a wind speed.
        /// </summary>
        private Q SpeedQ => Study.Analyse(doc).Type != FlowType.Internal ? Q.WindSpeed : Q.Speed;

        // New study for a flow inside the part: the first New study opens the Fill window, the openings are clicked in the
        // viewer, and filling asks New study again, now with the filled body.
        private void NewStudyFill()
        {
            // The openings are resolved on the part before any window opens, so a selector problem
            // stops the route before New study. A missing fill.openings gives no faces, and
            // ClickFaces then selects nothing.
            var openings = Faces(study["fill"]?["openings"] as JsonArray ?? new JsonArray(), "part");
            // This script is answered during the NewStudy call below. The name box is the first
            // text box Drive.Find accepts, since the predicate accepts any box.
            Want("New study (first)", f => Titled(f, "new study"), f =>
            {
                Drive.Type(Drive.Find<TextBox>(f, t => true, "the study name"), StudyName);
                Drive.Choose(Drive.FindText<RadioButton>(f, "flow inside a part"));
                Drive.Choose(Drive.FindText<RadioButton>(f, "Calsavel shall fill the inside of my part"));
                Drive.Click(Drive.FindText<Button>(f, "Create study"));
                return f.DialogResult;
            });
            // With fill chosen, the first New study must return false. A true result means a study
            // already exists before the filled body does, so the route stops.
            if (SoloWindows.NewStudy(part, null, null))
                throw new DriveFailed("New study made a study before the inside was filled.");
            // The Fill window came up modeless during NewStudy, so it is taken from the collected
            // windows as the newest live one of its type.
            var fill = Window<FillInside.Window>();
            Drive.Open(fill);
            Seen.Add($"[{Drive.Title(fill)}] {string.Join(" | ", Drive.Texts(fill))}");
            ClickFaces(openings);
            // Both scripts below are registered before "Fill the inside" is pressed, because that
            // click is what brings up the second New study and its next-step window.
            Want("New study (with the filled body)", f => Titled(f, "new study"), f =>
            {
                // Each porous body's role list is found by its row label. The label used is the
                // name of the part body the lookup finds, or the raw value from the file when the
                // lookup finds none.
                foreach (var b in (study["bodies"] as JsonArray ?? new JsonArray()).Where(x => Str(x["role"]) == "porous"))
                    Drive.Pick(RoleList(f, part.Body(Str(b["body"], ""))?.Name ?? Str(b["body"], "")), "Porous");
                // Only an explicit false for results_wanted.forces excludes bodies. Every visible
                // list still showing "Solid body" is switched to "excluded"; ToList gathers them
                // all before the first pick changes any text.
                if (study["run"]?["results_wanted"]?["forces"] is JsonValue forces && forces.TryGetValue(out bool wanted) && !wanted)
                    foreach (var c in Drive.All(f).OfType<ComboBox>().Where(Drive.OnScreen).Where(c => c.Text == "Solid body").ToList())
                        Drive.Pick(c, "excluded");
                Drive.Click(Drive.FindText<Button>(f, "Create study"));
                return f.DialogResult;
            });
            // This script accepts any "new study" title that has a Later button. Because it was
            // added after the filled-body script, that script takes the first such window and this
            // one the next.
            Want("New study's next step", f => Titled(f, "new study") && Drive.Has<Button>(f, "Later"), Press("Later"));
            Drive.Register(fill);
            Drive.Click(Drive.FindText<Button>(fill, "Fill the inside"));
            // A window that finished is either disposed or hidden, so one that is still visible
            // means the fill did not complete.
            if (!fill.IsDisposed && fill.Visible)
                throw new DriveFailed("The Fill window stayed open: " + string.Join(" | ", Drive.Texts(fill)));
            Mark("1 Geometry: new study, inside filled");
        }

        /// <summary>
        /// Gives null for anything but a JSON true or false, so callers can tell a missing key from
        /// false.
        /// </summary>
        private static bool? Bool(JsonNode n) => n is JsonValue v && v.TryGetValue(out bool b) ? b : null;

        // The air box's own distances, typed into 1 Geometry in the unit its note names.
        private void OwnBox(JsonObject spec)
        {
            Want("1 Geometry", f => Titled(f, "1 Geometry"), f =>
            {
                // The note carries the unit of the distances. For "From the part to the box's
                // sides (mm):", the text after the last '(' with trailing ':' and ')' trimmed is
                // "mm". When there is no '(', the whole text is compared.
                var note = Drive.All(f).OfType<Label>().FirstOrDefault(l => (l.Text ?? "").StartsWith("From the part to the box's sides"))
                    ?? throw new DriveFailed("1 Geometry shows no air box distances: " + string.Join(" | ", Drive.Texts(f)));
                var unit = note.Text.Substring(note.Text.LastIndexOf('(') + 1).TrimEnd(':', ')');
                // When that unit is the SmallLength unit of the document's unit choice, the
                // distances are converted as SmallLength; otherwise they are converted as Length.
                var q = Units.Unit(Q.SmallLength, Units.US(doc)) == unit ? Q.SmallLength : Q.Length;
                // Only keys the box object sets are typed; every other box keeps what the window
                // shows.
                foreach (var (key, label) in new[] { ("upstream", "Upstream"), ("downstream", "Downstream"), ("sides", "Sides"), ("top", "Top"), ("below", "Below") })
                {
                    if (spec[key] == null) continue;
                    // A box is recognised by either of two names from Drive.NameOf, with or
                    // without "after ", and it must be visible.
                    var box = Drive.All(f).OfType<TextBox>().Where(Drive.OnScreen)
                        .FirstOrDefault(t => Drive.NameOf(t) == $"TextBox \"{label}\"" || Drive.NameOf(t) == $"TextBox \"after {label}\"");
                    if (box == null)
                    {
                        // on the ground there is no distance below
                        if (key == "below" && Bool(spec["ground"]) == true) continue;
                        throw new DriveFailed($"1 Geometry has no \"{label}\" box: " + string.Join(", ", Drive.All(f).OfType<TextBox>().Select(t => Drive.NameOf(t) + (Drive.OnScreen(t) ? "" : " (hidden)"))));
                    }
                    // The file's value is an SI length, converted into the note's unit. A value
                    // that is not a number types 0.
                    Drive.Type(box, N(Units.Out(q, Num(spec[key], 0), Units.US(doc))));
                }
                Seen.Add("1 GEOMETRY DUMP\n" + Drive.Dump(f));
                Drive.Click(Drive.FindText<Button>(f, "OK"));
                return f.DialogResult;
            });
            // Opens 1 Geometry; the script registered above runs inside this call.
            SoloWindows.OpenGeometry(part, null, null);
            Mark("1 Geometry: the air box's own distances");
        }

        // A wind study removes the air box in 1 Geometry; the box is then built at the run.
        private void RemoveBox()
        {
            Want("1 Geometry", f => Titled(f, "1 Geometry"), f =>
            {
                Drive.Click(Drive.FindText<LinkLabel>(f, "Remove the air box"));
                Drive.Click(Drive.FindText<Button>(f, "OK"));
                return f.DialogResult;
            });
            // The note is matched by its text, not its title, and is answered with its first
            // visible button, using the same result rule as Press.
            Want("1 Geometry's note", f => Drive.Texts(f).Any(t => t.Contains("builds the air box at the run")), f =>
            {
                Seen.Add($"[{Drive.Title(f)}] {string.Join(" | ", Drive.Texts(f))}");
                var b = Drive.All(f).OfType<Button>().First(Drive.OnScreen);
                Drive.Click(b);
                return f.DialogResult != DialogResult.None ? f.DialogResult : b.DialogResult;
            });
            SoloWindows.OpenGeometry(part, null, null);
            // This is checked after the call returns: any shown body that is still derived as
            // "airbox" means Remove did not take effect.
            if (part.ShownBodies.Any(x => x.Derived == "airbox"))
                throw new DriveFailed("The air box is still in the part after Remove.");
            Mark("1 Geometry: the air box removed (Calsavel builds the region at the run)");
        }

        // The wind on the upstream side, then the floor, both in the boundary window.
        private void WindSides()
        {
            // The axis list is told apart by having exactly six items, one of which is "-Z". It
            // serves both the wind direction and, later, the up direction.
            ComboBox Axes(BoundaryWindow w) => Drive.Find<ComboBox>(w, c => c.Items.Cast<object>().Select(i => c.GetItemText(i)).Contains("-Z") && c.Items.Count == 6, "the axis list");

            // The window is opened on the "side:up" side with no face, and it comes back directly
            // from the call rather than through the modal hook.
            var win = (BoundaryWindow)SoloWindows.OpenBoundaries(part, null, null, "side:up", null);
            Drive.Open(win);
            Drive.RaiseShown(win);
            Seen.Add($"[{Drive.Title(win)}] {string.Join(" | ", Drive.Texts(win))}");
            // A wind_kind of "en" types vb0 (25 by default) under the EN 1991-1-4 kind. Anything
            // else types wind_m_s (10 by default) as a uniform velocity. Both go through
            // Q.WindSpeed.
            var en = Str(study["wind_kind"]) == "en";
            PickKind(win, en ? "Wind EN 1991-1-4 (v_b,0)" : "Uniform velocity");
            TypeValue(win, Shown(Q.WindSpeed, en ? Num(study["vb0"], 25) : Num(study["wind_m_s"], 10)));
            var wind = Str(study["wind"]);
            // Without a "wind" key, the axis list keeps what the window shows.
            if (wind != null) Drive.Pick(Axes(win), wind);
            Drive.Click(Drive.FindText<Button>(win, "OK"));
            Mark("2 Boundaries: the wind on the upstream side");

            // The value this call returns is not kept, and the code below reads and changes win,
            // so the floor has to show in that same window.
            SoloWindows.OpenBoundaries(part, null, null, "side:floor", null);
            Drive.Pump(3);
            Seen.Add($"[{Drive.Title(win)}] {string.Join(" | ", Drive.Texts(win))}");
            // A missing ground counts as true. A terrain category is picked only for a ground
            // floor.
            var ground = Bool(study["ground"]) ?? true;
            Drive.Pick(Drive.Find<ComboBox>(win, c => c.Items.Cast<object>().Any(i => c.GetItemText(i).StartsWith("Ground")), "the floor's type list"), ground ? "Ground" : "Open");
            if (ground)
            {
                // terrain defaults to "II". Its list is recognised by an item starting "II ·", and
                // the item picked is the first one starting with the category and " ·"; "III"
                // picks the first "III ·" item. A category with no such item makes First throw.
                var cat = Str(study["terrain"], "II");
                var terrain = Drive.Find<ComboBox>(win, c => c.Items.Cast<object>().Any(i => c.GetItemText(i).StartsWith("II ·")), "the terrain list");
                Drive.Pick(terrain, terrain.Items.Cast<object>().Select(i => terrain.GetItemText(i)).First(t => t.StartsWith(cat + " ·")));
            }
            var up = Str(study["up"]);
            if (up != null) Drive.Pick(Axes(win), up);
            Drive.Click(Drive.FindText<Button>(win, "OK"));
            Mark("2 Boundaries: the floor");
        }

        // New study with the air box built around the part, in open air or on the ground.
        private void NewStudyAir(bool still, bool? groundOf = null)
        {
            var up = Str(study["up"]);
            // The up axis is set through the shell rather than a window, and only when the study
            // names an axis other than the part's current one.
            if (up != null && up != part.UpAxis)
            {
                part.SetUp(up, "user");
                Drive.Steps.Add("shell: up set to " + up);
            }
            // ground is taken from groundOf first, then from the study's "ground", then from
            // !still. NewStudyAir(true) with no "ground" builds the box in open air;
            // NewStudyAir(false) builds it on the ground.
            var ground = groundOf ?? (study["ground"] is JsonValue g && g.TryGetValue(out bool on) ? on : !still);
            Want("New study", f => Titled(f, "new study"), f =>
            {
                Drive.Type(Drive.Find<TextBox>(f, t => true, "the study name"), StudyName);
                Drive.Choose(Drive.FindText<RadioButton>(f, still ? "Heat: the temperatures of a part cooled by a flow or by still air" : "flow around a part"));
                Drive.Choose(Drive.FindText<RadioButton>(f, "build the fluid volume around"));
                // Each placement has two wordings. The first is chosen when the window has it;
                // otherwise the second is chosen, and it must then exist.
                var place = ground ? new[] { "On the ground", "On a floor" } : new[] { "In open air", "Free in the air" };
                Drive.Choose(Drive.Has<RadioButton>(f, place[0]) ? Drive.FindText<RadioButton>(f, place[0]) : Drive.FindText<RadioButton>(f, place[1]));
                Seen.Add("NEW STUDY DUMP\n" + Drive.Dump(f));
                Drive.Click(Drive.FindText<Button>(f, "Create study"));
                return f.DialogResult;
            });
            Want("New study's next step", f => Titled(f, "new study") && Drive.Has<Button>(f, "Later"), Press("Later"));
            // NewStudy must now report a study. Both scripts registered above run inside this
            // call.
            if (!SoloWindows.NewStudy(part, null, null))
                throw new DriveFailed("New study made no study.");
            Mark("1 Geometry: new study, Calsavel's air box");
        }

        // New study around a part with a fluid body the user modelled.
        private void NewStudyOwn(string own)
        {
            var up = Str(study["up"]);
            if (up != null && up != part.UpAxis)
            {
                part.SetUp(up, "user");
                Drive.Steps.Add("shell: up set to " + up);
            }
            // The body is matched by id or by name among the shown bodies, and the window's list
            // is then picked by its name.
            var body = part.ShownBodies.FirstOrDefault(b => b.Id == own || b.Name == own)
                ?? throw new DriveFailed($"No body \"{own}\" in the part.");
            Want("New study", f => Titled(f, "new study"), f =>
            {
                Drive.Type(Drive.Find<TextBox>(f, t => true, "the study name"), StudyName);
                Drive.Choose(Drive.FindText<RadioButton>(f, "flow around a part"));
                Drive.Choose(Drive.FindText<RadioButton>(f, "modelled the fluid myself"));
                Drive.Pick(Drive.Find<ComboBox>(f, c => c.Items.Cast<object>().Any(i => c.GetItemText(i) == body.Name), "the fluid body list"), body.Name);
                Seen.Add("NEW STUDY DUMP\n" + Drive.Dump(f));
                Drive.Click(Drive.FindText<Button>(f, "Create study"));
                return f.DialogResult;
            });
            Want("New study's next step", f => Titled(f, "new study") && Drive.Has<Button>(f, "Later"), Press("Later"));
            if (!SoloWindows.NewStudy(part, null, null))
                throw new DriveFailed("New study made no study.");
            Mark("1 Geometry: new study, own fluid body " + body.Name);
        }

        // The study tree's first row whose label holds the text (the steps' own rows left out).
        private TreeRow Row(string contains)
        {
            // The whole tree is flattened, so rows nested under other rows are found too.
            var rows = ShellState.Of(part).Tree.SelectMany(r => r.Flatten());
            // Rows whose key ends in ":step" followed by one digit are skipped. The match is
            // case-insensitive and the first row in flattened order wins, so a longer label that
            // contains the text can be taken before an exact one.
            return rows.FirstOrDefault(r => !Regex.IsMatch(r.Key ?? "", @":step\d$") && (r.Label ?? "").IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? throw new DriveFailed($"No row \"{contains}\" in the study tree: " + string.Join(" | ", rows.Select(r => r.Key + " " + r.Label)));
        }

        // Each body's material and heat, through its row in the study tree.
        private void BodyHeat()
        {
            foreach (var b in study["bodies"] as JsonArray ?? new JsonArray())
            {
                // A body that the file names but the part does not have stops the route.
                var body = part.Body(Str(b["body"], "")) ?? throw new DriveFailed("No body " + Str(b["body"]));
                var row = Row(body.Name);
                Drive.Steps.Add($"tree: double-click \"{row.Label}\" ({row.Key})");
                SoloWindows.OpenRow(row.Key, part, null, null);
                // OpenRow brings the window up modeless, so it is taken from the collected windows
                // rather than from the call.
                var w = Window<BoundaryWindow>();
                Drive.Open(w);
                Drive.RaiseShown(w);
                Seen.Add($"[{Drive.Title(w)}] {string.Join(" | ", Drive.Texts(w))}");
                var mat = Str(b["material"]);
                // The material list is recognised by offering exactly that item, and it is picked
                // only when the file sets a material.
                if (mat != null)
                    Drive.Pick(Drive.Find<ComboBox>(w, c => c.Items.Cast<object>().Any(i => c.GetItemText(i) == mat), "the Material list"), mat);
                // power_w is typed as written, with no unit conversion, in the invariant
                // round-trip spelling.
                if (b["power_w"] != null)
                    Drive.Type(Drive.Find<TextBox>(w, t => Drive.NameOf(t).Contains("Heat it makes"), "the Heat it makes box"), N(Num(b["power_w"], 0)));
                Drive.Click(Drive.FindText<Button>(w, "OK"));
                Mark("2 Boundaries: " + body.Name + "'s material and heat");
            }
        }

        private void HeatInFluid(Form f)
        {
            // Each box is typed only when its key is present, so the fallbacks 20 and 0 apply only
            // to a key holding a non-number. Both values go through Shown as temperatures.
            var heat = study["heat"] as JsonObject ?? new JsonObject();
            if (heat["room_c"] != null)
                Drive.Type(Drive.Find<TextBox>(f, t => Drive.NameOf(t).Contains("Room air"), "the room air box"), Shown(Q.Temperature, Num(heat["room_c"], 20)));
            if (heat["limit_c"] != null)
                Drive.Type(Drive.Find<TextBox>(f, t => Drive.NameOf(t).Contains("hottest place"), "the hottest-place limit box"), Shown(Q.Temperature, Num(heat["limit_c"], 0)));
        }

        // Every boundary of the study file, each through the boundary window opened on its first face.
        private void Boundaries(string on, string body = null)
        {
            foreach (var b in study["boundaries"] as JsonArray ?? new JsonArray())
            {
                // The selectors resolve on the route's target; for example, Boundaries("body",
                // "Tunnel") resolves them on that body.
                var faces = Faces(b["faces"] as JsonArray ?? new JsonArray(), on, body);
                var role = Str(b["role"], "");
                // Only the first resolved face opens the window, and the remaining faces appear
                // only in the Trail text. A boundary with no resolved face makes faces[0] throw,
                // and the entry point records that with its full text.
                var w = (BoundaryWindow)SoloWindows.OpenBoundaries(part, null, null, null, faces[0]);
                Drive.Open(w);
                Drive.RaiseShown(w);
                Seen.Add($"[{Drive.Title(w)}] {string.Join(" | ", Drive.Texts(w))}");
                // The Type list is the one with an item starting "Inlet", with item texts read
                // through WindowDriveExt.GetItemTextOf.
                var type = Drive.Find<ComboBox>(w, c => c.Items.Cast<object>().Any(i => WindowDriveExt.GetItemTextOf(w, c, i).StartsWith("Inlet")), "the Type list");
                switch (role)
                {
                    case "inlet":
                        Drive.Pick(type, "Inlet");
                        // For an inlet, the first key present decides the kind: flow_m3_s, then
                        // speed_m_s, then total_pa, then fan_curve. With none of them, only the
                        // type is set.
                        if (b["flow_m3_s"] != null)
                        {
                            PickKind(w, "low rate");
                            TypeValue(w, Shown(Q.FlowRate, Num(b["flow_m3_s"], 0)));
                        }
                        else if (b["speed_m_s"] != null)
                        {
                            PickKind(w, "elocity");
                            // Speeds go through SpeedQ, so the same number is converted as a wind
                            // speed for any study that Analyse does not call internal.
                            TypeValue(w, Shown(SpeedQ, Num(b["speed_m_s"], 0)));
                        }
                        else if (b["total_pa"] != null)
                        {
                            PickKind(w, "ressure");
                            // The pressure quantity comes from Units.PressureOf for the analysed
                            // study, so inlet total pressure and outlet pressure follow the same
                            // rule.
                            TypeValue(w, Shown(Units.PressureOf(Study.Analyse(doc)), Num(b["total_pa"], 0)));
                        }
                        else if (b["fan_curve"] is JsonArray curve)
                        {
                            PickKind(w, "Fan (curve)");
                            FanCurve(w, curve, Bool(b["fan_linear"]) ?? false);
                        }
                        break;
                    case "outlet":
                        Drive.Pick(type, "Outlet");
                        // A missing pressure_pa types 0 in the pressure unit.
                        TypeValue(w, Shown(Units.PressureOf(Study.Analyse(doc)), Num(b["pressure_pa"], 0)));
                        break;
                    case "wall":
                        Drive.Pick(type, "Wall");
                        break;
                    case "symmetry":
                        Drive.Pick(type, "symmetry");
                        break;
                    // A "farfield" role is entered as the Open type.
                    case "farfield":
                        Drive.Pick(type, "Open");
                        break;
                    // Any other role, including a missing one (read as ""), stops the route.
                    default:
                        throw new DriveFailed($"The window script does not set a \"{role}\" boundary yet.");
                }
                Drive.Click(Drive.FindText<Button>(w, "OK"));
                Mark("2 Boundaries: " + role + " on " + string.Join(", ", faces));
            }
        }

        // A fan curve typed into the boundary window's fan editor, in m³/s and Pa.
        private void FanCurve(BoundaryWindow w, JsonArray curve, bool linear)
        {
            // The editor must be visible; a hidden one does not count.
            var editor = Drive.All(w).OfType<FanEditor>().FirstOrDefault(Drive.OnScreen)
                ?? throw new DriveFailed("2 Boundaries shows no fan curve editor: " + string.Join(" | ", Drive.Texts(w)));
            ComboBox UnitList(string item) => Drive.All(editor).OfType<ComboBox>().FirstOrDefault(c => c.Items.Cast<object>().Any(i => c.GetItemText(i) == item))
                ?? throw new DriveFailed($"The fan editor has no unit list with \"{item}\".");
            // Both unit lists are set first, so the numbers below are typed in m³/s and Pa exactly
            // as the file holds them, with no conversion.
            Drive.Pick(UnitList("m³/s"), "m³/s");
            Drive.Pick(UnitList("Pa"), "Pa");
            var row = 0;
            // Each point is [flow, pressure], typed into columns 0 and 1 of the next row. Entries
            // that are not arrays are skipped and take no row, and a missing coordinate types 0.
            foreach (var point in curve.OfType<JsonArray>())
            {
                w.FanType(row, 0, N(Num(point[0], 0)));
                w.FanType(row, 1, N(Num(point[1], 0)));
                row++;
            }
            var straight = Drive.FindText<CheckBox>(editor, "Straight lines between the points");
            // The tick is changed only when it differs from fan_linear, which counts as false when
            // missing.
            if (straight.Checked != linear) Drive.Tick(straight, linear);
            // Whatever FanLeave returns is written to the step log.
            Drive.Steps.Add("2 Boundaries: fan curve typed: " + w.FanLeave());
        }

        // Force groups are written by the script itself: their window needs a run.
        private void ForceGroups()
        {
            // Only object entries count; anything else in force_groups is skipped.
            foreach (var g in (study["force_groups"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                // Force-group faces always resolve on the part, whatever target the route's
                // boundaries use.
                var faces = Faces(g["faces"] as JsonArray ?? new JsonArray(), "part");
                // All faces of one group are written inside one part.Edit scope, which is disposed
                // after the last face.
                using (part.Edit("force group"))
                {
                    foreach (var face in faces)
                        Forces.Write(doc.FaceOf(face), Str(g["id"]), Str(g["name"], "Force group"));
                }
                Drive.Steps.Add($"script (not a window): force group \"{Str(g["name"])}\" on {string.Join(", ", faces)}");
                Mark("force group " + Str(g["name"]) + " (written by the script: the ForceFaces window needs a run)");
            }
        }

        // The role list on the row whose label starts with the body's name.
        private static ComboBox RoleList(Form f, string bodyName) =>
            Drive.All(f).OfType<ComboBox>().Where(Drive.OnScreen).FirstOrDefault(c =>
                c.Parent is TableLayoutPanel table
                && table.GetControlFromPosition(0, table.GetPositionFromControl(c).Row) is Label label
                && (label.Text ?? "").StartsWith(bodyName))
            ?? throw new DriveFailed($"No role list for the body \"{bodyName}\": " + string.Join(" | ", Drive.Texts(f)));

        // The box right after the label with this text.
        private static TextBox BoxAfter(Control root, string label) =>
            Drive.All(root).OfType<TextBox>().Where(Drive.OnScreen).FirstOrDefault(t =>
            {
                // The label is the control just before the box in its parent's Controls order. Its
                // trimmed text must equal the argument exactly, so "holes" finds only a label
                // reading "holes".
                var i = t.Parent.Controls.GetChildIndex(t);
                // i > 0 leaves out the first child, which has no control before it.
                return i > 0 && t.Parent.Controls[i - 1] is Label l && (l.Text ?? "").Trim() == label;
            })
            ?? throw new DriveFailed($"No box after \"{label}\".");

        // Each porous body's resistance and the way the flow passes it, through its row in the study tree.
        private void PorousBodies()
        {
            // Only bodies whose role is "porous" are handled. A body without a "porous" object
            // gets datasheet mode with no points.
            foreach (var b in (study["bodies"] as JsonArray ?? new JsonArray()).Where(x => Str(x["role"]) == "porous"))
            {
                var body = part.Body(Str(b["body"], "")) ?? throw new DriveFailed("No body " + Str(b["body"]));
                var spec = b["porous"] as JsonObject ?? new JsonObject();
                var row = Row(body.Name);
                Drive.Steps.Add($"tree: double-click \"{row.Label}\" ({row.Key})");
                SoloWindows.OpenRow(row.Key, part, null, null);
                var w = Window<BoundaryWindow>();
                Drive.Open(w);
                Drive.RaiseShown(w);
                Seen.Add($"[{Drive.Title(w)}] {string.Join(" | ", Drive.Texts(w))}");
                var mode = Str(spec["mode"], "datasheet");
                // The Resistance list is recognised by its item starting "From its datasheet".
                var resistance = Drive.Find<ComboBox>(w, c => c.Items.Cast<object>().Any(i => c.GetItemText(i).StartsWith("From its datasheet")), "the Resistance list");
                // An unknown mode picks the datasheet item but keeps its own name in mode, so none
                // of the boxes below is typed for it and only the passing list is set.
                Drive.Pick(resistance, mode switch
                {
                    "plate" => "perforated plate",
                    "screen" => "woven wire screen",
                    "honeycomb" => "honeycomb",
                    _ => "datasheet",
                });
                if (mode == "datasheet")
                {
                    var points = Drive.Find<TextBox>(w, t => t.AccessibleName == "Datasheet points", "the datasheet points");
                    // The points become one "x y" line each: [[1,10],[2,25]] types "1 10\r\n2 25".
                    Drive.Type(points, string.Join("\r\n", (spec["points"] as JsonArray ?? new JsonArray()).OfType<JsonArray>().Select(x => N(Num(x[0], 0)) + " " + N(Num(x[1], 0)))));
                }
                if (mode == "plate" || mode == "screen")
                    Drive.Type(BoxAfter(w, "Open area"), N(Num(spec["open_area"], 0.4)));
                if (mode == "plate")
                {
                    // Hole size defaults to 3 and thickness to 2, typed without unit conversion.
                    Drive.Type(BoxAfter(w, "holes"), N(Num(spec["hole_mm"], 3)));
                    Drive.Type(BoxAfter(w, "plate"), N(Num(spec["thick_mm"], 2)));
                }
                if (mode == "honeycomb")
                {
                    // Cells per square inch default to 400 and wall thickness to 0.165.
                    Drive.Type(BoxAfter(w, "Cells per square inch"), N(Num(spec["cpsi"], 400)));
                    Drive.Type(BoxAfter(w, "walls"), N(Num(spec["wall_mm"], 0.165)));
                }
                // A honeycomb always counts as "axis" and leaves the passing list alone; the other
                // modes default to "thin".
                var direction = mode == "honeycomb" ? "axis" : Str(spec["direction"], "thin");
                if (mode != "honeycomb")
                    Drive.Pick(Drive.Find<ComboBox>(w, c => c.AccessibleName == "The flow passes", "the way the flow passes"),
                        direction == "axis" ? "along one axis only" : direction == "all" ? "the same in every direction" : "through its thin side");
                // The axis list is touched only when the direction is "axis" and the file gives an
                // axis array; otherwise it keeps what the window shows.
                if (direction == "axis" && spec["axis"] is JsonArray axis)
                {
                    // The first non-zero component names the axis: [0,0,1] gives Z, [0,1,1] gives
                    // Y, and [0,0,0] falls through to Z.
                    var name = Num(axis[0], 0) != 0 ? "X" : Num(axis[1], 0) != 0 ? "Y" : "Z";
                    Drive.Pick(Drive.Find<ComboBox>(w, c => c.AccessibleName == "Axis", "the axis list"), name);
                }
                Drive.Click(Drive.FindText<Button>(w, "OK"));
                Mark($"2 Boundaries: {body.Name} porous ({mode})");
            }
        }

        // Picks the kind of value in the list that offers it, where the window shows such a list.
        private static void PickKind(BoundaryWindow w, string contains)
        {
            // Only visible lists are searched, and the fragment may appear anywhere in an item's
            // text, in any case.
            var list = Drive.All(w).OfType<ComboBox>().Where(Drive.OnScreen)
                .FirstOrDefault(c => c.Items.Cast<object>().Any(i => (c.GetItemText(i) ?? "").IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0));
            // When no list offers the fragment, nothing is picked, so a window without a kind
            // choice gets only the value.
            if (list != null) Drive.Pick(list, contains);
        }

        /// <summary>
        /// The value box is the one Drive.Find returns among boxes whose accessible name neither
        /// starts with "Turbulence" nor contains "temperature".
        /// </summary>
        private static void TypeValue(BoundaryWindow w, string v) =>
            Drive.Type(Drive.Find<TextBox>(w, t => !(t.AccessibleName ?? "").StartsWith("Turbulence") && !(t.AccessibleName ?? "").Contains("temperature"), "the value box"), v);

        private void Fluid()
        {
            var fluid = study["fluid"] as JsonObject ?? new JsonObject();
            // The medium defaults to "Air (20 °C)", and only its first word is picked: "Air (20
            // °C)" picks "Air".
            var medium = Str(fluid["medium"], "Air (20 °C)");
            Want("3 Fluid & flow", f => Titled(f, "Fluid"), f =>
            {
                // The fluid list is recognised by an item starting "Water".
                Drive.Pick(Drive.Find<ComboBox>(f, c => c.Items.Cast<object>().Any(i => (c.GetItemText(i) ?? "").StartsWith("Water")), "the fluid list"), medium.Split(' ')[0]);
                // The heat boxes are typed only when the study has a heat object.
                if (study["heat"] != null) HeatInFluid(f);
                Drive.Click(Drive.FindText<Button>(f, "OK"));
                return f.DialogResult;
            });
            // OpenFluid must return true; the script above runs inside the call.
            if (!SoloWindows.OpenFluid(part, null, null))
                throw new DriveFailed("3 Fluid & flow did not keep the choice (OK gave no result).");
            Mark("3 Fluid & flow");
        }

        // The 5 Run window: steady or transient, the stop rule, the iterations, and a single run or a sweep.
        private DialogResult RunScript(Form f)
        {
            var run = study["run"] as JsonObject ?? new JsonObject();
            Seen.Add($"[{Drive.Title(f)}] {string.Join(" | ", Drive.Texts(f))}");
            // The run is transient only when run.transient is JSON true.
            var transient = run["transient"] is JsonValue tv && tv.TryGetValue(out bool isTransient) && isTransient;
            var settle = Bool(run["settle_air"]) ?? false;
            if (transient)
            {
                // settle_air is refused on a transient run before any choice in the window is
                // changed.
                if (settle)
                    throw new DriveFailed("The study file asks for \"settle_air\" on a transient run; 5 Run offers the tick \"Run until the air flow has settled too (about 75 % longer)\" for steady runs only.");
                Drive.Choose(Drive.FindText<RadioButton>(f, "Transient"));
                // end_time_s defaults to 6 and is typed without unit conversion.
                Drive.Type(Drive.Find<TextBox>(f, x => Drive.NameOf(x).IndexOf("Simulated time", StringComparison.OrdinalIgnoreCase) >= 0, "the simulated time box"), N(Num(run["end_time_s"], 6)));
            }
            else
            {
                // The stop rule is set before the settle tick, since the message below names Stop
                // when converged as what the tick needs in order to be enabled.
                StopRule(f, run);
                if (settle)
                {
                    // The tick is found by its accessible name. An absent or hidden tick and a
                    // greyed one are reported as separate problems.
                    var tick = Drive.All(f).OfType<CheckBox>().FirstOrDefault(c => c.AccessibleName == "Run until the air flow has settled too (about 75 % longer)");
                    if (tick == null || !Drive.OnScreen(tick))
                        throw new DriveFailed("The study file asks for \"settle_air\", but 5 Run does not offer the tick \"Run until the air flow has settled too (about 75 % longer)\" for this study (a steady heat run in still air only).");
                    if (!tick.Enabled)
                        throw new DriveFailed("The study file asks for \"settle_air\", but the tick is greyed: it needs \"Stop when converged\" on (stop_tol above 0).");
                    Drive.Tick(tick, true);
                }
                var iterations = Drive.Find<TextBox>(f, x => Drive.NameOf(x).IndexOf("Iterations at most", StringComparison.OrdinalIgnoreCase) >= 0, "the iterations box");
                // iterations_box wins over iterations, and each is rounded to a whole number, so
                // 500.0 types "500". The box is typed only when its trimmed text differs.
                var most = (Whole(run["iterations_box"]) ?? Whole(run["iterations"]))?.ToString(CultureInfo.InvariantCulture);
                if (most != null && iterations.Text.Trim() != most)
                    Drive.Type(iterations, most);
            }
            // A sweep_box string switches to a flow sweep, types the string as given into the box
            // beside "% of the set inflow", and presses the "Run n cases" button.
            if (run["sweep_box"] is JsonValue sv && sv.TryGetValue(out string sweep))
            {
                Drive.Choose(Drive.Find<RadioButton>(f, r => r.Text.StartsWith("A sweep of the flow"), "the flow sweep choice"));
                Drive.Type(Drive.Find<TextBox>(f, x => x.Parent != null && x.Parent.Controls.OfType<Label>().Any(l => l.Text == "% of the set inflow"), "the sweep's percentages box"), sweep);
                Seen.Add($"[{Drive.Title(f)}, sweep {sweep}] {string.Join(" | ", Drive.Texts(f))}");
                Drive.Click(Drive.Find<Button>(f, b => Regex.IsMatch(b.Text, @"^Run \d+ cases"), "the Run n cases button"));
                return f.DialogResult;
            }
            // Otherwise the first button whose text contains "and run" is pressed.
            Drive.Click(Drive.Find<Button>(f, b => b.Text.Contains("and run"), "the Run button"));
            return f.DialogResult;
        }

        private static int? Whole(JsonNode n)
        {
            if (n is not JsonValue v) return null;
            // Integers are returned directly. Other numbers go through Math.Round's default
            // rounding to even, so 2.5 gives 2 and 3.5 gives 4; strings and missing nodes give
            // null.
            if (v.TryGetValue(out int i)) return i;
            return v.TryGetValue(out double d) ? (int)Math.Round(d) : null;
        }

        // "Stop when converged" and how close, from the study file's stop_tol: off at 0 or below, else one of the three steps.
        private static void StopRule(Form f, JsonObject run)
        {
            // A missing stop_tol, or one that is not a number, leaves the tick and its list as the
            // window shows them.
            if (run["stop_tol"] is not JsonValue v || !v.TryGetValue(out double tol)) return;
            var stop = Drive.All(f).OfType<CheckBox>().FirstOrDefault(c => c.AccessibleName == "Stop when converged")
                ?? throw new DriveFailed("5 Run has no \"Stop when converged\" tick.");
            // A stop_tol of 0 or below unticks Stop when converged and sets nothing else.
            if (tol <= 0)
            {
                Drive.Tick(stop, false);
                return;
            }
            // The value must match a step within 1e-12: 0.02 is Quick, 0.01 Normal and 0.005
            // Strict. Any other value, such as 0.015, throws below.
            var step = Math.Abs(tol - 0.02) < 1e-12 ? "Quick" : Math.Abs(tol - 0.01) < 1e-12 ? "Normal" : Math.Abs(tol - 0.005) < 1e-12 ? "Strict" : null;
            if (step == null)
                throw new DriveFailed("The study file's stop_tol " + N(tol) + " is none of 5 Run's three steps (0.02, 0.01, 0.005): this route cannot enter it.");
            Drive.Tick(stop, true);
            var close = Drive.All(f).OfType<ComboBox>().FirstOrDefault(c => c.AccessibleName == "Stop when converged: how close")
                ?? throw new DriveFailed("5 Run has no \"how close\" list beside \"Stop when converged\".");
            // The step is picked only when the list's text does not already start with the step
            // name (ordinal comparison).
            if (!(close.Text ?? "").StartsWith(step, StringComparison.Ordinal))
                Drive.Pick(close, step);
        }

        /// <summary>What the study file sets that this route does not enter in any window.</summary>
        public static List<string> NotEntered(JsonObject study)
        {
            var run = study["run"] as JsonObject ?? new JsonObject();
            var missing = new List<string>();
            var turbulence = Str(run["turbulence"]);
            // Any turbulence value starting "auto" (case-sensitive) counts as entered.
            if (turbulence != null && !turbulence.StartsWith("auto", StringComparison.Ordinal))
                missing.Add($"turbulence \"{turbulence}\" (3 Fluid & flow; a new study has Automatic)");
            // layers is compared after rounding, so 3.0 passes and 4 is listed.
            if (Whole(run["layers"]) is int layers && layers != 3)
                missing.Add($"layers {layers} (4 Mesh; a new study has 3)");
            // y_plus and ref_area_m2 count only when non-zero; a missing value reads as 0.
            if (Num(run["y_plus"], 0) != 0)
                missing.Add("y_plus " + N(Num(run["y_plus"], 0)) + " (4 Mesh; a new study has none)");
            if (Num(run["ref_area_m2"], 0) != 0)
                missing.Add("ref_area_m2 " + N(Num(run["ref_area_m2"], 0)) + " (5 Run's Cd area; a new study has the outline)");
            // quick counts only when it is explicitly true.
            if (Bool(run["quick"]) == true)
                missing.Add("quick true (this route presses Run, not Run quick look)");
            return missing;
        }

        /// <summary>Changes the inlet's speed in the boundary window and runs the study again through 5 Run.</summary>
        public static WindowDrive SecondRun(StepPartModel part, JsonObject study, double speedMs)
        {
            var drive = new WindowDrive(part, study);
            // Unlike Apply, neither Drive.Reset nor Violations.Clear is called here, so those logs
            // carry on from whatever ran before.
            NoScreenGuard.Install();
            var modal0 = Ui.TestModal; var modeless0 = Ui.TestModeless;
            Ui.TestModal = drive.Modal;
            Ui.TestModeless = f => { drive.modeless.Add(f); OnModeless?.Invoke(f); };
            try
            {
                // Only the first inlet in the file is changed.
                var inlet = (study["boundaries"] as JsonArray ?? new JsonArray()).FirstOrDefault(b => Str(b["role"]) == "inlet")
                    ?? throw new DriveFailed("The study has no inlet to change.");
                // The faces are resolved on the same target the route's boundaries used.
                var (on, body) = Target(study);
                var faces = drive.Faces(inlet["faces"] as JsonArray ?? new JsonArray(), on, body);
                var w = (BoundaryWindow)SoloWindows.OpenBoundaries(part, null, null, null, faces[0]);
                Drive.Open(w);
                Drive.RaiseShown(w);
                drive.Seen.Add($"[{Drive.Title(w)}] {string.Join(" | ", Drive.Texts(w))}");
                // A velocity kind is always chosen, whatever kind the inlet had in the file, and
                // speedMs goes through SpeedQ.
                PickKind(w, "elocity");
                TypeValue(w, drive.Shown(drive.SpeedQ, speedMs));
                Drive.Click(Drive.FindText<Button>(w, "OK"));
                drive.Mark($"2 Boundaries: inlet {speedMs} m/s");
                // This script is registered before OpenStep(5), whose call brings up 5 Run and
                // runs RunScript.
                drive.Want("5 Run", f => Titled(f, "Run"), drive.RunScript);
                Drive.Steps.Add("steps bar: 5 Run");
                SoloWindows.OpenStep(5, part, null, null);
                drive.Mark("5 Run: second run sent");
            }
            catch (Exception x) { drive.Problems.Add(x is DriveFailed or CadShape.NotInStepPart or ShownWithoutScreen ? x.Message : x.ToString()); }
            finally
            {
                Ui.TestModal = modal0; Ui.TestModeless = modeless0;
                foreach (var f in drive.modeless) { try { if (!f.IsDisposed) f.Dispose(); } catch { } }
                foreach (var v in NoScreenGuard.Violations) drive.Problems.Add("NOT ALLOWED ON THE DESK: " + v);
                var missing = drive.expect.Where(x => !x.Done).Select(x => x.Name).ToList();
                if (missing.Count > 0 && drive.Problems.Count == 0)
                    drive.Problems.Add("Windows the script waited for did not come: " + string.Join(", ", missing));
            }
            return drive;
        }

        /// <summary>
        /// Resolves selectors for a caller without installing any hooks. With body null, an
        /// "airbox" target still picks up the study's own fluid body inside Faces.
        /// </summary>
        public static List<string> FacesOf(StepPartModel part, JsonObject study, JsonArray selectors, string on)
            => new WindowDrive(part, study).Faces(selectors, on);

        // The target and body Run's route resolves the boundaries' faces on.
        private static (string On, string Body) Target(JsonObject study)
        {
            // Any flow type but "around", wind included, resolves on "fill" when fluid_body is
            // missing or "fill", and on "airbox" otherwise.
            if (Str(study["flow_type"], "internal") != "around") return (Str(study["fluid_body"], "fill") == "fill" ? "fill" : "airbox", null);
            // For around, {"fluid_body":"Tunnel"} with no air_box gives ("body","Tunnel");
            // anything else gives ("airbox", null).
            return study["air_box"] == null && Str(study["fluid_body"]) is string own && own != "fill" ? ("body", own) : ("airbox", null);
        }

        /// <summary>
        /// Sets again, through the boundary window, every boundary of which some face has lost its role,
        /// and names the roles it set.
        /// </summary>
        public static (WindowDrive, List<string>) SetAgain(StepPartModel part, JsonObject study)
        {
            // The probe only resolves faces and installs no hooks. A resolve problem here is not
            // caught, so it reaches the caller.
            var probe = new WindowDrive(part, study);
            var again = new JsonArray();
            var roles = new List<string>();
            var (on, body) = Target(study);
            foreach (var b in study["boundaries"] as JsonArray ?? new JsonArray())
            {
                // A whole boundary entry is copied when any of its faces has no role from
                // Roles.Read.
                if (probe.Faces(b["faces"] as JsonArray ?? new JsonArray(), on, body).Any(f => Roles.Read(part.Doc.FaceById(f)) == null))
                {
                    again.Add(b.DeepClone());
                    roles.Add(Str(b["role"], "?"));
                }
            }
            // The copy keeps every other key, so Boundaries runs on the same study with only the
            // copied entries.
            var copy = (JsonObject)study.DeepClone();
            copy["boundaries"] = again;
            var drive = new WindowDrive(part, copy);
            NoScreenGuard.Install();
            var modal0 = Ui.TestModal; var modeless0 = Ui.TestModeless;
            Ui.TestModal = drive.Modal;
            Ui.TestModeless = f => { drive.modeless.Add(f); OnModeless?.Invoke(f); };
            try
            {
                // When nothing needs setting again, no window opens, and the drive comes back with
                // an empty role list.
                if (again.Count > 0)
                {
                    drive.Boundaries(on, body);
                    drive.Mark("2 Boundaries: set again " + string.Join(", ", roles));
                }
            }
            catch (Exception x) { drive.Problems.Add(x is DriveFailed or CadShape.NotInStepPart or ShownWithoutScreen ? x.Message : x.ToString()); }
            finally
            {
                Ui.TestModal = modal0; Ui.TestModeless = modeless0;
                foreach (var f in drive.modeless) { try { if (!f.IsDisposed) f.Dispose(); } catch { } }
                foreach (var v in NoScreenGuard.Violations) drive.Problems.Add("NOT ALLOWED ON THE DESK: " + v);
            }
            return (drive, roles);
        }

        /// <summary>Runs the study again through 5 Run, as it stands.</summary>
        public static WindowDrive RunAgain(StepPartModel part, JsonObject study)
        {
            var drive = new WindowDrive(part, study);
            NoScreenGuard.Install();
            var modal0 = Ui.TestModal; var modeless0 = Ui.TestModeless;
            Ui.TestModal = drive.Modal;
            Ui.TestModeless = f => { drive.modeless.Add(f); OnModeless?.Invoke(f); };
            try
            {
                // This script is registered before OpenStep(5), which brings up 5 Run; the study's
                // run settings are entered again as RunScript reads them.
                drive.Want("5 Run", f => Titled(f, "Run"), drive.RunScript);
                Drive.Steps.Add("steps bar: 5 Run");
                SoloWindows.OpenStep(5, part, null, null);
                drive.Mark("5 Run: run sent again");
            }
            catch (Exception x) { drive.Problems.Add(x is DriveFailed or CadShape.NotInStepPart or ShownWithoutScreen ? x.Message : x.ToString()); }
            finally
            {
                Ui.TestModal = modal0; Ui.TestModeless = modeless0;
                foreach (var f in drive.modeless) { try { if (!f.IsDisposed) f.Dispose(); } catch { } }
                foreach (var v in NoScreenGuard.Violations) drive.Problems.Add("NOT ALLOWED ON THE DESK: " + v);
                var missing = drive.expect.Where(x => !x.Done).Select(x => x.Name).ToList();
                if (missing.Count > 0 && drive.Problems.Count == 0)
                    drive.Problems.Add("Windows the script waited for did not come: " + string.Join(", ", missing));
            }
            return drive;
        }

        // The up direction, through its row in the study tree.
        private void UpRow()
        {
            // The row is the first one whose label contains "up direction", found
            // case-insensitively.
            var row = Row("up direction");
            Drive.Steps.Add($"tree: double-click \"{row.Label}\" ({row.Key})");
            SoloWindows.OpenRow(row.Key, part, null, null);
            var w = Window<BoundaryWindow>();
            Drive.Open(w);
            Drive.RaiseShown(w);
            Seen.Add($"[{Drive.Title(w)}] {string.Join(" | ", Drive.Texts(w))}");
            // up defaults to the part's current axis, so a missing key picks what the part already
            // has.
            var up = Str(study["up"], part.UpAxis);
            // The Up list is recognised by its "+Y" item.
            Drive.Pick(Drive.Find<ComboBox>(w, c => c.Items.Cast<object>().Any(i => c.GetItemText(i) == "+Y"), "the Up list"), up);
            Drive.Click(Drive.FindText<Button>(w, "OK"));
            Mark("2 Boundaries: up " + up);
        }

        // 4 Mesh: a named fineness is a button, any other is set on the cells slider; then mesh only, or mesh and run.
        private void Mesh()
        {
            // fineness comes from run.fineness and is "Standard" when missing.
            var fineness = Str(study["run"]?["fineness"], "Standard");
            var w = (MeshWindow)SoloWindows.OpenMesh(part, null, null);
            Drive.Open(w);
            Drive.RaiseShown(w);
            Seen.Add($"[{Drive.Title(w)}] {string.Join(" | ", Drive.Texts(w))}");
            // The three named finenesses are buttons; any other name goes to the slider.
            if (fineness is "Draft" or "Standard" or "Fine")
                Drive.Click(Drive.FindText<Button>(w, fineness));
            else
            {
                var slider = Drive.Find<TrackBar>(w, x => true, "the cells slider");
                var siblings = slider.Parent.Controls.Cast<Control>().ToList();
                // The slider's reading is the first Label after it in its parent's Controls order.
                // Drive.Slide gets a function that reads that label's text before " · " and the
                // target level from SoloRunName.Level.
                var label = siblings.Skip(siblings.IndexOf(slider) + 1).OfType<Label>().First();
                Drive.Slide(slider, () => BeforeSeparator(label.Text), SoloRunName.Level(fineness));
            }
            Seen.Add($"[{Drive.Title(w)}, {fineness}] {string.Join(" | ", Drive.Texts(w))}");
            var transient = study["run"]?["transient"] is JsonValue tv && tv.TryGetValue(out bool isTransient) && isTransient;
            // RunMode "mesh" wins even for a transient study. Either "run" or a transient study
            // meshes and runs. Anything else, null included, meshes only and answers the "kept"
            // window with OK.
            if (RunMode == "mesh")
                Drive.Click(Drive.FindText<Button>(w, "Generate mesh"));
            else if (transient || RunMode == "run")
            {
                // Both scripts accept a title containing "Run". RunScript takes the first such
                // window, and Press("OK") takes the second, which is awaited only when SendJobs is
                // false.
                Want("5 Run", f => Titled(f, "Run"), RunScript);
                if (!SoloWindows.SendJobs)
                    Want("5 Run: kept", f => Titled(f, "Run"), Press("OK"));
                Drive.Click(Drive.FindText<Button>(w, "Mesh and run"));
            }
            else
            {
                Want("Generate mesh: kept", f => Titled(f, "generate mesh"), Press("OK"));
                Drive.Click(Drive.FindText<Button>(w, "Generate mesh"));
            }
            Mark("4 Mesh: " + fineness);
        }

        // The part of a line before its " · ".
        internal static string BeforeSeparator(string s)
        {
            // A null line is treated as empty, so the result is "".
            s ??= "";
            var a = s.IndexOf(" · ", StringComparison.Ordinal);
            // The search is ordinal: "abc · def" gives "abc", and a line with no separator comes
            // back whole.
            return a >= 0 ? s.Substring(0, a) : s;
        }
    }
}
