using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// The assumptions about a run that are decided BEFORE the calculation, from the facts of the job
/// alone: the fluid and its properties, mixing with inlets at other temperatures, the flow model
/// chosen, radiation, transience, bodies calculated standing still while carrying a flow, a draft
/// mesh, numerics, a reused old mesh, turbulence guessed at an open boundary, and the boundary-condition
/// assumptions of the flow itself (boundary.backflow_temperature, boundary.turbulence_default).
/// </summary>
public static class AssumptionsBefore
{
    /// <summary>Members of <paramref name="names"/> that spin the flow: their given name says so.</summary>
    public static List<string> TurningNames(IEnumerable<string> names)
    {
        return [.. names.Where(Study.TurningName)];
    }

    /// <summary>
    /// The part bodies the run actually calculates: for one study of an enclosed space, the imported
    /// solids less the fluid, so the outline solid drawn to write the inlet and the outlets is not
    /// carried along standing still as if it were a part. Every other flow keeps <c>st.Solids</c>.
    /// </summary>
    public static List<SurfaceBody> StandingStill(Study st)
    {
        // Outside one enclosed-space study with a document, this returns the study's own Solids
        // list, not a copy.
        if (st.Type != FlowType.Internal || st.Doc is null)
        {
            return st.Solids;
        }

        // Porous bodies and ignored bodies are dropped too, not just the fluid.
        return [.. Study.Bodies(st.Doc).Where(b =>
            b != st.Fluid && Study.RoleOf(b) != BodyRole.Porous && Study.RoleOf(b) != BodyRole.Excluded)];
    }

    private static string N(double x, string f = "0.##")
    {
        // Invariant culture keeps '.' as the decimal point in every locale. "0.##" drops trailing
        // zeros, so 3.10 shows as "3.1".
        return x.ToString(f, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The Reynolds number rounded to two significant figures.
    /// </summary>
    public static string Re(double re)
    {
        // Zero, negative, NaN and infinite values all give "0", because Log10 of them cannot give
        // a scale.
        if (!(re > 0) || double.IsNaN(re) || double.IsInfinity(re))
        {
            return "0";
        }

        // The scale is one power of ten below the leading digit, so two significant figures
        // remain. For 23456, Log10 gives 4.37 and mag is 1000, so 23.456 rounds to 23 and the
        // result is 23,000. Math.Round rounds halves to even, so 125 becomes 120, not 130.
        double mag = Math.Pow(10, Math.Floor(Math.Log10(re)) - 1);
        return Fmt.F(Math.Round(re / mag) * mag, "N0");
    }

    private static string Names(IList<string> n)
    {
        // Up to three names are quoted, and the rest are counted: five names give "'a', 'b', 'c'
        // and 2 more".
        return string.Join(", ", n.Take(3).Select(x => "'" + x + "'"))
               + (n.Count > 3 ? $" and {n.Count - 3} more" : "");
    }

    /// <summary>The ids of every entry this class can emit.</summary>
    public static readonly string[] Ids =
    [
        // material.*
        "material.custom_mixing", "material.custom_newtonian", "material.library_fluid",
        "material.solid_guessed",
        // boundary.*
        "boundary.outside_emissivity", "boundary.outlets_one_way", "boundary.backflow_temperature",
        "boundary.turbulence_default",
        // model.*
        "model.turbulence_auto", "model.sst_instead", "model.radiation_rays",
        "model.body_stands_still", "model.steady_mean",
        // mesh.*    numerics.*
        "mesh.draft", "mesh.reused", "numerics.schemes"
    ];

    // Whether a body exchanges heat with the room: by its tag, or by a face marked so with no emissivity of its own.
    private static bool ToRoom(SurfaceBody s, BodyTag t)
    {
        // A null tag skips the tag test and leaves only the faces to decide.
        if (t?.Outside == "room" || t?.Outside == "h")
        {
            return true;
        }

        return Roles.Faces(s).Any(f =>
        {
            Roles.Tag r = Roles.Read(f);
            // A face with an emissivity of its own above zero does not count.
            return r is not null && (r.Kind == "heat_room" || r.Kind == "heat_h") && r.Emis <= 0;
        });
    }

    // Body-tag readers are injected so the pure calls are CAD-free; runtime callers pass Store.ReadBody.

    /// <summary>
    /// Every assumption this study makes before it is calculated, derived from the added facts of the
    /// job. Entries are emitted already in the registry order.
    /// </summary>
    public static AssumptionList Of(PartDocument doc)
    {
        return Of(Study.Analyse(doc), Store.ReadSim(doc) ?? new SimSettings(),
            SoloMemory.Level(doc), SafeMeshState(doc, SoloMemory.Level(doc)), b => Store.ReadBody(b));
    }

    private static (string, long) SafeMeshState(PartDocument doc, string level)
    {
        // Any failure reading the current mesh counts as no mesh ("none", 0 cells), so the
        // mesh.reused entry is not emitted.
        try
        {
            (_, long cells, string md) = Steps.CurrentMesh(doc, level);
            return (md, cells);
        }
        catch
        {
            return ("none", 0L);
        }
    }

    /// <summary>Test seam: all inputs injected so no PartDocument / CAD is touched.</summary>
    public static AssumptionList Of(Study st, SimSettings sim, string level,
        (string state, long cells) mesh, Func<SurfaceBody, BodyTag> tagOf)
    {
        B b = new();
        FlowSettings fl = st.Flow ?? new FlowSettings();
        (string Medium, double Rho, double Nu, double TempC) fluid;
        try
        {
            // If the job's fluid cannot be resolved, the values typed in the flow settings are
            // used instead.
            fluid = Job.Fluid(st);
        }
        catch
        {
            fluid = (fl.Medium, fl.Rho, fl.Nu, fl.TempC);
        }

        // Only the first word of the medium is compared, ignoring case. A null medium is treated
        // as empty, so it is not Custom.
        bool custom = string.Equals((fluid.Medium ?? "").Split(' ')[0], "Custom", StringComparison.OrdinalIgnoreCase);
        // A fluid of the library is chosen, not assumed, so the Custom-fluid entries below do not apply to it.
        SoloLibrary.Fluid lib = SoloLibrary.FromMedium(fluid.Medium);
        if (lib is not null)
        {
            custom = false;
        }

        // fn names the fluid in the radiation text: the library name, "fluid" for a Custom fluid,
        // else the medium's first word in lower case.
        string fn = lib is not null ? lib.Name
            : custom ? "fluid" : (fluid.Medium ?? "fluid").Split(' ')[0].ToLowerInvariant();
        bool heat = Turb.ConductsHeat(st);

        // fluid
        if (custom && st.Inlets.Any(p => { double ti = p.TempC ?? fluid.TempC; return Math.Abs(ti - fluid.TempC) > 1e-9; }) && !fl.HeatOn)
        {
            // This entry needs all three: a Custom fluid, an inlet whose temperature differs from
            // the fluid's by more than 1e-9, and heat switched off.
            b.Add("material.custom_mixing", "check", "For the mixing of the inlets' temperatures " +
                "we used air's ratio of viscosity to heat diffusion (Prandtl number 0.71) for your " +
                "Custom fluid.", "Prandtl number of the Custom fluid", "0.71", null, "default", null, "open:fluid_flow");
        }

        if (custom)
        {
            b.Add("material.custom_newtonian", "info", "Your Custom fluid has one viscosity (" +
                fluid.Nu.ToString("0.###e+0", System.Globalization.CultureInfo.InvariantCulture) + " m²/s) at every flow speed. For a fluid that thins or thickens " +
                "with shear (paint, blood, slurry) the pressure drop will differ.", "viscosity of the Custom fluid",
                fluid.Nu.ToString("0.###e+0", System.Globalization.CultureInfo.InvariantCulture), "m²/s", "typed", null, "open:fluid_flow");
        }

        if (lib is not null)
        {
            string src = (lib.Source ?? "").Trim();
            // In US units the °C value is shown as °F with °C in brackets: 20 °C shows as 68 °F
            // (20 °C).
            string st2 = st.US ? Fmt.Sig4(fluid.TempC * 1.8 + 32) + " °F (" + Fmt.Sig4(fluid.TempC) + " °C)" : Fmt.Sig4(fluid.TempC) + " °C";
            // A full stop is added after the source only when it does not already end in '.', '!'
            // or '?'.
            string txt = lib.Name + ": density and viscosity from the fluid library at " + st2 + ", held constant"
                + " in the run." + (src.Length > 0 ? " Source: " + src + (src.EndsWith(".") || src.EndsWith("!") || src.EndsWith("?") ? "" : ".") : "");
            b.Add("material.library_fluid", "info", txt, "viscosity of " + lib.Name,
                fluid.Nu.ToString("0.###e+0", System.Globalization.CultureInfo.InvariantCulture), "m²/s", "picked", null, null);
        }

        // heat in the bodies
        if (heat)
        {
            // A body with no tag, or a tag with an empty material, counts as guessed.
            var guessed = st.Solids.Select(s => (s, tag: tagOf(s)))
                .Where(x => string.IsNullOrEmpty(x.tag?.Material))
                .Select(x => (x.s, mat: Materials.For(x.tag, x.s).Item1)).ToList();
            if (guessed.Count > 0)
            {
                Materials.Mat first = guessed[0].mat;
                List<string> names = [.. guessed.Select(x => x.s.Name)];
                // The note about the others appears only when the guessed materials differ. The
                // sentence names the first body's material.
                string also = guessed.All(x => x.mat.Name == first.Name) ? "" : " (the others by their names)";
                b.Add("material.solid_guessed", "may_change", $"No material was chosen for {Names(names)}: we " +
                    $"calculated {(names.Count == 1 ? "it" : "them")} as {first.Name}, {N(first.K, "0.#")} W/m·K{also}. Pick {(names.Count == 1 ? "its" : "their")} " +
                    $"material in 2 Boundaries if it is something else.", "material of " + names[0],
                    first.Name, null, "default", names, "open:boundaries");
            }

            // This needs no positive emissivity on the tag (missing counts as 0) and heat exchange
            // with the room.
            var rad = st.Solids.Select(s => (s, tag: tagOf(s)))
                .Where(x => !((x.tag?.Emis ?? 0) > 0) && ToRoom(x.s, x.tag))
                .Select(x =>
                {
                    (Materials.Mat m, bool sug) = Materials.For(x.tag, x.s);
                    return (s: x.s, rm: m, rsug: sug);
                }).ToList();
            if (rad.Count > 0)
            {
                (SurfaceBody _, Materials.Mat rm, bool rsug) = rad[0];
                List<string> names = [.. rad.Select(x => x.s.Name)];
                // The Custom reason is given only when every listed body's material is Custom.
                string why = rm.Name == "Custom" && rad.All(x => x.rm.Name == "Custom")
                    ? "assumed because a Custom material has none of its own"
                    : $"from {(names.Count == 1 ? "its" : "the first one's")} {(rsug ? "suggested " : "")}material ({rm.Name})";
                b.Add("boundary.outside_emissivity", "check", $"{Names(names)} radiate{(names.Count == 1 ? "s" : "")} to the room with emissivity {N(rm.Emis, "0.00")}, " +
                    $"{why}. Type your own value if the surface is painted or anodised.",
                    "emissivity of " + names[0], N(rm.Emis, "0.00"), null, "default", names, "open:boundaries");
            }
        }

        // outlets
        var outs = st.Outlets.ToList();
        // This entry needs heat and gravity both on and at least one outlet. Outlets with empty
        // labels are left out of the list.
        if (fl.HeatOn && fl.Gravity && outs.Count > 0)
        {
            b.Add("boundary.outlets_one_way", "info", $"The {(outs.Count == 1 ? "outlet" : outs.Count + " outlets")} let{(outs.Count == 1 ? "s" : "")} fluid out only. If room " +
                $"air would be drawn back in through an outlet in reality, model that opening as open to the room.",
                "outlets", "out only", null, "default", outs.Select(p => p.Label).Where(x => !string.IsNullOrEmpty(x)), "open:boundaries");
        }

        // temperature of fluid coming back in
        if (fl.HeatOn && fl.RoomC is double room && Math.Abs(room - fluid.TempC) > 1e-9)
        {
            // Emitted only when a room temperature is set and differs from the fluid temperature
            // by more than 1e-9.
            b.Add("boundary.backflow_temperature", "info", $"Fluid coming back in through an outlet enters at {N(fluid.TempC, "0.#")} °C, while the openings " +
                $"exchange radiation with a room at {N(room, "0.#")} °C.", "temperature of fluid coming back in", N(fluid.TempC, "0.#"),
                "°C", "derived", null, "open:fluid_flow");
        }

        // inlet turbulence
        List<Study.Port> own = [.. st.Inlets.Where(p => p.Faces.Count > 0 && Roles.Read(p.Faces[0])?.TurbOwn == true)];
        // An inlet with no faces cannot carry its own turbulence, so it counts as plain.
        List<Study.Port> plain = [.. st.Inlets.Where(p => !own.Contains(p))];
        // The inlet turbulence default is reported only for enclosed-space flows.
        if (plain.Count > 0 && st.Type == FlowType.Internal)
        {
            (double tu, double ln, _) = Turb.InletDefault(st);
            string len = Units.Show3(Q.SmallLength, ln, st.US);
            // tu is a fraction shown in percent: 0.05 shows as "5".
            b.Add("boundary.turbulence_default", "info", $"Turbulence of the incoming flow: {N(tu * 100, "0.#")} %, " +
                $"length {len} (our default). Type your own values at the inlet if you know them.",
                "inlet turbulence", N(tu * 100, "0.#"), "%", "default",
                plain.Select(p => p.Label).Where(x => !string.IsNullOrEmpty(x)), "open:boundaries");
        }

        // flow model
        string pick = Turb.Key(sim.Turbulence);
        string eff = Turb.Resolve(sim.Turbulence, st);
        // The auto entry and the SST entry exclude each other. SST is reported only when heat is
        // on and the chosen model is not already SST.
        if (pick == "auto")
        {
            (string at, _, bool breakdown) = Turb.Suggest(st);
            (double rea, double rel, string relWhat) = Turb.Reynolds(st);
            string rels = Units.Show3(Q.SmallLength, rel, st.US);
            // "the " is put in front of relWhat unless it already starts with it.
            string rows = string.IsNullOrEmpty(relWhat) ? "a length of " + rels
                : (relWhat.StartsWith("the ") ? relWhat : "the " + relWhat) + " (" + rels + ")";
            // When the Reynolds number lies in the transition range, the entry's weight rises from
            // info to check.
            string tail = breakdown ? " That is in the range where the flow changes from laminar to turbulent: choose the model yourself in 3 Fluid & flow if you know which it is." : "";
            b.Add("model.turbulence_auto", breakdown ? "check" : "info", $"Flow model chosen by us: {Turb.Name(at)}, " +
                $"from a Reynolds number of {Re(rea)} on {rows}." + tail,
                "flow model", Turb.Name(at), null, "derived", null, "open:fluid_flow");
        }
        else if (heat && eff == "sst" && pick != "sst")
        {
            b.Add("model.sst_instead", "check", "The flow is calculated with the k-ω SST model, not " + Turb.Name(pick) +
                " as the study asks: with bodies that conduct heat we use this model.", "flow model", Turb.Name("sst"), null, "derived", null, "open:fluid_flow");
        }

        // radiation
        if (fl.Radiation)
        {
            b.Add("model.radiation_rays", "info", "Radiation is followed along 48 directions and the " + fn + " is taken as transparent. " +
                "A small hot part seen from far away may be off by several percent.", "radiation directions", "48",
                null, "default", null, null);
        }

        // bodies standing still
        var still = TurningNames(StandingStill(st).Select(s => s.Name));
        // Only standing bodies whose names mark them as turning are reported.
        if (still.Count > 0)
        {
            b.Add("model.body_stands_still", "check", $"{Names(still)} {(still.Count == 1 ? "is" : "are")} calculated standing still. If {(still.Count == 1 ? "it turns" : "they turn")} " +
                $"in reality, the flow {(still.Count == 1 ? "it drives" : "they drive")} is missing: replace {(still.Count == 1 ? "it" : "them")} by a fan with its curve.",
                "motion of " + still[0], "standing still", null, "derived", still, "open:boundaries");
        }

        // steady or transient
        if (!sim.Transient && eff != "laminar")
        {
            // Skipped for transient runs and when the flow resolves to laminar.
            b.Add("model.steady_mean", "info", "Steady calculation: mean values. Vortex shedding, peaks and fluctuating " +
                "loads are not in this result.", "calculation in time", "steady", null, "picked", null, "open:run");
        }

        // mesh and numerics
        if (string.Equals(level, "Draft", StringComparison.OrdinalIgnoreCase))
        {
            b.Add("mesh.draft", "check", SoloFreeCells.DraftAdvice, "mesh level", "Draft", null, "picked", null, "open:mesh");
        }

        // Reuse is claimed only for a mesh in state "ok" with at least one cell.
        if (mesh.state == "ok" && mesh.cells > 0)
        {
            b.Add("mesh.reused", "info", "The finished mesh of " + Fmt.F(mesh.cells, "N0") +
                " cells is reused for this run.", "mesh", mesh.cells.ToString(System.Globalization.CultureInfo.InvariantCulture), "cells", "derived", null, "open:mesh");
        }

        // Laminar flow has no turbulence schemes to report.
        if (eff != "laminar")
        {
            b.Add("numerics.schemes", "info", "Turbulence" + (fl.HeatOn && fl.Gravity ? " and the heat carried by the " +
                "buoyant flow are" : " is") + " calculated with first-order schemes, which smear sharp gradients slightly.",
                "schemes for turbulence", "first order", null, "default", null, null);
        }

        return b.Done();
    }

    /// <summary>
    /// The check lines of a run: the text of every entry of the first weight rank, and one sentence
    /// naming the entries of the second rank worth checking (their What, else their id), or null when
    /// there are none.
    /// </summary>
    public static (List<string> lines, string plus) RunCheckLines(AssumptionList a)
    {
        // Rank 0 entries are listed in full. Rank 1 entries are only named, by What, or by Id when
        // What is null.
        List<string> lines = [.. a.Entries.Where(e => e.WeightRank == 0).Select(e => e.Text)];
        List<Assumption> checks = [.. a.Entries.Where(e => e.WeightRank == 1)];
        string plus = checks.Count > 0
            ? $"We also assume {(checks.Count == 1 ? "one thing" : checks.Count + " things")} worth checking: {string.Join("; ", checks.Select(e => e.What ?? e.Id))}."
            : null;
        return (lines, plus);
    }

    private sealed class B
    {
        private readonly List<Assumption> list = [];

        public void Add(string id, string weight, string text, string what, string isv, string unit,
            string source, IEnumerable<string> @where = null, string action = null)
        {
            list.Add(new Assumption
            {
                Id = id,
                Category = id[..id.IndexOf('.')],
                Weight = weight,
                Text = text, What = what, Is = isv, Unit = unit, Source = source, When = "before",
                Where = [.. @where ?? []],
                Action = action,
                Index = list.Count
            });
        }

        public AssumptionList Done()
        {
            return new AssumptionList { Version = 1, Entries = Assumptions.OrderByRegistry(list) };
        }
    }
}
