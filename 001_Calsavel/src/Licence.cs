/*
 * Keeps this PC's licence in a small JSON file holding a licence key, a signed token and an
 * optional service address, and Load reads that file afresh on every query. Read checks the
 * token's ECDSA signature against a built-in public key before any field is used. Now turns the
 * verified token into a State that the status line, the AI gate, the run gate and the licence
 * window all consult. Calls to the licence service go through Post, and Keep stores a returned
 * token only after it verifies. A daily timer and the window's check button both call Check, which
 * drops the token when the service refuses the key.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json;

namespace Calsavel;

/// <summary>
/// All members are static, so the licence file is the only state that outlasts the process; the
/// static fields hold only the daily timer, a run id and a few process-wide values.
/// </summary>
public static class Licence
{
    public const bool TestBuild = false;
    public const bool Beta = false;
    public const string BetaWord = "";
    public const int TrialRuns = 10;
    public const string BetaEndDay = "31 Dec 2026";
    /// <summary>
    /// Dollar cost of one AI study, used to turn the dollars left into a count of studies: 1.10 USD
    /// left divided by 0.25 floors to 4 studies.
    /// </summary>
    public const double AiStudyUsd = 0.25;

    static bool heatOn;
    static DateTime heatAt = DateTime.MinValue;
    /// <summary>
    /// Set once by CheckInBackground; a second call sees it non-null and does not start a second
    /// timer, and the reference keeps the timer from being collected.
    /// </summary>
    static System.Threading.Timer? daily;
    static string? SpentRunId;

    /// <summary>
    /// Shape of the licence file; with the serializer's default naming, the JSON keys are exactly
    /// key, token and api.
    /// </summary>
    sealed class Stored { public string? key { get; set; } public string? token { get; set; } public string? api { get; set; } }

    /// <summary>
    /// Two base64 SubjectPublicKeyInfo public keys; Spki passes one of them to Read, chosen by
    /// SoloLicence.Key together with whether the service address is loopback.
    /// </summary>
    const string DevSpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUHBYMh3icZqqFOKq3uMmTrYge17eToucO5nky8rybM4L0ME3WVMwk07IwN68r39VKrHHl/nn6gKcoGMQXvCB7A==";
    const string ProdSpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE87hh45XLFNU8G4oFRqOjzX4n1SCEHO8CkJkzu2xa1FRfdcuBYJe2S307X9LVyaGepqaYQjNiiy/hBXKCLf03Sw==";
    static string? Spki => SoloLicence.Key(DevSpki, ProdSpki, LocalApi);
    /// <summary>
    /// An address that does not parse as a URI counts as not local instead of throwing; Api is
    /// resolved, and the file read, on every call.
    /// </summary>
    static bool LocalApi { get { try { return new Uri(Api).IsLoopback; } catch { return false; } } }
    public const string DefaultApi = "https://api.calsavel.example";
    public const string BuyUrl = "https://calsavel.example/pricing";

    /// <summary>Now, or 'CALSAVEL_TEST_NOW' so the maker can step a quote's date forward.</summary>
    static DateTime Clock { get { var t = DateTime.Now; return DateTime.TryParse(Environment.GetEnvironmentVariable("CALSAVEL_TEST_NOW"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var d) && d > t ? d : t; } }

    /// <summary>
    /// Both are fixed at false, so every beta branch below reduces to its non-beta path.
    /// </summary>
    public static bool BetaActive => false;
    public static bool BetaOver => false;

    public static readonly DateTime BetaEnds = new(2027, 1, 1, 0, 0, 0, DateTimeKind.Local);
    /// <summary>
    /// Counts the days to BetaEnds against Clock, so the test override of the current time can move
    /// it; it also requires BetaActive.
    /// </summary>
    public static bool BetaEndingSoon => BetaActive && (BetaEnds - Clock).TotalDays <= 14;
    /// <summary>
    /// Fixed at false, so the early returns guarded by Dev do not fire.
    /// </summary>
    static bool Dev => false;
    /// <summary>
    /// An environment override points every Load and Save at another file; a blank or whitespace
    /// value falls back to SoloLicenceFile.FilePath.
    /// </summary>
    static string FilePath { get { var t = Environment.GetEnvironmentVariable("CALSAVEL_TEST_LICENCE"); return string.IsNullOrWhiteSpace(t) ? SoloLicenceFile.FilePath : t; } }

    /// <summary>
    /// A missing, unreadable or malformed file, or one holding JSON null, gives an empty Stored, so
    /// callers see no key and no token instead of an exception.
    /// </summary>
    static Stored Load() { try { return JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath)) ?? new(); } catch { return new(); } }
    /// <summary>
    /// Creates the folder first, since this may be the first file written there; failures are
    /// logged and not thrown, so callers carry on as if the save had happened.
    /// </summary>
    static void Save(Stored s) { heatAt = DateTime.MinValue; try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); Disk.WriteAllText(FilePath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true })); } catch (Exception e) { Log.Write("licence save: " + e.Message); } }

    /// <summary>
    /// Resolved by SoloLicence.Api from the CALSAVEL_API environment variable and the api stored in
    /// the file; Post puts it in front of every request path.
    /// </summary>
    public static string Api => SoloLicence.Api(Environment.GetEnvironmentVariable("CALSAVEL_API"), Load().api);

    /// <summary>A SHA-256 of this PC's MachineGuid (or its name when that cannot be read), so the licence can tell one PC from another.</summary>
    public static string Machine
    {
        // The value is recomputed on each read and compared with the token's machine field in Now,
        // so it must stay stable across runs on the same PC.
        get
        {
            string? guid = null;
            // The 64-bit registry view gives a 32-bit process the same key as a 64-bit one; any
            // failure, or a missing value, leaves guid null.
            try { using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"); guid = k?.GetValue("MachineGuid") as string; } catch { }
            string src = guid ?? Environment.MachineName;
            // A fixed prefix goes in front of the source before hashing; the 64-character hex
            // digest is cut to its first 24 characters (12 bytes) and lowercased.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("calsavel:" + src))).Substring(0, 24).ToLowerInvariant();
        }
    }

    /// <summary>
    /// Turns base64url into standard base64: '-' and '_' become '+' and '/', then '=' pads the text
    /// to a multiple of four, so a 6-character segment gains two '='.
    /// </summary>
    static byte[] B64U(string s) { s = s.Replace('-', '+').Replace('_', '/'); while (s.Length % 4 != 0) s += '='; return Convert.FromBase64String(s); }
    /// <summary>
    /// Reads a string property as a date, parsed with invariant culture and kept in UTC; a
    /// non-object element, a missing key, a non-string value or unparseable text gives null.
    /// </summary>
    static DateTime? D(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String && DateTime.TryParse(v.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
    /// <summary>
    /// Same guards as D; a property that is present but not a string reads as null, not as its
    /// text.
    /// </summary>
    static string? S(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Read fills these fields from the verified payload; anything missing stays null, except
    /// Seats, which defaults to 1, and Issued and CheckBy, which default to DateTime.MinValue.
    /// </summary>
    public sealed class Token
    {
        public string? Status, Plan, Email, Key, Machine, AccountUrl;
        public int Seats;
        public DateTime? Renews, Ends;
        public DateTime Issued, CheckBy;
        /// <summary>Of a trial: the runs and the free AI dollars it has left.</summary>
        public int? RunsLeft;
        /// <summary>
        /// Read can set this from three places, ai_credit.left_usd, then trial.ai_left_usd, then
        /// ai.left_usd, so the last one present wins.
        /// </summary>
        public double? AiLeftUsd;
        public double? AiMonthUsd;
        public string? Tier;
        public string[] Features = [];
        public string[]? Full;
        public DateTime? FirstMonthEnds;
        public DateTime? CreditUntil;
        public double? CreditShare;
        public bool CreditNone;
        public bool Trial => Status == "trial";
        /// <summary>
        /// A feature matches an entry of Features, ignoring case, or any substring of Plan, so a
        /// plan named "Pro Heat" makes Has("heat") true even when Features is empty.
        /// </summary>
        public bool Has(string feature) => Features.Any(f => string.Equals(f, feature, StringComparison.OrdinalIgnoreCase)) || (Plan ?? "").IndexOf(feature, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>The licence on this PC as it is right now.</summary>
    public static Token? Current => Read(Load().token);

    /// <summary>
    /// Returns null rather than throwing on any malformed or unverified token; every exception
    /// lands in the catch below, is logged, and gives null.
    /// </summary>
    public static Token? Read(string? token)
    {
        try
        {
            // A token is payload.signature, both base64url; without a dot there is nothing to
            // verify.
            if (string.IsNullOrWhiteSpace(token) || !token.Contains('.')) return null;
            var parts = token.Split('.');
            // Only the first two segments are used; any further segments are ignored.
            var payload = B64U(parts[0]); var sig = B64U(parts[1]);
            // A key that does not import, or base64 that does not decode, throws into the catch
            // and yields null.
            using var ec = ECDsa.Create(); ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Spki!), out _);
            // The signature is the raw r‖s pair (IEEE P1363 format) over the payload bytes, with
            // SHA-256; a payload changed by even one byte fails here and counts as no licence.
            if (!ec.VerifyData(payload, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return null;
            // Fields are read only after the signature holds.
            using var doc = JsonDocument.Parse(payload); var r = doc.RootElement;
            var t = new Token
            {
                Status = S(r, "status"), Plan = S(r, "plan"), Email = S(r, "email"), Key = S(r, "key"), Machine = S(r, "machine"),
                AccountUrl = S(r, "account_url"),
                Seats = r.TryGetProperty("seats", out var sv) && sv.ValueKind == JsonValueKind.Number ? sv.GetInt32() : 1,
                Renews = D(r, "renews"), Ends = D(r, "ends"), Issued = D(r, "issued") ?? DateTime.MinValue, CheckBy = D(r, "check_by") ?? DateTime.MinValue
            };
            // Non-string entries of the features array are dropped.
            if (r.TryGetProperty("features", out var f) && f.ValueKind == JsonValueKind.Array) t.Features = f.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToArray();
            t.Tier = S(r, "tier");
            t.FirstMonthEnds = D(r, "first_month_ends");
            if (r.TryGetProperty("full", out var fm) && fm.ValueKind == JsonValueKind.Array) t.Full = fm.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToArray();
            // ai_credit set to JSON null is recorded as CreditNone, which is not the same as the
            // key being absent, where CreditNone stays false.
            if (r.TryGetProperty("ai_credit", out var ca))
            {
                if (ca.ValueKind == JsonValueKind.Null) t.CreditNone = true;
                else if (ca.ValueKind == JsonValueKind.Object)
                {
                    if (ca.TryGetProperty("left_share", out var level) && level.ValueKind == JsonValueKind.Number) t.CreditShare = level.GetDouble();
                    if (ca.TryGetProperty("left_usd", out var land) && land.ValueKind == JsonValueKind.Number) t.AiLeftUsd = land.GetDouble();
                    t.CreditUntil = D(ca, "until");
                }
            }
            // Trial figures overwrite any AiLeftUsd taken from ai_credit above.
            if (r.TryGetProperty("trial", out var tg) && tg.ValueKind == JsonValueKind.Object)
            {
                if (tg.TryGetProperty("runs_left", out var rl) && rl.ValueKind == JsonValueKind.Number) t.RunsLeft = rl.GetInt32();
                if (tg.TryGetProperty("ai_left_usd", out var la) && la.ValueKind == JsonValueKind.Number) t.AiLeftUsd = la.GetDouble();
            }
            // The ai object is read last, so its left_usd wins over both earlier sources.
            if (r.TryGetProperty("ai", out var ax) && ax.ValueKind == JsonValueKind.Object)
            {
                if (ax.TryGetProperty("month_usd", out var mu) && mu.ValueKind == JsonValueKind.Number) t.AiMonthUsd = mu.GetDouble();
                if (ax.TryGetProperty("left_usd", out var lu) && lu.ValueKind == JsonValueKind.Number) t.AiLeftUsd = lu.GetDouble();
            }
            return t;
        }
        catch (Exception e) { Log.Write("licence token: " + e.Message); return null; }
    }

    public enum State { Ok, None, Expired, Disabled, Offline, OtherPc, Bad }

    /// <summary>What this PC may do right now without the service.</summary>
    public static State Now(out Token? t)
    {
        // Reads the file once, so both the token string and its parsed form come from the same
        // snapshot.
        var s = Load();
        t = Read(s.token);
        // Order matters: an empty stored token is None even though Read already gave null, while a
        // stored token that fails to verify is Bad.
        if (string.IsNullOrWhiteSpace(s.token)) return State.None;
        if (t == null) return State.Bad;
        // The machine binding is checked before status, so a token copied from another PC reports
        // OtherPc even when it has also expired.
        if (t.Machine != Machine) return State.OtherPc;
        if (t.Status == "expired") return State.Expired;
        if (t.Status == "disabled") return State.Disabled;
        // CheckBy is UTC from D; once it has passed without a fresh token, the PC is Offline until
        // Check stores a new one. A token without check_by has CheckBy at MinValue and so is
        // always Offline.
        if (DateTime.UtcNow > t.CheckBy) return State.Offline;
        // Any status other than active or trial falls through to Bad.
        return t.Status is "active" or "trial" ? State.Ok : State.Bad;
    }

    public static bool IsTrial { get { return !Dev && Now(out var tk) == State.Ok && tk!.Trial; } }
    /// <summary>
    /// Looks only at the stored key's prefix, compared ordinally, so it holds even when the token
    /// is missing or does not verify.
    /// </summary>
    public static bool HasTrialKey => (Load().key ?? "").StartsWith("TRIAL-", StringComparison.Ordinal);

    /// <summary>The signed token itself, or null when this PC has no licence.</summary>
    public static string? CurrentToken => Load().token;
    public static string CurrentFile => FilePath;

    public static bool HeatOn => true;

    /// <summary>The feature names a job may use on this PC ("heat", or none).</summary>
    public static string[] JobFeatures => Edition.Heat ? ["heat"] : [];

    /// <summary>Whether the AI features may run right now.</summary>
    public static bool AiReady => Dev || Now(out _) == State.Ok;

    /// <summary>How many AI studies are left this month, in a sentence (null when there is nothing to say).</summary>
    public static string? AiLeftLine()
    {
        try
        {
            // Gives null for trials, for states other than Ok, and for tokens lacking either the
            // month figure or the left figure, so only paid licences with an AI allowance get a
            // sentence.
            if (Dev || Now(out var t) != State.Ok || t == null || t.Trial || t.AiMonthUsd == null || t.AiLeftUsd == null) return null;
            // Floors the dollars into whole studies: 0.60 / 0.25 = 2.4 gives 2, while 0.20 gives 0
            // and the used-up sentence.
            int studies = (int)Math.Floor(t.AiLeftUsd.Value / AiStudyUsd);
            if (studies <= 0) return "This month's AI allowance is used up; it starts again on the 1st. Everything else in Calsavel works as before.";
            // A count of 1 reads "study"; any other count reads "studies".
            return $"About {studies} AI stud{(studies == 1 ? "y" : "ies")} left this month (a study with its report; questions to the Tutor and AI reviews use a little of it too). The allowance starts again on the 1st.";
        }
        catch { return null; }
    }

    /// <summary>
    /// Shows the date in local time as day, short month and four-digit year with invariant month
    /// names; null gives an en dash.
    /// </summary>
    static string Day(DateTime? d) => d is { } dd ? dd.ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : "–";

    /// <summary>For the window's status line.</summary>
    public static string Line()
    {
        if (Dev) return "TEST BUILD: licence checks are off (not for customers).";
        // When SoloLicence is on or SoloPlan is hooked, SoloPlan supplies the line and nothing
        // below runs.
        if (SoloLicence.On || SoloPlan.Hooked) return SoloPlan.Line();
        if (SoloLicence.Off) return "Licence checks are off in this test version of Calsavel CFD.";
        var st = Now(out var t);
        // Rounds up, so 13.2 days left shows as 14.
        int daysLeft = (int)Math.Ceiling((BetaEnds - Clock).TotalDays);
        string endLine = BetaEndingSoon ? $" · ends in {daysLeft} day{(daysLeft == 1 ? "" : "s")}; your studies and results stay yours" : "";
        const string beta1 = "Free beta until 31 Dec 2026";
        if (BetaActive)
        {
            string activeLine;
            // Without an Ok trial, a state other than Ok gives the sign-up prompt and an Ok paid
            // token shows its plan; an Ok trial shows the AI dollars left with two decimals, 0
            // when unknown.
            if (st != State.Ok || !t!.Trial) activeLine = st != State.Ok
                ? beta1 + ": studies run without a licence. The AI features need the free beta sign-up (an email, no credit card needed)."
                : beta1 + " · licensed · " + (t!.Plan ?? "Calsavel");
            else activeLine = beta1 + " · AI up to USD " + (t!.AiLeftUsd ?? 0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " left";
            return activeLine + endLine;
        }
        if (BetaOver && (st != State.Ok || t!.Trial)) return "The Calsavel beta ended on 31 Dec 2026: subscribe to keep running studies. Your set-ups and results stay open.";
        // For an Ok trial, SoloLicence decides whether the trial has ended and words the line. A
        // paid line adds the email, then the renewal date or else the end date, then the study
        // estimate clamped at zero. None with a trial key on disk means the trial lives on another
        // PC, and Offline counts whole days since Issued, truncated.
        return st switch
        {
            State.Ok => t!.Trial
                ? (SoloLicence.TrialEnded(t, null) ? SoloLicence.TrialEndedLine(t!) : SoloLicence.TrialLine(t!))
                : $"Licensed · {t!.Plan ?? "Calsavel"}{(t!.Email != null ? " · " + t.Email : "")}{(t!.Renews != null ? " · renews " + Day(t.Renews) : t!.Ends != null ? " · ends " + Day(t.Ends) : "")}{(t!.AiMonthUsd != null && t.AiLeftUsd != null ? $" · AI: about {Math.Max(0, (int)Math.Floor((t!.AiLeftUsd ?? 0) / AiStudyUsd))} studies left this month" : "")}",
            State.None => Load().key?.StartsWith("TRIAL-") == true
                ? "Your free trial is on another PC of yours. To use it here, click Bring your free trial to this PC and type the code we email you: its runs and its AI credit come along."
                : "No licence on this PC yet: subscribe, start the free trial, or activate a licence key.",
            State.Expired => SoloLicence.TrialEnded(t, Load().key) ? SoloLicence.TrialEndedLine(t!) : "Your licence ended on " + Day(t!.Ends) + ": subscribe, or activate another licence key, to run studies. Your set-ups and results stay open.",
            State.Disabled => "This licence key is disabled: enter another licence key. Your set-ups and results stay open.",
            State.Offline => $"Calsavel could not check the licence since {Day(t!.Issued)}, {(int)(DateTime.UtcNow - t!.Issued).TotalDays} days ago (it is checked at least every 14 days): studies run again once the licence service has answered. Your set-ups and results stay open.",
            State.OtherPc => "This licence is in use on another PC: activate it here to move it to this PC.",
            _ => "The licence on this PC could not be read: enter your licence key again.",
        };
    }

    /// <summary>
    /// The shared client from SoloLicence; Post uses it for every request and does not dispose it.
    /// </summary>
    static HttpClient http => SoloLicence.Http;

    /// <summary>
    /// Ok is true only for a success status code. Body holds the parsed reply, or default when the
    /// reply was not JSON; Error is a short code and Message is text for the user.
    /// </summary>
    public sealed class Answer { public bool Ok; public string? Error; public string? Message; public JsonElement Body; }

    /// <summary>
    /// Thrown by BeforeRun to stop a job from starting.
    /// </summary>
    public sealed class Blocked : Exception { public Blocked() : base("licence") { } }

    static async Task<Answer> Post(string path, object body)
    {
        // Network failures and timeouts become an "offline" Answer instead of an exception, so
        // callers only ever check Ok.
        try
        {
            // The body is serialised by SoloLicence.Body and sent as UTF-8 JSON to Api followed by
            // path.
            var resp = await http.PostAsync(Api + path, new StringContent(SoloLicence.Body(body), Encoding.UTF8, "application/json"));
            var text = await resp.Content.ReadAsStringAsync();
            // Clone keeps the root usable apart from the parsed document; a reply that is not JSON
            // leaves Body at default, whose ValueKind is Undefined, which S and D treat as empty.
            JsonElement b = default; try { b = JsonDocument.Parse(text).RootElement.Clone(); } catch { }
            // Any 2xx status counts as Ok even without a body; Keep then rejects the answer if it
            // holds no token that verifies.
            if (resp.IsSuccessStatusCode) return new Answer { Ok = true, Body = b };
            // On a refusal, error and message come from the JSON body. A non-object body gives
            // error "service", and a missing message gives a text with the status code, such as
            // "answered 503".
            return new Answer
            {
                Error = b.ValueKind == JsonValueKind.Object ? S(b, "error") : "service",
                Message = (b.ValueKind == JsonValueKind.Object ? S(b, "message") : null) ?? $"The licence service answered {(int)resp.StatusCode}: try again in a minute."
            };
        }
        catch (Exception e) { Log.Write("licence " + path + ": " + e.Message); return new Answer { Error = "offline", Message = "Calsavel could not reach its licence service: try again in a minute. Your set-ups and results stay open." }; }
    }

    /// <summary>
    /// Stores the token from a successful answer, and the key when one is given. When the token
    /// fails to verify, it turns that same Answer to not Ok with its own message, so the caller's
    /// display shows the failure.
    /// </summary>
    static bool Keep(Answer a, string? key = null)
    {
        if (!a.Ok) return false;
        var tok = S(a.Body, "token");
        // The token must verify before it is kept.
        if (Read(tok) == null) { a.Ok = false; a.Message = "The licence service's answer could not be verified."; return false; }
        // Reloads the file so the stored api and any other field survive, and changes the key only
        // when one was passed.
        var st = Load(); st.token = tok; if (key != null) st.key = key; Save(st);
        // SoloSignUp is told about each newly kept token.
        SoloSignUp.Remember(Read(tok));
        return true;
    }

    /// <summary>
    /// Keep runs in the continuation, so the Answer returned already reflects whether its token
    /// verified. Post catches its own failures, so t.Result holds an Answer, and the key is stored
    /// only alongside a verified token.
    /// </summary>
    public static Task<Answer> Activate(string key) => Post("/v1/activate", new { key, machine = Machine, name = Environment.MachineName })
        .ContinueWith(t => { Keep(t.Result, key); return t.Result; });

    public static async Task<Answer> Deactivate()
    {
        // Sends the stored key and this machine; the local token is dropped only after the service
        // agrees, and the key stays in the file.
        var st = Load(); var a = await Post("/v1/deactivate", new { key = st.key, machine = Machine });
        if (a.Ok) { st.token = null; Save(st); }
        return a;
    }

    public static Task<Answer> Suggest(object body) => Post("/v1/suggest", body);

    /// <summary>Who a support request carries: the end of the PC's licence key, and the licence's email.</summary>
    public static (string? licence, string? email) WhoForSuggest()
    {
        try
        {
            var st = Load(); var t = Read(st.token);
            // Prefers the key inside the verified token over the one stored in the file.
            var key = t?.Key ?? st.key;
            string? id = null;
            // Shows only the last four characters after an ellipsis, with "trial " in front of
            // trial keys, so "TRIAL-AB12CD" gives "trial …12CD"; a key shorter than four
            // characters is shown whole.
            if (!string.IsNullOrWhiteSpace(key)) id = (key.StartsWith("TRIAL-") ? "trial " : "") + "…" + key.Substring(Math.Max(0, key.Length - 4));
            return (id, t?.Email);
        }
        catch { return (null, null); }
    }

    /// <summary>Step 1: email a code.</summary>
    public static Task<Answer> TrialStart(string email) => Post("/v1/trial/start", new { email, machine = Machine });
    /// <summary>Step 2: type the code.</summary>
    public static async Task<Answer> TrialVerify(string email, string code)
    {
        var a = await Post("/v1/trial/verify", new { email, code, machine = Machine });
        // The key the service returns is stored with the token; a failed answer stores nothing
        // because Keep checks Ok first, and S returns null on an empty body.
        Keep(a, S(a.Body, "key")); return a;
    }

    // One daily check, the service's own word: refusals take hold, a service that cannot be
    // reached keeps the cached answer.
    public static void CheckInBackground()
    {
        if (Dev) return;
        // The first tick fires at once and then every 24 hours; exceptions from Check are
        // swallowed, so a failing check does not stop later ticks.
        if (daily == null) daily = new System.Threading.Timer(_ => { try { Check(); } catch { } }, null, TimeSpan.Zero, TimeSpan.FromHours(24));
    }

    /// <summary>The window's own "check now": the licence is brought up to date on demand.</summary>
    public static void Refresh()
    {
        if (Dev) return;
        // Runs Check on the calling thread, which waits while the request runs; the window calls
        // Check itself through Task.Run so it does not block.
        try { Check(); } catch (Exception e) { Log.Write("licence refresh: " + e.Message); }
    }

    static Answer? Check()
    {
        var st = Load();
        // With no stored key, nothing is sent and the cached token stays as it is.
        if (string.IsNullOrWhiteSpace(st.key)) return null;  // nothing to check until a key is stored
        // Off the UI thread.
        var a = Task.Run(() => Post("/v1/check", new { key = st.key, machine = Machine })).GetAwaiter().GetResult();
        if (!Keep(a))
        {
            // These three refusals mean the key no longer belongs on this PC, so the token is
            // removed and Now reports None. Other errors, including "offline", keep the cached
            // token, so the PC keeps running until CheckBy.
            if (a.Error is "seat_moved" or "invalid_key" or "trial_used") { var s = Load(); s.token = null; Save(s); }
            Log.Write("licence check: " + a.Message);
        }
        return a;
    }

    // ---- what a job needs before it may run -------------------------------

    /// <summary>Called before a job runs.</summary>
    public static void BeforeRun(bool spend = true)
    {
        // When an update is required and one is known, the user may start installing it, but this
        // run is refused either way.
        if (!Dev && SoloUpdate.Required)
        {
            var u = Update.Last;
            if (u != null)
            {
                if (Ui.Choice("update", $"Please update Calsavel to {u.version} before the next run{(string.IsNullOrWhiteSpace(u.notes) ? "." : ": " + u.notes)} Install shows where the new test package is; your engine, studies and results stay.", "Install the update", "Not now")) Update.Install(u, Ui.Owner);
                throw new Blocked();
            }
        }
        // Dev, an active beta or licence checks being off skip the sign-up gate.
        if (Dev || BetaActive || SoloLicence.Off) return;
        // Opens the licence window with the explanation, then asks SoloSignUp again, so signing up
        // inside the window lets this same run go ahead.
        if (SoloSignUp.Needed) { Show("Calsavel CFD simulates the flow of fluids and heat through and around your parts, on your PC. To use it, sign up once with your email address: we send you a code to type here. This needs the internet once; after that Calsavel CFD works without it. Your first month is the full version; after it, Calsavel CFD stays free, with no time limit: every feature, for studies up to 100,000 cells, without the AI."); if (SoloSignUp.Needed) throw new Blocked(); }
    }

    /// <summary>
    /// Hands the id out and clears it, so each id is taken at most once.
    /// </summary>
    public static string? TakeSpentRunId() { var id = SpentRunId; SpentRunId = null; return id; }

    /// <summary>Give a trial run's use back; a marker in the job folder keeps it to once per job.</summary>
    public static void Refund(string? runId, string? jobFolder = null)
    {
        if (Dev || string.IsNullOrWhiteSpace(runId)) return;
        // With a job folder, a "refunded" marker file there stops the same job from being refunded
        // twice; without a folder there is no such guard.
        var mark = jobFolder == null ? null : Path.Combine(jobFolder, "refunded");
        if (mark != null && File.Exists(mark)) return;
        // The token is read now, before the background task starts.
        var token = Load().token;
        // The caller does not wait. The service's answer carries a new token, which Keep verifies
        // and stores like any other.
        Task.Run(async () =>
        {
            var a = await Post("/v1/refund", new { token, runId });
            var done = Keep(a);
            Log.Write(done ? "licence refund " + runId + ": given back" : $"licence refund {runId}: {a.Error} {a.Message}");
            // The marker is written only after a verified refund, so a refund that failed can be
            // tried again for the same job.
            if (done && mark != null) try { Disk.WriteAllText(mark, $"trial run {runId} given back · {DateTime.UtcNow:u}\n"); } catch { }
        });
    }

    /// <summary>A job still queued (and not a mesh) gives its trial run back.</summary>
    public static void RefundIfQueued(string jobFolder)
    {
        try
        {
            // A missing or malformed job.json is logged, and no refund is made.
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(jobFolder, "job.json"))); var r = doc.RootElement;
            // Only a queued job that is not a mesh job gives back the run id stored in its
            // job.json.
            if (S(r, "status") == "queued" && S(r, "mode") != "mesh") Refund(S(r, "trial_run_id"), jobFolder);
        }
        catch (Exception e) { Log.Write("licence refund: " + e.Message); }
    }

    public static void EnsureRuns(int n)
    {
    }

    /// <summary>The job's licence sidecar: the signed token and the service, as "licence.json"; no token, no file.</summary>
    public static void WriteSidecar(string dir)
    {
        // Nothing is written when ForJob gives null; a write failure is ignored and the job
        // carries on without the file.
        try { if (ForJob() is { } o) Disk.WriteAllText(Path.Combine(dir, "licence.json"), JsonSerializer.Serialize(o)); }
        catch { }
    }

    /// <summary>
    /// An object serialised as token and api: the stored signed token and the address resolved now;
    /// null when no token is stored.
    /// </summary>
    public static object? ForJob()
    {
        if (Dev) return null;
        var st = Load();
        return !string.IsNullOrWhiteSpace(st.token) ? new { token = st.token, api = Api } : null;
    }

    // ---- the licence window --------------------------------------------------

    /// <summary>Whether launch should show the licence window.</summary>
    public static bool NeedsAttention()
    {
        // Dev, an active beta or checks being off never open the window at launch.
        if (Dev || BetaActive || SoloLicence.Off) return false;
        var st = Now(out var tk);
        if (BetaOver) return st != State.Ok || tk!.Trial;
        // Otherwise the launch window opens only when SoloPlan asks for a card.
        return SoloPlan.NeedsCard;
    }

    /// <summary>Opened by itself at launch only when there is something to resolve
    /// (NeedsAttention); opened by the user it always comes up.</summary>
    static bool shownAtStart;
    /// <summary>
    /// shownAtStart limits the automatic opening to once per process.
    /// </summary>
    public static void ShowAtStart() { if (shownAtStart || !NeedsAttention()) return; shownAtStart = true; Show(null, true); }

    public static void Show(string? why = null) => Show(why, false);

    public static void Show(string? why, bool atStart)
    {
        // With licence checks off, SoloLicence shows its own notice instead of this window.
        if (SoloLicence.Off) { SoloLicence.ShowOff(); return; }
        // feel selects the welcome variant: its own title, and a status line that is not bold, is
        // smaller and is in ink.
        bool feel = SoloWelcome.Is(why, atStart);
        using var f = Ui.NewForm(feel ? SoloWelcome.Title : "Licence");
        var g = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        var status = Wrap(why ?? Line(), bold: !feel, size: feel ? 9.5f : 10.5f); g.Controls.Add(status);
        // The state at opening decides the layout. paidForm means a verified Ok licence that is
        // not a trial, where the key box leads and no subscribe buttons appear.
        var after = Now(out var tk0);
        bool paidForm = after == State.Ok && tk0 != null && !tk0.Trial;
        bool hadTrialKey = (Load().key ?? "").StartsWith("TRIAL-", StringComparison.Ordinal);
        // A stored non-trial key whose token is past CheckBy offers only the "check now" button
        // instead of the sign-up buttons.
        bool checkableKey = !string.IsNullOrWhiteSpace(Load().key) && !hadTrialKey && after == State.Offline;
        if (BetaActive) paidForm = true;
        if (BetaOver && paidForm && tk0!.Trial) paidForm = false;
        Button? subscribe = null, trialBtn = null, checkNow = null;
        if (checkableKey)
        {
            checkNow = Card.Primary("Check the licence now ›");
            var box = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(10)) };
            box.Controls.Add(checkNow);
            g.Controls.Add(box);
        }
        else
        {
            if (BetaActive && !hadTrialKey && (after != State.Ok || tk0 == null || !tk0.Trial))
            {
                trialBtn = Card.Primary("Activate the AI features, free ›");
                var box = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(10)) };
                box.Controls.Add(trialBtn);
                g.Controls.Add(box);
            }
            // A trial key with no token here, or with another PC's token, puts "bring your sign-up
            // here" first; with no trial key, "first month" goes first and subscribe is shown as
            // secondary.
            if (!paidForm)
            {
                var box = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(10)) };
                bool sub = hadTrialKey && (after is State.None or State.OtherPc);
                subscribe = sub ? Card.Secondary("Subscribe to Calsavel ›") : Card.Primary("Subscribe to Calsavel ›");
                if (sub)
                {
                    trialBtn = Card.Primary("Bring your sign-up to this PC");
                    box.Controls.Add(trialBtn);
                    box.Controls.Add(subscribe);
                }
                else
                {
                    box.Controls.Add(subscribe);
                    if (!hadTrialKey)
                    {
                        trialBtn = Card.Primary("Start your first month");
                        box.Controls.Add(trialBtn);
                        // Index 0 places the first-month button before subscribe in the row.
                        box.Controls.SetChildIndex(trialBtn, 0);
                        Card.AsSecondary(subscribe);
                    }
                    else if (after is State.None or State.OtherPc) { trialBtn = Card.Secondary("Bring your sign-up to this PC"); box.Controls.Add(trialBtn); }
                }
                g.Controls.Add(box);
            }
        }
        // The key usually stays filled, but when Beta is on and no key is filled in, it starts hidden and "I have a licence key" appears.
        var keyCap = Card.Caption((paidForm || checkableKey) ? "Licence key" : "Already subscribed? Your licence key");
        g.Controls.Add(keyCap);
        var keyRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, Ui.Px(4)) };
        // A trial key is kept out of the box; any other stored key fills it.
        var key = new TextBox { Width = Ui.Px(300), Text = hadTrialKey ? "" : Load().key ?? "", PlaceholderText = "the licence key you were given" };
        var act = (paidForm && !BetaActive) ? Card.Primary("Activate") : Card.Secondary("Activate");
        keyRow.Controls.Add(key); keyRow.Controls.Add(act);
        g.Controls.Add(keyRow);
        var note = Wrap("", color: Card.Grey); g.Controls.Add(note);
        var keyNote = Wrap(SoloWelcome.KeyNote(feel) ?? "", color: Card.Grey, size: 9); g.Controls.Add(keyNote);
        if (BetaActive && string.IsNullOrWhiteSpace(key.Text))
        {
            // With the key row hidden, the link below is the only way to reveal it.
            keyCap.Visible = keyRow.Visible = keyNote.Visible = false;
            var haveKey = new LinkLabel { Text = "I have a licence key ›", AutoSize = true, Margin = new Padding(0, Ui.Px(4), 0, Ui.Px(4)) };
            haveKey.LinkClicked += delegate { haveKey.Visible = false; keyCap.Visible = keyRow.Visible = keyNote.Visible = true; key.Focus(); };
            g.Controls.Add(haveKey);
            // The link takes keyCap's position in the table, so it appears where the hidden
            // caption was.
            g.Controls.SetChildIndex(haveKey, g.Controls.IndexOf(keyCap));
        }
        var links = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, Ui.Px(6), 0, 0) };
        var buy = LinkL("Start your first month ›"); var shop = LinkL("Buy Calsavel ›");
        var move = LinkL("Move this licence off this PC");
        if (paidForm && BetaActive && (after is not State.Ok || tk0 == null || tk0.Trial))
        {
            if (!hadTrialKey) links.Controls.Add(buy);
            links.Controls.Add(shop);
        }
        // Move is offered only for a verified paid licence that is Ok; Account follows the token's
        // account address whatever its state, since Now fills tk1 before judging it.
        if (Now(out var tk1) == State.Ok && tk1 != null && !tk1.Trial) links.Controls.Add(move);
        if (tk1?.AccountUrl != null)
        {
            var account = LinkL("Your account ›"); account.LinkClicked += delegate { Open(tk1.AccountUrl); };
            links.Controls.Add(account);
        }
        g.Controls.Add(links);
        var close = Card.Secondary(atStart ? "Look around first" : "Close"); close.DialogResult = DialogResult.Cancel;
        g.Controls.Add(Card.Buttons(Array.Empty<Control>(), close));
        f.Controls.Add(g);
        f.CancelButton = close;
        f.AcceptButton = act;
        // When a first-month button sits next to subscribe, Enter starts it instead of Activate.
        if (trialBtn != null && !hadTrialKey && subscribe != null) f.AcceptButton = trialBtn;
        // The trimmed stored key, but only while a paid licence is Ok; otherwise null.
        string? haveKeyNow() => Now(out var tp) == State.Ok && tp != null && !tp.Trial ? Load().key?.Trim() : null;
        /// <summary>When the activated licence's key is in the box, its button shows "Active ✓" and greys out.</summary>
        void Refresh()
        {
            // Compares the box with the active key ordinally; a match disables the button and
            // frees Enter, and any edit that breaks the match restores it.
            var paid = haveKeyNow();
            if (paidForm && paid != null && string.Equals(key.Text.Trim(), paid, StringComparison.Ordinal))
            {
                act.Text = "Active ✓"; act.AccessibleName = "Active"; act.Enabled = false; Card.AsSecondary(act);
                if (f.AcceptButton == act) f.AcceptButton = null;
            }
            else
            {
                act.Text = "Activate"; act.AccessibleName = "Activate"; act.Enabled = true;
                if (paidForm && !BetaActive) Card.AsPrimary(act); else Card.AsSecondary(act);
                if (f.AcceptButton == null && paidForm) f.AcceptButton = act;
            }
            // The button keeps one width for both wordings.
            using var probe = Card.Primary("Activate"); var at = probe.GetPreferredSize(Size.Empty); probe.Text = "Active ✓"; var ai = probe.GetPreferredSize(Size.Empty);
            // A throwaway button measures both wordings; the larger width and height plus Ui.Px(2)
            // fix the size, so the row does not shift when the text changes.
            act.AutoSize = false; act.MinimumSize = Size.Empty; act.Size = new Size(Math.Max(at.Width, ai.Width) + Ui.Px(2), Math.Max(at.Height, ai.Height) + Ui.Px(2));
        }
        // Switches an open window to the paid layout after an activation: subscribe and its row
        // are hidden, the caption is renamed, and Move and Account are each added once.
        bool showPaidForm()
        {
            var st = Now(out var tn);
            if (st != State.Ok || tn == null || tn.Trial) return false;
            if (!paidForm)
            {
                paidForm = true;
                g.SuspendLayout();
                // The subscribe button's own row is hidden too, unless that row is the table
                // itself.
                if (subscribe is { } s) { s.Visible = false; if (s.Parent is { } sf && sf != g) sf.Visible = false; }
                keyCap.Text = "Licence key";
                if (!links.Controls.Contains(move)) links.Controls.Add(move);
                if (tn.AccountUrl != null) if (!links.Controls.OfType<LinkLabel>().Any(l => l.Text == "Your account ›")) { var a = LinkL("Your account ›"); a.LinkClicked += delegate { Open(tn.AccountUrl); }; links.Controls.Add(a); }
                g.ResumeLayout(true);
            }
            return true;
        }
        // Refresh re-runs on every keystroke, so the button's state follows the box.
        key.TextChanged += delegate { Refresh(); };
        Refresh();
        // Green for an Ok licence with no reason given, amber when a reason was given, ink
        // otherwise.
        status.ForeColor = why == null && Now(out _) == State.Ok ? Card.Good : why != null ? Card.Fair : Card.Ink;
        if (feel) status.ForeColor = Card.Ink;
        void say(Answer? a)
        {
            // The status is rebuilt from Line after every service call, since the licence file may
            // have changed.
            status.Text = Line();
            status.ForeColor = Now(out _) == State.Ok ? Card.Good : Card.Ink;
            // The note shows the signed-in text on success, the service's message on failure, and
            // is cleared when there is no answer.
            note.Text = a == null ? "" : a.Ok ? SignedIn() : a.Message;
            note.ForeColor = a != null && !a.Ok ? Card.Bad : Card.Grey;
            // Once the licence is Ok, the launch wording of the close button becomes "Close".
            if (Now(out _) == State.Ok) close.Text = "Close";
            Refresh();
        }
        act.Click += async delegate
        {
            // Keys shorter than 8 characters after trimming are refused before any request is
            // made.
            if (key.Text.Trim().Length < 8) { note.Text = "Paste the licence key you were given."; note.ForeColor = Card.Bad; return; }
            act.Enabled = false; note.ForeColor = Card.Grey; note.Text = "Activating…";
            var a = await Activate(key.Text.Trim());
            act.Enabled = true; say(a);
            // Only a verified non-trial licence switches the window to the paid layout and
            // replaces the note.
            if (a is { Ok: true } && showPaidForm()) { note.Text = "Activated: this PC now runs the full version."; note.ForeColor = Card.Good; Refresh(); }
            // An activation that turned out to be a trial hides the trial button.
            if (trialBtn != null && Now(out var tk3) == State.Ok && tk3!.Trial) trialBtn.Visible = false;
        };
        if (checkNow is not null) checkNow.Click += async delegate
        {
            checkNow.Enabled = false; note.Text = "Checking…"; note.ForeColor = Card.Grey;
            // Check blocks its thread, so it runs on the thread pool and the window stays
            // responsive.
            var a = await Task.Run(Check);
            checkNow.Enabled = true; say(a);
            if (Now(out var tk4) == State.Ok)
            {
                note.Text = "Checked: your licence is good again."; note.ForeColor = Card.Good;
            }
            else if (a is { Ok: false }) { note.Text = a.Message ?? "No answer from the licence service."; note.ForeColor = Card.Bad; }
        };
        // TrialDialog is modal and returns only when closed; null means the user cancelled or
        // never finished verifying.
        buy.LinkClicked += async delegate { var a = TrialDialog(f); if (a != null) say(a); await Task.CompletedTask; };
        // After a successful start, the button hides and SoloWelcome finishes the welcome view in
        // this window.
        if (trialBtn != null) trialBtn.Click += delegate { var a = TrialDialog(f); if (a != null) { say(a); trialBtn.Visible = false; SoloWelcome.Done(f, g, status); } };
        // Shop and subscribe show only when SoloLicence has a shop address.
        shop.Visible = SoloLicence.ShopUrl != null;
        shop.LinkClicked += delegate { SoloLicence.OpenShop(); };
        if (subscribe != null)
        {
            subscribe.Visible = SoloLicence.ShopUrl != null;
            subscribe.Click += delegate { SoloLicence.OpenShop(); };
        }
        move.LinkClicked += async delegate
        {
            // Asks first, because afterwards this PC needs the key again before it can run.
            if (!Ui.Confirm("move the licence", "Free this licence from this PC, so it can be activated on another one? Runs on this PC then need the key again.", "Free it", "Keep it", f)) return;
            say(await Deactivate());
        };
        Ui.Modal(f, Ui.Owner);
    }

    /// <summary>
    /// Falls back to a plain "Signed in." when the licence is not Ok or its token has no email.
    /// </summary>
    static string SignedIn() { var after = Now(out var tk); if (after != State.Ok || string.IsNullOrWhiteSpace(tk?.Email)) return "Signed in."; return "Signed in as " + tk.Email + "."; }

    /// <summary>The beta sign-up dialog (or the licence window with the reason), for an AI feature
    /// asked without a sign-up. Returns AiReady.</summary>
    public static bool BetaSignUp(string why)
    {
        // With an active beta, no trial key and Dev off, the sign-up dialog opens directly;
        // otherwise the licence window opens with the reason. AiReady is read afresh after either
        // one closes.
        bool hadTrialKey = (Load().key ?? "").StartsWith("TRIAL-", StringComparison.Ordinal);
        if (BetaActive && !hadTrialKey && !Dev) TrialDialog(Ui.Owner);
        else Show(why);
        return AiReady;
    }

    static void Open(string url) => SoloLicence.Open(url);

    // One box taking the first month from an email: type the email, get a code, type the code.
    static Answer? TrialDialog(IWin32Window? owner)
    {
        var title = BetaActive ? "Calsavel free beta" : "First month";
        using var f = Ui.NewForm(title);
        var g = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        g.Controls.Add(Para(BetaActive ? "The AI features (CFD Tutor, AI checks, AI reports) are free during the beta, up to USD 3 of AI use. No credit card needed."
                                       : "Sign up with your email: your first month is the full version, with no cell limit and with AI credit. After it, Calsavel CFD stays free, with no time limit: every feature, for studies up to 100,000 cells, without the AI. No credit card needed."));
        g.Controls.Add(Card.Caption("Your email"));
        var email = new TextBox { Width = Ui.Px(300) };
        g.Controls.Add(email);
        var codeCap = Card.Caption("The 6-digit code we emailed you");
        // MaxLength 6 matches the six-digit code the caption asks for.
        var code = new TextBox { Width = Ui.Px(120), MaxLength = 6 };
        // Hidden until the service has sent a code.
        var codeBox = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty, Visible = false };
        codeBox.Controls.Add(codeCap); codeBox.Controls.Add(code);
        g.Controls.Add(codeBox);
        var note = Para("", Card.Grey);
        g.Controls.Add(note);
        var soloWhy = SoloPlan.WhyLink(Ui.Px(440));
        g.Controls.Add(soloWhy);
        // Editing the email clears a red or green note and leaves grey progress text alone.
        email.TextChanged += delegate { if (note.ForeColor != Card.Grey) { note.Text = ""; note.ForeColor = Card.Grey; } };
        var terms = new LinkLabel
        {
            AutoSize = true,
            UseMnemonic = false,
            MaximumSize = new Size(Ui.Px(440), 0),
            ForeColor = Card.Grey,
            Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(6)),
            Text = $"We send the code to this address and use it for your {(BetaActive ? "beta" : "sign-up")} only. By starting it you accept the Terms ›   Privacy ›"
        };
        // The label's default link covers the whole text; clearing it leaves only the two ranges
        // added next, each found with IndexOf and carrying its address as LinkData.
        terms.Links.Clear();
        terms.Links.Add(terms.Text.IndexOf("Terms"), "Terms ›".Length, "https://calsavel.example/terms.html");
        terms.Links.Add(terms.Text.IndexOf("Privacy"), "Privacy ›".Length, "https://calsavel.example/privacy.html");
        terms.LinkClicked += (_, e) => Open((string)e.Link!.LinkData!);
        g.Controls.Add(terms);
        var go = Card.Primary("Send me the code");
        var cancel = Card.Secondary("Cancel"); cancel.DialogResult = DialogResult.Cancel;
        g.Controls.Add(Card.Buttons(Array.Empty<Control>(), cancel, go));
        f.Controls.Add(g);
        f.AcceptButton = go; f.CancelButton = cancel;
        Answer? done = null;
        // sent switches the one button from asking for a code to checking the code.
        bool sent = false;
        go.Click += async (_, _) =>
        {
            // The button is disabled during each request so it cannot send twice, and is enabled
            // again when the answer arrives.
            go.Enabled = false;
            note.ForeColor = Card.Grey;
            if (!sent)
            {
                // The only check before sending is that the text contains an '@'.
                if (!email.Text.Contains('@')) { note.Text = "Type your email address."; note.ForeColor = Card.Bad; go.Enabled = true; return; }
                note.Text = "Sending…";
                var a = await TrialStart(email.Text.Trim());
                go.Enabled = true;
                // A refusal goes to SoloPlan.Refused together with the note, the link and both
                // buttons; sent stays false, so the next click sends again.
                if (!a.Ok) { SoloPlan.Refused(a, note, soloWhy, go, cancel); return; }
                sent = true;
                codeBox.Visible = true; email.Enabled = false;
                go.Text = BetaActive ? "Start the free beta" : "Start my first month"; code.Focus();
                // When the reply carries dev_code, the code box is filled in with it.
                if (a.Body.ValueKind == JsonValueKind.Object && S(a.Body, "dev_code") is { } dev) code.Text = dev;
                note.Text = "Check your inbox (and the spam folder) for the code.";
            }
            else
            {
                note.Text = BetaActive ? "Starting the free beta…" : "Starting your first month…";
                var a = await TrialVerify(email.Text.Trim(), code.Text.Trim());
                go.Enabled = true;
                if (!a.Ok)
                {
                    SoloPlan.Refused(a, note, soloWhy, go, cancel);
                    return;
                }
                // done is set only after a verified start; TrialVerify has already stored the
                // token and the key.
                done = a;
                f.DialogResult = DialogResult.OK; f.Close();
            }
        };
        // Anchored where the owner window sits.
        if (owner is Form of) { f.MinimumSize = new Size(of.Width, of.Height); f.StartPosition = FormStartPosition.Manual; f.Shown += (_, _) => { try { f.Location = of.Location; } catch { } }; }
        // The dialog is modal, so done holds its final value once this returns.
        Ui.Modal(f, owner ?? Ui.Owner);
        return done;
    }

    /// <summary>
    /// A status-style label that wraps at Ui.Px(470), in Segoe UI at the given size and weight, ink
    /// unless a colour is given.
    /// </summary>
    internal static Label Wrap(string t, bool bold = false, Color? color = null, float size = 9.5f)
    {
        var l = new Label { Text = t, AutoSize = true, MaximumSize = new Size(Ui.Px(470), 0) };
        l.Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
        l.ForeColor = color ?? Card.Ink;
        l.Margin = new Padding(0, 0, 0, Ui.Px(6));
        return l;
    }

    /// <summary>
    /// A link with room to its right, so links in a flowing row stay apart.
    /// </summary>
    internal static LinkLabel LinkL(string t) => new LinkLabel { Text = t, AutoSize = true, Margin = new Padding(0, 0, Ui.Px(18), 0) };

    /// <summary>
    /// Like Wrap but wrapping at Ui.Px(440) and keeping the default font.
    /// </summary>
    internal static Label Para(string t, Color? color = null)
    {
        var l = new Label { Text = t, AutoSize = true, MaximumSize = new Size(Ui.Px(440), 0) };
        l.ForeColor = color ?? Card.Ink;
        l.Margin = new Padding(0, 0, 0, Ui.Px(6));
        return l;
    }
}
