//
// Starter studies — the files next to Calsavel. Copied into the user's folder the first time, so
// nothing is edited inside the program folder.
//

using System.Text.Json.Nodes;

namespace Calsavel;

public static class SoloExamples
{
    /// <summary>Where ready-made studies sit when set, instead of the installed folder.</summary>
    public static string TestInstalled;

    /// <summary>Where the user's own copies go when set.</summary>
    public static string TestCopies;

    /// <summary>
    /// A non-null test path overrides the installed folder, and TestCopies overrides the user's
    /// folder the same way.
    /// </summary>
    public static string InstalledDir => TestInstalled ?? System.IO.Path.Combine(SoloInstall.AppDir, "examples");
    public static string CopiesDir => TestCopies ?? SoloPaths.Under("Examples");

    /// <summary>One ready-made study, as examples.json describes it.</summary>
    public sealed class Example
    {
        public string Key;         // folder name
        public string Name;        // for the buttons and the chat
        public string Title;       // the study's title
        public string Step;        // its geometry file
        public string Study;       // its parameters file
        public string StepSha256;
        public string Note;        // null when there is nothing to explain beyond its name
        public string Folder;
    }

    public const string Lead = "Or try an example: ";

    /// <summary>Ready-made studies in the installed folder, as examples.json describes them. The
    /// geometry and the study must both be there or the example is not on offer.</summary>
    public static List<Example> List()
    {
        var list = new List<Example>();
        try
        {
            var spec = System.IO.Path.Combine(InstalledDir, "examples.json");
            JsonArray array;
            if (!System.IO.File.Exists(spec)
                || System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(spec))?["examples"] is not JsonArray parsed) return list;
            array = parsed;
            foreach (var node in array.OfType<JsonObject>())
            {
                var example = new Example
                {
                    Key = (string)node["key"],
                    Name = (string)node["name"],
                    Title = (string)node["title"],
                    Step = (string)node["step"],
                    Study = (string)node["study"] ?? "study.json",
                    StepSha256 = (string)node["step_sha256"],
                    Note = (string)node["note"],
                };
                // Key names a folder under both InstalledDir and CopiesDir. A missing key, name or
                // geometry drops the entry, and so does a char that is invalid in a file name.
                if (string.IsNullOrWhiteSpace(example.Key) || string.IsNullOrWhiteSpace(example.Name)
                    || string.IsNullOrWhiteSpace(example.Step) || example.Key.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) continue;
                example.Folder = System.IO.Path.Combine(InstalledDir, example.Key);
                // An example is offered only when its geometry and study files both exist. Title,
                // Note and the hash may be missing.
                if (System.IO.File.Exists(System.IO.Path.Combine(example.Folder, example.Step))
                    && System.IO.File.Exists(System.IO.Path.Combine(example.Folder, example.Study)))
                    list.Add(example);
            }
        }
        catch (System.Exception error)
        {
            Log.Write("examples: " + error.Message);
        }
        return list;
    }

    /// <summary>Copy an example to the user's folder the first time and read its study file.
    /// The study's geometry points at the user's copy.</summary>
    public static (string Step, JsonObject Study, bool Copied) Copy(Example e)
    {
        var folder = System.IO.Path.Combine(CopiesDir, e.Key);
        var step = System.IO.Path.Combine(folder, e.Step);
        var copied = false;
        // Copying happens only while the user's geometry file is absent. An existing copy is never
        // overwritten or checked against the hash, even if it was edited.
        if (!System.IO.File.Exists(step))
        {
            var source = System.IO.Path.Combine(e.Folder, e.Step);
            if (!System.IO.File.Exists(source) || !System.IO.File.Exists(System.IO.Path.Combine(e.Folder, e.Study)))
                throw new System.IO.InvalidDataException(MissingLine(e.Key));
            // The hash check runs only when examples.json gives one. The hex of the installed
            // geometry's SHA-256 is compared ignoring case.
            if (!string.IsNullOrEmpty(e.StepSha256))
            {
                using var stream = System.IO.File.OpenRead(source);
                if (!string.Equals(System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)),
                        e.StepSha256, System.StringComparison.OrdinalIgnoreCase))
                    throw new System.IO.InvalidDataException("The example " + e.Name + " is damaged in the program folder. Run the set-up again to repair it.");
            }
            System.IO.Directory.CreateDirectory(folder);
            // Only files directly in the example folder are copied, not subfolders. With overwrite
            // false, a file already in the copy folder makes File.Copy throw.
            foreach (var file in System.IO.Directory.GetFiles(e.Folder))
                System.IO.File.Copy(file, System.IO.Path.Combine(folder, System.IO.Path.GetFileName(file)), false);
            copied = true;
            Log.Write("examples: " + e.Key + " copied to " + folder);
        }
        var studyShown = System.IO.Path.Combine(folder, e.Study);
        // The study comes from the user's copy when it exists, else from the installed one. A root
        // that is not an object yields an empty study.
        var object_ = System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(System.IO.File.Exists(studyShown) ? studyShown : System.IO.Path.Combine(e.Folder, e.Study))) as JsonObject
            ?? new JsonObject();
        // step is always replaced by the full path of the user's copy, whatever the study file
        // held.
        object_["step"] = step;
        return (step, object_, copied);
    }

    /// <summary>Name the example missing from the program folder, by its name in examples.json
    /// when that can be read.</summary>
    public static string MissingLine(string key)
    {
        // The key is the fallback. Read errors are swallowed because the result is itself the
        // error message.
        var name = key;
        try
        {
            var spec = System.IO.Path.Combine(InstalledDir, "examples.json");
            if (System.IO.File.Exists(spec)
                && System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(spec))?["examples"] is JsonArray list)
                name = list.OfType<JsonObject>().Where(n => (string)n["key"] == key)
                    .Select(n => (string)n["name"]).FirstOrDefault() ?? key;
        }
        catch
        {
        }
        return $"The example {name} is missing from the program folder ({System.IO.Path.Combine(InstalledDir, key)})." +
               " Run the Calsavel CFD set-up again to repair it; your own studies stay.";
    }

    /// <summary>The line naming every example. Null when there are no examples.</summary>
    public static string Line(IReadOnlyList<Example> list)
    {
        return list == null || list.Count == 0 ? null : Lead + string.Join(" · ", list.Select(x => x.Name));
    }

    public static string MenuText(Example e) => "Example: " + e.Name;

    public static string NoteLine(Example e)
    {
        // The note's first letter is lowered so it reads after the name. For example, name "Pipe"
        // and note "Shows a vortex" give "Pipe: shows a vortex".
        return !string.IsNullOrWhiteSpace(e?.Note) ? $"{e.Name}: {char.ToLowerInvariant(e.Note[0])}{e.Note.Substring(1)}" : null;
    }
}
