using System.Globalization;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// The quantities the display-unit layer converts. Values are kept in SI underneath;
/// the dialogs show them metric or US customary.
/// </summary>
public enum Q
{
    Speed,
    /// <summary>Wind speed, shown in mph in US units.</summary>
    WindSpeed,
    FlowRate,
    Pressure,
    /// <summary>A wind pressure, shown in pounds-force per square foot (psf) in US units.</summary>
    WindPressure,
    LiquidPressure,
    // Absolute pressure: bar in metric, psi in US units.
    AbsPressure,
    Force,
    // Small lengths: millimetres / inches.
    SmallLength,
    Density,
    KinViscosity,
    Temperature,
    Length,
}

/// <summary>
/// The display-unit layer: values are SI underneath; Mode (a user setting) picks metric, US
/// customary, or follows the loaded part's own unit.
/// </summary>
public static class Units
{
    /// <summary>A part's own length unit, or null.</summary>
    public static string? PartLength(PartDocument? doc) => PartLength(doc?.Part);

    /// <summary>Whether values are shown in US customary units for this document.</summary>
    public static bool US(PartDocument? doc) => US(doc?.Part);
    /// <summary>Why Units shows what it shows, for the status strip ("Units: …").</summary>
    public static string Why(PartDocument? doc) => Why(doc?.Part);

    /// <summary>The user's setting: "si", "us" or "follow" (the part's own unit decides).</summary>
    public static string Mode
    {
        // Any other stored value, including null, reads as "follow". The settings are loaded again
        // on every access.
        get { string m = UserSettings.Load().Units; return m is "si" or "us" ? m : "follow"; }
    }

    /// <summary>As PartDocument's, for any part model.</summary>
    public static string? PartLength(IPartModel? doc) => doc?.FileUnit;
    public static bool US(IPartModel? doc)
    {
        switch (Mode)
        {
            case "us": return true;
            case "si": return false;
        }
        // In follow mode with no part loaded, values are shown in metric.
        if (doc is null) return false;
        return doc.IsUs;
    }
    public static string Why(IPartModel? doc)
    {
        string how = US(doc) ? "US customary" : "Metric (SI)";
        // In follow mode a part with no file unit shows "?".
        return Mode != "follow" ? $"Units: {how} (Settings)"
                                : $"Units: {how} (from the part: {PartLength(doc) ?? "?"}; Settings can fix them)";
    }

    /// <summary>
    /// US display = SI × mul + off. The si token is only the label: Out still converts AbsPressure
    /// to bar and SmallLength to mm for metric. A value outside the enum gets factor 1, no offset
    /// and empty tokens.
    /// </summary>
    private static (double mul, double off, string si, string us) Def(Q q) => q switch
    {
        Q.Speed      => (3.280839895,      0, "m/s",   "ft/s"),
        Q.WindSpeed  => (2.236936292,      0, "m/s",   "mph"),
        Q.FlowRate   => (2118.880003,      0, "m³/s",  "CFM"),
        Q.Pressure   => (0.004014630920928231, 0, "Pa",   "inH₂O"),     // 1 inH₂O = 249.08891 Pa
        Q.WindPressure => (0.02088543,     0, "Pa",   "psf"),     // 1 psf = 47.8802589 Pa
        Q.LiquidPressure => (0.00014503774389728312, 0, "Pa", "psi"),  // 1 psi = 6894.757 Pa
        // Pa to psi in US units; metric shows bar (see Out).
        Q.AbsPressure    => (0.00014503774389728312, 0, "bar", "psi"),
        Q.Force      => (0.2248089431,     0, "N",     "lbf"),   // 1 lbf = 4.4482216152605 N
        Q.Length     => (3.280839895,      0, "m",     "ft"),    // 1/0.3048 m
        Q.SmallLength => (39.37007874,     0, "mm",    "in"),   // 1/0.0254 m; metric shows mm (see Out)
        Q.Density    => (0.06242796,       0, "kg/m³", "lb/ft³"), // sea level is 1.225 kg/m³
        Q.KinViscosity => (10.76391042,    0, "m²/s",  "ft²/s"),  // 1/0.09290304
        // °F = °C × 1.8 + 32
        Q.Temperature => (1.8,                32, "°C", "°F"),
        _            => (1, 0, "", ""),
    };

    /// <summary>The unit token a quantity is shown in, for the current system.</summary>
    public static string Unit(Q q, bool us) => us ? Def(q).us : Def(q).si;

    /// <summary>SI value to a display value.</summary>
    public static double Out(Q q, double si, bool us)
    {
        // US: multiply by the quantity's factor, then shift by its offset.
        if (us)
        {
            var d = Def(q);
            // Temperature: 20 °C gives 20 × 1.8 + 32 = 68 °F.
            return si * d.mul + d.off;
        }
        switch (q)
        {
            // 1 bar = 100,000 Pa
            case Q.AbsPressure: return si / 100000.0;
            // small lengths: metric is mm, not metres
            case Q.SmallLength: return si * 1000.0;
            // Every other metric quantity is shown as it is stored.
            default:            return si;
        }
    }

    /// <summary>Display value back to SI: what every dialog feeds its engine.</summary>
    public static double In(Q q, double shown, bool us)
    {
        if (us)
        {
            var d = Def(q);
            // This is the inverse of Out, with the offset taken off before dividing: 68 °F gives
            // (68 − 32) / 1.8 = 20 °C.
            return (shown - d.off) / d.mul;
        }
        switch (q)
        {
            // These mirror the metric cases in Out; change the two together or values will drift
            // on each round trip.
            case Q.AbsPressure: return shown * 100000.0;
            case Q.SmallLength: return shown / 1000.0;
            default:            return shown;
        }
    }

    /// <summary>Full display: formatted value + unit ("1.234 m/s").</summary>
    public static string Show(Q q, double si, bool us)
    {
        // A very small force shows in a smaller unit.
        if (q == Q.Force && si != 0 && Math.Abs(si) < 0.001) return SmallForce(si, us);
        // Zero is left out, so it shows as "0 N" and not in a smaller unit.
        return Fmt.Sig4(Out(q, si, us)) + " " + Unit(q, us);
    }

    // Metric: mN, µN or nN; US: lbf with a power of ten.
    private static string SmallForce(double si, bool us)
    {
        // 2.5e-5 N is below 1e-3 but not below 1e-6, so it shows as "25 µN". nN takes anything
        // smaller.
        if (!us)
            foreach (var (u, pf) in new[] { ("mN", 1e-3), ("µN", 1e-6), ("nN", 1e-9) })
                if (Math.Abs(si) >= pf || u == "nN")
                    return Fmt.Sig4(si / pf) + " " + u;
        double v = Out(Q.Force, si, true);
        // v is never zero here, since si is not. 2.5e-5 N gives v ≈ 5.62e-6 lbf and e = −6.
        int e = (int)Math.Floor(Math.Log10(Math.Abs(v)));
        return Fmt.Sig4(v / Math.Pow(10, e)) + " × 10" + Sup(e) + " lbf";
    }
    /// <summary>
    /// Every character of the exponent, including '-', is mapped to its superscript: −6 becomes
    /// "⁻⁶". The invariant culture makes the minus an ASCII '-'.
    /// </summary>
    private static string Sup(int e) => new(e.ToString(CultureInfo.InvariantCulture)
        .Select(c => "⁻⁰¹²³⁴⁵⁶⁷⁸⁹"["-0123456789".IndexOf(c)]).ToArray());

    /// <summary>Three significant figures (values from 1000 up in full, grouped), with the unit.</summary>
    public static string Show3(Q q, double si, bool us)
    {
        double v = Out(q, si, us);
        // Rounds through G3 text: 0.012345 becomes 0.0123. Values from 1000 up are kept in full
        // and rounded only by N0.
        double r = Math.Abs(v) >= 1000 ? v : double.Parse(v.ToString("G3", Fmt.Num), Fmt.Num);
        // −0 compares equal to 0, so this replaces it with +0, which prints without a minus sign.
        if (r == 0) r = 0; // -0
        return (Math.Abs(r) >= 1000 ? r.ToString("N0", Fmt.Num) : r.ToString(Fmt.Num)) + " " + Unit(q, us);
    }

    /// <summary>The value in the current system, with the metric one in brackets after a US one.</summary>
    public static string Both(Q q, double si, bool us)
        => us ? Show(q, si, true) + " (" + Show(q, si, false) + ")" : Show(q, si, false);

    /// <summary>The display value for an edit box, four significant figures, no unit.</summary>
    public static string Box(Q q, double si, bool us) => Out(q, si, us).ToString("G4", Fmt.Num);

    /// <summary>The factor from Pa and the unit a pressure drop is shown in: metric Pa (bar for a
    /// liquid from 10,000 Pa), US inH₂O for air and psi for a liquid.</summary>
    public static (double mul, string unit) DpUnit(double pa, bool us, bool liquid)
    {
        // Only a liquid switches to bar, at |pa| ≥ 10,000: 25,000 Pa shows as 0.25 bar. Air stays
        // in Pa at any size.
        if (!us) return liquid && Math.Abs(pa) >= 10000 ? (1e-5, "bar") : (1.0, "Pa");
        // These are the factors in Def for LiquidPressure and Pressure; keep them in step.
        return liquid ? (0.00014503774389728312, "psi") : (0.004014630920928231, "inH₂O");
    }

    /// <summary>A pressure drop in the unit DpUnit picks.</summary>
    public static string ShowDp(double pa, bool us, bool liquid)
    {
        var (mul, unit) = DpUnit(pa, us, liquid);
        return Fmt.Sig4(pa * mul) + " " + unit;
    }

    /// <summary>The factor from m³/s and the unit a flow rate is shown in.</summary>
    public static (double mul, string unit) FlowUnit(bool us, bool liquid)
    {
        // 0.001 m³/s shows as 3.6 m³/h for a liquid, or 1 l/s otherwise.
        if (!us) return liquid ? (3600.0, "m³/h") : (1000.0, "l/s");
        return liquid ? (15850.32, "US gpm") : (2118.880003, "CFM");
    }

    /// <summary>The pressure quantity for a study: Pressure for an internal flow, WindPressure otherwise.</summary>
    public static Q PressureOf(Study? st) => st is not null && st.Type == FlowType.Internal ? Q.Pressure : Q.WindPressure;
}
