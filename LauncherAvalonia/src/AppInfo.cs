using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace LauncherAvalonia;

/// <summary>The program's version and its icon (Assets/app.png).</summary>
public static class AppInfo
{
    static readonly Uri IconUri = new("avares://LightExplorer/Assets/app.png");

    public static string CurrentVersion { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static WindowIcon CreateWindowIcon() => new(AssetLoader.Open(IconUri));

    public static Control CreateIcon(double size) => new Image { Source = new Bitmap(AssetLoader.Open(IconUri)), Width = size, Height = size };
}
