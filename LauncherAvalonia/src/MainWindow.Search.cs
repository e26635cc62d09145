using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LauncherAvalonia.Platform;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia;

// The quick search panel under the search box, the preview pane, the address suggestions and the
// global hotkeys.
public partial class MainWindow
{
    bool SearchOpen => _searchPanel.IsVisible;

    void WireSearch()
    {
        var box = this.FindControl<TextBox>("SearchInput")!;
        box.TextChanged += (_, _) =>
        {
            _searchQ = box.Text?.Trim() ?? "";
            // Rendering waits for a short pause in typing, so each key doesn't rebuild the list.
            _searchRender ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            _searchRender.Tick -= OnSearchRender;
            _searchRender.Tick += OnSearchRender;
            _searchRender.Stop(); _searchRender.Start();
        };
        box.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (!SearchOpen) return;
            switch (e.Key)
            {
                case Key.Escape: HideSearch(); break;
                case Key.Down: _searchSel = Math.Min(_searchRows.Count - 1, _searchSel + 1); ApplySearchHighlight(); break;
                case Key.Up: _searchSel = Math.Max(0, _searchSel - 1); ApplySearchHighlight(); break;
                case Key.Enter:
                    if (_searchSel >= 0 && _searchSel < _searchRows.Count) _searchRows[_searchSel].hit.Act();
                    else _searchFirst?.Invoke();
                    break;
                default: return;
            }
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        box.LostFocus += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            // A menu opened from a hit keeps the panel; so does focus moving into it.
            if (!_searchMenuOpen && !box.IsFocused && !_searchPanel.IsPointerOver) HideSearch();
        });
    }

    void OnSearchRender(object? s, EventArgs e) { _searchRender?.Stop(); RenderSearch(); }

    void HideSearch()
    {
        _searchPanel.IsVisible = false;
        _searchCat = SCat.All;
        _searchRows.Clear();
        _searchSel = -1;
    }

    /// <summary>Wildcards (* and ?) match the whole name; plain text matches anywhere in it.</summary>
    static Func<string, bool> SearchMatcher(string q)
    {
        var rx = BuildFilterRx(q);
        return rx != null ? rx.IsMatch : s => s.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects the hits for the typed text: open tabs, the current folder's items, favourites and
    /// frequent folders, recent files, and a typed web address.
    /// </summary>
    internal List<Hit> CollectHits(string q)
    {
        var hits = new List<Hit>();
        if (q.Length == 0) return hits;
        _searchMatch = SearchMatcher(q);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < _tabs.Count; i++)
        {
            int idx = i;
            var path = i == _active ? _current : _tabs[i].Cur;
            if (!_searchMatch(TabLabel(path)) && !_searchMatch(path)) continue;
            hits.Add(new Hit { Cat = SCat.Tabs, Glyph = "\uE8B7", Title = TabLabel(path), Path = "tab:" + i, IsDir = true, Act = () => { HideSearch(); SwitchTab(idx); } });
        }
        void AddPath(string path, bool isDir)
        {
            var name = Path.GetFileName(path.TrimEnd('/', '\\'));
            if (string.IsNullOrEmpty(name) || !_searchMatch(name) || !seen.Add(path)) return;
            hits.Add(new Hit { Cat = isDir ? SCat.Folders : SCat.Files, Glyph = isDir ? Glyphs.Folder : GlyphFor(Path.GetExtension(name)), Title = name, Path = path, IsDir = isDir, Act = () => { HideSearch(); if (isDir) Navigate(path); else OpenFile(path); } });
        }
        foreach (var e in _entries) if (!string.IsNullOrEmpty(e.FullPath)) AddPath(e.FullPath, e.IsDir);
        foreach (var f in _settings.Favorites) if (Directory.Exists(f)) AddPath(f, true);
        foreach (var a in _settings.Access.Values.OrderByDescending(ScoreOf))
            if (a.IsDir ? Directory.Exists(a.Path) : File.Exists(a.Path)) AddPath(a.Path, a.IsDir);
        if (Uri.TryCreate(q, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            hits.Add(new Hit { Cat = SCat.Web, Glyph = "\uE774", Title = "打开 " + q, Act = () => { HideSearch(); Shell.Open(q); } });
        return hits;
    }

    void RenderSearch()
    {
        _hits.Clear();
        _hitPaths.Clear();
        if (_searchQ.Length == 0) { HideSearch(); return; }
        _hits.AddRange(CollectHits(_searchQ));
        foreach (var h in _hits) if (!string.IsNullOrEmpty(h.Path)) _hitPaths.Add(h.Path);
        // The chosen kind stays while the text changes, until it has no hit.
        if (CountHits(_searchCat) == 0) _searchCat = SCat.All;
        _searchChips.Children.Clear();
        foreach (var (cat, label) in new[] { (SCat.All, "全部"), (SCat.Tabs, "标签页"), (SCat.Folders, "文件夹"), (SCat.Files, "文件"), (SCat.Web, "网址") })
        {
            int n = CountHits(cat);
            if (cat != SCat.All && n == 0) continue;
            var chip = new Button { Content = $"{label} {n}" };
            chip.Classes.Add("scat");
            chip.Classes.Set("on", _searchCat == cat);
            var c = cat;
            chip.Click += (_, _) => { _searchCat = c; RenderSearch(); };
            _searchChips.Children.Add(chip);
        }
        _searchList.Children.Clear();
        _searchRows.Clear();
        var shown = _hits.Where(h => _searchCat == SCat.All || h.Cat == _searchCat).Take(200).ToList();
        foreach (var h in shown) _searchList.Children.Add(SearchItem(h));
        if (shown.Count == 0) _searchList.Children.Add(new TextBlock { Text = "没有匹配的结果", Foreground = _text3, Margin = new Thickness(10, 8) });
        _searchFirst = shown.FirstOrDefault()?.Act;
        _searchSel = shown.Count > 0 ? 0 : -1;
        ApplySearchHighlight();
        _searchPanel.IsVisible = true;
    }

    // ---------------- Preview pane ----------------

    /// <summary>Shows the selected item in the preview pane, when the pane is on.</summary>
    void UpdatePreview()
    {
        _preview.IsVisible = _settings.ShowPreview;
        if (!_settings.ShowPreview) return;
        if (_selected is { } e && !string.IsNullOrEmpty(e.FullPath)) ShowPreviewFor(e.FullPath, e.IsDir, e);
        else if (!IsSpecialPage && Directory.Exists(_current)) ShowPreviewFor(_current, true);
        else { _previewedPath = null; _preview.Child = PreviewNote("选择一个文件以预览"); }
    }

    /// <summary>Previews an image, a text file, a folder's summary, or an item's details.</summary>
    void ShowPreviewFor(string path, bool isDir, Entry? entry = null)
    {
        if (!_settings.ShowPreview || path == _previewedPath) return;
        _previewedPath = path;
        _previewCts?.Cancel();
        var cts = _previewCts = new CancellationTokenSource();
        int token = ++_previewToken;
        _preview.IsVisible = true;
        _preview.Child = PreviewNote("加载中…");
        _ = Task.Run(() => LoadPreview(path, isDir, cts.Token, entry), cts.Token).ContinueWith(t =>
            Dispatcher.UIThread.Post(() =>
            {
                if (token != _previewToken) return;
                _preview.Child = t.IsCompletedSuccessfully ? BuildPreview(path, t.Result) : PreviewNote("无法预览");
            }), TaskScheduler.Default);
    }

    sealed record PreviewData(string Title, string Details, Bitmap? Image, string? Text);

    static PreviewData LoadPreview(string path, bool isDir, CancellationToken ct, Entry? entry = null)
    {
        var name = Path.GetFileName(path.TrimEnd('/', '\\'));
        if (string.IsNullOrEmpty(name)) name = path;
        if (MountRegistry.IsCloud(path)) return new PreviewData(name, isDir ? "网盘文件夹" : "网盘文件", null, null);
        if (isDir)
        {
            int files = 0, dirs = 0; long bytes = 0;
            try
            {
                foreach (var e in new DirectoryInfo(path).EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true }))
                {
                    ct.ThrowIfCancellationRequested();
                    if (e is FileInfo f) { files++; bytes += f.Length; } else dirs++;
                }
                return new PreviewData(name, $"文件夹\n{dirs} 个文件夹，{files} 个文件\n文件共 {FmtSize(bytes)}", null, null);
            }
            catch (Exception ex) { return new PreviewData(name, "文件夹\n" + ex.Message, null, null); }
        }
        var fi = new FileInfo(path);
        // An entry inside a zip has no file of its own: its size and date are the list's.
        var (length, modified) = !fi.Exists && entry != null ? (entry.Size, entry.Modified) : (fi.Exists ? fi.Length : 0, fi.LastWriteTime);
        var details = $"{TypeOf(new Entry(name, path, false, 0, default, "", false, "", false))}\n大小：{FmtSize(length)}\n修改日期：{modified:yyyy-MM-dd HH:mm}";
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ImageExts.Contains(ext) && fi.Length <= ThumbMaxBytes)
        {
            try
            {
                using var fs = File.OpenRead(path);
                Bitmap bmp = ext is ".heic" or ".heif" ? ImageFormatDecoder.DecodeHeif(fs, 1024, 1024)
                    : ext == ".svg" ? ImageFormatDecoder.DecodeSvg(fs, 1024, 1024)
                    : Bitmap.DecodeToWidth(fs, 640, BitmapInterpolationMode.HighQuality);
                // The preview is decoded at most 640 wide; the size shown is the file's own.
                var size = bmp.PixelSize;
                if (ext is not (".heic" or ".heif" or ".svg"))
                    using (var codec = SkiaSharp.SKCodec.Create(path)) if (codec != null) size = new PixelSize(codec.Info.Width, codec.Info.Height);
                return new PreviewData(name, details + $"\n{size.Width} × {size.Height}", bmp, null);
            }
            catch { return new PreviewData(name, details + "\n（图片无法解码）", null, null); }
        }
        // Text: the first 64 KB, when it holds no NUL bytes.
        try
        {
            using var fs = File.OpenRead(path);
            var buf = new byte[Math.Min(65536, fs.Length)];
            int n = fs.Read(buf, 0, buf.Length);
            if (n > 0 && Array.IndexOf(buf, (byte)0, 0, n) < 0)
                return new PreviewData(name, details, null, Encoding.UTF8.GetString(buf, 0, n));
        }
        catch { }
        return new PreviewData(name, details, null, null);
    }

    Control BuildPreview(string path, PreviewData d)
    {
        var sp = new StackPanel { Spacing = 10 };
        if (d.Image != null) sp.Children.Add(ImageQuality.Apply(new Image { Source = d.Image, MaxHeight = 360, Stretch = Stretch.Uniform }));
        sp.Children.Add(new TextBlock { Text = d.Title, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = _text, TextWrapping = TextWrapping.Wrap });
        sp.Children.Add(new TextBlock { Text = d.Details, FontSize = 12.5, Foreground = _dim, TextWrapping = TextWrapping.Wrap });
        if (d.Text != null) sp.Children.Add(new Border { Background = Res("B.Surface", Brushes.White), Padding = new Thickness(8), CornerRadius = new CornerRadius(4), Child = new SelectableTextBlock { Text = d.Text, FontFamily = new FontFamily("monospace"), FontSize = 12, TextWrapping = TextWrapping.Wrap } });
        return new ScrollViewer { Content = sp };
    }

    Control PreviewNote(string text) => new TextBlock { Text = text, Foreground = _text3, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    // ---------------- Address suggestions ----------------

    void WireAddressSuggestions()
    {
        _addrBox.TextChanged += (_, _) =>
        {
            if (_addrSuppress || !_addrBox.IsVisible) return;
            _pendingAddrQuery = _addrBox.Text ?? "";
            _addrDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _addrDebounce.Tick -= OnAddrDebounce;
            _addrDebounce.Tick += OnAddrDebounce;
            _addrDebounce.Stop(); _addrDebounce.Start();
        };
        _addrBox.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (!_addrSugBox.IsVisible || _addrSugRows.Count == 0) return;
            if (e.Key == Key.Down) _addrSugSel = Math.Min(_addrSugRows.Count - 1, _addrSugSel + 1);
            else if (e.Key == Key.Up) _addrSugSel = Math.Max(-1, _addrSugSel - 1);
            else if (e.Key == Key.Enter && _addrSugSel >= 0) { var p = _addrSugRows[_addrSugSel].Item2; e.Handled = true; CommitAddress(p); return; }
            else if (e.Key == Key.Tab && _addrSugRows.Count > 0) { AcceptSuggestion(_addrSugRows[Math.Max(0, _addrSugSel)].Item2); e.Handled = true; return; }
            else return;
            e.Handled = true;
            RenderAddrSuggestions();
        }, RoutingStrategies.Tunnel);
    }

    void OnAddrDebounce(object? s, EventArgs e)
    {
        _addrDebounce?.Stop();
        var token = ++_addrSugToken;
        var typed = _pendingAddrQuery;
        _ = Task.Run(() => AddressSuggestions(typed)).ContinueWith(t => Dispatcher.UIThread.Post(() =>
        {
            if (token != _addrSugToken || !_addrBox.IsVisible) return;
            _addrTyped = typed;
            _addrSugRows = t.IsCompletedSuccessfully ? t.Result : new();
            _addrSugSel = -1;
            RenderAddrSuggestions();
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// Folders whose path starts with what was typed: the children of the typed folder that
    /// begin with the last segment, then visited folders that match, most used first.
    /// </summary>
    internal static List<(string, string, bool, double)> AddressSuggestions(string typed)
    {
        var list = new List<(string, string, bool, double)>();
        typed = InputPath.NormalizeForSuggestions(typed.Trim());
        if (typed.Length == 0) return list;
        if (typed.StartsWith("~")) typed = Shell.UserHomeDirectory + typed[1..];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var dir = typed.EndsWith('/') || typed.EndsWith('\\') ? typed : Path.GetDirectoryName(typed);
            var prefix = typed.EndsWith('/') || typed.EndsWith('\\') ? "" : Path.GetFileName(typed);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                foreach (var d in new DirectoryInfo(dir).EnumerateDirectories().Where(d => d.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Take(12))
                    if (seen.Add(d.FullName)) list.Add((d.Name, d.FullName, true, 0));
        }
        catch { }
        foreach (var a in _settings.Access.Values.Where(a => a.IsDir && a.Path.Contains(typed, StringComparison.OrdinalIgnoreCase)).OrderByDescending(ScoreOf).Take(8))
            if (seen.Add(a.Path)) list.Add((Path.GetFileName(a.Path.TrimEnd('/', '\\')), a.Path, true, ScoreOf(a)));
        return list;
    }

    void RenderAddrSuggestions()
    {
        var sig = string.Join("|", _addrSugRows.Select(r => r.Item2)) + "#" + _addrSugSel;
        if (sig == _addrRenderedSig && _addrSugBox.IsVisible) return;
        _addrRenderedSig = sig;
        _addrSugList.Children.Clear();
        for (int i = 0; i < _addrSugRows.Count; i++)
        {
            var (name, path, _, _) = _addrSugRows[i];
            // Rows are pooled: the popup reuses the row objects it built before.
            if (_addrPool.Count <= i)
            {
                var t = new TextBlock { FontSize = 13.5, Foreground = _text };
                var sub = new TextBlock { FontSize = 11.5, Foreground = _text3, Margin = new Thickness(10, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
                var row = new Border { Padding = new Thickness(10, 5), CornerRadius = new CornerRadius(4), Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { t, sub } } };
                row.Classes.Add("row");
                var ar = new AddrRow { Row = row, Text = t, Sub = sub };
                row.PointerPressed += (_, e) => { e.Handled = true; CommitAddress(ar.Path); };
                _addrPool.Add(ar);
            }
            var r = _addrPool[i];
            r.Text.Text = name; r.Sub.Text = path; r.Path = path;
            r.Row.Classes.Set("sel", i == _addrSugSel);
            _addrSugList.Children.Add(r.Row);
        }
        _addrSugBox.IsVisible = _addrSugRows.Count > 0;
    }

    void AcceptSuggestion(string path)
    {
        _addrSuppress = true;
        _addrBox.Text = path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;
        _addrBox.CaretIndex = _addrBox.Text.Length;
        _addrSuppress = false;
        _pendingAddrQuery = _addrBox.Text;
        OnAddrDebounce(null, EventArgs.Empty);
    }

    // ---------------- Global hotkeys ----------------

    /// <summary>Registers the global hotkeys from the settings; a clash goes to the status line.</summary>
    internal void InstallHotkeys()
    {
        var gh = GlobalHotkeys.Current;
        var h = _settings.Hotkeys;
        var list = new List<HotkeyBinding>();
        var reg = new HotkeyRegistration { h = h, list = list };
        AddHotkey(h.FileManager, "filemanager", "显示/隐藏文件管理器", ref reg);
        AddHotkey(h.Stash, "stash", "窗口收纳", ref reg);
        // Disabled (or no key set): nothing stays grabbed.
        if (list.Count == 0) { try { gh.Uninstall(); } catch { } return; }
        gh.OnConflict = names => Dispatcher.UIThread.Post(() => SetStatus("全局快捷键注册失败（已被占用）：" + string.Join("、", names)));
        try { gh.SetBindings(list); gh.Install(); }
        catch (Exception ex) { SetStatus("全局快捷键不可用：" + ex.Message); }
    }

    static void HotkeyDispatch(string id)
    {
        if (_windows.FirstOrDefault() is not { } w) return;
        switch (id)
        {
            case "filemanager": w.ToggleVisible(); break;
            // The stash key hides the foreground window of whatever program has it (StashWindow's hint).
            case "stash" when OperatingSystem.IsWindows(): WindowStash.StashForeground(); break;
            case "stash": w.Show(); w.OpenTool("::stashwin"); break;
        }
    }
}
