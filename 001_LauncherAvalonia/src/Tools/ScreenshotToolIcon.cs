using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace LauncherAvalonia.Tools;

internal sealed class ScreenshotToolIcon : Control
{
    private readonly OverlayView.Tool _tool;

    public ScreenshotToolIcon(OverlayView.Tool tool)
    {
        _tool = tool;
        Width = 15;
        Height = 15;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        RenderOptions.SetEdgeMode(this, EdgeMode.Antialias);
    }

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);
        var width = Math.Max(1, Bounds.Width);
        var height = Math.Max(1, Bounds.Height);
        // Stroke scales with the smaller side but never drops below 1.15; at 15x15 it is 15 *
        // 0.115 = 1.725.
        var stroke = Math.Max(1.15, Math.Min(width, height) * 0.115);
        var pen = new Pen(Brushes.White, stroke)
        {
            LineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        switch (_tool)
        {
            case OverlayView.Tool.Rect:
                // The 0.16 inset plus 0.68 size leaves equal 0.16 margins on both sides, keeping
                // the shape centred.
                ctx.DrawRectangle(null, pen, new Rect(width * 0.16, height * 0.16, width * 0.68, height * 0.68), 1.2, 1.2);
                break;
            case OverlayView.Tool.Ellipse:
                ctx.DrawEllipse(null, pen, new Point(width / 2, height / 2), width * 0.35, height * 0.35);
                break;
            case OverlayView.Tool.Arrow:
            {
                var start = new Point(width * 0.18, height * 0.80);
                var end = new Point(width * 0.80, height * 0.18);
                ctx.DrawLine(pen, start, end);
                // The arrowhead follows the shaft direction; with this diagonal the angle is about
                // -45 degrees and each barb sits 0.62 rad (about 35 degrees) off the shaft.
                var angle = Math.Atan2(end.Y - start.Y, end.X - start.X);
                var left = new Point(end.X - width * 0.30 * Math.Cos(angle - 0.62), end.Y - height * 0.30 * Math.Sin(angle - 0.62));
                var right = new Point(end.X - width * 0.30 * Math.Cos(angle + 0.62), end.Y - height * 0.30 * Math.Sin(angle + 0.62));
                ctx.DrawLine(pen, end, left);
                ctx.DrawLine(pen, end, right);
                break;
            }
            case OverlayView.Tool.Pen:
            {
                var handleA = new Point(width * 0.22, height * 0.81);
                var handleB = new Point(width * 0.34, height * 0.69);
                var tip = new Point(width * 0.80, height * 0.23);
                ctx.DrawLine(pen, handleA, handleB);
                ctx.DrawLine(pen, handleB, tip);
                // These two short strokes cross the pen body near each end, marking the grip and
                // the nib.
                ctx.DrawLine(pen, new Point(width * 0.30, height * 0.75), new Point(width * 0.40, height * 0.85));
                ctx.DrawLine(pen, new Point(width * 0.73, height * 0.16), new Point(width * 0.86, height * 0.29));
                break;
            }
            case OverlayView.Tool.Text:
                ctx.DrawLine(pen, new Point(width * 0.25, height * 0.84), new Point(width * 0.50, height * 0.16));
                ctx.DrawLine(pen, new Point(width * 0.50, height * 0.16), new Point(width * 0.76, height * 0.84));
                ctx.DrawLine(pen, new Point(width * 0.35, height * 0.59), new Point(width * 0.65, height * 0.59));
                break;
            case OverlayView.Tool.Mosaic:
            {
                // Gap between mosaic cells, at least 1 unit wide.
                var pixel = Math.Max(1, width * 0.06);
                // Three cells and two gaps fill the same 0.68 span as the rectangle icon; at width
                // 15 the gap is 1 and each cell is (10.2 - 2) / 3, about 2.73.
                var cell = (width * 0.68 - pixel * 2) / 3;
                var left = width * 0.16;
                var top = height * 0.16;
                for (var row = 0; row < 3; row++)
                {
                    for (var column = 0; column < 3; column++)
                    {
                        // A checkerboard: cells where row + column is even are solid white, the
                        // others are partly transparent white (alpha 145).
                        IBrush brush = (row + column) % 2 == 0
                            ? Brushes.White
                            : new SolidColorBrush(Color.FromArgb(145, 255, 255, 255));
                        ctx.DrawRectangle(brush, null, new Rect(left + column * (cell + pixel), top + row * (cell + pixel), cell, cell));
                    }
                }
                break;
            }
        }
    }
}
