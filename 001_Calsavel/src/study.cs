using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Calsavel.CadShape;
using Calsavel.OcctGeometry;
using OcctLib;

namespace Calsavel
{
    // A cross-check for still-air rooms: is this the external Rayleigh pure-plume
    // question (air in, air out, one quiet opening at the top)?  And what modified-
    // Rayleigh number does the room imply, from a first-light estimate of the lumped
    // surface and the driving heat?
    public static class StillAir
    {
        // Share of the surface beyond the plume's convex plan that still counts
        // towards convection.  Assumed 0.6 until measured.
        public const double FinShare          = 0.6;

        // Applies when the flow really is a still room heated from below: carried by
        // gravity, heated, both openings on the outside with nothing between.  Checks
        // the flow setup and the openings rather than the live heat rows, so it holds
        // at the moment the study is made, before anything has been run.
        public static bool Is(Study s)
        {
            try
            {
                if (s == null || s.Type != FlowType.Internal || s.Flow?.HeatOn != true || !s.Flow.Gravity) return false;
                // At least one inlet is needed, and every inlet must be fanless with a total
                // pressure set to zero.
                if (!s.Inlets.Any() || s.Inlets.Any(p => p.FanCurve != null || !p.TotalPa.HasValue || Math.Abs(p.TotalPa.Value) > 1e-9)) return false;
                // With no outlets this check passes.
                if (s.Outlets.Any(p => Math.Abs(p.PressurePa) > 1e-9)) return false;
                // fans inside the room drive the air, so it is not a still room
                try { if (s.Doc != null && InnerFans.Read(s.Doc).Count > 0) return false; } catch { }
                return true;
            }
            catch { return false; }
        }

        // Is the study the inside of a still air box?  An air box owns its own walls,
        // so "the geometry under study" is that inside shell, not a body of its own.
        public static bool Box(Study s)
        {
            try
            {
                return AirBox.Of(s) is SurfaceBody b && AirBox.Read(b) is AirBox.Spec sp && sp.Still;
            }
            catch { return false; }
        }

        // Total area of a body's faces in square metres.  Cached - the estimate is
        // re-read on every keystroke of the powers, and these sums walk a data
        // structure too big to touch that often.
        static readonly Dictionary<string, double> areaCache = new();
        static double Area(SurfaceBody b)
        {
            try
            {
                var box = b.RangeBox;
                // The key changes only with the name, face count or rounded box, so an edit that
                // keeps all three reads the old area.
                var key = $"{b.Name}:{b.Faces.Count}:{box.MinPoint.X:0.####},{box.MinPoint.Y:0.####},{box.MinPoint.Z:0.####},{box.MaxPoint.X:0.####},{box.MaxPoint.Y:0.####},{box.MaxPoint.Z:0.####}";
                if (areaCache.TryGetValue(key, out double a)) return a;
                a = 0;
                foreach (var f in b.Faces) a += f.Evaluator.Area;
                // Converts face area from square centimetres to square metres; the height below
                // divides by 1e2 for the same reason.
                a /= 1e4;
                // The whole cache is dropped past 200 entries, which keeps its size bounded.
                if (areaCache.Count > 200) areaCache.Clear();
                return areaCache[key] = a;
            }
            catch { return 0; }
        }

        public sealed class Guess
        {
            public double HeightM, AreaM2, PowerW, Emissivity;
            public double DeltaK, Rayleigh, HConv, HRad;
            public bool Radiation, Gas;
            public bool Turbulent => Rayleigh > 1e9;
        }

        // A closed-form estimate the canvas can read off for a study at still air, with
        // no mesh: skin convection plus linearised radiation in a gas; geometry from the
        // lumped bodies' own bounding boxes, area from their faces, emissivity and power
        // from their own settings; fluid properties from the study's fluid.
        //
        // Height is the extent along the flow's down axis (default -Z).
        public static Guess Estimate(Study s, double powerW = -1)
        {
            try
            {
                var solids = s.Solids;
                if (solids == null || solids.Count == 0) return null;
                // Only the axis letter after the sign is read, so "-Z" and "+Z" give the same
                // height; an unknown letter falls back to Z, and a one-character value throws and
                // yields null.
                int d = "XYZ".IndexOf(char.ToUpperInvariant((s.Flow.Down ?? "-Z")[1]));
                if (d < 0) d = 2;
                double top = double.MaxValue, bot = double.MinValue, area = 0, power = 0, absorb = 0;
                double[] lo = { 1e9, 1e9, 1e9 }, hi = { -1e9, -1e9, -1e9 };
                foreach (var b in solids)
                {
                    var bb = b.RangeBox;
                    double[] a = { bb.MinPoint.X, bb.MinPoint.Y, bb.MinPoint.Z },
                             z = { bb.MaxPoint.X, bb.MaxPoint.Y, bb.MaxPoint.Z };
                    for (int i = 0; i < 3; i++) { lo[i] = Math.Min(lo[i], a[i]); hi[i] = Math.Max(hi[i], z[i]); }
                    // Height spans the lowest minimum to the highest maximum along that axis over
                    // all bodies, whatever their overlap.
                    top = Math.Min(top, a[d]);
                    bot = Math.Max(bot, z[d]);
                    double ar = Area(b); area += ar;
                    var lm = Store.ReadBody(b);
                    power += lm != null ? lm.PowerW : 0;
                    double em = 0.9;
                    try { em = Materials.For(lm, b).Item1.Emis; } catch { }
                    absorb += em * ar;
                }
                var fl = Job.Fluid(s);
                // The default of -1 keeps the sum of the parts' own power; any positive value
                // replaces it.
                if (powerW > 0) power = powerW;   // air box: the answer is to an asked q, not what the parts happen to draw
                // Height is floored at 1e-4 m so the convection coefficient never divides by zero.
                var g = new Guess
                {
                    HeightM = Math.Max(1e-4, (bot - top) / 1e2),
                    AreaM2 = area, PowerW = power,
                    Emissivity = area > 0 ? absorb / area : 0.9,
                    Radiation = s.Flow.Radiation, Gas = fl.Item2 < 50,
                };
                // With no face area the guess keeps zero coefficients, DeltaK and Rayleigh.
                if (area <= 0) return g;
                // Item4 is read as a temperature in °C and Item3 as kinematic viscosity.
                double Tk = fl.Item4 + 273.15, nu = fl.Item3;
                double beta = g.Gas ? 1.0 / Tk : 2.1e-4, pr = g.Gas ? 0.71 : 7.0;
                double k = g.Gas ? 0.026 : FinShare;
                // Radiation is linearised as 4εσT³ at 15 K above the fluid: ε 0.9 at 20 °C gives
                // about 5.97 W/m²K.
                g.HRad = g.Radiation && g.Gas ? g.Emissivity * 4 * 5.67e-8 * Math.Pow(Tk + 15, 3) : 0;
                // plan extent of the convex hull that the hot part rises through:
                // summed face area overcounts by every hole in the casing, which is
                // precisely what a still-air geometry in progress has a lot of
                double DimX = Math.Max(0, hi[0] - lo[0]) / 1e2, DimY = Math.Max(0, hi[1] - lo[1]) / 1e2,
                       DimZ = Math.Max(0, hi[2] - lo[2]) / 1e2;
                // The bounding-box skin caps the area: a 0.1 × 0.1 × 0.2 m hull allows at most 0.1
                // m².
                double plumeArea = Math.Min(area, 2 * (DimX * DimY + DimY * DimZ + DimX * DimZ));
                if (plumeArea <= 0) plumeArea = area;   // degenerate: a single box with no convex plan
                // With 0.3 m² of faces and 0.1 m² of hull this gives 0.1 + 0.6·0.2 = 0.22 m².
                double Ceff = plumeArea + FinShare * (area - plumeArea);
                // self-consistency: the skin coefficient moves with the surface
                // temperature it determines, so iterate from a take-off guess
                // (contraction mapping by averaging: the plume-height exponent makes
                // the slope up to ~2, the +15 K sink is small, and the capped
                // correlation's slope can exceed 1 outright even at converged heights)
                double delta = 20;
                // At zero power the loop is skipped, and 40 passes bound a slow convergence.
                for (int it = 0; it < 40 && power > 0; it++)
                {
                    double ra = 9.81 * beta * delta * Math.Pow(g.HeightM, 3) * pr / (nu * nu);
                    // The bracket squared is the Nusselt number over the height, so HConv is
                    // Nu·k/H.
                    double nu12 = Math.Pow(0.825 + 0.387 * Math.Pow(ra, 1.0 / 6.0)
                        / Math.Pow(1d + Math.Pow(0.492 / pr, 9.0 / 16.0), 8.0 / 27.0), 2);
                    g.HConv = nu12 * k / g.HeightM;
                    // Radiation is charged only on the hull area, since inner faces mostly see
                    // each other.
                    double nd = power / (Ceff * g.HConv + plumeArea * g.HRad);
                    // Converged once successive rises agree within 0.01 K.
                    if (Math.Abs(nd - delta) < 0.01) { delta = nd; break; }
                    delta = 0.5 * (delta + nd);
                }
                // the Rayleigh number is floored at a 10 K temperature rise, so there
                // is a readout even before any power is set
                g.DeltaK = power > 0 ? delta : 0;
                g.Rayleigh = 9.81 * beta * Math.Max(g.DeltaK, 10) * Math.Pow(g.HeightM, 3) * pr / (nu * nu);
                return g;
            }
            catch (Exception ex) { Log.Write("still air: " + ex.Message); return null; }
        }

        // Compact readout, the one the hot part table uses: "Ra ≈ 3.2·10¹²".  The bare
        // number gave no magnitude at a glance - 3·10^12 and 3·10^16 look the same.
        public static string RaText(double ra)
        {
            if (ra <= 0) return "Ra unknown";
            int ex = (int)Math.Floor(Math.Log10(ra));
            double m = Math.Round(ra / Math.Pow(10, ex), 1);
            // For example 9.96e12 rounds to 10.0·10¹², which becomes 1·10¹³.
            if (m >= 10) { m = 1; ex++; }   // rounding at one figure carried across a decade
            const string sup = "⁰¹²³⁴⁵⁶⁷⁸⁹";
            // A negative exponent, from Ra below 1, gets a superscript minus.
            var e = new string(ex.ToString().Select(c => c == '-' ? '⁻' : sup[c - '0']).ToArray());
            return "Ra ≈ " + m.ToString("0.#", CultureInfo.InvariantCulture) + "·10" + e;
        }
    }

    // A study: names and asks a question, and keeps its own record.
    public sealed class StudyInfo
    {
        public string Id, Name, Question;
        public string Folder;        // where the study's files live
        public string Dir => Studies.DirOf(Folder ?? Name);
        public string OldDir => Studies.CleanName(Folder ?? Name);   // pre-move location, still checked
    }

    // One run is one folder: everything keyed to (job + geometry) lives here, and the
    // study keeps only a registry of these.
    public sealed class RunInfo
    {
        public int N;
        public string JobFolder, RunFolder, Submitted, GeometryHash, PartHash, Level;
        public bool Quick;
        public long EstCells;
        public double EstMinutes;
        public string Label => $"Run {N} · {(Quick ? "Quick look" : SoloRunName.Level(Level))}";
    }
}
