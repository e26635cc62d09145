/*
 * Implements delete, cut/copy/paste and two small modal prompts for the file-browser window.
 * Delete and clip actions take either an explicit path list or the current selection. Clip actions
 * store paths in the in-app clipboard (_clipPaths, _clipCut) and mirror them to the OS clipboard.
 * Paste chooses between that in-app list and the OS clipboard, trying OS file lists first, then
 * Windows virtual files, then raw image or text content. Results go into a zip archive through
 * AddFilesToZip, or into a directory through a system transfer with a progress-copy fallback.
 * Outcomes are reported through SetStatus, and _pendingSelectPaths or _pendingRenamePath are set
 * for the refreshed listing to act on.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LauncherAvalonia.Platform;
using LauncherAvalonia.Platform.Linux;
using LauncherAvalonia.Platform.Windows;
using LauncherAvalonia.Tools;
using LauncherAvalonia.Vfs;
using Avalonia.Input.Platform;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia;

public partial class MainWindow
{
    /// <summary>
    /// Uses the explicit paths when given, otherwise the current selection. Asks for confirmation
    /// first, then deletes through VfsOps. The wording and the trash choice depend on two things:
    /// whether the first target is a cloud path, and the permanent flag.
    /// </summary>
    private async Task DeleteSelected(bool permanent = false, List<string>? paths = null)
    {
        // Entries built from raw paths carry only a name, full path and directory flag. The name
        // is taken after trimming trailing separators, so "C:\a\b\" becomes "b".
        var targets = paths?.Select(p => new Entry(Path.GetFileName(p.TrimEnd('\\', '/')), p, Directory.Exists(p), 0, default, "", false, "", false)).ToList() ?? SelectedEntries().ToList();
        if (targets.Count == 0) { SetStatus("请先选中项目"); return; }
        // The cloud decision is taken from the first target alone and applies to the whole batch.
        bool cloud = MountRegistry.IsCloud(targets[0].FullPath);
        string what = targets.Count == 1 ? $"“{targets[0].Name}”" : $"选中的 {targets.Count} 项";
        string title = cloud ? "删除" : (permanent ? "永久删除" : "删除");
        string msg = cloud ? $"确定要从网盘删除{what}吗？网盘删除通常不可恢复。"
            : (permanent ? $"确定要永久删除{what}吗？此操作不可恢复。" : $"确定要将{what}放入回收站吗？");
        if (!await Confirm(title, msg)) return;
        // Empty FullPath values are dropped here, so the counts in the status text come from this
        // filtered list, not from targets.
        paths = targets.Select(t => t.FullPath).Where(p => !string.IsNullOrEmpty(p)).ToList();
        try
        {
            // Trash is used only for a local, non-permanent delete. Permanent=true, or any cloud
            // batch, deletes outright. Both catch branches still call Refresh, so items removed
            // before a failure disappear from the view.
            await VfsOps.DeleteAsync(paths, useTrash: !permanent && !cloud);
            if (cloud) InvalidateCloudListing(paths[0]);
            Refresh();
            SetStatus(cloud ? $"已删除 {paths.Count} 项" : (permanent ? $"已永久删除 {paths.Count} 项" : $"已放入回收站 {paths.Count} 项"));
        }
        catch (VfsException ve) { Refresh(); SetStatus(ve.Message); }
        catch (Exception ex) { Refresh(); SetStatus("删除失败：" + ex.Message); }
    }

    /// <summary>
    /// Records the in-app clipboard and mirrors it to the OS clipboard. On Windows it also stores
    /// the clipboard sequence number once the OS write finishes, so Paste can later tell whether
    /// another program has replaced the clipboard.
    /// </summary>
    private void SetClip(bool cut, List<string>? paths = null)
    {
        paths ??= SelectedEntries().Select(e => e.FullPath).Where(p => !string.IsNullOrEmpty(p)).ToList();
        if (paths.Count == 0) { SetStatus("请先选中项目"); return; }
        _clipPaths = paths; _clipCut = cut;
        SetStatus($"已{(cut ? "剪切" : "复制")} {paths.Count} 项");
        UpdateCommandStates();
        if (OperatingSystem.IsWindows())
        {
            // Zero means "sequence unknown", and Paste skips the comparison while it is zero.
            // Resetting it here means a Paste that runs before the async write finishes never
            // compares against the previous copy's number.
            _clipSeqAtCopy = 0;
            CopyPathsToOsClipboard(paths, cut).ContinueWith(_ =>
            {
                // The continuation runs whether or not the clipboard write succeeded. If reading
                // the sequence fails, the field stays 0.
                try { _clipSeqAtCopy = WindowsClipboardMonitor.SequenceNumber(); } catch { }
            });
        }
        else
            _ = CopyPathsToOsClipboard(paths, cut);
    }

    /// <summary>
    /// A false return means "nothing handled here, try the next source". A true return means the
    /// paste was attempted, even if it failed and a message was shown. It only acts in a real
    /// directory or inside an archive path.
    /// </summary>
    private async Task<bool> PasteFromOsClipboard()
    {
        bool inArchive = !InRealDir && TryParseArchivePath(_current, out _, out _);
        if (!inArchive && !InRealDir) return false;

        // Linux 先走系统剪贴板工具链：能拿到 GNOME/KDE/Nautilus 里复制/剪切文件的路径，优先用这条最稳。
        if (OperatingSystem.IsLinux()
            && LinuxFileClipboard.TryGetFiles(out var lfiles, out bool lcut)
            && lfiles.Count > 0)
        {
            // On Linux the system tool's file list and cut flag are used directly. True is
            // returned even when PasteSources reports no success, so the caller does not fall
            // through to other sources.
            bool ok = await PasteSources(lfiles, lcut);
            // 剪切：移动已落地后立刻清系统剪贴板，免得另一个文件管理器再粘贴一次（移动已无源）。
            if (ok && lcut)
                LinuxFileClipboard.Clear();
            return true;
        }

        List<string> srcs; bool move;
        try
        {
            var clip = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clip == null) return false;

            var data = await clip.TryGetDataAsync();
            if (data == null) return false;

            var files = await data.TryGetFilesAsync();
            if (files == null) return false;

            // Storage items with no local path are dropped. If none remain, the method returns
            // false.
            srcs = files.Select(f => f.Path?.LocalPath)
                        .Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).ToList();
            if (srcs.Count == 0) return false;

            // A move happens only on Windows, and only when the clipboard's preferred drop effect
            // says move. Other platforms always copy through this branch.
            move = OperatingSystem.IsWindows() && WindowsClipboardMonitor.PreferredDropIsMove();
        }
        catch { return false; }

        try
        {
            // The result of PasteSources is ignored. Once sources were found, the paste counts as
            // handled.
            await PasteSources(srcs, move);
            return true;
        }
        catch (Exception ex)
        {
            // For a single source, the error describes the would-be target path, for example
            // _current plus "b" for "/x/b/". For several sources it describes the current
            // directory.
            string msg = DescribeFileWriteFailure(
                srcs.Count == 1 ? Path.Combine(_current, Path.GetFileName(srcs[0].TrimEnd('\\', '/'))) : _current, ex);
            SetStatus("粘贴失败：" + msg);
            await ShowInfo("粘贴失败", msg);
            return true;
        }
    }

    /// <summary>把一组本机路径粘贴到当前位置（压缩包内 / 真实目录）。srcs 是本机源路径。</summary>
    private async Task<bool> PasteSources(List<string> srcs, bool cut)
    {
        // When the current location is inside an archive, the files are added to the zip. The cut
        // flag is not applied there, and the sources are kept.
        if (TryParseArchivePath(_current, out var archive, out var inner))
        {
            try
            {
                int n = AddFilesToZip(archive, srcs, inner);
                Refresh();
                SetStatus($"已粘贴 {n} 项到 {Path.GetFileName(archive)}（源文件保留）");
                return n > 0;
            }
            catch (Exception ex) { SetStatus("粘贴失败：" + ex.Message); await ShowInfo("粘贴失败", ex.Message); return false; }
        }

        // Expected target paths are recorded before the transfer so the refreshed listing can
        // select them. A source "/home/u/docs/" maps to _current plus "docs".
        _pendingSelectPaths = srcs.Select(s => Path.Combine(_current, Path.GetFileName(s.TrimEnd('\\', '/')))).ToList();
        // 先交给系统执行真正复制/移动。
        if (await SystemTransfer(srcs, _current, cut)) return true;

        // 系统未完成时再用程序复制兜底。
        int copied = await CopyMoveWithProgress(srcs, _current, cut);
        // Reached only when SystemTransfer returned false. Success here means the fallback copied
        // or moved at least one item.
        return copied > 0;
    }

    private async Task CopyPathsToOsClipboard(List<string> paths, bool cut)
    {
        // Linux goes through the external clipboard helper. Its availability check sets a status
        // telling the user to install xclip or wl-copy.
        if (OperatingSystem.IsLinux())
        {
            if (!LinuxFileClipboard.Available)
            {
                SetStatus("系统剪贴板需要 xclip(X11) 或 wl-copy(Wayland)，请先安装");
                return;
            }
            if (!LinuxFileClipboard.SetFiles(paths, cut))
                SetStatus("写入系统剪贴板失败");
            return;
        }

        try
        {
            // The other platforms publish Avalonia storage items. If the window has no storage
            // provider or clipboard, the method returns silently.
            var top = TopLevel.GetTopLevel(this);
            var sp = top?.StorageProvider;
            var cb = top?.Clipboard;
            if (sp == null || cb == null)
                return;

            var dt = new DataTransfer();
            bool any = false;
            foreach (var path in paths)
            {
                // Directory.Exists picks the folder or file lookup. A path that no longer exists
                // goes to the file lookup, and unresolved items are skipped.
                Avalonia.Platform.Storage.IStorageItem? item = Directory.Exists(path)
                    ? await sp.TryGetFolderFromPathAsync(new System.Uri(path))
                    : await sp.TryGetFileFromPathAsync(new System.Uri(path));
                if (item is not null)
                {
                    dt.Add(Avalonia.Input.DataTransferItem.CreateFile(item));
                    any = true;
                }
            }

            // If no path could be resolved, the OS clipboard is left untouched.
            if (!any)
                return;

            await cb.SetDataAsync(dt);
        }
        catch (Exception ex) { SetStatus("系统剪贴板复制失败：" + ex.Message); }
    }

    /// <summary>把系统图片 / 文本变成当前目录的一个文件并选中（改名框弹出）。返回是否成功。</summary>
    private async Task<bool> PasteClipboardAsFile()
    {
        if (!InRealDir) return false;
        // Turns raw clipboard content into a file in the current directory. HasContent runs off
        // the UI thread, and any exception there counts as "no content", so the caller moves on.
        bool has; try { has = await Task.Run(ClipboardMonitor.Current.HasContent); } catch { has = false; }
        if (!has) return false;

        // The busy box is shown at once. CloseBusyBox is guarded by busyOpen, so the call in
        // finally is a no-op after an earlier close.
        var box = new LoadingDialog("正在粘贴", "📋", indeterminate: false, cancellable: false);
        box.SetText("正在读取剪贴板…");
        try { box.Show(this); } catch { }
        var busyOpen = true;

        void CloseBusyBox()
        {
            if (!busyOpen) return;
            busyOpen = false;
            try { box.Close(); } catch { }
        }

        try
        {
            ClipCapture? clip;
            try { clip = await Task.Run(ClipboardMonitor.Current.ReadNow); }
            catch { clip = null; }
            if (clip == null) return false;

            // 优先文件。
            if (clip.Kind == "files" && clip.Files is { Length: > 0 } cf)
            {
                // The box is closed before file sources are handed off, because PasteSources may
                // run a long transfer or show its own message.
                CloseBusyBox();
                await PasteSources(cf.ToList(), cut: false);
                return true;
            }

            string dst;
            if (clip.Kind == "image" && clip.ImagePng is { Length: > 0 } png)
            {
                box.SetText("正在保存图片…");
                // The file name comes from the local time in yyyyMMdd-HHmmss form. UniqueChildPath
                // adds " (2)", " (3)" and so on if that name is taken.
                dst = UniqueChildPath("截图粘贴_" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), ".png");
                await File.WriteAllBytesAsync(dst, png);
            }
            else if (clip.Kind == "text" && !string.IsNullOrEmpty(clip.Text))
            {
                dst = UniqueChildPath("新建文本", ".txt");
                // UTF8Encoding(false) writes the text without a byte-order mark.
                await File.WriteAllTextAsync(dst, clip.Text!, new System.Text.UTF8Encoding(false));
            }
            else
                return false;

            Refresh();
            // The new file's path is left for the refreshed view to open its rename box.
            _pendingRenamePath = dst;
            SetStatus("已粘贴为 " + Path.GetFileName(dst) + "，输入新文件名");
            return true;
        }
        catch (Exception ex) { SetStatus("粘贴失败：" + ex.Message); await ShowInfo("粘贴失败", ex.Message); return true; }
        finally { CloseBusyBox(); }
    }

    /// <summary>
    /// Windows only, and only in a real directory. It checks for virtual files, such as those
    /// offered by cloud or shell sources, and returns false when there are none, so the caller can
    /// try the next source. Failures after this point still return true.
    /// </summary>
    private async Task<bool> PasteVirtualFilesWindows()
    {
        if (!OperatingSystem.IsWindows() || !InRealDir) return false;
        if (!WindowsVirtualFilePaste.HasVirtualFiles()) return false;

        // 预扫描虚拟剪贴板格式的顶层名字，与本地目录比对找出同名冲突。
        var conflicts = new Dictionary<string, WindowsVirtualFilePaste.ConflictAction>(StringComparer.OrdinalIgnoreCase);
        string[] vnames = Array.Empty<string>();
        try
        {
            vnames = await Task.Run(WindowsVirtualFilePaste.PeekNames);
            var dup = vnames
                .Where(n => !string.IsNullOrEmpty(n) && (File.Exists(Path.Combine(_current, n)) || Directory.Exists(Path.Combine(_current, n))))
                .ToList();
            for (int i = 0; i < dup.Count; i++)
            {
                string nm = dup[i];
                // The user is asked about each name that already exists, numbered i+1 of the
                // total. A null answer cancels the whole paste before anything is written. If
                // PeekNames throws, the paste goes ahead with whatever choices were already
                // collected.
                var pick = await AskVirtualPasteConflict(nm, i + 1, dup.Count);
                if (pick == null) { SetStatus("已取消粘贴"); return true; }
                conflicts[nm] = pick.Value;
            }
        }
        catch { }

        var pasteDialog = new LoadingDialog("正在粘贴", null, indeterminate: true, cancellable: true);
        pasteDialog.SetText("正在从剪贴板写出文件…");
        pasteDialog.SetProgress("正在准备…", -1);
        var cts = new CancellationTokenSource();
        // The dialog's Cancel button only signals the token. PasteFromDataObject decides when to
        // stop.
        pasteDialog.Cancelled += () => { try { cts.Cancel(); } catch { } };
        bool shown = false, finished = false;

        void CloseLoading()
        {
            if (!shown) return;
            try { pasteDialog.Complete(); } catch { }
            shown = false;
        }

        // The progress dialog appears only if the paste is still running after 300 ms, so quick
        // pastes show no flashing window. The shown flag makes sure Complete is called only on a
        // dialog that was actually shown.
        DispatcherTimer.RunOnce(() => { if (!finished) { pasteDialog.Show(this); shown = true; } }, TimeSpan.FromMilliseconds(300));
        // Progress<T> is created on the UI thread, so its callback is posted back there and can
        // update the dialog safely.
        var prog = new Progress<WindowsVirtualFilePaste.PasteProgress>(p =>
        {
            // When the total is known, it shows "done/total" with a fraction. Otherwise Done 0 and
            // 1 show phase texts, and larger counts show a running count.
            if (p.Total > 0) pasteDialog.SetProgress($"{p.Done}/{p.Total}", p.Fraction);
            else pasteDialog.SetProgress(p.Done == 0 ? "正在连接网盘…" : p.Done == 1 ? "正在复制…" : $"已复制 {p.Done} 项", p.Fraction);
        });
        try
        {
            // 后台线程：写出可能耗时很久，不能放 UI 线程。
            var (done, total, err) = await Task.Run(() => WindowsVirtualFilePaste.PasteFromDataObject(
                _current,
                includeConflictSkips: true,
                conflicts,
                prog,
                cts.Token));
            // finished is set before closing, so a 300 ms timer that has not fired yet will not
            // show the dialog afterwards.
            finished = true;
            CloseLoading();
            // skipped counts only the conflicts the user answered with Skip.
            int skipped = conflicts.Count(x => x.Value == WindowsVirtualFilePaste.ConflictAction.Skip);
            // After a successful paste, the skipped names are selected. Names missing from the map
            // default to Overwrite and are not selected.
            if (done > 0)
            {
                // 选中「被跳过」的文件：用源剪贴板顶层名字 + 当前 _current 拼出逻辑目标。
                _pendingSelectPaths = vnames
                    .Where(n => conflicts.GetValueOrDefault(n, WindowsVirtualFilePaste.ConflictAction.Overwrite)
                        == WindowsVirtualFilePaste.ConflictAction.Skip)
                    .Select(n => Path.Combine(_current, n))
                    .ToList();
            }
            Refresh();
            if (cts.IsCancellationRequested) SetStatus(done > 0 ? $"已取消粘贴（已完成 {done}/{total} 项）" : "已取消粘贴");
            else if (done > 0)
            {
                // Failures are whatever is neither done nor skipped, floored at zero. With total
                // 5, done 3 and skipped 1, failed is 1.
                int failed = Math.Max(0, total - done - skipped);
                if (failed > 0)
                {
                    string detail = string.IsNullOrWhiteSpace(err) ? "部分文件写入失败。" : err;
                    SetStatus($"已粘贴 {done}/{total} 项（{failed} 项失败）" + (skipped > 0 ? $"，跳过 {skipped} 项" : ""));
                    await ShowInfo("粘贴部分失败", $"有 {failed} 项文件写入失败：{detail}\n\n已成功写入 {done} 项。" + (skipped > 0 ? $"\n已跳过 {skipped} 项。" : ""));
                }
                else
                    SetStatus($"已粘贴 {done} 项" + (skipped > 0 ? $"，跳过 {skipped} 项" : ""));
            }
            else if (skipped == total && total > 0) SetStatus($"已跳过 {skipped} 项");
            else
            {
                // With nothing written and not all items skipped, a null err falls back to a
                // generic refusal message.
                string detail = err ?? "剪贴板源拒绝提供数据";
                SetStatus("粘贴失败：" + detail);
                await ShowInfo("粘贴失败", detail);
            }
            return true;
        }
        catch (Exception ex) { finished = true; CloseLoading(); SetStatus("粘贴失败：" + ex.Message); await ShowInfo("粘贴失败", ex.Message); return true; }
        finally
        {
            finished = true;
            CloseLoading();
        }
    }

    /// <summary>
    /// Returns the first free name among base+ext, "base (2)"+ext, "base (3)"+ext and so on. It
    /// checks files and directories, and the counter starts at 2.
    /// </summary>
    private string UniqueChildPath(string baseName, string ext)
    {
        string p = Path.Combine(_current, baseName + ext);
        int i = 2;
        while (File.Exists(p) || Directory.Exists(p))
            p = Path.Combine(_current, baseName + $" ({i++})" + ext);
        return p;
    }

    private async Task Paste()
    {
        // Windows：应用内剪切/复制后，若系统剪贴板序列号与复制/剪切时不同 = 另一个
        // 应用已改写剪贴板，应按用户预期以系统剪贴板为准（与资源管理器一致）。
        // 若未变（自复制），仍继续用下面的内部 _clipPaths，避免重复系统 IPC。
        if (OperatingSystem.IsWindows() && _clipPaths.Count > 0 && _clipSeqAtCopy != 0)
        {
            // A sequence read that fails leaves 0, which is treated as unknown, so the in-app list
            // is used.
            uint seq = 0;
            try { seq = WindowsClipboardMonitor.SequenceNumber(); } catch { }
            if (seq != 0 && seq != _clipSeqAtCopy)
            {
                // If all three OS sources decline, execution falls through to the in-app list
                // below.
                if (await PasteFromOsClipboard()) return;
                if (await PasteVirtualFilesWindows()) return;
                if (await PasteClipboardAsFile()) return;
            }
        }

        // Linux has no clipboard sequence number: another program's copy shows as other files.
        if (OperatingSystem.IsLinux() && _clipPaths.Count > 0 && LinuxFileClipboard.TryGetFiles(out var osFiles, out _)
            && osFiles.Count > 0 && !osFiles.SequenceEqual(_clipPaths))
        {
            // SequenceEqual is order-sensitive, so the same files listed in a different order also
            // count as a different clipboard.
            if (await PasteFromOsClipboard()) return;
        }

        // With no in-app paths, the OS sources are tried in the same order as above before
        // reporting an empty clipboard.
        if (_clipPaths.Count == 0)
        {
            if (await PasteFromOsClipboard()) return;
            if (await PasteVirtualFilesWindows()) return;
            if (await PasteClipboardAsFile()) return;
            SetStatus("剪贴板为空"); return;
        }
        // 网盘挂载目录是虚拟路径，IO.Directory.Exists 永远 false，必须按 MountRegistry 判定。
        bool destIsCloud = MountRegistry.IsCloud(_current);
        // A single cloud path anywhere in the clip makes the whole source count as cloud.
        bool srcIsCloud = _clipPaths.Exists(MountRegistry.IsCloud);
        // 压缩包内部 → 作为粘贴目标：走压缩包内的通道。
        if (TryParseArchivePath(_current, out var archive, out var inner))
        {
            // 源必须是本机路径；网盘虚拟路径粘到压缩包内暂不支持（需要先拉到本地）。
            if (srcIsCloud) { SetStatus("暂不支持把网盘虚拟文件直接粘贴到压缩包"); return; }
            try
            {
                int n = AddFilesToZip(archive, _clipPaths.ToList(), inner);
                Refresh();
                SetStatus($"已粘贴 {n} 项到 {Path.GetFileName(archive)}（源文件保留）");
            }
            catch (Exception ex) { SetStatus("粘贴失败：" + ex.Message); await ShowInfo("粘贴失败", ex.Message); }
            return;
        }
        // Pasting is refused only when neither side is cloud and the destination is not a real
        // directory.
        if (!destIsCloud && !srcIsCloud && !InRealDir) { SetStatus("此位置不能粘贴"); return; }
        // DoTransfer receives a copy of the list. A cut clears the in-app list afterward so the
        // same move cannot be pasted twice.
        await DoTransfer(_clipPaths.ToList(), _current, _clipCut);
        // 剪切粘贴后清空内部剪贴板
        if (_clipCut) _clipPaths = new List<string>();
    }

    /// <summary>
    /// Recursively recreates src under dst, overwriting existing files of the same name.
    /// </summary>
    private static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.EnumerateFiles(src))
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
        foreach (var d in Directory.EnumerateDirectories(src))
            CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    /// <summary>
    /// Returns the edited text when OK is pressed. It returns null on Cancel, Escape or a window
    /// close, because result is set only in the OK handler.
    /// </summary>
    private async Task<string?> PromptText(string title, string initial, string? hint = null)
    {
        // 编辑框（改名/新建用）
        var box = new TextBox { Text = initial, FontSize = 14, Margin = new Thickness(0, 0, 0, 14) };
        var ok = new Button { Content = "确定", Width = 84, Height = 32, IsDefault = true };
        ok.Classes.Add("outline");
        var cancel = new Button { Content = "取消", Width = 84, Height = 32, IsCancel = true };
        cancel.Classes.Add("outline");
        cancel.HorizontalContentAlignment = HorizontalAlignment.Center;

        // 按钮条
        var btnBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        btnBar.Children.Add(cancel);
        btnBar.Children.Add(ok);

        // 根布局：可选提示文字放在编辑框上方
        var body = new StackPanel { Margin = new Thickness(18) };
        if (!string.IsNullOrEmpty(hint))
            body.Children.Add(new TextBlock
            {
                Text = hint,
                FontSize = 12.5,
                Foreground = _text3,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 8)
            });
        body.Children.Add(box);
        body.Children.Add(btnBar);

        // The dialog is made 26 pixels taller (184 instead of 158) when a hint line is shown.
        var dlg = NewDialog(title, body, 400, h: string.IsNullOrEmpty(hint) ? 158 : 184);

        string? result = null;
        ok.Click += (_, _) => { result = box.Text; dlg.Close(); };
        cancel.Click += (_, _) => dlg.Close();
        // Selecting and focusing wait until the box is attached to the visual tree, so the whole
        // initial text is selected and ready to overwrite.
        box.AttachedToVisualTree += (_, _) => { box.SelectAll(); box.Focus(); };
        await dlg.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// Returns true only through OK, or Enter while Cancel is not focused. Escape, Cancel and
    /// closing the window all leave it false.
    /// </summary>
    private async Task<bool> Confirm(string title, string message)
    {
        var text = new TextBlock
        {
            Text = message,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        };

        // OK is not marked IsDefault. Enter is handled in the KeyDown handler below so it follows
        // whichever button has focus.
        var ok = new Button { Content = "确定", Width = 84, Height = 32, IsCancel = false };
        ok.Classes.Add("outline");
        var cancel = new Button { Content = "取消", Width = 84, Height = 32, IsCancel = true };
        cancel.Classes.Add("outline");
        cancel.HorizontalContentAlignment = HorizontalAlignment.Center;

        var btnBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        btnBar.Children.Add(cancel);
        btnBar.Children.Add(ok);

        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(text);
        body.Children.Add(btnBar);

        var dlg = NewDialog(title, body, 400, 170);

        bool result = false;
        ok.Click += (_, _) => { result = true; dlg.Close(); };
        cancel.Click += (_, _) => dlg.Close();

        // 键盘导航：Left/Right 在确定↔取消之间切换，Enter 触发当前获得焦点的按钮
        dlg.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Left || e.Key == Key.Right)
            {
                // Left and Right toggle focus. If neither button has focus, focus moves to Cancel.
                if (cancel.IsFocused) ok.Focus();
                else cancel.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter on Cancel closes with false. Enter with focus anywhere else, OK included,
                // confirms.
                if (cancel.IsFocused)
                {
                    dlg.Close();
                }
                else
                {
                    result = true;
                    dlg.Close();
                }
                e.Handled = true;
            }
        };

        // Focus starts on OK, so pressing Enter right away confirms.
        ok.AttachedToVisualTree += (_, _) => ok.Focus();
        await dlg.ShowDialog(this);
        return result;
    }
}
