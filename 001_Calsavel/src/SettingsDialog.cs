// Settings: licence, units, cores, where results and reports go, display and AI options, the simulation
// engine, uninstall and update.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Calsavel
{
    /// <summary>
    /// Builds the settings form from one loaded UserSettings, runs it modally, and writes the
    /// choices back to that same object and saves it only when the form closes with OK.
    /// </summary>
    public static class SettingsDialog
    {
        // Called once the dialog is on screen.
        public static Action<Form> OnShown;

        // Where the installer left its uninstaller (the installed.json note, else the usual folder), or null.
        static string Uninstaller()
        {
            // Any failure while reading the note or probing the paths gives null, and the dialog
            // then shows no uninstall link.
            try
            {
                string home = SoloPaths.Home;
                string note = Path.Combine(home, "installed.json");
                if (File.Exists(note))
                {
                    // Reads the "uninstaller" string value straight from the JSON text with a
                    // pattern rather than a parser; the capture accepts backslash escapes such as
                    // \\ and \" so a quoted Windows path is taken whole.
                    Match u = Regex.Match(File.ReadAllText(note), "\"uninstaller\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                    if (u.Success)
                    {
                        // Regex.Unescape turns each escaped pair back into one character, so a
                        // doubled backslash in the note becomes a single one; a named file that no
                        // longer exists falls through to the usual folder.
                        string p = Regex.Unescape(u.Groups[1].Value);
                        if (File.Exists(p)) return p;
                    }
                }
                string sit = Path.Combine(home, "installer", "uninstall.ps1");
                return File.Exists(sit) ? sit : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the version the solver PC wrote into its heartbeat file, paired with that PC's
        /// host; both are null when no remote solver is set or anything fails.
        /// </summary>
        public static (string version, string host) SolverVersion()
        {
            try
            {
                string host = Job.RemoteSolver();
                // With no remote solver there is no heartbeat worth reading, so the local case
                // returns at once.
                if (host == null) return (null, null);
                using (System.Text.Json.JsonDocument j = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Job.HeartbeatFile())))
                {
                    System.Text.Json.JsonElement v;
                    // A heartbeat with no "version" property still yields the host with a null
                    // version; a non-string version makes GetString throw, which the catch turns
                    // into (null, null).
                    return (j.RootElement.TryGetProperty("version", out v) ? v.GetString() : null, host);
                }
            }
            catch { return (null, null); }
        }

        /// <summary>
        /// True only when both strings parse as System.Version and a is strictly greater:
        /// Newer("2.1", "2.0.9") is true, Newer("2.1", "2.1") is false, and any string with a
        /// suffix such as "-beta" fails to parse and gives false.
        /// </summary>
        public static bool Newer(string a, string b)
        {
            Version x, y;
            return Version.TryParse(a, out x) && Version.TryParse(b, out y) && x > y;
        }

        public static void Show(Action iconsChanged = null)
        {
            // A grey note under an AI option; MaximumSize lets it wrap.
            Func<string, Label> Sent = cf => new Label { Text = cf, AutoSize = true, MaximumSize = new Size(Ui.Px(500), 0), ForeColor = Color.DimGray, UseMnemonic = false, Margin = new Padding(Ui.Px(22), 0, 0, Ui.Px(6)) };
            // The same s is edited and saved at the end, so the stored values this dialog does not
            // touch pass through unchanged.
            UserSettings s = UserSettings.Load();
            string tag = "";
            // The using block disposes the form once Modal has returned and the settings are
            // written.
            using (Form f = Ui.NewForm("Settings · Calsavel CFD " + AddInServer.Shown + tag))
            {
                f.Text = "Calsavel CFD " + AddInServer.Shown + tag + ": Settings";
                // Left column table: licence in row 0, units 1, cores 2, the CPU note 3, engine 4,
                // results 5, reports 6.
                TableLayoutPanel g = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top };
                // The right-hand column, and the table that holds both columns above the buttons.
                FlowLayoutPanel twoRight = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(Ui.Px(24), 0, 0, 0) };
                // Outer 2×2 table: the left table and the right column on top, the version and
                // update strip and the OK/Cancel strip below.
                TableLayoutPanel engRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top };
                ComboBox u = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(200) };
                u.Width = Ui.Px(260); // wider, so the longest option line can never end at the dropdown's reserved far right
                u.Items.AddRange(new object[] { "Follow the part's units (from the STEP file)", "Always Metric (SI)", "Always US customary" });
                // Maps Units.Mode onto the list order: "si" gives 1, "us" gives 2, anything else
                // gives 0; the save step maps back the same way, writing "follow" for 0.
                u.SelectedIndex = Units.Mode == "si" ? 1 : (Units.Mode == "us" ? 2 : 0);
                // The thread count is floored at 1 so the spinner's Maximum can never fall below
                // its Minimum.
                int machine = Math.Max(1, Cpu.Info().threads);
                // The stored Cores is clamped into 1..machine first, since NumericUpDown throws on
                // a Value outside its range: 32 stored on a 16-thread PC shows 16, and 0 shows 1.
                NumericUpDown c = new NumericUpDown { Minimum = 1, Maximum = machine, Value = Math.Min(Math.Max(1, s.Cores), machine), Width = Ui.Px(70) };

                Label licLine = new Label { Text = Licence.Line(), AutoSize = true, MaximumSize = new Size(Ui.Px(380), 0), Padding = new Padding(0, 6, 8, 0), UseMnemonic = false };
                Button lb = new Button { Text = "Licence…", AutoSize = true, Visible = !SoloLicence.Off };
                // Once the licence dialog closes, the label is refreshed so a new licence shows at
                // once.
                lb.Click += (x, y) => { Licence.Show(); licLine.Text = Licence.Line(); };
                FlowLayoutPanel licPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false }; licPanel.Controls.Add(licLine); licPanel.Controls.Add(lb);
                g.Controls.Add(new Label { Text = "Licence:", AutoSize = true, Anchor = AnchorStyles.Left, Font = new Font("Segoe UI", 9f, FontStyle.Bold) }, 0, 0);
                // SoloFree.LicenceRow receives the panel, the button and the same refresh action,
                // and the control it returns fills row 0, column 1.
                g.Controls.Add(SoloFree.LicenceRow(licPanel, lb, () => { Licence.Show(); licLine.Text = Licence.Line(); }), 1, 0);
                // Row puts a plain label in column 0 and the given control in column 1 of row r.
                Action<int, String, Control> Row = (r, label, cf) => { g.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, r); g.Controls.Add(cf, 1, r); };
                Row(1, "Units:", u);
                Row(2, "Cores to use:", c);
                g.Controls.Add(new Label { Text = "(" + Cpu.Describe + ")", AutoSize = true, ForeColor = Color.DimGray, Anchor = AnchorStyles.Left }, 1, 3);

                // Results and reports, stacked over the two columns.
                FlowLayoutPanel res = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
                res.Controls.Add(new Label { Text = "Where Calsavel puts its files", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(0, Ui.Px(6), 0, Ui.Px(2)) });
                res.Controls.Add(new Label { Text = "Run results: the numbers, pictures and 3D data that Post-processing shows (the study itself is saved in its project, beside the STEP file)", AutoSize = true, MaximumSize = new Size(Ui.Px(540), 0), UseMnemonic = false });
                // Calsavel's own folder starts checked when ResultsBesidePart is set or no
                // ResultsFolder is stored; the other radio starts as its opposite.
                RadioButton beside = new RadioButton { Text = "in Calsavel's own folder:", AutoSize = true, Checked = s.ResultsBesidePart || string.IsNullOrWhiteSpace(s.ResultsFolder), UseMnemonic = false };
                string homeDir = SoloPaths.Under("Results");
                LinkLabel openRes = new LinkLabel { Text = homeDir, AutoSize = true, UseMnemonic = false, AccessibleName = "Open Calsavel's results folder", Padding = new Padding(0, Ui.Px(4), 0, 0) };
                // The folder is created first so the link works before any run has written there;
                // ShownWithoutScreen is passed on, any other failure becomes a notice on this
                // form.
                openRes.LinkClicked += (x, y) => { try { Directory.CreateDirectory(homeDir); Ui.ShellOpen("explorer.exe", "\"" + homeDir + "\""); } catch (ShownWithoutScreen) { throw; } catch (Exception xe) { Ui.Notice("note", "The results folder could not be opened: " + xe.Message, true, f); } };
                new SoloToolTip { AutoPopDelay = 20000 }.SetToolTip(openRes, "Opens the folder in Explorer. We keep results here and not beside the STEP file: they run to gigabytes, and a STEP file often sits in a CAD vault or a synced folder.");
                RadioButton other = new RadioButton { Text = "another folder:", AutoSize = true, Checked = !beside.Checked };
                TextBox path = new TextBox { Width = Ui.Px(270), Text = s.ResultsFolder ?? "" };
                Button browse = new Button { Text = "Browse…", AutoSize = true };
                // Picking a folder also checks "another folder"; cancelling the picker leaves the
                // text and radios as they were.
                browse.Click += (x, y) => { using (FolderBrowserDialog d = new FolderBrowserDialog { SelectedPath = path.Text, Description = "Folder for Calsavel results" }) if (Ui.Modal(d, f) == DialogResult.OK) { path.Text = d.SelectedPath; other.Checked = true; } };
                // The path box and Browse are enabled only while "another folder" is checked; the
                // call below sets the starting state.
                Action ResState = () => path.Enabled = browse.Enabled = other.Checked;
                // The two radios sit in separate panels, so WinForms does not group them; each
                // handler unchecks its partner by hand, and unchecking other raises its own
                // handler, which updates the enabled state.
                other.CheckedChanged += (x, y) => { if (other.Checked) beside.Checked = false; ResState(); };
                beside.CheckedChanged += (x, y) => { if (beside.Checked) other.Checked = false; };
                ResState();
                FlowLayoutPanel ro = new FlowLayoutPanel { AutoSize = true, WrapContents = false }; ro.Controls.AddRange(new Control[] { other, path, browse });
                FlowLayoutPanel rb = new FlowLayoutPanel { AutoSize = true, WrapContents = false }; rb.Controls.AddRange(new Control[] { beside, openRes });
                res.Controls.Add(rb);
                res.Controls.Add(ro);
                FlowLayoutPanel rep = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 2, 0, 0) };
                rep.Controls.Add(new Label { Text = "Finished reports and videos: the PDF, Word, PowerPoint and MP4 files you send on", AutoSize = true, MaximumSize = new Size(Ui.Px(540), 0) });
                // Downloads is the default whenever no ReportFolder is stored.
                RadioButton dl = new RadioButton { Text = "Downloads (" + Ui.Downloads + ")", AutoSize = true, Checked = string.IsNullOrWhiteSpace(s.ReportFolder) };
                RadioButton rother = new RadioButton { Text = "another folder:", AutoSize = true, Checked = !dl.Checked };
                TextBox rpath = new TextBox { Width = Ui.Px(270), Text = s.ReportFolder ?? "" };
                Button rbrowse = new Button { Text = "Browse…", AutoSize = true };
                // The picker opens at the typed folder, or at Downloads when the box is empty.
                rbrowse.Click += (x, y) => { using (FolderBrowserDialog d = new FolderBrowserDialog { SelectedPath = string.IsNullOrWhiteSpace(rpath.Text) ? Ui.Downloads : rpath.Text, Description = "Folder for finished reports and videos" }) if (Ui.Modal(d, f) == DialogResult.OK) { rpath.Text = d.SelectedPath; rother.Checked = true; } };
                Action ReportsFolderState = () => rpath.Enabled = rbrowse.Enabled = rother.Checked;
                // Same hand-made pairing as the results radios, for the same reason: they live in
                // different panels.
                rother.CheckedChanged += (x, y) => { if (rother.Checked) dl.Checked = false; ReportsFolderState(); };
                dl.CheckedChanged += (x, y) => { if (dl.Checked) rother.Checked = false; };
                ReportsFolderState();
                FlowLayoutPanel rowo = new FlowLayoutPanel { AutoSize = true, WrapContents = false }; rowo.Controls.AddRange(new Control[] { rother, rpath, rbrowse });
                rep.Controls.Add(dl);
                rep.Controls.Add(rowo);
                // The reports block spans both columns of row 6, under the results block.
                g.Controls.Add(rep, 0, 6);
                g.SetColumnSpan(rep, 2);
                CheckBox notif = new CheckBox { Text = "Windows notification when a run or a mesh finishes", AutoSize = true, Checked = s.Notifications, Padding = new Padding(0, 6, 0, 0) };
                CheckBox bcol = new CheckBox { Text = "Boundary colours on the faces (while the Calsavel tree shows)", AutoSize = true, Checked = s.BoundaryColours };
                CheckBox asave = new CheckBox { Text = "Save the part before a mesh or a run without asking", AutoSize = true, Checked = s.AlwaysSaveFirst };
                FlowLayoutPanel col = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, Ui.Px(8), 0, 0) };
                col.Controls.Add(new Label { Text = "Display and notices", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(0, Ui.Px(10), 0, Ui.Px(2)) });
                col.Controls.Add(notif);
                col.Controls.Add(bcol);
                col.Controls.Add(asave);
                // The stored AI values are strings: reports and checks start checked only on
                // "yes", while the tutor starts checked unless the value is exactly "no", so an
                // unset tutor shows as on.
                CheckBox yReports = new CheckBox { Text = "Write reports with AI", AutoSize = true, Checked = s.AiReports == "yes" };
                CheckBox yTut = new CheckBox { Text = "CFD Tutor answers your questions", AutoSize = true, Checked = s.AiHelp != "no" };
                CheckBox yChecks = new CheckBox { Text = "AI Checks: a review of the set-up at Run and of the result in 6 Post-processing (advice only)", AutoSize = true, Checked = s.AiChecks == "yes" };
                FlowLayoutPanel ai = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, Ui.Px(6), 0, 0) };
                SoloFree.SettingsBox(yReports, yTut, yChecks);
                ai.Controls.Add(new Label { Text = SoloFree.SettingsHead("AI (Claude by Anthropic)"), AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(0, 0, 0, Ui.Px(2)) });
                ai.Controls.Add(yTut);
                ai.Controls.Add(Sent("Sent: your question and the study's set-up as the Calsavel tree lists it. Your CAD model never leaves your PC."));
                ai.Controls.Add(yChecks);
                ai.Controls.Add(Sent("Sent: the study's set-up as the Calsavel tree lists it and the run's numbers. Judged against Calsavel's validated reference runs. Your CAD model never leaves your PC."));
                ai.Controls.Add(yReports);
                ai.Controls.Add(Sent("Sent: the run's numbers, pictures of the results and your request. Pictures sent to the AI show your part's shape. Your CAD model never leaves your PC."));
                twoRight.Controls.Add(ai);
                twoRight.Controls.Add(col);

                // engLine supplies the installed flag and the descriptive line shown when there is
                // no solver PC and no engine here.
                var engLine = EngineInfo.Line();
                FlowLayoutPanel eng = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
                // Where simulations run; a solver PC's add-in version is named, with a hint when it is newer.
                var sv = SolverVersion();
                var solverVersion = sv.version;
                var solverHost = sv.host;
                // True only when a solver version was read and it is strictly above this add-in's
                // AddInServer.Ver.
                bool solverNewer = solverVersion != null && Newer(solverVersion, AddInServer.Ver);
                // Three cases: a solver PC gives its host plus a version mark; otherwise an
                // installed local engine gives "this PC ✓"; otherwise null, and the label shows
                // engLine.line instead.
                string engState = solverHost != null
                    ? solverHost + ", your solver PC" + (solverVersion != null ? (solverNewer ? " (Calsavel " + solverVersion + " there: install the newer add-in on this PC)" : " (Calsavel " + solverVersion + " there ✓)") : "")
                    : (engLine.installed ? "this PC ✓" : null);
                // Colour: with a solver PC it is good unless that PC runs a newer add-in; locally
                // it is good only when the engine is installed; amber otherwise.
                eng.Controls.Add(new Label { Text = engState != null ? "Simulations run on: " + engState : "The simulation engine on this PC: " + engLine.line, AutoSize = true, MaximumSize = new Size(Ui.Px(540), 0), UseMnemonic = false,
                    ForeColor = (solverHost != null ? !solverNewer : engLine.installed) ? Card.Good : Ui.Amber, Padding = new Padding(0, 2, 0, 2) });
                FlowLayoutPanel engBtnRow = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(0) };
                // A repair or install button, shown when the engine on this PC is not ready.
                EngineCheck engNow = SoloEngine.Current();
                // Shown only when the local engine is not installed, no solver PC is set and
                // SoloEngine.CanInstall allows it.
                var engRepair = new Button { Text = solverHost != null ? "Install the simulation engine on this PC too…" : SoloEngine.ButtonText(engNow), AutoSize = true, Visible = !engLine.installed && solverHost == null && SoloEngine.CanInstall(engNow) };
                new SoloToolTip { AutoPopDelay = 20000 }.SetToolTip(engRepair, "The simulation engine: the mesher and solver, ParaView for the pictures, the Python tools.\n" + SoloEngine.ButtonTip(engNow) + "\nYour studies, results and settings stay.");
                engRepair.Click += (x, y) => EngineInfo.Repair(f);
                Button support = new Button { Text = "Support bundle…", AutoSize = true };
                new SoloToolTip { AutoPopDelay = 20000 }.SetToolTip(support, "Makes a zip in your Downloads folder and shows it in Explorer: the last job's set-up and logs, the engine's state and logs,\nCalsavel's own log, the features you asked for and this PC's specs. No CAD model, no geometry. Send it to support when something goes wrong.");
                // explorer.exe with /select opens the folder with the new zip highlighted; a
                // failure to build the bundle becomes a notice on this form.
                support.Click += (x, y) => { try { var z = EngineInfo.SupportBundle(Job.LastJobFolder()); SoloLaunch.Start("explorer.exe", "/select,\"" + z + "\""); } catch (Exception xe) { Ui.Notice("note", "The support bundle could not be made: " + xe.Message, true, f); } };
                engBtnRow.Controls.Add(engRepair);
                engBtnRow.Controls.Add(support);
                // Uninstall from here: the installer's own script runs in a PowerShell window that waits until
                // the program has closed.
                string unPath = Uninstaller();
                LinkLabel unLink = null;
                if (unPath != null)
                {
                    unLink = new LinkLabel { Text = "Uninstall Calsavel CFD…", AutoSize = true, Padding = new Padding(Ui.Px(8), Ui.Px(7), 0, 0), LinkColor = Color.DimGray };
                    unLink.LinkClicked += (x, y) =>
                    {
                        // Nothing runs unless the user confirms.
                        if (!Ui.Confirm("Uninstall Calsavel CFD", "Calsavel CFD will be removed from this PC. A window opens and waits until you have closed Calsavel CFD; it then removes the program, its solver engine and the examples.\n\nYour studies, results, licence and settings stay.", "Uninstall…", "Keep Calsavel CFD", f)) return;
                        try
                        {
                            // Runs Windows PowerShell from the System folder with no profile and a
                            // Bypass execution policy, passes -Pause to the script, and starts it
                            // in the temp folder rather than in the program's own.
                            SoloLaunch.Start(new ProcessStartInfo { FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"), Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + unPath + "\" -Pause", UseShellExecute = true, WorkingDirectory = Path.GetTempPath() });
                            // Setting Cancel closes the modal form, so Modal returns Cancel and no
                            // settings are saved.
                            f.DialogResult = DialogResult.Cancel; // closes the settings dialog
                            // The notice has no owner because the settings form is already
                            // closing.
                            Ui.Notice("Uninstall Calsavel CFD", "The uninstall window is open. Close Calsavel CFD; it is then removed.", true, null);
                        }
                        catch (Exception xe) { Ui.Notice("note", "The uninstaller could not start: " + xe.Message + "\nUse Windows Settings › Apps › Calsavel CFD › Uninstall instead.", true, f); }
                    };
                }
                eng.Controls.Add(engBtnRow);
                // Engine block in row 4 and results in row 5, both spanning the two columns;
                // reports were placed in row 6.
                g.Controls.Add(eng, 0, 4);
                g.SetColumnSpan(eng, 2);
                g.Controls.Add(res, 0, 5);
                g.SetColumnSpan(res, 2);
                FlowLayoutPanel bl;
                Button ok;
                // Ui.Buttons returns the button strip and hands back its OK button through the out
                // parameter.
                bl = Ui.Buttons(f, out ok, null);
                // The version (amber when the solver PC runs a newer add-in), the uninstaller and any update.
                var again = SolverVersion();
                bool newerThere = again.version != null && Newer(again.version, AddInServer.Ver);
                FlowLayoutPanel upd = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Bottom | AnchorStyles.Left, Margin = new Padding(0, Ui.Px(10), 0, 0) };
                LinkLabel upLink;
                // The version label turns amber when the solver PC reports a newer add-in than
                // this one.
                upd.Controls.Add(new Label { AutoSize = true, UseMnemonic = false, ForeColor = newerThere ? Ui.Amber : Color.DimGray,
                    Padding = new Padding(0, Ui.Px(7), Ui.Px(8), 0), Text = "Calsavel CFD " + AddInServer.Shown });
                // The uninstall link is placed in this bottom strip with its own padding.
                if (unLink != null) { unLink.Padding = new Padding(0, Ui.Px(7), Ui.Px(12), 0); upd.Controls.Add(unLink); }
                // With no update available the strip holds only the version and the uninstall
                // link.
                Update.Info up = Update.Available;
                if (up != null)
                {
                    upLink = new LinkLabel { AutoSize = true, UseMnemonic = false, Padding = new Padding(0, Ui.Px(7), Ui.Px(12), 0),
                        Text = "Calsavel CFD " + up.version + " is ready › Install (about a minute)" };
                    upLink.Links.Clear();
                    // Only the word "Install" is clickable: the single link starts at its index
                    // and runs for its 7 characters.
                    upLink.Links.Add(upLink.Text.IndexOf("Install"), "Install".Length);
                    upLink.LinkClicked += (x, y) => Update.Install(up, f);
                    // Release notes, when present, go on their own line ahead of the fixed text.
                    new SoloToolTip().SetToolTip(upLink, (string.IsNullOrWhiteSpace(up.notes) ? "" : up.notes + "\n") + "Calsavel closes for the update; your engine, studies, results and settings stay.");
                    upd.Controls.Add(upLink);
                }
                engRow.Controls.Add(g, 0, 0);
                engRow.Controls.Add(twoRight, 1, 0);
                engRow.Controls.Add(upd, 0, 1);
                engRow.Controls.Add(bl, 1, 1);
                SoloStack.Below(f, engRow, twoRight);
                f.Controls.Add(engRow);
                // With None, clicking OK does not close the form by itself; the click handler
                // below decides.
                ok.DialogResult = DialogResult.None;   // under Mono a DialogResult closes the dialog before the check below
                ok.Click += (x, y) =>
                {
                    // The dialog closes with OK only once the folders pass, so the user can fix
                    // the folder. Paths are trimmed, and an empty path fails Directory.Exists. The
                    // reports folder is checked only once the results folder passes.
                    if (other.Checked && !Directory.Exists(path.Text.Trim()))
                    { Ui.Notice("note", "Choose an existing folder (Browse…), or keep the results in Calsavel's own folder.", true, f); f.DialogResult = DialogResult.None; }
                    else if (rother.Checked && !Directory.Exists(rpath.Text.Trim()))
                    { Ui.Notice("note", "Choose an existing folder for reports (Browse…), or keep Downloads.", true, f); f.DialogResult = DialogResult.None; }
                    else f.DialogResult = DialogResult.OK;
                };
                // OnShown is copied into a local now, so a handler assigned later does not reach
                // this form.
                if (OnShown != null) { Action<Form> shown = OnShown; f.Shown += (x, y) => shown(f); }
                // Anything but OK, whether Cancel, closing the window or the uninstall link,
                // returns without saving.
                if (Ui.Modal(f, Ui.Owner) != DialogResult.OK) return;
                s.Units = u.SelectedIndex == 1 ? "si" : (u.SelectedIndex == 2 ? "us" : "follow");
                // Null means Downloads; a chosen folder is stored trimmed, as checked on OK.
                s.ReportFolder = rother.Checked ? rpath.Text.Trim() : null;
                s.Notifications = notif.Checked;
                s.BoundaryColours = bcol.Checked;
                s.AlwaysSaveFirst = asave.Checked;
                // The spinner's value is already within 1..machine, so the cast cannot go out of
                // range.
                s.Cores = (int)c.Value;
                s.ResultsBesidePart = beside.Checked;
                // With Calsavel's own folder chosen, the old ResultsFolder is kept rather than
                // cleared, so it is still in the text box next time. ResultsBesidePart decides
                // which radio starts checked.
                s.ResultsFolder = other.Checked ? path.Text.Trim() : s.ResultsFolder;
                // The icon settings are not offered here; they are written back at their defaults.
                s.IconSize = "Auto";
                s.IconFormat = "icon";
                // The AI choices are written only when SoloFree.SaveAiChoices allows; unchecking
                // reports writes "no" only over a stored "yes", so any other stored value stays,
                // while tutor and checks always become "yes" or "no".
                if (SoloFree.SaveAiChoices) { if (yReports.Checked) s.AiReports = "yes"; else if (s.AiReports == "yes") s.AiReports = "no"; s.AiHelp = yTut.Checked ? "yes" : "no"; s.AiChecks = yChecks.Checked ? "yes" : "no"; }
                // One Save writes every field set above.
                s.Save();
            }
        }
    }
}
