using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace LauncherAvalonia.Platform;

/// <summary>
/// macOS: CPU and memory from the Mach host statistics (memory used as Activity Monitor counts it:
/// app memory + wired + compressed); disk throughput and GPU load from the I/O registry (ioreg).
/// The sensors need the private SMC interface, so temperature stays empty.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacResourceMetricsProvider : ResourceMetricsProviderBase
{
    private readonly uint _host = mach_host_self();
    private uint[]? _lastTicks;
    private ulong _lastRead, _lastWrite;
    private long _lastIoTicks;
    private bool _hasIo;

    public override async Task<ResourceSnapshot> SampleAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var cpu = ReadCpu();
        var memory = ReadMemory();
        var io = await Ioreg(["-r", "-w", "0", "-d", "1", "-c", "IOBlockStorageDriver", "-k", "Statistics"], cancellationToken);
        var gpuText = await Ioreg(["-r", "-w", "0", "-d", "1", "-c", "IOAccelerator"], cancellationToken);
        var (read, write) = io == null ? (null, null) : IoRates(IoBytes(io));
        return Snapshot(cpu, memory, null, gpuText == null ? null : GpuPercent(gpuText), read, write);
    }

    private double? ReadCpu()
    {
        // user, system, idle, nice ticks since boot.
        var info = new uint[4];
        int count = 4;
        if (host_statistics(_host, HOST_CPU_LOAD_INFO, info, ref count) != 0) return ProcessCpuPercent();
        var last = _lastTicks;
        _lastTicks = info;
        if (last == null) return null;
        ulong total = 0;
        for (int i = 0; i < 4; i++) total += info[i] - last[i];
        ulong idle = info[2] - last[2];
        return total == 0 ? null : (total - Math.Min(idle, total)) * 100.0 / total;
    }

    private double? ReadMemory()
    {
        var vm = new uint[38];
        int count = vm.Length;
        if (host_statistics64(_host, HOST_VM_INFO64, vm, ref count) != 0) return null;
        if (host_page_size(_host, out var page) != 0) return null;
        long total = 0;
        nuint size = (nuint)sizeof(long);
        if (sysctlbyname("hw.memsize", ref total, ref size, IntPtr.Zero, 0) != 0 || total <= 0) return null;
        // vm_statistics64: wire_count [3], purgeable [22], compressor_page_count [32], internal_page_count [35].
        ulong app = vm[35] >= vm[22] ? vm[35] - vm[22] : 0;
        return (app + vm[3] + vm[32]) * (double)page * 100.0 / total;
    }

    private (double? Read, double? Write) IoRates((ulong Read, ulong Write) now)
    {
        var ticks = Stopwatch.GetTimestamp();
        var (lastRead, lastWrite, lastTicks, had) = (_lastRead, _lastWrite, _lastIoTicks, _hasIo);
        (_lastRead, _lastWrite, _lastIoTicks, _hasIo) = (now.Read, now.Write, ticks, true);
        if (!had) return (null, null);
        var seconds = (ticks - lastTicks) / (double)Stopwatch.Frequency;
        if (seconds <= 0) return (null, null);
        // A disk that went away makes the sums drop; that interval counts as no traffic.
        return ((now.Read >= lastRead ? now.Read - lastRead : 0) / seconds, (now.Write >= lastWrite ? now.Write - lastWrite : 0) / seconds);
    }

    private static async Task<string?> Ioreg(string[] args, CancellationToken ct)
    {
        try
        {
            var r = await NetworkProcess.RunAsync("/usr/sbin/ioreg", args, TimeSpan.FromSeconds(3), ct);
            return r.ExitCode == 0 ? r.Output : null;
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    private static readonly Regex ReadBytes = new(@"""Bytes \(Read\)""=(\d+)"), WriteBytes = new(@"""Bytes \(Write\)""=(\d+)"),
        Utilization = new(@"""Device Utilization %""=(\d+)");

    /// <summary>The read and written byte counters of every block storage driver, summed.</summary>
    internal static (ulong Read, ulong Write) IoBytes(string ioreg)
    {
        ulong Sum(Regex re) => re.Matches(ioreg).Aggregate(0UL, (s, m) => s + ulong.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
        return (Sum(ReadBytes), Sum(WriteBytes));
    }

    /// <summary>The busiest accelerator's utilisation; null when no accelerator reports one.</summary>
    internal static double? GpuPercent(string ioreg)
    {
        var values = Utilization.Matches(ioreg).Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToList();
        return values.Count == 0 ? null : values.Max();
    }

    private const int HOST_CPU_LOAD_INFO = 3, HOST_VM_INFO64 = 4;

    [DllImport("libSystem.dylib")] private static extern uint mach_host_self();
    [DllImport("libSystem.dylib")] private static extern int host_statistics(uint host, int flavor, uint[] info, ref int count);
    [DllImport("libSystem.dylib")] private static extern int host_statistics64(uint host, int flavor, uint[] info, ref int count);
    [DllImport("libSystem.dylib")] private static extern int host_page_size(uint host, out nuint size);
    [DllImport("libSystem.dylib")] private static extern int sysctlbyname(string name, ref long value, ref nuint size, IntPtr newp, nuint newlen);
}
