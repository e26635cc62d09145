/*
 * Lists Windows network servers, their disk shares and UNC paths for shares through the Mpr.dll
 * WNet enumeration API, with each public method running the blocking work on a thread-pool task.
 * Server discovery walks the browse tree breadth-first from the current context. Share listing
 * enumerates one server's children. Both rely on Enumerate, which marshals a parent entry into
 * unmanaged memory, pages results through one growable buffer and copies every record into managed
 * ResourceItem values before freeing all native memory. The string helpers turn remote names like
 * "\\srv\share" into the host and share parts.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace LauncherAvalonia.Platform;

/// <summary>
/// Enumerates Windows network servers through Mpr.dll. This mirrors the Windows shell's
/// "Entire Network" tree.
/// </summary>
internal sealed class WindowsNetworkNeighborhood : INetworkNeighborhood
{
    /// <summary>
    /// Scope, type, usage and display-type values go straight into the native NETRESOURCE fields,
    /// and the two error codes are the WNetEnumResource results for "buffer too small" and "end of
    /// list".
    /// </summary>
    private const int ResourceGlobalNet = 2;
    private const int ResourceContext = 5;
    private const int ResourceTypeAny = 0;
    private const int ResourceTypeDisk = 1;
    private const int ResourceUsageConnectable = 0x00000001;
    private const int ResourceUsageContainer = 0x00000002;
    private const int ResourceDisplayTypeServer = 0x00000002;
    private const int ErrorMoreData = 234;
    private const int ErrorNoMoreItems = 259;

    /// <summary>Depth-limited and item-limited so an odd WAN browse tree cannot stall the UI.</summary>
    public Task<IReadOnlyList<NetworkPlace>> DiscoverServersAsync(CancellationToken ct) => Task.Run<IReadOnlyList<NetworkPlace>>(() =>
    {
        ct.ThrowIfCancellationRequested();
        var found = new Dictionary<string, NetworkPlace>(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<(ResourceItem Item, int Depth)>();
        // A null parent marks the root, which is enumerated with the context scope; every deeper
        // level uses the global-network scope.
        queue.Enqueue((null!, 0));

        // The 256 cap is checked only before each dequeue, so one parent's enumeration can push
        // the count past it.
        while (queue.Count > 0 && found.Count < 256)
        {
            ct.ThrowIfCancellationRequested();
            var (parent, depth) = queue.Dequeue();
            var scope = parent is null ? ResourceContext : ResourceGlobalNet;
            foreach (var item in Enumerate(scope, parent, ct))
            {
                ct.ThrowIfCancellationRequested();
                var name = NormalizeResourceName(item.RemoteName);
                if (string.IsNullOrEmpty(name))
                    continue;
                // An entry counts as a server when it either reports the server display type or
                // has the shape "\\name". Servers are never queued for descent.
                if (item.DisplayType == ResourceDisplayTypeServer || IsServerPath(name))
                {
                    var host = ServerName(name);
                    if (host.Length > 0)
                        found.TryAdd(host, new NetworkPlace(host, host, null, item.Comment));
                }
                else if ((item.Usage & ResourceUsageContainer) != 0 && depth < 3 && seen.Add(name))
                {
                    queue.Enqueue((item, depth + 1));
                }
            }
        }
        // found keeps the first entry for each host regardless of case, and the result is sorted
        // by name for display.
        return found.Values.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }, ct);

    public Task<IReadOnlyList<NetworkPlace>> ListSharesAsync(string server, CancellationToken ct) => Task.Run<IReadOnlyList<NetworkPlace>>(() =>
    {
        ct.ThrowIfCancellationRequested();
        var host = ServerName(server);
        if (host.Length == 0) throw new ArgumentException("服务器名称为空。", nameof(server));
        return Enumerate(ResourceGlobalNet, new ResourceItem(ResourceTypeDisk, ResourceDisplayTypeServer,
                ResourceUsageConnectable | ResourceUsageContainer, @"\\" + host, "", ""), ct)
            .Where(x => x.Type == ResourceTypeDisk)
            .Select(x => (Item: x, Name: ShareName(x.RemoteName)))
            .Where(x => x.Name.Length > 0 && !x.Name.Equals("IPC$", StringComparison.OrdinalIgnoreCase))
            .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new NetworkPlace(g.First().Name, host, g.First().Name, g.First().Item.Comment))
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }, ct);

    /// <summary>
    /// Composes the UNC path without touching the network. For example, server "\\srv\" and share "
    /// /docs/ " reduce to "srv" and "docs", giving "\\srv\docs". A share name with an inner
    /// separator fails the returned task with ArgumentException.
    /// </summary>
    public Task<string> ConnectShareAsync(string server, string share, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var host = ServerName(server);
        var name = share.Trim().Trim('\\', '/');
        if (host.Length == 0 || name.Length == 0 || name.Contains('\\') || name.Contains('/'))
            return Task.FromException<string>(new ArgumentException("服务器或共享名称无效。"));
        return Task.FromResult($@"\\{host}\{name}");
    }

    private static List<ResourceItem> Enumerate(int scope, ResourceItem? parent, CancellationToken ct)
    {
        nint parentPtr = 0, namePtr = 0, commentPtr = 0, providerPtr = 0, enumHandle = 0, buffer = 0;
        try
        {
            if (parent is not null)
            {
                // The parent's strings get their own unmanaged copies, because the native struct
                // holds only pointers; LocalName stays zero.
                namePtr = Marshal.StringToHGlobalUni(parent.RemoteName);
                commentPtr = Marshal.StringToHGlobalUni(parent.Comment);
                if (parent.Provider.Length > 0) providerPtr = Marshal.StringToHGlobalUni(parent.Provider);
                var p = new NetworkResource
                {
                    Scope = ResourceGlobalNet, Type = parent.Type, DisplayType = parent.DisplayType,
                    Usage = parent.Usage, RemoteName = namePtr, Comment = commentPtr, Provider = providerPtr
                };
                parentPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NetworkResource>());
                Marshal.StructureToPtr(p, parentPtr, false);
            }
            var open = WNetOpenEnum(scope, ResourceTypeAny, 0, parentPtr, out enumHandle);
            if (open != 0) throw new Win32Exception(open);
            var items = new List<ResourceItem>();
            var size = 64 * 1024;
            buffer = Marshal.AllocHGlobal(size);
            var recordSize = Marshal.SizeOf<NetworkResource>();
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // A count of -1 asks for as many entries as fit. On return, count holds the number
                // written, and on ERROR_MORE_DATA, requested holds the size needed.
                var count = -1;
                var requested = size;
                var rc = WNetEnumResource(enumHandle, ref count, buffer, ref requested);
                if (rc == ErrorNoMoreItems) break;
                if (rc == ErrorMoreData)
                {
                    // When the reported size is no larger than the current buffer, the size
                    // doubles instead, so the retry always grows; checked makes an overflow throw
                    // rather than wrap.
                    if (requested <= size) requested = checked(size * 2);
                    Marshal.FreeHGlobal(buffer);
                    size = requested;
                    buffer = Marshal.AllocHGlobal(size);
                    continue;
                }
                if (rc != 0) throw new Win32Exception(rc);
                if (count <= 0) break;
                for (var i = 0; i < count; i++)
                {
                    // The string pointers in each record point into the shared buffer, so they are
                    // copied to managed strings before the next call reuses it.
                    var r = Marshal.PtrToStructure<NetworkResource>(buffer + i * recordSize);
                    items.Add(new ResourceItem(r.Type, r.DisplayType, r.Usage,
                        Marshal.PtrToStringUni(r.RemoteName) ?? "",
                        Marshal.PtrToStringUni(r.Comment) ?? "",
                        Marshal.PtrToStringUni(r.Provider) ?? ""));
                }
            }
            return items;
        }
        finally
        {
            // Cleanup runs on success, on Win32Exception and on cancellation; every pointer still
            // at zero was never allocated and is skipped.
            if (enumHandle != 0) WNetCloseEnum(enumHandle);
            if (buffer != 0) Marshal.FreeHGlobal(buffer);
            if (parentPtr != 0) Marshal.FreeHGlobal(parentPtr);
            if (namePtr != 0) Marshal.FreeHGlobal(namePtr);
            if (commentPtr != 0) Marshal.FreeHGlobal(commentPtr);
            if (providerPtr != 0) Marshal.FreeHGlobal(providerPtr);
        }
    }

    private static string NormalizeResourceName(string value)
    {
        // For example, "\\srv\" becomes "\\srv".
        return value.Trim().TrimEnd('\\', '/');
    }
    /// <summary>
    /// True for "\\srv", false for "\\srv\share" or "\\srv/x".
    /// </summary>
    private static bool IsServerPath(string path) => path.StartsWith(@"\\", StringComparison.Ordinal) && path.Trim('\\').IndexOfAny(['\\', '/']) < 0;
    private static string ServerName(string value)
    {
        // Forward slashes become backslashes and every leading pair is stripped, so "//srv/share/"
        // and "\\\\srv\share" both yield "srv". Empty input yields "".
        var path = value.Trim().TrimEnd('\\', '/').Replace('/', '\\');
        while (path.StartsWith(@"\\", StringComparison.Ordinal)) path = path[2..];
        var slash = path.IndexOf('\\');
        return (slash < 0 ? path : path[..slash]).Trim();
    }
    private static string ShareName(string value)
    {
        // Returns the last path segment, or "" when there is no separator, so a bare name is
        // rejected by the share filter.
        var path = value.TrimEnd('\\', '/').Replace('/', '\\');
        var slash = path.LastIndexOf('\\');
        return slash < 0 ? "" : path[(slash + 1)..];
    }

    private sealed record ResourceItem(int Type, int DisplayType, int Usage, string RemoteName, string Comment, string Provider = "");

    /// <summary>
    /// The field order follows NETRESOURCEW: four integers, then LocalName, RemoteName, Comment and
    /// Provider pointers. Reordering them breaks both marshalling and the record stride in
    /// Enumerate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetworkResource
    {
        public int Scope, Type, DisplayType, Usage;
        public nint LocalName, RemoteName, Comment, Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetOpenEnumW")]
    private static extern int WNetOpenEnum(int scope, int type, int usage, nint resource, out nint enumHandle);
    [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetEnumResourceW")]
    private static extern int WNetEnumResource(nint enumHandle, ref int count, nint buffer, ref int bufferSize);
    [DllImport("mpr.dll", EntryPoint = "WNetCloseEnum")]
    private static extern int WNetCloseEnum(nint enumHandle);
}
