using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Calsavel;

public static class RunText
{
    // a number, optionally grouped with narrow or no-break spaces
    private const string Num = @"(?<![\w.])(-?\d[\d.\u202F\u00A0]*\d|-?\d)";
    // a US unit after its number, as the US display writes it
    private const string UsUnit = @"\s?(?:mph|ft/s|ft²|ft|lbf|psf|inH₂O|°F|CFM|psi|US gpm|lb/ft³)";
    /// <summary>
    /// Invariant culture makes '.' the decimal mark. A run like "1.2.3" that Num accepts fails
    /// here, and callers keep the text as it was.
    /// </summary>
    private static double? Parse(string s)
    {
        s = s.Replace("\u202F", "").Replace("\u00A0", "");   // drop the group separators
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : null;
    }
    private static string S3(double v) => Fmt.SigN(v, 3);

    private static string DpLead(double pa, double q, bool us)
    {
        // 500 Pa at 0.05 m³/s hands 2.007 inH₂O and 105.9 CFM to S3.
        return us ? $"Pressure drop {S3(pa / 249.0889)} inH₂O at {S3(q * 2118.880003)} CFM"
                  : $"Pressure drop {S3(pa)} Pa at {S3(q * 1000)} l/s";
    }

    private static string KvLead(double bar, double qh, bool us)
    {
        // Below 0.1 bar the value reads in pascals with bar in brackets, so 0.05 bar gives 5000 Pa
        // (0.05 bar).
        return us ? $"Pressure drop {S3(bar * 14.50377)} psi at {S3(qh * 4.402868)} US gpm"
                  : $"Pressure drop {(bar >= 0.1 ? S3(bar) + " bar" : S3(bar * 1e5) + " Pa (" + S3(bar) + " bar)")} at {S3(qh)} m³/h";
    }

    private static string FanLead(double q, double pa, bool us)
    {
        return us ? $"Fan delivers {S3(q * 2118.880003)} CFM at {S3(pa / 249.0889)} inH₂O"
                  : $"Fan delivers {S3(q * 1000)} l/s at {S3(pa)} Pa";
    }

    public static string HeatLead(JsonElement s, bool us)
    {
        string TT(double p, int dec) { return Units.Show(Q.Temperature, p, us); }
        // A temperature difference scales by 1.8 with no 32 offset, so 10 K shows as 18 °F.
        string DK(double q) { return us ? Fmt.SigN(q * 1.8, 3) + " °F" : Fmt.SigN(q, 3) + " K"; }
        if (s.ValueKind != JsonValueKind.Object || !s.TryGetProperty("heat", out var h) || h.ValueKind != JsonValueKind.Object) return null;
        if (!h.TryGetProperty("hottest", out var hot) || hot.ValueKind != JsonValueKind.Object) return null;
        if (N(hot, "T_max_c") is not double tMax) return null; // a heat block without it is nothing to report
        var label = hot.TryGetProperty("label", out var lb) && lb.ValueKind == JsonValueKind.String ? lb.GetString() : "the part";
        var warming = h.TryGetProperty("warming", out var w) && w.ValueKind == JsonValueKind.True;
        var lead = $"Hottest {TT(tMax, 1)}{(warming ? " and still rising" : "")}: {label}";
        // A limit takes the place of the rise over the inlet. With a limit of 85 and 92 at the
        // hottest point, the text reads 7 K ABOVE. "so far" is added only while warming and still
        // below.
        if (N(h, "limit_c") is double lim) return lead + $", {DK(Math.Abs(lim - tMax))} {(lim - tMax >= 0 ? "below" : "ABOVE")} your limit of {TT(lim, 0)}" + (warming && lim - tMax >= 0 ? " so far" : "");
        // T_in_c is preferred, and the ambient value is used only when it is absent.
        var tIn = N(h, "T_in_c") ?? N(h, "t_amb_c");
        return lead + (tIn is double i ? ", " + DK(tMax - i) + " above what comes in" : "");
    }

    private static double? N(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    private static string Lead(JsonElement s, string seg, bool us, bool liquid = false)
    {
        // A missing block leaves pd undefined, and N then yields null for every key below.
        var pd = s.TryGetProperty("pressure_drop", out var p) ? p : default;
        liquid = liquid || (pd.ValueKind == JsonValueKind.Object && pd.TryGetProperty("liquid", out var lq) && lq.ValueKind == JsonValueKind.True);
        if (seg.StartsWith("Fan delivers"))
        {
            // Only a single fan that is neither inside nor backwards and has both flow and rise
            // gets a rebuilt sentence.
            if (s.TryGetProperty("fans", out var fs) && fs.ValueKind == JsonValueKind.Array && fs.GetArrayLength() == 1 &&
                fs[0] is { ValueKind: JsonValueKind.Object } f && !(f.TryGetProperty("inside", out var fi) && fi.ValueKind == JsonValueKind.True)
                                                               && !(f.TryGetProperty("backwards", out var fb) && fb.ValueKind == JsonValueKind.True) &&
                N(f, "flow_m3_s") is double q && N(f, "rise_Pa") is double hp)
            {
                return FanLead(q, hp, us);
            }
            return null; //a backwards fan keeps its headline segment, which the reversal verdict routes out
        }
        if (N(pd, "total_Pa") is double paT && N(pd, "flow_m3_s") is double qT) return SoloOneNumber.DpLead(paT, qT, us, liquid || N(pd, "kv_m3_h") is not null, SoloOneNumber.DpDigits(s), SoloOneNumber.FlowDigits(s));
        // This is reached only when the total_Pa and flow_m3_s pair is incomplete.
        if (N(pd, "kv_m3_h") is double kv && N(pd, "dp_bar") is double bar && N(pd, "flow_m3_h") is double qh) return KvLead(bar, qh, us);
        if (N(pd, "total_Pa") is double pa && N(pd, "flow_m3_s") is double q2) return liquid ? KvLead(pa / 1e5, q2 * 3600, us) : DpLead(pa, q2, us);
        return null;
    }

    public static bool Liquid(params string[] folders)
    {
        // Folders are searched in order, each as given, then under results, then data. The first
        // job.json that parses with fluid.rho wins, and a density above 500 counts as liquid.
        foreach (var folder in folders)
            foreach (var leaf in new[] { "", "results", "data" }) //the conventions Load() already knows
            try
            {
                var p = Path.Combine(folder ?? "", leaf, "job.json");
                // Null or empty folders are skipped, and a file that fails to read or lacks the
                // fields is passed over for the next candidate.
                if (!string.IsNullOrEmpty(folder) && File.Exists(p))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(p));
                    var j = doc.RootElement;
                    var fluid = j.GetProperty("fluid");
                    return fluid.GetProperty("rho").GetDouble() > 500;
                }
            }
            catch { }
        return false;
    }

    public static string Headline(JsonElement s, bool us, bool liquid = false)
    {
        // Without a headline the split yields one empty segment.
        var h = s.TryGetProperty("headline", out var hd) && hd.ValueKind == JsonValueKind.String ? hd.GetString() ?? "" : "";
        // Either block marks flow through the part, which picks ft/s and inH₂O over mph and psf.
        var internalFlow = s.TryGetProperty("pressure_drop", out _) || s.TryGetProperty("still_air", out _);
        var segs = h.Split(new[] { " · " }, StringSplitOptions.None).ToList();
        var heatLead = HeatLead(s, us);
        if (heatLead != null)
        {
            //the hottest-part fact moves to the FRONT of the sentence, replacing any short hottest segment
            segs.RemoveAll(x => Regex.IsMatch(x, @"^hottest -?[\d.]+ ?°[CF]$") || x.StartsWith("Hottest "));
            // The hottest fact goes in front of the first segment that is not a status tag, so
            // those tags stay at the start. When every segment is a tag it goes last.
            var before = segs.FindIndex(x => x is not ("QUICK LOOK" or "STOPPED EARLY" or "REVERSE FLOW"));
            segs.Insert(before < 0 ? segs.Count : before, heatLead);
        }
        // The heat lead is kept as built. Pressure and fan segments are rebuilt from the numbers,
        // and when that gives null the old text goes through InUnits instead.
        for (int i = 0; i < segs.Count; i++) segs[i] = (heatLead != null && segs[i] == heatLead) ? heatLead
            : (segs[i].StartsWith("Pressure drop ") || segs[i].StartsWith("Fan delivers ") ? Lead(s, segs[i], us, liquid) : null)
              ?? InUnits(segs[i], us, internalFlow, liquid || PdLiquid(s));
        return SoloRefArea.InHeadline(string.Join(" · ", segs), s, us);
    }

    private static bool PdLiquid(JsonElement s) =>
        s.ValueKind == JsonValueKind.Object && s.TryGetProperty("pressure_drop", out var pd) && pd.ValueKind == JsonValueKind.Object &&
        pd.TryGetProperty("liquid", out var lq) && lq.ValueKind == JsonValueKind.True;

    public static string InUnits(string t, bool us, bool internalFlow, bool liquid = false)
    {
        liquid &= internalFlow; // an outside build has no pressure DROP, whatever the fluid: nowhere for the bar to legally appear
        if (string.IsNullOrEmpty(t)) return t;
        // These passes undo any earlier US display first. "US at US (metric)" and "US
        // (metric)" collapse to the bracketed metric text, then bare US values go back to metric,
        // so converting an already converted headline never stacks brackets.
        t = Regex.Replace(t, Num + UsUnit + @"\s+at\s+" + Num + UsUnit + @"\s*\(([^()]*)\)", m => m.Groups[3].Value);
        t = Regex.Replace(t, Num + @"(?:\s(?:and|to)\s|\s?–\s?)" + Num + UsUnit + @"\s*\(([^()]*)\)", m => m.Groups[3].Value);
        t = Regex.Replace(t, Num + UsUnit + @"\s*\(([^()]*)\)", m => m.Groups[2].Value);
        t = Regex.Replace(t, Num + @"\s?(inH₂O|CFM|°F|ft/s|mph|psf)(?!\s*\()", m => {
            if (Parse(m.Groups[1].Value) is not { } v) return m.Value;
            return m.Groups[2].Value switch {
                "inH₂O" => Fmt.Sig4(v * 249.0889) + " Pa",
                "psf" => Fmt.Sig4(v / 0.02088543) + " Pa",
                "CFM" => Fmt.Sig4(v / 2.118880003) + " l/s",
                "°F" => Fmt.Sig4((v - 32) / 1.8) + " °C",
                "ft/s" => Fmt.Sig4(v / 3.280839895) + " m/s",
                "mph" => Fmt.Sig4(v / 2.236936292) + " m/s",
                _ => m.Value };
        });
        if (!us) return t; // metric display: the text is back to metric units
        //a roughness length after "z0" gets feet with the metres kept in brackets
        t = Regex.Replace(t, "(?<=z0 )" + Num + @" m\b", m => Parse(m.Groups[1].Value) is { } z0 ? Fmt.Sig4(z0 * 3.280839895) + " ft (" + m.Value + ")" : m.Value);
        t = Regex.Replace(t, Num + @" mm wide\b", m => Parse(m.Groups[1].Value) is { } mmWide ? Fmt.SigN(mmWide / 25.4, 2) + " in wide" : m.Value);
        //the narrowest-passage sentence gives its location and size in inches
        if (t.Contains("narrowest passage"))
        {
            // This runs before the plain mm pass so that the coordinate triple, whose only unit is
            // the trailing mm, is converted as one.
            t = Regex.Replace(t, "around x (-?[\\d.]+), y (-?[\\d.]+), z (-?[\\d.]+) mm",
                m => Parse(m.Groups[1].Value) is { } cx && Parse(m.Groups[2].Value) is { } cy && Parse(m.Groups[3].Value) is { } cz
                    ? $"around x {Fmt.SigN(cx/25.4,3)}, y {Fmt.SigN(cy/25.4,3)}, z {Fmt.SigN(cz/25.4,3)} in" : m.Value);
            t = Regex.Replace(t, Num + @" mm\b", m => Parse(m.Groups[1].Value) is { } mmEng ? Fmt.SigN(mmEng / 25.4, 2) + " in" : m.Value);
        }
        // a range of two values sharing one unit is converted as a pair, with the metric pair kept in brackets
        t = Regex.Replace(t, Num + @"(\s(?:and|to)\s|\s?–\s?)" + Num + @"\s?(m/s|Pa|l/s|°C|℃)(?![\w/²³])", m => {
            if (Parse(m.Groups[1].Value) is not { } a || Parse(m.Groups[3].Value) is not { } b) return m.Value;
            (double k, string u) = m.Groups[4].Value switch { "°C" or "℃" => (1.8, "°F"), "m/s" => internalFlow ? (3.280839895, "ft/s") : (2.236936292, "mph"),
                                    "Pa" => liquid ? (0.00014503774389728312, "psi") : internalFlow ? (0.004014630920928231, "inH₂O") : (0.02088543, "psf"),
                                    _ => liquid ? (15.85032, "US gpm") : (2.118880003, "CFM") };
            double o = u == "°F" ? 32 : 0;
            return $"{Fmt.Sig4(a*k+o)}{m.Groups[2].Value}{Fmt.Sig4(b*k+o)} {u} ({m.Groups[1].Value}{m.Groups[2].Value}{m.Groups[3].Value}\u0001{m.Groups[4].Value})";
        });
        //a single value gets its US unit first and the metric value in brackets; one already in brackets is joined with a comma
        t = Regex.Replace(t, Num + @"\s?(m/s|Pa|l/s|°C|℃|m³/h)(?![\w/²³])", m => {
            // While the replace runs, t still holds the input string, so m.Index points into it. A
            // value alone in brackets, as in "(20 °C)", becomes "(68 °F, 20 °C)".
            var inParens = m.Index > 0 && t[m.Index-1] == '(' && m.Index + m.Length < t.Length && t[m.Index+m.Length] == ')';
            if (Parse(m.Groups[1].Value) is not { } v) return m.Value;
            string u = m.Groups[2].Value switch { "m/s" => internalFlow ? Fmt.Sig4(v*3.280839895)+" ft/s" : Fmt.Sig4(v*2.236936292)+" mph",
                "Pa" => liquid ? Fmt.Sig4(v/6894.757)+" psi" : internalFlow ? Fmt.Sig4(v/249.0889)+" inH₂O" : Fmt.Sig4(v*0.02088543)+" psf", // 6894.757 = Pa per psi
                "l/s" => liquid ? Fmt.Sig4(v*15.85032) + " US gpm" : Fmt.Sig4(v*2.118880003)+" CFM",
                "°C" or "℃" => Fmt.Sig4(v*1.8+32)+" °F",
                "m³/h" => Fmt.Sig4(v*4.402868)+" US gpm", // Kv's own unit (1 m³/h = 4.402868 US gal/min)
                _ => null };
            if (u is null) return m.Value; // defended: never a bare "(m)" for a unit without a law
            return inParens ? u + ", " + m.Value : u + " (" + m.Value + ")";
        });
        return t.Replace('\u0001', ' '); // restore every emitter space the unit passes legitimately left standing
    }
}
