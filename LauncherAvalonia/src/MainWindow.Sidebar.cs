/*
 * Builds the main window's sidebar: navigation rows for pinned folders, quick-access folders and
 * "::" tool entries, plus expandable folder trees for local disks and cloud mounts, and the
 * screenshot tool launched from it. NavNode and both tree builders register each row in
 * _sidebarNodes together with its path, which lets SyncSidebarSelection later give the row
 * matching _current the "sel" class. Tree nodes load their children lazily on first expansion:
 * local ones from the file system, cloud ones from the provider that MountRegistry resolves.
 * OpenTool routes a tool id to a cached window field, and OpenScreenshot wires the overlay's
 * callbacks to clipboard, file, AI and knowledge-store handlers.
 */
using System.IO;
using Svg.Skia;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using LauncherAvalonia.Tools;
using LauncherAvalonia.Knowledge;
using LauncherAvalonia.Platform;
using LauncherAvalonia.Platform.Linux;
using LauncherAvalonia.Platform.Mac;
using LauncherAvalonia.Platform.Windows;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia;

public partial class MainWindow : Window, LauncherAvalonia.Vfs.INativeFileOps
{
    // —— 侧边栏：树形导航（图标 + 有文字 + 统一配色，全部主题变量）——

    /// <summary>C# 对应 desktop <c>navNode()</c>（固定项带“取消固定”小图钉）。</summary>
    private Border NavNode(string label, string target, string glyph, IBrush color,
        double indent, double glyphSize = 18, bool enabled = true, bool pinned = false)
    {
        // The icon is chosen in a fixed order. An existing local directory gets the folder icon, a
        // "::" target gets the glyph looked up by label, and anything else shows the given glyph
        // text in the icon font. Disabled rows draw the icon and the name in _text3.
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        // Directory.Exists runs only after the "::" test has failed, so tool ids never touch the
        // disk.
        if (enabled && !string.IsNullOrEmpty(target) && !target.StartsWith("::") && Directory.Exists(target))
            nameRow.Children.Add(SidebarFolderIcon(glyphSize, color));
        else if (target.StartsWith("::"))
            nameRow.Children.Add(GlyphIcon.Make(ToolGlyph(label), glyphSize - 2, enabled ? color : _text3));
        else
            nameRow.Children.Add(new TextBlock
            {
                FontFamily = _ico,
                FontSize = glyphSize,
                Foreground = enabled ? color : _text3,
                Text = glyph,
                VerticalAlignment = VerticalAlignment.Center
            });
        var nameTb = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        nameTb.Classes.Add("tname");
        if (!enabled) nameTb.Foreground = _text3;
        nameRow.Children.Add(nameTb);

        Control rowContent;
        // The unpin pin appears only on pinned rows that point at a path rather than a tool. The
        // "*,Auto" columns give the name the remaining width, so a long name is trimmed with an
        // ellipsis before it reaches the pin.
        if (pinned && !string.IsNullOrEmpty(target) && !target.StartsWith("::"))
        {
            // The indent goes on the grid here and on nameRow in the other branch, so it is
            // applied exactly once either way.
            var rowGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(indent, 0, 0, 0) };
            Grid.SetColumn(nameRow, 0);
            rowGrid.Children.Add(nameRow);
            var pin = new TextBlock
            {
                FontSize = 11, Text = "📌",
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
            };
            ToolTip.SetTip(pin, "取消固定");
            pin.PointerPressed += async (_, e) =>
            {
                // Marking the press handled keeps it from bubbling to the row's Border, whose own
                // handler would otherwise navigate to the target as well.
                e.Handled = true;
                // ToggleFavoritePath runs only when Confirm returns true; cancelling the dialog
                // leaves the favourites unchanged.
                if (await Confirm("取消固定", "将“" + FavLabel(target) + "”从快速访问移除？")) ToggleFavoritePath(target);
            };
            Grid.SetColumn(pin, 1);
            rowGrid.Children.Add(pin);
            rowContent = rowGrid;
        }
        else
        {
            nameRow.Margin = new Thickness(indent, 0, 0, 0);
            rowContent = nameRow;
        }

        var node = new Border { Child = rowContent, Height = TreeRowH };
        node.Classes.Add("tnode");
        if (!enabled) node.Classes.Add("disabled");
        // Disabled rows get no press handler, so they are drawn but do nothing when clicked.
        if (enabled) node.PointerPressed += (_, e) =>
        {
            // Only a left-button press acts here; a right click is left to the ContextFlyout.
            if (!e.GetCurrentPoint(node).Properties.IsLeftButtonPressed) return;
            // Tool ids go through OpenTool; real paths go through Navigate with record: true.
            if (target.StartsWith("::")) OpenTool(target);
            else Navigate(target, record: true);
        };
        // The path menu and the drop target both need an existing directory that is not the
        // Computer entry. The existence check runs once, when the row is built.
        if (enabled && target != Computer && !target.StartsWith("::") && Directory.Exists(target))
            node.ContextFlyout = PathMenu(target, pinned);
        // Disabled rows and tool rows stay out of _sidebarNodes, so SyncSidebarSelection never
        // highlights them.
        if (enabled && !target.StartsWith("::")) _sidebarNodes.Add((target, node));
        if (enabled && target != Computer && !target.StartsWith("::") && Directory.Exists(target))
            WireFolderDropTarget(node, target);
        return node;
    }

    /// <summary>工具名 → 图标字形码位。</summary>
    private static int ToolGlyph(string label) => label switch
    {
        "笔记" => 0xE8C6,
        "剪贴板历史" => 0xE8B1,
        "密码管理" => 0xE72E,
        "工具箱" => 0xE8A1,
        "硬件信息" => 0xE8AC,
        "文件搜索" => 0xE721,
        "截图" => 0xE8E5,
        "知识库" => 0xE8FD,
        "提醒" => 0xE774,
        "登录" => 0xE8B5,
        "AI 设置" => 0xE718,
        "运行" => 0xE72A,
        "窗口收纳" => 0xE8D6,
        "设置" => 0xE8A5,
        _ => 0xE8A5,
    };

    /// <summary>工具入口：打开对应窗口（对照 WinForms OpenTool）。</summary>
    private void OpenTool(string id)
    {
        // Each window tool keeps one instance in its field: ??= builds it on the first call, and
        // later calls Reveal the same window. Some entries also call Refresh so the list is
        // current. An unknown id reaches default and is only reported in the status bar.
        switch (id)
        {
            // The built-in pages share the "::" form of the tool ids; the sidebar opens them too.
            case Computer: case QaPath: case Cloud:
                // These built-in pages are opened with Navigate(id) and no record flag, unlike
                // path clicks in the sidebar.
                Navigate(id); break;
            case "::hw":
                _hwWin ??= new HardwareWindow();
                _hwWin.Reveal(); break;
            case "::box":
                _boxWin ??= new ToolboxWindow();
                _boxWin.Reveal(); break;
            case "::notes":
                _notesWin ??= new NotesWindow(); _notesWin.Reveal(); break;
            case "::search":
                // Search opens scoped to the current location, _current.
                OpenSearchIn(_current); break;
            case "::aiset":
                _settingsWin ??= new SettingsWindow(this);
                // "::aiset" shares _settingsWin with "::settings"; it reveals the same window but
                // selects tab index 3.
                _settingsWin.RevealTab(3); break;
            case "::shot":
                OpenScreenshot();
                break;
            case "::kb":
                _kbWin ??= new KnowledgeWindow();
                _kbWin.Reveal(); _kbWin.Refresh();
                break;
            case "::clip":
                _clipWin ??= new ClipboardWindow(this);
                _clipWin.Reveal(); _clipWin.Refresh();
                break;
            case "::password":
                _passwordWin ??= new PasswordManagerWindow(this);
                _passwordWin.Reveal(); break;
            case "::run":
                _runWin ??= new RunWindow(this);
                _runWin.Reveal(); break;
            case "::stashwin":
                _stashWin ??= new StashWindow(this);
                _stashWin.Reveal(); _stashWin.Refresh();
                break;
            case "::settings":
                _settingsWin ??= new SettingsWindow(this);
                _settingsWin.Reveal();
                break;
            case "::reminder":
                _reminderWin ??= new ReminderWindow();
                _reminderWin.Reveal();
                break;
            case "::login":
                // Both LoggedIn and LoggedOut clear the field, so after either event the next
                // "::login" constructs a new window. That also subscribes the handlers once per
                // instance.
                if (_loginWin == null)
                {
                    _loginWin = new LoginWindow();
                    _loginWin.LoggedIn += user =>
                    {
                        SetStatus("已登录云同步: " + user);
                        RefreshUserChip();
                        // The window is built for the state it opens in: the next open shows 退出登录.
                        _loginWin = null;
                        // 登录后把账号注册进云挂载。
                        EnsureBackendCloudAccount(user);
                    };
                    _loginWin.LoggedOut += () =>
                    {
                        SetStatus("已退出云同步登录");
                        RefreshUserChip();
                        _loginWin = null;
                        // 退出后移除由账号派生的云挂载账号。
                        RemoveBackendCloudAccount();
                    };
                }
                _loginWin.Reveal(); break;
            case "::space":
                {
                    // When _current is not an existing local directory, for example a cloud path
                    // or a "::" page, InitialPath() is used as the starting folder instead.
                    var spaceStart = Directory.Exists(_current) ? _current : InitialPath();
                    // An existing space window is retargeted with NavigateTo instead of being
                    // rebuilt.
                    if (_spaceWin == null) _spaceWin = new SpaceUsageWindow(this, spaceStart);
                    else _spaceWin.NavigateTo(spaceStart);
                    _spaceWin.Reveal();
                    break;
                }
            default:
                SetStatus("工具 " + id + " 暂未实现"); break;
        }
    }

    /// <summary>截图工具：打开全屏选区浮层，可复制到剪贴板、保存文件、识字、翻译或存入知识库。</summary>
    private void OpenScreenshot()
    {
        if (_shotOverlayOpen) return;   // 全局唯一截图浮层：再次触发直接忽略，绝不叠两层
        var win = new ScreenshotOverlay();
        // CaptureOk is read right after construction and before Show. On failure the method
        // reports the error and returns without showing the overlay or setting the open flag.
        if (!win.CaptureOk)
        {
            var msg = OperatingSystem.IsMacOS()
                ? "截图失败：请到 系统设置 → 隐私与安全性 → 屏幕录制 勾选 LightExplorer 后重试"
                : "截图失败：未找到可用抓屏工具，请安装 maim 或 scrot（X11）/ grim（Wayland）后重试";
            SetStatus(msg);
            // On macOS the same message is also sent as a system notification; any exception from
            // that call is swallowed.
            if (OperatingSystem.IsMacOS())
                try { MacNotify.Send("截图失败", msg); } catch { /* 通知失败也无妨，状态栏已有提示 */ }
            return;
        }
        // The platform handle is read once here and captured by the copy callback. It becomes
        // nint.Zero when no handle is available.
        var handle = TryGetPlatformHandle();
        nint hwnd = handle?.Handle ?? nint.Zero;
        win.OnCopy = bytes =>
        {
            bool ok;
            // The clipboard route differs by OS. Windows passes the window handle, macOS counts as
            // success without a result, and Linux reports whatever its helper returns.
            if (OperatingSystem.IsWindows()) ok = ScreenInterop.SetClipboardImage(bytes, hwnd);
            else if (OperatingSystem.IsMacOS()) { ClipboardMonitor.Current.SetImage(bytes); ok = true; }
            else ok = ScreenshotOverlay.LinuxCopyImageToClipboard(bytes);
            SetStatus(ok ? "已复制截图到剪贴板" : "复制截图失败（Linux 需安装 xclip/wl-copy）");
        };
        // The returned task is discarded; SaveScreenshotAsync catches its own exceptions and
        // reports them in the status bar.
        win.OnSave = bytes => _ = SaveScreenshotAsync(bytes);
        // OCR and translation are handed to the result window as delegates rather than awaited
        // here.
        win.OnOcr = bytes => new TextResultWindow("OCR 识别", () => OcrAsync(bytes)).Show();
        win.OnTranslate = bytes => new TextResultWindow("翻译", () => TranslateAsync(bytes)).Show();
        win.OnSaveToKb = bytes => SaveShotToKb(bytes);
        // The flag is set only after a successful capture and once the callbacks are wired. The
        // Closed handler clears it, so a failed capture never blocks the next attempt.
        _shotOverlayOpen = true;
        win.Closed += (_, _) => _shotOverlayOpen = false;
        win.Show();
    }

    /// <summary>截图入库（对标 desktop 截图存入知识库）：PNG 存 KnowledgeStore.BlobsDir，条目 Body/BodyFormat="image-ref"。</summary>
    private void SaveShotToKb(byte[] png)
    {
        try
        {
            // The blob is named after the uppercase hex SHA-256 of the PNG bytes, so identical
            // screenshots share one file and the write is skipped when it already exists. Each
            // call still saves a new knowledge item.
            var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(png));
            var blob = Path.Combine(KnowledgeStore.BlobsDir, sha + ".png");
            if (!File.Exists(blob)) File.WriteAllBytes(blob, png);

            // Body holds only the blob file name, with BodyFormat "image-ref". The title carries a
            // local month-day hour:minute stamp.
            KnowledgeStore.Save(new KnowledgeItem
            {
                Kind = "capture",
                Title = $"📷 截图 {DateTime.Now:MM-dd HH:mm}",
                Body = sha + ".png",
                BodyFormat = "image-ref",
                Source = "screenshot",
                Pinned = true
            });

            SetStatus("已存入知识库");
            // The knowledge window is refreshed only if it has been opened before; otherwise the
            // field is null.
            _kbWin?.Refresh();
        }
        catch (Exception ex)
        {
            // A failure in hashing, writing the blob or saving the item ends up here. If the blob
            // write throws, no item is saved.
            SetStatus("入库失败：" + ex.Message);
        }
    }

    /// <summary>视觉模型识字（对齐 desktop ocrSelection 单段提示词）。</summary>
    private static async System.Threading.Tasks.Task<string> OcrAsync(byte[] png)
    {
        // The prompt asks for the text copied verbatim with its line breaks. A null or whitespace
        // reply becomes a fixed placeholder message; any other reply is trimmed.
        var reply = await LauncherAvalonia.AiClient.VisionAskAsync(
            "把这张图里所有文字按原始版面抄出来。只输出文字本体，保留换行。不要加任何前缀/后缀/解释。如果没有文字回复 \"(无文字)\"。",
            png);
        return string.IsNullOrWhiteSpace(reply) ? "(无识别结果 / 未在「AI 设置」配置 Vision 模型)" : reply.Trim();
    }

    /// <summary>视觉模型识字+翻译（对齐 desktop translateSelection 双段提示词）。</summary>
    private static async System.Threading.Tasks.Task<string> TranslateAsync(byte[] png)
    {
        // The prompt asks for a translation into Chinese, or into English if the text is already
        // Chinese, in an original/translation layout. Empty replies are handled as in OcrAsync.
        var reply = await LauncherAvalonia.AiClient.VisionAskAsync(
            "读取这张图里所有文字，再把它翻译成中文（如果原文已是中文则译成英文）。格式：\"原文：\"+换行+原文；空一行；\"译文：\"+换行+译文。不要其它说明。",
            png);
        return string.IsNullOrWhiteSpace(reply) ? "(翻译失败：请在「AI 设置」配置 Vision 模型)" : reply.Trim();
    }

    /// <summary>截图另存为 PNG（走平台保存框）。</summary>
    private async System.Threading.Tasks.Task SaveScreenshotAsync(byte[] png)
    {
        try
        {
            var path = await FileChooserWindow.SaveFileAsync(this, "保存截图", $"截图_{DateTime.Now:yyyyMMdd_HHmmss}.png", [".png"]);
            // A null or empty path means the dialog was cancelled, so nothing is written and no
            // status is set.
            if (string.IsNullOrEmpty(path)) return;
            // ".png" is appended only when the name has no extension at all. A name with some
            // other extension keeps it, while the bytes written are still PNG.
            if (!Path.HasExtension(path)) path += ".png";
            await File.WriteAllBytesAsync(path, png);
            SetStatus("已保存截图");
        }
        catch (Exception ex)
        {
            SetStatus("保存失败：" + ex.Message);
        }
    }

    // ===== 共享小构件 =====

    private TextBlock Head(string t) { var tb = new TextBlock { Text = t }; tb.Classes.Add("treehead"); return tb; }

    /// <summary>侧边栏文件夹图标：优先用系统文件夹图标，取不到时回退为字形。</summary>
    private Control SidebarFolderIcon(double size, IBrush color)
    {
        // When no system folder icon is returned (null), the method falls back to a glyph in the
        // given colour.
        var folderIcon = ShellIcons.ForFolder(false);
        if (folderIcon != null)
            return new Image { Source = folderIcon, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        return new TextBlock
        {
            FontFamily = _ico, FontSize = size, Foreground = color,
            Text = "\uE8B7",   // 回退：没取到系统图标时用字形
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Replaces the panel's children with nodes for at most 500 subdirectories of path, one level
    /// deeper. Placeholder text is indented 6 + depth*14 + 18 px; depth 1 gives 38 px, which is
    /// past a depth-1 row's 20 px margin.
    /// </summary>
    private void LoadTreeChildren(string path, StackPanel into, int depth)
    {
        into.Children.Clear();
        double indentPx = 6 + depth * 14 + 18;
        try
        {
            // IgnoreInaccessible skips unreadable entries instead of throwing mid-enumeration. If
            // path itself cannot be opened, the catch shows the inaccessible placeholder.
            var options = new System.IO.EnumerationOptions { IgnoreInaccessible = true };
            int shown = 0;
            foreach (var d in new DirectoryInfo(path).EnumerateDirectories("*", options))
            {
                var a = d.Attributes;
                // Hidden and System directories are skipped unless _showHidden is set, and skipped
                // entries do not count toward the 500 cap.
                if (!_showHidden && (a.HasFlag(FileAttributes.Hidden) || a.HasFlag(FileAttributes.System))) continue;
                into.Children.Add(BuildTreeNode(d.FullName, d.Name, "", _folder, depth));
                if (++shown >= 500) break;
            }
            // The empty placeholder also appears when every subdirectory was filtered out as
            // hidden or system.
            if (shown == 0) into.Children.Add(new TextBlock { Text = "（空）", FontSize = 12, Foreground = _text3, Margin = new Thickness(indentPx, 2, 0, 2) });
        }
        catch { into.Children.Add(new TextBlock { Text = "（无法访问）", FontSize = 12, Foreground = _text3, Margin = new Thickness(indentPx, 2, 0, 2) }); }
    }

    // A cloud node's folders come from its provider, not from the local disk.
    private async void LoadCloudTreeChildren(string path, StackPanel into, int depth)
    {
        // The clear runs before the first await, so the panel stays empty while the provider
        // listing is pending.
        into.Children.Clear();
        double indentPx = 6 + depth * 14 + 18;
        try
        {
            // ParseCloud supplies the account and sub-path used to build child paths; Resolve
            // supplies the provider and backend path used for the listing.
            MountRegistry.ParseCloud(path, out var acc, out var sub);
            var (provider, backendPath) = MountRegistry.Resolve(path);
            // Only directory entries are kept. A null provider throws on the dereference and lands
            // in the catch, which shows the inaccessible placeholder.
            var dirs = (await provider!.ListAsync(backendPath, null, CancellationToken.None)).Where(e => e.IsDir).ToList();
            foreach (var d in dirs)
                into.Children.Add(BuildCloudTreeNode(MountRegistry.MakeCloudPath(acc, sub.TrimEnd('/') + "/" + d.Name), d.Name, "", _folder, null, depth));
            if (dirs.Count == 0) into.Children.Add(new TextBlock { Text = "（空）", FontSize = 12, Foreground = _text3, Margin = new Thickness(indentPx, 2, 0, 2) });
        }
        catch { into.Children.Add(new TextBlock { Text = "（无法访问）", FontSize = 12, Foreground = _text3, Margin = new Thickness(indentPx, 2, 0, 2) }); }
    }

    /// <summary>云端可展开树节点：点箭头/行展开并懒加载子项。</summary>
    private Control BuildCloudTreeNode(string cloudPath, string label, string glyph, IBrush color, MenuFlyout? menu, int depth)
    {
        // Root nodes use the caller's glyph and colour; deeper nodes use a fixed folder glyph in
        // _folder.
        var nodeIcoBrush = depth == 0 ? color : _folder;
        var nodeGlyph = depth == 0 ? glyph : char.ConvertFromUtf32(0xE8B7);
        var chevron = SidebarChevron(false);
        var children = new StackPanel { IsVisible = false };
        // Both the chevron handler and the row handler check and set loaded, so each node's
        // children are fetched at most once.
        bool loaded = false;

        var ic = new TextBlock { FontFamily = _ico, FontSize = 16, Foreground = nodeIcoBrush, Text = nodeGlyph, VerticalAlignment = VerticalAlignment.Center };
        var nameTb = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        nameTb.Classes.Add("tname");
        var rowIn = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(6 + depth * 14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        rowIn.Children.Add(chevron); rowIn.Children.Add(ic); rowIn.Children.Add(nameTb);
        var row = new Border { Child = rowIn, Height = TreeRowH };
        row.Classes.Add("tnode");
        if (menu != null) row.ContextFlyout = menu;
        _sidebarNodes.Add((cloudPath, row));

        var box = new StackPanel();
        box.Children.Add(row); box.Children.Add(children);

        // The chevron flips the expansion both ways, while a row click below only ever expands.
        EventHandler<PointerPressedEventArgs> toggle = (_, _) =>
        {
            children.IsVisible = !children.IsVisible;
            SyncChevron(chevron, children.IsVisible);
            if (children.IsVisible && !loaded) { loaded = true; LoadCloudTreeChildren(cloudPath, children, depth + 1); }
        };
        chevron.PointerPressed += toggle;
        row.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
            // When Nav.ActionFor returns StayCloudRoot, the node expands in place and updates the
            // crumb without changing _current; every other action navigates into the cloud path.
            if (Nav.ActionFor(cloudPath, NavKind.Cloud, Computer) == NavAction.StayCloudRoot)
            {
                SetCrumb(NavCrumb.Expand(cloudPath, ComputerEntry()));
                children.IsVisible = true; SyncChevron(chevron, true);
                if (!loaded) { loaded = true; LoadCloudTreeChildren(cloudPath, children, depth + 1); }
                SetStatus(cloudPath);
            }
            else Navigate(cloudPath, true);   // 走 Navigate 保证 _current/成员列表同步（云端 VFS）
        };
        return box;
    }

    /// <summary>可展开的导航树节点：箭头/行都可切换展开，懒加载子项。</summary>
    private Control BuildTreeNode(string path, string label, string glyphUnused, IBrush colorUnused, int depth)
    {
        // Depth 0 is a root and gets the drive glyph in _drive. Deeper levels get the folder icon
        // tinted _folder.
        var icon = depth == 0 ? "\uEDA2" : "\uE8B7";
        var icoColor = depth == 0 ? _drive : _folder;
        var chevron = SidebarChevron(false);
        var children = new StackPanel { IsVisible = false };
        bool loaded = false;

        Control iconCtrl;
        if (depth != 0)
        {
            // 文件夹：用 SidebarFolderIcon（有系统图标用系统图标，否则用字形）。
            iconCtrl = SidebarFolderIcon(16, icoColor);
        }
        else
        {
            iconCtrl = new TextBlock { FontFamily = _ico, FontSize = 16, Foreground = icoColor, Text = icon, VerticalAlignment = VerticalAlignment.Center };
        }
        var nameTb = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        nameTb.Classes.Add("tname");

        var rowIn = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4,
            Margin = new Thickness(6 + depth * 14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        rowIn.Children.Add(chevron); rowIn.Children.Add(iconCtrl); rowIn.Children.Add(nameTb);

        var row = new Border { Child = rowIn, Height = TreeRowH };
        row.Classes.Add("tnode");
        // Every local tree row gets the path menu and drop target, without the existence check
        // NavNode applies.
        row.ContextFlyout = PathMenu(path, false);
        _sidebarNodes.Add((path, row));
        WireFolderDropTarget(row, path);

        var box = new StackPanel();
        box.Children.Add(row); box.Children.Add(children);

        EventHandler<PointerPressedEventArgs> toggle = (_, _) =>
        {
            children.IsVisible = !children.IsVisible;
            SyncChevron(chevron, children.IsVisible);
            if (children.IsVisible && !loaded) { loaded = true; LoadTreeChildren(path, children, depth + 1); }
        };
        chevron.PointerPressed += toggle;
        // A left click on a local tree row does not navigate. It sets the crumb, expands and loads
        // the children, and shows the path in the status bar.
        row.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
                SetCrumb(NavCrumb.Expand(path));
                children.IsVisible = true; SyncChevron(chevron, true);
                if (!loaded) { loaded = true; LoadTreeChildren(path, children, depth + 1); }
            SetStatus(path);
        };
        return box;
    }

    /// <summary>侧边栏收藏项：跳过“计算机”和已不存在的目录。</summary>
    private IEnumerable<(string Label, string Target)> FavItems()
    {
        // Favourites keep the order of _settings.Favorites. The Computer entry and directories
        // that no longer exist are skipped at enumeration time.
        foreach (var target in _settings.Favorites)      // 遍历固定项
        {
            if (target == Computer) continue;
            if (!Directory.Exists(target)) continue;  // 丢失的收藏项自动滤掉
            yield return (FavLabel(target), target);
        }
    }

    private static IEnumerable<(string Label, string Target)> QuickAccess()
    {
        var entries = new[]
        {
            (Environment.SpecialFolder.UserProfile, "\u4e3b\u76ee\u5f55"),
            (Environment.SpecialFolder.Desktop, "\u684c\u9762"),
            (Environment.SpecialFolder.MyDocuments, "\u6587\u6863"),
            (Environment.SpecialFolder.MyPictures, "\u56fe\u7247"),
        };
        // Each special folder is yielded only if it resolves to a non-empty path that exists, in
        // the order of the array.
        foreach (var (sf, name) in entries)
        {
            var p = Environment.GetFolderPath(sf);
            if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) yield return (name, p);
        }
        // The downloads folder is built from the user profile plus "Downloads", since
        // Environment.SpecialFolder has no member for it.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(downloads)) yield return ("\u4e0b\u8f7d", downloads);
    }

    private void SyncSidebarSelection()
    {
        // Paths are compared ignoring case and trailing backslashes, so "C:\Data\" matches
        // "c:\data". Every matching row gets "sel", and every other row loses it.
        foreach (var (path, row) in _sidebarNodes)
            if (string.Equals(path.TrimEnd('\\'), _current.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) row.Classes.Add("sel");
            else row.Classes.Remove("sel");
    }
}
