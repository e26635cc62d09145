using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia.Vfs;

/// <summary>Finds items by name under a program path: the server searches where the provider
/// offers it (IServerSearch), else the tree is walked folder by folder.</summary>
public static class VfsSearch
{
    /// <summary>Calls onHit for each item whose name contains keyword (case-insensitive), up to
    /// limit hits; returns the number of hits.</summary>
    public static async Task<int> SearchAsync(string root, string keyword, bool recursive, Action<VfsEntry> onHit,
        int limit, CancellationToken ct = default)
    {
        var (p, sub) = MountRegistry.Resolve(root);
        if (p == null) throw new VfsException("网盘未配置或不可用：" + root);
        int hits = 0;
        if (recursive && p is IServerSearch s && await s.SupportsSearchAsync(ct))
        {
            foreach (var e in await s.ServerSearchAsync(sub, keyword, ct))
            {
                if (hits >= limit) break;
                onHit(e); hits++;
            }
            return hits;
        }
        var dirs = new Queue<string>();
        dirs.Enqueue(sub);
        while (dirs.Count > 0 && hits < limit)
        {
            string dir = dirs.Dequeue();
            foreach (var e in await p.ListAsync(dir, null, ct))
            {
                ct.ThrowIfCancellationRequested();
                if (e.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    onHit(e);
                    if (++hits >= limit) break;
                }
                // The walk continues in the provider's own path of the folder.
                if (recursive && e.IsDir && !e.IsLink) dirs.Enqueue(MountRegistry.ParseCloud(e.FullPath, out _, out var bp) ? bp : e.FullPath);
            }
        }
        return hits;
    }
}
