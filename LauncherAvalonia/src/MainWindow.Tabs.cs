/*
 * Builds the window's tab strip and runs several file commands on the current location. The strip
 * is rebuilt from `_tabs`. The active tab's path is read from `_current`, and every other tab uses
 * its stored `Cur`. The tab pointer handlers share the `_tabDrag*` fields, which is how a click
 * that switches tabs is told apart from a horizontal drag that reorders them. Both closing
 * routines call `SaveActive` first, then reshape `_tabs`, fix `_active` and call `LoadActive` and
 * `ReloadView`. Create, rename and terminal commands work on `_current` or the selection, with
 * archive and cloud paths handled separately. Rename prefers an in-place `TextBox` and patches one
 * row when it can.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Threading;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia;

public partial class MainWindow
{
    private async Task CloseOtherTabs(int keep)
    {
        // An out-of-range index does nothing.
        if (keep < 0 || keep >= _tabs.Count) return;
        // Every tab except the kept one closes, so with five tabs four are closed.
        int closing = _tabs.Count - 1;
        if (closing <= 0) return;
        // Confirmation is asked only when more than three tabs would close, and declining leaves
        // all tabs untouched.
        if (closing > 3 && !await Confirm("关闭其它标签", $"确定要关闭其它 {closing} 个标签吗？")) return;
        SaveActive();
        var keeper = _tabs[keep];
        for (int i = 0; i < _tabs.Count; i++)
            if (i != keep) PushRecentClosed(i == _active ? _current : _tabs[i].Cur);
        // The kept tab becomes the only entry, so the active index has to be 0.
        _tabs.Clear(); _tabs.Add(keeper); _active = 0;
        LoadActive(); ReloadView();
    }

    private void BuildTabs()
    {
        var host = this.FindControl<StackPanel>("Tabs");
        if (host is null) return;
        // The whole strip is rebuilt on each call. Handlers capture tab indexes, so any change to
        // `_tabs` order or count needs another `BuildTabs`.
        host.Children.Clear();
        var active = Res("B.Surface", Brushes.White);
        var idle = Res("B.Surface3", Brushes.WhiteSmoke);
        var border = Res("B.BorderStrong", Brushes.Gainsboro);
        for (int i = 0; i < _tabs.Count; i++)
        {
            // A per-iteration copy, so each lambda keeps its own tab index instead of the loop's
            // final value.
            int idx = i;
            bool sel = i == _active;
            string path = sel ? _current : _tabs[i].Cur;
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), VerticalAlignment = VerticalAlignment.Center };
            // The Computer location gets a different glyph and always uses the accent colour.
            bool isComp = path == Computer;
            // icon
            var ico = new TextBlock { FontFamily = _ico, FontSize = 15, VerticalAlignment = VerticalAlignment.Center,
                Foreground = isComp ? _accent : (sel ? _accent : _text3),
                Text = char.ConvertFromUtf32(isComp ? 0xEC4E : 0xE8B7), Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(ico, 0); g.Children.Add(ico);
            // title
            var title = new TextBlock { Text = TabLabel(path), FontSize = 13.5, FontWeight = sel ? FontWeight.Bold : FontWeight.Normal,
                Foreground = sel ? _text : _dim, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(title, 1); g.Children.Add(title);
            // close button
            var close = new Button { Width = 20, Height = 20, Padding = new Thickness(0), CornerRadius = new CornerRadius(4),
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            close.Classes.Add("wctl");
            close.Classes.Add("close");
            close.Content = new TextBlock { FontFamily = _ico, FontSize = 10, Text = char.ConvertFromUtf32(0xE711) };
            // The click is marked handled so it does not travel on to the tab underneath.
            close.Click += (_, e) => { e.Handled = true; CloseTab(idx); };
            Grid.SetColumn(close, 2); g.Children.Add(close);
            // The selected tab is taller (36 vs 32), has no bottom margin and has only its top
            // corners rounded, so it sits flush on the strip's bottom edge. Idle tabs are raised 2
            // units and bordered.
            var tab = new Border
            {
                Height = sel ? 36 : 32, Width = 151,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, sel ? 0 : 2),
                CornerRadius = sel ? new CornerRadius(8, 8, 0, 0) : new CornerRadius(7),
                Background = sel ? active : idle,
                BorderBrush = sel ? Brushes.Transparent : border,
                BorderThickness = sel ? new Thickness(0) : new Thickness(1),
                Padding = new Thickness(12, 0, 6, 0),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                Child = g
            };
            ToolTip.SetTip(tab, isComp ? "此电脑" : path);
            var menu = new Controls.AccessKeyMenuFlyout();
            menu.Items.Add(Mi("关闭本页(_C)", () => CloseTab(idx), 0xE711));
            var miOthers = Mi("关闭其它页(_O)", () => CloseOtherTabs(idx), 0xE8BB);
            // "Close others" is disabled when there is only one tab.
            miOthers.IsEnabled = _tabs.Count > 1;
            menu.Items.Add(miOthers);
            tab.ContextFlyout = menu;
            tab.PointerPressed += (_, e) =>
            {
                // Only the left button arms a click or drag; other buttons leave the context
                // flyout alone.
                if (!e.GetCurrentPoint(tab).Properties.IsLeftButtonPressed) return;
                _tabDragFrom = idx;
                // The start point is stored in strip coordinates so later moves can be measured
                // against it.
                _tabDragStart = e.GetPosition(host);
                _tabDragging = false;
                _tabDragLabel = TabLabel(path);   // 来源标签的标题，用于拖拽提示
                // Capturing the pointer sends later move and release events to this tab even when
                // the pointer leaves it.
                e.Pointer.Capture(tab);
            };
            tab.PointerMoved += (_, e) =>
            {
                // Moves are ignored unless this tab received the press and the left button is
                // still down.
                if (_tabDragFrom != idx || !e.GetCurrentPoint(tab).Properties.IsLeftButtonPressed) return;
                // A drag starts only after more than 6 units of horizontal travel, so small jitter
                // still counts as a click.
                if (!_tabDragging && Math.Abs(e.GetPosition(host).X - _tabDragStart.X) > 6) _tabDragging = true;
                if (_tabDragging) { UpdateTabDrag(e.GetPosition(this), TabBoundary(host, e)); TabEdgeScroll(e); }
            };
            tab.PointerReleased += (_, e) =>
            {
                e.Pointer.Capture(null);
                // A release on a tab that did not receive the press just resets the drag state and
                // hides the indicator.
                if (_tabDragFrom != idx) { _tabDragFrom = -1; _tabDragging = false; HideTabDrag(); return; }
                // After a drag the tab moves to the boundary under the pointer; without a drag the
                // release is a click and switches tabs.
                if (_tabDragging) { int to = TabBoundary(host, e); HideTabDrag(); MoveTab(idx, to); }
                else SwitchTab(idx);
                _tabDragFrom = -1; _tabDragging = false;
            };
            host.Children.Add(tab);
        }
        // The active tab is kept visible after each rebuild.
        ScrollTabIntoView(_active);
    }

    /// <summary>Bring the given tab fully into view. The ScrollViewer offset is adjusted directly so a tab
    /// clipped at the left/right edge becomes fully visible, while a tab that is already fully visible
    /// causes no motion.
    /// </summary>
    private void ScrollTabIntoView(int i)
    {
        // Posting at `Loaded` priority defers the measurement so the freshly rebuilt tab controls
        // have bounds to read.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                var host = this.FindControl<StackPanel>("Tabs");
                if (host is null) return;
                var sv = this.FindControl<ScrollViewer>("TabScroll");
                if (sv is null) return;
                // An index beyond the rebuilt children is ignored.
                if (i < 0 || i >= host.Children.Count) return;
                var c = host.Children[i];
                // Position of the tab within the scroll viewport (content coords minus the current offset).
                var p = Avalonia.VisualExtensions.TranslatePoint(c, new Point(0, 0), sv);
                // If no position can be computed, the control's own `BringIntoView` is used
                // instead.
                if (!p.HasValue) { Avalonia.Controls.ControlExtensions.BringIntoView(c); return; }
                // Example: with viewport width 600 and a tab at X=560, width 151, `right` is 711.
                // The offset then grows by 111 + 8 = 119.
                double left = p.Value.X, right = p.Value.X + c.Bounds.Width, vw = sv.Viewport.Width;
                // The 8-unit margin keeps a revealed tab off the very edge. Example: `left` = -30
                // at offset 200 gives 162, never below 0.
                const double margin = 8;
                var off = sv.Offset;
                if (left < 0) off = off.WithX(Math.Max(0, off.X + left - margin));                 // tab's left edge is off-screen → bring it in (clipped → visible)
                else if (right > vw) off = off.WithX(off.X + (right - vw) + margin);               // right edge off-screen → bring it in
                // else: fully visible already → leave the offset untouched (no annoying recentring)
                if (off != sv.Offset) sv.Offset = off;
            }
            catch { }
        }, DispatcherPriority.Loaded);
    }

    private void ShowTabList()
    {
        var btn = this.FindControl<Button>("BtnTabList");
        if (btn is null) return;
        var menu = new Controls.AccessKeyMenuFlyout();
        var miDup = Mi("关闭重复的标签(_D)", CloseDuplicateTabs, 0xE8C8);
        // Enabled only when some path occurs more than once, comparing case-insensitively.
        miDup.IsEnabled = _tabs.Select(t => t.Cur).GroupBy(p => p, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1);
        menu.Items.Add(miDup);
        menu.Items.Add(new Separator());
        // One item per tab in strip order, with the active tab in bold.
        for (int i = 0; i < _tabs.Count; i++)
        {
            int idx = i;
            bool sel = i == _active;
            string path = sel ? _current : _tabs[i].Cur;
            var mi = new MenuItem { Header = TabLabel(path), Icon = MenuIcon(path == Computer ? 0xEC4E : 0xE8B7), FontWeight = sel ? FontWeight.Bold : FontWeight.Normal };
            mi.Click += (_, _) => SwitchTab(idx);
            menu.Items.Add(mi);
        }
        menu.Placement = PlacementMode.BottomEdgeAlignedRight;
        menu.ShowAt(btn);
    }

    private void CloseDuplicateTabs()
    {
        // Called before any stored `Cur` is read, as in `CloseOtherTabs`.
        SaveActive();
        // The first occurrence of each path (case-insensitive, null as empty) is kept and later
        // ones are marked. Example: [C:\A, c:\a, D:\, C:\A] gives duplicates [1, 3] and leaves
        // [C:\A, D:\].
        var firstIndexByPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var duplicates = new List<int>();
        for (int i = 0; i < _tabs.Count; i++)
        {
            string path = _tabs[i].Cur ?? "";
            if (firstIndexByPath.ContainsKey(path)) duplicates.Add(i);
            else firstIndexByPath[path] = i;
        }
        if (duplicates.Count == 0) { SetStatus("没有重复的标签"); return; }
        string activePath = _tabs[_active].Cur ?? "";
        // Removing from the highest index down keeps the remaining recorded indexes valid.
        for (int i = duplicates.Count - 1; i >= 0; i--) _tabs.RemoveAt(duplicates[i]);
        // The active tab moves to the surviving first tab with the same path, because first
        // occurrences are never removed. The clamp below is a fallback.
        int active = _tabs.FindIndex(t => string.Equals(t.Cur, activePath, StringComparison.OrdinalIgnoreCase));
        _active = active >= 0 ? active : Math.Clamp(_active, 0, _tabs.Count - 1);
        LoadActive(); ReloadView(); SetStatus($"已关闭 {duplicates.Count} 个重复标签");
    }

    private string TabLabel(string path)
    {
        // Fixed names for the special locations come before any path parsing.
        if (path == Computer) return "此电脑";
        if (path == QaPath) return "快速访问";
        if (path == Cloud) return "网盘";
        // An account's root is named after the account, not after the cloud:<id>: prefix.
        if (MountRegistry.ParseCloud(path, out var accId, out var sub) && sub.Trim('/').Length == 0)
            return CloudManager.Find(accId)?.DisplayName ?? accId;
        // Trailing separators are trimmed so that `C:\Users\` yields `Users`.
        string p = path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        // A path made only of separators is shown unchanged, and an empty path shows "/".
        if (string.IsNullOrEmpty(p)) return path.Length > 0 ? path : "/";
        string name = System.IO.Path.GetFileName(p);
        // When `GetFileName` gives nothing, the trimmed path itself is the label.
        return string.IsNullOrEmpty(name) ? p : name;
    }

    private bool InRealDir => _current != Computer && System.IO.Directory.Exists(_current);

    private async Task CreateFile(string defaultName)
    {
        // Locations whose path starts with "::" cannot hold new files.
        if (_current.StartsWith("::")) { SetStatus("此位置不能新建文件"); return; }
        string? name = await PromptText("新建文件", defaultName);
        // A cancelled or blank prompt creates nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        // Inside an archive the entry is written into the archive, and `false` marks it as a file.
        if (TryParseArchivePath(_current, out string? ap, out string? at))
        {
            try { CreateEmptyArchiveEntry(ap!, at!, name.Trim(), false); Refresh(); SetStatus("已新建文件 " + name.Trim()); }
            catch (Exception ex) { SetStatus("新建失败：" + ex.Message); }
            return;
        }
        try
        {
            await VfsOps.CreateFileAsync(_current, name.Trim());
            // The cloud listing is invalidated before `Refresh` so the new item can appear.
            if (MountRegistry.IsCloud(_current))
                InvalidateCloudListing(_current);
            Refresh(); SetStatus("已新建文件 " + name.Trim());
        }
        catch (VfsException ex) { SetStatus(ex.Message); }
        catch (Exception ex) { SetStatus("新建失败：" + ex.Message); }
    }

    /// <summary>在当前目录打开终端窗口。</summary>
    private void OpenTerminalHere()
    {
        // The default is the current directory. A selected folder takes precedence, as the comment
        // below states.
        var dir = _current;
        // 如果选中的是某个文件夹，则在那个文件夹开；
        // 选中文件时仍用当前目录。
        if (_selected is { IsDir: true } sel &&
            !string.IsNullOrEmpty(sel.FullPath)) dir = sel.FullPath;
        // Computer and any path that is not an existing local directory are refused.
        if (dir == Computer || !System.IO.Directory.Exists(dir))
        { SetStatus("此位置不能打开终端"); return; }
        Shell.OpenTerminal(dir);
    }

    private async Task CreateFolder()
    {
        // Uses the same guards and branches as `CreateFile`, with `true` marking a folder for
        // archives.
        if (_current.StartsWith("::")) { SetStatus("此位置不能新建文件夹"); return; }
        string? name = await PromptText("新建文件夹", "新建文件夹");
        if (string.IsNullOrWhiteSpace(name)) return;
        if (TryParseArchivePath(_current, out string? ap, out string? at))
        {
            try { CreateEmptyArchiveEntry(ap!, at!, name.Trim(), true); Refresh(); SetStatus("已新建文件夹 " + name.Trim()); }
            catch (Exception ex) { SetStatus("新建失败：" + ex.Message); }
            return;
        }
        try
        {
            await VfsOps.MkdirAsync(_current, name.Trim());
            if (MountRegistry.IsCloud(_current))
                InvalidateCloudListing(_current);
            Refresh(); SetStatus("已新建文件夹 " + name.Trim());
        }
        catch (VfsException ex) { SetStatus(ex.Message); }
        catch (Exception ex) { SetStatus("新建失败：" + ex.Message); }
    }

    private async Task RenameSelected()
    {
        var e = _selected;
        if (e is null || string.IsNullOrEmpty(e.FullPath)) { SetStatus("请先选中一个项目"); return; }
        // 优先行内编辑，行内编辑不可用时才弹"重命名"输入框
        int ri = _rows.FindIndex(r => ReferenceEquals(r.Entry, e));
        // `BeginInlineRename` returns false only when it finds no name cell, and the prompt is
        // used then.
        if (ri >= 0 && BeginInlineRename(ri, e)) return;
        string? name = await PromptText("重命名", e.Name);
        // An unchanged or blank name does nothing.
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == e.Name) return;
        DoRename(e, name.Trim());
    }

    private void DoRename(Entry e, string newName)
    {
        // This guard also covers the inline editor, which calls `DoRename` directly.
        if (string.IsNullOrWhiteSpace(newName) || newName == e.Name) return;
        // The task is not awaited. Exceptions are caught inside `DoRenameAsync` and reported on
        // the status line.
        _ = DoRenameAsync(e, newName);
    }

    private async Task DoRenameAsync(Entry e, string newName)
    {
        try
        {
            // `nf` is the renamed item's new full path, used to build the replacement entry.
            string nf = await VfsOps.RenameAsync(e.FullPath, newName);
            // Cloud items get a full refresh, since only a local entry can be rebuilt below.
            if (MountRegistry.IsCloud(e.FullPath))
            {
                InvalidateCloudListing(e.FullPath);
                Refresh(); SetStatus("已重命名为 " + newName); return;
            }
            // 只重绘被改名的那一行，不再整目录 Refresh（修重命名整目录闪/丢焦点）
            var ne = MakeEntryForPath(nf, e.IsDir);
            // If the new entry cannot be built or patched in, the whole directory is refreshed
            // instead.
            if (ne is null || !PatchRenamedEntry(e, ne)) { Refresh(); return; }
            SetStatus("已重命名为 " + newName);
        }
        catch (VfsException ex) { SetStatus(ex.Message); }
        catch (Exception ex) { SetStatus("重命名失败：" + ex.Message); }
    }

    /// <summary>为新路径的本地文件/文件夹构造条目（用于原地改名）；失败返回 null。</summary>
    private Entry? MakeEntryForPath(string fullPath, bool isDir)
    {
        try
        {
            // Folders get size 0 and no glyph, while files take size and glyph from their
            // `FileInfo`.
            if (isDir)
            {
                var di = new System.IO.DirectoryInfo(fullPath);
                return new Entry(di.Name, di.FullName, true, 0, SafeTime(() => di.LastWriteTime), "", false, "", IsLinkAttr(di.Attributes));
            }
            var fi = new System.IO.FileInfo(fullPath);
            return new Entry(fi.Name, fi.FullName, false, SafeSize(fi), SafeTime(() => fi.LastWriteTime), GlyphFor(fi.Extension), false, "", IsLinkAttr(fi.Attributes));
        }
        catch { return null; }
    }

    /// <summary>把改了名的条目只重绘那一行：先在数据里把 oldE 换成 newE，列表顺序/过滤不变就原地换行，
    /// 否则回退全量刷新。返回 false 表示应回退 Refresh。</summary>
    private bool PatchRenamedEntry(Entry oldE, Entry newE)
    {
        // The old entry is matched by reference; if it is not in `_entries`, the caller refreshes.
        int di = _entries.FindIndex(x => ReferenceEquals(x, oldE));
        if (di < 0) return false;
        // The row index is looked up before `_entries` is changed or resorted.
        int ri = _rows.FindIndex(r => r.Entry != null && ReferenceEquals(r.Entry, oldE));
        // The new entry replaces the old one first so sorting sees the new name.
        _entries[di] = newE;
        // 名字变了可能影响排序/过滤，必要时重排 + 重建；否则只换这一行
        bool filtering = !string.IsNullOrEmpty(_filter.Trim());
        // A path snapshot taken before sorting shows whether the new name changed the order.
        var before = _entries.Select(x => x.FullPath).ToList();
        SortEntries();
        bool orderChanged = !before.SequenceEqual(_entries.Select(x => x.FullPath));
        // With a filter active or a changed order, all rows are rebuilt and the renamed item is
        // reselected by path.
        if (filtering || orderChanged) { BuildRows(); SelectByPath(newE.FullPath); return true; }
        if (ri < 0) return false;
        if (!ReplaceRow(ri, newE)) return false;
        CommitSelection();
        return true;
    }

    /// <summary>按全路径重新选中（找不到就清空选择）。</summary>
    private void SelectByPath(string fullPath)
    {
        // Matching is case-insensitive, and the "up" row is never selected.
        int idx = _rows.FindIndex(r => r.Entry != null && string.Equals(r.Entry.FullPath, fullPath, StringComparison.OrdinalIgnoreCase));
        _selIdx.Clear();
        if (idx >= 0 && !_rows[idx].IsUp) { _selIdx.Add(idx); _selIndex = idx; _anchor = idx; }
        else { _selIndex = -1; _anchor = -1; }
        CommitSelection();
    }

    /// <summary>把第 ri 行用新条目重新构建（复用 BuildRowFor 的布局逻辑），原地替换。</summary>
    private bool ReplaceRow(int ri, Entry entry)
    {
        if (ri < 0 || ri >= _rows.Count) return false;
        StackPanel? host = this.FindControl<StackPanel>("ListRows");
        if (host is null) return false;
        Control ctrl = _rows[ri].Panel;
        // Walks up from the row's panel to the control that sits directly in the list host, or in
        // a `WrapPanel` directly inside it.
        while (true)
        {
            if (ctrl.Parent is not Control p) break;
            if (ReferenceEquals(p, host)) break;
            if (p is WrapPanel wp && ReferenceEquals(wp.Parent, host)) break;
            ctrl = p;
        }
        if (ctrl.Parent is not Panel panel) return false;
        int panelIndex = panel.Children.IndexOf(ctrl);
        if (panelIndex < 0) return false;
        int rowCount = _rows.Count;
        // `BuildRowFor` appends one row record to `_rows`, and the count check confirms exactly
        // one was added.
        var fresh = BuildRowFor(entry, ri);
        if (_rows.Count != rowCount + 1) return false;
        var row = _rows[rowCount];
        // The appended record moves into slot `ri`. Example: with 10 rows, replacing row 3 grows
        // the list to 11, then `_rows[10]` fills `_rows[3]` and the count is back to 10.
        _rows.RemoveAt(rowCount); _rows[ri] = row;
        panel.Children[panelIndex] = fresh;
        return true;
    }

    /// <summary>
    /// Picks the row builder for the current view mode, so a replaced row matches its neighbours.
    /// </summary>
    private Border BuildRowFor(Entry e, int index) => _view switch
    {
        ViewMode.Large => MakeTile(e, false, index),
        // compact mode tightens the Medium icon tiles
        ViewMode.Medium => IconTile(e, false, index, _compact ? 46 : 48, _compact ? 68 : 76, _compact ? 128 : 136, _compact ? 12 : 12.5, 4),
        ViewMode.Small => IconTile(e, false, index, 16, 178, 30, 13, 1, true),
        ViewMode.List => ListRow(e, false, index),
        ViewMode.Content => ContentRow(e, false, index),
        _ => MakeRow(e, false, index)
    };

    /// <summary>文件管理器就地改名：把被选的那一行名字换成输入框，回车/失焦确认。成功返回 true（走这条）。
    /// 找不到名字列 TextBlock 就返回 false 让调用方回退弹窗，确保至少还能改名。</summary>
    private bool BeginInlineRename(int index, Entry e)
    {
        // Returns true while an edit is open so the caller does not also open the prompt.
        if (_inlineRenaming) return true;            // 已在编辑中，吞掉快捷键
        if (index < 0 || index >= _rows.Count) return false;
        var row = _rows[index].Panel;
        // The name cell is taken to be the first visual `TextBlock` sized 11–16 with a measured
        // width.
        var nameTb = row.GetVisualDescendants().OfType<TextBlock>()
            .FirstOrDefault(t => t.FontSize >= 11 && t.FontSize <= 16
                && !double.IsNaN(t.Bounds.Width));    // 名字列：只取真正排版过的；未测量的（如平铺底部的目录/大小备注）不能当名字格
        if (nameTb?.GetVisualParent() is not Panel host) return false;     // 找不到名字格就别强改，调用方会回退弹窗
        int pos = host.Children.IndexOf(nameTb);
        if (pos < 0) return false;
        // Uses the measured width when over 20, else the set `Width`, else 120.
        double w = nameTb.Bounds.Width > 20 ? nameTb.Bounds.Width : (double.IsNaN(nameTb.Width) ? 120 : nameTb.Width);
        // Example: font size 13 gives 18.85, rounded up to 19, so the box is capped at 19 × 4 + 6
        // = 82.
        double lh = Math.Ceiling(nameTb.FontSize * 1.45);
        // Match the name text's size and the row's height so the edit box doesn't balloon the row.
        var box = new TextBox
        {
            Text = e.Name,
            FontSize = nameTb.FontSize,
            Width = Math.Max(80, w + 8),
            Padding = new Thickness(2, 1),
            Margin = new Thickness(0),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,   // 长文件名可自动换行，方便看清
            AcceptsReturn = false,
            MaxHeight = lh * 4 + 6,             // 约 4 行后继续输入就开滚动，不再无限变高
        };
        // The box takes the name's grid cell so the layout does not shift.
        Grid.SetColumn(box, Grid.GetColumn(nameTb));
        Grid.SetRow(box, Grid.GetRow(nameTb));
        // These fields let other code see and end the edit in progress.
        _inlineRenaming = true; _inlineBox = box;
        host.Children[pos] = box;
        // Enter is followed by `LostFocus`, so both can call `Finish`; `done` makes only the first
        // call act.
        bool done = false;
        void Finish(bool commit)
        {
            if (done) return; done = true;
            // The name comes back in place of the box; a committed rename then patches the row.
            int bi = host.Children.IndexOf(box);
            if (bi >= 0) host.Children[bi] = nameTb;
            ClearActiveEditor(box);
            // Only a non-empty name that differs from the old one is renamed.
            if (commit) { var nn = box.Text?.Trim(); if (!string.IsNullOrEmpty(nn) && nn != e.Name) DoRename(e, nn); }
            if (ReferenceEquals(_inlineBox, box)) { _inlineBox = null; _inlineRenaming = false; }   // 行可能已被 BuildRows 复用/丢弃，匹配相同才清
        }
        _inlineFinish = Finish;
        // The registered editor is cancelled without committing.
        SetActiveEditor(box, () => Finish(false), null);
        box.KeyDown += (_, ke) =>
        {
            if (ke.Key == Key.Return || ke.Key == Key.Enter) { Finish(true); ke.Handled = true; }
            else if (ke.Key == Key.Escape) { Finish(false); ke.Handled = true; }
        };
        // Losing focus commits, as Enter does.
        box.LostFocus += (_, _) => Finish(true);
        box.Focus();
        int dot = e.Name.LastIndexOf('.');
        box.SelectionStart = 0;
        // Example: `report.txt` selects the first 6 characters. `.bashrc` (dot at 0) and folders
        // select the whole name.
        box.SelectionEnd = (e.IsDir || dot <= 0) ? e.Name.Length : dot;   // 文件选中除扩展名外的部分
        return true;
    }
}
