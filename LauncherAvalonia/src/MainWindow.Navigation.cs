/*
 * Handles navigation, history and tabs for the main window. Navigate normalizes a path, records
 * history and hands off to ReloadView, which resets selection, reapplies the directory's
 * preferences and window chrome, then starts an asynchronous listing tagged with a fresh load
 * token. Each tab keeps its own path and back/forward lists, but the window works on the shared
 * _current, _back and _fwd, so SaveActive must write them back before _active changes and
 * LoadActive must read them in afterwards. Tab dragging, the Ctrl switcher overlay and the
 * recently closed list all end in MoveTab, SwitchTab or NewTab, and tab order is persisted through
 * _settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia;

public partial class MainWindow
{
    // 概览行右键菜单：视图切换 + 排序（就地构建，可反复重建以刷新勾选态）
    private void BuildSortMenuItems(MenuFlyout mf)
    {
        // Clearing first lets the same flyout be rebuilt in place, so the check marks always
        // reflect the current sort state.
        mf.Items.Clear();
        AddSortItems(mf.Items);
    }

    private void AddSortItems(ItemCollection items)
    {
        items.Add(SortMenuItem("名称(_N)", SortKey.Name));
        items.Add(SortMenuItem("大小(_S)", SortKey.Size));
        items.Add(SortMenuItem("类型(_T)", SortKey.Type));
        items.Add(SortMenuItem("修改时间(_M)", SortKey.Modified));
        items.Add(new Separator());
        var asc = new MenuItem { Header = "升序(_A)", Icon = CheckIcon(0xE70E, _sortAsc) };
        // Direction changes run in a fixed order: save the per-directory preference, re-sort the
        // loaded entries, rebuild the rows from the sorted list, then refresh the header arrows.
        asc.Click += (_, _) => { _sortAsc = true; SaveDirPref(); SortEntries(); BuildRows(); UpdateSortIndicators(); };
        var desc = new MenuItem { Header = "降序(_D)", Icon = CheckIcon(0xE70D, !_sortAsc) };
        desc.Click += (_, _) => { _sortAsc = false; SaveDirPref(); SortEntries(); BuildRows(); UpdateSortIndicators(); };
        items.Add(asc);
        items.Add(desc);
    }

    // 列/菜单共用的排序项：带单选勾选标记
    private MenuItem SortMenuItem(string label, SortKey key)
    {
        // The check state is read once, when the item is built, so the item does not update itself
        // if the sort key changes later.
        var mi = new MenuItem { Header = label, Icon = CheckIcon(SortGlyph(key), _sortKey == key) };
        mi.Click += (_, _) => SetSort(key);
        return mi;
    }

    /// <summary>
    /// Maps each sort key to an icon code point; any key not listed falls back to the default
    /// glyph.
    /// </summary>
    private static int SortGlyph(SortKey k) => k switch
    {
        SortKey.Name => 0xE8D2,
        SortKey.Size => 0xE7C3,
        SortKey.Type => 0xE8EC,
        SortKey.Modified => 0xE787,
        _ => 0xE8CB,
    };

    // 默认起始路径：用户目录，否则首个就绪驱动器，再否则此电脑
    private static string InitialPath()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The profile folder is used only if it is non-empty and actually exists; otherwise the
        // first drive reporting IsReady is tried, and the Computer page is the last resort.
        if (!string.IsNullOrEmpty(home) && Directory.Exists(home)) return home;
        var d = DriveInfo.GetDrives().FirstOrDefault(x => x.IsReady);
        return d?.RootDirectory.FullName ?? Computer;
    }

    private string StartPagePath()
    {
        var p = _settings.StartPage;
        // The two special pages are accepted without any file system check; any other saved start
        // page must be an existing directory, or the default from InitialPath is used.
        if (p == QaPath || p == Computer) return p;
        if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) return p;
        return InitialPath();
    }

    private void Navigate(string path, bool record = true)
    {
        // A pending rename click is cancelled first so it cannot act on a row from the directory
        // being left.
        CancelRenameClick();
        Op("导航 " + path);
        if (string.IsNullOrEmpty(path)) return;
        // Only ordinary file system paths are normalized; the Computer page, paths starting with
        // "::", cloud mounts and archive paths keep their own syntax, which GetFullPath would
        // mangle.
        if (path != Computer && !path.StartsWith("::") && !MountRegistry.IsCloud(path) && !TryParseArchivePath(path, out _, out _))
        {
            // If normalization throws, the path is used exactly as given.
            try { path = Path.GetFullPath(path); } catch { }
        }
        // Browser-style history: the page being left goes on the back stack and the forward stack
        // is dropped, but only when recording and when the target actually differs, so
        // re-navigating to the same path adds no duplicate entry.
        if (record && !string.IsNullOrEmpty(_current) && _current != path) { _back.Add(_current); _fwd.Clear(); }
        // Access is recorded only for directories that exist, so special pages, cloud paths and
        // archive paths are not counted.
        if (record && path != Computer && Directory.Exists(path)) RecordAccess(path, true);
        _current = path;
        ReloadView();
    }

    // 以同一路径重建视图（列布局变更后需重建行以套用各列宽）
    private void ReloadView()
    {
        Op("刷新视图 " + _current);
        // Selection indexes refer to rows of the old listing, so all selection state is reset
        // before the new listing arrives.
        _selIdx.Clear();
        _anchor = -1;
        _selected = null;  // 清空所选，不遗留失效行
        _selIndex = -1;
        ApplyDirPrefs(_current);   // 用该目录自己的排序 + 各列开关
        ApplyColWidths();
        var hdr = this.FindControl<Grid>("ColHeader");
        // The column header shows only in Detail view on a real directory, never on special pages.
        if (hdr != null) hdr.IsVisible = _view == ViewMode.Detail && !IsSpecialPage;
        BuildCrumbs();
        UpdateSortIndicators();
        UpdateTitle();
        SyncSidebarSelection();
        UpdateNavButtons();
        BuildTabs(); // 刷新标签标题/当前项
        SetupWatcher(_current);
        // 列表加载放后台线程（磁盘/网络 IO），UI 线程只负责套用结果；视图秒切不冻结
        // Each load takes a new token; _loadToken is incremented on every load so a later request
        // supersedes one still running.
        _ = LoadAndShowAsync(_current, ++_loadToken);
    }

    private void GoBack()
    {
        if (_back.Count == 0) return;
        // Popping from the end of the back list and pushing the current path onto the forward list
        // keeps the two stacks symmetric with GoForward; record is not involved because ReloadView
        // is called directly, not Navigate.
        var p = _back[^1]; _back.RemoveAt(_back.Count - 1);
        _fwd.Add(_current); _current = p; ReloadView();
    }

    private void GoForward()
    {
        if (_fwd.Count == 0) return;
        var p = _fwd[^1]; _fwd.RemoveAt(_fwd.Count - 1);
        _back.Add(_current); _current = p; ReloadView();
    }

    private void GoUp()
    {
        if (IsSpecialPage) return;
        if (TryParseArchivePath(_current, out var ap, out var ain))
        {
            // At an archive's root (empty inner path) going up leaves the archive for the folder
            // containing it; otherwise the last '/' segment is dropped, e.g. "a/b/c" becomes "a/b"
            // and "a" becomes "" (the archive root).
            if (ain.Length == 0) Navigate(Path.GetDirectoryName(ap) ?? Computer);
            else
            {
                var x = ain.LastIndexOf('/');
                Navigate(ArchiveChildPath(ap, x < 0 ? "" : ain[..x]));
            }
        }
        else if (MountRegistry.IsCloud(_current) && MountRegistry.ParseCloud(_current, out var cid, out var cp))
        {
            // For cloud paths, "/docs/x/" trims to "/docs/x" and goes to "/docs"; "/docs" has its
            // slash at index 0 and goes to "/"; "/" trims to empty and leaves for the Cloud page.
            var t = cp.TrimEnd('/');
            if (t.Length == 0) Navigate(Cloud);
            else { var i = t.LastIndexOf('/'); var np = i <= 0 ? "/" : t[..i]; Navigate(MountRegistry.MakeCloudPath(cid, np)); }
        }
        else
        {
            // Both sides are trimmed of separators so a drive root such as "C:\" compares as "C:"
            // against the trimmed current path; reaching the root, compared case-insensitively,
            // goes to the Computer page, otherwise to the parent, e.g. "C:\Users\" goes to "C:\".
            var root = ((Path.GetPathRoot(_current) ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var trimmed = _current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrEmpty(trimmed) || string.Equals(trimmed, root, StringComparison.OrdinalIgnoreCase)) Navigate(Computer);
            else { var pp = Directory.GetParent(trimmed); Navigate((pp?.FullName) ?? Computer); }
        }
    }

    // 在系统文件管理器中打开当前目录
    private void OpenInExplorer() => Shell.OpenFolderInOs(_current == Computer ? null : _current);

    private void Refresh()
    {
        // Only re-lists the current path; unlike ReloadView it keeps selection, breadcrumbs and
        // the watcher, while the new token still supersedes any load already running.
        _ = LoadAndShowAsync(_current, ++_loadToken);
    }

    private async System.Threading.Tasks.Task GotoPath()
    {
        // The prompt is prefilled with the current path, or left empty on the Computer page since
        // its identifier is not a typeable location.
        var input = await PromptText("跳转到", _current == Computer ? "" : _current);
        if (string.IsNullOrWhiteSpace(input)) return;
        var t = input.Trim();
        if (t == "此电脑" || t == Computer) { Navigate(Computer); return; }
        // Archive paths are checked before Directory.Exists, which would not report them as
        // directories; an existing file is opened rather than navigated to.
        if (TryParseArchivePath(t, out _, out _)) { Navigate(t); return; }
        if (Directory.Exists(t)) Navigate(t);
        else if (File.Exists(t)) OpenFile(t);
        else SetStatus("路径不存在：" + t);
    }

    // ---------- 标签页 ----------
    // 活动标签与共享的 _current/_back/_fwd 同步：切换前写回、切换后读入
    private void SaveActive()
    {
        // Copies are stored so the tab's history does not alias the shared lists that keep
        // changing while the tab is active.
        if (_active < 0 || _active >= _tabs.Count) return;
        _tabs[_active].Cur = _current;
        _tabs[_active].Back = new List<string>(_back);
        _tabs[_active].Fwd = new List<string>(_fwd);
    }

    private void LoadActive()
    {
        // No bounds check here: callers must already have set _active to a valid index.
        var t = _tabs[_active];
        _current = t.Cur; _back.Clear(); _back.AddRange(t.Back); _fwd.Clear(); _fwd.AddRange(t.Fwd);
    }

    private void RestoreTabsOrOpenDefault()
    {
        // Empty entries are dropped; the remaining saved paths are restored as-is, without
        // checking that they still exist.
        var saved = (_settings.OpenTabs ?? new List<string>()).Where(t => !string.IsNullOrEmpty(t)).ToList();
        if (saved.Count == 0)
        {
            var lp = _settings.LastPath;
            // The last path is reused only if it is the Computer page, a "::" page or an existing
            // directory; anything else falls back to the configured start page.
            if (string.IsNullOrEmpty(lp) || (lp != Computer && !lp.StartsWith("::") && !Directory.Exists(lp))) lp = StartPagePath();
            NewTab(lp);
            return;
        }
        foreach (var t in saved) _tabs.Add(new TabState { Cur = t });
        // Clamping keeps a stale saved index valid, e.g. ActiveTab 5 with 3 restored tabs becomes
        // 2.
        _active = Math.Clamp(_settings.ActiveTab, 0, _tabs.Count - 1);
        LoadActive();
        ReloadView();
    }

    // ---------- 标签拖拽排序（pointer capture 驱动，落点 = 最近的边界；不使用内置 DragDrop：其会夺走外部文件拖出）----------
    // 指针相对 TabHost 的 x → 插入边界下标 0..Tabs.Children.Count（跳过 + 按钮）
    private const double TabSlotW = 147 + 7;   // 标签宽 + Spacing
    /// <summary>
    /// The pointer x is divided by the slot width and rounded to the nearest boundary, e.g. x = 200
    /// gives 1.3, boundary 1, and x = 240 gives 1.56, boundary 2; the clamp keeps it between 0 and
    /// the child count.
    /// </summary>
    private int TabBoundary(StackPanel host, PointerEventArgs e)
        => Math.Clamp((int)Math.Round(e.GetPosition(host).X / TabSlotW), 0, host.Children.Count);

    private void UpdateTabDrag(Avalonia.Point cursor, int boundary)
    {
        var layer = this.FindControl<Canvas>("TabDragLayer");
        if (layer == null) return;
        layer.IsVisible = true;
        // The ghost is created lazily on the first drag update and reused until HideTabDrag clears
        // the layer and nulls it.
        if (_tabGhost == null)
        {
            var gICo = new TextBlock { FontFamily = _ico, FontSize = 15, Foreground = _accent, Text = ((char)0xE8B7).ToString(), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 8, 0) };
            var gText = new TextBlock { Text = _tabDragLabel, FontSize = 13.5, Foreground = _text, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            _tabGhost = new Border
            {
                Width = 151, Height = 30, Background = Res("B.Surface3", Brushes.WhiteSmoke), BorderBrush = Res("B.Accent", Brushes.DodgerBlue), BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(7), Padding = new Avalonia.Thickness(12, 0), Opacity = 0.7, IsHitTestVisible = false,
                RenderTransform = new Avalonia.Media.ScaleTransform(0.8, 0.8), RenderTransformOrigin = Avalonia.RelativePoint.TopLeft,  // 比原标签略小，拖拽反馈更精细
                Child = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Children = { gICo, gText } },
            };
            layer.Children.Add(_tabGhost);
        }
        // The ghost sits slightly right of and above the cursor so it does not cover the drop
        // position.
        Canvas.SetLeft(_tabGhost, cursor.X + 10);
        Canvas.SetTop(_tabGhost, cursor.Y - 22);
        var host = this.FindControl<StackPanel>("Tabs");
        if (host != null && host.Children.Count > 0)
        {
            _tabDropLine ??= AddDropLine(layer);
            // A boundary before a tab is drawn at that tab's left edge; the boundary after the
            // last tab uses the last child's right edge instead.
            var neighbor = boundary < host.Children.Count ? host.Children[boundary] : host.Children[^1];
            var p = neighbor.TranslatePoint(new Avalonia.Point(boundary < host.Children.Count ? 0 : neighbor.Bounds.Width, 0), this)
                ?? new Avalonia.Point(0, 0);
            // The 2-pixel line is shifted left by 1 so it is centred on the edge; the point is
            // translated into window coordinates, falling back to the origin if translation fails.
            Canvas.SetLeft(_tabDropLine, p.X - 1);
            Canvas.SetTop(_tabDropLine, p.Y);
            _tabDropLine.Height = neighbor.Bounds.Height;
        }
    }

    private Border AddDropLine(Canvas layer)
    {
        var line = new Border { Width = 2, CornerRadius = new Avalonia.CornerRadius(1), Background = Res("B.Accent", Brushes.DodgerBlue), IsHitTestVisible = false };
        layer.Children.Add(line);
        return line;
    }

    private void HideTabDrag()
    {
        var layer = this.FindControl<Canvas>("TabDragLayer");
        if (layer != null) { layer.Children.Clear(); layer.IsVisible = false; }
        // The layer's children were just cleared, so the references must be nulled too, or the
        // next drag would position controls no longer in the layer.
        _tabGhost = null; _tabDropLine = null;
        _tabScrollTimer?.Stop();
    }

    // 拖拽到边缘时自动滚动（标签很多时可滚入屏外区间）
    private void TabEdgeScroll(PointerEventArgs e)
    {
        var sv = this.FindControl<ScrollViewer>("TabScroll");
        if (sv == null) return;
        // The latest pointer position and viewport width are stored in fields because the timer
        // tick reads them, not the event.
        _tabDragViewX = e.GetPosition(sv).X;
        _tabScrollVpW = sv.Bounds.Width;
        if (_tabScrollTimer == null)
        {
            // The timer is created once and reused; it scrolls in steps while the pointer stays
            // near an edge, even if the pointer stops moving.
            _tabScrollTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(20) };
            _tabScrollTimer.Tick += (_, _) =>
            {
                // The tick stops its own timer once dragging has ended.
                if (!_tabDragging) { _tabScrollTimer!.Stop(); return; }
                var s = this.FindControl<ScrollViewer>("TabScroll");
                if (s == null) return;
                var dx = s.Offset.X;
                // Within 40 pixels of either edge the offset moves 16 pixels per 20 ms tick; in
                // the middle the tick does nothing.
                if (_tabDragViewX < 40) dx -= 16;
                else if (_tabDragViewX > _tabScrollVpW - 40) dx += 16;
                else return;
                var max = Math.Max(0, s.Extent.Width - s.Viewport.Width);
                dx = Math.Clamp(dx, 0, max);
                // The offset is clamped to the scrollable range and assigned only when it changes
                // by more than a tenth of a pixel.
                if (Math.Abs(dx - s.Offset.X) > 0.1) s.Offset = new Avalonia.Vector(dx, s.Offset.Y);
            };
        }
        _tabScrollTimer.Start();
    }

    private void MoveTab(int from, int boundary)
    {
        if (from < 0 || from >= _tabs.Count) return;
        // 移除前面的标签后，落点边界需左移一位；插入位 = 落点变换后的结果
        var to = boundary > from ? boundary - 1 : boundary;
        to = Math.Clamp(to, 0, _tabs.Count - 1);
        if (from == to) return;
        // The active tab's live state is saved before reordering so its Cur is current when
        // OpenTabs is written.
        SaveActive();
        var activeTab = _tabs[_active];
        var moved = _tabs[from];
        _tabs.RemoveAt(from);
        _tabs.Insert(to, moved);
        // The active tab is tracked by reference because its index may shift after the remove and
        // insert.
        _active = _tabs.IndexOf(activeTab);
        if (_isPrimary)
        {
            // Settings.OpenTabs / ActiveTab 必须保持同序：冷启读取同一列表，否则关掉重开顺序回退
            _settings.OpenTabs = _tabs.Select(t => t.Cur).ToList();
            _settings.ActiveTab = _active;
            PersistSettings();
        }
        BuildTabs();
    }

    public void OpenLocationInNewTab(string path, string selectFile = null)
    {
        if (string.IsNullOrEmpty(path)) return;
        // When a file should be selected, the tab opens on the file's folder and the file is kept
        // in _pendingSelectPath for the coming load to pick up.
        var dir = selectFile == null ? path : Path.GetDirectoryName(selectFile) ?? path;
        _pendingSelectPath = selectFile; NewTab(dir); Activate();
    }

    private void NewTab(string path)
    {
        // The outgoing tab's state is saved before the new tab is added and made active.
        SaveActive();
        _tabs.Add(new TabState());
        _active = _tabs.Count - 1;
        _back.Clear(); _fwd.Clear();
        // record is false so the new tab starts with empty history and the path is not logged as
        // an access.
        Navigate(path, false);
    }

    private void CycleTab(int dir)
    {
        if (_tabs.Count <= 1) return;
        // The extra + count and second modulo keep negative steps in range, e.g. _active 0, dir
        // -1, 3 tabs gives (-1 + 3) % 3 = 2.
        var i = ((_active + dir) % _tabs.Count + _tabs.Count) % _tabs.Count;
        SwitchTab(i);
    }

    // Alt-Tab 风格：首次按修饰键时快照 _active 作为选中项；之后 dir 只移动选中项，
    // 不切换任何状态，直到 CommitSwitcher（松开修饰键）。
    private void OpenOrAdvanceSwitcher(int dir)
    {
        if (_tabs.Count <= 1)
        {
            // 单标签时修饰键重复触发不做事
            CycleTab(dir);
            return;
        }
        if (!_switcherOpen)
        {
            _switcherOpen = true;
            // The selection starts from the active tab on the first press only; later presses just
            // step it.
            _switchSel = _active;
        }
        _switchSel = ((_switchSel + dir) % _tabs.Count + _tabs.Count) % _tabs.Count;
        BuildSwitcherList();
    }

    private void BuildSwitcherList()
    {
        var overlay = this.FindControl<Border>("TabSwitcher");
        if (overlay != null) overlay.IsVisible = true;
        var list = this.FindControl<StackPanel>("SwitcherList");
        if (list == null) return;
        list.Children.Clear();

        Control selectedItem = null;
        for (var i = 0; i < _tabs.Count; i++)
        {
            var isSel = i == _switchSel;
            // For the active tab, _current is used because its stored Cur is written back only by
            // SaveActive and may be stale.
            var path = i == _active ? _current : _tabs[i].Cur;
            var icon = new TextBlock { FontFamily = _ico, FontSize = 16, Foreground = path == Computer ? _accent : (isSel ? _accent : _text3), Text = path == Computer ? "\uEC4E" : "\uE8B7", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            var label = new TextBlock { Text = TabLabel(path), FontSize = 13.5, Foreground = isSel ? _text : _dim, FontWeight = isSel ? FontWeight.SemiBold : FontWeight.Normal, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Children = { icon, label } };
            var idx = i;
            var item = new Border
            {
                Padding = new Avalonia.Thickness(12, 7), CornerRadius = new Avalonia.CornerRadius(6), Margin = new Avalonia.Thickness(2, 1),
                Background = isSel ? Res("B.SelBg", Brushes.LightSkyBlue) : Brushes.Transparent,
                Child = row,
            };
            // Clicking a row selects it and commits at once, the same as releasing Ctrl.
            item.PointerPressed += (_, _) => { _switchSel = idx; CommitSwitcher(); };
            list.Children.Add(item);

            if (isSel) selectedItem = item;
        }

        // 选中项滚动到可见
        if (selectedItem is not null)
        {
            // Scrolling is posted at Loaded priority so the freshly rebuilt rows are laid out
            // before BringIntoView measures them.
            Dispatcher.UIThread.Post(() =>
            {
                selectedItem.BringIntoView();
            }, DispatcherPriority.Loaded);
        }
    }

    private void CommitSwitcher()
    {
        if (!_switcherOpen) return;
        _switcherOpen = false;
        var overlay = this.FindControl<Border>("TabSwitcher");
        if (overlay != null) overlay.IsVisible = false;
        // SwitchTab ignores the index if it equals the active tab, so committing without moving
        // changes nothing.
        SwitchTab(_switchSel);
    }

    private void CancelSwitcher()
    {
        if (!_switcherOpen) return;
        _switcherOpen = false;
        var overlay = this.FindControl<Border>("TabSwitcher");
        if (overlay != null) overlay.IsVisible = false;
        // 取消不切换：保留初始 _active 为最终标签
    }

    // 切换器打开时松开 Ctrl 即提交所选标签
    private void OnKeyUp(object sender, Avalonia.Input.KeyEventArgs e)
    {
        // Releasing either Ctrl key while the overlay is open is what commits the switch.
        if (_switcherOpen && (e.Key == Avalonia.Input.Key.LeftCtrl || e.Key == Avalonia.Input.Key.RightCtrl))
        {
            CommitSwitcher();
            e.Handled = true;
            return;
        }
        // 单独松开空格（无修饰键、非文本框内）时吞掉该事件
        if (e.Key == Avalonia.Input.Key.Space
            && (e.KeyModifiers & (Avalonia.Input.KeyModifiers.Alt | Avalonia.Input.KeyModifiers.Control | Avalonia.Input.KeyModifiers.Shift | Avalonia.Input.KeyModifiers.Meta)) == 0
            && e.Source is not Avalonia.Controls.TextBox)
        {
            e.Handled = true;
        }
    }

    private void SwitchTab(int i)
    {
        if (i == _active || i < 0 || i >= _tabs.Count) return;
        // The order matters: save the outgoing tab, change the index, load the incoming tab's
        // state, then rebuild the view from it.
        SaveActive(); _active = i; LoadActive(); ReloadView();
    }

    // ---------- 最近关闭的标签 ----------
    private void SaveRecentClosed()
    {
        _settings.RecentClosed = new List<string>(_recentClosed);
        PersistSettings();
    }

    private void PushRecentClosed(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // Entries are deduplicated case-insensitively and the newest goes first; the list is
        // capped at 10 by dropping from the end.
        _recentClosed.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _recentClosed.Insert(0, path);
        while (_recentClosed.Count > 10) _recentClosed.RemoveAt(_recentClosed.Count - 1);
        SaveRecentClosed();
    }

    private void RestoreRecentClosed()
    {
        if (_recentClosed.Count == 0) { SetStatus("没有最近关闭的标签"); return; }
        // Restoring takes the most recent entry and removes it from the list, so repeated restores
        // walk back through older closings.
        var p = _recentClosed[0];
        _recentClosed.RemoveAt(0);
        SaveRecentClosed();
        NewTab(p);
    }

    private void ShowRecentClosed()
    {
        var btn = this.FindControl<Button>("BtnRecent"); if (btn == null) return;
        var mf = new LauncherAvalonia.Controls.AccessKeyMenuFlyout();
        if (_recentClosed.Count == 0)
            mf.Items.Add(new MenuItem { Header = "（无最近关闭的标签）", IsEnabled = false });
        else
            foreach (var path in _recentClosed.ToList())
            {
                var cap = path;
                var mi = new MenuItem { Header = TabLabel(path), Icon = MenuIcon(path == Computer ? 0xEC4E : 0xE8B7) };
                mi.Click += (_, _) => { _recentClosed.Remove(cap); SaveRecentClosed(); NewTab(cap); };
                mf.Items.Add(mi);
            }
        mf.Placement = PlacementMode.BottomEdgeAlignedRight;
        mf.ShowAt(btn);
    }

    private void CloseTab(int i)
    {
        if (i < 0 || i >= _tabs.Count) return;
        // The active tab's path comes from _current because its stored Cur may be stale.
        PushRecentClosed(i == _active ? _current : _tabs[i].Cur);
        // Closing the last tab closes the window instead of leaving it with no tabs.
        if (_tabs.Count <= 1) { Close(); return; }
        // The active tab's live state is saved before removal; LoadActive below reloads whichever
        // tab becomes active.
        SaveActive();
        _tabs.RemoveAt(i);
        // Index adjustment: with 3 tabs, closing index 2 while it is active leaves _active 1;
        // closing index 0 while _active is 2 gives 1; closing the active tab in the middle keeps
        // its index, which now points to the next tab.
        if (_active >= _tabs.Count) _active = _tabs.Count - 1;
        else if (i < _active) _active--;
        LoadActive(); ReloadView();
        ScheduleJumpListRefresh(force: true);   // 标签变动立即刷新「最近访问」
    }
}
