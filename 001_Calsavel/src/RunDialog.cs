/*
 * Builds the modal Run panel for one study and returns the Job the user confirms. It first makes a
 * full and a quick Job from the study and the SimSettings, then fills a summary of mesh, run time,
 * quick look and solver. Below that it lays out settings: one case, an inflow sweep or a parameter
 * study; steady or transient; run length; convergence stop; and, for external flow, the reference
 * area. Changes to the case kind, length, flow kind, stop and settle options all call one shared
 * estimate closure, which rewrites the time rows and the Run caption. Validation writes the
 * accepted input into the same SimSettings object, and the confirmed Job is built from it. The
 * static Sweep and Param fields carry the run plan out of Show, and Landscape rearranges the
 * finished column into two columns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Calsavel.CadShape;

namespace Calsavel
{
    /// <summary>5 Run: the one decision after the set-up. It sums up the chosen study as a Job: the model's size, the mesh and the
    /// estimated time, with the estimate shown next to the button that starts it.</summary>
    public static class RunDialog
    {
        /// <summary>
        /// Show assigns a delegate here that validates the open panel and, when the input passes,
        /// sets SoloKept and closes the panel with Cancel. The settings are then written into the
        /// SimSettings without a run starting.
        /// </summary>
        internal static Func<bool> SoloKeep;
        /// <summary>
        /// True once that delegate has closed a panel this way; Show itself never sets it back to
        /// false.
        /// </summary>
        internal static bool SoloKept;
        /// <summary>Test views of the last form shown.</summary>
        public static (Button run, RadioButton steady, RadioButton trans, CheckBox stop, ComboBox stopLvl, Form f) Test;
        /// <summary>
        /// A one-shot callback: the Shown handler takes it, clears the field, then calls it, so it
        /// runs for the next panel shown only.
        /// </summary>
        public static Action OnShown;

        /// <summary>
        /// Runs the keep delegate if one is set; returns false when none is set or when its
        /// validation refused to close.
        /// </summary>
        internal static bool SoloKeepNow()
        {
            return SoloKeep?.Invoke() ?? false;
        }

        /// <summary>Validation: "no" when the one install this would create is not possible, so the run
        /// stays behind one sentence instead of starting.</summary>
        static bool MayStart()
        {
            // With SoloWindows.SendJobs off no gate applies and this is true; otherwise
            // SoloEngine.Gate decides. Run and Quick look check it after validation, so a refused
            // gate leaves the panel open.
            return !SoloWindows.SendJobs || SoloEngine.Gate();
        }

        /// <summary>
        /// Builds the amber banner text; Show calls it only when at least one list has entries. For
        /// suggested Mesh and Solids and three warnings it reads: Unusual but allowed: Mesh, Solids
        /// filled in for you, not checked yet (...); 3 points to check below. You can run anyway.
        /// </summary>
        static string Unusual(IList<string> suggested, IList<string> warnings)
        {
            var parts = new List<string>();
            if (suggested.Count > 0) parts.Add(string.Join(", ", suggested) + " filled in for you, not checked yet (opening and confirming them first is recommended)");
            // warnings may be null, as Show's default is, and then counts as zero; suggested is
            // read without a null check.
            int n = warnings == null ? 0 : warnings.Count;
            // A single warning is spelled as a word, more as a number.
            if (n > 0) parts.Add(n == 1 ? "one point to check below" : n + " points to check below");
            return "Unusual but allowed: " + string.Join("; ", parts) + ". You can run anyway.";
        }

        /// <summary>The 'wrap the error line' shape: stacks <paramref name="row"/> above <paramref name="err"/> (shown
        /// only while there is text) so the two never share a row.</summary>
        static FlowLayoutPanel ErrUnder(System.Windows.Forms.Control row, Label err)
        {
            // Top-down and unwrapped, so the row keeps its own line and the error label can only
            // add height below it.
            var stack = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            // Visibility follows the text now and on every later change, so callers only set
            // err.Text: empty hides the line, any text shows it.
            err.Visible = err.Text.Length > 0;
            err.TextChanged += delegate { err.Visible = err.Text.Length > 0; };
            stack.Controls.Add(row);
            stack.Controls.Add(err);
            return stack;
        }

        /// <summary>What Setup picked for the time step, said as a length ("of ~0.8 ms, set by …"),
        /// for the lines that say what the typed time is. Empty when no word came back.</summary>
        static string StepWords(Job.Estimate e)
        {
            // No step length, or no reason for it, gives no words, and the run-time note then gets
            // nothing appended.
            if (e.StepS <= 0 || e.StepWhy == null) return "";
            // The unit follows the size: 0.1 s and up in seconds, 10 to 100 ms whole, 0.1 to 10 ms
            // with one decimal, below that whole microseconds. A StepS of 0.0008 gives 0.8 ms,
            // 0.05 gives 50 ms and 0.00002 gives 20 µs.
            string len = e.StepS >= 0.1 ? Fmt.F(e.StepS, "0.##") + " s"
                : e.StepS >= 1e-4 ? Fmt.F(e.StepS * 1000, e.StepS >= 0.01 ? "0" : "0.#") + " ms" : Fmt.F(e.StepS * 1e6, "0") + " µs";
            // The leading space lets the phrase follow the run-time text directly.
            return " of ~" + len + ", set by " + e.StepWhy;
        }

        /// <summary>A parameter study: one dimension of the part, the values to run it at, and the aim that picks the best.</summary>
        public sealed class ParamPlan
        {
            public string Name;     // the dimension's name
            public string Unit;     // its unit
            public string Original; // its original text
            /// <summary>
            /// The values the dimension takes, one run each, sorted ascending with repeats removed,
            /// as parseVals returns them.
            /// </summary>
            public double[] Values;
            public string Aim;      // "", "dp:min", "drag:min", "tmax:min", "m:<name>:flow:max/min" or "m:<name>:force:min"
            /// <summary>
            /// The aim's wording as shown in the Best = list.
            /// </summary>
            public string AimLabel;
        }

        /// <summary>
        /// Lists the part's dimensions as name, unit, value and original text. Show fills the
        /// dimension list from these entries in order and enables the parameter-study choice only
        /// when there is at least one.
        /// </summary>
        public static List<(string name, string unit, double value, string original)> Params(PartDocument doc)
        {
            return new List<(string name, string unit, double value, string original)>();
        }

        /// <summary>
        /// Sweep holds the inflow shares as fractions, so 50 % is 0.5, sorted ascending; it is null
        /// when the confirmed run is not a sweep. Show clears it at the start and the run checks
        /// set it.
        /// </summary>
        public static double[] Sweep;
        /// <summary>
        /// The confirmed parameter study, or null; cleared and set the same way as Sweep.
        /// </summary>
        public static ParamPlan Param;
        /// <summary>
        /// Test handles to the last panel's controls, assigned while that panel is built.
        /// </summary>
        public static RadioButton TestParam;
        public static ComboBox TestParBox;
        public static ComboBox TestAimBox;
        public static TextBox TestValBox;
        public static RadioButton TestSweep;
        public static Button TestQuick;
        /// <summary>Set when the other finished mesh of the study is picked: the panel then closes with Cancel.</summary>
        public static string UseMeshLevel;

        /// <summary>Shows the panel for <paramref name="st"/> at this <paramref name="level"/>
        /// and returns the Job that was confirmed, or null on Cancel.</summary>
        public static Job.Estimate Show(Study st, SimSettings sim, string level, IList<string> suggestedSteps,
                                        IList<string> warnings = null, long meshCells = 0, IList<string> notes = null,
                                        string meshJob = null,
                                        (string Path, long Cells, string At, bool Dirty)? otherMesh = null)
        {
            // The form is disposed in the finally block whichever way Show leaves, including an
            // exception while building.
            var f = Ui.NewForm("5 Run");
            try
            {
                Card.Style(f);
                var g = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, BackColor = Card.Bg };
                // Two estimates from the same settings: the full run and the quick look, which is
                // the call with the last argument true. Both are rebuilt by estimate so a typed
                // iteration cap is reflected.
                var full = Job.Make(st, sim, level, false);
                var quick = Job.Make(st, sim, level, true);
                // A finished mesh whose job was passage-refined; a run confirmed on it is given
                // the mesh's cell count.
                bool refinedMesh = meshCells > 0 && Job.PassageRefined(meshJob);
                // With a finished mesh, its cell count is passed to SoloCells.OnMesh together with
                // the full estimate.
                if (meshCells > 0) SoloCells.OnMesh(full, meshCells);

                // Entries in either list turn the banner amber and add "anyway" to the Run
                // caption.
                bool unusual = suggestedSteps.Count > 0 || (warnings != null && warnings.Count > 0);
                // the study's own name is the model (a project holds several studies over the same part)
                string model = "the part";
                string in5 = "";
                // The model is named by the document's file name without extension, or by its
                // display name when there is no file name, and in5 prefixes the active study's
                // name. An exception keeps whatever was set so far, so the header still shows.
                try { var adoc = Ui.ActiveDoc; if (adoc != null) { model = string.IsNullOrEmpty(adoc.FullFileName) ? adoc.DisplayName : System.IO.Path.GetFileNameWithoutExtension(adoc.FullFileName); in5 = Studies.Active(adoc).Name + " · "; } } catch { }
                g.Controls.Add(Card.Header("Run · " + model,
                    in5 + FlowSettings.Label(st.Type).ToLowerInvariant()));
                g.Controls.Add(new Label
                {
                    AutoSize = true, MaximumSize = new Size(Ui.Px(760), 0),
                    Padding = new Padding(Ui.Px(8), Ui.Px(5), Ui.Px(8), Ui.Px(5)), Margin = new Padding(0, 0, 0, Ui.Px(4)),
                    BackColor = unusual ? Color.FromArgb(255, 244, 214) : Color.FromArgb(232, 245, 233),
                    ForeColor = unusual ? Color.FromArgb(122, 69, 0) : Color.FromArgb(27, 94, 32),
                    Text = unusual ? Unusual(suggestedSteps, warnings) : "Ready to run: every step is set and checked."
                });
                // The licence line sits under the banner: attention needed first, then the beta
                // notice, then an unpaid plan. The first that applies wins, and a failing lookup
                // drops the line instead of stopping the panel.
                try
                {
                    Licence.Token tk; Licence.Now(out tk);
                    string offline = null;
                    if (Licence.NeedsAttention()) offline = Licence.Line() + " ›";
                    else if (Licence.BetaEndingSoon) offline = "The free beta ends on 31 Dec 2026. Your studies and results stay yours ›";
                    else if (SoloLicence.On || SoloPlan.Hooked) { if (!SoloPlan.IsPaid) offline = Licence.Line() + " ›"; }
                    if (offline != null)
                    {
                        var link = new LinkLabel { AutoSize = true, UseMnemonic = false, MaximumSize = new Size(Ui.Px(760), 0), Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(4)), Text = offline,
                            LinkColor = Licence.NeedsAttention() ? Card.Fair : Color.FromArgb(30, 96, 176) };
                        link.LinkClicked += delegate { Licence.Show(); };
                        g.Controls.Add(link);
                    }
                }
                catch { }
                // Warnings are listed one per line in the Fair colour, and notes follow below in
                // grey.
                if (warnings != null && warnings.Count > 0)
                {
                    g.Controls.Add(new Label
                    {
                        AutoSize = true, MaximumSize = new Size(Ui.Px(760), 0), ForeColor = Card.Fair, Margin = new Padding(0, Ui.Px(4), 0, 0),
                        Text = string.Join("\n", warnings)
                    });
                }
                if (notes != null && notes.Count > 0)
                {
                    g.Controls.Add(new Label
                    {
                        AutoSize = true, MaximumSize = new Size(Ui.Px(760), 0), ForeColor = Card.Grey, Margin = new Padding(0, Ui.Px(4), 0, 0),
                        Text = string.Join("\n", notes)
                    });
                }

                g.Controls.Add(Card.Caption("What the run takes"));
                // Four rows, filled here and rewritten by estimate: Mesh, Run time, Quick look and
                // Solver.
                var t = new Card.Table(120, 78, 220);
                var meshRow = t.Add("Mesh", "");
                var timeR = t.Add("Run time", "");
                var quickR = t.Add("Quick look", "");
                var solverR = t.Add("Solver", "");
                g.Controls.Add(t);
                // A finished mesh shows its exact count with thousands separators; otherwise the
                // predicted count is worded by SoloCells.About.
                string cellsTxt = meshCells > 0 ? Fmt.F(meshCells, "N0") + " cells" : SoloCells.About(full.Cells) + " cells";
                // The cell split comes only from a finished mesh whose job is known; null leaves
                // it out of the note.
                string split = meshCells > 0 && meshJob != null ? Job.CellsSplit(meshCells, Job.LayerCellsOf(meshJob), true) : null;
                if (meshCells <= 0 && full.LevelWords(level) != Job.LevelText(level)) cellsTxt = SoloCells.About(full.Cells) + " cells";
                // A level whose target is 150,000 cells or fewer is marked Coarse in the Fair
                // colour, with the free-cells advice appended to its note; above that it is marked
                // Good.
                bool coarseMesh = Job.TargetCells(level) <= 150000;
                // A level found among Job.Marks is named by its text; any other value is called
                // the user's own setting.
                string meshPre = Job.Marks.Any(m => m.Item1 == level) ? Job.LevelText(level) : "your setting: " + Job.LevelText(level);
                // Meshing minutes are counted only when the run has to mesh first.
                double meshMin = meshCells > 0 ? 0 : Job.MeshMinutes(full.Cells);
                // There are three cases. In the first, a finished mesh exists at this setting. In
                // the second, there is none here but a Dirty one elsewhere in the study. In the
                // third, there is none at all. The last two both say the run meshes first and give
                // the meshing time and the level words.
                string meshNote = meshCells > 0
                    ? "uses the mesh " + Steps.MadeAt(meshJob) + " (" + meshPre + ")" + (split != null ? " · " + split : "")
                    : (otherMesh != null && otherMesh.Value.Dirty
                        ? "the mesh " + Steps.MadeAt(otherMesh.Value.Path) + " is for an earlier set-up: the run makes its own first (" + Fmt.About(meshMin) + " on this PC, " + SoloRates.MeshWords() + "), then solves · " + full.LevelWords(level)
                        : "no finished mesh at this setting: the run makes its own first (" + Fmt.About(meshMin) + " on this PC, " + SoloRates.MeshWords() + "), then solves · " + full.LevelWords(level));
                meshRow.Set(cellsTxt, coarseMesh ? "Coarse" : "Good", coarseMesh ? Card.Fair : Card.Good, meshNote + (coarseMesh ? SoloFreeCells.ReportAdvice : ""));
                // a different finished mesh of the same study is offered here too
                if (meshCells <= 0 && otherMesh.HasValue)
                {
                    var om = otherMesh.Value;
                    if (!om.Dirty && om.Path != null)
                    {
                        var swap = new LinkLabel { AutoSize = true, LinkColor = Card.Blue, Margin = new Padding(0, 0, 0, Ui.Px(4)),
                            Text = "or use the " + Fmt.Cells(om.Cells) + " mesh " + Steps.MadeAt(om.Path) + " ›" };
                        // Picking it records the other mesh's setting and closes with Cancel, so
                        // Show returns null and no Job is built.
                        swap.LinkClicked += delegate { UseMeshLevel = om.At; f.DialogResult = DialogResult.Cancel; f.Close(); };
                        g.Controls.Add(swap);
                    }
                }
                // These are declared before the closures that use them and filled later. estimate
                // checks runBtn, quickBtn and longNote for null because it can run before they
                // exist.
                Button runBtn = null, quickBtn = null;
                string runBase = null;
                Label longNote = null;
                CheckBox settleBox = null;              // "Run until the air flow has settled too", offered when ordering it matters
                bool settleShown = false, settleOn = false;
                // Seconds for one passage of the flow through an internal domain; 0 for external
                // flow, which keeps the long-run hint hidden.
                double passS = st.Type == FlowType.Internal ? Job.FlowPassS(st) : 0;
                // Placeholders until the case and length controls exist. Both are reassigned
                // further down, and estimate calls whichever delegate is current.
                Func<int> caseCount = () => 1;
                Func<int?> typedLimit = () => null;
                // A null host means the solver runs on this PC, with cores and memory shown;
                // otherwise the host name is shown and the note says the PC stays free.
                var host = Job.RemoteSolver();
                bool local = host == null;
                // Cores in use are capped at 12 for the note; a 16-core PC with 12 used reads 12
                // of 16 cores, with 4 left.
                int cores = Cpu.Info().Item1, used = Math.Min(SoloCores.Used, 12);
                solverR.Set(local ? "this PC" : host, null, null,
                    (local ? used + " of " + cores + " cores · " + (cores - used) + " left for your other work (Settings › Cores to use) · " + Fmt.Mem(SoloMemory.PeakGB(full, meshCells > 0)) + " of " + Fmt.F(Cpu.RamGB, "0") + " GB RAM" : "this PC stays free"));

                g.Controls.Add(Card.Caption("Settings"));
                var settings = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0) };
                settings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.Px(160)));   // the wider "How converged" name
                // Cleared so that a Cancel leaves no plan from an earlier panel; paramOk sets them
                // again on Run or Quick look.
                Sweep = null; Param = null;
                // A sweep scales the set inflow. It is offered only for internal flow with at
                // least one inlet, where no inlet is driven by a total pressure or a fan curve.
                bool swOk = st.Type == FlowType.Internal && st.Inlets.Any() && st.Inlets.All(p => p.TotalPa == null && p.FanCurve == null);
                var study = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)) };
                var normal = new RadioButton { Text = "One case (the set-up as it is)", AutoSize = true, Checked = true };
                var swp = new RadioButton { Text = "A sweep of the flow: Δp against the flow rate", AutoSize = true, Enabled = swOk };
                TestSweep = swp;
                var swRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(Ui.Px(18), 0, 0, 0) };
                // The default 50, 100, 150 means three cases, at half, all and one and a half
                // times the set inflow.
                var swBox = new TextBox { Width = Ui.Px(130), Text = "50, 100, 150", AccessibleName = "Sweep: % of the set inflow" };
                var swNote = new Label { AutoSize = true, ForeColor = Card.Grey, Padding = new Padding(4, 4, 0, 0), MaximumSize = new Size(Ui.Px(250), 0), Text = "% of the set inflow" };
                swRow.Controls.Add(swBox); swRow.Controls.Add(swNote); swRow.Controls.Add(Info.Mark("sweep", null));
                // a parameter study
                var doc = Ui.ActiveDoc;
                var pars = Params(doc);
                // Enabled, and further down made visible, only when the part lists dimensions.
                var prm = new RadioButton { Text = "A parameter study: vary a dimension of the part", AutoSize = true, Enabled = pars.Count > 0 };
                TestParam = prm;
                var pTab = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Margin = new Padding(Ui.Px(18), 0, 0, 0) };
                var pRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
                var parBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(190), AccessibleName = "Dimension to vary" };
                // Item order matches pars, so the selected index picks the same tuple in
                // fillSuggestion and paramOk.
                foreach (var p in pars) parBox.Items.Add(p.unit.Length > 0
                    ? p.name + " = " + Fmt.Sig4(p.value) + " " + p.unit : p.name + " = " + Fmt.Sig4(p.value));
                var valBox = new TextBox { Width = Ui.Px(130), AccessibleName = "Values of the dimension" };
                var pNote = new Label { AutoSize = true, ForeColor = Card.Grey, Padding = new Padding(4, 4, 0, 0), MaximumSize = new Size(Ui.Px(420), 0) };
                pRow.Controls.Add(parBox); pRow.Controls.Add(valBox); pRow.Controls.Add(Info.Mark("paramStudy", null));
                var aimRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, 0) };
                var aimBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(330), AccessibleName = "Best =" };
                // Aim codes follow ParamPlan.Aim. The list order is the order shown, and the first
                // entry is the default.
                var aims = new List<(string aim, string label)>();
                if (st.Type == FlowType.Internal) aims.Add(("dp:min", "the lowest pressure drop"));
                else aims.Add(("drag:min", "the lowest drag"));
                // A temperature aim is added only when heat is on in the flow settings.
                if (st.Flow?.HeatOn ?? false) aims.Add(("tmax:min", "the lowest hottest temperature"));
                // A measure lookup that throws keeps the aims gathered so far and the panel goes
                // on.
                try
                {
                    // a named measure on the model gives a parameter study extra aims: a face's or a port's flow, or a body's force
                    if (doc != null)
                    {
                        var sf = Studies.StudyFolder(doc);
                        foreach (var nm in PostWindow.StudyMeasures(sf))
                        {
                            // A measure of any kind other than body gets a most-flow and a
                            // least-flow aim; a body gets a least-force aim.
                            if (nm.Kind != "body")
                            {
                                aims.Add(("m:" + nm.Name + ":flow:max", "the most flow through \"" + nm.Name + "\""));
                                aims.Add(("m:" + nm.Name + ":flow:min", "the least flow through \"" + nm.Name + "\""));
                            }
                            else
                            {
                                aims.Add(("m:" + nm.Name + ":force:min", "the least force on \"" + nm.Name + "\""));
                            }
                        }
                    }
                }
                catch { }
                // The no-aim choice always comes last, with an empty code.
                aims.Add(("", "none: just the results side by side"));
                foreach (var a in aims) aimBox.Items.Add(a.label);
                aimBox.SelectedIndex = 0;
                aimRow.Controls.Add(new Label { Text = "Best =", AutoSize = true, ForeColor = Card.Grey, Padding = new Padding(0, 4, 4, 0) });
                aimRow.Controls.Add(aimBox);
                pTab.Controls.Add(pRow);
                pTab.Controls.Add(pNote);
                pTab.Controls.Add(aimRow);
                TestParBox = parBox; TestValBox = valBox; TestAimBox = aimBox;

                // Recomputes the Run time and Quick look rows, the quick button's visibility, the
                // Run caption and the long-run hint from the controls as they stand. The typed
                // iteration cap is put into sim only while the two Jobs are rebuilt, and the
                // finally block restores the earlier count.
                Action estimate = () =>
                {
                    int keep = sim.Iterations;
                    try { int? ln = typedLimit(); if (ln != null) sim.Iterations = ln.Value; full = Job.Make(st, sim, level, false); quick = Job.Make(st, sim, level, true); }
                    finally { sim.Iterations = keep; }
                    // The rebuilt full Job needs the finished mesh's count again.
                    if (meshCells > 0) SoloCells.OnMesh(full, meshCells);
                    // At least one case, whatever caseCount returns.
                    int cases = Math.Max(1, caseCount());
                    // The likely minutes count the settle option only while it is both shown and
                    // on.
                    double estMin = SoloRunTime.LikelyMinutes(full, settleShown && settleOn);
                    bool likely = SoloRunTime.SaysLikely(full, estMin);
                    // A run that may keep warming gets a harsher upper time, harshMin; when
                    // runaway is true that time rules both the row and the caption.
                    var (runaway, harshMin, harshParts) = SoloRunTime.WarmingMost(st, sim, level, full, typedLimit(), meshCells);
                    const double loadingMin = 1;    // the time to load the model: both the estimate and a run count it
                    SoloRunTime.RunRow(timeR, runaway, likely, cases, full, estMin, harshMin, harshParts, st, sim,
                        full.Transient ? StepWords(full) : "");
                    // The quick look always has its meshing minutes added, on top of its solve
                    // time and the loading minute.
                    double quickMin = Job.MeshMinutes(quick.Cells) + quick.Minutes + loadingMin;
                    quickR.Set(Fmt.About(quickMin), null, null, SoloQuick.Words(quick, sim.Transient, sim.EndTime));
                    // Full-run minutes start with meshing when there is no finished mesh. Then
                    // comes the harsh time if runaway, else the likely estimate if trusted, else
                    // the Job's own minutes, each plus one loading minute. With 4 min meshing and
                    // 20 likely minutes: 4 + 21 = 25.
                    double runMin = (meshCells <= 0 ? Job.MeshMinutes(full.Cells) : 0) + (runaway ? harshMin + loadingMin : (likely ? estMin + loadingMin : full.Minutes + loadingMin));
                    // Quick look is offered only for a single case, and only when
                    // SoloQuick.Offered accepts the two times. Its row and its button hide
                    // together.
                    bool quickOk = cases == 1 && SoloQuick.Offered(quickMin, runMin);
                    foreach (var w in new System.Windows.Forms.Control[] { quickR.Item, quickR.Value, quickR.Verdict, quickR.Note }) w.Visible = quickOk;
                    if (quickBtn != null) quickBtn.Visible = quickOk;
                    // Above one case, the case count replaces the base caption. Meshing time is
                    // shown on its own, then solve time times cases. For 3 cases on a finished
                    // mesh with 10 likely minutes it reads "Run 3 cases ·" followed by the worded
                    // 33 minutes.
                    if (runBtn != null) runBtn.Text = (cases > 1 ? "Run " + cases + " cases" : runBase) + " · "
                        + (meshCells <= 0 ? Fmt.About(Job.MeshMinutes(full.Cells)) + " + " : "") + (runaway ? "up to " + Fmt.About(cases * (harshMin + loadingMin)) : (likely ? Fmt.About(cases * (estMin + loadingMin)) : Fmt.About(cases * (full.Minutes + loadingMin))));
                    // a long transient run: suggest a shorter first try of about five passages
                    if (longNote != null)
                    {
                        // Shown only for transient runs whose full estimate is over an hour and
                        // whose passage time is known.
                        longNote.Visible = sim.Transient && full.Minutes > 60 && passS > 0;
                        if (longNote.Visible)
                        {
                            // A probe run of five passages, with the same iteration cap and
                            // turbulence, estimates how long the shorter try would take.
                            var probe = new SimSettings { Transient = true, EndTime = 5 * passS, Iterations = sim.Iterations, Turbulence = sim.Turbulence };
                            var five = Job.Make(st, probe, level, false);
                            // Five passages are rounded to two significant digits before display:
                            // passS 0.1234 s gives 0.617, kept as 0.62.
                            longNote.Text = "A long run. Try " + Ui.S(double.Parse((5 * passS).ToString("G2", CultureInfo.InvariantCulture),
                                CultureInfo.InvariantCulture)) + " s first ("
                                + "≈ 5 passages, " + Fmt.About(five.Minutes) + ") to see whether the flow swings.";
                        }
                    }
                };
                // Fills the values box with 80 %, 100 % and 120 % of the selected dimension, each
                // cut to three significant digits, and turns the note back to grey. For 63.5 it
                // writes 50.8, 63.5, 76.2.
                Action fillSuggestion = () =>
                {
                    // With no selection, as when the list is empty, the box is left as it is.
                    if (parBox.SelectedIndex < 0) return;
                    var p = pars[parBox.SelectedIndex];
                    // values either side of the current one: "50.8, 63.5, 76.2"
                    valBox.Text = string.Join(", ", new[] { 0.8, 1.0, 1.2 }.Select(k => Fmt.Sig4(double.Parse((p.value * k).ToString("G3", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))));
                    pNote.ForeColor = Card.Grey;
                    pNote.Text = (p.unit.Length > 0 ? p.unit + ", " : "") + "2 to 8 values: one run each";
                };
                Func<double[]> parseVals = delegate
                {
                    // A comma followed by white space becomes a separator, while a comma with no
                    // space is read as a decimal point. So "80, 100, 120" gives three values,
                    // while "80,100" gives the one value 80.1.
                    var vals = Regex.Replace(valBox.Text, @",\s+", " ").Split(new[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => { double v; return double.TryParse(x.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : double.NaN; }).ToList();
                    // Fewer than 2 or more than 8 entries, or any unreadable one, returns null;
                    // the count is taken on the typed entries, before repeats are removed.
                    if (vals.Count < 2 || vals.Count > 8 || vals.Any(v => double.IsNaN(v))) return null;
                    // Repeats are dropped and the values sorted ascending.
                    return vals.Distinct().OrderBy(x => x).ToArray();
                };
                Func<double[]> parseSweep = delegate
                {
                    // Comma, semicolon and space all separate here, and a % sign is ignored, so
                    // "50%, 100%" and "50 100" both read.
                    var vals = swBox.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => { double v; return double.TryParse(x.Replace("%", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : double.NaN; }).ToList();
                    // Each share must be above 0 and at most 1000 %, and there must be 2 to 8
                    // entries.
                    if (vals.Count < 2 || vals.Count > 8 || vals.Any(v => double.IsNaN(v) || v <= 0 || v > 1000)) return null;
                    // Percentages turn into fractions after sorting: 150, 50, 100 gives 0.5, 1,
                    // 1.5.
                    return vals.Distinct().OrderBy(x => x).Select(x => x / 100.0).ToArray();
                };
                // Each study kind's detail rows show and accept input only while its radio button
                // is checked.
                Action applyParam = delegate { pTab.Enabled = prm.Checked; pTab.Visible = prm.Checked; };
                Action applySweep = delegate { swRow.Enabled = swp.Checked; swRow.Visible = swp.Checked; };

                // Hooked before the default selection so that the first dimension fills the values
                // box. valBox.TextChanged is not wired yet, so that fill calls no estimate.
                parBox.SelectedIndexChanged += delegate { fillSuggestion(); };
                if (pars.Count > 0) parBox.SelectedIndex = 0; // the default goes through the same path as a pick
                // When a sweep is not possible the radio is wrapped with a grey line saying why;
                // otherwise the radio stands alone.
                System.Windows.Forms.Control swRowHold = swp;
                if (!swOk)
                {
                    swRowHold = new FlowLayoutPanel
                    {
                        AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.TopDown, Margin = new Padding(0),
                        Controls =
                        {
                            swp,
                            new Label
                            {
                                AutoSize = true, ForeColor = Card.Grey, UseMnemonic = false,
                                Margin = new Padding(Ui.Px(18), 0, 0, Ui.Px(2)),
                                Text = st.Type == FlowType.Internal ? "· not for inlets set by a pressure or a fan" : "· only for flow inside a part"
                            }
                        }
                    };
                }

                study.Controls.Add(normal);
                study.Controls.Add(swRowHold);
                study.Controls.Add(swRow);
                study.Controls.Add(prm);
                study.Controls.Add(pTab);
                // With no dimensions the parameter choice is hidden; pTab follows prm's checked
                // state through applyParam.
                prm.Visible = pars.Count > 0;
                study.Controls.Add(new Label
                {
                    AutoSize = true, ForeColor = Card.Grey, UseMnemonic = false, MaximumSize = new Size(Ui.Px(420), 0),
                    Margin = new Padding(Ui.Px(18), 0, 0, 0),
                    Text = "To compare sizes, export each size as its own STEP file: the study row's menu › Use another STEP file as a variant…"
                });
                // Switching the case kind toggles the detail rows and refreshes the case count
                // through estimate.
                prm.CheckedChanged += delegate { applyParam(); estimate(); };
                applyParam();
                swp.CheckedChanged += delegate { applySweep(); estimate(); };
                applySweep();
                // Cases come from the checked kind. A valid sweep or value list gives its length;
                // anything invalid counts as one.
                caseCount = () => swp.Checked ? (parseSweep()?.Length ?? 1) : (prm.Checked ? (parseVals()?.Length ?? 1) : 1);
                swBox.TextChanged += delegate { estimate(); };
                valBox.TextChanged += delegate { estimate(); };   // the 'N cases · ~time' words beside Run follow the row
                try
                {
                    var adoc = Ui.ActiveDoc;
                    // A study whose question is sweep opens with the sweep picked, which fires the
                    // handlers wired above.
                    if (swOk && adoc != null && Studies.Active(adoc).Question == "sweep") swp.Checked = true;
                }
                catch { }

                settings.Controls.Add(Sq("What to run"));
                settings.Controls.Add(study);

                var target = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)) };
                var here = new RadioButton { Text = "This PC", AutoSize = true, Checked = true };
                target.Controls.Add(here);
                var flowRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)) };
                // Steady and Transient start from sim.Transient; their handlers write the choice
                // back into sim.
                var steady = new RadioButton { Text = "Steady", AutoSize = true, Checked = !sim.Transient };
                var trans = new RadioButton { Text = "Transient (changes in time)", AutoSize = true, Checked = sim.Transient };
                var flowHelp = new LinkLabel { Text = "Which one do I need?", AutoSize = true, Padding = new Padding(Ui.Px(8), 4, 0, 0) };
                double pass = st.Type == FlowType.Internal ? Job.FlowPassS(st) : 0;
                var (fsh, dsh) = Job.SheddingGuess(st);             // pre-solve guess behind a blunt part ((0,0): attached flow)
                // fitted remembers the simulated time autoPassProposal last set, and stays NaN
                // until it sets one.
                double fShed = fsh, fitted = double.NaN, dShed = dsh;
                // a simulated time outside the sensible range is replaced: passages through an internal domain, or shedding periods outside one
                Func<string> autoPassProposal = delegate
                {
                    // Only a transient run is checked. The replacement is written straight into
                    // sim.EndTime, and the reason is returned, or an empty string when the time
                    // was kept.
                    if (!sim.Transient) return "";
                    string why = "";
                    double was = sim.EndTime;
                    if (pass > 0)
                    {
                        // For internal flow, a time at or below 0, under 4 passages or over 200 is
                        // replaced. With pass = 0.1 s, an end of 0.2 s is 2 passages and gets
                        // replaced; 5 s is 50 passages and stays.
                        if (sim.EndTime <= 0 || sim.EndTime > 200 * pass || sim.EndTime < 4 * pass)
                        {
                            sim.EndTime = Job.SuggestedEndS(st);
                            why = "We set the simulated time to " + Ui.S(sim.EndTime) + " s, about 20 passes of the flow through the part, because "
                                + (was <= 0 ? "none was set." : Ui.S(was) + " s is " + (was > 200 * pass ? "more than 200" : "fewer than 4") + " passes.");
                        }
                    }
                    // A shedding guess then checks the possibly new time for 5 to 2000 periods.
                    // When both checks replace it, the shedding reason is the one returned.
                    if (fShed > 0)
                    {
                        double periods = Job.SheddingPeriods(st, sim.EndTime);
                        if (sim.EndTime <= 0 || periods < 5 || periods > 2000)
                        {
                            double before = sim.EndTime;
                            sim.EndTime = Job.SheddingEndS(st);
                            why = "We set the simulated time to " + Ui.S(sim.EndTime) + " s, about 25 shedding periods after the start-up, because "
                                + (before <= 0 ? "none was set." : Ui.S(before) + " s covers " + (periods > 2000 ? "more than 2000" : "fewer than 5") + " periods.");
                        }
                    }
                    // fitted lets the length box tell the proposed value apart from one typed over
                    // it.
                    if (why.Length > 0) fitted = sim.EndTime;
                    return why;
                };
                // Words that follow the simulated time for a shedding part. They give the rate
                // (said as "once" when it shows as 1), the expected Strouhal number, and the whole
                // periods covered. Below 5 periods they add a minimum time of one fifth of
                // SheddingEndS.
                Func<double, string> guessWords = delegate (double time)
                {
                    double periods = Job.SheddingPeriods(st, time);
                    string rate = Fmt.SigN(fShed, 2);
                    return "s of real time: behind the part vortices shed about " + (rate == "1" ? "once" : rate + " times")
                        + " per second (expected: St ≈ 0.2 on its " + Units.Show(Q.SmallLength, dShed, st.US) + " across the flow), "
                        + "so this covers ~" + Fmt.F(Math.Floor(periods), "0") + " period" + (Math.Floor(periods) == 1 ? "" : "s") + " after the start-up"
                        + (periods < 5 ? ": too few for a frequency, give at least " + Ui.S(Job.SheddingEndS(st) / 5) + " s" : "");
                };
                // Run once while building, so a panel opened on a transient run shows the adjusted
                // time and the reason for it.
                string autoWhy = autoPassProposal();
                // Opens a fixed explanation of steady against transient in a message box owned by
                // the panel.
                flowHelp.LinkClicked += delegate
                {
                    Ui.MsgBox(f, "Steady (most studies): the flow settles to one state, and you get one drag, one pressure drop, one flow split. If the flow does not settle, Calsavel notices during the run and tells you.\n\n"
                        + "Transient: the flow itself keeps changing: vortices shedding behind a blunt part (a pole, a cylinder, a cable), a jet that flaps or pulses, or when you need peak or fluctuating loads or a shedding frequency. "
                        + "It simulates a stretch of real time in small time steps and takes several times longer; the result is a mean plus the swing.",
                        "Steady or transient?");
                };
                flowRow.Controls.AddRange(new System.Windows.Forms.Control[] { steady, trans });
                settings.Controls.Add(Info.Labelled(Sq("Flow"), "steady", null));
                settings.Controls.Add(flowRow);

                var lenRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)) };
                var lenBox = new TextBox { Width = Ui.Px(70) };
                var lenErr = new Label
                {
                    AutoSize = true, ForeColor = Ui.Amber, Padding = new Padding(4, 4, 0, 0), MaximumSize = new Size(Ui.Px(420), 0)
                };
                var lenPost = new Label { AutoSize = true, ForeColor = Card.Grey, Padding = new Padding(4, 4, 0, 0), MaximumSize = new Size(Ui.Px(350), 0) };
                lenRow.Controls.AddRange(new System.Windows.Forms.Control[] { lenBox, lenPost });
                var lenBoxHolder = ErrUnder(lenRow, lenErr);       // the box stays on its own row: only the error line grows when a word arrives
                var lenPre = Sq("");
                settings.Controls.Add(lenPre);
                settings.Controls.Add(lenBoxHolder);
                var lenWhy = new Label
                {
                    AutoSize = true, ForeColor = Ui.Amber, MaximumSize = new Size(Ui.Px(560), 0), Margin = new Padding(0, 0, 0, Ui.Px(4)),
                    Text = autoWhy, AccessibleName = "Why the simulated time changed"
                };
                lenBoxHolder.Controls.Add(lenWhy);                 // shown only on the Transient setting
                // The warming note applies only to heat with conduction and at least one solid
                // that gives off power.
                bool warmsOn = (st.Flow?.HeatOn ?? false) && st.Flow.Conduction && st.Solids.Any(b => (Store.ReadBody(b)?.PowerW ?? 0) > 0);
                var lenWarm = new Label
                {
                    AutoSize = true, ForeColor = Card.Grey, MaximumSize = new Size(Ui.Px(560), 0), Margin = new Padding(0, 0, 0, Ui.Px(4)),
                    Visible = false, Text = "A steady heat run that is still warming may go on by itself to three times this number."
                };
                lenBoxHolder.Controls.Add(lenWarm);
                var stopRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)) };
                // Stop-on-converge starts on when a tolerance above 0 is stored.
                var stopOn = new CheckBox { Text = "", AutoSize = true, Checked = sim.StopTol > 0, Padding = new Padding(0, 3, 0, 0), AccessibleName = "Stop when converged" };
                var stopLvl = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(120), AccessibleName = "Stop when converged: how close" };
                stopLvl.Items.AddRange(new object[] { "Quick ±2 %", "Normal ±1 %", "Strict ±0.5 %" });
                // Tolerances matching the three list items by index.
                var tols = new[] { 0.02, 0.01, 0.005 };
                // Maps the stored tolerance to an item. 0.015 and up is Quick, above 0 and below
                // 0.0075 is Strict, anything else Normal, so 0.02 gives Quick, 0.005 Strict and
                // 0.012 Normal.
                stopLvl.SelectedIndex = sim.StopTol >= 0.015 ? 0 : sim.StopTol > 0 && sim.StopTol < 0.0075 ? 2 : 1;
                stopLvl.Enabled = stopOn.Checked;
                stopOn.CheckedChanged += delegate { stopLvl.Enabled = stopOn.Checked; };
                var stopHelp = Info.Mark("stop", null);
                stopHelp.Margin = new Padding(Ui.Px(4), Ui.Px(4), 0, 0);
                stopRow.Controls.AddRange(new System.Windows.Forms.Control[] { stopOn, stopLvl, stopHelp });
                var stopL = Sq("Stop when converged");
                settings.Controls.Add(stopL);
                settings.Controls.Add(stopRow);
                // a flow that is slow to settle needs a longer window and therefore more time
                settleBox = new CheckBox
                {
                    Text = "Run until the air flow has settled too (about 75 % longer)", AutoSize = true,
                    Checked = sim.SettleAir, AccessibleName = "Run until the air flow has settled too (about 75 % longer)", Enabled = stopOn.Checked,
                    Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(4))
                };
                var settleL = Sq("");
                settings.Controls.Add(settleL);
                settings.Controls.Add(settleBox);
                // The settle option counts only while stop-on-converge is on, both here and in
                // each later change.
                settleOn = settleBox.Checked && stopOn.Checked;
                // In a steady run, ticking it lifts a typed iteration cap below 3000 to 3000. That
                // text change also re-estimates through the length box's handler.
                settleBox.CheckedChanged += delegate { settleOn = settleBox.Checked && stopOn.Checked; if (settleBox.Checked && !trans.Checked && int.TryParse(lenBox.Text, out int sit) && sit < 3000) { lenBox.Text = "3000"; } estimate(); }; // asking for the thorough answer: make room for it
                // Turning stop-on-converge off also disables the settle box and takes its extra
                // time out of the estimate.
                stopOn.CheckedChanged += delegate { settleBox.Enabled = stopOn.Checked; settleOn = settleBox.Checked && stopOn.Checked; estimate(); };

                Label arefU = null;
                ComboBox arefKind = null;
                TextBox arefBox = null;
                Label arefErr = null;
                // a part in an air flow: the reference area Cd and CL are judged with, default the part's outline seen along
                // the flow. A pipe lists no area, there the option stays out.
                if (st.Type != FlowType.Internal)
                {
                    // External flow only: a choice between the outline and a typed area. A stored
                    // area above 0 opens on the second choice, with its value filled in.
                    var arefRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)) };
                    arefKind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(300), AccessibleName = "Cd and CL reference area" };
                    arefKind.Items.AddRange(new object[] { SoloRefArea.OutlineItem(st), "an area I give" });
                    SoloRefArea.Fit(arefKind);
                    arefKind.SelectedIndex = sim.RefArea > 0 ? 1 : 0;
                    // The stored area is in m². US studies show it in ft², divided by 0.09290304,
                    // to four significant figures.
                    arefBox = new TextBox
                    {
                        Width = Ui.Px(70), AccessibleName = "Reference area", Text = sim.RefArea > 0 ? Fmt.Sig4(st.US ? sim.RefArea / 0.09290304 : sim.RefArea) : "", Visible = sim.RefArea > 0
                    };
                    arefU = new Label { AutoSize = true, Text = st.US ? "ft²" : "m²", ForeColor = Card.Grey, Padding = new Padding(4, 4, 0, 0), Visible = sim.RefArea > 0 };
                    arefErr = new Label { AutoSize = true, ForeColor = Ui.Amber, Padding = new Padding(4, 4, 0, 0), MaximumSize = new Size(Ui.Px(420), 0) };
                    // The box and its unit show only for the typed-area choice, which also moves
                    // focus into the box.
                    arefKind.SelectedIndexChanged += delegate { arefBox.Visible = arefU.Visible = arefKind.SelectedIndex == 1; if (arefBox.Visible) arefBox.Focus(); };
                    new SoloToolTip { AutoPopDelay = 20000 }.SetToolTip(arefKind, "Cd = drag ÷ (dynamic pressure × this area). Automatic: "
                        + "the part's outline seen along the flow, as for cars and bluff bodies. For an aircraft give the wing area, for a building the area a standard asks for.");
                    arefRow.Controls.AddRange(new System.Windows.Forms.Control[] { arefKind, arefBox, arefU });
                    settings.Controls.Add(Sq("Cd and CL reference area"));
                    settings.Controls.Add(ErrUnder(arefRow, arefErr));
                }

                g.Controls.Add(settings);

                // Created only now, after estimate has already run from earlier handlers;
                // estimate's null check covers those earlier calls.
                longNote = new Label
                {
                    AutoSize = true, ForeColor = Ui.Amber, MaximumSize = new Size(Ui.Px(760), 0), Visible = false,
                    Margin = new Padding(0, Ui.Px(4), 0, 0)
                };
                g.Controls.Add(longNote);
                // Rewrites the length row for the current flow kind and clears its error. It is
                // called once at build time and again on each switch between Steady and Transient.
                Action syncLen = () =>
                {
                    // a transient run is ruled by simulated time, a steady one by its iteration cap
                    bool trans2 = trans.Checked;
                    lenPre.Text = trans2 ? "Simulated time" : "Iterations at most";
                    lenBox.AccessibleName = lenPre.Text;
                    // For internal flow the note counts passages through the part, at least one: 2
                    // s at 0.1 s per passage reads ~20 times.
                    lenPost.Text = trans2
                        ? (pass > 0
                            ? "s of real time: the flow passes through the part ~" + Fmt.F(Math.Max(1, Math.Round(sim.EndTime / pass)), "0") + " times; the second half is averaged"
                            : (fShed > 0 ? guessWords(sim.EndTime)
                                : "s of real time (small time steps, set by the solver)"))
                        : "it usually stops earlier, when converged";
                    // Once the handler below is wired, writing the text raises it. In transient
                    // mode the text equals Ui.S(sim.EndTime), so the handler leaves the stored
                    // time alone.
                    lenBox.Text = trans2 ? Ui.S(sim.EndTime) : sim.Iterations.ToString(CultureInfo.InvariantCulture);
                    // The stop-on-converge row applies to steady runs only.
                    stopRow.Visible = stopL.Visible = !trans2;
                    lenErr.Text = ""; lenBox.BackColor = SystemColors.Window;
                    lenWhy.Visible = trans2 && lenWhy.Text.Length > 0;
                    lenWarm.Visible = !trans2 && warmsOn;
                    // Settle is offered only on steady runs that SoloRunTime.SettleOffered allows,
                    // and estimate counts it only while it is shown.
                    settleShown = !trans2 && SoloRunTime.SettleOffered(st, sim);
                    settleBox.Visible = settleL.Visible = settleShown;
                };
                syncLen();
                // From here on estimate sees the typed iteration cap, for steady runs only and
                // only from 10 up.
                typedLimit = delegate
                {
                    int n;
                    return !trans.Checked && int.TryParse(lenBox.Text, out n) && n >= 10 ? (int?)n : null;
                };
                lenBox.TextChanged += delegate
                {
                    // In a steady run an unusable count leaves the last estimate standing; nothing
                    // goes into sim until validation.
                    if (!trans.Checked)
                    {
                        if (typedLimit().HasValue) estimate();
                        return;
                    }
                    double typed;
                    // In a transient run a readable number above 0 is needed, else nothing
                    // changes.
                    if (!Ui.Num(lenBox, out typed) || typed <= 0) return;
                    // Storing only when the text differs from sim's own formatted time keeps full
                    // precision when the box merely shows that time.
                    if (lenBox.Text != Ui.S(sim.EndTime)) sim.EndTime = typed;
                    // a time typed over the proposed one drops the line that explained the proposal
                    if (lenWhy.Text.Length > 0 && !(Math.Abs(typed - fitted) <= 1e-9 * Math.Max(1, Math.Abs(fitted))) && Ui.S(fitted) != lenBox.Text.Trim())
                    {
                        // The proposal line goes once the typed value differs from fitted by more
                        // than a relative 1e-9 and the text also differs from fitted's formatted
                        // form.
                        lenWhy.Text = "";
                        lenWhy.Visible = false;
                    }
                    // The passage or period words follow the typed value at once.
                    lenPost.Text = pass > 0
                        ? "s of real time: the flow passes through the part ~" + Fmt.F(Math.Max(1, Math.Round(typed / pass)), "0") + " times; the second half is averaged"
                        : (fShed > 0 ? guessWords(typed) : "s of real time");
                    estimate();
                };
                steady.CheckedChanged += delegate
                {
                    // A switch fires both radios' handlers; only the newly checked one acts.
                    if (!steady.Checked) return;
                    sim.Transient = false;
                    syncLen();
                    estimate();
                };
                trans.CheckedChanged += delegate
                {
                    if (!trans.Checked) return;
                    sim.Transient = true;
                    // Switching to transient re-checks the simulated time, which may replace it
                    // and show a new reason.
                    string why = autoPassProposal();
                    if (why.Length > 0) lenWhy.Text = why;
                    syncLen();
                    estimate();
                };
                Job.Estimate result = null;
                // Opening values: validate keeps the stored tolerance and area exactly when their
                // controls are left as they were.
                double tol0 = sim.StopTol;
                double aref0 = sim.RefArea;
                bool stopOn0 = stopOn.Checked;
                int stopLvl0 = stopLvl.SelectedIndex;
                string aref0Text = arefBox?.Text;
                // Checks the length box and the reference area, writing accepted values into sim
                // as it goes. It returns false and shows an amber message when either is unusable.
                Func<bool> validate = delegate
                {
                    bool endOk;
                    if (sim.Transient)
                    {
                        double end;
                        // A time above 0 is stored unless the text is sim's own formatted time.
                        // The assignment inside the condition does the storing and is always true,
                        // since end > 0.
                        endOk = Ui.Num(lenBox, out end) && end > 0 && (lenBox.Text == Ui.S(sim.EndTime) || (sim.EndTime = end) > 0);
                    }
                    else
                    {
                        int it;
                        // Iterations follow the same pattern: 10 or more is stored, and the
                        // condition stays true.
                        endOk = int.TryParse(lenBox.Text, out it) && it >= 10 && !((sim.Iterations = it) < 10);
                    }
                    lenErr.Text = endOk ? "" : (sim.Transient ? "Type a time above 0 s." : "Type a whole number of at least 10.");
                    lenBox.BackColor = endOk
                        ? SystemColors.Window
                        : Color.FromArgb(255, 241, 214);
                    // Settle is kept only when it was offered.
                    sim.SettleAir = settleShown && settleBox.Checked;
                    // Untouched stop controls keep the exact opening tolerance, so 0.012 stays
                    // 0.012 rather than Normal's 0.01. A change takes the table value, or 0 when
                    // switched off.
                    sim.StopTol = stopOn.Checked == stopOn0 && stopLvl.SelectedIndex == stopLvl0 ? tol0 : (stopOn.Checked ? tols[Math.Max(0, stopLvl.SelectedIndex)] : 0);
                    // the reference area: 0 is the automatic outline, a typed number is converted to m²
                    if (arefKind != null)
                    {
                        // The outline choice stores 0. A typed US area is converted to m², so 10
                        // ft² becomes 0.9290304 m².
                        if (arefKind.SelectedIndex == 0) { sim.RefArea = 0; arefErr.Text = ""; }
                        else if (Ui.Num(arefBox, out double ar) && ar > 0)
                        {
                            // the untouched text keeps the value already held, so no rounding creeps in through the conversion
                            sim.RefArea = (aref0 > 0 && arefBox.Text == aref0Text) ? aref0 : (st.US ? ar * 0.09290304 : ar);
                            arefErr.Text = "";
                        }
                        else { arefErr.Text = "Type the area (above 0), or choose the part's outline."; endOk = false; }
                    }
                    return endOk;
                };
                // a parameter study: the run is of each value of one dimension; a sweep: of each share of the set inflow
                Func<bool> paramOk = delegate
                {
                    // Param is cleared first, so a failed check leaves none set. A parameter study
                    // also clears Sweep, and a one-case run clears both.
                    Param = null;
                    if (prm.Checked)
                    {
                        Sweep = null;
                        var vals = parseVals();
                        if (vals == null || parBox.SelectedIndex < 0)
                        {
                            pNote.ForeColor = Ui.Amber;
                            pNote.Text = "Type 2 to 8 values, e.g. 80, 100, 120 (with a space after each comma).";
                            return false;
                        }
                        var p = pars[parBox.SelectedIndex];
                        // With no aim selected, the first entry is used.
                        var A = aims[Math.Max(0, aimBox.SelectedIndex)];
                        // For a dimension with a length unit, every value must be above 0; other
                        // units accept 0 and negatives.
                        if (p.unit is "mm" or "cm" or "m" or "in" or "ft" or "mil" or "um" or "µm")
                        {
                            if (vals.Any(v => v <= 0)) { pNote.ForeColor = Ui.Amber; pNote.Text = p.name + " is a length: every value must be above 0."; return false; }
                        }
                        Param = new ParamPlan { Name = p.name, Unit = p.unit, Original = p.original, Values = vals, Aim = A.aim, AimLabel = A.label };
                        return true;
                    }
                    if (!swp.Checked) { Sweep = null; return true; }
                    // A sweep stores its fractions, or null with an amber hint.
                    Sweep = parseSweep();
                    if (Sweep == null)
                    {
                        swNote.ForeColor = Ui.Amber;
                        swNote.Text = "Type 2 to 8 percentages of the set inflow, e.g. 50, 100, 150.";
                        return false;
                    }
                    return true;
                };
                var quickLook = Card.Secondary("Run quick look");
                TestQuick = quickLook;
                quickBtn = quickLook;
                // The Run caption names the finished mesh when there is one and otherwise says the
                // run meshes first. runBase keeps it for estimate to build the timed caption
                // around.
                string onMesh = meshCells > 0 ? "on the " + Fmt.Cells(meshCells) + " mesh" : null;
                var run = Card.Primary(onMesh != null
                    ? (unusual ? "Run anyway " : "Run ") + onMesh
                    : "Mesh (" + SoloCells.About(full.Cells) + ") and run" + (unusual ? " anyway" : ""));
                runBtn = run;
                runBase = run.Text;
                // First complete estimate, now that both buttons and the long-run label exist.
                estimate();
                var cancel = Card.Secondary("Cancel");
                cancel.DialogResult = DialogResult.Cancel;
                quickLook.Click += delegate
                {
                    // Both buttons check in the same order: length and area, then the case plan,
                    // then the start gate. Any failure keeps the panel open.
                    if (!validate() || !paramOk() || !MayStart()) return;
                    // Quick look builds the quick Job from the settings that validation has just
                    // written.
                    result = Job.Make(st, sim, level, true);
                    f.DialogResult = DialogResult.OK; f.Close();
                };
                run.Click += delegate
                {
                    if (!validate() || !paramOk() || !MayStart()) return;
                    result = Job.Make(st, sim, level, false);
                    if (refinedMesh) result.OnMesh(meshCells);   // keep the run's cells equal to the cut's
                    f.DialogResult = DialogResult.OK; f.Close();
                };
                // Keeping skips the start gate and closes with Cancel, so Show returns null while
                // sim, Sweep and Param hold the checked input.
                SoloKeep = delegate { if (!validate() || !paramOk()) return false; SoloKept = true; f.DialogResult = DialogResult.Cancel; f.Close(); return true; };
                // Enter triggers Quick look and Escape triggers Cancel.
                f.AcceptButton = quickLook; f.CancelButton = cancel;
                // below the side-by-side breakpoint the figures sit under the settings in one column
                Landscape(g, 760);
                var bar = Card.Buttons(new System.Windows.Forms.Control[] { cancel }, new System.Windows.Forms.Control[] { quickLook, run });
                SoloButtonFit.Attach(bar, new[] { quickLook, run });
                g.Controls.Add(bar);
                f.Controls.Add(g);
                // Test handles for this panel.
                Test = (run, steady, trans, stopOn, stopLvl, f);
                f.Shown += delegate
                {
                    // Once the panel is laid out it is sized and kept on screen, then focus goes
                    // to Run.
                    Ui.FitTall(f, g, bar);
                    Ui.KeepOnScreen(f);
                    try { f.ActiveControl = run; } catch { }
                    var on = OnShown; OnShown = null;
                    if (on != null) on();
                };
                // Only an OK close returns the Job; Cancel, the mesh swap and keeping all return
                // null.
                return Ui.Modal(f, Ui.Owner) == DialogResult.OK ? result : null;
            }
            finally
            {
                if (f != null) f.Dispose();
            }

            // Grey label for the left column of the settings table.
            Label Sq(string text) { return new Label { Text = text, AutoSize = true, ForeColor = Card.Grey, Margin = new Padding(0, Ui.Px(6), Ui.Px(8), Ui.Px(4)) }; }
        }

        /// <summary>Puts the figures and the settings side by side: everything before the settings caption goes to the left
        /// column, the rest to the right one, each with its labels clamped to the column's width.</summary>
        static void Landscape(TableLayoutPanel g, int w0)
        {
            // A failure is logged and the panel is shown in whatever layout it then has.
            try
            {
                var kids = g.Controls.Cast<Control>().ToList();
                // The settings caption is found as a label whose text is SETTINGS. When it is
                // missing (-1) or fewer than two children come before it, the panel keeps one
                // column.
                int split = kids.FindIndex(c => c is Label l && l.Text == "SETTINGS");
                if (split < 2) return;
                var left = Col(0);
                var right = Col(Ui.Px(28));
                g.SuspendLayout();
                // The first child, the header, stays in g above both columns; later children go
                // left before the caption and right from it on.
                for (int i = 1; i < kids.Count; i++)
                {
                    g.Controls.Remove(kids[i]);
                    (i < split ? left : right).Controls.Add(kids[i]);
                }
                // Label widths are capped per column, at 580 left and 440 right, both scaled by
                // Ui.Px.
                Clamp(left, Ui.Px(580));
                Clamp(right, Ui.Px(440));
                var row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0), Padding = new Padding(0), BackColor = Card.Bg };
                row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                row.Controls.Add(left, 0, 0);
                row.Controls.Add(right, 1, 0);
                // The two-column row becomes g's last child, under the header.
                g.Controls.Add(row);
                g.ResumeLayout(true);
            }
            catch (Exception ex) { Log.Write("5 Run landscape: " + ex.Message); }

            // A single-column table with the given left margin; the right column's 28 px gap
            // separates it from the figures.
            TableLayoutPanel Col(int left) => new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true, Margin = new Padding(left, 0, 0, 0), Padding = new Padding(0), BackColor = Card.Bg, Anchor = AnchorStyles.Top | AnchorStyles.Left
            };

            // Walks the whole control tree. Only labels whose maximum width is set above w are
            // narrowed; a label with no maximum width (0) is left as it is.
            void Clamp(Control c, int w)
            {
                foreach (Control k in c.Controls)
                {
                    if (k is Label l && l.MaximumSize.Width > w) l.MaximumSize = new Size(w, 0);
                    Clamp(k, w);
                }
            }
        }
    }
}
