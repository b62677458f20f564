/*
 * Moves a folder to the Windows recycle bin through the shell's SHFileOperation call, with every
 * dialog and confirmation switched off, and reports whether the folder is really gone.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Calsavel;

/// <summary>Sends a folder to the Windows recycle bin.</summary>
internal static class RecycleBin {
    private const uint FO_DELETE = 3u;
    private const ushort FOF_SILENT = 4;
    private const ushort FOF_NOCONFIRMATION = 16;
    private const ushort FOF_ALLOWUNDO = 64;
    private const ushort FOF_NOERRORUI = 1024;
    private const ushort FOF_WANTNUKEWARNING = 16384;

    [DllImport("shell32.dll", EntryPoint = "SHFileOperation", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    public static bool Send(string folder)
    {
        // The shell reads pFrom as a list of paths, each ended by a null character, with one more
        // null after the last, so the full path gets two.
        SHFILEOPSTRUCT op = new()
        {
            wFunc = FO_DELETE,
            pFrom = Path.GetFullPath(folder) + "\0\0",
            fFlags = FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI | FOF_WANTNUKEWARNING,
        };
        // Success needs all three: a zero return, no aborted operation, and the folder no longer
        // on disk.
        return SHFileOperation(ref op) == 0 && !op.fAnyOperationsAborted && !Directory.Exists(folder);
    }

    /// <summary>
    /// Field order and types follow the native structure, since it is marshalled sequentially to
    /// shell32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string lpszProgressTitle;
    }
}
