/*
 * Renders a status string as an optional leading glyph icon followed by text, inside a two-column
 * grid built once in the constructor. Setting Text reparses the first character: a recognised
 * status symbol becomes a glyph code and is removed from the text, and anything else hides the
 * icon and leaves the text as set. Foreground is pushed to both the text and the icon fill, while
 * FontSize and TextWrapping read and write the inner TextBlock directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace LauncherAvalonia;

/// <summary>
/// A status line whose leading status icon (✓ ✗ ⚠ ☁) is drawn as a glyph.
/// Everything after the icon and its space stays as text.
/// </summary>
public sealed class GlyphStatus : ContentControl
{
    private readonly Grid _grid;
    private readonly GlyphIconView _icon;
    private readonly TextBlock _text;
    /// <summary>
    /// Keeps the string exactly as set, symbol included, so the Text getter returns what the caller
    /// gave rather than the stripped display text.
    /// </summary>
    private string? _rawText;
    private IBrush? _foreground;

    public GlyphStatus()
    {
        // Fixed 18-wide, top-aligned slot, so the icon stays beside the first line when the text
        // wraps; it starts hidden until Refresh finds a symbol.
        _icon = new GlyphIconView
        {
            IconSize = 15,
            Width = 18,
            VerticalAlignment = VerticalAlignment.Top,
            IsVisible = false
        };
        _text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        // The icon column sizes to the icon and the text column takes the remaining width.
        _grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(_icon, 0);
        Grid.SetColumn(_text, 1);
        _grid.Children.Add(_icon);
        _grid.Children.Add(_text);
        Content = _grid;

        HorizontalContentAlignment = HorizontalAlignment.Left;
        VerticalContentAlignment = VerticalAlignment.Center;
    }

    public string? Text
    {
        get => _rawText;
        set { _rawText = value; Refresh(); }
    }

    public IBrush? Foreground
    {
        get => _foreground;
        set
        {
            _foreground = value;
            _text.Foreground = value;
            _icon.Fill = value;
        }
    }

    public double FontSize
    {
        get => _text.FontSize;
        set => _text.FontSize = value;
    }

    public TextWrapping TextWrapping
    {
        get => _text.TextWrapping;
        set => _text.TextWrapping = value;
    }

    private void Refresh()
    {
        // A null Text is treated as empty, which yields glyph 0 and a hidden icon.
        var text = _rawText ?? "";
        int glyph = 0;
        if (text.Length > 0)
        {
            glyph = text[0] switch
            {
                '✓' => 0xE73E,
                '✗' => 0xE711,
                '⚠' => 0xE946,
                '☁' => 0xE8B1,
                _ => 0
            };
            // A glyph of 0 means the first character is not a status symbol, so the text is shown
            // unchanged.
            if (glyph != 0)
            {
                // Drops the symbol and any following whitespace, e.g. "✓  Saved" becomes "Saved".
                text = text[1..].TrimStart();
            }
        }

        _icon.Glyph = glyph;
        // Hiding the icon lets the Auto column collapse, so plain text starts at the left edge.
        _icon.IsVisible = glyph != 0;
        _text.Text = text;
    }
}
