using System.Collections.Concurrent;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace LauncherAvalonia.Platform;

/// <summary>Freedesktop .desktop launchers: the icon that a launcher names.</summary>
public static class DesktopEntry
{
    /// <summary>The Icon= of the [Desktop Entry] group, looked up in the icon themes; null when none is found.</summary>
    public static Bitmap? LoadIconBitmap(string desktopPath, int size)
    {
        try
        {
            string? icon = null;
            bool inEntry = false;
            foreach (var line in File.ReadLines(desktopPath))
            {
                if (line.StartsWith('[')) { if (inEntry) break; inEntry = line.StartsWith("[Desktop Entry]"); continue; }
                if (inEntry && line.StartsWith("Icon=")) { icon = line[5..].Trim(); break; }
            }
            return string.IsNullOrEmpty(icon) ? null : IconTheme.Load(icon, size);
        }
        catch { return null; }
    }
}

/// <summary>
/// Icon lookup in the freedesktop icon themes (hicolor and Adwaita first, then any other theme,
/// then /usr/share/pixmaps), PNG or SVG, nearest size.
/// </summary>
internal static class IconTheme
{
    private static readonly ConcurrentDictionary<(string, int), string?> Paths = new();

    public static Bitmap? Load(string name, int size)
    {
        var path = Find(name, size);
        if (path == null) return null;
        try
        {
            if (!path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                return Bitmap.DecodeToWidth(File.OpenRead(path), size);
            using var svg = Svg.Skia.SKSvg.CreateFromFile(path);
            var pic = svg.Picture;
            if (pic == null || pic.CullRect.Width <= 0) return null;
            using var bmp = new SKBitmap(size, size);
            using (var canvas = new SKCanvas(bmp))
            {
                canvas.Clear(SKColors.Transparent);
                canvas.Scale(size / pic.CullRect.Width, size / pic.CullRect.Height);
                canvas.DrawPicture(pic);
            }
            using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
            return new Bitmap(data.AsStream());
        }
        catch { return null; }
    }

    public static string? Find(string name, int size) => Paths.GetOrAdd((name, size), k => Search(k.Item1, k.Item2));

    private static string? Search(string name, int size)
    {
        if (Path.IsPathRooted(name)) return File.Exists(name) ? name : null;
        var bases = new[] { Path.Combine(Shell.UserHomeDirectory, ".local/share/icons"), "/usr/local/share/icons", "/usr/share/icons" };
        foreach (var b in bases.Where(Directory.Exists))
        {
            var themes = Directory.GetDirectories(b).Select(Path.GetFileName)
                .OrderBy(t => t == "hicolor" ? 0 : t == "Adwaita" ? 1 : 2).ToList();
            foreach (var theme in themes)
            {
                var root = Path.Combine(b, theme!);
                // Size folders are "48x48", "48x48@2", "scalable"; the nearest fixed size wins, then scalable.
                var sizes = Directory.GetDirectories(root)
                    .Select(d => (Dir: d, N: int.TryParse(Path.GetFileName(d)!.Split('x')[0], out var n) ? n : Path.GetFileName(d) == "scalable" ? 10_000 : -1))
                    .Where(s => s.N > 0).OrderBy(s => s.N == 10_000 ? int.MaxValue : Math.Abs(s.N - size) + (s.N < size ? 1000 : 0));
                foreach (var (dir, _) in sizes)
                    foreach (var ctx in Directory.GetDirectories(dir))
                        foreach (var ext in new[] { ".png", ".svg" })
                        {
                            var p = Path.Combine(ctx, name + ext);
                            if (File.Exists(p)) return p;
                        }
            }
        }
        foreach (var ext in new[] { ".png", ".svg" })
            if (File.Exists("/usr/share/pixmaps/" + name + ext)) return "/usr/share/pixmaps/" + name + ext;
        return null;
    }

    private static readonly Lazy<(Dictionary<string, string> Globs, Dictionary<string, string> Generic)> MimeDb = new(() =>
    {
        var globs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var generic = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // globs2 lines: weight:type:*.ext; the first (heaviest) pattern of an extension wins.
            foreach (var line in File.ReadLines("/usr/share/mime/globs2"))
            {
                var f = line.Split(':');
                if (f.Length >= 3 && f[2].StartsWith("*.") && f[2].IndexOfAny(['*', '[', '?'], 2) < 0)
                    globs.TryAdd(f[2][1..], f[1]);
            }
            foreach (var line in File.ReadLines("/usr/share/mime/generic-icons"))
            {
                var i = line.IndexOf(':');
                if (i > 0) generic.TryAdd(line[..i], line[(i + 1)..]);
            }
        }
        catch { }
        return (globs, generic);
    });

    /// <summary>The theme icon of a file type by its extension (".txt"), or of a folder.</summary>
    public static Bitmap? ForType(bool isDir, string ext, int size)
    {
        if (isDir) return Load("folder", size);
        if (string.IsNullOrEmpty(ext) || !MimeDb.Value.Globs.TryGetValue(ext, out var mime)) return null;
        // The type's own icon, then its generic icon, then the media type's (e.g. "image-x-generic").
        return Load(mime.Replace('/', '-'), size)
               ?? (MimeDb.Value.Generic.TryGetValue(mime, out var g) ? Load(g, size) : null)
               ?? Load(mime.Split('/')[0] + "-x-generic", size);
    }
}
