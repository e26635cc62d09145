/*
 * Keeps the window's listing and home pages current. After a directory watch fires, the folder is
 * re-enumerated off the UI thread and compared with the shown entries. Only a change in which
 * paths exist forces a full Refresh; otherwise changed sizes and times are patched into _entries
 * and, in detail view, into the existing rows. The home page builds a this-PC section, a
 * frequent-folders section and a recent-files section, registering each card in _homeNav, _homeAct
 * and _homeNm so arrow keys and type-ahead can reach it. ResetListState must run before every
 * rebuild, and the frequent and recent data from _settings.Access also feeds the Windows jump
 * list.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LauncherAvalonia.Platform;
using LauncherAvalonia.Tools;
using LauncherAvalonia.Vfs;
namespace LauncherAvalonia;

public partial class MainWindow
{
    /// <summary>后台枚举后更新 UI：仅当顶层列表集合真正变化时才全量 Refresh；
    /// 否则只就地刷新变化条目并更新状态栏。2026-06。</summary>
    async Task WatchApplyAsync()
    {
        // _current is captured before the await so that, once enumeration finishes, a folder
        // switch in the meantime can be detected.
        var path = _current;
        // The computer page, the quick-access page, a reload in progress and a vanished folder
        // cannot be diffed, so each falls back to a full Refresh.
        if (_loading || path == Computer || path == QaPath || !Directory.Exists(path)) { Refresh(); return; }
        List<Entry> raw;
        string? err;
        try
        {
            (raw, err) = await Task.Run(() => EnumerateDir(path, _sortKey, _sortAsc, _showHidden));
        }
        catch { Refresh(); return; }
        // After the await the user may have navigated away or a reload may have started, and
        // applying these results would mix two listings, so they are dropped.
        if (path != _current || _loading) return;            // 文件夹被切走 / 正在重载
        if (err != null) { Refresh(); return; }               // 目录不可访问 → 走既有实时枚举 + 错误 UI

        // Both sets use OrdinalIgnoreCase, so a rename that only changes letter case does not
        // count as a membership change.
        var newSet = new HashSet<string>(raw.Select(e => e.FullPath), StringComparer.OrdinalIgnoreCase);
        var oldSet = new HashSet<string>(_entries.Select(e => e.FullPath), StringComparer.OrdinalIgnoreCase);
        // Example: old {a, b} and new {a, c} have equal counts, but c is missing from oldSet, so
        // membership is true and the list is rebuilt.
        bool membership = raw.Count != _entries.Count
            || raw.Any(e => !oldSet.Contains(e.FullPath))
            || _entries.Any(e => !newSet.Contains(e.FullPath));
        if (membership) { Refresh(); return; }

        // 成员不变 → 就地刷新变化条目（详细视图以外只更新 _entries）
        var fresh = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        // If a path appears twice, the later entry wins in the lookup.
        foreach (var e in raw) fresh[e.FullPath] = e;
        bool details = _view == ViewMode.Detail;
        for (int i = 0; i < _entries.Count; i++)
        {
            var old = _entries[i];
            if (!fresh.TryGetValue(old.FullPath, out var ne)) continue;
            // Only size and modified time are compared, so an entry whose other fields change
            // alone is left as it was.
            if (ne.Size == old.Size && ne.Modified == old.Modified) continue;   // 未变
            _entries[i] = ne;
            if (details)
            {
                // Each changed entry triggers a linear search of _rows, and rows with a null Item2
                // are skipped. The row keeps its Border, gets the new entry and has its third flag
                // reset to false.
                int ri = _rows.FindIndex(r => r.Item2 != null && string.Equals(r.Item2.FullPath, old.FullPath, StringComparison.OrdinalIgnoreCase));
                if (ri >= 0) { PatchDetailRow(_rows[ri].Item1, ne); _rows[ri] = (_rows[ri].Item1, ne, false); }
            }
        }
        // Only the status bar is recomputed, so the preview and the side summary stay bound.
        UpdateStatus();
        // 不调用 Refresh() → 预览 / 右侧摘要不消失、不重绑
    }

    /// <summary>详细视图下就地改写一行的「大小」「修改时间」单元格（不重建整页）。</summary>
    static void PatchDetailRow(Border row, Entry? e)
    {
        // A null entry, or a row whose child is not a Grid, is left untouched.
        if (e == null || row.Child is not Grid g) return;
        foreach (var c in g.Children.OfType<TextBlock>())
        {
            int col = Grid.GetColumn(c);
            // Column 1 is size: drives and files show a formatted size and folders stay blank.
            // Column 3 is the time, where a default DateTime, such as one returned by SafeTime
            // after a failure, prints as empty.
            if (col == 1) c.Text = e.IsDrive ? FmtSize(e.Size) : (e.IsDir ? "" : FmtSize(e.Size));
            else if (col == 3) c.Text = e.Modified == default ? "" : e.Modified.ToString("yyyy-MM-dd HH:mm");
        }
    }

    void DisposeWatcher()
    {
        // Events are switched off before disposal so no callback runs during teardown. The field
        // is nulled so repeat calls do nothing, and any exception is swallowed.
        try { if (_watcher != null) { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); _watcher = null; } } catch { }
    }

    /// <summary>单文件容错：读取大小/时间失败时返回 0 / default 而不报错。2026-06</summary>
    static long SafeSize(FileInfo f) { try { return f.Length; } catch { return 0; } }
    /// <summary>
    /// Taking a getter lets any timestamp property be read inside the try block.
    /// </summary>
    static DateTime SafeTime(Func<DateTime> get) { try { return get(); } catch { return default; } }

    /// <summary>侧栏 section 小标题。</summary>
    Control SectionHeader(string t) => new TextBlock { Text = t, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = _accent, Margin = new Thickness(2, 4, 0, 8) };
    /// <summary>快速访问卡片随视图模式等比缩放（Win7：切换「查看」各模式时，快速访问仍保持预览态，只把图标+标题按比例缩放）。</summary>
    double CardScale() => _view switch { ViewMode.Large => 1.30, ViewMode.Content => 1.15, ViewMode.Detail or ViewMode.Small or ViewMode.List => 0.82, _ => 1.0 };
    /// <summary>视图模式是否用紧凑卡片（小/列表/详细 为紧凑）。</summary>
    bool CompactHome() => _view is ViewMode.Detail or ViewMode.Small or ViewMode.List;

    /// <summary>断开并清空详细视图的行索引/选择。
    /// 【关键】每次重建首页/列表时调用：否则残留的旧 Border 仍被 _selIdx/_rows 引用，
    /// 后续就地改写会查到/写入已脱离的旧行。2026-06</summary>
    void ResetListState()
    {
        _rows.Clear();
        _selIdx.Clear();
        _anchor = -1;
        _selected = null;
        _selIndex = -1;   // 首页/列表重建后旧索引失效
        // The home navigation lists are cleared as well, because they hold cards from the page
        // being replaced.
        ResetHomeNav();
    }

    // ---- 首页（快速访问 / 此电脑）：方向键 + 首字母导航 ----
    void SelectQaCard(Border card)
    {
        // The old highlight is cleared only when a different card is chosen; selecting the same
        // card again just reapplies the background.
        if (!ReferenceEquals(_qaSelCard, card) && _qaSelCard != null) _qaSelCard.Background = Brushes.Transparent;
        _qaSelCard = card;
        card.Background = Res("B.SelBg", new SolidColorBrush(Color.Parse("#d8ecfd")));
        // _homeSel follows only cards registered through RegHome. An unregistered card is
        // highlighted but leaves the index unchanged.
        int i = _homeNav.IndexOf(card);
        if (i >= 0) _homeSel = i;
    }

    void ClearQaSelection()
    {
        if (_qaSelCard != null) { _qaSelCard.Background = Brushes.Transparent; _qaSelCard = null; }
    }

    void SelectPcCard(Border card)
    {
        if (!ReferenceEquals(_pcSelCard, card) && _pcSelCard != null) _pcSelCard.Background = Brushes.Transparent;
        _pcSelCard = card;
        card.Background = Res("B.SelBg", new SolidColorBrush(Color.Parse("#d8ecfd")));
        int i = _homeNav.IndexOf(card);
        if (i >= 0) _homeSel = i;
    }

    void ClearPcSelection()
    {
        if (_pcSelCard != null) { _pcSelCard.Background = Brushes.Transparent; _pcSelCard = null; }
    }

    void ResetHomeNav()
    {
        _homeNav.Clear();
        _homeAct.Clear();
        _homeNm.Clear();
        _homeSel = -1;
        _homeType = "";
    }

    void RegHome(Border card, string name, Action activate)
    {
        // Registration order is the order used by index selection and type-ahead. The dictionaries
        // map each card to its activation action and its search name.
        _homeNav.Add(card);
        _homeAct[card] = activate;
        _homeNm[card] = name;
    }

    /// <summary>高亮并滚到可见。</summary>
    void SelectHome(int idx)
    {
        // An index past either end is ignored rather than wrapped.
        if (idx < 0 || idx >= _homeNav.Count) return;
        _homeSel = idx;
        var c = _homeNav[idx];
        // On the computer page the PC selection state is used; anywhere else the quick-access
        // state is used.
        if (_current == Computer) SelectPcCard(c);
        else SelectQaCard(c);
        c.BringIntoView();
    }

    /// <summary>可打印字符 → 用于类型搜索（避免 ':' 等被 OEM 键误清缓冲）。</summary>
    static char KeyCharForType(KeyEventArgs e)
    {
        // Any Ctrl, Alt or Meta chord yields '\0' so shortcuts never feed type-ahead. Only letters
        // and digits map to a character, for example Key.C gives 'c' and NumPad7 gives '7'.
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) != 0) return '\0';
        if (e.Key >= Key.A && e.Key <= Key.Z) return (char)('a' + (e.Key - Key.A));
        if (e.Key >= Key.D0 && e.Key <= Key.D9) return (char)('0' + (e.Key - Key.D0));
        if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) return (char)('0' + (e.Key - Key.NumPad0));
        return '\0';
    }

    void HomeTypeahead(char c)
    {
        if (_homeNav.Count == 0) return;
        long now = Environment.TickCount64;
        // A gap of more than 900 ms since the last key starts a new buffer.
        if (now - _homeTypeAt > 900) _homeType = "";   // 停顿 >0.9s 重置（资源管理器行为）
        _homeTypeAt = now;
        _homeType += char.ToLowerInvariant(c);
        string pat = _homeType;
        int start = 0;
        // 单字符重复：只匹配首字母，从下一项开始找（与资源管理器一致）
        if (_homeType.Length > 1 && _homeType.All(x => x == _homeType[0])) { pat = _homeType[..1]; start = _homeSel + 1; }
        for (int k = 0; k < _homeNav.Count; k++)
        {
            // The modulo wraps the search so each registered card is checked exactly once.
            int idx = (start + k) % _homeNav.Count;
            if (_homeNm.TryGetValue(_homeNav[idx], out var n) && n.StartsWith(pat, StringComparison.OrdinalIgnoreCase))
            { SelectHome(idx); return; }
        }
    }

    /// <summary>侧栏 section：标题可点击折叠，折叠状态记入 _collapsedSections。</summary>
    void AddSection(StackPanel root, string title, Control content)
    {
        // Collapse state is keyed by the exact title string.
        bool collapsed = _collapsedSections.Contains(title);
        var chevron = new TextBlock { FontFamily = _ico, FontSize = 11, Foreground = _accent, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0), Text = char.ConvertFromUtf32(collapsed ? 0xE76C : 0xE70D) };
        var head = new Border { Background = Brushes.Transparent, Padding = new Thickness(2, 4, 0, 8), Cursor = new Cursor(StandardCursorType.Hand), Child = new StackPanel { Orientation = Orientation.Horizontal, Children =
        {
            chevron,
            new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = _accent, VerticalAlignment = VerticalAlignment.Center },
        } } };
        content.IsVisible = !collapsed;
        head.PointerPressed += (_, e) =>
        {
            // Only a left-button press toggles the section.
            if (!e.GetCurrentPoint(head).Properties.IsLeftButtonPressed) return;
            bool show = !content.IsVisible;
            content.IsVisible = show;
            // Recording the state keeps the section collapsed when the page is rebuilt.
            if (show) _collapsedSections.Remove(title); else _collapsedSections.Add(title);
            chevron.Text = char.ConvertFromUtf32(content.IsVisible ? 0xE70D : 0xE76C);
        };
        root.Children.Add(head);
        root.Children.Add(content);
    }

    void RenderQuickAccess(StackPanel host)
    {
        host.Children.Clear();
        // Old rows, selection and registrations are dropped before new cards register.
        ResetListState();
        _qaSelCard = null;
        _qaCards.Clear();
        var root = new StackPanel { Margin = new Thickness(16, 12, 16, 16) };
        root.PointerPressed += (_, e) =>
        {
            // A click on or inside a frequent-folder card keeps the selection. A click anywhere
            // else clears it, including a click on system cards, which are not in _qaCards.
            if (e.Source is Visual v && v.FindAncestorOfType<Border>(true) is Border b && _qaCards.Contains(b)) return;
            ClearQaSelection();
        };

        // ---- 此电脑（驱动器卡片 + 回收站，可折叠）----
        var pc = new WrapPanel();
        foreach (var (name, icon, spath) in SystemFolders())
        {
            // The same navigation action is used for a click and registered for keyboard
            // activation.
            var card = (Border)SystemCard(name, icon, () => Navigate(spath), spath);
            RegHome(card, name, () => Navigate(spath));
            pc.Children.Add(card);
        }
        var rec = (Border)SystemCard("回收站", "🗑", OpenRecycleBin);
        RegHome(rec, "回收站", OpenRecycleBin);
        pc.Children.Add(rec);
        AddSection(root, "此电脑", pc);

        // ---- 常用文件夹（按访问统计，排除已固定目录），最多 12 个，可折叠 ----
        var freq = FreqFolders();
        var list = new WrapPanel();
        foreach (var (name, path, drive) in freq)
        {
            var card = (Border)FolderCard(name, path, drive);
            _qaCards.Add(card);
            RegHome(card, name, () => Navigate(path));
            list.Children.Add(card);
        }
        AddSection(root, $"常用文件夹 ({freq.Count})", list);

        // ---- 最近使用的文件 ----
        var recent = RecentFiles(RecentFilesShown);
        if (recent.Count == 0)
            AddSection(root, $"最近使用的文件 ({recent.Count})", new TextBlock { Text = "（暂无）", Foreground = _text3, Margin = new Thickness(2, 4) });
        else
        {
            // Height fits up to 14 rows of 26 plus 34 for the header. For example, 5 items give
            // 164 and 20 items are capped at 398.
            var l = new DataListView(
                new ListColumn { Title = "名称", Width = 300, Min = 160, Text = o => ((RecentItem)o).Name, Glyph = _ => "📄" },
                new ListColumn { Title = "位置", Width = 360, Min = 160, Text = o => ((RecentItem)o).Dir },
                new ListColumn { Title = "修改时间", Width = 150, Text = o => ((RecentItem)o).When })
            { Height = Math.Min(recent.Count, 14) * 26 + 34, ItemsSource = recent };
            l.RowDoubleTapped += (_, _) => { if (l.SelectedItem is RecentItem r) OpenFile(r.Path); };
            // The preview opens only when the setting is on, and the card highlight is cleared so
            // only one selection shows.
            l.SelectionChanged += (_, _) => { if (_settings.ShowPreview && l.SelectedItem is RecentItem r) { ClearQaSelection(); ShowPreviewFor(r.Path, false); } };
            l.RowMenuProvider = o => BuildItemMenu(((RecentItem)o).Path, false);
            AddSection(root, $"最近使用的文件 ({recent.Count})", l);
        }
        host.Children.Add(root);
        UpdateStatus();
    }

    List<(string Name, string Path, bool IsDrive)> FreqFolders()
    {
        var list = new List<(string, string, bool)>();
        // Directory records are ranked by ScoreOf, highest first.
        var dirs = _settings.Access.Values.Where(a => a.IsDir).OrderByDescending(ScoreOf);
        foreach (var a in dirs)
        {
            // The list stops at 12. Pinned and missing folders are skipped without using a slot.
            if (list.Count >= 12) break;
            if (IsPinned(a.Path) || !Directory.Exists(a.Path)) continue;   // 固定目录不自动进常用
            list.Add((FavLabel(a.Path), a.Path, false));
        }
        return list;
    }

    /// <summary>
    /// Only files that still exist are kept, newest LastTicks first, limited to n.
    /// </summary>
    List<RecentItem> RecentFiles(int n) => _settings.Access.Values
        .Where(a => !a.IsDir && File.Exists(a.Path)).OrderByDescending(a => a.LastTicks).Take(n)
        .Select(a => new RecentItem(Path.GetFileName(a.Path), Path.GetDirectoryName(a.Path) ?? "", SafeTicksStr(a.LastTicks), a.Path))
        .ToList();

    static string SafeTicksStr(long ticks)
    {
        // Ticks outside the DateTime range throw and produce an empty string.
        try { return new DateTime(ticks).ToString("yyyy-MM-dd HH:mm"); } catch { return ""; }
    }

    void ScheduleJumpListRefresh(bool force = false)
    {
        if (!OperatingSystem.IsWindows()) return;
        long now = Environment.TickCount64;
        // Calls within 1200 ms of the last one are ignored unless forced. The timestamp is set
        // before the work, so a failed update is throttled too.
        if (!force && now - _jlLast < 1200) return;
        _jlLast = now;
        try
        {
            var top = FreqFolders().Take(5).Select(f => (f.Name, f.Path)).ToList();
            // 最近 4 个文件夹：全局所有标签页的非计算机路径，按最后访问时间降序
            var recent = _windows.SelectMany(w => w._tabs.Select(t => t.Cur))
                .Where(p => !string.IsNullOrEmpty(p) && p != Computer && Directory.Exists(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(p => _settings.Access.TryGetValue(p.TrimEnd('\\', '/'), out var a) ? a.LastTicks : 0L)
                .Take(4).Select(p => (FavLabel(p), p)).ToList();
            // Failures are logged and never thrown to the caller.
            JumpList.Update(top, recent);
        }
        catch (Exception ex) { Program.LogCrash("ScheduleJumpListRefresh", ex); }
    }

    /// <summary>「上级」按钮显示名：不用 ".." ——用户看不出上级是谁。有盘符根→「此电脑」；否则取上级路径的最后一段名。2026-06</summary>
    static string ParentDisplay(string path)
    {
        // Trimming matters: "C:\Users\" would otherwise yield "C:\Users" instead of "C:\".
        var parent = Path.GetDirectoryName(path.TrimEnd('\\', '/'));
        // For a drive root such as "C:\", trimming gives "C:", whose parent is null.
        if (string.IsNullOrEmpty(parent)) return "此电脑";          // 盘符根（或无法再上溯）
        var leaf = Path.GetFileName(parent);                       // 上级的最后一段名
        // "C:\Users\Docs" gives "Users". "C:\Users" has parent "C:\", whose file name is empty, so
        // "C:\" itself is returned.
        return string.IsNullOrEmpty(leaf) ? parent : leaf;
    }
}
