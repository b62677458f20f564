/*
 * Rewrites engine wording in a job's output files, using a table of old and new pairs that is
 * loaded once from an embedded JSON resource. InRun walks a job folder and hands each known file
 * to InFile, which chooses the method by file name and extension. JSON files have only a few
 * top-level string fields rewritten, while text, log and HTML files are rewritten byte by byte.
 * Errors are logged and swallowed, and a file is written back only when something changed.
 */
using System.Text.Json.Nodes;

namespace Calsavel;

public static class SoloEngineWords
{
    /// <summary>
    /// Files over 30,000,000 bytes are left alone.
    /// </summary>
    const int Largest = 30 * 1000 * 1000;
    /// <summary>
    /// The table loads on first use, so a missing resource throws there; InFile and InRun catch and
    /// log it.
    /// </summary>
    static readonly System.Lazy<List<(string Old, string New)>> rows = new(Load);
    /// <summary>
    /// Only these top-level keys are rewritten; nested values stay as they are.
    /// </summary>
    static readonly string[] Sentences = { "error", "why", "fix", "message", "note" };

    static List<(string Old, string New)> Load()
    {
        using var stream = typeof(SoloEngineWords).Assembly.GetManifestResourceStream("engine_words.json")
            ?? throw new System.InvalidOperationException("Calsavel's table of engine words is not in the program.");
        using var document = System.Text.Json.JsonDocument.Parse(stream);
        return document.RootElement.GetProperty("words").EnumerateArray()
            .Select(w => (w.GetProperty("old").GetString()!, w.GetProperty("new").GetString()!))
            .ToList();
    }

    public static string Say(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Pairs apply in table order, each to the previous result, so with (a→b) and then (b→c),
        // "a" ends up as "c".
        foreach (var (old, @new) in rows.Value) text = text.Replace(old, @new);
        return text;
    }

    public static string InFile(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length > Largest)
                return path;
            // quality.json is handled as text, so its whole content is rewritten and not just the
            // listed keys.
            if (string.Equals(System.IO.Path.GetFileName(path), "quality.json", System.StringComparison.OrdinalIgnoreCase))
            { InText(path); return path; }
            switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
            {
                case ".json": InJson(path); break;
                case ".html": case ".log": case ".txt": InText(path); break;
                default: break;
            }
        }
        catch (System.Exception error)
        {
            Log.Write("engine words: " + path + ": " + error.Message);
        }
        return path;
    }

    static void InJson(string path)
    {
        // A root that is not an object, such as an array, leaves the file untouched.
        if (System.Text.Json.Nodes.JsonNode.Parse(RunState.ReadShared(path)) is not JsonObject object_) return;
        bool changed = false;
        foreach (var key in Sentences)
        {
            if (object_[key] is not JsonValue value) continue;
            if (!value.TryGetValue<string>(out var sentence)) continue;
            var clean = Say(sentence);
            if (clean != null && clean != sentence)
            {
                object_[key] = clean;
                changed = true;
            }
        }
        // The whole object is written back indented, so the file's earlier layout is lost, even
        // for keys that did not change.
        if (changed) Disk.WriteAllText(path, object_.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false));
    }

    static void InText(string path)
    {
        static string Bytes(string s) => System.Text.Encoding.Latin1.GetString(System.Text.Encoding.UTF8.GetBytes(s));

        byte[] data;
        using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                   System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
        using (var memory = new System.IO.MemoryStream())
        {
            stream.CopyTo(memory);
            data = memory.ToArray();
        }
        // Latin-1 maps each byte to one char and back, so bytes that are not replaced are written
        // back unchanged.
        var text = System.Text.Encoding.Latin1.GetString(data);
        var before = text;
        foreach (var (old, @new) in rows.Value)
        {
            text = text.Replace(Bytes(old), Bytes(@new));
            // A word with an apostrophe is also replaced in its escaped form &#x27;.
            if (old.Contains('\''))
                text = text.Replace(Bytes(old.Replace("'", "&#x27;")), Bytes(@new.Replace("'", "&#x27;")));
        }
        if (text != before) Disk.WriteAllBytes(path, System.Text.Encoding.Latin1.GetBytes(text));
    }

    public static void InRun(string jobDir)
    {
        try
        {
            // job.json is rewritten even when there is no results folder.
            InFile(System.IO.Path.Combine(jobDir, "job.json"));
            var result = System.IO.Path.Combine(jobDir, "results");
            if (!System.IO.Directory.Exists(result)) return;
            foreach (var name in new[] { "progress.json", "quality.json", "run.log", "crash.log" })
                InFile(System.IO.Path.Combine(result, name));
            foreach (var html in System.IO.Directory.GetFiles(result, "*.html")) InFile(html);
        }
        catch (System.Exception error)
        {
            Log.Write("engine words: " + error.Message);
        }
    }
}
