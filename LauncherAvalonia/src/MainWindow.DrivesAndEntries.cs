/*
 * Shows the modal prompts for executables and scripts, builds the undecorated dialog windows, and
 * can render two dialogs off-screen to PNG files as a self-test. It also finds and classifies
 * drives on Windows, macOS and Linux, and lists a folder or the drive view into sorted Entry
 * lists, either into the window's fields or as a returned list with an error message. It can also
 * add an empty file or folder entry to a zip archive, keeping a backup copy until the write
 * finishes. The prompt methods wait on ShowDialog and read a local result that the button handlers
 * set just before closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia;

public partial class MainWindow : Window, INativeFileOps
{
    /// <summary>
    /// Builds the executable prompt inline, unlike the script prompt. The result starts as Cancel,
    /// so closing the window without a button, for example with a key, also counts as cancel. The
    /// buttons are added cancel-first into a right-aligned horizontal panel, so "run" ends up
    /// rightmost.
    /// </summary>
    private async Task<(ExecChoice Choice, bool Remember)> PromptRunExecutable(string path)
    {
        var name = System.IO.Path.GetFileName(path);
        var text = new TextBlock { Text = $"“{name}”是一个可执行文件。\n要如何处理？", FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = _text, Margin = new Thickness(0, 0, 0, 14) };
        var remember = new CheckBox { Content = "记住选择，以后双击可执行文件直接运行（不再询问）", FontSize = 12.5, Margin = new Thickness(0, 0, 0, 14) };
        var run = DialogButton("直接运行", true); var term = DialogButton("在终端运行", false); var openAsText = DialogButton("打开为文本", false); var cancel = DialogButton("取消", false);
        var bottom = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Orientation = Orientation.Horizontal, Spacing = 8 };
        bottom.Children.Add(cancel); bottom.Children.Add(openAsText); bottom.Children.Add(term); bottom.Children.Add(run);
        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(text); body.Children.Add(remember); body.Children.Add(bottom);
        var dlg = NewDialog("可执行文件", body, 460, 196);
        var result = ExecChoice.Cancel;
        run.Click += (_, _) => { result = ExecChoice.Run; dlg.Close(); };
        term.Click += (_, _) => { result = ExecChoice.RunInTerminal; dlg.Close(); };
        openAsText.Click += (_, _) => { result = ExecChoice.OpenAsText; dlg.Close(); };
        cancel.Click += (_, _) => { result = ExecChoice.Cancel; dlg.Close(); };
        // Focus is requested once the button is in the visual tree, because focusing it before
        // attachment would have no effect.
        run.AttachedToVisualTree += (_, _) => run.Focus();
        await dlg.ShowDialog(this);
        // IsChecked is a nullable bool, and a null state counts as not remembered.
        return (result, remember.IsChecked ?? false);
    }

    private async Task<(ScriptChoice Choice, bool Remember)> PromptOpenScript(string path)
    {
        // The builder only returns the controls; click handlers are attached here so the self-test
        // can reuse the same builder without wiring any actions.
        var dlg = BuildScriptDialog(path, out var edit, out var term, out var cancel, out var remember);
        var result = ScriptChoice.Cancel;
        edit.Click += (_, _) => { result = ScriptChoice.Edit; dlg.Close(); };
        term.Click += (_, _) => { result = ScriptChoice.Terminal; dlg.Close(); };
        cancel.Click += (_, _) => { result = ScriptChoice.Cancel; dlg.Close(); };
        edit.AttachedToVisualTree += (_, _) => edit.Focus();
        await dlg.ShowDialog(this);
        return (result, remember.IsChecked ?? false);
    }

    // The "ask what to do with this script" dialog.
    private Window BuildScriptDialog(string path, out Button edit, out Button term, out Button cancel, out CheckBox remember)
    {
        var name = System.IO.Path.GetFileName(path);
        var text = new TextBlock { Text = $"“{name}”是一个脚本。\n要如何打开？", FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = _text, Margin = new Thickness(0, 0, 0, 14) };
        remember = new CheckBox { Content = "记住我的选择（以后双击脚本不再询问）", FontSize = 12.5, Margin = new Thickness(0, 0, 0, 14) };
        // The primary button gets the "new" style class and the others get "outline", matching the
        // classes named on NewDialog.
        Button MkBtn(string t, bool primary) => new() { Content = t, Height = 32, MinWidth = 84, Classes = { primary ? "new" : "outline" }, HorizontalContentAlignment = HorizontalAlignment.Center };
        edit = MkBtn("用编辑器打开", true);
        term = MkBtn("在终端运行", false);
        cancel = MkBtn("取消", false);
        var bottom = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Orientation = Orientation.Horizontal, Spacing = 8 };
        // Added left to right as cancel, terminal, edit, so the primary edit button sits at the
        // far right.
        bottom.Children.Add(cancel); bottom.Children.Add(term); bottom.Children.Add(edit);
        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(text); body.Children.Add(remember); body.Children.Add(bottom);
        return NewDialog("打开脚本", body, 460, 192);
    }

    // Render-test the borderless dialogs off-screen and save PNGs, then exit.
    public async Task RunDialogSelfTest()
    {
        // PNGs go to a fixed folder under the system temp directory, overwriting the previous
        // run's images.
        var outDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "le-dlgtest");
        // A failure here is ignored; the later Save would then throw inside ShotDialog and be
        // logged there instead.
        try { Directory.CreateDirectory(outDir); } catch { }
        // The sample path only supplies the file name shown in the text, and the out controls are
        // discarded because nothing is clicked.
        await ShotDialog(BuildScriptDialog("/home/user/deploy.sh", out _, out _, out _, out _), System.IO.Path.Combine(outDir, "dlg-script.png"));
        await ShotDialog(BuildExitConfirmDialog(out _, out _), System.IO.Path.Combine(outDir, "dlg-exit.png"));
        // Ends the whole process once both images are written, so this is only for a test launch
        // mode.
        Environment.Exit(0);
    }
    private async Task ShotDialog(Window dlg, string png)
    {
        // Shown non-modally so the method can keep running, and the delay gives layout and first
        // render time to settle the window size.
        dlg.Show(this);
        await Task.Delay(500);
        try
        {
            var size = dlg.Bounds.Size;
            // Bounds are rounded up and clamped to at least 1, so a width of 460.2 gives 461
            // pixels and a zero-size window still gives a 1x1 bitmap.
            int w = Math.Max(1, (int)Math.Ceiling(size.Width));
            int h = Math.Max(1, (int)Math.Ceiling(size.Height));
            var rt = new RenderTargetBitmap(new PixelSize(w, h), new Avalonia.Vector(96, 96));
            // Measure and arrange to the current size just before rendering, so the bitmap holds
            // the laid-out controls at 96 DPI.
            dlg.Measure(size); dlg.Arrange(new Rect(size));
            rt.Render(dlg);
            rt.Save(png);
        }
        catch (Exception ex) { Program.LogCrash("ShotDialog", ex); }
        // Closing happens whether or not the capture succeeded, and the short pause lets the
        // window go away before the next dialog opens.
        dlg.Close();
        await Task.Delay(150);
    }

    // Act on the user's ScriptChoice — either open in the editor (prompting
    // when no opener exists) or run it in a terminal window.
    private void OpenScript(string path, ScriptChoice choice)
    {
        // Terminal goes straight to the shell runner; every other choice reaches here only as Edit
        // and opens in the editor.
        if (choice == ScriptChoice.Terminal) { Shell.RunInTerminal(path); return; }

        // The no-opener callback is posted to the UI dispatcher, so the follow-up prompt is built
        // on the UI thread whichever thread invokes it.
        Shell.Open(path, useEditor: true, onNoOpener: () => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            NoOpenerPrompt(path)));
    }

    private async Task HandleScriptPrompt(string path)
    {
        var (choice, remember) = await PromptOpenScript(path);
        // Cancel returns before the settings are touched, so ticking "remember" and then
        // cancelling saves nothing.
        if (choice == ScriptChoice.Cancel) return;
        if (remember)
        {
            // Only two stored values exist, "terminal" or "edit", written and saved before the
            // script is opened.
            _settings.ScriptAction = choice == ScriptChoice.Terminal ? "terminal" : "edit";
            _settings.Save();
        }
        OpenScript(path, choice);
    }

    // ---- custom confirm dialogs -----------------------------------------
    // Plain undecorated windows styled with the bundled button classes
    // (new / outline).
    private Window NewDialog(string title, Control content, double w, double h)
    {
        // The title sits above the caller's content inside one rounded, bordered surface, because
        // the window has no system title bar.
        var head = new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = _text, Margin = new Thickness(20, 16, 20, 2) };
        var inner = new Border { Background = Res("B.Surface", Brushes.White), BorderBrush = Res("B.BorderStrong", Brushes.Gray), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10) };
        var innerStack = new StackPanel(); innerStack.Children.Add(head); innerStack.Children.Add(content);
        inner.Child = innerStack;
        // SizeToContent grows the height to fit the content, so h is only a minimum, while w stays
        // the fixed width. Missing theme resources fall back to white, gray or the default font.
        return new Window
        {
            Width = w, MinHeight = h, CanResize = false, ShowInTaskbar = false,
            SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowDecorations = WindowDecorations.None, FontFamily = this.TryFindResource("F.App", out var f) && f is FontFamily fa ? fa : FontFamily.Default,
            Background = Res("B.Surface", Brushes.White),
            Content = inner,
        };
    }

    /// <summary>
    /// Any reparse point counts as a link, so both symbolic links and other reparse-point entries
    /// get the link flag.
    /// </summary>
    private static bool IsLinkAttr(FileAttributes a) => a.HasFlag(FileAttributes.ReparsePoint);

    private static bool MeaningfulDrive(DriveInfo d)
    {
        // On Windows every drive is kept; filtering only applies to Unix mount lists.
        if (OperatingSystem.IsWindows()) return true;
        try
        {
            var mount = d.RootDirectory.FullName;
            if (OperatingSystem.IsMacOS())
            {
                // On macOS only the root volume and mounts under /Volumes/ are shown.
                if (mount == "/") return true;
                return mount.StartsWith("/Volumes/", StringComparison.Ordinal);
            }
            if (mount == "/") return true;
            // Linux keeps root, then drops mounts under snap, docker, proc, sys, dev and run
            // prefixes, and then drops pseudo filesystems and any "fuse." type. For example
            // "/home" on ext4 passes and "/proc" is dropped.
            if (mount.StartsWith("/snap/", StringComparison.Ordinal) || mount.StartsWith("/var/snap", StringComparison.Ordinal)
                || mount.StartsWith("/var/lib/docker", StringComparison.Ordinal) || mount.StartsWith("/proc", StringComparison.Ordinal)
                || mount.StartsWith("/sys", StringComparison.Ordinal) || mount.StartsWith("/dev", StringComparison.Ordinal)
                || mount.StartsWith("/run", StringComparison.Ordinal)) return false;
            var fmt = d.DriveFormat;
            if (_pseudoFs.Contains(fmt) || fmt.StartsWith("fuse.", StringComparison.OrdinalIgnoreCase)) return false;
        }
        catch { }
        return true;
    }

    private static DriveInfo[] RealDrives()
    {
        // If drive enumeration itself throws, the drive view simply shows no drives.
        try { return DriveInfo.GetDrives().Where(MeaningfulDrive).ToArray(); }
        catch { return Array.Empty<DriveInfo>(); }
    }

    private static DCat DriveCat(DriveInfo d)
    {
        if (OperatingSystem.IsWindows())
            return d.DriveType switch { DriveType.Fixed => DCat.Fixed, DriveType.Removable => DCat.Removable, DriveType.CDRom => DCat.CDRom, DriveType.Network => DCat.Network, _ => DCat.Other };
        // macOS has no drive-type lookup here: root is fixed and every other mount is reported as
        // removable.
        if (OperatingSystem.IsMacOS())
            return d.RootDirectory.FullName == "/" ? DCat.Fixed : DCat.Removable;
        return LinuxDriveCat(d.RootDirectory.FullName);
    }

    private static DCat LinuxDriveCat(string mount)
    {
        // An unknown mount or unreadable /proc/mounts gives an empty type and therefore Other.
        // Network types win before the device check, and only real /dev/ devices are tested for
        // removability.
        var (fs, fsType) = LinuxMount(mount);
        if (string.IsNullOrEmpty(fsType)) return DCat.Other;
        if (_netFs.Contains(fsType)) return DCat.Network;
        if (fsType == "iso9660" || fsType == "udf") return DCat.CDRom;
        if (fs.StartsWith("/dev/", StringComparison.Ordinal))
            return LinuxRemovable(fs) ? DCat.Removable : DCat.Fixed;
        return DCat.Other;
    }

    private static (string fs, string fsType) LinuxMount(string mount)
    {
        try
        {
            // Each line has space-separated fields: source device, mount point, filesystem type.
            // The first line whose unescaped mount point matches is returned.
            foreach (var line in File.ReadLines("/proc/mounts"))
            {
                var p = line.Split(' ');
                if (p.Length >= 3 && UnescapeMount(p[1]) == mount) return (p[0], p[2]);
            }
        }
        catch { }
        return ("", "");
    }

    /// <summary>
    /// Reverses the octal escapes that /proc/mounts uses for space, tab and backslash, so
    /// "/media/My\040Disk" compares equal to "/media/My Disk".
    /// </summary>
    private static string UnescapeMount(string s) => s.Replace("\\040", " ").Replace("\\011", "\t").Replace("\\134", "\\");
    private static bool LinuxRemovable(string dev)
    {
        try
        {
            // The device name without its /dev/ prefix is reduced to the whole-disk name that
            // sysfs lists under /sys/block.
            var name = dev["/dev/".Length..];
            string bd;
            // These families mark partitions with a "p" before the number, so "nvme0n1p2" is cut
            // at that "p" to "nvme0n1"; a name with no "p" is used as is.
            if (name.StartsWith("nvme") || name.StartsWith("mmcblk") || name.StartsWith("loop"))
            {
                var i = name.IndexOf('p');
                bd = i > 0 ? name[..i] : name;
            }
            else bd = name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            var flag = "/sys/block/" + bd + "/removable";
            // The kernel's removable flag is "1" for removable media; a missing flag file or any
            // error means not removable.
            if (File.Exists(flag)) return File.ReadAllText(flag).Trim() == "1";
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Fixed and Other share the fallback label here, while DriveTypeNameC gives Fixed its own
    /// label.
    /// </summary>
    private static string DefaultDriveNameC(DCat c) => c switch {
        DCat.Removable => "可移动磁盘",
        DCat.CDRom => "光盘驱动器",
        DCat.Network => "网络驱动器",
        _ => "本地磁盘"
    };

    private static string DriveTypeNameC(DCat c) => c switch {
        DCat.Removable => "可移动存储",
        DCat.CDRom => "光驱",
        DCat.Network => "网络位置",
        DCat.Fixed => "本地磁盘",
        _ => "驱动器"
    };

    /// <summary>
    /// Replaces the list and clears the error before loading, so a failed load leaves an empty or
    /// partial list plus _loadError instead of stale entries.
    /// </summary>
    private void LoadEntries() {
        _entries = new();
        _loadError = null;
        // The Computer pseudo-location lists drives in enumeration order and returns before
        // sorting.
        if (_current == Computer) {
            foreach (var d in RealDrives()) {
                // A ready drive with a label shows it, otherwise a generic local-disk name is
                // used, and the trailing backslash is trimmed, so label "Data" on "D:\" shows as
                // "Data (D:)".
                var name = d.IsReady && !string.IsNullOrEmpty(d.VolumeLabel) ? $"{d.VolumeLabel} ({d.Name.TrimEnd('\\')})" : $"本地磁盘 ({d.Name.TrimEnd('\\')})";
                long size = 0;
                var info = "本地磁盘";
                // A drive that is not ready keeps size 0 and a not-ready note; an exception while
                // reading sizes keeps whatever was set so far.
                try { if (d.IsReady) { size = d.TotalSize; info = $"{FmtSize(d.AvailableFreeSpace)} 可用，共 {FmtSize(d.TotalSize)}"; } else info = "未就绪"; } catch { }
                _entries.Add(new Entry(name, d.RootDirectory.FullName, true, size, default, "\uEDA2", true, info, false));
            }
            return;
        }
        try {
            var di = new DirectoryInfo(_current);
            foreach (var d in di.EnumerateDirectories()) {
                if (IsHiddenSkipped(d.Attributes)) continue;
                // Folders get size 0, and their times are read through SafeTime so one unreadable
                // timestamp does not stop the listing.
                _entries.Add(new Entry(d.Name, d.FullName, true, 0, SafeTime(() => d.LastWriteTime), "\uE8B7", false, "", IsLinkAttr(d.Attributes)));
            }
            foreach (var f in di.EnumerateFiles()) {
                if (IsHiddenSkipped(f.Attributes)) continue;
                _entries.Add(new Entry(f.Name, f.FullName, false, SafeSize(f), SafeTime(() => f.LastWriteTime), GlyphFor(f.Extension), false, "", IsLinkAttr(f.Attributes)));
            }
            SortEntries();
        } catch (Exception ex) { _loadError = ex.Message; }
    }

    private void SortEntries() => SortItems(_entries, _sortKey, _sortAsc);

    private static void SortItems(List<Entry> items, SortKey key, bool asc) {
        // Picks the primary comparer by key, with Name as the fallback for any other key.
        Comparison<Entry> by = key switch {
            SortKey.Size      => (a, b) => a.Size.CompareTo(b.Size),
            SortKey.Type      => (a, b) => string.Compare(TypeOf(a), TypeOf(b), StringComparison.OrdinalIgnoreCase),
            SortKey.Modified  => (a, b) => a.Modified.CompareTo(b.Modified),
            _                 => (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
        };
        items.Sort((a, b) => {
            // Folders are placed before files without regard to asc, so descending order never
            // moves files above folders.
            if (a.IsDir != b.IsDir) return a.IsDir ? -1 : 1;
            var c = by(a, b);
            // Equal primary keys fall back to case-insensitive name, and the negation for
            // descending reverses that tie-break too.
            if (c == 0) c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            return asc ? c : -c;
        });
    }

    /// <summary>
    /// Entries with the Hidden or System attribute are hidden unless showHidden is set.
    /// </summary>
    private static bool HiddenSkipped(FileAttributes a, bool showHidden) => !showHidden && (a.HasFlag(FileAttributes.Hidden) || a.HasFlag(FileAttributes.System));

    /// <summary>
    /// A static counterpart of LoadEntries that returns its list and error instead of writing
    /// fields. Cancellation is rethrown, while any other failure returns the entries gathered so
    /// far, unsorted, with the error message.
    /// </summary>
    private static (List<Entry> Items, string? Err) EnumerateDir(string path, SortKey key, bool asc, bool showHidden, CancellationToken ct = default, Action<int>? onProgress = null) {
        var items = new List<Entry>();
        try {
            // Inaccessible entries are skipped silently, and AttributesToSkip is cleared because
            // the default would drop hidden and system items before HiddenSkipped can apply the
            // user's setting.
            var opts = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
            foreach (var d in Directory.EnumerateDirectories(path, "*", opts)) {
                ct.ThrowIfCancellationRequested();
                try {
                    var name = System.IO.Path.GetFileName(d);
                    // Entries that yield no file name are skipped, as is any single entry whose
                    // attributes or times throw.
                    if (string.IsNullOrEmpty(name)) continue;
                    var fa = File.GetAttributes(d);
                    if (HiddenSkipped(fa, showHidden)) continue;
                    items.Add(new Entry(name, d, true, 0, SafeTime(() => Directory.GetLastWriteTime(d)), Glyphs.Folder, false, "", IsLinkAttr(fa)));
                    // Progress fires each time the count reaches a multiple of 512, for example at
                    // 512 and 1024, not for every item.
                    if ((items.Count & 511) == 0) onProgress?.Invoke(items.Count);
                } catch { }
            }
            foreach (var f in Directory.EnumerateFiles(path, "*", opts)) {
                ct.ThrowIfCancellationRequested();
                try {
                    var name = System.IO.Path.GetFileName(f);
                    if (string.IsNullOrEmpty(name)) continue;
                    var fi = new FileInfo(f);
                    if (HiddenSkipped(fi.Attributes, showHidden)) continue;
                    items.Add(new Entry(name, f, false, SafeSize(fi), SafeTime(() => fi.LastWriteTime), GlyphFor(fi.Extension), false, "", IsLinkAttr(fi.Attributes)));
                    if ((items.Count & 511) == 0) onProgress?.Invoke(items.Count);
                } catch { }
            }
            // One last cancellation check before the sort, so a cancelled request never pays for
            // sorting.
            ct.ThrowIfCancellationRequested();
            SortItems(items, key, asc);
            return (items, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return (items, ex.Message); }
    }

    private static void CreateEmptyArchiveEntry(string archivePath, string inner, string name, bool directory)
    {
        // Names with a path separator, ".", or ".." are rejected so the new entry stays directly
        // inside the target folder.
        if (name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name is "." or "..") throw new IOException("名称不能包含路径分隔符");
        // The inner folder is normalised to forward slashes without edge slashes, so inner
        // "docs\sub\" with name "a.txt" gives "docs/sub/a.txt"; a folder entry gets a trailing
        // "/".
        var entryName = string.IsNullOrEmpty(inner) ? name : inner.Replace('\\', '/').Trim('/') + "/" + name;
        if (directory) entryName += "/";
        // A unique backup name beside the archive keeps the original bytes until the update is
        // known to have been written.
        var backup = $"{archivePath}.light-explorer-{Guid.NewGuid():N}.bak";
        File.Copy(archivePath, backup, false);
        var committed = false;
        try
        {
            using var zip = ZipFile.Open(archivePath, ZipArchiveMode.Update);
            // The duplicate check ignores case; throwing here leaves committed false, so the
            // backup is copied back.
            if (zip.Entries.Any(e => e.FullName.Equals(entryName, StringComparison.OrdinalIgnoreCase))) throw new IOException("同名项目已存在");
            zip.CreateEntry(entryName);
            // The archive is written when it is disposed, so only a finished write counts as committed.
            zip.Dispose();
            committed = true;
        }
        finally
        {
            // Restore and cleanup errors are swallowed, so the first exception is the one the
            // caller sees and the backup file is always attempted to be removed.
            if (!committed) { try { File.Copy(backup, archivePath, true); } catch { } }
            try { File.Delete(backup); } catch { }
        }
    }
}
