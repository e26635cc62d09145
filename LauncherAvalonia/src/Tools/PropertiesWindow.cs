using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace LauncherAvalonia.Tools;

/// <summary>
/// Properties of one or more files and folders: type, location, size (folders counted in the
/// background), dates and attributes. Used where the system has no properties sheet of its own.
/// </summary>
public sealed class PropertiesWindow : ToolWindow
{
    readonly CancellationTokenSource _cts = new();

    public PropertiesWindow(List<string> paths, Window? owner = null) : base("属性", 440, 420)
    {
        DestroyOnClose = true;
        if (owner != null) WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(20) };
        int row = 0;
        TextBlock Add(string label, string value)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var l = new TextBlock { Text = label, Foreground = Brush("B.Text2", Colors.Gray), Margin = new Thickness(0, 5, 16, 5) };
            var v = new SelectableTextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5) };
            Grid.SetRow(l, row); Grid.SetRow(v, row); Grid.SetColumn(v, 1);
            grid.Children.Add(l); grid.Children.Add(v);
            row++;
            return v;
        }

        TextBlock size;
        if (paths.Count == 1)
        {
            var p = paths[0];
            bool dir = Directory.Exists(p);
            FileSystemInfo fi = dir ? new DirectoryInfo(p) : new FileInfo(p);
            Title = fi.Name + " 属性";
            Add("名称", string.IsNullOrEmpty(fi.Name) ? p : fi.Name);
            Add("类型", dir ? "文件夹" : (fi.Extension.Length > 0 ? fi.Extension.TrimStart('.').ToUpperInvariant() + " 文件" : "文件"));
            Add("位置", Path.GetDirectoryName(p.TrimEnd('/', '\\')) ?? p);
            size = Add("大小", dir ? "计算中…" : Fmt(((FileInfo)fi).Length));
            if (fi.Exists)
            {
                Add("创建时间", fi.CreationTime.ToString("yyyy-MM-dd HH:mm:ss"));
                Add("修改时间", fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
                Add("访问时间", fi.LastAccessTime.ToString("yyyy-MM-dd HH:mm:ss"));
                Add("属性", Attributes(fi));
            }
            if (!dir) size = null!;
        }
        else
        {
            Add("项目", $"{paths.Count} 个项目");
            Add("位置", Path.GetDirectoryName(paths[0].TrimEnd('/', '\\')) ?? "");
            size = Add("大小", "计算中…");
        }
        if (size != null) _ = CountAsync(paths, size);
        Closed += (_, _) => _cts.Cancel();
        SetBody(new ScrollViewer { Content = grid });
    }

    /// <summary>Adds up sizes and counts in the background; the window shows the total when done.</summary>
    async Task CountAsync(List<string> paths, TextBlock target)
    {
        var ct = _cts.Token;
        try
        {
            var (bytes, files, dirs) = await Task.Run(() => Measure(paths, ct), ct);
            target.Text = $"{Fmt(bytes)}（{bytes:N0} 字节），{files} 个文件，{dirs} 个文件夹";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Dispatcher.UIThread.Post(() => target.Text = "无法计算：" + ex.Message); }
    }

    internal static (long Bytes, int Files, int Dirs) Measure(IEnumerable<string> paths, CancellationToken ct)
    {
        long bytes = 0; int files = 0, dirs = 0;
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
        foreach (var p in paths)
        {
            if (File.Exists(p)) { bytes += new FileInfo(p).Length; files++; continue; }
            if (!Directory.Exists(p)) continue;
            foreach (var e in new DirectoryInfo(p).EnumerateFileSystemInfos("*", opts))
            {
                ct.ThrowIfCancellationRequested();
                if (e is FileInfo f) { bytes += f.Length; files++; }
                else dirs++;
            }
        }
        return (bytes, files, dirs);
    }

    static string Attributes(FileSystemInfo fi)
    {
        var parts = new List<string>();
        if (fi.Attributes.HasFlag(FileAttributes.ReadOnly)) parts.Add("只读");
        if (fi.Attributes.HasFlag(FileAttributes.Hidden) || fi.Name.StartsWith('.')) parts.Add("隐藏");
        if (fi.LinkTarget != null) parts.Add("链接 → " + fi.LinkTarget);
        if (!OperatingSystem.IsWindows())
            try { parts.Add("权限 " + fi.UnixFileMode.ToString().Replace(", ", " ")); } catch { }
        return parts.Count == 0 ? "（无）" : string.Join("；", parts);
    }

    static string Fmt(long b) => FileChooserWindow.FmtSize(b);
}
