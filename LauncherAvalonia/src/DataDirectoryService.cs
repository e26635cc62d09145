/*
 * Keeps track of where the launcher stores its data, and moves that data when the user picks a new
 * place. A JSON pointer file in a bootstrap directory records the chosen root, whether the
 * first-run choice was made, and old paths still waiting to be deleted. EnsureInitialized loads
 * that state once under Gate, and Root and its subfolders are built from it. MigrateAsync copies
 * the current root and any legacy folders into a staging sibling, verifying each file. It then
 * writes a ready marker, renames staging to the target and points the state file at it. On a later
 * ConfirmCurrentRootReady call, the marker and a write probe are checked before the recorded old
 * paths are deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace LauncherAvalonia;

/// <summary>数据目录服务：管理数据存储位置的选择、迁移（复制并校验）以及旧目录和旧版兼容目录的清理。</summary>
public static class DataDirectoryService
{
    /// <summary>
    /// Folder name used under both the roaming and the local application-data bases, and as one of
    /// the legacy parent folders.
    /// </summary>
    private const string ProductName = "LightExplorer";
    private const string StateFileName = "storage-location.json";
    /// <summary>
    /// Written into staging as the last step before the rename. Its presence in a root means a
    /// migration finished copying there, and ConfirmCurrentRootReady and CleanupPendingOldRoot do
    /// nothing without it.
    /// </summary>
    private const string ReadyMarkerName = ".storage-ready";
    private const string LegacyKnowledgeFolderName = "knowledge";

    /// <summary>
    /// Guards _root, _state, _initialized, _initialPrompt and IsMigrating. File I/O in cleanup and
    /// migration is kept outside this lock, apart from the state-file writes.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string _root;
    private static StorageState _state;
    private static bool _initialized;
    /// <summary>
    /// True only when no choice was ever recorded and neither the default root nor any legacy
    /// location holds data, i.e. a genuinely fresh install.
    /// </summary>
    private static bool _initialPrompt;

    /// <summary>
    /// Set under Gate when a migration starts. After a successful migration it stays true, and only
    /// ReleaseMigrationLockAfterRestartFailure clears it.
    /// </summary>
    public static bool IsMigrating { get; private set; }

    /// <summary>
    /// GetFolderPath returns an empty string when the special folder can't be resolved, so the
    /// caller-supplied fallback is used instead.
    /// </summary>
    private static string Folder(Environment.SpecialFolder folder, string fallback)
    {
        var path = Environment.GetFolderPath(folder);
        return !string.IsNullOrWhiteSpace(path) ? path : fallback;
    }

    private static string UserHome =>
        Folder(Environment.SpecialFolder.UserProfile, OperatingSystem.IsWindows() ? Environment.CurrentDirectory : "/tmp");

    private static string LocalDataBase =>
        Folder(Environment.SpecialFolder.LocalApplicationData, Path.Combine(UserHome, ".local", "share"));

    /// <summary>
    /// When ApplicationData can't be resolved, it falls back to UserHome/.config, giving for
    /// example "/home/u/.config/LightExplorer".
    /// </summary>
    public static string DefaultRoot =>
        Path.GetFullPath(Path.Combine(Folder(Environment.SpecialFolder.ApplicationData, Path.Combine(UserHome, ".config")), ProductName));

    /// <summary>
    /// The pointer file must never sit inside a data root, because roots can be moved or deleted.
    /// So if LocalDataBase/LightExplorer resolves to the same folder as DefaultRoot, a separate
    /// "LightExplorer.bootstrap" sibling is used.
    /// </summary>
    public static string BootstrapDirectory
    {
        get
        {
            var dir = Path.Combine(LocalDataBase, ProductName);
            return !SamePath(dir, DefaultRoot) ? dir : Path.Combine(LocalDataBase, "LightExplorer.bootstrap");
        }
    }

    public static string StateFilePath => Path.Combine(BootstrapDirectory, StateFileName);

    /// <summary>
    /// First access triggers lazy initialization, so every derived directory below reflects the
    /// persisted state.
    /// </summary>
    public static string Root
    {
        get
        {
            EnsureInitialized();
            return _root;
        }
    }

    public static string LogsDirectory => Path.Combine(Root, "logs");
    public static string KnowledgeDirectory => Path.Combine(Root, LegacyKnowledgeFolderName);
    public static string BackendDirectory => Path.Combine(Root, "backend");
    public static string RemindersDirectory => Path.Combine(Root, "reminders");

    public static bool NeedsInitialSelection
    {
        get
        {
            EnsureInitialized();
            return _initialPrompt;
        }
    }

    /// <summary>
    /// Only knowledge.db inside these folders counts as legacy data in HasLegacyData.
    /// </summary>
    public static IReadOnlyList<string> LegacyKnowledgeDirectories => new[]
    {
        Path.Combine(LocalDataBase, ProductName, LegacyKnowledgeFolderName),
        Path.Combine(LocalDataBase, "DesktopLauncher", LegacyKnowledgeFolderName),
    };

    /// <summary>
    /// These are the only paths CopyLegacyDataIfNeeded merges and IsApprovedLegacyCleanupPath
    /// allows to be deleted. Each is matched exactly, not by prefix.
    /// </summary>
    public static IReadOnlyList<string> LegacyDataDirectories => new[]
    {
        Path.Combine(LocalDataBase, ProductName, LegacyKnowledgeFolderName),
        Path.Combine(LocalDataBase, ProductName, "reminders"),
        Path.Combine(LocalDataBase, ProductName, "backend"),
        Path.Combine(LocalDataBase, "DesktopLauncher", LegacyKnowledgeFolderName),
        Path.Combine(LocalDataBase, "DesktopLauncher", "reminders"),
        Path.Combine(LocalDataBase, "DesktopLauncher", "backend"),
    };

    /// <summary>
    /// Accepts a bare file name only. For example "app.log" passes, while "sub/app.log" fails
    /// because GetFileName yields "app.log", which differs from the input. The logs folder is
    /// created on every call.
    /// </summary>
    public static string LogPath(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            throw new ArgumentException("日志文件名不能为空。", nameof(fileName));
        var name = Path.GetFileName(fileName);
        if (!string.Equals(name, fileName, StringComparison.Ordinal))
            throw new ArgumentException("日志文件名不能包含目录。", nameof(fileName));
        Directory.CreateDirectory(LogsDirectory);
        return Path.Combine(LogsDirectory, name);
    }

    /// <summary>
    /// Root is prepended to the caller's parts. As with Path.Combine, a rooted later part discards
    /// everything before it.
    /// </summary>
    public static string Combine(params string[] parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        return Path.Combine(new[] { Root }.Concat(parts).ToArray());
    }

    public static void Initialize() => EnsureInitialized();

    /// <summary>
    /// Runs its body once. If data already exists at the default root or a legacy location, the
    /// install is treated as existing: the choice is marked done and persisted so no prompt
    /// appears. Persist errors are swallowed, so in that case the flag may live only in memory for
    /// this run.
    /// </summary>
    private static void EnsureInitialized()
    {
        lock (Gate)
        {
            if (_initialized) return;
            _state = ReadState();
            _root = NormalizeOrDefault(_state.Root);
            var hasDefaultData = HasAnyData(DefaultRoot);
            var hasLegacyData = HasLegacyData();
            if (!_state.InitialSelectionDone && (hasDefaultData || hasLegacyData))
            {
                _state.InitialSelectionDone = true;
                TryWriteState(_state);
            }
            _initialPrompt = !_state.InitialSelectionDone && !hasDefaultData && !hasLegacyData;
            _initialized = true;
        }
    }

    /// <summary>
    /// A missing, unreadable or malformed state file, or JSON "null", yields a fresh state. That
    /// means the default root, no recorded choice and nothing pending.
    /// </summary>
    private static StorageState ReadState()
    {
        try
        {
            if (File.Exists(StateFilePath))
                return JsonSerializer.Deserialize<StorageState>(File.ReadAllText(StateFilePath), Json) ?? new StorageState();
        }
        catch
        {
        }
        return new StorageState();
    }

    /// <summary>
    /// Environment variables are expanded and relative paths are resolved against the current
    /// directory. For example "%USERPROFILE%\Data" on Windows becomes an absolute path. Any failure
    /// falls back to DefaultRoot.
    /// </summary>
    private static string NormalizeOrDefault(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return DefaultRoot;
        try
        {
            var full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim()));
            return string.IsNullOrWhiteSpace(full) ? DefaultRoot : full;
        }
        catch
        {
            return DefaultRoot;
        }
    }

    /// <summary>
    /// Entries whose names start with ".lightexplorer-", such as the startup probe files, are
    /// ignored. The ".storage-ready" marker does not match that prefix, so it counts as data. An
    /// unreadable folder reports no data.
    /// </summary>
    private static bool HasAnyData(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return false;
            return Directory.EnumerateFileSystemEntries(path)
                .Any(p => !Path.GetFileName(p).StartsWith(".lightexplorer-", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any one of four signals is enough: a config file beside the executable, the old
    /// DesktopLauncher config, a legacy knowledge.db, or any non-empty legacy data folder. Errors
    /// count as no legacy data.
    /// </summary>
    private static bool HasLegacyData()
    {
        try
        {
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, "launcher-config.json"))) return true;
            if (File.Exists(Path.Combine(LocalDataBase, "DesktopLauncher", "launcher-config.json"))) return true;
            if (LegacyKnowledgeDirectories.Any(d => File.Exists(Path.Combine(d, "knowledge.db")))) return true;
            return LegacyDataDirectories.Any(d => Directory.Exists(d) && Directory.EnumerateFileSystemEntries(d).Any());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Called when the user chooses the default root or defers the choice. The prompt is cleared in
    /// memory even if writing the state file fails.
    /// </summary>
    public static void CompleteInitialSelection()
    {
        EnsureInitialized();
        lock (Gate)
        {
            _state ??= new StorageState();
            _state.InitialSelectionDone = true;
            _initialPrompt = false;
            TryWriteState(_state);
        }
    }

    /// <summary>
    /// Only roots produced by MigrateAsync carry the marker, so for any other root, such as an
    /// untouched default root, this returns without cleaning anything.
    /// </summary>
    public static void ConfirmCurrentRootReady()
    {
        EnsureInitialized();
        string root;
        lock (Gate)
        {
            root = _root ?? DefaultRoot;
        }
        if (!File.Exists(Path.Combine(root, ReadyMarkerName))) return;
        try
        {
            Directory.CreateDirectory(root);
            // An exclusive CreateNew write proves the new root is actually writable before any old
            // data is deleted. The probe name uses the prefix that HasAnyData ignores.
            var probe = Path.Combine(root, ".lightexplorer-startup-" + Guid.NewGuid().ToString("N"));
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
            }
            File.Delete(probe);
            CleanupPendingOldRoot();
        }
        catch (Exception ex)
        {
            Program.LogCrash("DataDirectory.ConfirmReady", ex);
        }
    }

    /// <summary>
    /// The state and root are snapshotted under Gate and the deletions are done outside it. Only
    /// the leftover lists are written back under the lock.
    /// </summary>
    private static void CleanupPendingOldRoot()
    {
        StorageState state;
        string current;
        lock (Gate)
        {
            state = _state ?? new StorageState();
            current = _root ?? DefaultRoot;
        }
        var oldRoot = state.PendingCleanup;
        var pendingPaths = state.PendingCleanupPaths?.ToList() ?? new List<string>();
        // Nothing is pending when both the old root and the path list are empty, which is what the
        // null written back below produces after a complete cleanup.
        if (string.IsNullOrWhiteSpace(oldRoot) && pendingPaths.Count == 0) return;

        try
        {
            if (!File.Exists(Path.Combine(current, ReadyMarkerName))) return;

            // Null here means the old root was deleted or was already gone. A path refused by
            // CanDeleteOldRoot, or one that is now a file, is kept for a later attempt.
            string remainingRoot = null;
            if (!string.IsNullOrWhiteSpace(oldRoot))
            {
                oldRoot = Path.GetFullPath(oldRoot);
                if (!CanDeleteOldRoot(oldRoot, current))
                    remainingRoot = oldRoot;
                else if (Directory.Exists(oldRoot))
                    Directory.Delete(oldRoot, true);
                else if (File.Exists(oldRoot))
                    remainingRoot = oldRoot;
            }

            // Collects every legacy path that couldn't be resolved, isn't approved, turned out to
            // be a file, or failed to delete. Successfully removed or missing folders drop out.
            var remaining = new List<string>();
            foreach (var raw in pendingPaths)
            {
                string full;
                try
                {
                    full = Path.GetFullPath(raw);
                }
                catch
                {
                    remaining.Add(raw);
                    continue;
                }
                if (!IsApprovedLegacyCleanupPath(full, current))
                {
                    remaining.Add(full);
                    continue;
                }
                try
                {
                    if (Directory.Exists(full))
                        Directory.Delete(full, true);
                    else if (File.Exists(full))
                        remaining.Add(full);
                }
                catch
                {
                    remaining.Add(full);
                }
            }

            // The _state null check covers the case where state was never loaded. An empty
            // remaining list is stored as null.
            lock (Gate)
            {
                if (_state != null)
                {
                    _state.PendingCleanup = remainingRoot;
                    _state.PendingCleanupPaths = remaining.Count == 0 ? null : remaining;
                    TryWriteState(_state);
                }
            }
        }
        catch (Exception ex)
        {
            Program.LogCrash("DataDirectory.CleanupOld", ex);
        }
    }

    /// <summary>
    /// Refuses to delete a folder that equals or nests with the current root or the bootstrap
    /// folder in either direction, or that is a filesystem root. For example, old "D:\Data" with
    /// current "D:\Data\New" overlaps and is kept.
    /// </summary>
    private static bool CanDeleteOldRoot(string old, string current)
    {
        if (SamePath(old, current) || IsFilesystemRoot(old) || SamePath(old, BootstrapDirectory)) return false;
        if (Overlaps(old, current) || Overlaps(old, BootstrapDirectory)) return false;
        return true;
    }

    /// <summary>
    /// Approves only exact entries of LegacyDataDirectories that neither nest with the current root
    /// nor equal or contain the bootstrap folder.
    /// </summary>
    private static bool IsApprovedLegacyCleanupPath(string path, string current)
    {
        if (SamePath(path, current) || Overlaps(current, path)) return false;
        if (SamePath(path, BootstrapDirectory) || IsWithin(path, BootstrapDirectory)) return false;
        return LegacyDataDirectories.Any(d => SamePath(d, path));
    }

    /// <summary>
    /// TrimEndingDirectorySeparator leaves a root such as "C:\" or "/" unchanged, so it matches
    /// GetPathRoot, while "C:\Data" does not. An error is treated as a root, which makes callers
    /// refuse.
    /// </summary>
    private static bool IsFilesystemRoot(string path)
    {
        try
        {
            return string.Equals(Path.GetPathRoot(path), Path.TrimEndingDirectorySeparator(path), PathComparison);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Detects symbolic links and junctions. If the attributes can't be read, the result is false.
    /// </summary>
    private static bool IsReparsePointPath(string path)
    {
        try
        {
            return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        }
        catch
        {
            return false;
        }
    }

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Blank input never matches. Paths are compared after full-path normalization,
    /// case-insensitively on Windows only, and raw strings are compared if normalization throws.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), PathComparison);
        }
        catch
        {
            return string.Equals(a, b, PathComparison);
        }
    }

    /// <summary>
    /// The separator is appended before the prefix test so that "C:\Data" does not count as
    /// containing "C:\Data2". A path counts as within itself. If normalization fails, true is
    /// returned so callers refuse the operation.
    /// </summary>
    private static bool IsWithin(string parent, string child)
    {
        try
        {
            parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
            child = Path.TrimEndingDirectorySeparator(Path.GetFullPath(child));
            if (SamePath(parent, child)) return true;
            if (child.StartsWith(parent + Path.DirectorySeparatorChar, PathComparison)) return true;
            return child.StartsWith(parent + Path.AltDirectorySeparatorChar, PathComparison);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Symmetric: true when either path equals or contains the other.
    /// </summary>
    private static bool Overlaps(string a, string b) => IsWithin(a, b) || IsWithin(b, a);

    /// <summary>
    /// Every validation failure comes back as an unsuccessful DataMigrationResult rather than an
    /// exception. The checks run before IsMigrating is taken, and the target must be
    /// absolute-resolvable, distinct from and non-nested with the current root, bootstrap and
    /// install folders, not a filesystem root, not a link, and empty.
    /// </summary>
    public static async Task<DataMigrationResult> MigrateAsync(string target, IProgress<DataMigrationProgress> progress = null, CancellationToken cancellationToken = default)
    {
        EnsureInitialized();
        var oldRoot = Root;
        var trimmed = (target ?? "").Trim();
        if (trimmed.Length == 0)
            return new DataMigrationResult(false, Localization.T("settings.data.error.empty", "数据目录不能为空。"), oldRoot, "");

        string newRoot;
        try
        {
            // The trailing separator is trimmed so the staging suffix attaches cleanly. For
            // example "D:\Data\" becomes "D:\Data", and staging becomes
            // "D:\Data.lightexplorer-staging-<guid>" in the same parent folder.
            newRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Environment.ExpandEnvironmentVariables(trimmed)));
        }
        catch (Exception ex)
        {
            return new DataMigrationResult(false, Localization.T("settings.data.error.invalid", "数据目录路径无效：{0}", Localization.Display(ex.Message)), oldRoot, target ?? "");
        }

        if (string.IsNullOrWhiteSpace(newRoot))
            return new DataMigrationResult(false, Localization.T("settings.data.error.empty", "数据目录不能为空。"), oldRoot, newRoot);
        if (SamePath(oldRoot, newRoot))
            return new DataMigrationResult(false, Localization.T("settings.data.error.same", "选择的目录就是当前数据目录，无需迁移。"), oldRoot, newRoot);
        if (Overlaps(oldRoot, newRoot))
            return new DataMigrationResult(false, Localization.T("settings.data.error.overlapCurrent", "新目录不能位于当前数据目录内（或反过来），请另选一个独立目录。"), oldRoot, newRoot);
        if (Overlaps(newRoot, BootstrapDirectory))
            return new DataMigrationResult(false, Localization.T("settings.data.error.overlapBootstrap", "新目录不能包含 LightExplorer 的稳定配置目录，请另选一个独立目录。"), oldRoot, newRoot);
        if (Overlaps(newRoot, Path.GetFullPath(AppContext.BaseDirectory)))
            return new DataMigrationResult(false, Localization.T("settings.data.error.overlapInstall", "数据目录不能位于程序安装目录内（或反过来），请分开选择。"), oldRoot, newRoot);
        if (IsFilesystemRoot(newRoot))
            return new DataMigrationResult(false, Localization.T("settings.data.error.root", "不能把磁盘根目录直接作为数据目录，请新建一个专用文件夹。"), oldRoot, newRoot);
        if (Directory.Exists(oldRoot) && IsReparsePointPath(oldRoot))
            return new DataMigrationResult(false, Localization.T("settings.data.error.currentReparse", "当前数据目录是符号链接或联接点，无法安全迁移，请先在设置中选择真实目录。"), oldRoot, newRoot);
        if (Directory.Exists(newRoot) && IsReparsePointPath(newRoot))
            return new DataMigrationResult(false, Localization.T("settings.data.error.targetReparse", "新目录是符号链接或联接点，为避免误删其它位置的数据，请选择真实目录。"), oldRoot, newRoot);

        // The flag is set under the lock and the lock is released before any await. A second
        // concurrent call gets the busy result.
        lock (Gate)
        {
            if (IsMigrating)
                return new DataMigrationResult(false, Localization.T("settings.data.error.busy", "已有数据目录迁移正在进行。"), oldRoot, newRoot);
            IsMigrating = true;
        }

        var staging = newRoot + ".lightexplorer-staging-" + Guid.NewGuid().ToString("N");
        var keepMigrationLockForRestart = false;
        try
        {
            // This check sits inside the try so the finally block clears IsMigrating on this early
            // return too.
            if (Directory.Exists(newRoot) && Directory.EnumerateFileSystemEntries(newRoot).Any())
                return new DataMigrationResult(false, Localization.T("settings.data.error.targetNotEmpty", "新目录不是空目录。为避免覆盖其中的数据，请选择空目录或新建目录。"), oldRoot, newRoot);

            var parent = Path.GetDirectoryName(newRoot);
            if (string.IsNullOrWhiteSpace(parent))
                return new DataMigrationResult(false, Localization.T("settings.data.error.noParent", "无法确定新目录的上级目录。"), oldRoot, newRoot);

            Directory.CreateDirectory(parent);
            Directory.CreateDirectory(staging);
            // Copying runs on the thread pool. Cancellation or a verify failure throws, the
            // finally removes staging, and the current root is left as it was.
            await Task.Run(() => CopyAndVerify(oldRoot, staging, progress, cancellationToken), cancellationToken).ConfigureAwait(false);
            // Runs after the main copy, so files already copied from the current root take
            // precedence over legacy copies with the same relative path.
            var legacy = CopyLegacyDataIfNeeded(oldRoot, staging, progress, cancellationToken);
            File.WriteAllText(Path.Combine(staging, ReadyMarkerName), DateTime.UtcNow.ToString("O"), Encoding.UTF8);
            // The non-recursive delete removes only an empty target. If something appeared since
            // the emptiness check it throws, and the migration fails before the move.
            if (Directory.Exists(newRoot))
                Directory.Delete(newRoot, false);
            // Staging lives in the same parent folder, so this moves it into place under the
            // target name in one step.
            Directory.Move(staging, newRoot);

            lock (Gate)
            {
                var state = _state ?? new StorageState();
                state.Root = newRoot;
                state.InitialSelectionDone = true;
                // The old root is only recorded here. It is deleted later by CleanupPendingOldRoot
                // once the new root has proven ready.
                state.PendingCleanup = Directory.Exists(oldRoot) ? oldRoot : null;
                state.PendingCleanupPaths = legacy.CleanupPaths.Count == 0 ? null : legacy.CleanupPaths;
                // This throws on failure, in which case _root is never switched and the outer
                // catch reports failure.
                WriteStateWithBackup(state);
                _state = state;
                _root = newRoot;
                _initialPrompt = false;
            }

            // IsMigrating is kept set so no second migration or first-run prompt starts before the
            // pending restart. ReleaseMigrationLockAfterRestartFailure clears it if that restart
            // fails.
            keepMigrationLockForRestart = true;
            var message = legacy.ConflictedPaths.Count == 0
                ? Localization.T("settings.data.successMessage", "数据目录复制并校验成功。")
                : Localization.T("settings.data.successWithConflicts", "数据目录复制并校验成功；{0} 个旧兼容目录存在内容冲突，已保留未删除，请确认后手动处理。", legacy.ConflictedPaths.Count);
            return new DataMigrationResult(true, message, oldRoot, newRoot);
        }
        catch (OperationCanceledException)
        {
            return new DataMigrationResult(false, Localization.T("settings.data.error.cancelled", "迁移已取消，原数据目录未改变。"), oldRoot, newRoot);
        }
        catch (Exception ex)
        {
            Program.LogCrash("DataDirectory.Migrate", ex);
            return new DataMigrationResult(false, Localization.T("settings.data.error.failed", "迁移失败，原数据目录未改变：{0}", Localization.Display(ex.Message)), oldRoot, newRoot);
        }
        finally
        {
            // Runs on every path. After a successful move staging no longer exists, so this only
            // removes a partial copy.
            try
            {
                if (Directory.Exists(staging))
                    Directory.Delete(staging, true);
            }
            catch
            {
            }
            lock (Gate)
            {
                if (!keepMigrationLockForRestart)
                    IsMigrating = false;
            }
        }
    }

    internal static void ReleaseMigrationLockAfterRestartFailure()
    {
        lock (Gate)
        {
            IsMigrating = false;
        }
    }

    /// <summary>
    /// A root that doesn't exist yields an empty list, so migrating from a never-created root
    /// copies nothing but still succeeds.
    /// </summary>
    private static List<SourceFile> ScanFiles(string root)
    {
        var files = new List<SourceFile>();
        if (!Directory.Exists(root)) return files;
        ScanDirectory(root, root, files);
        return files;
    }

    /// <summary>
    /// Reparse points, meaning symlinked files and folders, are skipped rather than followed, so
    /// data outside the root is never copied in.
    /// </summary>
    private static void ScanDirectory(string root, string dir, List<SourceFile> files)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
        {
            var attributes = File.GetAttributes(entry);
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
            if (Directory.Exists(entry))
            {
                ScanDirectory(root, entry, files);
            }
            else if (File.Exists(entry))
            {
                var info = new FileInfo(entry);
                files.Add(new SourceFile(entry, Path.GetRelativePath(root, entry), info.Length));
            }
        }
    }

    /// <summary>
    /// The byte total is computed up front for progress reporting. Sums are checked, so an overflow
    /// throws and fails the migration. For example, with 3 files totaling 300 bytes, the report
    /// after the second 100-byte file is (2, 3, 200, 300, path).
    /// </summary>
    private static void CopyAndVerify(string source, string destination, IProgress<DataMigrationProgress> progress, CancellationToken ct)
    {
        var files = ScanFiles(source);
        long bytesTotal = 0;
        foreach (var file in files)
            bytesTotal = checked(bytesTotal + file.Length);

        long bytesCopied = 0;
        long filesCopied = 0;
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var dest = Path.Combine(destination, file.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // The destination is overwritten, then checked against the source by length and
            // SHA-256. Any mismatch throws an IOException that aborts the migration.
            File.Copy(file.FullPath, dest, true);
            var copied = new FileInfo(dest);
            if (copied.Length != file.Length || !HashesEqual(file.FullPath, dest))
                throw new IOException(Localization.T("settings.data.error.copyVerify", "复制校验失败：{0}", file.RelativePath));
            bytesCopied = checked(bytesCopied + copied.Length);
            filesCopied++;
            progress?.Report(new DataMigrationProgress(filesCopied, files.Count, bytesCopied, bytesTotal, file.RelativePath));
        }
    }

    /// <summary>
    /// Each legacy folder is merged into staging under its last path segment. For example
    /// ".../DesktopLauncher/reminders" goes to staging/reminders, so both legacy parents merge into
    /// the same target.
    /// </summary>
    private static LegacyCopyResult CopyLegacyDataIfNeeded(string oldRoot, string staging, IProgress<DataMigrationProgress> progress, CancellationToken ct)
    {
        var cleanup = new List<string>();
        var conflicted = new List<string>();
        foreach (var dir in LegacyDataDirectories.Distinct(PathStringComparer()))
        {
            // A legacy folder that nests with the old root was already copied by CopyAndVerify.
            if (Overlaps(dir, oldRoot) || !Directory.Exists(dir)) continue;
            var files = ScanFiles(dir);
            if (files.Count == 0) continue;

            var targetDir = Path.Combine(staging, Path.GetFileName(dir));
            var identical = true;
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                var dest = Path.Combine(targetDir, file.RelativePath);
                // Existing files are never overwritten. If any differs by hash, the whole legacy
                // folder is marked conflicted and kept; only folders whose pre-existing files all
                // match become cleanup candidates.
                if (File.Exists(dest))
                {
                    if (!HashesEqual(file.FullPath, dest))
                        identical = false;
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file.FullPath, dest);
                if (new FileInfo(dest).Length != file.Length || !HashesEqual(file.FullPath, dest))
                    throw new IOException(Localization.T("settings.data.error.legacyCopyVerify", "旧版数据复制校验失败：{0}", file.RelativePath));
                // File counts of zero mark this as a legacy-merge report, and the dialog's
                // progress handler uses that to show its merging text.
                progress?.Report(new DataMigrationProgress(0, 0, file.Length, file.Length,
                    Path.GetFileName(Path.TrimEndingDirectorySeparator(dir)) + "/" + file.RelativePath));
            }

            if (identical)
                cleanup.Add(dir);
            else
                conflicted.Add(dir);
        }
        return new LegacyCopyResult(cleanup, conflicted);
    }

    private static StringComparer PathStringComparer() =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// Both files are read in full and compared by SHA-256 digest.
    /// </summary>
    private static bool HashesEqual(string a, string b)
    {
        using var hashA = SHA256.Create();
        using var hashB = SHA256.Create();
        using var streamA = File.OpenRead(a);
        using var streamB = File.OpenRead(b);
        return hashA.ComputeHash(streamA).AsSpan().SequenceEqual(hashB.ComputeHash(streamB));
    }

    /// <summary>
    /// Best-effort variant used where a lost write only means the prompt or cleanup state is
    /// recomputed or retried later.
    /// </summary>
    private static void TryWriteState(StorageState state)
    {
        try
        {
            WriteStateWithBackup(state);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The old file is kept as a backup, the new JSON is written to a temp file, moved over the
    /// pointer and re-read. On any failure, including a JsonException on re-read, the temp file is
    /// removed, the backup restored and the exception rethrown.
    /// </summary>
    private static void WriteStateWithBackup(StorageState state)
    {
        Directory.CreateDirectory(BootstrapDirectory);
        var temp = StateFilePath + ".tmp-" + Guid.NewGuid().ToString("N");
        var backup = StateFilePath + ".backup-" + Guid.NewGuid().ToString("N");
        var hadState = File.Exists(StateFilePath);
        try
        {
            if (hadState)
                File.Copy(StateFilePath, backup, false);
            File.WriteAllText(temp, JsonSerializer.Serialize(state, Json), Encoding.UTF8);
            File.Move(temp, StateFilePath, true);
            if (JsonSerializer.Deserialize<StorageState>(File.ReadAllText(StateFilePath), Json) == null)
                throw new IOException(Localization.T("settings.data.error.pointerVerify", "数据目录指针写入后校验失败。"));
            try
            {
                if (File.Exists(backup))
                    File.Delete(backup);
            }
            catch
            {
            }
        }
        catch
        {
            try
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch
            {
            }
            try
            {
                if (hadState && File.Exists(backup))
                    File.Move(backup, StateFilePath, true);
            }
            catch
            {
            }
            throw;
        }
    }

    /// <summary>
    /// Does nothing unless the fresh-install prompt is due and no migration holds the lock. Closing
    /// the window without pressing a button records no choice, so the prompt is due again next
    /// time.
    /// </summary>
    public static async Task ShowInitialSelectionAsync(MainWindow owner)
    {
        EnsureInitialized();
        if (!NeedsInitialSelection || IsMigrating) return;

        // The box is read-only, so only the Browse button changes the selected path.
        var pathBox = new TextBox { Text = DefaultRoot, IsReadOnly = true, MinWidth = 390 };
        var status = new TextBlock { Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };
        var browse = new Button { Content = Localization.T("settings.data.initialBrowse", "选择目录") };
        var useDefault = new Button { Content = Localization.T("settings.data.initialDefault", "使用默认目录"), MinWidth = 100 };
        var later = new Button { Content = Localization.T("settings.data.initialLater", "以后在设置中选择"), MinWidth = 130 };
        var choose = new Button { Content = Localization.T("settings.data.initialUse", "使用此目录"), MinWidth = 100 };
        var dlg = new Window
        {
            Title = Localization.T("settings.data.chooseFolder", "选择数据存储目录"),
            Width = 560,
            Height = 280,
            MinWidth = 520,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        browse.Click += async (_, _) =>
        {
            var picked = await FileChooserWindow.PickFolderAsync(dlg, Localization.T("settings.data.chooseFolder", "选择数据存储目录"), pathBox.Text);
            if (!string.IsNullOrWhiteSpace(picked))
                pathBox.Text = picked;
        };
        // "Use default" and "Later" behave the same: both record the choice and keep the default
        // root.
        useDefault.Click += (_, _) =>
        {
            CompleteInitialSelection();
            dlg.Close();
        };
        later.Click += (_, _) =>
        {
            CompleteInitialSelection();
            dlg.Close();
        };
        choose.Click += async (_, _) =>
        {
            var selected = (pathBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(selected))
            {
                status.Text = Localization.T("settings.data.initialChooseRequired", "请选择一个目录。");
                return;
            }
            // Choosing the default path needs no migration, since the data is already there.
            if (SamePath(selected, DefaultRoot))
            {
                CompleteInitialSelection();
                dlg.Close();
                return;
            }

            // All buttons are disabled during the migration so no second choice can start. They
            // are re-enabled only on failure.
            choose.IsEnabled = false;
            useDefault.IsEnabled = false;
            browse.IsEnabled = false;
            later.IsEnabled = false;
            status.Text = Localization.T("settings.data.initialCopying", "正在复制并校验数据，完成后程序会自动重启…");

            // Progress<T> runs its handler on the context where it was created, here the dialog's
            // UI thread. FilesTotal above zero distinguishes main-copy reports from legacy-merge
            // reports.
            var progress = new Progress<DataMigrationProgress>(p =>
            {
                status.Text = p.FilesTotal > 0
                    ? Localization.T("settings.data.initialCopyProgress", "正在复制 {0}/{1} 个文件（{2}/{3} 字节）\n{4}", p.FilesCopied, p.FilesTotal, p.BytesCopied, p.BytesTotal, p.CurrentPath)
                    : Localization.T("settings.data.merging", "正在合并旧版数据：") + p.CurrentPath;
            });
            var result = await owner.MigrateDataDirectoryAsync(selected, progress);
            if (!result.Success)
            {
                status.Text = Localization.Display(result.Message);
                choose.IsEnabled = true;
                useDefault.IsEnabled = true;
                browse.IsEnabled = true;
                later.IsEnabled = true;
                return;
            }
            dlg.Close();
        };

        var pathRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        pathRow.Children.Add(pathBox);
        pathRow.Children.Add(browse);

        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttonRow.Children.Add(later);
        buttonRow.Children.Add(useDefault);
        buttonRow.Children.Add(choose);

        var content = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = Localization.T("settings.data.initialHint", "请选择 LightExplorer 的数据目录。程序文件仍保留在安装目录，设置、笔记、密码库、缓存和数据库会存放在这里。"),
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(pathRow);
        content.Children.Add(new TextBlock
        {
            Text = Localization.T("settings.data.initialAdvice", "建议选择空间充足的本地磁盘；目录必须为空或尚不存在。"),
            FontSize = 12,
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(status);
        content.Children.Add(buttonRow);
        dlg.Content = content;

        Localization.ApplyToVisualTree(dlg);
        await dlg.ShowDialog(owner);
    }

    /// <summary>
    /// Serialized as the pointer file. Root is null until a migration sets it, and the two pending
    /// fields hold paths awaiting deletion by CleanupPendingOldRoot.
    /// </summary>
    private sealed class StorageState
    {
        public string Root { get; set; }
        public bool InitialSelectionDone { get; set; }
        public string PendingCleanup { get; set; }
        public List<string> PendingCleanupPaths { get; set; }
    }

    /// <summary>
    /// RelativePath is relative to the scanned root, and Length is captured at scan time so the
    /// copy can be checked against it.
    /// </summary>
    private sealed record SourceFile(string FullPath, string RelativePath, long Length);
    /// <summary>
    /// CleanupPaths holds legacy folders whose contents all matched and may be deleted later;
    /// ConflictedPaths holds those left for the user.
    /// </summary>
    private sealed record LegacyCopyResult(List<string> CleanupPaths, List<string> ConflictedPaths);
}
