using System.Text.RegularExpressions;

namespace Calsavel;

// Whether the report's request asks for the view as it is on screen, when no view is saved for it.
public static class SoloScreenFigure
{
    static readonly Regex Words = new(@"\b(this|the current|the present|my|current) (3d )?view\b|\bon (the )?screen\b|\bscreen ?shot\b|\bas (it is|shown) now\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    public static bool Asked(string? brief) => !string.IsNullOrWhiteSpace(brief) && Words.IsMatch(brief);
}
