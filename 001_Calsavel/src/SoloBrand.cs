using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// What a window's title bar shows. A title that starts with the bare product name, with or without a
/// version, is shown as
///
///     Calsavel CFD: &lt;document&gt;
///     Calsavel CFD 4.2.0: &lt;document&gt;
///
/// and the bare frame name "Calsavel" is shown as the full product name.
/// </summary>
public static class SoloBrand
{
    public const string Name = "Calsavel CFD";
    public const string CopyPrefix = "Calsavel: ";
    public const string Prefix = Name + ": ";

    // A title that carries the bare product name, optionally followed by a version.
    private static readonly Regex Copied = new("^Calsavel(?<ver> \\d[^:]*)?: ", RegexOptions.CultureInvariant);

    // Forms already hooked, so TextChanged is not hooked twice when Apply is called again.
    private static readonly ConditionalWeakTable<Form, Form> Hooked = new();

    // The window icon, loaded once.
    private static Icon? icon;

    /// <summary>The add-in's name in its own words, for a window title or a reference dialog.</summary>
    public static string Title(string? title)
    {
        // A null title comes back null and an empty one empty.
        if (string.IsNullOrEmpty(title)) return title!;
        if (title == "Calsavel") return Name;
        var m = Copied.Match(title);
        // "Calsavel 4.2.0: Pipe" becomes "Calsavel CFD 4.2.0: Pipe" and "Calsavel: Pipe" becomes
        // "Calsavel CFD: Pipe". Neither result matches again, so a second call changes nothing.
        return m.Success ? Name + m.Groups["ver"].Value + ": " + title[m.Length..] : title;
    }

    /// <summary>The document name without either prefix — the old "Calsavel: " and the new one.</summary>
    public static string Bare(string? title)
    {
        // A versioned title matches neither prefix and comes back whole.
        if (string.IsNullOrEmpty(title)) return title ?? "";
        foreach (var p in new[] { Prefix, CopyPrefix })
            if (title.StartsWith(p, StringComparison.Ordinal)) return title[p.Length..];
        return title;
    }

    /// <summary>The window icon, loaded once and shared.</summary>
    public static Icon? Icon
    {
        get
        {
            // A failed load leaves icon null, so every later get tries again and logs again.
            if (icon != null) return icon;
            try
            {
                using var s = typeof(SoloBrand).Assembly.GetManifestResourceStream("calsavel-solo.ico");
                if (s == null) Log.Write("icon: the resource calsavel-solo.ico is missing");
                else icon = new Icon(s);
            }
            catch (Exception e) { Log.Write("icon: " + e.Message); }
            return icon;
        }
    }

    /// <summary>
    /// Gives a window the add-in's icon and display title. Reapplied on the Text's change so a later
    /// assignment does not undo it.
    /// </summary>
    public static void Apply(Form f)
    {
        if (f == null) return;
        // A failure here is logged and the title is still applied.
        try { if (Icon != null && f.Icon != Icon) f.Icon = Icon; }
        catch (Exception e) { Log.Write("icon: " + e.Message); }
        var t = Title(f.Text);
        if (t != f.Text) f.Text = t;
        // The weak table does not keep a closed form alive, and a form is hooked once however
        // often Apply runs.
        if (Hooked.TryGetValue(f, out _)) return;
        Hooked.Add(f, f);
        f.TextChanged += (_, _) =>
        {
            var now = Title(f.Text);
            // The assignment raises TextChanged again, but the second pass finds the title already
            // branded and stops.
            if (now != f.Text) f.Text = now;
        };
    }
}
