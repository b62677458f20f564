/*
 * Builds the program's side of setting up a study by talking to the AI. Describe turns the part
 * into a JSON-ready description of its bodies and faces, and the JSON plan that comes back is read
 * only through the tolerant S, N, B and A helpers. Problems lists what makes a plan impossible
 * before anything changes, Values lists what it would set in the units the run uses, and Apply
 * turns it into a new study through the host's API and stored tags. Face numbers are 1-based
 * positions in a body's face list in the description, the plan, the checks and OtherOpenings
 * alike. Open and Consent guard the single window and the user's agreement.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Calsavel.CadShape;

namespace Calsavel
{
    // AI study: set the flow up by talking to the AI. The conversation itself —
    //   the window, the memory, the API call, the consent page, the JSON plan, the "checking
    //   yourself" turns, the "what does this word mean" questions — is SoloAi's (reused when
    //   called for the second time, not copied). This file only knows about this
    //   program: what a part's description is, what a plan applies to, which questions the
    //   program can answer about itself, and the consent of AI study.
    public static class AiStudy
    {
        /// <summary>
        /// The one AI study window opened so far; it is kept after the window closes, so Current,
        /// not this field, tells whether it is still usable.
        /// </summary>
        static AiStudyWindow current;

        /// <summary>
        /// Shown by Consent as the question to agree to, only while the user has not yet said yes
        /// in the settings.
        /// </summary>
        public const string ConsentText =
            "AI study sends to the Calsavel service, and from there to the AI " +
            "(Claude by Anthropic):\n\n" +
            "•  what you type in this window;\n" +
            "•  a description of the part: its file name, the names of its bodies, their " +
            "materials, colours (with the names of their appearances) and sizes, and for " +
            "every face its number, kind, area, place and direction;\n" +
            "•  the study as Calsavel shows it: its tree and what its checks say;\n" +
            "•  after the run, the run's result numbers (its summary), so that your question " +
            "is answered from them.\n\n" +
            "The CAD file itself and pictures of the part are not sent.\n\n" +
            "With the AI on, Calsavel also checks every run with it: once as the run starts, " +
            "and again when its result opens in 6 Post-processing. For these checks it sends " +
            "the study as the tree shows it (the names in it, such as the study, its bodies " +
            "and boundaries, and their settings), the units, Calsavel's own check notes and " +
            "the run's result numbers. No CAD geometry and no pictures are sent for the " +
            "checks. You can switch the checks off in Settings › AI Checks.\n\n" +
            "Without this, AI study cannot work; everything else in Calsavel works as before.";

        // Test hook: the exact answer returned instead of asking the AI. Empty in a real run.
        public static string TestFake;

        // ---- the part's description, sent with the question ---------------------------------
        static string Colours(SurfaceBody b)
        {
            try
            {
                // The colour dump is split on " | " and cut to the first 8 entries; with 11
                // entries the text ends in " | and 3 more". Any failure makes the body's colours
                // null rather than stopping the description.
                string[] dump = PartColours.Dump(new[] { b }).Split(new[] { " | " }, System.StringSplitOptions.None);
                return string.Join(" | ", dump.Take(8)) + (dump.Length > 8 ? $" | and {dump.Length - 8} more" : "");
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds an anonymous object tree for serialising: the file name, whether assemblies
        /// exist, the guessed up axis, the study text and one entry per body other than the air
        /// box. Each failing step leaves its field null or zero instead of failing the whole
        /// description.
        /// </summary>
        public static object Describe(PartDocument doc)
        {
            // Converts a length in cm to mm, rounded to 2 places: 1.23456 cm gives 12.35.
            double R(double cm) => System.Math.Round(cm * 10, 2);
            // A length in cm kept in cm, rounded to 3 places, for the sizes labelled _cm.
            double Cm(double cm) => System.Math.Round(cm, 3);
            var bodies = new List<object>();
            foreach (SurfaceBody b in Study.Bodies(doc))
            {
                // The air box is left out here and in Problems, OtherOpenings and Apply, so the AI
                // only sees, and can only name, the part's own bodies.
                if (AirBox.IsOurs(b)) continue;
                var faces = new List<(double Ar, object O)>();
                // The counter moves on before the try, so a face that throws is skipped without
                // shifting the numbers of the faces after it; n stays the face's 1-based place in
                // b.Faces, the same number Problems and OtherOpenings use.
                int fi = 0;
                foreach (Face f in b.Faces)
                {
                    fi++;
                    try
                    {
                        double ar = f.Evaluator.Area * 100;            // cm² -> mm²
                        Box bx = f.Evaluator.RangeBox;
                        // The face's place is the centre of its bounding box, in mm.
                        double[] place = { R((bx.MinPoint.X + bx.MaxPoint.X) / 2), R((bx.MinPoint.Y + bx.MaxPoint.Y) / 2), R((bx.MinPoint.Z + bx.MaxPoint.Z) / 2) };
                        string type = f.SurfaceType.ToString();
                        // kPlaneSurface becomes "Plane": the leading "k" and the word "Surface"
                        // are dropped.
                        if (type.StartsWith("k")) type = type.Substring(1);
                        type = type.Replace("Surface", "");
                        double[] normal = null;
                        // A normal is given only for planar faces, taken at the face's own point
                        // and rounded to 3 places; other kinds send null.
                        if (f.SurfaceType == SurfaceTypeEnum.kPlaneSurface)
                        {
                            var pt = f.PointOnFace; double[] pp = { pt.X, pt.Y, pt.Z }; double[] n = new double[3];
                            f.Evaluator.GetNormalAtPoint(ref pp, ref n);
                            normal = new[] { System.Math.Round(n[0], 3), System.Math.Round(n[1], 3), System.Math.Round(n[2], 3) };
                        }
                        Roles.Tag tg = Roles.Read(f);
                        // Areas under 10 mm² keep 2 decimals, larger ones are rounded to whole
                        // mm², so 3.14159 gives 3.14 and 1234.6 gives 1235.
                        faces.Add((ar, new { n = fi, kind = type, area = System.Math.Round(ar, ar < 10 ? 2 : 0),
                            place, normal, role = tg != null ? tg.Role.ToString() : (string)null }));
                    }
                    catch { }
                }
                int total = faces.Count;
                // Past 120 faces only the 120 largest by area are sent, and faces_total still
                // tells the real count, so with 300 faces the AI sees 120 and knows of 300.
                var shown = faces.Count > 120 ? faces.OrderByDescending(x => x.Ar).Take(120).ToList() : faces;
                Box rb = b.RangeBox;
                BodyTag bt = Store.ReadBody(b);
                string mat = null;
                // The material stored in the body's tag wins; only when it is empty is the body's
                // own material looked up.
                try { mat = string.IsNullOrEmpty(bt?.Material) ? Materials.InventorName(b) : bt.Material; } catch { }
                // ---- the volume, the colours ----------------------------------------------------
                double volL = 0;
                try { volL = GeoCache.Volume(b) * 1000.0; } catch { }              // m³ -> l
                string col = Colours(b);
                bodies.Add(new
                {
                    name = b.Name, material = mat,
                    volume_l = System.Math.Round(volL, 0),
                    colours = col,
                    size_cm = new[] { Cm(rb.MinPoint.X), Cm(rb.MinPoint.Y), Cm(rb.MinPoint.Z) },
                    to_cm = new[] { Cm(rb.MaxPoint.X), Cm(rb.MaxPoint.Y), Cm(rb.MaxPoint.Z) },
                    faces_total = total,
                    faces = shown.Select(x => x.O).ToList()
                });
            }
            string up = null;
            try { up = SoloAi.UpGuess(doc); } catch { }
            // A document with no full file name gives an empty name, and then the display name is
            // sent instead.
            string file = System.IO.Path.GetFileName(doc.FullFileName ?? "");
            // The study text comes from a delegate that may be unset; then an empty string is
            // sent.
            return new { file = file != null && file.Length > 0 ? file : doc.DisplayName,
                assemblies = Assemblies.Of(doc) != null, up, bodies, study = Finder.StudyText?.Invoke() ?? "" };
        }

        // ---- plan checking: what makes the setup impossible, before it changes anything -----
        public static List<(string Level, string Text)> Checklist(JsonElement plan)
        {
            var r = new List<(string, string)>();
            // A plan that is not an object, or has no checklist array, yields an empty list. A
            // missing level becomes "orange" and a missing text becomes empty.
            if (plan.ValueKind == JsonValueKind.Object && plan.TryGetProperty("checklist", out JsonElement cl)
                && cl.ValueKind == JsonValueKind.Array)
                foreach (JsonElement it in cl.EnumerateArray())
                    r.Add((S(it, "level") ?? "orange", S(it, "text") ?? ""));
            return r;
        }

        /// <summary>
        /// The four readers never throw on a plan of the wrong shape: a missing key or a value of
        /// the wrong JSON kind gives null, the default d, false or an empty list. B is true only
        /// for a JSON true, so "true" as a string reads as false.
        /// </summary>
        internal static string S(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        internal static double N(JsonElement e, string k, double d = 0) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : d;
        internal static bool B(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.True;
        internal static IEnumerable<JsonElement> A(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToList() : new List<JsonElement>();

        /// <summary>
        /// Lists every reason the plan cannot be applied, as sentences for the user; an empty list
        /// means Apply may go ahead. Only an unknown type stops early, as the other checks depend
        /// on it.
        /// </summary>
        public static List<string> Problems(PartDocument doc, JsonElement p)
        {
            var pr = new List<string>();
            string type = S(p, "type");
            if (type != "inside" && type != "still_air" && type != "wind") { pr.Add("The plan has no study type yet."); return pr; }
            if (type == "wind")
            {
                // The negated comparison also rejects a missing speed, which reads as 0.
                if (!(N(p, "wind_speed") > 0)) pr.Add("The wind needs a speed above 0.");
                string wd = S(p, "wind_dir") ?? "";
                string up = S(p, "up") ?? "";
                // The direction must be exactly a sign and an axis, e.g. "+X"; "X" or "+x" fail.
                if (wd.Length != 2 || "+-".IndexOf(wd[0]) < 0 || "XYZ".IndexOf(wd[1]) < 0)
                    pr.Add("The wind needs a direction (+X, -X, +Y, -Y, +Z or -Z).");
                else
                {
                    // A plan without a two-character up axis falls back to the guess from the
                    // part, as Apply's study setup would otherwise leave the up axis open.
                    if (up.Length != 2) { try { up = SoloAi.UpGuess(doc) ?? ""; } catch { up = ""; } }
                    // Only the axis letter is compared: wind "-Z" with up "+Z" is reported,
                    // because both lie on Z.
                    if (up.Length == 2 && up[1] == wd[1]) pr.Add($"The wind blows along {wd}, which is also the up axis ({up}): the wind blows across \"up\".");
                }
            }
            if (type != "inside" && S(p, "medium") == "Water")
                pr.Add("Wind round a part and a part in still air are in air. For a part in water, model the water as a body and ask for the flow inside it.");
            // Applies only when heat is asked for and the edition has heat: a porous body together
            // with any solid body with power above 0 is refused; Apply likewise switches
            // conduction off when a porous body is present.
            if (type == "inside" && B(p, "heat") && Edition.Heat && A(p, "bodies").Any(x => S(x, "role") == "porous")
                && A(p, "bodies").Any(x => S(x, "role") == "solid" && N(x, "power_w") > 0))
                pr.Add("A porous body cannot be combined with solid bodies that make heat in one study: give the heat to a face, or leave the porous body out.");
            // A porous body is wanted only in a flow inside a part, and needs its own data
            foreach (JsonElement por in A(p, "bodies").Where(x => S(x, "role") == "porous"))
            {
                if (type != "inside") pr.Add($"\"{S(por, "name")}\" is porous: a porous body is set up through AI study in a flow inside a part only.");
                var pts = PorPoints(S(por, "porous_points"));
                double ow = N(por, "porous_open_pct");
                // Either at least one usable data-sheet point or an open area from 5 to 95 % is
                // needed; 3 % with no points is reported, 50 % passes.
                if (pts.Count == 0 && !(ow >= 5 && ow <= 95)) pr.Add($"The porous body \"{S(por, "name")}\" needs its resistance: the pressure drop at a face speed (from its data sheet), or a screen's open area in percent.");
            }
            var bodies = Study.Bodies(doc).Where(b => !AirBox.IsOurs(b)).ToList();
            // Names are matched exactly and case-sensitively against the part's bodies, first
            // match wins.
            SurfaceBody Body(string n) => bodies.FirstOrDefault(b => b.Name == n);
            foreach (JsonElement b in A(p, "bodies")) if (Body(S(b, "name")) == null) pr.Add("The part has no body named \"" + S(b, "name") + "\".");
            if (type == "still_air" && !Edition.Heat) pr.Add("A part cooling in still air needs heat transfer, which is switched off for this test session.");
            if (type == "still_air" && !A(p, "bodies").Any(x => N(x, "power_w") > 0)) pr.Add("No body makes heat: give at least one body a power in W.");
            if (type == "inside")
            {
                string fb = S(p, "fluid_body");
                if (Body(fb) == null) pr.Add(string.IsNullOrEmpty(fb) ? "Flow inside a part needs the fluid modelled as its own body: name the fluid body." : $"The part has no body named \"{fb}\" (the fluid body).");
                // ni counts inlets and no counts every other boundary on a valid face, so a
                // boundary with any role but "inlet", even none, counts as an outlet.
                int ni = 0, no = 0;
                foreach (JsonElement br in A(p, "boundaries"))
                {
                    SurfaceBody bo = Body(S(br, "body")); int fn = (int)N(br, "face");
                    if (bo == null) pr.Add("A boundary is on \"" + S(br, "body") + "\", which is not a body of the part.");
                    else
                    {
                        // A boundary on a real body other than the fluid body is still counted
                        // below, so such a plan gets this message but not "no inlet".
                        if (bo.Name != fb) pr.Add($"The {S(br, "role")} on face {fn} of \"{bo.Name}\" is not on the fluid body \"{fb}\": inlets and outlets are faces of the fluid body.");
                        // Face numbers are 1-based: a body with 6 faces accepts 1 to 6, so 0 or 7
                        // is reported.
                        if (fn < 1 || fn > bo.Faces.Count) pr.Add($"\"{bo.Name}\" has no face {fn} (it has {bo.Faces.Count}).");
                        else if (S(br, "role") == "inlet")
                        {
                            ni++; if (N(br, "value") <= 0) pr.Add($"The inlet on face {fn} of \"{bo.Name}\" needs a speed or a flow rate above 0.");
                            if (S(br, "kind") != "speed" && S(br, "kind") != "flow") pr.Add($"The inlet on face {fn} of \"{bo.Name}\" needs a speed (m/s) or a flow rate (m³/s); an inlet by pressure is set in 2 Boundaries.");
                        }
                        else no++;
                    }
                }
                if (ni == 0) pr.Add("The plan has no inlet.");
                if (no == 0) pr.Add("The plan has no outlet.");
                // Boundaries are keyed "body#face"; two entries on face 3 of "Fluid" report
                // "Fluid#3".
                var steps = A(p, "boundaries").GroupBy(x => S(x, "body") + "#" + ((int)N(x, "face"))).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                if (steps.Count > 0) pr.Add("A face is used for two boundaries: " + string.Join(", ", steps) + ".");
            }
            return pr;
        }

        // "150:2000; 600:12000" -> [(150, 2000), (600, 12000)], at most the first two pairs. Empty
        //   when the string has no usable pair.
        public static List<(double Speed, double Pa)> PorPoints(string s)
        {
            var r = new List<(double, double)>();
            // Each pair is "speed:pressure" read with the invariant culture, so "1,5" is not a
            // number; pairs where either value is not above 0 are dropped.
            foreach (string part in (s ?? "").Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] q = part.Split(':');
                if (q.Length == 2 && double.TryParse(q[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double us)
                    && double.TryParse(q[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double pu) && us > 0 && pu > 0)
                    r.Add((us, pu));
            }
            return r.Take(2).ToList();
        }

        // ---- applying ------------------------------------------------------------------------
        public static List<Face> OtherOpenings(PartDocument doc, JsonElement p)
        {
            // Faces the plan itself names are kept, keyed "body#face" with the same 1-based
            // numbering as the description.
            var keep = new HashSet<string>(A(p, "boundaries").Select(x => S(x, "body") + "#" + ((int)N(x, "face"))));
            var found = new List<Face>();
            foreach (SurfaceBody b in Study.Bodies(doc).Where(x => !AirBox.IsOurs(x)))
            {
                int fi = 0;
                foreach (Face f in b.Faces)
                {
                    fi++;
                    Roles.Tag t = Roles.Read(f);
                    // Only faces tagged as inlet or outlet are returned, on any body but the air
                    // box, so the caller can clear openings left from other studies.
                    if (t != null && (t.Role == Role.Inlet || t.Role == Role.Outlet) && !keep.Contains(b.Name + "#" + fi)) found.Add(f);
                }
            }
            return found;
        }

        /// <summary>
        /// Makes a new study from a plan that Problems has accepted and reports the API's own
        /// check. Each AiTx step runs after the study has been made, as the steps read and rewrite
        /// its stored flow settings, air box and tags; Ok is true only when the report starts with
        /// "OK".
        /// </summary>
        public static (bool Ok, string Report) Apply(SoloAi.Host s, PartDocument doc, JsonElement p)
        {
            var api = s.Api;
            string type = S(p, "type");
            // Still air always asks for heat, whatever the plan says, but neither type gets heat
            // when the edition has none.
            bool heat = (B(p, "heat") || type == "still_air") && Edition.Heat;
            string name = (S(p, "name") ?? "").Trim(); if (name.Length == 0) name = "AI study";
            var taken = new HashSet<string>(Studies.All(doc).Select(x => x.Name), System.StringComparer.OrdinalIgnoreCase);
            // Names are compared ignoring case: with "AI study" and "AI study 2" taken the new
            // study becomes "AI study 3".
            if (taken.Contains(name)) { int k = 2; while (taken.Contains($"{name} {k}")) k++; name = $"{name} {k}"; }
            var bodies = Study.Bodies(doc).Where(b => !AirBox.IsOurs(b)).ToList();
            var excluded = A(p, "bodies").Where(x => S(x, "role") == "excluded").Select(x => S(x, "name")).ToList();
            if (type == "still_air" || type == "wind")
            {
                // An empty up axis is passed as null rather than as an empty string.
                string up = S(p, "up"); if (string.IsNullOrEmpty(up)) up = null;
                if (type == "wind")
                {
                    api.NewStudyAirWind(name, B(p, "ground"), up, S(p, "wind_dir"));
                    // the wind's speed, on the flow and on the air box's inlet sides
                    double ws = N(p, "wind_speed");
                    s.AiTx(doc, "AI study: the wind", () =>
                    {
                        FlowSettings fs = Store.ReadFlow(doc);
                        // The speed goes both into the flow settings and onto every air-box side
                        // tagged as an inlet, which keeps both places at the same value.
                        if (fs != null) { fs.WindSpeed = ws; Store.WriteFlow(doc, fs); }
                        foreach (SurfaceBody box in MyBoxes(doc))
                            foreach (var side in AirBox.Sides(box))
                            {
                                Face f = side.Item2;
                                Roles.Tag t = Roles.Read(f);
                                if (t != null && t.Role == Role.Inlet) { t.Value = ws; t.Kind = "speed"; Roles.Write(f, t); }
                            }
                    });
                }
                else api.NewStudyStill(name, B(p, "ground"), up);
                // "the room stays calm": openings of other studies left out of this one
                s.AiTx(doc, "AI study: openings of other studies", () => { foreach (Face f in OtherOpenings(doc, p)) Roles.Clear(f); });
                // A body that has no tag yet gets a new one, so each excluded body ends up marked
                // as left out.
                if (excluded.Count > 0) s.AiTx(doc, "AI study: bodies left out", () =>
                    { foreach (SurfaceBody b in bodies.Where(b2 => excluded.Contains(b2.Name))) { BodyTag bt = Store.ReadBody(b) ?? new BodyTag(); bt.Role = BodyRole.Excluded; Store.WriteBody(b, bt); } });
                // A temperature the medium has no properties for, or a missing one, falls back to
                // 20 °C.
                double tc = N(p, "fluid_temp_c", 20);
                if (!Medium.Props("Air", tc).HasValue) tc = 20;
                s.AiTx(doc, "AI study: the room's air", () =>
                {
                    // Without stored flow settings this step writes nothing; 101325 Pa is standard
                    // atmospheric pressure.
                    FlowSettings fs = Store.ReadFlow(doc); if (fs == null) return;
                    (string nm, double rho, double nu) = Medium.Named("Air", tc);
                    fs.Medium = nm; fs.Rho = rho; fs.Nu = nu; fs.TempC = tc; fs.MediumSet = true; fs.PressurePa = 101325;
                    Store.WriteFlow(doc, fs);
                    foreach (SurfaceBody box in MyBoxes(doc))
                    {
                        BodyTag bt = Store.ReadBody(box);
                        // The air box's own tag gets the same medium, density, viscosity and
                        // temperature as the flow, but only when it already has a tag.
                        if (bt != null) { bt.Medium = fs.Medium; bt.Rho = fs.Rho; bt.Nu = fs.Nu; bt.TempC = tc; Store.WriteBody(box, bt); }
                    }
                });
                // Still air only; a wind study gets no heat setup here.
                if (type == "still_air") api.HeatSetup(true, true, B(p, "radiation"), N(p, "limit_c"));
            }
            else
            {
                string fb = S(p, "fluid_body");
                // Excluded names are passed joined by commas, e.g. "Lid,Screw".
                api.NewStudy11(name, "inside", fb, string.Join(",", excluded));
                // the fluid, named in the plan; give it its temperature and tag the openings
                string medName = S(p, "medium") == "Water" ? "Water" : "Air";
                double tc = N(p, "fluid_temp_c", 20);
                if (!Medium.Props(medName, tc).HasValue) tc = 20;
                s.AiTx(doc, "AI study: the fluid", () =>
                {
                    // Unlike still air, a missing setting is created here as an internal flow so
                    // the fluid is always written.
                    FlowSettings fs = Store.ReadFlow(doc) ?? new FlowSettings { Type = FlowType.Internal };
                    (string nm, double rho, double nu) = Medium.Named(medName, tc);
                    fs.Medium = nm; fs.Rho = rho; fs.Nu = nu; fs.TempC = tc; fs.MediumSet = true; fs.PressurePa = 101325;
                    Store.WriteFlow(doc, fs);
                    SurfaceBody fluidBody = bodies.FirstOrDefault(b => b.Name == fb);
                    if (fluidBody != null)
                    {
                        BodyTag bt = Store.ReadBody(fluidBody);
                        if (bt != null) { bt.Medium = fs.Medium; bt.Rho = fs.Rho; bt.Nu = fs.Nu; bt.TempC = tc; Store.WriteBody(fluidBody, bt); }
                    }
                    // Openings from other studies are cleared inside the same step, before the
                    // plan's own boundaries are tagged below.
                    foreach (Face f in OtherOpenings(doc, p)) Roles.Clear(f);
                });
                foreach (JsonElement br in A(p, "boundaries"))
                {
                    string bn = S(br, "body"); int fn = (int)N(br, "face");
                    if (S(br, "role") == "inlet")
                    {
                        // Any kind other than "flow", including a missing one, is tagged as a
                        // speed.
                        api.TagKind(bn, fn, "Inlet", S(br, "kind") == "flow" ? "flow" : "speed", N(br, "value"));
                        // -999 marks a missing inlet temperature; a temperature is set only when
                        // heat is on and the value is above -273, so a missing one leaves the face
                        // as it is.
                        double tin = N(br, "temp_c", -999);
                        if (heat && tin > -273) api.SetFaceTemp(bn, fn, tin);
                    }
                    else api.TagKind(bn, fn, "Outlet", null, 0);
                }
                if (heat)
                { api.HeatSetup(true, false, B(p, "radiation"), N(p, "limit_c")); bool anyPor = A(p, "bodies").Any(x => S(x, "role") == "porous"); api.ConductionSetup(bodies.Any(b => b.Name != fb && !excluded.Contains(b.Name)) && !anyPor); }
                foreach (JsonElement pb in A(p, "bodies").Where(x => S(x, "role") == "porous"))
                {
                    var pts = PorPoints(S(pb, "porous_points"));
                    // With data-sheet points the first one, and a second when given, are passed,
                    // zeros standing for a missing second point; otherwise a screen's open area
                    // goes in as a fraction, 50 % giving 0.5.
                    if (pts.Count > 0) api.BodyPorous(S(pb, "name"), "datasheet", pts[0].Speed, pts[0].Pa, pts.Count > 1 ? pts[1].Speed : 0, pts.Count > 1 ? pts[1].Pa : 0, 0.40);
                    else api.BodyPorous(S(pb, "name"), "screen", 1, 0, 0, 0, N(pb, "porous_open_pct") / 100);
                }
            }
            // bodies: material, power
            if (heat && type != "wind")
            {
                // Only bodies the plan calls solid carry material and power; every other body in
                // the loop below gets an empty material and 0 W.
                var byName = A(p, "bodies").Where(x => S(x, "role") == "solid").ToDictionary(x => S(x, "name") ?? "", x => x);
                string fluid = type == "inside" ? S(p, "fluid_body") : null;
                var porousNames = new HashSet<string>(A(p, "bodies").Where(x => S(x, "role") == "porous").Select(x => S(x, "name")));
                // The fluid body, the excluded bodies and the porous bodies are not set up as
                // heat-making solids.
                foreach (SurfaceBody b in bodies.Where(b => b.Name != fluid && !excluded.Contains(b.Name) && !porousNames.Contains(b.Name)))
                {
                    string mat = ""; double pw = 0;
                    if (byName.TryGetValue(b.Name, out JsonElement body))
                    {
                        // A material that Materials.Find does not know is sent as empty. Values
                        // describes this case as the body keeping its material as it is in
                        // Calsavel.
                        mat = S(body, "material") ?? ""; if (Materials.Find(mat) == null) mat = "";
                        // A negative power is sent as 0.
                        pw = System.Math.Max(0, N(body, "power_w"));
                    }
                    api.BodySet(b.Name, mat, pw, 0, 0, 0);
                }
            }
            // the mesh: the level the plan asks for
            s.AiTx(doc, "AI study: the mesh", () => Store.WriteMeshLevel(doc, SoloAiLevel.Used(doc, p)));
            // The confirm step runs last, after every tag and setting above, so the check report
            // covers the whole study.
            api.ConfirmAll();
            string report = api.CheckReport();
            return (report.StartsWith("OK"), report);
        }

        // the study's air box as a list; empty when there is none
        static List<SurfaceBody> MyBoxes(PartDocument doc)
        {
            // Any failure while finding the air box also gives an empty list, so callers just loop
            // over nothing.
            try { SurfaceBody box = AirBox.Of(Study.Analyse(doc)); return box == null ? new List<SurfaceBody>() : new List<SurfaceBody> { box }; }
            catch { return new List<SurfaceBody>(); }
        }

        // ---- the run meter: what the plan applies to, in the really used units -----------
        // one line per number/setting the plan applies to, in the units the run will really use
        public static List<string> Values(PartDocument doc, JsonElement p)
        {
            bool us = Units.US(doc);
            // Temperatures are shown in °F for US units: 20 °C shows as 68 °F.
            string T(double c) => us ? Fmt.F(c * 1.8 + 32, "0.#") + " °F" : Fmt.F(c, "0.#") + " °C";
            var v = new List<string>();
            string type = S(p, "type");
            if (type == "inside")
            {
                foreach (JsonElement br in A(p, "boundaries"))
                {
                    string where = $"face {(int)N(br, "face")} of \"{S(br, "body")}\"";
                    if (S(br, "role") == "inlet")
                        v.Add("Inlet on " + where + ": " + (S(br, "kind") == "flow"
                            ? Fmt.Sig4(N(br, "value") * 60000) + " l/min (" + Fmt.Sig4(N(br, "value")) + " m³/s)"
                            : Units.Show(Q.Speed, N(br, "value"), us))
                            + (B(p, "heat") && N(br, "temp_c", -999) > -273 ? ", coming in at " + T(N(br, "temp_c")) : ""));
                    else v.Add("Outlet on " + where + ": open to the surroundings (0 Pa)");
                }
                // Missing fluid temperature shows as 20, the same default Apply uses; any medium
                // but "Water" shows as air, as Apply treats it.
                v.Add($"Fluid: {(S(p, "medium") == "Water" ? "water" : "air")} at {T(N(p, "fluid_temp_c", 20))}, the body \"{S(p, "fluid_body")}\"");
            }
            else
            {
                v.Add("Air at " + T(N(p, "fluid_temp_c", 20)) + (type == "wind" ? ", wind " + Units.Show(Q.WindSpeed, N(p, "wind_speed"), us) + " towards " + S(p, "wind_dir") : ", still") + (B(p, "ground") ? "; the part stands on the floor" : "; the part free in the air"));
            }
            foreach (JsonElement b in A(p, "bodies"))
            {
                string nm = S(b, "name"); string role = S(b, "role");
                if (role == "porous")
                {
                    var pts = PorPoints(S(b, "porous_points"));
                    v.Add("\"" + nm + "\": porous, " + (pts.Count > 0
                        ? string.Join(" and ", pts.Select(q => Fmt.Sig4(q.Pa) + " Pa at " + Fmt.Sig4(q.Speed) + " m/s"))
                        : "a screen " + Fmt.F(N(b, "porous_open_pct"), "0.#") + " % open"));
                }
                else if (role == "excluded") { v.Add("\"" + nm + "\": left out"); }
                else if (role == "solid" && type != "wind" && (B(p, "heat") || type == "still_air"))
                    v.Add($"\"{nm}\": {Fmt.Sig4(System.Math.Max(0, N(b, "power_w")))} W" + (Materials.Find(S(b, "material") ?? "") != null ? ", " + S(b, "material") : ", its material as it is in Calsavel"));
            }
            // The heat line follows Apply's rule: on for still air or when asked, never for wind;
            // a limit shows only when above 0.
            if ((B(p, "heat") || type == "still_air") && type != "wind")
                v.Add("Heat: on" + (B(p, "radiation") ? ", with radiation" : ", without radiation") + (N(p, "limit_c") > 0 ? ", limit " + T(N(p, "limit_c")) : ", no limit given"));
            return v;
        }

        // ---- how fine the mesh is: Draft, Fine or Standard -----------------------------------
        public static string Fineness(JsonElement p)
        {
            string v = S(p, "fineness");
            // The match is case-sensitive, so "fine" or a missing value gives "Standard".
            return v == "Draft" || v == "Fine" ? v : "Standard";
        }

        /// <summary>
        /// A window that has been closed counts as no window, so a new one can be opened.
        /// </summary>
        public static AiStudyWindow Current { get { return current != null && !current.Gone ? current : null; } }

        public static void Open(SoloAi.Host s, PartDocument doc)
        {
            // A second Open brings the existing window to the front instead of making another one.
            if (Current != null) { Current.Front(); return; }
            if (!Consent()) return;
            current = new AiStudyWindow(s, doc);
            current.ShowWindow();
        }

        static bool Consent()
        {
            // Checks in order: free downloads pass without asking, an AI switched off in the
            // settings refuses with a notice, an earlier agreement passes, and only then is the
            // consent text shown.
            if (SoloPlan.IsFree) return true;                // no AI in the free downloads
            UserSettings us = UserSettings.Load();
            if (us.AiHelp == "no")
            { Ui.Notice("AI study", "The AI is switched off in Settings. Tick \"CFD Tutor answers your questions\" there to use AI study.", false, null); return false; }
            if (us.AiStudy == "yes") return true;
            if (!Ui.Choice("AI study", ConsentText, "Agree and go on", "Not now")) return false;
            // Agreeing is saved to the user settings, so the question is asked once; "Not now"
            // saves nothing and it is asked again next time.
            us.AiStudy = "yes"; SoloAiConsent.Yes(us); us.Save();
            return true;
        }
    }
}
