using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Calsavel.CadShape;

namespace Calsavel
{
    /// <summary>Which turbulence model the study runs. "auto" picks one from the flow.</summary>
    public static class Turb
    {
        /// <summary>What a look-up says on each one.</summary>
        public const string WhichOne =
            "Automatic: Calsavel picks from the Reynolds number: laminar for slow, small flows, " +
            "k-ω SST otherwise. Keep it unless you have a reason.\n" +
            "Laminar: no turbulence model. Right for low Reynolds numbers (pipe Re below ~2 000, slow flow " +
            "round small parts). Wrong, and too optimistic, at high Re.\n" +
            "k-ω SST: the industry default for separation, wakes, ducts and wind loads. Good near walls.\n" +
            "k-ε realizable: for comparing with older reports, and for fully turbulent flow inside parts and " +
            "mixing. Weaker where the flow separates.\n" +
            "If unsure, keep Automatic. To check: run k-ω SST and k-ε on the same mesh and compare them " +
            "(Compare): if the key result moves more than its band, the flow is sensitive to the model.";

        public static readonly string[] Keys = { "auto", "laminar", "sst", "realizableKE" };
        public static readonly string[] Names = { "Automatic", "Laminar", "k-ω SST", "k-ε realizable" };

        /// <summary>
        /// Only the first space-separated word counts, so "sst anything" reads as "sst"; null, or a
        /// word not in Keys, falls back to "auto".
        /// </summary>
        public static string Key(string stored) { var k = (stored ?? "auto").Split(' ')[0]; return Keys.Contains(k) ? k : "auto"; }
        /// <summary>
        /// An unknown key has index -1, which is clamped to 0, so it shows as "Automatic" instead
        /// of throwing.
        /// </summary>
        public static string Name(string key) => Names[Math.Max(0, Array.IndexOf(Keys, key))];

        /// <summary>The kinematic viscosity the run was computed with on this thread, so this reads exactly the same number.</summary>
        [ThreadStatic]
        public static double? NuNow;
        /// <summary>
        /// A positive thread-static value wins, so the check reads the viscosity the run used; if
        /// Job.Fluid throws, the fixed default stays.
        /// </summary>
        static double Nu(Study s) { if (NuNow is double n && n > 0) return n; double v = 1.516e-5; try { v = Job.Fluid(s).Item3; } catch { } return v; }

        /// <summary>Reynolds number of the flow: speed times characteristic size over kinematic viscosity.
        /// Inside a part (internal flow) the characteristic size is the inlet's hydraulic diameter; round a
        /// part it is the part's size (external flow). Returns Re and the size it used.</summary>
        public static (double Re, double L, string Label) Reynolds(Study s)
        {
            // External flow takes Vb0 when WindKind is "en" and WindSpeed otherwise; internal flow
            // always takes InletVelocity.
            double nu = Nu(s), v = s.Type == FlowType.ExternalAuto && s.Flow.WindKind == "en" ? s.Flow.Vb0 : s.Type == FlowType.ExternalAuto ? s.Flow.WindSpeed : s.InletVelocity;
            double L;
            string label;
            if (s.Type == FlowType.Internal)
            {
                var f = s.Inlets.FirstOrDefault();
                // No inlet, or an inlet with zero area, gives L = 0 and so Re = 0, which callers
                // read as "unknown".
                L = f != null && f.AreaM2 > 0 ? Geometry.HydraulicD(s, f) : 0;
                label = "the inlet's hydraulic diameter";
            }
            else
            {
                // The size is the smallest side over all solids' boxes, in metres; a box of 40 ×
                // 10 × 5 cm gives L = 0.05 m.
                L = double.MaxValue;
                label = "size of the part";
                foreach (var sb in s.Solids)
                    try
                    {
                        var b = sb.RangeBox;
                        foreach (var dim in new[] { b.MaxPoint.X - b.MinPoint.X, b.MaxPoint.Y - b.MinPoint.Y, b.MaxPoint.Z - b.MinPoint.Z })
                            if (dim > 1e-6) L = Math.Min(L, dim / 100.0);     // cm→m
                    }
                    catch { }
                // No solids, or every RangeBox throwing, leaves L at 0 rather than MaxValue.
                if (L == double.MaxValue) L = 0;
            }
            // Abs keeps Re positive whatever the sign of the speed. For example, 2 m/s over 0.05 m
            // with ν = 1.5e-5 gives Re ≈ 6 667.
            return (Math.Abs(v) * L / nu, L, label);
        }

        /// <summary>The slowest and the fastest Reynolds number over the inlets of an internal study
        /// (both equal the flow's for a study with one inlet, and for an external one, which has no inlets).</summary>
        public static (double Slowest, double Fastest) InletRange(Study s)
        {
            if (s.Type != FlowType.Internal) { var r = Reynolds(s).Re; return (r, r); }
            double nu = Nu(s);
            // An inlet without its own positive Speed uses the study's InletVelocity. Zero-area
            // inlets and zero results are left out.
            var all = s.Inlets.Where(p => p.AreaM2 > 0)
                .Select(p => Math.Abs(p.Speed > 0 ? p.Speed : s.InletVelocity) * Geometry.HydraulicD(s, p) / nu)
                .Where(x => x > 0).ToList();
            // If no inlet gives a usable Re, this uses the single study-wide value.
            if (all.Count == 0) { var r = Reynolds(s).Re; return (r, r); }
            return (all.Min(), all.Max());
        }

        static string ReText(Study s, double re)
        {
            var (slow, fast) = InletRange(s);
            // A range is shown only when the spread passes 5 %: inlets at 2 000 and 2 080 show one
            // number.
            return s.Type == FlowType.Internal && fast > slow * 1.05
                ? $"Re ≈ {Fmt(slow)} – {Fmt(fast)} (inlets)"
                : $"Re ≈ {Fmt(re)}";
        }

        /// <summary>Which model this flow calls for, and the reading of the number behind it.</summary>
        public static (string Key, string Reason, bool Doubtful) Suggest(Study s)
        {
            var o = SuggestByFlow(s);
            // Heat conduction overrides a laminar suggestion; the reason keeps the original
            // reading and Doubtful flag.
            if (o.Key == "laminar" && ConductsHeat(s))
                return ("sst", o.Reason + ", solved with k-ω SST: bodies that conduct heat are solved with a turbulence model", o.Doubtful);
            return o;
        }

        static (string Key, string Reason, bool Doubtful) SuggestByFlow(Study s)
        {
            // Stationary air around a part with a hot surface: the flow is Rayleigh convection, not windtunnel
            // Reynolds; the Ra decides between laminar and turbulent.
            if (StillAir.Is(s))
            {
                var ra = StillAir.Estimate(s, -1);
                // Only a positive Rayleigh number decides; otherwise the choice falls through to
                // the Reynolds rules.
                if (ra is { Rayleigh: > 0 })
                {
                    string basis = StillAir.RaText(ra.Rayleigh) + " (natural convection, the part " + Calsavel.Fmt.F(ra.HeightM, "0.###") + " m high";
                    return ra.Rayleigh < 1e9
                        ? ("laminar", basis + "): laminar flow", false)
                        : ("sst", basis + "): turbulent", false);
                }
            }
            var (re, len, labelText) = Reynolds(s);
            // Inside a part the fastest inlet decides, so the model holds where the flow is most
            // turbulent.
            if (s.Type == FlowType.Internal) { var (_, fast) = InletRange(s); if (fast > 0) re = fast; }
            double lam = s.Type == FlowType.Internal ? 2300 : 1000;   // below this: laminar
            double trbElse = s.Type == FlowType.Internal ? 4000 : 5000; // above this: clearly turbulent
            string reText = re > 0 ? ReText(s, re) : "Re unknown (no velocity or size yet)";
            // With Re unknown the suggestion is SST, and it is not flagged doubtful.
            if (re <= 0) return ("sst", reText, false);
            if (re < lam) return ("laminar", $"{reText} ({labelText} {Calsavel.Fmt.F(len, "0.###")} m): laminar flow", false);
            // Only the band between lam and trbElse sets Doubtful.
            if (re < trbElse) return ("sst", $"{reText}: transitional, results less certain", true);
            // The suffix appears when the slowest inlet alone would count as laminar.
            return ("sst", $"{reText}: turbulent" + (s.Type == FlowType.Internal && InletRange(s).Slowest < lam ? " in the fastest inlet" : ""), false);
        }

        /// <summary>The model the study actually runs: an explicit choice, or the suggestion when "auto".</summary>
        public static string Resolve(string stored, Study s)
        {
            var k = Key(stored);
            // An explicit choice other than SST is forced to SST when heat conducts; Replaced must
            // follow the same rule so the note matches what runs.
            return k == "auto" ? Suggest(s).Key : k != "sst" && ConductsHeat(s) ? "sst" : k;
        }

        /// <summary>The flow solves heat: the study has heat on, conduction in it,
        /// and a solid for the heat to flow through.</summary>
        /// <remarks>The laminar model is dropped when this holds; Replaced returns the line to say so.</remarks>
        public static bool ConductsHeat(Study s) => (s.Flow?.HeatOn ?? false) && s.Flow.Conduction && s.Solids.Count > 0;

        /// <summary>A one-line note when the chosen model is forced off, else null.</summary>
        public static string Replaced(string key, bool conducts) =>
            conducts && key != "auto" && key != "sst"
                ? Name(key) + " is not used here: with bodies that conduct heat the flow is calculated with k-ω SST."
                : null;

        /// <summary>Trouble when the chosen model fits the real flow worse than Automatic would, else null.</summary>
        public static string Contradiction(string key, Study s)
        {
            var (re, _, _) = Reynolds(s);
            bool internalFlow = s.Type == FlowType.Internal;
            if (internalFlow) { var (_, fast) = InletRange(s); if (fast > 0) re = fast; }   // the model has to hold where the flow is fastest
            if (re <= 0) return null;
            // This limit equals the "clearly turbulent" threshold in SuggestByFlow.
            if (key == "laminar" && re > (internalFlow ? 4000 : 5000)) return "Laminar at Re ≈ " + Fmt(re) + (internalFlow ? " (the fastest inlet)" : "") + ": the real flow is turbulent there, so forces and pressure drop will be wrong. Automatic is safer.";
            // This limit sits below the laminar threshold, so between the two no warning fires.
            // For example, internal SST at Re 1 500 passes silently.
            if ((key == "sst" || key == "realizableKE") && re < (internalFlow ? 1000 : 300)) return "A turbulence model at Re ≈ " + Fmt(re) + ": the flow is laminar here; the model adds turbulence that isn't there. Laminar (or Automatic) is safer.";
            return null;
        }

        /// <summary>The longest side of the box round all solids, in metres; 0 without solids.</summary>
        public static double PartSpan(Study s)
        {
            // The seeds stay untouched when there are no solids; the mx > mn test then skips every
            // axis and span stays 0.
            var mn = new[] {double.MaxValue, double.MaxValue, double.MaxValue};
            var mx = new[] {double.MinValue, double.MinValue, double.MinValue};
            foreach (var sb in s.Solids)
                try { var b = sb.RangeBox; mn[0] = Math.Min(mn[0], b.MinPoint.X); mn[1] = Math.Min(mn[1], b.MinPoint.Y); mn[2] = Math.Min(mn[2], b.MinPoint.Z); mx[0] = Math.Max(mx[0], b.MaxPoint.X); mx[1] = Math.Max(mx[1], b.MaxPoint.Y); mx[2] = Math.Max(mx[2], b.MaxPoint.Z); }
                catch { }
            double span = 0;
            // The span is the longest side in metres, unlike the smallest side that Reynolds uses.
            for (int i = 0; i < 3; i++) if (mx[i] > mn[i]) span = Math.Max(span, (mx[i] - mn[i]) / 100.0);
            return span;
        }

        /// <summary>Inlet turbulence intensity and length scale a new study starts with: air approaching a part at 1 %, pipe
        /// flow at 5 %; the length scale is 7 % of the part's size (of the inlet's hydraulic diameter inside a part), or of a
        /// unit length (0.1 m) when there is none yet, so the field never divides by zero.</summary>
        public static (double Velocity, double Length, string Reason) InletDefault(Study s)
        {
            double span = Reynolds(s).L;
            double i = s.Type == FlowType.Internal ? 0.05 : 0.01;
            // Outside a part the length scale comes from the longest side, not from the Reynolds
            // size.
            if (s.Type != FlowType.Internal) span = PartSpan(s);
            // A 0.5 m part gives 0.035 m. No size gives 0.007 m, and 0.0001 m is the floor.
            double l = Math.Max(0.0001, 0.07 * (span > 0 ? span : 0.1));
            return (i, l, s.Type == FlowType.Internal ? "fully developed duct flow" : "free-stream air");
        }

        /// <summary>A number readable in a book: 2,300 below 10 000, then 1.2·10⁴ and so on.</summary>
        public static string Fmt(double re)
        {
            // Below 10 000, including zero and negatives, the number is rounded and grouped.
            if (re < 1e4) return Calsavel.Fmt.F(Math.Round(re), "#,0");
            int e = (int)Math.Floor(Math.Log10(re));
            double m = re / Math.Pow(10, e);
            // A mantissa that would round to 10 moves up a power: 99 960 shows as 1·10⁵, not
            // 10·10⁴.
            if (Math.Round(m, 1) >= 10) { m = 1; e++; }
            // The exponent is at least 4 here, so every character is a digit.
            string sup = string.Concat(e.ToString().Select(c => "⁰¹²³⁴⁵⁶⁷⁸⁹"[c - '0']));
            return m.ToString("0.#", CultureInfo.InvariantCulture) + "·10" + sup;
        }

        /// <summary>What a model means in practice, for the field's small print.</summary>
        public static string Meaning(string key) => key switch
        {
            "auto" => "Calsavel picks from the Reynolds number of the fastest inlet: laminar below ~2 300 inside a part, k-ω SST above (2 300–4 000 is transitional: less certain, said so).",
            "laminar" => "No turbulence model: slow flow, small channels, thick fluids (oils). Only when Re stays below ~2 000 everywhere.",
            "sst" => "The engineering default: pressure drop, drag, separation behind bends and edges" + (Edition.Heat ? ", heat transfer at walls" : "") + ". Uses the thin wall layers.",
            "realizableKE" => "Robust for jets, mixing and large rooms (ventilation) where the walls matter less. Less accurate where flow separates from smooth walls.",
            _ => ""
        };
    }

    internal static class Update
    {
        static string Url => SoloUpdate.Url;
        static string Cache => SoloPaths.Under("update.json");

        /// <summary>The last version this machine was told about, read from the cache; null not yet.</summary>
        public static Info Last
        {
            // A missing or unreadable cache reads as null.
            get { try { return JsonSerializer.Deserialize<Info>(File.ReadAllText(Cache)); } catch { return null; } }
        }

        /// <summary>The newer version, or null when the last check found this one current.</summary>
        public static Info Available
        {
            // An unparsable version on either side counts as not newer, so it is never offered.
            get { var i = Last; return i?.version != null && Newer(i.version, AddInServer.Ver) ? i : null; }
        }

        /// <summary>True when the last check found a version below the minimum.</summary>
        public static bool Required
        {
            get { var i = Last; return i?.min_version != null && Newer(i.min_version, AddInServer.Ver); }
        }

        public static bool Newer(string a, string b)
        {
            // A failed parse leaves null, which makes Newer false.
            Version.TryParse(a ?? "", out var va);
            Version.TryParse(b ?? "", out var vb);
            return va != null && vb != null && va > vb;
        }

        /// <summary>
        /// Kept so callers can await the running check.
        /// </summary>
        public static Task LastCheck = Task.CompletedTask;
        /// <summary>Why the last check failed; null when it did not.</summary>
        public static string? LastError;

        /// <summary>Reads the update file at most once every 20 hours, on its own thread.</summary>
        public static void CheckInBackground()
        {
            var i = Last;
            // An unparsable or missing timestamp lets the check run again.
            if (i != null && DateTime.TryParse(i.checked_utc, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var ago)
                && (DateTime.UtcNow - ago).TotalHours < 20) return;
            // Any failure inside is only logged; the cache keeps its last good contents.
            LastCheck = Task.Run(async () =>
            {
                try
                {
                    using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("Calsavel/" + AddInServer.Ver);
                    var fresh = JsonSerializer.Deserialize<Info>(await SoloUpdate.Read(http, Url));
                    // The cache is written only for a reply that has a version and a URL under the
                    // fixed download prefix.
                    if (fresh?.version == null || fresh.url == null || !fresh.url.StartsWith("https://downloads.calsavel.example/", StringComparison.OrdinalIgnoreCase)) return;
                    // The "u" format is what the 20-hour test reads back with AdjustToUniversal.
                    fresh.checked_utc = DateTime.UtcNow.ToString("u");
                    Directory.CreateDirectory(Path.GetDirectoryName(Cache)!);
                    Disk.WriteAllText(Cache, JsonSerializer.Serialize(fresh));
                    Log.Write("update check: latest " + fresh.version + (fresh.min_version != null ? ", minimum " + fresh.min_version : ""));
                }
                catch (Exception e) { LastError = e.Message; Log.Write("update check: " + e.Message); }
            });
        }

        /// <summary>Downloads, unpacks and starts the installer, then asks the user to close the app;
        /// the installer continues by itself.</summary>
        public static async void Install(Info i, System.Windows.Forms.IWin32Window owner)
        {
            if (i == null) return;
            // When SoloUpdate.Install returns true, this download path does not run.
            if (SoloUpdate.Install(i, owner)) return;
            // Each version gets its own temp folder.
            string dir = Path.Combine(Path.GetTempPath(), "Calsavel-update-" + i.version);
            try
            {
                Directory.CreateDirectory(dir);
                string zip = Path.Combine(dir, Path.GetFileName(new Uri(i.url).LocalPath));
                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                {
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("Calsavel/" + AddInServer.Ver);
                    File.WriteAllBytes(zip, await SoloUpdate.Download(http, i));
                }
                string ex = Path.Combine(dir, "x");
                // ExtractToDirectory throws when files already exist, so a leftover extraction is
                // removed first.
                if (Directory.Exists(ex)) Directory.Delete(ex, true);
                System.IO.Compression.ZipFile.ExtractToDirectory(zip, ex);
                // Only the first matching setup file is used.
                string setup = Directory.GetFiles(ex, "Calsavel-CFD-Setup*.exe").FirstOrDefault();
                if (setup == null) throw new Exception("the download holds no setup file");
                // The signature is checked before anything is started.
                if (!SignedByZalvavik(setup)) throw new Exception("the setup file is not signed by Zalvavik AG, so it was not started");
                SoloLaunch.Start(new System.Diagnostics.ProcessStartInfo(setup, "-Yes") { UseShellExecute = true, WorkingDirectory = ex });
                Log.Write("update: started " + Path.GetFileName(setup));
                string running = "";
                // If listing running jobs throws, the notice simply leaves out that sentence.
                try { var busy = Job.RunningHere(); if (busy.Count > 0) running = " A simulation is still running on this PC (" + RunWindow.Pretty(busy[0]) + "): the update waits until it and any others in the queue have finished, so they keep their results, and then continues by itself."; } catch { }
                Ui.Notice("update", $"Calsavel CFD {i.version} is ready to install. Close Calsavel CFD: the update continues by itself and takes about a minute." + running + " Your engine, studies and results stay.", true, owner);
            }
            catch (Exception e)
            {
                Log.Write("update: " + e.Message);
                Ui.Notice("update", "The update could not be installed here: " + e.Message + ". Download it from calsavel.example instead.", true, owner);
            }
        }

        // An update is a program that then runs with this machine's rights: it is started only when its
        // publisher signature says Zalvavik AG, not merely for having arrived over https.
        static bool SignedByZalvavik(string file)
        {
            try
            {
                // PowerShell is taken from the system folder rather than found through PATH.
                var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"),
                    @"-NoProfile -NonInteractive -Command ""$s = Get-AuthenticodeSignature -LiteralPath $env:LAM_FILE; if ($s.Status -eq 'Valid' -and $s.SignerCertificate.Subject -match '(^|, )O=Zalvavik AG(,|$)') { 'ok' }""")
                { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                // The path goes in through an environment variable, not the command text, so
                // quotes or $ in it cannot change the script.
                psi.Environment["LAM_FILE"] = file;
                using var p = SoloLaunch.Start(psi);
                // Output is read to the end before waiting, so a full pipe cannot stall the child.
                string outp = p.StandardOutput.ReadToEnd();
                p.WaitForExit(30000);
                // Only an exact "ok" passes; any exception counts as unsigned.
                return outp.Trim() == "ok";
            }
            catch { return false; }
        }

        /// <summary>
        /// The lower-case property names are the JSON keys. checked_utc is set locally, not taken
        /// from the server.
        /// </summary>
        public sealed class Info
        {
            public string version { get; set; }
            public string url { get; set; }
            public string min_version { get; set; }
            public string notes { get; set; }
            public string checked_utc { get; set; }
            public string sha256 { get; set; }
            public long? size { get; set; }
        }
    }
}
