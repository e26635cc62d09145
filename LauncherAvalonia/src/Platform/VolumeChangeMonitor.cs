/*
 * Watches the set of mounted volumes, drive letters and network shares, and raises a Changed event
 * listing the keys that were added, removed or changed in value. Each platform class supplies a
 * Capture snapshot that maps a path to a descriptive string. The shared base class runs a
 * background loop that waits for a signal or a 30-second timeout, takes a new snapshot, compares
 * it with the last one and raises the event. Platform listeners, such as Linux mount polling,
 * macOS Disk Arbitration callbacks, and Windows device-change messages passed in through
 * NotifyWindowsDeviceChange, only wake that loop early. Start must be called to begin, and Dispose
 * cancels the loop and stops the listener.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace LauncherAvalonia.Platform;

/// <summary>
/// Carries one change between two snapshots. Entries are snapshot keys, so they may be filesystem
/// paths or, on Windows, keys that start with "network:". A platform notification can raise the
/// event even when all three lists are empty.
/// </summary>
public sealed class VolumeTopologyChangedEventArgs : EventArgs
{
    public IReadOnlyList<string> Added { get; }

    public IReadOnlyList<string> Removed { get; }

    public IReadOnlyList<string> Updated { get; }

    /// <summary>
    /// Internal, so only the monitor creates it. The arrays are stored as given and exposed through
    /// the read-only list interface.
    /// </summary>
    internal VolumeTopologyChangedEventArgs(string[] added, string[] removed, string[] updated)
    {
        Added = added;
        Removed = removed;
        Updated = updated;
    }
}

public static class VolumeChangeMonitor
{
    /// <summary>
    /// Creates one implementation per process the first time Current is read. It checks Windows,
    /// then Linux, then macOS, and falls back to plain DriveInfo polling. Lazy's default
    /// thread-safety mode means concurrent first reads still produce a single instance.
    /// </summary>
    private static readonly Lazy<IVolumeChangeMonitor> _current = new(() =>
    {
        if (OperatingSystem.IsWindows()) return new WindowsVolumeChangeMonitor();
        if (OperatingSystem.IsLinux()) return new LinuxVolumeChangeMonitor();
        if (OperatingSystem.IsMacOS()) return new MacVolumeChangeMonitor();
        return new DriveInfoVolumeChangeMonitor();
    });

    public static IVolumeChangeMonitor Current => _current.Value;

    /// <summary>
    /// Checking IsValueCreated first means a device message that arrives before anyone reads
    /// Current does not create a monitor. On other platforms the type test fails, so nothing
    /// happens.
    /// </summary>
    public static void NotifyWindowsDeviceChange()
    {
        if (_current.IsValueCreated && _current.Value is WindowsVolumeChangeMonitor monitor)
        {
            monitor.NotifySystemChange();
        }
    }
}

/// <summary>
/// Owns the refresh loop, the wake-up signal and the Changed event. Subclasses only define Capture
/// and, if needed, the listener start and stop hooks.
/// </summary>
internal abstract class PollingVolumeChangeMonitor : IVolumeChangeMonitor
{
    /// <summary>
    /// One token controls both the monitor loop and any listener started from
    /// StartSystemNotifications. Dispose cancels it first and then disposes it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Works as a coalescing wake-up flag because the count is capped at one: any number of
    /// RequestRefresh calls before the loop wakes produce a single refresh. The timeout passed to
    /// WaitAsync also makes it the poll timer.
    /// </summary>
    private readonly SemaphoreSlim _refreshSignal = new(0, 1);
    private readonly TimeSpan _pollInterval;
    /// <summary>
    /// These flags are ints because they are flipped with Interlocked.Exchange, which has no bool
    /// overload.
    /// </summary>
    private int _forceNotifyOnRefresh;
    private int _started;

    public event EventHandler<VolumeTopologyChangedEventArgs>? Changed;

    protected PollingVolumeChangeMonitor(TimeSpan? pollInterval = null)
    {
        // A null argument means the 30-second default. The Windows class passes 30 seconds
        // explicitly, and the other classes pass nothing.
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Must return a new dictionary on each call, because the loop keeps the previous one for
    /// comparison. Exceptions thrown here are logged, and that cycle is skipped.
    /// </summary>
    protected abstract Dictionary<string, string> Capture();

    /// <summary>
    /// Runs once from Start on the caller's thread. The overrides shown start their own background
    /// thread instead of blocking.
    /// </summary>
    protected virtual void StartSystemNotifications(CancellationToken cancellationToken) { }

    protected virtual void StopSystemNotifications() { }

    /// <summary>
    /// The comparer decides whether keys that differ only in case count as the same path. Windows
    /// snapshots ignore case, so "c:\" and "C:\" are one key.
    /// </summary>
    protected static Dictionary<string, string> NewSnapshot(bool ignoreCase)
        => new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>
    /// The force flag is set before the signal is released, so it is already visible when the woken
    /// loop reads and clears it after capturing. For example, a forced request with no actual
    /// difference still raises Changed with three empty lists.
    /// </summary>
    protected void RequestRefresh(bool notifyWhenUnchanged = false)
    {
        if (notifyWhenUnchanged)
        {
            Interlocked.Exchange(ref _forceNotifyOnRefresh, 1);
        }

        try
        {
            _refreshSignal.Release();
        }
        catch (SemaphoreFullException)
        {
            // A refresh is already queued; the queued refresh will capture this change.
        }
    }

    public void Start()
    {
        // Only the first call does anything; later calls return at once.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;

        // The loop runs on the thread pool and its Task is discarded, so its failures show up only
        // through the LogCrash calls inside it.
        _ = Task.Run(() => MonitorAsync(_stop.Token));

        try
        {
            // If the listener fails to start, the error is logged and polling carries on with its
            // timer alone.
            StartSystemNotifications(_stop.Token);
        }
        catch (Exception ex)
        {
            Program.LogCrash("Platform.VolumeMonitor.SystemListener", ex);
        }
    }

    private async Task MonitorAsync(CancellationToken cancellationToken)
    {
        // Keeps trying to get a baseline snapshot, waiting for a signal or the poll interval
        // between failures. No event is raised for the baseline, so volumes present at startup
        // never appear as Added.
        Dictionary<string, string>? previous = null;
        while (previous == null && !cancellationToken.IsCancellationRequested)
        {
            try { previous = Capture(); }
            catch (Exception ex) { Program.LogCrash("Platform.VolumeMonitor.InitialSnapshot", ex); }

            if (previous == null)
            {
                // A timeout and a signal both just lead to another capture attempt.
                try { await _refreshSignal.WaitAsync(_pollInterval, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            // Each pass wakes on whichever comes first: a refresh signal or the end of the poll
            // interval.
            try { await _refreshSignal.WaitAsync(_pollInterval, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            Dictionary<string, string> current;
            try { current = Capture(); }
            catch (Exception ex)
            {
                Program.LogCrash("Platform.VolumeMonitor.Snapshot", ex);
                // A failed capture keeps the old baseline, so the next successful snapshot is
                // compared against it.
                continue;
            }

            // Keys are compared using the dictionaries' own comparers, and values are compared
            // ordinally. Example: previous {C:\→"3|", E:\→"2|"} and current {C:\→"3|", F:\→"2|"}
            // give Added [F:\], Removed [E:\] and Updated [].
            var added = current.Keys.Where(path => !previous!.ContainsKey(path)).ToArray();
            var removed = previous!.Keys.Where(path => !current.ContainsKey(path)).ToArray();
            var updated = current.Keys.Where(path =>
                previous!.TryGetValue(path, out var previousValue) &&
                !string.Equals(previousValue, current[path], StringComparison.Ordinal)).ToArray();
            // The flag is read and cleared after every successful capture, whether or not anything
            // differs.
            var forceNotify = Interlocked.Exchange(ref _forceNotifyOnRefresh, 0) != 0;

            if (added.Length > 0 || removed.Length > 0 || updated.Length > 0 || forceNotify)
            {
                // The baseline is replaced only when an event is raised; otherwise the new
                // snapshot has the same entries anyway. Handlers run on the thread-pool thread,
                // and their exceptions are logged so one faulty handler cannot stop the loop.
                previous = current;
                try { Changed?.Invoke(this, new VolumeTopologyChangedEventArgs(added, removed, updated)); }
                catch (Exception ex) { Program.LogCrash("Platform.VolumeMonitor.Listener", ex); }
            }
        }
    }

    public void Dispose()
    {
        // Cancelling first ends the loop's WaitAsync and lets listener threads see the token
        // before the stop hook runs.
        _stop.Cancel();
        try { StopSystemNotifications(); }
        catch (Exception ex) { Program.LogCrash("Platform.VolumeMonitor.StopSystemListener", ex); }
        _stop.Dispose();
    }
}

/// <summary>
/// Snapshots drive letters plus connected disk network resources, using case-insensitive keys. It
/// polls every 30 seconds, and NotifySystemChange forces an immediate refresh that always raises an
/// event.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsVolumeChangeMonitor : PollingVolumeChangeMonitor
{
    private const int ErrorMoreData = 234, ErrorNoMoreItems = 259, ResourceConnected = 1, ResourceTypeDisk = 1;

    /// <summary>
    /// Managed layout of the NETRESOURCEW record that WNetEnumResource writes. Its string members
    /// stay raw pointers into the enumeration buffer, so they are read with PtrToStringUni before
    /// that buffer is freed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetworkResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public nint LocalName;
        public nint RemoteName;
        public nint Comment;
        public nint Provider;
    }

    public WindowsVolumeChangeMonitor() : base(TimeSpan.FromSeconds(30)) { }

    internal void NotifySystemChange() => RequestRefresh(notifyWhenUnchanged: true);

    protected override Dictionary<string, string> Capture()
    {
        // GetLogicalDrives returns a bitmask with bit 0 for A through bit 25 for Z. Zero means
        // failure, and the thrown exception makes the loop log it and skip this cycle.
        var drives = GetLogicalDrives();
        if (drives == 0) throw new Win32Exception(Marshal.GetLastWin32Error());

        var snapshot = NewSnapshot(ignoreCase: true);
        for (var i = 0; i < 26; i++)
        {
            // Example: a mask of 0b1100 has bits 2 and 3 set, which gives entries for C:\ and D:\.
            if ((drives & (1u << i)) == 0) continue;

            var root = $"{(char)('A' + i)}:";
            var path = root + @"\";
            var type = GetDriveTypeW(path);
            var networkPath = "";
            // For drive type 4 the value also includes RemotePath from HKCU\Network\<letter>, so
            // pointing a letter at another share shows up as Updated. Any registry error leaves
            // the path empty.
            if (type == 4)
            {
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey($@"Network\{root[0]}");
                    networkPath = key?.GetValue("RemotePath") as string ?? "";
                }
                catch { }
            }
            // The value has the form "type|remote", for example "3|" for a drive with no remote
            // path.
            snapshot[path] = $"{type}|{networkPath}";
        }
        // Network keys start with "network:", so they cannot collide with drive-root keys such as
        // "C:\".
        AddConnectedNetworkResources(snapshot);

        return snapshot;
    }

    private static void AddConnectedNetworkResources(Dictionary<string, string> snapshot)
    {
        var enumHandle = IntPtr.Zero;
        var buffer = IntPtr.Zero;
        try
        {
            // Any nonzero result skips network entries entirely; the drive letters already
            // captured are kept.
            if (WNetOpenEnum(ResourceConnected, ResourceTypeDisk, 0, IntPtr.Zero, out enumHandle) != 0)
                return;

            var bufferSize = 64 * 1024;
            buffer = Marshal.AllocHGlobal(bufferSize);
            var resourceSize = Marshal.SizeOf<NetworkResource>();
            while (true)
            {
                // A count of -1 asks for as many entries as fit. requestedSize is passed by
                // reference, so it is reset to the current buffer size before each call.
                var entryCount = -1;
                var requestedSize = bufferSize;
                var rc = WNetEnumResource(enumHandle, ref entryCount, buffer, ref requestedSize);
                if (rc == ErrorNoMoreItems) break;
                if (rc == ErrorMoreData)
                {
                    // The buffer is enlarged only when the API asks for more than is currently
                    // allocated, and only up to 4 MiB; otherwise enumeration stops. Entries added
                    // by earlier batches are kept either way.
                    if (requestedSize <= bufferSize || requestedSize > 4 * 1024 * 1024) break;
                    Marshal.FreeHGlobal(buffer);
                    bufferSize = requestedSize;
                    buffer = Marshal.AllocHGlobal(bufferSize);
                    continue;
                }
                // Entries arrive in batches, and the outer loop keeps asking until
                // ErrorNoMoreItems, an error, or an empty batch.
                if (rc != 0 || entryCount <= 0) break;

                for (var i = 0; i < entryCount; i++)
                {
                    var resource = Marshal.PtrToStructure<NetworkResource>(IntPtr.Add(buffer, i * resourceSize));
                    var localName = Marshal.PtrToStringUni(resource.LocalName) ?? "";
                    var remoteName = Marshal.PtrToStringUni(resource.RemoteName) ?? "";
                    var providerName = Marshal.PtrToStringUni(resource.Provider) ?? "";
                    // Mapped resources are keyed by their local name and unmapped ones by their
                    // remote name. Entries with neither are skipped, and a later duplicate
                    // overwrites an earlier one.
                    var key = localName.Length > 0 ? localName : remoteName;
                    if (key.Length == 0) continue;

                    snapshot["network:" + key] = remoteName + "|" + providerName;
                }
            }
        }
        catch
        {
            // Network discovery is best-effort. Drive-letter topology can still be refreshed.
        }
        finally
        {
            // The finally block frees whichever buffer is current, including one reallocated
            // inside the loop, and closes the handle even after an exception.
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            if (enumHandle != IntPtr.Zero) WNetCloseEnum(enumHandle);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetLogicalDrives();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetDriveTypeW(string rootPathName);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetOpenEnum(
        int scope,
        int type,
        int usage,
        nint netResource,
        out nint enumHandle);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetEnumResource(
        nint enumHandle,
        ref int count,
        nint buffer,
        ref int bufferSize);

    [DllImport("mpr.dll")]
    private static extern int WNetCloseEnum(nint enumHandle);
}

/// <summary>
/// Snapshots the mount table from /proc/self/mountinfo plus subdirectories of remote-desktop drive
/// redirection folders. A background thread polls /proc/self/mounts and forces a refresh whenever
/// poll reports priority data.
/// </summary>
internal sealed class LinuxVolumeChangeMonitor : PollingVolumeChangeMonitor
{
    private const short PollPriority = 0x0002;
    private const int PollTimeoutMilliseconds = 30_000;
    /// <summary>
    /// Only the first poll failure is logged, so a persistent error does not fill the log every 30
    /// seconds.
    /// </summary>
    private int _pollErrorLogged;

    /// <summary>
    /// Field order matches the native pollfd record expected by poll.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PollDescriptor
    {
        public int FileDescriptor;
        public short Events;
        public short ReturnedEvents;
    }

    protected override void StartSystemNotifications(CancellationToken cancellationToken)
    {
        // A dedicated background thread is used because it blocks in poll for long stretches, and
        // being a background thread it does not keep the process alive.
        var thread = new Thread(() => WatchMountChanges(cancellationToken))
        {
            IsBackground = true,
            Name = "LightExplorer Linux mount notifications"
        };
        thread.Start();
    }

    private void WatchMountChanges(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                using var stream = new FileStream(
                    "/proc/self/mounts",
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite);
                // The raw descriptor is valid only while the stream is open, which the using
                // declaration ensures for this pass.
                var descriptor = new PollDescriptor
                {
                    FileDescriptor = stream.SafeFileHandle.DangerousGetHandle().ToInt32(),
                    Events = PollPriority
                };
                // Dispose does not interrupt this wait, because no stop hook is overridden here.
                // The thread can therefore notice cancellation up to about 30 seconds later.
                var result = Poll(ref descriptor, 1, PollTimeoutMilliseconds);
                if (cancellationToken.IsCancellationRequested) break;

                if (result < 0)
                {
                    var error = Marshal.GetLastWin32Error();
                    // Error 4 is retried at once without logging; any other error is thrown into
                    // the catch below.
                    if (error == 4) continue;
                    throw new Win32Exception(error);
                }

                if (result > 0 && (descriptor.ReturnedEvents & PollPriority) != 0)
                {
                    // Forces an event even if comparing the snapshots finds no difference.
                    RequestRefresh(notifyWhenUnchanged: true);
                }
            }
            catch (Exception ex)
            {
                if (Interlocked.Exchange(ref _pollErrorLogged, 1) == 0)
                {
                    Program.LogCrash("Platform.VolumeMonitor.LinuxPoll", ex);
                }
                // Waiting 30 seconds before reopening prevents a tight failure loop; this sleep
                // does not observe cancellation.
                Thread.Sleep(TimeSpan.FromSeconds(30));
            }
        }
    }

    [DllImport("libc", EntryPoint = "poll", SetLastError = true)]
    private static extern int Poll(ref PollDescriptor descriptors, nuint descriptorCount, int timeoutMilliseconds);

    /// <summary>
    /// Example: the line "25 1 8:1 / /media/usb rw - vfat /dev/sdb1 rw" has the separator at index
    /// 6. It yields key "/media/usb" and value "vfat|/dev/sdb1".
    /// </summary>
    protected override Dictionary<string, string> Capture()
    {
        var result = NewSnapshot(ignoreCase: false);
        foreach (var line in File.ReadLines("/proc/self/mountinfo"))
        {
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var separator = Array.IndexOf(fields, "-");
            // Skips lines with fewer than seven fields, no "-" field, or too few fields after the
            // first "-".
            if (fields.Length < 7 || separator < 0 || separator + 2 >= fields.Length) continue;

            var mountPoint = Decode(fields[4]);
            var filesystemType = fields[separator + 1];
            var source = Decode(fields[separator + 2]);
            // A later line for the same mount point overwrites an earlier one, so stacked mounts
            // keep the last entry read.
            result[mountPoint] = filesystemType + "|" + source;
        }
        AddRedirectedDriveDirectories(result);
        return result;
    }

    /// <summary>
    /// Each subdirectory becomes a "redirected-drive" entry, so redirected drives appear as Added
    /// or Removed. Distinct prevents scanning the same folder twice when the home directory is
    /// /root.
    /// </summary>
    private static void AddRedirectedDriveDirectories(Dictionary<string, string> snapshot)
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var directories = new List<string>();
        if (!string.IsNullOrEmpty(userProfile))
        {
            directories.Add(Path.Combine(userProfile, "thinclient_drives"));
            directories.Add(Path.Combine(userProfile, "tsclient"));
        }
        directories.Add("/root/thinclient_drives");
        directories.Add("/root/tsclient");

        foreach (var directory in directories.Distinct(StringComparer.Ordinal))
        {
            try
            {
                foreach (var child in Directory.EnumerateDirectories(directory))
                {
                    snapshot[Path.GetFullPath(child)] = "redirected-drive";
                }
            }
            catch
            {
                // The directory may not exist, or this process may not have traversal permission.
            }
        }
    }

    /// <summary>
    /// The backslash escape is decoded last, so an encoded literal backslash followed by 040 is not
    /// turned into a space. Example: "/media/My\040Disk" becomes "/media/My Disk".
    /// </summary>
    private static string Decode(string value)
        => value.Replace(@"\040", " ", StringComparison.Ordinal)
                .Replace(@"\011", "\t", StringComparison.Ordinal)
                .Replace(@"\012", "\n", StringComparison.Ordinal)
                .Replace(@"\134", "\\", StringComparison.Ordinal);
}

/// <summary>
/// Reuses DriveInfo snapshots and adds Disk Arbitration callbacks. These run on a dedicated
/// thread's CoreFoundation run loop, and each callback forces a refresh.
/// </summary>
internal sealed class MacVolumeChangeMonitor : DriveInfoVolumeChangeMonitor
{
    private const string DiskArbitration = "/System/Library/Frameworks/DiskArbitration.framework/DiskArbitration";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const uint Utf8Encoding = 0x08000100;

    /// <summary>
    /// The delegates are kept in static fields so the collector does not reclaim them while native
    /// code holds function pointers to them. The appeared and disappeared callbacks share one
    /// handler.
    /// </summary>
    private static readonly DiskCallback DiskAppeared = OnDiskChanged;
    private static readonly DiskCallback DiskDisappeared = OnDiskChanged;
    private static readonly DiskDescriptionChangedCallback DiskDescriptionChanged = OnDiskDescriptionChanged;
    /// <summary>
    /// Guards _session and _runLoop, which the listener thread writes and the Dispose caller's
    /// thread reads.
    /// </summary>
    private readonly object _listenerSync = new();
    private nint _runLoop;
    private nint _session;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DiskCallback(nint disk, nint context);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DiskDescriptionChangedCallback(
        nint disk,
        nint changedKeys,
        nint context);

    [DllImport(DiskArbitration)]
    private static extern nint DASessionCreate(nint allocator);

    [DllImport(DiskArbitration)]
    private static extern void DARegisterDiskAppearedCallback(
        nint session,
        nint match,
        DiskCallback callback,
        nint context);

    [DllImport(DiskArbitration)]
    private static extern void DARegisterDiskDisappearedCallback(
        nint session,
        nint match,
        DiskCallback callback,
        nint context);

    [DllImport(DiskArbitration)]
    private static extern void DARegisterDiskDescriptionChangedCallback(
        nint session,
        nint match,
        nint changedKeys,
        DiskDescriptionChangedCallback callback,
        nint context);

    [DllImport(DiskArbitration)]
    private static extern void DASessionScheduleWithRunLoop(
        nint session,
        nint runLoop,
        nint runLoopMode);

    [DllImport(DiskArbitration)]
    private static extern void DASessionUnscheduleFromRunLoop(
        nint session,
        nint runLoop,
        nint runLoopMode);

    [DllImport(CoreFoundation)]
    private static extern nint CFRunLoopGetCurrent();

    [DllImport(CoreFoundation)]
    private static extern int CFRunLoopRunInMode(
        nint runLoopMode,
        double seconds,
        byte returnAfterSourceHandled);

    [DllImport(CoreFoundation)]
    private static extern nint CFStringCreateWithCString(
        nint allocator,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value,
        uint encoding);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint value);

    [DllImport(CoreFoundation)]
    private static extern void CFRunLoopStop(nint runLoop);

    protected override void StartSystemNotifications(CancellationToken cancellationToken)
    {
        var thread = new Thread(() => RunDiskArbitrationListener(cancellationToken))
        {
            IsBackground = true,
            Name = "LightExplorer macOS disk notifications"
        };
        thread.Start();
    }

    /// <summary>
    /// Stopping the run loop makes CFRunLoopRunInMode return early, after which the listener sees
    /// the already-cancelled token and exits. If the loop is not yet published, nothing is stopped
    /// here.
    /// </summary>
    protected override void StopSystemNotifications()
    {
        nint runLoop;
        lock (_listenerSync) runLoop = _runLoop;
        if (runLoop != IntPtr.Zero) CFRunLoopStop(runLoop);
    }

    /// <summary>
    /// The run loop belongs to the calling thread, so it must be obtained on this thread before the
    /// session is scheduled on it.
    /// </summary>
    private void RunDiskArbitrationListener(CancellationToken cancellationToken)
    {
        nint session = IntPtr.Zero;
        nint mode = IntPtr.Zero;
        nint runLoop = IntPtr.Zero;
        GCHandle contextHandle = default;

        try
        {
            session = DASessionCreate(IntPtr.Zero);
            if (session == IntPtr.Zero)
            {
                throw new InvalidOperationException("DASessionCreate returned null.");
            }
            mode = CFStringCreateWithCString(
                IntPtr.Zero,
                "kCFRunLoopDefaultMode",
                Utf8Encoding);
            if (mode == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    "Could not create the Core Foundation run-loop mode.");
            }
            runLoop = CFRunLoopGetCurrent();
            if (runLoop == IntPtr.Zero)
            {
                throw new InvalidOperationException("CFRunLoopGetCurrent returned null.");
            }

            // The GCHandle context lets the static callbacks find this instance. It is freed only
            // after the session has been unscheduled.
            contextHandle = GCHandle.Alloc(this);
            var context = GCHandle.ToIntPtr(contextHandle);
            DARegisterDiskAppearedCallback(session, IntPtr.Zero, DiskAppeared, context);
            DARegisterDiskDisappearedCallback(session, IntPtr.Zero, DiskDisappeared, context);
            // No match dictionary and no key filter are given for any of the three callbacks.
            DARegisterDiskDescriptionChangedCallback(
                session,
                IntPtr.Zero,
                IntPtr.Zero,
                DiskDescriptionChanged,
                context);
            DASessionScheduleWithRunLoop(session, runLoop, mode);
            lock (_listenerSync)
            {
                _session = session;
                _runLoop = runLoop;
            }

            while (!cancellationToken.IsCancellationRequested)
            {
                // Each run lasts at most 30 seconds and returns after one source is handled, so
                // the cancellation check runs again.
                CFRunLoopRunInMode(mode, 30, 1);
            }
        }
        catch (Exception ex)
        {
            Program.LogCrash("Platform.VolumeMonitor.MacDiskArbitration", ex);
        }
        finally
        {
            // The session is unscheduled only if all three handles were obtained. Only the session
            // and the mode string, which this method created, are released.
            if (session != IntPtr.Zero && runLoop != IntPtr.Zero && mode != IntPtr.Zero)
            {
                try { DASessionUnscheduleFromRunLoop(session, runLoop, mode); }
                catch { }
            }
            if (session != IntPtr.Zero) CFRelease(session);
            if (mode != IntPtr.Zero) CFRelease(mode);
            if (contextHandle.IsAllocated) contextHandle.Free();
            // Clearing the published handles stops a later StopSystemNotifications from stopping
            // the run loop of a finished thread.
            lock (_listenerSync)
            {
                _session = IntPtr.Zero;
                _runLoop = IntPtr.Zero;
            }
        }
    }

    private static void OnDiskChanged(nint disk, nint context)
    {
        NotifyFromContext(context);
    }

    private static void OnDiskDescriptionChanged(
        nint disk,
        nint changedKeys,
        nint context)
    {
        NotifyFromContext(context);
    }

    /// <summary>
    /// Exceptions are caught and logged here instead of propagating out of a native callback. A
    /// zero context, or a target of another type, is ignored.
    /// </summary>
    private static void NotifyFromContext(nint context)
    {
        try
        {
            if (context == IntPtr.Zero) return;
            var handle = GCHandle.FromIntPtr(context);
            if (handle.Target is MacVolumeChangeMonitor monitor)
            {
                monitor.RequestRefresh(notifyWhenUnchanged: true);
            }
        }
        catch (Exception ex)
        {
            Program.LogCrash("Platform.VolumeMonitor.MacCallback", ex);
        }
    }
}

/// <summary>
/// Polls DriveInfo: the plain form on other systems, and the snapshot that the macOS disk
/// notifications refresh.
/// </summary>
internal class DriveInfoVolumeChangeMonitor : PollingVolumeChangeMonitor
{
    /// <summary>
    /// Keys are root directory full names and values are DriveType names, so a drive whose type
    /// changes appears as Updated. Roots with empty names are skipped.
    /// </summary>
    protected override Dictionary<string, string> Capture()
    {
        var result = NewSnapshot(ignoreCase: false);
        foreach (var drive in DriveInfo.GetDrives())
        {
            var path = drive.RootDirectory.FullName;
            if (!string.IsNullOrEmpty(path)) result[path] = drive.DriveType.ToString();
        }
        return result;
    }
}
