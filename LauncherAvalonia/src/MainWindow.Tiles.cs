/*
 * Builds the visual pieces of the main file pane: drive cards for the computer home, rows, tiles
 * and icon cells for folder views, and the icons inside them. BuildRows picks a renderer from the
 * current location and view mode, after resetting the row and selection state. Icons come from
 * shell icons first, then a file-type icon, then a font glyph. Image files and Linux .desktop
 * files get an asynchronous bitmap that replaces the placeholder once it is decoded. Async work
 * captures _loadToken at creation and drops its result if the token has changed since. Thumbnails
 * pass through an LRU cache (ThumbTryGet/ThumbPut) whose evicted bitmaps are disposed only after
 * the token changes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LauncherAvalonia.Vfs;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using System;
using System.Linq;
using System.IO;
using System.Timers;
using LauncherAvalonia.Platform;

namespace LauncherAvalonia
{
    public partial class MainWindow : Window, INativeFileOps
    {
        /// <summary>
        /// Returns the card at once with placeholder text, then fills in the label, usage bar and
        /// detail from a background query; the card is also registered in _pcCards and wired for
        /// selection, double-tap navigation to the drive root and a context menu.
        /// </summary>
        Control DriveCard(DriveInfo d, int token)
        {
            // Strips the trailing separator from the drive name, so "C:\" becomes "C:" for display
            // and UNC lookup.
            var letter = d.Name.TrimEnd('\\');
            var cat = DriveCat(d);
            double scale = CardScale();
            bool comp = CompactHome();
            // Compact cards use a fixed 16 pt icon, while normal cards scale, e.g. 24 * 1.25 = 30
            // pt.
            var ic = new TextBlock { Text = char.ConvertFromUtf32(0xEDA2), FontFamily = _ico, FontSize = comp ? 16 : 24 * scale, Foreground = _drive, VerticalAlignment = VerticalAlignment.Center };
            var name = new TextBlock { Text = DefaultDriveNameC(cat) + " (" + letter + ")", FontSize = 13, Foreground = _text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            var bar = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Height = 8, Margin = new Avalonia.Thickness(0, 5, 0, 3), IsVisible = false };
            var detail = new TextBlock { Text = "读取中…", FontSize = 11.5, Foreground = _text3, TextTrimming = TextTrimming.CharacterEllipsis };
            // Compact text is a fixed 200 wide; otherwise it is 196 * scale, e.g. 245 at scale
            // 1.25.
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Width = (comp ? 200 : 196) * (comp ? 1 : scale) };
            text.Children.Add(name);
            // Compact cards show only the name; the later update still writes to bar and detail,
            // which are then just not in the tree.
            if (!comp) { text.Children.Add(bar); text.Children.Add(detail); }
            var body = new StackPanel { Orientation = Orientation.Horizontal, Spacing = comp ? 8 : 10 };
            body.Children.Add(ic); body.Children.Add(text);
            Border card = new Border { Width = comp ? 240 : 268 * scale, Height = comp ? 34 : 76 * scale, Padding = new Avalonia.Thickness(comp ? 10 : 12, comp ? 4 : 8), CornerRadius = new Avalonia.CornerRadius(4), Margin = new Avalonia.Thickness(0, 0, 10, comp ? 6 : 10), Child = body };
            card.Classes.Add("row");
            _pcCards.Add(card);
            card.PointerPressed += (_, _) => SelectPcCard(card);
            var rootPath = d.RootDirectory.FullName;
            card.DoubleTapped += (_, _) => Navigate(rootPath, true);
            var flyout = DriveMenu(d);
            // Closing the drive menu clears the selection only if this card is still the selected
            // one, so it leaves a selection made elsewhere in the meantime.
            flyout.Closed += (_, _) => { if (_pcSelCard == card) { ClearPcSelection(); } };
            card.ContextFlyout = flyout;

            // Drive queries can block on network or removable media, so they run off the UI
            // thread.
            Task.Run(() =>
            {
                bool ready = false; long total = 0, free = 0; string vol = "";
                // Each property read has its own try, so one failing read leaves its default
                // (false, 0 or "") and the rest still load.
                try { ready = d.IsReady; } catch { }
                if (ready) { try { vol = d.VolumeLabel; } catch { } try { total = d.TotalSize; free = d.AvailableFreeSpace; } catch { } }
                // Only network drives are resolved to a UNC path; for every other category unc
                // stays null.
                string unc = cat == DCat.Network ? SystemPlaces.Current.ResolveUnc(letter) : null;
                string finalName = !string.IsNullOrEmpty(vol) ? vol + " (" + letter + ")" : DefaultDriveNameC(cat) + " (" + letter + ")";

                Dispatcher.UIThread.Post(() =>
                {
                    // A reload bumps _loadToken, so results for a card from a replaced view are
                    // dropped here.
                    if (token != _loadToken) return;
                    name.Text = finalName;
                    if (ready && total > 0)
                    {
                        // Used fraction is (total - free) / total; with 500 GB total and 100 GB
                        // free it is 0.8, so the bar shows 80.
                        double frac = (double)(total - free) / total;
                        bar.Value = frac * 100; bar.IsVisible = true;
                        // The bar turns crimson below 10% free, e.g. 40 GB free of 500 GB is 8%.
                        if ((double)free / total < 0.1) bar.Foreground = Brushes.Crimson;
                        // A UNC path, when present, takes the place of the size text.
                        detail.Text = !string.IsNullOrEmpty(unc) ? unc : FmtSize(free) + " 可用，共 " + FmtSize(total);
                    } else detail.Text = !string.IsNullOrEmpty(unc) ? unc : (ready ? DriveTypeNameC(cat) : "未就绪");
                });
            });
            return card;
        }

        /// <summary>
        /// Quick access and the computer home have their own renderers and return early; every
        /// other location is rebuilt from _entries, clearing rows, multi-selection, anchor and
        /// single selection first.
        /// </summary>
        void BuildRows()
        {
            var panel = this.FindControl<StackPanel>("ListRows");
            if (panel == null) return;
            if (_current == QaPath) { RenderQuickAccess(panel); return; }
            if (_current == Computer) { RenderComputerHome(panel); return; }
            Op($"渲染 {_entries.Count} 项 ({_view})");
            panel.Children.Clear();
            _rows.Clear(); _selIdx.Clear(); _anchor = -1;
            _selected = null; _selIndex = -1;
            int i = 0;
            if (_loadError != null)
            {
                // A load error replaces the whole listing with one warning message and stops
                // before any rows are added.
                panel.Children.Add(new Border { Padding = new Avalonia.Thickness(16, 14), Child = new TextBlock { Text = "⚠ 无法打开此位置：" + _loadError, Foreground = Res("B.Warn", Brushes.OrangeRed), FontSize = 14, TextWrapping = TextWrapping.Wrap } });
                return;
            }
            // The ".." row takes index 0, so entry indices in the details view start at 1.
            if (_current != Computer) panel.Children.Add(MakeRow(new Entry("..", "", true, 0, default, "\uE74A", false, "", false), true, i++));
            // The filter applies only when it is non-blank after trimming; otherwise _entries is
            // used as is.
            var list = string.IsNullOrEmpty(_filter.Trim()) ? _entries : _entries.Where(e => MatchesFilter(e.Name)).ToList();
            if (_view == ViewMode.Large)
            {
                // Large view discards the up row added above and restarts its indices at 0 for
                // tiles.
                panel.Children.Clear(); _rows.Clear();
                int ti = 0;
                var wp = new Avalonia.Controls.WrapPanel { Margin = new Avalonia.Thickness(10) };
                if (_current != Computer) wp.Children.Add(MakeTile(new Entry("..", "", true, 0, default, "\uE74A", false, "", false), true, ti++));
                foreach (var e in list) wp.Children.Add(MakeTile(e, false, ti++));
                panel.Children.Add(wp);
            }
            else if (_view == ViewMode.Medium)
            {
                if (_compact) BuildIconView(panel, list, 46, 68, 128, 12, 4, false);
                else { BuildIconView(panel, list, 48, 76, 136, 12.5, 4, false); }
            }
            else if (_view == ViewMode.Small) BuildIconView(panel, list, 16, 178, 30, 13, 1, true);
            else if (_view == ViewMode.List) BuildListView(panel, list);
            else if (_view == ViewMode.Content) BuildContentView(panel, list);
            else foreach (var e in list) panel.Children.Add(MakeRow(e, false, i++));
            // The empty message tells an empty folder apart from a filter that matched nothing.
            if (list.Count == 0 && _current != Computer)
            {
                panel.Children.Add(new Border { Padding = new Avalonia.Thickness(20, 28), Child = new TextBlock { Text = string.IsNullOrEmpty(_filter.Trim()) ? "此文件夹为空" : "没有匹配的项目", Foreground = _text3, FontSize = 14, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center } });
            }
            // The preview is refreshed after a rebuild only when the setting is on.
            if (_settings.ShowPreview) UpdatePreview();
        }

        // Evicted bitmaps with the load token current at eviction; they are disposed once the view
        // that may still show them has been replaced.
        readonly System.Collections.Generic.List<(int Token, Avalonia.Media.Imaging.Bitmap Bmp)> _thumbEvicted = new();

        /// <summary>
        /// A hit moves the node to the front, making it most recently used. A stored null also
        /// counts as a hit, so a file that failed to decode is not tried again; callers check for
        /// null before assigning.
        /// </summary>
        bool ThumbTryGet(string path, out Avalonia.Media.Imaging.Bitmap bmp)
        {
            if (_thumbMap.TryGetValue(path, out var node)) { _thumbLru.Remove(node); _thumbLru.AddFirst(node); bmp = node.Value.Bmp; return true; }
            bmp = null; return false;
        }

        /// <summary>
        /// Keeps _thumbLru (order, front is newest) and _thumbMap (path to node) in step. Adding a
        /// path that is already cached replaces its node.
        /// </summary>
        void ThumbPut(string path, Avalonia.Media.Imaging.Bitmap bmp)
        {
            if (_thumbMap.TryGetValue(path, out var old)) { _thumbLru.Remove(old); _thumbMap.Remove(path); }
            var node = _thumbLru.AddFirst((path, bmp));
            _thumbMap[path] = node;
            // Before adding to the deferred list, entries recorded under an older token are
            // disposed and removed; entries from the current token are kept because the current
            // view may still show them.
            _thumbEvicted.RemoveAll(p => { if (p.Token == _loadToken) return false; p.Bmp?.Dispose(); return true; });
            // Evicts from the tail until the map is back within ThumbCacheMax; each evicted bitmap
            // is disposed after the view that may show it is gone.
            while (_thumbMap.Count > ThumbCacheMax)
            {
                // Takes the tail, the least recently used entry; the null check stops the loop if
                // the list is empty.
                var last = _thumbLru.Last;
                if (last == null) break;
                _thumbLru.RemoveLast();
                _thumbMap.Remove(last.Value.Path);
                // Bitmaps may already be assigned to an Image in the current view, so disposal
                // waits until the load token changes.
                _thumbEvicted.Add((_loadToken, last.Value.Bmp));
            }
        }

        /// <summary>
        /// The "::desktopicon::" prefix keeps these entries apart from thumbnails keyed by plain
        /// file path in the same cache.
        /// </summary>
        async System.Threading.Tasks.Task LoadDesktopIconAsync(string desktopPath, Avalonia.Controls.Image img, int token)
        {
            var key = "::desktopicon::" + desktopPath;
            if (ThumbTryGet(key, out var cached)) { if (cached != null) img.Source = cached; return; }
            Avalonia.Media.Imaging.Bitmap bmp = null;
            try
            {
                // Off Linux this yields null, which is cached like a failed load.
                bmp = await System.Threading.Tasks.Task.Run(() =>
                    OperatingSystem.IsLinux() ? DesktopEntry.LoadIconBitmap(desktopPath, 128) : null);
            }
            catch { }
            // A stale result is disposed rather than cached, because no current view will show it.
            if (token != _loadToken) { bmp?.Dispose(); return; }
            ThumbPut(key, bmp);
            if (bmp != null) img.Source = bmp;
        }

        /// <summary>
        /// Decodes the image at 128 px wide on a worker thread. Any failure to open or decode gives
        /// null, which is cached so the file is not retried.
        /// </summary>
        async System.Threading.Tasks.Task LoadThumbAsync(string path, Avalonia.Controls.Image img, int token)
        {
            if (ThumbTryGet(path, out var cached)) { if (cached != null) img.Source = cached; return; }
            Avalonia.Media.Imaging.Bitmap bmp = null;
            try
            {
                bmp = await System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        using var fs = System.IO.File.OpenRead(path);
                        return Avalonia.Media.Imaging.Bitmap.DecodeToWidth(fs, 128, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
                    }
                    catch { return null; }
                });
            }
            catch { }
            // Same stale check as for desktop icons: dispose and skip caching once the view has
            // changed.
            if (token != _loadToken) { bmp?.Dispose(); return; }
            ThumbPut(path, bmp);
            if (bmp != null) img.Source = bmp;
        }

        /// <summary>
        /// Builds a 64 px tile for Large view and places it in a 132 x 158 cell with up to four
        /// name lines.
        /// </summary>
        Border MakeTile(Entry e, bool isUp, int index)
        {
            bool isLk = !isUp && !e.IsDir && IsLnk(e.Name);
            // Order of lookup: the up row and directories on the computer page get no bitmap; .lnk
            // files use their target's icon, then the generic .lnk icon; everything else uses the
            // extra-large icon for its extension, then the folder or file shell icon.
            Bitmap bmp = isUp ? null : (_current == Computer && e.IsDir ? null : (isLk ? (ShellIcons.ForPathExtraLarge(e.FullPath) ?? ShellIcons.ForExtraLarge(false, ".lnk")) : (ShellIcons.ForExtraLarge(e.IsDir, Path.GetExtension(e.Name)) ?? (e.IsDir ? ShellIcons.ForFolder(true) : ShellIcons.ForFile(Path.GetExtension(e.Name), true)))));
            // The file-type icon is the last bitmap fallback before a font glyph.
            if (bmp == null && !isUp && !(_current == Computer && e.IsDir)) bmp = FileTypeIcon.Get(Path.GetExtension(e.Name), 64, e.IsDir && _current != Computer);
            Control icon;
            if (bmp == null)
            {
                icon = new TextBlock { FontFamily = _ico, FontSize = 64, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Foreground = isUp ? _dim : (e.IsDir ? (_current == Computer ? _drive : _folder) : _file), Text = isUp ? char.ConvertFromUtf32(0xE74A) : (e.IsDir ? char.ConvertFromUtf32(0xE8B7) : (string.IsNullOrEmpty(e.Glyph) ? char.ConvertFromUtf32(0xE7C3) : e.Glyph)) };
            }
            else
            {
                icon = new Avalonia.Controls.Image { Source = bmp, Width = 64, Height = 64, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Stretch = Avalonia.Media.Stretch.Uniform, StretchDirection = Avalonia.Media.StretchDirection.DownOnly };
            }
            // Image files no larger than ThumbMaxBytes start with the type icon as a placeholder,
            // which the thumbnail replaces when it arrives.
            if (!isUp && !e.IsDir && ImageExts.Contains(Path.GetExtension(e.Name)) && e.Size > 0 && e.Size <= ThumbMaxBytes)
            {
                var img = new Avalonia.Controls.Image { Source = bmp, Width = 64, Height = 64, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
                icon = img;
                _ = LoadThumbAsync(e.FullPath, img, _loadToken);
            }
            else if (!isUp && !e.IsDir && OperatingSystem.IsLinux() && string.Equals(Path.GetExtension(e.Name), ".desktop", StringComparison.OrdinalIgnoreCase))
            {
                // The regular icon stays underneath an initially empty Image, so it shows until
                // the desktop icon loads on top of it.
                var dimg = new Avalonia.Controls.Image { Width = 64, Height = 64, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
                _ = LoadDesktopIconAsync(e.FullPath, dimg, _loadToken);
                var deskPanel = new Panel(); deskPanel.Children.Add(icon); deskPanel.Children.Add(dimg);
                icon = deskPanel;
            }
            // Link entries, and on Windows .lnk files, get a link badge.
            icon = WithLinkBadge(icon, 64, (!isUp && e.IsLink) || isLk);
            return IconCell(icon, e, isUp, index, 132, 158, 4, 12.5);
        }

        /// <summary>
        /// On Windows this is decided by extension alone, e.g. "Setup.EXE" gives "exe" and is
        /// treated as executable; elsewhere it is a script extension or the Unix executable bit.
        /// </summary>
        static bool IsExecEntry(Entry e)
        {
            if (e.IsDir || e.IsDrive) return false;
            var ext = Path.GetExtension(e.Name).TrimStart('.').ToLowerInvariant();
            if (OperatingSystem.IsWindows()) return ext is "exe" or "com" or "bat" or "cmd" or "lnk" or "ps1" or "msi" or "scr";
            return ScriptExts.Contains(ext) || Shell.IsUnixExecutable(e.FullPath);
        }

        /// <summary>
        /// The up row always uses the normal text colour.
        /// </summary>
        IBrush NameBrush(Entry e, bool isUp) => isUp || !IsExecEntry(e) ? _text : _execBrush;

        /// <summary>
        /// Wraps an icon and name in a fixed-size cell; the name is capped at cellW - 20, e.g. 112
        /// for a 132-wide cell. The transparent background makes the whole cell hit-testable, not
        /// just the icon and text.
        /// </summary>
        Border IconCell(Control icon, Entry e, bool isUp, int index, double cellW, double cellH, int maxLines, double font)
        {
            var nameTb = new TextBlock { Text = e.Name, FontSize = font, Foreground = NameBrush(e, isUp), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxLines = maxLines, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = cellW - 20 };
            var stack = new StackPanel { Spacing = 3, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
            stack.Children.Add(icon); stack.Children.Add(nameTb);
            var inner = new Border { Padding = new Avalonia.Thickness(8, 6), CornerRadius = new Avalonia.CornerRadius(4), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Child = stack };
            var border = new Border { Width = cellW, Height = cellH, Margin = new Avalonia.Thickness(IconCellGap), Background = Brushes.Transparent,
                Child = inner };
            WireIconCell(border, inner, e, isUp, index);
            return border;
        }

        /// <summary>
        /// True only on Windows, so .lnk files are plain files on other systems.
        /// </summary>
        static bool IsLnk(string name) => System.OperatingSystem.IsWindows() && string.Equals(System.IO.Path.GetExtension(name), ".lnk", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Picks the icon for rows and icon views at the given size: sizes of 28 and up use
        /// extra-large shell icons, e.g. 48, while 16 uses small ones.
        /// </summary>
        Control IconFor(Entry e, bool isUp, double size, bool allowThumb)
        {
            bool isLk = !isUp && !e.IsDir && IsLnk(e.Name);
            bool extraLarge = size >= 28;
            Bitmap bmp = isUp ? null : (e.IsDir ? (_current == Computer ? null : (extraLarge ? ShellIcons.ForExtraLarge(true, "") : ShellIcons.ForFolder(false))) : (isLk ? (extraLarge ? (ShellIcons.ForPathExtraLarge(e.FullPath) ?? ShellIcons.ForExtraLarge(false, ".lnk")) : (ShellIcons.ForPath(e.FullPath, false) ?? ShellIcons.ForFile(".lnk", false))) : (extraLarge ? ShellIcons.ForExtraLarge(false, Path.GetExtension(e.Name)) : ShellIcons.ForFile(Path.GetExtension(e.Name), false))));
            if (bmp == null && !isUp) bmp = FileTypeIcon.Get(Path.GetExtension(e.Name), size, e.IsDir && _current != Computer);
            // Thumbnails are loaded only where the caller allows them.
            bool wantThumb = allowThumb && !isUp && !e.IsDir && ImageExts.Contains(Path.GetExtension(e.Name)) && e.Size > 0 && e.Size <= ThumbMaxBytes;
            bool isDesk = !isUp && !e.IsDir && OperatingSystem.IsLinux() && string.Equals(Path.GetExtension(e.Name), ".desktop", StringComparison.OrdinalIgnoreCase);
            Control icon;
            // When a thumbnail is wanted but no bitmap was found, the Image starts empty until the
            // thumbnail loads.
            if (bmp != null || wantThumb)
            {
                var img = new Avalonia.Controls.Image { Source = bmp, Width = size, Height = size, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Stretch = Avalonia.Media.Stretch.Uniform, StretchDirection = Avalonia.Media.StretchDirection.DownOnly };
                if (wantThumb) _ = LoadThumbAsync(e.FullPath, img, _loadToken); // 缩略图覆盖
                icon = img;
            }
            else if (isDesk)
            {
                // Linux .desktop 图标 → 异步替换位图，期间行显示 .desktop 字形
                Control stub = GlyphIcon.Make(GlyphCp(e.Glyph), size, _file);
                var dimg = new Avalonia.Controls.Image { Width = size, Height = size, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
                _ = LoadDesktopIconAsync(e.FullPath, dimg, _loadToken);
                // The panel is sized to the icon so the glyph and the later bitmap overlap
                // exactly.
                var deskPanel = new Panel { Width = size, Height = size };
                deskPanel.Children.Add(stub);
                deskPanel.Children.Add(dimg);
                icon = deskPanel;
            }
            else icon = GlyphIcon.Make(isUp ? 0xE74A : (e.IsDir ? (_current == Computer ? 0xEDA2 : 0xE8B7) : GlyphCp(e.Glyph)), size, isUp ? _dim : (e.IsDir ? (_current == Computer ? _drive : _folder) : _file));
            icon = WithLinkBadge(icon, size, (!isUp && e.IsLink) || isLk);
            // The cloud badge gets no entry for the up row.
            return WithCloudBadge(icon, size, isUp ? null : e);
        }
    }
}
