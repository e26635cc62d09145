/*
 * Plain record for one stored knowledge entry, which KnowledgeStore writes to and reads from the
 * knowledge_items table; its timestamps hold UTC Unix milliseconds.
 */
namespace LauncherAvalonia.Knowledge;

public class KnowledgeItem
{
    public long Id { get; set; }
    public string Uid { get; set; } = "";
    public string Kind { get; set; } = "";
    public string? Title { get; set; }
    public string? Body { get; set; }
    public string BodyFormat { get; set; } = "text";
    public string? Source { get; set; }
    public string? SourceRef { get; set; }
    public long CapturedAt { get; set; }
    public long UpdatedAt { get; set; }
    public string? TagsJson { get; set; }
    public string? DeviceId { get; set; }
    public bool Pinned { get; set; }

    // 后台 AI 整理
    public string? Category { get; set; }
    public int? LifetimeDays { get; set; }
    public long? CuratedAt { get; set; }
    public string? CuratorSummary { get; set; }

    /// <summary>
    /// Turns the stored UTC millisecond stamp into the machine's local time for display.
    /// </summary>
    public DateTime CapturedAtLocal =>
        DateTimeOffset.FromUnixTimeMilliseconds(CapturedAt).LocalDateTime;
}
