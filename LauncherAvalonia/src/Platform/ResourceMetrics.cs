/*
 * Collects system resource readings as ResourceSnapshot records through one provider, chosen by
 * operating system and created on first use. Each provider gathers raw figures and hands them to
 * the base Snapshot method, which adds network rates and turns every out-of-range or non-finite
 * value into null. CPU, network and disk figures come from counters compared with the previous
 * call on the same instance. So the first call returns null for them, and later calls report the
 * average over the interval since the last call.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;

namespace LauncherAvalonia.Platform;

public sealed record ResourceSnapshot(
    DateTimeOffset Timestamp,
    double? CpuPercent,
    double? MemoryPercent,
    double? TemperatureC,
    double? GpuPercent,
    double? NetworkInBytesPerSecond,
    double? NetworkOutBytesPerSecond,
    double? ReadBytesPerSecond,
    double? WriteBytesPerSecond);

public static class ResourceMetrics
{
    /// <summary>
    /// A single lazily created provider keeps the sampler baselines alive between calls; a new
    /// provider would start again with null rates.
    /// </summary>
    private static readonly Lazy<IResourceMetricsProvider> Provider = new(CreateProvider);

    public static IResourceMetricsProvider Current => Provider.Value;

    private static IResourceMetricsProvider CreateProvider()
    {
        if (OperatingSystem.IsWindows()) return new WindowsResourceMetricsProvider();
        if (OperatingSystem.IsLinux()) return new LinuxResourceMetricsProvider();
        if (OperatingSystem.IsMacOS()) return new MacResourceMetricsProvider();
        return new FallbackResourceMetricsProvider();
    }
}

internal abstract class ResourceMetricsProviderBase : IResourceMetricsProvider
{
    /// <summary>
    /// Each provider instance owns its own baselines, so rates are measured between successive
    /// calls on that instance.
    /// </summary>
    private readonly NetworkRateSampler _network = new();
    private readonly ProcessCpuSampler _processCpu = new();

    public abstract Task<ResourceSnapshot> SampleAsync(CancellationToken cancellationToken = default);

    protected ResourceSnapshot Snapshot(
        double? cpu,
        double? memory,
        double? temperature = null,
        double? gpu = null,
        double? read = null,
        double? write = null)
    {
        var (input, output) = _network.Sample();
        // Temperatures outside -30 to 130 °C become null rather than being clamped; percentages
        // are clamped to 0–100 and negative byte rates become null.
        return new ResourceSnapshot(
            DateTimeOffset.Now,
            ClampPercent(cpu),
            ClampPercent(memory),
            temperature is >= -30 and <= 130 ? temperature.Value : null,
            ClampPercent(gpu),
            input,
            output,
            NonNegative(read),
            NonNegative(write));
    }

    protected double? ProcessCpuPercent() => _processCpu.Sample();

    /// <summary>
    /// NaN or infinity becomes null, while 150 becomes 100 and -5 becomes 0.
    /// </summary>
    private static double? ClampPercent(double? value) =>
        value is double v && !double.IsNaN(v) && !double.IsInfinity(v) ? Math.Clamp(v, 0, 100) : null;

    private static double? NonNegative(double? value) =>
        value is double v && !double.IsNaN(v) && !double.IsInfinity(v) && v >= 0 ? v : null;
}

internal sealed class FallbackResourceMetricsProvider : ResourceMetricsProviderBase
{
    public override Task<ResourceSnapshot> SampleAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var gc = GC.GetGCMemoryInfo();
        // This measures the managed heap as a share of the memory the runtime reports as
        // available, not system-wide usage; a zero total yields null to avoid dividing by zero.
        double? memory = gc.TotalAvailableMemoryBytes > 0
            ? GC.GetTotalMemory(false) * 100.0 / gc.TotalAvailableMemoryBytes
            : null;
        return Task.FromResult(Snapshot(ProcessCpuPercent(), memory));
    }
}

/// <summary>
/// Measures the current process's CPU share between calls, spread across all logical processors.
/// </summary>
internal sealed class ProcessCpuSampler
{
    private TimeSpan _lastCpu;
    private long _lastTicks;
    private bool _hasSample;

    public double? Sample()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            var cpu = process.TotalProcessorTime;
            var ticks = Stopwatch.GetTimestamp();
            // The first call only records a baseline and returns null.
            if (!_hasSample)
            {
                _lastCpu = cpu;
                _lastTicks = ticks;
                _hasSample = true;
                return null;
            }

            var elapsed = (ticks - _lastTicks) / (double)Stopwatch.Frequency;
            var usedCpu = (cpu - _lastCpu).TotalSeconds;
            _lastCpu = cpu;
            _lastTicks = ticks;
            if (elapsed <= 0) return null;
            // For example, 0.5 s of CPU time over 1 s of wall time on 4 processors gives 0.5 / 1 /
            // 4 × 100 = 12.5%.
            return Math.Clamp(usedCpu / elapsed / Math.Max(1, Environment.ProcessorCount) * 100, 0, 100);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Sums byte counters of active adapters and turns the change between calls into bytes per second.
/// </summary>
internal sealed class NetworkRateSampler
{
    private long _lastIn;
    private long _lastOut;
    private long _lastTicks;
    private bool _hasSample;

    public (double? Input, double? Output) Sample()
    {
        long input = 0, output = 0;
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Down, loopback and tunnel adapters are skipped so local or duplicated traffic is
                // not counted.
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;
                var stats = adapter.GetIPv4Statistics();
                if (stats.BytesReceived > 0) input += stats.BytesReceived;
                if (stats.BytesSent > 0) output += stats.BytesSent;
            }
        }
        catch
        {
            return (null, null);
        }

        var ticks = Stopwatch.GetTimestamp();
        // The first successful call stores totals and returns nulls; a failed enumeration leaves
        // the baseline untouched.
        if (!_hasSample)
        {
            _lastIn = input;
            _lastOut = output;
            _lastTicks = ticks;
            _hasSample = true;
            return (null, null);
        }

        var elapsed = (ticks - _lastTicks) / (double)Stopwatch.Frequency;
        // A total that shrinks, for example when an adapter disappears, counts as zero traffic
        // instead of a negative rate. A rise of 1,000,000 bytes over 2 s gives 500,000 B/s.
        var received = input >= _lastIn ? input - _lastIn : 0;
        var sent = output >= _lastOut ? output - _lastOut : 0;
        _lastIn = input;
        _lastOut = output;
        _lastTicks = ticks;
        return elapsed <= 0 ? (null, null) : (received / elapsed, sent / elapsed);
    }
}

/// <summary>
/// Reads CPU, memory, temperature, GPU and disk figures from /proc and /sys, keeping CPU and disk
/// counters between calls.
/// </summary>
internal sealed class LinuxResourceMetricsProvider : ResourceMetricsProviderBase
{
    private ulong _lastTotal;
    private ulong _lastIdle;
    private ulong _lastReadSectors;
    private ulong _lastWriteSectors;
    private long _lastIoTicks;
    private bool _hasCpu;
    private bool _hasIo;

    public override Task<ResourceSnapshot> SampleAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => Sample(cancellationToken), cancellationToken);

    private ResourceSnapshot Sample(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var cpu = ReadCpu();
        var memory = ReadMemory();
        var temperature = ReadTemperature();
        var gpu = ReadGpu();
        var (read, write) = ReadIo();
        return Snapshot(cpu, memory, temperature, gpu, read, write);
    }

    private double? ReadCpu()
    {
        try
        {
            // Only the aggregate "cpu " line is used; without it, the process's own CPU share is
            // returned instead.
            var line = File.ReadLines("/proc/stat").FirstOrDefault(x => x.StartsWith("cpu ", StringComparison.Ordinal));
            if (line is null) return ProcessCpuPercent();
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 5) return null;
            var values = parts.Skip(1).Select(x => ulong.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0).ToArray();
            var total = values.Aggregate(0UL, (sum, value) => sum + value);
            // values[3] and values[4] are the idle and iowait jiffies, both counted as idle; the
            // length check above guarantees values[3] exists.
            var idle = values[3] + (values.Length > 4 ? values[4] : 0);
            if (!_hasCpu)
            {
                _hasCpu = true;
                _lastTotal = total;
                _lastIdle = idle;
                return null;
            }
            var deltaTotal = total >= _lastTotal ? total - _lastTotal : 0;
            // If the idle counter went backwards, the whole interval is treated as idle, giving
            // 0%.
            var deltaIdle = idle >= _lastIdle ? idle - _lastIdle : deltaTotal;
            _lastTotal = total;
            _lastIdle = idle;
            // For example, a total delta of 1000 with an idle delta of 250 gives (1000 − 250) ×
            // 100 / 1000 = 75%; Math.Min keeps the unsigned subtraction from wrapping.
            return deltaTotal == 0 ? null : Math.Clamp((deltaTotal - Math.Min(deltaIdle, deltaTotal)) * 100.0 / deltaTotal, 0, 100);
        }
        catch
        {
            return ProcessCpuPercent();
        }
    }

    private static double? ReadMemory()
    {
        try
        {
            ulong total = 0, available = 0, free = 0, buffers = 0, cached = 0;
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                var parts = line.Split(':', 2);
                if (parts.Length != 2) continue;
                var value = parts[1].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                // The figures are in kB, but only their ratio is used, so the unit cancels out.
                if (!ulong.TryParse(value, out var parsed)) continue;
                switch (parts[0])
                {
                    case "MemTotal": total = parsed; break;
                    case "MemAvailable": available = parsed; break;
                    case "MemFree": free = parsed; break;
                    case "Buffers": buffers = parsed; break;
                    case "Cached": cached = parsed; break;
                }
            }
            if (total == 0) return null;
            // Older kernels may lack MemAvailable, so it is estimated from free, buffers and
            // cached memory. With MemTotal 16000000 and 4000000 available, usage is 75%.
            if (available == 0) available = free + buffers + cached;
            return Math.Clamp((total - Math.Min(total, available)) * 100.0 / total, 0, 100);
        }
        catch
        {
            return null;
        }
    }

    private static double? ReadTemperature()
    {
        try
        {
            var values = new List<double>();
            foreach (var path in Directory.EnumerateDirectories("/sys/class/thermal", "thermal_zone*"))
            {
                string text;
                try { text = File.ReadAllText(Path.Combine(path, "temp")); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                if (!long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var raw)) continue;
                // Zone values are in millidegrees, so 45000 becomes 45.0 °C; valid zones are
                // averaged.
                var value = raw / 1000.0;
                if (value is > -30 and < 130) values.Add(value);
            }
            return values.Count == 0 ? null : values.Average();
        }
        catch
        {
            return null;
        }
    }

    private static double? ReadGpu()
    {
        try
        {
            var values = new List<double>();
            foreach (var path in Directory.EnumerateDirectories("/sys/class/drm", "card*"))
            {
                var file = Path.Combine(path, "device", "gpu_busy_percent");
                if (!File.Exists(file)) continue;
                if (double.TryParse(File.ReadAllText(file).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    values.Add(value);
            }
            // The busiest card is reported when several expose gpu_busy_percent.
            return values.Count == 0 ? null : Math.Clamp(values.Max(), 0, 100);
        }
        catch
        {
            return null;
        }
    }

    private (double? Read, double? Write) ReadIo()
    {
        try
        {
            ulong readSectors = 0, writeSectors = 0;
            foreach (var line in File.ReadLines("/proc/diskstats"))
            {
                var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 10) continue;
                // Field 2 is the device name, field 5 the sectors read and field 9 the sectors
                // written.
                var name = p[2];
                // Loop, RAM and optical devices and partitions are skipped so they do not inflate
                // disk throughput.
                if (name.StartsWith("loop", StringComparison.Ordinal) ||
                    name.StartsWith("ram", StringComparison.Ordinal) ||
                    name.StartsWith("sr", StringComparison.Ordinal) ||
                    File.Exists(Path.Combine("/sys/class/block", name, "partition")))
                    continue;
                if (ulong.TryParse(p[5], out var read)) readSectors += read;
                if (ulong.TryParse(p[9], out var write)) writeSectors += write;
            }
            var ticks = Stopwatch.GetTimestamp();
            if (!_hasIo)
            {
                _hasIo = true;
                _lastReadSectors = readSectors;
                _lastWriteSectors = writeSectors;
                _lastIoTicks = ticks;
                return (null, null);
            }
            var seconds = (ticks - _lastIoTicks) / (double)Stopwatch.Frequency;
            var deltaRead = readSectors >= _lastReadSectors ? readSectors - _lastReadSectors : 0;
            var deltaWrite = writeSectors >= _lastWriteSectors ? writeSectors - _lastWriteSectors : 0;
            _lastReadSectors = readSectors;
            _lastWriteSectors = writeSectors;
            _lastIoTicks = ticks;
            // Diskstats sectors are 512-byte units, so 2048 sectors read over 2 s gives 2048 × 512
            // / 2 = 524288 B/s.
            return seconds <= 0 ? (null, null) : (deltaRead * 512.0 / seconds, deltaWrite * 512.0 / seconds);
        }
        catch
        {
            return (null, null);
        }
    }
}
