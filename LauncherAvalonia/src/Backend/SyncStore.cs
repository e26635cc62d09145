namespace LauncherAvalonia.Backend;

/// <summary>A store of JSON records by collection and id, kept on this machine (<see cref="LocalSyncStore"/>)
/// or on the LeSync service (<see cref="RemoteSyncStore"/>). A delete leaves a tombstone, so the deletion syncs.</summary>
public interface ISyncStore
{
    /// <summary>Raised with the collection's name after a put or delete through this store.</summary>
    event Action<string> CollectionChanged;
    Task<SyncRecord?> GetAsync(string collection, string id, CancellationToken ct = default);
    Task<IReadOnlyList<SyncRecord>> ListAsync(string collection, bool includeDeleted = false, CancellationToken ct = default);
    Task PutAsync(string collection, string id, string json, CancellationToken ct = default);
    Task DeleteAsync(string collection, string id, CancellationToken ct = default);
}

/// <summary>One stored record: its value as JSON, the device that last wrote it and when.</summary>
public sealed class SyncRecord
{
    public string Id { get; init; } = "";
    public string Json { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public DateTime UpdatedAtUtc { get; init; }
    public bool Deleted { get; init; }
}
