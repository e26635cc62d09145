/*
 * Shows one glyph icon as this control's content, built by GlyphIcon.Make from the glyph code,
 * size and brush. The constructor builds the first content, and OnPropertyChanged rebuilds it
 * whenever any of the three styled properties changes, so the shown icon follows the current
 * values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace LauncherAvalonia;

public sealed class GlyphIconView : ContentControl
{
    public static readonly StyledProperty<int> GlyphProperty =
        AvaloniaProperty.Register<GlyphIconView, int>(
            nameof(Glyph));

    /// <summary>
    /// IconSize defaults to 16 and Fill to black; Glyph has no explicit default, so it starts at 0.
    /// </summary>
    public static readonly StyledProperty<double> IconSizeProperty =
        AvaloniaProperty.Register<GlyphIconView, double>(
            nameof(IconSize),
            16);

    public static readonly StyledProperty<IBrush> FillProperty =
        AvaloniaProperty.Register<GlyphIconView, IBrush>(
            nameof(Fill),
            Brushes.Black);

    public int Glyph
    {
        get => GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public double IconSize
    {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public IBrush Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public GlyphIconView()
    {
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        // Keeps the icon out of keyboard focus order, since it only displays.
        IsTabStop = false;

        UpdateIcon();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Only these three properties feed the icon; other changes such as layout or alignment
        // leave the content alone.
        if (
            change.Property == GlyphProperty ||
            change.Property == IconSizeProperty ||
            change.Property == FillProperty)
        {
            UpdateIcon();
        }
    }

    private void UpdateIcon()
    {
        // Clamps the size to at least 1, so an IconSize of 0 or -5 is drawn at size 1.
        Content = GlyphIcon.Make(Glyph, Math.Max(1, IconSize), Fill);
    }
}
