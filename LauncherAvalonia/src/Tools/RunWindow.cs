/*
 * Runs a text box whose edits, debounced by 80 ms, rebuild a suggestion list. The list comes from
 * path completion, run history and the program index, or, when the box is empty, from a panel of
 * frequent-command chips. OnInputKey and the row pointer handlers share the _rows list and the
 * _sel index, which Rebuild and HideList reset to -1 whenever the list changes. CompleteInput
 * rewrites the input and schedules another rebuild, so completed folders can be drilled into. Run
 * records the command and opens directories in the main window's manager; otherwise it executes
 * the command and closes the window if that succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LauncherAvalonia.Platform;

namespace LauncherAvalonia.Tools;

public sealed class RunWindow : ToolWindow
{
    /// <summary>
    /// One suggestion. Cmd is what Run executes, and PathRaw is the bare filesystem path of a path
    /// completion. ArgPath marks a path completed after existing input; together with IsDir it
    /// makes Enter or a click drill into the folder instead of running.
    /// </summary>
    private sealed record Sug(string Glyph, string Name, string Sub, string Cmd, RunEntry? Entry = null,
               bool CompletePath = false, bool IsDir = false, string? PathRaw = null, bool ArgPath = false);

    /// <summary>
    /// Wraps a callback as an IObserver&lt;string&gt; so Subscribe can take it; only OnNext
    /// forwards, and completion and errors are dropped.
    /// </summary>
    private sealed class Obs : IObserver<string>
    {
        private readonly Action<string> _on;
        public Obs(Action<string> on) { _on = on; }
        public void OnCompleted() { }
        public void OnError(Exception e) { }
        public void OnNext(string v) => _on(v);
    }

    private readonly TextBox _input;
    private readonly StackPanel _listHost;
    private readonly Border _listBox;
    /// <summary>
    /// Rows in display order; _sel indexes into this list. It stays empty while frequent-command
    /// chips are shown, so Tab and the arrow keys do nothing then.
    /// </summary>
    private readonly List<(Border row, Sug sg)> _rows = new();
    /// <summary>
    /// -1 means no selection, in which case Enter runs the raw input text.
    /// </summary>
    private int _sel = -1;
    private DispatcherTimer? _debounce;
    private static readonly IBrush SelBrush = new SolidColorBrush(Color.Parse("#d8ecfd"));
    private readonly MainWindow _main;
    private readonly TextBlock _hint;
    /// <summary>
    /// Reassigned on every open because Run replaces the hint with an error message when a command
    /// fails.
    /// </summary>
    const string HintText = "提示：notepad、cmd、%APPDATA%、网址、d:\\路径，支持参数与 && | 等；空输入时下方为常用命令(右键可改)；Ctrl+Enter 以管理员身份运行";

    /// <summary>
    /// First-token names for which the label and glyph describe a script run. Matching is
    /// case-insensitive, so "Python" also counts.
    /// </summary>
    static readonly HashSet<string> Interpreters = new(StringComparer.OrdinalIgnoreCase)
    { "python","python3","py","node","nodejs","java","javaw","ruby","perl","pwsh","powershell","cmd","bash","sh","dotnet","php","go","deno","npx","npm" };

    public RunWindow(MainWindow main) : base("运行", 560, 480)
    {
        _main = main;
        MinWidth = 420; MinHeight = 200;

        _input = new TextBox { PlaceholderText = "输入程序名、路径、网址或命令，回车运行…", FontSize = 15, VerticalContentAlignment = VerticalAlignment.Center, Height = 38 };
        // Tunnel routing lets Tab, Enter and the arrow keys be handled here before the TextBox
        // acts on them; setting Handled stops its own handling.
        _input.AddHandler(InputElement.KeyDownEvent, OnInputKey, RoutingStrategies.Tunnel);
        // Every text change, including those made by CompleteInput and by the Opened handler,
        // schedules a debounced rebuild.
        _input.GetObservable(TextBox.TextProperty).Subscribe(new Obs(_ => Schedule()));

        var hint = _hint = new TextBlock { Text = HintText, FontSize = 11.5, Foreground = Brush("B.Text3", Colors.Gray), Margin = new Thickness(2, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        _listBox = new Border { IsVisible = false, Background = Brush("B.Surface", Colors.White), BorderBrush = Brush("B.BorderStrong", Color.Parse("#d4d9e3")), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 6, 0, 0),
            Child = new ScrollViewer { MaxHeight = 360, Content = _listHost = new StackPanel(), VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto } };

        var stack = new StackPanel { Margin = new Thickness(16, 14, 16, 16) };
        stack.Children.Add(_input); stack.Children.Add(_listBox); stack.Children.Add(hint);
        SetBody(stack);

        // Resets the hint, clears and focuses the input, and calls Rebuild directly so the
        // frequent list appears without waiting for the debounce.
        Opened += (_, _) => { _hint.Text = HintText; ProgramIndex.EnsureStarted(); _input.Text = ""; _input.Focus(); Rebuild(); };
    }

    // ---------- 输入 ----------
    void Schedule()
    {
        // Created lazily on first use and reused afterwards.
        _debounce ??= new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(80) };
        // Stop then Start restarts the 80 ms interval, so a burst of keystrokes yields one rebuild
        // after the last one. Removing the handler before adding it keeps exactly one
        // subscription.
        _debounce.Stop(); _debounce.Tick -= OnDebounce; _debounce.Tick += OnDebounce; _debounce.Start();
    }
    /// <summary>
    /// Stopping here makes each debounce fire only once.
    /// </summary>
    void OnDebounce(object? s, EventArgs e) { _debounce!.Stop(); Rebuild(); }

    void OnInputKey(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Tab:
                // With nothing selected, Tab picks the first row and then completes it. With no
                // rows the key is still swallowed, so focus stays in the box.
                if (_sel < 0 && _rows.Count > 0) { _sel = 0; Highlight(); }
                if (_sel >= 0 && _sel < _rows.Count) CompleteInput(_rows[_sel].sg);
                e.Handled = true; break;
            case Key.Enter:
                // Ctrl+Enter runs elevated, whether the source is the selected row or the raw
                // text.
                bool admin = e.KeyModifiers.HasFlag(KeyModifiers.Control);
                if (_sel >= 0 && _sel < _rows.Count)
                {
                    var tsg = _rows[_sel].sg;
                    // With input "notepad d:\", Enter on a folder row for d:\Docs produces
                    // "notepad d:\Docs\" instead of running. A folder typed on its own (ArgPath
                    // false) is run, which opens it through Run.
                    if (tsg.CompletePath && tsg.IsDir && tsg.ArgPath) CompleteInput(tsg);
                    else if (admin) RunAdmin(tsg.Cmd);
                    else Run(tsg.Cmd);
                }
                else if (admin) RunAdmin(_input.Text ?? "");
                else Run(_input.Text ?? "");
                e.Handled = true; break;
            case Key.Down:
                // Down wraps from the last row to the first; from -1 it goes to row 0.
                if (_rows.Count > 0) { _sel = _sel + 1 >= _rows.Count ? 0 : _sel + 1; Highlight(); }
                e.Handled = true; break;
            case Key.Up:
                // Up from -1 or 0 wraps to the last row.
                if (_rows.Count > 0) { _sel = _sel <= 0 ? _rows.Count - 1 : _sel - 1; Highlight(); }
                e.Handled = true; break;
        }
    }

    // 把所选项补进输入框(目录以分隔符结尾方便钻取，文件补满路径)
    void CompleteInput(Sug s)
    {
        string result;
        if (s.CompletePath && s.PathRaw != null)
        {
            // Re-splits the current text so that whatever precedes the last token is kept as head.
            SplitTrailingPath(_input.Text ?? "", out string head, out _, out bool quoted);
            // Directories get a trailing separator, so the next rebuild lists their contents.
            string rep = s.IsDir ? s.PathRaw + Path.DirectorySeparatorChar
                                 : s.PathRaw;
            // With an empty head the path stands alone. Inside an open quote, head already ends
            // with that quote. An unquoted path containing spaces gets an opening quote only:
            // "code " plus folder C:\My Docs gives code "C:\My Docs\, whose odd quote count keeps
            // the next split in quoted mode.
            result = head.Length == 0 ? rep
                   : quoted ? head + rep
                   : s.PathRaw.Contains(' ') ? head + "\"" + rep
                   : head + rep;
        }
        else result = s.Cmd;
        _input.Text = result;
        // Moves the caret to the end so typing continues after the completion.
        _input.CaretIndex = result.Length;
        _input.Focus();
        // Setting Text already notifies the observer; this call restarts the same timer, so only
        // one rebuild follows.
        Schedule();
    }

    // ---------- 列表 ----------
    void Rebuild()
    {
        // q is trimmed for history and index search. SplitTrailingPath gets the untrimmed text, so
        // "notepad " yields an empty token rather than treating "notepad" as a path.
        string q = (_input.Text ?? "").Trim();
        // Every rebuild starts from an empty list with no selection.
        _listHost.Children.Clear(); _rows.Clear(); _sel = -1;

        if (q.Length == 0)
        {
            // 没输入 -> 显示用过的有效命令，交给用户自己挑
            ShowFrequent();
            return;
        }

        var list = new List<Sug>();
        // De-duplicates case-insensitively across all sources. History is keyed by command text
        // and index hits by name, so an index hit whose name equals an earlier command is skipped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        SplitTrailingPath(_input.Text ?? "", out string head, out string token, out bool quoted);
        bool pathish = LooksLikePath(token);
        // For "notepad d:\no", head is "notepad " and token is "d:\no". That makes argMode true,
        // so only path completions appear.
        bool argMode = head.Length > 0 && pathish;

        // ① 路径补全(像 explorer 地址栏)：作为参数补在已有输入之后 / 输入本身像路径
        if (pathish)
        {
            // At most 12 path matches, directories listed before files.
            foreach (var path in MatchPaths(token, 12))
            {
                bool isDir = Directory.Exists(path);
                // Builds the whole command line for argument completions. Inside an open quote it
                // appends the path and a closing quote; an unquoted path with spaces is wrapped in
                // quotes. Otherwise the bare path is used.
                string rep = argMode ? (quoted ? head + path + "\"" : path.Contains(' ') ? head + "\"" + path + "\"" : head + path) : path;
                if (!seen.Add(rep)) continue;
                list.Add(new Sug(isDir ? "📁" : "📄", Path.GetFileName(path), path, rep, null,
                                 CompletePath: true, IsDir: isDir, PathRaw: path, ArgPath: argMode));
            }
        }

        // ② 历史记录 + 程序索引(仅在不是补全参数路径时)
        if (!argMode)
        {
            // Up to 8 history matches, followed by up to 10 program index hits.
            foreach (var h in RunStore.Match(q, 8))
            {
                if (!seen.Add(h.Cmd)) continue;
                list.Add(EntrySug(h));
            }
            foreach (var r in ProgramIndex.Search(q, 10))
            {
                if (!seen.Add(r.Name)) continue;
                // The glyph follows the index hit's extension, and running the row executes its
                // path.
                string g = r.Ext == ".url" ? "🌐" : r.Ext == ".lnk" ? "📌" : "⚙";
                list.Add(new Sug(g, r.Name, r.Path, r.Path));
            }
        }

        // No suggestions hides the box and clears the row state.
        if (list.Count == 0) { HideList(); return; }
        foreach (var sg in list) AddRow(sg);
        _listBox.IsVisible = true;
    }

    void ShowFrequent()
    {
        // Up to 16 entries from RunStore. The chips are not added to _rows, so only the mouse
        // reaches them.
        var top = RunStore.Top(16);
        if (top.Count == 0) { HideList(); return; }
        _listHost.Children.Add(new TextBlock { Text = "常用命令(单击运行 · 右键编辑)", FontSize = 11.5, FontWeight = FontWeight.SemiBold, Foreground = Brush("B.Text3", Colors.Gray), Margin = new Thickness(10, 8, 0, 6) });
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 8, 8) };
        foreach (var e in top) wrap.Children.Add(Chip(e));
        _listHost.Children.Add(wrap);
        _listBox.IsVisible = true;
    }

    // 常用命令小方块：单击直接运行，右键编辑/删除；悬停看用法统计
    Border Chip(RunEntry e)
    {
        // Falls back to the derived label when the entry has no stored name.
        string label = string.IsNullOrEmpty(e.Name) ? AppLabel(e.Cmd) : e.Name;
        var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new TextBlock { Text = GlyphFor(e.Cmd), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
        content.Children.Add(new TextBlock { Text = label, FontSize = 12.5, Foreground = Brush("B.Text", Colors.Black), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        IBrush normal = Brush("B.Surface2", Color.Parse("#eef1f6")), hover = Brush("B.Surface3", Color.Parse("#e0e6f0"));
        var chip = new Border { Child = content, Height = 30, MaxWidth = 200, Padding = new Thickness(10, 0), Margin = new Thickness(0, 0, 8, 8), CornerRadius = new CornerRadius(15), Background = normal, BorderBrush = Brush("B.Border", Color.Parse("#d4d9e3")), BorderThickness = new Thickness(1), Cursor = new Cursor(StandardCursorType.Hand) };
        ToolTip.SetTip(chip, $"{e.Cmd}\n总 {e.Count} 次 · 近30天 {e.Count30} · 近90天 {e.Count90}");
        chip.PointerEntered += (_, _) => chip.Background = hover;
        chip.PointerExited += (_, _) => chip.Background = normal;
        // A right-button press opens the edit menu; any other button runs the command at once on
        // press.
        chip.PointerPressed += (_, ev) =>
        {
            if (ev.GetCurrentPoint(chip).Properties.IsRightButtonPressed) { ShowRowMenu(chip, e); return; }
            Run(e.Cmd);
        };
        return chip;
    }

    /// <summary>
    /// History rows carry their RunEntry, which enables the right-click menu and the usage counts
    /// in the tooltip.
    /// </summary>
    Sug EntrySug(RunEntry e)
    {
        string name = string.IsNullOrEmpty(e.Name) ? AppLabel(e.Cmd) : e.Name;
        string sub = $"总 {e.Count} · 近30天 {e.Count30} · 近90天 {e.Count90}";
        return new Sug(GlyphFor(e.Cmd), name, sub, e.Cmd, e);
    }

    void AddRow(Sug sg)
    {
        Border row = RowFor(sg);
        _rows.Add((row, sg));
        _listHost.Children.Add(row);
    }

    Border RowFor(Sug sg)
    {
        var icon = new TextBlock { Text = sg.Glyph, FontSize = 15, VerticalAlignment = VerticalAlignment.Center, Width = 24 };
        var name = new TextBlock { Text = sg.Name, FontSize = 13.5, Foreground = Brush("B.Text", Colors.Black), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var sub = new TextBlock { Text = sg.Sub, FontSize = 11.5, Foreground = Brush("B.Text3", Colors.Gray), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };
        Grid.SetColumn(icon, 0); Grid.SetColumn(name, 1); Grid.SetColumn(sub, 2);
        grid.Children.Add(icon); grid.Children.Add(name); grid.Children.Add(sub);
        var row = new Border { Child = grid, Height = 36, Padding = new Thickness(10, 0), CornerRadius = new CornerRadius(5), Background = Brushes.Transparent };
        ToolTip.SetTip(row, sg.Entry is { } en ? $"{sg.Cmd}\n总 {en.Count} 次 · 近30天 {en.Count30} · 近90天 {en.Count90}" : sg.Cmd);
        // Hovering moves _sel to this row, so mouse and keyboard share one selection; the row's
        // index is looked up in _rows.
        row.PointerEntered += (_, _) => { int i = _rows.FindIndex(r => r.row == row); if (i >= 0 && i != _sel) { _sel = i; Highlight(); } };
        row.PointerPressed += (_, e) =>
        {
            // Right-click does nothing on rows without a history entry, such as paths and index
            // hits.
            if (e.GetCurrentPoint(row).Properties.IsRightButtonPressed) { if (sg.Entry != null) ShowRowMenu(row, sg.Entry); }
            else if (sg.CompletePath && sg.IsDir && sg.ArgPath) CompleteInput(sg);
            else Run(sg.Cmd);
        };
        return row;
    }

    /// <summary>
    /// ".bashrc" has an empty name without extension, so the full file name is returned instead.
    /// </summary>
    static string NameOf(string path) { string f = Path.GetFileNameWithoutExtension(path); return string.IsNullOrEmpty(f) ? Path.GetFileName(path) : f; }
    /// <summary>
    /// Trims trailing separators, so "d:\Tools\" gives "Tools". For "/" the trimmed string is empty
    /// and the original path is returned.
    /// </summary>
    static string DirName(string path) { string t = path.TrimEnd('\\', '/'); string n = Path.GetFileName(t); return string.IsNullOrEmpty(n) ? (t.Length > 0 ? t : path) : n; }

    // 「应用/位置」：可点的 URL 前台 host；路径取文件名；其余取程序名(命令后跟脚本则用脚本名)
    static string AppLabel(string cmd)
    {
        // Tries in order: a URL host, the whole command as an existing directory or file, and then
        // the first token. Exceptions from the filesystem checks are swallowed so labeling falls
        // through.
        cmd = cmd.Trim();
        string? host = UrlHost(cmd);
        if (host != null) return host;

        string p = Shell.ExpandVars(cmd.Trim('"'));
        try { if (Directory.Exists(p)) return DirName(p); if (File.Exists(p)) return NameOf(p); } catch { }

        Shell.ParseFirstToken(cmd, out string first, out _);
        first = Shell.ExpandVars(first.Trim('"'));
        string fname = Path.GetFileNameWithoutExtension(Path.GetFileName(first));
        // "python class.py" gives "python …". A first token ending in .ps1, such as run.ps1, gives
        // "run …".
        if (Interpreters.Contains(fname)) return fname + " …";     // python class.py -> python …
        string ext = Path.GetExtension(first).ToLowerInvariant();
        if (ext is ".py" or ".js" or ".rb" or ".pl" or ".sh" or ".ps1") return fname + " …";
        try { if (File.Exists(first)) return NameOf(first); } catch { }
        // If the first token has no file name, the whole command serves as the label.
        return string.IsNullOrEmpty(fname) ? cmd : fname;
    }

    /// <summary>
    /// Uses the same order as AppLabel, with a URL checked first, but without the file check.
    /// </summary>
    static string GlyphFor(string cmd)
    {
        cmd = cmd.Trim();
        if (UrlHost(cmd) != null) return "🌐";
        string p = Shell.ExpandVars(cmd.Trim('"'));
        try { if (Directory.Exists(p)) return "📁"; } catch { }
        Shell.ParseFirstToken(cmd, out string first, out _);
        first = Shell.ExpandVars(first.Trim('"'));
        string fname = Path.GetFileNameWithoutExtension(first);
        string ext = Path.GetExtension(first).ToLowerInvariant();
        if (Interpreters.Contains(fname) || ext is ".py" or ".js" or ".rb" or ".pl" or ".sh" or ".ps1") return "📜";
        return "⚙";
    }

    // 命令里是否带网址 -> 返回该网址的「前台 host」(如 https://github.com/x -> github.com)，否则 null
    static string? UrlHost(string cmd)
    {
        cmd = cmd.Trim();
        var m = System.Text.RegularExpressions.Regex.Match(cmd, @"^[a-zA-Z][a-zA-Z0-9+.\-]*://([^/\s:]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    // ---------- 行右键菜单：运行/编辑/删除/复制 ----------
    void ShowRowMenu(Control anchor, RunEntry e)
    {
        var run = new MenuItem { Header = "运行" };
        run.Click += (_, _) => Run(e.Cmd);
        var admin = new MenuItem { Header = "以管理员身份运行" };
        admin.Click += (_, _) => RunAdmin(e.Cmd);
        var sep = new Separator();
        var edit = new MenuItem { Header = "编辑(名称/命令行)…" };
        // The list is rebuilt only when the dialog was saved.
        edit.Click += async (_, _) => { if (await EditDialog(e)) Rebuild(); };
        var del = new MenuItem { Header = "从常用中删除" };
        // After a deletion, Rebuild redraws whichever view is current; with empty input that is
        // the chips.
        del.Click += (_, _) => { RunStore.Remove(e.Cmd); Rebuild(); };
        var copy = new MenuItem { Header = "复制命令" };
        copy.Click += (_, _) => { try { ClipboardMonitor.Current.SetText(e.Cmd); } catch { } };
        var menu = new MenuFlyout { Items = { run, admin, sep, edit, copy, del } };
        // The menu opens at the pointer rather than at the anchor's edge.
        menu.ShowAt(anchor, showAtPointer: true);
    }

    // 以管理员身份运行
    void RunAdmin(string cmd)
    {
        // Blank input is ignored. Unlike Run, elevated runs are not recorded in RunStore.
        if (string.IsNullOrWhiteSpace(cmd)) return;
        Shell.RunWithAdmin(Shell.ExpandVars(cmd.Trim()));
    }

    async Task<bool> EditDialog(RunEntry e)
    {
        var nameBox = new TextBox { Text = e.Name ?? "", Watermark = "留空=按命令自动显示", Width = 380 };
        var cmdBox = new TextBox { Text = e.Cmd, Width = 380, AcceptsReturn = false };
        // Only Save sets ok, so closing the window any other way counts as cancel.
        bool ok = false;
        var okBtn = new Button { Content = "保存", MinWidth = 76 }; okBtn.Classes.Add("new");
        var cancel = new Button { Content = "取消", MinWidth = 76 }; cancel.Classes.Add("outline");
        var dlg = new Window { Title = "编辑命令", Width = 440, Height = 230, CanResize = false,
                               WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        okBtn.Click += (_, _) => { ok = true; dlg.Close(); };
        cancel.Click += (_, _) => dlg.Close();
        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right,
                                    Children = { cancel, okBtn } };
        dlg.Content = new StackPanel
        {
            Margin = new Thickness(18), Spacing = 8,
            Children = {
                new TextBlock { Text = "名称", FontSize = 12.5, Foreground = Brush("B.Text2", Colors.Gray) }, nameBox,
                new TextBlock { Text = "命令行", FontSize = 12.5, Foreground = Brush("B.Text2", Colors.Gray), Margin = new Thickness(0, 6, 0, 0) },
                cmdBox, btns
            }
        };
        // Modal to this window; awaiting it keeps the store update until the dialog closes.
        await dlg.ShowDialog(this);
        // The entry is looked up by its old command, since the command itself may have been
        // edited.
        if (ok) RunStore.Edit(e.Cmd, cmdBox.Text ?? "", nameBox.Text);
        return ok;
    }

    void Highlight()
    {
        // Repaints every row so that only the selected one keeps the highlight brush.
        for (int i = 0; i < _rows.Count; i++) _rows[i].row.Background = (i == _sel) ? SelBrush : Brushes.Transparent;
        // Scrolls the keyboard-selected row into view inside the 360-pixel viewer.
        if (_sel >= 0 && _sel < _rows.Count) _rows[_sel].row.BringIntoView();
    }

    /// <summary>
    /// Leaves _listHost's children in place; Rebuild clears them before filling the list again.
    /// </summary>
    void HideList() { _listBox.IsVisible = false; _rows.Clear(); _sel = -1; }

    // ---------- 运行 ----------
    void Run(string cmd)
    {
        cmd = (cmd ?? "").Trim();
        if (cmd.Length == 0) return;
        // Recorded before launching, so commands that fail to run are counted as well.
        RunStore.Add(cmd);
        // Quotes are stripped and variables expanded only for the directory test; Execute receives
        // the trimmed original text.
        string p = Shell.ExpandVars(cmd.Trim('"'));
        // Directories open in the main window's manager instead of going through the shell.
        if (Directory.Exists(p)) { _main.OpenPathInManager(p); Close(); return; }
        // An unknown program keeps the box open and says so in place of the hint.
        if (!Shell.Execute(cmd, null)) { _hint.Text = "无法运行：" + cmd; return; }
        // Closes only when Execute reported success.
        Close();
    }

    // ---------- 路径补全 ----------
    static bool LooksLikePath(string p)
    {
        if (string.IsNullOrEmpty(p)) return false;
        // Covers drive forms such as "d:" or "d:\x". The next check catches UNC paths starting
        // with two backslashes.
        if (p.Length >= 2 && p[1] == ':') return true;          // d:\...
        if (p.StartsWith("\\\\", StringComparison.Ordinal)) return true;
        // Any separator, or a leading %, ~ or $, counts as a path; "notepad" does not.
        return p.Contains('\\') || p.Contains('/') || p.StartsWith("%") || p.StartsWith("~") || p.StartsWith("$");
    }

    // 把输入拆成「前面已有内容」和「最后一个路径参数」(explorer 地址栏风格)
    // 引号总数为奇数 -> 正在输入引号路径；否则取最后一个空白之后为路径 token
    static void SplitTrailingPath(string raw, out string head, out string token, out bool quoted)
    {
        int lastQuote = raw.LastIndexOf('"');
        // An odd quote count means a quoted path is still being typed. For "C:\Program Files\x
        // (quote first), head is the quote and the token is the rest.
        if (lastQuote >= 0 && raw.Count(c => c == '"') % 2 == 1)
        { head = raw.Substring(0, lastQuote + 1); token = raw[(lastQuote + 1)..]; quoted = true; return; }
        // With balanced quotes the token follows the last space or tab. For a "b c" d, head is a
        // "b c" followed by a space, and the token is d.
        int sp = raw.LastIndexOfAny(new[] { ' ', '\t' });
        if (sp >= 0) { head = raw.Substring(0, sp + 1); token = raw[(sp + 1)..]; quoted = false; return; }
        head = ""; token = raw; quoted = false;
    }

    static List<string> MatchPaths(string input, int max)
    {
        var outList = new List<string>();
        try
        {
            // Variables are expanded first, so %APPDATA%\x enumerates the real folder.
            input = Shell.ExpandVars(input);
            if (OperatingSystem.IsWindows()) input = input.Replace('/', '\\');
            string dir, frag;
            // A trailing separator lists the whole folder; otherwise the last segment becomes a
            // name prefix within its parent.
            if (input.Length > 0 && (input[^1] == '\\' || input[^1] == '/')) { dir = input[..^1]; frag = ""; }
            else { dir = Path.GetDirectoryName(input) ?? ""; frag = Path.GetFileName(input); }
            // "d:" by itself means the current directory on that drive, so the root backslash is
            // added.
            if (OperatingSystem.IsWindows() && dir.Length == 2 && dir[1] == ':') dir += "\\";
            else if (!OperatingSystem.IsWindows() && dir.Length == 0 && input.StartsWith('/')) dir = "/";
            // Relative fragments with no directory part, and missing folders, produce no matches.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return outList;
            // Hidden and system entries are skipped, and unreadable ones are ignored instead of
            // throwing.
            var opt = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };
            // Directories come first, then files; both are prefix-matched case-insensitively and
            // the search stops as soon as max is reached.
            foreach (var d in Directory.EnumerateDirectories(dir, "*", opt))
                if (frag.Length == 0 || Path.GetFileName(d).StartsWith(frag, StringComparison.OrdinalIgnoreCase))
                { outList.Add(d); if (outList.Count >= max) return outList; }
            foreach (var f in Directory.EnumerateFiles(dir, "*", opt))
                if (frag.Length == 0 || Path.GetFileName(f).StartsWith(frag, StringComparison.OrdinalIgnoreCase))
                { outList.Add(f); if (outList.Count >= max) return outList; }
        }
        catch { }
        // Any exception during enumeration returns whatever was collected up to that point.
        return outList;
    }
}
