using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace Calsavel;

/// <summary>read-only cells from meshing — AABBs with per-cell quality, optional failed-check flags
/// and layer counts, plus exact cell polygons where they were exported — cut by an axis-aligned
/// plane for the 3D panel</summary>
public sealed class MeshCut
{
    /// <summary>
    /// Keyed by job folder, ignoring case; an entry is reused only while mesh_cells.bin keeps the
    /// same write time.
    /// </summary>
    static readonly Dictionary<string, (DateTime o, MeshCut c)> cache = new(StringComparer.OrdinalIgnoreCase);
    public int N;
    float[] cells; // per cell: 6 AABB floats (metres, the case frame) + size + non-orth + skewness
    // exact cell polygons in one pool: records of [index lo][index hi][k][k*(x,y,z) uint16, relative to the AABB]
    ushort[] polyQ;
    int[] polyOff; // cell index -> offset into polyQ, -1 if that cell has no polygon

    byte[] fail; // 0 = clean, else the failed-check bitmask
    byte[] layers; // written-layer count per cell
    // header facts from mesh_cells.json
    public double[] Bounds = new double[6];
    public double SizeMin = 0.001, SizeMax = 1.0;
    public double NonOrthMax = 70, SkewMax = 4;
    public int DefaultAxis = -1; public double DefaultPos = double.NaN;
    public List<(int index, string check, double[] where)> Fails = new();

    public static bool Available(string meshJob) =>
        File.Exists(Path.Combine(meshJob ?? "", "results", "mesh_cells.bin"));

    public static MeshCut? Load(string meshJob)
    {
        string dir = Path.Combine(meshJob ?? "", "results"), bin = Path.Combine(dir, "mesh_cells.bin");
        if (!File.Exists(bin)) return null;
        var stamp = File.GetLastWriteTimeUtc(bin);
        // per-cell arrays are megabytes, so cache per job on the bin's timestamp
        if (cache.TryGetValue(meshJob, out var hit) && hit.o == stamp) return hit.c;
        var c = new MeshCut();
        byte[] all = File.ReadAllBytes(bin);
        // The bin is read as native-order floats; a trailing partial float is ignored, and N drops
        // any partial 9-float record.
        c.cells = new float[all.Length / 4]; Buffer.BlockCopy(all, 0, c.cells, 0, c.cells.Length * 4);
        c.N = c.cells.Length / 9;
        byte[] B(string n) { string p = Path.Combine(dir, n); return File.Exists(p) ? File.ReadAllBytes(p) : null; }
        c.fail = B("mesh_fail.bin"); c.layers = B("mesh_layers.bin");
        // The optional byte files count only with exactly one byte per cell; otherwise they are
        // dropped and Has reports them missing.
        if (c.fail != null && c.fail.Length != c.N) c.fail = null;
        if (c.layers != null && c.layers.Length != c.N) c.layers = null;
        var po = B("mesh_poly.bin");
        if (po != null && po.Length >= 6)
        {
            c.polyQ = new ushort[po.Length / 2]; Buffer.BlockCopy(po, 0, c.polyQ, 0, c.polyQ.Length * 2);
            c.polyOff = Enumerable.Repeat(-1, c.N).ToArray();
            // Each record is a 3-ushort header plus 3 ushorts per vertex, so k = 8 advances p by
            // 27. A later record for the same cell overwrites an earlier one, and indices at or
            // past N are skipped.
            for (int p = 0; p + 2 < c.polyQ.Length;)
            {
                // The cell index is split across two ushorts, low half first: lo 5 and hi 1 give
                // 65541.
                int i = c.polyQ[p] | (c.polyQ[p + 1] << 16);
                if (i < c.N) c.polyOff[i] = p;
                p += 3 + 3 * c.polyQ[p + 2];
            }
        }
        // With no cells the bounds stay at these extremes.
        for (int a = 0; a < 3; a++) { c.Bounds[a] = double.MaxValue; c.Bounds[3 + a] = double.MinValue; }
        for (int k = 0; k < c.N; k++) for (int a = 0; a < 3; a++)
        {
            c.Bounds[a] = Math.Min(c.Bounds[a], c.cells[k * 9 + a]);
            c.Bounds[3 + a] = Math.Max(c.Bounds[3 + a], c.cells[k * 9 + 3 + a]);
        }
        // A missing or malformed json leaves the defaults above; whatever was read before a
        // failure is kept, so Fails may be partial.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "mesh_cells.json")));
            var el = doc.RootElement;
            if (el.TryGetProperty("size_m", out var sz) && sz.ValueKind == JsonValueKind.Array)
            { c.SizeMin = sz[0].GetDouble(); c.SizeMax = sz[1].GetDouble(); }
            // The header can only raise these colour-scale limits, never below 70 and 4.
            if (el.TryGetProperty("non_orth_max", out var no) && no.ValueKind == JsonValueKind.Number) c.NonOrthMax = Math.Max(70, no.GetDouble());
            if (el.TryGetProperty("skew_max", out var sk) && sk.ValueKind == JsonValueKind.Number) c.SkewMax = Math.Max(4, sk.GetDouble());
            if (el.TryGetProperty("plane", out var pl) && pl.ValueKind == JsonValueKind.Object
                && pl.TryGetProperty("axis", out var ax))
            { c.DefaultAxis = ax.GetInt32(); c.DefaultPos = pl.GetProperty("origin_m")[c.DefaultAxis].GetDouble(); }
            // A "words" text, where present, is used in place of the bare check name.
            if (el.TryGetProperty("fail", out var f) && f.ValueKind == JsonValueKind.Array)
                foreach (var e in f.EnumerateArray())
                    c.Fails.Add((e.GetProperty("index").GetInt32(),
                        e.TryGetProperty("words", out var w) ? w.GetString() : e.GetProperty("check").GetString(),
                        e.TryGetProperty("where", out var wh) && wh.ValueKind == JsonValueKind.Array
                            ? wh.EnumerateArray().Select(q => q.GetDouble()).ToArray() : null));
        } catch { }
        cache[meshJob] = (stamp, c);
        return c;
    }

    /// <summary>whether the data for the chosen colouring metric was written</summary>
    public bool Has(string by) =>
        by == "fail" ? fail != null : by == "layers" ? layers != null : true;

    /// <summary>one cell's value for the chosen metric — where fail/layers weren't written the
    /// value is 0, not NaN, so the cell is still coloured</summary>
    double Value(int k, string by) => by switch
    {
        "size" => cells[k * 9 + 6],
        "no" => cells[k * 9 + 7],
        "sk" => cells[k * 9 + 8],
        "fail" => fail == null ? 0 : fail[k],
        "layers" => layers == null ? 0 : layers[k],
        _ => cells[k * 9 + 6]
    };

    /// <summary>planar cut at p along axis `a`: triangles (cm) with one colour per triangle, outline
    /// segments, the number of cut cells, how many of them failed, and the median cell depth along `a`</summary>
    public (double[] tri, byte[] col, double[] lin, int n, int fails, double depth) Cut(int a, double p, string by,
        Func<double, string, (byte, byte, byte)> colour, bool exact = true)
    {
        var tri = new List<double>(); var col = new List<byte>(); var lin = new List<double>(); var depth = new List<float>();
        // The nudge is 1e-4 of the extent along a: 10 m gives 1 mm.
        p += 0.0001 * (Bounds[3 + a] - Bounds[a]); // nudge off any exact face plane
        // Cyclic, so a = 2 gives b = 0 and d = 1.
        int b = (a + 1) % 3, d = (a + 2) % 3; // in-plane axes
        int n = 0, nf = 0;
        // planar caps are coplanar with the cells and depth-tie — fill each unique cut once.
        var seen = new HashSet<(long, long, long, long)>(); var edge = new List<int>();
        // quantise to ~1e-4 of the AABB's in-plane extent — well below a cell, far above float noise
        double qz = 1e-4 * Math.Max(Bounds[3 + b] - Bounds[b], Bounds[3 + d] - Bounds[d]);
        (long, long, long, long) Key(int o) => ((long)Math.Round(cells[o + b] / qz), (long)Math.Round(cells[o + d] / qz),
                                                (long)Math.Round(cells[o + 3 + b] / qz), (long)Math.Round(cells[o + 3 + d] / qz));
        for (int k = 0; k < N; k++)
        {
            int o = k * 9;
            // A plane exactly on a face counts as cutting the cell.
            if (cells[o + a] > p || cells[o + 3 + a] < p) continue; // plane off this cell
            double ext = cells[o + 3 + a] - cells[o + a];
            // Top 5%: for a 1 m cell topped at 1.00 with p at 0.97, 0.03 < 0.05, so it is
            // deferred.
            if (cells[o + 3 + a] - p < .05 * ext) { edge.Add(k); continue; } // plane only grazes the cell's top: deferred
            // keep the cell inside its own extent — pushing it to exactly p drops a triangle at its edge
            seen.Add(Key(o)); Emit(k, Math.Max(p, cells[o + a] + .05 * ext));
        }
        // emit the grazed cells only where no fully cut cell already covers the same footprint
        foreach (int k in edge) { int o = k * 9; if (!seen.Contains(Key(o))) Emit(k, cells[o + 3 + a] - .05 * (cells[o + 3 + a] - cells[o + a])); }
        void Emit(int k, double pk)
        {
            int o = k * 9;
            // Only the first 40000 emitted cells are sampled, including those later skipped for
            // NaN or an empty section.
            if (depth.Count < 40000) depth.Add(cells[o + 3 + a] - cells[o + a]); // sampled for the median depth
            double v = Value(k, by); if (double.IsNaN(v)) return;
            // Failures are counted only when colouring by fail.
            if (by == "fail" && v > 0) nf++;
            var (r, g, bl) = colour(v, by);
            // point on the cutting plane at in-plane (u, w), in cm
            void Put(List<double> L, double u, double w)
            {
                var c = new double[3]; c[a] = p; c[b] = u; c[d] = w;
                L.Add(c[0] * 100); L.Add(c[1] * 100); L.Add(c[2] * 100);
            }
            void tri_(double u, double w) { Put(tri, u, w); }
            void Line(double u, double w) { Put(lin, u, w); }
            // a cell with an exported polygon is cut exactly
            int po = (exact && polyOff != null) ? polyOff[k] : -1;
            if (po >= 0)
            {
                int s = polyQ[po + 2];
                var lo = new[] { (double)cells[o], cells[o + 1], cells[o + 2] };
                var ex = new[] { (double)cells[o + 3] - lo[0], cells[o + 4] - lo[1], cells[o + 5] - lo[2] };
                double[] Pt(int i) { int p = po + 3 + i * 3;
                    // 0 maps to the AABB minimum and 65535 to its maximum: 32768 on a 2 m extent
                    // lies about 1.00002 m above the minimum.
                    return new[] { lo[0] + polyQ[p] / 65535.0 * ex[0], lo[1] + polyQ[p + 1] / 65535.0 * ex[1], lo[2] + polyQ[p + 2] / 65535.0 * ex[2] }; }
                var section = Section(s, Pt, a, pk);
                if (section == null) return; // nothing in-plane: skipped
                n++;
                // The section is convex, so a fan from its first point gives k - 2 triangles, one
                // colour each.
                for (int i = 1; i + 1 < section.Count; i++)
                { tri_(section[0].u, section[0].w); tri_(section[i].u, section[i].w); tri_(section[i + 1].u, section[i + 1].w);
                  col.Add(r); col.Add(g); col.Add(bl); }
                for (int i = 0; i < section.Count; i++) // the section's own outline
                { Line(section[i].u, section[i].w); Line(section[(i + 1) % section.Count].u, section[(i + 1) % section.Count].w); }
                return;
            }
            n++;
            double u0 = cells[o + b], u1 = cells[o + 3 + b], w0 = cells[o + d], w1 = cells[o + 3 + d];
            // Two triangles per box cut; col gets 3 bytes and tri 9 doubles per triangle.
            tri_(u0, w0); tri_(u1, w0); tri_(u1, w1); col.Add(r); col.Add(g); col.Add(bl);
            tri_(u0, w0); tri_(u1, w1); tri_(u0, w1); col.Add(r); col.Add(g); col.Add(bl);
            Line(u0, w0); Line(u1, w0); Line(u1, w0); Line(u1, w1); Line(u1, w1); Line(u0, w1); Line(u0, w1); Line(u0, w0);
        }
        depth.Sort();
        // With an even count this takes the upper middle depth; no sampled cells gives 0.
        return (tri.ToArray(), col.ToArray(), lin.ToArray(), n, nf, depth.Count > 0 ? depth[depth.Count / 2] : 0);
    }

    /// <summary>
    /// Positive when o, x, y turn counterclockwise.
    /// </summary>
    internal static double Cross((double u, double w) o, (double u, double w) x, (double u, double w) y) => (x.u - o.u) * (y.w - o.w) - (x.w - o.w) * (y.u - o.u);

    public List<(double[] min, double[] max, int mask)> FailBoxes(int max = 20000)
    {
        var r = new List<(double[], double[], int)>();
        if (fail == null) return r;
        // Only the first max failed cells in index order are returned, in centimetres.
        for (int k = 0; k < N && r.Count < max; k++)
            if (fail[k] != 0)
            {
                int o = k * 9;
                r.Add((new double[] { cells[o] * 100, cells[o + 1] * 100, cells[o + 2] * 100 },
                       new double[] { cells[o + 3] * 100, cells[o + 4] * 100, cells[o + 5] * 100 }, fail[k]));
            }
        return r;
    }

    /// <summary>convex section of a cell by the plane — every segment a corner pair has on
    /// opposite sides is clipped; CCW (in u, w) so a quad exports the same winding as a face</summary>
    static List<(double u, double w)> Section(int n, Func<int, double[]> corner, int a, double p)
    {
        int b = (a + 1) % 3, d = (a + 2) % 3;
        var pt = new double[n][]; var dist = new double[n];
        for (int i = 0; i < n; i++) { pt[i] = corner(i); dist[i] = pt[i][a] - p; }
        var pts = new List<(double u, double w)>();
        // Corners carry no edges, so every crossing pair is clipped; for a convex cell those
        // points all lie in the true section, and the hull drops the interior ones.
        for (int i = 0; i < n; i++) for (int j = i + 1; j < n; j++)
        {
            if (dist[i] > 0 && dist[j] > 0 || dist[i] < 0 && dist[j] < 0) continue;
            // With both corners on the plane the first one is taken.
            double ti = dist[i] == dist[j] ? 0 : dist[i] / (dist[i] - dist[j]);
            var A = pt[i]; var B = pt[j];
            pts.Add((A[b] + ti * (B[b] - A[b]), A[d] + ti * (B[d] - A[d])));
        }
        if (pts.Count < 3) return null;
        pts.Sort((x, y) => x.u != y.u ? x.u.CompareTo(y.u) : x.w.CompareTo(y.w));
        var lo = new List<(double, double)>(); var hi = new List<(double, double)>();
        foreach (var q in pts)
        {
            while (lo.Count >= 2 && Cross(lo[lo.Count - 2], lo[lo.Count - 1], q) <= 0) lo.RemoveAt(lo.Count - 1);
            lo.Add(q);
        }
        for (int i = pts.Count - 1; i >= 0; i--)
        {
            var q = pts[i];
            while (hi.Count >= 2 && Cross(hi[hi.Count - 2], hi[hi.Count - 1], q) <= 0) hi.RemoveAt(hi.Count - 1);
            hi.Add(q);
        }
        // Each chain's last point is the other chain's first.
        lo.RemoveAt(lo.Count - 1); hi.RemoveAt(hi.Count - 1);
        lo.AddRange(hi);
        // All-collinear points leave fewer than 3 and give null.
        return lo.Count >= 3 ? lo : null;
    }
}
