// Stand-in for the Openize.Heic package, which no registry here serves: the members that
// ImageFormatDecoder calls (HeicImage.Load, Width, Height, GetByteArray with PixelFormat and a
// Rectangle). The decoding is handed to the system's libheif (Debian's libheif1).
using System.Drawing;
using System.Runtime.InteropServices;

namespace Openize.Heic.Decoder;

public enum PixelFormat { Rgba32 }

public sealed class HeicImage
{
    const string Lib = "libheif.so.1";
    readonly byte[] _rgba;

    public uint Width { get; }
    public uint Height { get; }

    HeicImage(byte[] rgba, uint width, uint height) { _rgba = rgba; Width = width; Height = height; }

    /// <summary>Decodes the primary image of a HEIC/HEIF stream to RGBA.</summary>
    public static HeicImage Load(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        var data = ms.ToArray();
        var ctx = heif_context_alloc();
        if (ctx == IntPtr.Zero) throw new InvalidDataException("libheif: 无法创建解码上下文");
        IntPtr handle = IntPtr.Zero, img = IntPtr.Zero;
        var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            Check(heif_context_read_from_memory_without_copy(ctx, pin.AddrOfPinnedObject(), (UIntPtr)data.Length, IntPtr.Zero));
            Check(heif_context_get_primary_image_handle(ctx, out handle));
            Check(heif_decode_image(handle, out img, 1 /* RGB */, 11 /* interleaved RGBA */, IntPtr.Zero));
            int w = heif_image_get_width(img, 10 /* interleaved */), h = heif_image_get_height(img, 10);
            if (w <= 0 || h <= 0) throw new InvalidDataException("libheif: 图像尺寸无效");
            var plane = heif_image_get_plane_readonly(img, 10, out int stride);
            if (plane == IntPtr.Zero) throw new InvalidDataException("libheif: 没有像素数据");
            var rgba = new byte[checked(w * h * 4)];
            for (int y = 0; y < h; y++) Marshal.Copy(plane + y * stride, rgba, y * w * 4, w * 4);
            return new HeicImage(rgba, (uint)w, (uint)h);
        }
        finally
        {
            pin.Free();
            if (img != IntPtr.Zero) heif_image_release(img);
            if (handle != IntPtr.Zero) heif_image_handle_release(handle);
            heif_context_free(ctx);
        }
    }

    /// <summary>The pixels of a rectangle of the image, 4 bytes a pixel, row after row.</summary>
    public byte[] GetByteArray(PixelFormat format, Rectangle rect)
    {
        var r = Rectangle.Intersect(rect, new Rectangle(0, 0, (int)Width, (int)Height));
        var outp = new byte[r.Width * r.Height * 4];
        for (int y = 0; y < r.Height; y++)
            Buffer.BlockCopy(_rgba, ((r.Y + y) * (int)Width + r.X) * 4, outp, y * r.Width * 4, r.Width * 4);
        return outp;
    }

    static void Check(HeifError e)
    {
        if (e.Code != 0) throw new InvalidDataException("libheif: " + (Marshal.PtrToStringUTF8(e.Message) ?? ("错误 " + e.Code)));
    }

    [StructLayout(LayoutKind.Sequential)]
    struct HeifError { public int Code; public int Subcode; public IntPtr Message; }

    [DllImport(Lib)] static extern IntPtr heif_context_alloc();
    [DllImport(Lib)] static extern void heif_context_free(IntPtr ctx);
    [DllImport(Lib)] static extern HeifError heif_context_read_from_memory_without_copy(IntPtr ctx, IntPtr mem, UIntPtr size, IntPtr options);
    [DllImport(Lib)] static extern HeifError heif_context_get_primary_image_handle(IntPtr ctx, out IntPtr handle);
    [DllImport(Lib)] static extern HeifError heif_decode_image(IntPtr handle, out IntPtr img, int colorspace, int chroma, IntPtr options);
    [DllImport(Lib)] static extern int heif_image_get_width(IntPtr img, int channel);
    [DllImport(Lib)] static extern int heif_image_get_height(IntPtr img, int channel);
    [DllImport(Lib)] static extern IntPtr heif_image_get_plane_readonly(IntPtr img, int channel, out int stride);
    [DllImport(Lib)] static extern void heif_image_release(IntPtr img);
    [DllImport(Lib)] static extern void heif_image_handle_release(IntPtr handle);
}
