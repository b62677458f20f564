using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>Find-anything search: keyword scoring on command titles and keys.</summary>
public static class Finder
{
    static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    { "how","do","does","i","a","an","the","in","on","to","of","my","me","can","where","is","it","what","which",
      "place","put","add","set","make","get","want","model","part","into","for","with","calsavel","?","you",
      "your","we","there","this",
      "that","be","are" };

    /// <summary>
    /// Words longer than 3 letters lose a trailing "s", so "inlets" becomes "inlet" and "gas"
    /// stays. Distinct stops a repeated word from scoring twice.
    /// </summary>
    static IEnumerable<string> Words(string q) =>
        (q.ToLowerInvariant().Split(new[] { ' ', ',', '.', '?', '!', ':', ';', '/', '-' }, StringSplitOptions.RemoveEmptyEntries))
        .Where(w => !Stop.Contains(w)).Select(w => w.Length > 3 && w.EndsWith("s") ? w[..^1] : w).Distinct();

    public static List<Cmd> Search(string q, int max = 8)
    {
        var all = Commands();
        var ws = Words(q ?? "").ToList();
        // A question made only of stop words returns nothing rather than every command.
        if (ws.Count == 0) return new();
        // Equal scores keep the command list's order.
        return all.Select((c, i) =>
        {
            // The spaces on both ends let the first and last words match as word starts. Dropping
            // "&" keeps a word with "&" inside it matchable.
            var hay = " " + ((c.Title + " " + c.Keys).ToLowerInvariant().Replace("&", "")) + " ";
            int s = 0;
            var title = c.Title.ToLowerInvariant();
            foreach (var w in ws)
            {
                // A word found at the start of a word scores 3, and one found only inside a word
                // scores 1. A title hit adds 2, so "inlet" against the title "Inlet velocity"
                // scores 5.
                s += hay.Contains(" " + w) ? 3 : hay.Contains(w) ? 1 : 0;
                if (title.Contains(w)) s += 2;
            }
            return (c, s, i);
        })
        .Where(x => x.s > 0)
        .OrderByDescending(x => x.s).ThenBy(x => x.i)
        .Select(x => x.c).Take(max).ToList();
    }

    /// <summary>Honest one-liner for questions Calsavel can't do — only on a clear multiphase phrasing.</summary>
    static readonly string[] Multiphase = { "cavitat", "boil", "spray", "bubble", "condens", "evapor",
        "free surface", "free-surface", "slosh", "tank fill", "filling a tank", "draining", "vof", "open channel", "water level" };
    /// <summary>
    /// The phrases are matched as raw substrings, so "boiler" also triggers.
    /// </summary>
    public static string? Never(string q) =>
        Multiphase.Any((q ?? "").ToLowerInvariant().Contains)
            ? "Not in Calsavel: free surfaces (tank filling, sloshing), cavitation, boiling, sprays and bubbly flow need specialist CFD "
              + "(two-phase, bubble, droplet and phase-change models). Calsavel covers single-phase flow" + (Edition.Heat ? " and heat transfer" : "") + "."
            : null;

    public sealed record Cmd(string Title, string Where, string Keys, Action Run);

    /// <summary>The open window (for the find results to sit on top of). Null here.</summary>
    public static Form? Current => null;

    /// <summary>Settings, for "how do I change…". The app's own settings dialog.</summary>
    public static Action OpenSettings = () => SettingsDialog.Show(null);

    /// <summary>The short study text; null here.</summary>
    public static Func<string?> StudyText = () => null;

    public static Func<List<Cmd>> Commands = () => SoloFinder.Index();
    /// <summary>The unit system's name; "SI" here.</summary>
    public static Func<string> UnitsText = () => "SI";
}

/// <summary>One line of a check report.</summary>
public sealed record CheckItem(string Title, string Why, string Fix, bool Problem);

public sealed record CheckReport(bool Ready, List<CheckItem> Items, string Unit, Func<bool, bool> Highlight);
