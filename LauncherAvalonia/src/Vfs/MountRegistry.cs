using System;
using System.Collections.Concurrent;
using LauncherAvalonia.Vfs.Providers;

namespace LauncherAvalonia.Vfs;

/// <summary>
/// Maps cloud:&lt;accountId&gt;:&lt;backendPath&gt; paths to the provider registered for the account;
/// any other path is a local one and goes to the local-disk provider. Safe to call from any thread.
/// </summary>
public static class MountRegistry
{
    private const string Prefix = "cloud:";
    private static readonly ConcurrentDictionary<string, IFileSystemProvider> _mounts = new();
    private static readonly LocalFileProvider _local = new();

    public static bool IsCloud(string? path) => path != null && path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Splits a cloud path; the backend path always starts with "/".</summary>
    public static bool ParseCloud(string v, out string accId, out string backendPath)
    {
        accId = ""; backendPath = "/";
        if (!IsCloud(v)) return false;
        string rest = v[Prefix.Length..];
        int i = rest.IndexOf(':');
        accId = i < 0 ? rest : rest[..i];
        string p = i < 0 ? "" : rest[(i + 1)..];
        backendPath = p.StartsWith('/') ? p : "/" + p;
        return accId.Length > 0;
    }

    public static string MakeCloudPath(string accId, string backendPath) => Prefix + accId + ":" + backendPath;

    public static string AccountRoot(string accId) => MakeCloudPath(accId, "/");

    /// <summary>The provider and its own path for a program path; a cloud account that isn't
    /// registered gives a null provider.</summary>
    public static (IFileSystemProvider? provider, string path) Resolve(string path)
    {
        if (!IsCloud(path)) return (_local, path);
        if (!ParseCloud(path, out var accId, out var backendPath)) return (null, path);
        return (_mounts.TryGetValue(accId, out var p) ? p : null, backendPath);
    }

    public static void Register(string accId, IFileSystemProvider provider)
    {
        IFileSystemProvider? old = null;
        _mounts.AddOrUpdate(accId, provider, (_, prev) => { old = prev; return provider; });
        if (old != null && !ReferenceEquals(old, provider)) old.Dispose();
    }

    /// <summary>Removes the account's provider and disposes it, closing its connections.</summary>
    public static void Unregister(string accId)
    {
        if (_mounts.TryRemove(accId, out var p)) p.Dispose();
    }

    public static bool TryGet(string accId, out IFileSystemProvider? provider)
    {
        bool ok = _mounts.TryGetValue(accId, out var p);
        provider = p;
        return ok;
    }
}
