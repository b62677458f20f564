using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsavel.Shell
{
    /// <summary>
    /// The six steps of a study and their states (done, sug, todo, warn, bad). The
    /// confirmations (the OK of a step's page) are kept as attributes of the part, one set per
    /// study.
    /// </summary>
    public static class StepsModel
    {
        /// <summary>
        /// Indexes into the list Evaluate returns, counted from 0; the Number shown to the engineer
        /// is one higher, so Mesh is index 3 and step 4.
        /// </summary>
        public const int Count = 6;
        public const int Geometry = 0, Boundaries = 1, FluidFlow = 2, Mesh = 3, Run = 4, Post = 5;
        public static readonly string[] Titles =
            { "Geometry", "Boundaries", "Fluid & flow", "Mesh", "Run", "Post-processing" };

        public const string ConfirmSet = "Calsavel.Confirm";
        public const string RunsSet = "Calsavel.Runs";
        public const string MeshSet = "Calsavel.Mesh";
        public const string FlowSet = "Calsavel.Flow";

        // a study's own attribute scope ("s1" keeps the bare names of a first study)
        public static string Key(string baseName, string studyId) =>
            studyId == "s1" ? baseName : baseName + "." + studyId;

        /// <summary>Whether one step of the study is confirmed (geometry included).</summary>
        public static bool Confirmed(IPartModel part, string studyId, string step)
        {
            var set = part.Attributes("", Key(ConfirmSet, studyId));
            return set != null && set.TryGetValue(step, out var v) && v == "1";
        }

        /// <summary>The OK of one step's page.</summary>
        public static void Confirm(IPartModel part, string studyId, string step, bool yes = true)
        {
            // The stored set is copied into a new dictionary and written back whole, so the other
            // steps' confirmations are kept when one step changes.
            var cur = part.Attributes("", Key(ConfirmSet, studyId))
                          ?.ToDictionary(kv => kv.Key, kv => kv.Value) ?? new Dictionary<string, string>();
            // Withdrawing a confirmation writes "0" rather than removing the key; Confirmed counts
            // only "1".
            cur[step] = yes ? "1" : "0";
            part.SetAttributes("", Key(ConfirmSet, studyId), cur);
        }

        /// <summary>
        /// What keeps the part out of a study, in the engineer's words: bodies that are not
        /// closed solids, and the errors of the bodies and of the file.
        /// </summary>
        public static List<string> PartIssues(IPartModel part)
        {
            var issues = new List<string>();
            var bodies = part.ShownBodies.ToList();
            // With no bodies the other checks have nothing to look at, so this stays the only
            // issue.
            if (bodies.Count == 0)
            {
                issues.Add("the part has no bodies");
                return issues;
            }
            var open = bodies.Where(b => !b.Solid || !b.Closed).Select(b => b.Name).ToList();
            if (open.Count > 0) issues.Add("not closed solids: " + string.Join(", ", open));
            foreach (var b in bodies)
                foreach (var p in b.Problems.Where(p => p.Severity == "error"))
                    issues.Add(b.Name + ": " + p.Text);
            foreach (var p in part.Problems.Where(p => p.Severity == "error" && p.Code != "no_solids"))
                issues.Add(p.Text);
            return issues;
        }

        /// <summary>The six states of the study, read in order.</summary>
        public static List<StepState> Evaluate(IPartModel part, string studyId = null)
        {
            // A null study means the active one, so callers without a study id still get its
            // states.
            studyId ??= part.ActiveStudyId;
            var s = Enumerable.Range(1, Count)
                .Select(i => new StepState { Number = i, Title = Titles[i - 1] }).ToList();
            var issues = PartIssues(part);

            // 1 Geometry: a part that cannot make a study is bad; until the page is confirmed
            // the step is a suggestion; once confirmed, warnings that are left make it a warning.
            var warnings = part.ShownBodies.SelectMany(b => b.Problems.Where(p => p.Severity == "warning")
                    .Select(p => b.Name + ": " + p.Text))
                .Concat(part.Problems.Where(p => p.Severity == "warning").Select(p => p.Text))
                .Concat(part.Notices.Where(p => p.Severity == "warning").Select(p => p.Text))
                .ToList();
            // Issues come before the confirmation: a confirmed part that can no longer make a
            // study turns bad again.
            if (issues.Count > 0)
            {
                s[0].State = "bad";
                s[0].Missing.AddRange(issues);
            }
            else if (!Confirmed(part, studyId, "geometry"))
            {
                SetStepState(s[0], "sug", "open Geometry and say where the fluid is (then OK)");
                // The warnings are listed already, but the step stays a suggestion until it is
                // confirmed.
                s[0].Missing.AddRange(warnings);
            }
            else if (warnings.Count > 0) { s[0].State = "warn"; s[0].Missing.AddRange(warnings); }
            else s[0].State = "done";

            // 2 Boundaries: an inlet and an outlet are what a study needs; the step ticks when
            // its page is confirmed as well.
            var roles = part.Tags.Values.Select(t => t.Role)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Roles are compared ignoring case, so a tag with role "inlet" counts as an inlet.
            bool hasIn = roles.Contains("Inlet"), hasOut = roles.Contains("Outlet");
            if (!(hasIn && hasOut))
                SetStepState(s[1], "todo", "At least one inlet and one outlet must be defined.");
            else if (!Confirmed(part, studyId, "boundaries"))
                SetStepState(s[1], "sug", "open Boundaries and check the inlets and outlets (then OK)");
            else s[1].State = "done";

            // 3 Fluid & flow: done once its OK is given; until then the medium is suggested.
            if (Confirmed(part, studyId, "fluid"))
                s[2].State = "done";
            else SetStepState(s[2], "sug", "suggested: " + Medium(part, studyId) + "; open Fluid & flow and click OK to confirm");

            // 4 Mesh: a confirmed level ticks; otherwise the page holds the Standard suggestion,
            // ready to confirm.
            var level = MeshLevel(part, studyId);
            // A confirmation with no stored level does not tick the step; the page shows Standard
            // until a level is saved.
            if (Confirmed(part, studyId, "mesh") && level != null) s[3].State = "done";
            else SetStepState(s[3], "sug", "suggested: " + (level ?? "Standard") + "; open Mesh to see the estimate and confirm");

            // 5 Run, 6 Post-processing: both stay to do; the note says whether there is a run.
            if (!AnyRun(part, studyId))
            {
                // Run and Post-processing never become done here, so Next always stops at step 5
                // or before.
                SetStepState(s[4], "todo", "no run yet");
                SetStepState(s[5], "todo", "no run yet");
            }
            else
            {
                SetStepState(s[4], "todo", "the run windows show this run");
                SetStepState(s[5], "todo", "open Post-processing for the results");
            }
            return s;
        }

        /// <summary>The study's medium text (air at 20 °C until the Fluid & flow page says otherwise).</summary>
        public static string Medium(IPartModel part, string studyId)
        {
            var set = part.Attributes("", Key(FlowSet, studyId));
            // A blank or whitespace medium counts as unset and falls back to air.
            return set != null && set.TryGetValue("medium", out var m) && !string.IsNullOrWhiteSpace(m)
                ? m : "Air (20 °C)";
        }

        public static string MeshLevel(IPartModel part, string studyId)
        {
            var set = part.Attributes("", Key(MeshSet, studyId));
            // Null means no level is stored; callers show "Standard" in its place.
            return set != null && set.TryGetValue("level", out var l) && !string.IsNullOrWhiteSpace(l)
                ? l : null;
        }

        public static bool AnyRun(IPartModel part, string studyId)
        {
            var runs = part.Attributes("", Key(RunsSet, studyId));
            // Any key beginning with "run" counts as a run, whatever its value.
            return runs != null && runs.Keys.Any(k => k.StartsWith("run"));
        }

        /// <summary>The one next action and the number of the step it belongs to.</summary>
        public static (int step, string text) Next(List<StepState> st)
        {
            for (int i = 0; i < 4; i++)
                if (st[i].State is "todo" or "bad" or "sug")
                {
                    var why = st[i].Missing.FirstOrDefault();
                    // the line names the step, then what to do in it
                    return (i, $"Next: {i + 1} {Titles[i]}{(why != null ? " · " + why : "")}");
                }
            if (st[4].State != "done") return (4, "Next: 5 Run · a quick look first (about a minute, it checks the set-up)");
            return (5, st[5].State == "done" ? "Next: 6 Post-processing · the results are ready"
                                             : "Next: wait for the run · post-processing opens when it is done");
        }

        /// <summary>The part-node marker: the worst state anywhere.</summary>
        public static string Worst(List<StepState> st) =>
            st.Any(x => x.State == "bad") ? "bad" :
            st.Any(x => x.State == "warn") ? "warn" :
            st.Any(x => x.State == "sug") ? "sug" :
            st.All(x => x.State == "done") ? "done" : "todo";

        internal static void SetStepState(StepState s, string state, string msg = null)
        {
            s.State = state;
            // A null message changes the state and leaves Missing as it was.
            if (msg != null) s.Missing.Add(msg);
        }
    }
}
