// Framework fill-ins: members Mono's class libraries lack (they exist in .NET Framework 4.8 / newer .NET).
// C# 14 extension members with the framework's own names and meaning; Mono has one fixed DPI (96).
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

/// <summary>What GC.GetGCMemoryInfo answers with: here the machine's physical memory.</summary>
public readonly struct GCMemoryInfo
{
    public long TotalAvailableMemoryBytes { get; init; }
}

public static class MonoFills
{
    static readonly ConditionalWeakTable<TextBox, string> placeholders = new();
    static readonly Stopwatch since = Stopwatch.StartNew();

    extension(Control c)
    {
        // DeviceDpi is fixed at 96, so LogicalToDeviceUnits returns its value unchanged, where
        // .NET's Control reports the monitor's DPI and scales by it.
        public int DeviceDpi => 96;
        public int LogicalToDeviceUnits(int value) => value * c.DeviceDpi / 96;
        public Size LogicalToDeviceUnits(Size value) => new(c.LogicalToDeviceUnits(value.Width), c.LogicalToDeviceUnits(value.Height));
        public T Invoke<T>(Func<T> f) => (T)c.Invoke(f);
    }

    extension(TextBox t)
    {
        /// <summary>The cue text; kept per box (Mono's TextBox draws no cue).</summary>
        public string PlaceholderText
        {
            get => placeholders.TryGetValue(t, out var s) ? s : "";
            set { placeholders.Remove(t); placeholders.Add(t, value ?? ""); }
        }
    }

    extension(FolderBrowserDialog d)
    {
        /// <summary>Mono's dialog always shows the description; the flag is kept for the callers.</summary>
        public bool UseDescriptionForTitle { get => true; set { } }
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(SystemInformation)
    {
        public static int GetVerticalScrollBarWidthForDpi(int dpi) => SystemInformation.VerticalScrollBarWidth * dpi / 96;
    }

    extension(Application)
    {
        /// <summary>Mono scales nothing by DPI: the mode is accepted and the answer is true.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => true;
    }

    extension(ArgumentNullException)
    {
        public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
        {
            if (argument is null) throw new ArgumentNullException(paramName);
        }
    }

    extension(Environment)
    {
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000.0));
        public static int ProcessId => Process.GetCurrentProcess().Id;
        public static string? ProcessPath => Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(GC)
    {
        // TotalAvailableMemoryBytes here is the MemTotal line of /proc/meminfo, or 0 when that
        // cannot be read. .NET's GC also applies container and heap hard limits to this value.
        public static GCMemoryInfo GetGCMemoryInfo()
        {
            long kb = 0;
            try
            {
                var line = File.ReadAllLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemTotal:"));
                if (line != null) long.TryParse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1], out kb);
            }
            catch { }
            return new GCMemoryInfo { TotalAvailableMemoryBytes = kb * 1024 };
        }
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] bytes) => ToHexString(bytes, 0, bytes.Length);
        // A null array, or an offset and length past its end, fail here with
        // NullReferenceException or IndexOutOfRangeException, where .NET throws
        // ArgumentNullException or ArgumentOutOfRangeException.
        public static string ToHexString(byte[] bytes, int offset, int length)
        {
            var sb = new StringBuilder(length * 2);
            for (int i = offset; i < offset + length; i++) sb.Append(bytes[i].ToString("X2"));
            return sb.ToString();
        }
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] source) { using var h = SHA256.Create(); return h.ComputeHash(source); }
        public static byte[] HashData(Stream source) { using var h = SHA256.Create(); return h.ComputeHash(source); }
    }

    extension(Encoding)
    {
        public static Encoding Latin1 => Encoding.GetEncoding(28591);
    }

    extension(File)
    {
        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            if (overwrite && File.Exists(destFileName) && !string.Equals(Path.GetFullPath(sourceFileName), Path.GetFullPath(destFileName)))
                File.Delete(destFileName);
            File.Move(sourceFileName, destFileName);
        }
    }

    extension(Path)
    {
        public static bool EndsInDirectorySeparator(string? path) =>
            !string.IsNullOrEmpty(path) && (path![path.Length - 1] == Path.DirectorySeparatorChar || path[path.Length - 1] == Path.AltDirectorySeparatorChar);
    }

    extension(Process p)
    {
        /// <summary>Kill(true) also ends the process's descendants (read from /proc, children first).</summary>
        public void Kill(bool entireProcessTree)
        {
            if (entireProcessTree)
                foreach (var child in Descendants(p.Id))
                    try { Process.GetProcessById(child).Kill(); } catch { }
            p.Kill();
        }
    }

    static List<int> Descendants(int root)
    {
        var parent = new Dictionary<int, int>();
        try
        {
            foreach (var d in Directory.GetDirectories("/proc"))
                if (int.TryParse(Path.GetFileName(d), out int pid))
                    try
                    {
                        var stat = File.ReadAllText(Path.Combine(d, "stat"));
                        var f = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                        parent[pid] = int.Parse(f[1]);
                    }
                    catch { }
        }
        catch { }
        var found = new List<int>();
        void Walk(int id) { foreach (var kv in parent) if (kv.Value == id) { Walk(kv.Key); found.Add(kv.Key); } }
        Walk(root);
        return found;
    }

    extension(Task t)
    {
        public Task WaitAsync(CancellationToken ct) => t.WaitAsync(Timeout.InfiniteTimeSpan, ct);
        public Task WaitAsync(TimeSpan timeout) => t.WaitAsync(timeout, default);
        public async Task WaitAsync(TimeSpan timeout, CancellationToken ct)
        {
            if (t.IsCompleted) { await t; return; }
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var done = await Task.WhenAny(t, Task.Delay(timeout, cts.Token));
            if (done != t)
            {
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException();
            }
            cts.Cancel();
            await t;
        }
    }

    extension<T>(Task<T> t)
    {
        public async Task<T> WaitAsync(CancellationToken ct) { await ((Task)t).WaitAsync(ct); return await t; }
        public async Task<T> WaitAsync(TimeSpan timeout) { await ((Task)t).WaitAsync(timeout); return await t; }
    }

    public static IEnumerable<(TFirst First, TSecond Second)> Zip<TFirst, TSecond>(this IEnumerable<TFirst> first, IEnumerable<TSecond> second) =>
        first.Zip(second, (a, b) => (a, b));
}

// Static extension members of one signature need a class each (they lower to plain static methods).
public static class MonoFillsSha1
{
    extension(SHA1)
    {
        public static byte[] HashData(byte[] source) { using var h = SHA1.Create(); return h.ComputeHash(source); }
        public static byte[] HashData(Stream source) { using var h = SHA1.Create(); return h.ComputeHash(source); }
    }
}

namespace System.Numerics
{
    /// <summary>Mono holds BitOperations internal only.</summary>
    public static class BitOperations
    {
        public static int PopCount(ulong value) { int n = 0; for (; value != 0; value &= value - 1) n++; return n; }
    }
}

namespace System.Security.Cryptography
{
    /// <summary>The signature layouts of .NET 5's DSA/ECDsa overloads.</summary>
    public enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }

    public static class ECDsaFills
    {
        /// <summary>
        /// Rfc3279DerSequence throws NotSupportedException here, while .NET 5 and later verify DER
        /// signatures too.
        /// </summary>
        extension(ECDsa ec)
        {
            /// <summary>Mono's VerifyData takes the IEEE P1363 layout (r‖s) only.</summary>
            public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format) =>
                format == DSASignatureFormat.IeeeP1363FixedFieldConcatenation
                    ? ec.VerifyData(data, signature, hash)
                    : throw new NotSupportedException("DER signatures are not read here");
        }
    }
}
