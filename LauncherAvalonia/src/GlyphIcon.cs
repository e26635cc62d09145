using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace LauncherAvalonia;

/// <summary>
/// Context-menu icons. Path-only glyph geometries (GlyphPaths) looked up by codepoint,
/// drawn in a fixed palette. Public API: Make(int,size,fill)/MenuBrush(int)/MakeMenu(int,size).
/// </summary>
public static class GlyphIcon
{
    /// <summary>
    /// Null entries record codepoints that have no path or whose path failed to parse, so those are
    /// never retried.
    /// </summary>
    private static readonly Dictionary<int, Geometry?> _cache = new();

    private static Geometry? Geom(int cp)
    {
        if (_cache.TryGetValue(cp, out var g)) return g;
        // A codepoint missing from GlyphPaths.P, or mapped to an empty string, becomes null
        // without being parsed.
        g = GlyphPaths.P.TryGetValue(cp, out var d) && !string.IsNullOrEmpty(d) ? TryParse(d) : null;
        _cache[cp] = g;
        return g;
    }

    private static Geometry? TryParse(string d)
    {
        // Malformed path data yields null instead of an exception, so one bad entry blanks only
        // its own icon rather than the whole menu.
        try { return Geometry.Parse(d); }
        catch { return null; }
    }

    /// <summary>Square glyph icon filled with `fill` (black when null); an empty control
    /// of the same size when the glyph is unknown.</summary>
    public static Control Make(int cp, double size, IBrush? fill)
    {
        var g = Geom(cp);
        // A blank control of the same size keeps menu items aligned when a glyph is missing.
        if (g is null) return new Control { Width = size, Height = size };
        return new Avalonia.Controls.Shapes.Path
        {
            Data = g,
            Fill = fill ?? Brushes.Black,
            Stretch = Stretch.Uniform,
            Width = size, Height = size,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
    }

    // Fixed icon palette: every recurring menu action maps to one color, so
    // the same function always reads the same color across the whole context menu set.
    private static readonly IBrush Blue = new SolidColorBrush(Color.Parse("#3B82F6"));
    /// <summary>
    /// The brushes are shared across all icons, so changing one recolours every icon that uses it.
    /// </summary>
    private static readonly IBrush Cyan = new SolidColorBrush(Color.Parse("#0891B2"));
    private static readonly IBrush Teal = new SolidColorBrush(Color.Parse("#0D9488"));
    private static readonly IBrush Green = new SolidColorBrush(Color.Parse("#16A34A"));
    private static readonly IBrush Amber = new SolidColorBrush(Color.Parse("#D97706"));
    private static readonly IBrush Orange = new SolidColorBrush(Color.Parse("#EA580C"));
    private static readonly IBrush Red = new SolidColorBrush(Color.Parse("#DC2626"));
    private static readonly IBrush Violet = new SolidColorBrush(Color.Parse("#7C3AED"));
    private static readonly IBrush Pink = new SolidColorBrush(Color.Parse("#DB2777"));
    private static readonly IBrush Slate = new SolidColorBrush(Color.Parse("#64748B"));

    /// <summary>Brush for a context-menu glyph codepoint, from the fixed palette.</summary>
    public static IBrush MenuBrush(int cp) => cp switch
    {
        0xE74D or 0xE8BB => Red,
        0xE8B7 or 0xE8C6 => Orange,
        0xE7C3 or 0xE8A5 => Amber,
        0xE73E or 0xE756 or 0xE77F => Green,
        0xE702 or 0xE72C or 0xE72D => Teal,
        0xE721 or 0xE896 or 0xEC50 => Cyan,
        0xE715 or 0xE7AC or 0xE8AC or 0xE8B1 => Violet,
        0xE718 or 0xE77A => Pink,
        0xE946 or 0xE975 => Slate,
        _ => Blue,                                                                  // every other recurring action
    };

    /// <summary>Context-menu helper: a single-color filled glyph in the action's
    /// palette color (<see cref="MenuBrush"/>).</summary>
    public static Control MakeMenu(int cp, double size = 15) => Make(cp, size, MenuBrush(cp));

    /// <summary>The hard-drive glyph in the drive grey that the This-PC page uses.</summary>
    public static Control MakeWindowsDrive(double size) => Make(0xEDA2, size, Brushes.Gray);
}
