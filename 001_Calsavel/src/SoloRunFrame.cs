using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
namespace Calsavel
{
    public static class SoloRunFrame
    {
        /// <summary>The up direction the run that is already there was solved with. First from the run's
        /// summary, in the results folder or the job folder's "results"; where that does not say one, from
        /// the job file in the job folder or the results folder. Null where neither holds.</summary>
        public static string RunUp(string jobFolder, string resDir)
        {
            // The results folder is tried before the job folder's "results"; a null entry is
            // skipped and the first usable axis wins.
            foreach (string c in new[] { resDir,
                jobFolder == null ? null : System.IO.Path.Combine(jobFolder, "results") })
                try {
                    string p = c == null ? null : System.IO.Path.Combine(c, "summary.json");
                    if (p == null || !System.IO.File.Exists(p)) continue;
                    using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(p));
                    // Anything other than a three-number "up" array falls through to the next
                    // folder, then to the job files.
                    if (doc.RootElement.TryGetProperty("frame", out JsonElement fr)
                        && fr.ValueKind == JsonValueKind.Object
                        && fr.TryGetProperty("up", out JsonElement up)
                        && up.ValueKind == JsonValueKind.Array && up.GetArrayLength() == 3
                        && up.EnumerateArray().All(x => x.ValueKind == JsonValueKind.Number)) {
                        string a = Axis(up.EnumerateArray().Select(x => x.GetDouble()).ToArray());
                        // An up that lies off any single axis does not end the search.
                        if (a != null) return a;
                    }
                } catch (System.Exception ex) { Log.Write("run frame: " + ex.Message); }
            // Job files are read in the opposite order: job folder first, then results folder.
            foreach (string d in new[] { jobFolder, resDir })
                try {
                    string j = d == null ? null : System.IO.Path.Combine(d, "job.json");
                    if (j == null || !System.IO.File.Exists(j)) continue;
                    using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(j));
                    // The string is returned as written, without being put into Axis form.
                    if (doc.RootElement.TryGetProperty("up_axis", out JsonElement v)
                        && v.ValueKind == JsonValueKind.String) return v.GetString();
                } catch (System.Exception ex) { Log.Write("run frame: " + ex.Message); }
            return null;
        }
        /// <summary>The up vector as an axis in file form ("+Z"); null where there is no vector or it does not
        /// lie along one axis.</summary>
        public static string Axis(double[] v)
        {
            if (v == null || v.Length != 3) return null;
            double n = System.Math.Sqrt(v.Sum(x => x * x));
            // Guards the division below against a zero vector.
            if (n < 1e-12) return null;
            int i = Enumerable.Range(0, 3).OrderByDescending(k => System.Math.Abs(v[k])).First();
            // Example: (0, 0.02, -1) gives n ≈ 1.0002 and 1/1.0002 ≈ 0.9998, so "-Z"; (0, 0.1, 1)
            // gives 1/1.005 ≈ 0.995, so null. Two equal largest parts never pass.
            if (System.Math.Abs(v[i]) / n < 0.999) return null;
            return (v[i] < 0 ? "-" : "+") + "XYZ"[i];
        }
        /// <summary>The up direction this run was solved with, where the part's flow is external or not
        /// known; null for an internal flow.</summary>
        public static string RunUpFor(string jobFolder, string resDir, CadShape.PartDocument doc)
        {
            try {
                // A null part counts as internal, so no run up is looked for.
                var t = doc == null ? FlowType.Internal : Study.Analyse(doc).Type;
                return t == FlowType.ExternalBox || t == FlowType.ExternalAuto ? RunUp(jobFolder, resDir) : null;
            } catch (System.Exception ex) { Log.Write("run frame: " + ex.Message); return null; }
        }

        /// <summary>The up direction this run was solved with and the study's up now, where the two differ.
        /// Null where they do not: no run up known, no part, an internal flow, no study up, or the same
        /// up in both.</summary>
        public static (string run, string now)? Differs(string jobFolder, string resDir, CadShape.PartDocument doc)
        {
            try {
                string was = RunUp(jobFolder, resDir);
                // With no run up known, the part is not analysed at all.
                if (was == null || doc == null) return null;
                var st = Study.Analyse(doc);
                if (st.Type != FlowType.ExternalBox && st.Type != FlowType.ExternalAuto) return null;
                return !string.IsNullOrEmpty(st.UpAxis) && st.UpAxis != was ? (was, st.UpAxis) : null;
            } catch (System.Exception ex) { Log.Write("run frame, now: " + ex.Message); return null; }
        }

        public static string Line(string runUp, string studyUp)
            => $"This run was solved with up {SoloUpConfirm.Pretty(runUp)}: its lift, side force and the moments' "
             + $"names (pitch, yaw, roll) are along {SoloUpConfirm.Pretty(runUp)}. The study's up is now "
             + $"{SoloUpConfirm.Pretty(studyUp)}: run it again for lift along {SoloUpConfirm.Pretty(studyUp)}.";

        public static string Short(string runUp, string studyUp)
            => $"Along {SoloUpConfirm.Pretty(runUp)}, this run's up. Run again for lift along "
             + $"{SoloUpConfirm.Pretty(studyUp)}.";

        /// <summary>The assumption that states the run's up against the study's. Null where there is no
        /// disagreement to state. One id, whichever way the two disagree.</summary>
        public static Assumption AssumptionOf((string run, string now)? d)
            => d.HasValue && d.Value.run != null && d.Value.now != null
                ? new Assumption {
                    Id = "boundary.up_of_the_run", Category = "boundary", Weight = "may_change",
                    Text = Line(d.Value.run, d.Value.now), What = "up direction of the run",
                    Is = SoloUpConfirm.Pretty(d.Value.run), Source = "picked", Action = "open:run", Index = -1 }
                : null;

        /// <summary>
        /// Must match the Id set in AssumptionOf.
        /// </summary>
        public const string AssumptionId = "boundary.up_of_the_run";
    }
}
