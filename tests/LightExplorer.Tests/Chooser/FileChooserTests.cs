using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LauncherAvalonia;
using LauncherAvalonia.Controls;

namespace LightExplorer.Tests.Chooser;

public sealed class FileChooserTests : IDisposable
{
    readonly TempDir _tmp = new();
    readonly Window _owner = new();

    public FileChooserTests()
    {
        Directory.CreateDirectory(Path.Combine(_tmp.Path, "a", "b"));
        File.WriteAllText(Path.Combine(_tmp.Path, "a.txt"), "hello preview");
        File.WriteAllText(Path.Combine(_tmp.Path, "b.md"), "# md");
        File.WriteAllText(Path.Combine(_tmp.Path, "C.TXT"), "");
        File.WriteAllText(Path.Combine(_tmp.Path, "old.png"), "");
        _owner.Show();
    }

    public void Dispose()
    {
        _owner.Close();
        _tmp.Dispose();
    }

    FileChooserWindow Dialog()
    {
        Dispatcher.UIThread.RunJobs();
        return _owner.OwnedWindows.OfType<FileChooserWindow>().Single();
    }

    static T Find<T>(Visual root, Func<T, bool>? match = null) where T : ILogical
        => root.GetLogicalDescendants().OfType<T>().First(v => match?.Invoke(v) ?? true);

    static void Press(Button b)
    {
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    static void Push(Window w, string text) => Press(Find<Button>(w, b => Equals(b.Content, text)));

    static string[] Names(Window dlg)
        => Find<FileListView>(dlg).Items.Select(o => (string)o.GetType().GetField("Name")!.GetValue(o)!).ToArray();

    static void TypeName(Window dlg, string text)
    {
        Find<FileNameBox>(dlg).Text = text;
        Push(dlg, Find<Button>(dlg, b => b.Classes.Contains("new")).Content!.ToString()!);
    }

    static void Click(Window w, Visual target)
    {
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
        var p = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), w)!.Value;
        w.MouseDown(p, MouseButton.Left);
        w.MouseUp(p, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    static void ShowThisPc(Window dlg) => Click(dlg, Find<TextBlock>(Find<PlacesSidebar>(dlg), t => t.Text == "此电脑"));

    static void Key(Window w, PhysicalKey key, RawInputModifiers mods = RawInputModifiers.None)
    {
        w.KeyPressQwerty(key, mods);
        w.KeyReleaseQwerty(key, mods);
        Dispatcher.UIThread.RunJobs();
    }

    static MenuItem MenuEntry(System.Collections.IEnumerable items, string header)
        => items.OfType<MenuItem>().First(m => (m.Header as string)?.TrimStart('●', ' ') == header);

    static void ClickMenu(System.Collections.IEnumerable items, string header)
    {
        MenuEntry(items, header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    static MenuFlyout Menu(Window dlg, string? rowName)
    {
        var lv = Find<FileListView>(dlg);
        var row = rowName == null ? null : lv.Items.First(o => (string)o.GetType().GetField("Name")!.GetValue(o)! == rowName);
        return (MenuFlyout)lv.MenuProvider!(row)!;
    }

    [AvaloniaFact]
    public async Task PickFolderByTypedPathReturnsItAndCancelReturnsNothing()
    {
        var pick = FileChooserWindow.PickFolderAsync(_owner, "pick", _tmp.Path);
        var dlg = Dialog();
        Assert.Equal(["a"], Names(dlg));
        Key(dlg, PhysicalKey.L, RawInputModifiers.Control);
        dlg.KeyTextInput(Path.Combine(_tmp.Path, "a"));
        Key(dlg, PhysicalKey.Enter);
        Assert.Equal(["b"], Names(dlg));
        Push(dlg, "选择文件夹");
        Assert.Equal(Path.Combine(_tmp.Path, "a"), await pick);

        var cancelled = FileChooserWindow.PickFolderAsync(_owner, "pick", _tmp.Path);
        dlg = Dialog();
        // 此电脑 is a page, not a folder: a refresh keeps the page, and confirming there picks nothing.
        var blankMenu = Find<FileListView>(dlg).MenuProvider!;
        ShowThisPc(dlg);
        ClickMenu(((MenuFlyout)blankMenu(null)!).Items, "刷新(_R)");
        Find<TextBlock>(dlg, t => t.Text == "驱动器");
        Push(dlg, "选择文件夹");
        Assert.False(cancelled.IsCompleted);
        Push(dlg, "取消");
        Assert.Null(await cancelled);
    }

    [AvaloniaFact]
    public async Task SaveReturnsTheTypedNameInTheCurrentFolderAsIs()
    {
        var save = FileChooserWindow.SaveFileAsync(_owner, "save", "shot", [".png", ".jpg"], _tmp.Path);
        var dlg = Dialog();
        // A bare name has no folder to go into on 此电脑.
        ShowThisPc(dlg);
        TypeName(dlg, "old");
        Assert.False(save.IsCompleted);
        Key(dlg, PhysicalKey.L, RawInputModifiers.Control);
        dlg.KeyTextInput(_tmp.Path);
        Key(dlg, PhysicalKey.Enter);
        TypeName(dlg, "old");
        Assert.Equal(Path.Combine(_tmp.Path, "old"), await save);
    }

    [AvaloniaFact]
    public async Task OpenFiltersByExtensionAndGlobPreviewsAndSwitchesViews()
    {
        var open = FileChooserWindow.OpenFileAsync(_owner, "open", [".txt"], _tmp.Path);
        var dlg = Dialog();
        Assert.Equal(["a", "a.txt", "C.TXT"], Names(dlg));
        // A name typed after a click wins over the clicked file.
        Click(dlg, Find<TextBlock>(Find<FileListView>(dlg), t => t.Text == "a.txt"));
        Assert.Equal("a.txt", Find<FileNameBox>(dlg).Text);
        TypeName(dlg, "*.md;*.png");
        Assert.Equal(["a", "b.md", "old.png"], Names(dlg));
        Find<ComboBox>(dlg).SelectedIndex = 1;
        Assert.Equal(5, Names(dlg).Length);

        ClickMenu(((MenuItem)MenuEntry(Menu(dlg, null).Items, "查看方式(_V)")).Items, "大图标");
        Assert.Equal(FileListView.FileView.Large, Find<FileListView>(dlg).View);
        var preview = dlg.GetVisualDescendants().OfType<Border>().First(b => ToolTip.GetTip(b) as string == "预览窗格");
        var p = preview.TranslatePoint(new Point(16, 16), dlg)!.Value;
        dlg.MouseDown(p, MouseButton.Left);
        dlg.MouseUp(p, MouseButton.Left);
        Assert.True(Find<TextBlock>(dlg, t => t.Text == "选择要预览的文件。").IsEffectivelyVisible);
        ClickMenu(Menu(dlg, "a.txt").Items, "选中(_S)");
        Assert.Equal(Path.Combine(_tmp.Path, "a.txt"), await open);
    }

    [AvaloniaFact]
    public async Task MenusCopyPasteCreateRenameAndCopyThePath()
    {
        var open = FileChooserWindow.OpenFileAsync(_owner, "open", null, _tmp.Path);
        var dlg = Dialog();
        ClickMenu(Menu(dlg, "a.txt").Items, "复制(_C)");
        ClickMenu(Menu(dlg, "a").Items, "粘贴到此文件夹(_P)");
        for (int i = 0; i < 50 && !File.Exists(Path.Combine(_tmp.Path, "a", "a.txt")); i++)
        { await Task.Delay(20); Dispatcher.UIThread.RunJobs(); }
        Assert.Equal("hello preview", File.ReadAllText(Path.Combine(_tmp.Path, "a", "a.txt")));

        var create = (MenuItem)MenuEntry(Menu(dlg, null).Items, "新建(_W)");
        ClickMenu(create.Items, "文件夹(_F)");
        ClickMenu(create.Items, "文本文档(_T)");
        Assert.True(Directory.Exists(Path.Combine(_tmp.Path, "新建文件夹")));
        Assert.True(File.Exists(Path.Combine(_tmp.Path, "新建文本文档.txt")));
        Assert.Contains("新建文件夹", Names(dlg));

        ClickMenu(Menu(dlg, "C.TXT").Items, "重命名(_M)");
        var prompt = dlg.OwnedWindows.Single();
        Find<TextBox>(prompt).Text = "d.txt";
        Push(prompt, "确定");
        for (int i = 0; i < 50 && !File.Exists(Path.Combine(_tmp.Path, "d.txt")); i++)
        { await Task.Delay(20); Dispatcher.UIThread.RunJobs(); }
        Assert.Contains("d.txt", Names(dlg));

        ClickMenu(Menu(dlg, "b.md").Items, "复制完整路径(_F)");
        Assert.Equal(Path.Combine(_tmp.Path, "b.md"), await dlg.Clipboard!.TryGetTextAsync());
        Push(dlg, "取消");
        Assert.Null(await open);
    }
}

public class FileChooserRuleTests
{
    [Fact]
    public void GlobsMatchAnyPatternWithoutRegardToCase()
    {
        Assert.True(FileChooserWindow.GlobMatch("Photo.JPG", "*.png; *.jpg"));
        Assert.True(FileChooserWindow.GlobMatch("abbc", "a*c"));
        Assert.True(FileChooserWindow.GlobMatch("abc", "a?c"));
        Assert.False(FileChooserWindow.GlobMatch("ac", "a?c"));
        Assert.False(FileChooserWindow.GlobMatch("ba", "a*"));
        Assert.False(FileChooserWindow.GlobMatch("abcd", "a*c"));
        Assert.False(FileChooserWindow.GlobMatch("a", " ; ;"));
    }
}
