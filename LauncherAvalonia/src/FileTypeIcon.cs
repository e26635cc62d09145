/*
 * Resolves a file extension, or a directory flag, to a bundled PNG icon bitmap. TypeFor turns the
 * extension into a category name, and Get joins that category with a chosen pixel size into a key
 * such as "pdf-32", loads the matching embedded asset and keeps the result in a static cache
 * shared by all calls. Unknown extensions produce no icon and load nothing.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace LauncherAvalonia;

/// <summary>
/// Maps file extensions / kinds to the bundled filetypes PNG icons (Assets/filetypes).
/// </summary>
static class FileTypeIcon
{
    // category per canonical extension
    private static string? TypeFor(string ext)
    {
        // Matching ignores case, but the leading dot is required: ".PDF" gives "pdf", while "pdf"
        // falls to the default and returns null.
        switch (ext.ToLowerInvariant())
        {
            case ".zip": case ".rar": case ".7z": case ".tar": case ".gz":
            case ".tgz": case ".bz2": case ".xz": return "zip";
            case ".pdf": return "pdf";
            case ".doc": case ".docx": case ".rtf": case ".odt": return "word";
            case ".xls": case ".xlsx": case ".csv": case ".ods": return "excel";
            case ".ppt": case ".pptx": case ".odp": return "ppt";
            case ".png": case ".jpg": case ".jpeg": case ".gif": case ".bmp":
            case ".webp": case ".ico": case ".svg": case ".tif": case ".tiff": return "image";
            case ".mp3": case ".wav": case ".flac": case ".aac": case ".ogg": case ".m4a": return "audio";
            case ".mp4": case ".mkv": case ".avi": case ".mov": case ".wmv": case ".webm": case ".flv": return "video";
            case ".exe": case ".msi": case ".appimage": return "exe";
            case ".txt": case ".log": case ".ini": case ".cfg": case ".conf": return "text";
            case ".md": case ".markdown": return "markdown";
            case ".js": case ".mjs": case ".cjs": return "javascript";
            case ".ts": return "typescript";
            case ".tsx": case ".jsx": return "react";
            case ".py": return "python";
            case ".json": return "json";
            case ".html": case ".htm": return "html";
            case ".css": case ".scss": case ".less": return "css";
            case ".java": return "java";
            case ".c": return "c";
            case ".cpp": case ".cc": case ".cxx": case ".hpp": case ".h": return "cpp";
            case ".go": return "go";
            case ".rs": return "rust";
            case ".sh": case ".bash": case ".zsh": case ".bat": case ".cmd": case ".ps1": return "shell";
            case ".xml": return "xml";
            case ".sql": return "sql";
            case ".yml": case ".yaml": return "yaml";
            case ".php": return "php";
            case ".rb": return "ruby";
            case ".vue": return "vue";
            case ".cs": case ".kt": case ".kts": case ".swift": case ".lua": case ".pl":
            case ".r": case ".dart": case ".scala": case ".groovy": case ".m": case ".mm":
            case ".asm": case ".vb": case ".fs": case ".clj": case ".ex": case ".exs":
            case ".erl": case ".hs": case ".jl": case ".toml": return "code";
            // Null tells Get that no category exists, so no asset lookup happens.
            default: return null;
        }
    }

    // pick the closest available asset size for the requested pixel size
    private static readonly int[] Sizes = { 16, 24, 32, 48, 64, 128 };
    /// <summary>
    /// Keyed by "category-size"; a null value records a load that failed, so that asset is not
    /// tried again.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> _cache = new();

    /// <summary>Asset icon for an extension/folder at the given logical size, or null if unknown.</summary>
    public static Bitmap? Get(string ext, double size, bool isDir)
    {
        // For directories the ext argument is ignored and the "folder" category is always used.
        string? type = isDir ? "folder" : TypeFor(ext);
        if (type == null) return null;
        int dim = Sizes[^1];
        // Takes the smallest listed size at least as large as the request: 20 gives 24, 16 gives
        // 16, 16.5 gives 24, and anything above 128 keeps the default of 128.
        foreach (int s in Sizes) if (s >= size) { dim = s; break; }
        string key = $"{type}-{dim}";
        // A cached null is returned as-is, just like a cached bitmap.
        if (_cache.TryGetValue(key, out var bmp)) return bmp;
        bmp = null;
        // Any exception from opening or decoding the asset, such as a missing file, leaves bmp
        // null instead of propagating.
        try
        {
            var uri = new Uri($"avares://LightExplorer/Assets/filetypes/{key}.png");
            bmp = new Bitmap(AssetLoader.Open(uri));
        }
        catch { bmp = null; }
        // Successes and failures are both stored, so each key is loaded at most once.
        _cache[key] = bmp;
        return bmp;
    }
}
