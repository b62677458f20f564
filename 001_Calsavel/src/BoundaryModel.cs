/*
 * Builds the rows of the boundary-condition table for a Study and writes back the tags that those
 * rows edit, onto faces, edges and bodies. Build walks the study in a fixed order: external region
 * sides, fluid patches, porous bodies, solid bodies with their tagged and expanded faces,
 * contacts, then openings. Describe and ValueText fill each row's right-hand text. Patches merges
 * fluid faces, using SurfaceKey to compare surfaces, and Against and Wetted find fluid–solid
 * contact by matching face areas and bounding boxes, caching their results per Steps.Hash of the
 * document in static dictionaries. SetTag, AddGroup, Remove, Split and Merge change the tags and
 * groups that the next Build reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>The boundary-condition table: one row per fluid patch, porous body, solid body,
/// contact and opening, with what each is set to and whether it is settled.</summary>
public static class BoundaryModel
{
    /// <summary>
    /// The invariant culture keeps face keys and numbers in row text the same whatever the user's
    /// locale.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>
    /// Formats an interpolated string with the invariant culture, so decimals in labels always use
    /// a point.
    /// </summary>
    static string Inv(FormattableString s) => FormattableString.Invariant(s);

    /// <summary>A face's row key, from its transient key.</summary>
    public static string Key(Face f) => "f" + f.TransientKey.ToString(C);

    /// <summary>Every fluid face that lies against a solid's face, with that solid's name.
    /// The match is geometric — the same area, the same bounds within a tolerance — because
    /// a transient key only holds until the next edit rebuilds the model. Coplanar
    /// neighbours give nothing back.</summary>
    public static Dictionary<string, string> Against(Study st)
    {
        // Stays empty, and is returned that way, when there is no fluid or no solid, or when any
        // step below throws.
        var pairs = new Dictionary<string, string>();
        try
        {
            if (st.Fluid == null || st.Solids.Count == 0) return pairs;
            // One scan per geometry, not per repaint.
            string key = Steps.Hash(st.Doc);
            // A cache hit returns the stored dictionary itself, so every caller for the same
            // geometry shares one instance.
            if (key != null && againstCache.TryGetValue(key, out var cached)) return cached;
            // Each solid face is flattened once into its body name plus area and range box, so the
            // search below does not re-evaluate solid geometry for every fluid face.
            var solids = st.Solids
                .SelectMany(b => b.Faces.Cast<Face>().Select(f => (b.Name, A: Bounds(f))))
                .ToList();
            foreach (Face f in st.Fluid.Faces)
            {
                var my = Bounds(f);
                // Faces without a positive area are never matched.
                if (my.A <= 0) continue;
                // The box tolerance is half a percent of the fluid face's largest extent, floored
                // at 1e-6: a face spanning 0.2 by 0.1 by 0 gets 0.001. Areas must also agree
                // within half a percent of the fluid face's own area.
                double tol = 0.005 * Math.Max(1e-6, Enumerable.Max(Enumerable.Range(0, 3),
                    i => my.Max[i] - my.Min[i]));
                // The first solid face that passes both tests wins; when none does, the default
                // tuple has a null name and nothing is recorded.
                var hit = solids.FirstOrDefault(x =>
                    Math.Abs(x.A.A - my.A) <= 0.005 * my.A
                    && Enumerable.Range(0, 3).All(i =>
                        Math.Abs(x.A.Min[i] - my.Min[i]) <= tol
                        && Math.Abs(x.A.Max[i] - my.Max[i]) <= tol));
                // Entries are keyed by Key of the fluid face, which is why Build looks them up
                // with Key of a patch's first face.
                if (hit.Item1 != null) pairs[Key(f)] = hit.Item1;
            }
            if (key != null)
            {
                // Once more than 20 geometries are stored the whole cache is dropped rather than
                // trimmed, which bounds its size.
                if (againstCache.Count > 20) againstCache.Clear();
                againstCache[key] = pairs;
            }
        }
        catch { }
        return pairs;
    }

    /// <summary>
    /// Against results per document hash; entries live until the count passes 20.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> againstCache = new();

    /// <summary>
    /// Wetted results per document hash, cleared by the same rule as againstCache.
    /// </summary>
    static readonly Dictionary<string, HashSet<string>> wetCache = new();

    /// <summary>The solid faces in contact with the fluid, found by the same geometric match.</summary>
    public static HashSet<string> Wetted(Study st)
    {
        var keys = new HashSet<string>();
        try
        {
            if (st.Fluid == null || st.Solids.Count == 0) return keys;
            string ckey = Steps.Hash(st.Doc);
            if (ckey != null && wetCache.TryGetValue(ckey, out var cached)) return cached;
            // The direction is the reverse of Against: fluid faces are boxed once and each solid
            // face is tested against them, so the keys collected belong to solid faces.
            var mine = st.Fluid.Faces.Cast<Face>().Select(WetBounds).ToList();
            foreach (var b in st.Solids)
            foreach (Face f in b.Faces)
            {
                var my = WetBounds(f);
                if (my.A <= 0) continue;
                // Same tests as Against, taken from the solid face: positive area, areas within
                // half a percent, and every box coordinate within half a percent of its largest
                // extent.
                double tol = 0.005 * Math.Max(1e-6, Enumerable.Max(Enumerable.Range(0, 3),
                    i => my.Max[i] - my.Min[i]));
                if (mine.Any(x => Math.Abs(x.A - my.A) <= 0.005 * my.A
                    && Enumerable.Range(0, 3).All(i =>
                        Math.Abs(x.Min[i] - my.Min[i]) <= tol
                        && Math.Abs(x.Max[i] - my.Max[i]) <= tol)))
                    keys.Add(Key(f));
            }
            if (ckey != null)
            {
                if (wetCache.Count > 20) wetCache.Clear();
                wetCache[ckey] = keys;
            }
        }
        catch { }
        return keys;
    }

    /// <summary>The table, top to bottom. A face with no tag renders with its default:
    /// a no-slip wall, or symmetry where that is the face's default.</summary>
    public static List<BRow> Build(PartDocument doc, Study st, ISet<string> expanded = null)
    {
        var rows = new List<BRow>();
        // Maps each face key named by an issue to whether any issue naming it is blocking; a face
        // named by one blocking and one non-blocking issue maps to true.
        var problems = st.Issues.SelectMany(i => i.Faces.Select(f => (Key: Key(f), i.Blocking)))
            .GroupBy(x => x.Key).ToDictionary(g => g.Key, g => g.Any(x => x.Blocking));
        // Status glyph: a face with a blocking issue gives ✗, issues that are all non-blocking
        // give !, and with no issue the row shows ● when set and · otherwise. Passing no faces
        // reduces it to the set flag.
        string Dot(IEnumerable<Face> faces, bool set)
        {
            bool? bad = null;
            foreach (Face f in faces) if (problems.TryGetValue(Key(f), out bool b)) bad = (bad ?? false) || b;
            return bad is true ? "✗" : bad == false ? "!" : set ? "●" : "·";
        }
        // Auto external studies get the four fixed region rows and no patch rows, since the fluid
        // section below skips that type.
        if (st.Type == FlowType.ExternalAuto) rows.AddRange(AutoSides(st));
        else if (st.Type == FlowType.ExternalBox && st.GroundSide == null && st.UpSource != "ground")
        {
            // The up-direction row only appears for a box study with no ground side, no ground as
            // up source and no air box in use; its dot stays ○ while SoloUpConfirm still needs an
            // answer.
            if (!st.Flow!.AirBox || AirBox.Of(st) == null)
                rows.Add(new BRow { Key = "side:upaxis", Kind = "side", Side = "upaxis",
                    Label = "Study · up direction", TypeText = $"Up = {st.UpAxis}" + SoloUpConfirm.RowWords(st),
                    ValueText = "lift is measured along it", DirText = "",
                    Dot = SoloUpConfirm.Needed(st) ? "○" : "●" });
        }
        if (st.Type != FlowType.ExternalAuto && st.Fluid != null)
        {
            // Box studies list only the faces recorded in OuterSide; other studies take every
            // fluid face from Roles.Faces.
            var boundary = st.Type == FlowType.ExternalBox
                ? st.OuterSide.Keys.ToList()
                : Roles.Faces(st.Fluid).ToList();
            // Only Internal studies run Against; other types get an empty map, so no label gains
            // an "against" suffix.
            var against = st.Type == FlowType.Internal ? Against(st) : new();
            foreach (var patch in Patches(boundary))
            {
                // A patch's tag, group, normal and label all come from its first face; Patches
                // only joins faces with equal role and roughness.
                var tag = Roles.Read(patch[0]);
                string m;
                string side;
                string label;
                // A box side takes the air box's label first and falls back to the fixed SideLabel
                // table; other patches are named by their 1-based face index, or by their face
                // count.
                if (st.Type == FlowType.ExternalBox && st.OuterSide.TryGetValue(patch[0], out side))
                    label = AirBox.SideLabel(st, side) ?? SideLabel[side];
                else
                    label = patch.Count == 1
                        ? $"face {Index(st.Fluid, patch[0])} ({Shape(patch[0])})"
                        : $"{patch.Count} faces ({Shape(patch[0])})";
                m = label;
                var grp = Roles.Group(patch[0]);
                // Grouped faces share a row key built from the group id; ungrouped patches are
                // keyed by their first face.
                var r = new BRow { Key = grp != null ? "group:" + grp : "patch:" + Key(patch[0]),
                    Kind = grp != null ? "group" : "patch",
                    Label = st.Fluid.Name + " · " + m
                        + (patch.Count > 1 && st.Type == FlowType.ExternalBox ? $" ({patch.Count} faces)" : "")
                        + (against.TryGetValue(Key(patch[0]), out string mate) ? " · against " + mate : ""),
                    Body = st.Fluid, Faces = patch, Tag = tag,
                    OutNormal = Geometry.Normal(patch[0]),
                    Default = st.DefaultFor(patch[0]) == Role.SlipSymmetry ? Roles.Info(Role.SlipSymmetry).Label : "Wall (no-slip)",
                    Dot = Dot(patch, tag != null) };
                // For an untagged patch Describe uses the Default set just above.
                Describe(r, st);
                rows.Add(r);
            }
        }
        foreach (var body in st.Porous)
        {
            // An untagged porous body is shown with an empty BodyTag rather than skipped.
            var bt = Store.ReadBody(body) ?? new BodyTag();
            var rr = new BRow { Key = "porous:" + body.Name, Kind = "porous",
                Label = body.Name + " · porous", Body = body, Faces = Roles.Faces(body).ToList(),
                Default = "the flow passes through it" };
            bool us = st.US;
            // A density of 500 or more counts as liquid; with no flow settings 1.2 is assumed,
            // which counts as gas.
            bool liquid = (st.Flow?.Rho ?? 1.2) >= 500;
            rr.TypeText = "Porous · " + PorousLaw.ModeText(bt);
            rr.ValueText = PorousLaw.Summary(bt, us, liquid);
            // A honeycomb with the default "thin" direction is shown along its axis; any other
            // null direction falls back to "thin", which leaves the direction column empty.
            string dir = bt.PorMode == "honeycomb" && (bt.PorDir ?? "thin") == "thin"
                ? "axis" : bt.PorDir;
            if (dir == null) dir = "thin";
            rr.DirText = dir == "thin" ? "" : PorousLaw.DirText(new BodyTag { PorDir = dir },
                PorousAxis.Name(PorousAxis.Parse(bt.PorAxis) ?? PorousAxis.Guess(body, out _)));
            // Porous rows pass no faces into Dot, so their glyph reflects only whether the porous
            // law is given.
            rr.Dot = Dot(Array.Empty<Face>(), PorousLaw.Given(bt));
            rows.Add(rr);
        }
        foreach (var body in st.Solids)
        {
            // bt may be null here; each use below guards it with ?. or a default.
            var bt = Store.ReadBody(body);
            var br = new BRow { Key = "body:" + body.Name, Kind = "body",
                Label = body.Name + " · " + SoloTerms.BodyRowWords(body), Body = body,
                Faces = Roles.Faces(body).ToList(), Default = "Wall (no-slip)",
                Tag = bt?.Boundary == Role.SlipSymmetry ? new Roles.Tag { Role = Role.SlipSymmetry } : null };
            // A body-wide slip setting shows as a synthetic tag, so its label comes from the role
            // table; anything else reads as a no-slip wall.
            br.TypeText = (br.Tag != null ? Roles.Info(br.Tag.Role).Label : "Wall (no-slip)") + " · all other faces";
            br.ValueText = "";
            br.DirText = "";
            if (st.Type == FlowType.Internal && st.Fluid != null)
            {
                // Against entries naming this body are turned back into fluid face indexes; keys
                // that match no current fluid face are dropped.
                var neighbours = Against(st).Where(kv => kv.Value == body.Name)
                    .Select(kv => st.Fluid.Faces.Cast<Face>()
                        .FirstOrDefault(f => Key(f) == kv.Key))
                    .Where(f => f != null).Select(f => $"{st.Fluid.Name} · face {Index(st.Fluid, f!)}")
                    .ToList()!;
                // Shown only without conduction, cut to the first three with … when there are
                // more; with heat on, the text asks for the body's heat there.
                if (neighbours.Count > 0 && !(st.Flow?.Conduction ?? false))
                    br.ValueText = "touches the fluid at " + string.Join(", ", neighbours.Take(3))
                        + (neighbours.Count > 3 ? " …" : "")
                        + (st.Flow?.HeatOn ?? false ? ": give its heat there" : "");
            }
            bool suggested = false;
            // With conduction the value column switches to the body's material, power and coating,
            // and TypeText to its outside heat card.
            if ((st.Flow?.HeatOn ?? false) && st.Flow.Conduction)
            {
                var (m, found) = Materials.For(bt, body);
                // A material counts as suggested when Materials.For found one but the body names
                // none of its own; the row then shows ○ instead of ●.
                suggested = found && string.IsNullOrEmpty(bt?.Material);
                br.ValueText = $"{m.Name.Split(" (")[0]}{(found && string.IsNullOrEmpty(bt?.Material) ? " (suggested: confirm it)" : m.Name.EndsWith(" (from the CAD model)") ? " (from the CAD model)" : "")}"
                    + ((bt?.PowerW ?? 0) > 0 ? " · makes " + Fmt.SigN(bt!.PowerW, 3) + " W" : "")
                    + ((bt?.CoatMm ?? 0) > 0 ? " · coated " + Fmt.SigN(bt!.CoatMm, 2) + " mm" : "");
                // Outside "room" and "h" pick their cards; every other value, null included, maps
                // to heat_none.
                string heatPreset = bt?.Outside == "room" ? "heat_room"
                    : bt?.Outside == "h" ? "heat_h" : "heat_none";
                br.TypeText = HeatCards.Title(heatPreset, bt?.OutsidePreset)
                    + (heatPreset == "heat_h" ? " h " + Fmt.SigN(bt!.OutsideH, 3) : "")
                    + " · all other faces";
                // The wetted test overrides the heat card title and the still-air test overrides
                // both, so the last true test decides the text.
                if (br.Faces.Count > 0 && br.Faces.All(f => Wetted(st).Contains(Key(f))))
                    br.TypeText = "All its faces against the fluid";
                if (StillAir.Box(st)) br.TypeText = "All its faces in the air";
            }
            // Body rows pass no faces to Dot, so they show ● unless the suggestion rule turns it
            // to ○.
            br.Dot = Dot(Array.Empty<Face>(), true);
            if (suggested && br.Dot == "●") br.Dot = "○";
            rows.Add(br);
            // Only faces with their own tag get sub-rows: a group becomes one row, an ungrouped
            // face its own row.
            var set = Roles.Faces(body).Where(f => Roles.Read(f) != null).ToList();
            bool heat = (st.Flow?.HeatOn ?? false) && st.Flow.Conduction;
            var shown = new HashSet<string>();
            foreach (var g in set.GroupBy(f => Roles.Group(f) ?? Key(f)))
            {
                var faces = g.ToList();
                var tag = Roles.Read(faces[0]);
                var r = new BRow
                {
                    Key = Roles.Group(faces[0]) != null ? "group:" + Roles.Group(faces[0]) : "face:" + Key(faces[0]),
                    Kind = Roles.Group(faces[0]) != null ? "group" : "face",
                    Label = faces.Count == 1
                        ? $"face {Index(body, faces[0])} ({Shape(faces[0])})"
                        : $"{faces.Count} faces picked together",
                    Indent = 1, Body = body, Faces = faces, Tag = tag, Default = "Wall (no-slip)",
                    Dot = Dot(faces, true)
                };
                Describe(r, st);
                // Under conduction a heat tag's card title replaces the role label, marking that
                // it overrides the body's default.
                if (heat && tag != null && tag.IsHeat)
                    r.TypeText = HeatCards.Title(tag) + " · overrides the default";
                rows.Add(r);
                // Remembered so that the expanded listing below does not repeat a face already
                // shown.
                foreach (Face f in faces) shown.Add(Key(f));
            }
            // When the user expanded the body, each remaining face is listed untagged, with the
            // body's type text up to its first · as the default.
            if (expanded != null && expanded.Contains(body.Name))
                foreach (Face f in body.Faces)
                {
                    if (shown.Contains(Key(f))) continue;
                    var r = new BRow { Key = "face:" + Key(f), Kind = "face",
                        Label = $"face {Index(body, f)} ({Shape(f)})", Indent = 1,
                        Body = body, Faces = new List<Face> { f }, Default = br.TypeText.Split('·')[0].Trim() };
                    Describe(r, st);
                    // Forced to ·, since these faces carry no tag of their own.
                    r.Dot = "·";
                    rows.Add(r);
                }
        }
        if (st.Type == FlowType.Internal)
        {
            // The contacts section needs heat, conduction and at least two solids.
            if ((st.Flow?.HeatOn ?? false) && st.Flow.Conduction && st.Solids.Count > 1)
            {
                var touching = HeatSetup.Touching(st);
                var existing = HeatSetup.ReadContacts(st.Flow);
                rows.Add(new BRow { Key = "contacts", Kind = "contacts",
                    Label = "Contacts between solid bodies", Editable = false, Dot = "●",
                    TypeText = touching.Count == 0 ? "none touch" : $"{touching.Count} found by Calsavel",
                    ValueText = touching.Count == 0 ? "" : "click one to set it", DirText = "" });
                foreach (var (a, b) in touching)
                {
                    var c = HeatSetup.Find(existing, a, b);
                    var bodyA = st.Solids.FirstOrDefault(x => x.Name == a);
                    var bodyB = st.Solids.FirstOrDefault(x => x.Name == b);
                    // Without a stored contact the larger of the two bodies' own ContactR values
                    // is shown; 0 on both means perfect contact and a ○ dot.
                    double fallback = Math.Max(Store.ReadBody(bodyA)?.ContactR ?? 0,
                        Store.ReadBody(bodyB)?.ContactR ?? 0);
                    // Body holds the first body and Side the second body's name; the key's a|b
                    // form names the pair.
                    rows.Add(new BRow { Key = "contact:" + a + "|" + b, Kind = "contact",
                        Label = $"{a} ↔ {b}", Indent = 1, Body = bodyA, Side = b,
                        Dot = c != null || fallback > 0 ? "●" : "○",
                        TypeText = c?.Text
                            ?? (fallback > 0 ? $"Resistance {Fmt.SigN(fallback, 3)} K·cm²/W (the bodies' own)"
                                : "Perfect contact · default"),
                        ValueText = "", DirText = "" });
                }
            }
        }
        if (st.Type == FlowType.Internal && st.Fluid == null)
        {
            // Openings are listed only for Internal studies with no fluid body, numbered from 1 in
            // the order st.Openings gives them.
            foreach (var ((body, edge, tag), i) in st.Openings.Select((o, n) => (o, n + 1)))
            {
                var al = Geometry.OpeningLoop(edge);
                // The hydraulic diameter is multiplied by 1000 and printed with at most one
                // decimal; without an opening loop the suffix is left out and the area is 0.
                var r = new BRow { Key = "opening:" + edge.TransientKey.ToString(C),
                    Kind = "opening",
                    Label = $"Opening {i} on {body.Name}"
                        + (al != null ? Inv($" (D_h {Fmt.F(al.HydraulicD * 1000, "0.#")} mm)") : ""),
                    Body = body, Edge = edge, Tag = tag,
                    Indent = 0, OpeningArea = al?.Area ?? 0 };
                Describe(r, st);
                // Openings always show ●, whatever their tag.
                r.Dot = "●";
                rows.Add(r);
            }
        }
        return rows;
    }

    static int Index(SurfaceBody b, Face f)
    {
        // 1-based position of f among b's faces, matched by transient key; 0 when it is not found.
        int i = 0;
        foreach (Face x in b.Faces) { i++; if (x.TransientKey == f.TransientKey) return i; }
        return 0;
    }

    /// <summary>Flat, cylindrical, or curved — for knowing which to touch.</summary>
    static string Shape(Face f)
    {
        // Any exception while reading the surface type yields the word "face", so a label is still
        // produced.
        try
        {
            if (f.SurfaceType == SurfaceTypeEnum.kPlaneSurface) return "flat";
            if (f.SurfaceType == SurfaceTypeEnum.kCylinderSurface) return "cylindrical";
            return "curved";
        }
        catch { return "face"; }
    }

    /// <summary>The right-hand columns. An opening's area is its own; anything else sums
    /// its faces', or takes the area of the port they belong to.</summary>
    static void Describe(BRow r, Study st)
    {
        Roles.Tag? t = r.Tag;
        // Untagged rows show their Default with " · default" and empty value and direction
        // columns.
        if (t == null)
        {
            r.TypeText = r.Default + " · default";
            r.ValueText = "";
            r.DirText = "";
            return;
        }
        r.TypeText = Roles.Info(t.Role).Label;
        // Openings use their own loop area; other rows sum their faces' areas.
        double a = r.Kind == "opening" ? r.OpeningArea : r.Faces.Sum(Geometry.AreaM2);
        try
        {
            // A port holding any of the row's face keys replaces the summed area when its own area
            // is positive; a failed lookup keeps the sum.
            var port = r.Kind == "opening" || r.Faces.Count == 0 ? null
                : st.Ports.Concat(st.PartPorts).FirstOrDefault(p =>
                    r.Faces.Any(f => p.Keys.Contains(f.TransientKey)));
            if (port != null && port.AreaM2 > 0) a = port.AreaM2;
        }
        catch { }
        r.ValueText = ValueText(t, a, st);
        // Only inlets have a direction: Internal inlets are always normal to the face, others show
        // the tag's vector through DirText.
        r.DirText = t.Role == Role.Inlet
            ? (st.Type == FlowType.Internal ? "normal to the face" : DirText(t.DirVector))
            : "";
    }

    public static string ValueText(Roles.Tag t, double areaM2, Study st)
    {
        switch (t.Role)
        {
            case Role.Inlet:
                bool us = st.US;
                // Wind inlets append the profile speed at the reference height only when a wind
                // profile is on and the inlet velocity is positive.
                if (t.Kind == "wind")
                    return $"v_b,0 {Units.Show(Q.WindSpeed, t.Value, us)} · EN 1991-1-4"
                        + (st.WindProfile && st.InletVelocity > 0
                            ? $" (= {Units.Show(Q.WindSpeed, st.InletVelocity, us)} at {Units.Show(Q.Length, st.ProfileZref, us)})" : "");
                // Internal flows show inlet speeds as Speed, external ones as WindSpeed.
                Q q = st.Type == FlowType.Internal ? Q.Speed : Q.WindSpeed;
                // A flow-rate inlet also shows the mean speed Value / area when the area is known:
                // 0.01 over 0.02 gives 0.5, which Units.Show then formats.
                if (t.Kind == "flow")
                    return Units.Show(Q.FlowRate, t.Value, us)
                        + (areaM2 > 0 ? " (= " + Units.Show(q, t.Value / areaM2, us) + ")" : "");
                // A total pressure within 1e-12 of zero is described as open to the surroundings.
                if (t.Kind == "ptotal")
                    return (Math.Abs(t.Value) < 1e-12 ? "open to the surroundings · " : "")
                        + "total " + Units.Show(Units.PressureOf(st), t.Value, us);
                if (t.Kind == "fan") return FanEditor.Summary(t.FanCurve, us);
                return Units.Show(q, t.Value, us);
            case Role.Outlet:
                // Kind "flow" shows a flow rate drawn in; every other outlet kind is read as a
                // pressure.
                return t.Kind == "flow" ? Units.Show(Q.FlowRate, t.Value, st.US) + " drawn in"
                    : Units.Show(Units.PressureOf(st), t.Value, st.US);
            case Role.Ground:
                // Ground with no terrain uses category II; the last " · " segment of its label is
                // shown, or its category when the label is null.
                var terrain = Terrain.Of(t.Terrain ?? "II");
                return terrain.Label?.Split(" · ").Last() ?? "terrain " + terrain.Cat;
            case Role.Wall:
                if (t.IsHeat)
                {
                    string em = t.Emis > 0 ? " · emissivity " + t.Emis.ToString("0.##", C) : "";
                    string where = t.TaC is double ta ? " at " + Units.Show(Q.Temperature, ta, st.US) : "";
                    // An unknown heat kind reads as insulated; the emissivity is added only when
                    // positive, and the roughness only in Internal studies.
                    string heat = t.Kind switch
                    {
                        "heat_power" => "heat " + Fmt.Sig4(t.Value) + " W",
                        "heat_flux" => "heat " + Fmt.Sig4(t.Value) + " W/m²",
                        "heat_temp" => "held at " + Units.Show(Q.Temperature, t.Value, st.US),
                        "heat_room" => "still room air" + where,
                        "heat_h" => "h " + Fmt.SigN(t.Value, 3) + " W/m²·K to "
                            + (t.TaC is double th ? Units.Show(Q.Temperature, th, st.US) : "the room air"),
                        _ => "insulated"
                    };
                    return heat + em
                        + (t.IsRough && st.Type == FlowType.Internal ? " · " + Roughness.Text(t, st.US) : "");
                }
                // Plain walls show only roughness, and only in Internal studies; Symmetry and
                // other roles fall through to an empty string.
                if (t.IsRough && st.Type == FlowType.Internal) return Roughness.Text(t, st.US);
                return "";
        }
        return "";
    }

    /// <summary>
    /// Components below 0.0005 in magnitude print as 0, the rest with up to three decimals:
    /// (0.0002, -1, 0.70711) becomes (0, -1, 0.707). A null vector means normal to the face.
    /// </summary>
    public static string DirText(double[]? v) => v == null ? "normal to the face"
        : "(" + string.Join(", ", v.Select(x => (Math.Abs(x) < 0.0005 ? 0.0 : x).ToString("0.###", C))) + ")";

    /// <summary>An External study's fluid region as fixed rows: the upstream inlet, the
    /// downstream outlet, the symmetry sides and top, and the floor.</summary>
    static IEnumerable<BRow> AutoSides(Study st)
    {
        // Yields its rows lazily; Build calls it only for ExternalAuto studies and puts the rows
        // at the top of the table.
        FlowSettings? f = st.Flow;
        // WindKind "en" selects the wind-profile inlet text; any other value gives a uniform
        // velocity.
        bool en = f.WindKind == "en";
        var terrain = Terrain.Of(f.Terrain ?? "II");
        // The upstream dot stays ✗ until a positive wind speed is set.
        yield return new BRow { Key = "side:up", Kind = "side", Side = "up",
            Label = "Fluid region · upstream side",
            TypeText = "Inlet · " + (en ? "wind EN 1991-1-4" : "uniform velocity"),
            ValueText = en ? $"v_b,0 {Units.Show(Q.WindSpeed, f.Vb0, st.US)} (= {Units.Show(Q.WindSpeed, f.WindSpeed, st.US)} at the top)"
                : Units.Show(Q.WindSpeed, f.WindSpeed, st.US),
            DirText = "towards " + f.WindDir, Dot = f.WindSpeed > 0 ? "●" : "✗" };
        // The downstream and side rows are fixed and not editable.
        yield return new BRow { Key = "side:down", Kind = "side", Side = "down",
            Label = "Fluid region · downstream side", TypeText = "Outlet",
            ValueText = "0 " + Units.Unit(Q.WindPressure, st.US), DirText = "", Dot = "●",
            Editable = false };
        yield return new BRow { Key = "side:sides", Kind = "side", Side = "sides",
            Label = "Fluid region · sides and top", TypeText = Roles.Info(Role.SlipSymmetry).Label,
            ValueText = f.Ground ? "top: steady wind shear" : "", DirText = "", Dot = "●",
            Editable = false };
        // Without ground the floor is ✗ under the "en" wind kind; with ground but no terrain
        // category, the study's own roughness z0 is shown.
        yield return new BRow { Key = "side:floor", Kind = "side", Side = "floor",
            Label = "Fluid region · floor",
            TypeText = f.Ground ? "Ground" : "Open (part free in the air)",
            ValueText = f.Ground
                ? (f.Terrain == null ? Inv($"own roughness z0 {f.Z0:g} m")
                    : terrain.Label?.Split(" · ").Last() ?? "terrain " + terrain.Cat)
                : "",
            Dot = en && !f.Ground ? "✗" : "●" };
    }

    /// <summary>The faces as patches. A picked group stays whole; any other face joins the
    /// neighbours it shares an edge with when they lie on the same plane or cylinder and
    /// carry the same role and roughness.</summary>
    public static List<List<Face>> Patches(List<Face> faces)
    {
        var result = new List<List<Face>>();
        // Picked groups are added whole, with no surface or role test.
        var grouped = faces.Where(f => Roles.Group(f) != null)
            .GroupBy(f => Roles.Group(f)!).Select(g => g.ToList());
        result.AddRange(grouped);
        var plain = faces.Where(f => Roles.Group(f) == null).ToList();
        // Union-find over the ungrouped faces, each starting as its own root; faces outside this
        // list have no entry and are never joined.
        var parent = plain.ToDictionary(f => f.TransientKey, f => f.TransientKey);
        int Root(int x)
        {
            // Path halving: each step points a node at its grandparent, which keeps later lookups
            // short.
            while (parent[x] != x)
            {
                parent[x] = parent[parent[x]];
                x = parent[x];
            }
            return x;
        }
        var pos = new Dictionary<int, int>();
        // Each face's position in the input list, used to sort the patches at the end.
        for (int i = 0; i < faces.Count; i++) pos[faces[i].TransientKey] = i;
        // A null surface key, from an unsupported surface or a failed read, keeps the face alone.
        var key = plain.ToDictionary(f => f.TransientKey, SurfaceKey);
        foreach (var f in plain)
        {
            if (key[f.TransientKey] == null) continue;
            foreach (Edge e in f.Edges)
                foreach (Face g in e.Faces)
                {
                    // Neighbours across a shared edge join only when both are plain faces in this
                    // list and their surface keys are equal.
                    if (g.TransientKey == f.TransientKey || !parent.ContainsKey(g.TransientKey)
                        || key[g.TransientKey] != key[f.TransientKey]) continue;
                    // The same role and the same roughness, or the faces stay apart.
                    var tf = Roles.Read(f);
                    var tg = Roles.Read(g);
                    // Missing tags compare equal and Ks defaults to 0, so two untagged faces on
                    // one plane join.
                    if (tf?.Role != tg?.Role || (tf?.Ks ?? 0) != (tg?.Ks ?? 0)) continue;
                    // Joins the two sets by pointing f's root at g's root.
                    parent[Root(f.TransientKey)] = Root(g.TransientKey);
                }
        }
        // For faces A, B, C where A and B share an edge on one plane and C is cylindrical, the
        // patches are {A, B} then {C}.
        result.AddRange(plain.GroupBy(f => Root(f.TransientKey))
            .Select(g => g.ToList()));
        // In the order the faces came in, not the order the patches were found.
        return result.OrderBy(p => p.Min(f => pos.TryGetValue(f.TransientKey, out int i) ? i : int.MaxValue)).ToList();
    }

    /// <summary>A key of the face's surface — the same plane gives the same key,
    /// a different one (or a cylinder) a different one.</summary>
    static string? SurfaceKey(Face f)
    {
        try
        {
            // Planes key on the normal rounded to three decimals and the offset n·root rounded to
            // four, so pieces of one plane give equal strings; opposite normals give different
            // keys.
            if (f.SurfaceType == SurfaceTypeEnum.kPlaneSurface)
            {
                var n = Geometry.Normal(f);
                var c = Geometry.Center(f);
                if (n == null) return null;
                var g = f.Geometry;
                // The root point's coordinates are divided by 100 before the offset is taken.
                double[] root = { ((dynamic)g).RootPoint.X / 100, ((dynamic)g).RootPoint.Y / 100, ((dynamic)g).RootPoint.Z / 100 };
                double d = Geometry.Dot(n, root);
                return "p:" + string.Join(",", n.Select(x => Math.Round(x, 3).ToString(C)))
                    + "," + Math.Round(d, 4).ToString(C);
            }
            if (f.SurfaceType == SurfaceTypeEnum.kCylinderSurface)
            {
                var g = f.Geometry;
                // The surface's members are read dynamically.
                double[] axis = { (double)((dynamic)g).AxisVector.X, (double)((dynamic)g).AxisVector.Y, (double)((dynamic)g).AxisVector.Z };
                double[] b = { (double)((dynamic)g).BasePoint.X / 100, (double)((dynamic)g).BasePoint.Y / 100, (double)((dynamic)g).BasePoint.Z / 100 };
                double r = (double)((dynamic)g).Radius / 100;
                // The axis is made unit length and its sign fixed so the first component above
                // 1e-6 in magnitude is positive, so opposite axis directions key alike.
                var u = Geometry.Unit(axis)!;
                int m = Math.Abs(u[0]) > 1e-6 ? 0 : Math.Abs(u[1]) > 1e-6 ? 1 : 2;
                if (u[m] < 0) u = u.Select(x => -x).ToArray();
                double t = Geometry.Dot(b, u);
                // The base point is projected onto the plane through the origin perpendicular to
                // the axis, p = b − (b·u)u; with u = (0,0,1), bases (1,2,5) and (1,2,9) both give
                // (1,2,0).
                double[] p = { b[0] - t * u[0], b[1] - t * u[1], b[2] - t * u[2] };
                // Axis, foot point and radius are rounded to four decimals, so coaxial cylinders
                // of different radius key apart.
                return "c:" + string.Join(",", u.Concat(p).Select(x => Math.Round(x, 4).ToString(C)))
                    + "," + Math.Round(r, 4).ToString(C);
            }
        }
        catch { }
        return null;
    }

    public static void SetTag(PartDocument doc, BRow r, Roles.Tag? t)
    {
        if (r.Kind == "body")
        {
            // Body rows only switch the body between slip symmetry and wall; a body with no stored
            // tag starts as a new Solid.
            var b = Store.ReadBody(r.Body!) ?? new BodyTag { Role = BodyRole.Solid };
            // A body-wide Symmetry (free slip) makes each of its faces a slip face;
            // anything else leaves the body a no-slip wall.
            b.Boundary = t?.Role == Role.SlipSymmetry ? Role.SlipSymmetry : Role.Wall;
            Store.WriteBody(r.Body!, b);
            return;
        }
        if (r.Kind == "opening")
        {
            if (t == null) Roles.Clear(r.Edge!); else Roles.Write(r.Edge!, t);
            return;
        }
        // Several faces keep the first face's group, or get a new one, so they stay one row; a
        // single face keeps whatever group it has and is not regrouped.
        var g = r.Faces.Count > 1 ? Roles.Group(r.Faces[0]) ?? Roles.NewGroupId() : Roles.Group(r.Faces[0]);
        foreach (Face f in r.Faces)
        {
            if (t == null) Roles.Clear(f); else Roles.Write(f, t);
            if (r.Faces.Count > 1) Roles.SetGroup(f, g);
        }
    }

    /// <summary>Give the faces one tag and put them in one new group; returns the group id.</summary>
    public static string AddGroup(SurfaceBody b, List<Face> faces, Roles.Tag t)
    {
        string g = Roles.NewGroupId();
        foreach (Face f in faces) { Roles.Write(f, t); Roles.SetGroup(f, g); }
        return g;
    }

    /// <summary>Remove every face's tag and group in the row.</summary>
    public static void Remove(BRow r)
    {
        foreach (Face f in r.Faces)
        {
            // Clearing both tag and group makes each face plain and untagged again, so Patches may
            // merge it with its neighbours.
            Roles.Clear(f);
            Roles.SetGroup(f, null);
        }
    }

    /// <summary>Give each of the row's faces its own group. The faces keep their tag.</summary>
    public static void Split(BRow r)
    {
        // Each face gets a distinct new group, so Build shows them as separate rows even where
        // Patches would otherwise merge neighbours.
        foreach (Face f in r.Faces) Roles.SetGroup(f, Roles.NewGroupId());
    }

    /// <summary>Put the rows' faces in one new group, all taking the first tag found among
    /// the rows.</summary>
    public static void Merge(List<BRow> rows)
    {
        var g = Roles.NewGroupId();
        // When no row has a tag, the faces keep their own tags and are only regrouped.
        var tag = rows.Select(r => r.Tag).FirstOrDefault(x => x != null);
        foreach (Face f in rows.SelectMany(r => r.Faces))
        {
            if (tag != null) Roles.Write(f, tag);
            Roles.SetGroup(f, g);
        }
    }

    /// <summary>How many faces of top-level fluid patches and groups are still untagged.</summary>
    public static int UnsetFaces(List<BRow> rows) => rows
        .Where(r => (r.Kind == "patch" || r.Kind == "group") && r.Indent == 0 && r.Tag == null)
        .Sum(r => r.Faces.Count);

    /// <summary>
    /// Fallback labels for box sides by their OuterSide value, used when AirBox.SideLabel gives
    /// none.
    /// </summary>
    static readonly Dictionary<string, string> SideLabel = new()
    {
        ["xmin"] = "−X side", ["xmax"] = "+X side",
        ["ymin"] = "−Y side", ["ymax"] = "+Y side",
        ["zmin"] = "−Z side", ["zmax"] = "+Z side"
    };

    /// <summary>area, min, max — the three numbers the match is made of.</summary>
    internal static (double A, double[] Min, double[] Max) Bounds(Face f)
    {
        // Area from Geometry.AreaM2, with the range box corners used as read from the evaluator,
        // unscaled.
        var b = f.Evaluator.RangeBox;
        return (Geometry.AreaM2(f), new[] { b.MinPoint.X, b.MinPoint.Y, b.MinPoint.Z },
            new[] { b.MaxPoint.X, b.MaxPoint.Y, b.MaxPoint.Z });
    }

    /// <summary>area, min, max — the three numbers the match is made of.</summary>
    internal static (double A, double[] Min, double[] Max) WetBounds(Face f)
    {
        // Gives the same numbers as Bounds; Wetted uses this one.
        var b = f.Evaluator.RangeBox;
        return (Geometry.AreaM2(f), new[] { b.MinPoint.X, b.MinPoint.Y, b.MinPoint.Z },
            new[] { b.MaxPoint.X, b.MaxPoint.Y, b.MaxPoint.Z });
    }
}
