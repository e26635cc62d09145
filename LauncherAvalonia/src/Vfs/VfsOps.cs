using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia.Vfs;

/// <summary>
/// File operations on program paths (local or cloud:…), whichever provider each side lives on.
/// Transfers that touch a cloud account are reported to CloudSyncManager as jobs.
/// </summary>
public static class VfsOps
{
    /// <summary>The window that asks the user about conflicts; null in the command-line program.</summary>
    public static INativeFileOps? LocalNative { get; set; }

    private static (IFileSystemProvider p, string path) Need(string path)
    {
        var (p, sub) = MountRegistry.Resolve(path);
        return (p ?? throw new VfsException("网盘未配置或不可用：" + path), sub);
    }

    private static bool Local(IFileSystemProvider p) => p.Scheme == "file";

    private static string Name(string path) => Path.GetFileName(path.TrimEnd('/', Path.DirectorySeparatorChar));

    /// <summary>A child of a provider path, in that provider's form.</summary>
    private static string Join(IFileSystemProvider p, string dir, string name) =>
        Local(p) ? Path.Combine(dir, name) : dir.TrimEnd('/') + "/" + name;

    private static string ParentOf(IFileSystemProvider p, string path) =>
        Local(p) ? Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar)) ?? path
                 : path.TrimEnd('/')[..Math.Max(0, path.TrimEnd('/').LastIndexOf('/'))] is { Length: > 0 } s ? s : "/";

    /// <summary>The program path of a provider path that lies beside programPath (same account).</summary>
    private static string ProgramPath(string programPath, IFileSystemProvider p, string sub) =>
        Local(p) || !MountRegistry.ParseCloud(programPath, out var acc, out _) ? sub : MountRegistry.MakeCloudPath(acc, sub);

    private static void CheckName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0)
            throw new VfsException("名称无效：" + name);
    }

    /// <summary>
    /// Copies (or moves) each source into destDir. An existing item of the same name is a conflict:
    /// onConflict (or LocalNative) picks Overwrite, KeepBoth, Skip or Cancel, once or for all the
    /// rest; with neither, both are kept.
    /// </summary>
    public static async Task<TransferResult> TransferAsync(IEnumerable<string> sources, string destDir, bool move,
        Func<TransferConflict, Task<TransferConflictChoice>>? onConflict = null, IProgress<TransferProg>? progress = null,
        CancellationToken ct = default)
    {
        var result = new TransferResult();
        var (dp, dsub) = Need(destDir);
        var ds = await dp.StatAsync(dsub, ct);
        if (ds is not { IsDir: true }) throw new VfsException("目标文件夹不存在：" + destDir);
        onConflict ??= LocalNative != null ? LocalNative.ResolveConflictAsync : null;
        TransferConflictChoice? all = null;
        long done = 0;
        foreach (string src in sources)
        {
            ct.ThrowIfCancellationRequested();
            var (sp, ssub) = Need(src);
            var st = await sp.StatAsync(ssub, ct) ?? throw new VfsException("找不到：" + src);
            string name = Name(ssub);
            string target = Join(dp, dsub, name);
            var existing = await dp.StatAsync(target, ct);
            bool same = ReferenceEquals(sp, dp) && ssub.TrimEnd('/') == target.TrimEnd('/');
            bool merge = false;
            if (existing != null)
            {
                var choice = all ?? (onConflict != null
                    ? await onConflict(new TransferConflict(src, ProgramPath(destDir, dp, target), st.IsDir, existing.IsDir, same))
                    : new TransferConflictChoice(TransferConflictAction.KeepBoth));
                if (choice.ApplyToAll) all = choice;
                if (choice.Action == TransferConflictAction.Cancel) { result.Cancelled = true; break; }
                if (choice.Action == TransferConflictAction.Skip || (same && choice.Action == TransferConflictAction.Overwrite))
                { result.SkippedCount++; continue; }
                if (choice.Action == TransferConflictAction.KeepBoth) target = await FreeNameAsync(dp, dsub, name, ct);
                else if (existing.IsDir && st.IsDir) merge = true;   // overwrite folder onto folder: copy into it
                else await dp.DeleteAsync(target, existing.IsDir, ct);
            }
            string dstProgram = ProgramPath(destDir, dp, target);
            bool cloud = MountRegistry.IsCloud(src) || MountRegistry.IsCloud(destDir);
            SyncJob? job = null;
            if (cloud)
            {
                string jobPath = MountRegistry.IsCloud(destDir) ? dstProgram : src;
                MountRegistry.ParseCloud(jobPath, out var acc, out var bp);
                job = CloudSyncManager.Begin(acc, CloudManager.Find(acc)?.DisplayName ?? acc, bp, name,
                    MountRegistry.IsCloud(destDir) ? SyncDirection.Upload : SyncDirection.Download, SyncKind.Transfer,
                    st.IsDir ? 0 : st.Size, c => CopyItemAsync(sp, ssub, st.IsDir, dp, target, move, true, null, c));
            }
            long before = done;
            try
            {
                await CopyItemAsync(sp, ssub, st.IsDir, dp, target, move, merge, n =>
                {
                    done = before + n;
                    progress?.Report(new TransferProg(done, -1));
                    if (job != null) CloudSyncManager.Report(job, n);
                }, ct);
                if (job != null) CloudSyncManager.Complete(job);
            }
            catch (Exception ex)
            {
                if (job != null) CloudSyncManager.Fail(job, ex.Message);
                throw;
            }
            result.CompletedSources.Add(src);
            result.DestinationPaths.Add(dstProgram);
            result.CopiedCount++;
        }
        return result;
    }

    private static async Task<string> FreeNameAsync(IFileSystemProvider p, string dir, string name, CancellationToken ct)
    {
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
        for (int i = 2; ; i++)
        {
            string t = Join(p, dir, $"{stem} ({i}){ext}");
            if (await p.StatAsync(t, ct) == null) return t;
        }
    }

    private static async Task CopyItemAsync(IFileSystemProvider sp, string src, bool isDir, IFileSystemProvider dp, string dst,
        bool move, bool merge, Action<long>? onBytes, CancellationToken ct)
    {
        if (ReferenceEquals(sp, dp) && !merge)
        {
            // S3 has no real folders: its server copy and move take one key only, so folders are walked.
            bool serverSide = !isDir || dp is not S3Provider;
            if (move && serverSide && dp.Caps.HasFlag(FsCaps.Move)) { await dp.MoveAsync(src, dst, null, ct); return; }
            if (!move && !isDir && dp.Caps.HasFlag(FsCaps.ServerCopy)) { await dp.CopyAsync(src, dst, null, ct); return; }
        }
        long total = 0;
        await CopyTreeAsync(sp, src, isDir, dp, dst, n => { total += n; onBytes?.Invoke(total); }, ct);
        if (move) await sp.DeleteAsync(src, isDir, ct);
    }

    private static async Task CopyTreeAsync(IFileSystemProvider sp, string src, bool isDir, IFileSystemProvider dp, string dst,
        Action<long> onBytes, CancellationToken ct)
    {
        if (isDir)
        {
            if (await dp.StatAsync(dst, ct) == null) await dp.MkdirAsync(dst, ct);
            foreach (var e in await sp.ListAsync(src, null, ct))
            {
                string child = Join(sp, src, e.Name);
                await CopyTreeAsync(sp, child, e.IsDir, dp, Join(dp, dst, e.Name), onBytes, ct);
            }
            return;
        }
        await using var rs = await sp.OpenReadAsync(src, ct);
        long? len = (await sp.StatAsync(src, ct))?.Size;
        await using var ws = await dp.OpenWriteAsync(dst, len, ct);
        var buf = new byte[81920];
        int n;
        while ((n = await rs.ReadAsync(buf, ct)) > 0)
        {
            await ws.WriteAsync(buf.AsMemory(0, n), ct);
            onBytes(n);
        }
    }

    /// <summary>Renames in place and returns the item's new program path.</summary>
    public static async Task<string> RenameAsync(string path, string newName, CancellationToken ct = default)
    {
        CheckName(newName);
        var (p, sub) = Need(path);
        string target = Join(p, ParentOf(p, sub), newName);
        if (await p.StatAsync(target, ct) != null) throw new VfsException("已存在同名项：" + newName);
        await p.RenameAsync(sub, newName, ct);
        return ProgramPath(path, p, target);
    }

    public static async Task CreateFileAsync(string dir, string name, CancellationToken ct = default)
    {
        CheckName(name);
        var (p, sub) = Need(dir);
        string target = Join(p, sub, name);
        if (await p.StatAsync(target, ct) != null) throw new VfsException("已存在同名项：" + name);
        await using var _ = await p.OpenWriteAsync(target, 0, ct);
    }

    public static async Task MkdirAsync(string dir, string name, CancellationToken ct = default)
    {
        CheckName(name);
        var (p, sub) = Need(dir);
        string target = Join(p, sub, name);
        if (await p.StatAsync(target, ct) != null) throw new VfsException("已存在同名项：" + name);
        await p.MkdirAsync(target, ct);
    }

    /// <summary>Deletes each path; useTrash sends local items to the desktop's trash instead.</summary>
    public static async Task DeleteAsync(IReadOnlyList<string> paths, bool useTrash, CancellationToken ct = default)
    {
        foreach (string path in paths)
        {
            ct.ThrowIfCancellationRequested();
            var (p, sub) = Need(path);
            var st = await p.StatAsync(sub, ct) ?? throw new VfsException("找不到：" + path);
            if (useTrash && Local(p)) await Task.Run(() => Trash(sub, st.IsDir), ct);
            else await p.DeleteAsync(sub, st.IsDir, ct);
        }
    }

    /// <summary>Windows: the recycle bin; elsewhere the freedesktop.org home trash
    /// ($XDG_DATA_HOME/Trash: files/ plus a .trashinfo in info/).</summary>
    private static void Trash(string path, bool isDir)
    {
        path = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            var ui = Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs;
            var bin = Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin;
            if (isDir) Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path, ui, bin);
            else Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, ui, bin);
            return;
        }
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x ? x
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        string files = Path.Combine(data, "Trash", "files"), info = Path.Combine(data, "Trash", "info");
        Directory.CreateDirectory(files);
        Directory.CreateDirectory(info);
        string name = Path.GetFileName(path), stem = name;
        for (int i = 2; File.Exists(Path.Combine(info, name + ".trashinfo")) || Path.Exists(Path.Combine(files, name)); i++)
            name = stem + "." + i;
        File.WriteAllText(Path.Combine(info, name + ".trashinfo"),
            $"[Trash Info]\nPath={Uri.EscapeDataString(path).Replace("%2F", "/")}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
        try
        {
            if (isDir) Directory.Move(path, Path.Combine(files, name)); else File.Move(path, Path.Combine(files, name));
        }
        catch
        {
            File.Delete(Path.Combine(info, name + ".trashinfo"));
            throw;
        }
    }
}
