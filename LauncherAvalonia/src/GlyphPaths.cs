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

    /// <summary>
    /// Codepoint → SVG path data in the em-square. No path data ships with the program, so the
    /// table is empty and GlyphIcon draws a blank of the same size for every glyph.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> P = new Dictionary<int, string>();
}
