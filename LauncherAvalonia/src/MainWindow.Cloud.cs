using Avalonia.Controls;
using Avalonia.Threading;
using LauncherAvalonia.Backend;
using LauncherAvalonia.Tools;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia;

// The window's side of the cloud accounts: their menu, sync job badges, writing back cloud files
// edited in other programs, and the sign-in's user chip and cloud mount.
public partial class MainWindow
{
    const string BackendAccountId = "lesync";

    /// <summary>Job changes redraw the badges of a cloud listing; the tray item summarises them.</summary>
    void HookCloudSync()
    {
        CloudSyncManager.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            if (!MountRegistry.IsCloud(_current) || _loading) return;
            // While a file is downloaded to be opened, the rebuild waits until the download ends.
            if (_openDownloadDepth > 0) { _syncRebuildQueued = true; return; }
            _ = RenderEntriesAsync(_loadToken, CancellationToken.None);
        });
    }

    /// <summary>The menu of a cloud account in the sidebar: edit, sync pending edits now, remove.</summary>
    MenuFlyout CloudAccountMenu(CloudAccount acc)
    {
        var m = new Controls.AccessKeyMenuFlyout();
        m.Items.Add(Mi("打开(_O)", () => Navigate(MountRegistry.AccountRoot(acc.Id)), 0xE8E5));
        m.Items.Add(Mi("🔧修改设置(_E)", () => _ = EditCloudAccount(acc), 0xE713));
        m.Items.Add(Mi("立即同步修改(_S)", () => _ = FlushWriteBacks(acc.Id), 0xE895));
        m.Items.Add(new Separator());
        m.Items.Add(Mi("移除网盘(_D)", async () =>
        {
            if (!await Confirm("移除网盘", $"确定要移除网盘“{acc.DisplayName}”吗？网盘上的文件不受影响。")) return;
            CloudManager.Delete(acc.Id);
            AfterCloudAccountsChanged();
        }, 0xE74D));
        return m;
    }

    /// <summary>添加网盘: the account dialog for a new account.</summary>
    async Task AddCloudAccount() => await EditCloudAccount(null);

    async Task EditCloudAccount(CloudAccount? acc)
    {
        var dlg = new CloudAccountDialog(acc);
        await dlg.ShowDialog(this);
        if (dlg.ResultAccount == null) return;
        CloudManager.Save(dlg.ResultAccount, dlg.ResultSecrets);
        CloudCache.InvalidateListing(dlg.ResultAccount.Id);
        AfterCloudAccountsChanged();
        SetStatus("已保存网盘 " + dlg.ResultAccount.DisplayName);
    }

    void AfterCloudAccountsChanged()
    {
        foreach (var w in _windows) { w.BuildSidebar(); if (w._current == Cloud) w.Refresh(); }
    }

    // ---------------- Write-back of cloud files edited elsewhere ----------------

    /// <summary>Watches a downloaded cloud file; a change is written back after a quiet period.</summary>
    void WatchForWriteBack(string local, string vpath)
    {
        lock (_pendingLock)
        {
            if (_pendingWb.ContainsKey(local)) return;
            _pendingWb[local] = new PendingWriteBack { LocalPath = local, CloudPath = vpath, LastWriteUtc = File.GetLastWriteTimeUtc(local) };
        }
        var w = new FileSystemWatcher(Path.GetDirectoryName(local)!, Path.GetFileName(local))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
            EnableRaisingEvents = true,
        };
        // Editors that save through a temporary file and a rename raise Renamed or Created.
        FileSystemEventHandler changed = (_, _) => ScheduleWriteBack(local);
        w.Changed += changed; w.Created += changed;
        w.Renamed += (_, _) => ScheduleWriteBack(local);
        lock (_pendingLock) _cloudWatchers.Add(w);
    }

    void ScheduleWriteBack(string local)
    {
        System.Threading.Timer? t = null;
        t = new System.Threading.Timer(_ =>
        {
            lock (_pendingLock) _cloudWbTimers.Remove(t!);
            t!.Dispose();
            Dispatcher.UIThread.Post(() => _ = WriteBackIfChanged(local, force: false));
        }, null, WriteBackQuietMs, Timeout.Infinite);
        lock (_pendingLock)
        {
            // Each change restarts the quiet period: only the last timer of a burst survives.
            foreach (var old in _cloudWbTimers) old.Dispose();
            _cloudWbTimers.Clear();
            _cloudWbTimers.Add(t);
        }
    }

    /// <summary>
    /// Uploads a changed file when its account syncs automatically (or when forced by 立即同步修改);
    /// otherwise the change waits for that command.
    /// </summary>
    async Task WriteBackIfChanged(string local, bool force)
    {
        PendingWriteBack? wb;
        lock (_pendingLock) _pendingWb.TryGetValue(local, out wb);
        if (wb == null || !File.Exists(local)) return;
        var mtime = File.GetLastWriteTimeUtc(local);
        if (mtime == wb.LastWriteUtc) return;
        if (!MountRegistry.ParseCloud(wb.CloudPath, out var accId, out var sub)) return;
        var acc = CloudManager.Find(accId);
        if (!force && acc is { AutoSync: false }) { SetStatus($"{Path.GetFileName(local)} 已修改，在网盘右键“立即同步修改”上传"); return; }
        var (provider, path) = MountRegistry.Resolve(wb.CloudPath);
        if (provider == null) return;
        long size = new FileInfo(local).Length;
        async Task Upload(CancellationToken ct)
        {
            await using var src = File.OpenRead(local);
            await using (var dst = await provider.OpenWriteAsync(path, size, ct)) await src.CopyToAsync(dst, ct);
        }
        var job = CloudSyncManager.Begin(accId, acc?.DisplayName ?? accId, sub, Path.GetFileName(local), SyncDirection.Upload, SyncKind.WriteBack, size, Upload);
        try
        {
            await Upload(CancellationToken.None);
            wb.LastWriteUtc = mtime;
            CloudSyncManager.Report(job, size);
            CloudSyncManager.Complete(job);
            InvalidateCloudListing(wb.CloudPath);
            SetStatus("已同步修改到网盘：" + Path.GetFileName(local));
        }
        catch (Exception ex) { CloudSyncManager.Fail(job, ex.Message); SetStatus("同步失败：" + ex.Message); }
    }

    /// <summary>立即同步修改: uploads every changed file of the account now.</summary>
    async Task FlushWriteBacks(string accId)
    {
        List<string> locals;
        lock (_pendingLock) locals = _pendingWb.Values.Where(w => MountRegistry.ParseCloud(w.CloudPath, out var a, out _) && a == accId).Select(w => w.LocalPath).ToList();
        foreach (var l in locals) await WriteBackIfChanged(l, force: true);
        if (locals.Count == 0) SetStatus("没有待同步的修改");
    }

    // ---------------- Sign-in ----------------

    void RefreshUserChip()
    {
        var cfg = BackendConfig.Current;
        _userChip.Text = cfg.LoggedIn ? "👤 " + cfg.Username : "登录";
    }

    /// <summary>The signed-in user's own storage on the sync service, mounted as a cloud account.</summary>
    void EnsureBackendCloudAccount(string user)
    {
        var cfg = BackendConfig.Current;
        if (!cfg.LoggedIn) return;
        var acc = CloudManager.Find(BackendAccountId) ?? new CloudAccount { Id = BackendAccountId, Kind = CloudKind.WebDav };
        acc.DisplayName = "LeSync (" + user + ")";
        acc.Config["url"] = cfg.ServerUrl.TrimEnd('/') + "/dav/";
        acc.Config["username"] = user;
        CloudManager.Save(acc, new Dictionary<string, string> { ["password"] = cfg.Token });
        AppBackend.Init(new RemoteSyncStore());
        AfterCloudAccountsChanged();
    }

    void RemoveBackendCloudAccount()
    {
        if (CloudManager.Find(BackendAccountId) != null) CloudManager.Delete(BackendAccountId);
        AppBackend.Init(new LocalSyncStore());
        AfterCloudAccountsChanged();
    }
}
