using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using Calsavel.CadShape;

namespace Calsavel
{
    public static class MeshView
    {
        // ---- The cut through the mesh, writ into the run (Studio mirrors it) ----

        /// Show the coloured mesh on the part (serves: show mesh). No web viewer has ever
        /// lived in Calsavel.Standalone (the run windows carry it), so there the kernel says it's not
        /// available here.
        public static bool IsShown(Calsavel.CadShape.PartDocument doc) => false;

        /// The cut the mesh was made with, as (axis, metres): the distance check cuts it once,
        /// so the picture it opens is that cut already. Axis 0/1/2 is x/y/z; null if the mesh
        /// can't be opened.
        public static (int axis, double pos, double height)? CutNow(Calsavel.CadShape.PartDocument doc) => null;

        /// Cut so the outside is removed, not hidden: back in the model space the outside
        /// is cut out ((§), serves: cut through), so the red faces left are the really
        /// sticking-off bits. exact: a single point in the model space rather than a cell
        /// kept by its middle, so a hole can't hide in the sliver around the line.
        public static string SetCut(Calsavel.CadShape.Application app, Calsavel.CadShape.PartDocument doc, int axis, double pos, bool exact)
            => throw new NotInStepPart("MeshView.SetCut", "the mesh is shown in the viewer, which comes with the run windows");

        /// Zoom the 3D view to a saved mesh section's range (metres), so a red section shows its
        /// bit on the part rather than the whole part. lo/hi are the two corners in cm, as saved.
        public static void ZoomTo(Calsavel.CadShape.Application app, double[] lo, double[] hi)
        {
            // A missing corner, or one without exactly three values, makes the zoom do nothing.
            // Values are divided by 100 to go from cm to metres.
            if (lo == null || hi == null || lo.Length != 3 || hi.Length != 3) return;
            (PartViews.Of(Ui.ActiveDoc?.Part) ?? throw new NotInStepPart("MeshView.ZoomTo", "no 3D view is open for this part"))
                .ZoomToBox(lo.Select(v => v / 100.0).ToArray(), hi.Select(v => v / 100.0).ToArray());
        }

        /// Zoom to a mesh check's patch and, for a hole in the thin skin, lift the thin parts
        /// and light the faces that mesh through (metres). In a silver metal skin the patch
        /// holds only a few faces inside a little lit disc; in a plastic shell's mould gate
        /// the faces are a centimetre across and the patch holds more than the box can list,
        /// so what is lit is the thin parts that hold the patch - checked against the cells
        /// in it, so a thin part off the patch stays as it was.
        public static void ZoomToLost(Calsavel.CadShape.Application app, double[] lo, double[] hi, bool thin)
        {
            // The zoom happens first, so a thin-skin check still frames its patch even when no
            // faces get lit.
            ZoomTo(app, lo, hi);
            if (!thin) return;
            var doc = Ui.ActiveDoc;
            var pv = PartViews.Of(doc?.Part);
            if (doc == null || pv == null) return;
            var faces = ThinFacesIn(doc, lo, hi);
            Log.Write($"zoom to the lost thin faces: {faces.Count} lit");
            pv.Highlight(faces);
        }

        /// The thin parts whose faces the mesh goes through in a given range (metres): the
        /// faces themselves where they can be listed, the whole part where not (a removed
        /// shell whose skin is less than a cell, so its faces can't be listed - the cells
        /// there are checked against the range anyway).
        public static List<string> ThinFacesIn(Calsavel.CadShape.PartDocument doc, double[] lo, double[] hi)
        {
            var keep = new List<string>();
            if (lo == null || hi == null) return keep;
            // The slack is 2 % of the range's diagonal, plus 1e-6 so that a range shrunk to a
            // single point still has some width. For example, a 0.3 × 0.4 × 0 range has a diagonal
            // of 0.5, so each side grows by about 0.01.
            double slack = 0.02 * Math.Sqrt(Enumerable.Range(0, 3).Sum(i => (hi[i] - lo[i]) * (hi[i] - lo[i]))) + 1e-6;
            var thinFaces = Feature.ThinFaces(Study.Analyse(doc).Solids);
            foreach (var (face, _) in thinFaces)
            {
                var box = face.Evaluator.RangeBox;
                var fl = new[] { box.MinPoint.X, box.MinPoint.Y, box.MinPoint.Z };
                var fh = new[] { box.MaxPoint.X, box.MaxPoint.Y, box.MaxPoint.Z };
                // A face is kept when its box overlaps the widened range on all three axes. Merely
                // touching the range counts as overlapping.
                if (Enumerable.Range(0, 3).All(i => fh[i] >= lo[i] - slack && fl[i] <= hi[i] + slack)) keep.Add(face.Id);
            }
            return keep;
        }

        /// Is there a finished mesh to show (metres come from the run's side files).
        public static bool Available(string? meshJob)
            => File.Exists(Path.Combine(meshJob ?? "", "results", "mesh_lines.bin"));

        /// The flat colour of a wall-layer rank (rank 1..n) for the cells per layer picture
        /// (it replaces the line art the twin drawn): the wall skin in its dark blue, each
        /// inner layer in its own lighter tone so the shells read apart, the cells in between the
        /// layers in the easy grey of the rest of the mesh.
        public static Color LayerColour(int k)
        {
            // Zero or a negative rank means a cell outside the wall layers, and it gets the same
            // grey as FailColour's passing cells.
            if (k <= 0) return Color.FromArgb(228, 231, 235);
            int[] ramp = { 0x1F4E99, 0x2E86C1, 0x5DADE2, 0x93C9EE, 0xC3E1F6 };
            // Ranks past the ramp's end reuse its lightest tone, so k = 7 gives 0xC3E1F6. OR-ing
            // in 0xFF000000 makes the colour fully opaque.
            return Color.FromArgb((int)(0xFF000000 | (uint)ramp[Math.Min(k, ramp.Length) - 1]));
        }

        /// How the wall got its layers: the thickness asked for and what it averaged out to as
        /// (the right panel), the count of per-layer cell scalars written, and whether those
        /// scalars claim cells right by geometry (the newer method, exact), old ones trust the
        /// solver's order, kept for meshes built before. An old report has none of this.
        public static (int Asked, double Layers, double? Share, int ScalarCount, bool Geometry) LayerInfo(string meshJob)
        {
            int asked = 0, scalars = 0; double avg = 0; double? share = null; bool geo = false;
            try
            {
                var results = Path.Combine(meshJob, "results");
                var rep = Path.Combine(results, "mesh_report.json");
                if (File.Exists(rep))
                {
                    using var d = JsonDocument.Parse(File.ReadAllText(rep));
                    if (d.RootElement.TryGetProperty("layers", out var ls) && ls.ValueKind == JsonValueKind.Object)
                    {
                        int n = 0;
                        foreach (var pp in ls.EnumerateObject())
                        {
                            if (pp.Value.TryGetProperty("layers", out var c) && c.ValueKind == JsonValueKind.Number) { avg += c.GetDouble(); n++; }
                            if (pp.Value.TryGetProperty("target", out var t) && t.ValueKind == JsonValueKind.Number)
                                asked = Math.Max(asked, t.GetInt32());
                        }
                        // The average only counts patches that reported a numeric layer count, and
                        // this guard keeps it at 0 when none did.
                        if (n > 0) avg /= n;
                    }
                    if (d.RootElement.TryGetProperty("layer_share", out var ls2) && ls2.ValueKind == JsonValueKind.Number)
                        share = ls2.GetDouble();
                }
                var cells = Path.Combine(results, "mesh_cells.json");
                if (File.Exists(cells))
                {
                    using var d = JsonDocument.Parse(File.ReadAllText(cells));
                    if (d.RootElement.TryGetProperty("layers", out var ld) && ld.ValueKind == JsonValueKind.Object)
                    {
                        // A "layers" object in mesh_cells.json is enough to mark the newer
                        // geometry method, even if it holds nothing else.
                        geo = true;
                        // The report's largest target wins. The cell file's "asked" is only used
                        // when the report gave none.
                        if (ld.TryGetProperty("asked", out var a) && a.ValueKind == JsonValueKind.Number && asked == 0) asked = a.GetInt32();
                        if (ld.TryGetProperty("per_layer", out var pl) && pl.ValueKind == JsonValueKind.Array) scalars = pl.GetArrayLength();
                    }
                }
            }
            catch (Exception ex) { Log.Write("mesh view wall layers: " + ex.Message); }
            // Values read before an exception are still returned, so a file that fails halfway can
            // leave part of the result filled.
            return (asked, avg, share, scalars, geo);
        }

        /// The panel's words for how the wall got its layers.
        public static string LayerWords((int Asked, double Layers, double? Share, int ScalarCount, bool Geometry) li)
        {
            // When nothing is known, the geometry method says none were asked for, while an old
            // report just shows the title.
            if (li.Asked == 0 && li.Layers == 0 && li.ScalarCount == 0)
                return li.Geometry ? "Wall layer cells: none asked for this mesh" : "Wall layer cells";
            if (li.Geometry && li.ScalarCount == 0)
                return $"Wall layer cells: {li.Asked} layer{(li.Asked == 1 ? "" : "s")} asked, none made";
            string baseW = $"Wall layer cells: {li.Asked} layer{(li.Asked == 1 ? "" : "s")} asked";
            string avgPart = li.Layers > 0 ? ", " + Fmt.F(li.Layers, "0.0") + " on average"
                : "";
            // Share is a fraction, so 0.873 becomes "87 %".
            string sharePart = li.Share is { } s ? ", on " + Fmt.F(Math.Round(s * 100), "0") + " % of the wall faces" : "";
            return baseW + avgPart + sharePart;
        }

        /// <summary>
        /// The colour for the k-th failed check, from 1 up. Zero or less means the cell passes.
        /// </summary>
        public static Color FailColour(int k)
        {
            if (k <= 0) return Color.FromArgb(228, 231, 235);
            int[] ramp = { 0xD62728, 0xFF7F0E, 0x9467BD, 0xE377C2, 0x8C564B, 0x1F77B4, 0x17BECF, 0xBCBD22 };
            // The colours cycle, so check 9 shares check 1's red.
            return Color.FromArgb((int)(0xFF000000 | (uint)ramp[(k - 1) % ramp.Length]));
        }

        /// The mesh's named checks (serves: mesh check points): one entry per check that
        /// failed, in the order OpenFOAM reported them, with its plain-words sentence
        /// and (where OpenFOAM gave them) its point in metres for locating. Read from
        /// the run's files; empty if there is no finished mesh here.
        public static List<(int Index, string Words, string? Matters, double[]? Point)> FailChecks(string? meshJob)
        {
            var list = new List<(int, string, string?, double[]?)>();
            try
            {
                // A null meshJob throws here and ends up as a logged error and an empty list.
                var results = Path.Combine(meshJob!, "results");
                var matters = new Dictionary<string, string?>();
                // The meshing report's whole list first (one person's word per check,
                // with whether it matters), it holds every check with a known fix, so
                // none ever shows with the technical sentence - then the failed ones
                // with where they are from the sidecar.
                var rep = Path.Combine(results, "mesh_report.json");
                if (File.Exists(rep))
                {
                    using var d = JsonDocument.Parse(File.ReadAllText(rep));
                    if (d.RootElement.TryGetProperty("failed", out var allAry) && allAry.ValueKind == JsonValueKind.Array)
                        foreach (var ch in allAry.EnumerateArray())
                        {
                            string? w = ch.TryGetProperty("words", out var ww) ? ww.GetString() : null;
                            // Entries are keyed by their words, so a later duplicate overwrites an
                            // earlier one.
                            if (w != null) matters[w] = ch.TryGetProperty("matters", out var ms) ? ms.GetString() : null;
                        }
                }
                var file = Path.Combine(results, "mesh_fail.json");
                // Without mesh_fail.json the list is empty, even when the report exists.
                if (!File.Exists(file)) return list;
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                foreach (var c in doc.RootElement.GetProperty("checks").EnumerateArray())
                {
                    // Checks without words get the fallback sentence, and that sentence is then
                    // looked up in the report like any other.
                    string w = c.TryGetProperty("words", out var wv) && wv.ValueKind == JsonValueKind.String ? wv.GetString()! : "a mesh check failed";
                    double[]? pt = c.TryGetProperty("where", out var wh) && wh.ValueKind == JsonValueKind.Array
                        ? wh.EnumerateArray().Select(x => x.GetDouble()).ToArray() : null;
                    // "index" is required. If it is missing, the exception stops the loop and the
                    // entries gathered so far are returned.
                    list.Add((c.GetProperty("index").GetInt32(), w, matters.TryGetValue(w, out var m) ? m : null, pt));
                }
            }
            catch (Exception ex) { Log.Write("mesh view failed checks: " + ex.Message); }
            return list;
        }

        /// Legend as (title, left, right, quality colouring, default cut on, how many
        /// categories); categories name their own colouring and never use the 0-1 ramp.
        public static (string Title, string Left, string Right, bool Quality, bool CutOn, double ImaxOrCount) Legend(string? meshJob, string by)
        {
            try
            {
                // A missing or unreadable mesh_lines.json falls through to the size fallback in
                // the catch below.
                using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(meshJob!, "results", "mesh_lines.json")));
                // Only the first two elements are read. A shorter array throws, which also lands
                // in the fallback.
                double[]? Pair(string kf) => doc.RootElement.TryGetProperty(kf, out var v) && v.ValueKind == JsonValueKind.Array
                    ? new[] { v[0].GetDouble(), v[1].GetDouble() } : null;
                bool us = Units.US(Ui.ActiveDoc);
                if (by == "fail")
                {
                    bool cutFail = doc.RootElement.TryGetProperty("cut_fail", out var cfv) && cfv.ValueKind == JsonValueKind.True;
                    int n = FailChecks(meshJob).Count;
                    // failN and layerN are static and are only set here, so Legend must run before
                    // LegendColour. They are at least 1, which keeps LegendColour's bucket index
                    // from going negative.
                    failN = Math.Max(1, n);
                    int boxN = 0;
                    // Any error reading the boxes just drops the cell count, so the title can
                    // still be built.
                    try { boxN = MeshCut.Load(meshJob)?.FailBoxes(20000).Count ?? 0; } catch { }
                    string boxWords = boxN > 0 ? Fmt.F(boxN, "N0") + " cell" + (boxN == 1 ? "" : "s") : "";
                    var title = n switch
                    {
                        1 => "red = fails a check" + (boxN > 0 ? " (" + boxWords + ")" : "") + " · grey = passes",
                        0 => "Cells that fail a check: every cell passes",
                        _ => $"coloured = fails a check ({n} checks{(boxN > 0 ? ", " + boxWords : "")}) · grey = passes",
                    };
                    return (title, "", "", false, cutFail, n);
                }
                if (by == "layers")
                {
                    // How the wall got its layers is part of what this picture is (the
                    // right panel): the thickness asked for and what it averaged out to,
                    // and on what share of the faces it held, from the wall layering's
                    // own numbers.
                    bool cutL = doc.RootElement.TryGetProperty("cut_layers", out var clv) && clv.ValueKind == JsonValueKind.True;
                    var li = LayerInfo(meshJob);
                    // The count of scalars actually written takes precedence over the count asked
                    // for.
                    int count = li.ScalarCount > 0 ? li.ScalarCount : li.Asked;
                    layerN = Math.Max(1, count);
                    return (LayerWords(li) + " (darkest: on the wall; grey: other cells)",
                            "wall", "outward", false, cutL, li.Geometry && li.ScalarCount == 0 ? 0 : Math.Max(1, count));
                }
                if (by == "size")
                {
                    double[]? rSize;
                    var cutMc = MeshCut.Load(meshJob);
                    // The MeshCut's own range is preferred, and the file's cut_size_m is used only
                    // without one.
                    rSize = cutMc != null ? new[] { cutMc.SizeMin, cutMc.SizeMax } : Pair("cut_size_m");
                    return ("Cell size: each tick is one refinement level",
                        rSize == null ? "" : Units.Show3(Q.SmallLength, rSize[0], us),
                        rSize == null ? "" : Units.Show3(Q.SmallLength, rSize[1], us),
                        true, rSize != null, rSize != null ? rSize[1] : 1);
                }
                {
                    // Every key other than fail, layers and size reaches this branch, and every
                    // key except "no" is shown as skewness.
                    double[]? r = Pair(by == "no" ? "cut_non_orth" : "cut_skew");
                    // The scale never ends below 70° or below 4. A good mesh then keeps its green
                    // look instead of being stretched across its own small range. For example, a
                    // measured maximum of 40° still gives a ramp that ends at 70°.
                    double imax = by == "no" ? Math.Max(70, r?[1] ?? 0) : Math.Max(4, r?[1] ?? 0);
                    return (by == "no" ? "Non-orthogonality (below 65° is good)" : "Skewness (below 4 is good)",
                        "0", by == "no" ? Fmt.F(imax, "0") + "°" : Fmt.Sig4(imax),
                        false, r != null, imax);
                }
            }
            catch
            {
                return ("Cell size (side of a cube of the same volume; log scale)", "", "", true, false, 1);
            }
        }

        /// The [min,max] of the cells' size (metres) the model writes for the picture (a
        /// saved overview has none); null on an older one.
        public static double[]? SizeRange(string meshJob)
        {
            try
            {
                var mc = MeshCut.Load(meshJob);
                // The MeshCut's range comes first. The file is only read when there is no MeshCut.
                if (mc != null) return new[] { mc.SizeMin, mc.SizeMax };
                using var d = JsonDocument.Parse(File.ReadAllText(Path.Combine(meshJob, "results", "mesh_lines.json")));
                return d.RootElement.TryGetProperty("cut_size_m", out var v) && v.ValueKind == JsonValueKind.Array
                    ? new[] { v[0].GetDouble(), v[1].GetDouble() } : null;
            }
            catch { return null; }
        }

        /// A colour for position t (0..1) along the legend's ramp: distinct colours for
        /// the named colourings (one per failed check, one per wall layer), quality for
        /// the two thresholds, size for the rest.
        public static Color LegendColour(string by, double t)
        {
            // Position t is clamped to 0..1 and then split into failN equal buckets. The last
            // bucket is clamped so that t = 1 still lands inside. With failN = 3, t = 0.5 gives
            // colour 2 and t = 1 gives colour 3.
            if (by == "fail") return FailColour(1 + Math.Min(failN - 1, (int)(Math.Max(0, Math.Min(1, t)) * failN)));
            if (by == "layers") return LayerColour(1 + Math.Min(layerN - 1, (int)(Math.Max(0, Math.Min(1, t)) * layerN)));
            var (r, g, b) = by == "size" ? SizeColour(t) : QualityColour(t);
            return Color.FromArgb(r, g, b);
        }

        /// A green-to-red colour for position t (0..1): green is good, red is poor.
        static (byte R, byte G, byte B) QualityColour(double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            var stops = new[] { (0.3, 0.69, 0.31), (0.55, 0.78, 0.3), (0.98, 0.85, 0.25), (0.95, 0.55, 0.2), (0.85, 0.2, 0.15) };
            // Five stops make four segments. i is capped at 3, so t = 1 gives u = 1 at the last
            // stop. For example, t = 0.6 gives x = 2.4, i = 2 and u = 0.4.
            double x = t * (stops.Length - 1);
            int i = Math.Min(stops.Length - 2, (int)x);
            double u = x - i;
            byte C(double a, double b) => (byte)(255 * (a + u * (b - a)));
            return (C(stops[i].Item1, stops[i + 1].Item1), C(stops[i].Item2, stops[i + 1].Item2), C(stops[i].Item3, stops[i + 1].Item3));
        }

        /// A smooth hue for position t (0..1) across the cell sizes that are there.
        static (byte R, byte G, byte B) SizeColour(double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            var stops = new[] { (0.3, 0.45, 0.95), (0.35, 0.8, 0.95), (0.55, 0.85, 0.45), (0.98, 0.88, 0.35), (0.95, 0.45, 0.35) };
            double x = t * (stops.Length - 1);
            int i = Math.Min(stops.Length - 2, (int)x);
            double u = x - i;
            // Each channel is squeezed into 0.25..1 of full scale, so no size colour is darker
            // than a byte value of 63.
            byte C(double a, double b) => (byte)(255 * (0.25 + 0.75 * (a + u * (b - a))));
            return (C(stops[i].Item1, stops[i + 1].Item1), C(stops[i].Item2, stops[i + 1].Item2), C(stops[i].Item3, stops[i + 1].Item3));
        }

        /// <summary>
        /// The keys here must match the keys in Fields and the strings tested in Legend,
        /// LegendColour and CellColour.
        /// </summary>
        public static string ColourBy = "size"; // what colours the cells: size, no (non-orthogonality),
                                                // sk (skewness), fail (whether it fails a check), layers
                                                // (its wall depth); in this cut view only
        public static readonly (string Key, string Label)[] Fields = {
            ("size", "Cell size"), ("no", "Non-orthogonality"), ("sk", "Skewness"),
            ("fail", "Cells that fail a check"), ("layers", "Wall layer cells")};
        /// The range number in effect for each named colouring (checks, layers).
        static int layerN = 3;
        static int failN = 1;
        public static string ShownBy = "size"; // what the screen shot shows (whatever the legend shows now)
        public static bool FailsOn = true;
        const string Id = "CalsavelMesh", CutId = "CalsavelMeshCut", FailId = "CalsavelMeshFail", HiddenSet = "Calsavel.MeshHidden";

        /// The cells' colour from their value.
        public static (byte R, byte G, byte B) CellColour(double v, string by, MeshCut mc)
        {
            switch (by)
            {
                // The value is rounded to the nearest whole rank, so 0 or less gives grey.
                case "fail": { var cf = FailColour((int)Math.Round(v)); return (cf.R, cf.G, cf.B); }
                case "layers": { var cl = LayerColour((int)Math.Round(v)); return (cl.R, cl.G, cl.B); }
                // A value above the mesh's maximum is clamped to full red by QualityColour.
                case "no": return QualityColour(v / mc.NonOrthMax);
                case "sk": return QualityColour(v / mc.SkewMax);
                // Cell size is coloured on a log scale. v is floored at 1e-9 so the log exists,
                // and the span is floored so that equal min and max can't divide by zero. With min
                // 0.001, max 0.1 and v = 0.01, this gives ln10 / ln100 = 0.5.
                default: return SizeColour((Math.Log(Math.Max(1e-9, v)) - Math.Log(mc.SizeMin))
                    / Math.Max(1e-9, Math.Log(mc.SizeMax) - Math.Log(mc.SizeMin)));
            }
        }
        /// Where the view is cut: axis 0/1/2 = x/y/z, pos = position on that axis in metres.
        /// Saved alongside the study's other files.
        static string CutFile(Calsavel.CadShape.PartDocument doc) => Path.Combine(Studies.StudyFolder(doc), "Calsavel mesh cut.json");

        /// The cut for this doc: the saved one, if it's this mesh's; else the mesh's default
        /// (axis + pos_m); else a guess at the far slice's middle.
        public static (int Axis, double Pos) CutOf(Calsavel.CadShape.PartDocument doc, MeshCut? mc)
        {
            try
            {
                var c = ReadCut(doc);
                // A saved cut is only used if it has a valid axis, a real position, and lies
                // inside the mesh's bounds on that axis. Bounds holds the three minima and then
                // the three maxima. With no MeshCut, the saved cut is never used.
                if (c.Axis >= 0 && c.Axis <= 2 && !double.IsNaN(c.Pos)
                    && mc != null && c.Pos >= mc.Bounds[c.Axis] && c.Pos <= mc.Bounds[3 + c.Axis]) return c;
            }
            catch { }
            // The cut is the displayed element: the mesh's own slice where it has one (a moved
            // target: the numbers are at the mesh's own spot; running the mesh keeps this), else
            // the slice across the model's shortest run at its middle, so the opened slice is one
            // the panels can show rather than the first range check, which on a long thin part
            // falls across the last few centimetres and shows nothing but walls.
            if (mc != null && mc.DefaultAxis >= 0 && !double.IsNaN(mc.DefaultPos))
                return (mc.DefaultAxis, mc.DefaultPos);
            // The last resort is always the z axis, at the middle of the mesh's z extent, or 0
            // when there is no mesh.
            return (2, mc != null ? 0.5 * (mc.Bounds[2] + mc.Bounds[5]) : 0);
        }

        static (int Axis, double Pos) ReadCut(Calsavel.CadShape.PartDocument doc)
        {
            try
            {
                using var d = JsonDocument.Parse(File.ReadAllText(CutFile(doc)));
                // A missing file, missing key or wrong type all give (-1, NaN), which CutOf
                // rejects.
                return (d.RootElement.GetProperty("axis").GetInt32(), d.RootElement.GetProperty("pos_m").GetDouble());
            }
            catch { return (-1, double.NaN); }
        }

        static void WriteCut(Calsavel.CadShape.PartDocument doc, int axis, double pos)
        {
            // Recorded with the study, like the other study views' files.
            try
            {
                var file = CutFile(doc);
                // The study folder may not exist yet, so it is created before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // The "R" format with the invariant culture writes a double that round-trips
                // exactly, with a '.' decimal point, so ReadCut can parse it under any locale.
                Disk.WriteAllText(file, "{\"axis\": " + axis + ", \"pos_m\": " + pos.ToString("R", CultureInfo.InvariantCulture) + "}");
            }
            catch (Exception ex) { Log.Write("mesh cut file: " + ex.Message); }
        }
    }
}
