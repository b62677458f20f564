/* AI review for Calsavel: opt-in, and it never changes a number.
 *
 * Two moments, both sent when the plain answer is already on the screen with a
 * spinner:
 *   · set-up review, as the run starts: what the choices here will make of the
 *     result;
 *   · result review, when the run ends: judge, verdict, what to change next. */

using System.Text.Json;
using System.Text.RegularExpressions;

namespace Calsavel;

/// <summary>
/// Builds and shows Claude's review of a study, once as a floating card when a run starts and once
/// as a panel inside the result, and caches each finished run's answer next to its results so it is
/// asked only once.
/// </summary>
public static class AiReview
{
    /// <summary>
    /// Shared prefix of the footer under every review; Body measures its length to place the
    /// settings link, so editing this text moves the link with it.
    /// </summary>
    const string Sent = "AI Checks by Claude (Anthropic) from the study's set-up and the run's numbers; your CAD model never leaves your PC · ";
    /// <summary>
    /// card holds the open set-up card and resForm the test result window; each is closed before a
    /// new one replaces it.
    /// </summary>
    static Form card, resForm;

    /// <summary>
    /// Reviews run only when all three hold: AI help not set to "no", AI checks set to "yes", and a
    /// plan that is not the free one.
    /// </summary>
    public static bool On()
    {
        var s = UserSettings.Load();
        return s.AiHelp != "no" && s.AiChecks == "yes" && !SoloPlan.IsFree;
    }

    // ---------- BEFORE the run: is this set-up what the product expects? ----------

    public static void Setup(string jobFolder, IEnumerable<string>? fixedNotes)
    {
        // A disabled feature and a failed send both end quietly, with the failure only logged,
        // because the run itself goes on regardless.
        if (!On()) return;
        string corrId;
        try
        {
            corrId = AiAssist.Send(new { request = "review_setup",
                name = Path.GetFileName(jobFolder ?? ""),
                study = Finder.StudyText(),
                units = Finder.UnitsText(),
                fixed_notes = fixedNotes?.ToList() ?? new List<string>() });
        }
        catch (Exception ex) { Log.Write("ai checks: " + ex.Message); return; }
        // Null fixed notes go as an empty list so the request always carries the field.
        Log.Write("ai checks: set-up review sent");

        // Progress ticks are ignored here: the set-up review has no waiting text on screen.
        AiAssist.Wait(corrId, _ => { },
            el =>
            {
                // The raw answer is kept in the job folder when there is one; a write failure must
                // not stop the card from showing.
                try { if (jobFolder != null) Disk.WriteAllText(Path.Combine(jobFolder, "ai_setup_review.json"), el.GetRawText()); }
                catch { }
                var findings = Findings(el);
                Log.Write($"ai checks: set-up · {findings.Count} finding(s)"
                          + string.Concat(findings.Select(x => " · " + x.level + ": " + x.title)));
                // A review with no findings is logged but shows no card.
                if (findings.Count > 0) ShowCard("AI review of the set-up", Summary(el), findings);
            },
            why => Log.Write("ai checks: set-up review failed: " + why),
            timeoutS: 240);
    }

    // ---------- AFTER the run: the card inside Result ----------

    public static void Result(FlowLayoutPanel host, string resDir, string jobFolder, JsonElement summary, string verdictText,
                              bool retried = false, bool soloReached = false)
    {
        // Cleared and hidden on every entry, so re-entering through a retry or sign-up starts from
        // an empty panel.
        host.Controls.Clear();
        host.Visible = false;                 // hidden until it has something to say
        if (SoloFree.Review(host, resDir)) return;   // Solo Sim: the plan's own review
        if (!On() || resDir == null) return;

        // A finished run is never requested twice: its card is kept in the folder.
        var token = Guid.NewGuid();
        // Every callback below compares host.Tag with this token and drops its answer when a newer
        // call has replaced it.
        host.Tag = token;                     // so a late answer can't paint over a later run
        var cache   = Path.Combine(resDir, "ai_review.json");
        var cacheUnits = Path.Combine(resDir, "ai_review.units.txt");
        // Falls back to "SI" when the current units can't be read, so the mismatch check still has
        // a value.
        string unitsNow = "SI"; try { unitsNow = Finder.UnitsText(); } catch { }
        if (File.Exists(cache))
        {
            try
            {
                // The root is cloned because the parsed document is disposed when this block ends.
                using var doc = JsonDocument.Parse(File.ReadAllText(cache));
                Fill(host, doc.RootElement.Clone());
                // a card read its numbers in the units it was run in: note it when those were switched
                try
                {
                    var ran = File.Exists(cacheUnits) ? File.ReadAllText(cacheUnits).Trim() : "";
                    // Only a switch across the US/SI line is flagged; for example, a card run in
                    // "US" and read now in "SI" gets the note, while two SI variants do not.
                    if (ran.Length > 0 && ran.StartsWith("US") != unitsNow.StartsWith("US"))
                        Line(host, "This review was written while the part was in " + (ran.StartsWith("US") ? "US" : "SI")
                                   + " units: its numbers are in those units.", Ui.Note);
                }
                catch { }
                // A cached card ends the call with no request; an unreadable cache falls through
                // and asks again.
                return;
            }
            catch { }
        }

        Head(host, "AI review of the result");
        // Without an AI-ready licence and with licence checks off, no sign-up can help, so the
        // panel says so and stops.
        if (!Licence.AiReady && SoloLicence.Off)
        {
            Line(host, "The AI review needs a licence, and licence checks are off in this test version of Calsavel CFD, so there is none on this PC: this run gets no AI review.", Card.Ink);
            host.Visible = true;
            return;
        }
        if (!soloReached)
        {
            var soloSum = summary.Clone();
            // The reach step receives two ways back into Result, one marked as reached and one
            // not; when it handles the panel itself, nothing more is done here.
            if (SoloAiReach.Review(host,
                    () => Result(host, resDir, jobFolder, soloSum, verdictText, retried, true),
                    () => Result(host, resDir, jobFolder, soloSum, verdictText, retried, false)))
                return;
        }
        // Without a licence the panel offers sign-up instead of sending anything.
        if (!Licence.AiReady)
        {
            Line(host, "An AI (Claude by Anthropic) checks this result against Calsavel's validated reference runs and says what to trust and what to try next.", Card.Ink);
            var go = Card.Primary("Get the AI review of this run: free sign-up, 30 s ›");
            go.AutoSize = true;
            go.Margin = new Padding(0, Ui.Px(4), 0, Ui.Px(6));
            var sumKeep = summary.Clone();
            go.Click += (_, _) =>
            {
                Licence.BetaSignUp("The AI review needs the free trial or a licence key: the trial takes your email and a code, no credit card needed.");
                // After the sign-up dialog returns, the whole flow reruns only when a licence is
                // now ready and the panel still exists.
                if (Licence.AiReady && !host.IsDisposed) Result(host, resDir, jobFolder, sumKeep, verdictText);
            };
            host.Controls.Add(go);
            host.Visible = true;
            return;
        }
        // This label is the one status line every later outcome rewrites: progress, send failure,
        // refusal or other failure.
        var wait = Line(host, "Checking the result against Calsavel's reference runs…", Ui.Note);
        host.Visible = true;
        var sumAgain = summary.Clone();

        string corrId;
        try
        {
            // only the result sections the review knows are sent
            var known = new[] { "headline", "notes", "heat", "pressure_drop", "convergence", "mesh_cells", "turbulence", "fans", "transient",
                                "auto_stop", "temperature", "pressure_inlets", "cavitation" };
            // Any summary section outside the known list, still_air included, stays on this PC.
            var fields = new Dictionary<string, JsonElement>();
            foreach (var p in summary.EnumerateObject())
                if (known.Contains(p.Name)) fields[p.Name] = p.Value;
            // in the units the user was reading when the run ended
            try
            {
                // The headline and notes are re-rendered in the units on screen; if that fails,
                // the stored text goes as it is and only a log line is written.
                var us = Units.US(Ui.ActivePart);
                // A summary with pressure_drop or still_air counts as an inside-flow study for the
                // unit wording of notes.
                bool inside = summary.TryGetProperty("pressure_drop", out _) || summary.TryGetProperty("still_air", out _);
                bool liq = RunText.Liquid(jobFolder, resDir);
                if (fields.ContainsKey("headline"))
                    fields["headline"] = JsonSerializer.SerializeToElement(RunText.Headline(summary, us, liq));
                // Non-string notes are sent as their JSON text, unconverted.
                if (fields.TryGetValue("notes", out var sn) && sn.ValueKind == JsonValueKind.Array)
                    fields["notes"] = JsonSerializer.SerializeToElement(sn.EnumerateArray()
                        .Select(x => x.ValueKind == JsonValueKind.String ? RunText.InUnits(x.GetString(), us, inside, liq) : x.ToString()).ToList());
            }
            catch (Exception ex) { Log.Write("ai review units: " + ex.Message); }
            corrId = AiAssist.Send(new
            {
                request = "review_result",
                name    = Path.GetFileName(jobFolder ?? ""),
                study   = Finder.StudyText(),
                units   = Finder.UnitsText(),               // the units the user is in
                notes   = new[] { verdictText },
                result  = fields,
            });
        }
        catch (Exception ex)
        {
            // A send failure ends here with the message in the status line and no cache written.
            wait.Text = "The review could not be sent: " + ex.Message;
            return;
        }

        // The waiting text changes once, when 10 seconds have passed.
        AiAssist.Wait(corrId,
            secs => { if (!wait.IsDisposed && secs >= 10) wait.Text = "Checking the result against Calsavel's reference runs (up to half a minute)…"; },
            el =>
            {
                // The answer and the units it was asked in are saved before the token check, so
                // even a superseded answer serves the next opening of this result.
                try { Disk.WriteAllText(cache, el.GetRawText()); Disk.WriteAllText(cacheUnits, unitsNow); }
                catch { }
                Log.Write($"ai checks: result · {Findings(el).Count} finding(s)");
                if (host.IsDisposed || !Equals(host.Tag, token)) return;
                Fill(host, el);
            },
            why =>
            {
                // A refusal for a panel that was closed or reused is dropped.
                if (host.IsDisposed || !Equals(host.Tag, token)) return;

                void NoLicence()
                {
                    wait.Text = "No AI review this time: the Calsavel service could not confirm your licence. It needs the internet. Check the licence, then open this result again.";
                    wait.ForeColor = Ui.Note;
                    var lic = new LinkLabel { Text = "Open the licence card ›", AutoSize = true, LinkColor = Card.Blue, Margin = new Padding(0, 0, 0, Ui.Px(4)) };
                    lic.LinkClicked += (_, _) => { try { Licence.Show(); } catch (Exception ex) { Log.Write("ai checks: licence card: " + ex.Message); } };
                    host.Controls.Add(lic);
                }

                // A licence refusal gets one background refresh and one retry; retried set to true
                // stops a second refusal from looping.
                if (LicenceRefused(why))
                {
                    Log.Write("ai checks: result · refused for the licence: " + why);
                    if (retried) { NoLicence(); return; }
                    wait.Text = "Checking your licence with the Calsavel service…";
                    // The refresh runs off the UI thread and its outcome is marshalled back with
                    // BeginInvoke, where the token is checked again before touching the panel.
                    Task.Run(() => { try { Licence.Refresh(); } catch (Exception ex) { Log.Write("ai checks: licence refresh: " + ex.Message); } })
                        .ContinueWith(_ =>
                        {
                            try { host.BeginInvoke(() =>
                            {
                                if (host.IsDisposed || !Equals(host.Tag, token)) return;
                                if (Licence.AiReady) Result(host, resDir, jobFolder, sumAgain, verdictText, retried: true);
                                else NoLicence();
                            }); }
                            catch (Exception ex) { Log.Write("ai checks: after the licence refresh: " + ex.Message); }
                        });
                    return;
                }
                // Any other failure shows its reason as it came, since rawWhy is true.
                wait.Text = "No AI review this time: " + why;
                wait.ForeColor = Ui.Note;
            }, timeoutS: 240, rawWhy: true);
    }

    /// <summary>The result review of the run whose results are in <paramref name="dir"/>, asked into the
    /// results window's panel; <paramref name="after"/> runs now and again once the answer is in. A review
    /// kept under another <paramref name="pkey"/> was written for another state of the run and is asked again.</summary>
    public static void Ask(CadShape.PartDocument doc, FlowLayoutPanel host, Action after, string? dir = null, string? pkey = null)
    {
        // A folder without summary.json gets no review and after is not called.
        if (dir == null || !File.Exists(Path.Combine(dir, "summary.json"))) return;
        JsonElement sum;
        try { using var d = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "summary.json"))); sum = d.RootElement.Clone(); }
        catch (Exception ex) { Log.Write("ai checks: summary: " + ex.Message); return; }
        string keyFile = Path.Combine(dir, "ai_review.key.txt");
        try
        {
            // A stored key that differs from pkey deletes the cached review, so Result requests a
            // fresh one; with no pkey the cache is always reused.
            if (pkey != null && File.Exists(keyFile) && File.ReadAllText(keyFile).Trim() != pkey) File.Delete(Path.Combine(dir, "ai_review.json"));
            if (pkey != null) Disk.WriteAllText(keyFile, pkey);
        }
        catch { }
        string verdict = sum.TryGetProperty("verdict", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
        // The job folder is taken to be the parent of the results folder.
        Result(host, dir, Path.GetDirectoryName(dir), sum, verdict);
        after();
        ControlEventHandler late = null;
        // The handler removes itself on the first control added after Result returns, so after
        // runs at most once more; BeginInvoke defers it when the panel has a handle.
        late = (_, _) => { host.ControlAdded -= late; if (host.IsHandleCreated) host.BeginInvoke(after); else after(); };
        host.ControlAdded += late;
    }

    /// <summary>A run's mark as a review key that ignores case, spacing and digits past the fourth significant one,
    /// so a result read again with the same numbers keeps its review.</summary>
    public static string LooseKey(string mark)
        => Regex.Replace(Regex.Replace((mark ?? "").ToLowerInvariant(), @"\s+", " "),
            @"\d+(\.\d+)?", m => double.TryParse(m.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double x)
                ? x.ToString("G4", System.Globalization.CultureInfo.InvariantCulture) : m.Value).Trim();

    // true when the service turned the request down for the licence
    public static bool LicenceRefused(string why)
        => why != null && why.IndexOf("needs a fresh check", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// One finding as shown on a card; level "important" is the only value Body treats differently.
    /// </summary>
    sealed record Finding(string level, string title, string text, string basis);

    /// <summary>
    /// Missing or non-string fields read as empty, and a finding with an empty title is dropped.
    /// </summary>
    static List<Finding> Findings(JsonElement el)
    {
        var list = new List<Finding>();
        if (el.TryGetProperty("findings", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var f in arr.EnumerateArray())
            {
                string S(string k) => f.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
                if (S("title").Length > 0) list.Add(new Finding(S("level"), Clean(S("title")), Clean(S("text")), Basis(S("basis"))));
            }
        return list;
    }

    /// <summary>
    /// Returns an empty string when the summary is absent, which Body skips.
    /// </summary>
    static string Summary(JsonElement el)
        => el.TryGetProperty("summary", out var s) && s.ValueKind == JsonValueKind.String ? Clean(s.GetString()) : "";

    // a basis that cites a playbook section reads as the reference runs
    static string Basis(string b)
        => b.Contains('§') || b.Contains("playbook", StringComparison.OrdinalIgnoreCase) || b.Contains("reference", StringComparison.OrdinalIgnoreCase)
            ? "Calsavel's reference runs" : b;

    /// <summary>
    /// Strips section marks and renames the playbook, in this order: for example "Refine near the
    /// wall (§3, §7d)." loses " (§3, §7d)" and becomes "Refine near the wall.".
    /// </summary>
    static string Clean(string t)
    {
        t = Regex.Replace(t ?? "", @"\s*\(§[^)]*\)", "");                 // "(§3)", "(§3, §7d)"
        t = Regex.Replace(t, @"[,;]?\s*\(?see\s+§[^.;)]*\)?", "",         // "see §3.4"
            RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"§\s*\d+[a-z]?\s*", "");                    // a part reference left over
        // "The playbook show(s)/say(s)…" and a bare "the playbook" read as the reference runs
        t = Regex.Replace(t, @"\b[Tt]he playbook('s)? (show|say|find|give)s\b", "Calsavel's reference runs $2");
        t = Regex.Replace(t, @"\b[Tt]he playbook's\b", "Calsavel's reference runs'");
        t = Regex.Replace(t, @"\b[Tt]he playbook\b", "Calsavel's reference runs").Replace("playbook", "reference runs");
        // Removals leave doubled spaces and a space before punctuation; both are collapsed here.
        return Regex.Replace(Regex.Replace(t, "  +", " "), @"\s+([.,;:])", "$1").Trim();
    }

    /// <summary>wrap width of a line.</summary>
    static int Wd => Ui.Px(560);

    static Label Head(Control host, string t)
    {
        // UseMnemonic is off so an ampersand in service text shows as written.
        var l = new Label { Text = t, AutoSize = true, UseMnemonic = false, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Card.Ink, Margin = new Padding(0, Ui.Px(6), 0, Ui.Px(2)) };
        host.Controls.Add(l); return l;
    }

    static Label Line(Control host, string t, Color c, Font f = null)
    {
        var l = new Label { Text = t, AutoSize = true, UseMnemonic = false, MaximumSize = new Size(Wd, 0),
            ForeColor = c, Font = f, Margin = new Padding(0, Ui.Px(1), 0, Ui.Px(3)) };
        host.Controls.Add(l); return l;
    }

    /// <summary>
    /// Writes the summary, then two lines per finding (bold title, then text with its basis in
    /// brackets), then the footer.
    /// </summary>
    static void Body(Control host, string summary, List<Finding> f)
    {
        if (summary.Length > 0) Line(host, summary, Card.Ink);
        foreach (var f2 in f)
        {
            // Important findings get a warning sign and amber; every other level gets a bullet in
            // the normal ink.
            Line(host, (f2.level == "important" ? "⚠ " : "• ") + f2.title,
                 f2.level == "important" ? Ui.Amber : Card.Ink,
                 new Font("Segoe UI", 9.5f, FontStyle.Bold));
            Line(host, f2.text + (string.IsNullOrEmpty(f2.basis) ? "" : "  (" + f2.basis + ")"), Card.Ink);
        }
        var say = new LinkLabel { AutoSize = true, UseMnemonic = false, Font = new Font("Segoe UI", 8.5f), ForeColor = Ui.Note,
            MaximumSize = new Size(Wd, 0), Margin = new Padding(0, Ui.Px(4), 0, 0),
            Text = Sent + "advice only · Turn off in Settings" };
        // The default link spans the whole text; it is replaced by one covering only "Turn off in
        // Settings", which starts right after Sent and "advice only · ".
        say.Links.Clear();
        say.Links.Add(Sent.Length + "advice only · ".Length, "Turn off in Settings".Length);
        say.LinkClicked += (_, _) => Finder.OpenSettings();
        host.Controls.Add(say);
    }

    /// <summary>
    /// Layout is suspended while the panel is rebuilt so it reflows once.
    /// </summary>
    static void Fill(FlowLayoutPanel host, JsonElement el)
    {
        host.SuspendLayout();
        host.Controls.Clear();
        Head(host, "AI review of the result");
        Body(host, Summary(el), Findings(el));
        host.ResumeLayout();
        host.Visible = true;
    }

    // ---------- a small floating card near the bottom left, used BEFORE the run ----------

    static void ShowCard(string title, string summary, List<Finding> f)
    {
        // Closing the previous card first keeps only one set-up card open.
        try { card?.Close(); } catch { }
        var frm = new Form
        {
            Text = "Calsavel: " + title, FormBorderStyle = FormBorderStyle.FixedToolWindow,
            ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Card.Bg,
            Font = new Font("Segoe UI", 9.5f), MaximizeBox = false, MinimizeBox = false,
        };
        var box = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(Ui.Px(14), Ui.Px(8), Ui.Px(14), Ui.Px(10)) };
        Line(box, "The run has started; this is advice from Calsavel's validated reference runs. Change the set-up and run again if a point applies.", Ui.Note);
        Body(box, summary, f);
        var ok = Card.Secondary("Got it");
        ok.Margin = new Padding(0, Ui.Px(8), 0, 0);
        ok.Click += (_, _) => frm.Close();
        box.Controls.Add(ok);
        frm.Controls.Add(box);
        Ui.LayoutNow(frm);
        // The card goes on the screen of the owner window, or the primary screen when there is
        // none.
        var wa = Ui.Owner != null ? Screen.FromHandle(Ui.Owner.Handle).WorkingArea : Screen.PrimaryScreen.WorkingArea;
        // Placed 40 px in from the left and 90 px above the working area's bottom, but never above
        // its top when the card is tall.
        frm.Location = new Point(wa.Left + Ui.Px(40), Math.Max(wa.Top, wa.Bottom - frm.Height - Ui.Px(90)));
        // Kept in card so the test hooks can find it.
        card = frm;
        Ui.Modeless(frm, Ui.Owner);
    }

    // ---------- test hooks ----------

    public static string ResultShowForTest(string resDir)
    {
        // Reopens a fresh test window each call; the job folder is passed as null, so name goes
        // empty and the unit-rewrite step logs if it throws.
        try { resForm?.Close(); } catch { }
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(resDir, "summary.json")));
        var frm = new Form { Text = "test: AI review in ①", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Card.Bg, Font = new Font("Segoe UI", 9.5f), StartPosition = FormStartPosition.CenterScreen };
        resForm = frm;
        var host = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8) };
        frm.Controls.Add(host);
        Ui.Modeless(frm, Ui.Owner);
        // The verdict text is fixed for the test.
        Result(host, resDir, null, doc.RootElement.Clone(), "Good enough for engineering use.");
        return "shown";
    }

    public static string ResultSnapForTest(string png)
    {
        // Returns "no window" instead of throwing when the test window was never opened or was
        // closed.
        if (resForm == null || resForm.IsDisposed) return "no window";
        using var bmp = new Bitmap(resForm.Width, resForm.Height);
        resForm.DrawToBitmap(bmp, new Rectangle(0, 0, resForm.Width, resForm.Height));
        bmp.Save(png);
        return $"{resForm.Width}x{resForm.Height}";
    }

    public static string SnapCardForTest(string png)
    {
        // A hidden or closed card reports "no card" rather than an image.
        if (card == null || card.IsDisposed || !card.Visible) return "no card";
        using var bmp = new Bitmap(card.Width, card.Height);
        card.DrawToBitmap(bmp, new Rectangle(0, 0, card.Width, card.Height));
        bmp.Save(png);
        return $"{card.Width}x{card.Height}";
    }

    public static string CardForTest()
    {
        if (card == null || card.IsDisposed || !card.Visible) return "";
        // Texts of every control on the card, depth first, empties skipped, joined with " | ".
        return string.Join(" | ", Walk(card).Select(w => w.Text).Where(t => !string.IsNullOrEmpty(t)));
    }

    internal static IEnumerable<Control> Walk(Control c)
    {
        // Yields each child before its own children, recursing through the whole tree.
        foreach (Control k in c.Controls) { yield return k; foreach (var d in Walk(k)) yield return d; }
    }
}
