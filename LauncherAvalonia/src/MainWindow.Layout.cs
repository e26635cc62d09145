using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace LauncherAvalonia;

// The window's layout, built in code: title bar, tab strip, command bar, address row, favourites
// bar, sidebar tree, list with its column header and preview pane, status bar. The sizes come from
// App's S.* resources; the named parts are the ones the other pieces look up with FindControl.
public partial class MainWindow
{
    readonly NameScope _names = new();
    StackPanel _crumbs = null!;
    TextBox _addrBox = null!;
    StackPanel _favesBar = null!;
    StackPanel _sidebar = null!;
    Border _preview = null!;
    TextBlock _statusText = null!;
    Button _btnBack = null!, _btnFwd = null!, _btnUp = null!, _btnRefresh = null!;
    Button _btnCut = null!, _btnCopy = null!, _btnPaste = null!, _btnRename = null!, _btnDelete = null!;
    Button _btnNew = null!, _btnSort = null!, _btnView = null!, _btnPreview = null!, _btnMax = null!, _btnMin = null!;
    Border _searchPanel = null!;
    StackPanel _searchList = null!;
    StackPanel _searchChips = null!;
    Border _addrSugBox = null!;
    StackPanel _addrSugList = null!;
    TextBlock _userChip = null!;

    T Named<T>(string name, T control) where T : Control
    {
        control.Name = name;
        _names.Register(name, control);
        return control;
    }

    double Size(string key, double fallback) => this.TryFindResource(key, out var v) && v is double d ? d : fallback;

    static Button CmdButton(string cls, int glyph, string text, string tip)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // Nav buttons show a plain arrow; the icon glyphs draw blank without their path data.
        if (cls != "nav") content.Children.Add(GlyphIcon.Make(glyph, 17, null));
        content.Children.Add(new TextBlock { Text = text, FontSize = cls == "nav" ? 16 : 13.5, VerticalAlignment = VerticalAlignment.Center });
        var b = new Button { Content = content };
        b.Classes.Add(cls);
        ToolTip.SetTip(b, tip);
        return b;
    }

    void InitializeComponent()
    {
        NameScope.SetNameScope(this, _names);
        Title = "LightExplorer";
        Width = 1200; Height = 760; MinWidth = 700; MinHeight = 500;
        WindowDecorations = WindowDecorations.None;
        Background = Res("B.WinBg", Brushes.WhiteSmoke);
        if (this.TryFindResource("F.App", out var f) && f is FontFamily fa) FontFamily = fa;
        try { Icon = AppInfo.CreateWindowIcon(); } catch { }
        AddRowStyles();

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,*,Auto") };

        // Title bar: the window's own chrome (minimise, maximise, close) and a drag area.
        var titleGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto") };
        var appTitle = new TextBlock { Text = "LightExplorer", FontSize = 13, Foreground = Res("B.Text2", Brushes.Gray), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        titleGrid.Children.Add(appTitle);
        _userChip = new TextBlock { FontSize = 12.5, Foreground = Res("B.Text2", Brushes.Gray), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
        Grid.SetColumn(_userChip, 2); titleGrid.Children.Add(_userChip);
        _btnMin = WinButton("—", "最小化"); Grid.SetColumn(_btnMin, 3); titleGrid.Children.Add(_btnMin);
        _btnMax = WinButton("□", "最大化"); Grid.SetColumn(_btnMax, 4); titleGrid.Children.Add(_btnMax);
        var btnClose = Named("BtnClose", WinButton("✕", "关闭")); btnClose.Classes.Add("close");
        Grid.SetColumn(btnClose, 5); titleGrid.Children.Add(btnClose);
        var titleBar = Named("TitleBar", new Border { Height = Size("S.TitlebarH", 38), Background = Res("B.Titlebar", Brushes.Gainsboro), Child = titleGrid });
        root.Children.Add(titleBar);

        // Tab strip: the recently closed and tab list buttons, the scrolling tabs, the new tab button.
        var tabGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), Margin = new Thickness(8, 0, 8, 0) };
        var btnRecent = Named("BtnRecent", CmdButton("nav", 0xE81C, "↺", "最近关闭的标签"));
        tabGrid.Children.Add(btnRecent);
        var tabs = Named("Tabs", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Bottom });
        var tabScroll = Named("TabScroll", new ScrollViewer { Content = tabs, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new Thickness(6, 0, 6, 0) });
        Grid.SetColumn(tabScroll, 1); tabGrid.Children.Add(tabScroll);
        var tabAdd = new Button { Content = "+", VerticalAlignment = VerticalAlignment.Center };
        tabAdd.Classes.Add("tabadd");
        ToolTip.SetTip(tabAdd, "新建标签 (Ctrl+T)");
        tabAdd.Click += (_, _) => NewTab(StartPagePath());
        Grid.SetColumn(tabAdd, 2); tabGrid.Children.Add(tabAdd);
        var btnTabList = Named("BtnTabList", CmdButton("nav", 0xE70D, "⌄", "标签列表"));
        Grid.SetColumn(btnTabList, 3); tabGrid.Children.Add(btnTabList);
        var tabStrip = new Border { Height = Size("S.TabstripH", 40), Background = Res("B.TabstripBg", Brushes.WhiteSmoke), Child = tabGrid };
        Grid.SetRow(tabStrip, 1); root.Children.Add(tabStrip);

        // Command bar.
        var cmds = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0) };
        _btnNew = CmdButton("new", 0xE710, "新建", "新建文件夹或文件");
        _btnCut = CmdButton("cmd", 0xE8C6, "剪切", "剪切 (Ctrl+X)");
        _btnCopy = CmdButton("cmd", 0xE8C8, "复制", "复制 (Ctrl+C)");
        _btnPaste = CmdButton("cmd", 0xE77F, "粘贴", "粘贴 (Ctrl+V)");
        _btnRename = CmdButton("cmd", 0xE8AC, "重命名", "重命名 (F2)");
        _btnDelete = CmdButton("cmd", 0xE74D, "删除", "删除 (Delete)");
        _btnSort = CmdButton("cmd", 0xE8CB, "排序", "排序方式");
        _btnView = CmdButton("cmd", 0xE8A9, "查看", "查看方式");
        _btnPreview = CmdButton("cmd", 0xE8A1, "预览", "预览窗格");
        cmds.Children.Add(_btnNew);
        cmds.Children.Add(new Border { Width = 10 });
        foreach (var b in new[] { _btnCut, _btnCopy, _btnPaste, _btnRename, _btnDelete }) cmds.Children.Add(b);
        cmds.Children.Add(new Border { Width = 1, Height = 24, Background = Res("B.Border", Brushes.Gainsboro), Margin = new Thickness(8, 0) });
        foreach (var b in new[] { _btnSort, _btnView, _btnPreview }) cmds.Children.Add(b);
        var cmdBar = new Border { Height = Size("S.CmdbarH", 50), Background = Res("B.Surface", Brushes.White), BorderBrush = Res("B.ChromeLine", Brushes.Gainsboro), BorderThickness = new Thickness(0, 0, 0, 1), Child = cmds };
        Grid.SetRow(cmdBar, 2); root.Children.Add(cmdBar);

        // Address row: navigation buttons, the breadcrumb (an editable path on click), the search box.
        var addrGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,280"), Margin = new Thickness(8, 0) };
        var nav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        _btnBack = CmdButton("nav", 0xE72B, "←", "后退 (Alt+←)");
        _btnFwd = CmdButton("nav", 0xE72A, "→", "前进 (Alt+→)");
        _btnUp = CmdButton("nav", 0xE74A, "↑", "上一级 (Alt+↑)");
        _btnRefresh = CmdButton("nav", 0xE72C, "⟳", "刷新 (F5)");
        foreach (var b in new[] { _btnBack, _btnFwd, _btnUp, _btnRefresh }) nav.Children.Add(b);
        addrGrid.Children.Add(nav);
        _crumbs = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _addrBox = new TextBox { IsVisible = false, VerticalAlignment = VerticalAlignment.Center, FontSize = 14 };
        _addrBox.Classes.Add("bare");
        var addrPanel = new Panel();
        addrPanel.Children.Add(new ScrollViewer { Content = _crumbs, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        addrPanel.Children.Add(_addrBox);
        var addr = new Border { Height = 34, Margin = new Thickness(8, 0), Padding = new Thickness(4, 0), CornerRadius = new CornerRadius(6), Background = Res("B.Surface", Brushes.White), BorderBrush = Res("B.BorderStrong", Brushes.Gray), BorderThickness = new Thickness(1), Child = addrPanel, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Ibeam) };
        addr.PointerPressed += (_, e) => { if (e.Source == addr || e.Source == _crumbs || e.Source is ScrollContentPresenter) BeginAddressEdit(); };
        Grid.SetColumn(addr, 1); addrGrid.Children.Add(addr);
        var search = Named("SearchInput", new TextBox { PlaceholderText = "搜索标签页、文件夹和文件", VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(search, 2); addrGrid.Children.Add(search);
        var addrRow = new Border { Height = Size("S.AddrrowH", 48), Background = Res("B.Surface", Brushes.White), Child = addrGrid };
        Grid.SetRow(addrRow, 3); root.Children.Add(addrRow);

        // Favourites bar.
        _favesBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
        var faves = new Border { Height = Size("S.FavesH", 40), Background = Res("B.Surface", Brushes.White), BorderBrush = Res("B.ChromeLine", Brushes.Gainsboro), BorderThickness = new Thickness(0, 0, 0, 1), Child = new ScrollViewer { Content = _favesBar, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled } };
        Grid.SetRow(faves, 4); root.Children.Add(faves);

        // Body: sidebar | list (column header, rows, marquee) | preview.
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions($"{Size("S.TreeW", 244)},Auto,*,Auto") };
        _sidebar = new StackPanel { Margin = new Thickness(6, 8, 6, 8) };
        var side = new Border { Background = Res("B.Surface2", Brushes.WhiteSmoke), Child = new ScrollViewer { Content = _sidebar, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled } };
        body.Children.Add(side);
        var splitter = new GridSplitter { Width = 1, Background = Res("B.ChromeLine", Brushes.Gainsboro), ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(splitter, 1); body.Children.Add(splitter);
        var listGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        var colHeader = Named("ColHeader", new Grid { Height = 32, Background = Res("B.Surface", Brushes.White) });
        listGrid.Children.Add(colHeader);
        var listRows = Named("ListRows", new StackPanel { Background = Brushes.Transparent });
        var marquee = Named("Marquee", new Border { IsVisible = false, IsHitTestVisible = false, Background = new SolidColorBrush(Color.FromArgb(0x33, 0x00, 0x78, 0xD7)), BorderBrush = Res("B.Accent", Brushes.DodgerBlue), BorderThickness = new Thickness(1) });
        var marqueeLayer = new Canvas { IsHitTestVisible = false };
        marqueeLayer.Children.Add(marquee);
        var listPanel = new Panel { Background = Brushes.Transparent, MinHeight = 200 };
        listPanel.Children.Add(listRows);
        var listScroll = Named("ListScroll", new ScrollViewer { Content = listPanel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Background = Res("B.Surface", Brushes.White) });
        var listHost = new Panel();
        listHost.Children.Add(listScroll);
        listHost.Children.Add(marqueeLayer);
        Grid.SetRow(listHost, 1); listGrid.Children.Add(listHost);
        Grid.SetColumn(listGrid, 2); body.Children.Add(listGrid);
        _preview = new Border { Width = 300, IsVisible = false, Background = Res("B.Surface2", Brushes.WhiteSmoke), BorderBrush = Res("B.ChromeLine", Brushes.Gainsboro), BorderThickness = new Thickness(1, 0, 0, 0), Padding = new Thickness(14) };
        Grid.SetColumn(_preview, 3); body.Children.Add(_preview);
        Grid.SetRow(body, 5); root.Children.Add(body);

        // Status bar.
        var statGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(14, 0) };
        var statCount = Named("StatCount", new TextBlock { FontSize = 12.5, Foreground = Res("B.Text2", Brushes.Gray), VerticalAlignment = VerticalAlignment.Center });
        statGrid.Children.Add(statCount);
        _statusText = new TextBlock { FontSize = 12.5, Foreground = Res("B.Text2", Brushes.Gray), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(_statusText, 1); statGrid.Children.Add(_statusText);
        var status = new Border { Height = Size("S.StatusbarH", 30), Background = Res("B.Surface2", Brushes.WhiteSmoke), BorderBrush = Res("B.ChromeLine", Brushes.Gainsboro), BorderThickness = new Thickness(0, 1, 0, 0), Child = statGrid };
        Grid.SetRow(status, 6); root.Children.Add(status);

        // Overlays: the quick search results under the search box, the address suggestions, the
        // Ctrl+Tab switcher and the tab drag layer.
        var overlay = new Panel();
        overlay.Children.Add(root);
        _searchChips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        _searchList = new StackPanel();
        var searchStack = new StackPanel();
        searchStack.Children.Add(_searchChips);
        searchStack.Children.Add(new ScrollViewer { Content = _searchList, MaxHeight = 460 });
        _searchPanel = new Border { IsVisible = false, Width = 560, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, Size("S.TitlebarH", 38) + Size("S.TabstripH", 40) + Size("S.CmdbarH", 50) + Size("S.AddrrowH", 48) - 6, 10, 0), Padding = new Thickness(10), CornerRadius = new CornerRadius(8), Background = Res("B.Surface", Brushes.White), BorderBrush = Res("B.BorderStrong", Brushes.Gray), BorderThickness = new Thickness(1), BoxShadow = BoxShadows.Parse("0 6 18 0 #33000000"), Child = searchStack };
        overlay.Children.Add(_searchPanel);
        _addrSugList = new StackPanel();
        _addrSugBox = new Border { IsVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, MinWidth = 420, Margin = new Thickness(150, Size("S.TitlebarH", 38) + Size("S.TabstripH", 40) + Size("S.CmdbarH", 50) + Size("S.AddrrowH", 48) - 6, 0, 0), Padding = new Thickness(4), CornerRadius = new CornerRadius(6), Background = Res("B.Surface", Brushes.White), BorderBrush = Res("B.BorderStrong", Brushes.Gray), BorderThickness = new Thickness(1), BoxShadow = BoxShadows.Parse("0 6 18 0 #33000000"), Child = _addrSugList };
        overlay.Children.Add(_addrSugBox);
        var switcherList = Named("SwitcherList", new StackPanel { Spacing = 2 });
        var switcher = Named("TabSwitcher", new Border { IsVisible = false, Width = 420, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(8), CornerRadius = new CornerRadius(10), Background = Res("B.Surface", Brushes.White), BorderBrush = Res("B.BorderStrong", Brushes.Gray), BorderThickness = new Thickness(1), BoxShadow = BoxShadows.Parse("0 8 24 0 #44000000"), Child = switcherList });
        overlay.Children.Add(switcher);
        overlay.Children.Add(Named("TabDragLayer", new Canvas { IsVisible = false, IsHitTestVisible = false }));
        Content = overlay;
    }

    Button WinButton(string symbol, string tip)
    {
        var b = new Button { Content = symbol, FontSize = 13 };
        b.Classes.Add("wctl");
        ToolTip.SetTip(b, tip);
        return b;
    }

    /// <summary>Hover and selection looks of the list rows, home cards and sidebar nodes.</summary>
    void AddRowStyles()
    {
        void Add(Selector s, AvaloniaProperty p, object v) => Styles.Add(new Style { Selector = s, Setters = { new Setter(p, v) } });
        // Rows take their background from styles only, so hover and selection can change it; the
        // transparent base keeps the whole row clickable.
        Add(Selectors.OfType<Border>(null).Class("row"), Border.BackgroundProperty, Brushes.Transparent);
        Add(Selectors.OfType<Border>(null).Class("row").Class(":pointerover"), Border.BackgroundProperty, Res("B.SurfaceHover", Brushes.WhiteSmoke));
        Add(Selectors.OfType<Border>(null).Class("row").Class("sel"), Border.BackgroundProperty, Res("B.SelBg", Brushes.LightBlue));
        Add(Selectors.OfType<Border>(null).Class("tnode"), Border.BackgroundProperty, Brushes.Transparent);
        Add(Selectors.OfType<Border>(null).Class("tnode"), Border.CornerRadiusProperty, new CornerRadius(5));
        Add(Selectors.OfType<Border>(null).Class("tnode").Class(":pointerover"), Border.BackgroundProperty, Res("B.SurfaceHover", Brushes.WhiteSmoke));
        Add(Selectors.OfType<Border>(null).Class("tnode").Class("sel"), Border.BackgroundProperty, Res("B.SelBg", Brushes.LightBlue));
        Add(Selectors.OfType<TextBlock>(null).Class("tname"), TextBlock.FontSizeProperty, 13.5);
        Add(Selectors.OfType<TextBlock>(null).Class("tname"), TextBlock.ForegroundProperty, Res("B.Text", Brushes.Black));
        Add(Selectors.OfType<TextBlock>(null).Class("treehead"), TextBlock.FontSizeProperty, 12.0);
        Add(Selectors.OfType<TextBlock>(null).Class("treehead"), TextBlock.ForegroundProperty, Res("B.Text3", Brushes.Gray));
        Add(Selectors.OfType<TextBlock>(null).Class("treehead"), TextBlock.MarginProperty, new Thickness(10, 12, 0, 4));
    }
}
