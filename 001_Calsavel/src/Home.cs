namespace Calsavel;

internal static class Home
{
    static string? dir;

    /// <summary>Where the app's files live: next to the executable, or one folder up when the viewer folder is found there instead.</summary>
    public static string Dir
    {
        get
        {
            // Resolved once, then reused for the life of the process.
            if (dir != null) return dir;
            string d = Path.GetDirectoryName(typeof(Home).Assembly.Location) ?? "";
            try
            {
                string up = Path.GetDirectoryName(d) ?? "";
                // One folder up is used only when it has the viewer folder and the executable's
                // folder lacks one.
                if (!Directory.Exists(Path.Combine(d, "viewer")) && up != "" && Directory.Exists(Path.Combine(up, "viewer")))
                    d = up;
            }
            catch { }
            return dir = d;
        }
    }
}
