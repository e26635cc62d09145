/*
 * Builds the main window's modal dialogs in code and the text they show: a plain message box,
 * overwrite or skip prompts for copy/move and for virtual-file paste, and the hints shown when the
 * window hides to the tray or has no tray. Each dialog is a StackPanel of text and outline buttons
 * handed to NewDialog, shown with ShowDialog(this) and awaited, so the calling code resumes only
 * after it closes. Static helpers turn write exceptions and shell error codes into user text, and
 * they pre-scan copy/move targets so blocked items can be listed before a transfer starts.
 */
using Avalonia.Controls;
using LauncherAvalonia.Platform.Windows;

namespace LauncherAvalonia;

public partial class MainWindow : Window, LauncherAvalonia.Vfs.INativeFileOps
{
    /// <summary>
    /// Shows a one-button message box and completes only after the box is closed, because
    /// ShowDialog is awaited with this window as owner.
    /// </summary>
    async Task ShowInfo(string title, string message)
    {
        var text = new TextBlock { Text = message, FontSize = 14, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0,0,0,16) };
        var ok = new Button { Content = "确定", Width = 84, Height = 32, IsDefault = true };
        ok.Classes.Add("outline");
        ok.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        var btns = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        btns.Children.Add(ok);
        var panel = new StackPanel { Margin = new Avalonia.Thickness(18), Children = { text, btns } };
        var dlg = NewDialog(title, panel, 400, 160);
        // Closing the dialog is what lets the awaited ShowDialog below return.
        ok.Click += (_, _) => dlg.Close();
        ok.AttachedToVisualTree += (_, _) => ok.Focus(); // 弹出即聚焦“确定”,回车/空格可直接关闭
        await dlg.ShowDialog(this);
    }

    /// <summary>
    /// 该异常是否为"共享冲突"——文件正被其他程序占用、无法以写入方式打开。
    /// IOException HRESULT 低 16 位是 ERROR_SHARING_VIOLATION(32) / ERROR_LOCK_VIOLATION(33)。
    /// </summary>
    static bool IsSharingViolation(IOException ex) =>
        (ex.HResult & 0xFFFF) is 32 or 33;

    /// <summary>
    /// 文件覆盖/写入失败原文翻译为人话。
    /// 共享冲突以及普通的 UnauthorizedAccessException 都翻译成友好文案;
    /// 其余异常退回异常自身描述,但仍本地化外壳。
    /// </summary>
    static string DescribeFileWriteFailure(string targetPath, Exception ex)
    {
        string name;
        // Trailing separators are trimmed first, so a folder path like D:\data\ yields "data"
        // rather than an empty name; a path that fails to parse falls back to an empty name.
        try { name = Path.GetFileName(targetPath.TrimEnd('\\', '/')); }
        catch { name = ""; }
        // A blank name, for example from a drive root, is replaced by the whole target path so the
        // quotes in the message are not left empty.
        if (string.IsNullOrWhiteSpace(name)) name = targetPath;

        // Sharing and lock violations are checked before the generic fallback, so a locked file
        // gets the friendly text instead of the raw IOException message.
        if (ex is IOException io && IsSharingViolation(io))
            return "文件“" + name + "”正被其他程序占用，无法写入。\n目标：" + targetPath;
        if (ex is UnauthorizedAccessException)
            return "文件“" + name + "”没有写入权限，或正被其它程序保护。\n目标：" + targetPath;

        // Any other exception keeps its own Message inside the localized wrapper, with the target
        // path on a second line.
        return $"文件“{name}”无法写入：{ex.Message}\n目标：{targetPath}";
    }

    /// <summary>
    /// 在开始拷贝/移动之前,预先探测目标路径,把已知会在执行时失败的项目提前枚举给用户看,
    /// 让他有机会取消,而不是边拷边突然报错:
    ///  1) 目标位置已有类型不同的同名文件/文件夹;
    ///  2) 目标文件已存在,但正被其他进程独占或无法写入。
    /// 只探测顶层目标,不深入目录内部。
    /// </summary>
    static List<string> FindBlockedTransferTargets(IEnumerable<string> srcs, string targetDir)
    {
        // Each entry is a ready-to-display bullet line. An empty list means no problem was found
        // at the top level, not that the transfer is sure to succeed.
        var blocked = new List<string>();
        foreach (var s in srcs)
        {
            string name;
            // A source whose name cannot be parsed or is blank is silently skipped rather than
            // reported.
            try { name = Path.GetFileName(s.TrimEnd('\\', '/')); }
            catch { continue; }
            if (string.IsNullOrWhiteSpace(name)) continue;
            string tp;
            // The target is targetDir plus the source's bare name, e.g. source C:\a\photos\ with
            // target D:\backup gives D:\backup\photos.
            try { tp = Path.Combine(targetDir, name); } catch { continue; }

            bool isDir;
            // A source that cannot be inspected is treated as a file.
            try { isDir = Directory.Exists(s); } catch { isDir = false; }

            // Type mismatches are checked first: a folder onto an existing file, or a file onto an
            // existing folder. Only a file landing on an existing file is probed for locks, and a
            // folder onto an existing folder is not reported.
            if (isDir && File.Exists(tp))
                blocked.Add("• " + tp + "（目标位置已有同名文件）");
            else if (!isDir && Directory.Exists(tp))
                blocked.Add("• " + tp + "（目标位置已有同名文件夹）");
            else if (File.Exists(tp))
            {
                // 以独占写入方式打开同一路径:成功即未被占用;失败则按异常原因列出。
                try { using var probe = File.Open(tp, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException io)
                {
                    // An IOException that is not a sharing or lock violation is still listed, with
                    // its own message.
                    blocked.Add(IsSharingViolation(io) ? "• " + tp + "（文件正被其他程序占用）" : $"• {tp}（无法写入：{io.Message}）");
                }
                catch (UnauthorizedAccessException)
                {
                    // Access denied while opening the probe is listed as missing write permission.
                    blocked.Add("• " + tp + "（没有写入权限）");
                }
            }
        }
        return blocked;
    }

    /// <summary>SHFileOperation 错误码转人话。</summary>
    static string ShellErrText(int rc) => rc switch {
        5 or 120 => "没有权限——目标可能是受保护位置(如系统目录)，或需要管理员权限。",
        121 => "路径层级过深。",
        122 => "源文件访问被拒绝(权限不足)。",
        124 => "路径无效或文件名过长。",
        129 => "文件名过长。",
        0x10000 => "目标端出错——磁盘空间不足或权限不足。",
        _ => "操作失败。"
    };

    /// <summary>冲突时弹三选一(覆盖/跳过/取消) + “全部应用”。</summary>
    async Task<ConflictChoice> AskConflict(string verb, string name, bool isDir)
    {
        // isDir only changes the word for the item in the question; verb is used in the dialog
        // title.
        var msg = new TextBlock { Text = "目标已存在" + (isDir ? "文件夹" : "文件") + "“" + name + "”，要覆盖还是跳过？",
            FontSize = 14, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0,0,0,12) };
        // When ticked, an overwrite or skip choice is returned as OverwriteAll or SkipAll instead;
        // Cancel ignores the box.
        var remember = new CheckBox { Content = "本次拷贝全部同样处理", FontSize = 13, Margin = new Avalonia.Thickness(0, 0, 0, 14) };
        var overwrite = new Button { Content = "覆盖", Width = 84, Height = 32 };
        var skip = new Button { Content = "跳过", Width = 84, Height = 32 };
        var cancel = new Button { Content = "取消", Width = 84, Height = 32, IsCancel = true };
        overwrite.Classes.Add("outline"); skip.Classes.Add("outline"); cancel.Classes.Add("outline");
        skip.HorizontalContentAlignment = cancel.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        var btns = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        // Buttons appear left to right as cancel, skip, overwrite, so overwrite sits at the far
        // right.
        btns.Children.Add(cancel); btns.Children.Add(skip); btns.Children.Add(overwrite);
        var panel = new StackPanel { Margin = new Avalonia.Thickness(18), Children = { msg, remember, btns } };
        var dlg = NewDialog(verb + "冲突", panel, 420, 180);
        dlg.Topmost = true; // 异步场景下确保确认弹窗出现在最前面
        // Cancel is the starting value, so closing the window without pressing a button also
        // returns Cancel.
        var result = ConflictChoice.Cancel;
        overwrite.Click += (_, _) => { result = remember.IsChecked == true ? ConflictChoice.OverwriteAll : ConflictChoice.Overwrite; dlg.Close(); };
        skip.Click     += (_, _) => { result = remember.IsChecked == true ? ConflictChoice.SkipAll      : ConflictChoice.Skip;      dlg.Close(); };
        cancel.Click   += (_, _) => { result = ConflictChoice.Cancel; dlg.Close(); };
        // Enter 沿当前焦点"确认"(若焦点留在取消上则按取消);Esc 由 IsCancel 处理,不到这里。
        dlg.KeyDown += (_, e) => {
            if (e.Key != Avalonia.Input.Key.Enter) return;
            // Enter gives the same result a click on the focused button would. For example, focus
            // on skip with the box ticked yields SkipAll, and focus anywhere else, including on
            // the checkbox, means overwrite.
            if (skip.IsFocused)           result = remember.IsChecked == true ? ConflictChoice.SkipAll      : ConflictChoice.Skip;
            else if (cancel.IsFocused)    result = ConflictChoice.Cancel;
            else                         result = remember.IsChecked == true ? ConflictChoice.OverwriteAll : ConflictChoice.Overwrite;
            e.Handled = true; dlg.Close();
        };
        // 弹出即聚焦「覆盖」,键盘 Enter/Esc 可直接响应。
        overwrite.AttachedToVisualTree += (_, _) => overwrite.Focus();
        await dlg.ShowDialog(this);
        // result is read only after ShowDialog returns, when a handler has set it or the window
        // was closed another way.
        return result;
    }

    /// <summary>虚拟文件粘贴遇到同名:替换/改名/跳过,取消返回 null。</summary>
    async Task<WindowsVirtualFilePaste.ConflictAction?> AskVirtualPasteConflict(string name, int index, int total)
    {
        // The counter line appears only when more than one file conflicts; for example, index 2
        // with total 5 adds "conflict file 2/5".
        var msg = new TextBlock { Text = "当前目录已存在“" + name + "”。" + (total > 1 ? $"\n\n冲突文件 {index}/{total}" : "")
                + "\n\n替换：覆盖原文件\n改名：粘贴为副本 (xxx (2))\n跳过：不粘贴这个文件，继续处理其余文件",
            FontSize = 14, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = _text, Margin = new Avalonia.Thickness(0,0,0,14) };
        var overwrite = new Button { Content = "替换", Width = 92, Height = 32 };
        var rename = new Button { Content = "改名", Width = 92, Height = 32 };
        var skip = new Button { Content = "跳过", Width = 92, Height = 32 };
        var cancel = new Button { Content = "取消", Width = 92, Height = 32, IsCancel = true };
        overwrite.Classes.Add("outline"); rename.Classes.Add("outline"); skip.Classes.Add("outline"); cancel.Classes.Add("outline");
        overwrite.HorizontalContentAlignment = rename.HorizontalContentAlignment = skip.HorizontalContentAlignment = cancel.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        var btns = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        btns.Children.Add(cancel); btns.Children.Add(skip); btns.Children.Add(rename); btns.Children.Add(overwrite);
        var panel = new StackPanel { Margin = new Avalonia.Thickness(18), Children = { msg, btns } };
        var dlg = NewDialog("目标已存在同名文件", panel, 520, 240);
        dlg.Topmost = true;
        // null stands for cancel, and it is also what closing the window by other means returns.
        WindowsVirtualFilePaste.ConflictAction? result = null;
        overwrite.Click += (_, _) => { result = WindowsVirtualFilePaste.ConflictAction.Overwrite; dlg.Close(); };
        rename.Click    += (_, _) => { result = WindowsVirtualFilePaste.ConflictAction.KeepBoth;  dlg.Close(); };
        skip.Click      += (_, _) => { result = WindowsVirtualFilePaste.ConflictAction.Skip;      dlg.Close(); };
        cancel.Click    += (_, _) => { result = null; dlg.Close(); };
        // Enter 沿当前焦点确认;焦点不在任何按钮上时按「改名」处理。
        dlg.KeyDown += (_, e) => {
            if (e.Key != Avalonia.Input.Key.Enter) return;
            if (overwrite.IsFocused)      result = WindowsVirtualFilePaste.ConflictAction.Overwrite;
            else if (skip.IsFocused)      result = WindowsVirtualFilePaste.ConflictAction.Skip;
            else if (cancel.IsFocused)    result = null;
            else                         result = WindowsVirtualFilePaste.ConflictAction.KeepBoth;
            e.Handled = true; dlg.Close();
        };
        // 弹出即聚焦「跳过」
        skip.AttachedToVisualTree += (_, _) => skip.Focus();
        await dlg.ShowDialog(this);
        // The caller gets Overwrite, KeepBoth or Skip, or null when the user cancels.
        return result;
    }

    /// <summary>Linux/macOS 上窗口隐藏到托盘时发一条系统通知,提示如何召回。</summary>
    static void NotifyHiddenToTray()
    {
        // Only Linux and macOS get a notification; every other platform returns at once.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS()) return;
        // Errors from settings or the notifier are swallowed, so none of them reach the caller.
        try
        {
            var hk = _settings.Hotkeys;
            // A hotkey is mentioned only when hotkeys are enabled and the file-manager key is set;
            // otherwise the text points to the tray icon.
            var key = hk.Enabled && !string.IsNullOrWhiteSpace(hk.FileManager) ? hk.FileManager : "";
            var text = string.IsNullOrEmpty(key)
                ? "窗口已隐藏到托盘。点托盘图标即可召回。"
                : OperatingSystem.IsMacOS()
                    ? "窗口已隐藏到托盘。按全局快捷键 " + key + "(Win=Cmd 键)可随时召回。"
                    : "窗口已隐藏到托盘。按全局快捷键 " + key + "(Win=Super 键)可随时召回。";
            // The macOS text maps Win to Cmd and the Linux text maps it to Super, and each text is
            // sent through that platform's notifier.
            if (OperatingSystem.IsMacOS())
                LauncherAvalonia.Platform.Mac.MacNotify.Send("LightExplorer", text);
            else
                LauncherAvalonia.Platform.Linux.LinuxNotify.Send("LightExplorer", text);
        }
        catch { }
    }

    /// <summary>系统没有可用托盘时,先说明如何召回,再隐藏窗口(无论对话框是否出错都会隐藏)。</summary>
    async Task ShowNoTrayHintThenHide()
    {
        // Errors while building or showing the dialog are swallowed, and the finally block hides
        // the window anyway.
        try
        {
            var hk = _settings.Hotkeys;
            // The key is chosen as in NotifyHiddenToTray, and an empty key switches to the text
            // that suggests setting a hotkey.
            var key = hk.Enabled && !string.IsNullOrWhiteSpace(hk.FileManager) ? hk.FileManager : "";
            var message = string.IsNullOrEmpty(key)
                ? "当前系统没有可用的托盘图标，窗口将隐藏到后台。\n\n你没有启用全局快捷键，召回请重新运行本程序，或到「设置 → 快捷键」里设一个唤起键。"
                : "当前系统没有可用的托盘图标，窗口将隐藏到后台。\n\n需要时按全局快捷键 【" + key + "】 即可把它召回。\n(可在「设置 → 快捷键」里修改)";
            var text = new TextBlock { Text = message, FontSize = 14, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = _text,
                Margin = new Avalonia.Thickness(0,0,0,16) };
            // The single button is both default and cancel, so Enter and Esc both dismiss it.
            var ok = new Button { Content = "知道了", Width = 96, Height = 32, IsDefault = true, IsCancel = true };
            ok.Classes.Add("outline");
            ok.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            var btns = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
            btns.Children.Add(ok);
            var panel = new StackPanel { Margin = new Avalonia.Thickness(18), Children = { text, btns } };
            var dlg = NewDialog("没有系统托盘", panel, 420, 210);
            ok.Click += (_, _) => dlg.Close();
            ok.AttachedToVisualTree += (_, _) => ok.Focus();
            await dlg.ShowDialog(this);
        }
        catch { }
        finally
        {
            // Hide runs only after the awaited dialog closes, so the hint is read while the main
            // window is still visible.
            Hide();
        }
    }
}
