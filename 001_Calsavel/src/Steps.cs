using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>The six steps from the backlog, evaluated from what is written
/// down in the document. Nothing here recalculates the geometry.</summary>
public static class Steps
{
    public const int Count = 6;
    public const int Geometry = 0;
    public const int Boundaries = 1;
    public const int FluidFlow = 2;
    public const int Mesh = 3;
    public const int Run = 4;
    public const int Post = 5;

    public static readonly string[] Titles =
        ["Geometry", "Boundaries", "Fluid & flow", "Mesh", "Run", "Post-processing"];

    public static readonly int[] Glyph = [1, 3, 2, 6, 4, 7];

    /// <summary>
    /// Windows Forms treats "&amp;" as a mnemonic marker, so it is doubled to show. Steps 3 and 6
    /// get a fixed line break. For example, Label(0) gives "1 Geometry".
    /// </summary>
    public static string Label(int i) => (i + 1) + " " + (i == 2 ? "Fluid\n&& flow"
        : i == 5 ? "Post-\nprocessing" : Titles[i].Replace("&", "&&"));

    private const double TolCm = 0.01;

    /// <summary>How many numbers a shape fingerprint holds.</summary>
    private const int ShapeN = 12;

    private static void Set(StepStatus s, string state, string? msg = null)
    {
        s.State = state;
        if (msg != null) s.Missing.Add(msg);
    }

    private static bool IsGeometryMessage(string m) =>
        m.Contains("is a fluid region, but this study") || m.Contains("surrounds the other bodies but is a solid body") ||
        m.StartsWith("No body is the fluid region") || m.Contains("bodies are fluid regions") ||
        m.StartsWith("Flow inside a part supports one fluid body") || m.StartsWith("No solid body to put in the flow") ||
        m.StartsWith("The part has no bodies");

    /// <summary>The goals a study starts with: its solids get their forces measured, pictures are on, and so
    /// is the pressure drop when the part has inlets and outlets to do it over (a Box always has them). The
    /// results page can switch each off again; what a goal actually needed is shown there too.</summary>
    public static ResultsWanted SuggestedGoals(Study s) => AllGoals(s);

    /// <summary>The full standard set for study-based results.</summary>
    public static ResultsWanted AllGoals(Study s)
    {
        bool forces = s.Solids.Count > 0;
        // The pressure drop is still on for internal flow even when no inlet or outlet is tagged
        // yet.
        bool drop = s.Inlets.Any() && s.Outlets.Any();
        return new ResultsWanted
        {
            Forces = forces,
            PressureDrop = drop || s.Type == FlowType.Internal,
            Pictures = true,
        };
    }

    public static string GoalsText(ResultsWanted rw)
    {
        var l = new[] { rw.Forces ? "forces" : null, rw.PressureDrop ? "pressure drop" : null, rw.Pictures ? "pictures" : null }
            .Where(x => x != null);
        // When every goal is off, the joined text is empty and "none" is shown.
        return string.Join(", ", l).Length > 0 ? string.Join(", ", l)! : "none";
    }

    public static List<StepStatus> Evaluate(PartDocument doc)
    {
        // Number is 1-based, while st is indexed from 0 like the step constants.
        var st = Enumerable.Range(1, 6).Select(i => new StepStatus { Number = i, Title = Titles[i - 1] }).ToList();
        var bodies = doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().ToList();

        var s = Study.Analyse(doc);
        var type = s.Type;
        var geomIssues = s.Issues.Where(i => IsGeometryMessage(i.Message)).ToList();
        var geom = PartIssues(bodies.Except(s.Excluded).ToList(), type);
        // Blocking geometry messages from the study join the part's own issues. Non-blocking ones
        // surface only as warnings, once the geometry has been confirmed.
        geom.AddRange(geomIssues.Where(i => i.Blocking).Select(i => i.Message));
        if (geom.Count > 0)
        {
            st[0].State = "bad";
            st[0].Missing.AddRange(geom);
        }
        else if (!Store.Confirmed(doc, "geometry") || s.TypeDetected)
            // Det valgte eller antagne skal bekræftes som noget aktivt, ikke blot ignoreres.
            Set(st[0], "sug", "open Geometry and say where the fluid is (then OK)");
        else if (geomIssues.Count > 0)
        {
            st[0].State = "warn";
            st[0].Missing.AddRange(geomIssues.Select(i => i.Message));
        }
        else st[0].State = "done";

        // Whatever is not a geometry message belongs to the Boundaries step.
        var bcIssues = s.Issues.Where(i => i.Blocking && !IsGeometryMessage(i.Message)).Select(i => i.Message).ToList();
        var bcWarn = s.Issues.Where(i => !i.Blocking && !IsGeometryMessage(i.Message)).Select(i => i.Message).ToList();
        if (bcIssues.Count > 0 && bcIssues.All(Study.IsMissingInletOutlet))
        {
            st[1].State = "todo";
            st[1].Missing.Add("At least one inlet and one outlet must be defined.");
        }
        else if (bcIssues.Count > 0)
        {
            st[1].State = "bad";
            st[1].Missing.AddRange(bcIssues);
        }
        else if (type == FlowType.ExternalAuto && !Store.Confirmed(doc, "boundaries"))
            Set(st[1], "sug", "open Boundaries and check the wind on the fluid region's sides");
        else if (type == FlowType.ExternalBox && s.UpSource == "inventor" && SoloUpConfirm.Needed(s))
            Set(st[1], "sug", "confirm Up = " + s.UpAxis +
                " (lift is measured along it): open Boundaries › Study · up direction");
        else if (bcWarn.Count > 0)
        {
            st[1].State = "warn";
            st[1].Missing.AddRange(bcWarn);
        }
        else st[1].State = "done";

        SoloSteps.Guard(doc, st[1]);

        if (type == FlowType.Internal || s.Inlets.Any() || s.Outlets.Any())
        {
            var lost = Lost.Check(doc, BoundaryModel.Build(doc, s));
            if (lost.Count > 0)
            {
                if (st[1].State is "done" or "sug") st[1].State = "warn";
                st[1].Missing.InsertRange(0, lost);
            }
        }

        var fl = Store.ReadFlow(doc);
        // With no flow stored, fl is null, and the step falls through to the confirmation check
        // instead of "bad".
        if (fl != null && (fl.Rho <= 0 || fl.Nu <= 0))
            Set(st[2], "bad", "the fluid's density and viscosity must be > 0");
        else if (Store.Confirmed(doc, "fluid")) st[2].State = "done";
        else Set(st[2], "sug", "suggested: " + Job.Fluid(s).Item1 + "; open Fluid & flow and click OK to confirm");

        var level = SoloMemory.Level(doc, s, Store.ReadSim(doc));
        var (_, _, mState) = CurrentMesh(doc, level);
        // A stale mesh still counts as done, because the next run meshes again.
        if (mState == "stale")
            // Det næste kørested laver et nyt mesh.
            Set(st[3], "done", "the next run makes a new mesh");
        else if (Store.Confirmed(doc, "mesh") && Store.ReadMeshLevel(doc) != null) st[3].State = "done";
        else Set(st[3], "sug", $"suggested{SoloMemory.Lowered(doc, level)}: {Job.LevelText(level)}; open Mesh to see the estimate and confirm");

        var run = Studies.LastRun(doc);
        var state = run == null ? null : RunState.Read(run.JobFolder);
        if (run == null) Set(st[4], "todo", "no run yet");
        else if (EarlierPart(doc, run)) Set(st[4], "warn",
            "the set-up or the part (its STEP file read again) changed since the last run; run again (Copy study first to keep the old variant)");
        else if (!SameSetup(doc, run.GeometryHash)) Set(st[4], "warn", "set-up changed since the last run; run again");
        else if (state.Status == "failed") Set(st[4], "warn", "the last run failed: " + (state.Message ?? "the run window says why") + "; fix it and run again");
        else if (SoloClosedRun.Is(state)) Set(st[4], "todo", "Calsavel was closed while the last run was going on, so the run ended there; run again");
        else if (state.Status == "cancelled") Set(st[4], "todo", "the last run was cancelled; run again");
        else st[4].State = "done";

        var res = Studies.ResultsDir(run);
        var hasSummary = File.Exists(Path.Combine(res ?? "", "summary.json"));
        if (run == null) Set(st[5], "todo", "no run yet");
        else if (!hasSummary) Set(st[5], "todo", state != null && state.Live ? "waiting for the solver (" + state.Line + ")" : "no results yet");
        else if (EarlierPart(doc, run)) Set(st[5], "warn", "results from the earlier part: run again to update");
        else if (!SameSetup(doc, run.GeometryHash)) Set(st[5], "warn", "results belong to an older set-up");
        else st[5].State = "done";

        SoloSteps.Blocked(st, s);
        SoloSteps.PostMark(st, run, state);
        return st;
    }

    public static (int idx, string text) Next(List<StepStatus> st)
    {
        // Only steps 1 to 4 can stop here, and "warn" never does. Any run state except "done" then
        // points to Run.
        for (int i = 0; i < 4; i++)
            if (st[i].State is "todo" or "bad" or "sug")
            {
                var first = st[i].Missing.FirstOrDefault();
                return (i, $"Next: {i + 1} {Titles[i]}" + (first != null ? " · " + first : ""));
            }

        if (st[4].State != "done") return (4, "Next: 5 Run · a quick look first (about a minute, it checks the set-up)");

        return (5, SoloSteps.ResultsReady(st[5])
            ? "Next: 6 Post-processing · the results are ready"
            : "Next: wait for the run · post-processing opens when it is done");
    }

    // ---------------------------------------------------------------------
    // Part issues
    // ---------------------------------------------------------------------

    public static List<string> PartIssues(List<SurfaceBody> bodies, FlowType type)
    {
        var issues = new List<string>();
        if (bodies.Count == 0)
        {
            issues.Add("the part has no bodies");
            return issues;
        }

        var notSolid = bodies.Where(b => !b.IsSolid).Select(b => b.Name).ToList();
        if (notSolid.Count > 0) issues.Add("not closed solids: " + string.Join(", ", notSolid));

        // Only 'my own box' needs a body that encloses the others.
        if (type != FlowType.ExternalBox) return issues; // Internal: bodies define the fluid themselves

        // 'my own box': one body must enclose the others, and v0.1 meshes it as a
        // plain hex box (6 flat faces).
        if (bodies.Count < 2)
        {
            issues.Add($"'my own box' needs a fluid body + at least one solid body (found {bodies.Count})");
            return issues;
        }

        var encl = Encloser(bodies);
        if (encl == null)
            issues.Add("no body encloses all the others (the fluid body must contain the solid bodies)");
        else
        {
            // A face counts if it lies flat on one side of the fluid body's range box. Six or more
            // such faces pass, so a side split into several faces also counts.
            int flatFaces = encl.Faces.Cast<Face>().Count(f => IsOnBox(f, encl.RangeBox));
            if (flatFaces < 6) issues.Add($"fluid domain '{encl.Name}' is not a box with 6 flat outer faces (v0.1 limitation)");
        }
        return issues;
    }

    /// <summary>A body is a plain box when its outer faces make up six flat faces on a box.</summary>
    public static bool IsBox(SurfaceBody b) => b.Faces.Cast<Face>().Count(f => IsOnBox(f, b.RangeBox)) >= 6;

    /// <summary>The body that fully contains all the others (largest one wins).</summary>
    public static SurfaceBody? Encloser(List<SurfaceBody> bodies) =>
        bodies.OrderByDescending(b => Vol(b.RangeBox)).FirstOrDefault(cand =>
            bodies.Where(o => o != cand).All(o => Inside(o.RangeBox, cand.RangeBox)));

    private static double Vol(Box b) => (b.MaxPoint.X - b.MinPoint.X) * (b.MaxPoint.Y - b.MinPoint.Y) * (b.MaxPoint.Z - b.MinPoint.Z);

    private static bool Inside(Box i, Box o) =>
        i.MinPoint.X >= o.MinPoint.X - TolCm && i.MinPoint.Y >= o.MinPoint.Y - TolCm && i.MinPoint.Z >= o.MinPoint.Z - TolCm &&
        i.MaxPoint.X <= o.MaxPoint.X + TolCm && i.MaxPoint.Y <= o.MaxPoint.Y + TolCm && i.MaxPoint.Z <= o.MaxPoint.Z + TolCm;

    private static bool IsOnBox(Face f, Box bb)
    {
        var r = f.Evaluator.RangeBox;
        double[] rmin = { r.MinPoint.X, r.MinPoint.Y, r.MinPoint.Z }, rmax = { r.MaxPoint.X, r.MaxPoint.Y, r.MaxPoint.Z };
        double[] bmin = { bb.MinPoint.X, bb.MinPoint.Y, bb.MinPoint.Z }, bmax = { bb.MaxPoint.X, bb.MaxPoint.Y, bb.MaxPoint.Z };
        // A face is on the box when its range box is thinner than TolCm along some axis and sits
        // within TolCm of that axis's min or max plane.
        for (int i = 0; i < 3; i++)
            if (Math.Abs(rmax[i] - rmin[i]) < TolCm && (Math.Abs(rmin[i] - bmin[i]) < TolCm || Math.Abs(rmin[i] - bmax[i]) < TolCm))
                return true;
        return false;
    }

    /// <summary>The project's study, as the mesh sees it: geometry and every mesh-relevant setting in one string, so ANY change - not a fixed list of them - is found, and nothing can be missed that changes the mesh.</summary>
    public static string MeshHash(PartDocument doc, string level) =>
        WithShape(In(CultureInfo.InvariantCulture, () => MeshHashNow(doc, level)), doc);

    /// <summary>The mesh's hash compared with the recorded one, under the invariant and the current culture, and the
    /// shape of the model as one more check.</summary>
    public static bool SameMesh(PartDocument doc, string level, string hash)
    {
        var (h, shape) = Split(hash);
        // Besides the invariant culture, a hash written under the current culture also matches,
        // since it could only differ in number formatting.
        return h != null && (h == In(CultureInfo.InvariantCulture, () => MeshHashNow(doc, level))
            || h == In(CultureInfo.CurrentCulture, () => MeshHashNow(doc, level))) && SameShape(doc, shape);
    }

    /// <summary>The model's shape fingerprint: the numbers of every body added up. Null when a body cannot be
    /// measured.</summary>
    public static string? Shape(PartDocument doc)
    {
        try
        {
            var sum = new double[ShapeN];
            foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
            {
                // If any single body cannot be measured, the whole fingerprint is null. Because
                // the sum does not depend on body order, reordering bodies keeps the same
                // fingerprint.
                var one = GeoCache.Shape(b);
                if (one == null) return null;
                for (int i = 0; i < ShapeN; i++) sum[i] += one[i];
            }
            // A negative zero would print as "-0" under "R" and give a different string for the
            // same shape, so it is folded to plain 0 first.
            return string.Join(",", sum.Select(v => (v == 0 ? 0d : v).ToString("R", CultureInfo.InvariantCulture)));
        }
        catch { return null; }
    }

    private static string? WithShape(string? hash, PartDocument doc)
        => hash == null ? null : Join(hash, Shape(doc));

    public static string? Join(string? hash, string? shape)
        => hash != null && !string.IsNullOrEmpty(shape) ? hash + "~" + shape : hash;

    public static string? ShapeFor(string? joined)
    {
        var (h, s) = Split(joined);
        // This keeps only the first 8 characters of the hash before ":", which Rejoin uses to tell
        // whether a shape belongs to a hash.
        return h != null && s != null ? h[..Math.Min(8, h.Length)] + ":" + s : null;
    }

    public static string? Rejoin(string? hash, string? shapeFor)
    {
        // A hash that already carries a "~" shape is returned untouched.
        if (hash == null || string.IsNullOrEmpty(shapeFor) || hash.IndexOf('~') >= 0) return hash;
        int c = shapeFor.IndexOf(':');
        // The shape is reattached only when the hash begins with the recorded 8-character prefix.
        // For example, "AB12CD34EF…" with "AB12CD34:1,2,…" gives "AB12CD34EF…~1,2,…". c > 0
        // rejects an empty prefix.
        return c > 0 && hash.StartsWith(shapeFor[..c], StringComparison.Ordinal)
            ? Join(hash, shapeFor[(c + 1)..])
            : hash;
    }

    public static (string? hash, string? shape) Split(string? stored)
    {
        if (stored == null) return (null, null);
        int i = stored.IndexOf('~');
        // The split is at the first "~". Hex hashes never contain one, so everything after it is
        // the shape.
        return i < 0 ? (stored, null) : (stored[..i], stored[(i + 1)..]);
    }

    /// <summary>A corrupt or old-format string counts as not recorded: the worst a wrong read can do is pin the
    /// geometry check, which is what the add-in did before this existed.</summary>
    private static double[]? ShapeNums(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        var p = s.Split(',');
        // A wrong count of fields is treated as not recorded rather than as a mismatch.
        if (p.Length != ShapeN) return null;
        double[] n = new double[ShapeN];
        for (int i = 0; i < ShapeN; i++)
            if (!double.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])) return null;
        return n;
    }

    /// <summary>
    /// Whether two fingerprints describe the same model: the first six numbers agree within 0.004, the rest
    /// within 0.001, each with a small relative margin on top.
    /// </summary>
    public static bool ShapesAgree(string? a, string? b)
    {
        double[]? x = ShapeNums(a), y = ShapeNums(b);
        // A fingerprint that is missing or cannot be read counts as agreeing, so an unreadable
        // record never marks the model as changed.
        if (x == null || y == null) return true;
        for (int i = 0; i < 6; i++)
            if (Math.Abs(x[i] - y[i]) > 0.004 + 1e-9 * Math.Abs(x[i])) return false;
        for (int i = 6; i < ShapeN; i++)
            if (Math.Abs(x[i] - y[i]) > 0.001 + 1e-9 * Math.Max(Math.Abs(x[i]), Math.Abs(x[6]) + Math.Abs(x[7]) + Math.Abs(x[8])))
                return false;
        return true;
    }

    /// <summary>A model whose shape cannot be measured must not read as changed.</summary>
    private static bool SameShape(PartDocument doc, string? shape)
    {
        // A record without a shape and a model whose shape cannot be read now both count as
        // unchanged.
        if (shape == null) return true; // recorded by an older add-in
        string? now = Shape(doc);
        return now == null || ShapesAgree(now, shape);
    }

    public static bool SameStored(string? a, string? b)
    {
        var (ha, sa) = Split(a);
        var (hb, sb) = Split(b);
        return ha == hb && ShapesAgree(sa, sb);
    }

    private static string MeshHashNow(PartDocument doc, string level)
    {
        var s = Study.Analyse(doc);
        var sb = new StringBuilder(
            $"v15|{s.Type}|{level}|fluid:{s.Fluid?.Name}|ex:{string.Join(",", s.Excluded.Select(b => b.Name))}|dir:{Roles.DirString(s.InletDir)}\n");

        // The wind is part of the study: turning it moves which walls are inlet and outlet.
        if (s.Type == FlowType.ExternalAuto) sb.Append($"{s.Flow.WindDir}|{s.Flow.Up}|{s.Flow.Ground}\n");
        if (s.UnsetOuter > 0) sb.Append("outer-default:symmetry:" + s.UnsetOuter + "\n");
        if (s.Type == FlowType.ExternalBox) sb.Append("thin:v0.47.20\nsliver:1.0.54\n");
        // Rounded changes the mesh a little (the curved wall entering the walls is a different face).
        if (s.Type == FlowType.ExternalBox && Store.ReadRounded(doc, level)) sb.Append("rounded:1.0.58\n");
        // Body names that need a safe key change the mesh's patch names.
        if (s.Type == FlowType.ExternalBox)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool renamed = false;
            foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
                if (Exporter.SafeKey(b.Name, keys) != b.Name) renamed = true;
            if (renamed) sb.Append("keys:1.0.84\n");
        }
        // A body the user chose to refine changes the mesh only where it sits.
        if (s.Type == FlowType.ExternalBox)
            foreach (var fine in s.Refine) sb.Append($"refine:{fine.Name}:{Store.ReadBody(fine)?.RefineLevels ?? 1}\n");
        // Wall layers grow the wall cells, so they belong to the mesh.
        if (s.Type == FlowType.ExternalBox)
        {
            var hs = Store.ReadSim(doc);
            // Layers are written only when they differ from the default of 3 layers with no y+, so
            // the default adds nothing to the hash.
            if (hs != null && (hs.Layers != 3 || hs.YPlus > 0)) sb.Append($"layers:{hs.Layers}:{hs.YPlus:g}\n");
        }
        // A fan's body, disc and keys decide the mesh - key moves, or a new or sliced mesh body.
        {
            var fan = InnerFans.Signature(doc);
            if (fan != "") sb.Append(fan + "\n");
            if (Edition.Porous) { var scr = InnerScreens.MeshSignature(doc); if (scr != "") sb.Append(scr + "\n"); }
        }
        foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
        {
            var r = b.RangeBox;
            sb.Append($"{b.Name}|{GeoCache.Volume(b):F3}|{r.MinPoint.X:F3},{r.MinPoint.Y:F3},{r.MinPoint.Z:F3}|{r.MaxPoint.X:F3},{r.MaxPoint.Y:F3},{r.MaxPoint.Z:F3}|{b.Faces.Count}\n");
            int fi = 0;
            foreach (Face f in b.Faces)
            {
                // fi is the 1-based position of the face in b.Faces, so reordering the faces
                // changes the hash even when the tags stay the same.
                fi++;
                var t = Roles.Read(f);
                if (t != null) sb.Append($"{fi}:{Roles.Info(t.Role).Patch}{(t.IsRough && s.Type == FlowType.Internal ? ":r" : "")};");
            }
            if (s.Type == FlowType.ExternalBox)
            {
                // The count restarts so that force keys index the same faces as the patch loop
                // above.
                fi = 0;
                foreach (Face f in b.Faces)
                {
                    fi++;
                    var key = Forces.Read(f).Item1;
                    if (key != null) sb.Append($"{fi}:F{key};");
                }
            }
            sb.Append('\n');
        }
        // Openings change the mesh's internal patches.
        foreach (var op in Roles.Openings(doc))
            sb.Append($"op:{op.body.Name}:{op.edge.TransientKey}:{op.op.Role};");
        // This gives 40 uppercase hex characters, of which ShapeFor keeps the first 8.
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>The mesh a folder holds: which job it is, size, and whether the mesh is current. The last two
    /// come out of its report plus the geometry fingerprint the mesh was made from, which the run recorded;
    /// the run no longer does the meshing, so there is no marker at run time and comparing the hash later is the only way to tell.</summary>
    public static (string? dir, long cells, string state) CurrentMesh(PartDocument doc, string level)
    {
        // With no mesh folder, the state is "none". A live run reads "running", and any other
        // unfinished status is passed on as the state.
        var (dir, hash, usedAs) = Store.ReadMeshJob(doc);
        if (dir == null) return (null, 0, "none");
        var r = RunState.Read(dir);
        if (r.Live) return (dir, 0, "running");
        if (r.Status != "done") return (dir, 0, r.Status);

        // A missing or unreadable report leaves cells at 0 without changing the state.
        long cells = 0;
        try
        {
            var report = Path.Combine(dir, "results", "mesh_report.json");
            if (File.Exists(report)) using (var j = JsonDocument.Parse(File.ReadAllText(report)))
                cells = j.RootElement.GetProperty("cells").GetInt64();
        }
        catch { /* no report: size 0, and the state still from the run */ }

        // The "other" check has to come before the stale test. A folder made for another level
        // that still matches its own level is that level's stored mesh, not an outdated one.
        if (usedAs != level && usedAs != null && SameMesh(doc, usedAs, hash!))
            return (dir, cells, "other"); // this is the stored other level's folder
        return usedAs != level || !SameMesh(doc, level, hash!) ? (dir, cells, "stale") : (dir, cells, "ok");
    }

    /// <summary>Which level the current mesh folder was made as - for the step wording ("medium on this part the
    /// last time").</summary>
    public static string? MeshLevelOf(PartDocument doc) => Store.ReadMeshJob(doc).level;

    /// <summary>When a study ran, from its folder name "yyyy-MM-dd HHmm", in the words the results and the
    /// mesh use; "made earlier" when the name carries no date (a hand-made study, or one moved around by hand).</summary>
    public static string MadeAt(string folder)
    {
        var m = System.Text.RegularExpressions.Regex.Match(
            Path.GetFileName((folder ?? "").TrimEnd('\\', '/')), @"(\d{4}-\d{2}-\d{2}) (\d{2})(\d{2})$");
        // The name must end in "yyyy-MM-dd HHmm". The date is parsed with the invariant culture,
        // while the hour and minute are copied from the name as they are.
        if (!m.Success || !DateTime.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return "made earlier";
        // The date is shown only when it is not today; otherwise the text is just "made at HH:mm".
        return (d.Date == DateTime.Today ? "made at " : "made on " + d.ToString("d MMM", CultureInfo.InvariantCulture) + " ")
            + m.Groups[2].Value + ":" + m.Groups[3].Value;
    }

    /// <summary>The fingerprint of the geometry alone: bodies, position and size - not the set-up.</summary>
    public static string PartHash(PartDocument doc)
        => WithShape(In(CultureInfo.InvariantCulture, () => PartHashNow(doc)), doc);

    private static string PartHashNow(PartDocument doc) =>
        System.Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            System.Text.Encoding.UTF8.GetBytes(Lost.Geom(doc))));

    /// <summary>
    /// Whether a run folder's geometry is this part, under every culture a hash may have been written in.
    /// </summary>
    // Culture comes first, before the shape is read: it is a string compare of what is already in hand, and
    // reading the shape decodes every body of the part.
    public static bool OnThisPart(PartDocument doc, string? partHash)
    {
        try
        {
            var (h, shape) = Split(partHash);
            // Formats() is lazy, so Any stops at the first culture that matches. && keeps the
            // costly shape read for when the text hash already matches.
            return h is not null && Formats().Any(c => h == In(c, () => PartHashNow(doc))) && SameShape(doc, shape);
        }
        catch { return false; }
    }

    public static bool EarlierPart(PartDocument doc, RunInfo r)
    {
        // If the comparison fails, the run counts as made on this part, so the step line still
        // shows.
        try { return r != null && r.PartHash != null && !OnThisPart(doc, r.PartHash); }
        catch { return false; } // never strand the step line
    }

    /// <summary>
    /// The cultures the hashes have been written in, the setup hashes included.
    /// </summary>
    private static IEnumerable<CultureInfo> Formats()
    {
        yield return CultureInfo.InvariantCulture;
        yield return CultureInfo.CurrentCulture;
        yield return CultureInfo.GetCultureInfo("da-DK");
    }

    /// <summary>The study: the geometry's shape and every setting (patches, fluid, wind, forces, mesh level,
    /// and what the results ask for) in one fingerprint. The run records it; the step line re-reads it and
    /// compares.</summary>
    public static string Hash(PartDocument doc)
        => WithShape(HashIn(doc, CultureInfo.InvariantCulture) + SoloHeatHash.Term(doc), doc)!;

    /// <summary>The setup fingerprint in the given culture.</summary>
    private static string HashIn(PartDocument doc, CultureInfo culture)
        => In(culture, () => HashNow(doc));

    // The exact setup as one run saw it.
    public static bool SameSetup(PartDocument doc, string? runHash)
    {
        var (sh, sShape) = Split(runHash);
        // Hash appends the heat term after the culture-bound part, so it is split off and checked
        // on its own. The rest is compared against HashIn.
        var (hh, hHeat) = SoloHeatHash.Split(sh);
        sh = hh;
        return sh != null && Formats().Any(c => sh == HashIn(doc, c)) && SameShape(doc, sShape) && SoloHeatHash.Same(doc, hHeat);
    }

    /// <summary>
    /// The same as SameSetup, but it also accepts the fingerprint made with the settings and goals the run was
    /// started with, or without the solver settings. An empty run hash counts as the same.
    /// </summary>
    public static bool SameSetupBut(PartDocument doc, string? runHash, SimSettings? asRun, ResultsWanted? wantedAsRun)
    {
        var (sh, sShape) = Split(runHash);
        // A run with no recorded hash is taken as matching.
        if (sh == null) return true;
        var (hh, hHeat) = SoloHeatHash.Split(sh);
        sh = hh;
        if (!SoloHeatHash.Same(doc, hHeat)) return false;
        if (Formats().Any(c => sh == HashIn(doc, c))) return SameShape(doc, sShape);
        // This tries up to 12 candidates: three cultures, with and without solver settings, and
        // with the run's goals or the stored ones. The first match decides.
        foreach (var c in Formats())
        foreach (bool noSim in new[] { false, true })
        foreach (ResultsWanted? w in new[] { wantedAsRun, null })
            if (sh == In(c, () => HashNow(doc, asRun, w, noSim))) return SameShape(doc, sShape);
        return false;
    }

    private static string In(CultureInfo culture, Func<string> f)
    {
        var old = System.Threading.Thread.CurrentThread.CurrentCulture;
        // Thread culture drives every {x:F3} and {x} in the hashed strings, so 1.5 becomes "1.500"
        // here and "1,500" under da-DK. The finally block restores the old culture even when f
        // throws.
        try { System.Threading.Thread.CurrentThread.CurrentCulture = culture; return f(); }
        finally { System.Threading.Thread.CurrentThread.CurrentCulture = old; }
    }

    private static string HashNow(PartDocument doc, SimSettings? simAs = null, ResultsWanted? wantedAs = null, bool noSim = false)
    {
        var sb = new StringBuilder();
        foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
        {
            var r = b.RangeBox;
            var t = Store.ReadBody(b);
            sb.Append(
                $"{b.Name}|{GeoCache.Volume(b):F3}|{r.MinPoint.X:F3},{r.MinPoint.Y:F3},{r.MinPoint.Z:F3}|{r.MaxPoint.X:F3},{r.MaxPoint.Y:F3},{r.MaxPoint.Z:F3}|{b.Faces.Count}|{t?.Role}|{t?.Rho}|{t?.Nu}{(t?.Boundary == Role.SlipSymmetry ? "|slip" : "")}{(t?.Role == BodyRole.Porous && t.PorRev > 0 && t.PorText() != t.PorBase ? "|por:" + t.PorText() : "")}\n");
            // The patch on each face decides the case, so it is part of the fingerprint.
            foreach (Face f in SoloHash.InShapeOrder(b))
            {
                var tag = Roles.Read(f);
                // The extra fields are appended only when they differ from the plain speed/normal
                // form, so a default tag keeps its short form.
                if (tag != null)
                    sb.Append($"{SoloHash.Where(f)}:{tag.Role}:{tag.Value}" +
                        (tag.Kind != "speed" || tag.Dir != "normal" || tag.Terrain != null ? $":{tag.Kind}:{tag.Dir}:{tag.Terrain}" : "") +
                        (tag.TurbOwn ? $":t{tag.TurbI}:{tag.TurbL}" : "") + (tag.TempC != null ? $":T{tag.TempC}" : "") +
                        (tag.Curve != null ? ":f" + tag.Curve : "") + (tag.IsRough ? $":ks{tag.Ks}" : "") +
                        (Roles.FeatureOf(tag.Dir) != null && Roles.DirOf(doc, tag) is { } od
                            ? ":d" + string.Join(",", od.Select(x => x.ToString("F4", CultureInfo.InvariantCulture))) : "") + ";");
            }
            sb.Append('\n');
        }
        var fl = Store.ReadFlow(doc);
        if (fl != null)
            sb.Append($"{fl.Type}|{fl.Rho}|{fl.Nu}|{fl.WindSpeed}|{fl.WindDir}|{fl.Up}|{fl.Ground}|{fl.Z0}" +
                $"{(fl.WindKind == "en" || fl.Terrain != null ? $"|{fl.WindKind}|{fl.Vb0}|{fl.Terrain}" : "")}{(fl.UpSet ? "|up" + fl.Up : "")}\n");
        foreach (var op in Roles.Openings(doc))
            sb.Append($"op:{op.body.Name}:{op.edge.TransientKey}:{op.op.Role}:{op.op.Value}{(op.op.Kind != "speed" ? ":" + op.op.Kind : "")};");
        // noSim leaves the solver settings out of the fingerprint.
        var simNow = Store.ReadSim(doc);
        var wantedNow = wantedAs ?? Store.ReadResults(doc);
        // The turbulence key is captured before noSim clears simNow, so the turbulence profile
        // still counts when the rest of the solver settings are left out.
        var turbKey = simNow?.Turbulence; // written apart below
        if (noSim) simNow = null;
        else if (simAs != null) // what the run was started with: not written alongside it, so it is rebuilt to compare
            simNow = new SimSettings
            {
                Transient = simAs.Transient, Iterations = simAs.Iterations, EndTime = simAs.EndTime,
                Turbulence = turbKey ?? simAs.Turbulence,
            };
        sb.Append($"study:{Studies.ActiveId(doc)}|" +
               $"{simNow?.Transient}|{simNow?.Iterations}|{simNow?.EndTime}|{wantedNow?.Forces}{wantedNow?.PressureDrop}{wantedNow?.Pictures}{wantedNow?.Video}{wantedNow?.Report}");
        // A profile is part of the setup (it is what will be solved). Written apart, so runs from older
        // add-ins (which never asked the question) keep their fingerprints.
        var profile = Turb.Key(noSim ? turbKey : simNow?.Turbulence);
        if (profile != "auto") sb.Append("|turb:" + profile);
        // A fan's doorway is a hole in the house's mesh: setting one up must call for a new mesh, the
        // way adding a solid body would.
        sb.Append(InnerFans.Signature(doc));
        if (Edition.Porous) sb.Append(InnerScreens.Signature(doc));
        return System.Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            System.Text.Encoding.UTF8.GetBytes(sb.ToString())));
    }
}
