using System;
using System.Globalization;
using System.Linq;
using Calsavel.CadShape;
namespace Calsavel
{
    // Which way a porous spec's holes run across the solid, and the arrow that
    // shows the picked direction in the part's view.
    public static class PorousAxis
    {
        private const string Id = "Calsavel.PorousAxis";

        private static double[] Unit(double[] v)
        {
            double len = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            // Written as !(len > …) so a NaN length also gives null.
            if (!(len > 1e-12)) return null;
            return new[] { v[0] / len, v[1] / len, v[2] / len };
        }

        // "0.1,0.2,0.97" ↔ a unit vector; empty or garbage text gives null.
        public static double[] Parse(string s)
        {
            var parts = (s ?? "").Split(',');
            if (parts.Length != 3) return null;
            var v = new double[3];
            for (int i = 0; i < 3; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return null;
            // Any non-zero vector comes back normalised. All zeros give null.
            return Unit(v);
        }
        /// <summary>
        /// Up to 6 decimals in invariant culture, so Parse can read the text back. The rounding is
        /// renormalised on the way in.
        /// </summary>
        public static string Text(double[] v) => v == null ? "" : string.Join(",", v.Select(x => x.ToString("0.######", CultureInfo.InvariantCulture)));

        // Which world axis, when it is one.
        public static string Name(double[] v)
        {
            if (v == null) return "its thin side";
            for (int i = 0; i < 3; i++)
                if (Math.Abs(Math.Abs(v[i]) - 1) < 1e-4) return "XYZ"[i].ToString();
            return "the picked direction";
        }

        // {X,Y,Z} bounding-box extents.
        public static double[] Sizes(SurfaceBody b)
        {
            try
            {
                var bb = b.RangeBox;
                return new[] { (bb.MaxPoint.X - bb.MinPoint.X) / 100.0,
                               (bb.MaxPoint.Y - bb.MinPoint.Y) / 100.0,
                               (bb.MaxPoint.Z - bb.MinPoint.Z) / 100.0 };
            }
            catch { return new double[3]; }
        }

        // Is there a clear thin direction for a band to run across? Measured from the
        // area-weighted spread of the solid's surface facets about their centroid:
        // the smallest principal spread has to be under 95 % of the middle one. No
        // facet area counts as yes; on an error the bounding-box sides decide.
        public static bool ThinClear(SurfaceBody b)
        {
            try
            {
                double area = 0;
                var sum = new double[3];
                var second = new double[3, 3];
                foreach (Face f in b.Faces)
                    foreach (double[][] tri in Exporter.Facets(f, 0.01))
                    {
                        var u = new[] { tri[1][0] - tri[0][0], tri[1][1] - tri[0][1], tri[1][2] - tri[0][2] };
                        var w = new[] { tri[2][0] - tri[0][0], tri[2][1] - tri[0][1], tri[2][2] - tri[0][2] };
                        var cr = Cross(u, w);
                        double a = 0.5 * Math.Sqrt(cr[0] * cr[0] + cr[1] * cr[1] + cr[2] * cr[2]);
                        if (a <= 0) continue;
                        var s = new[] { tri[0][0] + tri[1][0] + tri[2][0], tri[0][1] + tri[1][1] + tri[2][1], tri[0][2] + tri[1][2] + tri[2][2] };
                        area += a;
                        for (int i = 0; i < 3; i++)
                        {
                            sum[i] += a * s[i] / 3.0;
                            for (int j = 0; j < 3; j++)
                                second[i, j] += a / 12.0 * (s[i] * s[j] + tri[0][i] * tri[0][j] + tri[1][i] * tri[1][j] + tri[2][i] * tri[2][j]);
                        }
                    }
                if (area <= 0) return true;
                var cov = new double[3, 3];
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        cov[i, j] = second[i, j] / area - sum[i] / area * (sum[j] / area);
                var v = Eigenvalues(cov);
                // Eigenvalues come smallest first, so l0 is the thin spread and l1 the middle one.
                // Clamping at 0 drops tiny negatives from rounding. Spreads of 0.96 and 1.0 fail
                // the test, while 0.9 and 1.0 pass.
                double l0 = Math.Sqrt(Math.Max(v[0], 0)), l1 = Math.Sqrt(Math.Max(v[1], 0));
                return l0 < 0.95 * l1;
            }
            catch { var s = Sizes(b).OrderBy(x => x).ToArray(); return s[1] <= 0 || s[0] < 0.95 * s[1]; }
        }

        // Eigenvalues of a symmetric 3×3, smallest first (Smith / Kopp).
        public static double[] Eigenvalues(double[,] m)
        {
            double p1 = m[0, 1] * m[0, 1] + m[0, 2] * m[0, 2] + m[1, 2] * m[1, 2];
            double q = (m[0, 0] + m[1, 1] + m[2, 2]) / 3.0;
            // When the off-diagonals are negligible against q², the diagonal already holds the
            // eigenvalues. This also keeps p away from zero below.
            if (p1 < 1e-30 * Math.Max(1e-300, q * q)) { var d = new[] { m[0, 0], m[1, 1], m[2, 2] }; System.Array.Sort(d); return d; }
            double p = Math.Sqrt((Math.Pow(m[0, 0] - q, 2) + Math.Pow(m[1, 1] - q, 2) + Math.Pow(m[2, 2] - q, 2) + 2 * p1) / 6.0);
            var B = new double[3, 3];
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) B[i, j] = (m[i, j] - (i == j ? q : 0)) / p;
            double det = B[0, 0] * (B[1, 1] * B[2, 2] - B[1, 2] * B[2, 1]) - B[0, 1] * (B[1, 0] * B[2, 2] - B[1, 2] * B[2, 0]) + B[0, 2] * (B[1, 0] * B[2, 1] - B[1, 1] * B[2, 0]);
            // Rounding can push det/2 just outside [−1, 1], and Acos would then give NaN.
            double phi = Math.Acos(Math.Max(-1, Math.Min(1, det / 2))) / 3.0;
            double e0 = q + 2 * p * Math.Cos(phi), e2 = q + 2 * p * Math.Cos(phi + 2.0943951023931953);
            // The three eigenvalues sum to the trace, 3q, so the middle one needs no cosine.
            double e1 = 3 * q - e0 - e2;
            var e = new[] { e0, e1, e2 };
            System.Array.Sort(e);
            return e;
        }

        public static string SizeText(SurfaceBody b, bool us) =>
            string.Join(" × ", Sizes(b).Select(x => Fmt.SigN((double?)Units.Out(Q.SmallLength, x, us), 3))) + (us ? " in" : " mm");

        // The solid's own extent along a direction: along a world axis it is that
        // bounding-box side, otherwise it is measured over the surface facets.
        public static double Extent(SurfaceBody b, double[] n)
        {
            if (n == null) return 0;
            var s = Sizes(b);   // aligned basis → the extent along an axis is that side, exactly
            // Same 1e−4 tolerance as Name, so anything named after an axis measures as that box
            // side.
            for (int i = 0; i < 3; i++) if (Math.Abs(Math.Abs(n[i]) - 1) < 1e-4) return s[i];
            try
            {
                double lo = double.MaxValue, hi = double.MinValue; int n1 = 0;
                foreach (Face f in b.Faces)
                    foreach (var tri in Exporter.Facets(f, 0.01))
                        foreach (var v in tri)
                        {
                            double t = v[0] * n[0] + v[1] * n[1] + v[2] * n[2];
                            lo = Math.Min(lo, t); hi = Math.Max(hi, t); n1++;
                        }
                // No facets gives 0.
                return n1 > 0 ? hi - lo : 0;
            }
            catch { return 0; }
        }

        // The axis shared by the solid's cylindrical faces: the one carrying the most
        // area, provided that is at least 40 % of the total surface, signed so its
        // first non-zero component is positive. Failing that (or on an error) the
        // longest bounding-box side is taken and guessed is set.
        public static double[] Guess(SurfaceBody b, out bool guessed)
        {
            guessed = false;
            try
            {
                double best = 0, total = 0; double[] bestAxis = null;
                var byAxis = new System.Collections.Generic.List<(double[] u, double area)>();
                foreach (Face f in b.Faces)
                {
                    double a = f.Evaluator.Area;
                    total += a;
                    if (f.SurfaceType != SurfaceTypeEnum.kCylinderSurface) continue;
                    var cyl = (Cylinder)f.Geometry;
                    var u = Unit(new[] { cyl.AxisVector.X, cyl.AxisVector.Y, cyl.AxisVector.Z });
                    if (u == null) continue;
                    // Parallel and antiparallel axes share one group. The group keeps the first
                    // vector it saw.
                    int ix = byAxis.FindIndex(e => Math.Abs(e.u[0] * u[0] + e.u[1] * u[1] + e.u[2] * u[2]) > 1 - 1e-4);
                    if (ix < 0) { byAxis.Add((u, a)); ix = byAxis.Count - 1; }
                    else byAxis[ix] = (byAxis[ix].u, byAxis[ix].area + a);
                    // best follows the running totals, so a group that grows past the leader takes
                    // over.
                    if (byAxis[ix].area > best) { best = byAxis[ix].area; bestAxis = byAxis[ix].u; }
                }
                if (bestAxis != null && best < 0.4 * total) bestAxis = null;
                if (bestAxis != null)
                {
                    // Near-zero components are snapped first, so a −1e−12 can't decide the sign.
                    // For example, (−1e−12, −1, 0) becomes (0, 1, 0).
                    for (int i = 0; i < 3; i++) if (Math.Abs(bestAxis[i]) < 1e-9) bestAxis[i] = 0;
                    int nz = System.Array.FindIndex(bestAxis, x => Math.Abs(x) > 1e-9);
                    if (nz >= 0 && bestAxis[nz] < 0) bestAxis = bestAxis.Select(x => -x).ToArray();
                    return bestAxis;
                }
            }
            catch { }
            guessed = true;
            // This is reached on an error too, as well as when no cylinder group carries 40 % of
            // the area.
            var s = Sizes(b);
            // On ties X wins over Y, and Y wins over Z. Sides of all zero give X.
            int bi = s[0] >= s[1] && s[0] >= s[2] ? 0 : (s[1] >= s[2] ? 1 : 2);
            var w = new double[3]; w[bi] = 1;
            return w;
        }

        // The first selected face that has a direction to go in.
        public static double[] FromSelection(PartDocument doc, out string what)
        {
            what = null;
            try { foreach (Face f in SoloAi.Selected(doc)) { var n = FromEntity(f, out what); if (n != null) return n; } }
            catch { }
            return null;
        }

        // An entity's own direction: a flat face's normal, a cylinder's or cone's
        // axis, a straight edge's run, a work axis's direction, a work plane's normal.
        public static double[] FromEntity(object o, out string what)
        {
            what = null;
            try
            {
                if (o is Face f)
                {
                    if (f.SurfaceType == SurfaceTypeEnum.kPlaneSurface)
                    { var p = (Plane)f.Geometry; what = "the flat face's normal"; return Unit(new[] { p.Normal.X, p.Normal.Y, p.Normal.Z }); }
                    if (f.SurfaceType == SurfaceTypeEnum.kCylinderSurface)
                    { var c = (Cylinder)f.Geometry; what = "the cylinder's axis"; return Unit(new[] { c.AxisVector.X, c.AxisVector.Y, c.AxisVector.Z }); }
                    if (f.SurfaceType == SurfaceTypeEnum.kConeSurface)
                    { var c = (Cone)f.Geometry; what = "the cone's axis"; return Unit(new[] { c.AxisVector.X, c.AxisVector.Y, c.AxisVector.Z }); }
                }
                if (o is Edge e && e.GeometryType == CurveTypeEnum.kLineSegmentCurve)
                { var a = e.StartVertex.Point; var b = e.StopVertex.Point; what = "the edge"; return Unit(new[] { b.X - a.X, b.Y - a.Y, b.Z - a.Z }); }
                if (o is WorkAxis ax)
                { var d = ax.Line.Direction; what = "the work axis"; return Unit(new[] { d.X, d.Y, d.Z }); }
                if (o is WorkPlane wp)
                { var d = wp.Plane.Normal; what = "the work plane's normal"; return Unit(new[] { d.X, d.Y, d.Z }); }
            }
            catch { }
            return null;
        }

        // ── the arrow ──────────────────────────────────────────────
        // Whether the arrow's graphics are in the part right now; the lookup throws
        // when they aren't.
        public static bool Shown(PartDocument doc)
        {
            try { return ((dynamic)doc.ComponentDefinition.ClientGraphicsCollection)[Id] != null; } catch { return false; }
        }

        // A line through the body's centre along n with a two-stroke head at each
        // end, drawn as late-bound client graphics: red when one-way, purple otherwise.
        public static void Show(PartDocument doc, SurfaceBody b, double[] n, bool oneWay)
        {
            // This clears before the null checks, so a call with no direction removes the arrow. A
            // repeated call replaces the arrow rather than adding a second set under the same Id.
            Clear(doc);
            if (doc == null || b == null || n == null) return;
            try
            {
                var bb = b.RangeBox;
                var c = new[] { (bb.MinPoint.X + bb.MaxPoint.X) / 2, (bb.MinPoint.Y + bb.MaxPoint.Y) / 2, (bb.MinPoint.Z + bb.MaxPoint.Z) / 2 };
                // Sizes divides the box sides by 100, so this brings the extent back to the
                // RangeBox's own units, the same units as c and diag.
                double halfLen = Extent(b, n) * 100.0;
                double diag = Math.Sqrt(Math.Pow(bb.MaxPoint.X - bb.MinPoint.X, 2) + Math.Pow(bb.MaxPoint.Y - bb.MinPoint.Y, 2) + Math.Pow(bb.MaxPoint.Z - bb.MinPoint.Z, 2));
                // The line reaches half the extent plus 0.35 of the box diagonal, but never less
                // than 0.45 of the diagonal, so a thin extent still gets a visible arrow. With
                // extent 10 and diagonal 20: max(5 + 7, 9) = 12.
                double halfLineLen = Math.Max(halfLen * 0.5 + 0.35 * diag, 0.45 * diag);
                // The sideways direction for the heads is n crossed with Z, or with X when n lies
                // within about 25° of Z, so the cross product never gets close to zero.
                var side = PorousAxis.Unit(PorousAxis.Cross(n, Math.Abs(n[2]) < 0.9 ? new[] { 0.0, 0, 1 } : new[] { 1.0, 0, 0 }));
                double[] At(double along, double across) => new[]
                    { c[0] + along * n[0] + across * side[0], c[1] + along * n[1] + across * side[1], c[2] + along * n[2] + across * side[2] };
                // a main line through the body, then at each tip two head strokes
                // angled back the way the arrow came from
                var coords = new System.Collections.Generic.List<double[]>
                { At(-halfLineLen, 0), At(halfLineLen, 0),
                  At(halfLineLen, 0), At(halfLineLen - 0.18 * halfLineLen, 0.09 * halfLineLen),
                  At(halfLineLen, 0), At(halfLineLen - 0.18 * halfLineLen, -0.09 * halfLineLen),
                  At(-halfLineLen, 0), At(-halfLineLen + 0.18 * halfLineLen, 0.09 * halfLineLen),
                  At(-halfLineLen, 0), At(-halfLineLen + 0.18 * halfLineLen, -0.09 * halfLineLen) };
                dynamic set = ((dynamic)doc.GraphicsDataSetsCollection).AddNonTransacting(Id);
                dynamic graphics = ((dynamic)doc.ComponentDefinition.ClientGraphicsCollection).AddNonTransacting(Id);
                dynamic node = graphics.AddNode(1);
                var flat = new double[coords.Count * 3];
                for (int i = 0; i < coords.Count; i++) for (int j = 0; j < 3; j++) flat[3 * i + j] = coords[i][j];
                dynamic coordSet = set.CreateCoordinateSet(1);
                coordSet.PutCoordinates(ref flat);
                // One colour, applied to every segment through kOverallColor.
                var col = set.CreateColorSet(2);
                if (oneWay)
                    col.Add(1, 211, 47, 47);
                else
                    col.Add(1, 126, 87, 194);
                var g = node.AddLineGraphics();
                g.CoordinateSet = coordSet;
                g.ColorSet = col;
                g.ColorBinding = ColorBindingEnum.kOverallColor;
                g.LineWeight = 4; g.DepthPriority = 5;
                // The setting may throw. The arrow is still drawn without it.
                try { g.BurnThrough = true; } catch { }
                ((dynamic)((CadShape.Application)doc.Parent).ActiveView).Update();
            }
            catch (Exception ex) { Log.Write("porous axis arrow: " + ex.Message); }
        }

        public static void Clear(PartDocument doc)
        {
            if (doc == null) return;
            // This literal has to match Id. Each delete has its own try, so a missing graphics
            // object still lets the data set go.
            try { ((dynamic)doc.ComponentDefinition.ClientGraphicsCollection)["Calsavel.PorousAxis"].Delete(); } catch { }
            try { ((dynamic)doc.GraphicsDataSetsCollection)["Calsavel.PorousAxis"].Delete(); } catch { }
            try { ((dynamic)((CadShape.Application)doc.Parent).ActiveView).Update(); } catch { }
        }

        private static double[] Cross(double[] a, double[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

    }
}
