using System.IO;
using System.Text.Json;
using LauncherAvalonia.Backend;

namespace LauncherAvalonia.Tools;

/// <summary>便签单条。</summary>
public sealed class NoteRec : ISyncItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Category { get; set; } = "";
    public string Color { get; set; } = "#FFFFFF";
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public bool IsPinned { get; set; }
    public int? PinnedScreenIndex { get; set; }
    public int? PinnedX { get; set; }
    public int? PinnedY { get; set; }
    // 软删:有值即为墓碑。
    public DateTime? DeletedAtUtc { get; set; }
    /// <summary>"plain" or "markdown"; notes written before the format existed are plain.</summary>
    public string BodyFormat { get; set; } = "plain";
    /// <summary>Descriptors of the library images this note uses, kept by NoteImages.Reconcile.</summary>
    public List<NoteImage>? Images { get; set; }
    /// <summary>Earlier bodies, newest last; their image links keep those images referenced.</summary>
    public List<NoteVersion> History { get; set; } = [];
    /// <summary>
    /// Sync treats any note with a deletion time as deleted; tombstones stay in the list instead of
    /// being removed.
    /// </summary>
    bool ISyncItem.IsDeleted => DeletedAtUtc.HasValue;
}

/// <summary>One earlier body of a note, kept when an editing session changed it.</summary>
public sealed class NoteVersion
{
    public string Body { get; set; } = "";
    public string BodyFormat { get; set; } = "plain";
    public DateTime SavedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>notes.json 文档形态(便签 + 自定义分类)。</summary>
public sealed class NotesData
{
    public List<NoteRec> Notes { get; set; } = new();
    public List<string> Categories { get; set; } = new() { "工作", "生活", "想法" };
    // A file written before the image library lacks these, so the initialisers fill them: an empty
    // table and a new library id. An explicit null or blank value stays and counts as corrupt.
    public List<NoteImage> Images { get; set; } = [];
    public string ImageOwner { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>Set once the notes are synced, so cleanup waits for a successful sync.</summary>
    public bool ImageSyncUsed { get; set; }
    /// <summary>The image folder, local or cloud; null is NoteImages.DefaultDirectory.</summary>
    public string? ImageDirectory { get; set; }
}

public static class NotesStore
{
    static NotesData? _data;
    public static NotesData Data => _data ?? (_data = Load());

    public const string Collection = "notes";

    // The data folder the user chose, where the note images live too; by default the same
    // ApplicationData/LightExplorer as before, and never the current folder when ~/.config is missing.
    static string Dir => DataDirectoryService.Root;
    static string FilePath => Path.Combine(Dir, "notes.json");

    static NotesData Load()
    {
        // A missing, unreadable or malformed file yields an empty document with default
        // categories, so the next Save overwrites it.
        try { if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<NotesData>(File.ReadAllText(FilePath), ReadJson) ?? new NotesData(); }
        catch { }
        return new NotesData();
    }
    // Migration writes notes.json in camelCase; this file writes PascalCase. Both read back.
    static readonly JsonSerializerOptions ReadJson = new() { PropertyNameCaseInsensitive = true };

    public static void Save()
    {
        // Write failures are swallowed; an unwritable folder silently loses changes.
        try { Write(); }
        catch { }
    }

    /// <summary>
    /// Recounts the image references, then writes; any failure is thrown to the caller. Callers
    /// hold NoteImages.SyncRoot.
    /// </summary>
    public static void SaveOrThrow()
    {
        NoteImages.Reconcile(Data, DateTime.UtcNow);
        Write();
    }

    static void Write()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Data, new JsonSerializerOptions { WriteIndented = true }));
    }

    static readonly JsonSerializerOptions SyncJson = new();

    public static Task<SyncReport> SyncAsync(CancellationToken ct = default) => SyncEngine.SyncAsync(
        Collection,
        Data.Notes,
        n => JsonSerializer.Serialize(n, SyncJson),
        j => JsonSerializer.Deserialize<NoteRec>(j, SyncJson) ?? new NoteRec(),
        (a, b) => a.Title == b.Title && a.Body == b.Body && (a.Category ?? "") == (b.Category ?? "")
                  && a.Color == b.Color && a.IsPinned == b.IsPinned
                  && a.DeletedAtUtc.HasValue == b.DeletedAtUtc.HasValue,
        old => new NoteRec
        {
            Id = Guid.NewGuid().ToString("N"),
            Title = (string.IsNullOrEmpty(old.Title) ? "(无标题)" : old.Title)
                    + " (冲突副本·" + Environment.MachineName + ")",
            Body = old.Body, Category = old.Category, Color = old.Color, IsPinned = false,
            CreatedAtUtc = old.CreatedAtUtc, UpdatedAtUtc = DateTime.UtcNow,
        },
        n => n.DeletedAtUtc = DateTime.UtcNow,
        ct
    );
}
