using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Calsavel
{
    /// <summary>
    /// The fluid library the stand-alone program reads, and the way it gets a density and a
    /// viscosity from one.
    /// </summary>
    public static class SoloLibrary
    {
        /// <summary>The gas constant, J/(mol K).</summary>
        public const double R = 8.314462618;

        /// <summary>The slack either side of a fluid's temperature range.</summary>
        public const double Eps = 1e-9;

        /// <summary>The lowest pressure a gas is calculated for, in Pa.</summary>
        public const double PMinPa = 10000;

        /// <summary>How a fluid's density is given.</summary>
        public enum DensityModel { IdealGas, Table, Expansion, Point }

        /// <summary>How a fluid's viscosity is given.</summary>
        public enum ViscosityModel { Sutherland, Table, Walther, Point }

        /// <summary>
        /// One fluid as read from the library: its name, and the range of temperatures its data
        /// are for in <b>°C</b>.
        /// </summary>
        public sealed class Fluid
        {
            /// <summary>
            /// Unique within the library; Parse skips a later record with the same id.
            /// </summary>
            public string Id;
            public string Name;
            /// <summary>"gas" or "liquid".</summary>
            public string Kind;
            /// <summary>Where the record's data come from.</summary>
            public string Source;
            /// <summary>
            /// TMinC ≤ TMaxC, both inclusive; equal ends mean one temperature.
            /// </summary>
            public double TMinC;
            public double TMaxC;
            public bool Typical;

            /// <summary>The highest pressure a gas is calculated for, in <b>Pa</b>, or null.</summary>
            public double? PMaxPa;

            /// <summary>Whether this one is a gas.</summary>
            public bool IsGas => Kind == "gas";

            internal DensityModel DModel;
            internal double MolarMass;            // g/mol, for an ideal gas
            internal double DKg, DPerK, DT0;      // a point, or an expansion law about a temperature in °C
            internal double[] DT, DKgTable;       // the table's temperatures in °C and densities in kg/m³

            internal ViscosityModel VModel;
            internal double Mu0, T0K, SK;         // Sutherland's law, in Pa·s, K and K
            internal double Nu1, Nu2, T1C, T2C;   // Walther's two temperatures in °C and their kinematic viscosities in mm²/s
            internal double NuPoint;              // a kinematic viscosity in mm²/s
            internal double[] VT;                 // °C
            internal double[] VLnMu;              // ln of the dynamic viscosity in Pa·s

            /// <summary>The speed of sound table, °C and m/s, where the record gives one.</summary>
            internal double[] SoundT;
            /// <summary>
            /// Same length as SoundT, at least two entries, all above 0.
            /// </summary>
            internal double[] SoundMs;

            /// <summary>The vapour pressure: the line's temperatures in °C and ln(p/Pa), or one point.</summary>
            internal bool VapPoint;
            /// <summary>
            /// VapLnPa holds ln of pressures above 0, with one entry each for a point.
            /// </summary>
            internal double[] VapT, VapLnPa;

            /// <summary>Whether the record had a vapour pressure.</summary>
            public bool HasVapourPressure => VapT != null;

            /// <summary>Whether the record gave a speed of sound at all.</summary>
            public bool HasSoundSpeed => SoundT != null;
        }

        /// <summary>The fluids, read once from the embedded library the first time they are asked for.</summary>
        private static readonly Lazy<List<Fluid>> all = new Lazy<List<Fluid>>(LoadEmbedded);

        /// <summary>The fluids, in the file's order.</summary>
        public static IReadOnlyList<Fluid> All => all.Value;

        /// <summary>The fluid whose id this is, or null.</summary>
        public static Fluid Find(string id) => id == null ? null : All.FirstOrDefault(f => f.Id == id);

        /// <summary>The fluid with this name, or null.</summary>
        public static Fluid ByName(string name) => name == null ? null : All.FirstOrDefault(f => f.Name == name);

        /// <summary>
        /// The fluid a medium's name names — the part before any " (" — or null where that name
        /// is not the library's.
        /// </summary>
        public static Fluid FromMedium(string medium)
        {
            if (string.IsNullOrEmpty(medium)) return null;
            // The match is ordinal and case-sensitive: "Water (20 °C)" looks up "Water", and a
            // name with no " (" is matched whole.
            int i = medium.IndexOf(" (", StringComparison.Ordinal);
            string n = i < 0 ? medium : medium.Substring(0, i);
            return All.FirstOrDefault(f => f.Name == n);
        }

        /// <summary>
        /// This never throws. A missing resource or a read failure is logged and gives an empty
        /// list, which Lazy then keeps, so the library is not read again.
        /// </summary>
        static List<Fluid> LoadEmbedded()
        {
            try
            {
                using Stream s = typeof(SoloLibrary).Assembly.GetManifestResourceStream("fluids.json");
                if (s == null) { Log.Write("fluid library: fluids.json is not in the program"); return new List<Fluid>(); }
                using var rd = new StreamReader(s);
                return Parse(rd.ReadToEnd());
            }
            catch (Exception e) { Log.Write("fluid library: not read: " + e.Message); return new List<Fluid>(); }
        }

        /// <summary>
        /// Every fluid in a library, in its order; a record that cannot be read is logged and
        /// left out.
        /// </summary>
        internal static List<Fluid> Parse(string json)
        {
            var list = new List<Fluid>();
            try
            {
                using var doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;
                // Anything but the number 1 loads nothing. A non-integer version makes GetInt32
                // throw, which the outer catch logs, again with no fluid loaded.
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("version", out JsonElement ver)
                    || ver.ValueKind != JsonValueKind.Number || ver.GetInt32() != 1)
                { Log.Write("fluid library: version 1 expected; no fluid loaded"); return list; }
                if (!root.TryGetProperty("fluids", out JsonElement fs) || fs.ValueKind != JsonValueKind.Array)
                { Log.Write("fluid library: no list of fluids; none loaded"); return list; }
                // Counted from 1 and before parsing, so the log names a skipped record by its
                // place in the file.
                int n = 0;
                foreach (JsonElement e in fs.EnumerateArray())
                {
                    n++;
                    try
                    {
                        Fluid f = ParseOne(e);
                        // A repeated id is skipped and the first record with it is kept. Names are
                        // not checked, so ByName and FromMedium return the first of equal names.
                        if (list.Any(x => x.Id == f.Id)) throw new FormatException("id " + f.Id + " twice");
                        list.Add(f);
                    }
                    catch (Exception x) { Log.Write($"fluid library: record {n} skipped: {x.Message}"); }
                }
            }
            catch (Exception e) { Log.Write("fluid library: not read: " + e.Message); }
            return list;
        }

        static string Str(JsonElement e, string key)
        {
            // A blank or whitespace-only string counts as missing.
            if (!e.TryGetProperty(key, out JsonElement v) || v.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(v.GetString()))
                throw new FormatException("\"" + key + "\" missing");
            return v.GetString();
        }

        static double Num(JsonElement e, string key)
        {
            if (!e.TryGetProperty(key, out JsonElement v) || v.ValueKind != JsonValueKind.Number)
                throw new FormatException("\"" + key + "\" missing");
            double d = v.GetDouble();
            if (double.IsNaN(d) || double.IsInfinity(d)) throw new FormatException("\"" + key + "\" not a number");
            return d;
        }

        static double Pos(JsonElement e, string key)
        {
            double d = Num(e, key);
            // Zero and below are refused; several of these values are later divided by or have
            // their logarithm taken.
            if (!(d > 0)) throw new FormatException("\"" + key + "\" must be above 0");
            return d;
        }

        static double[] Arr(JsonElement e, string key, bool positive)
        {
            if (!e.TryGetProperty(key, out JsonElement v) || v.ValueKind != JsonValueKind.Array)
                throw new FormatException("\"" + key + "\" missing");
            double[] a = v.EnumerateArray().Select(x =>
            {
                if (x.ValueKind != JsonValueKind.Number) throw new FormatException("\"" + key + "\" holds a non-number");
                return x.GetDouble();
            }).ToArray();
            // With positive set, zero and negatives are refused, so the later logarithms of
            // viscosities and pressures are defined.
            if (a.Any(x => double.IsNaN(x) || double.IsInfinity(x) || (positive && !(x > 0))))
                throw new FormatException("\"" + key + "\" holds a bad number");
            return a;
        }

        static JsonElement Obj(JsonElement e, string key)
        {
            if (!e.TryGetProperty(key, out JsonElement v) || v.ValueKind != JsonValueKind.Object)
                throw new FormatException("\"" + key + "\" missing");
            return v;
        }

        static Fluid ParseOne(JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object) throw new FormatException("not an object");
            var f = new Fluid
            {
                Id = Str(e, "id"),
                Name = Str(e, "name"),
                Kind = Str(e, "kind"),
                TMinC = Num(e, "t_min_c"),
                TMaxC = Num(e, "t_max_c"),
            };
            if (f.Kind != "gas" && f.Kind != "liquid") throw new FormatException(f.Id + ": kind " + f.Kind);
            // Equal ends are allowed and mean a fluid given at one temperature.
            if (f.TMaxC < f.TMinC) throw new FormatException(f.Id + ": range backwards");
            f.Source = e.TryGetProperty("source", out JsonElement src) && src.ValueKind == JsonValueKind.String
                ? src.GetString() : "";
            // Only the JSON literal true sets it; a string "true" does not.
            f.Typical = e.TryGetProperty("typical", out JsonElement typ) && typ.ValueKind == JsonValueKind.True;
            // Absent or null means no upper pressure; a non-positive or non-number value drops the
            // record.
            if (e.TryGetProperty("p_max_pa", out JsonElement pm) && pm.ValueKind != JsonValueKind.Null)
            {
                if (pm.ValueKind != JsonValueKind.Number || !(pm.GetDouble() > 0)) throw new FormatException(f.Id + ": p_max_pa");
                f.PMaxPa = pm.GetDouble();
            }

            JsonElement d = Obj(e, "density");
            JsonElement v;
            switch (Str(d, "model"))
            {
                case "ideal_gas":
                    f.DModel = DensityModel.IdealGas;
                    // In g/mol; Props divides by 1000 for kg/mol.
                    f.MolarMass = Pos(d, "molar_mass_g_mol");
                    break;
                case "table":
                    f.DModel = DensityModel.Table;
                    f.DT = Arr(d, "t_c", false);
                    f.DKgTable = Arr(d, "kg_m3", true);
                    CheckTable(f.DT, f.DKgTable.Length);
                    break;
                case "expansion":
                    f.DModel = DensityModel.Expansion;
                    f.DKg = Pos(d, "kg_m3");
                    f.DPerK = Num(d, "per_k");
                    f.DT0 = Num(d, "t0_c");
                    break;
                case "point":
                    f.DModel = DensityModel.Point;
                    f.DKg = Pos(d, "kg_m3");
                    break;
                default: throw new FormatException(f.Id + ": unknown density model " + Str(d, "model"));
            }
            v = Obj(e, "viscosity");
            switch (Str(v, "model"))
            {
                case "sutherland":
                    f.VModel = ViscosityModel.Sutherland;
                    f.Mu0 = Pos(v, "mu0_pa_s");
                    f.T0K = Pos(v, "t0_k");
                    f.SK = Num(v, "s_k");
                    break;
                case "table":
                    f.VModel = ViscosityModel.Table;
                    f.VT = Arr(v, "t_c", false);
                    double[] mu = Arr(v, "mu_pa_s", true);
                    CheckTable(f.VT, mu.Length);
                    // Logs are taken once here, so Props interpolates ln μ.
                    f.VLnMu = mu.Select(x => Math.Log(x)).ToArray();
                    break;
                // Walther's law, from the file's own two points.
                case "walther":
                    f.VModel = ViscosityModel.Walther;
                    f.T1C = Num(v, "t1_c");
                    f.T2C = Num(v, "t2_c");
                    f.Nu1 = Pos(v, "nu1_mm2_s");
                    f.Nu2 = Pos(v, "nu2_mm2_s");
                    // Equal temperatures would make the slope's denominator in Props zero.
                    if (f.T1C == f.T2C) throw new FormatException(f.Id + ": walther points at one temperature");
                    break;
                case "point":
                    f.VModel = ViscosityModel.Point;
                    f.NuPoint = Pos(v, "nu_mm2_s");
                    break;
                default: throw new FormatException(f.Id + ": unknown viscosity model " + Str(v, "model"));
            }
            // Sound speed is optional; where a record's table cannot be read, the rest of the record is kept.
            if (e.TryGetProperty("sound_speed", out JsonElement ss) && ss.ValueKind == JsonValueKind.Object)
            {
                try
                {
                    double[] st = Arr(ss, "t_c", false);
                    double[] sm = Arr(ss, "m_s", true);
                    CheckTable(st, sm.Length);
                    f.SoundT = st;
                    f.SoundMs = sm;
                }
                catch (Exception x) { Log.Write("fluid library: " + f.Id + ": sound speed not read: " + x.Message); }
            }
            // Unlike sound speed, a vapour pressure block that cannot be read drops the whole
            // record.
            if (e.TryGetProperty("vapour_pressure", out JsonElement vp) && vp.ValueKind == JsonValueKind.Object)
            {
                switch (Str(vp, "model"))
                {
                    case "table":
                        double[] t = Arr(vp, "t_c", false), pa = Arr(vp, "pa", true);
                        CheckTable(t, pa.Length);
                        f.VapT = t;
                        f.VapLnPa = pa.Select(x => Math.Log(x)).ToArray();
                        break;
                    case "point":
                        f.VapPoint = true;
                        // One entry is enough for HasVapourPressure; VapPoint makes VapourPressure
                        // skip interpolation.
                        f.VapT = new[] { Num(vp, "t_c") };
                        f.VapLnPa = new[] { Math.Log(Pos(vp, "pa")) };
                        break;
                    default: throw new FormatException(f.Id + ": unknown vapour pressure model " + Str(vp, "model"));
                }
            }
            return f;
        }

        static void CheckTable(double[] t, int n)
        {
            // Interp relies on at least two points, equal lengths and strictly rising
            // temperatures. Equal neighbours would divide by zero there.
            if (t.Length < 2 || t.Length != n) throw new FormatException("table lengths");
            for (int i = 1; i < t.Length; i++) if (!(t[i] > t[i - 1])) throw new FormatException("table temperatures not rising");
        }

        /// <summary>
        /// Whether a temperature, in <b>°C</b>, is in the fluid's range, within a tiny slack
        /// either side.
        /// </summary>
        public static bool InRange(Fluid f, double tC)
            => f != null && !double.IsNaN(tC) && tC >= f.TMinC - Eps && tC <= f.TMaxC + Eps;

        static string T(double tC) => Fmt.Sig4(tC);

        /// <summary>
        /// The sentence shown where a fluid is asked for outside its own range, or null where
        /// it is in it.
        /// </summary>
        public static string RangeReason(Fluid f, double tC)
        {
            if (f == null || InRange(f, tC)) return null;
            // TMinC equals TMaxC only for a fluid given at one temperature.
            return f.TMinC < f.TMaxC
                ? $"{f.Name} is in the library from {T(f.TMinC)} to {T(f.TMaxC)} °C."
                : f.Name + " is in the library at " + T(f.TMinC) + " °C only.";
        }

        /// <summary>
        /// The sentence shown where a gas is asked for at a pressure outside its range — below
        /// 10 kPa, or above its own highest pressure where it has one. Null where the pressure
        /// is fine, or the fluid is a liquid.
        /// </summary>
        public static string PressureReason(Fluid f, double pPa, bool us)
        {
            string P(double pa) => Fmt.Sig4(Units.Out(Q.AbsPressure, pa, us)) + " " + Units.Unit(Q.AbsPressure, us);
            // Liquids have no pressure limit here.
            if (f == null || !f.IsGas) return null;
            // NaN is reported as too low. The 1e-5 Pa slack here and the relative 1e-9 above pmax
            // absorb rounding at the bounds.
            if (double.IsNaN(pPa) || pPa < PMinPa - 0.00001)
                return f.Name + " is in the library from " + P(PMinPa) + ".";
            if (f.PMaxPa is double pmax && pPa > pmax * (1 + 1e-9))
                return f.Name + " is in the library up to " + P(pmax) + ".";
            return null;
        }

        /// <summary>
        /// A fluid's speed of sound in <b>m/s</b> at a temperature, where the record gives one;
        /// null where it does not. Raises <see cref="ArgumentOutOfRangeException"/> out of its range.
        /// </summary>
        public static double? SoundSpeed(Fluid f, double tC)
        {
            if (f == null) throw new ArgumentNullException(nameof(f));
            // A missing table gives null, and this is tested before the range, so such a fluid
            // gives null even out of range.
            if (!f.HasSoundSpeed) return null;
            if (!InRange(f, tC)) throw new ArgumentOutOfRangeException(nameof(tC), RangeReason(f, tC) ?? f.Name + ": temperature is not a number");
            return Interp(tC, f.SoundT, f.SoundMs);
        }

        /// <summary>
        /// The saturation pressure of a fluid in <b>Pa</b> at a temperature in <b>°C</b>, or null
        /// where the record has no vapour pressure on it. Raises <see cref="ArgumentOutOfRangeException"/>
        /// out of its range.
        /// </summary>
        public static double? VapourPressure(Fluid f, double tC)
        {
            if (f == null) throw new ArgumentNullException(nameof(f));
            // As with sound speed, a record without one gives null before the range is tested.
            if (!f.HasVapourPressure) return null;
            if (!InRange(f, tC)) throw new ArgumentOutOfRangeException(nameof(tC), RangeReason(f, tC) ?? f.Name + ": temperature is not a number");
            // A one-point record gives its one pressure at every temperature in the fluid's range.
            // A table is interpolated in ln p, so pressure grows by a constant factor between
            // points.
            return Math.Exp(f.VapPoint ? f.VapLnPa[0] : Interp(tC, f.VapT, f.VapLnPa));
        }

        static double Interp(double x, double[] xs, double[] ys)
        {
            // Outside the table's ends the end values are kept, not extended. For xs {0, 10}, ys
            // {1000, 990} and x = 2.5, u is 0.25 and the result is 997.5.
            if (x <= xs[0]) return ys[0];
            for (int i = 1; i < xs.Length; i++) if (x <= xs[i]) { double u = (x - xs[i - 1]) / (xs[i] - xs[i - 1]); return ys[i - 1] + u * (ys[i] - ys[i - 1]); }
            return ys[xs.Length - 1];
        }

        /// <summary>
        /// Density and dynamic and kinematic viscosity of a fluid at a temperature in <b>°C</b> and,
        /// for an ideal gas, a pressure in <b>Pa</b> above zero.
        /// Raises <see cref="ArgumentOutOfRangeException"/> out of the fluid's range.
        /// </summary>
        public static (double rho, double mu, double nu) Props(Fluid f, double tC, double pPa)
        {
            if (f == null) throw new ArgumentNullException(nameof(f));
            // The range is tested before anything is computed. The pressure is used as given;
            // PressureReason is its check.
            if (!InRange(f, tC)) throw new ArgumentOutOfRangeException(nameof(tC), RangeReason(f, tC) ?? f.Name + ": temperature is not a number");
            // The ideal gas, Sutherland and Walther work in kelvin; the tables and the expansion
            // law work in °C.
            double T = tC + 273.15;
            double rho;
            switch (f.DModel)
            {
                case DensityModel.IdealGas:
                    // ρ = p·M/(R·T), p in Pa, M in g/mol.
                    rho = pPa * f.MolarMass / 1000.0 / (R * T);
                    break;
                // The table's own ends can lie inside TMinC..TMaxC; beyond them the end density is
                // used.
                case DensityModel.Table: rho = Interp(tC, f.DT, f.DKgTable); break;
                // This is linear about DT0. With DKg 1000, DPerK 2e-4 and DT0 20 °C, 70 °C gives
                // 1000 · (1 − 0.01) = 990 kg/m³.
                case DensityModel.Expansion: rho = f.DKg * (1 - f.DPerK * (tC - f.DT0)); break;
                default: rho = f.DKg; break;
            }
            double mu;
            switch (f.VModel)
            {
                // At T = T0K this gives exactly Mu0. With T0K 273.15 K, SK 110 K and T 373.15 K,
                // the factor is 1.3661^1.5 · 383.15/483.15 ≈ 1.266.
                case ViscosityModel.Sutherland: mu = f.Mu0 * Math.Pow(T / f.T0K, 1.5) * (f.T0K + f.SK) / (T + f.SK); break;
                // The table holds ln μ, so between two points viscosity changes by a constant
                // factor. Ends of 1e-3 and 4e-4 Pa·s give about 6.32e-4 Pa·s halfway.
                case ViscosityModel.Table: mu = Math.Exp(Interp(tC, f.VT, f.VLnMu)); break;
                // Walther's law from the file's two points: lg lg(ν + 0.7) = a − b·lg T, so
                // ν(T) = 10^(10^(a − b·lg T)) − 0.7, with ν in mm²/s and T in K.
                case ViscosityModel.Walther:
                    double T1 = f.T1C + 273.15, T2 = f.T2C + 273.15;
                    double N1 = Math.Log10(Math.Log10(f.Nu1 + 0.7)), N2 = Math.Log10(Math.Log10(f.Nu2 + 0.7));
                    // The slope comes from the file's two points. The parse refuses equal
                    // temperatures, so lg T2 − lg T1 is not zero here.
                    double b = (N1 - N2) / (Math.Log10(T2) - Math.Log10(T1));
                    double a = N1 + b * Math.Log10(T1);
                    // Walther's ν is in mm²/s. Times 1e-6 it is in m²/s, and times ρ it is in
                    // Pa·s. For example, ν = 1 mm²/s at ρ = 1000 kg/m³ gives μ = 0.001 Pa·s.
                    mu = (Math.Pow(10.0, Math.Pow(10.0, a - b * Math.Log10(T))) - 0.7) * 1e-6 * rho;
                    break;
                // For a point, ν is fixed and μ follows from ρ, so the ν returned equals NuPoint ·
                // 1e-6 m²/s.
                default: mu = f.NuPoint * 1e-6 * rho; break; // mm²/s → Pa·s at the formula's ρ
            }
            // ν is returned in m²/s.
            return (rho, mu, mu / rho);
        }
    }
}
