/*
 * Turns stored accounts and their secrets into file-system providers and registers each one in
 * MountRegistry under its account id. The account list lives in memory behind a single lock and is
 * loaded once by Init. Every Save or Delete persists the whole list through CloudAccounts, updates
 * CredentialStore, and re-registers or unregisters the provider. An account whose required
 * settings are missing, or whose provider fails to build, stays in the list without a registered
 * provider, and IsReady reports that.
 */
using System.Collections.Generic;
using System.Linq;

namespace LauncherAvalonia.Vfs;

/// <summary>
/// 负责把凭据/账号"翻译"为可用的 provider。账号列表与凭据分开存储。
/// 启动时 Init()，把已有账号全部注册进 MountRegistry。
/// </summary>
public static class CloudManager
{
    private static readonly object _lock = new();
    private static List<CloudAccount> _accounts = new();
    private static bool _inited;

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while accounts change.
    /// </summary>
    public static IReadOnlyList<CloudAccount> Accounts { get { lock (_lock) return _accounts.ToList(); } }

    public static void Init()
    {
        lock (_lock)
        {
            // Repeated calls do nothing. The flag is set before loading, so a Load that throws is
            // not retried.
            if (_inited) return;
            _inited = true;
            _accounts = CloudAccounts.Load();
            foreach (var a in _accounts) TryRegister(a);
        }
    }

    public static CloudAccount? Find(string id) { lock (_lock) return _accounts.FirstOrDefault(a => a.Id == id); }

    public static void Save(CloudAccount account, Dictionary<string, string>? secrets)
    {
        lock (_lock)
        {
            if (string.IsNullOrEmpty(account.Id)) account.Id = CloudAccounts.NewId();
            int i = _accounts.FindIndex(a => a.Id == account.Id);
            if (i >= 0) _accounts[i] = account; else _accounts.Add(account);
            // A null secrets dictionary leaves the stored secrets unchanged, so editing non-secret
            // fields keeps existing passwords and keys.
            if (secrets != null) CredentialStore.Set(account.Id, secrets);
            CloudAccounts.Save(_accounts);
            // The old provider is unregistered first, so the rebuilt one takes its place, or none
            // if the new settings are incomplete.
            MountRegistry.Unregister(account.Id);
            TryRegister(account);
        }
    }

    public static void Delete(string id)
    {
        lock (_lock)
        {
            _accounts.RemoveAll(a => a.Id == id);
            CloudAccounts.Save(_accounts);
            CredentialStore.Remove(id);
            MountRegistry.Unregister(id);
        }
    }

    // ===== provider 构建 =====

    private static void TryRegister(CloudAccount a)
    {
        // TryRegister runs under _lock from both Init and Save, so provider construction happens
        // while the lock is held; failures in Build or Register leave the account unregistered.
        try { var p = Build(a); if (p != null) MountRegistry.Register(a.Id, p); }
        catch { /* 构建失败则不注册 */ }
    }

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private static IFileSystemProvider? Build(CloudAccount a)
    {
        // Settings come from the account and secrets from CredentialStore, read once per build.
        var sec = CredentialStore.Get(a.Id);
        switch (a.Kind)
        {
            case CloudKind.WebDav:
            case CloudKind.Jianguoyun:
            case CloudKind.Nextcloud:
            case CloudKind.Owncloud:
            {
                string url = a.Get("url");
                if (string.IsNullOrWhiteSpace(url)) return null;
                return new WebDavProvider(a.Id, url, a.Get("username"), sec.GetValueOrDefault("password"), a.Get("rootPath"));
            }
            case CloudKind.S3:
            {
                string bucket = a.Get("bucket");
                string ak = sec.GetValueOrDefault("accessKey", ""), sk = sec.GetValueOrDefault("secretKey", "");
                // Only bucket and access key are required. An empty secret key is passed through,
                // while blank prefix, endpoint and region become null.
                if (string.IsNullOrWhiteSpace(bucket) || string.IsNullOrWhiteSpace(ak)) return null;
                return new S3Provider(a.Id, bucket, NullIfBlank(a.Get("prefix")), ak, sk, NullIfBlank(a.Get("endpoint")), NullIfBlank(a.Get("region")));
            }
            case CloudKind.Sftp:
            {
                string host = a.Get("host");
                if (string.IsNullOrWhiteSpace(host)) return null;
                // If the port text does not parse, port is left at 0.
                _ = int.TryParse(a.Get("port", "22"), out int port);
                return new SftpProvider(a.Id, host, port, a.Get("username"),
                    NullIfBlank(sec.GetValueOrDefault("password")), NullIfBlank(sec.GetValueOrDefault("privateKey")),
                    NullIfBlank(sec.GetValueOrDefault("passphrase")), NullIfBlank(a.Get("rootPath")));
            }
            case CloudKind.AliyunDrive:
            case CloudKind.BaiduPan:
            case CloudKind.OneDrive:
            case CloudKind.GoogleDrive:
            case CloudKind.Dropbox:
            case CloudKind.Mega:
            // All of these kinds go through RcloneProvider and need only a remote name; kinds
            // without a case fall to default and are never registered.
            case CloudKind.Rclone:
            {
                string remote = a.Get("remoteName");
                if (string.IsNullOrWhiteSpace(remote)) return null;
                _ = int.TryParse(a.Get("port", "0"), out int rclonePort);
                return new RcloneProvider(a.Id, remote, NullIfBlank(a.Get("rcloneExe")), rclonePort);
            }
            default: return null;
        }
    }

    /// <summary>某账户的 provider 是否已注册（可用）</summary>
    public static bool IsReady(string id) => MountRegistry.TryGet(id, out var p) && p != null;

    /// <summary>云盘图标字形：WebDAV / S3 / SFTP 用网络字形，其余用云字形。</summary>
    public static string GlyphFor(CloudKind k) => char.ConvertFromUtf32(
        k is CloudKind.WebDav or CloudKind.S3 or CloudKind.Sftp ? 0xE968 : 0xE753);

    /// <summary>
    /// Kinds without an entry show their enum member name.
    /// </summary>
    public static string KindLabel(CloudKind k) => k switch
    {
        CloudKind.WebDav => "WebDAV",
        CloudKind.S3 => "S3 兼容对象存储",
        CloudKind.Sftp => "SFTP",
        CloudKind.Rclone => "rclone（任意 remote）",
        CloudKind.Ftp => "FTP",
        CloudKind.Jianguoyun => "坚果云",
        CloudKind.Nextcloud => "Nextcloud",
        CloudKind.Owncloud => "ownCloud",
        CloudKind.AliyunDrive => "阿里云盘",
        CloudKind.BaiduPan => "百度网盘",
        CloudKind.OneDrive => "OneDrive",
        CloudKind.GoogleDrive => "Google Drive",
        CloudKind.Dropbox => "Dropbox",
        _ => k.ToString(),
    };
}
