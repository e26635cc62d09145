using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using LauncherAvalonia;
using LauncherAvalonia.Tools;

namespace LightExplorer.Tests.Chooser;

// PasswordVault is static: these share the collection of PasswordVaultTests.
[Collection("PasswordVault")]
public class PasswordWindowTests
{
    static T Find<T>(Window w) => w.GetLogicalDescendants().OfType<T>().First();

    // The window reads only the main window's settings; a real MainWindow starts process-wide
    // services (reminders, cloud, file operations) that other tests own.
    static PasswordManagerWindow Open()
    {
        var win = new PasswordManagerWindow((MainWindow)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(MainWindow)));
        win.Show();
        return win;
    }

    [AvaloniaFact]
    public void PresetShowsTheEntropy()
    {
        var win = Open();
        var preset = win.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, "强密码"));
        preset.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(win.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("估算熵约") == true);
        win.Close();
    }

    [AvaloniaFact]
    public async Task ClosingOnTheVaultTabLocksWithoutAnUnlockPrompt()
    {
        using var tmp = new TempDir();
        PasswordVault.Lock();
        PasswordVault.SetStorageDirectoryForTests(tmp.Path);
        await PasswordVault.CreateAsync("correct horse battery");
        await PasswordVault.UpsertEntryAsync(new PasswordEntry { Title = "mail", Password = "pw" });
        var win = Open();
        Find<TabControl>(win).SelectedIndex = 1;
        Dispatcher.UIThread.RunJobs();
        Find<ListBox>(win).SelectedIndex = 0;
        win.Close();
        Dispatcher.UIThread.RunJobs();
        Assert.False(PasswordVault.IsUnlocked);
        Assert.Empty(win.OwnedWindows);
    }
}
