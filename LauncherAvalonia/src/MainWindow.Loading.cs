/*
 * Loads a location's contents into the main window's file list from one of several sources: the
 * computer and quick-access pages, cloud account roots, WSL distributions, zip archive interiors,
 * cloud directories via the mount registry, or the local file system. LoadAndShowAsync picks the
 * source by path, fills _entries and _loadError, then RenderEntriesAsync builds the rows in chunks
 * and applies any pending selection or rename. Each load carries an integer token that is compared
 * with _loadToken after every await, so a superseded load stops writing shared state. ResetLoadUi
 * cancels the previous load's CancellationTokenSource, and CleanupLoad stops the progress timer
 * and closes the dialog only for the current token. A file system watcher debounces change events
 * into a refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LauncherAvalonia.Platform.Windows;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia;

public partial class MainWindow : Window, INativeFileOps
{
    /// <summary>
    /// Lists one level of a zip archive below inner. Deeper entries produce a directory entry for
    /// their first segment, so folders appear even when the archive stores no explicit directory
    /// entries. For example, with inner "a", the entry "a/b/c.txt" gives rest "b/c.txt" and the
    /// directory "b", while "a/d.txt" gives the file "d.txt". Errors are returned as a message
    /// together with the items gathered so far, not thrown.
    /// </summary>
    private static (List<Entry> Items, string? Error) EnumerateArchive(string archivePath, string inner,
        SortKey key, bool asc, System.Threading.CancellationToken ct)
    {
        var items = new List<Entry>();
        try
        {
            using var zip = ZipFile.OpenRead(archivePath);
            // Normalises inner so that "a", "/a" and "a/" all become the prefix "a/". The archive
            // root uses an empty prefix, which every entry matches.
            var prefix = string.IsNullOrEmpty(inner) ? "" : inner.Trim('/') + "/";
            var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in zip.Entries)
            {
                // Checked once per entry so a cancelled load stops scanning a large archive early.
                ct.ThrowIfCancellationRequested();
                // Backslashes are turned into slashes and leading slashes are dropped, so entries
                // written with either separator compare against the same prefix.
                var full = e.FullName.Replace('\\', '/').TrimStart('/');
                if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                var rest = full[prefix.Length..];
                // Skips the directory entry for inner itself, whose remainder is empty.
                if (rest.Length == 0) continue;
                var slash = rest.IndexOf('/');
                if (slash >= 0)
                {
                    var seg = rest[..slash];
                    // The HashSet is case-insensitive and Add returns false for a segment already
                    // seen, so each subfolder is listed once. It takes the modified time of the
                    // first entry found under it. An empty segment from a doubled slash is
                    // ignored.
                    if (seg.Length > 0 && dirs.Add(seg))
                        items.Add(new Entry(seg, ArchiveChildPath(archivePath, prefix + seg), true,
                            0, e.LastWriteTime.LocalDateTime, "", false, "", false));
                }
                else
                {
                    // Entries with no slash in the remainder are files directly inside inner. They
                    // keep their size, and their glyph is chosen from the extension.
                    items.Add(new Entry(rest, ArchiveChildPath(archivePath, prefix + rest), false,
                        e.Length, e.LastWriteTime.LocalDateTime, GlyphFor(Path.GetExtension(rest)), false, "", false));
                }
            }
            // Sorting happens here on the background thread, so the UI receives an already ordered
            // list.
            SortItems(items, key, asc);
            return (items, null);
        }
        catch (Exception ex) { return (items, "读取压缩文件失败：" + ex.Message); }
    }

    private async Task LoadAndShowAsync(string path, int token)
    {
        ResetLoadUi(); // 新一轮加载：清掉上一轮残留的进度弹窗/计时，否则并发两份会叠加
        // The computer and quick-access pages are built by BuildRows alone, with no enumeration,
        // token check or progress UI.
        if (path == Computer || path == QaPath)
        {
            BuildRows();
            UpdateStatus();
            UpdateCommandStates();
            return;
        }
        if (path == Cloud)
        {
            // 网盘虚拟根：列出已配置的账户（动态生成，进入后 MountRegistry 解析协议）
            _entries = BuildCloudHomeEntries();
            _loadError = null;
            // CancellationToken.None means this render can only be stopped by a newer token, not
            // by the cancel button.
            await RenderEntriesAsync(token, CancellationToken.None);
            return;
        }
        // \\wsl$ 虚拟根：列出 WSL 发行版
        if (path.Equals(@"\\wsl$", StringComparison.OrdinalIgnoreCase))
        {
            _entries = new List<Entry>();
            _loadError = null;
            // On other platforms the list stays empty with no error, so the render shows the
            // empty-folder message.
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    var wslItems = new List<Entry>();
                    var distros = await System.Threading.Tasks.Task.Run(() => WslManager.GetDistributionsAsync());
                    // A newer load may have started during the await. In that case this one
                    // returns without touching _entries.
                    if (token != _loadToken) return;
                    foreach (var d in distros)
                    {
                        // 把 State 中英文统一成「运行中/已停止」
                        var stateCn = d.State.Equals("Running", StringComparison.OrdinalIgnoreCase)
                            ? "运行中" : "已停止";
                        var info = $"WSL {d.Version} · {stateCn}";
                        // Each distribution becomes a directory entry whose path is \\wsl$\
                        // followed by its name. The info column carries the WSL version and the
                        // normalised state.
                        wslItems.Add(new Entry(d.Name, @"\\wsl$\" + d.Name, true, 0L, default, "", false, info, false));
                    }
                    _entries = wslItems;
                }
                catch (Exception ex)
                {
                    if (token != _loadToken) return;
                    _loadError = "加载 WSL 发行版失败: " + ex.Message;
                }
            }
            await RenderEntriesAsync(token, CancellationToken.None);
            return;
        }
        string archPath, archInner;
        if (TryParseArchivePath(path, out archPath, out archInner))
        {
            var cts0 = new CancellationTokenSource();
            // Publishing the source lets the next ResetLoadUi cancel this enumeration.
            _loadCts = cts0;
            try
            {
                // 压缩包：后台按当前排序列出内部（根/子目录）
                var res = await System.Threading.Tasks.Task.Run(
                    () => EnumerateArchive(archPath, archInner, _sortKey, _sortAsc, cts0.Token), cts0.Token);
                // Stale results are discarded. A newer load has already replaced _loadCts, so
                // nothing else needs releasing here.
                if (token != _loadToken) return;
                _entries = res.Items;
                _loadError = res.Error;
                await RenderEntriesAsync(token, cts0.Token);
            }
            catch (OperationCanceledException)
            {
                // CleanupLoad ignores a superseded token, so only the current load shows the
                // cancelled status.
                CleanupLoad(token, "已取消加载");
            }
            return;
        }
        // 云盘目录：走统一虚拟文件系统（MountRegistry→协议 Provider）
        if (MountRegistry.IsCloud(path))
        {
            _entries = new List<Entry>();
            _loadError = null;
            // The list is emptied before connecting, so the previous folder's rows do not stay
            // visible while the cloud listing loads.
            BuildRows();
            // 连接阶段只改控件文案；不弹窗、不动页面 Opacity
            var stat = this.FindControl<TextBlock>("StatCount");
            if (stat != null) stat.Text = "连接中…";
            var cts0 = new System.Threading.CancellationTokenSource();
            _loadCts = cts0;
            var ct0 = cts0.Token;
            // 连接中动态标题
            var accLabel = CloudConnectLabel(path);
            // While the connection is pending, this timer rewrites the status text every 180 ms.
            // It is stopped on every path that leaves the try block.
            var connTick = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(180) };
            connTick.Tick += (_, __) =>
            {
                var st = this.FindControl<TextBlock>("StatCount");
                if (st != null) st.Text = "连接中…";
            };
            connTick.Start();
            List<Entry> citems = new List<Entry>();
            string? cerr = null;
            try
            {
                (citems, cerr) = await LoadCloudAsync(path, ct0);
            }
            catch (OperationCanceledException)
            {
                connTick.Stop();
                CleanupLoad(token, "已取消加载");
                return;
            }
            catch (Exception ex)
            {
                // Non-cancellation failures are turned into an error message, which the render
                // shows in place of rows.
                cerr = ex.Message;
            }
            connTick.Stop();
            if (_loadDlg != null) { var d = _loadDlg; _loadDlg = null; d.Complete(); }
            // When the load is superseded, _loadCts is cleared only if it still points to this
            // load's source, so a newer load's source is never dropped.
            if (token != _loadToken) { if (_loadCts == cts0) _loadCts = null; return; }
            _entries = citems;
            _loadError = cerr;
            // LoadCloudAsync returns items in provider order, so sorting happens here, and only on
            // success.
            if (cerr == null) SortEntries();
            await RenderEntriesAsync(token, ct0);
            return;
        }
        // 目录读取在后台执行，读取完成后才显示结果
        _entries = new List<Entry>();
        _loadError = null;
        BuildRows(); // 只建行骨架，文件行稍后由后台 Task 追加
        var sc = this.FindControl<TextBlock>("StatCount");
        if (sc != null) sc.Text = "加载中…";
        var cts = new CancellationTokenSource();
        _loadCts = cts;
        var ct = cts.Token;
        // Progress counters and flags are reset before StartLoadTick starts reading them for the
        // dialog text.
        _loadFound = 0;
        _renderDone = 0;
        _loading = true;
        _loadRendering = false;
        StartLoadTick(token);
        // The sort order and hidden-file setting are copied into locals first, so the background
        // enumeration works from the values present when the load began.
        var key = _sortKey;
        var asc = _sortAsc;
        var showHidden = _showHidden;
        List<Entry> items;
        string? error = null;
        try
        {
            (items, error) = await System.Threading.Tasks.Task.Run(() => EnumerateDir(path, key, asc, showHidden, ct), ct);
        }
        catch (OperationCanceledException)
        {
            CleanupLoad(token, "已取消加载");
            return;
        }
        // As in the cloud branch, _loadCts is released only if it is still this load's source.
        if (token != _loadToken) { if (_loadCts == cts) _loadCts = null; return; }
        _entries = items;
        _loadError = error;
        await RenderEntriesAsync(token, ct);
    }

    /// <summary>
    /// Builds one directory entry per configured account, with the account root as its path.
    /// Accounts that are not ready get an extra note after the kind label in the info column.
    /// </summary>
    private List<Entry> BuildCloudHomeEntries()
    {
        var list = new List<Entry>();
        foreach (var acc in CloudManager.Accounts)
        {
            var on = CloudManager.IsReady(acc.Id);
            var info = CloudManager.KindLabel(acc.Kind) + (on ? "" : "（未配置/未实现）");
            list.Add(new Entry(acc.DisplayName, MountRegistry.AccountRoot(acc.Id), true, 0L, default,
                CloudManager.GlyphFor(acc.Kind), false, info, false));
        }
        return list;
    }

    /// <summary>连接阶段标题文案：账户名。</summary>
    private string CloudConnectLabel(string path)
    {
        // Falls back to the generic cloud label when the path does not parse or no account matches
        // its id.
        if (MountRegistry.ParseCloud(path, out var accId, out _))
        {
            var acc = CloudManager.Find(accId);
            if (acc != null) return acc.DisplayName;
        }
        return "网盘";
    }

    /// <summary>云盘目录 = 统一 VFS 的一次 ListAsync（完整缓存级别时先查目录缓存）。</summary>
    private async Task<(List<Entry> Items, string? Error)> LoadCloudAsync(string path, CancellationToken ct)
    {
        // Problems with the account or provider come back as an error message rather than an
        // exception. Only ListAsync can throw, including on cancellation.
        var (provider, sub) = MountRegistry.Resolve(path);
        if (provider == null)
            return (new List<Entry>(), "此网盘未配置或协议尚未实现");
        if (!provider.Caps.HasFlag(LauncherAvalonia.Vfs.FsCaps.List))
            return (new List<Entry>(), "此网盘不支持浏览目录");
        MountRegistry.ParseCloud(path, out var accId, out var cloudPath);
        // If no account is found, the null-conditional yields null, the comparison is false, and
        // the cache is bypassed.
        var useListCache = CloudManager.Find(accId)?.EffectiveCacheLevel == CacheLevel.Full;
        IReadOnlyList<VfsEntry> items;
        if (useListCache && CloudCache.TryGetListing(accId, cloudPath, out var cached))
        {
            items = cached;
        }
        else
        {
            items = await provider.ListAsync(sub, null, ct);
            // A fresh listing is stored only when the cache level is Full, so later visits can
            // skip the network.
            if (useListCache) CloudCache.PutListing(accId, cloudPath, items);
        }
        // Maps provider entries onto Entry. Directories get no glyph, and the link flag is carried
        // over.
        var list = items.Select(v => new Entry(v.Name, v.FullPath, v.IsDir, v.Size, v.Modified,
            v.IsDir ? "" : GlyphFor(System.IO.Path.GetExtension(v.Name)), false, "", v.IsLink)).ToList();
        // 排序由调用方统一 SortEntries，这里返回源顺序
        return (list, null);
    }

    /// <summary>
    /// 渲染当前条目：大量项目时分块渲染（每 RenderChunk 项让出一次 UI 线程），避免冻结。
    /// </summary>
    private async Task RenderEntriesAsync(int token, System.Threading.CancellationToken ct)
    {
        // Without the rows host nothing can be drawn, but CleanupLoad still runs so the timer and
        // dialog do not linger.
        var host = this.FindControl<StackPanel>("ListRows");
        if (host == null)
        {
            CleanupLoad(token, null);
            return;
        }
        // Selection state refers to row indices, so it is cleared together with the rows it points
        // into.
        host.Children.Clear();
        _rows.Clear();
        _selIdx.Clear();
        _anchor = -1;
        _selected = null;
        _selIndex = -1;

        if (_loadError != null)
        {
            host.Children.Add(new Border
            {
                Padding = new Thickness(16, 14),
                Child = new TextBlock
                {
                    Text = "⚠ 无法打开此位置：" + _loadError,
                    Foreground = Res("B.Warn", Brushes.OrangeRed),
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                },
            });
            UpdateStatus();
            UpdateCommandStates();
            CleanupLoad(token, null);
            return;
        }

        var f = _filter.Trim();
        var view = string.IsNullOrEmpty(f) ? _entries : _entries.Where(e => MatchesFilter(e.Name)).ToList();
        // The computer page builds its own content, so it never shows the empty-folder message.
        if (view.Count == 0 && _current != Computer)
        {
            host.Children.Add(new Border
            {
                Padding = new Thickness(20, 28),
                Child = new TextBlock
                {
                    Text = string.IsNullOrEmpty(f) ? "此文件夹为空" : "没有匹配的项目",
                    Foreground = _text3,
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            });
            UpdateStatus();
            UpdateCommandStates();
            CleanupLoad(token, null);
            return;
        }

        // In grid views the container is a new WrapPanel that must be added to host. In row views
        // it is host itself.
        var (container, needAdd, make) = BuildRenderPlan(host);
        if (needAdd) host.Children.Add(container);
        var idx = 0;
        // The ".." row takes index 0, so on normal folders the real entries start at index 1.
        if (_current != Computer)
            container.Children.Add(make(new Entry("..", "", true, 0L, default, "", false, "", false), true, idx++));

        // From here on the progress dialog reports displayed rows instead of discovered ones.
        _loadRendering = true;
        for (var i = 0; i < view.Count; i++)
        {
            // A superseded render returns without cleanup, because the newer load owns the shared
            // timer, dialog and source.
            if (token != _loadToken) return;
            // On cancellation the rows already added stay visible, and the status reports how many
            // were shown.
            if (ct.IsCancellationRequested)
            {
                UpdateStatus();
                UpdateCommandStates();
                CleanupLoad(token, $"已取消加载（已显示 {_renderDone} 项）");
                return;
            }
            container.Children.Add(make(view[i], false, idx++));
            _renderDone = i + 1;
            // After every RenderChunk rows, an empty background-priority dispatch yields the UI
            // thread so input and layout can run between chunks.
            if ((i + 1) % RenderChunk == 0)
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        }
        UpdateStatus();
        UpdateCommandStates();
        CleanupLoad(token, null);
        // Pending actions run only after the final row exists, since they search _rows by path.
        TrySelectPending();
        TryRenamePending();
        TrySelectAdded();
    }

    /// <summary>刷新后把光标/选择转到目标条目（复制后选目标、重命名后选新名）。</summary>
    private void TrySelectPending()
    {
        // The request is consumed before the search, so it applies to one refresh only and a
        // missing target is simply dropped.
        var want = _pendingSelectPath;
        if (want == null) return;
        _pendingSelectPath = null;
        // Paths are compared case-insensitively with trailing separators removed, so "C:\a\"
        // matches "C:\a". The ".." row is skipped.
        var idx = _rows.FindIndex(r =>
            r.Entry is Entry en && !r.IsUp
            && string.Equals(en.FullPath?.TrimEnd('\\', '/'), want.TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase));
        if (idx >= 0) MoveFocusTo(idx, KeyModifiers.None);
    }

    /// <summary>新建文件夹：刷新后把目标选中并立刻进入重命名内联框。</summary>
    private void TryRenamePending()
    {
        // Like TrySelectPending, this is a one-shot request that is cleared before the search.
        var want = _pendingRenamePath;
        if (want == null) return;
        _pendingRenamePath = null;
        var idx = _rows.FindIndex(r =>
            r.Entry is Entry en && !r.IsUp
            && string.Equals(en.FullPath?.TrimEnd('\\', '/'), want.TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase));
        if (idx < 0) return;
        MoveFocusTo(idx, KeyModifiers.None);
        // 让行先完成视觉状态（选中底/焦点）再覆盖成内联编辑
        Dispatcher.UIThread.Post(() =>
        {
            // The post runs later at Loaded priority, so the index bounds are checked again before
            // the inline editor starts.
            if (idx < _rows.Count && _rows[idx].Entry is { } en) BeginInlineRename(idx, en);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>粘贴完成后选中 <see cref="_pendingSelectPaths"/> 中在当前视图里的项（刷新用，可多选）。</summary>
    private void TrySelectAdded()
    {
        var paths = _pendingSelectPaths;
        if (paths == null || paths.Count == 0) return;
        _pendingSelectPaths = null;
        // The target paths are normalised the same way as the row paths: trailing separators
        // removed and compared case-insensitively.
        var set = new HashSet<string>(paths.Select(P => P.TrimEnd('\\', '/')), StringComparer.OrdinalIgnoreCase);
        _selIdx.Clear();
        var first = -1;
        for (var i = 0; i < _rows.Count; i++)
        {
            if (_rows[i].IsUp || _rows[i].Entry is not { } en || en.FullPath is not { } fp) continue;
            if (!set.Contains(fp.TrimEnd('\\', '/'))) continue;
            _selIdx.Add(i);
            if (first < 0) first = i;
        }
        // When none of the targets is in the current view, the selection is committed as empty.
        if (first < 0) { _selIndex = -1; _anchor = -1; CommitSelection(); return; }
        _selIndex = first;
        _anchor = first;
        CommitSelection();
        // Scrolls the first selected row into view. Rows after it may stay off screen.
        if (first < _rows.Count) _rows[first].Panel.BringIntoView();
    }

    /// <summary>当前视图模式的容器 + 行构造器：大/中/小图标用 WrapPanel 格子，其余视图直接逐行加入 host。</summary>
    private (Panel Container, bool NeedAdd, Func<Entry, bool, int, Control> Make) BuildRenderPlan(StackPanel host)
    {
        // Large, Medium and Small use grid tiles inside a new WrapPanel. List, Content and the
        // default details view add rows straight to host.
        switch (_view)
        {
            case ViewMode.Large:
            {
                var wp = new WrapPanel { Margin = new Thickness(10) };
                return (wp, true, (e, up, i) => MakeTile(e, up, i));
            }
            case ViewMode.Medium:
            {
                var wp = new WrapPanel { Margin = new Thickness(10) };
                // Compact mode shrinks the Medium icon and tile sizes slightly.
                int ic = _compact ? 46 : 48, cw = _compact ? 68 : 76, ch = _compact ? 128 : 136;
                double ft = _compact ? 12d : 12.5;
                return (wp, true, (e, up, i) => IconTile(e, up, i, ic, cw, ch, ft, 1));
            }
            case ViewMode.Small:
            {
                var wp = new WrapPanel { Margin = new Thickness(10) };
                return (wp, true, (e, up, i) => IconTile(e, up, i, 16, 178, 30, 13d, 1, true));
            }
            case ViewMode.List:
                return (host, false, (e, up, i) => ListRow(e, up, i));
            case ViewMode.Content:
                return (host, false, (e, up, i) => ContentRow(e, up, i));
            default:
                return (host, false, (e, up, i) => MakeRow(e, up, i));
        }
    }

    #region Loading & watcher

    /// <summary>
    /// 显式加载的进度 Tick（每 100ms）：约 0.5s 内完成则不弹框（避免闪烁）；超过时若视图仍在加载，
    /// 弹出进度框并动态刷新「已加载 X 项」。
    /// </summary>
    private void StartLoadTick(int token)
    {
        // Stops any earlier timer so that only one progress tick runs at a time.
        _loadTick?.Stop();
        var ticks = 0;
        _loadTick = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(100) };
        _loadTick.Tick += (_, _) =>
        {
            // The timer stops itself once its load is superseded or has finished.
            if (token != _loadToken || !_loading) { _loadTick?.Stop(); return; }
            ticks++;
            // Five 100 ms ticks is about 0.5 s. Loads that finish sooner never show the dialog.
            if (_loadDlg == null && ticks >= 5)
            {
                _loadDlg = new LauncherAvalonia.Tools.LoadingDialog("打开文件夹", null, false, false);
                // Cancel acts only while this load is still current, so a late click cannot cancel
                // a newer load.
                _loadDlg.Cancelled += () => { if (token == _loadToken) _loadCts?.Cancel(); };
                // If showing the dialog fails, the error is swallowed and loading continues
                // without it.
                try { _loadDlg.Show(this); } catch { }
            }
            _loadDlg?.SetText(_loadRendering
                ? $"正在显示… 已加载 {_renderDone} / {_entries.Count} 项"
                : $"正在加载… 已发现 {_loadFound} 项");
        };
        _loadTick.Start();
    }

    /// <summary>
    /// Called at the start of every load. It cancels the previous source and closes its dialog
    /// before new state is set up.
    /// </summary>
    private void ResetLoadUi()
    {
        _loadTick?.Stop(); _loadTick = null;
        _loadCts?.Cancel(); _loadCts = null;    // 新一轮加载顶掉上一轮
        if (_loadDlg != null) { var d = _loadDlg; _loadDlg = null; d.Complete(); }
        _loading = false;
    }

    /// <summary>
    /// Ends the load's UI for the current token only. It drops _loadCts without cancelling it,
    /// because the work has already stopped.
    /// </summary>
    private void CleanupLoad(int token, string? statusOverride)
    {
        if (token != _loadToken) return;   // 被新一轮加载顶掉：让新一轮 CleanupLoad 收尾
        _loading = false;
        _loadTick?.Stop(); _loadTick = null;
        _loadCts = null;
        if (_loadDlg != null) { var d = _loadDlg; _loadDlg = null; d.Complete(); }
        if (statusOverride != null) SetStatus(statusOverride);
    }

    private void SetupWatcher(string path)
    {
        DisposeWatcher();
        // The computer page and paths that are not existing directories, such as virtual, cloud or
        // archive paths, get no watcher.
        if (path == Computer || !Directory.Exists(path)) return;
        try
        {
            _watcher = new System.IO.FileSystemWatcher(path)
            {
                NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.DirectoryName |
                               System.IO.NotifyFilters.Size | System.IO.NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true,
            };
            // Created, Deleted and Changed share one handler, and all of them only schedule a
            // refresh.
            System.IO.FileSystemEventHandler h = (_, _) => ScheduleWatchRefresh();
            _watcher.Created += h;
            _watcher.Deleted += h;
            _watcher.Changed += h;
            // Renamed uses a different delegate type, so it needs its own lambda.
            _watcher.Renamed += (_, _) => ScheduleWatchRefresh();
        }
        catch { _watcher = null; }
    }

    /// <summary>
    /// Watcher events arrive off the UI thread, so the work is posted to the dispatcher. The timer
    /// is created once and restarted on each event, so a burst of changes leads to a single
    /// WatchApplyAsync 350 ms after the last event.
    /// </summary>
    private void ScheduleWatchRefresh()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_watchTimer == null)
            {
                _watchTimer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                _watchTimer.Tick += (_, _) =>
                {
                    _watchTimer.Stop();
                    WatchApplyAsync();
                };
            }
            _watchTimer.Stop();
            _watchTimer.Start();
        });
    }

    #endregion
}
