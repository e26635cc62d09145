using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Reactive;
using Avalonia.Threading;
using LauncherAvalonia.Backend;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia.Tools;

/// <summary>
/// 笔记 (sidebar ::notes): the note list with categories and search, a title/body editor with the
/// plain/markdown format, pinning to the desktop, import/export, images and the cloud sync.
/// </summary>
public sealed class NotesWindow : ToolWindow
{
    const string AllCategories = "全部";
    const int MaxHistory = 20;

    readonly TextBox _search, _title, _body;
    readonly ComboBox _catFilter, _category, _format;
    readonly ListBox _list;
    readonly ObservableCollection<NoteRec> _items = new();
    readonly Button _pin, _sync;
    readonly TextBlock _status;
    readonly DispatcherTimer _saveTimer;
    NoteRec? _current;
    // The body and format when the note was opened: a changed body goes into its History on leave.
    string _openedBody = "", _openedFormat = "plain";
    bool _loading;

    static DispatcherTimer? _collectTimer;

    public NotesWindow() : base("笔记", 980, 640)
    {
        MinWidth = 720; MinHeight = 440;

        _search = new TextBox { PlaceholderText = "搜索笔记…", Width = 220 };
        _catFilter = new ComboBox { MinWidth = 110 };
        _catFilter.SelectionChanged += (_, _) => { if (!_loading) Reload(); };
        var newBtn = Btn("新建", () => NewNote());
        var delBtn = Btn("删除", () => _ = DeleteAsync());
        _pin = Btn("固定到桌面", TogglePin);
        var import = Btn("导入…", () => _ = Guard(PickImportAsync));
        var export = Btn("导出…", () => _ = Guard(PickExportAsync));
        var image = Btn("插入图片…", () => _ = Guard(PickImageAsync));
        var folder = Btn("图片位置…", () => _ = Guard(ChooseImageFolderAsync));
        var addCat = Btn("新分类…", () => _ = Guard(AddCategoryAsync));
        _sync = Btn("同步", () => _ = Guard(SyncAsync));
        var tools = new WrapPanel { Margin = new Thickness(12, 10, 12, 6) };
        foreach (var c in new Control[] { _search, _catFilter, newBtn, delBtn, _pin, import, export, image, folder, addCat, _sync })
        {
            c.Margin = new Thickness(0, 0, 6, 4);
            tools.Children.Add(c);
        }

        _list = new ListBox { ItemsSource = _items, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        _list.ItemTemplate = new FuncDataTemplate<NoteRec>((n, _) => n == null ? new TextBlock() : new StackPanel
        {
            Margin = new Thickness(4, 2),
            Children =
            {
                new TextBlock { Text = string.IsNullOrWhiteSpace(n.Title) ? "(无标题)" : n.Title, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = (n.IsPinned ? "已固定 · " : "") + (n.Category.Length > 0 ? n.Category + " · " : "") + n.UpdatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), FontSize = 11, Foreground = Brushes.Gray },
            },
        });
        _list.SelectionChanged += (_, _) => { if (!_loading) Open(_list.SelectedItem as NoteRec); };
        var left = new Border
        {
            Width = 280, BorderBrush = Brush("B.Border", Color.Parse("#e6e9f0")), BorderThickness = new Thickness(0, 0, 1, 0),
            Child = _list,
        };

        _title = new TextBox { PlaceholderText = "标题", FontSize = 16 };
        _category = new ComboBox { MinWidth = 120 };
        _format = new ComboBox { ItemsSource = new[] { "纯文本", "Markdown" }, SelectedIndex = 0, MinWidth = 110 };
        _body = new TextBox { AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top };
        _title.GetObservable(TextBox.TextProperty).Subscribe(new AnonymousObserver<string?>(_ => Edited()));
        _body.GetObservable(TextBox.TextProperty).Subscribe(new AnonymousObserver<string?>(_ => Edited()));
        _category.SelectionChanged += (_, _) => Edited();
        _format.SelectionChanged += (_, _) => Edited();
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8),
            Children = { new TextBlock { Text = "分类", VerticalAlignment = VerticalAlignment.Center }, _category,
                         new TextBlock { Text = "格式", VerticalAlignment = VerticalAlignment.Center }, _format } };
        var editor = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), Margin = new Thickness(14, 8) };
        Grid.SetRow(meta, 1); Grid.SetRow(_body, 2);
        editor.Children.Add(_title); editor.Children.Add(meta); editor.Children.Add(_body);

        _status = new TextBlock { Margin = new Thickness(12, 4), FontSize = 12, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(editor, 1);
        content.Children.Add(left); content.Children.Add(editor);
        var root = new DockPanel();
        DockPanel.SetDock(tools, Dock.Top); DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(tools); root.Children.Add(_status); root.Children.Add(content);
        SetBody(root);

        // Edits are saved shortly after typing stops; leaving the note or hiding the window saves at once.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); Save(); Reload(); };
        // A pinned copy of the open note may have been edited meanwhile.
        Activated += (_, _) => { if (_current != null && !_saveTimer.IsEnabled) Display(_current); UpdateSync(); };
        Closing += (_, _) => Leave();
        PinnedNoteWindow.PinChanged += n => { if (n == _current) UpdatePin(); Reload(); };

        LoadCategories();
        _search.GetObservable(TextBox.TextProperty).Subscribe(new AnonymousObserver<string?>(_ => Reload()));
        Open(_items.FirstOrDefault());
        UpdateSync();
        StartCleanup();
    }

    /// <summary>
    /// Start-up: reopens the notes pinned to the desktop where they were, and starts the image
    /// clean-up. The primary window calls it once.
    /// </summary>
    public static void RestoreAtStartup()
    {
        foreach (var n in NotesStore.Data.Notes.Where(n => n.IsPinned && n.DeletedAtUtc == null).ToList())
            PinnedNoteWindow.ShowFor(n);
        StartCleanup();
    }

    /// <summary>Unreferenced images past their grace period are removed, now and every hour.</summary>
    static void StartCleanup()
    {
        if (_collectTimer != null) return;
        _collectTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        _collectTimer.Tick += (_, _) => Collect();
        _collectTimer.Start();
        Collect();
    }

    static void Collect() => _ = Task.Run(async () =>
    {
        try { await NoteImages.CollectAsync(DateTime.UtcNow); } catch { }
    });

    static Button Btn(string text, Action act)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 4) };
        b.Click += (_, _) => act();
        return b;
    }

    async Task Guard(Func<Task> job)
    {
        try { await job(); }
        catch (Exception ex) { _status.Text = ex.Message; }
    }

    void LoadCategories()
    {
        _loading = true;
        var keep = _catFilter.SelectedItem as string;
        _catFilter.ItemsSource = new[] { AllCategories }.Concat(NotesStore.Data.Categories).ToList();
        _catFilter.SelectedItem = keep != null && NotesStore.Data.Categories.Contains(keep) ? keep : AllCategories;
        _category.ItemsSource = new[] { "" }.Concat(NotesStore.Data.Categories).ToList();
        if (_current != null) _category.SelectedItem = _current.Category;
        _loading = false;
    }

    /// <summary>Live notes of the chosen category whose title or body holds the search text, newest first.</summary>
    void Reload()
    {
        var q = _search.Text?.Trim() ?? "";
        var cat = _catFilter.SelectedItem as string ?? AllCategories;
        var shown = NotesStore.Data.Notes
            .Where(n => n.DeletedAtUtc == null && (cat == AllCategories || n.Category == cat)
                        && (q.Length == 0 || n.Title.Contains(q, StringComparison.OrdinalIgnoreCase) || n.Body.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(n => n.UpdatedAtUtc).ToList();
        _loading = true;
        _items.Clear();
        foreach (var n in shown) _items.Add(n);
        _list.SelectedItem = _current != null && shown.Contains(_current) ? _current : null;
        _loading = false;
    }

    void Open(NoteRec? note)
    {
        Leave();
        _current = note;
        _openedBody = note?.Body ?? ""; _openedFormat = note?.BodyFormat ?? "plain";
        Display(note);
    }

    void Display(NoteRec? note)
    {
        _loading = true;
        // Unchanged text is left alone, so the caret stays where it was.
        if (_title.Text != (note?.Title ?? "")) _title.Text = note?.Title ?? "";
        if (_body.Text != (note?.Body ?? "")) _body.Text = note?.Body ?? "";
        _category.SelectedItem = note?.Category ?? "";
        _format.SelectedIndex = note?.BodyFormat == "markdown" ? 1 : 0;
        _title.IsEnabled = _body.IsEnabled = _category.IsEnabled = _format.IsEnabled = note != null;
        _loading = false;
        UpdatePin();
    }

    /// <summary>Saves the open note; a body changed during the visit keeps its former text in History.</summary>
    void Leave()
    {
        if (_current == null) return;
        bool kept = _current.Body != _openedBody && _openedBody.Length > 0;
        if (kept)
        {
            _current.History.Add(new NoteVersion { Body = _openedBody, BodyFormat = _openedFormat });
            if (_current.History.Count > MaxHistory) _current.History.RemoveRange(0, _current.History.Count - MaxHistory);
            _openedBody = _current.Body; _openedFormat = _current.BodyFormat;
        }
        if (_saveTimer.IsEnabled || kept) { _saveTimer.Stop(); Save(); }
    }

    void Edited()
    {
        if (_loading || _current == null) return;
        _current.Title = _title.Text ?? "";
        _current.Body = _body.Text ?? "";
        _current.Category = _category.SelectedItem as string ?? "";
        _current.BodyFormat = _format.SelectedIndex == 1 ? "markdown" : "plain";
        _current.UpdatedAtUtc = DateTime.UtcNow;
        PinnedNoteWindow.Refresh(_current);
        _saveTimer.Stop(); _saveTimer.Start();
    }

    /// <summary>Writes notes.json with the image references recounted; a failure shows in the status line.</summary>
    bool Save()
    {
        try
        {
            lock (NoteImages.SyncRoot) NotesStore.SaveOrThrow();
            _status.Text = "";
            return true;
        }
        catch (Exception ex) { _status.Text = "保存失败：" + ex.Message; return false; }
    }

    internal NoteRec NewNote()
    {
        var cat = _catFilter.SelectedItem as string;
        var note = new NoteRec { Category = cat == null || cat == AllCategories ? "" : cat };
        NotesStore.Data.Notes.Add(note);
        Save();
        _search.Text = "";
        Open(note);
        Reload();
        _title.Focus();
        return note;
    }

    async Task DeleteAsync()
    {
        if (_current == null) return;
        if (!await ConfirmAsync("删除笔记", $"删除「{(_current.Title.Length > 0 ? _current.Title : "(无标题)")}」？")) return;
        DeleteCurrent();
    }

    /// <summary>Deletion leaves a tombstone, so the sync passes it on to the other devices.</summary>
    internal void DeleteCurrent()
    {
        if (_current == null) return;
        var note = _current;
        Leave();
        if (note.IsPinned) { note.IsPinned = false; PinnedNoteWindow.CloseFor(note.Id); }
        note.DeletedAtUtc = note.UpdatedAtUtc = DateTime.UtcNow;
        Save();
        _current = null;
        Reload();
        Open(_items.FirstOrDefault());
    }

    internal void TogglePin()
    {
        if (_current == null) return;
        _current.IsPinned = !_current.IsPinned;
        _current.UpdatedAtUtc = DateTime.UtcNow;
        Save();
        if (_current.IsPinned) PinnedNoteWindow.ShowFor(_current);
        else PinnedNoteWindow.CloseFor(_current.Id);
        UpdatePin();
        Reload();
    }

    void UpdatePin() => _pin.Content = _current?.IsPinned == true ? "取消固定" : "固定到桌面";

    void UpdateSync() => _sync.IsEnabled = BackendConfig.Current.LoggedIn;

    async Task AddCategoryAsync()
    {
        var name = (await PromptAsync("新分类", "分类名称", ""))?.Trim();
        if (string.IsNullOrEmpty(name) || NotesStore.Data.Categories.Contains(name)) return;
        NotesStore.Data.Categories.Add(name);
        Save();
        LoadCategories();
        if (_current != null) { _category.SelectedItem = name; Edited(); }
    }

    // ---------------- import / export ----------------

    async Task PickImportAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "导入笔记", AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType("文本 / Markdown") { Patterns = ["*.txt", "*.md"] }],
        });
        var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count > 0) await ImportAsync(paths);
    }

    /// <summary>
    /// Each file becomes a note in the chosen category; a markdown file exported with its images
    /// brings them back into the library. A refused file is named in the status line.
    /// </summary>
    internal async Task ImportAsync(IEnumerable<string> paths)
    {
        var cat = _catFilter.SelectedItem as string;
        var errors = new List<string>();
        NoteRec? last = null;
        foreach (var path in paths)
        {
            try
            {
                NoteRec note;
                await using (var s = File.OpenRead(path))
                    note = await NoteFiles.ReadAsync(Path.GetFileName(path), s, cat == null || cat == AllCategories ? "" : cat);
                await NoteImages.ImportExportedImagesAsync(note, path, CancellationToken.None);
                NotesStore.Data.Notes.Add(note);
                last = note;
            }
            catch (Exception ex) { errors.Add(ex.Message); }
        }
        if (last != null) { Save(); Open(last); Reload(); }
        if (errors.Count > 0) _status.Text = string.Join("\n", errors);
    }

    async Task PickExportAsync()
    {
        if (_current == null) return;
        var md = _current.BodyFormat == "markdown";
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "导出笔记", DefaultExtension = md ? "md" : "txt",
            SuggestedFileName = (_current.Title.Length > 0 ? string.Concat(_current.Title.Split(Path.GetInvalidFileNameChars())) : "笔记") + (md ? ".md" : ".txt"),
        });
        if (file?.TryGetLocalPath() is { } path) await ExportAsync(path);
    }

    /// <summary>A markdown note is exported with its images in a folder beside the file.</summary>
    internal async Task ExportAsync(string path)
    {
        if (_current == null) return;
        if (_current.BodyFormat == "markdown") await NoteImages.ExportMarkdownAsync(path, _current.Body, CancellationToken.None);
        else await NoteFiles.WriteExportAsync(path, _current.Body);
        _status.Text = "已导出：" + path;
    }

    // ---------------- images ----------------

    async Task PickImageAsync()
    {
        if (_current == null) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "插入图片",
            FileTypeFilter = [new FilePickerFileType("图片") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp"] }],
        });
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } path) await InsertImageAsync(path);
    }

    /// <summary>
    /// Stores the image in the library folder and puts its markdown link at the caret; a plain
    /// note becomes markdown, the only format that embeds images.
    /// </summary>
    internal async Task InsertImageAsync(string path)
    {
        if (_current == null) return;
        byte[] bytes;
        await using (var s = File.OpenRead(path)) bytes = await NoteImages.ReadBoundedAsync(s, CancellationToken.None);
        var dir = NotesStore.Data.ImageDirectory;
        _status.Text = "正在保存图片…";
        var image = await Task.Run(() => NoteImages.PutAsync(bytes, dir));
        var link = $"![{Path.GetFileNameWithoutExtension(path)}]({image.Url})";
        var text = _body.Text ?? "";
        var at = Math.Clamp(_body.CaretIndex, 0, text.Length);
        _format.SelectedIndex = 1;
        _body.Text = text.Insert(at, link);
        _body.CaretIndex = at + link.Length;
        _saveTimer.Stop();
        Save();
        if (_status.Text == "正在保存图片…") _status.Text = "";
    }

    /// <summary>The image folder: the default local one, a local folder, or a folder on a cloud account.</summary>
    async Task ChooseImageFolderAsync()
    {
        var accounts = CloudManager.Accounts;
        var kinds = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[] { "默认位置（本机）", "本机文件夹" }.Concat(accounts.Select(a => "网盘：" + a.DisplayName)).ToList() };
        var path = new TextBox { PlaceholderText = "文件夹路径，如 /notes-images" };
        var cur = NotesStore.Data.ImageDirectory;
        var onCloud = MountRegistry.ParseCloud(cur ?? "", out var acc, out var tail);
        var i = accounts.ToList().FindIndex(a => onCloud && a.Id == acc);
        if (string.IsNullOrWhiteSpace(cur)) kinds.SelectedIndex = 0;
        else if (i >= 0) { kinds.SelectedIndex = i + 2; path.Text = tail; }
        else { kinds.SelectedIndex = 1; path.Text = cur; }
        kinds.SelectionChanged += (_, _) => path.IsEnabled = kinds.SelectedIndex > 0;
        path.IsEnabled = kinds.SelectedIndex > 0;
        var panel = new StackPanel { Spacing = 8, Children = { new TextBlock { Text = "新插入的图片存放到：" }, kinds, path } };
        if (!await DialogAsync("图片位置", panel, 420, 220)) return;
        var p = path.Text?.Trim() ?? "";
        string? dir = kinds.SelectedIndex switch
        {
            0 => null,
            1 when Path.IsPathRooted(p) => p,
            1 => throw new IOException("请填写本机文件夹的完整路径。"),
            var k => MountRegistry.MakeCloudPath(accounts[k - 2].Id, p.StartsWith('/') ? p : "/" + p),
        };
        SetImageDirectory(dir);
    }

    internal void SetImageDirectory(string? dir)
    {
        NotesStore.Data.ImageDirectory = dir;
        if (Save()) _status.Text = "图片位置：" + (dir ?? NoteImages.DefaultDirectory);
    }

    // ---------------- sync ----------------

    /// <summary>
    /// Two-way sync of the notes with the signed-in account. Images go unreclaimed until a sync
    /// succeeds, since another device's note may still use them; after it, the clean-up runs.
    /// </summary>
    async Task SyncAsync()
    {
        if (!BackendConfig.Current.LoggedIn) { _status.Text = "未登录，请先在侧栏「登录」云同步。"; return; }
        Leave();
        var pinned = NotesStore.Data.Notes.Where(n => n.IsPinned).Select(n => n.Id).ToList();
        NotesStore.Data.ImageSyncUsed = true;
        _status.Text = "正在同步…";
        SyncReport report;
        try { report = await NotesStore.SyncAsync(); }
        finally { Save(); }
        // Pulled notes are new objects: pinned windows are reopened on them.
        foreach (var id in pinned) PinnedNoteWindow.CloseFor(id);
        foreach (var n in NotesStore.Data.Notes.Where(n => n.IsPinned && n.DeletedAtUtc == null).ToList()) PinnedNoteWindow.ShowFor(n);
        _current = NotesStore.Data.Notes.FirstOrDefault(n => n.Id == _current?.Id && n.DeletedAtUtc == null);
        LoadCategories();
        Reload();
        Open(_current ?? _items.FirstOrDefault());
        _status.Text = $"同步完成：上传 {report.Pushed}，下载 {report.Pulled}，冲突 {report.Conflicts}";
        await Task.Run(() => NoteImages.CollectAsync(DateTime.UtcNow, true));
    }

    // ---------------- dialogs ----------------

    async Task<bool> DialogAsync(string title, Control body, double w, double h)
    {
        bool ok = false;
        var dlg = new Window { Title = title, Width = w, Height = h, CanResize = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var yes = new Button { Content = "确定", MinWidth = 76, IsDefault = true };
        var no = new Button { Content = "取消", MinWidth = 76, IsCancel = true };
        yes.Click += (_, _) => { ok = true; dlg.Close(); };
        no.Click += (_, _) => dlg.Close();
        dlg.Content = new StackPanel { Margin = new Thickness(18), Spacing = 16, Children = { body,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { no, yes } } } };
        await dlg.ShowDialog(this);
        return ok;
    }

    Task<bool> ConfirmAsync(string title, string msg)
        => DialogAsync(title, new TextBlock { Text = msg, TextWrapping = TextWrapping.Wrap }, 340, 160);

    async Task<string?> PromptAsync(string title, string label, string value)
    {
        var box = new TextBox { Text = value };
        var panel = new StackPanel { Spacing = 8, Children = { new TextBlock { Text = label }, box } };
        box.AttachedToVisualTree += (_, _) => box.Focus();
        return await DialogAsync(title, panel, 340, 180) ? box.Text : null;
    }
}
