using System.Windows.Forms;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// How many cells the mesh will have, and where they go, predicted from the part's own mesh facts
/// (its surface area, volume, sharp edges and thin faces) at the level's cell size.
/// </summary>
public static class SoloCells
{
    /// <summary>Cells through a thin gap.</summary>
    public const int NbBetween = 3;

    /// <summary>How sharp a turn between faces counts as a feature edge, in degrees.</summary>
    public const double FeatureTurnDeg = 30.0;

    /// <summary>Levels between two cell sizes through a feature's surfaces.</summary>
    public const int EdgeUp = 1;

    /// <summary>Target cells through a thin gap, the count the refinement aims for.</summary>
    public const double Target = 8.0;

    /// <summary>A gap at least this many base cells wide is not thin.</summary>
    public const double Under = 8.0;

    /// <summary>A gap narrower than this fraction of a base cell is a sliver.</summary>
    public const double MinAcross = 0.25;

    /// <summary>Levels a sliver is refined by, at most.</summary>
    public const int SliverLevels = 2;

    /// <summary>Each sharp edge gets a refinement strip this many fine cells wide along its length.</summary>
    public const int EdgeStrip = 7;

    public const double FillSurface = 0.6398;
    public const double FillThin = 0.3844;
    public const double FillEdge = 3.9381;
    /// <summary>Prism wall cells per surface cell, before the layer count.</summary>
    public const double WallSurface = 0.6064;
    public const double WallThin = 1.5043;
    public const double WallEdge = 0.4548;

    /// <summary>How far the mesher's real count may lie from the prediction.</summary>
    public const double Margin = 0.25;

    /// <summary>For the Job page's mesh row.</summary>
    public const string MarginWords = "on 9 in 10 of the meshes we have checked, the mesher made within 25 % of this";

    /// <summary>The rounded-edges factor at and below RoundedCoarseAt.</summary>
    public const double RoundedCoarse = 1.8;

    /// <summary>The coarsest target where the factor is fixed.</summary>
    public const double RoundedCoarseAt = 100000.0;

    /// <summary>The rounded-edges factor at RoundedFineAt.</summary>
    public const double RoundedFine = 1.8;

    /// <summary>The fine target.</summary>
    public const double RoundedFineAt = 500000.0;

    /// <summary>The rounded-edges factor at and above RoundedFinestAt.</summary>
    public const double RoundedFinest = 1.33;

    /// <summary>The finest target.</summary>
    public const double RoundedFinestAt = 2000000.0;

    /// <summary>
    /// The rounded-edges factor at a target cell count: fixed below RoundedCoarseAt and above RoundedFinestAt,
    /// interpolated on the logarithm of the target in between.
    /// </summary>
    public static double RoundedFactor(double target)
    {
        if (target <= RoundedCoarseAt) return RoundedCoarse;
        if (target >= RoundedFinestAt) return RoundedFinest;
        // With RoundedCoarse and RoundedFine both 1.8 this span stays at 1.8. Log base 5 matches
        // RoundedFineAt / RoundedCoarseAt, so changing either constant means changing the 5.
        if (target <= RoundedFineAt) return RoundedCoarse + Math.Log(target / RoundedCoarseAt) / Math.Log(5.0) * (RoundedFine - RoundedCoarse);
        // Log base 4 matches RoundedFinestAt / RoundedFineAt. At 1,000,000 the fraction is 0.5,
        // giving 1.8 + 0.5 × (1.33 − 1.8) = 1.565.
        return RoundedFine + Math.Log(target / RoundedFineAt) / Math.Log(4.0) * (RoundedFinest - RoundedFine);
    }

    /// <summary>What the 'rounded edges closely' tick costs at a target, as a percentage.</summary>
    public static string RoundedText(double target) => $"Follow rounded edges closely (about {Math.Round((RoundedFactor(target) - 1) * 10) * 10:0} % more cells at this level)";

    /// <summary>
    /// What the slider's 'rounded edges closely' tick costs at this level, for this part, in a sentence.
    /// Null when either estimate has no part count.
    /// </summary>
    public static string? RoundedText(Study? st, SimSettings? sim, string? level, IDictionary<SurfaceBody, int>? refine)
    {
        // Any exception from either estimate gives null, never a partial sentence.
        try
        {
            // The two estimates differ only in the rounded flag, so their difference is what the
            // tick costs.
            Job.Estimate round = Job.Make(st!, sim ?? new SimSettings(), level!, quick: false, rounded: true, refine: refine);
            Job.Estimate width = Job.Make(st!, sim ?? new SimSettings(), level!, quick: false, rounded: false, refine: refine);
            if (round.Part == null || width.Part == null || width.Cells <= 0) return null;
            return "Follow rounded edges closely (about +" + M(round.Cells - width.Cells) + " cells for this part at this level: " + About(width.Cells) + " → " + M(round.Cells) + ")";
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes each level's cell estimate for this part into the slider's level buttons.
    /// </summary>
    public static void FollowTick(Control? seg, Study st, SimSettings sim, bool? rounded, IDictionary<SurfaceBody, int>? refine)
    {
        // Only external-box studies get a part count, so other buttons keep their text.
        if (seg == null || st == null || st.Type != FlowType.ExternalBox) return;
        try
        {
            List<Button> buttons = seg.Controls.OfType<Button>().ToList();
            // Buttons and marks are paired by position; any extra buttons or marks are left alone.
            for (int i = 0; i < buttons.Count && i < Job.Marks.Length; i++)
            {
                string level = Job.Marks[i].Level;
                // Levels above the allowed cells keep their current text.
                if (Job.Marks[i].Cells > Job.MaxCells) continue;
                Job.Estimate estimate = Job.Make(st, sim ?? new SimSettings(), level, quick: false, rounded: rounded, refine: refine);
                if (estimate.Part == null) continue;
                // On the free plan, a level over 90,000 cells is labelled as needing the full
                // version.
                string shown = SoloPlan.IsFree && estimate.Cells > 90000 ? level + "\n" + "Full version" + ": " + SoloCells.About(estimate.Cells) + " cells" : level + "\n" + SoloCells.About(estimate.Cells) + " cells";
                // Writing only on a change leaves unchanged buttons untouched on repeated calls.
                if (buttons[i].Text != shown) buttons[i].Text = shown;
            }
        }
        catch (Exception e) { Log.Write("level buttons: " + e.Message); }
    }

    /// <summary>A thin band of faces: its area, its half width and the level its cells are made at.</summary>
    public sealed class Band { public double AreaM2; public double BandM; public int Level; }

    /// <summary>
    /// Turns thin width groups into refined bands: a gap narrower than Under base cells is refined until
    /// about Target cells span it (at most maxLevels up); a sliver gets sliverLevels, and only when its area is
    /// at least one base cell's face.
    /// </summary>
    public static List<Band> ThinBands(IEnumerable<(double Width, double Area)> groups, double hPart, int level, int maxLevels, int sliverLevels)
    {
        List<Band> bands = new();
        // Zero levels means thin refinement is off: no bands at all, slivers included.
        if (maxLevels <= 0) return bands;
        foreach ((double width, double area) in groups)
        {
            // A non-positive hPart would divide by zero. Gaps of Under base cells or more are not
            // thin.
            if (width <= 0 || hPart <= 0 || width / hPart >= Under) continue;
            int up;
            if (width / hPart < MinAcross)
            {
                // A sliver too small to cover one base cell's face (hPart²) gets no band.
                if (sliverLevels <= 0 || area < hPart * hPart) continue;
                up = sliverLevels;
            }
            else up = Math.Min(maxLevels, Math.Max(1, (int)Math.Ceiling(Math.Log(Target * hPart / width, 2.0))));
            // up is log2(Target·hPart/width) rounded up and clamped to 1..maxLevels. For hPart
            // 0.01 m and width 0.004 m, log2(20) = 4.32 gives 5, cut to 3 when maxLevels is 3.
            // BandM is then max(0.002, 2·0.01/8) = 0.0025 m. Level is absolute: the study level
            // plus up.
            bands.Add(new Band { AreaM2 = area, BandM = Math.Max(width / 2.0, 2.0 * hPart / Math.Pow(2.0, up)), Level = level + up });
        }
        return bands;
    }

    /// <summary>
    /// The cell count by where the cells sit: the open flow, the surface, the thin bands, the sharp-edge strips
    /// (only when edges are refined) and the wall layers.
    /// </summary>
    public static Count Of(double cellM, int level, double zones, double areaM2, double volumeM3, IList<Band> bands, double sharpM, bool edgesRefined, int layers)
    {
        // onLevel is the cell size at this level. zone is the part's volume counted in cells one
        // level coarser, never below level 0, and it is taken off the open-flow zones.
        double cellAtLevel = cellM, onLevel = cellAtLevel / Math.Pow(2.0, level), zone = volumeM3 / Math.Pow(cellAtLevel / Math.Pow(2.0, Math.Max(level - 1, 0)), 3.0);
        double fill = 0, across = 0, thinArea = 0;
        foreach (Band band in bands ?? new List<Band>())
        {
            double fine = cellAtLevel / Math.Pow(2.0, band.Level);
            // For area 0.001 m², BandM 0.0025 m and fine 0.00125 m: 0.001 × 0.003125 / 1.95e-9 =
            // 1600, times 7.0 gives 11,200.
            fill += 7.0 * band.AreaM2 * (band.BandM + fine / 2.0) / (fine * fine * fine);
            // thinArea is summed so the edge strips and the plain-surface wall cells leave the
            // thin bands' faces out.
            across += band.AreaM2 / (fine * fine); thinArea += band.AreaM2;
        }
        // The edge strips sit along the sharp edges one level finer, EdgeStrip fine cells wide, on the surface the thin bands leave.
        double fillFine = onLevel / Math.Pow(2.0, 1), strip = edgesRefined ? Math.Min(sharpM * SoloCells.EdgeStrip * fillFine, Math.Max(0, areaM2 - thinArea)) : 0;
        // Wall is the cell count for one prism layer; Layers multiplies it by the layer count.
        double onEdge = strip / (fillFine * fillFine), wall = SoloCells.WallSurface * Math.Max(0, areaM2 - thinArea) / (onLevel * onLevel) + SoloCells.WallThin * across + SoloCells.WallEdge * onEdge;
        // Surface counts the whole area, thin bands included. A negative layer count gives no
        // layer cells, but LayersAsked keeps it as given.
        return new Count { Zones = Math.Max(0, zones - zone), Surface = 4.4786 * areaM2 / (onLevel * onLevel), SmallParts = SoloCells.FillThin * fill, Edges = SoloCells.FillEdge * onEdge, Layers = Math.Max(0, layers) * wall, LayersAsked = layers, ThinAreaM2 = thinArea, AreaM2 = areaM2 };
    }

    /// <summary>
    /// A body's faces from its mesh facts: id, width, area, and whether the face belongs to the part. Null when the facts have no faces.
    /// </summary>
    public static List<(int Id, double W, double Area, bool Part)>? Widths(SurfaceBody b)
    {
        JsonArray? list = Facts(b)?["faces"] as JsonArray;
        if (list == null) return null;
        return list.Select(x => (id: SurfaceBody.KeyOfFace((string)x!["id"]!), w: (double)x["w_m"]!, area: (double)x["area_m2"]!, part: (bool)x["part"]!)).ToList();
    }

    /// <summary>The body's own mesh facts, null when there are none or they cannot be read.</summary>
    private static JsonObject? Facts(SurfaceBody b)
    {
        // A getter that throws is logged and treated like a body without facts.
        try { return b?.MeshFacts; }
        catch (Exception e) { Log.Write("cell count: " + e.Message); return null; }
    }

    /// <summary>
    /// The part's thin faces (narrower than the small limit), grouped by doubling of the width, as (smallest width m, total area m2).
    /// Null when a body's faces are unreadable.
    /// </summary>
    public static List<(double Width, double Area)>? ThinGroups(IList<SurfaceBody> solids)
    {
        // A non-positive limit gives an empty list, not null, so the study still gets a count.
        double limit = Feature.SmallLimit(solids);
        List<(double Width, double Area)> bands = new();
        if (limit <= 0) return bands;
        foreach (SurfaceBody solid in solids)
        {
            List<(int Id, double W, double Area, bool Part)>? faces = Widths(solid);
            // One unreadable body makes the whole result null rather than a count of the rest.
            if (faces == null) return null;
            bands.AddRange(faces.Where(x => x.Part && x.W < limit).Select(x => (x.W, x.Area)));
        }
        // Groups by doubling of the width in millimetres: 3 mm and 3.5 mm both fall in key 1 (2–4
        // mm), and 5 mm in key 2. Each group keeps its smallest width to 5 decimals and its summed
        // area to 4.
        return bands.GroupBy(x => (int)Math.Floor(Math.Log(x.Width * 1000.0) / Math.Log(2.0))).OrderBy(g => g.Key).Select(g => (width: Math.Round(g.Min(x => x.Width), 5, MidpointRounding.ToEven), area: Math.Round(g.Sum(x => x.Area), 4, MidpointRounding.ToEven))).ToList();
    }

    /// <summary>
    /// For a study: the cell count at this level, from its own mesh facts. Null when a body's facts are missing.
    /// </summary>
    public static Count? For(Study? st, double cellM, int level, double zones, int layers)
    {
        try
        {
            // A non-positive cell size would make every count divide by zero.
            if (st == null || st.Type != FlowType.ExternalBox || st.Solids.Count == 0 || cellM <= 0) return null;
            double area = 0, volume = 0, sharp = 0;
            foreach (SurfaceBody solid in st.Solids)
            {
                JsonObject? facts = Facts(solid);
                if (facts == null) return null;
                // Each body's facts must carry all three totals; they are summed over the bodies.
                area += (double)facts["area_m2"]!; volume += (double)facts["volume_m3"]!; sharp += (double)facts["sharp_edge_m"]!;
            }
            // With thin refinement off there are no bands and no edge strips.
            int limitCap = Job.ThinMax;
            // With ThinMax at 0 the groups are empty and the edges are not refined, so no bands
            // and no strips.
            List<(double Width, double Area)>? groups = limitCap > 0 ? ThinGroups(st.Solids) : new();
            if (groups == null) return null;
            // hPart is the cell size at this level. Slivers never go more levels up than ThinMax
            // allows.
            List<Band> bands = ThinBands(groups, cellM / Math.Pow(2.0, level), level, limitCap, Math.Min(limitCap, SliverLevels));
            return Of(cellM, level, zones, area, volume, bands, sharp, limitCap > 0, layers);
        }
        catch (Exception e) { Log.Write("cell count: " + e.Message); return null; }
    }

    /// <summary>
    /// Puts the cell count into an estimate (its part, and its cells as the sum, rounded-edge cells added when rounded),
    /// and scales the run time and its likely range with it.
    /// </summary>
    public static void Apply(Study? st, Job.Estimate? e, double zones)
    {
        if (e == null) return;
        Count? count = For(st, e.CellM, e.Level, zones, e.Layers);
        if (count == null) return;
        // The rounded cells are the factor's excess over the whole count. At factor 1.565 and
        // 400,000 cells that is 226,000.
        long rounded = e.Rounded ? (long)((RoundedFactor(e.Target) - 1) * count.Total) : 0;
        // The ratio must use the old e.Cells before it is overwritten below. With no old count the
        // run time is left as it is.
        double factor = e.Cells > 0 ? (count.Total + rounded + e.RefineCells) / e.Cells : 1;
        e.Part = count;
        e.RoundedCells = rounded;
        e.ThinCells = (long)(count.SmallParts + count.Edges);
        e.Cells = (long)Math.Round(count.Total + e.RoundedCells + e.RefineCells);
        e.Minutes *= factor; e.LikelyMinutes *= factor;
    }

    /// <summary>
    /// Replaces the predicted count with the count the mesher actually made, and scales the run time and its likely range with it.
    /// </summary>
    public static Job.Estimate OnMesh(Job.Estimate e, long cells)
    {
        if (e == null || cells <= 0 || e.Cells <= 0) return e;
        // The ratio is taken before Cells is replaced, so the run time scales from the predicted
        // count to the real one.
        double factor = (double)cells / e.Cells;
        e.Minutes *= factor; e.LikelyMinutes *= factor;
        e.Cells = cells; e.Meshed = true;
        return e;
    }

    private static string M(double n) => Fmt.Cells((long)Math.Round(n));

    public static string About(double n) => "about " + M(n);

    /// <summary>
    /// The level's line beside the slider: the level's own name when it is one of the marks, else its position name, then the cell count.
    /// </summary>
    public static string SliderWords(string level, Job.Estimate e) => (Job.Marks.Any(m => m.Level == level) ? level : SoloRunName.Level(level)) + " · " + About(e.Cells) + " cells";

    /// <summary>Cell count words for a slider segment; null above the allowed cells or when the figure cannot be produced.</summary>
    public static string? Segment(Study? st, SimSettings? sim, string level)
    {
        try
        {
            if (st == null || Job.TargetCells(level) > Job.MaxCells) return null;
            Job.Estimate estimate = Job.Make(st, sim ?? new SimSettings(), level, quick: false);
            // With no part count, the estimate's own count is shown when it is positive.
            if (estimate.Part != null) return About(estimate.Cells) + " cells";
            return estimate.Cells > 0 ? About(estimate.Cells) + " cells" : null;
        }
        catch { return null; }
    }

    /// <summary>'about 280,000 cells for this part'.</summary>
    public static string ForPart(Job.Estimate e) => About(e.Cells) + " cells for this part";

    /// <summary>
    /// One line: where the cells go - the open flow and the surface, the thin parts and sharp edges, the rounded edges,
    /// the refinement regions and the wall layers. Null when there is no part count.
    /// </summary>
    public static string? Parts(Job.Estimate e)
    {
        Count? p = e.Part;
        if (p == null) return null;
        double onSurface = p.Zones + p.Surface;
        string line = "= " + M(onSurface) + " in the open flow and at the surface + " + M(p.Edges + p.SmallParts) + " finer round thin parts and sharp edges";
        if (e.RoundedCells > 0) line += " + " + M(e.RoundedCells) + " along rounded edges";
        if (e.RefineCells > 0) line += " + " + M(e.RefineCells) + " in the refinement regions";
        line += p.LayersAsked > 0 ? " + " + M(p.Layers) + " in the " + p.LayersAsked + " wall layers" : " · no wall layers";
        return line + " · counted from the part's surfaces; " + SoloCells.MarginWords;
    }

    /// <summary>
    /// The Job page's line on why this part needs more cells than the level's target. Null when there is no part count
    /// or the part needs no more than twice the target.
    /// </summary>
    public static string? WhyMore(Job.Estimate e, string? level)
    {
        Count? p = e.Part;
        // Only a part needing more than twice the level's target gets a reason.
        if (p == null || e.Target <= 0 || e.Cells <= 2 * e.Target) return null;
        double fill = p.SmallParts + p.Edges, wall = p.Layers;
        string words = fill >= wall ? "its thin parts and sharp edges get finer cells" : "its large surface gets thin wall layers";
        // Both causes are named when each exceeds 20 % of the cells; otherwise only the larger one
        // is.
        if (fill > 0.2 * e.Cells && wall > 0.2 * e.Cells) words = "its thin parts and sharp edges get finer cells, and its surface gets thin wall layers";
        // Keeps the level text before any " (" and capitalises it. Empty text is left as it is.
        string which = Job.LevelText(level).Split(" (")[0];
        if (which.Length > 0) which = char.ToUpperInvariant(which[0]) + which[1..];
        return which + " sets the cells in the open flow; this part needs about " + M(e.Cells) + " because " + words + ". " + "Fewer cells: a lower number on the slider makes every cell coarser, at the thin parts too (less detail there). Or accept it: those cells carry the part's detail.";
    }

    /// <summary>A study's cells by where they sit: the open flow, the surface, the thin parts, the sharp edges, and the prism layers on the surface.</summary>
    public sealed class Count
    {
        public double Zones, Surface, SmallParts, Edges, Layers;
        public int LayersAsked;
        public double ThinAreaM2;
        public double AreaM2;
        /// <summary>Everything except the prism layers.</summary>
        public double Fill => Zones + Surface + SmallParts + Edges;
        /// <summary>Where the mesh will put its cells.</summary>
        public double Total => Fill + Layers;
    }
}
