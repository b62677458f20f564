using System.Runtime.InteropServices;

namespace Calsavel;

/// <summary>Core detection — counts real cores and hybrid-CPU efficiency cores.</summary>
public static class Cpu
{
    private static (int cores, int perf, int eff, int threads)? cache;

    public static (int cores, int perf, int eff, int threads) Info()
    {
        // A forced count bypasses detection and is not cached.
        if (SoloMemory.TestCores is int forced) return (forced, forced, 0, forced);
        if (cache is { } c) return c;

        int threads = Environment.ProcessorCount;
        int cores = threads, perfCores = threads, effCores = 0;
        try
        {
            int len = 0;
            // The first call with no buffer only reports the required byte length.
            GetLogicalProcessorInformation(IntPtr.Zero, ref len);
            IntPtr buffer = Marshal.AllocHGlobal(len);
            try
            {
                if (GetLogicalProcessorInformation(buffer, ref len))
                {
                    // Entry size is pointer-sized mask, 4-byte relationship (padded to 8 on
                    // 64-bit), then a 16-byte union: 8+8+16 = 32, or 4+4+16 = 24.
                    int entrySize = IntPtr.Size == 8 ? 32 : 24;
                    int totalCores = 0, p = 0, logical = 0;
                    for (int offset = 0; offset + entrySize <= len; offset += entrySize)
                    {
                        int relationship = Marshal.ReadInt32(buffer, offset + IntPtr.Size);
                        if (relationship != 0) continue; // RelationProcessorCore
                        long mask = IntPtr.Size == 8 ? Marshal.ReadInt64(buffer, offset) : Marshal.ReadInt32(buffer, offset);
                        // Byte at the start of the union; cores where it is 1 are counted as
                        // performance cores.
                        byte efficiency = Marshal.ReadByte(buffer, offset + IntPtr.Size + 4 + (IntPtr.Size == 8 ? 4 : 0));
                        totalCores++;
                        if (efficiency == 1) p++;
                        logical += System.Numerics.BitOperations.PopCount((ulong)mask);
                    }
                    if (totalCores > 0)
                    {
                        cores = totalCores;
                        // Never reports fewer threads than the runtime sees.
                        threads = Math.Max(logical, Environment.ProcessorCount);
                        // A split is kept only when some but not all cores are flagged, e.g. 8 of
                        // 14 gives 8 + 6; otherwise all cores count as performance.
                        perfCores = p > 0 && p < totalCores ? p : totalCores;
                        effCores = p > 0 && p < totalCores ? totalCores - p : 0;
                    }
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        catch { /* keep defaults */ }
        // On failure the cached result keeps every count at the runtime's processor count.
        return (cache = (cores, perfCores, effCores, threads)).Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemStatus
    {
        public uint Length, Load;
        public ulong TotalPhys, AvailPhys, TotalPage, AvailPage, TotalVirtual, AvailVirtual, AvailExt;
    }
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformation(IntPtr buffer, ref int length);
    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemStatus m);

    public static double RamGB => SoloMemory.RamGB;

    /// <summary>How many cores a solo test should use by default — the performance cores, since that's what people compare.</summary>
    public static int DefaultCores { get { var (c, p, _, _) = Info(); return p > 0 ? p : c; } }

    /// <summary>A readable description of the hardware, shown in the hero eyebrow.</summary>
    public static string Describe
    {
        get
        {
            var (cores, perf, eff, threads) = Info();
            return eff > 0
                ? $"this PC: {cores} cores · {perf} performance + {eff} efficiency · {threads} threads"
                : $"this PC: {cores} cores · {threads} threads";
        }
    }
}
