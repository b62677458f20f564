namespace Calsavel
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Security.Cryptography;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using System.Threading.Tasks;
    using Microsoft.Web.WebView2.WinForms;
    using Calsavel.CadShape;

    // Where a face is, written the same way on every PC, and the faces of
    // a body in that order.
    internal static class SoloHash
    {
        public static IEnumerable<Face> InShapeOrder(SurfaceBody b)
        {
            // Ordinal ordering, so the order does not depend on the PC's culture. ThenBy on Id
            // only breaks ties between faces with equal Where text.
            return b.Faces
                .OrderBy(Where, StringComparer.Ordinal)
                .ThenBy(f => f.Id, StringComparer.Ordinal)
                .ToList();
        }

        public static string Where(Face face)
        {
            // Two decimals, and no minus sign on a zero.
            string N(double v) => Math.Round(v, 2).ToString("F2", System.Globalization.CultureInfo.InvariantCulture).Replace("-0.00", "0.00");
            PartFace f = face.f;
            // A face with no centroid is placed at 0,0,0.
            double[] c = f.CentroidMm ?? new double[3];
            return $"{f.Kind}@{N(c[0])},{N(c[1])},{N(c[2])}#{N(f.AreaMm2)}";
        }
    }

    // The heat settings only. A fingerprint of what the heat settings
    // will do to the results, so that a study is reused when, and only
    // when, these settings are unchanged.
    internal static class SoloHeatHash
    {
        static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

        // The last section of a study-state key is its heat fingerprint,
        // marked uniquely (the marks in a key are @ + . - and |, and hex
        // never has one).
        public const char Mark = '^';
        public static string Term(PartDocument doc) { return Mark + Of(doc); }
        // A study-state key, split into the model it is for and its heat
        // fingerprint: (key, null) for a key with no fingerprint, which
        // is how the key was spelt before the heat term existed.
        public static (string Model, string Heat) Split(string hash)
        {
            if (hash == null) return (null, null);
            // The first mark splits the key. The model part is built from @ + . - and | only, so
            // it cannot hold a mark of its own.
            int i = hash.IndexOf(Mark);
            return i < 0 ? (hash, null) : (hash.Substring(0, i), hash.Substring(i + 1));
        }

        // Whether a study-state key's heat fingerprint is the one these
        // heat settings still imply. A key with no fingerprint was minted
        // before the heat term existed and is taken as the same study.
        // If the settings cannot be read, the key cannot be shown true
        // either, so the answer is no.
        public static bool Same(PartDocument doc, string heat)
        {
            // A key with no fingerprint counts as the same study, even if the heat settings have
            // changed since.
            if (heat == null) return true;
            // Any failure to read the settings counts as changed, so the cached study is not
            // reused.
            try { return heat == Of(doc); } catch { return false; }
        }

        /// <summary>
        /// "R" round-trips the double, so any change in a heat value changes the fingerprint. This
        /// is unlike Where, which rounds to two decimals.
        /// </summary>
        static string N(double v) => v.ToString("R", C);
        /// <summary>
        /// A missing value is written as "-", so an empty setting differs from zero.
        /// </summary>
        static string N(double? v) => v is { } d ? N(d) : "-";

        internal static string Text(PartDocument doc)
        {
            FlowSettings f = Store.ReadFlow(doc);
            // With heat off, or no flow settings, every document has the same text, so heat values
            // changed while heat is off never lose the cache.
            if (f == null || !f.HeatOn) return "off";
            var b = new StringBuilder("on|");
            // The fields written without N use the thread's culture. Of sets the thread to the
            // invariant culture while this runs, so the text is the same on every PC.
            b.Append($"{f.Gravity}|{f.Radiation}|{f.Conduction}|" +
                     $"{N(f.EmisWalls)}|{N(f.RoomC)}|{f.Down}|{N(f.TempC)}\n");
            if (f.SunOn)
            {
                // Any SunMode other than "dir" is written as a sun place.
                if (f.SunMode == "dir") b.Append($"sun dir|{f.SunDir}|{N(f.SunG)}\n");
                else b.Append($"sun place|{f.SunDate}|{f.SunTime}|{N(f.SunTz)}|{N(f.SunLat)}|{N(f.SunLon)}|" +
                              $"{f.SunNorth}|{N(f.SunG)}\n");
            }
            // The joints, sheets and sealed gaps the document keeps, in
            // what the sides are, not in the order the joint was made.
            var pairs = HeatSetup.ReadContacts(f)
                .OrderBy(c => c.A, StringComparer.Ordinal)
                .ThenBy(c => c.B, StringComparer.Ordinal);
            // Sorted by side names, so the same joints made in another order give the same text.
            foreach (HeatSetup.Contact c in pairs)
                b.Append($"contact|{c.A}|{c.B}|{c.Kind}|{N(c.RNow)}\n");
            foreach (SurfaceBody body in doc.ComponentDefinition.SurfaceBodies)
            {
                // Only a solid body adds its own heat values.
                BodyTag s = Store.ReadBody(body);
                // A body with no tag, or any role other than solid, adds no body line. Its
                // heat-tagged faces are still written.
                if (s != null && s.Role == BodyRole.Solid)
                    b.Append($"body|{body.Name}|{s.Material}|{N(s.SolidRho)}|{N(s.K)}|{N(s.Cp)}|" +
                             $"{N(s.KThrough)}|{N(s.PowerW)}|{N(s.Absorb)}|{N(s.Emis)}|{N(s.ContactR)}|" +
                             $"{N(s.CoatMm)}|{N(s.CoatK)}|{s.Outside}|{N(s.OutsideH)}|{N(s.OutsideTaC)}\n");
                // In a fixed order of the faces, not the order the body
                // holds them, so that the order cannot lose the cache.
                foreach (Face face in SoloHash.InShapeOrder(body))
                {
                    Roles.Tag tag = Roles.Read(face);
                    // Faces with no tag, or a non-heat tag, add nothing.
                    if (tag == null || !tag.IsHeat) continue;
                    // A face is written by kind, position and area, not by Id. Two faces of the
                    // same kind at the same rounded place and area give the same line.
                    b.Append($"face|{SoloHash.Where(face)}|{N(tag.Emis)}|{N(tag.TaC)}\n");
                }
            }
            return b.ToString();
        }

        static string Of(PartDocument doc)
        {
            // The words a fingerprint is written in must not depend on the
            // PC's region, or the cache misses on a PC set up differently.
            var was = System.Threading.Thread.CurrentThread.CurrentCulture;
            // The finally restores the caller's culture even when reading the settings throws.
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = C;
                // SHA-1 gives 20 bytes, 40 upper-case hex characters, and only the first 16 are
                // kept (64 bits). Hex never holds the mark, so Split always finds the mark that
                // Term put in.
                return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Text(doc)))).Substring(0, 16);
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = was; }
        }
    }

    // How Calsavel CFD standalone was installed: where the application is
    // and where its files are.
    public static class SoloInstall
    {
        public const string FileName = "solo-install.json";

        // A test of the app's own installed state points it somewhere else
        // without writing to the PC's real installation and settings.
        static string testAppDir;

        public static string TestAppDir
        {
            get => testAppDir;
            // Changing the folder drops what was read, so the next read uses the new folder's
            // file.
            set { testAppDir = value; info = null; read = false; }
        }

        // Where the running application is, which is where solo-install.json
        // sits whether the app is installed or run from a build folder.
        public static string AppDir => System.IO.Path.GetFullPath(testAppDir ?? System.AppContext.BaseDirectory);
        public static string FilePath => System.IO.Path.Combine(AppDir, FileName);

        static JsonObject info; static bool read;
        static JsonObject Info
        {
            get
            {
                if (read) return info;
                // Marked as read before parsing, so a missing or unreadable file is not retried.
                // It stays not installed until TestAppDir is set.
                read = true;
                // JSON that is not an object counts as no install file.
                try { if (System.IO.File.Exists(FilePath)) info = JsonNode.Parse(System.IO.File.ReadAllText(FilePath)) as JsonObject; }
                catch { info = null; }
                return info;
            }
        }

        static string S(string key)
        {
            try
            {
                JsonNode n = Info?[key];
                // Only string values count. For example, "version": 3 gives null.
                return n != null && n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : null;
            }
            catch { return null; }
        }

        public static bool Installed => Info != null;
        public static string Version => S("version");
        public static string Home => S("home");
        public static string InstallDir => S("install_dir");
        public static string TestRoot => S("test_root");

        // The engine lives under the application home, unless the install
        // file names another place for it.
        public static string EngineRoot => System.IO.Path.GetFullPath(
            S("engine_root") ?? System.IO.Path.Combine(SoloPaths.Home, "engine"));
        public static string EngineJson => System.IO.Path.Combine(EngineRoot, "engine.json");

        // The licence mode: the environment's say first, else the install
        // file's, else off.
        public static string LicenceMode
        {
            get
            {
                string fromEnv = Environment.GetEnvironmentVariable("CALSAVEL_SOLO_LICENCE");
                // An environment value of only spaces falls back to the file. The result is
                // lower-cased, so "Test" matches "test".
                return (string.IsNullOrWhiteSpace(fromEnv) ? (S("licence") ?? "off") : fromEnv)
                    .Trim().ToLowerInvariant();
            }
        }
    }

    // The standalone edition's licence.
    public static class SoloLicence
    {
        public const string TestApi = "http://127.0.0.1:8787";
        public const string LiveApi = "https://api.calsavel.example";
        // The product this build is: the software slug every request body
        // carries.
        public const string Product = "standalone";
        // Whether this is the release build.
        public const bool ReleaseBuild = true;
        // A switch for a test build.
        internal static bool TestRelease;
        // The environment flag a release AI job carries.
        public const string AiReleaseVar = "CALSAVEL_AI_RELEASE";
        public static void AiEnvironment(
            System.Collections.Generic.IDictionary<string, string> env, bool release = true)
        {
            // When not a release job, the flag is removed, so a value left in a reused environment
            // does not carry over.
            if (release) env[AiReleaseVar] = "1";
            else env.Remove(AiReleaseVar);
        }

        // The message for a PC with no licence and no way to get one.
        public const string OffLine =
            "Licence checks are off in this test version of " + Ui.Product + ".";
        // What the licence card shows in place of a licence, for a test
        // copy with licence checks off. Nothing refuses a run in that
        // copy, so there is nothing to activate and no licence to report:
        // the card says what is actually true instead of printing "No
        // licence activated" about something that is not the case.
        public const string OffCard =
            "Licence checks are off in this test version of " + Ui.Product +
            ": studies mesh and run without a licence, so there is no licence to activate here.";
        // What the review of a finished run says at the end of its notes,
        // in a test copy with no usable licence.
        public const string OffAiReview =
            "The AI review needs a licence, and licence checks are off in this test version of " +
            Ui.Product + ", so there is none on this PC: this run gets no AI review.";
        // The licence card's own title.
        public const string CardTitle = "Licence";

        // This build is always the release build.
        public static bool Release => true;

        // Licence checks are on in a release copy, or where the install
        // says test.
        public static bool On => Release || SoloInstall.LicenceMode == "test";
        public static bool Off => !On;

        public static string Api(string fromEnv, string fromFile)
        {
            string[] sources = { fromEnv, fromFile };
            foreach (string a in sources)
            {
                if (string.IsNullOrWhiteSpace(a)) continue;
                string u = a.Trim().TrimEnd('/');
                if (string.Equals(u, LiveApi, StringComparison.OrdinalIgnoreCase)) return LiveApi;
                if (IsLocal(u) && !Release) return u;
                Log.Write(Release && IsLocal(u)
                    ? "licence: " + u + " is a test copy: not used by the release build"
                    : "licence: " + u + " is not the Calsavel service: not used");
            }
            return LiveApi;
        }
        public static bool IsLocal(string url)
        {
            // A string that is not an absolute URI is not local. new Uri throws on it, and that is
            // caught.
            try { return new Uri(url).IsLoopback; } catch { return false; }
        }

        static System.Net.Http.HttpClient http;

        static string testSpki;

        // The verifying key to trust: in a release copy the live key; in a
        // test copy the key a test has named, else the test copy's own key
        // when there is no live key or the service is on this PC.
        public static string Key(string testCopySpki, string liveSpki, bool serviceOnThisPc)
        {
            if (!Release)
            {
                // A key named by a test comes before either built-in key.
                if (TestSpki != null) return TestSpki;
                return string.IsNullOrEmpty(liveSpki) || serviceOnThisPc ? testCopySpki : liveSpki;
            }
            return liveSpki;
        }

        public static System.Net.Http.HttpClient Http
        {
            // Built on first use with a 20-second timeout. The setter lets a caller supply its own
            // client.
            get => http ??= new System.Net.Http.HttpClient(new OnlyLocalInTests(new System.Net.Http.HttpClientHandler())) { Timeout = TimeSpan.FromSeconds(20) };
            set => http = value;
        }
        /// <summary>
        /// Never returns a test key in a release copy, whatever was set.
        /// </summary>
        public static string TestSpki { get => Release ? null : testSpki; set => testSpki = value; }

        private sealed class OnlyLocalInTests : System.Net.Http.DelegatingHandler
        {
            public OnlyLocalInTests(System.Net.Http.HttpMessageHandler inner) : base(inner) { }
            protected override Task<System.Net.Http.HttpResponseMessage> SendAsync(
                System.Net.Http.HttpRequestMessage req, System.Threading.CancellationToken ct)
                => base.SendAsync(req, ct);
        }

        // The shop's address.
        public static string ShopUrl => "https://calsavel.example/pricing";
        // Every place asked since start. Recorded BEFORE handing off: in a
        // sandbox (and a test copy) the handoff never happens, and the tests
        // still need to know whether a refusal or a top-up said where to go.
        public static readonly List<string> ShopAsked = new();

        public static void OpenShop()
        {
            // Recorded before the shell is asked. With no shop it records "(no shop)", so every
            // call leaves one entry.
            ShopAsked.Add(ShopUrl ?? "(no shop)");
            Log.Write("licence: shop asked for: " + (ShopUrl ?? "no shop for this version"));
            // A failure to open the browser is logged, not thrown.
            if (ShopUrl != null) { try { Ui.ShellOpen(ShopUrl); } catch (Exception e) { Log.Write("licence: shop: " + e.Message); } }
        }

        // Any link a licence control points at: the product's own page,
        // the account's guide.
        public static void Open(string url)
        {
            try { Ui.ShellOpen(url); } catch (Exception e) { Log.Write("licence: link " + url + ": " + e.Message); }
        }

        // The licence answer at start. The word about this version's plan
        // change comes first; otherwise a licence that needs attention
        // shows its card, unless the explore has already opened one. True
        // when a card was shown, so the caller can carry on opening the
        // page behind it.
        public static bool AtStart(bool exploreOpened, Action<Action> later = null)
        {
            // With checks off and no plan hook, nothing is shown and no server is asked.
            if (Off && !SoloPlan.Hooked) return false;
            // Ask the server in the background, so the first launch after
            // a licence expires shows the purchase route.
            if (On)
            {
                try { Licence.CheckInBackground(); }
                catch (Exception e) { Log.Write("licence at start: " + e.Message); }
            }
            // A second thing: the word about this version's plan change.
            // It waits until the window has sized itself (later), and
            // only once, no matter how many times the page is opened.
            Action changeOver = () => Owned(() => SoloPlan.ShowChangeOverOnce());
            // The plan change word takes the start's one card. The licence card is then not shown
            // at this start.
            if (SoloPlan.ChangeOver() != null)
            {
                // With no deferral, the word is shown at once, before the window may have sized
                // itself.
                if (later != null) later(changeOver); else changeOver();
                return true;
            }
            // Off is a decision already made, and a card the explore has
            // already asked for is not asked twice at one start.
            if (Off || exploreOpened || !Licence.NeedsAttention()) return false;
            // Waits until the window has sized itself: the card looks for
            // the window it is centred on, and must not find nothing.
            Action show = () => Owned(Licence.ShowAtStart);
            if (later != null) later(show); else show();
            return true;
        }

        // Centre over the app's window when it exists.
        internal static void Owned(Action show)
        {
            Ui.CentredOver(Ui.Owner as Form, show);
        }

        public static void ShowOff()
        {
            Ui.Notice(CardTitle, SoloPlan.Hooked ? SoloPlan.Line() : OffCard, true, Ui.Owner);
        }

        // The AI buttons' reason for not starting one, and the message the
        // AI senders give their caller's own feed in the same case. null
        // once the AI is allowed: with licence checks on, with a replay,
        // or once a licence file is in the request folder.
        public static string AiRefusal(string requestDir)
        {
            // requestDir is read only when checks are off and there is no replay, and then it must
            // not be null for Path.Combine.
            if (On || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CALSAVEL_AI_REPLAY"))) return null;
            return System.IO.File.Exists(System.IO.Path.Combine(requestDir, "licence.json")) ? null : OffAiLine;
        }

        // What the AI senders say in a test copy with no usable licence.
        public const string OffAiLine =
            "The AI features need a licence, and licence checks are off in this test version of " +
            Ui.Product + ", so there is none on this PC: nothing was sent to the AI.";

        static string Day(DateTime d) => d.ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

        // Whether a licence is an ended trial: expired under the trial plan
        // or a trial key, or a trial whose end has passed.
        public static bool TrialEnded(Licence.Token t, string key = null)
        {
            // && binds before ||, so there are two cases. One is expired with the trial plan or a
            // TRIAL- key. The other is any trial whose end is now or past. A null token is never
            // an ended trial.
            return t != null && (t.Status == "expired" && (t.Plan == "Calsavel trial" || key?.StartsWith("TRIAL-") == true) ||
                                 t.Trial && t.Ends is { } e && DateTime.UtcNow >= e);
        }
        // Every trial card comes from the plan's own line.
        public static string TrialLine(Licence.Token t) => SoloPlan.Line();
        public static string TrialEndedLine(Licence.Token t) => SoloPlan.Line();

        // A request body: its own fields, plus the product field on every
        // body that does not name one itself.
        public static string Body(object body)
        {
            // A body that does not serialise to an object, such as null or a string, becomes an
            // empty object. Its body then carries only the product.
            JsonObject o = JsonSerializer.SerializeToNode(body) as JsonObject ?? new JsonObject();
            // A body that names product keeps its own value, even a null one.
            if (!o.ContainsKey("product")) o["product"] = Product;
            return o.ToJsonString();
        }
    }

    // Whether a newer installer could be offered to this install, and how
    // it is read, downloaded and checked.
    public static class SoloUpdate
    {
        // The update notice's home. A release copy reads only this.
        public const string DefaultUrl = "https://downloads.calsavel.example/latest-standalone.json";
        public const string SetupPattern = "Calsavel-CFD-Setup*.exe";

        public static Func<string, Task<string>> TestFetch;
        public static Func<string, Task<byte[]>> TestDownload;

        public static string Url
        {
            get
            {
                // Reserved for local test notices. A customer copy names only DefaultUrl.
                string fromEnv = Environment.GetEnvironmentVariable("CALSAVEL_UPDATE_URL");
                if (string.IsNullOrWhiteSpace(fromEnv)) return DefaultUrl;
                // In a release copy, only a local fixed-disk notice may replace the default
                // address.
                if (SoloLicence.Release && LocalFeedPath(fromEnv) == null) return DefaultUrl;
                return fromEnv.Trim();
            }
        }

        // The local notice a test says to read, or null when what it named is
        // not an ordinary file on a fixed disk of this PC.
        public static string LocalFeedPath(string value)
        {
            string v = (value ?? "").Trim();
            // UNC paths in either slash form are refused before parsing.
            if (v.StartsWith(@"\\") || v.StartsWith("//")) return null;
            if (!Uri.TryCreate(v, UriKind.Absolute, out Uri u) || !u.IsFile ||
                u.IsUnc || !string.IsNullOrEmpty(u.Host)) return null;
            string p = u.LocalPath;
            // Only rooted paths such as C:\ (or / on Linux) reach the drive check.
            if (p.StartsWith(@"\\") || !Path.IsPathRooted(p)) return null;
            try
            {
                // The path's root names the drive, such as "C:\". Removable, network and optical
                // drives are refused.
                if (new DriveInfo(Path.GetPathRoot(p)).DriveType != DriveType.Fixed) return null;
            }
            catch { return null; }
            return File.Exists(p) ? p : null;
        }

        // Only one place on the internet is installed from: the downloads
        // HTTPS site, on its default port and with no user in the address.
        public static bool IsDownloadAddress(string url)
        {
            // An explicit :443 still counts as the default port. Any other port, or a
            // user:password@ part, is refused. The host is compared without case.
            return Uri.TryCreate(url ?? "", UriKind.Absolute, out Uri u)
                && u.Scheme == Uri.UriSchemeHttps && u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo)
                && string.Equals(u.Host, "downloads.calsavel.example", StringComparison.OrdinalIgnoreCase);
        }

        // The installer the update notice names, downloaded and then held
        // to the notice: a wrong address, a wrong size or a wrong SHA-256
        // means it is never started.
        internal static async Task<byte[]> Download(System.Net.Http.HttpClient http, Update.Info i)
        {
            // The address is checked before any byte is fetched.
            if (!IsDownloadAddress(i.url)) throw new Exception(
                "its file is not a Calsavel download address (https://downloads.calsavel.example/), so nothing was downloaded");
            byte[] b = TestDownload != null ? await TestDownload(i.url) : await http.GetByteArrayAsync(i.url);
            // With no SHA-256, a release copy refuses the file. Any other copy accepts it
            // unchecked.
            if (string.IsNullOrWhiteSpace(i.sha256))
            {
                if (SoloLicence.Release) throw new Exception(
                    "the update notice names no SHA-256 for its file, so it was not started");
                return b;
            }
            string got = Convert.ToHexString(SHA256.HashData(b));
            // Size is checked only when the notice gives one. The hash is compared without case
            // because ToHexString writes upper case.
            if (i.size is { } want && b.Length != want
                || !string.Equals(got, i.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new Exception(
                    "the download is not the file the update notice names (its size or SHA-256 differs), so it was not started");
            return b;
        }

        // The address a start read runs against. A release copy uses Url;
        // a test copy only a local notice that exists or a loopback web
        // address, and null otherwise.
        public static string StartUrl
        {
            get
            {
                if (SoloLicence.Release) return Url;
                string fromEnv = Environment.GetEnvironmentVariable("CALSAVEL_UPDATE_URL");
                if (string.IsNullOrWhiteSpace(fromEnv)
                    || !Uri.TryCreate(fromEnv.Trim(), UriKind.Absolute, out Uri u)) return null;
                if (u.IsFile)
                    return File.Exists(u.LocalPath) ? u.AbsoluteUri : null;
                // A web notice counts only if it is http or https on loopback.
                return (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
                    && u.IsLoopback ? u.AbsoluteUri : null;
            }
        }

        // Starts the update check at start, where there is an address to
        // read. True when the check was asked.
        public static bool CheckAtStart()
        {
            // A release copy needs only a start address. A test copy also needs Url to equal the
            // trimmed environment value.
            if (StartUrl == null || !SoloLicence.Release
                && !string.Equals(Url, Environment.GetEnvironmentVariable("CALSAVEL_UPDATE_URL")?.Trim(),
                    StringComparison.Ordinal)) return false;
            Update.CheckInBackground();
            return true;
        }

        // Whether this copy must update before it runs.
        public static bool Required
            => StartUrl != null && Update.Required && Update.Available != null;

        // The test package of this version in the folder of a local update
        // notice, else null: a zip first, else a folder holding its install
        // file, under the current name and then the older one.
        public static string PackageFor(string url, string version)
        {
            // Only a file notice has a folder to look in. A web notice or a blank version finds
            // nothing.
            if (string.IsNullOrWhiteSpace(version)
                || !Uri.TryCreate(url ?? "", UriKind.Absolute, out Uri u) || !u.IsFile) return null;
            string folder = Path.GetDirectoryName(u.LocalPath);
            if (folder == null || !Directory.Exists(folder)) return null;
            (string package, string cmd)[] forms = { (PackagePrefix, SetupCmd), (OldPackagePrefix, OldSetupCmd) };
            // Current names are tried first, then the older ones. A zip wins over a folder under
            // the same name.
            foreach (var (product, cmd) in forms)
            {
                // For version "2.1", the current prefix gives "Calsavel-CFD-2.1-TEST-".
                string mid = product + version + "-TEST-";
                // The last name in ordinal order wins. For example, "…-TEST-3.zip" comes after
                // "…-TEST-10.zip" because '3' > '1'.
                string zip = Directory.GetFiles(folder, mid + "*.zip").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).LastOrDefault();
                if (zip != null) return zip;
                // A folder counts only if it holds the matching install file.
                string dir = Directory.GetDirectories(folder, mid + "*").Where(d => File.Exists(Path.Combine(d, cmd))).OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal).LastOrDefault();
                if (dir != null) return dir;
            }
            return null;
        }

        // The install file in a package, by the package's name.
        public static string SetupCmdFor(string package)
        {
            string name = Path.GetFileName(package ?? "");
            // Any name that does not start with the older prefix gets the current install file.
            return name.StartsWith(OldPackagePrefix, StringComparison.OrdinalIgnoreCase) ? OldSetupCmd
                : SetupCmd;
        }

        // What to tell the user about installing a test version, and the
        // package it is in, if there is one on this PC.
        public static (string text, string package) InstallWords(string url, string version)
        {
            string package = PackageFor(url, version);
            // A zip must be unzipped before its install file can be run.
            if (package != null && package.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return ($"{Ui.Product} {version} is a test package that is not signed, so {Ui.Product} cannot " +
                    $"install it by itself. Close {Ui.Product}, unzip {package} and double-click \"{SetupCmdFor(package)}\" " +
                    $"in it: your licence, settings, studies and results stay.", package);
            if (package != null)
                return ($"{Ui.Product} {version} is a test package that is not signed, so {Ui.Product} cannot " +
                    $"install it by itself. Close {Ui.Product} and double-click \"{SetupCmdFor(package)}\" " +
                    $"in {package}: your licence, settings, studies and results stay.", package);
            // The words differ for a local notice with no package beside it and for a web notice.
            bool local = Uri.TryCreate(url ?? "", UriKind.Absolute, out Uri u) && u.IsFile;
            return (local
                ? $"The update file names {Ui.Product} {version}, but its test package is not beside it in {Path.GetDirectoryName(u.LocalPath)}, so there is nothing to install on this PC. " +
                  "Nothing was changed."
                : $"The update file names {Ui.Product} {version}, but this test version installs only from a test package on this PC, and its update file is not a file here. " +
                  "Nothing was changed.", null);
        }

        // Reads the update notice: a local file directly, else over the web.
        public static async System.Threading.Tasks.Task<string> Read(System.Net.Http.HttpClient http, string url)
        {
            // A file notice is read from disk and never goes through TestFetch or the web.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri u) && u.IsFile) return await File.ReadAllTextAsync(u.LocalPath);
            return TestFetch != null ? await TestFetch(url) : await http.GetStringAsync(url);
        }

        // The package names and their install files, current and older.
        public const string PackagePrefix = "Calsavel-CFD-";
        public const string SetupCmd = "Install Calsavel CFD.cmd";
        public const string OldPackagePrefix = "Calsavel-Solo-";
        public const string OldSetupCmd = "Install Calsavel Solo.cmd";

        internal static bool Install(Update.Info i, IWin32Window owner)
        {
            // Nothing newer, or no notice, counts as done, with nothing installed.
            if (i == null || !Update.Newer(i.version, AddInServer.Ver))
            {
                Log.Write("update: " + i?.version + " is not newer than " + AddInServer.Ver + ": nothing to install");
                return true;
            }
            // A release copy installs nothing here and returns false.
            if (SoloLicence.Release) return false;
            var (text, package) = InstallWords(Url, i?.version);
            Log.Write("update: install asked for " + i?.version + ": " + (package ?? "no package on this PC"));
            // With no package on this PC, the words are shown and nothing else happens.
            if (package == null) { Ui.Notice("update", text, false, owner); return true; }
            // /select opens Explorer with the package highlighted. Any failure is logged and the
            // call still returns true.
            if (Ui.Choice("update", text, "Show it in Explorer", "Close"))
                try { Ui.ShellOpen("explorer.exe", "/select,\"" + package + "\""); }
                catch (Exception e) { Log.Write("update: explorer: " + e.Message); }
            return true;
        }
    }
}
