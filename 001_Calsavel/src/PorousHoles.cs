using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsavel;

// PorousHoles.cs — one flat face of a perforated plate -> its perforated-plate data.
//
// Every inner loop of the picked face is a candidate hole. It counts as a hole through the
// plate when the body is open just behind the face and just before the opposite face; the
// inside test is the parity of a ray's crossings with the body's facets. `open` = the holes'
// area / the face's area with the loops filled in; the hole size is the mean equivalent
// diameter 4*A/P.
public static class PorousHoles
{
    public sealed class Result { public int Holes; public double Open; public double HoleMm, ThickMm, FaceCm2; }

    public static Result Measure(object picked, out string why)
    {
        if (picked is Calsavel.CadShape.Face) return SoloPlate.Measure(picked, out why);
        why = null;
        try
        {
            if (!(picked is Calsavel.CadShape.Face face)) { why = "That is not a face: click the flat face that has the holes."; return null; }
            if (face.SurfaceType != Calsavel.CadShape.SurfaceTypeEnum.kPlaneSurface) { why = "That face is curved: click the flat face that has the holes."; return null; }
            var body = face.Parent;
            var pt = face.PointOnFace;
            double[] pick = { pt.X, pt.Y, pt.Z }, n = new double[3];
            face.Evaluator.GetNormalAtPoint(ref pick, ref n);
            // With n unit length, the dot products below are cosines and the run is a distance.
            double mag = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
            n = new[] { n[0] / mag, n[1] / mag, n[2] / mag };

            // the opposite parallel flat face: the largest one across this direction
            double thickM = 0, best = 0;
            foreach (Calsavel.CadShape.Face f in body.Faces)
            {
                if (f.SurfaceType != Calsavel.CadShape.SurfaceTypeEnum.kPlaneSurface) continue;
                var q = f.PointOnFace;
                double[] m = { q.X, q.Y, q.Z }, fn = new double[3];
                try { f.Evaluator.GetNormalAtPoint(ref m, ref fn); } catch { continue; }
                double fm = Math.Sqrt(fn[0] * fn[0] + fn[1] * fn[1] + fn[2] * fn[2]);
                if (fm <= 0) continue;
                // Only faces within about 2.6° of facing back against the picked face count.
                if ((fn[0] * n[0] + fn[1] * n[1] + fn[2] * n[2]) / fm > -0.999) continue;       // not opposite
                // Positive when f lies behind the picked face along -n.
                double d = (pt.X - q.X) * n[0] + (pt.Y - q.Y) * n[1] + (pt.Z - q.Z) * n[2];     // signed run
                double a = f.Evaluator.Area;
                // The largest such face wins, so small step faces do not set the thickness. 1e-6
                // rejects coplanar faces. Nothing found leaves thickM at 0.
                if (d > 1e-6 && a > best) { best = a; thickM = d; }
            }

            // the body's facets, for the inside test
            var tris = new List<double[][]>();
            // Facets from every face, so the parity test sees the whole closed shell.
            foreach (Calsavel.CadShape.Face f in body.Faces) tris.AddRange(Exporter.Facets(f, 0.002));

            bool Material(double[] cm) => InsideTris(tris, new[] { cm[0] / 100, cm[1] / 100, cm[2] / 100 });

            // the inner loops: a hole when there is no material just behind the face nor just
            // before the opposite face; otherwise a loop that does not go through
            double holeArea = 0, perimSum = 0, closedArea = 0;
            int holes = 0, bad = 0;
            foreach (Calsavel.CadShape.EdgeLoop loop in face.EdgeLoops)
                if (!loop.IsOuterEdgeLoop)
                {
                    var (areaM2, perimM, anyPt) = LoopAreaPerimeter(loop, n);
                    // Loops with no strokes count as neither hole nor closed loop.
                    if (areaM2 <= 0) continue;
                    // the test depth: a tenth of the thickness, at most 0.002
                    double d = Math.Min(0.002, thickM > 0 ? thickM / 10 : 0.002);
                    bool a = Material(new[] { anyPt[0] - n[0] * d, anyPt[1] - n[1] * d, anyPt[2] - n[2] * d });
                    bool other = thickM > 0 && Material(new[] { anyPt[0] - n[0] * (thickM - d), anyPt[1] - n[1] * (thickM - d), anyPt[2] - n[2] * (thickM - d) });
                    // Closed loops are still added back to the face area below.
                    if (a || other) { bad++; closedArea += areaM2; continue; }    // a loop that does not go through
                    holes++;
                    holeArea += areaM2; perimSum += perimM;
                }
            if (holes == 0)
                { why = bad > 0 ? "The loops on that face are not holes through the plate (a pin or boss standing on it, or pockets that stop inside): click the flat face that the holes go through." : "That face has no holes: click the flat face of the plate that the holes go through (a STEP file that still has its holes)."; return null; }
            // The face's own area excludes every inner loop. Face 80 + holes 15 + closed 5 = 100,
            // so open = 0.15.
            double faceM2 = face.Evaluator.Area + holeArea + closedArea;
            double openFrac = holeArea / faceM2;
            // Mean area over mean perimeter equals total area over total perimeter. For a circle
            // 4A/P is its diameter.
            double holeMm = 4 * (holeArea / holes) / (perimSum / holes) * 10; // equivalent diameter 4*A/P, cm -> mm
            // The same 2 %–98 % bounds as PorousLaw.Law, so an accepted plate always gets a
            // non-zero law.
            if (openFrac <= 0.02 || openFrac >= 0.98)
                { why = "The holes take " + Fmt.SigN(openFrac * 100, 3) + " % of that face: a perforated plate's law holds between 2 % and 98 % open."; return null; }
            return new Result { Holes = holes, Open = openFrac, HoleMm = holeMm, ThickMm = thickM * 10, FaceCm2 = faceM2 };
        }
        catch (Exception ex) { why = "The face could not be measured (" + ex.Message + ")."; return null; }
    }

    // inside the body: the parity of a fixed skew ray's crossings with the facets
    private static bool InsideTris(List<double[][]> tris, double[] p)
    {
        // Slightly off the diagonal, so the ray rarely runs along a facet edge or through a shared
        // vertex, where one crossing could count twice.
        double[] dir = { 0.5773, 0.5774, 0.5771 };
        int hits = 0;
        foreach (var t in tris)
        {
            double[] ab = { t[1][0] - t[0][0], t[1][1] - t[0][1], t[1][2] - t[0][2] };
            double[] ac = { t[2][0] - t[0][0], t[2][1] - t[0][1], t[2][2] - t[0][2] };
            double[] pv = { dir[1] * ac[2] - dir[2] * ac[1], dir[2] * ac[0] - dir[0] * ac[2], dir[0] * ac[1] - dir[1] * ac[0] };
            double det = ab[0] * pv[0] + ab[1] * pv[1] + ab[2] * pv[2];
            if (Math.Abs(det) < 1e-24) continue;                       // the ray lies in the facet's plane
            double id = 1 / det;
            double[] tv = { p[0] - t[0][0], p[1] - t[0][1], p[2] - t[0][2] };
            // u and v are barycentric coordinates of the hit; outside 0..1 or with u+v > 1 the ray
            // misses the triangle.
            double u = id * (tv[0] * pv[0] + tv[1] * pv[1] + tv[2] * pv[2]);
            if (u < 0 || u > 1) continue;
            double[] qv = { tv[1] * ab[2] - tv[2] * ab[1], tv[2] * ab[0] - tv[0] * ab[2], tv[0] * ab[1] - tv[1] * ab[0] };
            double v = id * (dir[0] * qv[0] + dir[1] * qv[1] + dir[2] * qv[2]);
            if (v < 0 || u + v > 1) continue;
            // Only crossings ahead of p count; the small margin drops a facet through p itself.
            if (id * (ac[0] * qv[0] + ac[1] * qv[1] + ac[2] * qv[2]) > 1e-12) hits++;
        }
        // An odd count means inside. This holds only when the facets close the body.
        return hits % 2 == 1;
    }

    // the loop's edges as strokes, chained end to nearest end into one polygon; its area in the
    // face's plane, its length, and its mean point
    private static (double area, double perim, double[] mid) LoopAreaPerimeter(Calsavel.CadShape.EdgeLoop loop, double[] n)
    {
        static double D2(double[] p, double[] q) => (p[0] - q[0]) * (p[0] - q[0]) + (p[1] - q[1]) * (p[1] - q[1]) + (p[2] - q[2]) * (p[2] - q[2]);
        var runs = new List<List<double[]>>();
        foreach (Calsavel.CadShape.Edge e in loop.Edges)
        {
            e.CalculateStrokes(0.0002, out int count, out int segs, out double[] coords, out int[] idx);
            var pts = new List<double[]>();
            for (int i = 0; i < count; i++) pts.Add(new[] { coords[3 * i], coords[3 * i + 1], coords[3 * i + 2] });
            // Edges that give fewer than two stroke points are dropped.
            if (pts.Count >= 2) runs.Add(pts);
        }
        if (runs.Count == 0) return (0, 0, null);

        // Edges may come in any order and direction. Chaining greedily to the nearest endpoint
        // reverses a run when its far end is nearer.
        var path = new List<double[]>(runs[0]);
        runs.RemoveAt(0);
        while (runs.Count > 0)
        {
            var end = path[path.Count - 1];
            int next = -1; bool flip = false; double nearest = double.MaxValue;
            for (int i = 0; i < runs.Count; i++)
            {
                double toStart = D2(end, runs[i][0]), toEnd = D2(end, runs[i][runs[i].Count - 1]);
                if (toStart < nearest) { nearest = toStart; next = i; flip = false; }
                if (toEnd < nearest) { nearest = toEnd; next = i; flip = true; }
            }
            var run = runs[next];
            runs.RemoveAt(next);
            if (flip) run.Reverse();
            // Skip(1) drops the joint point so it is not doubled.
            path.AddRange(run.Skip(1));
        }

        // two axes in the face's plane
        double[] ax = Math.Abs(n[2]) < 0.9 ? new[] { -n[1], n[0], 0d } : new[] { 0d, -n[2], n[1] };
        double am = Math.Sqrt(ax[0] * ax[0] + ax[1] * ax[1] + ax[2] * ax[2]);
        ax = new[] { ax[0] / am, ax[1] / am, ax[2] / am };
        // n × ax is already unit length, because both are unit vectors and perpendicular.
        double[] ay = { n[1] * ax[2] - n[2] * ax[1], n[2] * ax[0] - n[0] * ax[2], n[0] * ax[1] - n[1] * ax[0] };

        double twice = 0, perim = 0;
        for (int i = 0; i < path.Count; i++)
        {
            var p = path[i];
            // The modulo closes the polygon from the last point back to the first.
            var q = path[(i + 1) % path.Count];
            double px = p[0] * ax[0] + p[1] * ax[1] + p[2] * ax[2], py = p[0] * ay[0] + p[1] * ay[1] + p[2] * ay[2];
            double qx = q[0] * ax[0] + q[1] * ax[1] + q[2] * ax[2], qy = q[0] * ay[0] + q[1] * ay[1] + q[2] * ay[2];
            // Shoelace sum. Its sign follows the winding, hence Math.Abs on return.
            twice += px * qy - qx * py;
            perim += Math.Sqrt(D2(p, q));
        }
        // A mean of stroke points, used only as a probe location.
        var mid = new[] { path.Average(p => p[0]), path.Average(p => p[1]), path.Average(p => p[2]) };
        return (Math.Abs(twice) / 2, perim, mid);
    }

    public static string Text(Result r, bool us) =>
        r.Holes + " hole" + (r.Holes == 1 ? "" : "s") + ", " + Fmt.SigN(r.Open * 100, 3) + " % open, hole size " + Units.Show3(Q.SmallLength, r.HoleMm / 1000, us) +
        (r.ThickMm > 0 ? ", plate " + Units.Show3(Q.SmallLength, r.ThickMm / 1000, us) + " thick" : ", thickness not found (type it)");
}
