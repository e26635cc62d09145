/*
 * Dialog that collects a destination path, archive format and compression level. A valid start
 * stores an ArchiveCreationOptions in Result and closes; cancelling or closing leaves Result null.
 * The combo boxes map to enums by index: the constructor casts the defaults to indexes, and
 * SelectedFormat and SelectedLevel map indexes back. The order of the item arrays must therefore
 * match those switches. Changing the format rewrites the destination's extension. Errors from
 * Start show in the red text row below the form, and the dialog stays open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace LauncherAvalonia.Tools;

/// <summary>添加到压缩文件时让用户选择格式和压缩率，开始后回到进度窗口。</summary>
public sealed class ArchiveCreateDialog : ToolWindow
{
    readonly TextBox _destination;
    readonly ComboBox _format;
    readonly ComboBox _level;
    readonly TextBlock _error;

    /// <summary>
    /// Null until Start succeeds; the caller checks it after the dialog closes to tell a start from
    /// a cancel.
    /// </summary>
    public ArchiveCreationOptions? Result { get; private set; }

    public ArchiveCreateDialog(string defaultDestination, ArchiveFormat defaultFormat,
        ArchiveCompressionLevel defaultLevel)
        : base(Localization.T("archive.createTitle", "添加到压缩文件"), 590, 300)
    {
        DestroyOnClose = true;
        CanResize = false;
        MinWidth = 530;
        MinHeight = 270;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _destination = new TextBox
        {
            Text = ArchiveCreation.NormalizeDestination(defaultDestination, defaultFormat),
            Watermark = Localization.T("archive.destinationHint", "压缩文件保存位置"),
            MinWidth = 330,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        _format = new ComboBox
        {
            ItemsSource = new[] { "ZIP (.zip)", "7Z (.7z)", "TAR.GZ (.tar.gz)" },
            SelectedIndex = (int)defaultFormat,
            MinWidth = 180
        };
        _level = new ComboBox
        {
            ItemsSource = new[]
            {
                Localization.T("archive.levelFast", "快速（文件较大）"),
                Localization.T("archive.levelNormal", "标准"),
                Localization.T("archive.levelMaximum", "最大（耗时较长）")
            },
            SelectedIndex = (int)defaultLevel,
            MinWidth = 180
        };
        _error = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#B42318")),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };

        var browse = B(Localization.T("ui.browse", "浏览…"));
        browse.Click += async (_, _) => await BrowseAsync();
        // Keeps the destination's extension in step with the chosen format.
        _format.SelectionChanged += (_, _) => UpdateDestinationExtension();

        var form = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("88,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 12
        };
        AddLabel(form, 0, Localization.T("archive.destination", "保存位置"));
        Grid.SetRow(_destination, 0); Grid.SetColumn(_destination, 1); form.Children.Add(_destination);
        Grid.SetRow(browse, 0); Grid.SetColumn(browse, 2); form.Children.Add(browse);
        AddLabel(form, 1, Localization.T("archive.format", "压缩类型"));
        Grid.SetRow(_format, 1); Grid.SetColumn(_format, 1); Grid.SetColumnSpan(_format, 2);
        form.Children.Add(_format);
        AddLabel(form, 2, Localization.T("archive.compressionLevel", "压缩率"));
        Grid.SetRow(_level, 2); Grid.SetColumn(_level, 1); Grid.SetColumnSpan(_level, 2);
        form.Children.Add(_level);
        Grid.SetRow(_error, 3); Grid.SetColumn(_error, 1); Grid.SetColumnSpan(_error, 2);
        form.Children.Add(_error);

        var create = B(Localization.T("archive.start", "开始压缩"));
        create.Classes.Add("new");
        create.Click += (_, _) => Start();
        var cancel = B(Localization.T("ui.cancel", "取消"));
        cancel.Click += (_, _) => Close();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
            Children = { cancel, create },
        };
        var body = new StackPanel { Margin = new Thickness(20, 18, 20, 16) };
        body.Children.Add(new TextBlock
        {
            Text = Localization.T("archive.createDescription", "选择格式和压缩率后开始。压缩过程中会显示实时进度。"),
            Foreground = Brush("B.Text2", Colors.Gray),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 16),
            TextWrapping = TextWrapping.Wrap
        });
        body.Children.Add(form);
        body.Children.Add(buttons);
        SetBody(body);
        // Enter starts from anywhere in the dialog, exactly like the start button, including
        // showing validation errors.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Start(); e.Handled = true; }
        };
    }

    static TextBlock Label(string text)
    {
        return new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("B.Text2", Colors.Gray),
            FontSize = 13
        };
    }

    static void AddLabel(Grid grid, int row, string text)
    {
        var label = Label(text);
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);
    }

    static Button B(string text)
    {
        return new Button
        {
            Content = text,
            MinWidth = 82,
            MinHeight = 30,
            Padding = new Thickness(12, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
    }

    /// <summary>
    /// Any other index, including -1 when nothing is selected, falls back to Zip.
    /// </summary>
    ArchiveFormat SelectedFormat => _format.SelectedIndex switch
    {
        1 => ArchiveFormat.SevenZip,
        2 => ArchiveFormat.TarGz,
        _ => ArchiveFormat.Zip
    };

    /// <summary>
    /// Indexes other than 0 and 2, including -1, fall back to Normal.
    /// </summary>
    ArchiveCompressionLevel SelectedLevel => _level.SelectedIndex switch
    {
        0 => ArchiveCompressionLevel.Fast,
        2 => ArchiveCompressionLevel.Maximum,
        _ => ArchiveCompressionLevel.Normal
    };

    void UpdateDestinationExtension()
    {
            try
            {
                // A blank field is left blank rather than normalized.
                if (!string.IsNullOrWhiteSpace(_destination.Text))
                {
                    _destination.Text = ArchiveCreation.NormalizeDestination(_destination.Text, SelectedFormat);
                }
            }
            catch
            {
            }
    }

    async Task BrowseAsync()
    {
        var current = _destination.Text?.Trim() ?? "";
        string directory;
        string name;
        try
        {
            // For example, "D:\out\a.zip" gives directory "D:\out" and name "a.zip". An empty
            // field uses the current directory and the default name plus the selected format's
            // extension.
            var full = string.IsNullOrWhiteSpace(current) ? "" : Path.GetFullPath(current);
            directory = !string.IsNullOrEmpty(full)
                ? Path.GetDirectoryName(full) ?? Environment.CurrentDirectory
                : Environment.CurrentDirectory;
            name = string.IsNullOrEmpty(full) ? "压缩" + ArchiveCreation.ExtensionFor(SelectedFormat) : Path.GetFileName(full);
        }
        catch
        {
            // GetFullPath can throw on a malformed path; the same defaults are used then.
            directory = Environment.CurrentDirectory;
            name = "压缩" + ArchiveCreation.ExtensionFor(SelectedFormat);
        }
        // All three extensions are offered whatever the current format; Start normalizes the
        // chosen name afterwards.
        var selected = await FileChooserWindow.SaveFileAsync(this,
            Localization.T("archive.chooseDestination", "选择压缩文件保存位置"), name,
            [".zip", ".7z", ".tar.gz"], directory);
        // An empty or null result means the chooser was dismissed, so the field keeps its text.
        if (!string.IsNullOrWhiteSpace(selected)) _destination.Text = selected;
    }

    void Start()
    {
        try
        {
            var format = SelectedFormat;
            // Normalizes again because the field may have been edited after the last format
            // change.
            var destination = ArchiveCreation.NormalizeDestination(_destination.Text ?? "", format);
            // Relative or drive-relative paths are rejected. The IOException goes to the catch
            // below, so the dialog stays open.
            if (!Path.IsPathFullyQualified(destination))
                throw new IOException(Localization.T("archive.destinationInvalid", "压缩文件保存位置无效。"));
            // Result is set before Close so that the caller sees it once the dialog has closed.
            Result = new ArchiveCreationOptions(destination, format, SelectedLevel);
            Close();
        }
        catch (Exception ex)
        {
            // Errors thrown while normalizing the destination are also reported here.
            _error.Text = Localization.Display(ex.Message);
            _error.IsVisible = true;
        }
    }
}
