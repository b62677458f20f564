using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Calsavel.CadShape;

namespace Calsavel
{
    /// <summary>The option that has Calsavel fill the inside of a part with the fluid.</summary>
    public static class SoloFillOption
    {
        /// <summary>
        /// UseMnemonic is off on every label here, so an '&amp;' in this text or in a body name
        /// shows as written rather than as an access-key underline.
        /// </summary>
        public const string Text = "Calsavel shall fill the inside of my part";
        public const string Tip = "For a pipe, fitting, valve or manifold: you click the face round each opening, " +
                                   "Calsavel closes the openings with caps and keeps the space inside as a new body " +
                                   "\"Fluid (inside)\". Your part is not changed.";

        public const string Again = "Pick the openings again ›";

        /// <summary>The words for Calsavel's own air box.</summary>
        public const string AirBoxWords = "Calsavel's own air box";

        /// <summary>
        /// For example, Next("OK") gives "OK opens the next step: click the flat face round each
        /// opening."
        /// </summary>
        public static string Next(string okText) => okText + " opens the next step: click the flat face round each opening.";
        public static string Filled(SurfaceBody b) => "The fluid is \"" + b.Name + "\", from the openings you clicked.";

        /// <summary>Whether the body is a filling made from the openings you clicked.</summary>
        public static bool Is(SurfaceBody b)
        {
            // A filling is recognised only by the "fill" marker in the body's info. A missing
            // body, missing info, or any exception while reading it counts as not a filling.
            try { return b?.Info?.Derived == "fill"; }
            catch { return false; }
        }

        /// <summary>Ours: a filling already made, or the air box.</summary>
        public static bool Built(SurfaceBody b) => AirBox.IsOurs(b) || Is(b);

        /// <summary>The bodies you pick the openings on: every body but ours.</summary>
        public static List<SurfaceBody> Pickable(List<SurfaceBody> bodies) =>
            bodies.Where(b => !Built(b)).ToList();

        /// <summary>Is there a fluid behind this pick: two or more bodies, a hollow air body, or a body
        /// named as the fluid.</summary>
        public static bool HasOwnFluid(List<SurfaceBody> pick, SurfaceBody hollowAir) =>
            pick.Count >= 2 || hollowAir != null || GeometryDialog.NamedFluid(pick) != null;

        /// <summary>The row for the fill option: the radio button, and below it a word on the filling
        /// or on the next step, then "Pick the openings again ›", shown once there is a filling.</summary>
        public static Control Row(string okText, SurfaceBody fill, out RadioButton r, out LinkLabel again, out Label line)
        {
            var outer = new FlowLayoutPanel
            {
                AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Margin = new Padding(0), AccessibleName = ""
            };
            r = new RadioButton { Text = Text, AutoSize = true, UseMnemonic = false };
            new SoloToolTip().SetToolTip(r, Tip);

            var sub = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false,
                Margin = new Padding(Ui.Px(18), 0, 0, Ui.Px(2)), AccessibleName = ""
            };
            // The text depends only on whether a filling exists. With none, it describes the next
            // step, and the re-pick link stays hidden.
            line = new Label
            {
                Text = fill == null ? Next(okText) : Filled(fill),
                AutoSize = true, ForeColor = Ui.Note, UseMnemonic = false,
                Margin = new Padding(0)
            };
            again = new LinkLabel
            {
                Text = Again, AutoSize = true, UseMnemonic = false,
                Margin = new Padding(Ui.Px(6), 0, 0, 0),
                Visible = fill != null
            };
            new SoloToolTip().SetToolTip(again, Tip);

            // The label goes in before the link, so the link follows the text in the left-to-right
            // sub-row.
            sub.Controls.Add(line);
            sub.Controls.Add(again);
            outer.Controls.Add(r);
            outer.Controls.Add(sub);
            return outer;
        }
    }
}
