/*
 * Keeps an offline copy of cloud files on disk, one folder per account under RootDir, with a
 * sibling .meta file that holds the remote validity token. Freshness comes from comparing that
 * token with the remote stat, and the quota deletes the oldest-written files first. The expected
 * flow is to check with CheckFresh or TryGetValid, download to the FileCachePath location when
 * needed, and then call Commit to record the token and trim the root. Because TryGetValid touches
 * the file's write time, recently read files survive eviction. A separate in-memory table caches
 * directory listings for 30 seconds per account and path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LauncherAvalonia.Vfs;

/// <summary>
/// 云盘离线缓存（不用数据库，元数据走文件系统）：cloud-cache/&lt;accId&gt;/&lt;backendPath&gt;（文件按 accId 分目录）+ 该文件旁的 .meta
/// （validity token = ETag 或 "size@mtime"）。新鲜度由此判定，不额外维护索引。
/// 配额：超出时按 mtime 升序（LRU）逐出。
/// </summary>
public static class CloudCache
{
    /// <summary>默认缓存根（数据目录 DataDirectoryService.Root 下的 cloud-cache）；
    /// 可经 <see cref="OverrideRoot"/> 覆盖。</summary>
    public static string? OverrideRoot;   // 覆盖缓存根目录，非空时生效

    private static string Base => DataDirectoryService.Root;

    /// <summary>
    /// A non-blank OverrideRoot is used directly as the cache root, and temp files then move to its
    /// .temp subfolder; a blank or whitespace value falls back to the data directory.
    /// </summary>
    public static string RootDir =>
        !string.IsNullOrWhiteSpace(OverrideRoot) ? OverrideRoot! : Path.Combine(Base, "cloud-cache");
    public static string TempDir =>
        !string.IsNullOrWhiteSpace(OverrideRoot) ? Path.Combine(OverrideRoot!, ".temp") : Path.Combine(Base, "cloud-temp");
    public static string DefaultRootDir => Path.Combine(Base, "cloud-cache");
    public static string AccountDir(string accId) => Path.Combine(RootDir, accId);

    /// <summary>主缓存文件路径：cloud-cache/&lt;accId&gt;/&lt;backendPath&gt;。</summary>
    public static string FileCachePath(string accId, string backendPath)
    {
        // Leading slashes are stripped and the rest become platform separators, so "/docs/a.txt"
        // for account X maps to RootDir/X/docs/a.txt; the backend root "/" trims to empty and is
        // stored as "_root".
        string rel = backendPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        if (string.IsNullOrEmpty(rel)) rel = "_root";
        return Path.Combine(AccountDir(accId), rel);
    }

    private static string MetaPath(string cacheFile) => cacheFile + ".meta";

    /// <summary>
    /// The token is the ETag when present, otherwise size and modification ticks, so Size 1024 with
    /// Ticks T gives "1024@T". That form is never empty, so an empty token means only a null stat.
    /// </summary>
    private static string ValidityToken(VfsStat? st)
    {
        if (st is null) return "";
        return string.IsNullOrEmpty(st.ETag) ? $"{st.Size}@{st.Modified.Ticks}" : st.ETag!;
    }

    public enum CacheFreshness { Missing, Stale, Fresh }

    public static bool IsCached(string accId, string backendPath)
    {
        try { return File.Exists(FileCachePath(accId, backendPath)); }
        catch { return false; }
    }

    public static CacheFreshness CheckFresh(string accId, string backendPath, VfsStat remote)
    {
        // Any I/O error is reported as Missing, so the caller treats the file as not cached.
        try
        {
            string f = FileCachePath(accId, backendPath);
            if (!File.Exists(f)) return CacheFreshness.Missing;
            string token = ValidityToken(remote);
            if (token.Length == 0) return CacheFreshness.Fresh; // 远端无校验信息且本地已有→视为新鲜
            // A missing .meta reads as an empty string, which never equals a non-empty token, so a
            // cached file without metadata is reported Stale.
            string meta = File.Exists(MetaPath(f)) ? File.ReadAllText(MetaPath(f)) : "";
            return meta == token ? CacheFreshness.Fresh : CacheFreshness.Stale;
        }
        catch { return CacheFreshness.Missing; }
    }

    /// <summary>新鲜则返回本地文件路径（顺带把 mtime 刷新成 now，方便 LRU），否则 null。</summary>
    public static string? TryGetValid(string accId, string backendPath, VfsStat remote)
    {
        try
        {
            string f = FileCachePath(accId, backendPath);
            if (!File.Exists(f)) return null;
            string token = ValidityToken(remote);
            string meta = File.Exists(MetaPath(f)) ? File.ReadAllText(MetaPath(f)) : "";
            // Unlike CheckFresh, an empty token returns null here, so a null remote stat never
            // yields a cached path.
            if (token.Length == 0 || meta != token) return null;
            // Bumping the write time marks the file as recently used; eviction orders by
            // LastWriteTimeUtc, so this step is what makes the quota least-recently-used.
            File.SetLastWriteTimeUtc(f, DateTime.UtcNow);
            return f;
        }
        catch { return null; }
    }

    /// <summary>下载完成后写 meta，并对整个缓存根做一次配额收敛。</summary>
    public static void Commit(string accId, string backendPath, VfsStat remote, long maxBytes)
    {
        try
        {
            string f = FileCachePath(accId, backendPath);
            string token = ValidityToken(remote);
            // Commit never writes the cached file itself, and with an empty token no .meta is
            // written; any error is swallowed by the outer catch.
            if (token.Length > 0) File.WriteAllText(MetaPath(f), token);
            EnsureRootUnderLimit(maxBytes);
        }
        catch { }
    }

    /// <summary>整个缓存根目录总配额控制。LRU 逐出（不用数据库，元数据全走文件系统）。
    /// 通过 cloud-cache/&lt;accId&gt;/ 子目录结构区分账户。</summary>
    public static void EnsureRootUnderLimit(long maxBytes)
    {
        try
        {
            string rootPath = RootDir;
            // A non-positive maxBytes disables the limit entirely.
            if (!Directory.Exists(rootPath) || maxBytes <= 0) return;
            // Files ending in .meta are left out of both the total and the eviction list; each one
            // is deleted together with its data file instead.
            List<FileInfo> files = Directory.EnumerateFiles(rootPath, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                .Select(f => new FileInfo(f)).ToList();
            long used = files.Sum(f => f.Length);
            if (used <= maxBytes) return;
            // Files go oldest write time first. With 40, 30 and 50 bytes in that age order and
            // maxBytes 100, used starts at 120; deleting the 40-byte file drops it to 80, and the
            // loop stops. A file that fails to delete stays counted, and the loop moves on.
            foreach (var f in files.OrderBy(f => f.LastWriteTimeUtc))
            {
                if (used <= maxBytes) break;
                long len = f.Length;
                try
                {
                    f.Delete();
                    string meta = MetaPath(f.FullName);
                    if (File.Exists(meta)) File.Delete(meta);
                    used -= len;
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>整个缓存根目录实时计算总量（不缓存）</summary>
    public static long RootUsedBytes()
    {
        try
        {
            if (!Directory.Exists(RootDir)) return 0;
            return Directory.EnumerateFiles(RootDir, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                .Sum(f => new FileInfo(f).Length);
        }
        catch { return 0; }
    }

    /// <summary>清空整个缓存根目录（直接 Directory.Delete）并清空目录列表缓存</summary>
    public static void ClearAll()
    {
        try { if (Directory.Exists(RootDir)) Directory.Delete(RootDir, true); } catch { }
        // Clearing the root also drops every account's cached listings.
        _listing.Clear();
    }

    /// <summary>单账户总量超上限时按 mtime 升序逐出（LRU），直到回到上限以内。
    /// 通过 cloud-cache/&lt;accId&gt;/ 子目录结构区分账户。</summary>
    public static void EnsureUnderLimit(string accId, long maxBytes)
    {
        try
        {
            string dir = AccountDir(accId);
            if (!Directory.Exists(dir) || maxBytes <= 0) return;
            List<FileInfo> files = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                .Select(f => new FileInfo(f)).ToList();
            long used = files.Sum(f => f.Length);
            if (used <= maxBytes) return;
            foreach (var f in files.OrderBy(f => f.LastWriteTimeUtc))
            {
                if (used <= maxBytes) break;
                long len = f.Length;
                try
                {
                    f.Delete();
                    string meta = MetaPath(f.FullName);
                    if (File.Exists(meta)) File.Delete(meta);
                    used -= len;
                }
                catch { }
            }
        }
        catch { }
    }

    public static long UsedBytes(string accId)
    {
        try
        {
            string dir = AccountDir(accId);
            if (!Directory.Exists(dir)) return 0;
            return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                .Sum(f => new FileInfo(f).Length);
        }
        catch { return 0; }
    }

    /// <summary>清空单个账户的缓存目录（直接 Directory.Delete）</summary>
    public static void Clear(string accId)
    {
        try { string d = AccountDir(accId); if (Directory.Exists(d)) Directory.Delete(d, true); } catch { }
        // Listings for this account are dropped even if deleting the folder failed.
        InvalidateListing(accId);
    }

    public static void ClearTemp()
    {
        try { if (Directory.Exists(TempDir)) Directory.Delete(TempDir, true); } catch { }
    }

    public static string NewTempPath(string accId, string name)
    {
        string dir = Path.Combine(TempDir, accId);
        // Creates the per-account temp folder on every call; only the path is returned, and no
        // file is created.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }

    // ===== 远端目录列表短期缓存 =====
    // key = accId + "::" + backendPath；TTL 30s；按账户失效
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime Time, IReadOnlyList<VfsEntry> Items)> _listing = new();
    private static readonly TimeSpan ListingTtl = TimeSpan.FromSeconds(30);

    private static string ListKey(string accId, string backendPath) => accId + "::" + backendPath;

    public static bool TryGetListing(string accId, string backendPath, out IReadOnlyList<VfsEntry> items)
    {
        items = Array.Empty<VfsEntry>();
        // Expired entries are not removed, only ignored until PutListing overwrites them or the
        // account is invalidated; on a miss, items is an empty array, never null.
        if (_listing.TryGetValue(ListKey(accId, backendPath), out var v) && DateTime.UtcNow - v.Time < ListingTtl)
        { items = v.Items; return true; }
        return false;
    }

    public static void PutListing(string accId, string backendPath, IReadOnlyList<VfsEntry> items)
        => _listing[ListKey(accId, backendPath)] = (DateTime.UtcNow, items);

    public static void InvalidateListing(string accId)
    {
        // The "::" suffix stops account "a" from also clearing keys of account "ab". Keys are
        // copied to a list before removal.
        foreach (string k in _listing.Keys.Where(k => k.StartsWith(accId + "::", StringComparison.Ordinal)).ToList())
            _listing.TryRemove(k, out _);
    }
}
