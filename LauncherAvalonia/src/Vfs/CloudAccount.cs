using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LauncherAvalonia.Vfs;

public enum CloudKind { WebDav, Jianguoyun, Nextcloud, Owncloud, S3, Sftp, Ftp, Rclone, AliyunDrive, BaiduPan, OneDrive, GoogleDrive, Dropbox, Mega }

/// <summary>None: no local cache; Files: files opened are kept; Full: listings are cached too.</summary>
public enum CacheLevel { None, Files, Full }

/// <summary>One cloud account: its kind, its non-secret settings (Config) and cache options.
/// Secrets are kept apart, in CredentialStore.</summary>
public sealed class CloudAccount
{
    public string Id { get; set; } = "";
    public CloudKind Kind { get; set; }
    public string DisplayName { get; set; } = "";
    public Dictionary<string, string> Config { get; set; } = new();
    public bool CacheEnabled { get; set; } = true;
    public CacheLevel CacheLevel { get; set; } = CacheLevel.Files;
    public int CacheSizeMB { get; set; } = 1024;
    public bool AutoSync { get; set; } = true;

    [JsonIgnore]
    public CacheLevel EffectiveCacheLevel => CacheEnabled ? CacheLevel : CacheLevel.None;

    public string Get(string key, string def = "") => Config.TryGetValue(key, out var v) ? v : def;
}

/// <summary>The account list, cloud-accounts.json in the program's data folder.</summary>
public static class CloudAccounts
{
    // The data folder that DataDirectoryService chose (and moves).
    internal static string DataDir => DataDirectoryService.Root;
    private static string FilePath => Path.Combine(DataDir, "cloud-accounts.json");
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public static List<CloudAccount> Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<CloudAccount>>(File.ReadAllText(FilePath), Json) ?? new() : new(); }
        catch (JsonException) { return new(); }
    }

    public static void Save(List<CloudAccount> accounts)
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(accounts, Json));
    }

    public static string NewId() => Guid.NewGuid().ToString("N")[..12];
}

/// <summary>Secrets per account (password, accessKey, secretKey, privateKey, passphrase), kept in
/// a file that only the user can read, so they load synchronously at start-up.</summary>
public static class CredentialStore
{
    private static readonly object _lock = new();
    private static string FilePath => Path.Combine(CloudAccounts.DataDir, "cloud-credentials.json");

    private static Dictionary<string, Dictionary<string, string>> ReadAll()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch (JsonException) { return new(); }
    }

    private static void WriteAll(Dictionary<string, Dictionary<string, string>> all)
    {
        Directory.CreateDirectory(CloudAccounts.DataDir);
        var opts = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) opts.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var fs = new FileStream(FilePath, opts);
        JsonSerializer.Serialize(fs, all);
    }

    public static Dictionary<string, string> Get(string id)
    {
        lock (_lock) return ReadAll().TryGetValue(id, out var d) ? d : new();
    }

    public static void Set(string id, Dictionary<string, string> secrets)
    {
        lock (_lock) { var all = ReadAll(); all[id] = new(secrets); WriteAll(all); }
    }

    public static void Remove(string id)
    {
        lock (_lock) { var all = ReadAll(); if (all.Remove(id)) WriteAll(all); }
    }
}
