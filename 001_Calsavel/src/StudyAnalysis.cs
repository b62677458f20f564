using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>Checks that a part can be simulated and collects what it holds:
/// the bodies and their roles, the inlets and outlets, the force groups
/// and every issue found (1 Calsavel.md).</summary>
public sealed class Study
{
    /// <summary>
    /// One finding. Its faces are highlighted, and unless Blocking is false it stops the run (see
    /// Ok).
    /// </summary>
    public sealed class Issue
    {
        public string Message;
        public List<Face> Faces = new();
        public bool Blocking = true;
    }
    public List<SurfaceBody> Solids = new();
    public List<SurfaceBody> Porous = new();
    public List<SurfaceBody> Excluded = new();
    public List<SurfaceBody> Refine = new();
    public List<Issue> Issues = new();
    public SurfaceBody Fluid;
    public bool US;
    public Dictionary<Face, string> OuterSide = new();
    public double InletVelocity;
    public double[] InletDir;
    public double OutletPressure;
    public string GroundSide;
    public Terrain GroundTerrain;
    public bool WindProfile;
    public double ProfileZref;
    public double ProfileVb0;
    public FlowType Type = FlowType.ExternalAuto;
    public bool TypeDetected;
    /// <summary>
    /// A sign and an axis letter, for example "+Z".
    /// </summary>
    public string UpAxis = "+Z";
    public string UpSource = "default";
    public FlowSettings Flow;
    /// <summary>A solid body that surrounds the others while no body is
    /// marked as fluid.</summary>
    public SurfaceBody Encloser;

    /// <summary>The openings tagged by the old mechanism: body, rim edge
    /// and tag.</summary>
    public List<(SurfaceBody Body, Edge Edge, Roles.Tag Tag)> Openings = new();

    /// <summary>Every inlet and outlet: one opening or the faces hand-picked
    /// on the fluid body.</summary>
    public sealed class Port
    {
        public string Patch;
        public string Label;
        public Role Role;
        public double Speed;
        public double PressurePa;
        public double AreaM2;
        public double[] Dir;         // inlet flow direction: air enters the region along it
        public string Side;          // the air-box side it sits on (xmin … zmax)
        public double[] Centre;
        public List<Face> Faces = new();
        public List<(double FlowM3S, double Pa)> FanCurve;  // fan curve: flow and pressure rise
        public double? TotalPa;      // inlet set by its total pressure (Pa)
        public bool FanLinear;       // the curve is a straight line
        public double? TempC;        // °C on the face; null = the fluid's own
        public int Opening = -1;     // Openings index
        /// <summary>
        /// Used by PatchOf to find a face's port.
        /// </summary>
        public HashSet<int> Keys = new(); // the transient keys of this port's faces
        // a part port's value: "speed" (m/s), "flow" (m³/s) or "pressure" (Pa).
        public string ValueKind;
        public double Value;
    }
    public List<Port> Ports = new();
    public List<Port> PartPorts = new();

    /// <summary>A force group: part faces whose forces are reported
    /// together (2 Calsavel.md).</summary>
    public sealed class ForceGroup
    {
        public string Id, Name, Patch;
        public List<Face> Faces = new();
        public HashSet<int> Keys = new();
        public double AreaM2;
    }
    public List<ForceGroup> ForceGroups = new();

    /// <summary>The patch of the inlet or outlet that holds the face, or null.</summary>
    public string PatchOf(Face f)
    {
        var key = f.TransientKey;
        // The first port whose keys hold the face's transient key.
        return Ports.FirstOrDefault(p => p.Keys.Contains(key))?.Patch;
    }

    public IEnumerable<Port> Inlets => Ports.Where(p => p.Role == Role.Inlet);
    public IEnumerable<Port> Outlets => Ports.Where(p => p.Role == Role.Outlet);

    /// <summary>True when no issue blocks the run.</summary>
    public bool Ok => !Issues.Any(i => i.Blocking);

    /// <summary>The role a face has when nothing is set: an outer side of
    /// the air box slips, everything else is a wall.</summary>
    public Role DefaultFor(Face f) =>
        Type != FlowType.ExternalBox || f == null || !OuterSide.ContainsKey(f) ? Role.Wall : Role.SlipSymmetry;

    /// <summary>How many outer faces of the air box have no role set.</summary>
    public int UnsetOuter => Type != FlowType.ExternalBox ? 0 : OuterSide.Keys.Count(f => Roles.Read(f) == null);

    private void CheckPorous()
    {
        if (Porous.Count == 0) return;
        if (!Edition.Porous)
        {
            foreach (var b in Porous)
                Add(b.Name + " is set as a porous body, which this edition doesn't simulate: set its Role to Solid body or Shall be excluded from study (1 Geometry).", blocking: true);
            return;
        }
        if (Type != FlowType.Internal)
        {
            Add("Porous parts work with the flow inside a part (a modelled fluid body) for now: in 1 Geometry pick the fluid body, or make the porous body a solid or exclude it.", blocking: true);
            return;
        }
        if (Flow?.HeatOn == true && Flow.Conduction)
            Add("Porous parts cannot be combined with heat through the solid parts. In 3 Fluid & flow choose 'With heat sources' (faces), or make the porous body a solid.", blocking: true);
        foreach (var b in Porous)
        {
            // A body without a stored tag reads as the default tag.
            var bt = Store.ReadBody(b) ?? new BodyTag();
            // An honeycomb passes along its axis whatever the body's shape;
            // a thin body gives the sideways direction along its thin side.
            if (bt.PorMode != "honeycomb" && (bt.PorDir ?? "thin") == "thin"
                && !PorousAxis.ThinClear(b))
                Add(b.Name + " is porous and has no clear thin side (" + PorousAxis.SizeText(b, US)
                    + "), so Calsavel cannot tell which way the flow passes it: in 2 Boundaries open its row and choose 'along one axis only' (with the axis) or 'the same in every direction'.",
                    blocking: true);
            if (!PorousLaw.Given(bt))
                Add(b.Name + " is porous, but its resistance is not given: in 2 Boundaries give its pressure drop at a face velocity (from its datasheet), its open area (a perforated plate, a screen), or its cell density (a honeycomb).",
                    blocking: true);
        }
    }

    /// <summary>A body's Calsavel role (1 Calsavel.md).</summary>
    public static BodyRole RoleOf(SurfaceBody b) =>
        Store.ReadBody(b)?.Role ?? BodyRole.Solid;

    public static List<SurfaceBody> Bodies(PartDocument doc) =>
        doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().ToList();

    /// <summary>What the study is (1 Calsavel.md): one fluid body makes it a
    /// flow inside a part, unless it surrounds the other bodies or stands
    /// alone as a hollow box, which makes it an air box around the part;
    /// openings tagged the old way mean a flow inside a part; otherwise
    /// the region is built around the part.</summary>
    public static FlowType Detect(PartDocument doc)
    {
        var bodies = Bodies(doc).Where(b => RoleOf(b) is not (BodyRole.Excluded or BodyRole.Porous)).ToList();
        var marked = bodies.Where(b => RoleOf(b) == BodyRole.Fluid).ToList();
        if (marked.Count == 1)
        {
            // True when there is at most one body, or when the fluid is not the body that
            // surrounds the others.
            var encloser = bodies.Count <= 1 || Steps.Encloser(bodies) != marked[0];
            // A lone fluid body that is a hollow box is the air box around a part.
            var solob = bodies.Count == 1 && SoloHollow.IsHollowBox(marked[0]);
            // One fluid inside the others, or a lone fluid that is not a hollow box, means a flow
            // inside the part; any other single fluid is an air box.
            return encloser && !solob ? FlowType.Internal : FlowType.ExternalBox;
        }
        if (Roles.Openings(doc).Any()) return FlowType.Internal;
        return FlowType.ExternalAuto;
    }
    /// <summary>The header's decision, without error messages — reacts to
    /// the body roles as soon as they are clicked.</summary>
    public static FlowType TypeFor(List<SurfaceBody> bodies, SurfaceBody fluid, bool openings)
    {
        // Without a fluid body, openings tagged the old way decide the type.
        if (fluid == null) return openings ? FlowType.Internal : FlowType.ExternalAuto;
        var solids = bodies.Where(b => b != fluid
            && RoleOf(b) is not (BodyRole.Excluded or BodyRole.Porous)).ToList();
        // Mirrors Detect, but takes the fluid as given and leaves out porous and excluded bodies
        // here.
        if ((solids.Count <= 0
            || Steps.Encloser(solids.Append(fluid).ToList()) != fluid)
            && !(solids.Count == 0 && SoloHollow.IsHollowBox(fluid)))
            return FlowType.Internal;
        return FlowType.ExternalBox;
    }

    /// <summary>Reads tags (1 Calsavel.md) and checks the study.</summary>
    public static Study Analyse(PartDocument doc)
    {
        // Doc is set first: later steps read the document through it.
        var s = new Study { US = Units.US(doc), Doc = doc };
        var all = Bodies(doc);
        var saved = Store.ReadFlow(doc);
        s.Flow = saved ?? new FlowSettings();
        s.TypeDetected = saved == null;
        // Saved settings win over detection; TypeDetected marks a type that is only guessed.
        s.Type = saved != null ? saved.Type : Detect(doc);
        s.Flow.Type = s.Type;
        s.Excluded = all.Where(b => RoleOf(b) == BodyRole.Excluded).ToList();
        s.Refine = s.Excluded.Where(b => Store.ReadBody(b)?.Refine ?? false).ToList();
        s.Porous = all.Where(b => RoleOf(b) == BodyRole.Porous).ToList();
        var bodies = all.Except(s.Excluded).Except(s.Porous).ToList();
        // A solid body around all the others may be a fluid volume not yet marked.
        var outer = bodies.Count > 1 ? Steps.Encloser(bodies) : null;
        // The note is only for a solid encloser while no body is marked fluid, and it does not
        // block.
        if (outer != null && RoleOf(outer) == BodyRole.Solid
            && !bodies.Any(b => RoleOf(b) == BodyRole.Fluid))
        {
            s.Encloser = outer;
            s.Add("Body '" + outer.Name + "' surrounds the other bodies but is a solid body. Is it your fluid volume? In Geometry choose 'I've modelled the fluid myself as a separate body' and pick it.", blocking: false);
        }
        // Each analysis fills s and returns it, so the checks below run on the same study.
        var study = s.Type == FlowType.ExternalAuto ? AnalyseAuto(doc, s, bodies)
                  : s.Type == FlowType.Internal ? AnalyseInternal(doc, s, bodies)
                  : AnalyseBox(doc, s, bodies);
        // ResolveUp needs GroundSide and the inlets that the analysis filled.
        study.ResolveUp();
        study.CheckPorous();
        study.CheckDrive();
        study.CheckFansInside();
        study.CheckScreensInside();
        study.CheckRotating();
        study.CheckLiquid();
        study.CheckLibraryFluid();
        study.CheckSpeed();
        study.CheckHeat();
        return study;
    }

    /// <summary>Which way is up: chosen for the automatic region, else the
    /// ground's side, else the chosen up, else Inventor's.</summary>
    private void ResolveUp()
    {
        if (Type == FlowType.ExternalAuto) { UpAxis = Flow.Up; UpSource = "chosen"; return; }
        // "zmin" gives "+Z" and "ymax" gives "-Y": up points away from the ground.
        string ground = GroundSide == null ? null :
            GroundSide.EndsWith("min") ? "+" + char.ToUpperInvariant(GroundSide[0])
                                       : "-" + char.ToUpperInvariant(GroundSide[0]);
        if (ground != null) { UpAxis = ground; UpSource = "ground"; return; }
        // Calsavel's own air box uses the chosen up, or +Z when none is chosen.
        if (Flow.AirBox && AirBox.Of(this) != null)
        { UpAxis = Flow.Up ?? "+Z"; UpSource = "chosen"; return; }
        if (Type == FlowType.ExternalBox && Flow.UpSet && !string.IsNullOrEmpty(Flow.Up))
        { UpAxis = Flow.Up; UpSource = "chosen"; return; }
        // No ground and no chosen up: Inventor's own view of up.
        if (Type == FlowType.ExternalBox) { UpAxis = InventorUp(); UpSource = "inventor"; return; }
        UpAxis = "+Z"; UpSource = "default";
    }

    /// <summary>Inventor's up for the part (+Z without a document); an up
    /// along the wind's axis is turned aside: wind along Z gives +Y,
    /// any other wind +Z.</summary>
    private string InventorUp()
    {
        string view = Doc != null ? HeatSetup.InventorUp(Doc) : "+Z";
        int wind = WindAxis();
        // view[1] is the axis letter of a "+X"-style string. When Inventor's up lies along the
        // wind, the sign is dropped and +Y (wind along Z) or +Z is used. For example, wind along X
        // with up -X gives +Z.
        if (wind >= 0 && "XYZ".IndexOf(view[1]) == wind) view = wind == 2 ? "+Y" : "+Z";
        return view;
    }

    /// <summary>Axis 0/1/2 of the air travel at the inlet(s), or -1 when the
    /// direction is not clearly along one axis.</summary>
    public int WindAxis()
    {
        var d = InletDir ?? Inlets.FirstOrDefault()?.Dir;
        if (d != null && d.Length == 3)
        {
            // The axis of the largest component.
            int a = Enumerable.Range(0, 3).OrderByDescending(i => Math.Abs(d[i])).First();
            // That component must exceed 0.7 (within about 45° of the axis for a unit vector).
            // (0.6, 0.8, 0) gives axis 1; (0.7, 0.7, 0.14) gives -1.
            return Math.Abs(d[a]) > 0.7 ? a : -1;
        }
        // Without a direction: the axis of the side an inlet sits on.
        var side = Inlets.FirstOrDefault(p => p.Side != null)?.Side;
        // The first letter of "xmin" … "zmax" gives 0, 1 or 2.
        return side != null ? "xyz".IndexOf(side[0]) : -1;
    }

    private static int Groups(IEnumerable<Face> faces) =>
        faces.Select(f => Roles.Group(f) ?? ("face" + f.TransientKey)).Distinct().Count();

    /// <summary>An inlet or outlet as one port per connected piece of its
    /// faces: pipes back from their cuts are one port; separate openings
    /// stay separate even picked together (1 Calsavel.md).</summary>
    private static List<List<Face>> Separate(List<Face> faces)
    {
        int n = faces.Count;
        var par = Enumerable.Range(0, n).ToArray();
        // Union-find with path halving. Each step points a node at its grandparent, which keeps
        // the chains short when many faces join.
        int Find(int i) { while (par[i] != i) i = par[i] = par[par[i]]; return i; }
        // GroupId is the hand pick: faces of one pick are one port; other
        // faces join when their tags agree and they share an edge.
        var tags = faces.Select(Roles.Read).ToList();
        var grp = faces.Select(Roles.Group).ToList();
        var rims = faces.Select(f => new HashSet<int>(
            f.Edges.Cast<Edge>().Select(e => e.TransientKey))).ToList();
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
            {
                bool join = grp[i] != null && grp[i] == grp[j];
                // Faces without a hand pick join only when their value, kind, direction and
                // temperature are equal and their rims share an edge key. Two openings with the
                // same settings that do not touch therefore stay separate ports.
                if (!join && tags[i].Value == tags[j].Value
                    && tags[i].Kind == tags[j].Kind && tags[i].Dir == tags[j].Dir
                    && tags[i].TempC == tags[j].TempC && rims[i].Overlaps(rims[j]))
                    join = true;
                if (join) par[Find(i)] = Find(j);
            }
        Face At(int i) => faces[i];
        // One list per root. The groups come out in the order of their first face in the input.
        return Enumerable.Range(0, n).GroupBy(Find)
            .Select(g => g.Select(At).ToList()).ToList();
    }

    private static double[] CentreOf(List<Face> faces)
    {
        double A = 0, x = 0, y = 0, z = 0;
        foreach (var f in faces)
        {
            var b = f.Evaluator.RangeBox;
            // The area is floored at 1e-12 m², so A is never 0 and a face whose area cannot be
            // read still adds its box centre.
            double a = Math.Max(1e-12, Geometry.AreaM2(f));
            A += a;
            // The range box is in cm: (min + max) / 2 / 100 gives the midpoint in metres. For
            // example, 10 and 30 cm give 0.2 m.
            x += a * (b.MinPoint.X + b.MaxPoint.X) / 200;
            y += a * (b.MinPoint.Y + b.MaxPoint.Y) / 200;
            z += a * (b.MinPoint.Z + b.MaxPoint.Z) / 200;
        }
        // The area-weighted mean of the faces' box midpoints, in metres.
        return new[] { x / A, y / A, z / A };
    }

    private void NamePorts()
    {
        // Patches follow the models (2 Calsavel.md) and are numbered in a
        // fixed order; the labels say where they are.
        foreach (var role in new[] { Role.Inlet, Role.Outlet })
        {
            // Centres are rounded to 4 decimals (0.1 mm in metres), so tiny float differences do
            // not swap the numbering between runs.
            var ports = Ports.Where(p => p.Role == role).OrderBy(p => Math.Round(p.Centre[0], 4)).ThenBy(p => Math.Round(p.Centre[1], 4))
                .ThenBy(p => Math.Round(p.Centre[2], 4)).ToList();
            string stem = role == Role.Inlet ? "inlet" : "outlet";
            string word = role == Role.Inlet ? "Inlet" : "Outlet";
            // a single port carries no number.
            for (int i = 0; i < ports.Count; i++)
            {
                // One port gives "inlet"; several give "inlet_1", "inlet_2" and so on, in centre
                // order.
                ports[i].Patch = ports.Count == 1 ? stem : $"{stem}_{i + 1}";
                ports[i].Label = (ports.Count == 1 ? word : $"{word} {i + 1}")
                               + $" (at x {Fmt.F(ports[i].Centre[0] * 1000, "0")}, y {Fmt.F(ports[i].Centre[1] * 1000, "0")}, z {Fmt.F(ports[i].Centre[2] * 1000, "0")} mm)";
            }
        }
        // Inlets first, then by patch name. Outlets and OutletPressure below rely on this order.
        Ports = Ports.OrderBy(p => p.Role == Role.Inlet ? 0 : 1).ThenBy(p => p.Patch).ToList();
        var inlets = Inlets.ToList();
        double A = inlets.Sum(p => p.AreaM2);
        // The inlets' speed is their area average; areas that could not be
        // read fall back to the plain average.
        InletVelocity = inlets.Count == 0 ? 0
            : A > 0 ? inlets.Sum(p => p.Speed * p.AreaM2) / A
            : inlets.Average(p => p.Speed);
        // The pressure of the first outlet after sorting (outlet or outlet_1), or 0 when there is
        // no outlet.
        OutletPressure = Outlets.Select(p => p.PressurePa).FirstOrDefault();
    }

    private void FacePorts(List<Face> faces, Role role)
    {
        foreach (var island in Separate(faces))
        {
            var tag = Roles.Read(island[0]);
            var p = new Port
            {
                Role = role, Faces = island, AreaM2 = island.Sum(Geometry.AreaM2),
                Centre = CentreOf(island), Dir = Doc != null ? Roles.DirOf(Doc, tag) : tag.DirVector,
            };
            foreach (var face in island)
                p.Keys.Add(face.TransientKey);
            // A wind inlet gets its speed later, from the profile in AnalyseBox.
            if (role == Role.Inlet && tag.Kind != "wind") p.Speed = InletSpeed(tag, p.AreaM2, island);
            if (role == Role.Outlet) p.PressurePa = tag.Value;
            if (role == Role.Inlet) p.TempC = tag.TempC;
            if (role == Role.Inlet && tag.Kind == "fan") { p.FanCurve = tag.FanCurve; p.FanLinear = FanMath.IsLinear(tag.Curve); }
            if (role == Role.Inlet && tag.Kind == "ptotal") p.TotalPa = tag.Value;
            Ports.Add(p);
        }
    }

    /// <summary>The patch of the part inlet or outlet that holds the face,
    /// or null.</summary>
    public string PartPatchOf(Face f)
    {
        var key = f.TransientKey;
        return PartPorts.FirstOrDefault(p => p.Keys.Contains(key))?.Patch;
    }

    private void PartFacePorts(List<SurfaceBody> solids, List<Face> faces, Role role)
    {
        // Inlets and outlets on a part's own faces (1 Calsavel.md): one port
        // per connected piece; an inlet's flow rate becomes a speed over its
        // area, an outlet keeps its pressure.
        if (faces.Count == 0) return;
        var ports = new List<Port>();
        foreach (var island in Separate(faces))
        {
            var tag = Roles.Read(island[0]);
            var p = new Port
            {
                Role = role, Faces = island, AreaM2 = island.Sum(Geometry.AreaM2),
                Centre = CentreOf(island), ValueKind = tag.Kind == "flow" ? "flow" : role == Role.Inlet ? "speed" : "pressure",
                Value = tag.Value,
            };
            foreach (var f in island)
                p.Keys.Add(f.TransientKey);
            // A flow rate becomes a speed over the port's area, for example 0.02 m³/s over 0.01 m²
            // gives 2 m/s. Without an area the speed is 0 and this is reported below.
            if (role == Role.Inlet) p.Speed = p.ValueKind == "flow" ? (p.AreaM2 > 0 ? tag.Value / p.AreaM2 : 0) : tag.Value;
            else if (p.ValueKind == "pressure") p.PressurePa = tag.Value;
            ports.Add(p);
        }
        ports = ports.OrderBy(p => Math.Round(p.Centre[0], 4))
            .ThenBy(p => Math.Round(p.Centre[1], 4))
            .ThenBy(p => Math.Round(p.Centre[2], 4)).ToList();
        string stem = role == Role.Inlet ? "Part inlet" : "Part outlet";
        for (int i = 0; i < ports.Count; i++)
        {
            var p = ports[i];
            // Part ports are always numbered, even when there is only one.
            p.Patch = (role == Role.Inlet ? "part_in_" : "part_out_") + (i + 1);
            p.Label = (ports.Count == 1 ? stem : $"{stem} {i + 1}")
                      + $" (at x {Fmt.F(p.Centre[0] * 1000, "0")}, y {Fmt.F(p.Centre[1] * 1000, "0")}, z {Fmt.F(p.Centre[2] * 1000, "0")} mm)";
            // Only the first matching problem is reported for each port. These issues block.
            if (p.ValueKind == "flow" && p.AreaM2 <= 0)
                Add($"{p.Label}: its area could not be measured, so its flow rate cannot be set. Give it a velocity instead.", p.Faces);
            else if (role == Role.Inlet && p.Value <= 0)
                Add($"{p.Label}: the {(p.ValueKind == "flow" ? "flow rate" : "velocity")} must be greater than 0 (the fluid flows out of the part here).", p.Faces);
            else if (role == Role.Outlet && p.ValueKind == "flow" && p.Value <= 0)
                Add($"{p.Label}: the flow rate drawn in must be greater than 0.", p.Faces);

            // A port covering most of its body's side is worth a note.
            try
            {
                // The body that owns the port's faces, matched by transient key.
                var sb = solids.FirstOrDefault(x =>
                    x.Faces.Cast<Face>().Any(f => p.Keys.Contains(f.TransientKey)));
                var n = Geometry.Normal(p.Faces[0]);
                if (sb != null && n != null)
                {
                    var rb = sb.RangeBox;
                    // The body's box sizes in metres (the range box is in cm).
                    var d = new[] { (rb.MaxPoint.X - rb.MinPoint.X) / 100, (rb.MaxPoint.Y - rb.MinPoint.Y) / 100, (rb.MaxPoint.Z - rb.MinPoint.Z) / 100 };
                    int ax = Enumerable.Range(0, 3).OrderByDescending(i => Math.Abs(n[i])).First();
                    // The box side across the normal's main axis. For example, a 0.2 × 0.1 × 0.05
                    // m box and a port facing X give 0.005 m², and a port over 0.0025 m² gets the
                    // note.
                    double side = d[(ax + 1) % 3] * d[(ax + 2) % 3];
                    if (side > 0 && p.AreaM2 > 0.5 * side)
                        Add($"{p.Label} covers most of the part's {"XYZ"[ax]} side ({Fmt.F(100.0 * p.AreaM2 / side, "0")} %). Unusual but allowed: if the opening is smaller, make it a face of its own in your CAD (split the face with a sketch of the opening), export the STEP file again and set only that face.", p.Faces, blocking: false);
                }
            }
            catch { }
        }
        PartPorts.AddRange(ports);
    }

    /// <summary>A part face's force group, for reports (2 Calsavel.md).</summary>
    public string ForcePatchOf(Face f)
    {
        var key = f.TransientKey;
        return ForceGroups.FirstOrDefault(g => g.Keys.Contains(key))?.Patch;
    }

    private void ReadForceGroups(List<SurfaceBody> solids)
    {
        foreach (var body in solids)
            foreach (Face f in body.Faces)
            {
                var (id, name) = Forces.Read(f);
                // Faces that are already part inlets or outlets stay out of the force groups.
                if (id == null || PartPatchOf(f) != null) continue;
                var g = ForceGroups.FirstOrDefault(x => x.Id == id);
                if (g == null)
                    ForceGroups.Add(g = new ForceGroup { Id = id, Name = name, Patch = Forces.PatchOf(id) });
                g.Faces.Add(f);
                g.Keys.Add(f.TransientKey);
                g.AreaM2 += Geometry.AreaM2(f);
            }
        // Sorted by name, ignoring case in the current culture.
        ForceGroups = ForceGroups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // Solid-face tags and the solid-face report, shared by the flow types
    // (1 Calsavel.md).
    private void CheckSolidFaces(List<SurfaceBody> solids, bool autoRegion)
    {
        // Wall tags count as untagged here.
        var tagged = solids.SelectMany(b => Roles.Faces(b))
            .Select(f => (f, t: Roles.Read(f))).Where(x => x.t != null && x.t.Role != Role.Wall).ToList();
        // Inlets and outlets on a part's own faces (external flow): inflow
        // becomes an openFOAM inlet, outflow an openFOAM outlet (3 Calsavel.md).
        if (Type == FlowType.ExternalBox)
        {
            PartFacePorts(solids, tagged.Where(x => x.t.Role == Role.Inlet).Select(x => x.f).ToList(), Role.Inlet);
            PartFacePorts(solids, tagged.Where(x => x.t.Role == Role.Outlet).Select(x => x.f).ToList(), Role.Outlet);
            var openFarField = tagged.Where(x => x.t.Role == Role.OpenFarField).Select(x => x.f).ToList();
            if (openFarField.Count > 0)
                Add("Open (far field) on a part's own face is solved as a wall: far field belongs on the air box's sides. For an opening in the part, choose Inlet (it blows out) or Outlet (it draws in).", openFarField, blocking: false);
            ReadForceGroups(solids);
        }
        else
        {
            var odd = tagged.Where(x => x.t.Role is Role.Inlet or Role.Outlet or Role.OpenFarField)
                            .Select(x => x.f).ToList();
            if (odd.Count > 0)
                Add((autoRegion
                    ? "Inlets and outlets on the part's own faces work with an air box around the part (1 Geometry: \"Calsavel shall build the fluid volume around my part\" or your own fluid body), not with this automatic region. Here they are solved as walls."
                    : "Inside a part, inlets and outlets belong on the fluid body's openings; a solid body's faces in the flow are walls."), odd, blocking: true);
        }
        var bad = tagged.Where(x => x.t.Role == Role.SlipSymmetry || x.t.Role == Role.Ground).Select(x => x.f).ToList();
        var badBodies = solids.Where(b => Store.ReadBody(b)?.Boundary == Role.SlipSymmetry).ToList();
        // The count adds every face of bodies whose body boundary is slip, but only the faces
        // tagged one by one are highlighted.
        if (bad.Count > 0 || badBodies.Count > 0)
            Add($"{bad.Count + badBodies.Sum(b => b.Faces.Count)} face(s) of the solid bodies are set to slip or ground. Calsavel solves every solid face as a no-slip wall.", bad, blocking: false);
    }

    public static string NoBodies(PartDocument doc)
    {
        int surfaces = 0;
        // When WorkSurfaces cannot be read the count stays 0 and the short message is used.
        try { surfaces = doc.ComponentDefinition.WorkSurfaces.Count; } catch {}
        return surfaces > 0
            ? $"The part has no bodies: only {surfaces} surface{(surfaces == 1 ? "" : "s")}. The STEP file holds surfaces, not a closed solid (common when its faces do not quite meet): export the part as a solid from your CAD."
            : "The part has no bodies.";
    }

    private static Study AnalyseAuto(PartDocument doc, Study s,
        List<SurfaceBody> bodies)
    {
        s.Solids = bodies.Where(b => RoleOf(b) != BodyRole.Excluded).ToList();
        // Solids is set before this return, so an empty part leaves it empty.
        if (bodies.Count == 0) { s.Add(NoBodies(doc), blocking: true); return s; }
        var marked = bodies.Where(b => RoleOf(b) == BodyRole.Fluid).ToList();
        if (marked.Count > 0)
            s.Add($"Body '{marked[0].Name}' is a fluid region, but this study lets Calsavel build the fluid around the part. Choose 'I've modelled the fluid myself as a separate body' in Geometry, or set the body to Solid body or 'Shall be excluded from study'.", blocking: true);
        if (s.Solids.Count == 0)
            { s.Add("No solid body to put in the flow: all bodies are excluded.", blocking: true); return s; }
        s.CheckSolidFaces(s.Solids, autoRegion: true);
        if (Roles.Openings(doc).Any())
            s.Add("Openings from an older Calsavel version are tagged on this part. Remove them in Boundaries; for flow inside a part, let Calsavel fill the inside (Geometry › 'Calsavel shall fill the inside of my part') or model the fluid as a separate body.", blocking: true);
        var fs = s.Flow;
        if (fs.WindKind == "en")
        {
            if (!fs.Ground)
                s.Add("The wind profile (EN 1991-1-4) needs the ground: set the floor of the fluid region to Ground in Boundaries, or use a uniform velocity.", blocking: true);
            if (fs.Vb0 <= 0)
                s.Add("The basic wind velocity v_b,0 must be greater than 0 (Boundaries, upstream side).", blocking: true);
            var t = Terrain.Of(fs.Terrain);
            // The wind speed is taken at the part's height along up.
            double hb = Height(s.Solids, fs.Up);
            fs.Z0 = t.Z0;
            fs.WindSpeed = t.MeanWind(fs.Vb0, hb);
        }
        else
        {
            // z0 only comes from a terrain when a ground is set.
            if (fs.Ground && fs.Terrain != null) fs.Z0 = Terrain.Of(fs.Terrain).Z0;
            if (fs.WindSpeed <= 0)
                s.Add("Wind velocity must be greater than 0 (Boundaries, upstream side).", blocking: true);
        }
        s.InletVelocity = fs.WindSpeed;
        return s;
    }

    /// <summary>Part height along up: the corner extremes along the axis.</summary>
    public static double Height(IEnumerable<SurfaceBody> bodies, string up)
    {
        var a = Geometry.Axis(up ?? "+Z");
        double lo = 1e30, hi = -1e30;
        foreach (var b in bodies)
        {
            var r = b.RangeBox;
            foreach (double x in new[] { r.MinPoint.X, r.MaxPoint.X })
            foreach (double y in new[] { r.MinPoint.Y, r.MaxPoint.Y })
            foreach (double z in new[] { r.MinPoint.Z, r.MaxPoint.Z })
            {
                // Each of the 8 box corners is projected on the up axis, cm to m. The sign of up
                // does not change hi − lo. For example, a box from z 0 to 250 cm gives 2.5 m.
                double h = (x * a[0] + y * a[1] + z * a[2]) / 100;  // cm → m
                lo = Math.Min(lo, h); hi = Math.Max(hi, h);
            }
        }
        // Without bodies, or for a body flat along up, the height is 1 m.
        return hi > lo ? hi - lo : 1.0;
    }

    private double InletSpeed(Roles.Tag t, double areaM2,
        List<Face> faces)
    {
        if (t.Kind == "fan")
        {
            var curve = t.FanCurve;
            if (curve.Count < 2 || areaM2 <= 0)
            { Add("The fan needs a curve of at least two points (flow : pressure rise).", faces); return 1.0; }
            // The start speed: half the curve's largest flow or a bit above
            // its peak flow, whichever is more.
            return Math.Max(curve.Max(p => p.FlowM3S) * 0.5, FanMath.PeakFlow(curve) * 1.1) / areaM2;
        }
        if (t.Kind == "ptotal")
        {
            // Start speed: 0.6 of the Bernoulli speed sqrt(2|p|/ρ). ρ is floored at 0.5 and is 1.2
            // without settings. For example, 100 Pa in air gives 0.6 · sqrt(166.7) ≈ 7.7 m/s.
            var sp = 0.6 * Math.Sqrt(2 * Math.Abs(t.Value) / Math.Max(0.5, Flow?.Rho ?? 1.2));
            // An inner fan's curve can raise the start speed over this inlet's area, by the same
            // rule as a fan inlet.
            if (Doc != null && areaM2 > 0)
                foreach (var f in InnerFans.Read(Doc))
                    if (f.Points.Count >= 2)
                        sp = Math.Max(sp, Math.Max(0.5 * f.Points.Max(x => x.Q), 1.1 * FanMath.PeakFlow(f.Points)) / areaM2);
            // Never below 0.5 m/s.
            return Math.Max(0.5, sp);
        }
        if (t.Kind == "flow")
        {
            if (areaM2 <= 0) { Add("The inlet's area could not be measured, so a flow rate cannot be turned into a velocity. Give the inlet a velocity instead.", faces); return 0; }
            return t.Value / areaM2;
        }
        return t.Value;
    }

    private static Study AnalyseInternal(PartDocument doc, Study s, List<SurfaceBody> bodies)
    {
        var fluids = bodies.Where(b => RoleOf(b) == BodyRole.Fluid).ToList();
        // More than one fluid body stops the analysis here, with Solids left empty.
        if (fluids.Count > 1) { s.Add("Flow inside a part supports one fluid body.", blocking: true); return s; }
        var inlet = new List<Face>();
        if (fluids.Count == 1)
        {
            s.Fluid = fluids[0];
            // Every body but the fluid is a solid in the flow.
            s.Solids = bodies.Where(b => b != s.Fluid).ToList();
            var tags = Roles.Faces(s.Fluid).Select(f => (f, t: Roles.Read(f))).Where(x => x.t != null).ToList();
            inlet = tags.Where(x => x.t.Role == Role.Inlet).Select(x => x.f).ToList();
            if (Roles.Openings(doc).Any())
                s.Add("Openings from an older Calsavel version are tagged on this part. Remove them in Boundaries and tag the fluid body's end faces instead.", blocking: true);
            s.CheckPieces(s.Fluid);
            var ground = tags.Where(x => x.t.Role == Role.Ground).Select(x => x.f).ToList();
            if (ground.Count > 0) s.Add("Ground is an external-flow boundary; use Wall inside a duct.", ground, blocking: true);
            if (inlet.Count == 0) s.Add("At least one inlet is needed.", blocking: true);
            foreach (var odd in new[] { Role.SlipSymmetry, Role.OpenFarField })
            {
                var hit = tags.Where(x => x.t.Role == odd).Select(x => x.f).ToList();
                if (hit.Count > 0)
                {
                    var nos = new List<int>();
                    foreach (var f in hit)
                    {
                        // The face's 1-based position in the fluid body's Faces, matched by
                        // transient key. A face not found adds no number.
                        int no = 0;
                        foreach (Face e in s.Fluid.Faces)
                        { no++; if (e.TransientKey == f.TransientKey) { nos.Add(no); break; } }
                    }
                    nos.Sort();
                    var words = nos.Select(n => n.ToString()).ToList();
                    // For example, "Faces 2, 5 and 7 are".
                    string which = words.Count == 1 ? "Face " + words[0] + " is"
                        : "Faces " + string.Join(", ", words.Take(words.Count - 1)) + " and " + words[words.Count - 1] + " are";
                    s.Add(which + " set to " + Roles.Info(odd).Label + ". For a flow inside a part we calculate each face of the fluid as a wall, an inlet or an outlet. "
                        + (hit.Count == 1 ? "Set this face to one of these." : "Set these faces to one of these.") + SoloKind.SwitchHint(s, hit),
                        hit, blocking: true);
                }
            }
            var outlet = tags.Where(x => x.t.Role == Role.Outlet).Select(x => x.f).ToList();
            if (outlet.Count == 0) s.Add("At least one outlet is needed.", blocking: true);
            s.FacePorts(inlet, Role.Inlet);
            s.FacePorts(outlet.Where(f => Roles.Read(f).Role == Role.Outlet).ToList(), Role.Outlet);

            // A wind profile or a direction out of the region has no place
            // inside a part.
            foreach (var port in s.Inlets)
            {
                var tagk = Roles.Read(port.Faces[0]);
                if (tagk.Kind == "wind")
                    s.Add("The wind profile is for wind over the ground; inside a part give the inlet a velocity or a flow rate.", port.Faces);
                if (tagk.DirVector != null && SoloFlowDir.UnusedInside(port))
                    s.Add($"{port.Label}: the direction points out of the fluid region (or along the face). Flip it or choose 'normal to the face' in Boundaries.", port.Faces);
            }
            // Ports are named before the checks below, whose messages use their labels.
            s.NamePorts();
            foreach (var port in s.Inlets)
                if (port.Speed <= 0) s.Add($"{port.Label}: the inlet velocity must be greater than 0.", port.Faces);
            s.CheckSolidFaces(s.Solids, autoRegion: false);
            return s;
        }
        // A part without a fluid body cannot run: the fluid must be a body.
        s.Solids = bodies;
        s.Add("Flow inside a part needs the fluid as its own body. In Geometry, choose 'Calsavel shall fill the inside of my part' and click the openings, or model it yourself (a block over the cavity, Combine → Cut with the part, keep the tool body) and choose 'I've modelled the fluid myself as a separate body'.", blocking: true);
        return s;
    }

    /// <summary>The fluid outline must be one solid (the mesh is one region):
    /// failed sweeps leave stray slivers that separate the interior.</summary>
    private void CheckPieces(SurfaceBody fluid)
    {
        int pieces = 0;
        try
        {
            // Void shells (inner cavities) are not counted, so a fluid around a solid is still one
            // piece.
            foreach (FaceShell sh in fluid.FaceShells)
                if (!sh.IsVoid) pieces++;
        }
        catch { return; }
        if (pieces > 1)
            Add($"The fluid body '{fluid.Name}' has {pieces} separate pieces. Keep only the piece that is the fluid (delete the slivers left by the cut, e.g. with Delete Face or Split → Remove), then run the check again.", blocking: true);
    }

    /// <summary>
    /// Matches messages by their start: the messages added above must keep these opening words. "At
    /// least one Outlet" covers the air-box message with Open far field.
    /// </summary>
    public static bool IsMissingInletOutlet(string m) =>
        m.StartsWith("At least one inlet") || m.StartsWith("At least one outlet") ||
        m.StartsWith("At least one Outlet") || m.StartsWith("No openings tagged");

    // Snap faces lying in the fluid-box's six planes.
    private const double TolCm = 0.01; // 0.1 mm, in model units (cm)
    public PartDocument Doc;   // the part studied, set by Analyse
    private static readonly string[] SideNames = { "xmin", "xmax", "ymin", "ymax", "zmin", "zmax" };

    private static Study AnalyseBox(PartDocument doc, Study s,
        List<SurfaceBody> bodies)
    {
        List<Face> Tagged(Role role) =>
            Roles.Faces(s.Fluid).Where(f => Roles.Read(f)?.Role == role).ToList();
        var boxes = bodies.Where(b => RoleOf(b) == BodyRole.Fluid).ToList();
        // The study expects Calsavel's air box, but no fluid body is left.
        if (boxes.Count == 0 && s.Flow.AirBox)
        {
            // The air box made for this study was deleted.
            s.Solids = bodies.Where(b => !AirBox.IsOurs(b)).ToList();
            s.Add("The air box Calsavel made for this study is gone from the part. Open 1 Geometry and press OK: Calsavel makes a new one.",
                blocking: true);
            return s;
        }
        if (boxes.Count != 1)
        {
            s.Add(boxes.Count == 0
                ? "No body is the fluid region. In Geometry pick the body that is your fluid volume."
                : $"{boxes.Count} bodies are fluid regions ({string.Join(", ", boxes.Select(b => b.Name))}). A study has one fluid region: keep one.",
                blocking: true);
            return s;
        }
        s.Fluid = boxes[0];
        // Every other body is a solid in the flow.
        s.Solids = bodies.Where(b => b != s.Fluid && RoleOf(b) != BodyRole.Excluded && RoleOf(b) != BodyRole.Porous).ToList();
        s.CheckPieces(s.Fluid);
        if (s.Solids.Count == 0)
            s.Add("No solid body found (only the fluid region). Nothing to simulate around.",
                blocking: false);

        s.CheckSolidFaces(s.Solids, autoRegion: false);

        // One pass: bucket the fluid box's faces on its six outer planes.
        Box rb = s.Fluid.RangeBox;
        double[] min = { rb.MinPoint.X, rb.MinPoint.Y, rb.MinPoint.Z };
        double[] max = { rb.MaxPoint.X, rb.MaxPoint.Y, rb.MaxPoint.Z };
        foreach (Face f in Roles.Faces(s.Fluid))
        {
            Box fb = f.Evaluator.RangeBox;
            double[] fmin = { fb.MinPoint.X, fb.MinPoint.Y, fb.MinPoint.Z };
            double[] fmax = { fb.MaxPoint.X, fb.MaxPoint.Y, fb.MaxPoint.Z };
            for (int a = 0; a < 3; a++)
            {
                // Only faces flat along axis a within 0.1 mm count. A flat face is then put on the
                // box's min or max plane if it lies there; flat faces inside the box get no side.
                if (Math.Abs(fmax[a] - fmin[a]) > TolCm) continue;
                if (Math.Abs(fmin[a] - min[a]) < TolCm) s.OuterSide[f] = SideNames[2 * a];
                else if (Math.Abs(fmin[a] - max[a]) < TolCm) s.OuterSide[f] = SideNames[2 * a + 1];
            }
        }
        // All six side names must occur. A side may hold several faces, but a missing side means
        // the body is not a box.
        if (s.OuterSide.Values.Distinct().Count() < 6)
            s.Add("The fluid body is not a box with 6 flat outer faces. My own box needs a box-shaped fluid body.",
                blocking: true);

        List<Face> inlet = Tagged(Role.Inlet);
        if (inlet.Count == 0) s.Add("At least one inlet is needed.", blocking: true);
        s.FacePorts(inlet, Role.Inlet);
        List<Face> outlet = Tagged(Role.Outlet);
        // An Open far field face also lets the flow leave.
        if (outlet.Count + Tagged(Role.OpenFarField).Count == 0)
            s.Add("At least one Outlet or Open far field face is needed.", blocking: true);
        s.FacePorts(outlet, Role.Outlet);

        // Every port touches exactly one outer side: inlets flow in along it,
        // outlets draw out along it.
        foreach (var port in s.Ports)
        {
            var sides = port.Faces.Select(f => s.OuterSide.TryGetValue(f, out string sd) ? sd : null)
                                  .Distinct().ToList();
            // A port whose faces span two sides, or lie off the outer planes, blocks.
            if (sides.Count != 1 || sides[0] == null)
                s.Add("An " + (port.Role == Role.Inlet ? "inlet" : "outlet") + " must be one outer side of the fluid box.", port.Faces);
            else
                port.Side = sides[0];
        }
        // Two ports on one side merge their directions; say so instead.
        foreach (var side in s.Ports.Where(p => p.Side != null).GroupBy(p => p.Side).Where(g => g.Count() > 1))
            s.Add($"Side {side.Key} of the fluid box carries {side.Count()} inlets or outlets. Each side takes one: set the side's faces to one type (pick them together).",
                side.SelectMany(p => p.Faces).ToList(), blocking: true);
        s.NamePorts();

        var winds = s.Inlets.ToList();
        // One inlet tagged with the wind profile sets the profile mode.
        bool wind = winds.Any(p => Roles.Read(p.Faces[0]).Kind == "wind");
        if (wind && winds.Count > 1)
            s.Add("The wind profile (EN 1991-1-4) works with a single inlet. Give the other inlets a velocity or a flow rate, or set them to Open.", inlet);
        else if (wind)
        {
            var tag = Roles.Read(winds[0].Faces[0]);
            s.WindProfile = true;
            s.ProfileVb0 = tag.Value;
            if (tag.Value <= 0) s.Add("The basic wind velocity v_b,0 must be greater than 0.", inlet);
        }
        foreach (var port in winds)
        {
            // Wind-profile inlets are left out: their speed comes from the profile.
            if (!wind && port.Speed <= 0)
                s.Add($"{port.Label}: the inlet velocity must be greater than 0.", port.Faces);
            // The direction must point into the fluid region: against the
            // outward face normal.
            var n = Geometry.Normal(port.Faces[0]);
            // For unit vectors, the direction must point against the outward normal by more than
            // about 3° off the face plane (asin 0.05). On an xmin face with normal (-1,0,0),
            // (1,0,0) gives -1 and passes, while (0,1,0) gives 0 and is reported.
            if (port.Dir != null && n != null && Geometry.Dot(port.Dir, n) > -0.05)
                s.Add($"{port.Label}: the direction points out of the fluid region (or along the face). Flip it or choose 'normal to the face' in Boundaries.", port.Faces);
        }
        if (winds.Count >= 1)
            s.InletDir = winds[0].Dir;

        List<Face> ground = Tagged(Role.Ground);
        // Faces of one hand pick count as one ground; ungrouped faces count one by one.
        if (Groups(ground) > 1) s.Add($"Only one ground face is allowed (found {Groups(ground)}).", ground);
        if (ground.Count >= 1)
        {
            // Only the first ground face's side is used.
            if (s.OuterSide.TryGetValue(ground[0], out string gside)) s.GroundSide = gside;
            else s.Add("Ground must be a flat outer side of the fluid box.", ground);
            string tname = Roles.Read(ground[0]).Terrain;
            if (tname != null) s.GroundTerrain = Terrain.Of(tname);
        }
        // The profile's reference height is the solids' top above the ground.
        if (s.WindProfile)
        {
            if (s.GroundSide == null)
                s.Add("The wind profile (EN 1991-1-4) needs a Ground face and cannot run in this study: in 2 Boundaries, choose Velocity for the inlet.", inlet);
            else
            {
                // A ground face without a terrain gives category "II".
                s.GroundTerrain ??= Terrain.Of("II");
                // +1 when the ground is a min side, -1 on a max side, so heights above the ground
                // come out positive.
                double up = GroundUp(s.GroundSide);
                // The ground plane's coordinate in metres: the box's min or max along the ground's
                // axis.
                double gp = s.GroundSide.EndsWith("min") ? min["xyz".IndexOf(s.GroundSide[0])] / 100.0 : max["xyz".IndexOf(s.GroundSide[0])] / 100.0;
                // hb is the highest solid point above the ground plane, signed by up. It is 10 m
                // when there are no solids. With ground on zmax at 5 m and a solid from 1 to 4 m,
                // up = -1 gives max(4, 1) = 4 m.
                double hb = s.Solids.Count == 0 ? 10 : s.Solids.Max(b =>
                {
                    Box r = b.RangeBox;
                    double[] mn = { r.MinPoint.X, r.MinPoint.Y, r.MinPoint.Z }, mx = { r.MaxPoint.X, r.MaxPoint.Y, r.MaxPoint.Z };
                    int a = "xyz".IndexOf(s.GroundSide[0]);
                    return Math.Max(up * (mn[a] / 100.0 - gp), up * (mx[a] / 100.0 - gp));
                });
                // The reference height is never below the terrain's Zmin.
                s.ProfileZref = Math.Max(hb, s.GroundTerrain.Zmin);
                s.InletVelocity = s.GroundTerrain.MeanWind(s.ProfileVb0, s.ProfileZref);
                // Every inlet carries the profile's speed.
                foreach (var p in s.Inlets)
                    p.Speed = s.InletVelocity;
            }
        }

        List<Face> stray = Roles.Faces(s.Fluid)
            .Where(f => !s.OuterSide.ContainsKey(f) && Roles.Read(f) != null
                        && Roles.Read(f).Role != Role.Wall)
            .ToList();
        if (stray.Count > 0) s.Add("Inlet/outlet/open/slip/ground types must be on the outer box faces, not inside the fluid region.", stray);
        return s;
    }

    /// <summary>
    /// A max side gives -1; a min side or null gives +1.
    /// </summary>
    public static int GroundUp(string groundSide) => (groundSide ?? "").EndsWith("max") ? -1 : +1;

    /// <summary>The fastest inlet or wind against the fluid's speed of
    /// sound: the incompressible solver holds up to about Mach 0.3, and far
    /// above it the run is blocked.</summary>
    private void CheckSpeed()
    {
        // A density of 500 kg/m³ or more counts as a liquid.
        if (Flow == null || Flow.Rho >= 500) return;  // a liquid: no speed-of-sound check
        double c = 343;
        string gas = "air";
        string about = "in air is about 343 m/s";
        var lib = SoloLibrary.FromMedium(Job.Fluid(this).Item1);
        if (lib != null)
        {
            if (!lib.IsGas) return; // a library liquid: no gas sound speed
            double fT = Job.Fluid(this).Item4;
            double? cS = null;
            try { cS = SoloLibrary.SoundSpeed(lib, fT); }
            catch (ArgumentOutOfRangeException) { } // outside the library's range
            gas = lib.Name.ToLowerInvariant();
            if (cS is double ok) { c = ok; about = $"in {gas} at {Units.Show(Q.Temperature, fT, US)} is about {Units.Show(Q.Speed, c, US)}"; }
            else about = "is taken as that of air, about " + Units.Show(Q.Speed, c, US) + ", for " + gas;
        }
        bool air = gas == "air";
        // The label without its " (at x …)" position part.
        var speeds = Ports.Where(p => p.Role == Role.Inlet && p.Speed > 0).Select(p => ((p.Label ?? p.Patch).Split(" (")[0], p.Speed)).ToList();
        // The wind counts only outside the part.
        if (Type != FlowType.Internal && InletVelocity > 0) speeds.Add(("The wind", InletVelocity));
        var top = speeds.OrderByDescending(x => x.Speed).FirstOrDefault();
        // Air uses a fixed 100 m/s (about Mach 0.29); other gases use 0.3·c. At c = 343 that is
        // 103 m/s.
        if (top.Speed <= (air ? 100 : 0.3 * c)) return;
        double mach = top.Speed / c;
        string shown = $"{top.Item1} at {Units.Show(Q.Speed, top.Speed, US)} is about Mach {Fmt.F(mach, "0.0#")} (the speed of sound {about}).";
        // Above Mach 0.85 the run is blocked; between the limit and 0.85 a note is added.
        if (mach > 0.85)
            Add(shown + $" Calsavel treats the {(air ? "air" : "gas")} as incompressible, which holds up to about Mach 0.3: at this speed the results would be wrong. Lower the velocity.", blocking: true);
        else
            Add(shown + $" Calsavel treats the {(air ? "air" : "gas")} as incompressible, which holds up to about Mach 0.3 ({(air ? "100 m/s" : Units.Show(Q.Speed, 0.3 * c, US))}): above it the {(air ? "air" : "gas")}'s density changes, and the pressure drop and forces are approximate (a few % at Mach 0.4, more above).", blocking: false);
    }

    /// <summary>Whether a body's name says it turns (impeller, rotor,
    /// propeller, fan wheel, blade, turbine; English or German).</summary>
    public static bool TurningName(string name) => !string.IsNullOrEmpty(name) && Turning.IsMatch(name);
    /// <summary>
    /// Matches substrings, ignoring case, so "Blades", "Rotorblatt" and "Propeller" match. ü, ä may
    /// also be written ue, ae.
    /// </summary>
    private static readonly Regex Turning =
        new(@"impeller|rotor|propell|fan[ _-]?wheel|blade|turbine|laufrad|l(ü|ue)fterrad|fl(ü|ue)gelrad|gebl(ä|ae)serad|schaufel|turbin", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private void CheckRotating()
    {
        if (Doc == null) return;
        foreach (var b in Bodies(Doc))
        {
            if (Fluid != null && b == Fluid) continue;
            // In a flow inside a part, porous and excluded bodies are skipped; otherwise only
            // excluded bodies are.
            if ((Type == FlowType.Internal ? RoleOf(b) is not (BodyRole.Porous or BodyRole.Excluded)
                : RoleOf(b) != BodyRole.Excluded) && TurningName(b.Name))
                Add("The body '" + b.Name + "' is calculated standing still. If it turns in reality, the flow it drives is missing: replace it by a fan with its curve.", blocking: false);
        }
    }

    /// <summary>Whether the flow has anything to drive it: inlets all set by
    /// their total pressure, none above the lowest outlet, move nothing.</summary>
    private void CheckDrive()
    {
        if (Flow == null) return;
        var inlets = Ports.Where(p => p.Role == Role.Inlet).ToList();
        var outlets = Ports.Where(p => p.Role == Role.Outlet).ToList();
        // Only when every inlet is set by its total pressure.
        if (inlets.Count == 0 || outlets.Count == 0 || inlets.Any(p => p.TotalPa == null)) return; // flow inlets drive it
        // An inner fan drives the flow regardless of the ports' pressures.
        if (Doc != null && InnerFans.Read(Doc).Count > 0) return;
        // A heat study with gravity can be driven by buoyancy alone.
        if (Flow?.HeatOn == true && Flow.Gravity) return;
        // The drive is the highest inlet against the lowest outlet.
        var gMax = inlets.Max(p => p.TotalPa.Value);
        var gMin = outlets.Min(p => p.PressurePa);
        // For example, inlets at 50 and 80 Pa and outlets at 0 and 100 Pa give 80 > 0, which is
        // driven.
        if (gMax <= gMin)
            Add($"Nothing drives the flow: every inlet is set by its total pressure (highest {Units.Show(Units.PressureOf(this), gMax, US)}), and no outlet is lower ({Units.Show(Units.PressureOf(this), gMin, US)}). Raise an inlet's pressure, lower an outlet's, or give one inlet a velocity or flow rate.", blocking: true);
    }

    /// <summary>A fan on a work plane should blow toward the outlets, not
    /// back toward the inlets.</summary>
    private void CheckFansInside()
    {
        if (Doc == null) return;
        if (Type != FlowType.Internal) return;
        foreach (var f in InnerFans.Read(Doc))
        {
            int want = InnerFans.DownstreamSign(Doc, f.Plane, this);
            // 0 means the downstream side could not be told, so no note is added.
            if (want != 0 && f.Sign != want)
                Add("The fan on " + f.Plane + " blows toward the inlets, against the flow. If it should push the air to the outlet, open it (the tree's fan line) and choose 'Toward the outlet'.",
                    blocking: false);
        }
    }

    /// <summary>A porous screen on a work plane (1 Calsavel.md): only in a
    /// flow inside a part, without heat; its plane must exist and cross the
    /// fluid, and it must have a resistance.</summary>
    private void CheckScreensInside()
    {
        if (Doc == null || !Edition.Porous) return;
        var screens = InnerScreens.Read(Doc);
        if (screens.Count == 0) return;
        if (Type != FlowType.Internal || Fluid == null)
        {
            Add("A porous screen on a work plane works with the flow inside a part (a modelled fluid body): remove the screen (its line in the tree), or pick the fluid body in 1 Geometry.", blocking: true);
            return;
        }
        if (Flow?.HeatOn == true)
            Add("A porous screen on a work plane cannot be combined with heat: model the screen as a body with the Role Porous, or switch the heat off.", blocking: true);
        foreach (var s in screens)
        {
            if (InnerScreens.PlaneOf(Doc, s) == null)
                Add("The porous screen's work plane '" + s.Plane + "' no longer exists in the part: open the screen's line in the tree and choose another plane, or remove the screen.", blocking: true);
            else if (FanPreview.CutOf(Doc, new InnerFan { Plane = s.Plane, Sign = 1 }, Fluid) == null)
                Add("The porous screen's work plane '" + s.Plane + "' does not cross the fluid: choose another plane, or remove the screen.", blocking: true);
            else if (!PorousLaw.Given(s.Tag()))
                Add("The porous screen on '" + s.Plane + "' has no resistance yet: open its line in the tree and give its datasheet points or its open area.", blocking: true);
        }
    }

    /// <summary>A library fluid outside its data: the fluid's temperature
    /// and pressure and the inlets' temperatures against the library's
    /// range, inlets at different temperatures, and inlets at another
    /// temperature than the fluid.</summary>
    private void CheckLibraryFluid()
    {
        if (Flow == null) return;
        var fField = Job.Fluid(this);
        var libFluid = SoloLibrary.FromMedium(fField.Item1);
        if (libFluid == null) return;
        // The pressure reason is only read when the temperature is in range.
        var reason = SoloLibrary.RangeReason(libFluid, fField.Item4) ?? SoloLibrary.PressureReason(libFluid, SoloFluid.PressureOf(fField.Item1, Flow.PressurePa), US);
        var inlets = Inlets.Where(p => p.TempC.HasValue).ToList();
        // Each out-of-range reason once, with the faces of the inlets it concerns.
        var out_ = new List<(string Msg, List<Face> Faces)>();
        foreach (var p in inlets)
        {
            string r = SoloLibrary.RangeReason(libFluid, p.TempC.Value);
            if (r != null)
            {
                // A library with one temperature only (TMin ≥ TMax).
                if (libFluid.TMinC >= libFluid.TMaxC) r += " Set the inlets to that temperature.";
                int at = out_.FindIndex(x => x.Msg == r);
                // Inlets with the same reason share one issue.
                if (at < 0) out_.Add((r, new List<Face>(p.Faces)));
                else out_[at].Faces.AddRange(p.Faces);
            }
        }
        // The fluid's own reason is left out when an inlet gives the same message.
        if (reason != null && !out_.Any(x => x.Msg == reason || x.Msg.StartsWith(reason + " ")))
            Add(reason);
        foreach (var (msg, faces) in out_)
            Add(msg, faces);
        // Temperatures within 1e-6 °C count as equal.
        if (inlets.Count > 1 && inlets.Max(p => p.TempC.Value) - inlets.Min(p => p.TempC.Value) > 1e-6)
            Add("Inlets at different temperatures need Air or Water as the fluid.", inlets.SelectMany(p => p.Faces).ToList());
        else if (inlets.Count > 0 && out_.Count == 0
                 && Math.Abs(inlets[0].TempC.Value - fField.Item4) > 1e-6)
            Add($"The inlets are at {Units.Show(Q.Temperature, inlets[0].TempC.Value, US)} and the fluid at {Units.Show(Q.Temperature, fField.Item4, US)}. Open an inlet in 2 Boundaries and press OK: the fluid then takes the inlets' temperature.",
                inlets.SelectMany(p => p.Faces).ToList());
    }

    private void CheckLiquid()
    {
        var fF = Flow == null ? default : Job.Fluid(this);
        // Water is calculated as a liquid between 0 and 100 °C: the fluid's
        // temperature first, then the inlets'.
        if (Flow != null && SoloLibrary.FromMedium(fF.Item1) == null
            && (fF.Item1 ?? "").StartsWith("Water", StringComparison.OrdinalIgnoreCase))
        {
            // The fluid's own temperature has no faces to highlight.
            var temps = new List<(double T, List<Face> Faces)> { (fF.Item4, null) };
            temps.AddRange(Inlets.Where(p => p.TempC.HasValue).Select(p => (p.TempC.Value, p.Faces)));
            foreach (var (T, faces) in temps)
                if (T < 0 || T > 100)
                {
                    Add("Water at " + T.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " °C: we calculate water as a liquid between 0 and 100 °C. Set a temperature in that range.", faces);
                    // Only the first out-of-range temperature is reported.
                    break;
                }
        }
        if (Flow == null || Flow.Rho < 500) return;
        int fans = Ports.Count(p => p.FanCurve != null) + (Doc != null ? InnerFans.Read(Doc).Count : 0);
        if (fans > 0)
            Add($"{fans} fan curve{(fans > 1 ? "s" : "")} with a liquid: is it a pump? A pump curve is entered the same way (flow : pressure rise), with the pump's pressures (often 10⁴–10⁶ Pa); an air fan's curve barely moves water.", blocking: false);
        // Only velocity inlets (not total pressure or fan) above 5 m/s.
        var fast = Inlets.Where(p => p.TotalPa == null && p.FanCurve == null && p.Speed > 5).ToList();
        if (fast.Count > 0)
            Add("Fast for a liquid: " + string.Join(", ", fast.Select(p => (p.Label ?? p.Patch).Split(" (")[0] + " " + Units.Show(Q.Speed, p.Speed, US))) + ". Liquids in pipes usually run at 0.5–3 m/s; at these velocities the pressure drop is large (it grows with ρv²).", blocking: false);
    }

    /// <summary>The heat study's settings: the turbulence model, the fluid,
    /// the heat sources, the solid bodies' resolution and where the heat
    /// goes.</summary>
    private void CheckHeat()
    {
        // The heat checks run only for a flow inside a part with a document.
        if (Flow == null || !Flow.HeatOn || Type != FlowType.Internal || Doc == null) return;
        var sim = Store.ReadSim(Doc);
        var replaced = Turb.Replaced(Turb.Key(sim?.Turbulence), Turb.ConductsHeat(this));
        if (replaced != null)
            Add(replaced + " Choose k-ω SST or Automatic in 3 Fluid & flow to see what runs.", blocking: false);
        if (Flow.Radiation && Job.Fluid(this).Item2 >= 500 && SoloLibrary.FromMedium(Job.Fluid(this).Item1) == null)
            Add("Radiation is on and the fluid is water. Water absorbs heat radiation within a few millimetres, so walls do not exchange radiation through it. Switch radiation off for this study.", blocking: true);
        // Heat needs the fluid's specific heat and conductivity: Air or Water.
        string medium = Job.Fluid(this).Item1 ?? "Air";
        var lib = SoloLibrary.FromMedium(medium);
        if (lib != null)
            Add("A heat study needs the fluid's specific heat and thermal conductivity. We have only the density and viscosity of " + lib.Name + ", so we cannot calculate its temperatures. Choose Air or Water, or switch heat off.", blocking: true);
        else if (!medium.StartsWith("Air", StringComparison.OrdinalIgnoreCase) && !medium.StartsWith("Water", StringComparison.OrdinalIgnoreCase))
            Add("A heat study needs the fluid's specific heat and thermal conductivity. A Custom fluid has only its density and viscosity, so we cannot calculate its temperatures. Choose Air or Water, or switch heat off.", blocking: true);
        var hot = new List<(Face, Roles.Tag)>();
        bool hasRoom = false;
        // every body's heat tags.
        foreach (var b in Bodies(Doc))
            foreach (Face f in b.Faces)
            {
                var tag = Roles.Read(f);
                // Only power, flux and held temperature count as heat sources.
                if (tag != null && tag.IsHeat && tag.Kind is "heat_power" or "heat_flux" or "heat_temp")
                    hot.Add((f, tag));
                // Any face given to the room or a film coefficient counts as surroundings.
                if (tag != null && tag.Kind is "heat_room" or "heat_h") hasRoom = true;
            }
        double street = 0;
        var unsettled = new List<string>();
        if (Flow.Conduction)
        {
            if (Solids.Count == 0)
                Add("Heat through the solid parts is on, but the study has no solid body: mark the parts that conduct (a heat sink, a housing) as solid bodies in 1 Geometry, or choose 'With heat sources' in 3 Fluid & flow.");
            bool attached = false;
            foreach (var s in Solids)
            {
                var bt = Store.ReadBody(s);
                // The heat made by the bodies, in W.
                street += bt?.PowerW ?? 0;
                // Bodies whose material is only guessed are named in a note below.
                if (string.IsNullOrEmpty(bt?.Material) && Materials.For(bt, s).unknown) unsettled.Add(s.Name);
                if (bt?.Outside == "room" || bt?.Outside == "h") attached = true;
            }
            // A solid body only a few cells thick has its inside temperature
            // unresolved with a Standard mesh.
            try
            {
                var job = Job.Make(this, Store.ReadSim(Doc) ?? new SimSettings(), "Standard", false);
                // Without the still-air estimate, a cell is half the Standard cell size.
                double d = job.CellM / 2;
                try
                {
                    if (StillAir.Box(this))
                    {
                        var g = StillAir.Estimate(this);
                        if (g != null && g.AreaM2 > 0)
                        {
                            var rb = Fluid.RangeBox;
                            double vol = (rb.MaxPoint.X - rb.MinPoint.X)
                                       * (rb.MaxPoint.Y - rb.MinPoint.Y) * (rb.MaxPoint.Z - rb.MinPoint.Z) / 1e6;
                            // The still-air estimate lowers the cell size near the solids to
                            // sqrt(5·A / (0.35·N)), where A is StillAir's area and N is the box's
                            // cell count (at least 20000). It never rises above the Standard cell.
                            // For example, A 0.5 m², a 1 m³ box and 0.02 m cells give N = 125000
                            // and d = sqrt(2.5 / 43750) ≈ 7.6 mm.
                            d = Math.Min(job.CellM, Math.Sqrt(5.0 * g.AreaM2 / (0.35 * Math.Max(20000, vol / (job.CellM * job.CellM * job.CellM)))));
                            // Thin solids take finer cells near them.
                            double thin = 1e9;
                            foreach (var s in Solids)
                            { double a = 0; foreach (Face f in s.Faces) a += f.Evaluator.Area;
                              // 2·V/A is close to the thickness of a thin body; the volume is in
                              // cm³ and the area in cm², both turned to metres. For example, a 10
                              // × 10 × 0.2 cm plate has 20 cm³ and 208 cm², which gives 2·2e-5 /
                              // 0.0208 ≈ 1.9 mm.
                              if (a > 0) thin = Math.Min(thin, 2 * (s.Volume[TolCm] * 1e-6) / (a * 1e-4)); }
                            // The cell is kept at 2.5 across the thinnest solid, but is never cut
                            // below a third of the size found above.
                            if (thin < 1e8 && d > thin / 2.5) d = Math.Max(thin / 2.5, d / 3);
                        }
                    }
                }
                catch { }
                foreach (var s in Solids)
                {
                    // Estimated smallest thickness: the oriented box's
                    // shortest side.
                    var ob = s.OrientedMinimumRangeBox;
                    double dx = ob.DirectionOne.Length, dy = ob.DirectionTwo.Length,
                           dz = ob.DirectionThree.Length;
                    // The shortest side of the oriented box, cm to m.
                    double thick = Math.Min(Math.Min(dx, dy), dz) / 100;
                    // Cells across the thinnest part. The Fine hint divides by 0.7.
                    double ny = thick / Math.Max(1e-9, d);
                    if (ny < 4)
                        Add($"{s.Name} is only about {Math.Max(1, Math.Round(ny)):0} cells thick with a Standard mesh ({Units.Show(Q.SmallLength, thick, US)} at its thinnest): its inside temperature is not resolved. Choose Fine in 4 Mesh{(ny / 0.7 < 4 ? $" (still about {Math.Round(ny / 0.7):0} cells)" : "")}.", blocking: false);
                }
            }
            catch { }
            // The sun reaches only what is given to the surroundings.
            if (Flow.SunOn && !attached && !hasRoom)
                Add("The sun is on, but no face is given to the surroundings: in 2 Boundaries set a solid body's other faces (or single faces) to Still room air or a Breeze, else the sun reaches nothing.", blocking: false);
            // A heat setting on a face against the fluid does nothing.
            var wet = new System.Collections.Generic.HashSet<string>(BoundaryModel.Wetted(this));
            wet.UnionWith(BoundaryModel.Against(this).Keys);
            // Only the first such face is reported.
            foreach (var hit in hot.Where(x => wet.Contains(BoundaryModel.Key(x.Item1))).Take(1))
            {
                var face = hit.Item1;
                Add("A face set to heat or hold a temperature lies against the fluid: there the heat passes into the fluid by itself and the setting does nothing. Give the body its power instead (2 Boundaries › the body's row), or put the setting on a face that faces the outside.", new List<Face> { face }, blocking: false);
            }
            if (unsettled.Count > 0)
                Add("The material of " + string.Join(", ", unsettled.Take(3)) + (unsettled.Count > 3 ? " …" : "") + " is only a suggestion (the STEP file names no material): confirm or choose it in 2 Boundaries (the body's row › Material).", blocking: false);
        }
        // Nothing heats when there are no hot faces and no body power, and every inlet is at one
        // temperature (an inlet without one counts as the fluid's).
        if (hot.Count == 0 && street <= 0 && Inlets.Select(p => p.TempC ?? Job.Fluid(this).Item4).Distinct().Count() <= 1)
            if (!Flow.SunOn || !hasRoom && !Solids.Any(b => { var o = Store.ReadBody(b)?.Outside; return o == "room" || o == "h"; }))
                Add((Flow.Conduction ? "Nothing makes heat yet: in 2 Boundaries give a solid body the heat it makes (W), or a face its power or a temperature it is held at."
                    : "Heat transfer is on, but no face makes heat yet: in 2 Boundaries give a face (a chip, a heater, a hot wall) its power, or a temperature it is held at.")
                    + (Flow.Gravity ? "" : " Or switch heat transfer off in 3 Fluid & flow."),
                    blocking: !Flow.Gravity);
        try
        {
            // HeatSetup's red checks block the run. A failure while building it adds nothing.
            foreach (var c in HeatSetup.Build(Doc, this).Checks.Where(c => c.Item2 == "red"))
                Add(c.Item1, blocking: true);
        }
        catch { }
        if (InnerFans.Read(Doc).Count > 0)
            Add("A fan inside the part cannot be combined with heat: set the flow at the inlets instead (the fan's flow rate) and remove the inside fan for the heat run.", blocking: true);
        if (Inlets.Any() && !Outlets.Any())
            Add("The heat cannot leave: the part has no outlet. Add an outlet (or an opening) where the warm fluid goes out.", blocking: true);
        // 0 when there are no inlets.
        double flow = Inlets.Select(p => p.Speed).DefaultIfEmpty(0).Max();
        if (!Flow.Gravity && flow < 1)
        {
            if (hot.Count > 0 || street > 0)
                Add("Gravity is off, but the flow is slow (inlets up to " + Units.Show(Q.Speed, flow, US) + "): warm fluid rising (natural convection) will matter. Switch Gravity on in 3 Fluid & flow.", blocking: false);
        }
        // Only the first flux above 5·10⁴ W/m² is reported.
        foreach (var (face, tag) in hot.Where(x => x.Item2.Kind == "heat_flux" && x.Item2.Value > 5e4).Take(1))
            Add(Fmt.Sig4(tag.Value) + " W/m² is a lot (a hot plate gives about 10⁴): check the value and its unit.",
                new List<Face> { face }, blocking: false);
    }

    /// <summary>
    /// Issues block unless told otherwise. Null faces become an empty list.
    /// </summary>
    private void Add(string msg, List<Face> faces = null, bool blocking = true)
        => Issues.Add(new Issue { Message = msg, Faces = faces ?? new List<Face>(), Blocking = blocking });

    private string PortLines()
    {
        if (StillAir.Is(this)) return "\nStill air: open to the room, the warm air rises out through the top (no inlet speed is set; the run finds the flow)";
        // With one inlet and at most one outlet, only InletVelocity is shown.
        return Inlets.Count() <= 1 && Outlets.Count() <= 1 ? $"\nInlet: {Units.Show(SpeedQ, InletVelocity, US)}"
            : string.Concat(Ports.Select(p => "\n" + p.Label + ": "
                + (p.Role == Role.Inlet ? Units.Show(SpeedQ, p.Speed, US) : Units.Show(Units.PressureOf(this), p.PressurePa, US))));
    }
    private Q SpeedQ => Type == FlowType.Internal ? Q.Speed : Q.WindSpeed;

    public string Report()
    {
        string head = "Fluid: " + (StillAir.Is(this) ? "Still air round the part" : FlowSettings.Label(Type))
                    + (TypeDetected ? " (not confirmed yet: Geometry)" : "") + "\n";
        if (Issues.Count == 0)
        {
            string body = Type switch
            {
                FlowType.ExternalAuto => $"Study OK.\nSolid bodies: {string.Join(", ", Solids.Select(b => b.Name))}\nWind: {Units.Show(Q.WindSpeed, Flow.WindSpeed, US)} along {Flow.WindDir}, up {Flow.Up}, " + (Flow.Ground ? $"on the ground (z0 {Units.Show(Q.Length, Flow.Z0, US)})" : "free in the air"),
                FlowType.Internal => Fluid == null
                    ? $"Study OK.\nOpenings: {Openings.Count} on {string.Join(", ", Openings.Select(o => o.Body.Name).Distinct())}"
                      + PortLines()
                    : $"Study OK.\nFluid body: {Fluid.Name}" + PortLines(),
                _ => $"Study OK.\nFluid body: {Fluid.Name}; solid bodies: {string.Join(", ", Solids.Select(b => b.Name))}\nInlet: {Units.Show(SpeedQ, InletVelocity, US)}"
                     + (WindProfile ? $" (EN 1991-1-4 profile at {Units.Show(Q.Length, ProfileZref, US)}, terrain {GroundTerrain.Cat})" : "")
                     + (GroundSide != null ? "; ground: " + GroundSide : "; no ground (free stream)"),
            };
            return head + body;
        }
        // Each issue with its advice, then whether anything blocks the run.
        return head + string.Join("\n", Issues.Select(i => "• " + Advice.Explain(i.Message, "   "))) + (Ok ? "\n\nNothing blocks the run." : "\n\nThe faces concerned are highlighted.");
    }
}
