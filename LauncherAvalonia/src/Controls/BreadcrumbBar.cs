/*
 * Shows a path as a row of clickable segment buttons, and switches to a text box with folder
 * suggestions when any other part of the bar is clicked. CurrentPath stores the path and rebuilds
 * the buttons unless editing. EnterAddrEdit and ExitAddrEdit flip _editing and swap the buttons
 * and the text box; ExitAddrEdit rebuilds from _path. Every navigation (segment, chevron menu,
 * drive menu, suggestion or Enter) only raises NavigateRequested and never changes _path itself.
 * Text changes feed UpdateSuggestions, which lists subfolders in a popup under the bar.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;

namespace LauncherAvalonia.Controls;

/// 地址栏：点击其余区域进入编辑；点中面包屑里某段就直接导航。
public sealed class BreadcrumbBar : Border
{
    readonly Panel _inner;
    readonly StackPanel _crumbs;
    readonly TextBox _addrEdit;
    readonly Popup _sugPopup;
    readonly ListBox _sugList;
        readonly Cursor _hand = new Cursor(StandardCursorType.Hand);
    bool _editing;
    bool _navFilling;           // 用键盘选联想项回填文本时置位，避免重触发联想
    string _path = "";
    public event Action<string>? NavigateRequested;

    public string CurrentPath
    {
        get => _path;
        set
        {
            // Null becomes empty, and an empty path shows no buttons because SplitPath returns an
            // empty list. While editing, only the stored value changes; the buttons catch up in
            // ExitAddrEdit.
            _path = value ?? "";
            if (!_editing) BuildBreadcrumb();
        }
    }

    public BreadcrumbBar()
    {
        _crumbs = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        _addrEdit = new TextBox { Classes = { "bare" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center, IsVisible = false,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 0) };
        _addrEdit.KeyDown += AddrEditKey;
        // 丢焦也退出编辑（点击空白处收尾）
        _addrEdit.LostFocus += (_, _) => { if (_editing && !_sugList.IsPointerOver) ExitAddrEdit(); };
        _addrEdit.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty && _editing && !_navFilling) UpdateSuggestions();
        };
        _sugList = new ListBox { MaxHeight = 260, Background = CtrlUtil.Res("B.Surface", Brushes.White) };
        // Commits on release rather than on selection change, so Up/Down in the text box only fill
        // the text.
        _sugList.PointerReleased += (_, _) =>
        { if (_sugList.SelectedItem is string s) CommitSuggestion(s); };
        // Light dismiss is off, so the popup closes only when ExitAddrEdit or UpdateSuggestions
        // sets IsOpen to false.
        _sugPopup = new Popup { PlacementTarget = this, Placement = PlacementMode.BottomEdgeAlignedLeft, IsLightDismissEnabled = false,
            Child = new Border { Background = CtrlUtil.Res("B.Surface", Brushes.White), BorderBrush = CtrlUtil.Res("B.Border", Brushes.Gainsboro),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Child = _sugList } };
        _inner = new Panel { Children = { _crumbs, _addrEdit, _sugPopup } };
        Height = 30; CornerRadius = new CornerRadius(6);
        Background = CtrlUtil.Res("B.Surface", Brushes.White);
        BorderBrush = CtrlUtil.Res("B.BorderStrong", Brushes.Gray);
        BorderThickness = new Thickness(1); Padding = new Thickness(6, 0);
        Cursor = new Cursor(StandardCursorType.Ibeam);
        Child = _inner;
        // 点击其余区域进入编辑（面包屑按钮/下拉箭头自身处理导航，不进编辑）
        PointerPressed += (_, e) =>
        {
            if (_editing) return;
            if (e.Source is Button) return;     // 面包屑按钮/下拉箭头自行导航
            EnterAddrEdit();
        };
    }
    public void FocusAddress() => EnterAddrEdit();

    void BuildBreadcrumb()
    {
        _crumbs.Children.Clear();
        // 虚拟视图（此电脑/快速访问）只显示一个按钮
        if (_path == ThisPc || _path == "\0::快速访问::")
        {
            string title = _path == ThisPc ? "此电脑" : "快速访问";
            string cap0 = _path;
            var sel = new Button { Content = title, Classes = { "crumb" }, Height = 26, Cursor = _hand };
            sel.Click += (_, _) => NavigateRequested?.Invoke(cap0);
            _crumbs.Children.Add(sel);
            return;
        }
        var parts = SplitPath(_path);
        // Each segment button navigates to its accumulated path, and a chevron follows every
        // segment except the last.
        for (int i = 0; i < parts.Count; i++)
        {
            var (name, full) = parts[i];
            var b = new Button { Content = name, Classes = { "crumb" }, Height = 26, Cursor = _hand };
            b.Click += (_, _) => NavigateRequested?.Invoke(full);
            _crumbs.Children.Add(b);
            if (i < parts.Count - 1)
            {
                // 段间的 › 按钮：根段列出盘符，其余段列出该段下的子文件夹
                string parentFull = full, childFull = parts[i + 1].full;
                var chev = new Button { Content = "›", Classes = { "crumbchev" }, Height = 26, Cursor = _hand,
                    Foreground = CtrlUtil.Res("B.Text3", Brushes.Gray),
                    Padding = new Thickness(3, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
                if (parentFull == ThisPc) chev.Click += (_, _) => ShowDrivesMenu(chev);
                else chev.Click += (_, _) => ShowCrumbMenu(chev, parentFull, childFull);
                _crumbs.Children.Add(chev);
            }
        }
    }

    /// 地址栏根（"此电脑"）的兄弟 = 全部盘符 → 显示盘符菜单
    const string ThisPc = "\0::此电脑::";
    void ShowDrivesMenu(Control anchor)
    {
        var mf = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        var drives = CtrlUtil.Drives();
        // With no drives the loop adds nothing, leaving only this disabled placeholder.
        if (drives.Count == 0) mf.Items.Add(new MenuItem { Header = "(无驱动器)", IsEnabled = false });
        foreach (var (label, root) in drives)
        {
            var mi = new MenuItem { Header = label };
            mi.Click += (_, _) => NavigateRequested?.Invoke(root);
            mf.Items.Add(mi);
        }
        mf.ShowAt(anchor);
    }

    void ShowCrumbMenu(Control anchor, string parent, string current)
    {
        // 同层可切文件夹菜单：只枚举文件夹（跳过隐藏/系统/无权限的项）
        string[] subs;
        try
        {
            var opts = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };
            // ToArray runs inside the try, so errors raised while enumerating fall back to an
            // empty list and the disabled placeholder. Names are sorted ignoring case.
            subs = System.IO.Directory.EnumerateDirectories(parent, "*", opts).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        catch { subs = []; }
        var mf = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        if (subs.Length == 0) mf.Items.Add(new MenuItem { Header = "(无子文件夹)", IsEnabled = false });
        // Trailing separators are trimmed on both sides before the case-insensitive compare, so
        // "C:\Users\" still matches "C:\Users".
        var cur = current?.TrimEnd('\\', '/');
        foreach (var dir in subs)
        {
            var mi = new MenuItem { Header = System.IO.Path.GetFileName(dir) };
            // 加粗标出当前文件夹
            if (cur is not null && string.Equals(dir.TrimEnd('\\', '/'), cur, StringComparison.OrdinalIgnoreCase)) mi.FontWeight = FontWeight.Bold;
            mi.Click += (_, _) => NavigateRequested?.Invoke(dir);
            mf.Items.Add(mi);
        }
        mf.ShowAt(anchor);
    }

    /// "此电脑 > C: > Users > ..." 拆成 (显示名, 累加真实路径) 列表。
    /// 根是「此电脑」虚拟项。
    static List<(string name, string full)> SplitPath(string path)
    {
        var list = new List<(string, string)>();
        if (string.IsNullOrEmpty(path)) return list;
        list.Add(("此电脑", ThisPc));
        if (OperatingSystem.IsWindows())
        {
            var parts = path.TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            string acc = "", unc = path.StartsWith(@"\\") ? @"\\" : "";
            for (int i = 0; i < parts.Length; i++)
            {
                acc = i == 0 ? unc + parts[0] + Path.DirectorySeparatorChar : Path.Combine(acc, parts[i]);
                list.Add((i == 0 ? parts[0] : parts[i], acc));
            }
        }
        else
        {
            list.Add(("/", "/"));
            var parts = path.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            string acc = "";
            foreach (var p in parts) { acc += "/" + p; list.Add((p, acc)); }
        }
        return list;
    }

    void EnterAddrEdit()
    {
        _editing = true;
        _crumbs.IsVisible = false;
        _addrEdit.IsVisible = true;
        _addrEdit.Text = _path;
        _addrEdit.Focus();
        _addrEdit.SelectAll();
        // Called directly because assigning an unchanged Text raises no property change, so the
        // text-change handler may not run.
        UpdateSuggestions();
    }

    void ExitAddrEdit()
    {
        _editing = false;
        _sugPopup.IsOpen = false;
        _addrEdit.IsVisible = false;
        _crumbs.IsVisible = true;
        BuildBreadcrumb();
    }

    /// <summary>
    /// Down from no selection picks 0 and stops at the last item; Up from no selection picks the
    /// last item and stops at 0. Each move copies the item into the text.
    /// </summary>
    void AddrEditKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (_sugPopup.IsOpen && _sugList.SelectedItem is string sel) { CommitSuggestion(sel); e.Handled = true; return; }
            // Without a highlighted suggestion, the typed text is sent as is, even when empty. The
            // bar exits first and rebuilds from the old _path until a handler sets CurrentPath.
            string val = _addrEdit.Text ?? ""; ExitAddrEdit(); NavigateRequested?.Invoke(val); e.Handled = true;
        }
        else if (e.Key == Key.Escape) { ExitAddrEdit(); e.Handled = true; }
        else if (e.Key == Key.Down && _sugPopup.IsOpen)
        { _sugList.SelectedIndex = _sugList.SelectedIndex < 0 ? 0 : Math.Min(_sugList.SelectedIndex + 1, _sugList.ItemCount - 1); FillFromSelection(); e.Handled = true; }
        else if (e.Key == Key.Up && _sugPopup.IsOpen)
        { _sugList.SelectedIndex = _sugList.SelectedIndex < 0 ? _sugList.ItemCount - 1 : Math.Max(_sugList.SelectedIndex - 1, 0); FillFromSelection(); e.Handled = true; }
    }

    void FillFromSelection()
    {
        if (_sugList.SelectedItem is not string s) return;
        // The flag makes the text-change handler skip UpdateSuggestions, so the list and its
        // selection survive the refill.
        _navFilling = true;
        _addrEdit.Text = s;
        _addrEdit.CaretIndex = s.Length;
        _navFilling = false;
    }

    void UpdateSuggestions()
    {
        var text = _addrEdit.Text ?? "";
        string dir, leaf;
        try
        {
            // An existing folder lists all its subfolders. Otherwise the last part is a
            // case-insensitive prefix within its parent: "C:\Us" gives dir "C:\" and leaf "Us".
            // Invalid path text closes the popup.
            if (Directory.Exists(text)) { dir = text; leaf = ""; }
            else { dir = Path.GetDirectoryName(text) ?? ""; leaf = Path.GetFileName(text); }
        }
        catch { _sugPopup.IsOpen = false; return; }
        // Text without a directory part, such as "abc", yields an empty dir and closes the popup.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) { _sugPopup.IsOpen = false; return; }
        List<string> items;
        try
        {
            // Names starting with '.' are left out, and at most 40 entries are kept after sorting.
            items = Directory.EnumerateDirectories(dir)
                .Where(d => { var n = Path.GetFileName(d); return !n.StartsWith('.') && (leaf.Length == 0 || n.StartsWith(leaf, StringComparison.OrdinalIgnoreCase)); })
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .Take(40)          // 截断，避免列出过多目录
                .ToList();
        }
        catch { _sugPopup.IsOpen = false; return; }
        if (items.Count == 0) { _sugPopup.IsOpen = false; return; }
        // Clearing the selection before swapping the list makes Enter use the typed text until
        // Up/Down picks an item.
        _sugList.SelectedIndex = -1;
        _sugList.ItemsSource = items;
        // The popup is sized to the bar's current width each time it opens.
        _sugPopup.Width = Bounds.Width;
        _sugPopup.IsOpen = true;
    }

    void CommitSuggestion(string dir)
    {
        ExitAddrEdit();                     // 先关弹窗与状态，再导航
        NavigateRequested?.Invoke(dir);
    }
}
