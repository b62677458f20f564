using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// Drives sub-forms through the code paths a user's mouse and keyboard reach, and fails with a
/// description of the window when something a user would need is not on screen.
/// </summary>
public static class Drive
{
    public static readonly List<string> Steps = [];
    private static readonly Dictionary<string, HashSet<string>> seen = [];
    private static readonly Dictionary<string, HashSet<string>> touched = [];

    /// <summary>OnClick/link-click/OnShown are protected: the only honest remote control a test has.</summary>
    private static void Call(Control c, string method, params object[] args)
    {
        // The first overload wins if its name, parameter count and parameter types all fit the
        // arguments. A null argument fits any parameter type.
        var m = c.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length &&
                                 x.GetParameters().Select(p => p.ParameterType).Zip(args).All(t => t.Second == null || t.First.IsInstanceOfType(t.Second))) ??
            throw new DriveFailed($"{method} not found on {c.GetType().Name}");
        try
        {
            m.Invoke(c, args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            // Rethrowing the inner exception with its original stack trace lets a test see the
            // application's own exception instead of a TargetInvocationException wrapper.
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }

    private const System.Reflection.BindingFlags NP = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

    /// <summary>
    /// Reads the control's own Visible state bit instead of the Visible property, so a control
    /// counts as visible when it would be on screen even though its window never is.
    /// </summary>
    private static readonly MethodInfo getState = typeof(Control).GetMethod("GetState", NP);
    /// <summary>
    /// This is null when GetState is absent. OnScreen then falls back to the Visible property.
    /// </summary>
    private static readonly object visibleFlag =
        getState == null ? null : Enum.Parse(getState.GetParameters()[0].ParameterType, "Visible");
    /// <summary>Mono keeps the control's own Visible bit in this field.</summary>
    private static readonly FieldInfo monoVisible = typeof(Control).GetField("is_visible", NP);

    /// <summary>Fresh record of steps and reached controls.</summary>
    public static void Reset() { Steps.Clear(); seen.Clear(); touched.Clear(); }

    /// <summary>The title a window carries.</summary>
    public static string Title(System.Windows.Forms.Form f) => CadShape.Application.SoloText(f?.Text ?? "");

    private static string WindowOf(Control c) => Title(c.FindForm() ?? c as Form);

    /// <summary>
    /// What a user points at, the way a user names it: the control's own text, else its accessible
    /// name, else the caption beside it, else its control name.
    /// </summary>
    public static string NameOf(Control c)
    {
        var own = (c.Text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // For fields, the text is the value rather than a name, so a caption is used instead. An
        // example is TextBox "after Width".
        if (c is TextBox or ComboBox or NumericUpDown || own.Length == 0) own = c.AccessibleName ?? LabelBefore(c) ?? c.Name ?? "";
        // Text over 60 characters keeps its first 57 plus an ellipsis.
        if (own.Length > 60) own = own[..57] + "…";
        return $"{c.GetType().Name} \"{own}\"";
    }

    /// <summary>
    /// The caption a control names itself with: a label in an earlier column of its table row,
    /// else a label placed before it in its own container.
    /// </summary>
    private static string LabelBefore(Control c)
    {
        bool RowWithNotes(Control cell) =>
            cell.Parent.Controls.IndexOf(cell) == 0 &&
            cell.Parent.Controls.Cast<Control>().Skip(1).All(x => x is Label);
        if (c.Parent is not { } host) return null;
        var cell = c;
        while (cell.Parent is { } row && row is not TableLayoutPanel && (row.Controls.Count <= 3 || RowWithNotes(cell)) && row is not Form) cell = row;
        if (cell.Parent is TableLayoutPanel g)
        {
            var p = g.GetPositionFromControl(cell);
            // Columns are scanned leftwards in the same row, so the nearest captioned neighbour
            // wins. Inside a composite neighbour, blank labels and "ⓘ" labels are skipped.
            for (var col = p.Column - 1; col >= 0; col--)
                if (g.GetControlFromPosition(col, p.Row) is { } neighbour &&
                    ((neighbour is Label l ? l : All(neighbour).OfType<Label>().FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Text) && x.Text != "ⓘ")) is { } t) &&
                    !string.IsNullOrWhiteSpace(t.Text))
                    return "after " + t.Text.Trim();
        }
        // The fallback is the nearest earlier label in the direct container's child order.
        for (var i = host.Controls.IndexOf(c) - 1; i >= 0; i--)
            if (host.Controls[i] is Label t && !string.IsNullOrWhiteSpace(t.Text)) return "after " + t.Text.Trim();
        return null;
    }

    /// <summary>
    /// Builds and "shows" a sub-form without putting it on the user's screen: the handle is
    /// created under <see cref="NoScreenGuard"/>, the form is marked visible and Load runs.
    /// </summary>
    public static void Open(Form f)
    {
        NoScreenGuard.Require();
        // CreateControl(bool) is internal to .NET; Mono has none, and there reading Handle creates the
        // window without showing it.
        var createControl = typeof(Control).GetMethod("CreateControl", NP, null, [typeof(bool)], null);
        NoScreenGuard.Build(f, () => { if (createControl != null) createControl.Invoke(f, [true]); else _ = f.Handle; });
        // Setting the Visible state bit directly marks the form visible without calling Show, so
        // no window appears. OnScreen stops below the form and never reads this bit itself.
        if (getState == null) monoVisible?.SetValue(f, true);
        else typeof(Control).GetMethod("SetState", NP, null, [getState.GetParameters()[0].ParameterType, typeof(bool)], null)?.Invoke(f, [visibleFlag, true]);
        Call(f, "OnLoad", EventArgs.Empty);
        Register(f);
        Pump();
        AfterOpen?.Invoke(f);
    }

    public static System.Action<System.Windows.Forms.Form> AfterOpen;

    public static void RaiseShown(Form f) { Call(f, "OnShown", EventArgs.Empty); Pump(); }

    public static void Register(Form f)
    {
        var title = Title(f);
        // Windows are keyed by title, so two windows with the same title share one record.
        // Controls with equal type and name also merge.
        if (!seen.TryGetValue(title, out var reached)) seen[title] = reached = [];
        // Only controls on screen at this moment are recorded. Controls shown later need another
        // Register.
        foreach (var c in All(f).Where(Interactive).Where(OnScreen)) reached.Add(NameOf(c));
    }

    private static bool Interactive(Control c) => c is ButtonBase or LinkLabel or TextBox or ComboBox or NumericUpDown or ListView or TrackBar;

    public static void Pump(int rounds = 3)
    {
        for (var i = 0; i < rounds; i++) System.Windows.Forms.Application.DoEvents();
        // Runs after the pumped messages, so anything they put on screen is caught.
        NoScreenGuard.Check();
    }

    /// <summary>A user could point at it and use it: this control and every ancestor up to its window are visible and enabled.</summary>
    public static bool OnScreen(Control c)
    {
        // The walk stops at the form because the form itself is never really shown.
        for (Control x = c; x != null && x is not Form; x = x.Parent)
            if (!(getState != null ? (bool)getState.Invoke(x, [visibleFlag]) : (bool?)monoVisible?.GetValue(x) ?? x.Visible) || !x.Enabled) return false;
        return true;
    }

    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls) { yield return c; foreach (var d in All(c)) yield return d; }
    }

    /// <summary>Every text a user could read on screen under root: labels, buttons, and the contents of fields, with line breaks read as spaces.</summary>
    public static IEnumerable<string> Texts(Control root)
    {
        return All(root).Where(c => OnScreen(c) && c is not Panel && !string.IsNullOrWhiteSpace(c.Text))
            .Select(c => c.Text.Replace("\r", " ").Replace("\n", " ").Trim());
    }

    /// <summary>
    /// Panels are listed only when they are empty and not flow panels. Containers show up through
    /// their children instead.
    /// </summary>
    public static string Dump(Control root) =>
        (root is Form fd ? $"[{Title(fd)}]\n" : "") +
        string.Join("\n", All(root)
            .Where(OnScreen).Where(c => c is not Panel || c is not FlowLayoutPanel && c.Controls.Count == 0)
            .Select(c => NameOf(c) + (c switch
            {
                ComboBox cb => $" = \"{cb.Text}\" [{string.Join(" | ", cb.Items.Cast<object>())}]",
                TextBoxBase t => $" = \"{t.Text}\"",
                CheckBox ck => ck.Checked ? " [x]" : " [ ]",
                RadioButton r => r.Checked ? " (o)" : " ( )",
                _ => "",
            })));

    // ---- finding what a user could use ----

    /// <summary>The control a sentence points at, or DriveFailed with what is actually there.</summary>
    public static T Find<T>(Control root, Func<T, bool> pick, string what) where T : Control
    {
        // The first match in depth-first order is returned.
        var hit = All(root).OfType<T>().Where(OnScreen).FirstOrDefault(pick);
        if (hit == null) throw new DriveFailed($"Not on screen in \"{Title(root as Form ?? root.FindForm())}\": {what}.\n{Dump(root)}");
        return hit;
    }

    /// <summary>The button with exactly this text under root, shown or not: a dialog a test hook answers is never shown.</summary>
    public static Button FindButton(Control root, string text) =>
        All(root).OfType<Button>().FirstOrDefault(b => b.Text == text)
        ?? throw new DriveFailed($"No button \"{text}\" in \"{Title(root as Form ?? root.FindForm())}\": {string.Join(" | ", All(root).OfType<Button>().Select(b => b.Text))}");

    /// <summary>The text box that is, or is first under, <paramref name="within"/>, in the window <paramref name="root"/>.</summary>
    public static TextBox FindTextBox(Control root, Control within) =>
        within as TextBox ?? All(within).OfType<TextBox>().FirstOrDefault()
        ?? throw new DriveFailed($"No text box in \"{Title(root as Form ?? root.FindForm())}\".");

    public static T FindText<T>(Control root, string contains) where T : Control =>
        Find<T>(root, c => (c.Text ?? "").Contains(contains, StringComparison.OrdinalIgnoreCase), $"{typeof(T).Name} \"{contains}\"");

    public static bool Has<T>(Control root, string contains) where T : Control =>
        All(root).OfType<T>().Where(OnScreen).Any(c => (c.Text ?? "").Contains(contains, StringComparison.OrdinalIgnoreCase));

    // ---- the user's hands ----

    /// <summary>Fails when a user could not reach the control, else records it as used and logs the step.</summary>
    private static void Touch(Control c, string what)
    {
        if (!OnScreen(c)) throw new DriveFailed($"{NameOf(c)} in \"{WindowOf(c)}\" is hidden or disabled: a user could not {what} it.");
        // Keyed by the same title as seen, so Untouched can subtract one from the other.
        var window = WindowOf(c);
        if (!touched.TryGetValue(window, out var used)) touched[window] = used = [];
        used.Add(NameOf(c));
        Steps.Add($"{window}: {what} {NameOf(c)}");
    }

    public static void Click(Control c)
    {
        Touch(c, "click");
        BeforeClick?.Invoke(c);
        // A LinkLabel with no links still gets event args, built around a new Link.
        if (c is LinkLabel l) Call(l, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(l.Links.Count > 0 ? l.Links[0] : new LinkLabel.Link(), MouseButtons.Left));
        else Call(c, "OnClick", EventArgs.Empty);
        Pump();
        AfterClick?.Invoke(c);
    }

    /// <summary>Lets a test see what a click is about to do and just did.</summary>
    public static Action<Control> BeforeClick;
    public static Action<Control> AfterClick;

    public static void Click<T>(Control root, string text) where T : Control => Click(FindText<T>(root, text));

    /// <summary>
    /// A click toggles the box, so clicking only when the state differs keeps Tick repeatable.
    /// </summary>
    public static void Tick(CheckBox c, bool on) { if (c.Checked != on) Click(c); }

    public static void Choose(RadioButton r) { if (!r.Checked) Click(r); }

    /// <summary>
    /// A typed value the way a user's typing reaches it: Enter, the new text, Leave, then
    /// validation, which fails the drive when it cancels.
    /// </summary>
    public static void Type(TextBox t, string text)
    {
        Touch(t, $"type \"{text}\" into");
        Call(t, "OnEnter", EventArgs.Empty);
        // Text is set in one assignment, so TextChanged fires once for the whole string rather
        // than once per key.
        t.Text = text;
        Call(t, "OnLeave", EventArgs.Empty);
        var cancel = new System.ComponentModel.CancelEventArgs();
        Call(t, "OnValidating", cancel);
        // OnValidated is never raised when validation cancels.
        if (cancel.Cancel) throw new DriveFailed($"{NameOf(t)} in \"{WindowOf(t)}\" refused \"{text}\" (its check cancelled the leave).");
        Call(t, "OnValidated", EventArgs.Empty);
        Pump();
    }

    /// <summary>A chosen value the way SelectedIndex= reaches SelectionChangeCommitted.</summary>
    public static void Pick(ComboBox cb, string contains)
    {
        var i = -1;
        for (var j = 0; j < cb.Items.Count; j++)
            if ((cb.GetItemText(cb.Items[j]) ?? "").Contains(contains, StringComparison.OrdinalIgnoreCase)) { i = j; break; }
        if (i < 0) throw new DriveFailed($"{NameOf(cb)} in \"{WindowOf(cb)}\" has no item \"{contains}\": [{string.Join(" | ", cb.Items.Cast<object>().Select(cb.GetItemText))}]");
        Touch(cb, $"choose \"{cb.GetItemText(cb.Items[i])}\" in");
        // Assigning only when the index differs avoids a second SelectedIndexChanged.
        // SelectionChangeCommitted is still raised either way.
        if (cb.SelectedIndex != i) cb.SelectedIndex = i;
        Call(cb, "OnSelectionChangeCommitted", EventArgs.Empty);
        Pump();
    }

    /// <summary>
    /// A TrackBar dragged one value at a time until the shown label reads the wanted text,
    /// re-read after each move.
    /// </summary>
    public static void Slide(TrackBar t, Func<string> label, string reads)
    {
        Touch(t, $"drag to \"{reads}\"");
        // The value steps by 1 from Minimum whatever SmallChange is, and the first value whose
        // label matches wins. The label is read after DoEvents so its handlers have updated it.
        for (int v = t.Minimum; v <= t.Maximum; v++)
        {
            t.Value = v;
            System.Windows.Forms.Application.DoEvents();
            if (string.Equals((label() ?? "").Trim(), reads, StringComparison.OrdinalIgnoreCase)) { Pump(); return; }
        }
        throw new DriveFailed($"{NameOf(t)} in \"{WindowOf(t)}\" never reads \"{reads}\" (last: \"{label()}\").");
    }

    /// <summary>NumericUpDown's Value setter is in reach already (it fires ValueChanged).</summary>
    public static void Value(NumericUpDown n, decimal v)
    {
        Touch(n, "set " + v.ToString(CultureInfo.InvariantCulture) + " in");
        // Values are clamped because the setter rejects values outside the range. With a range of
        // 0–100, asking for 250 sets 100, while the step log still says 250.
        n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, v));
        Pump();
    }

    // ---- reading back what was reached ----

    /// <summary>Every control the drive used, by window title, sorted.</summary>
    public static Dictionary<string, List<string>> Touched() =>
        touched.ToDictionary(kv => kv.Key, kv => kv.Value.OrderBy(x => x).ToList());

    /// <summary>Every control a user could reach on an opened window but the drive never used, by window title, sorted.</summary>
    public static Dictionary<string, List<string>> Untouched() =>
        seen.ToDictionary(kv => kv.Key, kv => kv.Value.Except(touched.TryGetValue(kv.Key, out var t) ? t : []).OrderBy(x => x).ToList());
}
