using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Calsavel;

/// <summary>
/// A project: the folder <c>&lt;name&gt;.calsavel</c> holding <c>project.json</c>, beside the STEP
/// file or away from it (in the home's <c>projects</c> folder, when the STEP's folder cannot be
/// written).
/// </summary>
public sealed class ProjectFile
{
    public const string FileName = "project.json";
    /// <summary>The newest format this build reads.</summary>
    public const int Format = 1;

    public ProjectFile(JsonObject root) => Root = root;

    /// <summary>The whole record as it is written.</summary>
    public JsonObject Root { get; }
    public string? ProjectId => (string?)Root["project_id"];

    /// <summary>The project folder beside the STEP file: <c>pump.step</c> → <c>pump.calsavel</c>.</summary>
    public static string BesideFolder(string stepPath)
    {
        string full = Path.GetFullPath(stepPath);
        return Path.Combine(Path.GetDirectoryName(full) ?? "", Path.GetFileNameWithoutExtension(full) + ".calsavel");
    }

    /// <summary>The project folder in the home, for a STEP whose own folder cannot be written;
    /// the path's hash keeps two files of the same name apart.</summary>
    public static string ElsewhereFolder(string stepPath)
    {
        string full = Path.GetFullPath(stepPath);
        string hash;
        using (var sha = SHA256.Create())
            hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(full.ToLowerInvariant())).Take(4).Select(b => b.ToString("x2")));
        return SoloPaths.Under("projects", Path.GetFileNameWithoutExtension(full) + "-" + hash + ".calsavel");
    }

    /// <summary>The folder of the STEP's project, beside it or in the home; when both hold one,
    /// the one saved last. Null when there is none.</summary>
    public static string? Find(string stepPath) => Copies(stepPath).FirstOrDefault();

    /// <summary>When the STEP has two projects, the older one, which <see cref="Find"/> passes over.</summary>
    public static string? PassedOver(string stepPath) => Copies(stepPath).Skip(1).FirstOrDefault();

    private static List<string> Copies(string stepPath)
        => new[] { BesideFolder(stepPath), ElsewhereFolder(stepPath) }
            .Where(f => File.Exists(Path.Combine(f, FileName))).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(SavedUtc).ToList();

    /// <summary>The record's saved_utc, or the file's own time when it has none.</summary>
    private static DateTime SavedUtc(string folder)
    {
        string file = Path.Combine(folder, FileName);
        try
        {
            if (JsonNode.Parse(File.ReadAllText(file))?["saved_utc"] is JsonValue v && v.TryGetValue<string>(out var s)
                && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t))
                return t;
        }
        catch { }
        return File.GetLastWriteTimeUtc(file);
    }

    /// <summary>Reads the folder's project.json. A file that is not a project of a format this
    /// build reads is refused (<see cref="ProjectRefused"/>), and left as it is.</summary>
    public static ProjectFile Load(string folder)
    {
        string file = Path.Combine(folder, FileName);
        JsonNode? n;
        try { n = JsonNode.Parse(File.ReadAllText(file)); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException)
        { throw new ProjectRefused($"{file} is not a Calsavel project (it cannot be read: {ex.Message})."); }
        if (n is not JsonObject root) throw new ProjectRefused($"{file} is not a Calsavel project.");
        int format = root["format"] is JsonValue fv && fv.TryGetValue<int>(out var f) ? f : 0;
        if (format < 1) throw new ProjectRefused($"{file} is not a Calsavel project (it names no format).");
        if (format > Format) throw new ProjectRefused($"{file} was saved by a newer Calsavel (format {format}); this one reads format {Format}. Nothing was changed.");
        return new ProjectFile(root);
    }

    /// <summary>Writes project.json into <paramref name="folder"/>, made if need be; a whole new
    /// file replaces the old one, so a failed write leaves the last save intact.</summary>
    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, FileName), tmp = file + ".tmp";
        File.WriteAllText(tmp, Root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        if (File.Exists(file)) File.Delete(file);
        File.Move(tmp, file);
    }
}

/// <summary>A project.json that is not a project this build may open.</summary>
public sealed class ProjectRefused : Exception
{
    public ProjectRefused(string message) : base(message) { }
}

/// <summary>
/// The home's list of the projects that hold a set-up, by the STEP file's hash, so a file opened
/// without its project can be told where its set-up was left.
/// </summary>
public static class SavedProjects
{
    private static readonly object sync = new();
    private static string ListFile => SoloPaths.Under("projects", "saved.json");

    /// <summary>Whether the record holds a set-up: attributes (tags, studies …) or derived bodies.</summary>
    public static bool HasSetUp(JsonObject root)
        => (root["attributes"] as JsonArray)?.Count > 0 || (root["derived"] as JsonArray)?.Count > 0;

    /// <summary>Notes that <paramref name="folder"/> keeps a set-up of the STEP with this hash.</summary>
    public static void Record(string partId, string folder)
    {
        try
        {
            lock (sync)
            {
                var list = Read();
                string full = Path.GetFullPath(folder);
                var old = list.OfType<JsonObject>().Where(o => (string?)o["part_id"] == partId
                    && string.Equals((string?)o["folder"], full, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var o in old) list.Remove(o);
                list.Add(new JsonObject { ["part_id"] = partId, ["folder"] = full, ["saved_utc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) });
                Directory.CreateDirectory(Path.GetDirectoryName(ListFile)!);
                File.WriteAllText(ListFile, list.ToJsonString());
            }
        }
        catch (Exception ex) { Log.Write("saved projects: " + ex.Message); }
    }

    /// <summary>The last recorded folder that still holds a project with a set-up of the STEP
    /// with this hash; null when there is none.</summary>
    public static Task<string?> FolderWithSetUpAsync(string partId) => Task.Run(() =>
    {
        List<string> folders;
        lock (sync)
            folders = Read().OfType<JsonObject>().Where(o => (string?)o["part_id"] == partId)
                .Select(o => (string?)o["folder"]).Where(f => f != null).Select(f => f!).Reverse().ToList();
        foreach (var f in folders)
        {
            try
            {
                var pf = ProjectFile.Load(f);
                if ((string?)pf.Root["step"]?["sha256"] == partId && HasSetUp(pf.Root)) return f;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ProjectRefused) { }
        }
        return (string?)null;
    });

    private static JsonArray Read()
    {
        try { return File.Exists(ListFile) ? JsonNode.Parse(File.ReadAllText(ListFile)) as JsonArray ?? new JsonArray() : new JsonArray(); }
        catch { return new JsonArray(); }
    }
}
