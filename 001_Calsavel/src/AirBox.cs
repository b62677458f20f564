/*
 * Builds, measures and labels a box-shaped fluid body around a study's solids, and provides the
 * settings panel that edits it. A Spec holds the distances in metres from the solids' bounding box
 * to each side of the box: along the wind axis, along the up axis, and on the remaining axis.
 * Defaults or StillDefaults compute a Spec, BoxAround turns it into centimetre bounds, Write
 * stores it on the body's attribute set, and Read or Measure recover it. TagSides assigns boundary
 * tags to the planar faces that Sides finds on the box's bounds, and AfterBuild aligns the flow
 * settings and the other studies' body roles with the box. The Panel fills its controls from a
 * starting Spec, redraws the outline and preview as values change, and returns the edited Spec
 * through Value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Calsavel.CadShape;

namespace Calsavel {
    // The air box: a body around the solid (or on the ground plate) that is the study's
    // fluid region. Its attribute set keeps how it was made; its six planar sides carry
    // the boundary tags (inlet upstream, outlet downstream, ground on the floor).
    public static class AirBox {
        /// <summary>
        /// A body counts as an air box when its attribute sets include SetName. Any exception from
        /// the lookup, such as on a deleted body, counts as not ours instead of propagating.
        /// </summary>
        public static bool IsOurs(SurfaceBody b) {
            try { return b != null && b.AttributeSets.NameIsUsed[SetName]; }
            catch { return false; }
        }
        /// <summary>
        /// Every body of the document carrying the set is returned, so the list can hold more than
        /// one box.
        /// </summary>
        public static List<SurfaceBody> All(PartDocument doc) { return Study.Bodies(doc).Where(IsOurs).ToList(); }
        // The body a study's air box is, if it still exists with its attribute set.
        public static SurfaceBody Of(Study st) { return st?.Fluid != null && (st.Flow?.AirBox ?? false) && IsOurs(st.Fluid) ? st.Fluid : null; }

        /// <summary>
        /// This is both the marker that IsOurs tests and the set that Read, Write and Mark use.
        /// Renaming it would make boxes already saved unrecognised.
        /// </summary>
        public const string SetName = "Calsavel.AirBox";
        private const string PreviewId = "Calsavel.AirPreview";

        // --- the body's attribute set: everything to recompute it without assumptions ---
        public sealed class Spec {
            /// <summary>
            /// When set, TagSides hands over to TagSidesStill, and AfterBuild stores an internal
            /// flow with still-air settings.
            /// </summary>
            public bool Still;
            /// <summary>
            /// A grounded box has no room below the part: BoxAround ignores Below, and Write stores
            /// 0 for it.
            /// </summary>
            public bool Ground = true;
            /// <summary>
            /// These are signed axis strings such as "+Z" or "-X", parsed by Ax. Wind and Up must
            /// lie on different axes, because the third axis is derived as 3 minus the other two
            /// indices.
            /// </summary>
            public string Up = "+Z", Wind = "+X";
            /// <summary>
            /// These are distances in metres from the solids' bounding box to the box's faces.
            /// Sides applies to both faces of the axis that is neither wind nor up.
            /// </summary>
            public double Upstream, Downstream, Sides, Top, Below;
            /// <summary>
            /// All fields are value types or strings, so a shallow copy gives an independent Spec.
            /// </summary>
            public Spec Copy() { return (Spec)MemberwiseClone(); }
            public bool Same(Spec o) {
                // Below is compared only for open-air specs, because a grounded box ignores it.
                // For example, two grounded specs with Below 0 and Below 2 still count as the
                // same.
                return o != null && o.Still == Still && o.Ground == Ground && o.Up == Up && o.Wind == Wind && Near(o.Upstream, Upstream)
                    && Near(o.Downstream, Downstream) && Near(o.Sides, Sides) && Near(o.Top, Top) && (Ground || Near(o.Below, Below));
            }
            /// <summary>
            /// The tolerance is an absolute 1e-6 plus a relative 1e-4. For 5 and 5.0004 the limit
            /// is 0.000501, so they match; 5 and 5.001 do not.
            /// </summary>
            static bool Near(double a, double b) { return Math.Abs(a - b) <= 1e-6 + 1e-4 * Math.Max(Math.Abs(a), Math.Abs(b)); }
        }
        // The inlet speed of a new study: 10 m/min, or its US counterpart.
        public static double DefaultSpeed(bool us) { return us ? 9.83488 : 10d; }

        // A one-line description of a study's air box: its outer size, what it surrounds and how it stands.
        public static string Line(Study st) {
            // Of gives null when the study has no live box, and the description is then null.
            SurfaceBody b = Of(st);
            if (b == null) return null;
            // A set that cannot be read falls back to a default Spec, which has up +Z and wind +X.
            Spec s = Read(b) ?? new Spec();
            var r = SolidBox(new[] { b });
            double[] lo = r.lo, hi = r.hi;
            // The axis indices 0, 1 and 2 sum to 3, so wind X (0) with up Z (2) leaves si = 1,
            // which is Y.
            int wi = Ax(s.Wind).axis, ui = Ax(s.Up).axis, si = 3 - wi - ui;
            // The sizes are in metres, in the order along the wind, across, and up; the division
            // by 100 converts the centimetre bounds.
            var sizes = new[] { (hi[wi] - lo[wi]) / 100, (hi[si] - lo[si]) / 100, (hi[ui] - lo[ui]) / 100 };
            // When every dimension is under 1 m, the description uses the small length quantity.
            bool small = sizes.Max() < 1;
            Q q = small ? Q.SmallLength : Q.Length;
            string dims = string.Join(" × ", sizes.Select(x => Fmt.SigN(Units.Out(q, x, st.US), 3))) + " " + Units.Unit(q, st.US);
            var names = st.Solids.Select(x => x.Name).ToList();
            // One or two solids are named, more are only counted, and none adds nothing.
            string around = names.Count == 0 ? ""
                : names.Count <= 2 ? " around " + string.Join(" and ", names) : $" around {names.Count} bodies";
            // The still-air wording omits the wind, which plays no part in a still box.
            return s.Still
                ? $"air box {dims}{around} · still air, up {Pretty(s.Up)}" + (s.Ground ? ", the part stands on the floor" : ", room below the part")
                : $"air box {dims}{around} · wind towards {Pretty(s.Wind)}, up {Pretty(s.Up)}" + (s.Ground ? ", on the ground" : ", open air");
        }
        /// <summary>
        /// Names a side key such as "xmin" by its role under the stored Spec, followed by its
        /// signed axis. For example, with wind +X, "xmin" gives "upstream side (−X)". The result is
        /// null when there is no box or the set cannot be read.
        /// </summary>
        public static string SideLabel(Study st, string side) {
            SurfaceBody b = Of(st);
            if (b == null || side == null) return null;
            Spec s = Read(b);
            if (s == null) return null;
            // Wind and up lie on different axes, so the upstream and downstream sides never
            // coincide with the floor or the top; anything else is a plain side.
            string n = side == UpstreamSide(s) ? "upstream side" : side == DownstreamSide(s) ? "downstream side"
                     : side == FloorSide(s) ? "floor" : side == TopSide(s) ? "top" : "side";
            return n + " (" + AxisOfSide(side) + ")";
        }

        // The sides of the box by name ("xmin" … "zmax"), from the wind and up directions.
        public static string UpstreamSide(Spec s) { var (ax, sg) = Ax(s.Wind); return "xyz"[ax] + (sg > 0 ? "min" : "max"); }
        /// <summary>
        /// Wind +X blows towards xmax, so upstream is xmin and downstream is xmax; wind −X swaps
        /// them.
        /// </summary>
        public static string DownstreamSide(Spec s) { var (ax, sg) = Ax(s.Wind); return "xyz"[ax] + (sg > 0 ? "max" : "min"); }
        /// <summary>
        /// The floor is the min side of a positive Up axis and the max side of a negative one. For
        /// example, Up "-Y" gives floor ymax and top ymin.
        /// </summary>
        public static string FloorSide(Spec s) { var (ax, sg) = Ax(s.Up); return "xyz"[ax] + (sg > 0 ? "min" : "max"); }
        public static string TopSide(Spec s) { var (ax, sg) = Ax(s.Up); return "xyz"[ax] + (sg > 0 ? "max" : "min"); }
        /// <summary>
        /// For example, "zmin" becomes "−Z", written with the typographic minus for display.
        /// </summary>
        static string AxisOfSide(string side) { return (side.EndsWith("min") ? "−" : "+") + char.ToUpperInvariant(side[0]); }

        // A broad side wind according to the part's aspect: the wind goes
        // across the smaller horizontal dimension,
        // returning null when the part is not flat.
        public static string BroadSideWind(IEnumerable<SurfaceBody> solids, string up) {
            // Any failure while reading the bounds gives null, so WindGuess falls back to the
            // plain guess.
            try {
                var r = SolidBox(solids);
                double[] lo = r.lo, hi = r.hi;
                int ua = Ax(up).axis;
                // These are the two axes that Up leaves free, in index order.
                var horiz = new[] { 0, 1, 2 }.Where(i => i != ua).ToArray();
                double a = hi[horiz[0]] - lo[horiz[0]], b = hi[horiz[1]] - lo[horiz[1]];
                // Null comes back when a horizontal extent is zero or negative (as with no
                // solids), or when the long side is at most four times the short one. For example,
                // a 10 × 50 cm footprint has ratio 5, so the wind runs along the 10 cm axis.
                if (Math.Min(a, b) <= 0 || Math.Max(a, b) / Math.Min(a, b) <= 4) return null;
                // The returned wind always points along the positive direction of the shorter
                // axis.
                return "+" + "XYZ"[a < b ? horiz[0] : horiz[1]];
            } catch { return null; }
        }
        // A flat part (>4× aspect) gets the broad side wind, else the plain guess.
        public static string WindGuess(string up, IEnumerable<SurfaceBody> solids) => BroadSideWind(solids, up) ?? WindGuess(up);

        /// <summary>
        /// The result is +X unless Up lies on X, in which case it is +Y, so the wind is never along
        /// Up.
        /// </summary>
        public static string WindGuess(string up) { return Ax(up).axis == 0 ? "+Y" : "+X"; }

        /// <summary>
        /// Suffixes count up from 2 until the name is free. For example, with "Air" and "Air 2"
        /// taken, the result is "Air 3".
        /// </summary>
        private static string Unique(IEnumerable<string> taken, string name) {
            var t = new HashSet<string>(taken); string n = name; int k = 2;
            while (t.Contains(n)) n = name + " " + k++;
            return n;
        }
        /// <summary>
        /// Bodies without a name are treated as "", so they never block "Air".
        /// </summary>
        public static string FreeName(PartDocument doc) { return Unique(Study.Bodies(doc).Select(b => b.Name ?? ""), "Air"); }
        /// <summary>
        /// Reads Name through late binding; any failure gives "".
        /// </summary>
        private static string SafeName(object o) { try { return (string)((dynamic)o).Name; } catch { return ""; } }
        /// <summary>
        /// Air boxes are always left out. With a roles map, a body missing from the map counts as a
        /// solid, as do Solid and Porous. Without a map, the stored role decides, and everything
        /// except Excluded and Fluid counts.
        /// </summary>
        public static List<SurfaceBody> SolidsFor(PartDocument doc, Dictionary<SurfaceBody, BodyRole> roles = null) {
            return Study.Bodies(doc).Where(b => !IsOurs(b) && (roles != null
                    ? (!roles.TryGetValue(b, out var r) || r == BodyRole.Solid || r == BodyRole.Porous)
                    : Study.RoleOf(b) != BodyRole.Excluded && Study.RoleOf(b) != BodyRole.Fluid))
                .ToList();
        }

        /// <summary>
        /// Read, Write, Mark and the panel all format and parse with this invariant culture, so
        /// stored numbers do not depend on the user's locale.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Rebuilds a Spec from the string attributes. Missing keys give the defaults: false flags,
        /// up "+Z" and wind "+X". Missing or unparsable distances give 0, and any failure gives
        /// null.
        /// </summary>
        public static Spec Read(SurfaceBody b) {
            try {
                if (!IsOurs(b)) return null;
                var d = new Dictionary<string, string>();
                // Looks up one stored distance, returning 0 when the key is absent or not a
                // number.
                double D(string k) { return d.TryGetValue(k, out var v) && double.TryParse(v, NumberStyles.Float, C, out var x) ? x : 0; }
                // A repeated attribute name keeps its last value.
                foreach (Calsavel.CadShape.Attribute e in b.AttributeSets[SetName]) d[e.Name] = Convert.ToString(e.Value, C);
                // A flag is true only for the exact text "1".
                return new Spec { Still = d.GetValueOrDefault("still") == "1", Ground = d.GetValueOrDefault("ground") == "1",
                    Up = d.GetValueOrDefault("up", "+Z"), Wind = d.GetValueOrDefault("wind", "+X"),
                    Upstream = D("upstream"), Downstream = D("downstream"), Sides = D("sides"), Top = D("top"), Below = D("below") };
            } catch { return null; }
        }
        /// <summary>
        /// The set is replaced as a whole, so no stale key from an earlier build survives. Plane,
        /// sketch and feature are stored alongside the Spec; Read ignores them, while Mark can
        /// fetch them.
        /// </summary>
        internal static void Write(SurfaceBody b, Spec s, string plane, string sketch, string feature) {
            // Round-trip "R" formatting lets Read parse back the identical double, so an untouched
            // Spec still compares as Same.
            string F(double v) { return v.ToString("R", C); }
            // Deleting any existing set first means every key below is written fresh.
            if (b.AttributeSets.NameIsUsed[SetName]) b.AttributeSets[SetName].Delete();
            var a = b.AttributeSets.Add(SetName);
            a.Add("made", ValueTypeEnum.kStringType, "1");
            a.Add("by", ValueTypeEnum.kStringType, "Calsavel " + AddInServer.Ver);
            a.Add("still", ValueTypeEnum.kStringType, s.Still ? "1" : "0");
            a.Add("ground", ValueTypeEnum.kStringType, s.Ground ? "1" : "0");
            a.Add("up", ValueTypeEnum.kStringType, s.Up);
            a.Add("wind", ValueTypeEnum.kStringType, s.Wind);
            a.Add("upstream", ValueTypeEnum.kStringType, F(s.Upstream));
            a.Add("downstream", ValueTypeEnum.kStringType, F(s.Downstream));
            a.Add("sides", ValueTypeEnum.kStringType, F(s.Sides));
            a.Add("top", ValueTypeEnum.kStringType, F(s.Top));
            // A grounded box stores 0 for below, which matches BoxAround ignoring Below on the
            // ground.
            a.Add("below", ValueTypeEnum.kStringType, F(s.Ground ? 0 : s.Below));
            a.Add("plane", ValueTypeEnum.kStringType, plane ?? "");
            a.Add("sketch", ValueTypeEnum.kStringType, sketch ?? "");
            a.Add("feature", ValueTypeEnum.kStringType, feature ?? "");
        }
        /// <summary>
        /// Returns one attribute of the box's set as an invariant string, or null when the set or
        /// the key is missing.
        /// </summary>
        private static string Mark(SurfaceBody b, string key) {
            try { return b.AttributeSets[SetName].NameIsUsed[key] ? Convert.ToString(b.AttributeSets[SetName][key].Value, C) : null; }
            catch { return null; }
        }

        /// <summary>
        /// Parses strings such as "+Z" or "-x": the axis comes from the second character
        /// (case-insensitive), and the sign is −1 only for a leading ASCII '-'. Display strings
        /// that use "−" must be converted first, as the panel's own Ax does.
        /// </summary>
        public static (int axis, int sign) Ax(string a) { return ("XYZ".IndexOf(char.ToUpperInvariant(a[1])), a[0] == '-' ? -1 : 1); }
        public static string Pretty(string a) { return a.Replace("-", "−"); }   // "−X" / "+Z"
        /// <summary>
        /// This is the inverse of Ax, producing ASCII signs.
        /// </summary>
        static string Name(int ax, int sg) { return (sg < 0 ? "-" : "+") + "XYZ"[ax]; }
        // The bounding box of a set of bodies (model units, cm).
        public static (double[] lo, double[] hi) SolidBox(IEnumerable<SurfaceBody> solids) {
            // The bounds start at ±1e30, so the first body sets them. With no bodies, lo stays
            // above hi and every extent comes out negative.
            var l = new[] { 1e30, 1e30, 1e30 }; var h = new[] { -1e30, -1e30, -1e30 };
            foreach (var b in solids) {
                // The precise range box is preferred, and the coarser RangeBox is used when
                // reading it throws.
                Box r; try { r = b.PreciseRangeBox; } catch { r = b.RangeBox; }
                var lo = new[] { r.MinPoint.X, r.MinPoint.Y, r.MinPoint.Z }; var hi = new[] { r.MaxPoint.X, r.MaxPoint.Y, r.MaxPoint.Z };
                for (int i = 0; i < 3; i++) { l[i] = Math.Min(l[i], lo[i]); h[i] = Math.Max(h[i], hi[i]); }
            }
            return (l, h);
        }

        /// <summary>
        /// Rounds up to two significant digits, with p set to one tenth of the leading power of
        /// ten. For example, 3.47 gives p = 0.1 and ceil(34.7) = 35, so 3.5; 120 stays 120. The
        /// −1e-9 keeps an exact 3.5 from stepping up to 3.6, and the final rounding strips
        /// floating-point residue. Zero or less gives 0.
        /// </summary>
        public static double Nice(double x) { if (x <= 0) return 0; double p = Math.Pow(10, Math.Floor(Math.Log10(x)) - 1); return Math.Round(Math.Ceiling(x / p - 1e-9) * p, 10); }
        /// <summary>
        /// The first solid's document decides the unit system; no solids or any failure means
        /// metric.
        /// </summary>
        static bool USOf(IEnumerable<SurfaceBody> solids) { try { var s = solids.FirstOrDefault(); return s != null && Units.US(s.Parent.Document); } catch { return false; } }

        // New study (air box on the ground or in open air): upstream 5, downstream 15,
        // to the sides and above by the rule's margin, in part sizes, each to a Nice size.
        public static Spec Defaults(IEnumerable<SurfaceBody> solids, bool ground, string up, string wind) {
            var (lo, hi) = SolidBox(solids);
            int ua = Ax(up).axis;
            // The size is the part's height on the ground and its largest dimension in open air.
            double pz = Math.Max(1e-4, (hi[ua] - lo[ua]) / 100);
            // Both part sizes are in metres and floored at 1e-4, so a flat extent, or the negative
            // extents of an empty set, never makes every distance zero.
            double pd = Math.Max(1e-4, Enumerable.Range(0, 3).Max(i => hi[i] - lo[i]) / 100);
            double sz = ground ? pz : pd; bool us = USOf(solids);
            // US documents round in feet. For example, 3.5 m is 11.48 ft, which Nice raises to 12
            // ft, giving 3.6576 m.
            double Up(double m) { return us ? Nice(m / 0.3048) * 0.3048 : Nice(m); }
            // The margin is a multiple of the part size; it sets the sides, the top and, in open
            // air, the space below.
            double margin = SoloAirBoxRule.Margin(lo, hi, ground, up, wind, sz);
            // For example, a grounded metric part 2 m tall gets 10 m upstream and 30 m downstream.
            return new Spec { Ground = ground, Up = up, Wind = wind,
                Upstream = Up(5 * sz), Downstream = Up(15 * sz), Sides = Up(margin * sz), Top = Up(margin * sz),
                Below = ground ? 0 : Up(margin * sz) };
        }
        // Still air: 1.5 part sizes to each side and below, 4 above, the size being the
        // part's largest dimension.
        public static Spec StillDefaults(IEnumerable<SurfaceBody> solids, bool ground, string up, string wind) {
            var (lo, hi) = SolidBox(solids);
            // The size here is always the largest dimension, whether or not the part is grounded.
            // For example, 0.4 m gives 0.6 m to the sides and 1.6 m above.
            double pz = Math.Max(1e-4, Enumerable.Range(0, 3).Max(i => hi[i] - lo[i]) / 100);
            bool us = USOf(solids);
            double Up(double m) { return us ? Nice(m / 0.3048) * 0.3048 : Nice(m); }
            return new Spec { Still = true, Ground = ground, Up = up, Wind = wind,
                Upstream = Up(1.5 * pz), Downstream = Up(1.5 * pz), Sides = Up(1.5 * pz), Top = Up(4 * pz),
                Below = ground ? 0 : Up(1.5 * pz) };
        }

        // The box around the solids at a Spec (cm).
        public static (double[] lo, double[] hi) BoxFor(IEnumerable<SurfaceBody> solids, Spec s) { return BoxAround(SolidBox(solids), s); }
        /// <summary>
        /// Distances are converted from metres to centimetres, and the inputs are cloned so the
        /// solid box is left unchanged. The wind sign decides which end gets the upstream distance.
        /// For example, with wind +X, upstream 5 m and downstream 15 m, a part spanning x 0 to 100
        /// cm gives a box from −500 to 1600 cm.
        /// </summary>
        public static (double[] lo, double[] hi) BoxAround((double[] lo, double[] hi) solid, Spec s) {
            var lo = (double[])solid.lo.Clone(); var hi = (double[])solid.hi.Clone();
            var (wi, ws) = Ax(s.Wind);
            var (ui, usg) = Ax(s.Up);
            int si = 3 - wi - ui;
            double upstream = s.Upstream * 100, downstream = s.Downstream * 100, sides = s.Sides * 100, top = s.Top * 100;
            // On the ground, the floor stays at the part's lowest point.
            double below = s.Ground ? 0 : s.Below * 100;
            if (ws > 0) { lo[wi] -= upstream; hi[wi] += downstream; } else { hi[wi] += upstream; lo[wi] -= downstream; }
            // With a negative Up, "below" lies towards the max end, so the two distances swap
            // ends.
            if (usg > 0) { lo[ui] -= below; hi[ui] += top; } else { hi[ui] += below; lo[ui] -= top; }
            lo[si] -= sides; hi[si] += sides;
            return (lo, hi);
        }

        // Re-derives the distances of a box from its present size around the solids (m).
        public static Spec Measure(SurfaceBody box, IEnumerable<SurfaceBody> solids, Spec stored) {
            // Converts centimetres to metres, rounded to six decimals (a micrometre).
            double M(double cm) { return Math.Round(cm / 100, 6); }
            try {
                var (slo, shi) = SolidBox(solids);
                var (blo, bhi) = SolidBox(new[] { box });
                // The copy keeps the flags and directions from the stored Spec; only the distances
                // are re-derived.
                var s = stored.Copy();
                var (wi, ws) = Ax(s.Wind);
                var (ui, usg) = Ax(s.Up);
                int si = 3 - wi - ui;
                // These mirror BoxAround, so measuring a freshly built box returns its Spec up to
                // the rounding.
                s.Upstream = M(ws > 0 ? slo[wi] - blo[wi] : bhi[wi] - shi[wi]);
                s.Downstream = M(ws > 0 ? bhi[wi] - shi[wi] : slo[wi] - blo[wi]);
                s.Top = M(usg > 0 ? bhi[ui] - shi[ui] : slo[ui] - blo[ui]);
                s.Below = M(usg > 0 ? slo[ui] - blo[ui] : bhi[ui] - shi[ui]);
                // After a manual resize the two side gaps may differ. The smaller one is kept, and
                // BoxAround would rebuild both sides at that gap.
                s.Sides = M(Math.Min(slo[si] - blo[si], bhi[si] - shi[si]));
                // A grounded box measures close to 0 below. Anything under 0.1 mm, negative values
                // included, is snapped to exactly 0.
                if (s.Below < 1e-4) s.Below = 0;
                return s;
            } catch { return null; }
        }

        // The planar faces lying on the box's outer bounds, by side name.
        public static List<(string side, Face face)> Sides(SurfaceBody b) {
            // A face counts as a side when its range box is under 0.01 cm thick along some axis
            // and lies within 0.01 cm of the body's min or max there. A side can hold several
            // faces, for example a floor split by a hole through the part.
            var found = new List<(string side, Face face)>();
            var names = new[] { "xmin", "xmax", "ymin", "ymax", "zmin", "zmax" };
            Box r = b.RangeBox;
            var lo = new[] { r.MinPoint.X, r.MinPoint.Y, r.MinPoint.Z }; var hi = new[] { r.MaxPoint.X, r.MaxPoint.Y, r.MaxPoint.Z };
            foreach (Face f in b.Faces) {
                Box fr = f.Evaluator.RangeBox;
                var flo = new[] { fr.MinPoint.X, fr.MinPoint.Y, fr.MinPoint.Z }; var fhi = new[] { fr.MaxPoint.X, fr.MaxPoint.Y, fr.MaxPoint.Z };
                for (int i = 0; i < 3; i++) {
                    if (Math.Abs(fhi[i] - flo[i]) > 0.01) continue;
                    // names[2*i] is the min side of axis i, and names[2*i+1] is its max side.
                    if (Math.Abs(flo[i] - lo[i]) < 0.01) found.Add((names[2 * i], f));
                    else if (Math.Abs(flo[i] - hi[i]) < 0.01) found.Add((names[2 * i + 1], f));
                }
            }
            return found;
        }

        // Tags the box's sides: the inlet moves to the new upstream side, the outlet and
        // the ground follow their side; other kept tags stay where they were.
        public static string TagSides(SurfaceBody b, Spec s, Dictionary<string, Roles.Tag> keep = null, Spec was = null, Roles.Tag inlet = null, string terrain = "II") {
            // Kept tags are dropped for a still box whose up or ground changed, because its floor
            // and top sides have moved.
            if (s.Still) return TagSidesStill(b, s, was != null && (was.Up != s.Up || was.Ground != s.Ground) ? null : keep);
            string upstream = UpstreamSide(s), downstream = DownstreamSide(s), floor = FloorSide(s);
            var tags = new Dictionary<string, Roles.Tag>();
            var moved = new List<string>();
            // When the wind turns, the old inlet, outlet and ground sides may differ from the new
            // ones.
            bool turned = was != null && was.Wind != s.Wind;
            if (keep != null) {
                // The first pass carries the old inlet, outlet and ground tags, found on their old
                // sides, to their new sides and records each move.
                foreach (var (side, tag) in keep) {
                    if (was != null && tag.Role == Role.Inlet && side == UpstreamSide(was)) {
                        var t = Roles.Copy(tag);
                        // When the wind turns, an inlet direction other than "normal", and not
                        // starting with "w", is reset to "normal".
                        if (turned && t.Dir != "normal" && !(t.Dir ?? "").StartsWith("w")) t.Dir = "normal";
                        tags[upstream] = t;
                        if (side != upstream) moved.Add("inlet " + side + "→" + upstream);
                    } else if (was != null && tag.Role == Role.Outlet && side == DownstreamSide(was)) {
                        tags[downstream] = Roles.Copy(tag);
                        if (side != downstream) moved.Add("outlet " + side + "→" + downstream);
                    } else if (was != null && tag.Role == Role.Ground && side == FloorSide(was) && s.Ground) {
                        tags[floor] = Roles.Copy(tag);
                        if (side != floor) moved.Add("ground " + side + "→" + floor);
                    }
                }
                // The second pass keeps every other tag on its own side, unless the first pass
                // already filled that side. Tags that sat on the old inlet, outlet or ground sides
                // with those roles are not kept in place, because they have moved.
                foreach (var (side, tag) in keep) {
                    if (tags.ContainsKey(side)) continue;
                    if (was == null || (!(side == UpstreamSide(was) && tag.Role == Role.Inlet)
                            && !(side == DownstreamSide(was) && tag.Role == Role.Outlet)
                            && !(side == FloorSide(was) && tag.Role == Role.Ground)))
                        tags[side] = Roles.Copy(tag);
                }
            }
            // Upstream must be an inlet. Unless a template inlet is passed, the default is a speed
            // inlet at DefaultSpeed, normal to the face.
            if (!tags.TryGetValue(upstream, out var cur) || cur.Role != Role.Inlet)
                tags[upstream] = inlet == null
                    ? new Roles.Tag { Role = Role.Inlet, Value = DefaultSpeed(USOf(new[] { b })), Kind = "speed", Dir = "normal" }
                    : Roles.Copy(inlet);
            // Downstream may keep an outlet or open far-field tag; anything else becomes an outlet
            // with value 0.
            if (!tags.TryGetValue(downstream, out var outTag) || (outTag.Role != Role.Outlet && outTag.Role != Role.OpenFarField))
                tags[downstream] = new Roles.Tag { Role = Role.Outlet, Value = 0 };
            // Removes ground tags from every side except the floor, and from the floor too when
            // the box is not grounded. The keys are listed first so the dictionary is not changed
            // while it is enumerated.
            foreach (var k in tags.Where(kv => kv.Value.Role == Role.Ground && (kv.Key != floor || !s.Ground)).Select(kv => kv.Key).ToList()) tags.Remove(k);
            // A grounded floor without a tag gets a ground tag, with terrain "II" unless another
            // is given.
            if (s.Ground && !tags.ContainsKey(floor)) tags[floor] = new Roles.Tag { Role = Role.Ground, Terrain = terrain ?? "II" };
            if (!s.Ground && tags.TryGetValue(floor, out var fl) && fl.Role == Role.Ground) tags.Remove(floor);
            // A side in several faces (the floor under a hole through the part) is one pick: one group.
            var one = Sides(b).GroupBy(x => x.side).Where(g => g.Count() > 1 && tags.ContainsKey(g.Key)).ToDictionary(g => g.Key, g => Roles.NewGroupId());
            // Every side face is either written or cleared, so sides without a tag lose any
            // earlier one. Single-face sides have their group reset to null.
            foreach (var (side, face) in Sides(b)) {
                if (tags.TryGetValue(side, out var tag)) Roles.Write(face, tag); else Roles.Clear(face);
                Roles.SetGroup(face, one.TryGetValue(side, out var g) ? g : null);
            }
            // The summary reads, for example, "xmin Inlet, xmax Outlet, zmin Ground · moved inlet
            // ymin→xmin".
            return string.Join(", ", tags.Select(kv => $"{kv.Key} {kv.Value.Role}")) + (moved.Count > 0 ? " · moved " + string.Join(", ", moved) : "");
        }
        // Still air: the top is the outlet, the other open sides take in air at ambient pressure.
        private static string TagSidesStill(SurfaceBody b, Spec s, Dictionary<string, Roles.Tag> keep) {
            // For still air the wind plays no part; only the top and floor sides matter.
            string top = TopSide(s), floor = FloorSide(s);
            var tags = new Dictionary<string, Roles.Tag>();
            foreach (var (side, _) in Sides(b)) {
                // A grounded floor gets no tag here, so the loop below clears it.
                if (side == floor && s.Ground) continue;
                // Kept tags other than ground stay. Otherwise a default is written when there is
                // nothing to keep, when the side held a kept ground tag, or when the kept map is
                // empty: the top becomes an outlet at 0, and every other side becomes a
                // total-pressure inlet at 0. A side missing from a non-empty kept map stays
                // untagged.
                if (keep != null && keep.TryGetValue(side, out var kept) && kept.Role != Role.Ground) tags[side] = Roles.Copy(kept);
                else if (keep == null || keep.ContainsKey(side) || keep.Count <= 0)
                    tags[side] = side == top
                        ? new Roles.Tag { Role = Role.Outlet, Value = 0 }
                        : new Roles.Tag { Role = Role.Inlet, Kind = "ptotal", Value = 0, Dir = "normal" };
            }
            // Sides without a tag are cleared, and still-air sides are never grouped.
            foreach (var (side, face) in Sides(b)) {
                if (tags.TryGetValue(side, out var tag)) Roles.Write(face, tag); else Roles.Clear(face);
                Roles.SetGroup(face, null);
            }
            return string.Join(", ", tags.Select(kv => $"{kv.Key} {kv.Value.Role}"));
        }

        // After the box is built: the study's flow settings follow the box, and the box
        // is excluded from the other studies that would take it as a solid.
        public static void AfterBuild(PartDocument doc, SurfaceBody box, Spec s) {
            // A document without stored flow settings starts from a new set with terrain "II".
            var f = Store.ReadFlow(doc) ?? new FlowSettings { Terrain = "II" };
            f.Type = s.Still ? FlowType.Internal : FlowType.ExternalBox; f.AirBox = true; f.Up = s.Up; f.WindDir = s.Wind; f.Ground = s.Ground;
            if (f.Terrain == null) f.Terrain = "II";
            // Still air: natural convection, gravity against Up, heat on the first time.
            if (s.Still) { bool wasStill = !f.StillAir; f.StillAir = true;
                if (wasStill) { if (Edition.Heat) f.HeatOn = true; f.Gravity = true; f.Conduction = true; f.Radiation = true; }
                // Down is Up with its sign flipped; for example, "+Z" gives "-Z".
                f.Down = (s.Up[0] == '-' ? "+" : "-") + s.Up[1]; f.DownSet = true; }
            Store.WriteFlow(doc, f);
            string me = Studies.ActiveId(doc);
            // In every other study, the box is excluded wherever its role is Solid or there is no
            // stored role at all.
            foreach (var x in Studies.All(doc).Where(x => x.Id != me)) if (Store.RoleIn(box, x.Id) is BodyRole.Solid or null) Store.SetRoleIn(box, x.Id, BodyRole.Excluded);
            // In the active study, every other air box that is not already its fluid is excluded.
            foreach (var b in All(doc).Where(b => b != box)) if (Store.RoleIn(b, me) != BodyRole.Fluid) Store.SetRoleIn(b, me, BodyRole.Excluded);
        }

        // The other studies that use the box as their fluid region (exceptId is skipped).
        public static List<string> UsedBy(PartDocument doc, SurfaceBody box, string exceptId) {
            // Study names are returned, not ids.
            return Studies.All(doc).Where(x => x.Id != exceptId && Store.RoleIn(box, x.Id) == BodyRole.Fluid).Select(x => x.Name).ToList();
        }

        // The box's outer dimensions (m).
        public static string Dims(SurfaceBody b) {
            var (lo, hi) = SolidBox(new[] { b });
            // The sizes are in metres with three significant digits, in X, Y, Z order rather than
            // wind order.
            return string.Join(" × ", Enumerable.Range(0, 3).Select(i => Fmt.SigN((hi[i] - lo[i]) / 100, 3)));
        }

        // The panel that sets the box: ground or open air, directions and the distances.
        public sealed class Panel {
            public readonly bool NewStudy;
            public readonly SurfaceBody Body;      // null: the box to make
            public bool Legacy, Unfolded;             // no attribute set: collapsed behind a link
            public bool Remove;
            public bool Still;                       // StillDefaults rather than wind-box sizing (see StillDefaults)
            public Func<Spec, Spec> stillSizes;      // turns wind-box sizes into still-air sizes
            private Action<bool> stillTexts;         // rewords the panel for still air
            /// <summary>
            /// A copy of the starting Spec, which the panel never modifies; Changed and the
            /// still-air wording are both judged against it.
            /// </summary>
            private readonly Spec start;
            /// <summary>
            /// The default sizing callback, taking ground, up and wind; Sz, Value and the sizes
            /// link all call it.
            /// </summary>
            private readonly Func<bool, string, string, Spec> sizes;
            private readonly bool us;
            private RadioButton rGround, rAir;
            private ComboBox wind, up;
            private Label dimsL;
            private Label belowL;
            Control belowBox;
            private Label t14L;
            Q q;
            /// <summary>
            /// typed is set once the user edits a distance, and while it is set, direction or
            /// ground changes keep the typed values instead of refilling defaults. loading mutes
            /// the change handlers during programmatic fills.
            /// </summary>
            private bool typed, loading;
            public Func<List<SurfaceBody>> sizesSolids;        // the solids the box goes around
            public Action<double[], double[]> OnBox;           // the box to preview (cm), null: nothing
            /// <summary>
            /// Records whether a preview was sent, so hiding sends OnBox(null, null) only once.
            /// </summary>
            bool shownPreview;
            (double[] lo, double[] hi)? solidBox;

            /// <summary>
            /// The still-air conversion applies when either the starting Spec or the panel is in
            /// still mode and stillSizes is set.
            /// </summary>
            Spec Sz(bool g, string u, string w) {
                var s = sizes(g, u, w);
                return !start.Still && !Still ? s : stillSizes == null ? s : stillSizes(s);
            }
            // Setting the ground buttons programmatically goes through the same
            // handler that refills the default sizes.
            public void TestGround(bool ground) { rGround.Checked = ground; rAir.Checked = !ground; }
            // Rewords the ground/open-air choice for still air.
            public void SetStill(bool on) { Still = on; try { stillTexts?.Invoke(on); } catch { } }
            /// <summary>
            /// The root control that the caller places; every other control of the panel sits
            /// inside it.
            /// </summary>
            public readonly FlowLayoutPanel View = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(Ui.Px(18), 0, 0, Ui.Px(4)) };
            /// <summary>
            /// The distance text boxes, keyed "up", "down", "sides", "top" and "below".
            /// </summary>
            private readonly Dictionary<string, TextBox> box = new Dictionary<string, TextBox>();
            private readonly Dictionary<string, double> exact = new Dictionary<string, double>();   // the stored values (m)

            /// <summary>
            /// With wantSizer, Legacy is set and the controls stay hidden behind a link until it is
            /// clicked, which sets Unfolded.
            /// </summary>
            public Panel(bool newStudy, Spec startSpec, Func<bool, string, string, Spec> calsavelSizes, bool usUnits, SurfaceBody body, bool wantSizer) {
                NewStudy = newStudy; start = startSpec.Copy(); sizes = calsavelSizes; us = usUnits; Body = body; Legacy = wantSizer;
                var bold = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                // The unit of the text boxes is fixed at construction: the small length when every
                // starting distance other than Below is under 1 m.
                q = Math.Max(Math.Max(start.Upstream, start.Downstream), Math.Max(start.Sides, start.Top)) < 1 ? Q.SmallLength : Q.Length;
                if (wantSizer) {
                    var show = new LinkLabel { AutoSize = true, Text = "Show the air around the part as a see-through body \"Air\" ›", Margin = new Padding(0, Ui.Px(2), 0, 0) };
                    new SoloToolTip().SetToolTip(show, "Studies made before v0.47.17 build the air box at the run, without showing it. With the body you see it and can resize it; the study then treats it as its fluid region.");
                    View.Controls.Add(show);
                    var rest = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0), Visible = false };
                    show.LinkClicked += (s, e) => { Unfolded = true; show.Visible = false; rest.Visible = true; };
                    View.Controls.Add(rest);
                    Fill2(rest, bold);   // the options and distances, below the link that opens them
                } else Fill2(View, bold);
                // For an existing study, the ground handler refills the defaults unless the user
                // has typed. It fires on both checking and unchecking, so either button choice
                // lands here.
                rGround.CheckedChanged += (s, e) => { if (rGround.Checked) rAir.Checked = false; if (!NewStudy && !loading) { if (!typed) Fill(Sz(rGround.Checked, Ax(Up()), Ax(Wind()))); Below(); Dims(); } };
                rAir.CheckedChanged += (s, e) => { if (rAir.Checked) rGround.Checked = false; };
            }
            /// <summary>
            /// Shadows AirBox.Ax and does something different: it turns the display "−" back into
            /// ASCII "-", with null read as "+Z".
            /// </summary>
            static string Ax(string pretty) { return (pretty ?? "+Z").Replace("−", "-"); }
            /// <summary>
            /// Without combo boxes, as in a new study, the starting direction is used.
            /// </summary>
            string Up() { return (string)up?.SelectedItem ?? AirBox.Pretty(start.Up); }
            string Wind() { return (string)wind?.SelectedItem ?? AirBox.Pretty(start.Wind); }
            // The wind axis is one the current up axis leaves free.
            void Winds() {
                // Rebuilds the wind list without the up axis, comparing the axis letter. For
                // example, Up "+X" leaves ±Y and ±Z, so a current "+X" wind falls to "+Y".
                var cur = Wind(); var u = Up();
                wind.Items.Clear();
                foreach (var w in new[] { "+X", "−X", "+Y", "−Y", "+Z", "−Z" }) if (w[1] != u[1]) wind.Items.Add(w);
                wind.SelectedItem = wind.Items.Contains(cur) ? cur : wind.Items[0];
            }
            void Fill(Spec s) {
                // Shows the value in the panel's unit to four significant digits, and records the
                // exact metres so that an untouched field returns the stored value rather than the
                // rounded text.
                Action<string, double> V = (k, m) => { box[k].Text = Units.Out(q, m, us).ToString("G4", C); exact[k] = m; };
                loading = true;
                try {
                    // Winds must run after up is set and before wind is set, or the wanted wind
                    // may not be in the list yet.
                    if (up != null) { up.SelectedItem = Pretty(s.Up); Winds(); wind.SelectedItem = Pretty(s.Wind); if (wind.SelectedIndex < 0) wind.SelectedIndex = 0; }
                    // A grounded Spec has Below 0, so the below box shows the open-air default
                    // instead, ready for a switch to open air.
                    if (box.Count > 0) { V("up", s.Upstream); V("down", s.Downstream); V("sides", s.Sides); V("top", s.Top); V("below", s.Ground ? Sz(false, s.Up, s.Wind).Below : s.Below); }
                } finally { loading = false; }
                Below(); Dims();
            }
            /// <summary>
            /// The below distance is editable only in open air.
            /// </summary>
            void Below() { if (belowBox != null) belowBox.Enabled = belowL.Enabled = rAir.Checked; }
            private bool Num(string k, out double m) {
                // An untouched field returns its exact stored metres; a typed one is parsed and
                // converted back to metres, and unparsable text gives false.
                m = 0; if (exact.TryGetValue(k, out m)) return true;          // untouched: the stored value, exactly
                double v; if (!double.TryParse(Fmt.Typed(box[k].Text), NumberStyles.Float, C, out v)) return false;
                m = Units.In(q, v, us); return true;
            }
            // The outer dimensions of the air box, from the typed values.
            void Dims() {
                // Redraws the outline, the blockage note and the preview from the current values.
                // It is skipped for a new study, which has no outline label.
                if (dimsL == null) return;
                var s = Value(out var err);
                // Invalid entries show their error in amber and hide the blockage note.
                if (s == null) { dimsL.Text = err; dimsL.ForeColor = Ui.Amber; if (t14L != null) t14L.Visible = false; return; }
                dimsL.ForeColor = Ui.Note;
                try {
                    // The solid bounds are fetched once and reused for every later redraw.
                    if (solidBox == null) {
                        var solids = sizesSolids?.Invoke();
                        if (solids == null || solids.Count == 0) { dimsL.Text = ""; return; }
                        solidBox = SolidBox(solids);
                    }
                    var (lo, hi) = BoxAround(solidBox.Value, s);
                    int wi = AirBox.Ax(s.Wind).axis, ui = AirBox.Ax(s.Up).axis, si = 3 - wi - ui;
                    // This local q shadows the field: the outline uses the small unit when its
                    // largest dimension is under 100 cm.
                    var q = new[] { hi[wi] - lo[wi], hi[si] - lo[si], hi[ui] - lo[ui] }.Max() < 100 ? Q.SmallLength : Q.Length;
                    dimsL.Text = "Box: " + string.Join(" × ", new[] { wi, si, ui }.Select(i => Fmt.SigN(Units.Out(q, (hi[i] - lo[i]) / 100, us), 3))) + " " + Units.Unit(q, us)
                        + (start.Still ? $" ({"XYZ"[wi]} × {"XYZ"[si]} × up)" : " (along the wind × across × up)");
                    if (t14L != null) {
                        // While removal is pending there is no note; otherwise the rule compares
                        // the entered Spec with the default sizing.
                        var (note, flag) = Remove ? ((string)null, false) : SoloAirBoxRule.Note(solidBox.Value, s, Sz(s.Ground, s.Up, s.Wind));
                        t14L.Text = note ?? "";
                        t14L.ForeColor = flag ? Ui.Amber : Ui.Note;
                        t14L.Visible = note != null;
                    }
                    // The box as a see-through preview.
                    if (OnBox != null) { bool show = !Remove && (Body == null || Changed(s)); if (show || shownPreview) OnBox(show ? lo : null, show ? hi : null); shownPreview = show; }
                } catch { dimsL.Text = ""; }
            }
            // The preview lives only while this page is shown.
            public void Shown(bool on) {
                // On showing, the preview is redrawn; on hiding, a preview that was sent is
                // cleared once.
                if (on) { Dims(); return; }
                if (shownPreview) OnBox?.Invoke(null, null);
                shownPreview = false;
            }
            public bool Ground { get { return rGround.Checked; } }
            // The box to make/keep, from the page's current values (or the default
            // sizing for a new study).
            public Spec Value(out string error) {
                // A new study returns the default sizing for its start directions. Otherwise the
                // Spec is built from the controls, and the first invalid entry sets error and
                // returns null.
                error = null;
                if (NewStudy) { var s = sizes(rGround.Checked, start.Up, start.Wind); return !Still ? s : stillSizes == null ? s : stillSizes(s); }
                var v = new Spec { Still = start.Still, Ground = rGround.Checked, Up = Ax(Up()), Wind = Ax(Wind()) };
                // "+Z" and "-Z" share the letter Z, so this catches a wind along either sense of
                // Up.
                if (v.Up[1] == v.Wind[1]) { error = "The wind cannot blow along Up."; return null; }
                foreach (var k in new[] { ("up", "Upstream"), ("down", "Downstream"), ("sides", "Sides"), ("top", "Top"), ("below", "Below") }) {
                    // A grounded Spec skips below, leaving it at 0.
                    if (k.Item1 == "below" && v.Ground) continue;
                    double m; if (!Num(k.Item1, out m)) { error = k.Item2 + ": type a number."; return null; }
                    if (m <= 0) { error = k.Item2 + " must be more than 0."; return null; }
                    if (k.Item1 == "up") v.Upstream = m; else if (k.Item1 == "down") v.Downstream = m; else if (k.Item1 == "sides") v.Sides = m; else if (k.Item1 == "top") v.Top = m; else v.Below = m;
                }
                return v;
            }
            /// <summary>
            /// The comparison uses Same's tolerance, so rounding noise does not count as a change,
            /// and null never counts.
            /// </summary>
            public bool Changed(Spec now) { return now != null && !now.Same(start); }
            // The controls: the ground choice, and for an existing study the directions and distances.
            private void Fill2(FlowLayoutPanel host, Font bold) {
                // For a new study only this question shows; it is larger and moved left by the
                // View's 18 px indent.
                host.Controls.Add(new Label { Text = "Is the part on the ground, or in open air?", AutoSize = true, Font = NewStudy ? new Font("Segoe UI", 10.5f, FontStyle.Bold) : bold,
                    Padding = new Padding(0, Ui.Px(4), 0, Ui.Px(2)), Margin = new Padding(NewStudy ? -Ui.Px(18) : 0, 0, 0, 0) });
                var choice = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
                rGround = new RadioButton { Text = "On the ground (a building, a vehicle, a sign)", AutoSize = true, Checked = start.Ground };
                rAir = new RadioButton { Text = "In open air (an aircraft, a drone, a part in a wind tunnel)", AutoSize = true, Checked = !start.Ground };
                var tips = new SoloToolTip();
                tips.SetToolTip(rGround, "The box's floor sits at the part's lowest point and is the ground (rough, terrain II; 2 Boundaries changes it). The box is sized from the part's height.");
                tips.SetToolTip(rAir, "The box leaves room below the part too; its floor is a slip wall (symmetry), like the other sides. The box is sized from the part's largest dimension.");
                choice.Controls.Add(rGround);
                choice.Controls.Add(rAir);
                host.Controls.Add(choice);
                // The label is found again so that stillTexts can reword it later.
                var qL = host.Controls.OfType<Label>().LastOrDefault(l => l.Text.StartsWith("Is the part on the ground"));
                // The original texts are saved so that stillTexts(false) can restore them.
                string q0 = qL?.Text, g0 = rGround.Text, a0 = rAir.Text, tg0 = tips.GetToolTip(rGround), ta0 = tips.GetToolTip(rAir);
                stillTexts = on => {
                    if (qL != null) qL.Text = on ? "Does the part stand on a floor, or is it free in the air?" : q0;
                    rGround.Text = on ? "On a floor or a table (no air passes below it)" : g0;
                    rAir.Text = on ? "Free in the air (hanging, on thin legs, on a rack: air passes below it too)" : a0;
                    tips.SetToolTip(rGround, on ? "The box's floor sits at the part's lowest point and is a wall: the air comes in from the sides only. The floor takes no heat from the part." : tg0);
                    tips.SetToolTip(rAir, on ? "The box leaves room below the part, and its bottom is open to the room like its sides: air is drawn in from below too." : ta0);
                };
                if (start.Still) stillTexts(true);
                // A new study stops here, so wind, up, the text boxes and the outline label stay
                // null; Fill, Dims and the ground handler all allow for that.
                if (NewStudy) return;
                // the wind and up directions
                var dirs = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, Ui.Px(4), 0, 0) };
                // The wind list starts empty and is filled by Winds during Fill.
                wind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(60) };
                up = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(60) };
                up.Items.AddRange(new object[] { "+X", "−X", "+Y", "−Y", "+Z", "−Z" });
                up.SelectedItem = Pretty(start.Up);
                dirs.Controls.Add(new Label { Text = "Wind blows towards", AutoSize = true, Padding = new Padding(0, Ui.Px(5), Ui.Px(2), 0) });
                dirs.Controls.Add(wind);
                dirs.Controls.Add(new Label { Text = "Up is", AutoSize = true, Padding = new Padding(Ui.Px(10), Ui.Px(5), Ui.Px(2), 0) });
                dirs.Controls.Add(up);
                tips.SetToolTip(up, "Lift, the floor and the wind's height are measured along Up. Calsavel took it from the view when the box was made.");
                host.Controls.Add(dirs);
                // Still air hides the wind controls, while the Spec still carries a wind
                // direction.
                if (start.Still) {
                    foreach (var c in dirs.Controls) if (c is Label l0 && l0.Text == "Wind blows towards") l0.Visible = false;
                    wind.Visible = false;
                }
                host.Controls.Add(new Label { Text = "From the part to the box's sides (" + Units.Unit(q, us) + "):", AutoSize = true, Padding = new Padding(0, Ui.Px(6), 0, 0) });
                var t = new TableLayoutPanel { AutoSize = true, ColumnCount = 6, Margin = new Padding(0) };
                // Adds a label and a text box in cells col and col+1. Typing marks the values as
                // typed, drops the exact value so the text is parsed, and redraws. The label is
                // returned so the caller can keep or reword it.
                Func<string, string, int, int, string, Control> row = (key, label, col, rw, tip) => {
                    var l = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(col > 0 ? Ui.Px(8) : 0, 0, 0, 0) };
                    var docking = new TextBox { Width = Ui.Px(64) };
                    box[key] = docking;
                    tips.SetToolTip(docking, tip); tips.SetToolTip(l, tip);
                    docking.TextChanged += (s, e) => { if (!loading) { typed = true; exact.Remove(key); Dims(); } };
                    t.Controls.Add(l, col, rw); t.Controls.Add(docking, col + 1, rw);
                    return l;
                };
                row("up", "Upstream", 0, 0, "Before the part, against the wind. CFD guides ask for 3–5 part lengths: the flow must arrive undisturbed.");
                row("down", "Downstream", 2, 0, "Behind the part. The wake needs room (10–15 part lengths) before the outlet, or the outlet bends the flow back.");
                row("sides", "Sides", 4, 0, "To each side. Too close and the sides squeeze the flow round the part (blockage): forces come out too high.");
                row("top", "Top", 0, 1, "Above the part.");
                belowL = (Label)row("below", "Below", 2, 1, "Below the part (open air only: on the ground the floor touches the part).");
                belowBox = box["below"];
                host.Controls.Add(t);
                var sizeRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, Ui.Px(2), 0, 0) };
                var sizes = new LinkLabel { Text = "Calsavel's sizes", AutoSize = true, Padding = new Padding(0, Ui.Px(2), 0, 0) };
                tips.SetToolTip(sizes, "5 part sizes upstream, to the sides and above, 15 downstream; on the ground the size is the part's height, in open air its largest dimension. A wide part gets its sides and top further out, so that it fills at most 3 % of the box's cross-section");
                // Refills the default sizes for the current choices and clears typed, so later
                // direction changes refill again. this.sizes is the sizing callback; the local
                // sizes is the link.
                sizes.LinkClicked += (s, e) => { var d = this.sizes(rGround.Checked, Ax(Up()), Ax(Wind())); Fill(start.Still && stillSizes != null ? stillSizes(d) : d); typed = false; };
                if (start.Still) {
                    tips.SetToolTip(sizes, "1.5 part sizes to each side and below (or the floor), 4 above: the plume needs room to leave through the top");
                    // In still air the wind-axis rows are named as sides. For example, wind "+X"
                    // relabels Upstream as "−X side", Downstream as "+X side", and Sides as "Other
                    // sides".
                    var ax = start.Wind.Substring(1); var s = start.Wind.Substring(0, 1); var auv = s == "+" ? "−" : "+";
                    foreach (var c in t.Controls) if (c is Label l0) {
                        if (l0.Text == "Upstream") l0.Text = auv + ax + " side";
                        else if (l0.Text == "Downstream") l0.Text = AirBox.Pretty(s) + ax + " side";
                        else if (l0.Text == "Sides") l0.Text = "Other sides";
                    }
                }
                dimsL = new Label { AutoSize = true, ForeColor = Ui.Note, Padding = new Padding(Ui.Px(12), Ui.Px(2), 0, 0), UseMnemonic = false };
                sizeRow.Controls.Add(sizes);
                sizeRow.Controls.Add(dimsL);
                host.Controls.Add(sizeRow);
                t14L = new Label { AutoSize = true, ForeColor = Ui.Note, MaximumSize = new Size(Ui.Px(560), 0), UseMnemonic = false, Margin = new Padding(0, Ui.Px(2), 0, 0), Visible = false, AccessibleDescription = "Air box: blockage" };
                host.Controls.Add(t14L);
                host.Controls.Add(new Label { AutoSize = true, ForeColor = Ui.Note, MaximumSize = new Size(Ui.Px(560), 0), UseMnemonic = false, Margin = new Padding(0, Ui.Px(4), 0, 0), Text = "The air box is Calsavel's own body: it is kept with this project and never written into your STEP file." });
                if (Body != null) {
                    // The remove link is hidden for still-air boxes.
                    var rem = new LinkLabel { Text = "Remove the air box", AutoSize = true, Margin = new Padding(0, Ui.Px(4), 0, 0), Visible = !start.Still };
                    tips.SetToolTip(rem, "Deletes the body \"" + Body.Name + "\" (make the air box again in this panel to have it back).");
                    // Toggles removal, disables every other control, and redraws, which hides the
                    // preview and the blockage note.
                    rem.LinkClicked += (s, e) => { Remove = !Remove; rem.Text = Remove ? "The air box will be removed at OK (click to keep it)" : "Remove the air box";
                        foreach (Control c in host.Controls) if (c != rem) c.Enabled = !Remove; Dims(); };
                    host.Controls.Add(rem);
                }
                // Fill runs while loading is set, and typed is cleared afterwards so the starting
                // values count as untouched.
                Fill(start);
                typed = false;
                // Redraws once the handle exists, so the outline and preview appear when the panel
                // is first shown.
                View.HandleCreated += (s, e) => Dims();
                // Changing Up rebuilds the wind list, refills defaults unless the user has typed,
                // and redraws.
                up.SelectedIndexChanged += (s, e) => { if (loading) return; Winds(); if (!typed) Fill(Sz(rGround.Checked, Ax(Up()), Ax(Wind()))); Dims(); };
                // A wind change only redraws; the distances are not refilled.
                wind.SelectedIndexChanged += (s, e) => { if (!loading) Dims(); };
            }
        }
    }
}
