/*
 * Helpers for the post-processing window. They turn readout keys into labels and unit-formatted
 * values, read optional numbers and strings from JSON, and build and size WinForms controls. The
 * file also holds plain data classes for saved measures, saved views and collapsible sections.
 * KeyLabel and ValueText share one key scheme: the fixed keys "dp", "flow", "drag" and "tmax", or
 * otherwise a colon-separated key whose suffix picks the kind. FitWidths walks nested panels so
 * that labels wrap within a given width.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    /// <summary>
    /// Bundles the display settings that ValueText and FlowCell read; both take it with "in", so it
    /// is passed by read-only reference.
    /// </summary>
    private struct Readout
    {
        public bool Liquid;
        public bool UnitSys;
        public double FlowFactor;
        public string FlowUnit;
    }

    internal static double[] PointXyz(dynamic v)
    {
        return new double[] { (double)v.X, (double)v.Y, (double)v.Z };
    }

    internal static string KeyLabel(string k)
    {
        switch (k)
        {
            case "dp": return "Δp";
            case "flow": return "Flow";
            case "drag": return "Drag";
            case "tmax": return "Hottest";
        }
        // Takes the second colon-separated part, so "inlet:flow" gives "inlet flow"; a key with no
        // colon throws IndexOutOfRangeException, and any unmatched suffix is labelled " heat".
        string name = k.Split(':')[1];
        string suffix;
        if (k.EndsWith(":flow")) suffix = " flow";
        else if (k.EndsWith(":force")) suffix = " force";
        else if (k.EndsWith(":pt")) suffix = " pt";
        else if (k.EndsWith(":T")) suffix = " T";
        else suffix = " heat";
        return name + suffix;
    }

    private string FlowCell(double ls, in Readout a)
    {
        // The value is divided by 1000 first; when Liquid is false it goes to FlowText, otherwise
        // it is scaled, so 2500 with FlowFactor 60 shows Sig4(150) followed by FlowUnit.
        if (!a.Liquid)
            return FlowText(ls / 1000d, a.UnitSys);
        return Fmt.Sig4(ls / 1000d * a.FlowFactor) + " " + a.FlowUnit;
    }

    private string ValueText(string k, double v, in Readout a)
    {
        switch (k)
        {
            case "dp": return Units.ShowDp(v, a.UnitSys, a.Liquid);
            case "drag": return Units.Show(Q.Force, v, a.UnitSys);
            case "tmax": return Units.Show(Q.Temperature, v, a.UnitSys);
            case "flow": return FlowCell(v, a);
        }
        // The suffix checks mirror KeyLabel so a key's label and value agree; a key matching none
        // is shown in watts.
        if (k.EndsWith(":flow")) return FlowCell(v, a);
        if (k.EndsWith(":force")) return Units.Show(Q.Force, v, a.UnitSys);
        if (k.EndsWith(":pt")) return Units.ShowDp(v, a.UnitSys, a.Liquid);
        if (k.EndsWith(":T")) return Units.Show(Q.Temperature, v, a.UnitSys);
        return Fmt.Sig4(v) + " W";
    }

    internal static IEnumerable<string> TextsOf(Control c)
    {
        // Panels yield no text of their own but their children are still visited, depth-first with
        // each parent before its children.
        if (!string.IsNullOrWhiteSpace(c.Text) && c is not Panel)
            yield return c.Text;
        foreach (Control child in c.Controls)
        {
            foreach (string text in TextsOf(child))
                yield return text;
        }
    }

    internal static System.Windows.Forms.Label FieldLabel(string text)
    {
        return new System.Windows.Forms.Label
        {
            Text = text,
            AutoSize = false,
            Width = Ui.Px(88),
            Height = Ui.Px(24),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Card.Grey,
            Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2))
        };
    }

    internal static double? Num(JsonElement e, string k)
    {
        // Returns null when e is not an object, the property is missing, or it is not a JSON
        // number.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out JsonElement p) || p.ValueKind != JsonValueKind.Number)
            return null;
        return p.GetDouble();
    }

    internal static double? NumProp(JsonElement e, string k)
    {
        // Same checks and result as Num.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out JsonElement p) || p.ValueKind != JsonValueKind.Number)
            return null;
        return p.GetDouble();
    }

    internal static string Str(JsonElement e, string k)
    {
        // Also returns null when the property holds JSON null or any non-string value.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out JsonElement p) || p.ValueKind != JsonValueKind.String)
            return null;
        return p.GetString();
    }

    internal static Control ButtonRow(string head, params Button[] bs)
    {
        // The heading keeps a minimum scaled width of 130 so the buttons of stacked rows start in
        // line.
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, Ui.Px(6), 0, 0) };
        row.Controls.Add(new System.Windows.Forms.Label
        {
            Text = head,
            AutoSize = true,
            Width = Ui.Px(130),
            MinimumSize = new Size(Ui.Px(130), 0),
            Padding = new Padding(0, Ui.Px(6), 0, 0),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        });
        row.Controls.AddRange(bs);
        return row;
    }

    internal static void FitWidths(Control parent, int w)
    {
        foreach (Control child in parent.Controls)
        {
            // Available width minus the child's margins, never below scaled 120; a MaximumSize
            // height of 0 leaves height unlimited.
            int width = Math.Max(Ui.Px(120), w - child.Margin.Horizontal);
            if (child is System.Windows.Forms.Label label)
            {
                // Assigning only when the width differs leaves already-fitted labels untouched.
                if (label.MaximumSize.Width != width)
                    label.MaximumSize = new Size(width, 0);
            }
            else if (child is FlowLayoutPanel flow)
            {
                if (flow.MaximumSize.Width != width)
                    flow.MaximumSize = new Size(width, 0);
                // Recurses with the panel's padding removed, so nested children fit inside it.
                FitWidths(flow, width - flow.Padding.Horizontal);
            }
            else if (child is TableLayoutPanel table && table.AutoSize)
            {
                // Only auto-sized tables are recursed into; fixed-size tables keep their layout.
                FitWidths(table, width - table.Padding.Horizontal);
            }
            else if (child is ListView list && list.Width != width)
            {
                list.Width = width;
                // For two-column lists the second column is scaled 110 and the first takes the
                // rest less 140, at least 120.
                if (list.Columns.Count == 2)
                {
                    list.Columns[1].Width = Ui.Px(110);
                    list.Columns[0].Width = Math.Max(Ui.Px(120), width - Ui.Px(140));
                }
            }
        }
    }

    private Button ToolButton(string text, string name, Action a)
    {
        var button = new Button
        {
            Text = text,
            Dock = DockStyle.Right,
            Width = Ui.Px(RowAt100),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(58, 72, 88),
            Font = new Font("Segoe MDL2 Assets", 9f),
            Margin = new Padding(0),
            Padding = new Padding(0),
            AccessibleName = name,
            TabStop = true,
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(231, 238, 246);
        // Clicks run the action through Guard; the tooltip repeats the accessible name.
        button.Click += (s, e) => Guard(a);
        tip.SetToolTip(button, name);
        return button;
    }

    private void AddCutClicked(object s, EventArgs e)
    {
        // Passes -1 and "addCut" to ShownAct inside Guard.
        Guard(() => ShownAct(-1, "addCut"));
    }

    private bool ButtonShown(Button b)
    {
        // Every button other than mFaces counts as shown; mFaces only when AroundPart is true.
        return b != mFaces || AroundPart;
    }

    internal static string SafeFileName(string s)
    {
        // Drops every character invalid in a file name and then trims, so the result may be empty.
        return string.Concat(s.Where(c => !Path.GetInvalidFileNameChars().Contains(c))).Trim();
    }

    internal static string PlaneLabel(CadShape.WorkPlane w, string where)
    {
        // E.g. "Top" with where "Base", not a coordinate-system element and not visible, gives
        // "Top · Base (hidden)"; an origin element shows " (origin)" whatever its visibility.
        return w.Name
            + (string.IsNullOrEmpty(where) ? "" : " · " + where)
            + (w.IsCoordinateSystemElement ? " (origin)" : w.Visible ? "" : " (hidden)");
    }

    private Task LeaveMode()
    {
        // Leaves the mode by calling ShowMeshMode(false) and returns its task.
        return ShowMeshMode(false);
    }

    /// <summary>
    /// Same casts as PointXyz: reads X, Y and Z from a dynamic object into a three-element array.
    /// </summary>
    internal static double[] DirXyz(dynamic v)
    {
        return new double[] { (double)v.X, (double)v.Y, (double)v.Z };
    }

    private sealed class AboutItem
    {
        public string Key;
        public string Text;

        /// <summary>
        /// Returning Text makes list controls display it.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// One measure definition with public get/set properties, the shape System.Text.Json
    /// serializes.
    /// </summary>
    public sealed class MeasureDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public List<string> Patches { get; set; }
        public double[] P0 { get; set; }
        public double[] N { get; set; }
        public double[] Cofr { get; set; }
        public string Pick { get; set; }
        public string Made { get; set; }
    }

    public sealed class MeasureStore
    {
        public string MomentAbout { get; set; }
        /// <summary>
        /// Items starts as an empty list so callers can add without a null check.
        /// </summary>
        public List<MeasureDef> Items { get; set; } = new List<MeasureDef>();
    }

    /// <summary>
    /// Pairs a section's header button with its body, title and open state.
    /// </summary>
    private sealed class Sec
    {
        public Button Row;
        public Control Body;
        public string Title;
        public bool Open;
    }

    /// <summary>
    /// One saved view entry with public get/set properties for serialization.
    /// </summary>
    public sealed class SavedView
    {
        public string Kind { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string View { get; set; }
        public bool Star { get; set; }
        public int Order { get; set; }
        public string Caption { get; set; }
        public string Saved { get; set; }
    }

    public sealed class ViewStore
    {
        public string Last { get; set; }
        /// <summary>
        /// Views starts empty, like MeasureStore.Items.
        /// </summary>
        public List<SavedView> Views { get; set; } = new List<SavedView>();
    }
}
