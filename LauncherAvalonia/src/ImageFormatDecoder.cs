/*
 * Turns HEIF and SVG streams into PNG bytes with SkiaSharp and then into Avalonia bitmaps. Each
 * Decode method wraps its Rasterize counterpart, encoding the raster to PNG in memory and loading
 * that PNG as a Bitmap. Both rasterizers shrink the image to fit within maxWidth by maxHeight
 * while keeping its aspect ratio, without ever enlarging it. The checks they make throw
 * InvalidDataException.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Media.Imaging;
using Openize.Heic.Decoder;
using SkiaSharp;
using Svg.Skia;

namespace LauncherAvalonia
{
/// <summary>Decodes image formats that Avalonia's headless bitmap loader does not cover.</summary>
internal static class ImageFormatDecoder
{
    /// <summary>
    /// Decides by file extension only, ignoring case, so a renamed file is judged by its name and
    /// not its content.
    /// </summary>
    internal static bool IsHeif(string path)
    {
        string extension = System.IO.Path.GetExtension(path);
        return extension.Equals(".heic", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".heif", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Without explicit bounds, the raster is limited to 16,384 pixels on each side.
    /// </summary>
    internal static Bitmap DecodeHeif(Stream stream, int maxWidth = 16_384, int maxHeight = 16_384)
    {
        using MemoryStream pngStream = new(RasterizeHeif(stream, maxWidth, maxHeight));
        return new Bitmap(pngStream);
    }

    internal static byte[] RasterizeHeif(Stream stream, int maxWidth, int maxHeight)
    {
        HeicImage image = HeicImage.Load(stream);
        // The checked casts throw OverflowException if a reported dimension does not fit in an
        // int.
        int width = checked((int)image.Width);
        int height = checked((int)image.Height);
        // Rejects empty images and any above 64,000,000 pixels, e.g. 8000×8000 passes while
        // 8001×8000 is refused, before allocating pixel buffers.
        if (width <= 0 || height <= 0 || (long)width * height > 64_000_000L)
        {
            throw new InvalidDataException("HEIF 图片尺寸无效或超过 6400 万像素上限");
        }

        byte[] rgba = image.GetByteArray(PixelFormat.Rgba32, new Rectangle(0, 0, width, height));
        // Requires exactly four bytes per pixel, e.g. a 100×50 image must yield 20,000 bytes,
        // because the copy below fills the bitmap byte for byte.
        if (rgba is null || rgba.Length != checked(width * height * 4))
        {
            throw new InvalidDataException("HEIF 图片像素数据不完整");
        }

        using SKBitmap source = new(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        // The bitmap is unpremultiplied RGBA, matching the Rgba32 layout requested above, so the
        // bytes can be copied in without conversion.
        IntPtr pixels = source.GetPixels();
        if (pixels == IntPtr.Zero)
        {
            throw new InvalidDataException("无法分配 HEIF 图像内存");
        }

        Marshal.Copy(rgba, 0, pixels, rgba.Length);

        // Scale is the tighter of the two bound ratios, capped at 1; e.g. 20000×10000 with 16384
        // bounds gives min(0.8192, 1.6384) = 0.8192, so the target is 16384×8192.
        double scale = Math.Min(1.0, Math.Min((double)maxWidth / width, (double)maxHeight / height));
        int targetWidth = Math.Max(1, (int)Math.Ceiling(width * scale));
        int targetHeight = Math.Max(1, (int)Math.Ceiling(height * scale));
        // When no shrinking is needed, the source bitmap is encoded directly and the scaling
        // surface is skipped.
        if (targetWidth == width && targetHeight == height)
        {
            using SKData sourcePng = source.Encode(SKEncodedImageFormat.Png, 100)
                ?? throw new InvalidDataException("无法编码 HEIF 图像");
            return sourcePng.ToArray();
        }

        using SKSurface surface = SKSurface.Create(
            new SKImageInfo(targetWidth, targetHeight, SKColorType.Rgba8888, SKAlphaType.Premul))
            ?? throw new InvalidDataException("无法创建 HEIF 图像画布");
        // Drawing into a destination rect the size of the surface stretches the whole source into
        // it; both sides use the same scale, so the proportions hold up to rounding.
        surface.Canvas.DrawBitmap(source, new SKRect(0, 0, targetWidth, targetHeight), null);
        using SKImage snapshot = surface.Snapshot();
        using SKData png = snapshot.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidDataException("无法编码 HEIF 图像");
        return png.ToArray();
    }

    internal static Bitmap DecodeSvg(Stream stream, int maxWidth, int maxHeight)
    {
        using MemoryStream pngStream = new(RasterizeSvg(stream, maxWidth, maxHeight));
        return new Bitmap(pngStream);
    }

    internal static byte[] RasterizeSvg(Stream stream, int maxWidth, int maxHeight)
    {
        using SKSvg svg = new();
        // A null picture and a non-finite or empty cull rectangle are both reported with the same
        // localized message.
        SKPicture picture = svg.Load(stream)
            ?? throw new InvalidDataException(Localization.T("image.svgNoRenderable", "SVG 没有可渲染内容"));
        // CullRect gives the drawn content's bounds in picture units, which drive both the raster
        // size and the translation below.
        SKRect bounds = picture.CullRect;
        if (!float.IsFinite(bounds.Width) || !float.IsFinite(bounds.Height) ||
            bounds.Width <= 0 || bounds.Height <= 0)
        {
            throw new InvalidDataException(Localization.T("image.svgNoRenderable", "SVG 没有可渲染内容"));
        }

        // Keep the original SVG's aspect ratio when bounding the raster. Stretching
        // an explicit width/height to the maximum would distort wide SVG lines.
        float scale = Math.Min(1f, Math.Min(
            maxWidth / bounds.Width,
            maxHeight / bounds.Height));
        // Ceiling plus the floor of 1 keeps edge content from being cut off and avoids a
        // zero-sized surface for tiny drawings.
        int width = Math.Max(1, (int)Math.Ceiling(bounds.Width * scale));
        int height = Math.Max(1, (int)Math.Ceiling(bounds.Height * scale));

        using SKSurface surface = SKSurface.Create(
            new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul))
            ?? throw new InvalidDataException("无法创建 SVG 预览画布");
        // A transparent clear leaves areas the SVG does not paint see-through in the PNG.
        surface.Canvas.Clear(SKColors.Transparent);
        // Scale is applied before translate, so the translation is in picture units: bounds
        // starting at (10, 20) are shifted to the origin and then scaled, and the drawing lands at
        // the top-left of the surface.
        surface.Canvas.Scale(scale);
        surface.Canvas.Translate(-bounds.Left, -bounds.Top);
        surface.Canvas.DrawPicture(picture);

        using SKImage snapshot = surface.Snapshot();
        using SKData png = snapshot.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidDataException("无法编码 SVG 预览图像");
        return png.ToArray();
    }
}
}
