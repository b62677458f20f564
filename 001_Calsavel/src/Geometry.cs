/*
 * Derives opening geometry from CAD faces and edges, working in model coordinates scaled by 1/100
 * (areas by 1/10000). OpeningLoop finds the planar face loop containing an edge, strokes each of
 * its edges into points, chains them into one closed ring and measures area and perimeter.
 * HydraulicD uses that loop's 4A/P when the port names an opening, otherwise the port's outer rim
 * length, otherwise an equal-area circle. The remaining members read face normals, areas and
 * bounding-box centres, and supply the small vector helpers that the loop and area math share.
 */
using System;
using System.Linq;

namespace Calsavel
{
    public static class Geometry
    {
        public sealed class Loop
        {
            public System.Collections.Generic.List<double[]> Pts;
            public double[] Normal;
            public double[] Centroid;
            public double Area;
            public double Perimeter;
            /// <summary>
            /// 4A/P, with zero for a degenerate perimeter; for example a 1×1 square gives 4·1/4 =
            /// 1.
            /// </summary>
            public double HydraulicD => Perimeter > 0 ? 4 * Area / Perimeter : 0;
        }
        // planar opening loop from an edge on an opening face
        public static Loop OpeningLoop(CadShape.Edge e)
        {
            try
            {
                foreach (CadShape.Face f in e.Faces)
                {
                    if (f.SurfaceType != CadShape.SurfaceTypeEnum.kPlaneSurface) continue;
                    foreach (CadShape.EdgeLoop el in f.EdgeLoops)
                    {
                        var edges = el.Edges.Cast<CadShape.Edge>().ToList();
                        // An edge counts as a member of this loop either as the same object or by
                        // an equal TransientKey.
                        if (!edges.Any(x => ReferenceEquals(x, e) || x.TransientKey == e.TransientKey)) continue;
                        var ch = Chain(edges.Select(Strokes).ToList());
                        // Fewer than three points enclose no area, so the method gives up here
                        // instead of trying the face's other loops.
                        if (ch == null || ch.Count < 3) return null;
                        var n = FaceNormal(f, ch[0]);
                        // This is the plain vertex average, not the area centroid; it only anchors
                        // the triangle fan, whose projected sum does not depend on that point for
                        // a closed planar ring.
                        var c = new[] { ch.Average(p => p[0]), ch.Average(p => p[1]), ch.Average(p => p[2]) };
                        // signed vector-sum area over the closed boundary, projected on the face normal
                        double sum = 0, per = 0;
                        for (int i = 0; i < ch.Count; i++)
                        {
                            var p1 = ch[i]; var p2 = ch[(i + 1) % ch.Count];
                            per += Dist(p1, p2);
                            // Each triangle (c, p1, p2) adds half its cross product projected on
                            // n; for a unit square centred on c, the four triangles add 0.25 each
                            // for a total of 1, and Abs removes the sign that depends on winding
                            // direction.
                            sum += 0.5 * Dot(Cross(Sub(p1, c), Sub(p2, c)), n);
                        }
                        return new Loop { Pts = ch, Normal = n, Centroid = c,
                            Area = Math.Abs(sum), Perimeter = per };
                    }
                }
            }
            catch { }
            return null;
        }
        public static double HydraulicD(Study st, Study.Port p)
        {
            if (p == null) return 0;
            // fallback: diameter of a circle with the port's area
            double sphere = p.AreaM2 > 0 ? Math.Sqrt(4 * p.AreaM2 / Math.PI) : 0;
            try
            {
                // a known opening's planar loop gives the diameter directly
                if (p.Opening >= 0 && st != null && p.Opening < st.Openings.Count)
                {
                    var loop = OpeningLoop(st.Openings[p.Opening].Item2);
                    if (loop != null && loop.HydraulicD > 0) return loop.HydraulicD;
                }
                if (p.AreaM2 <= 0 || p.Faces.Count == 0) return sphere;
                // the rim length depends only on the port's face set, so it is cached on that key
                double rim = (st != null ? st.Doc : null) != null
                    ? GeoCache.Get(st.Doc, "rim|" + string.Join(",", p.Keys.OrderBy(k => k)), () =>
                        Rim(p))
                    : Rim(p);
                // 4A/rim uses the port's stored area with the rim length, and falls back to the
                // circle when the rim is zero.
                return rim > 0 ? 4 * p.AreaM2 / rim : sphere;
            }
            catch { return sphere; }
        }
        // length of the port's outer boundary: edges touching exactly one of its faces, each counted once
        static double Rim(Study.Port p)
        {
            var keys = p.Keys;
            // An edge shared by two of the port's own faces touches two keyed faces and is dropped
            // as interior; grouping by TransientKey counts each remaining boundary edge once.
            return p.Faces.SelectMany(f => f.Edges.Cast<CadShape.Edge>())
                .Where(e => e.Faces.Cast<CadShape.Face>().Count(x => keys.Contains(x.TransientKey)) == 1)
                .GroupBy(e => e.TransientKey)
                .Select(g => g.First())
                .Sum(e =>
                {
                    dynamic ev = e.Evaluator;
                    double t0, t1; ev.GetParamExtents(out t0, out t1);
                    double len; ev.GetLengthAtParam(t0, t1, out len);
                    // The evaluator length is scaled by 1/100, the same factor used for point
                    // coordinates.
                    return len / 100;
                });
        }
        // fan of triangles from the loop's centroid
        public static System.Collections.Generic.List<double[][]> Lid(Loop l)
        {
            var tris = new System.Collections.Generic.List<double[][]>();
            // For n ring points this produces n triangles, each sharing the centroid, and the last
            // one wraps back to the first point.
            for (int i = 0; i < l.Pts.Count; i++)
                tris.Add(new[] { l.Centroid, l.Pts[i], l.Pts[(i + 1) % l.Pts.Count] });
            return tris;
        }
        static System.Collections.Generic.List<double[]> Strokes(CadShape.Edge e)
        {
            dynamic ev = e.Evaluator;
            double[] arr = new double[0];
            double t0, t1; ev.GetParamExtents(out t0, out t1);
            int npts;
            // The points come back as a flat array of x,y,z triples, so point i occupies indices
            // 3i to 3i+2.
            ev.GetStrokes(t0, t1, 0.05, out npts, out arr);
            var pts = new System.Collections.Generic.List<double[]>();
            for (int i = 0; i < npts; i++)
                pts.Add(new[] { arr[3 * i] / 100, arr[3 * i + 1] / 100, arr[3 * i + 2] / 100 });
            return pts;
        }
        // chain edge strokes head-to-tail into one closed ring - GetStrokes order follows
        // the edge's own direction
        static System.Collections.Generic.List<double[]> Chain(System.Collections.Generic.List<System.Collections.Generic.List<double[]>> parts)
        {
            // A single closed edge repeats its start point at the end, and that duplicate is
            // dropped.
            if (parts.Count == 1) { var s = parts[0]; if (s.Count > 1 && Dist(s[0], s[s.Count - 1]) < 1e-5) s.RemoveAt(s.Count - 1); return s; }
            var chain = new System.Collections.Generic.List<double[]>(parts[0]); parts.RemoveAt(0);
            while (parts.Count > 0)
            {
                var end = chain[chain.Count - 1];
                // The next piece is any remaining stroke whose start or end lies within 1e-5 of
                // the chain's end; if none exists the ring has a gap and the method returns null.
                int next = parts.FindIndex(q => Dist(q[0], end) < 1e-5 || Dist(q[q.Count - 1], end) < 1e-5);
                if (next < 0) return null;
                var piece = parts[next]; parts.RemoveAt(next);
                // A piece that matched at its end is reversed in place so that it continues from
                // the chain's end.
                if (Dist(piece[0], end) >= 1e-5) piece.Reverse();
                // The first point is skipped because it duplicates the current chain end.
                chain.AddRange(piece.Skip(1));
            }
            if (Dist(chain[0], chain[chain.Count - 1]) < 1e-5) chain.RemoveAt(chain.Count - 1);
            return chain;
        }
        // the face's unit normal at a point of its loop
        static double[] FaceNormal(CadShape.Face f, double[] pm)
        {
            // The point is scaled back up by 100 into the evaluator's coordinates before the
            // normal is queried.
            double[] q = { pm[0] * 100.0, pm[1] * 100.0, pm[2] * 100.0 }; double[] n = new double[3];
            f.Evaluator.GetNormalAtPoint(ref q, ref n);
            double l = Math.Sqrt(Dot(n, n));
            return new[] { n[0] / l, n[1] / l, n[2] / l };
        }
        public static double[] Normal(CadShape.Face f)
        {
            try
            {
                var pt = f.PointOnFace;
                double[] pm = { pt.X, pt.Y, pt.Z };
                double[] n = new double[3];
                f.Evaluator.GetNormalAtPoint(ref pm, ref n);
                double len = Math.Sqrt(Dot(n, n));
                // A zero-length normal yields null instead of a division by zero.
                return len > 0 ? new[] { n[0] / len, n[1] / len, n[2] / len } : null;
            }
            catch { return null; }
        }
        public static double AreaM2(CadShape.Face f)
        {
            // Dividing by 10000 matches the 1/100 length scale squared.
            try { return f.Evaluator.Area / 10000.0; } catch { return 0; }
        }
        public static double[] Center(CadShape.Face f)
        {
            // This returns the centre of the face's bounding box, which can lie off a curved or
            // irregular face.
            var b = f.Evaluator.RangeBox;
            return new[]
            {
                (b.MinPoint.X + b.MaxPoint.X) / 2 / 100, (b.MinPoint.Y + b.MaxPoint.Y) / 2 / 100,
                (b.MinPoint.Z + b.MaxPoint.Z) / 2 / 100
            };
        }
        public static double[] Unit(double[] v)
        {
            double l = Math.Sqrt(Dot(v, v));
            // A zero vector is returned unchanged, as the same array.
            return l > 0 ? new[] { v[0] / l, v[1] / l, v[2] / l } : v;
        }
        public static double[] Sub(double[] a, double[] b)
        { return new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] }; }
        public static double Dot(double[] a, double[] b)
        { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
        public static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }
        static double Dist(double[] a, double[] b)
        { return Math.Sqrt(Dot(Sub(a, b), Sub(a, b))); }
        // "Y", "-Y", "+X" ... -> signed axis vector
        public static double[] Axis(string s)
        {
            int sign = s.StartsWith("-") ? -1 : 1;
            // Only the last character picks the axis, and any letter other than X or Y gives Z;
            // the sign comes only from a leading '-', so "Y" and "+Y" both give +Y.
            switch (char.ToUpperInvariant(s[s.Length - 1]))
            {
                case 'Y': return new[] { 0.0, sign, 0.0 };
                case 'X': return new[] { (double)sign, 0.0, 0.0 };
                default: return new[] { 0.0, 0.0, sign };
            }
        }
    }
}
