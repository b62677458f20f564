/*
 * Explanations are kept as Topic records (a title and a text) keyed by short strings, and the ⓘ
 * marks beside results and settings open them. Mark builds a standalone ⓘ label, Attach appends ⓘ
 * to an existing label, and Labelled wraps a control and a Mark in a flow panel. Each gives its
 * control a tooltip holding the topic's first sentence and a click handler that calls Open. Open
 * shows a borderless floating form near the clicked control and stores it in the shared static
 * field, so opening a new one first closes the previous one. InEdition hides topics by the Edition
 * flags, and Text passes each topic's stored text through SoloFreeCells.InfoText before it is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace Calsavel;

/// <summary>Short, plain explanations behind the little circled ⓘ next to a result or a setting.
/// Click a mark for the text.</summary>
public static class Info
{
    /// <summary>Topics that only show in the Heat edition.</summary>
    private static readonly HashSet<string> HeatKeys = new()
    {
        // gravity's texts talk of heat ('cool fluid sinks')
        "stillair", "heat", "gravity", "material", "outside", "sun", "contacts", "contact",
        "bodyPower", "radiation", "hottest", "heatBalance",
    };
    /// <summary>Is this informational key visible in the current edition.</summary>
    public static bool InEdition(string key) =>
        (Edition.Heat || !HeatKeys.Contains(key)) && (Edition.Porous || key != "porous");

    /// <summary>Title of an informational topic (itself when the key is unknown).</summary>
    public static string Title(string key) => Topics.TryGetValue(key, out var t) ? t.Title : key;
    /// <summary>The text of a topic (empty when the key is unknown).</summary>
    public static string Text(string key) =>
        Topics.TryGetValue(key, out var t) ? SoloFreeCells.InfoText(key, t.Text) : "";

    /// <summary>The short version, shown first: up to and including the first full stop.</summary>
    public static string FirstLine(string key)
    {
        // An unknown key gives "" here, so IndexOfAny returns -1 and the empty string comes back
        // unchanged.
        var t = Text(key);
        // The cut comes at whichever delimiter appears first, a full stop or a line break. For
        // "turbulence" the first line ends with a colon and then '\n', which comes before any full
        // stop, so the short version is "Automatic picks one from the Reynolds number at the
        // inlets:".
        int i = t.IndexOfAny(new[] { '.', '\n' });
        // The slice keeps the delimiter itself, and Trim then removes it when it was the '\n'. For
        // "fluid", i is the index of the first '.', so the result is the whole first sentence
        // ending in "(the inlets have no fluid of their own)." When i is 0 (the text starts with a
        // delimiter) or -1 (none found), the full text is returned.
        return i > 0 ? t[..(i + 1)].Trim() : t;
    }

    /// <summary>A small ⓘ mark that opens <paramref name="text"/> (or a topic's text) when clicked.</summary>
    public static Label Mark(string key, Func<string>? text = null)
    {
        // The label sizes itself to the glyph. Its Tag carries the key with an "info:" prefix, so
        // other code can find which topic the mark belongs to without keeping a reference to the
        // label.
        var m = new Label
        {
            Text = "ⓘ", AutoSize = true, ForeColor = Color.FromArgb(30, 111, 200),
            Cursor = Cursors.Hand, Font = new Font("Segoe UI", 9.5f),
            Margin = new Padding(Ui.Px(3), Ui.Px(1), 0, 0), Padding = new Padding(0),
            Tag = "info:" + key,
        };
        // The tooltip is built once, here, from the topic's own first line. A custom text delegate
        // therefore changes only what the click shows, and never the hover text.
        Tip(m, FirstLine(key) + "  (click for more)");
        // The text delegate runs at click time rather than now, so the panel shows whatever it
        // returns at that moment. When there is no delegate, or it returns null, the topic's
        // stored text is shown. The key and the label are captured by the lambda.
        m.Click += (_, _) => Open(m, Title(key), text?.Invoke() ?? Text(key));
        // The caller places the returned label itself. Nothing here adds it to a parent.
        return m;
    }

    /// <summary>Add a ⓘ to a label's text so the label opens the topic when clicked.</summary>
    public static void Attach(Label? lab, string key, Func<string>? text = null)
    {
        // A null label is ignored. A label whose text already ends in ⓘ (after a normal space or a
        // no-break space) is also left alone, so a second Attach on the same label adds neither a
        // second mark nor a second click handler.
        if (lab is null || lab.Text.EndsWith(" ⓘ") || lab.Text.EndsWith("\u00A0ⓘ")) return;
        // The no-break space keeps the ⓘ on the same line as the label's last word when the text
        // wraps. It is also the ending the guard above looks for.
        lab.Text += "\u00A0ⓘ";
        // The hand cursor marks the whole label as clickable, not only the ⓘ, because the click
        // handler below is on the label itself.
        lab.Cursor = Cursors.Hand;
        // Any Tag the label had before is replaced by the info key.
        lab.Tag = "info:" + key;
        // The tooltip is the topic's first line plus the same hint Mark uses, so both kinds of
        // mark read alike on hover.
        Tip(lab, FirstLine(key) + "  (click for more)");
        // A click anywhere on the label opens the panel, anchored below this label. The custom
        // text, when given, is evaluated at the moment of the click.
        lab.Click += (_, _) => Open(lab, Title(key), text?.Invoke() ?? Text(key));
    }

    /// <summary>Wrap a row/label so a clickable ⓘ follows it.</summary>
    public static Control Labelled(Control label, string key, Func<string>? text = null)
    {
        // The panel takes over the label's margin, so the label-and-mark pair sits where the label
        // alone would have sat. WrapContents false keeps the ⓘ on the same row as the label.
        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = label.Margin, Padding = new Padding(0) };
        // The label's own margin is zeroed after being copied, so the spacing is not applied
        // twice: once outside the panel and once inside it.
        label.Margin = new Padding(0);
        // The order of adding sets the order on screen: the label first, then its mark to its
        // right.
        p.Controls.Add(label); p.Controls.Add(Mark(key, text));
        // Copying the anchor lets the panel stretch or stick to edges in a parent layout the same
        // way the label was set up to.
        p.Anchor = label.Anchor;
        // The caller must add this panel to the layout instead of the label, because the label is
        // now a child of the panel.
        return p;
    }

    /// <summary>
    /// A single static ToolTip serves every mark and labelled control. Its entries are removed by
    /// the clear handlers in Tip, and hover text appears after 300 ms.
    /// </summary>
    private static readonly ToolTip tips = new() { InitialDelay = 300 };

    /// <summary>Set a tooltip on the control once its handle exists, and clear it when the control or its form goes.</summary>
    private static void Tip(Control c, string text)
    {
        // Setting the tooltip is wrapped so that an exception from a control in a bad state (for
        // example one already disposed) is swallowed instead of breaking the caller.
        void show() { try { tips.SetToolTip(c, text); } catch { } }
        // A null text removes the control's entry from the shared ToolTip. Errors are swallowed
        // here as well.
        void clear() { try { tips.SetToolTip(c, null!); } catch { } }
        // A control that already has a handle gets its tooltip at once. Otherwise the
        // HandleCreated handler below sets it when the handle appears.
        if (c.IsHandleCreated) show();
        // HandleCreated also fires again whenever the handle is recreated, so the tooltip is set
        // each time. The form is looked up at that moment, because before then the control may not
        // be inside one; when FindForm returns null, no form hook is added.
        c.HandleCreated += (_, _) => { show(); if (c.FindForm() is { } f) f.Disposed += (_, _) => clear(); };
        // Each loss of the handle clears the entry. A later HandleCreated puts it back.
        c.HandleDestroyed += (_, _) => clear();
        // Disposing the control also clears its entry in the shared ToolTip.
        c.Disposed += (_, _) => clear();
    }

    /// <summary>
    /// This is the explanation form most recently shown, or null. Open closes it before showing a
    /// new one, and CloseOpen closes it and sets it to null. After the user dismisses a panel, the
    /// field still refers to that closed form until one of those runs.
    /// </summary>
    private static Form? open;
    /// <summary>Title of the most recently opened explanation.</summary>
    public static string? LastOpened;

    /// <summary>Show a small floating panel with the title and text near the anchor; leaving it or pressing Escape closes it.</summary>
    public static void Open(Control anchor, string title, string text)
    {
        // Any previous panel is closed first, so clicking a second ⓘ replaces the first panel
        // rather than stacking a new one on top. Exceptions from closing a form that is already
        // closed or disposed are ignored.
        try { open?.Close(); } catch { }
        // With Padding(1) around a white child, the grey BackColor shows only as a one-pixel
        // frame. Manual start position lets the code below place the form. KeyPreview lets the
        // form's KeyDown see Escape before its child controls do. GrowAndShrink makes the form
        // take exactly the size of its content.
        var p = new Form
        {
            FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual, BackColor = Color.FromArgb(201, 210, 220),
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(1), KeyPreview = true,
            TopMost = true,
        };
        // The single column stacks the title above the text. The white background with inner
        // padding is the visible body of the panel.
        var box = new TableLayoutPanel
        {
            AutoSize = true, ColumnCount = 1,
            BackColor = Color.White, Padding = new Padding(Ui.Px(12), Ui.Px(8), Ui.Px(12), Ui.Px(10)),
            Margin = new Padding(0),
        };
        // The title label is bold, with a small bottom margin separating it from the text below.
        box.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Card.Ink, Margin = new Padding(0, 0, 0, Ui.Px(4)) });
        // MaximumSize gives a width limit and 0 for height, which means no height limit. The
        // AutoSize label therefore wraps long text at that width and grows downward as far as it
        // needs.
        box.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(Ui.Px(380), 0), Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(51, 64, 80), Margin = new Padding(0) });
        // The box is the form's only child, so the form's auto-size follows the box and, through
        // it, the text's length.
        p.Controls.Add(box);
        // The starting point is the anchor's bottom-left corner plus a small gap, converted to
        // screen coordinates, because the form is top-level and is positioned on the screen.
        var loc = anchor.PointToScreen(new Point(0, anchor.Height + Ui.Px(2)));
        // This first location is provisional. It is needed before layout so the screen can be
        // chosen and the bottom edge compared with it below.
        p.Location = loc;
        // Escape closes the panel. This works because KeyPreview sends key presses to the form
        // first.
        p.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) p.Close(); };
        // When the form loses activation, for example because the user clicks elsewhere, it closes
        // itself. Errors from closing are ignored, as in every other close here.
        p.Deactivate += (_, _) => { try { p.Close(); } catch { } };
        // The clamping below reads p.Width, p.Height, p.Left and p.Bottom, so it must come after
        // this layout call has been made.
        Ui.LayoutNow(p);
        // WorkingArea is the part of the screen containing the anchor point, excluding taskbars
        // and docked bars.
        var scr = Screen.FromPoint(loc).WorkingArea;
        // The x value pulls the panel left so its right edge stays 4 px inside the screen. For
        // example, a left of 1700, a width of 400 and a right edge of 1920 give min(1700, 1516) =
        // 1516. If the bottom would cross the screen's bottom edge, y flips the panel above the
        // anchor instead: an anchor top of 1000, a height of 150 and a gap of 2 give 848.
        int x = Math.Min(p.Left, scr.Right - p.Width - 4), y = p.Bottom > scr.Bottom ? anchor.PointToScreen(Point.Empty).Y - p.Height - Ui.Px(2) : p.Top;
        // Clamping to the working area's left and top means a panel wider than the screen, or one
        // flipped above a control near the top, starts at the screen's edge instead of off-screen.
        p.Location = new Point(Math.Max(scr.Left, x), Math.Max(scr.Top, y));
        // The form is recorded only after it is fully built and placed. LastOpened keeps the title
        // even after the panel closes; nothing in this class clears it.
        open = p; LastOpened = title;
        // The anchor's form is passed as the owner when the anchor is inside one; otherwise null
        // is passed.
        if (anchor.FindForm() is { } owner) Ui.Modeless(p, owner); else Ui.Modeless(p, null);
    }

    /// <summary>Close the open explanation, if any, and forget it.</summary>
    public static void CloseOpen()
    {
        // The close can be attempted even when the form is already closed; the exception that may
        // follow is swallowed.
        try { open?.Close(); } catch { }
        // Unlike Open, this also drops the reference to the form. LastOpened is left as it was.
        open = null;
    }

    /// <summary>The text behind each ⓘ, by key.</summary>
    public static readonly Dictionary<string, Topic> Topics = new()
    {
        ["fluid"] = new Topic("The fluid",
            "One fluid fills the part and enters through every inlet (the inlets have no fluid of their own). " +
            "Its temperature is the inlet's (2 Boundaries › the inlet › Temperature); with several inlets at different temperatures, their flow-weighted mean. " +
            "Air or water: density ρ and viscosity ν follow that temperature. Custom: type ρ and ν yourself (another gas or liquid, or a mixture).\n\n" +
            "Without heat sources the walls pass no heat, and the temperature is carried with the flow without changing it (no buoyancy)."),
        ["turbulence"] = new Topic("Turbulence model",
            "Automatic picks one from the Reynolds number at the inlets:\n" +
            "• Laminar: Re below about 2 000 in a duct; slow, viscous flow, no eddies.\n" +
            "• k-ω SST: the general choice for turbulent flow; good at separation behind steps and bends.\n" +
            "• k-ε realizable: an older, robust model; fine for flows without much separation.\n" +
            "Between laminar and turbulent (Re ≈ 2 000–4 000) every model is uncertain: compare two if it matters.\n\n" +
            "The turbulence at each inlet is suggested by Calsavel (5 % inside a part and in an air box, 1 % for wind round a part in free air; over the ground the wind's profile sets it); change it in that inlet's boundary if you know it."),
        ["aistudy"] = new Topic("AI study",
            "HELP › AI study (at the top) opens a window where you say in your own words what shall be simulated for the open part and which results you want (a report, pictures of a cut, a video). The AI reads a description of the part (its bodies and faces by size and place, not the CAD file), asks at most a few questions, suggests improvements and shows a plan: every item marked GIVEN (you said it), ASSUMED (the AI chose it, with the value and why) or MISSING (you must say it). Show in the 3D view selects the inlets and outlets the plan uses. On Go, Calsavel sets the study up from the plan, checks it with its own rules and runs it; the window tells the progress and can be closed meanwhile. The study is an ordinary study in the tree: every setting can be opened and changed, and the result opens in 6 Post-processing. AI study sets up flow inside a part (with the fluid modelled as a body; filters and screens as porous bodies), wind round a part and a part cooling in still air; fans and flows that change in time are set up with New study. A face the AI cannot tell from your words: click it in the 3D view, then Use the selected face."),
        ["assemblymodel"] = new Topic("Simulating an assembly",
            "Export the assembly from your CAD as one STEP file and open it: each solid in it is a body of the part, named as the STEP file names it. The STEP file itself is never changed. The studies, boundaries and results are kept in the project beside it, and everything works as in any part. After a change in your CAD, export the STEP file again and open it: Calsavel places the boundaries again on the faces it finds for certain (by their size and place) and lists the ones it could not place. For flow inside (an enclosure, a duct) the fluid must be a body too: model it as a component of the assembly (a part that fills the cavity). For wind or for cooling in still air, Calsavel builds the air around the assembly (New study › The flow around a part). Leave out what does not matter for the flow (screws, labels): give those bodies the role Shall be excluded from study in New study or 1 Geometry."),
        ["stillair"] = new Topic("A part in still air",
            "A heat sink, a lamp or a housing that cools in the still air of a room, without a fan (natural convection): New study › Heat › Calsavel shall build the fluid volume around my part. " +
            "One question: does the part stand on a floor, or is it free in the air? Calsavel builds the air around the part as a see-through body (1.5 part sizes to each side and below, 4 above, so the warm air has room to rise away) and sets it up: every side open to the room (air may pass either way and comes in at the room's temperature), the top as the way out, gravity against Up, the solid bodies conducting, radiation to the room on. " +
            "Left to you, in 2 Boundaries: the heat each body makes (W) and its material (a dark or anodised surface radiates far better than bare metal: the material's emissivity). Before the run the heat rows say roughly how warm the part will get, from the textbook's natural convection and radiation over the part's surface: a hand estimate, the run gives the answer. " +
            "Laminar or turbulent follows the Rayleigh number (the part's height and its temperature rise), not a wind speed. Resize the box in 1 Geometry; a wind or a fan's jet across the part: give one side of the box a velocity in 2 Boundaries."),
        ["heat"] = new Topic("Heat",
            "Heat transfer on: the fluid's temperature follows what heats and cools it, its density follows its temperature (warm fluid rises with gravity on), and the result is the hottest place against your limit, with where the heat goes. " +
            "The solid parts conduct: the bodies inside the fluid region carry heat by their material (a heat sink spreading it into its fins), each can make heat (W), and the hottest place can be inside a body. " +
            "Everything else is set per face in 2 Boundaries, one question each: what happens to heat at this face? Insulated, still room air, a breeze or fan, liquid cooled, held at a temperature, or heated with power. A solid body has a default for its other faces; faces that differ are picked and set. " +
            "This panel lists what comes in and what can leave, and checks before the run that a temperature is set somewhere and that the heat has a way out."),
        ["gravity"] = new Topic("Gravity",
            "With gravity, warm fluid rises and cool fluid sinks (natural convection): the flow a heated part makes by itself, a chimney, a fanless box. " +
            "'Up' is along one of the part's axes; Calsavel starts from the up set for the part in the 3D view and draws an arrow marked Up beside the part. " +
            "The Richardson number under it says whether rising warm fluid matters: below 0.1 the flow is forced and gravity changes little (off runs faster); above 0.1 keep it on."),
        ["material"] = new Topic("What a body is made of",
            "Heat flows through a solid body by its conductivity k: aluminium (~180 W/m·K) spreads heat well, steel (~50) less, stainless (~16) poorly, plastics (~0.2) hardly at all. A STEP file names no material, so Calsavel suggests one by the body's name (aluminium otherwise): confirm it or pick another per body. A circuit board (FR-4 with copper layers) conducts well along the board and poorly through it. " +
            "Density ρ and specific heat cp matter only for a run in time (how fast it warms up). The emissivity ε is its surface's, for radiation."),
        ["porous"] = new Topic("Porous parts",
            "A filter, a screen, a perforated plate, a grille, a honeycomb or a heat-exchanger core: the fluid passes through the body and loses pressure, without every hole being modelled. The body is part of the fluid. " +
            "Its resistance from the datasheet: the pressure drop at one or more face velocities (face velocity = the flow ÷ the body's face area), one point per line; Calsavel fits the curve Δp = a·v + b·v² through them and draws it. Or from a perforated plate's open area, hole size and thickness, or a wire screen's open area (Idelchik's handbook coefficients). " +
            "Or a honeycomb or monolith (a catalytic converter, a flow straightener) from its cell density and wall thickness: the laminar flow in its small channels (Shah & London), with its length taken from the model. " +
            "The way the flow passes: through the body's thin side (a filter, a plate), along one axis only (a honeycomb: closed across its channels), or the same in every direction (a foam, a packed bed). " +
            "6 Post-processing shows the pressure drop across it, the flow through it, its face velocity, and how evenly the flow passes it (the uniformity index: 1 is perfectly even); the 3D view's Look at ▾ has a cut through it coloured by the speed over its own face (not for a body passed the same in every direction). " +
            "A filter, plate or grille is a body of the part with the role Porous: draw it as a solid in your CAD (a perforated plate without its holes, so that the holes are not meshed), and for a perforated plate or a woven screen type its open area in 2 Boundaries."),
        ["outside"] = new Topic("A body's other faces",
            "The faces of a body that are not against the fluid inside the part: its outside. This is their default; a face that differs (one to the room, one under a fan, one held at a temperature) is picked with 'Pick faces that differ…' and set on its own. " +
            "Insulated: no heat passes. Still room air: natural convection (h from textbook correlations for each way a face points: up, down, sideways, at the body's expected temperature) and radiation to the surroundings (its emissivity ε); it takes in the sun if that is on (its absorptivity α). " +
            "Breeze or fan: moving air, h 10-25 for a breeze, 25-100 for a fan. Liquid cooled: a cold plate or a water jacket, h 500-5 000. Radiation is added to both. The surroundings are at the room's temperature (3 Fluid & flow) unless you give their own."),
        ["sun"] = new Topic("The room and the sun",
            "The room air's temperature (empty = the fluid's) is what outside faces give their heat to, by convection and radiation. " +
            "The sun: its direct beam in W/m² (a clear midday 800-1000) from a direction you give, or from a date, a local time with its offset from UTC, a place (latitude, longitude) and which of the part's axes points north; Calsavel works out where the sun stands (NOAA's solar position, checked against NREL's reference to 0.01°). " +
            "Each outside face takes in α x W/m² x the cosine of the sun's angle to it; faces turned away get none. Not included: shading by other parts, the sky's diffuse light, reflections."),
        ["contacts"] = new Topic("Contacts between bodies",
            "Calsavel finds the solid bodies that touch (the smallest distance between them) and lists each pair once. Set how the heat crosses there: perfect (bonded, soldered), thermal paste (~0.2 K·cm²/W), dry metal on metal (0.5-5 with the pressure and finish; 1.5 taken), a thermal pad (its thickness ÷ its k), or a resistance from a datasheet. The temperature steps across the contact by the resistance × the heat flux (W/cm²)."),
        ["contact"] = new Topic("Contact between bodies",
            "Where two bodies touch, the heat crosses a contact that is never perfect: tiny gaps between the surfaces resist it. The contact resistance says how much, per area: a thermal pad about 1 K·cm²/W, thermal grease 0.1-0.3, two bare machined metals pressed together 1-5, a loose or dry contact 10 or more. The temperature then jumps across the contact by the resistance x the heat flux (W/cm²). 0 = a perfect contact (bonded, soldered, one part)."),
        ["bodyPower"] = new Topic("Heat a body makes",
            "The watts the body turns into heat: a chip's or a regulator's losses, a resistor's I²R, a motor's or coil's losses, a heater's rating. Calsavel spreads them evenly through the body's volume; the heat then flows through the body and its neighbours to the fluid. 0 = the body only carries heat from elsewhere. For a heat made at one face only (a heater pad), model that pad as its own thin body."),
        ["radiation"] = new Topic("Radiation between surfaces",
            "Hot surfaces send heat to cooler ones by radiation, across the fluid. In still air it often carries 30-50 % of the heat, so leaving it out makes hot parts come out too hot. The emissivity says how well a surface radiates: about 0.9 for paint, plastic, anodised or oxidised metal; 0.05-0.2 for bare, polished metal. The air itself is taken as transparent. Radiation makes a run take longer."),
        ["steady"] = new Topic("Steady or transient?",
            "Steady (most studies): the flow settles to one state; you get one pressure drop, one drag, one flow split. " +
            "If it does not settle, Calsavel notices during the run and tells you.\n\n" +
            "Transient: the flow keeps changing: vortices shedding behind a blunt part, a jet that flaps or pulses, or when you need peak or fluctuating loads or a frequency. " +
            "It simulates real time in small steps and takes several times longer; the result is a mean plus the swing."),
        ["sweep"] = new Topic("A sweep of the flow",
            "Runs the study at several flows (e.g. 50, 100, 150 % of the set inflow), one case each on one mesh, and fits the system curve Δp = a·Q² through them. When that does not fit within 5 %, the power law Δp = c·Qⁿ that does: n near 2 means losses at fittings or rough walls, about 1.75 smooth-wall friction, lower a partly viscous flow. Read the pressure drop at any flow between the points, or match it against a fan's curve."),
        ["stop"] = new Topic("Stop when converged",
            "The run stops by itself when the key results (pressure drop, flows, forces) stay within the chosen band over the last 200 iterations and the residuals are low or no longer falling. Quick ±2 % for trends, Normal ±1 % for engineering numbers, Strict ±0.5 % for small differences between designs."),
        ["inletTurb"] = new Topic("Inlet turbulence",
            "Intensity: how strongly the incoming flow fluctuates.\n" +
            "• Low 1 %: calm inflow: a large plenum, a free stream, a wind tunnel.\n" +
            "• Medium 5 %: flow from a straight pipe or duct, a fan far upstream (the default).\n" +
            "• High 10 %: right after a fan, a valve, a bend, a grille or a burner.\n\n" +
            "Length scale: the largest eddies. Calsavel uses ≈ 0.07 × the opening's size; with a screen just upstream, use its mesh size.\n\n" +
            "It matters little for the pressure drop of a part with bends (they make their own turbulence), more for heat transfer, separation on smooth walls and how far a jet spreads."),
        ["fanDir"] = new Topic("Which way the fan blows",
            "Toward the outlet: the fan pushes the air the way it should go through the part (the usual case). " +
            "Toward the inlets: it pushes against the flow, only for a fan that works against the main flow on purpose."),
        ["fanTwo"] = new Topic("A curve from two numbers",
            "Many fan listings give only two figures: the pressure at zero flow (the datasheet's 'max static pressure') and the flow at zero pressure (its 'max airflow', free air). " +
            "A straight line between them is rough: real curves bow above it in the middle and may dip near zero flow (stall). Use the full curve when the datasheet has one."),
        ["kv"] = new Topic("Kv and Cv",
            "The flow coefficient a valve or fitting datasheet gives: Kv is the water flow in m³/h that passes with a 1 bar pressure drop; Cv the same in US gallons per minute at 1 psi (Cv = 1.156 × Kv). " +
            "Calsavel works it out from this run: Kv = Q (m³/h) × √((ρ/1000) ÷ Δp (bar)), with Δp the total-pressure drop between the part's inlet and outlet. " +
            "It is shown for a liquid with one inlet and one outlet. Compare it with a supplier's Kv to check your part, or use it in a piping calculation. The total drop of the part includes the straight pipe you modelled before and after the fitting: model the lengths your datasheet assumes, or subtract their friction."),
        ["dp"] = new Topic("Pressure drop",
            "The total pressure the flow loses between the inlets and the outlets: what a pump or a fan has to make up to push this flow through the part. Total pressure = static pressure + the flow's dynamic pressure (½ρv²).\n\n" +
            "Each opening's total pressure is averaged with the flow through it as the weight (flow-weighted). That is the mechanical energy the flow carries, and it is what the loss coefficients in handbooks mean.\n\n" +
            "The average can also be taken by area. The two agree where the flow leaves as evenly as it came in, and differ by a few percent where the velocity profile changes on the way (an even inlet, a developed outlet). " +
            "A run without a flow-weighted value keeps its area-averaged number and says so in this row's grey line; otherwise the area-averaged number is shown there too when the two differ by 1 % or more."),
        ["K"] = new Topic("Loss coefficient K",
            "How many velocity heads the part costs: K = Δp ÷ ½ρv², with v the mean velocity over all inlets (total inflow ÷ total inlet area). " +
            "K = 1: the pressure drop equals the dynamic pressure of the incoming flow. K stays about the same when the flow changes (turbulent flow), so Δp at another flow ≈ K·½ρv²."),
        ["band"] = new Topic("Steadiness",
            "How steady the result was over the run's last iterations (up to 200): it moved by no more than this. " +
            "This is steadiness, not accuracy: the error of the mesh and of the model is not in it (Check the mesh for that). Within 1 %: good enough for engineering use; 1 to 3 %: trends and comparisons; more than 3 %: not settled yet. " +
            "A run in time shows the 95 % uncertainty of its time average here instead."),
        ["opPoint"] = new Topic("A fan's operating point",
            "Where the fan's curve meets the part's resistance: the flow the fan delivers in this part and the pressure rise it makes at that flow. Left of the curve's peak (stall) a fan pulses and is noisy."),
        ["cellsize"] = new Topic("Cell size",
            "The side of a cube of the same volume as the cell (for the thin wall-layer cells: smaller than their side along the wall, larger than their thickness). The bar is on a log scale because each refinement level halves the cell: every level gets an equal share of the colours, and each tick marks one level (the largest cells, ½, ¼ …)."),
        ["paramStudy"] = new Topic("A parameter study",
            "A STEP file carries no named dimensions, so Calsavel cannot vary one of the part's sizes by itself: export each variant as its own STEP file and run it as its own study (Compare puts their results side by side). " +
            "In a CAD part with named dimensions: one of the part's parameters set to each value you type, one run each, one after another. Calsavel sets the value, lets the part rebuild and checks it before each run: it rebuilt without errors, every inlet, outlet and heated face kept its faces, the study still has what a run needs. A value that fails a check is skipped and said why. After the last case the parameter is back to what it was.\n" +
            "The results come side by side in ① Check the result of any of its runs: the value, the pressure drop, the flow, the drag or the hottest temperature, your measurements (① Measure in this run, kept with the study), the best case by the aim you chose, and the chart. The table grows as the cases finish.\n" +
            "Each case meshes its own geometry, so a study takes about as long as its runs one after the other. A tip: a feature that rebuilds a tagged face (a new sketch through it) loses the face's boundary; a change of an existing dimension keeps it."),
        ["measure"] = new Topic("Measuring in a run",
            "Named measurements on the run's flow, kept with the study (every run of it is measured the same way, and Compare and the report show them):\n" +
            "• Through a boundary: an inlet's or an outlet's flow, its average pressures, velocity and temperature.\n" +
            "• Across a passage: click a cylindrical face in the 3D view of the part for a cut square across that pipe (only the pipe you clicked), or a flat face for a cut in its plane.\n" +
            (Edition.Heat
                ? "• Force / heat of a body: the force and moment the flow puts on it (pressure + wall friction) and the heat it gives to the fluid.\nSelect two measurements for the difference: the pressure lost between them (and its loss coefficient K), the share of the flow, the temperature rise and the heat picked up."
                : "• Force on a body: the force and moment the flow puts on it (pressure + wall friction).\nSelect two measurements for the difference: the pressure lost between them (and its loss coefficient K), the share of the flow, the temperature rise.") +
            "\nThe averages are flow-weighted (what a downstream part feels: the mixed-cup temperature, the total pressure that drives the flow); area averages are listed too. " +
            "The ± is how much a value moves between the solver's cell values and the same field smoothed over the cell corners: large means the mesh is coarse there."),
        ["explore"] = new Topic("Making the report's pictures",
            "1  Add cuts, streamlines and colours from the toolbar over the 3D view (a cut can also be placed by clicking a face of the part).\n" +
            "2  Click ＋ Save this view (top right of the 3D view): it is kept by name and ticked for the report.\n" +
            "3  Repeat for each picture you want, then Report › at the top sets their order and captions and makes the report."),
        ["cutFromPart"] = new Topic("A cut from the part",
            "First pick in the part's 3D view (the main window): a flat face (the cut in its plane), one cylindrical face (a cut through its axis; turn it in the cut's panel) or two cylinders (Ctrl+click the second: through both axes). Then press New cut from the part… in the 3D view's Cuts panel."),
        ["hottest"] = new Topic("The hottest place",
            "The highest temperature on any heated face or wall, and that face's mean. The ± is how much it still moved over the last 200 iterations. Judged against your limit (3 Fluid & flow) when you set one."),
        ["heatBalance"] = new Topic("Heat balance",
            "The heat the faces give to the fluid against the heat that leaves: carried out with the flow through the openings, and (with radiation) radiated out through them. " +
            "Below 5 % the heat has found its way out and the temperatures are settled; more means the run should go on."),
        ["nonorth"] = new Topic("Non-orthogonality",
            "How far the line between two cells' centres leans away from the face between them (0° = square on). " +
            "Below 65°: good. 65–75°: fair, the solver corrects for it. Above 75°: poor: less accurate gradients, slower to settle, sometimes a blow-up.\n\n" +
            "If poor: a finer mesh where it happens (sharp edges, thin gaps), or fewer wall layers there."),
        ["skew"] = new Topic("Skewness",
            "How far the face between two cells sits from the midpoint of the line between their centres, relative to the cell size. " +
            "Below 4: good. 4–8: fair. Above 8: poor: the values on the faces are interpolated wrongly and the result loses accuracy.\n\n" +
            "If poor: a finer mesh near curved walls and small features, or smooth tiny details away in your CAD model and export the STEP file again."),
        ["cells"] = new Topic("Cells",
            "The number of cells the flow was computed on. More cells: finer detail and less mesh error, but a longer run. Draft is for set-up checks and trends, Standard for numbers you report, Fine to confirm them (Check the mesh compares two or three)."),
        ["layers"] = new Topic("Wall layers", Edition.Heat
            ? "Thin cells stacked along the walls, where the velocity changes fastest. Fewer than planned show up at sharp edges and complex corners: the friction and heat transfer there are less accurate. A finer mesh or rounding sharp edges helps."
            : "Thin cells stacked along the walls, where the velocity changes fastest. Fewer than planned show up at sharp edges and complex corners: the wall friction there is less accurate. A finer mesh or rounding sharp edges helps."),
        ["roughness"] = new Topic("Wall roughness",
            "Inside a part, a wall can be rough: 2 Boundaries › the wall's row › Type: Wall › Roughness. Pick the material (drawn tubing or plastic 0.0015 mm, commercial steel 0.045 mm, galvanised steel 0.15 mm, cast iron 0.26 mm, concrete 1 mm) or type your own equivalent sand-grain roughness ks (the value of pipe tables and the Moody chart). Smooth = as before.\n\n" +
            "What it changes: the friction at that wall in turbulent flow, so the pressure drop of long pipes and ducts: in a 100 mm pipe, commercial steel adds about 10–45 % to a smooth pipe's friction and cast iron about doubles it (Colebrook). In laminar flow it changes nothing.\n\n" +
            "Checked against Colebrook (Verification): a steel and a cast-iron pipe in water at Re 10⁶ came within 7 %. A steel pipe in air at Re 10⁵ read 18 % low: there the roughness is only about 2 wall units tall, and the wall model treats it as nearly smooth. The result's checks say so when your roughness is that small.\n\n" +
            "The first cell next to the wall should sit above the roughness; when it does not, 2 Boundaries says so in orange and the result's checks repeat it. Flow around a part has no roughness setting: its walls are smooth."),
        ["yplus"] = new Topic("y⁺ on the walls",
            "The first cell's distance from the wall in viscous units. Inside a part, smooth walls follow one wall law from the wall into the log layer (Spalding's): every y⁺ up to about 300 works, least exact around 5–20. Around a part and on rough walls the wall functions want about 30–300; below 5 also works with k-ω SST; 5–30 is the least accurate band there (finer or coarser leaves it). Too high: a finer mesh level."),
        ["mass"] = new Topic("Mass balance",
            "Inflow against outflow: below 0.5 % means the flow field is consistent. A larger gap means the run has not settled or the mesh leaks at an opening."),
        ["where"] = new Topic("Where it is still settling",
            "The part of the flow that still changes between iterations. The 3D view colours it (Colour → Where still settling). Next to the walls or in a wake it often settles last."),
        ["residuals"] = new Topic("Residuals",
            "How much the solver's equations are still out of balance, scaled. Low (below 10⁻³) or no longer falling with steady key results means the run is done. They are a hint; the ± on the key results is the measure that counts."),
        ["reverse"] = new Topic("Reverse flow",
            "Air goes out of an inlet or into an outlet over the whole opening: the set-up drives the flow the other way. Usually a fan blowing the wrong way, or an outlet pressure higher than the inlets can push against. The numbers then answer a different question: fix the set-up and run again."),
    };

    /// <summary>A topic's title and its text, short version first.</summary>
    public sealed record Topic(string Title, string Text);
}
