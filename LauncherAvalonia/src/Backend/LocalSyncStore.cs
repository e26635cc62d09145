using System.IO;
using Microsoft.Data.Sqlite;

namespace LauncherAvalonia.Backend;

/// <summary>
/// The sync store on this machine: SQLite, backend/sync.db in the program's data folder. Attachments
/// (<see cref="LocalAttachmentStore"/>) share the file.
/// </summary>
public sealed class LocalSyncStore : ISyncStore
{
    private readonly string _cs;

    public LocalSyncStore(string? folder = null) => _cs = Open(folder);

    public event Action<string>? CollectionChanged;

    internal static string Open(string? folder)
    {
        folder ??= Path.Combine(Vfs.CloudAccounts.DataDir, "backend");
        Directory.CreateDirectory(folder);
        var cs = "Data Source=" + Path.Combine(folder, "sync.db");
        using var c = new SqliteConnection(cs);
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
@"CREATE TABLE IF NOT EXISTS records(
    col         TEXT NOT NULL,
    id          TEXT NOT NULL,
    json        TEXT NOT NULL,
    device_id   TEXT NOT NULL,
    updated_utc INTEGER NOT NULL,   -- Unix ms
    deleted     INTEGER NOT NULL,
    PRIMARY KEY(col, id));
CREATE TABLE IF NOT EXISTS attachments(hash TEXT PRIMARY KEY, size INTEGER NOT NULL, data BLOB NOT NULL);";
        cmd.ExecuteNonQuery();
        return cs;
    }

    /// <summary>This machine's device id: the one the reminders keep (reminders/device.id), created on first use.</summary>
    public static string DeviceId => _deviceId.Value;

    private static readonly Lazy<string> _deviceId = new(() =>
    {
        try
        {
            var dir = Path.Combine(Vfs.CloudAccounts.DataDir, "reminders");
            var path = Path.Combine(dir, "device.id");
            var s = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            if (s.Length > 0) return s;
            Directory.CreateDirectory(dir);
            s = Guid.NewGuid().ToString("N")[..12];
            File.WriteAllText(path, s);
            return s;
        }
        catch (Exception) { return "dev-" + Guid.NewGuid().ToString("N")[..8]; }
    });

    private SqliteCommand Command(string sql, SqliteConnection c, string col, string id)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$col", col);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$dev", DeviceId);
        cmd.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        return cmd;
    }

    private List<SyncRecord> Query(string col, string? id, bool includeDeleted)
    {
        using var c = new SqliteConnection(_cs);
        c.Open();
        using var cmd = Command("SELECT id,json,device_id,updated_utc,deleted FROM records WHERE col=$col"
            + (id is null ? "" : " AND id=$id") + (includeDeleted ? "" : " AND deleted=0") + " ORDER BY updated_utc DESC;", c, col, id ?? "");
        using var r = cmd.ExecuteReader();
        var list = new List<SyncRecord>();
        while (r.Read())
            list.Add(new SyncRecord { Id = r.GetString(0), Json = r.GetString(1), DeviceId = r.GetString(2),
                UpdatedAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(3)).UtcDateTime, Deleted = r.GetInt64(4) != 0 });
        return list;
    }

    private void Execute(string sql, string col, string id, string? json = null)
    {
        using (var c = new SqliteConnection(_cs))
        {
            c.Open();
            using var cmd = Command(sql, c, col, id);
            if (json is not null) cmd.Parameters.AddWithValue("$json", json);
            cmd.ExecuteNonQuery();
        }
        CollectionChanged?.Invoke(col);
    }

    public Task<SyncRecord?> GetAsync(string collection, string id, CancellationToken ct = default)
        => Task.FromResult(Query(collection, id, true).FirstOrDefault());

    public Task<IReadOnlyList<SyncRecord>> ListAsync(string collection, bool includeDeleted = false, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<SyncRecord>>(Query(collection, null, includeDeleted));

    public Task PutAsync(string collection, string id, string json, CancellationToken ct = default)
    {
        Execute(@"INSERT INTO records(col,id,json,device_id,updated_utc,deleted) VALUES($col,$id,$json,$dev,$t,0)
ON CONFLICT(col,id) DO UPDATE SET json=$json, device_id=$dev, updated_utc=$t, deleted=0;", collection, id, json);
        return Task.CompletedTask;
    }

    /// <summary>Marks the record deleted; its last value stays with the tombstone.</summary>
    public Task DeleteAsync(string collection, string id, CancellationToken ct = default)
    {
        Execute("UPDATE records SET deleted=1, device_id=$dev, updated_utc=$t WHERE col=$col AND id=$id;", collection, id);
        return Task.CompletedTask;
    }
}
