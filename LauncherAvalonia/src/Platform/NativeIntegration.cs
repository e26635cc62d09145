/*
 * Builds the candidate list for an "open with" menu and lists the image and archive file types the
 * launcher can register for. Merge puts an item's registered applications first. It adds the
 * common editors only when there are no registered ones or the extension looks like text. The
 * remembered application goes last. Duplicates are dropped by normalized executable path and by
 * display name. The two catalogs pair each extension with its MIME types and build a temporary
 * probe file path per extension, and ManagedAssociationStatus reports how many of a catalog's
 * types are owned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LauncherAvalonia.Platform;

public static class OpenWithPolicy
{
    public const int MaxMenuCandidates = 15;

    private static readonly HashSet<string> EditorExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".text", ".log", ".ini", ".cfg", ".conf", ".config", ".properties",
        ".md", ".markdown", ".rst", ".tex", ".csv", ".tsv",
        ".js", ".mjs", ".cjs", ".ts", ".tsx", ".jsx", ".vue", ".svelte",
        ".py", ".pyw", ".pyi", ".java", ".kt", ".kts", ".scala", ".groovy",
        ".c", ".h", ".cc", ".cpp", ".cxx", ".hpp", ".hh", ".cs", ".fs", ".fsx",
        ".go", ".rs", ".swift", ".m", ".mm", ".dart", ".lua", ".pl", ".pm", ".rb",
        ".php", ".r", ".jl", ".hs", ".erl", ".ex", ".exs", ".clj", ".asm", ".s",
        ".sh", ".bash", ".zsh", ".fish", ".bat", ".cmd", ".ps1", ".psm1", ".vbs",
        ".html", ".htm", ".xhtml", ".css", ".scss", ".sass", ".less", ".xml", ".xsl",
        ".json", ".jsonc", ".yaml", ".yml", ".toml", ".sql", ".graphql", ".gql",
        ".dockerfile", ".env", ".gitignore", ".editorconfig"
    };

    /// <summary>
    /// Path.GetExtension keeps the dot and returns only the last extension, so "notes" gives "" and
    /// counts as text, "Data.JSON" matches case-insensitively, and "a.tar.gz" is checked as ".gz".
    /// </summary>
    public static bool ShouldSuggestEditors(string path)
    {
        var extension = Path.GetExtension(path ?? string.Empty);
        return string.IsNullOrEmpty(extension) || EditorExtensions.Contains(extension);
    }

    /// <summary>
    /// The first occurrence wins in Add, so registered apps take precedence over a common editor
    /// with the same executable or name. The remembered app shows up only if nothing earlier
    /// matches it. Null sequences count as empty.
    /// </summary>
    public static IReadOnlyList<AppAssoc> Merge(string path, IEnumerable<AppAssoc> associated,
        IEnumerable<AppAssoc> common, AppAssoc? remembered = null)
    {
        var result = new List<AppAssoc>();
        var seenExecutables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var registered = (associated ?? [])
            .Where(app => app != null && !string.IsNullOrWhiteSpace(app.ExePath))
            .ToList();

        foreach (var app in registered)
            Add(app);

        // The common list contributes only entries flagged IsEditor, and only when nothing is
        // registered or the path passes ShouldSuggestEditors.
        if (registered.Count == 0 || ShouldSuggestEditors(path))
        {
            foreach (var app in common ?? [])
            {
                if (app.IsEditor)
                    Add(app);
            }
        }

        Add(remembered);
        return result;

        // Apps with no usable executable are skipped. An empty normalized name bypasses the name
        // check, so nameless apps are deduplicated by executable alone.
        void Add(AppAssoc? app)
        {
            if (app == null || string.IsNullOrWhiteSpace(app.ExePath))
                return;
            var executable = NormalizeExecutable(app.ExePath);
            if (string.IsNullOrEmpty(executable) || !seenExecutables.Add(executable))
                return;
            var name = NormalizeDisplayName(app.DisplayName);
            if (!string.IsNullOrEmpty(name) && !seenNames.Add(name))
                return;
            result.Add(app);
        }
    }

    internal static string NormalizeExecutable(string? value)
    {
        // Surrounding whitespace and quotes are stripped before %NAME% references are expanded, so
        // a quoted registry-style command path still compares equal to a plain one.
        var expanded = Environment.ExpandEnvironmentVariables((value ?? string.Empty).Trim().Trim('"'));
        if (string.IsNullOrWhiteSpace(expanded))
            return string.Empty;
        // If GetFullPath throws on a malformed path, the expanded text is used as the key rather
        // than rejecting the app.
        try { return Path.GetFullPath(expanded); }
        catch { return expanded; }
    }

    internal static string NormalizeDisplayName(string? value)
    {
        // Control characters are removed rather than turned into spaces, then whitespace runs
        // collapse, so "Text  Editor " becomes "Text Editor" while "Text\tEditor" becomes
        // "TextEditor".
        var characters = (value ?? string.Empty).Where(c => !char.IsControl(c)).ToArray();
        return string.Join(' ', new string(characters).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}

public sealed record ImageAssociationType(string Extension, string MimeType, string? UniformTypeIdentifier = null);

public static class ImageAssociationCatalog
{
    public static IReadOnlyList<ImageAssociationType> Types { get; } =
    [
        new("jpg", "image/jpeg", "public.jpeg"), new("jpeg", "image/jpeg", "public.jpeg"),
        new("png", "image/png", "public.png"), new("gif", "image/gif", "com.compuserve.gif"),
        new("bmp", "image/bmp", "com.microsoft.bmp"), new("webp", "image/webp", "org.webmproject.webp"),
        new("tif", "image/tiff", "public.tiff"), new("tiff", "image/tiff", "public.tiff"),
        new("ico", "image/vnd.microsoft.icon", "com.microsoft.ico"), new("avif", "image/avif", "public.avif"),
        new("heic", "image/heic", "public.heic"), new("heif", "image/heif", "public.heif"),
        new("jxl", "image/jxl", "org.jpeg.jpeg-xl"), new("svg", "image/svg+xml", "public.svg-image")
    ];

    /// <summary>
    /// TrimStart lets callers pass "png" or ".png" and both give the same temporary file name
    /// ending in ".png".
    /// </summary>
    public static string ProbePath(string extension)
        => Path.Combine(Path.GetTempPath(), $"LightExplorer-image-association-probe.{extension.TrimStart('.')}");
}

public sealed record ArchiveAssociationType(string Extension, IReadOnlyList<string> MimeTypes);

public static class ArchiveAssociationCatalog
{
    public static IReadOnlyList<ArchiveAssociationType> Types { get; } =
    [
        new("zip", ["application/zip"]), new("7z", ["application/x-7z-compressed"]),
        new("rar", ["application/vnd.rar", "application/x-rar-compressed"]),
        new("tar", ["application/x-tar"]), new("gz", ["application/gzip", "application/x-gzip"]),
        new("tar.gz", ["application/x-compressed-tar"]), new("tgz", ["application/x-compressed-tar"]),
        new("bz2", ["application/x-bzip2"]), new("tar.bz2", ["application/x-bzip-compressed-tar"]),
        new("xz", ["application/x-xz"]), new("tar.xz", ["application/x-xz-compressed-tar"]),
        new("zst", ["application/zstd", "application/x-zstd"]), new("tar.zst", ["application/zstd"])
    ];

    /// <summary>
    /// Multi-part extensions stay intact, so "tar.gz" yields a probe file ending in ".tar.gz".
    /// </summary>
    public static string ProbePath(string extension)
        => Path.Combine(Path.GetTempPath(), $"LightExplorer-archive-association-probe.{extension.TrimStart('.')}");
}

public sealed record ManagedAssociationStatus(bool IsSupported, int TotalCount, int OwnedCount, string? Detail = null)
{
    /// <summary>
    /// An empty catalog (TotalCount 0) is never reported as fully owned, even when OwnedCount is
    /// also 0.
    /// </summary>
    public bool IsFullyOwned => IsSupported && TotalCount > 0 && OwnedCount == TotalCount;
}
