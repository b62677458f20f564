using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Calsavel
{
    public sealed class ProjectOpen
    {
        /// <summary>
        /// Read only by FoundAgain to name the kinds that were found again.
        /// </summary>
        internal bool FoundFaces, FoundBodies, FoundContacts;

        /// <summary>The part that was checked and re-read.</summary>
        public StepPartModel? Part { get; init; }

        /// <summary>The project folder.</summary>
        public string Folder { get; internal set; }

        /// <summary>True when the folder was put beside the part.</summary>
        public bool Beside { get; internal set; }

        /// <summary>True when there was already a project at the path.</summary>
        public bool Existing { get; internal set; }

        /// <summary>When it was last saved, if it has been.</summary>
        public System.DateTime? SavedUtc { get; internal set; }

        public string? UpFromStudies { get; internal set; }

        /// <summary>True when the STEP file has changed since the project was saved.</summary>
        public bool Changed { get; internal set; }

        /// <summary>Why a project already at the path was left alone, and not opened.</summary>
        public string? Refused { get; internal set; }

        /// <summary>Why the placement was found somewhere other than the saved <c>part</c> path, when it
        /// was.</summary>
        public string? WhereNote { get; internal set; }

        /// <summary>A settings file there that no longer names the STEP file that is there.</summary>
        public string? LeftBehind { get; internal set; }

        /// <summary>The reply of the match.</summary>
        public JsonObject? MatchReply { get; internal set; }

        /// <summary>How many bodies the match said something about.</summary>
        public int BodiesToCheck { get; internal set; }

        /// <summary>What was found again, in the words the user reads.</summary>
        private string FoundAgain(string where)
        {
            var kinds = new List<string>();
            if (FoundFaces) kinds.Add("face");
            if (FoundBodies) kinds.Add("body");
            if (FoundContacts) kinds.Add("contact");
            // With no flag set there is nothing specific to name, so only the general sentence is
            // given.
            if (kinds.Count == 0) return "The set-up came with it.";
            // Joins the kinds with commas and a final "and": three give "face, body and contact",
            // two give "face and body", one stands alone.
            string p = kinds.Count == 1 ? kinds[0] : string.Join(", ", kinds.Take(kinds.Count - 1)) + " and " + kinds[kinds.Count - 1];
            return $"Every {p} with a setting was found again{where}.";
        }

        /// <summary>The name of the study this was made from, when that was what was done.</summary>
        public string? VariantOf { get; internal set; }

        /// <summary>The sentences to show the user, in the order to show them.</summary>
        public List<string> Sentences
        {
            // Builds a new list on each read, so changes to the returned list are not kept.
            get
            {
                var s = new List<string>();
                // Refusal, placement note and left-behind file come before any sentence about the
                // change.
                if (Refused is not null) s.Add(Refused);
                if (WhereNote is not null) s.Add(WhereNote);
                if (LeftBehind is not null) s.Add(LeftBehind);
                // Only NotPlaced decides this; the found flags do not.
                bool settingsKept = NotPlaced.Count == 0;
                // This case comes first and takes both the variant and the plain changed case, so
                // neither FoundAgain nor the "Run it" hint is shown while bodies still need
                // checking. It needs all three: a changed file, nothing in NotPlaced, and
                // BodiesToCheck above zero.
                if (Changed && settingsKept && BodiesToCheck > 0)
                {
                    s.Add(VariantOf is not null
                        ? $"This is a new project: a variant of {VariantOf}, with its set-up and its runs. The set-up came with it, and there is something for you to check."
                        : "The STEP file has changed since the project was saved. The set-up came with it, and there is something for you to check.");
                }
                else if (Changed && VariantOf is not null)
                {
                    s.Add(settingsKept
                        ? $"This is a new project: a variant of {VariantOf}, with its set-up and its runs. {FoundAgain(" in this file")} Run it in 5 Run, then Compare puts the two runs side by side."
                        : $"This is a new project: a variant of {VariantOf}, with its set-up and its runs. We carried over what we could place for certain in this file.");
                }
                else if (Changed)
                {
                    s.Add(settingsKept ? $"The STEP file has changed since the project was saved. {FoundAgain("")}"
                                       : "The STEP file has changed since the project was saved. We carried over what we could place for certain.");
                }
                // Depends only on VariantOf, so it is chosen even when Changed is false.
                string note = VariantOf is not null ? "in this file" : "on the changed part";
                // Only an exact "boundary" in What counts as a boundary; every other value,
                // including a different case, falls into the "other settings" sentence below.
                var lost = NotPlaced.Where(x => x.What == "boundary").ToList();
                if (lost.Count > 0)
                    s.Add($"{Count(lost.Count, "boundary", "boundaries")} could not be placed {note}: {string.Join("; ", lost.Select(x => x.Name))}. {(lost.Count == 1 ? "Set it again in 2 Boundaries (until then its faces are walls)." : "Set them again in 2 Boundaries (until then their faces are walls).")}");
                var other = NotPlaced.Where(x => x.What != "boundary").ToList();
                if (other.Count > 0)
                    s.Add($"{Count(other.Count, "other setting", "other settings")} could not be placed {note}: {string.Join("; ", other.Select(x => x.Name))}.");
                // Notes always come last, after every sentence about what was lost.
                s.AddRange(Notes);
                return s;
            }
        }

        /// <summary>"1 boundary" or "15 boundaries".</summary>
        private static string Count(int n, string one, string many) => n == 1 ? "1 " + one : $"{n} {many}";


        /// <summary>Settings that belonged to something that is no longer there, so no place in the
        /// new file found them again.</summary>
        public List<NotPlaced> NotPlaced { get; } = new();

        /// <summary>Something reported that is not a problem.</summary>
        public List<string> Notes { get; } = new();

        /// <summary>Old face name -> new one.</summary>
        public Dictionary<string, string> FaceMap { get; } = new();

        /// <summary>Old body name -> new one.</summary>
        public Dictionary<string, string> BodyMap { get; } = new();
    }

    public sealed class VariantMade
    {
        /// <summary>
        /// Declared non-null, so it must be set before it is read.
        /// </summary>
        public ProjectOpen Open { get; internal set; } = null!;

        public string? Nothing { get; internal set; }

        /// <summary>Why nothing was made.</summary>
        public string? Refused { get; internal set; }
        public StepPartModel? Part { get; internal set; }

        /// <summary>The study whose set-up was read.</summary>
        public string StudyName { get; internal set; }

        /// <summary>The study whose placements were used.</summary>
        public string OtherName { get; internal set; }

        public string OriginalPath { get; internal set; }

        public int FacesFound { get; internal set; }
        public int FacesAsked { get; internal set; }
    }

}
