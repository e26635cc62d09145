/*
 * Handles drag-and-drop for the file list in both directions. Incoming drops land in the current
 * folder, in a folder row, in the parent row, in a runnable file (which is launched with the
 * dropped paths) or in a zip (which gets new entries). Outgoing drags pick a carrier by source and
 * OS: a text payload for all-cloud selections, an X11 source on Linux, a native shell source on
 * Windows, or storage items elsewhere. The fields _dropHi, _dropHiPrev and _dropHiHadLocal track
 * the single highlighted row. _dragging guards against a second drag, and _dragCloudPaths carries
 * a cloud drag started here to DoDrop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;
using Avalonia.VisualTree;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia;

public partial class MainWindow : Window, INativeFileOps
{
    /// <summary>
    /// Drops on the list background come here; row handlers run first and set Handled, so a drop
    /// already taken by a folder, program or archive row is ignored.
    /// </summary>
    private async void OnDropToCurrent(object? s, DragEventArgs e)
    {
        // When the current location parses as a path inside an archive, the drop adds entries at
        // that inner path instead of copying into a folder.
        if (!e.Handled && TryParseArchivePath(_current, out var zip, out var inner))
        {
            var files = DropPaths(e);
            if (files.Count == 0)
                return;
            // Handled is set only once there is something to add, so an empty drop can still reach
            // other handlers.
            e.Handled = true;
            try
            {
                var n = AddFilesToZip(zip, files, inner);
                Refresh();
                SetStatus($"已添加 {n} 项到 {Path.GetFileName(zip)}");
            }
            catch (Exception ex)
            {
                SetStatus("添加失败：" + ex.Message);
            }
            return;
        }
        // Outside an archive, the destination comes from DropTargetDir; a null value means the
        // current view cannot receive files.
        var dir = DropTargetDir;
        if (e.Handled || dir == null)
            return;
        await DoDrop(e, dir);
    }

    /// <summary>
    /// Shared by the background handler and every folder-row handler. It turns the drag effect
    /// negotiated for the target into a copy, move or link before calling DropInto.
    /// </summary>
    private async Task DoDrop(DragEventArgs e, string? targetDir)
    {
        // _dragCloudPaths is only non-null while a cloud drag started in this window is in
        // progress, so such a drop downloads those paths rather than reading the payload.
        var srcs = _dragCloudPaths;
        if (srcs != null && srcs.Count > 0)
        {
            await DownloadOutTo(new List<string>(srcs), targetDir);
            return;
        }
        var paths = DropPaths(e);
        if (paths.Count == 0) return;
        // The effect is recomputed at drop time, not taken from DragOver, so the mode follows the
        // state at release; anything other than Link or Move becomes Copy.
        var eff = DragEffectFor(e, targetDir, dropOnProgram: false);
        var mode = eff == DragDropEffects.Link ? DropMode.Link
            : eff == DragDropEffects.Move ? DropMode.Move : DropMode.Copy;
        await DropInto(paths, targetDir, mode);
    }

    /// <summary>
    /// Keeps at most one highlighted border. Turning on a new border first restores the old one,
    /// and turning off a border that is not the current one does nothing, so a late DragLeave from
    /// a previous row cannot clear the new highlight.
    /// </summary>
    private void SetDropHighlight(Border b, bool on)
    {
        if (on)
        {
            if (b == null || _dropHi == b)
                return;
            ClearDropHighlight();
            _dropHi = b;
            // Records whether Background was set locally, because restoring a style-provided
            // background by assigning it would pin it as a local value.
            _dropHiHadLocal = b.IsSet(Border.BackgroundProperty);
            _dropHiPrev = b.Background;
            b.Background = DropHiBrush;
        }
        else
        {
            if (_dropHi == b)
                ClearDropHighlight();
        }
    }

    /// <summary>
    /// Undoes the highlight in one of two ways: it reassigns the saved brush if the background was
    /// local, or clears the local value so the style applies again. Afterwards all three fields
    /// return to their empty state.
    /// </summary>
    private void ClearDropHighlight()
    {
        if (_dropHi == null)
            return;
        if (_dropHiHadLocal)
            _dropHi.Background = _dropHiPrev;
        else
            _dropHi.ClearValue(Border.BackgroundProperty);
        _dropHi = null;
        _dropHiPrev = null;
        _dropHiHadLocal = false;
    }

    /// <summary>
    /// Makes a border accept drops into dir. The same dir is stored in Tag, which is how
    /// HitFolderTarget later recognises the border as a folder target during an X11 drag.
    /// </summary>
    private void WireFolderDropTarget(Border target, string dir)
    {
        target.Tag = dir;
        DragDrop.SetAllowDrop(target, true);
        target.AddHandler(DragDrop.DragOverEvent, (_, de) =>
        {
            de.DragEffects = DragEffectFor(de, dir, false);
            SetDropHighlight(target, true);
            de.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        target.AddHandler(DragDrop.DragLeaveEvent, (_, _) =>
            SetDropHighlight(target, false),
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        target.AddHandler(DragDrop.DropEvent, async (_, de) =>
        {
            SetDropHighlight(target, false);
            de.Handled = true;
            await DoDrop(de, dir);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Walks from the visual under the window point up through its ancestors. It returns the first
    /// Border whose Tag is a non-empty string, or (null, null) when none is found.
    /// </summary>
    private (Border? row, string? dir) HitFolderTarget(Point winPt)
    {
        for (var v = this.InputHitTest(winPt) as Visual; v != null; v = v.GetVisualParent())
            if (v is Border b && b.Tag is string d && !string.IsNullOrEmpty(d))
                return (b, d);
        return (null, null);
    }

    /// <summary>
    /// Launches program with the dropped paths as arguments, choosing the interpreter from the
    /// extension and the OS. Any failure while starting the process is reported in the status bar
    /// instead of being thrown.
    /// </summary>
    private void DropOnProgram(DragEventArgs e, string program)
    {
        var files = DropPaths(e);
        if (files.Count == 0) return;
        var ext = Path.GetExtension(program);
        try
        {
            ProcessStartInfo psi;
            // PowerShell scripts run through powershell.exe on Windows and through pwsh found on
            // PATH elsewhere; without pwsh the drop stops with a status message. ArgumentList
            // passes each path as a single argument, whatever spaces it contains.
            if (ext.Equals(".ps1", StringComparison.OrdinalIgnoreCase))
            {
                var pwsh = OperatingSystem.IsWindows() ? "powershell.exe" : FindOnPath("pwsh");
                if (pwsh == null) { SetStatus("未安装 PowerShell"); return; }
                psi = new ProcessStartInfo(pwsh) { UseShellExecute = false };
                psi.ArgumentList.Add("-ExecutionPolicy"); psi.ArgumentList.Add("Bypass");
                psi.ArgumentList.Add("-File"); psi.ArgumentList.Add(program);
                foreach (var f in files) psi.ArgumentList.Add(f);
            }
            else if (OperatingSystem.IsWindows() &&
                     (ext.Equals(".bat", StringComparison.OrdinalIgnoreCase) || ext.Equals(".cmd", StringComparison.OrdinalIgnoreCase)))
            {
                // cmd.exe gets one raw argument string and runs from the user's home directory
                // when one is known. For example, C:\t.bat with files a and b gives /c ""C:\t.bat"
                // "a" "b"".
                psi = new ProcessStartInfo("cmd.exe") { UseShellExecute = false };
                var wd0 = Shell.UserHomeDirectory;
                if (wd0 != null) psi.WorkingDirectory = wd0;
                // Every path is quoted so the command interpreter treats & | < > as literal text;
                // the outer pair of quotes is stripped by cmd.exe /c.
                psi.Arguments = "/c \"\"" + program + "\" " + string.Join(" ", files.Select(f => "\"" + f + "\"")) + "\"";
            }
            else if (!OperatingSystem.IsWindows() && ext.Equals(".sh", StringComparison.OrdinalIgnoreCase))
            {
                // Shell scripts are passed to bash as the first argument, so they run even without
                // the execute bit.
                psi = new ProcessStartInfo("/bin/bash") { UseShellExecute = false };
                psi.ArgumentList.Add(program);
                foreach (var f in files) psi.ArgumentList.Add(f);
            }
            else if (!OperatingSystem.IsWindows() && HasExecBit(program))
            {
                // A non-Windows file with the execute bit is started directly, with each dropped
                // path as its own argument.
                psi = new ProcessStartInfo(program) { UseShellExecute = false };
                foreach (var f in files) psi.ArgumentList.Add(f);
            }
            else
            {
                // Any other file falls back to shell execution. The dropped paths are joined into
                // one quoted argument line, since ArgumentList cannot be used with
                // UseShellExecute.
                var argline = string.Join(" ", files.Select(f => "\"" + f + "\""));
                psi = new ProcessStartInfo(program, argline) { UseShellExecute = true };
            }
            Shell.Start(psi);
            SetStatus($"用 {Path.GetFileName(program)} 打开 {files.Count} 项");
        }
        catch (Exception ex)
        {
            SetStatus("打开失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Adds files and folder trees to a zip and returns the number of entries written; an empty
    /// list returns 0 without touching the archive. Folders are stored under their own name, with
    /// their files in relative subpaths, and all entry names sit under inner when it is set.
    /// </summary>
    private int AddFilesToZip(string zipPath, List<string> files, string inner = "")
    {
        // Prefix captures the variable inner rather than its current value, so calls made later
        // see the normalised form. For example, inner "\sub\" becomes "sub", and "x.txt" maps to
        // "sub/x.txt".
        string Prefix(string name) => string.IsNullOrEmpty(inner) ? name : inner + "/" + name;
        if (files.Count == 0)
            return 0;
        inner = inner.Replace('\\', '/').Trim('/');
        // The archive is rewritten in place (ZipArchiveMode.Update) — back
        // it up first so a failure mid-way (full disk, I/O error) can't
        // destroy the only copy of the archive.
        var bak = zipPath + $".light-explorer-{Guid.NewGuid():N}.bak";
        // The backup name carries a fresh GUID and overwrite is false, so an existing file is
        // never replaced; if the copy throws, the archive has not yet been opened.
        File.Copy(zipPath, bak, overwrite: false);
        bool ok = false;
        try
        {
            int added = 0;
            // The using block disposes the archive before ok is set, so an error raised while
            // writing the archive on dispose still triggers the restore.
            using (var z = System.IO.Compression.ZipFile.Open(zipPath, ZipArchiveMode.Update))
            {
                // Existing names are compared case-insensitively. Names added during this call are
                // also put in the set, so two dropped files with the same name do not collide with
                // each other.
                var existing = new HashSet<string>(z.Entries.Select(en => en.FullName), StringComparer.OrdinalIgnoreCase);
                // Returns the name unchanged if it is free; otherwise it numbers it from 2. For
                // example, with "a.txt" and "a (2).txt" present, "docs/a.txt" is unaffected while
                // "a.txt" becomes "a (3).txt".
                string Unique(string name)
                {
                    if (!existing.Contains(name)) { existing.Add(name); return name; }
                    // keep the name's directory; insert " (n)" before its extension
                    int slash = name.LastIndexOf('/');
                    var dir = slash >= 0 ? name.Substring(0, slash + 1) : "";
                    var fname = slash >= 0 ? name.Substring(slash + 1) : name;
                    var stem0 = Path.GetFileNameWithoutExtension(fname);
                    var ext0 = Path.GetExtension(fname);
                    for (int n = 2; ; n++)
                    {
                        var cand = $"{dir}{stem0} ({n}){ext0}";
                        if (!existing.Contains(cand)) { existing.Add(cand); return cand; }
                    }
                }
                // A path that is neither an existing file nor an existing directory is skipped and
                // not counted.
                foreach (var src in files)
                {
                    if (File.Exists(src))
                    {
                        System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(z, src, Unique(Prefix(Path.GetFileName(src))));
                        added++;
                    }
                    else if (Directory.Exists(src))
                    {
                        // Trailing separators are trimmed first, because Path.GetFileName of
                        // "C:\data\" is empty and the folder name would be lost.
                        var root = src.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        var folderName = Path.GetFileName(root);
                        foreach (var fp in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                        {
                            var rel = Path.GetRelativePath(root, fp).Replace('\\', '/');
                            System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(z, fp, Unique(Prefix(folderName + "/" + rel)));
                            added++;
                        }
                    }
                }
            }
            ok = true;
            return added;
        }
        finally
        {
            // On any exception the backup is copied back over the archive. Errors during the
            // restore and the backup delete are swallowed so the original exception still
            // propagates.
            if (!ok)
            {
                try { File.Copy(bak, zipPath, overwrite: true); } catch { }
            }
            try { File.Delete(bak); } catch { }
        }
    }

    /// <summary>
    /// Copy and move go through DoTransfer; link creates shortcuts in targetDir. The status bar
    /// reports results only for the link path.
    /// </summary>
    private async Task DropInto(List<string> srcs, string? targetDir, DropMode mode)
    {
        if (mode != DropMode.Link)
        {
            // Dropping items back into their own local folder is a no-op;
            // drops involving cloud paths always transfer.
            if (!(LauncherAvalonia.Vfs.MountRegistry.IsCloud(targetDir) 
                || srcs.Any(LauncherAvalonia.Vfs.MountRegistry.IsCloud)))
            {
                // For purely local drops, a source whose parent is already targetDir is dropped
                // from the list, so dragging a file onto its own folder does not duplicate it.
                srcs = srcs.Where(p => !SameParentDir(p, targetDir)).ToList();
                if (srcs.Count == 0)
                    return;
            }
            await DoTransfer(srcs, targetDir, mode == DropMode.Move);
            return;
        }

        // a link drop makes a shortcut in the target folder
        if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir))
            return;
        // ok and fail count results. Sources that no longer exist are skipped without being
        // counted, and only the last error message is kept for the summary.
        int ok = 0, fail = 0;
        string lastErr = "";
        foreach (var src in srcs)
        {
            try
            {
                if (!Directory.Exists(src) && !File.Exists(src))
                    continue;
                // Trimming the trailing separator makes a folder path like "C:\foo\" yield "foo"
                // rather than an empty name.
                var name = Path.GetFileName(src.TrimEnd(Path.DirectorySeparatorChar));
                // The shortcut always gets a .lnk suffix on top of the full name. For example,
                // "a.txt" gives "a.txt.lnk", or "a.txt (2).lnk" if that name is taken.
                var link = UniquePath(Path.Combine(targetDir, name + ".lnk"));
                if (!Shell.CreateShortcut(src, link))
                {
                    fail++;
                    lastErr = "创建快捷方式失败";
                    continue;
                }
                ok++;
            }
            catch (Exception ex)
            {
                fail++;
                lastErr = ex.Message;
            }
        }

        Refresh();
        SetStatus(fail > 0
            ? $"创建快捷方式 {ok} 项，{fail} 项失败：{lastErr}"
            : $"已创建快捷方式 {ok} 项");
    }

    /// <summary>
    /// Returns path itself when nothing exists there. Otherwise it returns the first free "name
    /// (i).ext" for i from 2 to 999, checking both files and folders.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            return path;
        var dir = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // If every candidate is taken, the loop ends and the original, occupied path is returned.
        for (int i = 2; i < 1000; i++)
        {
            var cand = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(cand) && !Directory.Exists(cand))
                return cand;
        }
        return path;
    }

    // IStorageItems for OS drag-out. Prefer the provider's own items and
    // fall back to BCL-backed wrappers when its lookup fails.
    private async Task<List<IStorageItem>> ToStorageItems(IEnumerable<string> paths)
    {
        // With no StorageProvider the list stays empty, and the caller then starts no drag.
        var list = new List<IStorageItem>();
        var sp = StorageProvider;
        if (sp == null)
            return list;
        foreach (var p in paths)
        {
            IStorageItem? it = null;
            try
            {
                // Paths are turned into file URIs. A lookup that throws or returns null falls
                // through to BclWrap, and a path that neither route can wrap is left out, so the
                // list can be shorter than the input.
                it = Directory.Exists(p)
                    ? (IStorageItem?)await sp.TryGetFolderFromPathAsync(new Uri(p))
                    : await sp.TryGetFileFromPathAsync(new Uri(p));
            }
            catch { }
            // ??= calls BclWrap only when the provider gave nothing, keeping the provider's item
            // whenever it has one.
            it ??= BclWrap(p);
            if (it != null)
                list.Add(it);
        }
        return list;
    }

    // Avalonia's BCL-backed storage wrappers are internal; reflect them out.
    private static IStorageItem? BclWrap(string p)
    {
        try
        {
            // The constructor is found with public and non-public instance binding and given a
            // DirectoryInfo or FileInfo. A missing type, a missing path or any reflection error
            // yields null.
            if (Directory.Exists(p) && _bclFolderT != null)
                return Activator.CreateInstance(_bclFolderT, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { new DirectoryInfo(p) }, null) as IStorageItem;
            if (File.Exists(p) && _bclFileT != null)
                return Activator.CreateInstance(_bclFileT, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { new FileInfo(p) }, null) as IStorageItem;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Wires one list row both as a drag source and as a drop target. isUp marks the ".." row, and
    /// e is the row's entry, which is null or ignored for that row.
    /// </summary>
    private void WireRowDrag(Border row, Entry? e, bool isUp)
    {
        row.AddHandler(InputElement.PointerMovedEvent, async (_, pe) =>
        {
            if (_dragging)
                return; // already have a DragDrop going
            if (_inlineRenaming)
                return; // don't drag while editing a name
            if (!pe.GetCurrentPoint(row).Properties.IsLeftButtonPressed)
                return;
            // Distance is measured in window coordinates from _pressPt. Each axis must move at
            // least 10 pixels: from (100,100), a move to (105,109) is ignored, while (111,100)
            // starts a drag.
            var pos = pe.GetPosition(this);
            if (Math.Abs(pos.X - _pressPt.X) < 10 && Math.Abs(pos.Y - _pressPt.Y) < 10)
                return; // below the drag threshold - ignore
            var paths = SelectedEntries().Select(x => x.FullPath)
                .Where(p => !string.IsNullOrEmpty(p)).ToList();
            if (paths.Count == 0)
                return;

            // Set before the first await so that further PointerMoved events during the drag
            // return at once. The finally block clears it along with _dragCloudPaths.
            _dragging = true;
            _pendingCtrlToggle = -1;
            CancelRenameClick();
            try
            {
                if (_pressArgs == null)
                    return;
                // A selection made only of cloud paths is carried as newline-joined text with Copy
                // only. The paths are also kept in _dragCloudPaths, so a drop inside this window
                // downloads them through DoDrop.
                if (paths.All(LauncherAvalonia.Vfs.MountRegistry.IsCloud))
                {
                    _dragCloudPaths = paths;
                    var cloudData = new DataTransfer();
                    cloudData.Add(DataTransferItem.CreateText(string.Join("\n", paths)));
                    await DragDrop.DoDragDropAsync(_pressArgs, cloudData, DragDropEffects.Copy);
                }
                else if (OperatingSystem.IsLinux())
                {
                    await StartLinuxDragOut(paths, pe);
                }
                else if (OperatingSystem.IsWindows())
                {
                    // The Avalonia pointer capture and ReleaseCapture are both released before the
                    // native drag is handed the window handle, or zero when the handle is
                    // unavailable. Only a Failed result is reported.
                    _pressArgs.Pointer.Capture(null);
                    ReleaseCapture();
                    var drop = LauncherAvalonia.Platform.Windows.WindowsShellDragSource.DoDragDrop(TryGetPlatformHandle()?.Handle ?? IntPtr.Zero, paths, out var derr);
                    if (drop == LauncherAvalonia.Platform.Windows.WindowsShellDragSource.DragResult.Failed)
                        SetStatus("拖放失败：" + derr);
                }
                else
                {
                    // On other platforms the drag offers copy, link and move; it starts only if at
                    // least one path could be wrapped as a storage item.
                    var items = await ToStorageItems(paths);
                    if (items.Count > 0)
                    {
                        var data = new DataTransfer();
                        foreach (var it in items)
                            data.Add(DataTransferItem.CreateFile(it));
                        await DragDrop.DoDragDropAsync(_pressArgs, data, DragDropEffects.Copy | DragDropEffects.Link | DragDropEffects.Move);
                    }
                }
            }
            catch (Exception ex)
            {
                Program.LogCrash("MainWindow.FileDragOut", ex);
                SetStatus("拖放失败：" + ex.Message);
            }
            finally
            {
                _dragging = false;
                _dragCloudPaths = null;
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The ".." row only becomes a drop target when the current location is a real directory
        // whose parent exists. For example, "/home/u/docs/" is trimmed to "/home/u/docs", giving
        // "/home/u".
        if (isUp)
        {
            // In a real directory, ".." means that directory's parent.
            if (InRealDir)
            {
                var pd = Path.GetDirectoryName(_current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (pd != null && Directory.Exists(pd))
                    WireFolderDropTarget(row, pd);
            }
            return;
        }
        // No entry row accepts drops in the Computer view.
        if (e == null || _current == Computer)
            return;

        if (e.IsDir)
            WireFolderDropTarget(row, e.FullPath);
        else if (IsRunnable(e.FullPath))
        {
            // A runnable file accepts drops with the effect DragEffectFor computes for a program
            // target; the drop runs it with the dropped paths through DropOnProgram.
            DragDrop.SetAllowDrop(row, true);
            row.AddHandler(DragDrop.DragOverEvent, (_, de) =>
            {
                de.DragEffects = DragEffectFor(de, null, dropOnProgram: true);
                SetDropHighlight(row, true);
                de.Handled = true;
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            row.AddHandler(DragDrop.DragLeaveEvent, (_, _) =>
                SetDropHighlight(row, false), RoutingStrategies.Direct | RoutingStrategies.Bubble);
            row.AddHandler(DragDrop.DropEvent, (_, de) =>
            {
                SetDropHighlight(row, false);
                de.Handled = true;
                DropOnProgram(de, e.FullPath);
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }
        else if (IsArchiveAny(e.FullPath))
        {
            // Any archive row shows a Copy effect on hover. The format is checked only at drop
            // time, so other archive types are refused with a status message.
            DragDrop.SetAllowDrop(row, true);
            row.AddHandler(DragDrop.DragOverEvent, (_, de) =>
            {
                de.DragEffects = DragDropEffects.Copy;
                SetDropHighlight(row, true);
                de.Handled = true;
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            row.AddHandler(DragDrop.DragLeaveEvent, (_, _) =>
                SetDropHighlight(row, false), RoutingStrategies.Direct | RoutingStrategies.Bubble);
            row.AddHandler(DragDrop.DropEvent, async (_, de) =>
            {
                SetDropHighlight(row, false);
                de.Handled = true;
                if (!IsArchiveZip(e.FullPath))
                {
                    SetStatus("暂不支持向该压缩格式添加（当前仅支持 zip）");
                    return;
                }
                var files = DropPaths(de);
                if (files.Count == 0)
                    return;
                var zipName = Path.GetFileName(e.FullPath);
                string extra;
                // Entry count and total uncompressed size are read before asking. If the zip
                // cannot be read, the question still appears, with a note that the archive
                // information is unavailable.
                try
                {
                    int entries = 0;
                    long decomp = 0;
                    using (var za = System.IO.Compression.ZipFile.OpenRead(e.FullPath))
                        foreach (var en in za.Entries) { entries++; decomp += en.Length; }
                    extra = $"\n（当前包内 {entries} 项，解压后约 {FmtSize(decomp)}）";
                }
                catch { extra = "\n（无法读取包信息）"; }
                // Nothing is written unless the user confirms.
                if (!await Confirm("添加到压缩包", $"是否将 {files.Count} 个文件添加到压缩包 {zipName}？{extra}"))
                    return;
                try
                {
                    var n = AddFilesToZip(e.FullPath, files);
                    SetStatus($"已添加 {n} 项到 {zipName}");
                }
                catch (Exception ex)
                {
                    SetStatus("添加失败：" + ex.Message);
                }
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }
    }

    // X11 outbound drag for Linux: a small ghost window follows the cursor
    // and the drop goes wherever the pointer is.
    private async Task StartLinuxDragOut(List<string> paths, PointerEventArgs pe)
    {
        // The second constructor argument is passed as false. A source with no usable paths
        // returns at once, without changing the cursor or showing a ghost.
        var src = new LauncherAvalonia.Platform.Linux.X11DragSource(paths, false);
        if (!src.HasPaths)
            return;
        var onScreen = this.PointToScreen(pe.GetPosition(this));
        // The X11 source is started at the pointer's screen position; if it fails to start, the
        // method returns with nothing to undo.
        if (!src.Start(onScreen.X, onScreen.Y))
            return;

        // Keep a drag cursor and a follower window so the drag is visible.
        var prevCursor = Cursor;
        Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand);
        var ghost = ShowDragGhost(paths, onScreen.X, onScreen.Y);

        // The method awaits this task, which Finish completes. Because TrySetResult ignores later
        // calls, Finish can run more than once without throwing.
        var tcs = new TaskCompletionSource();
        EventHandler<PointerEventArgs>? onMove = null;
        EventHandler<PointerReleasedEventArgs>? onUp = null;
        EventHandler<KeyEventArgs>? onKey = null;
        // Detaches all three window handlers, restores the saved cursor and closes the ghost, so
        // no state from the drag outlives it.
        void Finish()
        {
            RemoveHandler(InputElement.PointerMovedEvent, onMove);
            RemoveHandler(InputElement.PointerReleasedEvent, onUp);
            RemoveHandler(InputElement.KeyDownEvent, onKey);
            Cursor = prevCursor;
            try { ghost?.Close(); } catch { }
            tcs.TrySetResult();
        }
        // A drop back inside this explorer becomes an internal move into
        // that folder.
        string? inAppDir = null;
        bool didInApp = false;
        bool released = false;
        // After release, moves are ignored; if the source rejects a move, the drag is ended.
        onMove = (_, ev) =>
        {
            if (released)
                return;
            if (!src.Move(this.PointToScreen(ev.GetPosition(this))))
                Finish();
        };
        // At release, a folder row under the pointer that is not one of the dragged paths wins
        // over external windows.
        onUp = (_, ev) =>
        {
            released = true;
            // The in-app target is taken from the folder row under the pointer at release.
            var (_, upDir) = HitFolderTarget(ev.GetPosition(this));
            inAppDir = upDir != null && !paths.Contains(upDir) ? upDir : null;
            if (inAppDir != null)
            {
                // The internal move starts only when src.Finish reports success. It is started
                // without awaiting, so Finish runs immediately.
                didInApp = src.Finish();
                if (didInApp)
                    _ = DropInto(new List<string>(paths), inAppDir, DropMode.Move);
                Finish();
                return;
            }
            // For an external drop, the KDE target activation runs only if a target was seen and
            // the data delivered; it is also not awaited.
            src.Finish();
            if (src.SawTarget && src.Delivered && src.DropTarget is { } target)
                _ = KdeActivateDropTarget(src, target);
            Finish();
        };
        // Escape cancels the X11 drag and runs the same cleanup as a release.
        onKey = (_, ev) =>
        {
            if (ev.Key == Key.Escape)
            {
                src.Cancel();
                Finish();
            }
        };
        // Handlers are attached to the window with Tunnel as well as Bubble, so they see pointer
        // and key events before any child can handle them.
        AddHandler(InputElement.PointerMovedEvent, onMove, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
        AddHandler(InputElement.PointerReleasedEvent, onUp, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
        AddHandler(InputElement.KeyDownEvent, onKey, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);

        // A folder row of our own under the pointer is an in-app drop target.
        var hitPt = pe.GetPosition(this);
        var (hitRow, hitDir) = HitFolderTarget(hitPt);
        // Highlighted from the position where the drag starts; the release position decides the
        // target. A folder that is itself being dragged never becomes the target.
        if (hitDir != null && !paths.Contains(hitDir))
        {
            inAppDir = hitDir;
            SetDropHighlight(hitRow!, true);
        }

        // Resumes after release, Escape or a rejected move; the status check below uses the flags
        // set by those handlers.
        await tcs.Task;

        // Nothing under the final pointer position accepted the drop.
        if (!src.SawTarget && !didInApp)
        {
            // The message shown depends on whether the session is Wayland or X11.
            SetStatus(LauncherAvalonia.Platform.Linux.LinuxSession.IsWayland
                ? "拖放没生效：当前是 Wayland 会话，跨窗口拖放暂不支持，请改用 X11/Xorg(Xorg) 会话登录后再拖。"
                : "拖放没生效：指针下没有接受拖放的目标窗口(目标应用未就绪或不支持拖放)。");
        }
    }

    // Small stateless follower window carrying the dragged item names.
    private Window? ShowDragGhost(List<string> paths, int x, int y)
    {
        // Any failure while building or showing the window returns null, and the drag continues
        // without a ghost.
        try
        {
            // The label uses the first path's name with trailing separators trimmed, plus the
            // total count when several items are dragged.
            var first = paths.Count > 0 ? Path.GetFileName(paths[0].TrimEnd('/', '\\')) : "";
            var label = paths.Count > 1 ? $"拖 {paths.Count} 项：{first} …" : first;
            var win = new Window
            {
                WindowDecorations = WindowDecorations.None,
                Topmost = true,
                ShowInTaskbar = false,
                CanResize = false,
                ShowActivated = false,
                Background = null,
                TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            };
            win.SizeToContent = SizeToContent.WidthAndHeight;
            win.Focusable = false;
            // The window is placed 12 pixels right of and below the given screen point, so it does
            // not sit under the pointer.
            win.Position = new PixelPoint(x + 12, y + 12);
            win.Content = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xe6, 0x25, 0x2b, 0x3b)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0x4f, 0xac, 0xfe)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 5),
                Child = new TextBlock
                {
                    Text = label,
                    Foreground = Brushes.White,
                    FontSize = 12,
                },
            };
            win.Show();
            return win;
        }
        catch
        {
            return null;
        }
    }
}
