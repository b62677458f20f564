/*
 * Lets the user pick how one heat boundary behaves from a grid of cards, and type the numbers that
 * option needs. A click or a Load goes through Select, which marks the picked card; Sync then
 * shows only the input rows that kind uses, and Note rewrites the explanation under them. Load
 * fills every box from stored solver values with the loading flag set, so Changed stays quiet;
 * Read checks the visible boxes and turns them back into kind, value, preset, surroundings
 * temperature and emissivity, or returns an error message. Emissivity has its own default source,
 * set by EmisFrom and followed by EmisFollow, and eTyped records whether the user has overridden
 * it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Calsavel
{
    /// <summary>
    /// The heat-face editor: a grid of cards, one per kind of boundary, and the
    /// numbers that belong to the picked one. A body editor (bodyDefault) offers
    /// the first four cards; a single face gets all six.
    /// </summary>
    public sealed class HeatCards : FlowLayoutPanel
    {
        /// <summary>
        /// When true, only the first four cards are built, the notes speak of several faces, and
        /// radiation alone does not show the emissivity row.
        /// </summary>
        private readonly bool bodyDefault;
        /// <summary>
        /// While true, box and toggle changes raise no Changed and leave eTyped alone; Load sets
        /// it, and so do EmisFrom and EmisFollow while they write the box.
        /// </summary>
        private bool loading;
        /// <summary>
        /// us picks US display units for temperatures; radOn says radiation is on in the model;
        /// both are set only by Load.
        /// </summary>
        private bool us, radOn;
        /// <summary>
        /// Only changes wording here: on a single-face editor, the room card and note then describe
        /// a fixed h of RoomH instead of a worked-out one; it takes effect at the next Note.
        /// </summary>
        public bool RoomFixed;
        public const double RoomH = 5;
        public event Action? Changed;

        /// <summary>
        /// Key, title and description per card; the order matters because a body editor takes the
        /// first four.
        /// </summary>
        public static readonly (string K, string T, string D)[] All = new (string, string, string)[]
        {
            ("heat_none", "Insulated", "no heat passes through this face"),
            ("heat_room", "Still room air", "natural convection + radiation; Calsavel works out h"),
            ("breeze", "Breeze or fan", "air moving past it: h 10–100 W/m²·K"),
            ("liquid", "Liquid cooled", "a cold plate, a water jacket: h 500–5 000"),
            ("heat_temp", "Held at a temperature", "a thermostat, a hot-water pipe, ice"),
            ("heat_power", "Heats with power", "a heater pad, a chip on it: W or W/m²"),
        };

        /// <summary>
        /// Holds only the cards actually built, so a key missing from it (e.g. heat_temp in a body
        /// editor) makes Select fall back to heat_none.
        /// </summary>
        private readonly Dictionary<string, RadioButton> radios = new Dictionary<string, RadioButton>();
        private readonly Dictionary<string, Panel> cards = new Dictionary<string, Panel>();
        /// <summary>
        /// Source of the default ε; null until EmisFrom runs after a Load, and while null
        /// EmisFollow does nothing and Read always checks the typed box.
        /// </summary>
        private string? eFrom;
        private string? eMetal;
        /// <summary>
        /// The default ε from that source, shown in the hint and written to the box whenever the
        /// user has not typed their own.
        /// </summary>
        private double eDefault;
        private readonly FlowLayoutPanel grid = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0),
            MaximumSize = new Size(Ui.Px(600), 0),
        };
        private readonly TextBox hBox = new TextBox { Width = Ui.Px(60) };
        private readonly TextBox vBox = new TextBox { Width = Ui.Px(60) };
        private readonly TextBox taBox = new TextBox { Width = Ui.Px(50) };
        private readonly TextBox eBox = new TextBox { Width = Ui.Px(44) };
        private readonly Label hU = G(""), vL = L(""), vU = G(""), taU = G(""), eU = G(EmisHint);
        private readonly Label note = new Label
        {
            AutoSize = true,
            ForeColor = Color.FromArgb(85, 95, 107),
            UseMnemonic = false,
            MaximumSize = new Size(Ui.Px(560), 0),
            Padding = new Padding(0, Ui.Px(2), 0, Ui.Px(2)),
        };
        /// <summary>
        /// Checked wM2 means the power is per square metre and Read returns heat_flux; wAll means
        /// total watts and heat_power.
        /// </summary>
        private readonly RadioButton wAll = new RadioButton { Text = "W in all", AutoSize = true, Checked = true };
        private readonly RadioButton wM2 = new RadioButton { Text = "W/m²", AutoSize = true };
        private readonly FlowLayoutPanel rowH = Row(), rowV = Row(), rowTa = Row(), rowE = Row();
        private const string EmisHint = "(0.9 any paint, plastic, anodised · 0.05-0.2 bare metal)";
        /// <summary>
        /// True when the ε box holds the user's own number rather than the followed default.
        /// </summary>
        private bool eTyped;
        /// <summary>
        /// Room air temperature in °C, shown as what an empty surroundings box stands for.
        /// </summary>
        private double roomC = 20;
        private string sel = "heat_none";

        public HeatCards(bool bodyDefault)
        {
            this.bodyDefault = bodyDefault;
            AutoSize = true;
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            Margin = new Padding(0);

            // A body editor gets Insulated, Still room air, Breeze or fan and Liquid cooled only.
            foreach (var c in bodyDefault ? All.Take(4) : All)
            {
                var k = c.K;
                var card = new Panel
                {
                    Width = Ui.Px(188), Height = Ui.Px(52), Margin = new Padding(0, 0, Ui.Px(6), Ui.Px(6)),
                    BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand,
                };
                // AutoCheck is off so a click never checks the radio by itself; Select sets
                // Checked on every radio, keeping exactly one marked.
                var rb = new RadioButton
                {
                    Text = c.T, AutoSize = true, Location = new Point(Ui.Px(4), Ui.Px(3)),
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    AutoCheck = false,
                };
                var sub = new Label
                {
                    Text = c.D, Location = new Point(Ui.Px(20), Ui.Px(23)),
                    Size = new Size(Ui.Px(164), Ui.Px(28)), ForeColor = Color.DimGray,
                    Font = new Font("Segoe UI", 8f), UseMnemonic = false,
                };
                card.Controls.Add(rb); card.Controls.Add(sub);
                // The card, its title and its description all pick the card; clicking the one
                // already picked does nothing, so a typed h is not reset to its preset.
                card.Click += (s, e) => { if (sel != k) Select(k, true); };
                rb.Click += (s, e) => { if (sel != k) Select(k, true); };
                sub.Click += (s, e) => { if (sel != k) Select(k, true); };
                radios[k] = rb; cards[k] = card;
                grid.Controls.Add(card);
            }
            Controls.Add(grid);

            rowH.Controls.AddRange(new Control[] { L("h"), hBox, hU });
            rowV.Controls.AddRange(new Control[] { vL, vBox, vU, wAll, wM2 });
            rowTa.Controls.AddRange(new Control[] { L("Surroundings at"), taBox, taU });
            rowE.Controls.AddRange(new Control[] { L("Emissivity ε"), eBox, eU });
            foreach (var r in new[] { rowH, rowV, rowTa, rowE }) Controls.Add(r);
            Controls.Add(note);

            // Any edit refreshes the note, whose h text depends on hBox, and tells the owner.
            foreach (var t in new TextBox[] { hBox, vBox, taBox, eBox })
                t.TextChanged += (s, e) => { if (!loading) { Note(); Changed?.Invoke(); } };
            // Once a source is known, emptying the box returns ε to following the default and
            // typing anything makes it the user's own.
            eBox.TextChanged += (s, e) =>
            {
                if (loading || eFrom == null) return;
                eTyped = eBox.Text.Trim().Length > 0;
                EmisNote();
            };
            // Each toggle clears the other and re-syncs, so the note switches between W and W/m²
            // wording.
            wAll.CheckedChanged += (s, e) => { if (wAll.Checked) wM2.Checked = false; Sync(); if (!loading) Changed?.Invoke(); };
            wM2.CheckedChanged += (s, e) => { if (wM2.Checked) wAll.Checked = false; Sync(); if (!loading) Changed?.Invoke(); };
        }

        private string Key => sel;
        private static readonly Color EmisOrange = Color.FromArgb(179, 89, 0);

        /// <summary>
        /// Where ε comes from, and the field's own number if one was typed
        /// (own 0 = follow the default).
        /// </summary>
        public void EmisFrom(double value, string? from, string? metal, double own)
        {
            // own 0 means no own number: e.g. own 0 with value 0.1 shows 0.1 and follows later
            // defaults, while own 0.9 shows 0.9 and stays.
            eTyped = own > 0;
            eFrom = from; eMetal = metal; eDefault = value;
            // The earlier flag is restored rather than cleared, so a call made during Load does
            // not end Load's suppression early.
            var was = loading;
            loading = true;
            try { eBox.Text = Fmt.Sig4(eTyped ? own : value); }
            finally { loading = was; }
            EmisNote();
        }

        /// <summary>The default ε and its source changed: an untyped box follows them.</summary>
        public void EmisFollow(double value, string? from, string? metal)
        {
            // Nothing to follow until EmisFrom has named a source.
            if (eFrom == null) return;
            eFrom = from; eMetal = metal; eDefault = value;
            // A user's own number is kept; only the hint is refreshed.
            if (!eTyped) { var was = loading; loading = true; try { eBox.Text = Fmt.Sig4(value); } finally { loading = was; } }
            EmisNote();
        }

        private void EmisNote()
        {
            var t = EmisHint;
            var c = Color.DimGray;
            if (eFrom != null)
            {
                t = eTyped
                    ? "your value (empty = " + Fmt.Sig4(eDefault) + ", from " + eFrom + ")"
                    : "from " + eFrom + " · type your own for paint or anodising";
                // Warns in orange when a low metal default (0.3 or less) is overridden by a
                // paint-like value of 0.85 or more, e.g. default 0.1 and typed 0.9.
                if (eTyped && eMetal != null && eDefault <= 0.3 && Num(eBox.Text, out double typed) && typed >= 0.85)
                {
                    t = Fmt.Sig4(typed) + " is paint or anodising; bare " + eMetal + " is about " + Fmt.Sig4(eDefault) + " (empty = that)";
                    c = EmisOrange;
                }
            }
            eU.Text = t;
            eU.ForeColor = c;
        }

        private void Select(string k, bool user)
        {
            // Unknown or unbuilt keys fall back to Insulated.
            if (!radios.ContainsKey(k)) k = "heat_none";
            sel = k;
            foreach (var kv in radios)
            {
                kv.Value.Checked = kv.Key == k;
                cards[kv.Key].BackColor = kv.Key == k ? Color.FromArgb(230, 240, 251) : SystemColors.Window;
            }
            // Only a user pick writes the preset h (25 for breeze, 2000 for liquid); Load passes
            // user false so its stored h survives.
            if (user && (k == "breeze" || k == "liquid")) hBox.Text = PresetH(k).ToString(CultureInfo.InvariantCulture);
            Sync();
            if (user && !loading) Changed?.Invoke();
        }

        private void Sync()
        {
            var k = Key;
            // Decides which input rows the picked kind needs.
            bool conv = k == "breeze" || k == "liquid", temp = k == "heat_temp", pow = k == "heat_power",
                room = k == "heat_room";
            rowH.Visible = conv; hU.Text = "W/m²·K · " + (k == "liquid" ? "a cold plate or water jacket 500-5 000" : "a light breeze 10-25, a fan 25-100");
            rowV.Visible = temp || pow; wAll.Visible = wM2.Visible = pow;
            vL.Text = temp ? "Held at" : "Power"; vU.Text = temp ? Units.Unit(Q.Temperature, us) : "";
            rowTa.Visible = conv || room;
            taU.Text = Units.Unit(Q.Temperature, us) + " (empty = the room air, " + Units.Show(Q.Temperature, roomC, us) + "; set in 3 Fluid & flow)";
            // ε shows for convective and room cards, and for any card of a single-face editor
            // while radiation is on.
            rowE.Visible = conv || room || (radOn && !bodyDefault);
            Note();
        }

        private void Note()
        {
            // Rewrites the room card's description, its second control, to match RoomFixed.
            if (cards.TryGetValue("heat_room", out var rm) && rm.Controls.Count > 1)
                rm.Controls[1].Text = bodyDefault || !RoomFixed ? "natural convection + radiation; Calsavel works out h"
                    : "natural convection at a fixed " + RoomH.ToString("0") + " W/m²·K + radiation";
            var t = "";
            switch (Key)
            {
                case "heat_none":
                    t = bodyDefault ? "No heat passes through these faces."
                        : "No heat passes through this face" + (radOn ? " (it still takes part in radiation)." : ".");
                    break;
                case "heat_room":
                    t = bodyDefault ? "The room's still air takes the heat from these faces by natural convection (Calsavel works h out from each face's size, which way it faces and how warm it gets: typically 3-10 W/m²·K) and they radiate to the room."
                        : RoomFixed ? "The room's still air takes the heat at a fixed h of " + RoomH.ToString("0") + " W/m²·K (natural convection on a wall a few kelvin warmer than the room; we do not work it out for this face) and the face radiates to the room. If you know a better h, choose Breeze or fan and type it."
                        : "The room's still air takes the heat by natural convection (Calsavel works h out from the face's size, which way it faces and how warm it gets: typically 3-10 W/m²·K) and the face radiates to the room.";
                    break;
                case "breeze":
                case "liquid":
                    // For example, h typed as 25 gives "Every square metre gives 25 W per
                    // kelvin…"; an empty, unparsable or non-positive h asks for one instead.
                    t = Num(hBox.Text, out double h) && h > 0 ? "Every square metre gives " + Fmt.SigN(h, 3) + " W per kelvin it is warmer than its surroundings, plus radiation." : "Give h: the watts per m² and kelvin the moving fluid outside takes.";
                    break;
                case "heat_temp": t = "The face is held at this temperature; the heat it takes or gives is the result."; break;
                case "heat_power": t = (wM2.Checked ? "Watts per square metre over the face" : "This many watts in all through the face") + "; its temperature is the result."; break;
            }
            note.Text = t;
        }

        /// <summary>
        /// Parses with the invariant culture, so the decimal mark is a point, after passing the
        /// text through Fmt.Typed.
        /// </summary>
        private static bool Num(string t, out double v) => double.TryParse(Fmt.Typed(t), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        /// <summary>Show a body's heat faces (kind: heat_none, heat_room, heat_h, heat_temp, heat_power, or heat_flux). Full load, no events.</summary>
        public void Load(string kind, double value, string? preset, double? taC, double emis, double roomC, bool radiationOn, bool usUnits)
        {
            loading = true;
            try
            {
                us = usUnits; radOn = radiationOn; this.roomC = roomC;
                // Maps stored kinds to cards: heat_h with preset liquid goes to Liquid cooled, any
                // other heat_h to Breeze, heat_flux to the power card, and null, "" or "none" to
                // Insulated.
                var c = kind == "heat_h" ? (preset == "liquid" ? "liquid" : "breeze")
                      : kind == "heat_flux" ? "heat_power"
                      : kind is null or "" or "none" ? "heat_none" : kind;
                wM2.Checked = kind == "heat_flux"; wAll.Checked = !wM2.Checked;
                // A stored positive h is kept; otherwise the box gets the picked card's preset
                // (2000 for liquid, 25 for anything else).
                hBox.Text = kind == "heat_h" && value > 0 ? Fmt.Sig4(value) : PresetH(c).ToString(CultureInfo.InvariantCulture);
                // A held temperature is shown in display units; a power is shown only if positive,
                // otherwise the box is left empty.
                vBox.Text = kind == "heat_temp" ? Units.Box(Q.Temperature, value, us)
                    : (kind == "heat_power" || kind == "heat_flux") && value > 0 ? Fmt.Sig4(value) : "";
                taBox.Text = taC == null ? "" : Units.Box(Q.Temperature, taC.Value, us);
                // A missing or non-positive ε shows as 0.9.
                eBox.Text = Fmt.Sig4(emis > 0 ? emis : 0.9);
                // Clears the source so that ε is checked as typed until EmisFrom is called again.
                eFrom = null; eMetal = null;
                eTyped = false;
                EmisNote();
                Select(c, false);
            }
            finally { loading = false; }
        }

        /// <summary>
        /// Read the picked option: (kind, value, preset) in solver units, or the
        /// error to show. The heat options only.
        /// </summary>
        public string? Read(out string kind, out double value, out string? preset, out double? taC, out double emis)
        {
            // Every out is set first, so each early error return leaves defined values.
            kind = "heat_none"; value = 0; preset = null; taC = null; emis = 0;
            var k = Key;
            // Only a visible ε is checked; it must be above 0 and at most 1, so 0 and 1.2 are
            // refused while 1 passes.
            if (rowE.Visible)
            {
                // An ε that follows its source and was not typed is not checked here.
                if ((eFrom == null || eTyped) && (!Num(eBox.Text, out emis) || emis <= 0 || emis > 1)) return "Emissivity ε: a number from 0.01 to 1.";
            }
            // An empty surroundings box leaves taC null, meaning the room air; a typed one is
            // converted from display units by Units.In.
            if (rowTa.Visible && taBox.Text.Trim().Length > 0)
            {
                if (!Num(taBox.Text, out double tf)) return "Surroundings: a temperature (or leave it empty for the room air).";
                taC = Units.In(Q.Temperature, tf, us);
            }
            switch (k)
            {
                case "heat_room":
                    kind = "heat_room"; break;
                case "breeze":
                case "liquid":
                    // h must satisfy 0 < h ≤ 100 000; the card key is returned as the preset.
                    if (!Num(hBox.Text, out value) || value <= 0 || value > 100000) return "h: a number above 0 (W/m²·K; a breeze 10-25, a fan 25-100, liquid 500-5 000).";
                    kind = "heat_h"; preset = k; break;
                case "heat_temp":
                    if (!Num(vBox.Text, out double tv)) return "Held at: type a temperature.";
                    // Converted before the range check, so the -100 to 1500 limit holds in solver
                    // units whatever the display units.
                    value = Units.In(Q.Temperature, tv, us);
                    if (value < -100 || value > 1500) return "Held at: between " + Units.Show(Q.Temperature, -100, us) + " and " + Units.Show(Q.Temperature, 1500, us) + ".";
                    kind = "heat_temp"; break;
                case "heat_power":
                    // The power goes through as typed, with no unit conversion; the toggle alone
                    // decides between heat_flux and heat_power.
                    if (!Num(vBox.Text, out value) || value <= 0) return wM2.Checked ? "Power: more than 0 W/m²." : "Power: more than 0 W (a face that takes heat away: hold it at a temperature, or give it to the room).";
                    kind = wM2.Checked ? "heat_flux" : "heat_power"; break;
            }
            // null means success; Insulated returns heat_none with value 0.
            return null;
        }

        /// <summary>The picked card's title for the section line (which needs no box open for it).</summary>
        public string SelectedTitle => All.FirstOrDefault(c => c.K == Key).T ?? "Insulated";

        /// <summary>Test handle: pick a card as the user would, then type h and/or the value; nothing run.</summary>
        public void PickForTest(string key, string? h = null, string? v = null)
        {
            // Select with user true writes the preset h and raises Changed before the test types
            // its own text.
            Select(key, true);
            if (h != null) hBox.Text = h;
            if (v != null) vBox.Text = v;
        }
        /// <summary>Test handle: press the "W/m²" toggle.</summary>
        public void FluxForTest() => wM2.Checked = true;

        private static Label L(string t) => new Label { Text = t, AutoSize = true, Padding = new Padding(0, Ui.Px(5), Ui.Px(2), 0), UseMnemonic = false };
        private static Label G(string t) => new Label { Text = t, AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(Ui.Px(2), Ui.Px(5), 0, 0), UseMnemonic = false };
        private static FlowLayoutPanel Row() => new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, 0) };
        /// <summary>
        /// The h first offered for a card: 2000 W/m²·K for liquid, 25 for everything else.
        /// </summary>
        public static double PresetH(string p) => p == "liquid" ? 2000 : 25;

        /// <summary>A heat face's word, from its tag.</summary>
        public static string Title(Roles.Tag? t) => t == null ? "Insulated" : Title(t.Kind, t.Preset);

        /// <summary>A heat face's word, by kind and h-preset.</summary>
        public static string Title(string kind, string? preset) => kind switch
        {
            "heat_room" => "Still room air",
            "heat_h" => preset == "liquid" ? "Liquid cooled" : preset == "breeze" ? "Breeze or fan" : "Set h",
            "heat_temp" => "Held at a temperature",
            "heat_power" or "heat_flux" => "Heats with power",
            _ => "Insulated",
        };
    }
}
