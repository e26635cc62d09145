using System.Net.Http;
using System.Text.Json;

namespace LauncherAvalonia.Backend;

/// <summary>
/// The sync store on the LeSync service, at the address and with the token of <see cref="BackendConfig.Current"/>:
/// GET /api/sync/{collection}[?deleted=1] lists, GET/PUT/DELETE /api/sync/{collection}/{id} reads, writes
/// and deletes one record. A refused call throws HttpRequestException with the service's message.
/// </summary>
public sealed class RemoteSyncStore : ISyncStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public event Action<string>? CollectionChanged;

    private static string Url(string col, string? id = null) => BackendConfig.Current.ServerUrl.TrimEnd('/')
        + "/api/sync/" + Uri.EscapeDataString(col) + (id is null ? "" : "/" + Uri.EscapeDataString(id));

    private static Task<string> Send(HttpMethod method, string url, object? body, CancellationToken ct)
        => LesyncClient.SendAsync(method, url, BackendConfig.Current.Token, body, ct);

    public async Task<SyncRecord?> GetAsync(string collection, string id, CancellationToken ct = default)
        => JsonSerializer.Deserialize<SyncRecord>(await Send(HttpMethod.Get, Url(collection, id), null, ct), Json);

    public async Task<IReadOnlyList<SyncRecord>> ListAsync(string collection, bool includeDeleted = false, CancellationToken ct = default)
        => JsonSerializer.Deserialize<List<SyncRecord>>(
               await Send(HttpMethod.Get, Url(collection) + (includeDeleted ? "?deleted=1" : ""), null, ct), Json) ?? new();

    public async Task PutAsync(string collection, string id, string json, CancellationToken ct = default)
    {
        await Send(HttpMethod.Put, Url(collection, id), new { json, deviceId = LocalSyncStore.DeviceId }, ct);
        CollectionChanged?.Invoke(collection);
    }

    public async Task DeleteAsync(string collection, string id, CancellationToken ct = default)
    {
        await Send(HttpMethod.Delete, Url(collection, id), new { deviceId = LocalSyncStore.DeviceId }, ct);
        CollectionChanged?.Invoke(collection);
    }
}
