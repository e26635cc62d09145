using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace LauncherAvalonia;

/// <summary>App image presentation policy. Use full-quality resampling for art.</summary>
internal static class ImageQuality
{
    /// <summary>
    /// Returns the same Image so the call can be used inline where the image is created.
    /// </summary>
    public static Image Apply(Image image)
    {
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        RenderOptions.SetEdgeMode(image, EdgeMode.Antialias);
        return image;
    }
}
