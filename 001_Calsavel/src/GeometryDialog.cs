/*
 * Builds and runs the geometry window, a modal WinForms dialog that asks for the study name, what
 * to model, where the fluid is and a role for every body, and shows the part check. Show wires the
 * radios, the fluid list, the kind and intent controls and one role box per body so that each
 * change re-derives the others through Sync and SetModelSensitivity. The OK handler turns the
 * final state into a Result, and Apply writes that Result's roles and flow type into the part
 * document's store. Choosing the fill build closes the window with Cancel and leaves the name, the
 * heat tick and a note in static fields, which the next Show reads and clears. The Test fields let
 * a script set choices, capture the visible texts and save the window as a PNG.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Calsavel.CadShape;
using Application = System.Windows.Forms.Application;

namespace Calsavel;

/// <summary>
/// The geometry window: the study name, what to model, where the fluid is
/// and the role of every body, with the part check below.
/// </summary>
public static class GeometryDialog
{
    /// <summary>
    /// Carries the choices out of Show. Fluid, Type, Roles and Refine are what Apply writes; the
    /// Air fields describe an air box to build, rebuild or drop.
    /// </summary>
    public sealed class Result
    {
        /// <summary>
        /// Trimmed text of the name box, or null when the window was shown without a name row.
        /// </summary>
        public string Name;
        public FlowType Type;
        public SurfaceBody Fluid;
        /// <summary>
        /// Set to false by the OK handler, so the Openings branch of the type choice gives
        /// ExternalAuto.
        /// </summary>
        public bool Openings;
        /// <summary>
        /// Null without the model question, "cooling" when heat is ticked, otherwise an empty
        /// string.
        /// </summary>
        public string Question;
        public bool Heat;
        public AirBox.Spec Air;
        /// <summary>
        /// AirMake asks for a new air box from Air; AirRebuild is true when the existing air body's
        /// spec changed.
        /// </summary>
        public bool AirMake, AirRebuild;
        /// <summary>
        /// AirBody is the existing air box kept as the fluid; AirRemove is the one to drop, and its
        /// role is also set to Excluded.
        /// </summary>
        public SurfaceBody AirBody, AirRemove;
        /// <summary>
        /// Refinement bodies are stored with the Excluded role plus membership here; Apply turns
        /// that pair back into the body tag's Refine flag.
        /// </summary>
        public HashSet<SurfaceBody> Refine = new HashSet<SurfaceBody>();
        public Dictionary<SurfaceBody, BodyRole> Roles = new Dictionary<SurfaceBody, BodyRole>();
    }

    /// <summary>
    /// Test hooks: TestSnap is the PNG path to save, TestPick a string of keywords that sets
    /// choices, TestTexts receives every visible text.
    /// </summary>
    public static string TestSnap, TestPick, TestTexts;
    /// <summary>
    /// Set when the window closes for the fill build; NameAgain keeps the typed study name, and
    /// FillNote is shown once on the next Show and then cleared.
    /// </summary>
    public static bool FillAsked;
    public static string NameAgain, FillNote;

    /// <summary>
    /// The heat tick carried over when the window closes for the fill build
    /// and opens again.
    /// </summary>
    public static bool HeatAgain;

    /// <summary>
    /// These strings are both the items shown and the values the OK handler compares with
    /// SelectedItem, so a changed text changes how roles are decoded.
    /// </summary>
    public const string ExcludedText = "Shall be excluded from study";
    public const string PorousText = "Porous: a filter, screen, perforated plate, honeycomb";
    public const string RefineText = "Refinement region: finer mesh inside it";

    /// <summary>
    /// Lbl appends a component name only when this map has the body, so with an empty map every
    /// label is the plain body name.
    /// </summary>
    private static Dictionary<SurfaceBody, string> ComponentNames(List<SurfaceBody> bodies)
    {
        return new Dictionary<SurfaceBody, string>();
    }

    /// <summary>Draws the part check then the problem-part version of the window to PNG.</summary>
    public static string SnapCheckForTest(string png)
    {
        // Placed at x = -4000 and kept out of the taskbar so it can be laid out and drawn without
        // appearing on screen.
        using var form = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = System.Drawing.SystemColors.Control, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Font = new System.Drawing.Font("Segoe UI", 9f),
            StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-4000, 0), ShowInTaskbar = false };
        // A ready report with one non-problem item and a Highlight that answers true, so the
        // show/hide link is drawn too.
        var good = new CheckReport(true, new List<CheckItem> { new CheckItem(
            "12 small details narrower than the mesh cell (~5 mm) will be smoothed over by the mesher",
            "Features smaller than a cell (small fillets, chamfers, narrow strips) cannot be resolved; the mesher rounds them off. For overall forces and pressure drops this is normally fine.",
            "Nothing to do. If such a detail matters for your question (e.g. a sharp edge that sets where the flow separates), choose Fine in 4 Mesh, or remove tiny cosmetic fillets in a simulation copy of the part.", false) },
            "The part is in millimetres; Calsavel converts it, so the results are right whatever the part's units.", on => true);
        form.Controls.Add(CheckView(good));
        Ui.Modeless(form, null);
        // Lets the modeless form lay out and paint its auto-sized controls before its size is read
        // for the bitmap.
        Application.DoEvents();
        using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
        { form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, form.Width, form.Height)); bmp.Save(png); }
        // A failing report with no Highlight, so this capture has no link; it is saved beside the
        // first, with "_problem" before ".png".
        var bad = new CheckReport(false, new List<CheckItem> { new CheckItem("Body 'Duct' is not closed (3 open edges)",
            "The mesher needs a watertight solid to know what is inside.",
            "Close the gaps in your CAD (stitch, patch) and export the STEP file again, or tell Calsavel to leave the body out.", true) },
            "The part is in inches; Calsavel converts it, so the results are right whatever the part's units.", null);
        form.Controls.Clear();
        form.Controls.Add(CheckView(bad));
        Application.DoEvents();
        using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
        { form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, form.Width, form.Height)); bmp.Save(png.Replace(".png", "_problem.png")); }
        form.Close();
        return "ok";
    }

    /// <summary>
    /// Stacks the header, the reassurance note for a ready check, one two-column row per item, the
    /// highlight link and the unit note, top to bottom.
    /// </summary>
    static Control CheckView(CheckReport c)
    {
        // Wrapped texts are capped at W overall; the value column gets W - lab so the label column
        // plus the text never passes W.
        var W = Ui.Px(620);
        // Fixed column, not AutoSize.
        var lab = Ui.Px(92);
        var box = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Margin = new Padding(0, Ui.Px(10), 0, 0) };
        var head = new Label { AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold),
            UseMnemonic = false, ForeColor = c.Ready ? Card.Good : Ui.Amber,
            Text = c.Ready ? "Part check: ready ✓" : "Part check: fix these first" };
        var hasProblem = c.Items.Any(i => i.Problem);
        box.Controls.Add(head);
        // The note only appears for a ready check that still has items; a ready check with no
        // items shows just the header.
        if (c.Ready && c.Items.Count > 0)
            box.Controls.Add(new Label { AutoSize = true, ForeColor = Ui.Note, MaximumSize = new System.Drawing.Size(W, 0),
                UseMnemonic = false, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)),
                Text = "The mesher takes care of these; nothing to do unless they matter for your question." });
        foreach (var it in c.Items)
        {
            // The first column has a fixed width so "Why" and "What to do" line up across all
            // items.
            var row = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(0, Ui.Px(6), 0, 0) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, lab));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var title = new Label { AutoSize = true, Font = head.Font, UseMnemonic = false,
                MaximumSize = new System.Drawing.Size(W, 0), ForeColor = it.Problem ? Ui.Amber : Card.Ink,
                Text = (it.Problem ? "⚠ " : "") + it.Title };
            // The title spans both columns on row 0; the Why and Fix lines start at row 1.
            row.Controls.Add(title, 0, 0); row.SetColumnSpan(title, 2);
            // Next free row; it only advances when a line is actually added, so a blank Why or Fix
            // leaves no empty row.
            int rr = 1;
            void line(string name, string text)
            {
                if (string.IsNullOrWhiteSpace(text)) return;
                row.Controls.Add(new Label { AutoSize = true, ForeColor = Ui.Note, Text = name,
                    Padding = new Padding(Ui.Px(12), Ui.Px(2), 0, 0) }, 0, rr);
                // A problem item shows its text in ink colour; a non-problem item uses a softer
                // grey.
                row.Controls.Add(new Label { AutoSize = true, UseMnemonic = false,
                    ForeColor = it.Problem ? Card.Ink : System.Drawing.Color.FromArgb(74, 85, 99),
                    MaximumSize = new System.Drawing.Size(W - lab, 0), Text = text,
                    Padding = new Padding(0, Ui.Px(2), 0, 0) }, 1, rr++);
            }
            line("Why", it.Why); line("What to do", it.Fix);
            box.Controls.Add(row);
        }
        // The highlight toggle: shows or hides the flagged parts on the part.
        if (c.Highlight != null)
        {
            // Calling Highlight(true) turns the highlight on at once, and its answer decides
            // whether the link appears; false means nothing can be shown, so no link.
            var on = c.Highlight(true);
            if (on)
            {
                var show = new LinkLabel { AutoSize = true, Text = "Hide them on the part",
                    Margin = new Padding(Ui.Px(92), Ui.Px(4), 0, 0) };
                // Flips the state, asks Highlight for it and keeps the link text naming the next
                // action.
                show.LinkClicked += (s, e) => { on = !on; c.Highlight(on);
                    show.Text = on ? "Hide them on the part" : "Show them on the part"; };
                box.Controls.Add(show);
            }
        }
        // The unit sentence is added last, only when the report carries one.
        if (!string.IsNullOrEmpty(c.Unit))
            box.Controls.Add(new Label { AutoSize = true, ForeColor = Ui.Note, UseMnemonic = false,
                Text = c.Unit, Margin = new Padding(0, Ui.Px(10), 0, 0) });
        return box;
    }

    /// <summary>Roles that are announced but not yet offered: picking one shows the message and the box snaps back.</summary>
    static readonly (string, string)[] ComingRoles = new (string, string)[0];

    /// <summary>
    /// Index 0 is Solid and 1 Excluded; Porous is index 2 only when porous is true, and Refine
    /// follows, so its index varies and callers look it up with IndexOf.
    /// </summary>
    static void RoleItems(ComboBox cb, bool porous = true)
    {
        cb.Items.Clear();
        cb.Items.AddRange(new object[] { "Solid body", ExcludedText });
        if (porous) cb.Items.Add(PorousText);
        cb.Items.Add(RefineText);
        foreach (var role in ComingRoles) cb.Items.Add(role.Item1);
    }

    /// <summary>
    /// Records the last ordinary index; picking an announced role restores that index afterwards
    /// and shows the role's message. While ComingRoles is empty the handler only records the index.
    /// </summary>
    static void HookComing(ComboBox cb)
    {
        int last = 0;
        cb.SelectedIndexChanged += (s, e) =>
        {
            if (ComingRoles.Length > 0 && cb.SelectedIndex >= cb.Items.Count - ComingRoles.Length)
            {
                var i = cb.SelectedIndex - 3;
                // BeginInvoke defers the reset until the change event has finished, instead of
                // changing SelectedIndex from within its own handler.
                cb.BeginInvoke((Action)(() => { cb.SelectedIndex = last; Coming.Show(ComingRoles[i].Item2); }));
            }
            else if (cb.SelectedIndex >= 0) last = cb.SelectedIndex;
        };
    }

    /// <summary>
    /// The material the model tree carries for the body's part. Null when no
    /// material has been given.
    /// </summary>
    static string MaterialOf(SurfaceBody b)
    {
        // Read dynamically, so a missing parent, a missing Material member or a failing call all
        // come back as null.
        try { dynamic m = b.Parent.Material; return m == null ? null : (string)m.Name; }
        catch { return null; }
    }

    /// <summary>The geometry pass: study name, what to model, where the
    /// fluid is and the body roles. Null on cancel.</summary>
    public static Result Show(string title, List<SurfaceBody> bodies, FlowSettings cur, string name, CheckReport check, string okText = "OK", AirBox.Panel air = null)
    {
        // Show only returns after the modal loop; res is filled by the OK handler and returned
        // only when the window closes with OK.
        using var f = Ui.NewForm(title);
        var stack = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        // A null name means no name row and no model question; the kind panel and the back/next
        // navigation are used instead.
        TextBox nameBox = null;
        if (name != null)
        {
            var nameRow = new FlowLayoutPanel { AutoSize = true };
            nameBox = new TextBox { Width = Ui.Px(300), Text = name };
            nameRow.Controls.Add(new Label { Text = "Study name:", AutoSize = true, Padding = new Padding(0, 4, 6, 0) });
            nameRow.Controls.Add(nameBox); stack.Controls.Add(nameRow);
        }
        // The modelling question.
        RadioButton mIn = null, mOut = null, mHt = null; CheckBox mHeat = null;
        var mTips = new SoloToolTip();
        // Stays null without the model question; the rAuto and rFill handlers call it with ?. so
        // they work either way.
        Action modelAgain = null;
        // Guards against re-entry, since SetModelSensitivity changes radios whose handlers call
        // modelAgain again.
        bool inModel = false;
        if (name != null)
        {
            stack.Controls.Add(new Label { Text = "What do you want to model?", AutoSize = true,
                Font = new System.Drawing.Font("Segoe UI", 10.5f, System.Drawing.FontStyle.Bold),
                Padding = new Padding(0, 6, 0, 2) });
            mIn = new RadioButton { Text = "Flow inside a part (pressure drop, flow split)", AutoSize = true };
            mOut = new RadioButton { Text = SoloTerms.IntentAround, AutoSize = true };
            mHeat = new CheckBox { Text = "Heat transfer (heat sources, temperatures, natural convection)", AutoSize = true, Margin = new Padding(Ui.Px(3), Ui.Px(6), 0, 0) };
            var intents = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            intents.Controls.Add(mIn); intents.Controls.Add(mOut);
            // The heat intent radio comes from SoloIntent and is hooked with the other two so they
            // act as one intent choice.
            mHt = SoloIntent.HeatRadio();
            intents.Controls.Add(mHt);
            SoloIntent.Hook(mIn, mOut, mHt, bodies, f);
            stack.Controls.Add(intents);
            stack.Controls.Add(mHeat);
            // Hidden, but SetModelSensitivity still keeps it equal to the heat intent, and the OK
            // handler and fill build read its value.
            mHeat.Visible = false;
            // The hint names only the features the edition offers: heat and porous, porous only,
            // or neither.
            stack.Controls.Add(new Label
            {
                Text = Edition.Heat && Edition.Porous
                    ? "Also possible: porous bodies (filters, screens: a body's Role below), fans (2 Boundaries), radiation (3 Fluid & flow, with heat). Every step stays open to change."
                    : Edition.Porous
                        ? "A filter, screen, perforated plate or honeycomb: give its body the Role Porous below. Fans come later: at an opening in 2 Boundaries. Every choice here can be changed later."
                        : "Fans come later: at an opening in 2 Boundaries. Every choice here can be changed later.",
                AutoSize = true, ForeColor = Ui.Note, Padding = new Padding(0, 2, 0, 0),
                MaximumSize = new System.Drawing.Size(Ui.Px(560), 0), UseMnemonic = false
            });
        }
        stack.Controls.Add(new Label { Text = "Where is the fluid?", AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 10.5f, System.Drawing.FontStyle.Bold), Padding = new Padding(0, 6, 0, 2) });
        var rAuto = new RadioButton { Text = "Calsavel shall build the fluid volume around my part", AutoSize = true };
        var rOwn = new RadioButton { Text = "I've modelled the fluid myself as a separate body:", AutoSize = true };
        // Item 0 is a prompt, so list index i maps to pick[i - 1] everywhere below.
        var fluidPick = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        fluidPick.Items.Add("Choose the fluid body from this list");
        var compOf = ComponentNames(bodies);
        string Lbl(SurfaceBody b) => compOf.TryGetValue(b, out var parent) ? b.Name + " (" + parent + ")" : b.Name;
        var pick = SoloFillOption.Pickable(bodies);
        foreach (var b in pick) fluidPick.Items.Add(Lbl(b));
        // Wide enough for the longest item text plus a scroll bar and margin, and never below 200
        // scaled pixels.
        fluidPick.Width = Math.Max(Ui.Px(200), fluidPick.Items.Cast<object>().Max(o => TextRenderer.MeasureText(o.ToString(), fluidPick.Font).Width)
            + SystemInformation.VerticalScrollBarWidth + Ui.Px(12));
        var ownRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
        ownRow.Controls.Add(rOwn);
        ownRow.Controls.Add(fluidPick);
        stack.Controls.Add(rAuto);
        Label airNote = null;
        // Announces the air body only when one will be built: an air panel exists, no air body
        // yet, and the panel is not legacy.
        if (air != null && air.Body == null && !air.Legacy)
        {
            airNote = new Label { Text = "Calsavel adds a see-through body \"Air\" to your part: the air around it. You can resize it in 1 Geometry.",
                AutoSize = true, ForeColor = Ui.Note, UseMnemonic = false, MaximumSize = new System.Drawing.Size(Ui.Px(560), 0),
                Margin = new Padding(Ui.Px(18), 0, 0, Ui.Px(2)) };
            stack.Controls.Add(airNote);
        }
        if (air != null) stack.Controls.Add(air.View);
        // The fluid body Calsavel built by filling the part.
        var soloFillBody = bodies.FirstOrDefault(SoloFillOption.Is);
        // Taken before FillNote is cleared below, so the initial selection can still tell that the
        // window reopened right after a fill build.
        bool fillNoted = FillNote != null;
        stack.Controls.Add(SoloFillOption.Row(okText, soloFillBody, out var rFill, out var fillAgain, out var fillLine));
        if (FillNote != null)
        {
            stack.Controls.Add(new Label { Text = FillNote, AutoSize = true,
                ForeColor = FillNote.Contains("Unusual but allowed") ? Ui.Amber : Card.Good, UseMnemonic = false,
                MaximumSize = new System.Drawing.Size(Ui.Px(560), 0), Margin = new Padding(Ui.Px(18), 0, 0, Ui.Px(4)) });
            // Cleared so the note is shown on this opening only.
            FillNote = null;
        }
        stack.Controls.Add(ownRow);
        RadioButton kIn = null, kOut = null;
        Control kindPanel = null;
        // Without a name the kind panel (inside or around) stands in for the model question.
        if (name == null)
        {
            kindPanel = SoloKind.Panel(out kIn, out kOut);
            stack.Controls.Add(kindPanel);
        }

        // The notes are added only when SoloKind finds such a body; SyncSoloFill sets their
        // visibility from the fluid choice.
        var soloAir = SoloKind.HollowAir(bodies);
        Label soloWhy = null, soloAirAir = null;
        if (soloAir != null)
        {
            soloWhy = SoloKind.WhyNote(soloAir);
            soloAirAir = SoloKind.AirAroundAirNote(soloAir);
            stack.Controls.Add(soloWhy);
            stack.Controls.Add(soloAirAir);
        }
        var soloFluid = SoloKind.ModelledFluid(bodies);
        Label soloFluidNote = null;
        if (soloFluid != null)
        {
            soloFluidNote = SoloKind.ModelledFluidNote(soloFluid);
            stack.Controls.Add(soloFluidNote);
        }

        var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
        table.Controls.Add(new Label { Text = "Body", AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold) }, 0, 0);
        table.Controls.Add(new Label { Text = "Role", AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold) }, 1, 0);
        // Maps each body to its role box; DoSync locks the fluid's box and the OK handler reads
        // them all.
        var roleBox = new Dictionary<SurfaceBody, ComboBox>();
        // One line per body: the body name, then its material.
        int rowI = 1;
        foreach (var b in bodies)
        {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // The role saved in the body's tag, or null for a body without a tag.
            var was = Store.ReadBody(b)?.Role;
            RoleItems(box, Edition.Porous || was == BodyRole.Porous);   // a kept Porous body keeps its role
            // Sized to fit the Porous text plus a scroll bar and margin.
            box.Width = TextRenderer.MeasureText(PorousText, box.Font).Width + SystemInformation.VerticalScrollBarWidth + Ui.Px(16);
            // Saved Excluded with Refine picks the Refine item, Excluded picks 1, Porous picks 2
            // (present because RoleItems added it), and Solid, Fluid or no tag pick 0.
            box.SelectedIndex = was == BodyRole.Excluded && (Store.ReadBody(b)?.Refine ?? false) ? box.Items.IndexOf(RefineText)
                : was == BodyRole.Excluded ? 1 : was == BodyRole.Porous ? 2 : 0;
            HookComing(box);
            SoloTerms.HollowRoleWords(b, box);
            // A body built by the fill is always shown as excluded and cannot be changed.
            if (SoloFillOption.Built(b)) { box.SelectedIndex = 1; box.Enabled = false; }
            var mat = MaterialOf(b);
            table.Controls.Add(new Label { Text = SoloTerms.BodyName(b, Lbl(b)) + (string.IsNullOrEmpty(mat) ? "" : "  ·  " + mat),
                AutoSize = true, Anchor = AnchorStyles.Left, UseMnemonic = false }, 0, rowI);
            table.Controls.Add(box, 1, rowI++);
            roleBox[b] = box;
        }
        stack.Controls.Add(table);
        if (check != null)
            stack.Controls.Add(CheckView(check));

        // A Fluid tag on Calsavel's own air body counts only when the study already has settings,
        // so a new study does not adopt a leftover air box.
        var curFluid = bodies.FirstOrDefault(b => Store.ReadBody(b)?.Role == BodyRole.Fluid && (cur != null || !AirBox.IsOurs(b)));
        SoloFillOption.Pickable(bodies);

        // The listed body when "my own body" is chosen past the prompt, the filled body when the
        // fill is chosen, otherwise null, including for "build around my part".
        SurfaceBody FluidPick() => rOwn.Checked && fluidPick.SelectedIndex > 0 ? pick[fluidPick.SelectedIndex - 1] : rFill.Checked ? soloFillBody : null;
        // Calsavel's existing air body counts as the fluid only while "build around my part" is
        // chosen.
        SurfaceBody AirPick() => rAuto.Checked && air != null && air.Body != null ? air.Body : null;
        void SyncSoloFill()
        {
            if (soloFluidNote != null) soloFluidNote.Visible = rAuto.Checked;
            // The hollow-air note shows only when that very body is picked as the own fluid.
            if (soloWhy != null) { soloWhy.Visible = rOwn.Checked && FluidPick() == soloAir;
                soloAirAir.Visible = rAuto.Checked; }
        }
        // The air box and its note show only when Calsavel builds the air around the part.
        void AirVisibility()
        {
            if (air == null) return;
            // The air box applies only when Calsavel builds the fluid and the study is around the
            // part or is a heat study. Without the model question it applies whenever Calsavel
            // builds.
            var shown = rAuto.Checked && (mOut == null || mOut.Checked || mHt.Checked);
            air.View.Visible = shown;
            if (airNote != null) airNote.Visible = shown;
            // The panel content itself is shown only when visible and either not legacy or already
            // unfolded.
            air.Shown(shown && (!air.Legacy || air.Unfolded));
        }
        bool IsAround(SurfaceBody p)
        {
            // Any failure of TypeFor counts as not around, so the intent falls back to flow inside
            // a part.
            try { return p != null && Study.TypeFor(bodies, p, false) == FlowType.ExternalBox; }
            catch { return false; }
        }
        // Flow inside disables "build around", flow around disables the fill and its links, and a
        // tick that became invalid is cleared, so the fluid choice always fits the intent.
        void SetModelSensitivity()
        {
            rAuto.Enabled = !mIn.Checked;
            rFill.Enabled = fillLine.Enabled = fillAgain.Enabled = !mOut.Checked;
            if (mOut.Checked && rFill.Checked) rFill.Checked = false;
            if (mIn.Checked && rAuto.Checked) rAuto.Checked = false;
            // Still air means heat with "build around" and an air panel, for around or heat
            // intent; it changes the heat text and the air box's still setting.
            var still = (mOut.Checked || mHt.Checked) && rAuto.Checked && air != null;
            mHeat.Enabled = mHt.Checked;
            // The hidden heat tick simply follows the heat intent radio.
            mHeat.Checked = mHt.Checked;
            mHeat.Text = mIn.Checked
                ? "Heat transfer (heat sources, temperatures, natural convection)"
                : still
                    ? "Heat transfer: the part cools in still air (natural convection and radiation, no wind)"
                    : "Heat transfer (with the flow inside a part, or in the fluid region Calsavel builds)";
            if (!mHeat.Enabled) mHeat.Checked = false;   // an unusable tick misleads
            // A failing SetStill is swallowed so the window stays usable.
            try { air?.SetStill(still && mHeat.Checked); } catch { }
            mTips.SetToolTip(mHeat, mIn.Checked
                ? "Heat sources on faces and in bodies, conduction through the solid parts, gravity and radiation"
                : "A heat sink, a lamp or a housing standing in the still air of a room: Calsavel builds the air around it, open to the room on its sides, with gravity and radiation. Give the bodies the heat they make in 2 Boundaries.");
        }

        {
            // Sets the first fluid choice from the saved settings; later statements may override
            // it in order.
            var type = cur?.Type;
            // IndexOf gives -1 for a fluid not in the pick list, so the list falls back to the
            // prompt (index 0).
            if (type == FlowType.ExternalBox || type == FlowType.Internal && curFluid != null) { rOwn.Checked = true; fluidPick.SelectedIndex = curFluid != null ? pick.IndexOf(curFluid) + 1 : 0; }
            else if (type == FlowType.Internal) { rOwn.Checked = true; fluidPick.SelectedIndex = 0; }
            else { rAuto.Checked = true; fluidPick.SelectedIndex = 0; }
            // A new study starts with no fluid choice ticked; OK refuses until one is made.
            if (cur == null) rAuto.Checked = false;
            // A saved study whose air box Calsavel built reopens on "build around my part". This
            // needs the stored fluid to be that air body, or no stored fluid and no air body.
            if ((cur?.AirBox ?? false) && air != null && !air.Legacy && (air.Body != null ? curFluid == air.Body : curFluid == null)) { rOwn.Checked = false; rAuto.Checked = true; fluidPick.SelectedIndex = 0; }
            // Right after the fill build, the built fluid body is the pick.
            if (soloFillBody != null && (fillNoted || cur != null && (curFluid == soloFillBody || curFluid == null && !rAuto.Checked))) { rOwn.Checked = false; rAuto.Checked = false; rFill.Checked = true; fluidPick.SelectedIndex = 0; }
        }
        // These handlers are needed only when at least one of the notes exists.
        if (soloWhy != null || soloFluidNote != null)
        {
            rOwn.CheckedChanged += (s, e) => SyncSoloFill();
            rAuto.CheckedChanged += (s, e) => SyncSoloFill();
            fluidPick.SelectedIndexChanged += (s, e) => SyncSoloFill();
        }
        if (kIn != null) {
            bool kindChosen = false;   // pressed once: later picks no longer set the kind
            void KindVisibility()
            {
                var p = FluidPick();
                kindPanel.Visible = p != null && !SoloFillOption.Built(p);
                // SoloKind.Around suggests inside or around for the picked fluid until the
                // engineer presses a kind option.
                if (p != null && !kindChosen) { var a = SoloKind.Around(bodies, p, cur, curFluid); kOut.Checked = a; kIn.Checked = !a; }
            }
            kIn.Click += (s, e) => kindChosen = true;
            kOut.Click += (s, e) => kindChosen = true;
            rOwn.CheckedChanged += (s, e) => KindVisibility();
            rAuto.CheckedChanged += (s, e) => KindVisibility();
            rFill.CheckedChanged += (s, e) => KindVisibility();
            fluidPick.SelectedIndexChanged += (s, e) => KindVisibility();
            KindVisibility();
        }
        if (mIn != null)
        {
            // First intent: an own or filled fluid that is not around means flow inside; otherwise
            // an own or automatic choice means flow around. With nothing ticked no intent is set.
            if ((rOwn.Checked || rFill.Checked) && !IsAround(FluidPick())) mIn.Checked = true;
            else if (rOwn.Checked || rAuto.Checked) mOut.Checked = true;
            bool modelChosen = false;   // pressed once: later picks do not re-pose the model question
            mIn.Click += (s, e) => modelChosen = true;
            mOut.Click += (s, e) => modelChosen = true;
            // Until an intent is pressed, picking a body from the list also ticks "my own body"
            // and sets the intent from whether that body is around.
            fluidPick.SelectedIndexChanged += (s, e) =>
            {
                if (modelChosen || fluidPick.SelectedIndex <= 0) return;
                var p = pick[fluidPick.SelectedIndex - 1];
                rOwn.Checked = true;
                if (IsAround(p)) mOut.Checked = true;
                else mIn.Checked = true;
            };
            // Keeps the air box's still setting in step when only the heat tick changes.
            mHeat.CheckedChanged += (s, e) =>
            {
                try { air?.SetStill((mOut.Checked || mHt.Checked) && rAuto.Checked && mHeat.Checked); }
                catch { }
            };
            modelAgain = () =>
            {
                if (inModel) return;
                inModel = true;
                try { SetModelSensitivity(); }
                finally { inModel = false; }
            };
            // Each intent radio clears the others in code and then re-derives the fluid controls.
            mIn.CheckedChanged += (s, e) => { if (mIn.Checked) mOut.Checked = false; SetModelSensitivity(); };
            mOut.CheckedChanged += (s, e) => { if (mOut.Checked) mIn.Checked = false; SetModelSensitivity(); };
            mHt.CheckedChanged += (s, e) => { if (mHt.Checked) { mIn.Checked = false; mOut.Checked = false; } SetModelSensitivity(); };
            mHt.Click += (s, e) => modelChosen = true;
            SetModelSensitivity();
            // A preset heat intent counts as chosen, so later fluid picks do not change it.
            if (SoloIntent.TakePreset(mHt)) modelChosen = true;
        }
        // Guards Sync, whose role-box and radio writes fire handlers that call Sync again.
        bool syncing = false;
        void Sync()
        {
            if (syncing) return;    // our own ComboBox/checkbox writes must not re-enter with stale state
            syncing = true;
            try { DoSync(); }
            finally { syncing = false; }
        }
        void DoSync()
        {
            // The explicit fluid first, otherwise Calsavel's air body under "build around".
            var fluid = FluidPick() ?? AirPick();
            // A body takes one role: the fluid body's box is locked to the fluid.
            foreach (var kv in roleBox)
                if (kv.Key == fluid)
                {
                    kv.Value.Items.Clear();
                    kv.Value.Items.Add("Fluid region");
                    kv.Value.SelectedIndex = 0;
                    kv.Value.Enabled = false;
                }
                else if (kv.Value.Items.Count == 1)
                {
                    // Refilled once the body is no longer the fluid.
                    RoleItems(kv.Value, Edition.Porous);
                    // Back to Excluded for a fill-built body, the saved fluid of an existing study
                    // or the modelled fluid; otherwise Solid.
                    kv.Value.SelectedIndex = SoloFillOption.Built(kv.Key) || kv.Key == curFluid && cur != null || kv.Key == soloFluid ? 1 : 0;
                    kv.Value.Enabled = !SoloFillOption.Built(kv.Key);
                    SoloTerms.HollowRoleWords(kv.Key, kv.Value);
                }
            fluidPick.Enabled = rOwn.Checked;
            AirVisibility();
        }
        if (rAuto.Checked && rOwn.Checked) rAuto.Checked = false;
        // Picking "build around" clears the other two choices and resets the list to the prompt
        // before syncing.
        rAuto.CheckedChanged += (s, e) => { if (rAuto.Checked) { rOwn.Checked = false; rFill.Checked = false; if (fluidPick.SelectedIndex != 0) fluidPick.SelectedIndex = 0; } Sync(); modelAgain?.Invoke(); };
        rOwn.CheckedChanged += (s, e) => { if (rOwn.Checked) { rAuto.Checked = false; rFill.Checked = false; } Sync(); };
        rFill.CheckedChanged += (s, e) => { if (rFill.Checked) { rAuto.Checked = false; rOwn.Checked = false; if (fluidPick.SelectedIndex != 0) fluidPick.SelectedIndex = 0; } Sync(); modelAgain?.Invoke(); };
        // Choosing a body in the list ticks "my own body".
        fluidPick.SelectedIndexChanged += (s, e) => { if (fluidPick.SelectedIndex > 0) rOwn.Checked = true; Sync(); };
        void BodyRoleChanged(object s, EventArgs e) => Sync();
        foreach (var c in roleBox.Values) c.SelectedIndexChanged += BodyRoleChanged;
        // With "build around", the modelled fluid body is switched from Solid to Excluded, unless
        // its box is locked to the fluid.
        if (soloFluid != null && roleBox.TryGetValue(soloFluid, out var sfBox))
            rAuto.CheckedChanged += (s, e) => { if (rAuto.Checked && sfBox.Items.Count > 1 && sfBox.SelectedIndex == 0) sfBox.SelectedIndex = 1; };
        if (mOut != null) mOut.CheckedChanged += (s, e) => AirVisibility();
        if (mHt != null) mHt.CheckedChanged += (s, e) => AirVisibility();

        // A new study leaves an existing air body out.
        if (cur == null) foreach (var kv in roleBox) if (AirBox.IsOurs(kv.Key) && kv.Value.Items.Count > 1) kv.Value.SelectedIndex = 1;

        Sync();
        Sync();
        SyncSoloFill();
        // Ticks the heat intent after the window appears, only if that radio is visible; HeatAgain
        // is cleared at once so only one reopening takes it.
        if (HeatAgain && mHt != null) f.Shown += (s, e) => { if (mHt.Visible) mHt.Checked = true; };
        HeatAgain = false;

        // Closing with Cancel makes Show return null; FillAsked, NameAgain and HeatAgain keep what
        // the next Show needs.
        Action fillClick = () =>
        {
            // Remembered before the window closes: the window reopens around
            // the new fluid, so the tick and the study name ride past it.
            FillAsked = true;
            NameAgain = nameBox?.Text;
            HeatAgain = mHeat?.Checked ?? false;
            f.DialogResult = DialogResult.Cancel;
            f.Close();
        };
        fillAgain.LinkClicked += (s, e) => { rFill.Checked = true; fillClick(); };

        var nav = Ui.Buttons(f, out var ok);
        ok.Text = okText; ok.DialogResult = DialogResult.None;   // the handler closes with OK once every check passes
        // Only the nameless form of the window gets the navigation row.
        if (name == null) Ui.AddNav(nav, f, ok, 1, false);
        stack.Controls.Add(nav);
        f.Controls.Add(stack);

        Result res = null;
        ok.Click += (s, e) =>
        {
            // OK has no DialogResult of its own (under Mono it would close the window before this
            // runs): a refusal returns with the window open, so the engineer can correct the choice.
            if (mIn != null && !mIn.Checked && !mOut.Checked && !mHt.Checked) { Ui.Refuse("What do you want to model?", SoloChoice.KindRefusal(), f); f.DialogResult = DialogResult.None; return; }
            if (!rAuto.Checked && !rOwn.Checked && !rFill.Checked) { Ui.Refuse("Where is the fluid?", SoloChoice.InWindowRefusal(), f); f.DialogResult = DialogResult.None; return; }
            // Fill chosen but no filled body yet: OK starts the fill build instead of returning a
            // result.
            if (rFill.Checked && soloFillBody == null) { fillClick(); return; }
            // Flow inside needs an explicit fluid body, own or filled; "build around" is disabled
            // for it.
            if (mIn != null && mIn.Checked && FluidPick() == null) { Ui.Notice("note", "The flow inside a part needs the fluid as its own body: pick it under \"Where is the fluid?\", or choose \"Calsavel shall fill the inside of my part\" if you have not modelled it.", true, f); f.DialogResult = DialogResult.None; return; }
            var fluid = FluidPick();
            if (rOwn.Checked && fluid == null) { Ui.Notice("note", "Pick the body that is your fluid volume.", true, f); f.DialogResult = DialogResult.None; return; }
            // Calsavel builds the air when "build around" is chosen with around or heat intent, or
            // with no model question at all.
            bool fill = rAuto.Checked && (mOut == null || mOut.Checked || mHt.Checked);
            // A new box when there is no air body and the study is new, the panel is not legacy,
            // or it was unfolded.
            bool made = air != null && fill && air.Body == null && (air.NewStudy || !air.Legacy || air.Unfolded);
            // The existing air body is rebuilt and kept as the fluid unless the panel asks to
            // remove it.
            bool remade = air != null && fill && air.Body != null && !air.Remove;
            AirBox.Spec spec = null;
            if (made || remade)
            {
                // Still air only for a new air box built for heat.
                air.Still = made && (mOut != null ? (mHeat?.Checked ?? false) && (mOut.Checked || mHt.Checked) : cur != null && cur.StillAir);
                // Value returns null along with a reason; the window then stays open with that
                // reason shown.
                spec = air.Value(out var why);
                if (spec == null) { Ui.Notice("note", "Air box: " + why, true, f); f.DialogResult = DialogResult.None; return; }
            }
            // A kept air body becomes the fluid, though FluidPick gave null under "build around".
            if (remade) fluid = air.Body;
            res = new Result { Name = nameBox?.Text?.Trim(), Fluid = fluid, Openings = false, Heat = mHeat?.Checked ?? false,
                Question = mIn == null ? null : mHeat.Checked ? "cooling" : "" };
            foreach (var kv in roleBox)
            {
                // A refinement body is stored as Excluded plus membership in Refine; the fluid
                // itself never counts as refinement.
                var refine = kv.Key != fluid && kv.Value.SelectedItem as string == RefineText;
                if (refine) res.Refine.Add(kv.Key);
                // The fluid wins, then Refine or index 1 gives Excluded, the Porous text gives
                // Porous, and anything else is Solid.
                res.Roles[kv.Key] = kv.Key == fluid ? BodyRole.Fluid
                    : refine || kv.Value.SelectedIndex == 1 ? BodyRole.Excluded
                    : kv.Value.SelectedItem as string == PorousText ? BodyRole.Porous
                    : BodyRole.Solid;
            }
            // Without a fluid at least one body must be solid.
            if (fluid == null && !res.Roles.Values.Any(v => v == BodyRole.Solid)) { Ui.Notice("note", "At least one body must be a solid body (all are excluded).", true, f); f.DialogResult = DialogResult.None; return; }
            // Bodies that take part as walls: solids plus the fluid, leaving out excluded and
            // porous bodies.
            var solids = bodies.Where(b => res.Roles[b] != BodyRole.Excluded && res.Roles[b] != BodyRole.Porous).ToList();
            // Base type: no fluid gives ExternalAuto; a fluid enclosing more than one
            // participating body gives ExternalBox, else Internal. Each later line may override
            // it, so the last matching one wins.
            res.Type = fluid == null ? (res.Openings ? FlowType.Internal : FlowType.ExternalAuto)
                : solids.Count > 1 && Steps.Encloser(solids) == fluid ? FlowType.ExternalBox
                : FlowType.Internal;
            // The model question overrides: inside or heat intent gives Internal, around gives
            // ExternalBox.
            if (mIn != null && fluid != null) res.Type = mIn.Checked || mHt.Checked ? FlowType.Internal : FlowType.ExternalBox;
            // The kind panel overrides the type only for a fluid that is not Calsavel's air box,
            // and only once one of its options is checked.
            if (kIn != null && fluid != null && !AirBox.IsOurs(fluid)) if (kIn.Checked || kOut.Checked) res.Type = kIn.Checked ? FlowType.Internal : FlowType.ExternalBox;
            // A filled fluid is always an internal flow.
            if (rFill.Checked && fluid != null) res.Type = FlowType.Internal;
            if (made) { res.Type = FlowType.ExternalBox; res.Air = spec; res.AirMake = true; }
            // A rebuilt box in still air counts as Internal; otherwise ExternalBox.
            if (remade) { res.Type = spec.Still ? FlowType.Internal : FlowType.ExternalBox; res.Air = spec; res.AirBody = air.Body; res.AirRebuild = air.Changed(spec); }
            if (air != null && fill && air.Body != null && air.Remove) { res.AirRemove = air.Body; res.Roles[air.Body] = BodyRole.Excluded; }
            f.DialogResult = DialogResult.OK;
        };
        // Test run: TestSnap is consumed here so only this showing takes the test steps.
        if (TestSnap != null)
        {
            var png = TestSnap; TestSnap = null;
            f.Shown += (s, e) =>
            {
                // Read before TestPick is cleared just below.
                var okAfter = (TestPick ?? "").Contains("ok");
                try
                {
                    // Keywords in the pick string set choices: around, auto, heat, floor.
                    var step = TestPick ?? ""; TestPick = null;
                    if (step.Contains("around") && mOut != null) mOut.Checked = true;
                    if (step.Contains("auto")) rAuto.Checked = true;
                    if (step.Contains("heat") && mHt != null && mHt.Visible) mHt.Checked = true;
                    if (step.Contains("floor") && air != null) air.TestGround(true);
                }
                catch (Exception ex) { Log.Write("test pick: " + ex.Message); }
                // Every label, radio and tick the engineer will see.
                Application.DoEvents();
                var texts = new List<string>();
                void addAll(Control c0)
                {
                    foreach (Control c in c0.Controls)
                    {
                        // Panels and combo boxes are skipped; radios get "(•)" or "( )", ticks
                        // "[x]" or "[ ]", and a disabled tick gets "(greyed)".
                        if (c.Visible && !string.IsNullOrWhiteSpace(c.Text) && !(c is Panel) && !(c is ComboBox))
                            texts.Add((c is RadioButton rb ? (rb.Checked ? "(•) " : "( ) ")
                                : c is CheckBox cb ? (cb.Checked ? "[x] " : "[ ] ") + (c.Enabled ? "" : "(greyed) ") : "") + c.Text);
                        addAll(c);
                    }
                }
                addAll(f);
                TestTexts = string.Join("\n", texts);
                // The fill build is triggered only for a capture whose path contains "lam_fill_ns"
                // and when some text was found.
                var fillNow = texts.Count > 0 && (png ?? "").Contains("lam_fill_ns");
                using var bmp = new System.Drawing.Bitmap(f.Width, f.Height);
                f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height)); bmp.Save(png);
                if (fillNow) { fillClick(); return; }
                if (okAfter) { ok.PerformClick(); return; }
                // Setting DialogResult on the modal form closes it, so the test returns null.
                f.DialogResult = DialogResult.Cancel;
            };
        }
        return Ui.Modal(f, Ui.Owner) == DialogResult.OK ? res : null;
    }

    /// <summary>
    /// A body whose own name says it is the fluid: Air, Luft, Water… Whole
    /// word, case-insensitive, so "Stairway_A" is not a fluid. Null unless
    /// exactly one body matches.
    /// </summary>
    public static SurfaceBody NamedFluid(List<SurfaceBody> bodies)
    {
        try
        {
            // The names count only as whole words: a non-letter or the string edge must sit on
            // both sides, so "Air_1" matches and "Stairway_A" does not, since a letter precedes
            // "air".
            var names = new System.Text.RegularExpressions.Regex(
                @"(^|[^a-z])(air|luft|water|wasser|vand|fluid|domain|gas|flow|stroemung|strömung|tunnel)([^a-z]|$)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var named = bodies.Where(b => names.IsMatch(b.Name ?? "")).ToList();
            // No match or several matches both give null.
            return named.Count == 1 ? named[0] : null;
        } catch { return null; }
    }

    /// <summary>
    /// What to offer the engineer as the fluid: a named fluid, else an
    /// enclosing body, else the single body carrying an inlet or outlet.
    /// </summary>
    public static SurfaceBody SuggestFluid(List<SurfaceBody> bodies)
    {
        try
        {
            var named = NamedFluid(bodies);
            if (named != null) return named;
            if (bodies.Count > 1) { var enc = Steps.Encloser(bodies); if (enc != null) return enc; }
            var names = new System.Text.RegularExpressions.Regex(
                @"(^|[^a-z])(air|luft|water|wasser|vand|fluid|domain|gas|flow|stroemung|strömung|tunnel)([^a-z]|$)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var byName = bodies.Where(b => names.IsMatch(b.Name ?? "")).ToList();
            if (byName.Count == 1) return byName[0];
            // Bodies that have a face tagged Inlet or Outlet; the result is used only when the
            // document has exactly one body.
            var caps = bodies.Where(b => b.Faces.Cast<Face>().Any(f => {
                var t = Roles.Read(f); return t != null && (t.Role == Role.Inlet || t.Role == Role.Outlet); })).ToList();
            return caps.Count == 1 && bodies.Count == 1 ? caps[0] : null;
        } catch { return null; }
    }

    /// <summary>
    /// Writes every role into its body's tag, keeping the tag's other data, then the flow type and
    /// air-box flag into the document settings, and confirms the geometry step.
    /// </summary>
    public static void Apply(PartDocument doc, Result r)
    {
        foreach (var kv in r.Roles)
        {
            var t = Store.ReadBody(kv.Key) ?? new BodyTag();
            t.Role = kv.Value;
            // Refine is stored only together with Excluded, matching how the OK handler encodes
            // refinement regions.
            t.Refine = kv.Value == BodyRole.Excluded && r.Refine.Contains(kv.Key);
            Store.WriteBody(kv.Key, t);
        }
        // A document without flow settings starts from new ones with Terrain "II".
        var s = Store.ReadFlow(doc) ?? new FlowSettings { Terrain = "II" };
        s.Type = r.Type;
        // Set only when the fluid is Calsavel's own air body.
        s.AirBox = r.Fluid != null && AirBox.IsOurs(r.Fluid);
        Store.WriteFlow(doc, s);
        Store.Confirm(doc, "geometry", true);
    }
}
