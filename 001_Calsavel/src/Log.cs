/*
 * Appends UTC-timestamped, version-stamped lines to a log file under a static lock, moving it to a
 * single .old copy past 2,000,000 bytes and swallowing every error.
 */
namespace Calsavel;

public static class Log
{
    private static readonly object gate = new();

    public static string FilePath => SoloPaths.Log;

    public static void Write(string line)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var info = new FileInfo(FilePath);
                if (info.Exists && info.Length > 2_000_000L)
                {
                    // Overwrites any earlier .old copy.
                    File.Move(FilePath, FilePath + ".old", true);
                }
                File.AppendAllText(FilePath, $"{DateTime.UtcNow:u} v{AddInServer.Ver} {line}\n");
            }
        }
        catch
        {
        }
    }
}
