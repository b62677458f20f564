/*
 * Builds a read-only summary of where heat enters and leaves an internal-flow study, and stores
 * per-pair contact settings as text. Contacts are kept as ";"-separated records of "|"-separated
 * fields in invariant culture, and are read and written as a pair. Touching measures pairs of
 * solid bodies whose boxes overlap and caches the result per document and body list. Build goes
 * through inlets, outlets, heat-tagged boundary rows and body tags, adding up watts in and a W/K
 * total of what can leave. It then adds coloured checks, and each line points back at its boundary
 * row through RowOf.
 */
using System.Globalization;
using Sol = Calsavel.CadShape;

namespace Calsavel;

/// <summary>The heat setup overview: what goes in, what goes out, and checks on both. Reads the model only; it changes nothing.</summary>
public static class HeatSetup
{
    /// <summary>
    /// Invariant culture makes written contact numbers read back the same on any locale.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>The job stored by "Heat: contact" on a pair of bodies (kind r | paste | pad | metal | perfect; mm belongs to pad).</summary>
    public sealed class Contact
    {
        public string A, B;
        public string Kind = "perfect";
        /// <summary>
        /// These defaults only hold for contacts built in code, because ReadContacts sets R, Mm and
        /// K from the text and uses 0 for any field that is missing. For a pad, RNow turns mm into
        /// m, divides by k and scales m² to cm². For example, 1 mm at k 3 gives 0.001/3×10000 ≈
        /// 3.33 K·cm²/W, and a pad with Mm or K at 0 gives 0.
        /// </summary>
        public double R, Mm = 1, K = 3;

        /// <summary>The contact resistance for the kind, in K·cm²/W.</summary>
        public double RNow => Kind switch
        {
            "paste" => 0.2,
            "metal" => 1.5,
            "pad" => Mm > 0 && K > 0 ? Mm / 1000 / K * 10000 : 0,
            "r" => R,
            _ => 0,
        };

        /// <summary>
        /// Any kind not listed reads as perfect contact, which matches the 0 that RNow gives for
        /// it.
        /// </summary>
        public string Text => Kind switch
        {
            "paste" => "Thermal paste · 0.2 K·cm²/W",
            "metal" => "Dry metal on metal · 1.5 K·cm²/W",
            "pad" => $"Thermal pad {Fmt.SigN(Mm, 3)} mm, k {Fmt.SigN(K, 3)} W/m·K · {Fmt.SigN(RNow, 3)} K·cm²/W",
            "r" => "Resistance " + Fmt.SigN(R, 3) + " K·cm²/W",
            _ => "Perfect contact",
        };
    }

    /// <summary>
    /// A null setting or an empty string gives an empty list.
    /// </summary>
    public static List<Contact> ReadContacts(FlowSettings f)
    {
        var l = new List<Contact>();
        foreach (var part in (f?.Contacts ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Records with fewer than three fields are dropped. D gives 0 for a number that is
            // missing or won't parse.
            var p = part.Split('|');
            double D(int i) => p.Length > i && double.TryParse(p[i], NumberStyles.Float, C, out var v) ? v : 0;
            if (p.Length >= 3)
                l.Add(new Contact { A = p[0], B = p[1], Kind = p[2], R = D(3), Mm = D(4), K = D(5) });
        }
        return l;
    }

    /// <summary>
    /// The "R" format writes each number so that ReadContacts parses back the same double.
    /// </summary>
    public static string WriteContacts(IEnumerable<Contact> l) =>
        string.Join(";", l.Select(c => string.Join("|",
            c.A, c.B, c.Kind, c.R.ToString("R", C), c.Mm.ToString("R", C), c.K.ToString("R", C))));

    /// <summary>The job's contact between two bodies (either order), or null.</summary>
    public static Contact Find(List<Contact> l, string a, string b) =>
        l.FirstOrDefault(c => (c.A == a && c.B == b) || (c.A == b && c.B == a));

    /// <summary>Cached per document and body list so repeated checks do not measure again.</summary>
    static readonly Dictionary<string, List<(string, string)>> touchCache = new();

    /// <summary>The pairs of solid bodies whose surfaces touch, measured for each pair whose boxes overlap. Cached per document.</summary>
    public static List<(string, string)> Touching(Study st)
    {
        var r = new List<(string, string)>();
        try
        {
            var bodies = st.Solids.ToList();
            if (bodies.Count < 2) return r;
            // The key depends on the document hash and on the body names in order, so renaming or
            // reordering bodies measures again.
            var key = Steps.Hash(st.Doc) + "|" + string.Join(",", bodies.Select(b => b.Name));
            // A cache hit returns the stored list itself, not a copy.
            if (touchCache.TryGetValue(key, out var hit)) return hit;
            var m = ((Sol.Application)st.Doc.Parent).MeasureTools;
            for (int i = 0; i < bodies.Count; i++)
                for (int j = i + 1; j < bodies.Count; j++)
                {
                    // The boxes must overlap within 0.01 on every axis before the slower distance
                    // measurement runs.
                    var A = bodies[i].RangeBox; var B = bodies[j].RangeBox;
                    if (A.MinPoint.X > B.MaxPoint.X + 0.01 || B.MinPoint.X > A.MaxPoint.X + 0.01
                        || A.MinPoint.Y > B.MaxPoint.Y + 0.01 || B.MinPoint.Y > A.MaxPoint.Y + 0.01
                        || A.MinPoint.Z > B.MaxPoint.Z + 0.01 || B.MinPoint.Z > A.MaxPoint.Z + 0.01) continue;
                    double dist;
                    // A failed measurement counts as distance 0, so that pair is listed as
                    // touching.
                    try { dist = m.GetMinimumDistance(bodies[i], bodies[j]); } catch { dist = 0; }
                    if (dist <= 0.001) r.Add((bodies[i].Name, bodies[j].Name));
                }
            // Once more than 20 entries are stored, the whole cache is emptied rather than
            // trimmed.
            if (touchCache.Count > 20) touchCache.Clear();
            touchCache[key] = r;
        }
        catch { }
        // If anything throws, the pairs found so far are returned and nothing is cached.
        return r;
    }

    /// <summary>The model's up direction in Inventor terms (+Y/-Z/+X...), from the display settings' up direction.</summary>
    public static string InventorUp(Sol.PartDocument doc)
    {
        try
        {
            var u = doc.DisplaySettings.GroundPlaneSettings.UpDirection;
            var v = new[] { u.X, u.Y, u.Z };
            // This picks the axis with the largest absolute component, and ties go to the lower
            // index. For example, (0, −0.9, 0.1) gives index 1 and a negative sign, so "-Y".
            int i = Enumerable.Range(0, 3).OrderByDescending(i => Math.Abs(v[i])).First();
            return (v[i] < 0 ? "-" : "+") + "XYZ"[i];
        }
        catch { return "+Z"; }
    }

    static double Area(IEnumerable<Sol.Face> fs) => fs.Sum(Geometry.AreaM2);

    static double AreaOf(Sol.SurfaceBody b)
    {
        // Any failure gives 0, which drops that body's outside faces from the W/K total.
        try { return b.Faces.Cast<Sol.Face>().Sum(Geometry.AreaM2); } catch { return 0; }
    }

    public sealed class Line
    {
        public string Text;
        /// <summary>The boundary row to point at when this line is clicked.</summary>
        public string RowKey;
        /// <summary>
        /// Marks lines that describe heat coming in.
        /// </summary>
        public bool In;
        /// <summary>A line that asks for a change rather than naming a way the heat leaves.</summary>
        public bool Hint;
    }

    public sealed class Overview
    {
        /// <summary>How many faces or bodies go to the room air without a temperature of their own.</summary>
        public int RoomUsers;
        /// <summary>
        /// Watts in: power rows, flux times face area, and power made inside bodies.
        /// </summary>
        public double PowerW;
        /// <summary>The row that "add a way for the heat to leave" points at: the first insulated body's row, or the first body's row.</summary>
        public string AddWayOutKey;
        public List<Line> In = new(), Out = new();
        /// <summary>Plain-English remarks with their status (green, amber or red).</summary>
        public List<(string Text, string Status)> Checks = new();
    }

    /// <summary>The heat going in and out of an internal-flow study, with checks on it.</summary>
    public static Overview Build(Sol.PartDocument doc, Study st)
    {
        var ov = new Overview();
        var fl = st.Flow;
        // An external study or one without flow settings gets an empty overview, with no lines and
        // no checks.
        if (fl == null || st.Type != FlowType.Internal) return ov;
        bool us = st.US;
        string T(double c) => Units.Show(Q.Temperature, c, us);
        // Without a room temperature, the fluid's temperature (fourth tuple item) stands in for
        // it.
        var roomC = fl.RoomC ?? Job.Fluid(st).Item4;
        bool hasTemp = false;
        bool hasSink = false;
        bool still = StillAir.Is(st), noOutlet = StillAir.Box(st);
        // The boundary rows, so each line can point at its row.
        List<BRow> rows;
        // If the rows can't be built, the lines still appear but their RowKey stays null.
        try { rows = BoundaryModel.Build(doc, st, null); } catch { rows = new(); }

        foreach (var p in st.Inlets)
        {
            hasTemp = true;
            // In still air, an inlet with total pressure near 0 is shown as open to the room. The
            // room temperature is mentioned only when it differs from the inlet's by more than
            // 0.05.
            ov.In.Add(new Line { In = true, Text = still && p.TotalPa is { } tp && Math.Abs(tp) < 1e-9
                ? $"Open to the room ({p.Faces.Count} side{(p.Faces.Count == 1 ? "" : "s")}): air comes in at {T(p.TempC ?? Job.Fluid(st).Item4)}"
                  + (p.TempC is null ? ", the fluid's temperature" : "")
                  + (Math.Abs(roomC - (p.TempC ?? Job.Fluid(st).Item4)) > 0.05 ? $" (the room air's {T(roomC)} is used for radiation and for faces given to the room air)" : "")
                : (p.Label ?? p.Patch).Split(" (")[0] + ": the fluid comes in at " + T(p.TempC ?? Job.Fluid(st).Item4),
                RowKey = RowOf(rows, p.Faces) });
        }

        // Heat the flow carries off joins the heat going out.
        double qIn = 0;
        try
        {
            var (rhoIn, qK, muIn, _) = Job.Fluid(st);
            double cpIn = Medium.Base(rhoIn) == "Water" ? 4180.0 : 1006.0;
            // qIn is the W/K the through-flow carries: the summed speed×area times qK times cp,
            // with cp 4180 for a water base and 1006 otherwise. It is 0 in still air or when
            // SoloLibrary matches the medium.
            qIn = still || SoloLibrary.FromMedium(rhoIn) != null ? 0
                : st.Inlets.Sum(p => p.Speed * p.AreaM2) * qK * cpIn;
        }
        catch { }
        foreach (var p in st.Outlets)
        {
            hasSink = true;
            // Only the first outlet shows the flow's figure, as watts per 10 K. For example, qIn 2
            // W/K reads "~20 W per 10 K".
            ov.Out.Add(new Line { Text = (p.Label ?? p.Patch).Split(" (")[0] + ": " + (still ? "the warm air rises and leaves here" : "the flow carries it out") + (qIn > 0 && p == st.Outlets.First() ? " (~" + Fmt.SigN(qIn * 10, 2) + " W per 10 K the fluid warms)" : ""), RowKey = RowOf(rows, p.Faces) });
        }

        // resistI adds up conductances in W/K, starting from what the flow carries.
        double resistI = qIn;
        foreach (var it in rows)
        {
            var t = it.Tag;
            // Skips rows that are not heat tags or that have no faces.
            if (t == null || !t.IsHeat || it.Faces.Count == 0) continue;
            string name = it.Indent > 0 && it.Body != null ? it.Body.Name + " · " + it.Label : it.Label;
            double m2 = Area(it.Faces);
            switch (t.Kind)
            {
                case "heat_power": ov.In.Add(new Line { In = true, Text = name + ": " + Fmt.SigN(t.Value, 3) + " W", RowKey = it.Key }); ov.PowerW += t.Value; break;
                case "heat_flux": ov.In.Add(new Line { In = true, Text = $"{name}: {Fmt.SigN(t.Value, 3)} W/m² (= {Fmt.SigN(t.Value * m2, 3)} W)", RowKey = it.Key }); ov.PowerW += t.Value * m2; break;
                // A held temperature is counted as a stiff 100 W/m²·K, the still room air below as
                // 6 W/m²·K, and a given h as its own value.
                case "heat_temp": hasTemp = true; hasSink = true; ov.Out.Add(new Line { Text = name + ": held at " + T(t.Value) + " (takes or gives heat)", RowKey = it.Key }); resistI += 100 * m2; break;
                case "heat_room": hasSink = true; if (t.TaC is null) ov.RoomUsers++;
                    hasTemp = true; ov.Out.Add(new Line { Text = name + ": to the still room air at " + T(t.TaC ?? roomC), RowKey = it.Key }); resistI += 6 * m2; break;
                case "heat_h": hasSink = true; hasTemp = true; if (t.TaC is null) ov.RoomUsers++;
                    ov.Out.Add(new Line { Text = $"{name}: {HeatCards.Title(t).ToLowerInvariant()}, h {Fmt.SigN(t.Value, 3)} W/m²·K to {T(t.TaC ?? roomC)}", RowKey = it.Key }); resistI += t.Value * m2; break;
            }
        }

        // Body power and body outside settings only count when conduction is on.
        if (fl.Conduction)
            foreach (var sb in st.Solids)
            {
                var bt = Store.ReadBody(sb) ?? new BodyTag();
                string bk = "body:" + sb.Name;
                if (bt.PowerW > 0) { ov.In.Add(new Line { In = true, Text = sb.Name + ": makes " + Fmt.SigN(bt.PowerW, 3) + " W inside", RowKey = bk }); ov.PowerW += bt.PowerW; }
                if (bt.Outside is "room" or "h")
                {
                    hasTemp = true; hasSink = true; if (bt.OutsideTaC is null) ov.RoomUsers++;
                    string how = bt.Outside == "room" ? "the still room air" : HeatCards.Title("heat_h", bt.OutsidePreset).ToLowerInvariant() + ", h " + Fmt.SigN(bt.OutsideH, 3) + " W/m²·K,";
                    ov.Out.Add(new Line { Text = $"{sb.Name} · all other faces: to {how} at {T(bt.OutsideTaC ?? roomC)}", RowKey = bk });
                    // Half the body's total area is counted. For example, 0.01 m² to the room
                    // gives 6×0.01×0.5 = 0.03 W/K.
                    resistI += (bt.Outside == "room" ? 6 : bt.OutsideH) * AreaOf(sb) * 0.5;
                }
                else if (!noOutlet && !sb.Faces.Cast<Sol.Face>().All(f => BoundaryModel.Wetted(st).Contains(BoundaryModel.Key(f))))
                    ov.Out.Add(new Line { Hint = true, Text = sb.Name + " · all other faces: insulated, so no heat leaves there (change it)", RowKey = bk });
            }

        // Points at the first hint's row, or else at the first solid body's row.
        if (fl.Conduction) ov.AddWayOutKey = ov.Out.FirstOrDefault(l => l.Hint)?.RowKey ?? st.Solids.Select(b => "body:" + b.Name).FirstOrDefault();
        // The sun adds a line in but no watts to PowerW.
        if (fl.SunOn) ov.In.Add(new Line { In = true, Text = "The sun: " + Fmt.SigN(fl.SunG, 3) + " W/m² on the faces given to the room", RowKey = null });

        if (!hasTemp) ov.Checks.Add(("No temperature is set anywhere: give an inlet, a face held at a temperature, or a face to the room air. Without one the temperatures have no anchor.", "red"));
        else ov.Checks.Add(("A temperature is set: " + (st.Inlets.Any() ? "the inlets'" : "on the faces to the surroundings") + ".", "green"));

        // A way out is needed when power goes in, or when a line in is not an inlet (sun, power,
        // flux), or when the inlets come in at more than one temperature.
        bool needsWayOut = ov.PowerW > 0 || ov.In.Any(l => !l.Text.Contains("comes in"))
            || st.Inlets.Select(p => p.TempC ?? Job.Fluid(st).Item4).Distinct().Count() > 1;
        // With no sink and nothing that needs one, no way-out check is added at all.
        if (!hasSink && needsWayOut)
            ov.Checks.Add(("The heat has no way out: add an outlet, or give faces to the room air, a breeze, a liquid or a temperature.", "red"));
        else if (hasSink)
            ov.Checks.Add(("The heat can leave: " + string.Join(", ", new[] { st.Outlets.Any() ? "through the outlets" : null, ov.Out.Any(l => l.RowKey != null && !l.Hint && !st.Outlets.Any(p => RowOf(rows, p.Faces) == l.RowKey)) ? "through faces to the surroundings" : null }.Where(x => x != null)) + ".", "green"));

        // In still air, a hand estimate of how far the part sits above the room, stated before the run.
        if (still && ov.PowerW > 0)
        {
            var se = StillAir.Estimate(st, ov.PowerW);
            if (se != null && se.DeltaK > 0)
            {
                // A temperature difference converts with the factor 1.8 only, and area converts to
                // in² or cm².
                string rise = us ? Fmt.SigN(se.DeltaK * 1.8, 2) + " °F" : Fmt.SigN(se.DeltaK, 2) + " K";
                string hws = "natural convection ~" + Fmt.SigN(se.HConv, 2) + " W/m²·K"
                    + (se.HRad > 0 ? " and radiation ~" + Fmt.SigN(se.HRad, 2) + " W/m²·K" : se.Radiation ? "" : " (radiation is off: in still air it often carries a third to a half of the heat)")
                    + " over " + (us ? Fmt.SigN(se.AreaM2 * 1550.0031, 3) + " in²" : Fmt.SigN(se.AreaM2 * 1e4, 3) + " cm²") + " of surface";
                // The limit is compared as a rise over the room. A NaN difference falls through to
                // the green line.
                if (fl.LimitC is double lim && (lim - roomC) is var dd && !double.IsNaN(dd) && se.DeltaK > dd)
                    ov.Checks.Add(($"{Fmt.SigN(ov.PowerW, 3)} W in still air: expect the part roughly {rise} above the room ({hws}), over your limit of {T(fl.LimitC.Value)}. More surface (fins), a darker finish or a fan would help, unless that is what you want to find out. A hand estimate; the run gives the answer.", "amber"));
                else
                    ov.Checks.Add(($"{Fmt.SigN(ov.PowerW, 3)} W in still air: expect the part roughly {rise} above the room ({hws}). A hand estimate; the run gives the answer.", "green"));
                // After a still-air estimate, the resistance view below is skipped.
                return ov;
            }
        }
        // The resistance view: the heat entering over what it can leave gives how far the fluid must rise to carry it off.
        if (ov.PowerW > 0 && resistI > 0)
        {
            // The rise is watts in over W/K out. For example, 10 W over 0.5 W/K is about 20 K,
            // then compared with the limit minus the room temperature.
            double k = ov.PowerW / resistI;
            if (fl.LimitC is double lim2 && (lim2 - roomC) is var d2 && !double.IsNaN(d2) && k > d2)
                ov.Checks.Add(($"{Fmt.SigN(ov.PowerW, 3)} W in, but what can leave takes only ~{Fmt.SigN(resistI, 2)} W per kelvin: about {Fmt.SigN(k, 2)} K above the room, over your limit of {T(fl.LimitC.Value)}. Give it more ways out (a fan, more area) or less power, unless that is what you want to find out.", "amber"));
            else ov.Checks.Add(($"{Fmt.SigN(ov.PowerW, 3)} W in: what can leave takes ~{Fmt.SigN(resistI, 2)} W per kelvin, so the fluid and the outside warm by roughly {Fmt.SigN(k, 2)} K; the hottest place is warmer (the run gives it).", "green"));
        }
        return ov;
    }

    static string? RowOf(List<BRow> rows, List<Sol.Face> faces)
    {
        if (faces == null || faces.Count == 0) return null;
        int k = faces[0].TransientKey;
        // Only the first face's TransientKey is matched, and body rows are passed over. No match
        // gives null.
        return rows.FirstOrDefault(r => r.Faces.Any(f => f.TransientKey == k) && r.Kind != "body")?.Key;
    }
}
