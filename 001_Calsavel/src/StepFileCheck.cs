using System.IO;

namespace Calsavel;

/// <summary>
/// Checks, before a STEP file is read, whether it can be read at all, and says why not in
/// one sentence; and says whether the file lies in a cloud-synced folder.
/// </summary>
public static class StepFileCheck
{
    // The "files on demand" attribute bits, which have no .NET name.
    private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
    /// <summary>
    /// OnlineOnly is set if either bit is set.
    /// </summary>
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;
    public const FileAttributes OnlineOnly = RecallOnOpen | RecallOnDataAccess;

    // Whether an HRESULT is one a cloud sync engine sends. HRESULTs built from a Win32 code are
    // 0x80070000 | code; everything else falls outside this block, and Win32 codes the engines
    // never send fall outside the list.
    public static bool CloudError(int hresult)
    {
        // Only HRESULTs with the top 16 bits equal to 0x8007 pass. 0x80070179, for example, gives
        // 377, which lies inside the band.
        if ((hresult & unchecked((int)0xFFFF0000)) != unchecked((int)0x80070000)) return false;
        int win32 = hresult & 0xFFFF;
        // 475 lies outside the band, so it is listed on its own.
        return win32 == 475
            || (win32 >= 358 && win32 <= 409);   // the cloud-file error band
    }

    // The single seam to the real machine: a unit test swaps Files for a recording fake
    // and never opens a file for real.
    public static IStepFiles Files = new RealFiles();

    // Why `path` cannot be read, or null when it can: its attributes are read first, then the
    // start of the file.
    public static string? Problem(string path)
    {
        // The bare file name is used only in messages; all file access uses the full path.
        string name = Path.GetFileName(path);
        FileAttributes attributes;
        // Attributes are read before any open, so a missing file or folder gets its own sentence.
        try { attributes = Files.Attributes(path); }
        catch (FileNotFoundException)
        {
            return $"We could not find {name}: it is not in {Path.GetDirectoryName(path)} any more. Open it again from where it is now.";
        }
        catch (DirectoryNotFoundException)
        {
            return $"We could not find {name}: its folder {Path.GetDirectoryName(path)} is not there any more.";
        }
        catch (Exception e) { return Sentence(name, e, false); }
        // This is known before the read, so a read that fails on an online-only file gets the
        // cloud sentence even when its HRESULT is not a cloud code.
        bool onlineOnly = (attributes & OnlineOnly) != 0;
        try
        {
            // Only the first block is read. An empty or short file still counts as readable.
            Files.ReadStart(path);
            return null;
        }
        catch (Exception e) { return Sentence(name, e, onlineOnly); }
    }

    // The sentence for a failed read. Pass onlineOnly when the file is already known to be
    // kept online only.
    public static string Sentence(string name, Exception e, bool onlineOnly)
    {
        // The cloud check comes first, so it wins over the permission and lock sentences below.
        if (onlineOnly || CloudError(e.HResult))
            return "We could not read " + name + ": the file is kept online by a cloud folder (Dropbox, OneDrive) and could not be downloaded. Make it available offline, or copy it to a local folder, then open it again.";
        if (e is UnauthorizedAccessException)
            return "We could not read " + name + ": Windows does not let us open it (no permission). Copy it to a folder of your own, then open it again.";
        if (e is IOException && (e.HResult & 0xFFFF) is 32 or 33)   // sharing or lock violation
            return "We could not read " + name + ": another program holds it open. Close that program, or copy the file, then open it again.";
        // The trailing period and spaces are trimmed so the sentence never ends in "..", e.g.
        // "Disk full." becomes "Disk full".
        return $"We could not read {name}: {e.Message.TrimEnd('.', ' ')}. Copy it to a local folder, then open it again.";
    }

    // Whether `path` lives in a folder a sync engine owns - Dropbox, OneDrive, Google Drive or
    // iCloud Drive - and which, so the name to say; null otherwise. This is not the same as
    // OnlineOnly: that one names a file whose bytes are off this PC right now, while a healthy
    // synced file is an ordinary way to keep a project. Judged from the path only.
    public static string? CloudFolder(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        string full;
        // A relative path is made absolute first, so the checks below always see full folder
        // names.
        try { full = Path.GetFullPath(path); } catch { return null; }           // a malformed path names no folder
        // OneDrive first, from its own environment variables.
        foreach (var v in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            string? root = Environment.GetEnvironmentVariable(v);
            // The root gets a backslash appended, so "...\OneDrive2\x" does not match the root
            // "...\OneDrive".
            if (!string.IsNullOrEmpty(root) && full.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                return "OneDrive";
        }
        // Then each folder name along the path, in nesting order: Dropbox keeps a business
        // account's folder under "Dropbox (Business)", OneDrive keeps a second account's under
        // "OneDrive - <company>", and Google Drive's files live under "My Drive" or "Google Drive".
        // The last part is the file itself, so leave it out.
        var parts = full.Split('\\');
        // The first folder that matches, from the drive down, decides. A file that is itself named
        // "Dropbox" does not count.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            string n = parts[i];
            // "Dropboxes" matches neither test; only the exact name or the "Dropbox (" prefix
            // does.
            if (n.Equals("Dropbox", StringComparison.OrdinalIgnoreCase) || n.StartsWith("Dropbox (", StringComparison.OrdinalIgnoreCase)) return "Dropbox";
            if (n.Equals("OneDrive", StringComparison.OrdinalIgnoreCase) || n.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase)) return "OneDrive";
            if (n.Equals("Google Drive", StringComparison.OrdinalIgnoreCase) || n.Equals("My Drive", StringComparison.OrdinalIgnoreCase)) return "Google Drive";
            if (n.Equals("iCloudDrive", StringComparison.OrdinalIgnoreCase) || n.Equals("iCloud Drive", StringComparison.OrdinalIgnoreCase)) return "iCloud Drive";
        }
        return null;
    }
    // The note for a save - null when the folder belongs to no cloud.
    public static string? SyncedNote(string? stepPath)
    {
        // A null or empty path gives null here, so no note is made.
        string? where = CloudFolder(stepPath);
        if (where is null) return null;
        // For C:\Dropbox\pump.step: "pump.step lies in a Dropbox folder: its project
        // (pump.calsavel, beside it) is synced by Dropbox too."
        return $"{Path.GetFileName(stepPath)} lies in a {where} folder: its project ({Path.GetFileNameWithoutExtension(stepPath)}.calsavel, beside it) is synced by {where} too.";
    }

    private sealed class RealFiles : IStepFiles
    {
        public FileAttributes Attributes(string path) => File.GetAttributes(path);

        public void ReadStart(string path)
        {
            // Sharing ReadWrite and Delete lets the file open even while another program has it
            // open for writing or deleting.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096);
            var buffer = new byte[4096];
            // The byte count is ignored; only whether the read throws matters.
            stream.Read(buffer, 0, buffer.Length);
        }
    }
}

/// <summary>Thrown where a window would be shown but there is no screen.</summary>
public sealed class ShownWithoutScreen : Exception
{
    public ShownWithoutScreen(string what) : base("Not shown (no screen here): " + what) { }
}
