using System;
using System.IO;
using System.Text.Json.Nodes;

namespace Calsavel;

/// <summary>
/// Where the stand-alone program keeps its licence file: its own folder, or, where sharing is
/// on, a file both programs read, to which an existing own licence is carried over once.
/// </summary>
public static class SoloLicenceFile
{
    public const string FileName = "licence.json";

    /// <summary>The environment variable naming the shared folder in a build that is not a release.</summary>
    public const string SharedVar = "CALSAVEL_SOLO_SHARED_LICENCE";

    public const bool SharedOn = false;

    internal static bool TestSharedOn;

    static string carried;

    /// <summary>The folder both programs read in a release.</summary>
    public static string SharedFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calsavel");

    /// <summary>The stand-alone's own licence file.</summary>
    public static string OwnFile => SoloPaths.Under(FileName);

    /// <summary>
    /// Sharing needs both TestSharedOn and SharedOn. With either false, every path is the own file.
    /// </summary>
    static bool On => TestSharedOn && SharedOn;

    /// <summary>The shared licence file, or null where sharing is off or has no folder.</summary>
    public static string Shared
    {
        get
        {
            if (!On) return null;
            string env = Environment.GetEnvironmentVariable(SharedVar);
            if (!SoloLicence.Release)
                return string.IsNullOrWhiteSpace(env) ? null : Path.Combine(Path.GetFullPath(env.Trim()), FileName);
            return Path.Combine(SharedFolder, FileName);
        }
    }

    /// <summary>The licence file to read and write.</summary>
    public static string FilePath
    {
        get
        {
            string shared = Shared;
            if (shared == null) return OwnFile;
            // Every read of FilePath tries the carry over; the marker in CarryOver makes repeats
            // return at once.
            CarryOver(OwnFile, shared);
            return shared;
        }
    }

    /// <summary>
    /// Copies the own licence to the shared file once per pair of paths, where the own file
    /// holds a token and the shared one does not.
    /// </summary>
    internal static void CarryOver(string own, string shared)
    {
        if (carried == own + "|" + shared) return;
        // Marked before the attempt, so a failed copy is not tried again for the same pair while
        // the process runs.
        carried = own + "|" + shared;
        try
        {
            // A shared file that already has a token is never overwritten.
            if (HasToken(shared) || !HasToken(own)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(shared));
            Disk.WriteAllText(shared, File.ReadAllText(own));
            Log.Write("licence: the stand-alone's licence copied to the file both programs read");
        }
        catch (Exception e) { Log.Write("licence: carry over: " + e.Message); }
    }

    internal static void ResetForTest()
    {
        carried = null;
        TestSharedOn = false;
    }

    static bool HasToken(string f)
    {
        try
        {
            if (!File.Exists(f)) return false;
            // Only a non-empty string token counts; a missing file, bad JSON or a non-string token
            // reads as none.
            string token = JsonNode.Parse(File.ReadAllText(f))?["token"]?.GetValue<string>();
            return token != null && token.Length > 0;
        }
        catch { return false; }
    }
}
