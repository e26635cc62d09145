using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LauncherAvalonia.Controls;
using LauncherAvalonia.Platform;
using LauncherAvalonia.Tools;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia;

// What triggers the file operations: the keys, the item, blank-area, path and drive menus, opening
// files, and the transfers with their conflict prompts and progress.
public partial class MainWindow
{
    // ---------------- Keys ----------------

    void OnMainKeyDown(object? s, KeyEventArgs e)
    {
        // An open menu takes its access keys first, even when the key reaches the window.
        if (AccessKeyMenuFlyout.Current is { IsOpen: true } menu)
        {
            if ((e.KeyModifiers & ~KeyModifiers.Alt) == 0 && AccessKeyMenuFlyout.TryAccessChar(menu, AccessKeyMenuFlyout.KeyCharFromArgs(e).ToString())) e.Handled = true;
            return;
        }
        var mods = e.KeyModifiers;
        bool ctrl = mods.HasFlag(KeyModifiers.Control), shift = mods.HasFlag(KeyModifiers.Shift), alt = mods.HasFlag(KeyModifiers.Alt);
        if (e.Key == Key.Tab && ctrl) { OpenOrAdvanceSwitcher(shift ? -1 : 1); e.Handled = true; return; }
        if (_switcherOpen && e.Key == Key.Escape) { CancelSwitcher(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.T) { if (shift) RestoreRecentClosed(); else NewTab(StartPagePath()); e.Handled = true; return; }
        if (ctrl && e.Key == Key.W) { CloseTab(_active); e.Handled = true; return; }
        if ((ctrl && e.Key == Key.L) || (alt && e.Key == Key.D)) { BeginAddressEdit(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.F) { this.FindControl<TextBox>("SearchInput")?.Focus(); e.Handled = true; return; }
        // Typing in a text box (address, search, rename, dialogs) keeps its own keys.
        if (e.Source is TextBox || _inlineRenaming) return;
        if (e.Key == Key.F5) { Refresh(); e.Handled = true; return; }
        if (alt && e.Key == Key.Left) { GoBack(); e.Handled = true; return; }
        if (alt && e.Key == Key.Right) { GoForward(); e.Handled = true; return; }
        if ((alt && e.Key == Key.Up) || e.Key == Key.Back) { GoUp(); e.Handled = true; return; }
        if (IsSpecialPage) { HomeKey(e); return; }
        switch (e.Key)
        {
            case Key.Delete: _ = DeleteSelected(shift); break;
            case Key.C when ctrl: SetClip(false); break;
            case Key.X when ctrl: SetClip(true); break;
            case Key.V when ctrl: _ = Paste(); break;
            case Key.A when ctrl:
                _selIdx.Clear();
                for (int i = 0; i < _rows.Count; i++) if (!_rows[i].IsUp) _selIdx.Add(i);
                CommitSelection(); break;
            case Key.N when ctrl && shift: _ = CreateFolder(); break;
            case Key.F2: _ = RenameSelected(); break;
            case Key.Enter:
                if (_selected is { } sel) ActivateRow(sel, false);
                else if (_selIndex >= 0 && _selIndex < _rows.Count && _rows[_selIndex].IsUp) GoUp();
                break;
            case Key.Down: MoveFocusTo(_selIndex + (IsGridView ? GridColumns() : 1), mods); break;
            case Key.Up: MoveFocusTo(Math.Max(0, _selIndex - (IsGridView ? GridColumns() : 1)), mods); break;
            case Key.Right when IsGridView: MoveFocusTo(_selIndex + 1, mods); break;
            case Key.Left when IsGridView: MoveFocusTo(Math.Max(0, _selIndex - 1), mods); break;
            case Key.Home: MoveFocusTo(0, mods); break;
            case Key.End: MoveFocusTo(_rows.Count - 1, mods); break;
            case Key.PageDown: MoveFocusTo(_selIndex + 15, mods); break;
            case Key.PageUp: MoveFocusTo(Math.Max(0, _selIndex - 15), mods); break;
            default:
                var c = KeyCharForType(e);
                if (c == '\0') return;
                ListTypeahead(c);
                break;
        }
        e.Handled = true;
    }

    bool IsGridView => _view is ViewMode.Large or ViewMode.Medium or ViewMode.Small;

    /// <summary>Tiles in one line of the icon views, from the width of the list and of a tile.</summary>
    int GridColumns()
    {
        var first = _rows.FirstOrDefault(r => !r.IsUp).Panel;
        var scroll = this.FindControl<ScrollViewer>("ListScroll");
        if (first == null || scroll == null || first.Bounds.Width <= 0) return 1;
        return Math.Max(1, (int)((scroll.Bounds.Width - 20) / (first.Bounds.Width + first.Margin.Left + first.Margin.Right)));
    }

    /// <summary>Type-ahead on the list: the next name that starts with what was typed.</summary>
    void ListTypeahead(char c)
    {
        var now = DateTime.Now;
        if ((now - _typeAheadAt).TotalMilliseconds > 900) _typeAhead = "";
        _typeAheadAt = now;
        _typeAhead += c;
        string pat = _typeAhead;
        int start = 0;
        // The same letter again moves on to the next name with that letter.
        if (_typeAhead.Length > 1 && _typeAhead.All(x => x == _typeAhead[0])) { pat = _typeAhead[..1]; start = _selIndex + 1; }
        for (int k = 0; k < _rows.Count; k++)
        {
            int i = (start + k) % _rows.Count;
            if (!_rows[i].IsUp && _rows[i].Entry.Name.StartsWith(pat, StringComparison.OrdinalIgnoreCase)) { MoveFocusTo(i, KeyModifiers.None); return; }
        }
    }

    /// <summary>Arrows, Enter and type-ahead on the Quick Access and This PC pages.</summary>
    void HomeKey(KeyEventArgs e)
    {
        if (_homeNav.Count == 0) return;
        switch (e.Key)
        {
            case Key.Right: case Key.Down: SelectHome(Math.Min(_homeNav.Count - 1, _homeSel + 1)); break;
            case Key.Left: case Key.Up: SelectHome(Math.Max(0, _homeSel - 1)); break;
            case Key.Enter: if (_homeSel >= 0 && _homeAct.TryGetValue(_homeNav[_homeSel], out var act)) act(); break;
            default:
                var c = KeyCharForType(e);
                if (c == '\0') return;
                HomeTypeahead(c);
                break;
        }
        e.Handled = true;
    }

    // ---------------- Menus ----------------

    /// <summary>The paths a menu acts on: the selection when the clicked item is part of it, else the item.</summary>
    List<string> MenuTargets(string path)
    {
        var sel = SelectedEntries().Select(x => x.FullPath).ToList();
        return sel.Contains(path) ? sel : new List<string> { path };
    }

    /// <summary>The item menu of a file or folder, in the list, on the home pages, in search and clipboard hits.</summary>
    internal MenuFlyout BuildItemMenu(string path, bool isDir = false, bool fromHome = false)
    {
        // A card on the home pages is a folder or a drive.
        isDir |= fromHome;
        var m = new AccessKeyMenuFlyout();
        _rowMenu = m;
        bool cloud = MountRegistry.IsCloud(path);
        m.Items.Add(Bold(Mi("打开(_O)", () => { if (isDir) Navigate(path); else OpenFile(path); }, 0xE8E5)));
        if (isDir)
        {
            _newTabItem = Mi("在新标签打开(_T)", () => NewTab(path), 0xE710);
            _newWinItem = Mi("在新窗口打开(_W)", () => OpenNewWindow(path), 0xE78B);
            m.Items.Add(_newTabItem);
            m.Items.Add(_newWinItem);
            if (!cloud) m.Items.Add(Mi("在终端打开(_E)", () => Shell.OpenTerminal(path), 0xE756));
            _searchHereItem = Mi("在此搜索(_S)", () => OpenSearchIn(path), 0xE721);
            m.Items.Add(_searchHereItem);
            if (!cloud)
            {
                _pinItem = Mi(IsPinned(path) ? "从快速访问取消固定(_Q)" : "固定到快速访问(_Q)", () => ToggleFavoritePath(path), 0xE718);
                m.Items.Add(_pinItem);
            }
        }
        else if (!cloud)
        {
            _openWithItem = BuildOpenWithItem(path);
            m.Items.Add(_openWithItem);
            var ext = Path.GetExtension(path).TrimStart('.');
            _runTermItem = Mi("用终端运行(_R)", () => Shell.RunInTerminal(path), 0xE756);
            _runTermItem.IsVisible = ScriptExts.Contains(ext) || Shell.IsUnixExecutable(path);
            m.Items.Add(_runTermItem);
            var parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parent) && !SameLocation(parent, _current))
                m.Items.Add(Mi("打开所在目录(_I)", () => OpenLocationInNewTab(parent, path), 0xEC50));
        }
        m.Items.Add(new Separator());
        m.Items.Add(Mi("剪切(_X)", () => SetClip(true, MenuTargets(path)), 0xE8C6));
        m.Items.Add(Mi("复制(_C)", () => SetClip(false, MenuTargets(path)), 0xE8C8));
        if (isDir && _clipPaths.Count > 0)
            m.Items.Add(Mi("粘贴到此文件夹(_P)", () => _ = DoTransfer(_clipPaths.ToList(), path, _clipCut), 0xE77F));
        if (!cloud && !isDir && IsArchiveAny(path))
            AddArchiveItems(m, path);
        if (!cloud) m.Items.Add(Mi("添加到压缩文件(_Z)…", () => _ = CreateArchiveFrom(MenuTargets(path)), 0xF012));
        m.Items.Add(Mi("复制完整路径(_F)", () => _ = CopyTextAsync(path), 0xE71B));
        m.Items.Add(new Separator());
        _renameItem = Mi("重命名(_M)", () => _ = RenameItem(path), 0xE8AC);
        _delItem = Mi("删除(_D)", () => _ = DeleteSelected(false, MenuTargets(path)), 0xE74D);
        m.Items.Add(_renameItem);
        m.Items.Add(_delItem);
        if (!cloud)
        {
            m.Items.Add(new Separator());
            m.Items.Add(Mi("创建桌面快捷方式(_K)", () => SetStatus(Shell.CreateDesktopShortcut(path) ? "已创建桌面快捷方式" : "创建桌面快捷方式失败"), 0xE718));
            m.Items.Add(Mi("属性(_R)", () => ShowProperties(MenuTargets(path)), 0xE946));
        }
        return m;
    }

    static MenuItem Bold(MenuItem mi) { mi.FontWeight = FontWeight.Bold; return mi; }

    /// <summary>Open with: the registered programs, the common editors, and choosing another program.</summary>
    MenuItem BuildOpenWithItem(string path)
    {
        var top = new MenuItem { Header = "打开方式(_H)", Icon = MenuIcon(0xE7AC) };
        top.Items.Add(new MenuItem { Header = "(加载中…)", IsEnabled = false });
        bool filled = false;
        top.SubmenuOpened += (_, _) =>
        {
            if (filled) return; filled = true;
            top.Items.Clear();
            var ext = Path.GetExtension(path);
            if (!_assocCache.TryGetValue(ext, out var apps))
            {
                try { apps = OpenWithPolicy.Merge(path, FileAssociations.Current.GetOpenWith(path), FileAssociations.Current.GetCommonApps()); }
                catch { apps = Array.Empty<AppAssoc>(); }
                _assocCache[ext] = apps;
            }
            if (apps.Count == 0) top.Items.Add(new MenuItem { Header = "(无可用程序)", IsEnabled = false });
            foreach (var a in apps.Take(OpenWithPolicy.MaxMenuCandidates))
            {
                var app = a;
                var mi = new MenuItem { Header = a.DisplayName };
                mi.Click += (_, _) => { try { if (!FileAssociations.Current.Launch(app, path)) SetStatus("无法启动 " + app.DisplayName); } catch (Exception ex) { SetStatus("打开失败：" + ex.Message); } };
                top.Items.Add(mi);
            }
            top.Items.Add(new Separator());
            top.Items.Add(Mi("选择其他程序…", () => _ = ChooseProgramFor(path), 0xE8E5));
        };
        return top;
    }

    async Task ChooseProgramFor(string path)
    {
        var pick = await FileChooserWindow.OpenFileAsync(this, "选择用来打开的程序", exts: OperatingSystem.IsWindows() ? new[] { ".exe", ".bat", ".cmd", ".com" } : null);
        if (!string.IsNullOrEmpty(pick)) Shell.OpenWith(pick, path);
    }

    async Task CopyTextAsync(string text)
    {
        try { if (Clipboard is { } cb) { await cb.SetTextAsync(text); SetStatus("已复制：" + text); } }
        catch (Exception ex) { SetStatus("复制失败：" + ex.Message); }
    }

    /// <summary>Renames a listed item inline, or an item elsewhere through the prompt.</summary>
    async Task RenameItem(string path)
    {
        int ri = _rows.FindIndex(r => !r.IsUp && r.Entry.FullPath == path);
        if (ri >= 0) { SelectOnly(ri); await RenameSelected(); return; }
        var name = Path.GetFileName(path.TrimEnd('/', '\\'));
        var nn = await PromptText("重命名", name);
        if (string.IsNullOrWhiteSpace(nn) || nn.Trim() == name) return;
        try { await VfsOps.RenameAsync(path, nn.Trim()); Refresh(); SetStatus("已重命名为 " + nn.Trim()); }
        catch (Exception ex) { SetStatus("重命名失败：" + ex.Message); }
    }

    void ShowProperties(List<string> paths)
    {
        if (paths.Count == 0) return;
        // Windows shows its own properties sheet for a single item.
        if (OperatingSystem.IsWindows() && paths.Count == 1)
        {
            var info = new SHELLEXECUTEINFO { cbSize = Marshal.SizeOf<SHELLEXECUTEINFO>(), lpVerb = "properties", lpFile = paths[0], nShow = 5, fMask = 0x0000000C /* SEE_MASK_INVOKEIDLIST */, hwnd = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero };
            if (ShellExecuteEx(ref info)) return;
        }
        new PropertiesWindow(paths, this).Show();
    }

    /// <summary>The blank-area menu of the list: new, paste, sort, view, refresh, terminal here.</summary>
    MenuFlyout BuildBlankMenu()
    {
        var m = new AccessKeyMenuFlyout();
        _bgFlyout = m;
        if (_current == Cloud) m.Items.Add(Mi("添加网盘(_A)", () => _ = AddCloudAccount(), 0xE710));
        bool writable = InRealDir || (MountRegistry.IsCloud(_current) && _current != Cloud) || TryParseArchivePath(_current, out _, out _);
        var nw = new MenuItem { Header = "新建(_W)", Icon = MenuIcon(0xE710), IsEnabled = writable };
        nw.Items.Add(Mi("文件夹(_F)", () => _ = CreateFolder(), 0xE8B7));
        nw.Items.Add(Mi("文本文档(_T)", () => _ = CreateFile("新建文本文档.txt"), 0xE7C3));
        m.Items.Add(nw);
        var paste = Mi("粘贴(_P)", () => _ = Paste(), 0xE77F);
        paste.IsEnabled = writable;
        // Shift+right-click highlights Paste, as the shell does for its extended menu.
        if (_ctxShift) paste.FontWeight = FontWeight.Bold;
        m.Items.Add(paste);
        m.Items.Add(new Separator());
        var sort = new MenuItem { Header = "排序方式(_O)", Icon = MenuIcon(0xE8CB) };
        var sortMenu = new MenuFlyout();
        BuildSortMenuItems(sortMenu);
        foreach (var it in sortMenu.Items.ToList()) { sortMenu.Items.Remove(it); sort.Items.Add(it); }
        m.Items.Add(sort);
        var view = new MenuItem { Header = "查看(_V)", Icon = MenuIcon(0xE8A9) };
        AddViewItems(view.Items);
        m.Items.Add(view);
        m.Items.Add(Mi("刷新(_R)", Refresh, 0xE72C));
        if (InRealDir || !_current.StartsWith("::")) m.Items.Add(new Separator());
        if (InRealDir)
        {
            m.Items.Add(Mi("在终端打开(_E)", OpenTerminalHere, 0xE756));
            m.Items.Add(Mi("在系统文件管理器中打开(_X)", OpenInExplorer, 0xEC50));
        }
        if (!_current.StartsWith("::")) m.Items.Add(Mi("复制当前路径(_F)", () => _ = CopyTextAsync(_current), 0xE71B));
        if (InRealDir) m.Items.Add(Mi("属性(_A)", () => ShowProperties(new List<string> { _current }), 0xE946));
        return m;
    }

    /// <summary>The menu of a sidebar folder or a favourite.</summary>
    FlyoutBase PathMenu(string path, bool pinned)
    {
        var m = new AccessKeyMenuFlyout();
        m.Items.Add(Bold(Mi("打开(_O)", () => Navigate(path), 0xE8E5)));
        m.Items.Add(Mi("在新标签打开(_T)", () => NewTab(path), 0xE710));
        m.Items.Add(Mi("在新窗口打开(_W)", () => OpenNewWindow(path), 0xE78B));
        m.Items.Add(Mi("在终端打开(_E)", () => Shell.OpenTerminal(path), 0xE756));
        m.Items.Add(new Separator());
        m.Items.Add(Mi(pinned || IsPinned(path) ? "从快速访问取消固定(_Q)" : "固定到快速访问(_Q)", () => ToggleFavoritePath(path), 0xE718));
        m.Items.Add(Mi("复制完整路径(_F)", () => _ = CopyTextAsync(path), 0xE71B));
        m.Items.Add(Mi("属性(_R)", () => ShowProperties(new List<string> { path }), 0xE946));
        return m;
    }

    /// <summary>The menu of a drive card: open, then what the system offers for the drive.</summary>
    FlyoutBase DriveMenu(DriveInfo d)
    {
        var root = d.RootDirectory.FullName;
        var m = new AccessKeyMenuFlyout();
        m.Items.Add(Bold(Mi("打开(_O)", () => Navigate(root), 0xE8E5)));
        m.Items.Add(Mi("在新标签打开(_T)", () => NewTab(root), 0xE710));
        m.Items.Add(Mi("在终端打开(_E)", () => Shell.OpenTerminal(root), 0xE756));
        m.Items.Add(new Separator());
        m.Items.Add(Mi("复制完整路径(_F)", () => _ = CopyTextAsync(root), 0xE71B));
        m.Items.Add(Mi("属性(_R)", () => ShowProperties(new List<string> { root }), 0xE946));
        return m;
    }

    // ---------------- Opening ----------------

    /// <summary>
    /// Opens what the user activated: folders and zips are browsed, executables and scripts ask
    /// what to do, images go to the viewer, cloud files are downloaded first, the rest goes to the
    /// system's default program.
    /// </summary>
    void OpenFile(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        if (MountRegistry.IsCloud(path)) { _ = OpenCloudFile(path); return; }
        if (IsMacAppBundle(path)) { Shell.Open(path); return; }
        if (Directory.Exists(path)) { Navigate(path); return; }
        if (TryParseArchivePath(path, out _, out var inner) && inner.Length > 0 && !File.Exists(path)) { SetStatus("请先解压再打开压缩包内的文件"); return; }
        if (!File.Exists(path)) { SetStatus("文件不存在：" + path); return; }
        RecordAccess(path, false);
        if (IsArchiveZip(path)) { Navigate(path); return; }
        if (ShortcutInfo.TryResolveDirectoryTarget(path, out var target)) { Navigate(target); return; }
        var ext = Path.GetExtension(path).TrimStart('.');
        if (!OperatingSystem.IsWindows() && ScriptExts.Contains(ext))
        {
            if (_settings.ScriptAction == "terminal") OpenScript(path, ScriptChoice.Terminal);
            else if (_settings.ScriptAction == "edit") OpenScript(path, ScriptChoice.Edit);
            else _ = HandleScriptPrompt(path);
            return;
        }
        if (!OperatingSystem.IsWindows() && HasExecBit(path)) { _ = RunExecutable(path); return; }
        if (ImageExts.Contains(Path.GetExtension(path))) { ImageViewerWindow.Open(path, Path.GetDirectoryName(path)); return; }
        Shell.Open(path, onNoOpener: () => Avalonia.Threading.Dispatcher.UIThread.Post(() => NoOpenerPrompt(path)));
    }

    async Task RunExecutable(string path)
    {
        var choice = _settings.ExecAction == "run" ? ExecChoice.Run : ExecChoice.Cancel;
        if (choice != ExecChoice.Run)
        {
            (choice, var remember) = await PromptRunExecutable(path);
            if (remember && choice == ExecChoice.Run) { _settings.ExecAction = "run"; PersistSettings(); }
        }
        try
        {
            switch (choice)
            {
                case ExecChoice.Run: Shell.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) ?? "" }); break;
                case ExecChoice.RunInTerminal: Shell.RunInTerminal(path); break;
                case ExecChoice.OpenAsText: Shell.Open(path, useEditor: true, onNoOpener: () => Avalonia.Threading.Dispatcher.UIThread.Post(() => NoOpenerPrompt(path))); break;
            }
        }
        catch (Exception ex) { SetStatus("运行失败：" + ex.Message); }
    }

    /// <summary>Nothing opens the file: offer a text editor or choosing a program.</summary>
    async void NoOpenerPrompt(string path)
    {
        var text = new TextBlock { Text = $"没有找到可以打开“{Path.GetFileName(path)}”的程序。", FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = _text, Margin = new Thickness(0, 0, 0, 16) };
        var pick = MakeDialogButton("选择程序…", true);
        var edit = MakeDialogButton("用文本编辑器打开", false);
        var cancel = MakeDialogButton("取消", false);
        cancel.IsCancel = true;
        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        btns.Children.Add(cancel); btns.Children.Add(edit); btns.Children.Add(pick);
        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(text); body.Children.Add(btns);
        var dlg = NewDialog("打开方式", body, 440, 160);
        int choice = 0;
        pick.Click += (_, _) => { choice = 1; dlg.Close(); };
        edit.Click += (_, _) => { choice = 2; dlg.Close(); };
        cancel.Click += (_, _) => dlg.Close();
        await dlg.ShowDialog(this);
        if (choice == 1) await ChooseProgramFor(path);
        else if (choice == 2) Shell.Open(path, useEditor: true, onNoOpener: () => Avalonia.Threading.Dispatcher.UIThread.Post(() => SetStatus("没有可用的文本编辑器")));
    }

    /// <summary>Downloads a cloud file to the cache, opens it, and watches it for edits to write back.</summary>
    async Task OpenCloudFile(string vpath)
    {
        if (!MountRegistry.ParseCloud(vpath, out var accId, out var sub)) return;
        var (provider, path) = MountRegistry.Resolve(vpath);
        if (provider == null) { SetStatus("此网盘未配置或协议尚未实现"); return; }
        _openDownloadDepth++;
        try
        {
            var stat = await provider.StatAsync(path, CancellationToken.None);
            if (stat == null) { SetStatus("文件不存在：" + vpath); return; }
            if (stat.IsDir) { Navigate(vpath); return; }
            var local = CloudCache.TryGetValid(accId, sub, stat);
            if (local == null)
            {
                SetStatus("正在下载 " + Path.GetFileName(sub) + "…");
                local = CloudCache.FileCachePath(accId, sub);
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                await using (var src = await provider.OpenReadAsync(path, CancellationToken.None))
                await using (var dst = File.Create(local))
                    await src.CopyToAsync(dst);
                File.SetLastWriteTimeUtc(local, DateTime.UtcNow);
                CloudCache.Commit(accId, sub, stat, long.MaxValue);
            }
            SetStatus("已打开 " + Path.GetFileName(sub));
            WatchForWriteBack(local, vpath);
            if (ImageExts.Contains(Path.GetExtension(local))) ImageViewerWindow.Open(local, Path.GetDirectoryName(local));
            else Shell.Open(local, onNoOpener: () => Avalonia.Threading.Dispatcher.UIThread.Post(() => NoOpenerPrompt(local)));
        }
        catch (Exception ex) { SetStatus("打开失败：" + ex.Message); }
        finally { _openDownloadDepth--; }
    }

    // ---------------- Transfers ----------------

    // While a conflict prompt is open, a progress window waits to come up (it would cover the prompt).
    bool _askingConflict;

    /// <summary>A conflict met by VfsOps: the same folder keeps both, anything else asks.</summary>
    public async Task<TransferConflictChoice> ResolveConflictAsync(TransferConflict c)
    {
        if (c.SamePath) return new TransferConflictChoice(TransferConflictAction.KeepBoth);
        var choice = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            _askingConflict = true;
            try { return await AskConflict("复制", Path.GetFileName(c.Destination.TrimEnd('/', '\\')), c.DestinationIsDirectory); }
            finally { _askingConflict = false; }
        });
        return choice switch
        {
            ConflictChoice.Overwrite => new(TransferConflictAction.Overwrite),
            ConflictChoice.OverwriteAll => new(TransferConflictAction.Overwrite, true),
            ConflictChoice.Skip => new(TransferConflictAction.Skip),
            ConflictChoice.SkipAll => new(TransferConflictAction.Skip, true),
            _ => new(TransferConflictAction.Cancel),
        };
    }

    /// <summary>Copies or moves into a folder: the system's own transfer where there is one, else VfsOps.</summary>
    async Task DoTransfer(List<string> srcs, string? targetDir, bool move)
    {
        if (string.IsNullOrEmpty(targetDir) || srcs.Count == 0) return;
        // Entries inside an archive are not copied out, as they are not opened: extract first.
        if (srcs.Any(s => TryParseArchivePath(s, out _, out var inner) && inner.Length > 0 && !File.Exists(s))) { SetStatus("请先解压再复制压缩包内的文件"); return; }
        bool cloud = MountRegistry.IsCloud(targetDir) || srcs.Any(MountRegistry.IsCloud);
        if (!cloud)
        {
            var blocked = FindBlockedTransferTargets(srcs, targetDir);
            if (blocked.Count > 0 && !await Confirm(move ? "移动" : "复制", "以下目标可能无法写入：\n" + string.Join("\n", blocked.Take(8)) + "\n\n仍要继续吗？")) return;
            _pendingSelectPaths = srcs.Select(s => Path.Combine(targetDir, Path.GetFileName(s.TrimEnd('\\', '/')))).ToList();
            if (await SystemTransfer(srcs, targetDir, move)) { Refresh(); SetStatus($"已{(move ? "移动" : "复制")} {srcs.Count} 项"); return; }
        }
        await CopyMoveWithProgress(srcs, targetDir, move);
    }

    /// <summary>The system's transfer with its own progress and undo: SHFileOperation on Windows, Finder on macOS.</summary>
    async Task<bool> SystemTransfer(List<string> srcs, string dest, bool move)
    {
        if (OperatingSystem.IsWindows())
        {
            var op = new SHFILEOPSTRUCT
            {
                hwnd = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero,
                wFunc = move ? FO_MOVE : FO_COPY,
                // Double-NUL-terminated lists, as the API requires.
                pFrom = string.Join("\0", srcs) + "\0\0",
                pTo = dest + "\0\0",
                fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOERRORUI),
            };
            int rc = await Task.Run(() => SHFileOperation(ref op));
            if (rc != 0 && !op.fAnyOperationsAborted) { SetStatus(ShellErrText(rc)); return true; }
            return true;
        }
        if (OperatingSystem.IsMacOS())
        {
            try { return await LauncherAvalonia.Platform.Mac.MacFileOps.CopyMoveAsync(srcs, dest, move); }
            catch { return false; }
        }
        return false;
    }

    /// <summary>Copies or moves through VfsOps with a progress dialog that can cancel.</summary>
    async Task<int> CopyMoveWithProgress(List<string> srcs, string dest, bool move)
    {
        var dlg = new LoadingDialog(move ? "正在移动" : "正在复制", null, progress: true);
        dlg.SetText($"{(move ? "移动" : "复制")} {srcs.Count} 项到 {TabLabel(dest)}");
        dlg.SetProgress("", -1);   // no byte count yet: the bar runs without a percentage
        var cts = new CancellationTokenSource();
        dlg.Cancelled += () => cts.Cancel();
        bool finished = false;
        // Shown only when the transfer takes a moment, so quick ones don't flash a window.
        void ShowLater() => Avalonia.Threading.DispatcherTimer.RunOnce(() =>
        {
            if (finished) return;
            if (_askingConflict) ShowLater(); else try { dlg.Show(this); } catch { }
        }, TimeSpan.FromMilliseconds(400));
        ShowLater();
        var prog = new Progress<TransferProg>(p => dlg.SetProgress(p.Total > 0 ? $"{FmtSize(p.Done)} / {FmtSize(p.Total)}" : FmtSize(p.Done), p.Total > 0 ? (double)p.Done / p.Total : -1));
        var syncJob = MountRegistry.ParseCloud(dest, out var accId, out var sub) ? CloudSyncManager.Begin(accId, CloudManager.Find(accId)?.DisplayName ?? accId, sub, string.Join(", ", srcs.Select(s => Path.GetFileName(s.TrimEnd('/', '\\')))), SyncDirection.Upload, SyncKind.Transfer, -1) : null;
        try
        {
            var r = await VfsOps.TransferAsync(srcs, dest, move, ResolveConflictAsync, prog, cts.Token);
            if (syncJob != null) CloudSyncManager.Complete(syncJob);
            if (MountRegistry.IsCloud(dest)) InvalidateCloudListing(dest);
            foreach (var s in srcs.Where(MountRegistry.IsCloud)) InvalidateCloudListing(s);
            _pendingSelectPaths = r.DestinationPaths.ToList();
            Refresh();
            SetStatus(r.Cancelled ? $"已取消（完成 {r.CopiedCount} 项）" : $"已{(move ? "移动" : "复制")} {r.CopiedCount} 项" + (r.SkippedCount > 0 ? $"，跳过 {r.SkippedCount} 项" : ""));
            return r.CopiedCount;
        }
        catch (OperationCanceledException) { if (syncJob != null) CloudSyncManager.Fail(syncJob, "已取消"); Refresh(); SetStatus("已取消"); return 0; }
        catch (Exception ex)
        {
            if (syncJob != null) CloudSyncManager.Fail(syncJob, ex.Message);
            // The progress window goes before the error box, which it would otherwise cover.
            finished = true; dlg.Complete();
            Refresh();
            SetStatus((move ? "移动失败：" : "复制失败：") + ex.Message);
            await ShowInfo(move ? "移动失败" : "复制失败", ex is VfsException ? ex.Message : DescribeFileWriteFailure(dest, ex));
            return 0;
        }
        finally { finished = true; dlg.Complete(); }
    }

    /// <summary>Cloud items dragged out of the window: downloaded into the drop folder.</summary>
    Task DownloadOutTo(List<string> srcs, string? targetDir) =>
        string.IsNullOrEmpty(targetDir) ? Task.CompletedTask : CopyMoveWithProgress(srcs, targetDir, false);

    /// <summary>Drops the cached listings of the account that a cloud path belongs to.</summary>
    void InvalidateCloudListing(string vpath)
    {
        if (MountRegistry.ParseCloud(vpath, out var accId, out _)) CloudCache.InvalidateListing(accId);
    }

    /// <summary>
    /// After a drop into another program's window, brings that window forward (KDE leaves the
    /// drop target behind the drag source otherwise).
    /// </summary>
    async Task KdeActivateDropTarget(LauncherAvalonia.Platform.Linux.X11DragSource src, ulong target)
    {
        await Task.Delay(150);
        try { ForegroundHelper.Bring((IntPtr)(long)target); } catch { }
    }

    // ---------------- Archives and search ----------------

    /// <summary>解压到 and 测试压缩包 for an archive item.</summary>
    void AddArchiveItems(MenuFlyout m, string path)
    {
        m.Items.Add(Mi("解压到(_E)…", () => _ = ExtractArchive(path), 0xE8B7));
        m.Items.Add(Mi("测试压缩包(_Y)", () => _ = TestArchive(path), 0xE73E));
    }

    async Task ExtractArchive(string archive)
    {
        var name = Path.GetFileName(archive);
        foreach (var suffix in new[] { ".tar.gz", ".tar.bz2", ".tar.xz" })
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { name = name[..^suffix.Length]; break; }
        if (name == Path.GetFileName(archive)) name = Path.GetFileNameWithoutExtension(archive);
        var dest = await PromptText("解压到", Path.Combine(Path.GetDirectoryName(archive) ?? _current, name));
        if (string.IsNullOrWhiteSpace(dest)) return;
        var dlg = new LoadingDialog("正在解压", null, progress: true);
        var cts = new CancellationTokenSource();
        dlg.Cancelled += () => cts.Cancel();
        dlg.Show(this);
        try
        {
            await ArchiveExtraction.ExtractAsync(archive, dest.Trim(), new Progress<ArchiveExtraction.Progress>(p =>
            {
                dlg.SetText(p.CurrentEntry);
                dlg.SetProgress(p.ArchiveName, p.Indeterminate ? -1 : p.Fraction);
            }), cts.Token);
            dlg.Complete();
            _pendingSelectPath = dest.Trim();
            Refresh();
            SetStatus("已解压到 " + dest.Trim());
        }
        catch (OperationCanceledException) { dlg.Complete(); Refresh(); SetStatus("已取消解压"); }
        catch (Exception ex) { dlg.Complete(); Refresh(); SetStatus("解压失败：" + ex.Message); await ShowInfo("解压失败", ex.Message); }
    }

    async Task TestArchive(string archive)
    {
        SetStatus("正在测试 " + Path.GetFileName(archive) + "…");
        try
        {
            await Task.Run(() => ArchiveExtraction.Test(archive));
            await ShowInfo("测试压缩包", Path.GetFileName(archive) + " 测试通过，没有发现错误。");
        }
        catch (Exception ex) { await ShowInfo("测试压缩包", Path.GetFileName(archive) + " 有错误：" + ex.Message); }
        SetStatus("");
    }

    /// <summary>添加到压缩文件: the archive dialog, then the archive written with progress.</summary>
    async Task CreateArchiveFrom(List<string> sources)
    {
        if (sources.Count == 0) return;
        var first = sources[0].TrimEnd('/', '\\');
        var baseName = sources.Count == 1 ? Path.GetFileNameWithoutExtension(first) : Path.GetFileName(Path.GetDirectoryName(first) ?? "archive");
        var dlg = new ArchiveCreateDialog(Path.Combine(Path.GetDirectoryName(first) ?? _current, baseName), ArchiveFormat.Zip, ArchiveCompressionLevel.Normal);
        await dlg.ShowDialog(this);
        if (dlg.Result is not { } opt) return;
        var busy = new LoadingDialog("正在压缩", null, progress: true);
        var cts = new CancellationTokenSource();
        busy.Cancelled += () => cts.Cancel();
        busy.Show(this);
        try
        {
            var r = await ArchiveCreation.CreateAsync(sources, opt, new Progress<ArchiveCreationProgress>(p =>
            {
                busy.SetText(p.CurrentItem);
                busy.SetProgress($"{p.CompletedEntries}/{p.TotalEntries}", p.Fraction);
            }), cts.Token);
            busy.Complete();
            _pendingSelectPath = r.DestinationPath;
            Refresh();
            SetStatus($"已创建 {Path.GetFileName(r.DestinationPath)}（{r.EntryCount} 项）");
        }
        catch (OperationCanceledException) { busy.Complete(); SetStatus("已取消压缩"); }
        catch (Exception ex) { busy.Complete(); SetStatus("压缩失败：" + ex.Message); await ShowInfo("压缩失败", ex.Message); }
    }

    SearchWindow? _searchWin;

    /// <summary>文件搜索 in a folder, or in the cloud account that a cloud path belongs to.</summary>
    void OpenSearchIn(string dir)
    {
        // The search window really closes, so a closed one is replaced by a new one.
        if (_searchWin == null) { _searchWin = new SearchWindow(this); _searchWin.Closed += (_, _) => _searchWin = null; }
        if (MountRegistry.ParseCloud(dir, out var accId, out _)) _searchWin.SelectCloudSource(accId, dir);
        else _searchWin.SetSearchDir(Directory.Exists(dir) ? dir : InitialPath());
        _searchWin.Reveal();
    }
}
