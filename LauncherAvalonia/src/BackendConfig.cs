using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LauncherAvalonia;

/// <summary>The LeSync sign-in: service address, user name, token and its expiry (Unix seconds, 0 = none given).
/// Kept in backend.json in the program's data folder, readable by the user only.</summary>
public sealed class BackendConfig
{
    public string ServerUrl { get; set; } = "";
    public string Username { get; set; } = "";
    public string Token { get; set; } = "";
    public long TokenExp { get; set; }

    /// <summary>A token past its expiry counts as signed out.</summary>
    [JsonIgnore]
    public bool LoggedIn => ServerUrl.Length > 0 && Token.Length > 0
                            && (TokenExp <= 0 || TokenExp > DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    private static BackendConfig? _current;
    public static BackendConfig Current => _current ??= Load();

    private static string FilePath => Path.Combine(Vfs.CloudAccounts.DataDir, "backend.json");

    private static BackendConfig Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<BackendConfig>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch (JsonException) { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Vfs.CloudAccounts.DataDir);
        var opts = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) opts.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var fs = new FileStream(FilePath, opts);
        JsonSerializer.Serialize(fs, this);
    }
}
