using System;
using System.Linq;
using System.Text.RegularExpressions;
using Calsavel.CadShape;

namespace Calsavel
{
    /// <summary>Air and water properties by temperature and pressure, and the ranges they are
    /// calculated over.</summary>
    public static class SoloFluid
    {
        /// <summary>The temperature range air is calculated over, in °C.</summary>
        public const double AirTMin = -50, AirTMax = 400;
        /// <summary>The temperature range liquid water is calculated over, in °C.</summary>
        public const double WaterTMin = 0.01, WaterTMax = 99;

        /// <summary>One atmosphere, in Pa.</summary>
        public const double P0 = 101325;

        /// <summary>The absolute pressure range the fluids are calculated over, in Pa.</summary>
        public const double PMin = 10000, PMax = 5e6;

        /// <summary>R for dry air, in J/(kg·K).</summary>
        public const double R = 287.05;
        /// <summary>μ0, Sutherland's reference viscosity, in Pa·s.</summary>
        public const double Mu0 = 1.716e-5;
        /// <summary>T0, Sutherland's reference temperature, in K.</summary>
        public const double T0 = 273.15;
        /// <summary>S, Sutherland's constant, in K.</summary>
        public const double S = 110.4;

        // Each raw formula is scaled so that at 20 °C and one atmosphere it gives the preset's values.
        public static readonly double AirRFactor = AirRhoRaw(20, P0) / Preset("Air").Rho;
        /// <summary>
        /// The preset gives ν, so its μ is ν·ρ. The preset values are needed because Preset returns
        /// null for a base with no matching preset, and then the first use of SoloFluid fails in
        /// its type initializer.
        /// </summary>
        public static readonly double AirMuFactor = Preset("Air").Nu * Preset("Air").Rho / AirMuRaw(20);
        public static readonly double WaterRhoFactor = Preset("Water").Rho / WaterRhoRaw(20);
        public static readonly double WaterMuFactor = Preset("Water").Nu * Preset("Water").Rho / WaterMuRaw(20);

        /// <summary>
        /// For example, at 20 °C and 101325 Pa: 101325 / (287.05 × 293.15) ≈ 1.204 kg/m³, before
        /// scaling.
        /// </summary>
        private static double AirRhoRaw(double tC, double pPa) => pPa / (R * (tC + T0));
        private static double AirMuRaw(double tC)
        {
            double T = tC + T0;
            return Mu0 * Math.Pow(T / T0, 1.5) * (T0 + S) / (T + S);
        }
        /// <summary>
        /// Density in kg/m³ from temperature in °C. At 0 °C it is 999.84.
        /// </summary>
        private static double WaterRhoRaw(double t) =>
            (999.83952 + 16.945176 * t - 0.0079870401 * t * t - 4.6170461e-5 * t * t * t
             + 1.0556302e-7 * t * t * t * t - 2.8054253e-10 * t * t * t * t * t) / (1 + 0.01687985 * t);
        /// <summary>
        /// At 20 °C: 247.8 / 153.15 ≈ 1.618, and 2.414e-5 × 10^1.618 ≈ 1.00e-3 Pa·s.
        /// </summary>
        private static double WaterMuRaw(double tC) => 2.414e-5 * Math.Pow(10, 247.8 / (tC + T0 - 140));

        // The medium preset whose name starts with the base.
        private static Medium Preset(string bas) =>
            Array.Find(Medium.Presets, m => m.Name.StartsWith(bas, StringComparison.Ordinal));
        public static double AirRho(double tC, double pPa) => AirRhoRaw(tC, pPa) / AirRFactor;
        public static double AirMu(double tC) => AirMuRaw(tC) * AirMuFactor;
        public static double WaterRho(double tC) => WaterRhoRaw(tC) * WaterRhoFactor;
        public static double WaterMu(double tC) => WaterMuRaw(tC) * WaterMuFactor;

        /// <summary>The boiling point of water in °C at the pressure, by the Antoine equation inverted.</summary>
        public static double WaterBoilC(double pPa) => 1730.63 / (8.07131 - Math.Log10(pPa / 133.322368)) - 233.426;

        /// <summary>ρ and ν for the base at the temperature and pressure: air as an ideal gas with
        /// Sutherland's viscosity, water by temperature alone. Null for any other base.</summary>
        public static (double rho, double nu)? Props(string bas, double tC, double pPa)
        {
            if (bas == "Air")
            {
                // Rejects absolute temperatures at or below 50 K. It also rejects zero, negative
                // or NaN pressure: the !(>) form is true for NaN as well.
                if (tC + T0 <= 50 || !(pPa > 0)) return null;
                double r = AirRho(tC, pPa);
                return (r, AirMu(tC) / r);
            }
            if (bas == "Water")
            {
                // Water is clamped to 0–100 °C instead of refused, so it always gets a value.
                double t = Math.Max(0, Math.Min(100, tC)), r = WaterRho(t);
                return (r, WaterMu(t) / r);
            }
            return null;
        }

        /// <summary>A temperature given in °C, shown in °C or °F.</summary>
        private static string T(double tC, bool us) => us ? Fmt.Sig4(Units.Out(Q.Temperature, tC, true)) + " °F"
                                                          : Fmt.Sig4(tC) + " °C";
        private static string P(double pPa, bool us) => Fmt.Sig4(Units.Out(Q.AbsPressure, pPa, us)) + " " + Units.Unit(Q.AbsPressure, us);

        /// <summary>Why the fluid cannot be calculated at this temperature and pressure; null where it can,
        /// and for a base that is neither air, water nor a library fluid.</summary>
        public static string Refusal(string bas, double tC, double pPa, bool us)
        {
            // A library fluid: its own bounds.
            if (SoloLibrary.ByName(bas) is SoloLibrary.Fluid fl)
                return SoloLibrary.RangeReason(fl, tC) ?? SoloLibrary.PressureReason(fl, pPa, us);

            if (bas != "Air" && bas != "Water") return null;
            // The 1e-9 slack lets a limit that was converted to another unit and back still pass.
            if (double.IsNaN(pPa) || pPa < PMin * (1 - 1e-9) || pPa > PMax * (1 + 1e-9))
                return $"We calculate {(bas == "Air" ? "air" : "water")} from {P(PMin, us)} to {P(PMax, us)} absolute. Set a pressure in that range.";

            if (bas == "Air")
            {
                if (double.IsNaN(tC) || tC < AirTMin - 1e-9 || tC > AirTMax + 1e-9)
                    return $"We calculate air from {T(AirTMin, us)} to {T(AirTMax, us)}. Set a temperature in that range.";
                return null;
            }

            // Water is calculated as a liquid: it must stay below its boiling point at the pressure.
            if (double.IsNaN(tC) || tC < WaterTMin - 1e-9 || tC > WaterTMax + 1e-9)
                return $"We calculate water as a liquid from {T(WaterTMin, us)} to {T(WaterTMax, us)}. Set a temperature in that range.";
            double boil = WaterBoilC(pPa);
            // At one atmosphere this refuses 100 °C, but the range check above already stops at 99
            // °C.
            if (tC >= boil)
                return $"Water boils at {T(boil, us)} at {P(pPa, us)}: set a lower temperature or a higher pressure.";
            return null;
        }

        /// <summary>Whether the pressure is one atmosphere.</summary>
        public static bool IsDefault(double pPa) => Math.Abs(pPa - P0) < 1e-6;

        /// <summary>The medium's name: base and temperature, and the pressure in bar where it is not one
        /// atmosphere.</summary>
        public static string Name(string bas, double tC, double pPa)
        {
            string c = Math.Abs(tC - 20) < 0.05 ? "20" : Fmt.F(tC, "0.#");
            // For example, Water at 2e5 Pa gives "Water (20 °C, 2 bar)". This format must stay
            // matched to WithP, which PressureOf uses to read the pressure back.
            return IsDefault(pPa) ? $"{bas} ({c} °C)" : $"{bas} ({c} °C, {Fmt.F(pPa / 1e5, "0.###")} bar)";
        }

        /// <summary>The name, ρ and ν of the medium. At one atmosphere it is the medium's own; elsewhere
        /// the properties fall back to 20 °C and one atmosphere where they cannot be calculated.</summary>
        public static (string name, double rho, double nu) Named(string bas, double tC, double pPa)
        {
            if (IsDefault(pPa)) return Medium.Named(bas, tC);
            // Only air and water can reach here. For any other base both Props calls return null,
            // and .Value throws.
            var (rho, nu) = Props(bas, tC, pPa) ?? Props(bas, 20, P0)!.Value;
            return (Name(bas, tC, pPa), rho, nu);
        }

        /// <summary>The pressure of the settings' fluid, in Pa: one atmosphere where there are no settings.</summary>
        public static double PressureOf(FlowSettings f) => f == null ? P0 : PressureOf(f.Medium, f.PressurePa);

        /// <summary>The pressure of a medium, in Pa: one atmosphere where its name carries no pressure;
        /// the stored pressure where it is not one atmosphere; else the pressure in the name.</summary>
        public static double PressureOf(string medium, double stored)
        {
            Match m = WithP.Match(medium ?? "");
            if (!m.Success) return P0;
            // A stored pressure other than one atmosphere wins over the name. "Air (20 °C, 2 bar)"
            // with 101325 stored gives 200000 Pa.
            if (!IsDefault(stored)) return stored;
            if (!double.TryParse(m.Groups["p"].Value, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double b) || !(b > 0)) return P0;
            return b * 1e5;
        }

        /// <summary>Adds the pressure to the settings dictionary where it is not one atmosphere.</summary>
        public static System.Collections.Generic.Dictionary<string, string> WithPressure(
            FlowSettings f, System.Collections.Generic.Dictionary<string, string> d)
        {
            double p = PressureOf(f);
            // "R" with the invariant culture keeps the value round-trippable and always written
            // with a '.'.
            if (!IsDefault(p)) d["pPa"] = p.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            return d;
        }

        /// <summary>A heat study of air whose pressure is not one atmosphere is refused. Null where heat
        /// is off, the medium is not air, or its pressure is the atmosphere.</summary>
        public static string HeatRefusal(FlowSettings fs, bool us)
        {
            if (fs == null || !fs.HeatOn || Medium.Base(fs.Medium) != "Air" || IsDefault(PressureOf(fs))) return null;
            return $"A heat study of air is calculated at atmospheric pressure: set the pressure to {Fmt.Sig4(Units.Out(Q.AbsPressure, P0, us))} {Units.Unit(Q.AbsPressure, us)}, or switch heat off.";
        }

        static readonly Regex WithP = new Regex(@"^(?<b>.+) \((?<t>[^,()]+) °C, (?<p>[0-9.]+) bar\)$");
    }

    public static class SoloFluidKind
    {
        /// <summary>Liquid or gas as the library holds it; a medium the library does not hold is a liquid
        /// only where it is water.</summary>
        public static bool IsLiquid(string medium)
        {
            var f = SoloLibrary.FromMedium(medium);
            return f != null ? !f.IsGas : Medium.Base(medium) == "Water";
        }
    }

    /// <summary>The fluids offered in the fluid settings.</summary>
    public static class SoloFluidList
    {
        /// <summary>The entries: <c>Air</c> and <c>Water</c> first, then the library's gases, then its
        /// liquids, each sorted by name, and last <c>Custom</c>.</summary>
        public static string[] Items => items.Value;
        /// <summary>
        /// Built on first use, so the library is read once, and later changes to it are not
        /// reflected.
        /// </summary>
        static readonly System.Lazy<string[]> items = new(() => new[] { "Air", "Water" }
            .Concat(SoloLibrary.All.Where(f => f.IsGas).Select(f => f.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            .Concat(SoloLibrary.All.Where(f => !f.IsGas).Select(f => f.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            .Append("Custom").ToArray());
        /// <summary>The index of <c>Custom</c>, the last entry.</summary>
        public static int CustomIndex => Items.Length - 1;
        /// <summary>
        /// Custom, a negative index and anything past the end all give null.
        /// </summary>
        public static string BaseAt(int i) => i < 0 || i >= CustomIndex ? null : Items[i];

        public static int IndexOf(string medium)
        {
            // A medium whose base and library name are both unknown maps to Custom.
            string b = Medium.Base(medium), i = b ?? SoloLibrary.FromMedium(medium)?.Name;
            int x = i == null ? -1 : Array.IndexOf(Items, i);
            return x < 0 ? CustomIndex : x;
        }
    }
}
