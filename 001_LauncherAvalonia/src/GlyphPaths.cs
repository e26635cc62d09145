using Avalonia;
using Avalonia.Media;

namespace LauncherAvalonia;

/// <summary>Glyph paths laid out in an em-square whose side is <see cref="Em"/>.</summary>
internal static partial class GlyphPaths
{
    /// <summary>
    /// Side length of the reference square; divide by it to scale outlines to any size.
    /// </summary>
    public const double Em = 100d;
}
