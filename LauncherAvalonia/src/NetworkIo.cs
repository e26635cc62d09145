/*
 * Gives callers a timeout around filesystem and network calls that can block for a long time, such
 * as probes of unreachable shares. RunAsync and RunWithActivityAsync each take one of four shared
 * slots, run the work on a dedicated long-running thread, and race it against a delay. When the
 * caller gives up, the slot stays held until the abandoned work finishes, so slot-holding work
 * never exceeds four threads. IsNetworkPathAsync decides whether paths may be remote from string
 * prefixes, Linux mountinfo filesystem types or Windows drive types, and answers true whenever a
 * probe times out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia;

internal static class NetworkIo
{
    /// <summary>
    /// Used by RunAsync and WithTimeoutAsync when no timeout is passed.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Idle limit (time without a progress report) used by RunWithActivityAsync when none is
    /// passed.
    /// </summary>
    public static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan IconTimeout = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Shared by every bounded method. A slot is returned only when its worker thread actually
    /// ends, not when the caller stops waiting.
    /// </summary>
    private static readonly SemaphoreSlim Slots = new(4, 4);
    /// <summary>
    /// Matched case-insensitively against the filesystem type field that follows " - " in each
    /// mountinfo line.
    /// </summary>
    internal static readonly HashSet<string> LinuxNetworkFileSystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "nfs", "nfs4", "cifs", "smb3", "smbfs",
        "sshfs", "fuse.sshfs", "davfs", "fuse.rclone", "fuse.gvfsd-fuse",
        "fuse.curlftpfs", "fuse.s3fs", "fuse.webdav", "ceph", "glusterfs",
        "9p", "virtiofs"
    };

    /// <summary>
    /// The same limit bounds both the wait for a slot and the run itself, so a caller can wait up
    /// to about twice the limit in total.
    /// </summary>
    public static async Task<T> RunAsync<T>(Func<T> work, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        if (work == null) throw new ArgumentNullException(nameof(work));
        var limit = timeout ?? DefaultTimeout;
        if (!await Slots.WaitAsync(limit, cancellationToken).ConfigureAwait(false))
            throw new TimeoutException("网络路径探测等待超时");

        Task<T>? task = null;
        try
        {
            // LongRunning gives the work its own thread, so a blocking call does not hold a pool
            // thread. The work gets no token because it cannot be interrupted once started.
            task = Task.Factory.StartNew(work, CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
            // Cancelling the token ends the delay early, so cancellation also wins the race
            // against the work.
            var completed = await Task.WhenAny(task, Task.Delay(limit, cancellationToken))
                .ConfigureAwait(false);
            // The work is abandoned but keeps running; only the caller is released.
            if (!ReferenceEquals(completed, task))
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException(cancellationToken);
                throw new TimeoutException("网络路径探测超过限定时间");
            }
            return await task.ConfigureAwait(false);
        }
        finally
        {
            // task is null only if StartNew itself threw, and then no worker exists to wait for.
            if (task == null || task.IsCompleted)
            {
                Slots.Release();
            }
            else
            {
                _ = task.ContinueWith(t =>
                {
                    // Reading Exception marks a fault as observed, so abandoned work that later
                    // fails does not surface as an unobserved task exception.
                    _ = t.Exception;
                    Slots.Release();
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }
    }

    public static Task<T> RunTaskAsync<T>(Func<Task<T>> work, TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        if (work == null) throw new ArgumentNullException(nameof(work));
        // The async delegate is waited on synchronously inside the worker thread, so its whole run
        // counts against the slot and the timeout.
        return RunAsync(() => work().GetAwaiter().GetResult(), timeout, cancellationToken);
    }

    public static Task RunTaskAsync(Func<Task> work, TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        if (work == null) throw new ArgumentNullException(nameof(work));
        // The true result only fits the Func<T> shape RunAsync expects.
        return RunAsync(() => { work().GetAwaiter().GetResult(); return true; }, timeout, cancellationToken);
    }

    /// <summary>
    /// Runs I/O on a dedicated worker thread. Large copies are not total-time
    /// capped; instead the supplied callback must be invoked by the work
    /// whenever progress is made.
    /// </summary>
    public static async Task<T> RunWithActivityAsync<T>(Func<Action, T> work,
        TimeSpan? idleTimeout = null, CancellationToken cancellationToken = default)
    {
        if (work == null) throw new ArgumentNullException(nameof(work));
        var limit = idleTimeout ?? TransferTimeout;
        // A zero or negative limit would make the idle check fail on the first poll.
        if (limit <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(idleTimeout));
        if (!await Slots.WaitAsync(limit, cancellationToken).ConfigureAwait(false))
            throw new TimeoutException("网络传输等待工作槽位超时");

        Task<T>? task = null;
        // Starts the idle clock before launch, so work that never reports progress times out after
        // one limit. Values are Stopwatch ticks.
        var lastActivity = Stopwatch.GetTimestamp();
        try
        {
            // The callback atomically stores the current tick count and may be called from any
            // thread the work uses.
            task = Task.Factory.StartNew(() => work(() => Interlocked.Exchange(
                    ref lastActivity, Stopwatch.GetTimestamp())), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);

            // Re-check often enough for slow devices, but cap the interval so an
            // active large transfer is not kept alive until some fixed 30 s total.
            var pollMs = (int)Math.Clamp(limit.TotalMilliseconds / 4, 50, 250);
            // Worked example: the default 30 s gives 7500 ms, clamped to 250 ms; a 100 ms limit
            // gives 25 ms, raised to 50 ms. A stall is noticed at most one poll late.
            var poll = TimeSpan.FromMilliseconds(pollMs);
            while (true)
            {
                var completed = await Task.WhenAny(task, Task.Delay(poll, cancellationToken))
                    .ConfigureAwait(false);
                if (ReferenceEquals(completed, task)) return await task.ConfigureAwait(false);
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException(cancellationToken);
                // Idle seconds are the tick difference divided by Frequency. Volatile.Read pairs
                // with the Interlocked.Exchange in the callback.
                var idle = (Stopwatch.GetTimestamp() - Volatile.Read(ref lastActivity)) /
                    (double)Stopwatch.Frequency;
                if (idle >= limit.TotalSeconds)
                    throw new TimeoutException("网络传输连续无响应或无进度");
            }
        }
        finally
        {
            // Same deferred slot release as RunAsync: a stuck transfer keeps its slot until it
            // really ends.
            if (task == null || task.IsCompleted)
            {
                Slots.Release();
            }
            else
            {
                _ = task.ContinueWith(t =>
                {
                    _ = t.Exception;
                    Slots.Release();
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }
    }

    /// <summary>
    /// Takes no slot and sets no time limit. It only moves the async work onto a dedicated thread,
    /// so a blocking synchronous start does not stall the caller.
    /// </summary>
    public static Task<T> RunTaskUnboundedAsync<T>(Func<Task<T>> work)
    {
        if (work == null) throw new ArgumentNullException(nameof(work));
        return Task.Factory.StartNew(() => work().GetAwaiter().GetResult(),
            CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    public static Task RunTaskUnboundedAsync(Func<Task> work)
    {
        if (work == null) throw new ArgumentNullException(nameof(work));
        return Task.Factory.StartNew(() => work().GetAwaiter().GetResult(),
            CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    public static Task<(bool IsDirectory, bool IsFile)> ProbePathAsync(string path,
        TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // A blank path returns at once and takes no slot.
        if (string.IsNullOrWhiteSpace(path)) return Task.FromResult((false, false));
        return RunAsync(() =>
        {
            var dir = false;
            var file = false;
            // Any exception from the check counts as "not present".
            try { dir = Directory.Exists(path); } catch { }
            // File.Exists runs only when the path is not a directory, so at most one flag is true.
            if (!dir) try { file = File.Exists(path); } catch { }
            return (dir, file);
        }, timeout, cancellationToken);
    }

    /// <summary>
    /// Takes no slot and starts no thread. It only races an existing task against the limit, and on
    /// timeout that task keeps running.
    /// </summary>
    public static async Task<T> WithTimeoutAsync<T>(Task<T> task, TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        if (task == null) throw new ArgumentNullException(nameof(task));
        var limit = timeout ?? DefaultTimeout;
        var completed = await Task.WhenAny(task, Task.Delay(limit, cancellationToken))
            .ConfigureAwait(false);
        if (!ReferenceEquals(completed, task))
        {
            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException(cancellationToken);
            // This continuation runs only if the task later faults, and reading Exception keeps
            // that fault from going unobserved.
            _ = task.ContinueWith(t => t.Exception, CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            throw new TimeoutException("网络操作超过限定时间");
        }
        return await task.ConfigureAwait(false);
    }

    public static async Task WithTimeoutAsync(Task task, TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        if (task == null) throw new ArgumentNullException(nameof(task));
        var limit = timeout ?? DefaultTimeout;
        var completed = await Task.WhenAny(task, Task.Delay(limit, cancellationToken))
            .ConfigureAwait(false);
        if (!ReferenceEquals(completed, task))
        {
            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException(cancellationToken);
            _ = task.ContinueWith(t => t.Exception, CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            throw new TimeoutException("网络操作超过限定时间");
        }
        await task.ConfigureAwait(false);
    }

    /// <summary>
    /// Does no I/O, only string checks. Any path under /mnt/, /media/ or /Volumes/ counts, whether
    /// or not that mount is really remote. Because &amp;&amp; binds tighter than ||,
    /// "/run/user/1000/gvfs/x" is true but "/run/user/1000/doc" is false.
    /// </summary>
    public static bool IsLikelyRemotePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        if (path.StartsWith("//", StringComparison.Ordinal)) return true;
        if (path.StartsWith("/net/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/mnt/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/media/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/run/media/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/Volumes/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/run/user/", StringComparison.OrdinalIgnoreCase)
                && path.Contains("/gvfs/", StringComparison.OrdinalIgnoreCase)
            || path.Contains("/.gvfs/", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    private static string DecodeMountInfoPath(string value)
    {
        // mountinfo escapes characters such as space as a backslash plus three octal digits.
        // Worked example: "\040" gives 0*64 + 4*8 + 0 = 32, a space.
        if (string.IsNullOrEmpty(value) || value.IndexOf('\\') < 0) return value;
        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            // A backslash without three octal digits after it, including one cut off at the end of
            // the string, is copied as it stands.
            if (value[i] == '\\' && i + 3 < value.Length && IsOctal(value[i + 1]) && IsOctal(value[i + 2]) && IsOctal(value[i + 3]))
            {
                sb.Append((char)((value[i + 1] - '0') * 64 + (value[i + 2] - '0') * 8 + value[i + 3] - '0'));
                i += 3;
            }
            else sb.Append(value[i]);
        }
        return sb.ToString();
    }

    private static bool IsOctal(char c) => c >= '0' && c <= '7';

    /// <summary>
    /// Turns backslashes into slashes and strips trailing slashes but keeps a lone "/". Null or
    /// empty input becomes "/", and "/mnt/share//" becomes "/mnt/share".
    /// </summary>
    private static string NormalizeUnixMountPath(string? path)
    {
        var value = (path ?? string.Empty).Replace('\\', '/');
        while (value.Length > 1 && value.EndsWith("/", StringComparison.Ordinal))
            value = value[..^1];
        return value.Length == 0 ? "/" : value;
    }

    /// <summary>
    /// Splitting at " - " skips the variable number of optional fields. On the left, index 4 is the
    /// mount point; on the right, index 0 is the filesystem type. A read error ends the scan and
    /// returns whatever was collected so far.
    /// </summary>
    private static string[] ReadLinuxNetworkMounts()
    {
        var results = new List<string>();
        try
        {
            foreach (var line in File.ReadLines("/proc/self/mountinfo"))
            {
                var separator = line.IndexOf(" - ", StringComparison.Ordinal);
                if (separator < 0) continue;
                var left = line[..separator].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var right = line[(separator + 3)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (left.Length < 5 || right.Length == 0) continue;
                if (!LinuxNetworkFileSystems.Contains(right[0])) continue;
                var mount = NormalizeUnixMountPath(DecodeMountInfoPath(left[4]));
                if (!results.Exists(existing => string.Equals(existing, mount, StringComparison.Ordinal)))
                    results.Add(mount);
            }
        }
        catch
        {
            // mountinfo is Linux-specific; ordinary local paths can still be
            // admitted directly when it is unavailable.
        }
        return results.ToArray();
    }

    /// <summary>
    /// Requires an exact match or a "/" boundary, so "/mnt/share2" is not under "/mnt/share". A "/"
    /// mount matches every absolute path.
    /// </summary>
    private static bool IsUnderUnixMount(string path, string mount)
    {
        var candidate = NormalizeUnixMountPath(path);
        var mountPath = NormalizeUnixMountPath(mount);
        if (string.Equals(candidate, mountPath, StringComparison.Ordinal)) return true;
        return mountPath != "/" && candidate.StartsWith(mountPath + "/", StringComparison.Ordinal)
               || mountPath == "/" && candidate.StartsWith("/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns true as soon as any string-level check hits. Null or blank entries are skipped, so
    /// null or empty input yields false.
    /// </summary>
    public static async Task<bool> IsNetworkPathAsync(IEnumerable<string?> paths,
        CancellationToken cancellationToken = default)
    {
        if (paths == null) return false;
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pathList = new List<string>();
        foreach (var p in paths)
        {
            if (string.IsNullOrWhiteSpace(p)) continue;
            if (IsLikelyRemotePath(p)) return true;
            pathList.Add(p);
            if (OperatingSystem.IsWindows())
            {
                string? root;
                // A path that GetPathRoot rejects adds no root to probe.
                try { root = Path.GetPathRoot(p); } catch { root = null; }
                // Roots are collected only on Windows and deduplicated case-insensitively, so
                // "C:\a" and "c:\b" are probed once.
                if (!string.IsNullOrWhiteSpace(root)) roots.Add(root!);
            }
        }

        // DriveType.Network does not recognise SSHFS/FUSE/9p mounts on Linux.
        // Read /proc/self/mountinfo so any mount whose filesystem is a known
        // network filesystem is treated as remote.
        if (OperatingSystem.IsLinux() && pathList.Count > 0)
        {
            try
            {
                // Capped at 2 s. A timeout while waiting for a slot also raises TimeoutException
                // and lands in the handler below.
                var networkMounts = await RunAsync(() => ReadLinuxNetworkMounts(),
                    TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
                foreach (var candidate in pathList)
                    foreach (var mount in networkMounts)
                        if (IsUnderUnixMount(candidate, mount)) return true;
            }
            catch (TimeoutException)
            {
                // Unknown probe state must never authorize direct local I/O.
                return true;
            }
            catch (OperationCanceledException) { throw; }
        }

        // On non-Windows systems with no mount match, including macOS where only the string
        // prefixes apply, the paths are treated as local.
        if (!OperatingSystem.IsWindows()) return false;
        foreach (var root in roots)
        {
            try
            {
                // Each root gets its own 2 s probe. A DriveInfo error counts as not network, but a
                // probe that does not answer in time counts as network.
                var isNetwork = await RunAsync(() =>
                {
                    try { return new DriveInfo(root).DriveType == DriveType.Network; }
                    catch { return false; }
                }, TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
                if (isNetwork) return true;
            }
            catch (TimeoutException)
            {
                // An unknown root is not treated as local.
                return true;
            }
            catch (OperationCanceledException) { throw; }
        }
        // Reached only when every root answered in time as non-network.
        return false;
    }
}
