using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsavel;

/// <summary>
/// The settings table. A study's file can hold a boundary setting the run cannot carry into the run:
/// an A2 direction the run does not use, an A3 inlet turbulence, an A9 ground or face type, an A13 fan
/// or screen inside the part, or an H2 heat on a face of a solid body. Every row is checked against this
/// study's file. The rows that are met are listed together, and the job is not written while anything
/// is on the list.
///
/// The check reads the same <see cref="Study"/> / <see cref="BoundaryModel"/> / <see cref="Roles.Tag"/>
/// that the job reads when it carries the settings.
/// </summary>
public static class SoloGuard
{
    /// <summary>
    /// This text is joined in the middle of a sentence, so the text after it starts in lower case.
    /// </summary>
    const string Cannot = "Calsavel cannot carry that into the run: ";

    /// <summary>The notice's title.</summary>
    public const string Title = "This study cannot run as it is set up";

    public sealed class Ctx
    {
        public StepPartModel Part;
        public CadShape.PartDocument Doc;
        public Study St;
        public FlowSettings Flow;
        public SimSettings Sim;
        public string Fineness;
        public bool Quick;
        public bool? Rounded;

        internal IEnumerable<(CadShape.Face F, Roles.Tag Tag)> FaceTags()
            => Study.Bodies(Doc)
                .SelectMany(b => Roles.Faces(b).Select(f => (F: f, Tag: Roles.Read(f))))
                .Where(x => x.Tag != null);

        /// <summary>The tagged faces; in an internal study the fluid region's own faces are left out.</summary>
        internal IEnumerable<(CadShape.Face F, Roles.Tag Tag)> FaceTagsNotRunChecked()
        {
            // In a study that is not internal, or that has no fluid region, every tagged face is
            // returned.
            if (St?.Type != FlowType.Internal || St.Fluid == null) return FaceTags();
            var keys = new HashSet<int>();
            // Faces are matched by TransientKey, not by reference.
            foreach (var f in St.Fluid.Faces) keys.Add(f.TransientKey);
            return FaceTags().Where(x => !keys.Contains(x.F.TransientKey));
        }

        internal IEnumerable<BodyTag> BodyTags()
            => Study.Bodies(Doc)
                .Where(b => St?.Fluid == null || !ReferenceEquals(b, St.Fluid))
                .Select(Store.ReadBody).Where(t => t != null);

        internal IEnumerable<Study.Port> Inlets => St?.Ports.Where(p => p.Role == Role.Inlet) ?? Enumerable.Empty<Study.Port>();
        internal bool Wind => St?.Type == FlowType.ExternalAuto;
        internal bool AirBoxFluid
            => St?.Fluid != null && Part.Body(St.Fluid.Id)?.Derived == "airbox";
        /// <summary>
        /// Both tests must hold: the fluid is a derived air box, and its stored air box reads as
        /// still.
        /// </summary>
        internal bool StillBox
            => St?.Fluid != null
               && Part.Body(St.Fluid.Id)?.Derived == "airbox"
               && AirBox.Read(St.Fluid)?.Still == true;
    }

    /// <summary>
    /// Sentence is the fixed text. When Say is set, it replaces Sentence in the rows that Found
    /// returns.
    /// </summary>
    public sealed class Row
    {
        public string Id;
        public string Setting;
        public Func<Ctx, bool> Uses;
        public string Sentence;
        /// <summary>When set, the sentence is built from this study's own settings.</summary>
        public Func<Ctx, string> Say;
    }

    /// <summary>
    /// Sentences appear in the notice in this row order.
    /// </summary>
    public static readonly List<Row> Rows = new()
    {
        // A2 — the fed direction the run does not use.
        new Row { Id = "A2", Setting = "an inlet's own direction where the run cannot use it",
                  Uses = c => A2Says(c).Count > 0,
                  Say = c => string.Join(" ", A2Says(c)),
                  Sentence = "This study gives an inlet its own flow direction where the run cannot use it. "
                             + Cannot
                             + "in 2 Boundaries, set the inlet's direction back to normal to the face to run this study." },
        // A3 — an inlet's own turbulence.
        new Row { Id = "A3", Setting = "an inlet's own turbulence",
                  Uses = c => !c.Wind && c.Inlets.Any(p => p.Faces.Count > 0 && Roles.Read(p.Faces[0])?.TurbOwn == true),
                  Sentence = "This study gives an inlet its own turbulence (intensity and length). "
                             + Cannot
                             + "in 2 Boundaries, set the inlet's turbulence back to Calsavel's to run this study." },
        // A9 — a ground with its own terrain or the wind profile; other types off the box's outer sides.
        new Row { Id = "A9", Setting = "a ground with its own terrain or the wind profile, symmetry or far field off the box's outer sides",
                  Uses = c => A9Says(c).Count > 0,
                  Say = c => string.Join(" ", A9Says(c)),
                  Sentence = "This study sets a ground or a face type where Calsavel cannot carry it into the run. In 2 Boundaries, set those faces back to Wall (no-slip) to run this study." },
        // A13 — a fan or a screen inside the part.
        new Row { Id = "A13", Setting = "a fan or a screen inside the part",
                  Uses = c => InnerFans.Read(c.Doc).Count > 0 || InnerScreens.Read(c.Doc).Count > 0,
                  Sentence = "This study has a fan or a screen inside the part. "
                             + Cannot
                             + "in 2 Boundaries, remove it to run this study." },
        // H2 — heat on a face of a solid body.
        new Row { Id = "H2", Setting = "heat on a face of a solid body where the run cannot carry it",
                  Uses = c => H2Says(c).Count > 0,
                  Say = c => string.Join(" ", H2Says(c)),
                  Sentence = "This study heats a face of a solid body where the run cannot carry it. "
                             + Cannot
                             + "in 2 Boundaries, give the heat to the whole body (its own row) instead of one of its "
                             + "faces to run this study." },
    };

    /// <summary>
    /// Together with the A rows in the table (A2, A3, A9, A13), these 13 ids cover all 17 ids in
    /// All. H2 is not one of them.
    /// </summary>
    public static readonly string[] Carried = { "A1", "A4", "A5", "A6", "A7", "A8", "A10", "A11", "A12", "A14", "A15", "A16", "A17" };
    public static readonly string[] All = Enumerable.Range(1, 17).Select(i => "A" + i).ToArray();

    /// <summary>A2's settings the run cannot carry, one sentence per inlet fed by a fan curve or a total pressure with its own direction, and one per opening on the part with its own direction.</summary>
    internal static List<string> A2Says(Ctx c)
    {
        var says = new List<string>();
        // A wind study never gives A2 sentences.
        if (c.Wind || c.St == null) return says;
        foreach (var p in c.Inlets.Where(p => p.Dir != null && p.Faces.Count > 0))
        {
            // The tag on the first face stands for the whole port.
            var kind = Roles.Read(p.Faces[0])?.Kind;
            // Only inlets fed by a fan curve or a total pressure are listed. A velocity or
            // flow-rate inlet with its own direction adds nothing here.
            var fed = kind == "fan" ? "a fan curve" : kind == "ptotal" ? "a total pressure" : null;
            if (fed != null)
                says.Add($"The inlet '{p.Label}' is fed by {fed} and has its own flow direction. "
                         + Cannot
                         + "there the pressure decides how the flow enters, so the direction would not be used. "
                         + "In 2 Boundaries, set its direction back to normal to the face, or give the inlet a velocity "
                         + "or a flow rate, to run this study.");
        }
        // An opening on the part blows along its face's normal.
        foreach (var p in c.St.PartPorts.Where(p => p.Role == Role.Opening && p.Faces.Count > 0))
            if (Roles.DirOf(c.Doc, Roles.Read(p.Faces[0])) != null)
                says.Add("The opening '" + p.Label + "' on the part has its own flow direction. " + Cannot
                         + "an opening on the part blows along its face's normal. In 2 Boundaries, set its direction back to "
                         + "normal to the face to run this study.");
        return says;
    }

    /// <summary>A9 — symmetry or far field off the box's outer sides or on a solid body, a ground on the fluid region, and the wind profile.</summary>
    internal static List<string> A9Says(Ctx c)
    {
        var says = new List<string>();
        if (c.Wind || c.St == null) return says;
        var fluid = c.St.Fluid;
        var fluidKeys = new HashSet<int>();
        if (fluid != null) foreach (var f in fluid.Faces) fluidKeys.Add(f.TransientKey);
        // Outer sides count only in an ExternalBox study. In any other type, every symmetry or far
        // field face on the fluid region is listed as "here".
        var outerKeys = new HashSet<int>(c.St.Type == FlowType.ExternalBox
            ? c.St.OuterSide.Keys.Select(f => f.TransientKey) : Enumerable.Empty<int>());
        // The boundary rows are built once, on the first call to Names, and reused after that.
        List<BRow> rows = null;
        CadShape.SurfaceBody Host(CadShape.Face f)
            => Study.Bodies(c.Doc).FirstOrDefault(b => Roles.Faces(b).Any(g => g.TransientKey == f.TransientKey));
        string Names(IEnumerable<CadShape.Face> faces)
        {
            if (rows == null) rows = BoundaryModel.Build(c.Doc, c.St, null);
            var single = rows.Select(x => x.Body?.Name).Where(x => x != null).Distinct().Count() <= 1;
            var names = new List<string>();
            foreach (var f in faces)
            {
                // Body rows are skipped. The row with the fewest faces that still holds this face
                // gives the most specific label.
                var r = rows.Where(x => x.Faces != null && x.Kind != "body" &&
                                        x.Faces.Any(g => g.TransientKey == f.TransientKey))
                            .OrderBy(x => x.Faces.Count).FirstOrDefault();
                var n = r?.Label ?? ("a face of " + (Host(f)?.Name ?? "the part"));
                // When at most one body name appears among the rows, the "Body · " prefix is
                // dropped. For example, "Box · Top" becomes "Top". The 3 is the length of " · ".
                if (r != null && single && r.Body != null && n.StartsWith(r.Body.Name + " · "))
                    n = n[(r.Body.Name.Length + 3)..];
                else if (r != null && r.Indent > 0 && r.Body != null && !n.StartsWith(r.Body.Name + " · "))
                    n = r.Body.Name + " · " + n;
                if (!names.Contains(n)) names.Add(n);
            }
            // Three names become "'a', 'b' and 'c'". Callers never pass an empty list, because
            // names[Count - 1] would throw.
            return names.Count == 1
                ? ("'" + names[0] + "'")
                : string.Join(", ", names.Take(names.Count - 1).Select(n => "'" + n + "'")) + " and '" + names[names.Count - 1] + "'";
        }
        string Are(int r, string names) => (r == 1 ? "The face " : "The faces ") + names + (r == 1 ? " is" : " are");
        string It(int u) => u == 1 ? "it" : "them";
        foreach (var role in new[] { Role.SlipSymmetry, Role.OpenFarField })
        {
            var all = c.FaceTagsNotRunChecked().Where(x => x.Tag.Role == role).Select(x => x.F).ToList();
            // A face on the fluid region but not an outer side goes to "here", and a face off the
            // fluid region goes to "strays". A face on an outer side of the fluid region is in
            // neither, so it is not listed.
            var here = all.Where(f => fluidKeys.Contains(f.TransientKey) && !outerKeys.Contains(f.TransientKey)).ToList();
            var strays = all.Where(f => !fluidKeys.Contains(f.TransientKey)).ToList();
            var label = Roles.Info(role).Label;
            if (strays.Count > 0)
                says.Add(Are(strays.Count, Names(strays)) + " set to " + label + ". " + Cannot
                         + "on a solid body's face we calculate a no-slip wall. In 2 Boundaries, set "
                         + It(strays.Count) + " back to Wall (no-slip) to run this study.");
            if (here.Count > 0)
                says.Add($"{Are(here.Count, Names(here))} set to {label}, but "
                                   + (here.Count == 1 ? "it is" : "they are")
                                   + " not an outer side of the fluid region. " + Cannot
                                   + $"in 2 Boundaries, set {It(here.Count)} back to Wall (no-slip) to run this study; "
                                   + $"{label} goes on the box's outer sides.");
        }
        foreach (var b in Study.Bodies(c.Doc).Where(b => fluid == null || !ReferenceEquals(b, fluid)))
            if (Store.ReadBody(b)?.Boundary == Role.SlipSymmetry)
                says.Add($"The solid body '{b.Name}' is set to {Roles.Info(Role.SlipSymmetry).Label}. "
                         + Cannot
                         + "in 2 Boundaries, set the body back to Wall (no-slip) to run this study.");
        // A ground on the fluid region: only an air box Calsavel made can carry it, and then only on terrain II.
        if (c.St.GroundSide != null && fluid != null)
        {
            var onFluid = Roles.Faces(fluid).Where(f => Roles.Read(f)?.Role == Role.Ground).ToList();
            var onText = onFluid.Count > 0 ? Names(onFluid) : "of the fluid region";
            // Math.Max keeps the wording singular when no face carries the Ground tag, giving "The
            // face of the fluid region is".
            if (!c.AirBoxFluid)
                says.Add($"{Are(Math.Max(1, onFluid.Count), onText)} set to Ground on a fluid region of your file. "
                         + Cannot
                         + "in 2 Boundaries, set " + It(Math.Max(1, onFluid.Count))
                         + " to Symmetry / slip wall or Wall (no-slip) to run this study, or let Calsavel make the air box on the ground in 1 Geometry.");
            else if (c.St.GroundTerrain != null && c.St.GroundTerrain.Cat != "II")
                says.Add($"The ground {onText} has terrain {c.St.GroundTerrain.Cat}. "
                         + Cannot
                         + "in 2 Boundaries, set the ground's terrain back to II (open country, low vegetation) to run this study.");
        }
        if (c.St.WindProfile)
        {
            // With no inlet faces, the plural wording is used and no names are given.
            var never = c.Inlets.SelectMany(p => p.Faces).ToList();
            says.Add((never.Count == 1 ? "The inlet " : "The inlets ")
                     + (never.Count > 0 ? Names(never) : "") + (never.Count == 1 ? " blows" : " blow")
                     + " with the wind profile (EN 1991-1-4), which Calsavel cannot carry into the run: "
                     + "in 2 Boundaries, choose Velocity for " + (never.Count == 1 ? "it" : "them") + " to run this study.");
        }
        return says;
    }

    // One H2 sentence per heated face row of a solid body: when the solid parts do not conduct heat, or
    // when the face lies against the fluid — a wetted face, or a face of a body inside the fluid region's
    // box that does not lie on one of the box's sides.
    internal static List<string> H2Says(Ctx c)
    {
        var says = new List<string>();
        // Nothing is checked unless heat is on or the fluid is a still air box, and only when the
        // study has a fluid region.
        if (!((c.Flow?.HeatOn ?? false) || c.StillBox) || c.St?.Fluid == null) return says;
        var h2 = BoundaryModel.Build(c.Doc, c.St).Where(r => r.Tag?.IsHeat == true
                    && r.Indent > 0 && r.Body != null && r.Body.Id != c.St.Fluid.Id && r.Faces?.Count > 0).ToList();
        if (h2.Count == 0) return says;
        var conduct = c.Flow?.Conduction ?? false;
        // The wet set is only needed when conduction is on, because otherwise every row takes the
        // non-conducting sentence and continues.
        var wet = conduct ? new HashSet<string>(BoundaryModel.Wetted(c.St)) : new HashSet<string>();
        // the fluid region's box and a tolerance scaled to its diagonal
        var fb = c.St.Fluid.RangeBox;
        var fLo = new[] { fb.MinPoint.X, fb.MinPoint.Y, fb.MinPoint.Z };
        var fHi = new[] { fb.MaxPoint.X, fb.MaxPoint.Y, fb.MaxPoint.Z };
        // The tolerance grows with the fluid region's box diagonal, and the added 1e-9 keeps it
        // above zero when the box has no size. For a 3 × 4 × 12 box the diagonal is 13, so tol is
        // 1.3e-4 + 1e-9.
        var tol = 1e-5 * Math.Sqrt(Enumerable.Range(0, 3).Sum(i => (fHi[i] - fLo[i]) * (fHi[i] - fLo[i]))) + 1e-9;
        // The order decides the word. A medium the library knows is "the fluid", a medium starting
        // with Water is "the water", and a missing medium counts as Air. A still air box says "the
        // air" unless an earlier test matched.
        string g = SoloLibrary.FromMedium(c.Flow?.Medium) != null ? "the fluid"
                   : (c.Flow?.Medium ?? "").StartsWith("Water", StringComparison.OrdinalIgnoreCase) ? "the water"
                   : (c.Flow?.Medium ?? "Air").StartsWith("Air", StringComparison.OrdinalIgnoreCase)
                     || c.StillBox ? "the air" : "the fluid";
        static bool Inside(CadShape.SurfaceBody b, HashSet<string> wet, double[] lo, double[] hi, double tol)
        {
            if (Roles.Faces(b).Any(f => wet.Contains(BoundaryModel.Key(f)))) return false;
            var bb = b.RangeBox;
            var blo = new[] { bb.MinPoint.X, bb.MinPoint.Y, bb.MinPoint.Z };
            var bhi = new[] { bb.MaxPoint.X, bb.MaxPoint.Y, bb.MaxPoint.Z };
            // A body counts as inside only if its box centre lies strictly within the fluid box
            // shrunk by tol on every axis. A body with any wetted face is never inside.
            return Enumerable.Range(0, 3).All(i => (blo[i] + bhi[i]) / 2 > lo[i] + tol && (blo[i] + bhi[i]) / 2 < hi[i] - tol);
        }
        static bool OnSide(CadShape.Face f, double[] lo, double[] hi, double tol)
        {
            var bb = f.Evaluator.RangeBox;
            var blo = new[] { bb.MinPoint.X, bb.MinPoint.Y, bb.MinPoint.Z };
            var bhi = new[] { bb.MaxPoint.X, bb.MaxPoint.Y, bb.MaxPoint.Z };
            // A face lies on a side of the box when it is flat along some axis (extent at most
            // tol) and sits within tol of that axis's low or high bound.
            return Enumerable.Range(0, 3).Any(i => bhi[i] - blo[i] <= tol
                                                   && (Math.Abs(blo[i] - lo[i]) <= tol || Math.Abs(blo[i] - hi[i]) <= tol));
        }
        // A heated face row is reported when one of its faces is wetted, or when its body is
        // inside the fluid box and that face is not on one of the box's sides.
        static bool Rides(BRow r, HashSet<string> wet, double[] lo, double[] hi, double tol)
            => r.Faces.Any(f => wet.Contains(BoundaryModel.Key(f))
                                || (Inside(r.Body, wet, lo, hi, tol) && !OnSide(f, lo, hi, tol)));
        foreach (var r in h2)
        {
            var nm = r.Label.StartsWith(r.Body.Name + " · ") ? r.Label : r.Body.Name + " · " + r.Label;
            if (!conduct)
            {
                says.Add($"The face '{nm}' has a heat setting, but the solid parts do not conduct heat in this study. "
                         + Cannot
                         + "heat on a face of a solid needs the solid to conduct. In 3 Fluid & flow, tick "
                         + "\"The solid parts conduct heat\", or remove the face's heat in 2 Boundaries, to run this study.");
                continue;
            }
            if (Rides(r, wet, fLo, fHi, tol))
                says.Add($"The face '{nm}' lies against {g} and has a heat setting. " + Cannot
                         + "the heat goes from the solid into " + g + " through that face, "
                         + "so a setting there would not reach the run. In 2 Boundaries, give the heat to the whole body (its own "
                         + "row), or set it on a face of the body that does not touch " + g + ", to run this study.");
        }
        return says;
    }

    static string Opposite(string up) => string.IsNullOrEmpty(up)
        ? null : (up[0] == '-' ? "+" : "-") + up.Substring(1);

    public static List<Row> Found(Ctx c)
    {
        var found = new List<Row>();
        foreach (var r in Rows)
        {
            try
            {
                // A row with Say is copied with its built sentence, so the shared static row keeps
                // its fixed Sentence. Rows without Say are added as the shared instance.
                if (r.Uses(c)) found.Add(r.Say != null
                    ? new Row { Id = r.Id, Setting = r.Setting, Uses = r.Uses, Sentence = r.Say(c) }
                    : r);
            }
            catch (Exception x)
            {
                // A check that cannot look fails closed: the study is stopped, not sent.
                Log.Write("solo guard: " + r.Id + " could not look (" + x.GetType().Name + ": " + x.Message + "); the study is stopped");
                // A failing row adds its own could-not-check row, and the remaining rows are still
                // checked.
                found.Add(CouldNotCheck(r.Id, r.Setting));
            }
        }
        return found;
    }

    /// <summary>
    /// Uses always returns true, so this row is listed whenever it is added.
    /// </summary>
    static Row CouldNotCheck(string id, string setting) => new()
    {
        Id = id,
        Setting = setting,
        Uses = _ => true,
        Sentence = "We could not check this study's set-up for " + setting + ", so it is not sent. Open 2 Boundaries and 3 Fluid & flow once, then run it again."
    };

    /// <summary>The study the job would carry, read the way it is read here.</summary>
    public static Ctx For(StepPartModel part, string fineness, bool quick,
        bool? rounded, SimSettings sim)
    {
        var doc = part.Doc;
        return new Ctx
        {
            Part = part,
            Doc = doc,
            St = Study.Analyse(doc),
            Flow = Store.ReadFlow(doc),
            Sim = sim ?? Store.ReadSim(doc) ?? new SimSettings(),
            Fineness = fineness ?? Store.ReadMeshLevel(doc) ?? "Standard",
            Quick = quick,
            Rounded = rounded,
        };
    }

    /// <summary>
    /// A blank line separates the sentences in the notice.
    /// </summary>
    public static string Text(IEnumerable<Row> rows)
        => string.Join("\n\n", rows.Select(r => r.Sentence));

    /// <summary>
    /// The job does not go out while a setting in the table is met: the rows found are shown in a
    /// notice and the send is stopped.
    /// </summary>
    public static void BeforeJob(StepPartModel part, Job.Estimate est, SimSettings sim)
    {
        List<Row> found;
        try
        {
            // With no estimate, Quick is false and Fineness falls back to the stored mesh level or
            // "Standard".
            found = Found(For(part, est?.Fineness, est?.Quick == true, est?.Rounded, sim));
        }
        catch (Exception x)
        {
            // A check that cannot look fails closed: the study is stopped, not sent.
            Log.Write("solo guard: the study could not be read for the check (" + x.GetType().Name + ": " + x.Message + "); the study is stopped");
            // Found catches failures row by row, so this path is taken when building the context
            // itself throws.
            found = new List<Row> { CouldNotCheck("all", "the settings it uses") };
        }
        // With nothing found, the method returns and the job goes ahead.
        if (found.Count == 0) return;
        Log.Write("solo guard: the job is not written; the study uses "
                  + string.Join(", ", found.Select(r => r.Id + " (" + r.Setting + ")")));
        Ui.Notice(Title, Text(found), false, null);
        // The throw is what stops the send. The notice alone does not.
        throw new Licence.Blocked();
    }
}
