/*
 * Shows a two-tab manager for stashed windows and for windows that have not been stashed yet. It
 * does the work through the static WindowStash API. The first tab mirrors WindowStash.Items into
 * _items, and it is rebuilt whenever WindowStash.Changed fires or the window opens. The second tab
 * enumerates main windows on a pool thread and posts the sorted result back to the UI thread. Both
 * tabs share the single _status line at the bottom, so Refresh leaves it alone while the second
 * tab is selected. Row actions come from double-click, Enter or the right-click menus, and each
 * one calls a WindowStash method and then refreshes the affected rows.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using LauncherAvalonia.Platform;

namespace LauncherAvalonia.Tools;

/// <summary>
/// 收纳管理器 —— Ctrl+Alt+H 收起的窗口都在这。
/// 双击/Enter/右键:已收纳&#61;还原 · 还开着却收起了&#61;切到前台再收起 · 已关了&#61;按保存的命令重开。
/// </summary>
public sealed class StashWindow : ToolWindow
{
    /// <summary>
    /// Assigned in BuildManageTab, which the constructor calls before any handler that reads it can
    /// run; the null! only silences the nullable warning.
    /// </summary>
    private DataListView _list = null!;
    /// <summary>
    /// Bound to _list and rebuilt from scratch on every Refresh, so entries here are never edited
    /// in place.
    /// </summary>
    private readonly ObservableCollection<StashEntry> _items = new();
    private DataListView _unlist = null!;
    /// <summary>
    /// Bound to _unlist; single rows are swapped by index in RefreshUnRow, and the whole list is
    /// rebuilt by RefreshUnstashed.
    /// </summary>
    private readonly ObservableCollection<UnstashedWindow> _unitems = new();
    private readonly TabControl _tabs = new();
    /// <summary>
    /// One status line shared by both tabs; whichever refresh or action ran last owns its text.
    /// </summary>
    private readonly TextBlock _status = new() { Text = "", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0), Foreground = Brushes.Gray };
    private void OnSelectionChanged(object? s, SelectionChangedEventArgs e)
    {
        // Selection changes in the DataListViews inside the tabs bubble up as the same routed
        // event, so without this check clicking a row would trigger a full reload.
        if (e.Source != _tabs) return;                       // 只看 TabControl 自己的事件
        // Selecting tab 1 re-enumerates the system's windows; selecting any other tab reloads the
        // stash list and its counts.
        if (_tabs.SelectedIndex == 1) RefreshUnstashed(); else Refresh();
    }

    private readonly System.Action _onChanged;

    /// <summary>
    /// Both tabs are built before SelectionChanged is hooked, so _list and _unlist exist before any
    /// handler can touch them.
    /// </summary>
    public StashWindow(MainWindow main) : base("窗口收纳", 900, 600)
    {
        MinWidth = 580; MinHeight = 360;

        // 两个标签页:收纳管理 / 未收纳窗口
        _tabs.Items.Add(new TabItem { Header = "收纳管理", Content = BuildManageTab() });
        _tabs.Items.Add(new TabItem { Header = "未收纳窗口", Content = BuildUnstashedTab() });
        _tabs.SelectionChanged += OnSelectionChanged;

        // The tabs take the star row and the 28-pixel status bar sits in the Auto row below.
        var content = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        Grid.SetRow(_tabs, 0); content.Children.Add(_tabs);
        var status = new Border { Height = 28, Background = Brush("B.Surface3", Avalonia.Media.Color.Parse("#f4f6fb")), Child = _status };
        Grid.SetRow(status, 1); content.Children.Add(status);
        SetBody(content);

        // 收纳有任何变更(自动标活巡检、别处收纳/还原)就刷新
        _onChanged = () =>
        {
            // Changed can be raised off the UI thread, for example during the liveness check
            // started in Opened, so the collections are only touched inside a UI-thread post.
            Dispatcher.UIThread.Post(() =>
            {
                Refresh();
                // The unstashed list is only re-enumerated when its tab is showing; otherwise it
                // is rebuilt when that tab is next selected.
                if (_tabs.SelectedIndex == 1) RefreshUnstashed();
            });
        };
        WindowStash.Changed += _onChanged;
        Opened += (_, _) =>          // 每次打开都跑一次巡检,别依赖启动那次
        {
            // The liveness check runs on a pool thread, so the Refresh below may show the old
            // Alive flags until Changed reports the update.
            System.Threading.Tasks.Task.Run(() => WindowStash.RefreshLiveness());
            Refresh();
        };
    }

    private Control BuildManageTab()
    {
        // Every column casts the row object to StashEntry; RowForeground returns DeadFg for
        // entries that are not alive and null, meaning the default colour, otherwise.
        _list = new DataListView(
            new ListColumn { Title = "状态", Width = 92, Min = 70,
                Text = o => StatusText((StashEntry)o) },
            new ListColumn { Title = "窗口标题", Width = 220, Min = 110, Glyph = _ => "📦",
                Text = o => ((StashEntry)o).Title, ToolTip = o => ((StashEntry)o).Title },
            new ListColumn { Title = "重开命令 / 路径", Width = 380, Min = 160,
                Text = o => FirstLine(((StashEntry)o).Launch), ToolTip = o => ((StashEntry)o).Launch },
            new ListColumn { Title = "收起时间", Width = 84, Align = HorizontalAlignment.Right,
                Text = o => ((StashEntry)o).When.ToString("MM-dd HH:mm"),
                ToolTip = o => ((StashEntry)o).When.ToString("yyyy-MM-dd HH:mm:ss") }
        )
        { ItemsSource = _items, ShowCellTooltips = true, RowForeground = o => ((StashEntry)o).Alive ? null : DeadFg };
        _list.RowDoubleTapped += (_, _) => ActivateSelected();
        // Enter is marked handled so the key press goes no further after the entry is activated.
        _list.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { ActivateSelected(); e.Handled = true; } };
        _list.RowMenuProvider = BuildRowMenu;

        var hint = new TextBlock
        {
            Text = "在任意程序里按 Ctrl+Alt+H 收起当前前台窗口。已收纳=双击还原；运行中(目标重启/重开后按窗口类名+exe+命令行认回)=双击切前台；未打开(灰)=双击按保存命令重开。右键「属性」可修正重开命令(支持多行)。",
            FontSize = 12, Foreground = Brush("B.Text3", Colors.Gray), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 10, 12, 8)
        };
        var g = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(hint, 0); g.Children.Add(hint);
        Grid.SetRow(_list, 1); g.Children.Add(_list);
        return g;
    }

    private Control BuildUnstashedTab()
    {
        // The colouring is the reverse of the stash tab: visible windows are greyed, so hidden and
        // off-screen rows, which need attention, keep the normal colour.
        _unlist = new DataListView(
            new ListColumn { Title = "状态", Width = 92, Min = 70,
                Text = o => UnStateText((UnstashedWindow)o) },
            new ListColumn { Title = "窗口标题", Width = 240, Min = 110, Glyph = _ => "🪟",
                Text = o => ((UnstashedWindow)o).Title, ToolTip = o => ((UnstashedWindow)o).Title },
            new ListColumn { Title = "进程", Width = 120, Min = 70,
                Text = o => ((UnstashedWindow)o).Proc, ToolTip = o => ((UnstashedWindow)o).Proc },
            new ListColumn { Title = "路径", Width = 320, Min = 140,
                Text = o => ((UnstashedWindow)o).Exe, ToolTip = o => ((UnstashedWindow)o).Exe }
        )
        { ItemsSource = _unitems, ShowCellTooltips = true,
          RowForeground = o => ((UnstashedWindow)o).State == WinVisualState.Visible ? DeadFg : null };
        _unlist.RowDoubleTapped += (_, _) => ToggleUnstashed();
        _unlist.RowMenuProvider = BuildUnstashedMenu;

        var hint = new TextBlock
        {
            Text = "系统里有标题栏的主窗口中、还没被我们收纳的。隐藏(🙈)/跑到屏幕外(↗)的排在前面——双击或右键「显示并激活」找回来(屏外的会顺带挪回屏内)，或「收起到收纳管理」纳入管理；「设为最前端置顶」可勾选/取消。只列主窗口防止太多。",
            FontSize = 12, Foreground = Brush("B.Text3", Colors.Gray), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
        };
        var refreshBtn = new Button { Content = "🔄 刷新" };
        refreshBtn.Classes.Add("outline");
        refreshBtn.Click += (_, _) => RefreshUnstashed();
        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(12, 10, 12, 8) };
        Grid.SetColumn(hint, 0); bar.Children.Add(hint);
        refreshBtn.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(refreshBtn, 1); bar.Children.Add(refreshBtn);
        var g = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(bar, 0); g.Children.Add(bar);
        Grid.SetRow(_unlist, 1); g.Children.Add(_unlist);
        return g;
    }

    /// <summary>
    /// For example, a hidden topmost window reads "🙈 隐藏 📌"; Visible and any other state fall to "👁
    /// 可见".
    /// </summary>
    private static string UnStateText(UnstashedWindow w) =>
        (w.State switch { WinVisualState.Hidden => "🙈 隐藏", WinVisualState.OffScreen => "↗ 屏外", _ => "👁 可见" })
        + (w.Topmost ? " 📌" : "");

    /// <summary>
    /// The menu is built per right-click from the captured row w, so the topmost header and the
    /// toggle both reflect w as it was when the menu opened.
    /// </summary>
    private Avalonia.Controls.Primitives.PopupFlyoutBase BuildUnstashedMenu(object o)
    {
        var w = (UnstashedWindow)o;
        var menu = new MenuFlyout();
        var reveal = new MenuItem { Header = "显示并激活(_S)" };
        // Showing and hiding only re-read this one row; toggling topmost and stashing re-enumerate
        // the whole list.
        reveal.Click += (_, _) => { WindowStash.ForceShow(w.Hwnd); _status.Text = "已显示并激活"; RefreshUnRow(w); };
        var hide = new MenuItem { Header = "隐藏窗口(_H)" };
        hide.Click += (_, _) => { WindowStash.HideOnly(w.Hwnd); _status.Text = "已隐藏"; RefreshUnRow(w); };
        var top = new MenuItem { Header = w.Topmost ? "✓ 取消最前端置顶(_P)" : "设为最前端置顶(_P)" };
        // SetTopmost takes only the handle, so w.Topmost still holds the pre-toggle value and the
        // status text matches the action just taken.
        top.Click += (_, _) => { WindowStash.SetTopmost(w.Hwnd, !w.Topmost); _status.Text = w.Topmost ? "已取消置顶" : "已置顶"; RefreshUnstashed(); };
        var stash = new MenuItem { Header = "收纳窗口(隐藏并纳入管理)(_N)" };
        // The list is rebuilt only when StashHandle returns non-null; a stashed window then drops
        // out of this tab.
        stash.Click += (_, _) => { if (WindowStash.StashHandle(w.Hwnd) != null) RefreshUnstashed(); };
        menu.Items.Add(reveal);
        menu.Items.Add(hide);
        menu.Items.Add(top);
        menu.Items.Add(stash);
        menu.Items.Add(new Separator());
        var copyExe = new MenuItem { Header = "复制路径(_C)" };
        copyExe.Click += (_, _) => Copy(w.Exe);
        var copyTitle = new MenuItem { Header = "复制窗口标题(_T)" };
        copyTitle.Click += (_, _) => Copy(w.Title);
        menu.Items.Add(copyExe);
        menu.Items.Add(copyTitle);
        return menu;
    }

    /// <summary>
    /// Enumeration and sorting happen off the UI thread. Windows are ordered Hidden first, then
    /// OffScreen, then the rest, and within each group by process name ignoring case.
    /// </summary>
    private void RefreshUnstashed()
    {
        _status.Text = "正在枚举主窗口…";
        System.Threading.Tasks.Task.Run(() =>
        {
            var list = WindowStash.EnumMainWindows()
                .OrderBy(w => StateOrder(w.State)).ThenBy(w => w.Proc, StringComparer.OrdinalIgnoreCase).ToList();
            Dispatcher.UIThread.Post(() =>
            {
                // The collection is rebuilt and the status is written only inside the UI-thread
                // post, because _unitems is bound to a control.
                _unitems.Clear();
                foreach (var x in list) _unitems.Add(x);
                var hid = list.Count(x => x.State == WinVisualState.Hidden);
                var off = list.Count(x => x.State == WinVisualState.OffScreen);
                _status.Text = $"未收纳主窗口 {list.Count} 个（隐藏 {hid}🙈 · 屏外 {off}↗）";
            });
        });
    }

    private void ToggleUnstashed()
    {
        // Hidden and off-screen windows are shown (off-screen ones are moved back on screen);
        // anything else is treated as visible, so a double-click hides it.
        if (_unlist.SelectedItem is not UnstashedWindow w) return;
        // This is the same decision UnStateText draws, so a double-click on a row marked "🙈" or
        // "↗" shows the window, and on "👁" hides it.
        if (w.State == WinVisualState.Hidden || w.State == WinVisualState.OffScreen) { WindowStash.ForceShow(w.Hwnd); _status.Text = "已显示并激活"; }
        else { WindowStash.HideOnly(w.Hwnd); _status.Text = "已隐藏"; }
        RefreshUnRow(w);
    }

    /// <summary>
    /// Reads the window's current visual state and topmost flag synchronously after an action. If w
    /// is no longer in the list, for example because a re-enumeration replaced it, nothing happens.
    /// </summary>
    private void RefreshUnRow(UnstashedWindow w)
    {
        var idx = _unitems.IndexOf(w);
        if (idx < 0) return;
        var fresh = WindowStash.VisualState(w.Hwnd);
        var top = WindowStash.IsTopmost(w.Hwnd);
        // Assigning through the indexer makes the ObservableCollection raise a replace
        // notification, so the bound row is redrawn with the copied values.
        _unitems[idx] = w with { State = fresh, Topmost = top };
    }

    /// <summary>
    /// This grey is shared by dead stash entries and by visible unstashed windows.
    /// </summary>
    private static readonly IBrush DeadFg = new SolidColorBrush(Avalonia.Media.Color.Parse("#9aa3b2"));

    /// <summary>
    /// Hidden only matters for live entries: a dead entry reads "○ 未打开" whatever its Hidden flag
    /// says.
    /// </summary>
    private static string StatusText(StashEntry e) =>
        e.Alive ? (e.Hidden ? "● 已收纳" : "◐ 运行中") : "○ 未打开";

    /// <summary>
    /// For example, "a.exe\r\nb.exe" becomes "a.exe …", a single-line command is returned
    /// unchanged, and null or empty input gives "".
    /// </summary>
    private static string FirstLine(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var i = s.IndexOfAny(new[] { '\r', '\n' });
        return i < 0 ? s : s[..i] + " …";
    }

    /// <summary>
    /// The first items depend on the entry's state: restore, front-or-restash, or reopen. Topmost
    /// appears only for live entries, while properties, copy and delete are always offered.
    /// </summary>
    private Avalonia.Controls.Primitives.PopupFlyoutBase BuildRowMenu(object o)
    {
        var e = (StashEntry)o;
        var menu = new MenuFlyout();
        if (e.Alive && e.Hidden)
        {
            var r = new MenuItem { Header = "还原窗口(_R)" };
            // No Refresh is called here; the list only updates if WindowStash raises Changed.
            r.Click += (_, _) => WindowStash.Restore(e.Id);
            menu.Items.Add(r);
        }
        else if (e.Alive)
        {
            var f = new MenuItem { Header = "切到前台(_F)" };
            f.Click += (_, _) => WindowStash.BringToFront(e);
            var h = new MenuItem { Header = "重新收起(_H)" };
            h.Click += (_, _) => WindowStash.Restash(e);
            menu.Items.Add(f);
            menu.Items.Add(h);
        }
        else
        {
            var rr = new MenuItem { Header = "重新打开(_O)" };
            rr.Click += (_, _) => { WindowStash.Relaunch(e); _status.Text = "已尝试重新打开"; };
            menu.Items.Add(rr);
        }
        if (e.Alive)
        {
            // Read once when the menu opens; the click applies the opposite of this value.
            bool isTop = WindowStash.IsTopmost(e.Hwnd);
            var top = new MenuItem { Header = isTop ? "✓ 取消最前端置顶(_T)" : "设为最前端置顶(_T)" };
            top.Click += (_, _) => { WindowStash.SetTopmost(e.Hwnd, !isTop); _status.Text = isTop ? "已取消置顶" : "已置顶"; };
            menu.Items.Add(top);
        }
        var prop = new MenuItem { Header = "属性(_P)…" };
        prop.Click += async (_, _) => await ShowProps(e);
        menu.Items.Add(prop);
        menu.Items.Add(new Separator());
        var copy = new MenuItem { Header = "复制重开命令(_C)" };
        copy.Click += (_, _) => Copy(e.Launch);
        var copyTitle = new MenuItem { Header = "复制窗口标题(_T)" };
        copyTitle.Click += (_, _) => Copy(e.Title);
        menu.Items.Add(copy);
        menu.Items.Add(copyTitle);
        menu.Items.Add(new Separator());
        var rm = new MenuItem { Header = "从列表删除(_D)" };
        rm.Click += (_, _) => WindowStash.Remove(e.Id);
        menu.Items.Add(rm);
        return menu;
    }

    private void ActivateSelected()
    {
        if (_list.SelectedItem is StashEntry e)
        {
            WindowStash.Activate(e);
            // The three messages match the three actions: reopen for dead entries, restore for
            // hidden ones, bring to front otherwise.
            _status.Text = !e.Alive ? "已尝试重新打开" : (e.Hidden ? "已还原" : "已切到前台");
        }
    }

    private void Copy(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            // Clipboard is null-conditional, so with no clipboard available nothing is copied. The
            // task is not awaited, and the empty catch covers exceptions thrown synchronously.
            Clipboard?.SetTextAsync(text);
            _status.Text = "已复制";
        }
        catch { }
    }

    /// <summary>
    /// Shows a modal editor for one entry. Fields are written back only when Save set ok. Title and
    /// working directory are trimmed, but the launch text is kept verbatim so multi-line scripts
    /// keep their layout. The edited entry then goes to WindowStash.Update.
    /// </summary>
    private async System.Threading.Tasks.Task ShowProps(StashEntry e)
    {
        var nameBox = new TextBox { Text = e.Title, Width = 460 };
        var launchBox = new TextBox
        {
            Text = e.Launch, Width = 460, Height = 120, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        ScrollViewer.SetVerticalScrollBarVisibility(launchBox, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        var workBox = new TextBox { Text = e.WorkDir, Width = 460, Watermark = "留空=自动按可执行文件目录" };

        bool ok = false;
        var okBtn = new Button { Content = "保存", MinWidth = 76 };
        okBtn.Classes.Add("new");
        var cancelBtn = new Button { Content = "取消", MinWidth = 76 };
        cancelBtn.Classes.Add("outline");
        var dlg = new Window { Title = "收纳项属性", Width = 540, Height = 380, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        okBtn.Click += (_, _) => { ok = true; dlg.Close(); };
        cancelBtn.Click += (_, _) => dlg.Close();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10,
            Children = { cancelBtn, okBtn }
        };
        dlg.Content = new StackPanel
        {
            Margin = new Thickness(18), Spacing = 6,
            Children =
            {
                new TextBlock { Text = "显示名", FontSize = 12.5, Foreground = Brush("B.Text2", Colors.Gray) },
                nameBox,
                new TextBlock { Text = "重开命令 / 脚本（支持多行，每行一条；exe/lnk/路径/含 && | 的命令都行）", FontSize = 12.5, Foreground = Brush("B.Text2", Colors.Gray), Margin = new Thickness(0, 6, 0, 0) },
                launchBox,
                new TextBlock { Text = "工作目录（可选）", FontSize = 12.5, Foreground = Brush("B.Text2", Colors.Gray), Margin = new Thickness(0, 6, 0, 0) },
                workBox,
                new Border { Height = 6 },
                buttons
            }
        };
        // Closing the dialog any way other than Save leaves ok false, which is treated as cancel.
        await dlg.ShowDialog(this);
        if (!ok) return;
        e.Title = (nameBox.Text ?? "").Trim();
        e.Launch = launchBox.Text ?? "";
        e.WorkDir = (workBox.Text ?? "").Trim();
        WindowStash.Update(e);
    }

    public void Refresh()
    {
        // The three counts below partition the items, so they add up to Count. For example, 5
        // entries with 2 alive-hidden, 1 alive-visible and 2 dead show 2 · 1 · 2.
        var items = WindowStash.Items;
        _items.Clear();
        foreach (var e in items) _items.Add(e);
        if (_tabs.SelectedIndex == 1) return;   // 「未收纳」页有自己的计数显示,别抢写(否则数量一直 0)
        var hid = items.Count(x => x.Alive && x.Hidden);
        var run = items.Count(x => x.Alive && !x.Hidden);
        var off = items.Count(x => !x.Alive);
        _status.Text = items.Count == 0
            ? "暂无收纳的窗口（在别的程序里按 Ctrl+Alt+H 收起）"
            : $"共 {items.Count} 项：已收纳 {hid}(可还原) · 运行中 {run}(可切前台/重收) · 未打开 {off}(可重开)";
    }

    /// <summary>
    /// Sort key for the unstashed list: Hidden is 0, OffScreen is 1, and every other state is 2, so
    /// windows that are hard to find come first.
    /// </summary>
    internal static int StateOrder(WinVisualState s) => s switch
    {
        WinVisualState.Hidden => 0,
        WinVisualState.OffScreen => 1,
        _ => 2
    };
}
