using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Calsavel.CadShape;

namespace Calsavel.Shell
{
    /// <summary>One row of the part's state tree.</summary>
    public sealed class TreeRow
    {
        public string Key { get; init; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Look { get; set; }
        public string Tip { get; set; }
        public List<TreeRow> Kids { get; } = new();
        public int Step { get; set; }
        /// <summary>
        /// Depth first, each row before its kids.
        /// </summary>
        public IEnumerable<TreeRow> Flatten() => new[] { this }.Concat(Kids.SelectMany(k => k.Flatten()));
    }

    /// <summary>
    /// The part's tree in the engineer's vocabulary: the part with its bodies, notices and
    /// problems, then the studies (the active one with its six steps beneath it), then a
    /// New study row.
    /// </summary>
    public static class TreeModel
    {
        internal const string NewStudyOpen = "New study… · next: say where the fluid is";
        internal const string BuiltWords = "fluid volume built by Calsavel";
        internal const string FluidRoleText = "Fluid region";

        public static List<TreeRow> Build(IPartModel part)
        {
            var rows = new List<TreeRow> { PartRow(part) };
            var activeId = part.ActiveStudyId;
            foreach (var st in part.Studies)
            {
                var row = new TreeRow { Key = "study:" + st.Id, Icon = "study", Label = st.Name };
                if (st.Id == activeId)
                {
                    // the active study shows its six states beneath it
                    var states = StepsModel.Evaluate(part, st.Id);
                    row.Icon = StepsModel.Worst(states);
                    row.Look = "active"; row.Tip = "Active study";
                    var stepRows = StepRows(part, st.Id, states);
                    // the arrow sits on the one next action's own step
                    var (stepIdx, nextText) = StepsModel.Next(states);
                    // Next returns a 0-based step index, while Step on a row is 1-based.
                    var nextRow = stepRows.FirstOrDefault(x => x.Step == stepIdx + 1);
                    if (nextRow != null)
                    {
                        // Only the text after the first " · " is used; when there is none the row
                        // gets a plain " · next".
                        var di = nextText.IndexOf(" · ", StringComparison.Ordinal);
                        var doIt = di > 0 ? nextText[(di + 3)..] : "";
                        var par = doIt.IndexOf(" (", StringComparison.Ordinal);
                        // Example: "a quick look first (about a minute, it checks the set-up)"
                        // becomes "a quick look first".
                        if (par > 0) doIt = doIt[..par];   // the row keeps no bracketed note
                        // a long hint is cut at a word boundary
                        if (doIt.Length > 34) doIt = doIt[..(doIt.LastIndexOf(' ', 33) is var c && c > 10 ? c : 33)] + "…";
                        // A hint the label already says is not repeated; only " · next" is added.
                        var label = nextRow.Label + (doIt.Length > 0 && !nextRow.Label.Contains(doIt) ? " · next: " + doIt : " · next");
                        nextRow.Label = "▶ " + label;
                        // Any tip the row already has is kept, and the full next-step text goes
                        // below it.
                        nextRow.Tip = (nextRow.Tip != null ? nextRow.Tip + "\n" : "")
                            + nextText.Replace("Next: ", "Next step: ") + "\nDouble-click to open it.";
                    }
                    row.Kids.AddRange(stepRows);
                }
                else
                {
                    row.Look = "inactive"; row.Tip = "Double-click to make this study active";
                }
                rows.Add(row);
            }
            // With no study, the New study row takes the arrow, since no step rows exist.
            if (part.Studies.Count == 0)
                // with no study the New study row carries the next action
                rows.Add(new TreeRow { Key = "new", Label = "▶ New study… · next: say where the fluid is", Icon = "add",
                    Tip = "Say where the fluid is first: choose one of the three answers in 1 Geometry.\nDouble-click to open New study." });
            else
                rows.Add(new TreeRow { Key = "new", Label = "New study…", Icon = "add" });
            return rows;
        }

        private static string Plural(int n, string one, string many) => $"{n} {(n == 1 ? one : many)}";

        /// <summary>"N faces are …" reads "N of its M faces are …" when N is fewer than the body's faces.</summary>
        internal static string OfAll(string text, int faceCount)
        {
            // Example: "3 faces are open" on a 12-face body reads "3 of its 12 faces are open".
            // The text stays as it is when N is not below the count or the count is 0.
            var m = Regex.Match(text ?? "", @"^(\d+) faces are ");
            return m.Success && faceCount > 0 && int.Parse(m.Groups[1].Value) < faceCount
                ? $"{m.Groups[1].Value} of its {faceCount} faces are " + text[m.Length..]
                : text;
        }

        /// <summary>
        /// Whether a body of the file is a box of fluid with the part cut out of it: a solid
        /// with hollows inside, at least six of whose flat faces lie on its own bounding box.
        /// </summary>
        internal static bool IsHollowAir(IPartModel part, PartBody b)
        {
            // Bodies the program built are never counted, nor solids with no hollow or without a
            // bounding box.
            if (b == null || b.Derived != null || !b.Solid || b.Voids <= 0 || b.MinMm == null || b.MaxMm == null)
                return false;
            int near = 0;
            foreach (var f in part.Faces(b.Id))
            {
                if (f.MinMm == null || f.MaxMm == null) continue;
                // A face counts once when it is flat along one axis, under 0.1 mm thick, and lies
                // within 0.1 mm of the body's low or high side on that axis.
                for (int i = 0; i < 3; i++)
                    if (Math.Abs(f.MaxMm[i] - f.MinMm[i]) < 0.1
                        && (Math.Abs(f.MinMm[i] - b.MinMm[i]) < 0.1 || Math.Abs(f.MinMm[i] - b.MaxMm[i]) < 0.1))
                    { near++; break; }
            }
            // Six matches stand for the six sides of a box; further faces on the box's sides are
            // allowed.
            return near >= 6;
        }
        internal static string HollowAirWords => "the fluid, with the part cut out";

        /// <summary>Whether the body is a fluid volume the program built (an air box or a fill).</summary>
        internal static bool IsBuiltFluid(PartBody b) => b?.Derived == "airbox" || b?.Derived == "fill";
        internal static bool IsAirBox(PartBody b) => b?.Derived == "airbox";

        /// <summary>What a body is in the active study (fluid, excluded, refinement region, porous); null when no study says.</summary>
        internal static string RoleWords(IPartModel part, PartBody b)
        {
            // Any failure reading the study gives null, so the tree still builds with the plain
            // role words.
            try
            {
                if (b == null || part is not StepPartModel sp || part.ActiveStudyId == null
                    || !Studies.HasAny(sp.Doc)) return null;
                var body = Study.Bodies(sp.Doc).FirstOrDefault(x => x.Id == b.Id);
                var tag = body == null ? null : Store.ReadBody(body);
                if (tag == null) return null;
                return tag.Role switch
                {
                    BodyRole.Fluid => FluidRoleText,
                    BodyRole.Excluded => tag.Refine ? "Refinement region: finer mesh inside it" : "Shall be excluded from study",
                    BodyRole.Porous => "Porous: a filter, screen, perforated plate, honeycomb",
                    _ => null,
                };
            }
            catch { return null; }
        }

        /// <summary>What the part's study is made of: "flow around a part" for an external study, "flow inside a part" or "the part in still air" for internal ones, null while no study is active.</summary>
        internal static string ActiveKind(IPartModel part)
        {
            try
            {
                if (part is not StepPartModel sp || part.ActiveStudyId == null || !Studies.HasAny(sp.Doc)) return null;
                var s = Study.Analyse(sp.Doc);
                return s.Type == FlowType.Internal
                    ? (StillAir.Is(s) ? "the part in still air" : "flow inside a part")
                    : "flow around a part";
            }
            catch { return null; }
        }

        internal static TreeRow PartRow(IPartModel part)
        {
            var bodies = part.ShownBodies.ToList();
            var hollows = bodies.Where(b => IsHollowAir(part, b)).Select(b => b.Id).ToHashSet();
            // Built fluid bodies are listed but not counted as the part's bodies.
            var shown = bodies.Where(b => b.Derived == null).ToList();
            // The study kind is named only when the part is a single hollow fluid body.
            string geom = shown.Count == 1 && hollows.Contains(shown[0].Id)
                ? (ActiveKind(part) is { } kind ? "1 body: " + kind : "1 body")
                : Plural(shown.Count, "body", "bodies");
            var row = new TreeRow { Key = "part", Icon = "part", Label = $"{part.DisplayName} · {geom} · {UnitWords(part.FileUnit)}",
                Tip = part.Path };
            foreach (var b in bodies)
            {
                var blocker = b.Problems.FirstOrDefault(p => p.Severity == "error");
                var warning = b.Problems.FirstOrDefault(p => p.Severity == "warning");
                string role, cls = null;
                if (hollows.Contains(b.Id)) { role = HollowAirWords; }
                else
                {
                    cls = RoleWords(part, b);
                    role = cls ?? (IsBuiltFluid(b) ? BuiltWords : b.Status == "healed" ? "solid, repaired on reading" : "solid");
                }
                // An error outranks a warning, and a warning outranks the role, in the row label.
                var state = blocker != null ? blocker.Text
                    : warning != null ? OfAll(warning.Text, b.FaceCount)
                    : role;
                var notes = b.Problems.Select(p => OfAll(p.Text, b.FaceCount)).ToList();
                // When the label shows a problem, the role moves to the first line of the tip,
                // with a capital and a full stop.
                if (state != role) notes.Insert(0, char.ToUpperInvariant(role[0]) + role[1..] + ".");
                var body = new TreeRow
                {
                    Key = "body:" + b.Id,
                    Icon = blocker != null ? "bad" : warning != null ? "warn" : "body",
                    Label = (b.Derived == "hollow" ? "The part (the hollow in the fluid body)" : b.Name) + " · " + (IsAirBox(b) ? "Calsavel's own air box · " : "") + state,
                    Tip = string.Join("\n", notes.Append(Plural(b.FaceCount, "face", "faces") + " in all"
                          + (b.Voids > 0 ? ", " + Plural(b.Voids, "hollow", "hollows") + " inside" : "")
                          + (b.Derived == "hollow" ? " (the hollow taken as the part)" : "")))
                        + (b.Visible ? "" : " · hidden"),
                    Look = b.Visible ? null : "muted",
                };
                row.Kids.Add(body);
                if (hollows.Contains(b.Id) && bodies.All(x => x.HollowOf != b.Id))
                    // a hollow with no body of its own yet is listed under the body it is cut out of
                    for (int k = 1; k <= b.Voids; k++)
                    {
                        // Numbers are added only when the body has several hollows.
                        var name = b.Voids == 1 ? b.Name + " hollow" : $"{b.Name} hollow {k}";
                        row.Kids.Add(new TreeRow { Key = $"hollow:{b.Id}:{k}", Icon = "body",
                            Label = b.Voids == 1 ? "The part (the hollow in the fluid body)" : $"The part (the hollow in the fluid body) {k}",
                            Tip = $"The hollow inside {b.Name} is taken as the part ({name} once a study makes it): in a study of the flow around a part, its faces are the part's walls and its drag and lift are measured.",
                            Look = b.Visible ? null : "muted" });
                    }
            }
            foreach (var n in part.Notices)
                row.Kids.Add(new TreeRow { Key = "notice:" + n.Code, Icon = n.Severity == "warning" ? "warn" : "notice", Label = n.Text, Tip = n.Text });
            foreach (var p in part.Problems)
                row.Kids.Add(new TreeRow { Key = "problem:" + p.Code, Icon = p.Severity == "warning" ? "warn" : "bad", Label = p.Text, Tip = p.Text });
            return row;
        }

        /// <summary>The file's unit word for the part's own line ("unit not stated" when the file says nothing).</summary>
        public static string UnitWords(string unit) => unit switch
        {
            null or "" or "unknown" => "unit not stated", "mm" => "millimetres", "cm" => "centimetres",
            "m" => "metres", "in" => "inches", "ft" => "feet", "mil" => "mils", "um" => "micrometres",
            "yd" => "yards", "mi" => "miles", "km" => "kilometres", _ => unit,
        };

        private static TreeRow R(string sid, int step, string icon, string label, string tip = null)
            => new TreeRow { Key = $"{sid}:step{step}", Step = step, Icon = icon, Label = label, Tip = tip };

        /// <summary>Six rows under a study: 1 Geometry, 2 Boundaries, 3 Fluid & flow, 4 Mesh, 5 Run, 6 Post-processing.</summary>
        private static List<TreeRow> StepRows(IPartModel part, string sid, List<StepState> st)
        {
            var rows = new List<TreeRow>();
            // Only the part's own bodies are counted, not the fluid bodies the program built.
            int n = part.ShownBodies.Count(b => b.Derived == null);
            var r0 = R(sid, 1, st[0].State, "Geometry · choose where the fluid is, " + Plural(n, "body", "bodies"),
                       string.Join("\n", st[0].Missing));
            foreach (var note in part.Notices)
                r0.Kids.Add(new TreeRow { Key = sid + ":notice:" + note.Code, Icon = note.Severity == "warning" ? "warn" : "notice", Label = note.Text, Tip = note.Text });
            // Geometry's blockers get their own rows only when the step is bad. The kid count
            // keeps each key distinct after the notices.
            if (st[0].State == "bad")
                foreach (var m in st[0].Missing)
                    r0.Kids.Add(new TreeRow { Key = $"{sid}:geo:{r0.Kids.Count}", Icon = "bad", Label = m, Tip = m });
            rows.Add(r0);
            rows.Add(R(sid, 2, st[1].State, "Boundaries · " + (st[1].State == "done" ? "complete" : st[1].Missing.FirstOrDefault() ?? "")));
            rows.Add(R(sid, 3, st[2].State, "Fluid & flow · " + StepsModel.Medium(part, sid)
                + " · turbulent flow (automatic)" + (st[2].State == "sug" ? " (suggested)" : "")));
            // Standard matches the level Evaluate suggests when none is stored.
            var level = StepsModel.MeshLevel(part, sid) ?? "Standard";
            rows.Add(R(sid, 4, st[3].State, "Mesh · " + LevelText(level) + (st[3].State == "sug" ? " (suggested)" : "")));
            rows.Add(R(sid, 5, st[4].State, "Run · " + st[4].Missing.FirstOrDefault()));
            bool runs = StepsModel.AnyRun(part, sid);
            string post = st[5].State == "done" ? "ready" : st[5].Missing.FirstOrDefault() ?? "";
            rows.Add(R(sid, 6, st[5].State == "todo" && !runs ? "later" : st[5].State, "Post-processing · " + post));
            return rows;
        }

        public static string LevelText(string level) => Job.LevelText(level);
    }
}
