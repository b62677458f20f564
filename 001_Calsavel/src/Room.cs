namespace Calsavel;

/// <summary>The disk's room for a run: what a mesh and its results take, against the free space
/// of the disk that holds the jobs.</summary>
public static class Room
{
    /// <summary>Bytes a steady run keeps per cell (mesh, fields, pictures); a transient run keeps
    /// its time steps on top.</summary>
    public const double BytesPerCell = 2000, TransientFactor = 8, MeshOnlyShare = 0.4;

    public static double NeedGB(long cells, bool transient, bool meshOnly = false)
        => cells * BytesPerCell * (meshOnly ? MeshOnlyShare : transient ? TransientFactor : 1) / 1e9;

    /// <summary>The free GB of the jobs folder's disk; null when it cannot be read.</summary>
    public static double? FreeGB()
    {
        try
        {
            string dir = SoloPaths.Jobs;
            Directory.CreateDirectory(dir);
            string full = Path.GetFullPath(dir);
            var drive = DriveInfo.GetDrives().Where(d => d.IsReady && full.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.RootDirectory.FullName.Length).FirstOrDefault();
            return drive == null ? null : drive.AvailableFreeSpace / 1e9;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>A warning when the disk holds less than twice what the run takes; null otherwise.</summary>
    public static string Warning(long cells, bool transient = false)
    {
        double need = NeedGB(cells, transient);
        if (cells <= 0 || FreeGB() is not double free || free >= 2 * need) return null;
        return $"The disk of the jobs folder has {Fmt.Mem(free)} free; this run takes about {Fmt.Mem(need)}"
            + (free < need ? ": it will not fit. Free some space or choose fewer cells (4 Mesh)." : ". Free some space before long runs.");
    }

    /// <summary>Stops a run that cannot fit on the disk: says so and throws <see cref="Licence.Blocked"/>.</summary>
    public static void BeforeRun(long cells, bool transient, bool meshOnly)
    {
        double need = NeedGB(cells, transient, meshOnly);
        if (cells <= 0 || FreeGB() is not double free || free >= need) return;
        Log.Write($"disk room: {free:0.##} GB free, the run takes about {need:0.##} GB: refused");
        Ui.Notice("not enough disk space", $"The disk of the jobs folder has {Fmt.Mem(free)} free, and this {(meshOnly ? "mesh" : "run")} takes about {Fmt.Mem(need)}. "
            + "Free some space (delete old runs in the tree) or choose fewer cells in 4 Mesh, then start again.", false);
        throw new Licence.Blocked();
    }
}
