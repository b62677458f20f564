using Calsavel.CadShape;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Calsavel
{
    public sealed partial class PostWindow : Form
    {
        /// <summary>
        /// Counts from QualityCounts: checks to act on and checks worth a look. Both are null when
        /// Quality.html was missing or unreadable, and the header then reads "the study's quality".
        /// </summary>
        private int? soloAct, soloLook;

        // The first step's note, printed before the first step exists.
        public const string SetupHead = "AI review of the set-up";
        /// <summary>
        /// TrustLines matches these three labels exactly against the "label" strings in
        /// quality.json, so a change of wording on either side silently drops that evidence line.
        /// </summary>
        private const string TrustMass = "Mass balance (inflow vs outflow)";
        private const string TrustShare = "y⁺ on the walls (share in range)";
        private const string TrustMean = "y⁺ on the walls (mean)";

        private Panel makingStrip;
        private Label makingLine;
        private Label makingNote;
        private Timer makingClock;
        private DateTime? makingSince;
        private string makingWatched;
        private bool makingReady;
        public const int NoteLinesBeside = 2;
        public const int RowAt100 = 26;
        public const int GapAt100 = 3;
        private FlowLayoutPanel verdictRow;
        private LinkLabel verdictWhy;
        private Button verdictLonger;
        private bool verdictOpen;
        private string verdictJob;
        private Panel whyBox;
        private TextBox whyText;
        public const string WhyName = "Why: the whole verdict";
        private bool verdictFitting;
        internal (int, int)? VisiblePartSeen;
        private string visibleSent;
        private JsonElement runSummary;


        private Control mAboutRow;
        private bool fillingAbout;

        private Label pitchVal, pitchNote;
        private double[] cogCache;
        private string cogFor;

        private InteractionEvents fIe;
        private SelectEvents fSel;
        private bool fPicking;


        private MeasureStore mstore;
        private string mstoreFile;
        private List<(string name, string label, string role)> runPatches;
        private bool runHeat;
        private string mFor;
        private Action mStopWait;
        private bool mBusy;
        private Control measureBox;
        private FlowLayoutPanel mRow1, mRow2;
        private InteractionEvents mIe;
        private SelectEvents mSel;
        private bool mPicking;

        private string paramPng;

        private static PostWindow current;

        private readonly CadShape.Application app;
        private readonly PartDocument doc;

        private RunInfo run;
        private string liveJob;
        private Action liveOpen;
        private Timer liveTimer;
        private string designCopy;

        private string viewJson;
        private Control viewer;
        private Control page;
        private string previousId, previousBrief;

        private static string testFlags;

        public static Action<string, string> Act;
        public static PartDocument LiveDoc;
        private bool liveShown;
        private Button reportBtn;
        private Button headerVideo;
        private FlowLayoutPanel runRow;
        private Action studioAct;
        private Color chipBack, chipFore;
        private bool runLiquid;
        private double splitFrac;
        public Action<int> ShowMode;
        private string ready3d;
        private Button inInventor;
        private Button studioBtn;
        private int listedWidth;
        private string makingDir;
        private TableLayoutPanel chipsRef;
        private bool? internalFlow;

        private List<Control> soloHeld;

        private Timer wait3d;

        private TableLayoutPanel resTab;
        private bool fittingRes;
        private TextBox answerBox;
        private string answerDir;
        private bool makingFigures;


        private bool outlineEdited;
        private bool filling;
        private bool repSized;

        private bool shortStages;



        private string pathFile;



        private Panel shownBody;
        private List<(string caption, bool download, string time, bool get, bool adjust, bool filter)> shownRows;
        private string shownSel;
        private ViewStore store;

        private string storeFile;
        private bool storeUnread;
        private bool storeBackedUp;
        private bool storeBusy;
        private DateTime storeBusyUntil;
        private Action syncViewButtons;
        private const string CaptionHint = "click to write a caption";

        private string suggestName;
        private bool thumbing;

        private string resultSent, lastViewJson;
        private bool viewerReady;
        private Control meshViewer;
        private Control viewHost;
        private Card.Segments modeSwitch;
        private string meshDir;
        private string lastMeshJson;
        private bool meshReady;
        private bool meshMode;

        private static bool hintSeenNow;
        private bool lastDirty;

        private const string ClipBusy = "Could not copy: Windows did not let Calsavel use the clipboard just now (another program had it, or the screen is locked). Try again in a moment.";
        private string lastPicture;

        private const string ShedLine = "Vortex shedding (charts: the force across the flow in time, and its frequency against theory)";

        private static string pendingPanel;

        private InteractionEvents pickIe;
        private SelectEvents pickSel;
        private bool picking;
        private string planeShown;
        private Form manageOpen;

        // Windows' own window enumeration, caption reading and foreground handling.
        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumProc cb, nint l);
        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(nint h, StringBuilder s, int n);
        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(nint h);
        /// <summary>
        /// Windows may refuse SetForegroundWindow from a process that is not in the foreground.
        /// AllowSetForegroundWindow lets the given process id take the foreground instead.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(nint h);
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(nint h, int cmd);
        [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
        private static extern bool AllowSetForegroundWindow(int pid);

        /// <summary>
        /// Starts from the list read from the JSON element and adds at most one zone entry and one
        /// frame entry, each only when no entry already has its Id. Each addition re-sorts the
        /// entries through Assumptions.Order. If nothing is added, the read list, possibly null,
        /// goes to both boxes unchanged. Both boxes get the same list and the same open action,
        /// tied to the job folder.
        /// </summary>
        private void FillAssumptions(JsonElement s, RunInfo r)
        {
            AssumptionList list = Assumptions.Read(s);

            string job = r?.JobFolder;
            var zone = SoloUpConfirm.AssumptionOf(SoloUpConfirm.StillAssumed(job, doc));
            // A null list counts as having no matching Id, so the new list takes Version 1 and
            // Skipped 0 as defaults.
            if (zone != null && (list == null || !list.Entries.Any(e => e.Id == zone.Id)))
                list = new AssumptionList { Version = list?.Version ?? 1, Skipped = list?.Skipped ?? 0,
                    Entries = Assumptions.Order((list?.Entries ?? new List<Assumption>()).Append(zone)) };
            var frame = SoloRunFrame.AssumptionOf(SoloRunFrame.Differs(job, ResDir, doc));
            if (frame != null && (list == null || !list.Entries.Any(e => e.Id == frame.Id)))
                list = new AssumptionList { Version = list?.Version ?? 1, Skipped = list?.Skipped ?? 0,
                    Entries = Assumptions.Order((list?.Entries ?? new List<Assumption>()).Append(frame)) };
            assumeBox.Fill(list, a => Assumptions.Open(a.Action, job));
            assumeReport.Fill(list, a => Assumptions.Open(a.Action, job));
        }

        // Test hook: the two assumption boxes, so an assertion can read what the window fills.
        internal static (AssumptionsBox report, AssumptionsBox results) AssumptionBoxesOf(PostWindow w) => (w.assumeBox, w.assumeReport);

        // "Can I trust it?" in a row: the verdict and the count of AI remarks.
        public static string ChecksRowText(int? act, int? look, string aiState, int aiRemarks)
        {
            // To act on wins over worth a look. Null and zero both fail the "> 0" tests, so act 0
            // with look 0 reads "all fine", while act null with look 0 reads "the study's
            // quality". For example, act 0 with look 2 gives "2 worth a look".
            string verdict = act > 0 ? $"{act} to act on" : look > 0 ? $"{look} worth a look" : act.HasValue ? "all fine" : "the study's quality";
            // Remarks win over the state: 1 remark gives " · AI: 1 remark", and 3 give " · AI: 3
            // remarks". With no remarks, any state other than "asking" or "done" adds nothing.
            string ai = aiRemarks > 0
                ? $" · AI: {aiRemarks} remark{(aiRemarks == 1 ? "" : "s")}"
                : aiState == "asking" ? " · AI: checking…" : aiState == "done" ? " · AI: no remarks" : "";
            return "Can I trust it? · " + verdict + ai;
        }

        // The verdict line's counts, read off Quality.html ("N checks on this run: A fine, W worth a look,
        // X to act on."; a zero is left off the line). None readable gives none counted.
        public static (int? actNow, int? worthALook) QualityCounts(string html)
        {
            try
            {
                if (html == null || !File.Exists(html)) return (null, null);
                // Group 3 holds the worth-a-look count and group 4 the to-act-on count, and either
                // may be absent. For example, "12 checks on this run: 10 fine, 2 worth a look."
                // gives (0, 2).
                var m = Regex.Match(File.ReadAllText(html), @"(\d+) checks on this run: (\d+) fine(?:, (\d+) worth a look)?(?:, (\d+) to act on)?\.");
                // An absent group counts as 0, but a failed match gives (null, null). A number too
                // large for int throws, and the catch also turns that into (null, null).
                return m.Success ? (m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0, m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0) : (null, null);
            }
            catch { return (null, null); }
        }

        /// <summary>
        /// Keeps the checks header current: it is drawn open once at the start, then redrawn after
        /// section-head clicks and on every layout pass of the column.
        /// </summary>
        private void SoloChecksWatch(Control column)
        {
            SoloChecksRow(soloCks, true);
            SoloVisibleWatch(column);
            foreach (var sec in secs.Values)
            {
                Control head = sec.Row;
                // Only left-button releases refresh the header. The open arrow follows whether
                // aiRev is visible at that moment, not which section was clicked.
                head.MouseUp += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) SoloChecksRow(soloCks, aiRev.Visible); };
            }
            // Re-deriving the text on layout means remarks the review prints later are counted
            // without the review calling back.
            column.Layout += (s, e) =>
            {
                if (soloCks.Visible) SoloChecksRow(soloCks, aiRev.Visible);
                if (volt.Visible) SoloVoltageRow(volt);
            };
        }

        // The review's own state, read off the column it prints into: done, failed, asking, or none yet,
        // with the count of remarks printed so far.
        private static (string state, int remarks) ReviewState(Control host)
        {
            var labels = ChecksAll(host).ToList();
            // A remark is any plain label, not a link, whose trimmed text starts with "⚠" or "•".
            // Remarks are counted in every state, including none.
            int remarks = labels.OfType<Label>().Count(l => !(l is LinkLabel) && (l.Text.TrimStart().StartsWith("⚠") || l.Text.TrimStart().StartsWith("•")));
            // States are tested in order: done, then failed, then asking. A column holding both
            // the final link and a progress line therefore reads as done.
            if (labels.OfType<LinkLabel>().Any(l => l.Text.StartsWith("AI Checks by Claude"))) return ("done", remarks);
            if (labels.OfType<Label>().Any(l => !(l is LinkLabel) && (l.Text.StartsWith("No AI review this time") || l.Text.StartsWith("The review could not be sent") || l.Text == "The AI is not reachable right now"))) return ("failed", remarks);
            if (labels.OfType<Label>().Any(l => l.Text.StartsWith("Checking the result") || l.Text.StartsWith("Checking your licence") || l.Text == "Looking for the Calsavel service…")) return ("asking", remarks);
            return (null, remarks);
        }

        /// <summary>
        /// Depth-first and lazy: each child comes before its own descendants, and the host itself
        /// is not yielded.
        /// </summary>
        private static IEnumerable<Control> ChecksAll(Control c) { foreach (Control k in c.Controls) { yield return k; foreach (var d in ChecksAll(k)) yield return d; } }

        // The line under its one head: open or folded, with the checks' verdict and the AI's state.
        private void SoloChecksRow(Button row, bool open)
        {
            var (state, remarks) = ReviewState(aiRev);
            // The set-up check's remark counts join the count on the line.
            int setupRemarks = SoloRunFit.Own(soloSetupRev) ? ReviewState(soloSetupRev).remarks : 0;
            string text = ChecksRowText(soloAct, soloLook, state, remarks + setupRemarks);
            row.Text = (open ? "▾  " : "▸  ") + text;
            row.AccessibleName = text + (open ? ", open" : ", folded");
            // A failing tooltip is ignored so that the header text already set still stands.
            try { tip.SetToolTip(row, text); } catch { }
        }

        /// <summary>
        /// Counts and the section title are set before any AI decision, so they show even when no
        /// review is asked for.
        /// </summary>
        private void SoloChecksShown(RunInfo r)
        {
            try
            {
                FillSetupReview(r);
                FillTrust(r);
                // Quality.html is looked for in ResDir first, then in the job folder's results
                // folder.
                string file = Path.Combine(ResDir ?? "", "Quality.html");
                if (!File.Exists(file) && r?.JobFolder is string jf) file = Path.Combine(jf, "results", "Quality.html");
                var counts = QualityCounts(file);
                soloAct = counts.actNow;
                soloLook = counts.worthALook;
                SectionTitle("checks");
                // Everything below runs only when the AI was chosen, AI review is on, and a checks
                // section exists that SoloRunFit.Own accepts.
                if (!SoloAiFirst.TakeChoseAi()) return;
                if (!AiReview.On() || !secs.TryGetValue("checks", out var aiSec) || !SoloRunFit.Own(aiSec.Row)) return;
                // The section is forced open with its body visible, and the title is refreshed
                // again so it shows the opened state.
                aiSec.Open = true;
                aiSec.Body.Visible = true;
                SectionTitle("checks");

                void AskReview()
                {
                    AiReview.Ask(doc, aiRev, () => {
                        // Assumptions are refilled from Quality.json, or from a default element
                        // when the file is absent. Errors are ignored so that Chip and the row
                        // refresh still run.
                        try { if (ResDir != null) FillAssumptions(File.Exists(Path.Combine(ResDir, "Quality.json")) ? JsonDocument.Parse(File.ReadAllText(Path.Combine(ResDir, "Quality.json"))).RootElement : default, r); } catch { }
                        Chip(); SoloChecksRow(soloCks, aiRev.Visible); },
                        dir: r?.JobFolder != null ? Path.Combine(r.JobFolder, "results") : null, pkey: AiReview.LooseKey(aiMark()));
                }

                // Asking only once the window is shown ensures the review prints into a visible,
                // handle-backed column.
                if (IsHandleCreated && Visible)
                {
                    AskReview();
                }
                else
                {
                    // The handler unhooks itself on the first Shown, so the review is asked for
                    // once even if Shown fires again.
                    EventHandler once = null;
                    once = (_, __) => { Shown -= once; AskReview(); };
                    Shown += once;
                }
            }
            catch (Exception ex) { Log.Write("results checks: " + ex.Message); }
        }

        // The quality.json evidence lines, one reading: wall resolution (the share of the wall in range,
        // noting when the mean is also flagged), mass balance, and the worst mesh checks combined into one
        // line. No file gives no lines.
        public static List<(string Label, string Text, string Pretty)> TrustLines(string qualityJson)
        {
            // Each tuple holds a fixed label, the shown value and the status word. StatusWord and
            // WorstStatus turn the raw statuses into those words.
            var lines = new List<(string, string, string)>();
            try
            {
                if (string.IsNullOrEmpty(qualityJson) || !File.Exists(qualityJson)) return lines;
                string raw = File.ReadAllText(qualityJson);
                // Replaces bare NaN and Infinity tokens, with or without a minus sign, by null,
                // because System.Text.Json rejects them by default. For example, "value": NaN,
                // becomes "value": null,.
                string safe = Regex.Replace(raw, "(?<=[:\\[,]\\s*)-?(NaN|Infinity)(?=\\s*[,\\]}])", "null");
                using var rq = JsonDocument.Parse(safe);
                // Only the first item with a given label is kept, and only when its label, value
                // and status are all strings.
                var byLabel = new Dictionary<string, (string value, string status)>();
                if (rq.RootElement.TryGetProperty("sections", out var secsA) && secsA.ValueKind == JsonValueKind.Array)
                    foreach (var sec in secsA.EnumerateArray())
                        if (sec.TryGetProperty("items", out var iItems) && iItems.ValueKind == JsonValueKind.Array)
                            foreach (var it in iItems.EnumerateArray())
                            {
                                // Gives null for a missing property or a non-string value, and the
                                // caller uses that to skip the item.
                                string S(string p) => it.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                                string lab = S("label");
                                if (lab != null && S("value") != null && S("status") != null && !byLabel.ContainsKey(lab))
                                    byLabel[lab] = (S("value"), S("status"));
                            }

                // Each evidence line appears only when StatusWord returns a word for its status.
                if (byLabel.TryGetValue(TrustShare, out var sh) && StatusWord(sh.status) != null)
                {
                    // Keeps just a leading percentage. For example, "87.5 % of faces" becomes
                    // "87.5 % of the wall in range", and "> 95%" is kept as "> 95%". Without a
                    // match the raw value is shown.
                    var shMatch = Regex.Match(sh.value, @"^\s*([<>]?\s*\d+(?:[.,]\d+)?\s*%)");
                    string word = StatusWord(sh.status);
                    // " (2 checks)" is added only when the share and the mean both have the
                    // literal status "warn".
                    if (sh.status == "warn" && byLabel.TryGetValue(TrustMean, out var mWall) && mWall.status == "warn")
                        word += " (2 checks)";
                    lines.Add(("Wall resolution", shMatch.Success ? shMatch.Groups[1].Value.Trim() + " of the wall in range" : sh.value, word));
                }
                // A mass balance with a blank value gives no line, whatever its status.
                if (byLabel.TryGetValue(TrustMass, out var m) && StatusWord(m.status) != null && m.value.Trim().Length > 0)
                    lines.Add(("Mass balance", m.value.Trim(), StatusWord(m.status)));

                // The worst mesh checks: worst angle and worst skewness, plus the failed mesh checks, in one
                // line whose word is the worst of their statuses.
                var parts = new List<string>();
                var tiers = new List<string>();
                if (byLabel.TryGetValue("Max non-orthogonality", out var no) && StatusWord(no.status) != null)
                { parts.Add("worst angle " + no.value.Trim()); tiers.Add(no.status); }
                if (byLabel.TryGetValue("Max skewness", out var sk) && StatusWord(sk.status) != null)
                { parts.Add("worst skewness " + sk.value.Trim()); tiers.Add(sk.status); }
                // The "Mesh checks" status counts only when an angle or skewness part exists, so
                // that item alone never makes a mesh line.
                if (parts.Count > 0)
                {
                    if (byLabel.TryGetValue("Mesh checks", out var ch) && StatusWord(ch.status) != null)
                    {
                        tiers.Add(ch.status);
                        var failed = Regex.Match(ch.value, @"^\s*(\d+) failed");
                        // "0 failed" adds no text, but its status is still in tiers. "1 failed"
                        // reads "1 mesh check failed", and larger counts read "mesh checks
                        // failed".
                        if (failed.Success && failed.Groups[1].Value != "0")
                            parts.Add(failed.Groups[1].Value + (failed.Groups[1].Value == "1" ? " mesh check failed" : " mesh checks failed"));
                    }
                    string combined = StatusWord(WorstStatus(tiers.ToArray()));
                    int warnCount = tiers.Count(x => x == "warn");
                    // For example, tiers of warn, warn and one other, with a combined word of "to
                    // act on", read "to act on (2 checks)".
                    if (combined == "to act on" && warnCount > 1) combined += $" ({warnCount} checks)";
                    lines.Add(("Mesh quality", string.Join(", ", parts), combined));
                }
            }
            catch (Exception ex) { Log.Write("results checks: the evidence lines: " + ex.Message); lines.Clear(); }
            // The catch clears the list, so a half-read file returns no lines rather than some of
            // them.
            return lines;
        }

        private void FillTrust(RunInfo r)
        {
            // Layout stays suspended through the rebuild. The finally block resumes it even after
            // the early return or an exception.
            soloTrust.SuspendLayout();
            try
            {
                soloTrust.Controls.Clear();
                // The panel stays hidden unless at least one line is added, so a run without
                // quality.json shows nothing here.
                soloTrust.Visible = false;
                // Takes the first existing quality.json, under ResDir and then under the job's
                // results folder. When neither exists this is null, and TrustLines returns an
                // empty list.
                string dir = new[] { ResDir, r?.JobFolder == null ? null : Path.Combine(r.JobFolder, "results") }.Where(d => !string.IsNullOrEmpty(d)).Select(d => Path.Combine(d, "quality.json")).FirstOrDefault(File.Exists);
                var lines = TrustLines(dir);
                if (lines.Count == 0) return;
                // A MaximumSize height of 0 leaves the height free, so long lines wrap at the
                // scaled 560-pixel width.
                int width = Ui.Px(560);
                foreach (var (label, text, pretty) in lines)
                {
                    string marker = pretty == "fine" ? "✓ " : "⚠ ";
                    // Any word other than "fine" or "worth a look" is drawn in Card.Bad and marked
                    // with "⚠".
                    var colour = pretty == "fine" ? Card.Ink : pretty == "worth a look" ? Ui.Amber : Card.Bad;
                    soloTrust.Controls.Add(new System.Windows.Forms.Label
                    {
                        Text = $"{marker}{label} · {text} · {pretty}",
                        AutoSize = true, UseMnemonic = false, MaximumSize = new System.Drawing.Size(width, 0),
                        ForeColor = colour, Margin = new System.Windows.Forms.Padding(0, Ui.Px(1), 0, Ui.Px(3))
                    });
                }
                soloTrust.Visible = true;
            }
            catch (Exception ex) { Log.Write("results checks: the evidence lines: " + ex.Message); }
            finally { soloTrust.ResumeLayout(); }
        }
    }
}
