using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace LauncherAvalonia;

/// <summary>
/// The update check: asks the update address (AppSettings.UpdateUrl) for the latest version, a
/// JSON answer {"version": "x.y.z", "url": "..."}, and tells the user whether it is newer than
/// AppInfo.CurrentVersion.
/// </summary>
static class Updater
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>At start-up only a newer version is mentioned; silence otherwise.</summary>
    public static void CheckOnStartup(Window owner) => _ = CheckAsync(owner, quiet: true);

    public static void CheckManual(Window owner) => _ = CheckAsync(owner, quiet: false);

    /// <summary>The latest version and its download address, or the reason there is none.</summary>
    internal static async Task<(Version? Latest, string? Url, string? Error)> FetchLatestAsync(string updateUrl)
    {
        if (string.IsNullOrWhiteSpace(updateUrl)) return (null, null, "未设置更新地址（设置 → 更新）");
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(updateUrl));
            var root = doc.RootElement;
            var text = root.TryGetProperty("version", out var v) ? v.GetString() : null;
            if (!Version.TryParse(text?.TrimStart('v', 'V'), out var latest)) return (null, null, "更新服务的回复无法识别");
            return (latest, root.TryGetProperty("url", out var u) ? u.GetString() : null, null);
        }
        catch (Exception ex) { return (null, null, "无法连接更新服务：" + ex.Message); }
    }

    internal static bool IsNewer(Version latest) =>
        Version.TryParse(AppInfo.CurrentVersion, out var cur) && latest > cur;

    static async Task CheckAsync(Window owner, bool quiet)
    {
        var (latest, url, error) = await FetchLatestAsync(MainWindow._settings.UpdateUrl);
        string msg;
        if (error != null) { if (quiet) return; msg = error; }
        else if (IsNewer(latest!)) msg = $"发现新版本 v{latest}（当前 v{AppInfo.CurrentVersion}）。" + (string.IsNullOrEmpty(url) ? "" : "\n下载地址：" + url);
        else { if (quiet) return; msg = $"已是最新版本 v{AppInfo.CurrentVersion}。"; }
        var ok = MainWindow.MakeDialogButton("确定", true);
        ok.IsDefault = true;
        var body = new StackPanel { Margin = new Thickness(18), Spacing = 16 };
        body.Children.Add(new TextBlock { Text = msg, FontSize = 14, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok } });
        var dlg = new Window { Title = "检查更新", Width = 420, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = body };
        ok.Click += (_, _) => dlg.Close();
        if (owner.IsVisible) await dlg.ShowDialog(owner); else dlg.Show();
    }
}
