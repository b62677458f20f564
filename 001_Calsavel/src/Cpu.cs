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
            GetLogicalProcessorInformationEx(0, IntPtr.Zero, ref len);
            IntPtr buffer = Marshal.AllocHGlobal(len);
            try
            {
                if (GetLogicalProcessorInformationEx(0, buffer, ref len))
                {
                    // Each entry holds a 4-byte relationship and its own 4-byte size, then flags,
                    // efficiency class, and the first group mask at offset 32.
                    int totalCores = 0, p = 0, logical = 0, topClass = -1;
                    for (int offset = 0, entrySize = 0; offset + 8 <= len; offset += entrySize)
                    {
                        entrySize = Marshal.ReadInt32(buffer, offset + 4);
                        int relationship = Marshal.ReadInt32(buffer, offset);
                        if (relationship != 0) continue; // RelationProcessorCore
                        long mask = IntPtr.Size == 8 ? Marshal.ReadInt64(buffer, offset + 32) : Marshal.ReadInt32(buffer, offset + 32);
                        // Efficiency class; cores in the highest class are counted as
                        // performance cores.
                        byte efficiency = Marshal.ReadByte(buffer, offset + 9);
                        totalCores++;
                        if (efficiency > topClass) { topClass = efficiency; p = 1; }
                        else if (efficiency == topClass) p++;
                        logical += System.Numerics.BitOperations.PopCount((ulong)mask);
                    }
                    if (totalCores > 0)
                    {
                        cores = totalCores;
                        // Never reports fewer threads than the runtime sees.
                        threads = Math.Max(logical, Environment.ProcessorCount);
                        // A split is kept only when some but not all cores are in the top class,
                        // e.g. 8 of 14 gives 8 + 6; otherwise all cores count as performance.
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
    private static extern bool GetLogicalProcessorInformationEx(int relationship, IntPtr buffer, ref int length);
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
