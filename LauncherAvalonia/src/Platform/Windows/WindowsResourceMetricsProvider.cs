using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LauncherAvalonia.Platform;

/// <summary>
/// Windows: CPU from GetSystemTimes, memory from GlobalMemoryStatusEx, disk throughput and GPU load
/// from the performance counters (PDH), as Task Manager shows them. Temperature needs admin rights
/// (WMI thermal zones), so it stays empty.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsResourceMetricsProvider : ResourceMetricsProviderBase
{
    private ulong _lastIdle, _lastKernel, _lastUser;
    private bool _hasCpu;
    private IntPtr _query, _read, _write, _gpu;
    private bool _pdhTried;

    public override Task<ResourceSnapshot> SampleAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var cpu = ReadCpu();
            var memory = ReadMemory();
            var (read, write, gpu) = ReadCounters();
            return Snapshot(cpu, memory, null, gpu, read, write);
        }, cancellationToken);

    private double? ReadCpu()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return ProcessCpuPercent();
        // Kernel time includes idle time.
        if (!_hasCpu) { (_lastIdle, _lastKernel, _lastUser, _hasCpu) = (idle, kernel, user, true); return null; }
        ulong dIdle = idle - _lastIdle, dTotal = kernel - _lastKernel + (user - _lastUser);
        (_lastIdle, _lastKernel, _lastUser) = (idle, kernel, user);
        return dTotal == 0 ? null : (dTotal - Math.Min(dIdle, dTotal)) * 100.0 / dTotal;
    }

    private static double? ReadMemory()
    {
        var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (!GlobalMemoryStatusEx(ref m) || m.ullTotalPhys == 0) return null;
        return (m.ullTotalPhys - Math.Min(m.ullAvailPhys, m.ullTotalPhys)) * 100.0 / m.ullTotalPhys;
    }

    private (double? Read, double? Write, double? Gpu) ReadCounters()
    {
        if (!_pdhTried)
        {
            _pdhTried = true;
            if (PdhOpenQuery(null, IntPtr.Zero, out _query) != 0) { _query = IntPtr.Zero; return (null, null, null); }
            PdhAddEnglishCounter(_query, @"\PhysicalDisk(_Total)\Disk Read Bytes/sec", IntPtr.Zero, out _read);
            PdhAddEnglishCounter(_query, @"\PhysicalDisk(_Total)\Disk Write Bytes/sec", IntPtr.Zero, out _write);
            // Machines without a WDDM 2 driver have no GPU Engine counters; the GPU then stays empty.
            PdhAddEnglishCounter(_query, @"\GPU Engine(*engtype_3D)\Utilization Percentage", IntPtr.Zero, out _gpu);
            // Rates need two collections: this one is the baseline.
            PdhCollectQueryData(_query);
            return (null, null, null);
        }
        if (_query == IntPtr.Zero || PdhCollectQueryData(_query) != 0) return (null, null, null);
        return (Value(_read), Value(_write), GpuTotal());
    }

    private static double? Value(IntPtr counter)
    {
        if (counter == IntPtr.Zero) return null;
        return PdhGetFormattedCounterValue(counter, PDH_FMT_DOUBLE, IntPtr.Zero, out var v) == 0 && v.CStatus == 0 ? v.doubleValue : null;
    }

    /// <summary>The 3D engines of every process together, as Task Manager's GPU figure.</summary>
    private double? GpuTotal()
    {
        if (_gpu == IntPtr.Zero) return null;
        uint size = 0, count;
        if (PdhGetFormattedCounterArray(_gpu, PDH_FMT_DOUBLE, ref size, out count, IntPtr.Zero) != PDH_MORE_DATA || size == 0) return null;
        var buf = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArray(_gpu, PDH_FMT_DOUBLE, ref size, out count, buf) != 0) return null;
            int stride = Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM>();
            double sum = 0;
            for (int i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<PDH_FMT_COUNTERVALUE_ITEM>(buf + i * stride);
                if (item.Value.CStatus == 0) sum += item.Value.doubleValue;
            }
            return sum;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PDH_FMT_COUNTERVALUE { public uint CStatus; public double doubleValue; }

    [StructLayout(LayoutKind.Sequential)]
    private struct PDH_FMT_COUNTERVALUE_ITEM { public IntPtr szName; public PDH_FMT_COUNTERVALUE Value; }

    private const uint PDH_FMT_DOUBLE = 0x200;
    private const int PDH_MORE_DATA = unchecked((int)0x800007D2);

    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern int PdhOpenQuery(string? source, IntPtr user, out IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern int PdhAddEnglishCounter(IntPtr query, string path, IntPtr user, out IntPtr counter);
    [DllImport("pdh.dll")] private static extern int PdhCollectQueryData(IntPtr query);
    [DllImport("pdh.dll")] private static extern int PdhGetFormattedCounterValue(IntPtr counter, uint format, IntPtr type, out PDH_FMT_COUNTERVALUE value);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhGetFormattedCounterArrayW")]
    private static extern int PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint size, out uint count, IntPtr items);
}
