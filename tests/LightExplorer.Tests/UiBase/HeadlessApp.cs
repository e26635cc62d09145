using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(LightExplorer.Tests.HeadlessApp))]
// The headless platform starts on the first window test; tests of other collections running at
// the same time could start it from their own thread.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LightExplorer.Tests;

/// <summary>Headless application for window tests: the Fluent theme, no main window.</summary>
public sealed class HeadlessApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp()
        // Skia draws for real, so a rendered bitmap (the screenshot's export) has its pixels.
        => AppBuilder.Configure<HeadlessApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
