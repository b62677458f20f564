using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// The place this standalone keeps its own memory.
///
/// Everything this program remembers lives under <see cref="Home"/>. By default that is
/// <see cref="SoloInstall.Home"/>, or a folder under the local application data when that
/// is not set. While the <see cref="EnvVar"/> environment variable is set, its path is
/// used instead.
/// </summary>
public static class SoloPaths
{
    /// <summary>
    /// Names the folder this program keeps its memory in, overriding the default
    /// <see cref="SoloInstall.Home"/> folder.
    /// </summary>
    public const string EnvVar = "CALSAVEL_SOLO_HOME";

    public static string Home
    {
        get
        {
            // An environment variable that is set but blank counts as unset, as does a blank
            // install home. Home is worked out again on every read, so changing the variable
            // mid-run moves every path below.
            var home = Environment.GetEnvironmentVariable(EnvVar);
            if (string.IsNullOrWhiteSpace(home)) home = SoloInstall.Home;
            // GetFullPath resolves a relative override against the current directory, so all paths
            // come back absolute.
            return Path.GetFullPath(!string.IsNullOrWhiteSpace(home)
                ? home
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "Calsavel.Standalone"));
        }
    }

    public static string Under(params string[] parts) => Path.Combine(new[] { Home }.Concat2(parts));

    public static string Settings => Under("settings.json");
    public static string Jobs => Under("jobs");
    public static string Logs => Under("logs");
    public static string Log => Under("logs", "calsavel.log");
    public static string GeometryLog => Under("logs", "geometry.log");
    public static string Cache => Under("cache");
    public static string WebViewProfile => Under("webview");
    public static string BoundaryMemory => Under("boundary-memory");

    /// <summary>
    /// The folders the add-in keeps its own files in.
    /// </summary>
    public static string[] AddinFolders
    {
        get
        {
            return new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calsavel"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calsavel"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Calsavel"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                             "Dropbox", "Brain Vault", "Brain", "Projects", "Calsavel", "jobs"),
            };
        }
    }

    /// <summary>True when <paramref name="path"/> is one of those folders or anything under one.</summary>
    public static bool InAddinFolder(string path)
    {
        // Both sides get a trailing separator, so "C:\A\Calsavel2\x" does not count as under
        // "C:\A\Calsavel". Case is ignored.
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return AddinFolders.Any(f =>
            full.StartsWith(Path.GetFullPath(f).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    private static string[] Concat2(this string[] first, string[] second)
    {
        // Home comes first, then the parts in order. With no parts the result is Home itself.
        var all = new string[first.Length + second.Length];
        first.CopyTo(all, 0);
        second.CopyTo(all, first.Length);
        return all;
    }
}
