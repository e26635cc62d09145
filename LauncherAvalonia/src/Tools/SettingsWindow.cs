using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LauncherAvalonia.Platform;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia.Tools;

/// <summary>
/// The settings that the program reads and no other window sets: start page, hidden files, what
/// double-clicking scripts and programs does, auto-start, updates, global hotkeys, the data folder
/// and the cloud cache; tab 3 holds the AI settings.
/// </summary>
public sealed class SettingsWindow : ToolWindow
{
    readonly MainWindow _main;
    readonly TabControl _tabs = new();
    readonly TextBlock _status = new() { Foreground = Brush("B.Text2", Colors.Gray), Margin = new Thickness(20, 0, 20, 12), TextWrapping = TextWrapping.Wrap };

    public SettingsWindow(MainWindow main) : base("设置", 660, 560)
    {
        _main = main;
        MinWidth = 540; MinHeight = 460;
        _tabs.Items.Add(new TabItem { Header = "常规", Content = Page(General()) });
        _tabs.Items.Add(new TabItem { Header = "快捷键", Content = Page(Hotkeys()) });
        _tabs.Items.Add(new TabItem { Header = "数据", Content = Page(Data()) });
        _tabs.Items.Add(new TabItem { Header = "AI", Content = Ai() });
        var root = new DockPanel();
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);
        root.Children.Add(_tabs);
        SetBody(root);
    }

    public void RevealTab(int index)
    {
        _tabs.SelectedIndex = Math.Clamp(index, 0, _tabs.ItemCount - 1);
        Reveal();
    }

    static AppSettings S => MainWindow._settings;

    void Saved(string what)
    {
        MainWindow.PersistSettings();
        _status.Text = "✓ 已保存：" + what;
    }

    static Control Page(Control c) => new ScrollViewer { Content = new Border { Padding = new Thickness(20, 14), Child = c } };

    static TextBlock Label(string t) => new() { Text = t, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 12, 0, 4) };

    Control General()
    {
        var sp = new StackPanel { Spacing = 6 };
        sp.Children.Add(Label("启动时打开"));
        var start = new ComboBox { ItemsSource = new[] { "快速访问", "此电脑", "主目录", "指定文件夹" }, MinWidth = 200 };
        var startPath = new TextBox { PlaceholderText = "文件夹路径", IsVisible = false };
        start.SelectedIndex = S.StartPage switch { "::quickaccess" => 0, "::computer" => 1, "" => 2, _ => 3 };
        if (start.SelectedIndex == 3) { startPath.Text = S.StartPage; startPath.IsVisible = true; }
        start.SelectionChanged += (_, _) =>
        {
            startPath.IsVisible = start.SelectedIndex == 3;
            if (start.SelectedIndex < 3) { S.StartPage = start.SelectedIndex switch { 0 => "::quickaccess", 1 => "::computer", _ => "" }; Saved("启动页"); }
        };
        startPath.LostFocus += (_, _) =>
        {
            var p = startPath.Text?.Trim() ?? "";
            if (Directory.Exists(p)) { S.StartPage = p; Saved("启动页"); }
            else _status.Text = "文件夹不存在：" + p;
        };
        sp.Children.Add(start); sp.Children.Add(startPath);

        sp.Children.Add(Label("显示"));
        var hidden = new CheckBox { Content = "显示隐藏文件和系统文件", IsChecked = S.ShowHidden };
        hidden.IsCheckedChanged += (_, _) => { S.ShowHidden = hidden.IsChecked == true; Saved("隐藏文件"); _main.RefreshAll(); };
        sp.Children.Add(hidden);

        sp.Children.Add(Label("双击脚本时"));
        var script = new ComboBox { ItemsSource = new[] { "每次询问", "用编辑器打开", "在终端运行" }, MinWidth = 200, SelectedIndex = S.ScriptAction switch { "edit" => 1, "terminal" => 2, _ => 0 } };
        script.SelectionChanged += (_, _) => { S.ScriptAction = script.SelectedIndex switch { 1 => "edit", 2 => "terminal", _ => "" }; Saved("脚本"); };
        sp.Children.Add(script);
        sp.Children.Add(Label("双击可执行文件时"));
        var exec = new ComboBox { ItemsSource = new[] { "每次询问", "直接运行" }, MinWidth = 200, SelectedIndex = S.ExecAction == "run" ? 1 : 0 };
        exec.SelectionChanged += (_, _) => { S.ExecAction = exec.SelectedIndex == 1 ? "run" : ""; Saved("可执行文件"); };
        sp.Children.Add(exec);

        sp.Children.Add(Label("启动"));
        var auto = new CheckBox { Content = "登录系统时自动启动", IsChecked = S.AutoStart };
        auto.IsCheckedChanged += (_, _) =>
        {
            S.AutoStart = auto.IsChecked == true;
            try { AutoStartup.Apply(S.AutoStart); Saved("自动启动"); }
            catch (Exception ex) { _status.Text = "设置自动启动失败：" + ex.Message; }
        };
        sp.Children.Add(auto);

        sp.Children.Add(Label("更新"));
        var url = new TextBox { Text = S.UpdateUrl, PlaceholderText = "更新服务地址（检查更新时询问此地址）" };
        url.LostFocus += (_, _) => { var v = url.Text?.Trim() ?? ""; if (v != S.UpdateUrl) { S.UpdateUrl = v; Saved("更新地址"); } };
        sp.Children.Add(url);
        return sp;
    }

    Control Hotkeys()
    {
        var sp = new StackPanel { Spacing = 6 };
        var h = S.Hotkeys;
        var enabled = new CheckBox { Content = "启用全局快捷键", IsChecked = h.Enabled };
        var fm = new TextBox { Text = h.FileManager, PlaceholderText = "如 Win+E" };
        var stash = new TextBox { Text = h.Stash, PlaceholderText = "如 Ctrl+Alt+H" };
        sp.Children.Add(enabled);
        sp.Children.Add(Label("显示/隐藏文件管理器")); sp.Children.Add(fm);
        sp.Children.Add(Label("窗口收纳")); sp.Children.Add(stash);
        sp.Children.Add(new TextBlock { Text = "写法：Ctrl / Alt / Shift / Win 加一个键，用 + 连接。Win 在 Linux 上是 Super 键，在 macOS 上是 Cmd 键。", Foreground = Brush("B.Text3", Colors.Gray), TextWrapping = TextWrapping.Wrap, FontSize = 12 });
        var apply = new Button { Content = "应用", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
        apply.Classes.Add("new");
        apply.Click += (_, _) =>
        {
            foreach (var (box, name) in new[] { (fm, "显示/隐藏文件管理器"), (stash, "窗口收纳") })
                if (!string.IsNullOrWhiteSpace(box.Text) && HotkeyParser.Parse(box.Text).IsEmpty) { _status.Text = "无法识别的快捷键：" + name + " = " + box.Text; return; }
            h.Enabled = enabled.IsChecked == true;
            h.FileManager = fm.Text?.Trim() ?? "";
            h.Stash = stash.Text?.Trim() ?? "";
            Saved("快捷键");
            _main.InstallHotkeys();
        };
        sp.Children.Add(apply);
        return sp;
    }

    Control Data()
    {
        var sp = new StackPanel { Spacing = 6 };
        sp.Children.Add(Label("数据文件夹"));
        var root = new TextBox { Text = DataDirectoryService.Root, IsReadOnly = true };
        sp.Children.Add(root);
        var move = new Button { Content = "移动到其它文件夹…", HorizontalAlignment = HorizontalAlignment.Left };
        move.Classes.Add("outline");
        var progress = new ProgressBar { Minimum = 0, Maximum = 1, IsVisible = false, Height = 6 };
        move.Click += async (_, _) =>
        {
            var target = await FileChooserWindow.PickFolderAsync(this, "选择新的数据文件夹");
            if (string.IsNullOrEmpty(target)) return;
            move.IsEnabled = false; progress.IsVisible = true;
            var prog = new Progress<DataMigrationProgress>(p => { progress.Value = p.BytesTotal > 0 ? (double)p.BytesCopied / p.BytesTotal : 0; _status.Text = $"正在复制 {p.FilesCopied}/{p.FilesTotal}：{p.CurrentPath}"; });
            var r = await _main.MigrateDataDirectoryAsync(target, prog);
            move.IsEnabled = true; progress.IsVisible = false;
            _status.Text = Localization.Display(r.Message);
        };
        sp.Children.Add(move); sp.Children.Add(progress);

        sp.Children.Add(Label("网盘缓存"));
        var dir = new TextBox { Text = S.CloudCacheDir, PlaceholderText = "默认：" + CloudCache.DefaultRootDir };
        dir.LostFocus += (_, _) =>
        {
            var v = dir.Text?.Trim() ?? "";
            if (v == S.CloudCacheDir) return;
            S.CloudCacheDir = v;
            CloudCache.OverrideRoot = v.Length == 0 ? null : v;
            Saved("缓存位置");
        };
        var used = new TextBlock { Foreground = Brush("B.Text2", Colors.Gray) };
        void ShowUsed() { try { used.Text = "已用 " + FileChooserWindow.FmtSize(CloudCache.RootUsedBytes()); } catch { used.Text = ""; } }
        ShowUsed();
        var clear = new Button { Content = "清空缓存", HorizontalAlignment = HorizontalAlignment.Left };
        clear.Classes.Add("outline");
        clear.Click += (_, _) => { CloudCache.ClearAll(); ShowUsed(); _status.Text = "✓ 已清空网盘缓存"; };
        sp.Children.Add(dir); sp.Children.Add(used); sp.Children.Add(clear);
        return sp;
    }

    /// <summary>The AI settings page: AiSettingsWindow's own form, hosted here.</summary>
    Control Ai()
    {
        var ai = new AiSettingsWindow();
        var form = (Control)ai.Content!;
        ai.Content = null;
        return new ScrollViewer { Content = form };
    }
}
