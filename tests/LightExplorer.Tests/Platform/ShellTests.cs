using LauncherAvalonia;
using LauncherAvalonia.Platform;

namespace LightExplorer.Tests.Platform;

[Collection("display")]
public class ShellTests
{
    [Fact]
    public void FirstTokenAndVariablesFollowTheRunBoxRules()
    {
        Shell.ParseFirstToken("  \"C:\\Program Files\\x.exe\" -a \"b c\" ", out var first, out var rest);
        Assert.Equal(("C:\\Program Files\\x.exe", "-a \"b c\""), (first, rest));
        Shell.ParseFirstToken("notepad", out first, out rest);
        Assert.Equal(("notepad", ""), (first, rest));
        Shell.ParseFirstToken("\"unterminated path", out first, out rest);
        Assert.Equal(("unterminated path", ""), (first, rest));

        Environment.SetEnvironmentVariable("LE_TEST_VAR", "v1");
        Assert.Equal("v1/v1/v1/$LE_NO_SUCH_VAR", Shell.ExpandVars("%LE_TEST_VAR%/$LE_TEST_VAR/${LE_TEST_VAR}/$LE_NO_SUCH_VAR"));
        Assert.Equal(Shell.UserHomeDirectory + "/docs", Shell.ExpandVars("~/docs"));
        Assert.Equal("a~b", Shell.ExpandVars("a~b"));
    }

    [Fact]
    public async Task ExecuteRunsACommandLineThroughTheShellAndOpensShortcutsToFolders()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "sh");
        using var tmp = new TempDir();
        var outFile = Path.Combine(tmp.Path, "out.txt");
        Assert.True(Shell.Execute("echo piped | tr a-z A-Z > out.txt", tmp.Path));
        Assert.True(await Kit.Until(() => File.Exists(outFile) && File.ReadAllText(outFile) == "PIPED\n"));

        // A shortcut (here a link) made by the program resolves to its folder; one to a file does not.
        var dir = Directory.CreateDirectory(Path.Combine(tmp.Path, "target dir")).FullName;
        var link = Path.Combine(tmp.Path, "target dir.lnk");
        Assert.True(Shell.CreateShortcut(dir, link));
        Assert.False(Shell.CreateShortcut(dir, link));
        Assert.True(LauncherAvalonia.Tools.ShortcutInfo.TryResolveDirectoryTarget(link, out var resolved));
        Assert.Equal(dir, resolved);
        Assert.True(Shell.CreateShortcut(outFile, Path.Combine(tmp.Path, "f.lnk")));
        Assert.False(LauncherAvalonia.Tools.ShortcutInfo.TryResolveDirectoryTarget(Path.Combine(tmp.Path, "f.lnk"), out _));
        Assert.True(Shell.IsUnixExecutable("/bin/sh"));
        Assert.False(Shell.IsUnixExecutable(outFile));
    }

    [Fact]
    public void AutoStartWritesAndRemovesTheSessionLauncher()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "XDG autostart");
        var file = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "autostart", "LightExplorer.desktop");
        AutoStartup.Apply(true);
        Assert.Contains("Exec=\"" + Environment.ProcessPath + "\"", File.ReadAllText(file));
        AutoStartup.Apply(false);
        Assert.False(File.Exists(file));
    }
}
