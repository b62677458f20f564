using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Calsavel;

/// <summary>
/// The video studio's files: free names for the frames folder and the MP4,
/// the scratch MP4 inside the frames folder and its move to the final name,
/// a short temp folder, the failure words and log lines, and where the
/// ffmpeg binary that ships with a python's imageio_ffmpeg lives.
/// </summary>
public static class SoloVideoFiles
{
    /// <summary>The page's line when the video failed and the frames were kept.</summary>
    public const string KeptLine =
        "The video could not be made. The frames are kept: make it again, or open the frames.";

    /// <summary>The page's line when the video failed and no frames were kept.</summary>
    public const string NotMadeLine = "The video could not be made. Make it again.";

    /// <summary>The why line when no encoder was found and none could be set up.</summary>
    public const string WhyNoEncoder =
        "The video encoder (ffmpeg) is not on this PC and could not be set up, so the frames could not be turned into an MP4.";

    /// <summary>The why line when the encoder failed.</summary>
    public const string WhyEncoder = "The video encoder (ffmpeg) stopped with an error while it made the MP4.";

    /// <summary>The longest temp folder path TempDir takes as it is.</summary>
    public const int ShortBase = 120;

    /// <summary>The page's line when no encoder was found.</summary>
    public const string NoEncoderLine = "The video could not be made: the video encoder (ffmpeg) was not found on this PC. The frames are kept: open the frames.";

    /// <summary>The page's failure line, by whether the frames were kept.</summary>
    public static string Line(bool framesKept) => framesKept ? KeptLine : NotMadeLine;

    /// <summary>The why line for an exception: a file problem, or anything else.</summary>
    public static string Why(Exception e) => e is IOException or UnauthorizedAccessException
        ? "A file or folder the video needs is in use or cannot be written (another program may have it open, or the folder is read-only)."
        : "Something on this PC stopped the video while it was being made.";

    /// <summary>Whether a file or a folder already has this path.</summary>
    static bool Taken(string p) => File.Exists(p) || Directory.Exists(p);

    /// <summary>
    /// The frames folder for one movie name: "NAME frames" in the videos folder,
    /// else the first free "NAME frames (n)" from 2.
    /// </summary>
    public static string FramesFolder(string videoDir, string safeName)
    {
        var rel = System.IO.Path.Combine(videoDir, safeName + " frames");
        // Taken checks files as well as folders, so a file of that name also pushes to a numbered
        // name.
        if (!Taken(rel)) return rel;
        // No upper bound: it loops until a name is free. Numbering starts at 2, so "(1)" is never
        // used.
        for (int n = 2; ; n++)
        {
            var copy = $"{rel} ({n})";
            if (!Taken(copy)) return copy;
        }
    }

    /// <summary>
    /// The finished video's path: the given one if free, else the first free
    /// "NAME (n).mp4" from 2.
    /// </summary>
    public static string Mp4(string p)
    {
        if (!Taken(p)) return p;
        // The folder is kept and copies always end in .mp4: a taken "out\wing.mp4" gives "out\wing
        // (2).mp4".
        var stem = Path.Combine(Path.GetDirectoryName(p)!, Path.GetFileNameWithoutExtension(p));
        for (int n = 2; ; n++)
        {
            var copy = $"{stem} ({n}).mp4";
            if (!Taken(copy)) return copy;
        }
    }

    /// <summary>
    /// A new short temp folder: under the system temp path, else the program's
    /// own tmp folder, else %LOCALAPPDATA%\Calsavel.Standalone\tmp when the
    /// others are longer than ShortBase; named by the prefix and six random hex
    /// digits.
    /// </summary>
    public static string TempDir(string prefix)
    {
        var t = Path.GetTempPath();
        if (t.Length > ShortBase) t = SoloPaths.Under("tmp");
        // This last fallback is used whatever its length.
        if (t.Length > ShortBase) t = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Calsavel.Standalone", "tmp");
        // Six hex digits of a new GUID keep the name short while varying between calls.
        var d = Path.Combine(t, prefix + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>The scratch MP4 the encoder writes inside the frames folder.</summary>
    public static string WorkMp4(string framesDir) => Path.Combine(framesDir, "film.mp4");

    /// <summary>
    /// Deletes the scratch MP4 and the side files beside it, so none rides over
    /// to another video.
    /// </summary>
    public static void DropWork(string workMp4)
    {
        // The MP4 comes first, then the side files; each delete has its own catch, so one locked
        // file does not stop the rest.
        foreach (var ext in new[] { ".mp4" }.Concat(Extras))
            try
            {
                var p = Path.ChangeExtension(workMp4, ext);
                if (File.Exists(p)) File.Delete(p);
            }
            catch { }
    }

    /// <summary>Moves the scratch MP4 and its side files to the chosen video path.</summary>
    public static string Place(string workMp4, string finalMp4)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(finalMp4)!);
        // Move without overwrite throws when the target exists, which is why Mp4 picks a free name
        // first. A throw here leaves the side files where they were.
        File.Move(workMp4, finalMp4);
        foreach (var ext in Extras)
        {
            var from = Path.ChangeExtension(workMp4, ext);
            // Side files overwrite at the target, so old ones from an earlier video there are
            // replaced.
            if (File.Exists(from)) File.Move(from, Path.ChangeExtension(finalMp4, ext), true);
        }
        return finalMp4;
    }

    /// <summary>The side files that travel with the scratch MP4.</summary>
    static readonly string[] Extras = { ".srt", ".gif", ".webm", ".png" };

    /// <summary>The log line for a failed encoder run: exit code, paths with their lengths, and the encoder's non-empty output lines.</summary>
    public static string EncoderLog(string encoder, int code, string err,
        string framesDir, int frames, string workMp4, string finalMp4)
    {
        // Carriage returns are stripped and blank lines dropped, so the encoder's output stays on
        // one log line.
        var lines = string.Join(" | ", (err ?? "").Replace("\r", "").Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0));
        return $"video studio: the encoder failed: exit {code}; encoder {encoder}; {frames} frames in {framesDir} ({framesDir?.Length} characters); " +
            $"film written to {workMp4} ({workMp4?.Length} characters), for {finalMp4} ({finalMp4?.Length} characters); " +
            $"its words: {(lines.Length > 0 ? lines : "(none)")}";
    }

    /// <summary>The log line when no encoder was found: the engine record's python and the folders looked in.</summary>
    public static string NoEncoderLog()
    {
        string? py = null;
        try
        {
            using var j = System.Text.Json.JsonDocument.Parse(File.ReadAllText(EngineInfo.JsonPath));
            // Any read or parse failure leaves py null, and the log then says "(none)".
            if (j.RootElement.TryGetProperty("python", out var pe)) py = pe.GetString();
        }
        catch { }
        var looked = EncoderFolders(py);
        return "video studio: no encoder: engine.json " + EngineInfo.JsonPath + "; python " +
            (py ?? "(none)") + " (" + (py != null && File.Exists(py) ? "there" : "missing") +
            "); looked for ffmpeg*.exe in " +
            (looked.Length == 0 ? "(nowhere)" : string.Join("; ", looked.Select(d => d +
                " (" + (Directory.Exists(d) ? "folder there" : "no folder") + ")")));
    }

    /// <summary>
    /// Where an encoder binary may live beside a python: Lib\site-packages\
    /// imageio_ffmpeg\binaries under the python's folder and, when that folder
    /// is a virtualenv's Scripts folder, under its parent too.
    /// </summary>
    public static string[] EncoderFolders(string? py)
    {
        if (string.IsNullOrEmpty(py)) return Array.Empty<string>();
        // A relative python path is resolved against the current directory; a root path gives ""
        // as its folder.
        var dir = Path.GetDirectoryName(Path.GetFullPath(py)) ?? "";
        var list = new List<string> { Bin(dir) };
        var parent = Path.GetDirectoryName(dir);
        // Compared case-insensitively, as Windows names are. "C:\env\Scripts\python.exe" adds
        // "C:\env\Lib\site-packages\imageio_ffmpeg\binaries" after the Scripts one.
        if (parent != null && string.Equals(Path.GetFileName(dir), "Scripts", StringComparison.OrdinalIgnoreCase))
            list.Add(Bin(parent));
        return list.ToArray();

        static string Bin(string d) => Path.Combine(d, "Lib", "site-packages", "imageio_ffmpeg", "binaries");
    }

    /// <summary>The first ffmpeg*.exe in the encoder folders, or null.</summary>
    public static string? FindEncoder(string py)
    {
        // The python's own folder is searched before the parent of Scripts.
        foreach (var dir in EncoderFolders(py))
        {
            if (!Directory.Exists(dir)) continue;
            // The pattern takes any name starting with ffmpeg and ending .exe, not only
            // ffmpeg.exe.
            var exe = Directory.GetFiles(dir, "ffmpeg*.exe").FirstOrDefault();
            if (exe != null) return exe;
        }
        return null;
    }
}
