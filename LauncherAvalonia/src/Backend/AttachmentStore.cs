using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace LauncherAvalonia.Backend;

/// <summary>Attachment blobs by content hash (SHA-256, lower-case hex): the same bytes are stored once.</summary>
public interface IAttachmentStore
{
    Task<AttachmentRef> PutAsync(Stream data, CancellationToken ct = default);
    /// <summary>The blob's bytes, or null when no blob has that hash.</summary>
    Task<Stream?> OpenReadAsync(string hash, CancellationToken ct = default);
}

/// <summary>Attachments in the local SQLite file of <see cref="LocalSyncStore"/>.</summary>
public sealed class LocalAttachmentStore : IAttachmentStore
{
    private readonly string _cs;

    public LocalAttachmentStore(string? folder = null) => _cs = LocalSyncStore.Open(folder);

    public async Task<AttachmentRef> PutAsync(Stream data, CancellationToken ct = default)
    {
        using var ms = new MemoryStream();
        await data.CopyToAsync(ms, ct);
        var bytes = ms.ToArray();
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        using var c = new SqliteConnection(_cs);
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT OR IGNORE INTO attachments(hash,size,data) VALUES($h,$s,$d);";
        cmd.Parameters.AddWithValue("$h", hash);
        cmd.Parameters.AddWithValue("$s", bytes.LongLength);
        cmd.Parameters.AddWithValue("$d", bytes);
        cmd.ExecuteNonQuery();
        return new AttachmentRef(hash, bytes.LongLength);
    }

    public Task<Stream?> OpenReadAsync(string hash, CancellationToken ct = default)
    {
        using var c = new SqliteConnection(_cs);
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT data FROM attachments WHERE hash=$h;";
        cmd.Parameters.AddWithValue("$h", hash);
        return Task.FromResult<Stream?>(cmd.ExecuteScalar() is byte[] b ? new MemoryStream(b, false) : null);
    }
}
