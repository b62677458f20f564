namespace Calsavel
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using System.Text.RegularExpressions;

    /// <summary>
    /// How long a job folder's path may be, and the names Calsavel gives jobs so the paths still fit under the Windows path limit.
    /// </summary>
    public static class SoloJobPath
    {
        /// <summary>How long the longest path under the working folder may be: 20 below the Windows limit, since the solver names some of its files during the run.</summary>
        public const int Limit = 240;

        /// <summary>The longest a file path may be on Windows.</summary>
        public const int MaxPath = 260;

        /// <summary>Characters the solver's own files add below the case folder's slug.</summary>
        public const int EngineDepth = 100;

        /// <summary>Characters added below the job folder itself.</summary>
        public const int JobDepth = 40;

        /// <summary>Names are not shortened below this many characters; a name that still cannot fit is refused.</summary>
        public const int MinWords = 6;

        /// <summary>The longest the job folder's own slug may be.</summary>
        public const int SlugMax = 48;

        /// <summary>How much of a long slug is kept before its hash tail.</summary>
        public const int SlugKeep = 40;

        /// <summary>
        /// A whole run of other characters becomes one "_": "My part.step" gives
        /// "job_My_part_step". Trim('_') drops the runs at either end, and a null name gives
        /// "job_".
        /// </summary>
        static readonly Regex NotAlnum = new Regex("[^A-Za-z0-9]+", RegexOptions.CultureInvariant);

        /// <summary>The full slug for a job name: "job_" followed by the name with every run of other characters turned into "_".</summary>
        public static string FullSlug(string jobName)
            => "job_" + NotAlnum.Replace(jobName ?? "", "_").Trim('_');

        /// <summary>The job folder's slug: the full slug, or for a long name its first SlugKeep characters with a short hex hash of the name.</summary>
        public static string Slug(string jobName)
        {
            string slug = FullSlug(jobName);
            if (slug.Length <= SlugMax) return slug;
            // The hash is of the name, not the slug, so names that differ only in punctuation get
            // different tails.
            var hash = System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(jobName ?? ""));
            // A 60-character slug becomes 40 kept characters, "_" and 8 hex digits: 49 characters.
            return slug.Substring(0, SlugKeep) + "_" + Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
        }

        /// <summary>
        /// The slug to use for this job under the given roots: where the short slug differs from the full one, the full slug is kept when a folder with it already exists and none with the short slug does, so a job made again keeps its folder.
        /// </summary>
        public static string SlugIn(string jobName, params string[] roots)
        {
            string final = Slug(jobName);
            string full = FullSlug(jobName);
            // Names short enough to keep their full slug have only one folder name, and need no
            // folder check.
            if (final == full) return final;
            try
            {
                bool free = !roots.Any(r => r != null && System.IO.Directory.Exists(System.IO.Path.Combine(r, final)));
                bool taken = roots.Any(r => r != null && System.IO.Directory.Exists(System.IO.Path.Combine(r, full)));
                if (free && taken) return full;
            }
            catch { }
            // Any error while looking at the roots falls back to the short slug.
            return final;
        }

        /// <summary>The longest path the job can reach, under cases/ or run/ with the slug, or under jobs/ with the job name.</summary>
        public static int Longest(string home, string jobName)
        {
            // A relative home is made full first, so its real length counts.
            home = System.IO.Path.GetFullPath(home);
            int slug = Slug(jobName).Length;
            int engine = System.Math.Max(System.IO.Path.Combine(home, "cases").Length,
                    System.IO.Path.Combine(home, "run").Length) + 1 + slug + EngineDepth;
            // Example: with "…\cases" 30 characters long and a 20-character slug, the engine side
            // is 30 + 1 + 20 + 100 = 151; a 50-character name under a 29-character jobs path gives
            // 29 + 1 + 50 + 40 = 120; 151 is returned.
            int job = System.IO.Path.Combine(home, "jobs").Length + 1 + jobName.Length + JobDepth;
            return System.Math.Max(engine, job);
        }

        /// <summary>
        /// The job's name: part · study · tail. Where its paths would not fit, the longer of part and study is shortened a character at a time; where they still cannot fit, null is returned with the refusal.
        /// </summary>
        public static string Name(string home, string part, string study, string tail, out string refusal)
        {
            refusal = null;
            string Make(string p, string s)
                => $"{SoloFileName.Safe(p, "Part", int.MaxValue)} · {SoloFileName.Safe(s, "Study", int.MaxValue)} · {tail}";
            string name = Make(part, study);
            if (Longest(home, name) <= Limit) return name;
            string p = part ?? "", s = study ?? "";
            while (true)
            {
                // The longer of part and study is cut; a tie cuts part. Once both are down to
                // MinWords, the loop ends with a refusal.
                bool shortenPart = Words(p) > MinWords && (Words(s) <= MinWords || Words(p) >= Words(s));
                bool shortenStudy = !shortenPart && Words(s) > MinWords;
                if (shortenPart) p = Shorter(p);
                else if (shortenStudy) s = Shorter(s);
                else break;
                string candidate = Make(p, s);
                // Each cut measures the whole name again, tail included.
                if (Longest(home, candidate) <= Limit) return candidate;
            }
            // The length reported is that of the shortest name reached.
            refusal = $"This run cannot start: Calsavel's working folder {System.IO.Path.GetFullPath(home)} is too deep for the paths "
                + $"the solver writes. Even with a short run name they could reach {Longest(home, Make(p, s))} characters, and Calsavel needs them to stay within {Limit}. "
                + $"Windows stops at {MaxPath}, and we keep {MaxPath - Limit} free because the solver names some of its files during the run. "
                + "A shorter Windows user name (its folder under C:\\Users) avoids it.";
            return null;
        }

        /// <summary>
        /// A job's name on screen: its folder's name, unless that name was shortened, where part and study are read back from the folder's job.json.
        /// </summary>
        public static string Shown(string jobFolder)
        {
            string name = System.IO.Path.GetFileName(
                (jobFolder ?? "").TrimEnd('\\', '/'));
            // A name with neither mark was not shortened and is shown as it stands.
            if (name.IndexOf('…') < 0 && name.IndexOf(" ~", System.StringComparison.Ordinal) < 0)
                return name;
            try
            {
                using var doc = JsonDocument.Parse(
                    System.IO.File.ReadAllText(System.IO.Path.Combine(jobFolder, "job.json")));
                var r = doc.RootElement;
                string part = r.TryGetProperty("part", out var p) && p.ValueKind == JsonValueKind.String
                    ? System.IO.Path.GetFileNameWithoutExtension(p.GetString()) : null;
                string study = r.TryGetProperty("study", out var s) && s.ValueKind == JsonValueKind.String
                    ? s.GetString() : null;
                // The tail is everything after the last " · ", so a part or study holding " · "
                // does not move it.
                int time = name.LastIndexOf(" · ", System.StringComparison.Ordinal);
                if (string.IsNullOrEmpty(part) || string.IsNullOrEmpty(study) || time < 0) return name;
                return $"{part} · {study} · {name.Substring(time + 3)}";
            }
            catch { return name; }
        }

        /// <summary>The length of a name without a trailing ellipsis.</summary>
        static int Words(string w) => (w ?? "").TrimEnd('…').Length;

        /// <summary>One character shorter, keeping a surrogate pair whole, ending in an ellipsis.</summary>
        static string Shorter(string w)
        {
            // Words ignores the trailing ellipsis, so each call removes a real character: "Housing
            // v2…" becomes "Housing v…".
            string t = w.TrimEnd('…');
            int cut = t.Length - 1;
            if (cut > 0 && char.IsLowSurrogate(t[cut]) && char.IsHighSurrogate(t[cut - 1])) cut--;
            // Separators left at the end are trimmed, so "Housing v" gives "Housing…", not
            // "Housing …".
            t = t.Substring(0, System.Math.Max(0, cut)).TrimEnd(' ', '.', '·', '-', '_');
            return t + "…";
        }
    }
}
