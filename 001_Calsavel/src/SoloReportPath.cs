using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Calsavel;

/// <summary>
/// The report writer's own short folder: a folder under the system's temporary folder, named by the
/// job's folder, holding a junction <c>j</c> onto the job's folder and, under <c>c</c>, a junction onto
/// the study's folder. A job whose folder is too deep for the report's files to stay under Windows'
/// path limit is reported on through these short paths instead.
/// </summary>
public static class SoloReportPath
{
    /// <summary>How many characters the report writer adds under a job's folder at the deepest.</summary>
    public const int Depth = 89;

    /// <summary>The longest path the report's files may reach.</summary>
    public const int Limit = 240;

    /// <summary>The junction's name under the short folder, onto the job's folder.</summary>
    public const string JobName = "j";

    /// <summary>The short folder's own prefix.</summary>
    const string Prefix = "calsavel-report-";

    /// <summary>Whether a job's folder is deep enough that the report's files would pass <see cref="Limit"/>.</summary>
    public static bool Needed(string jobDir) =>
        !string.IsNullOrEmpty(jobDir) && Path.GetFullPath(jobDir).Length + Depth > Limit;

    /// <summary>The system's temporary folder, or one under the local application data when that path is longer than 120 characters.</summary>
    static string Base()
    {
        var tmp = Path.GetTempPath();
        // Past 120 characters the temporary folder leaves too little of the 240. Every method here
        // goes through Base(), so IsAlias and Sweep look where Make wrote.
        if (tmp.Length > 120)
            tmp = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "Calsavel.Standalone", "tmp");
        return tmp;
    }

    /// <summary>
    /// The short folder's own location: <see cref="Prefix"/> and the first 8 lower-case hex digits of the
    /// hash of the job folder's full path (case-insensitive), under <see cref="Base()"/>. Named by the job
    /// folder and nothing else, so the same job always gets the same folder.
    /// </summary>
    public static string Root(string jobDir)
    {
        // Trimming trailing separators and folding case make "C:\Jobs\A\" and "c:\jobs\a" hash
        // alike, so they share one short folder.
        var full = Path.GetFullPath(jobDir).TrimEnd('\\', '/').ToUpperInvariant();
        var sha = SHA1.HashData(Encoding.UTF8.GetBytes(full));
        // Four hash bytes give the eight hex digits. Job folders whose hashes share them share the
        // short folder too.
        return Path.Combine(Base(), Prefix + Convert.ToHexString(sha, 0, 4).ToLowerInvariant());
    }

    /// <summary>
    /// Makes the short folder's junctions: <c>%TEMP%\calsavel-report-xxxxxxxx\j</c> onto the job's folder,
    /// and <c>%TEMP%\calsavel-report-xxxxxxxx\c\&lt;slug&gt;</c> onto the study's folder under
    /// <paramref name="casesRoot"/> when that folder exists. Returns the <c>j</c> path; <c>null</c> when a
    /// real folder stands where a junction should be, or when the junctions cannot be made.
    /// </summary>
    public static string? Make(string jobDir, string? casesRoot)
    {
        try
        {
            var job = Path.GetFullPath(jobDir).TrimEnd('\\', '/');
            var root = Root(jobDir);
            Directory.CreateDirectory(root);
            var link = Path.Combine(root, "j");
            var cases = Path.Combine(root, "c");
            Directory.CreateDirectory(cases);
            var caseLink = Path.Combine(cases, SoloJobPath.Slug("j"));
            // A plain folder where a junction should be is not this writer's to write into.
            Unlink(link); Unlink(caseLink);
            // Unlink leaves a plain folder in place, so anything still here is not a junction.
            // Writing through it would land in a real folder, not the job's.
            if (Directory.Exists(link) || Directory.Exists(caseLink))
            {
                Log.Write($"solo report: the short folder {root} holds a real folder, not used");
                return null;
            }
            // The job's junction is made first. If the study's junction fails, the catch takes the
            // job's junction away again, so no half-made short folder is handed out.
            Junction(link, job);
            // The study's junction, when the study's folder is there.
            if (!string.IsNullOrEmpty(casesRoot))
            {
                var study = Path.Combine(casesRoot, SoloJobPath.SlugIn(Path.GetFileName(job), new[] { casesRoot }));
                // A missing study folder is not an error. The short folder then has only its job
                // junction and an empty c.
                if (Directory.Exists(study))
                    Junction(caseLink, study);
            }
            return link;
        }
        catch (Exception e)
        {
            Log.Write("solo report: no short folder for the report writer: " + e.Message);
            // Remove unlinks both junctions and deletes folders left empty. Its failures are
            // swallowed here so the caller still gets null.
            try { Remove(Path.Combine(Root(jobDir), "j")); } catch { }
            return null;
        }
    }

    /// <summary>Whether a path is a short folder's job junction: under <see cref="Base()"/>, named by <see cref="Prefix"/> and then by <see cref="JobName"/>.</summary>
    public static bool IsAlias(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        var full = Path.GetFullPath(path);
        // The trailing backslash keeps a sibling such as "...\Temp2" from passing as under
        // "...\Temp".
        var baseDir = Path.GetFullPath(Base()).TrimEnd('\\') + "\\";
        if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) return false;
        var parts = full.Substring(baseDir.Length).Split('\\');
        // Paths below a j junction count too, since only the first two names under the base are
        // checked.
        return parts.Length >= 2 && parts[0].StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
            && parts[1].Equals(JobName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The study folder to use in place of <paramref name="real"/>: the short folder's own <c>c</c> when
    /// <paramref name="jobDir"/> is a job junction, <paramref name="real"/> otherwise.
    /// </summary>
    public static string CasesFor(string jobDir, string real)
    {
        if (!IsAlias(jobDir)) return real;
        // The job junction's parent is the short folder, whose c holds the study's junction.
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(jobDir).TrimEnd('\\'))!, "c");
    }

    /// <summary>
    /// A path under a junction, turned back into the same path under the junction's target; any other
    /// path as it is.
    /// </summary>
    public static string Real(string? path, string? alias, string? target)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(target)) return path!;
        var p = Path.GetFullPath(path);
        var baseDir = Path.GetFullPath(alias).TrimEnd('\\');
        // The junction itself maps to the target. E.g. alias "%TEMP%\calsavel-report-1a2b3c4d\j"
        // with target "D:\deep\job" turns "...\j\results\a.png" into "D:\deep\job\results\a.png".
        if (p.Equals(baseDir, StringComparison.OrdinalIgnoreCase))
            return Path.GetFullPath(target).TrimEnd('\\');
        // Appending the separator keeps a neighbour such as "jx" from matching "j".
        return p.StartsWith(baseDir + "\\", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(Path.GetFullPath(target).TrimEnd('\\'), p.Substring(baseDir.Length + 1))
            : path!;
    }

    /// <summary>
    /// The short folder's junctions removed, and the folder itself and its <c>c</c> when they are left
    /// empty.
    /// </summary>
    public static void Remove(string alias)
    {
        if (string.IsNullOrEmpty(alias)) return;
        try
        {
            var root = Path.GetDirectoryName(Path.GetFullPath(alias).TrimEnd('\\'))!;
            // Junctions go first. Folders are deleted only when empty and Unlink never touches a
            // real folder, so a real folder keeps the short folder in place.
            Unlink(alias);
            var cases = Path.Combine(root, "c");
            Unlink(Path.Combine(cases, SoloJobPath.Slug(JobName)));
            try
            {
                if (Directory.Exists(cases) && !Directory.EnumerateFileSystemEntries(cases).Any())
                    Directory.Delete(cases);
            }
            catch { /* still in use; the next sweep handles it */ }
            try
            {
                if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any())
                    Directory.Delete(root);
            }
            catch { /* the same */ }
        }
        catch (Exception e)
        {
            Log.Write("solo report: the short folder could not be removed: " + e.Message);
        }
    }

    /// <summary>Every short folder's junctions not yet removed, removed now.</summary>
    public static void Sweep()
    {
        try
        {
            var baseDir = Base();
            if (!Directory.Exists(baseDir)) return;
            // Only prefixed folders are visited. Remove deletes nothing but junctions and empty
            // folders.
            foreach (var dir in Directory.GetDirectories(baseDir, Prefix + "*"))
                Remove(Path.Combine(dir, "j"));
        }
        catch { /* a scan that cannot finish is left to the next one */ }
    }

    /// <summary>Removes the junction at <paramref name="link"/>; a real folder there is left alone.</summary>
    static void Unlink(string link)
    {
        var d = new DirectoryInfo(link);
        if (!d.Exists) return;
        // Deleting a reparse point removes only the point, never what its target holds.
        if ((d.Attributes & FileAttributes.ReparsePoint) != 0) Directory.Delete(link, false);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint sa, uint disposition,
        uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[] inBuf, int inSize,
        nint outBuf, int outSize, out int returned, nint overlapped);

    /// <summary>Reparse tag, and the device-control code that sets one (FSCTL_SET_REPARSE_POINT).</summary>
    const uint MountPointTag = 0xA0000003u, SetReparse = 0x000900A4u;

    /// <summary>Makes <paramref name="link"/> an empty NTFS directory junction onto <paramref name="target"/>(no <c>mklink</c> process, no shell; the reparse data is the documented junction format).</summary>
    public static void Junction(string link, string target)
    {
        target = Path.GetFullPath(target).TrimEnd('\\');
        // Only the link itself is opened here; the target is only data in the reparse point.
        Directory.CreateDirectory(link);
        try
        {
            // This is mount-point reparse data. The NT form "\??\C:\x" is the substitute name and
            // the plain path is the print name. Each is UTF-16 with a two-byte terminator, which
            // the zeroed array already supplies.
            var sub = Encoding.Unicode.GetBytes(@"\??\" + target);
            var print = Encoding.Unicode.GetBytes(target);
            // For a target "C:\x", sub is 16 bytes and print 8, so dataLen is 28, the buffer 44
            // bytes and the length field 36. Each length must fit in 16 bits.
            var dataLen = (ushort)(sub.Length + 2 + print.Length + 2);
            var buf = new byte[16 + dataLen];
            // The header holds the tag at byte 0 and the data length at byte 4. Bytes 6 and 7 are
            // reserved and stay zero.
            BitConverter.GetBytes(MountPointTag).CopyTo(buf, 0);
            // The length counts the four 2-byte offset and length fields after the 8-byte header
            // plus the path buffer, hence dataLen + 8.
            BitConverter.GetBytes((ushort)(dataLen + 8)).CopyTo(buf, 4);
            // The substitute name sits at offset 0 of the path buffer and the print name just
            // after its terminator. Offsets count from byte 16.
            BitConverter.GetBytes((ushort)0).CopyTo(buf, 8);
            BitConverter.GetBytes((ushort)sub.Length).CopyTo(buf, 10);
            BitConverter.GetBytes((ushort)(sub.Length + 2)).CopyTo(buf, 12);
            BitConverter.GetBytes((ushort)print.Length).CopyTo(buf, 14);
            sub.CopyTo(buf, 16);
            print.CopyTo(buf, 16 + sub.Length + 2);

            // GENERIC_WRITE, no sharing, OPEN_EXISTING, FILE_FLAG_OPEN_REPARSE_POINT | BACKUP_SEMANTICS.
            using var h = CreateFileW(link, 0x40000000, 0, 0, 3, 0x02200000, 0);
            if (h.IsInvalid)
                throw new IOException($"the folder {link} could not be opened (error {Marshal.GetLastWin32Error()})");
            if (!DeviceIoControl(h, SetReparse, buf, buf.Length, 0, 0, out _, 0))
                throw new IOException(
                    $"the junction {link} could not be made (error {Marshal.GetLastWin32Error()})");
        }
        catch
        {
            // A plain, empty folder left at the link is taken away; anything else is left alone.
            try
            {
                // An empty plain folder left at the link would make Make refuse this spot next
                // time as a real folder. The original exception is rethrown either way.
                if ((new DirectoryInfo(link).Attributes & FileAttributes.ReparsePoint) == 0
                    && !Directory.EnumerateFileSystemEntries(link).Any())
                    Directory.Delete(link, false);
            }
            catch { }
            throw;
        }
    }

    /// <summary>The sentence for a request whose <c>runner.log</c> ends in a path error while its folder is too deep for the report's files, or null.</summary>
    public static string? CrashLine(string requestDir)
    {
        try
        {
            var log = Path.Combine(requestDir, "runner.log");
            if (!File.Exists(log)) return null;
            // Only the last non-blank line is judged, trimmed.
            var last = File.ReadLines(log).Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
            // WinError 3: a folder in the path could not be found; WinError 206: the name is too long.
            var missing = last.Contains("WinError 3]") || last.Contains("WinError 206]") || last.StartsWith("FileNotFoundError")
                || last.Contains("path too long", StringComparison.OrdinalIgnoreCase);
            var len = Path.GetFullPath(requestDir).Length;
            if (!missing || len + 13 + 48 <= Limit) return null;
            return $"The report could not be written: the run's folder is {len} characters deep, and the report's "
                 + "files would pass Windows' limit of 260 characters. Make it again; if it fails again, run "
                 + "the study once more under a shorter study name.";
        }
        catch { return null; }
    }
}
