/*
 * Keeps an encrypted password store on disk and an unlocked copy in static memory. A master
 * password is stretched with Argon2id into a key-encryption key that unwraps a random 32-byte data
 * key. That data key encrypts each entry and each generated-password record with AES-GCM into its
 * own file, next to a JSON header holding the KDF settings and the wrapped key. The public async
 * methods and Lock serialize on Gate and share the _header, _payload and _dataKey trio; record
 * writes reach disk before the cache changes, and StateChanged fires after the gate is released.
 * An older single-file store is converted to this layout on its first unlock.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LauncherAvalonia.Tools;

public static class PasswordVault
{
    /// <summary>
    /// Associated data used when wrapping the data key with the key-encryption key. The legacy
    /// store used the same string, so a legacy wrapped key can be copied into a new header
    /// unchanged.
    /// </summary>
    private const string WrapAad = "LightExplorer.PasswordVault.DataKey.v1";
    /// <summary>
    /// Associated data of the single encrypted blob in the legacy store; it is read only during
    /// migration.
    /// </summary>
    private const string LegacyPayloadAad = "LightExplorer.PasswordVault.Payload.v1";
    /// <summary>
    /// First element of the per-record associated data built by RecordAad.
    /// </summary>
    private const string RecordAadPrefix = "LightExplorer.PasswordVault.Record.v1";
    /// <summary>
    /// Kind values stored in each record envelope and bound into its associated data; HistoryKind
    /// also names the history subdirectory.
    /// </summary>
    private const string EntryKind = "entry";
    private const string HistoryKind = "history";
    private const string RecordExtension = ".lepr";
    /// <summary>
    /// Cap on kept generation records. Older ones are dropped from memory and their files deleted
    /// by TrimHistoryLockedAsync, or cut during legacy normalization.
    /// </summary>
    private const int MaxHistory = 500;

    /// <summary>
    /// Binary semaphore that serializes every change to the static state and every vault file
    /// write. SemaphoreSlim is not reentrant, so code holding it calls only the private helpers,
    /// never the public methods.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Shared by header, envelope and payload serialization. Reading ignores property-name casing,
    /// while writing emits camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// These three fields are set together on create or unlock and cleared together by Lock;
    /// IsUnlocked requires all three.
    /// </summary>
    private static PasswordVaultHeader? _header;
    private static PasswordVaultPayload? _payload;
    /// <summary>
    /// Raw 32-byte data key; Lock zeroes its bytes when dropping it.
    /// </summary>
    private static byte[]? _dataKey;
    /// <summary>
    /// Refreshed by Touch after each successful operation and exposed through LastActivityUtc.
    /// </summary>
    private static DateTimeOffset _lastActivityUtc = DateTimeOffset.UtcNow;
    private static string? _storageDirectoryOverride;

    /// <summary>
    /// Root for every path below; the override, when set, replaces the data directory.
    /// </summary>
    private static string BaseDirectoryPath => _storageDirectoryOverride ?? DataDirectoryService.Root;

    public static string VaultDirectoryPath => Path.Combine(BaseDirectoryPath, "PasswordManager");

    public static string FilePath => Path.Combine(VaultDirectoryPath, "vault.lepv");
    public static string EntriesDirectoryPath => Path.Combine(VaultDirectoryPath, "entries");
    public static string HistoryDirectoryPath => Path.Combine(VaultDirectoryPath, HistoryKind);

    /// <summary>
    /// Location of the single-file store read by UnlockLegacyAndMigrateLockedAsync; it sits beside
    /// the vault directory, not inside it.
    /// </summary>
    private static string LegacyFilePath => Path.Combine(BaseDirectoryPath, "password-vault.lepv");

    /// <summary>
    /// True if either layout is present, so CreateAsync refuses to create a vault over a legacy
    /// store that has not yet been migrated.
    /// </summary>
    public static bool IsInitialized => File.Exists(FilePath) || File.Exists(LegacyFilePath);
    public static bool IsUnlocked => _dataKey is not null && _payload is not null && _header is not null;
    public static DateTimeOffset LastActivityUtc => _lastActivityUtc;

    /// <summary>
    /// Raised after create, unlock, lock, upsert, successful delete, history add and password
    /// change, in each case after the gate is released so that handlers may call back into the
    /// vault.
    /// </summary>
    public static event Action? StateChanged;

    /// <summary>
    /// Allowed only while locked, since switching roots with a loaded key would send writes to a
    /// different vault; the path is stored in absolute form.
    /// </summary>
    internal static void SetStorageDirectoryForTests(string path)
    {
        if (IsUnlocked)
            throw new InvalidOperationException("密码库解锁时不能切换存储目录。");
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("测试存储目录不能为空。", nameof(path));
        _storageDirectoryOverride = Path.GetFullPath(path);
    }

    /// <summary>
    /// Tombstones (entries with DeletedAtUtc) stay in the payload so their revision chain
    /// continues, but they are filtered out here. Each item passes through Clone and is sorted
    /// newest update first. This takes no lock and yields an empty array while locked.
    /// </summary>
    public static IReadOnlyList<PasswordEntry> Entries
        => _payload?.Entries
            .Where(x => !x.DeletedAtUtc.HasValue)
            .Select(x => x.Clone())
            .OrderByDescending(x => x.UpdatedUtc)
            .ToArray()
        ?? Array.Empty<PasswordEntry>();

    /// <summary>
    /// Newest first and capped at MaxHistory. The payload list is already trimmed on unlock and
    /// after each add, and Take repeats that cap here.
    /// </summary>
    public static IReadOnlyList<PasswordGenerationRecord> History
        => _payload?.History
            .OrderByDescending(x => x.GeneratedUtc)
            .Take(MaxHistory)
            .Select(x => x.Clone())
            .ToArray()
        ?? Array.Empty<PasswordGenerationRecord>();

    public static void Touch() => _lastActivityUtc = DateTimeOffset.UtcNow;

    /// <summary>
    /// Validates the new password before taking the gate, then refuses to run if any store or a
    /// non-empty vault directory exists. A fresh data key and 16-byte salt are drawn, and the key
    /// derived from the password wraps the data key. The header is written through a staging
    /// directory before the state is published.
    /// </summary>
    public static async Task CreateAsync(string masterPassword)
    {
        ValidateNewMasterPassword(masterPassword);
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (IsInitialized) throw new InvalidOperationException("密码库已经存在，请直接解锁。为了避免数据丢失，程序不会覆盖现有密码库。");
            EnsureTargetDirectoryIsEmptyOrMissing();
            byte[] dataKey = RandomNumberGenerator.GetBytes(32);
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            var kdf = NewKdf(salt);
            byte[] kek = await DeriveKeyAsync(masterPassword, kdf).ConfigureAwait(false);
            try
            {
                var header = new PasswordVaultHeader
                {
                    Version = 2,
                    VaultId = Guid.NewGuid().ToString("N"),
                    CreatedUtc = DateTimeOffset.UtcNow,
                    Kdf = kdf,
                    WrappedDataKey = Encrypt(dataKey, kek, WrapAad)
                };
                await CreateEmptyVaultDirectoryAsync(header).ConfigureAwait(false);
                _header = header;
                _dataKey = dataKey;
                _payload = new PasswordVaultPayload();
                // Ownership of the buffer has moved to _dataKey; nulling the local stops the
                // finally block from zeroing the live key.
                dataKey = null!;
                Touch();
            }
            finally
            {
                // The key-encryption key is needed only for wrapping, so it is wiped whether or
                // not creation succeeded. The data key is wiped only if it was never published.
                CryptographicOperations.ZeroMemory(kek);
                if (dataKey is not null) CryptographicOperations.ZeroMemory(dataKey);
            }
        }
        finally { Gate.Release(); }
        // Raised outside the gate; an exception above skips it.
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Only emptiness is checked here; the length rules of ValidateNewMasterPassword apply only to
    /// new passwords.
    /// </summary>
    public static async Task UnlockAsync(string masterPassword)
    {
        if (string.IsNullOrEmpty(masterPassword)) throw new InvalidOperationException("请输入密码库主密码。");
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Calling unlock while already unlocked keeps the loaded state and does not check the
            // given password.
            if (IsUnlocked) { Touch(); return; }

            // The current header takes precedence. The legacy file is consulted only when no
            // header exists, and unlocking it also migrates it.
            if (File.Exists(FilePath))
            {
                await UnlockCurrentVaultLockedAsync(masterPassword).ConfigureAwait(false);
            }
            else if (File.Exists(LegacyFilePath))
            {
                await UnlockLegacyAndMigrateLockedAsync(masterPassword).ConfigureAwait(false);
            }
            else
            {
                throw new FileNotFoundException("密码库尚未创建。", FilePath);
            }
            Touch();
        }
        finally { Gate.Release(); }
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Blocks synchronously on the gate, so it waits for any running operation to finish before
    /// clearing state. StateChanged fires even if the vault was already locked.
    /// </summary>
    public static void Lock()
    {
        Gate.Wait();
        try
        {
            // The key reference is swapped out atomically and its bytes zeroed; the payload and
            // header are simply dropped.
            var key = Interlocked.Exchange(ref _dataKey, null);
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            _payload = null;
            _header = null;
        }
        finally { Gate.Release(); }
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Works on a Clone of the argument rather than storing the caller's object. A missing Id gets
    /// a new GUID, while a present one must parse as a GUID and is rewritten in 32-hex form. An
    /// empty title falls back to the trimmed website, then to a placeholder.
    /// </summary>
    public static async Task UpsertEntryAsync(PasswordEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            EnsureUnlocked();
            var copy = entry.Clone();
            copy.Id = NormalizeRecordId(copy.Id, createWhenEmpty: true);
            copy.Title = string.IsNullOrWhiteSpace(copy.Title)
                ? string.IsNullOrWhiteSpace(copy.Website) ? "(未命名)" : copy.Website.Trim()
                : copy.Title.Trim();
            copy.Fields ??= [];
            // Upserting the id of a deleted entry revives it: the tombstone is replaced and the
            // revision keeps counting.
            copy.DeletedAtUtc = null;
            copy.UpdatedUtc = DateTimeOffset.UtcNow;

            int existingIndex = _payload!.Entries.FindIndex(x => string.Equals(x.Id, copy.Id, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                copy.CreatedUtc = _payload.Entries[existingIndex].CreatedUtc;
                // Creation time is kept, and the revision advances from the stored one, treated as
                // at least 1: stored 4 gives 5, stored 0 gives 2. checked makes a long overflow
                // throw instead of wrapping.
                copy.Revision = checked(Math.Max(1L, _payload.Entries[existingIndex].Revision) + 1);
            }
            else
            {
                copy.CreatedUtc = copy.UpdatedUtc;
                copy.Revision = 1;
            }

            // The record file is written before the cache changes, so if the write throws, the
            // in-memory list still matches disk.
            await WriteEntryRecordAsync(VaultDirectoryPath, _header!, _dataKey!, copy).ConfigureAwait(false);
            if (existingIndex >= 0) _payload.Entries[existingIndex] = copy;
            else _payload.Entries.Add(copy);
            Touch();
        }
        finally { Gate.Release(); }
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Soft delete. Returns false for an unknown id or one already deleted, while an empty or
    /// malformed id throws instead.
    /// </summary>
    public static async Task<bool> DeleteEntryAsync(string id)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        bool deleted = false;
        try
        {
            EnsureUnlocked();
            string normalized = NormalizeRecordId(id, createWhenEmpty: false);
            int index = _payload!.Entries.FindIndex(x => string.Equals(x.Id, normalized, StringComparison.OrdinalIgnoreCase));
            if (index < 0 || _payload.Entries[index].DeletedAtUtc.HasValue) return false;
            var current = _payload.Entries[index];
            var now = DateTimeOffset.UtcNow;
            // The tombstone keeps only Id, CreatedUtc, new timestamps and the next revision. Every
            // content field is emptied, which ValidateEntryAgainstEnvelope requires on the next
            // load.
            var tombstone = new PasswordEntry
            {
                Id = current.Id,
                Title = "",
                Website = "",
                Username = "",
                Password = "",
                Notes = "",
                Fields = [],
                CreatedUtc = current.CreatedUtc,
                UpdatedUtc = now,
                DeletedAtUtc = now,
                Revision = checked(Math.Max(1L, current.Revision) + 1)
            };
            await WriteEntryRecordAsync(VaultDirectoryPath, _header!, _dataKey!, tombstone).ConfigureAwait(false);
            _payload.Entries[index] = tombstone;
            deleted = true;
            Touch();
        }
        finally { Gate.Release(); }
        // The event fires only when something changed; the early return above leaves deleted
        // false.
        if (deleted) StateChanged?.Invoke();
        return deleted;
    }

    /// <summary>
    /// An empty password returns before the lock check, so the call is a no-op even while locked.
    /// </summary>
    public static async Task AddHistoryAsync(string password, string ruleName)
    {
        if (string.IsNullOrEmpty(password)) return;
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            EnsureUnlocked();
            var record = new PasswordGenerationRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                Password = password,
                RuleName = string.IsNullOrWhiteSpace(ruleName) ? "当前规则" : ruleName.Trim(),
                GeneratedUtc = DateTimeOffset.UtcNow,
                Revision = 1
            };
            // The record is written first, then inserted at the front and trimmed; trimming may
            // delete the oldest record files.
            await WriteHistoryRecordAsync(VaultDirectoryPath, _header!, _dataKey!, record).ConfigureAwait(false);
            _payload!.History.Insert(0, record);
            await TrimHistoryLockedAsync(VaultDirectoryPath, _payload).ConfigureAwait(false);
            Touch();
        }
        finally { Gate.Release(); }
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Only the header changes. The data key stays the same, so no record needs re-encrypting; the
    /// key is rewrapped under a key derived from a new 16-byte salt.
    /// </summary>
    public static async Task ChangeMasterPasswordAsync(string newMasterPassword)
    {
        ValidateNewMasterPassword(newMasterPassword);
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            EnsureUnlocked();
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            var kdf = NewKdf(salt);
            byte[] kek = await DeriveKeyAsync(newMasterPassword, kdf).ConfigureAwait(false);
            // The old KDF and wrapped key are saved so that a failed header write can restore the
            // in-memory header to match the file still on disk.
            var oldKdf = _header!.Kdf;
            var oldWrapped = _header.WrappedDataKey;
            try
            {
                _header.Kdf = kdf;
                _header.WrappedDataKey = Encrypt(_dataKey!, kek, WrapAad);
                await WriteHeaderAsync(FilePath, _header).ConfigureAwait(false);
                Touch();
            }
            catch
            {
                _header.Kdf = oldKdf;
                _header.WrappedDataKey = oldWrapped;
                throw;
            }
            finally { CryptographicOperations.ZeroMemory(kek); }
        }
        finally { Gate.Release(); }
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Runs under the gate held by UnlockAsync. A failed AES-GCM tag check on the wrapped key is
    /// reported as a wrong password or damaged header, since the two cannot be told apart.
    /// </summary>
    private static async Task UnlockCurrentVaultLockedAsync(string masterPassword)
    {
        PasswordVaultHeader header = await ReadJsonFileAsync<PasswordVaultHeader>(FilePath, "密码库头文件").ConfigureAwait(false);
        ValidateHeader(header);
        byte[] kek = await DeriveKeyAsync(masterPassword, header.Kdf).ConfigureAwait(false);
        byte[]? dataKey = null;
        try
        {
            try { dataKey = Decrypt(header.WrappedDataKey, kek, WrapAad); }
            catch (CryptographicException cex) { throw new UnauthorizedAccessException("主密码不正确，或密码库头文件已损坏。", cex); }
            if (dataKey.Length != 32) throw new InvalidDataException("密码库数据密钥长度不正确，头文件可能已损坏。");
            // Records are loaded and history trimmed before anything is published, so any failure
            // here leaves the vault locked. Trimming can delete surplus history files from disk.
            PasswordVaultPayload payload = await LoadRecordsAsync(VaultDirectoryPath, header, dataKey).ConfigureAwait(false);
            await TrimHistoryLockedAsync(VaultDirectoryPath, payload).ConfigureAwait(false);
            _header = header;
            _payload = payload;
            _dataKey = dataKey;
            dataKey = null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
            if (dataKey is not null) CryptographicOperations.ZeroMemory(dataKey);
        }
    }

    /// <summary>
    /// Reads the legacy envelope, unwraps its data key and decrypts the whole payload. It then
    /// builds a version-2 header that reuses the legacy KDF and wrapped key, so the same master
    /// password keeps working. A new VaultId is generated, and every migrated record is bound to
    /// it.
    /// </summary>
    private static async Task UnlockLegacyAndMigrateLockedAsync(string masterPassword)
    {
        LegacyPasswordVaultEnvelope legacy = await ReadJsonFileAsync<LegacyPasswordVaultEnvelope>(LegacyFilePath, "旧版密码库").ConfigureAwait(false);
        ValidateLegacyEnvelope(legacy);
        byte[] kek = await DeriveKeyAsync(masterPassword, legacy.Kdf).ConfigureAwait(false);
        byte[]? dataKey = null;
        byte[]? plain = null;
        try
        {
            try
            {
                dataKey = Decrypt(legacy.WrappedDataKey, kek, WrapAad);
                // Both decryptions share one catch: a wrong password fails the first, a damaged
                // payload fails the second, and both surface as the same exception.
                plain = Decrypt(legacy.Payload, dataKey, LegacyPayloadAad);
            }
            catch (CryptographicException cex) { throw new UnauthorizedAccessException("主密码不正确，或旧版密码库文件已损坏。", cex); }
            if (dataKey.Length != 32) throw new InvalidDataException("旧版密码库数据密钥长度不正确。");
            PasswordVaultPayload payload;
            try { payload = JsonSerializer.Deserialize<PasswordVaultPayload>(plain, Json) ?? throw new InvalidDataException("旧版密码库内容为空。"); }
            catch (JsonException jex) { throw new InvalidDataException("旧版密码库内容无法解析。", jex); }
            NormalizeLegacyPayload(payload);
            var header = new PasswordVaultHeader
            {
                Version = 2,
                VaultId = Guid.NewGuid().ToString("N"),
                CreatedUtc = DateTimeOffset.UtcNow,
                Kdf = legacy.Kdf,
                WrappedDataKey = legacy.WrappedDataKey
            };
            await MigrateLegacyVaultAsync(header, payload, dataKey).ConfigureAwait(false);
            _header = header;
            _payload = payload;
            _dataKey = dataKey;
            dataKey = null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
            if (dataKey is not null) CryptographicOperations.ZeroMemory(dataKey);
            // The decrypted legacy JSON holds every password, so it is wiped as well.
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Brings legacy data into the shape the new layout requires. Ids become 32-hex GUIDs, with
    /// fresh ones for blanks; duplicate ids, compared case-insensitively, abort the migration.
    /// Revisions become at least 1 and deletion marks are cleared. History is cut to the 500 newest
    /// records, and the dropped ones are not written to the new layout.
    /// </summary>
    private static void NormalizeLegacyPayload(PasswordVaultPayload payload)
    {
        payload.Entries ??= [];
        payload.History ??= [];
        var entryIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in payload.Entries)
        {
            entry.Id = NormalizeRecordId(entry.Id, createWhenEmpty: true);
            if (!entryIds.Add(entry.Id)) throw new InvalidDataException($"旧版密码库包含重复条目 ID：{entry.Id}。");
            entry.Fields ??= [];
            entry.Revision = Math.Max(1, entry.Revision);
            entry.DeletedAtUtc = null;
        }
        var historyIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in payload.History)
        {
            record.Id = NormalizeRecordId(record.Id, createWhenEmpty: true);
            if (!historyIds.Add(record.Id)) throw new InvalidDataException($"旧版生成历史包含重复记录 ID：{record.Id}。");
            record.Revision = Math.Max(1, record.Revision);
        }
        payload.History = payload.History.OrderByDescending(x => x.GeneratedUtc).Take(MaxHistory).ToList();
    }

    /// <summary>
    /// Builds the directory under a unique sibling name and moves it into place in one step, so the
    /// vault directory appears only with its header already inside. An existing empty vault
    /// directory is removed first because Directory.Move needs a destination that does not exist.
    /// </summary>
    private static async Task CreateEmptyVaultDirectoryAsync(PasswordVaultHeader header)
    {
        string staging = Path.Combine(BaseDirectoryPath, "PasswordManager.creating-" + Guid.NewGuid().ToString("N"));
        try
        {
            CreateVaultDirectories(staging);
            await WriteHeaderAsync(Path.Combine(staging, "vault.lepv"), header).ConfigureAwait(false);
            if (Directory.Exists(VaultDirectoryPath))
            {
                if (Directory.EnumerateFileSystemEntries(VaultDirectoryPath).Any())
                    throw new IOException("目标密码库目录已存在且不为空：" + VaultDirectoryPath);
                Directory.Delete(VaultDirectoryPath, recursive: false);
            }
            Directory.Move(staging, VaultDirectoryPath);
            // Emptying the path marks success so the finally block leaves the moved directory
            // alone; on any failure the staging tree is deleted.
            staging = "";
        }
        finally
        {
            if (!string.IsNullOrEmpty(staging) && Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>
    /// Migration order: write every record into staging, then copy the legacy file into staging and
    /// compare SHA-256 hashes of both copies. Next, reload the staged vault from disk exactly as
    /// unlock would and compare it with the in-memory payload. Only then is staging moved into
    /// place.
    /// </summary>
    private static async Task MigrateLegacyVaultAsync(
        PasswordVaultHeader header, PasswordVaultPayload payload, byte[] dataKey)
    {
        EnsureTargetDirectoryIsEmptyOrMissing();
        string staging = Path.Combine(BaseDirectoryPath, "PasswordManager.migrating-" + Guid.NewGuid().ToString("N"));
        try
        {
            CreateVaultDirectories(staging);
            await WriteHeaderAsync(Path.Combine(staging, "vault.lepv"), header).ConfigureAwait(false);
            foreach (var entry in payload.Entries)
                await WriteEntryRecordAsync(staging, header, dataKey, entry).ConfigureAwait(false);
            foreach (var history in payload.History)
                await WriteHistoryRecordAsync(staging, header, dataKey, history).ConfigureAwait(false);

            string backupDirectory = Path.Combine(staging, "migration-backup");
            Directory.CreateDirectory(backupDirectory);
            HardenDirectoryPermissions(backupDirectory);
            string backupPath = Path.Combine(backupDirectory, "password-vault-v1.lepv");
            File.Copy(LegacyFilePath, backupPath, overwrite: false);
            HardenPermissions(backupPath);
            byte[] originalHash = SHA256.HashData(File.ReadAllBytes(LegacyFilePath));
            byte[] backupHash = SHA256.HashData(File.ReadAllBytes(backupPath));
            if (!CryptographicOperations.FixedTimeEquals(originalHash, backupHash))
                throw new IOException("旧密码库迁移备份校验失败，已停止迁移。");

            PasswordVaultHeader migratedHeader = await ReadJsonFileAsync<PasswordVaultHeader>(Path.Combine(staging, "vault.lepv"), "迁移后的密码库头文件").ConfigureAwait(false);
            ValidateHeader(migratedHeader);
            PasswordVaultPayload migratedPayload = await LoadRecordsAsync(staging, migratedHeader, dataKey).ConfigureAwait(false);
            if (!RecordsMatch(payload.Entries, migratedPayload.Entries, x => x.Id)
                || !RecordsMatch(payload.History, migratedPayload.History, x => x.Id))
                throw new IOException("逐条迁移后的记录内容与旧密码库不一致，已停止切换。");

            // The check at the top already required this directory to be empty or missing; a
            // non-recursive delete throws if it has content, stopping before the move.
            if (Directory.Exists(VaultDirectoryPath)) Directory.Delete(VaultDirectoryPath, recursive: false);
            Directory.Move(staging, VaultDirectoryPath);
            staging = "";
            // Once the move has succeeded, the legacy file and the backup copy are removed; the
            // backup directory must be empty for the non-recursive delete.
            File.Delete(LegacyFilePath);
            string promotedBackupDirectory = Path.Combine(VaultDirectoryPath, "migration-backup");
            File.Delete(Path.Combine(promotedBackupDirectory, "password-vault-v1.lepv"));
            Directory.Delete(promotedBackupDirectory, recursive: false);
        }
        finally
        {
            if (!string.IsNullOrEmpty(staging) && Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>
    /// Rebuilds the payload from the record files under root. Missing subdirectories throw, so a
    /// damaged vault is not shown as empty. Files are read in name order and each is checked
    /// against its envelope, ids are checked for duplicates and history is sorted newest first.
    /// Tombstones are loaded too.
    /// </summary>
    private static async Task<PasswordVaultPayload> LoadRecordsAsync(string root, PasswordVaultHeader header, byte[] dataKey)
    {
        var payload = new PasswordVaultPayload();
        string entriesDirectory = Path.Combine(root, "entries");
        string historyDirectory = Path.Combine(root, HistoryKind);
        if (!Directory.Exists(entriesDirectory)) throw new DirectoryNotFoundException("密码条目目录缺失，拒绝把损坏的密码库当作空库打开：" + entriesDirectory);
        if (!Directory.Exists(historyDirectory)) throw new DirectoryNotFoundException("密码生成历史目录缺失，拒绝把损坏的密码库当作空库打开：" + historyDirectory);
        // Only files ending in the record extension are read; anything else in the directory is
        // ignored.
        foreach (string path in Directory.EnumerateFiles(entriesDirectory, "*" + RecordExtension).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            (PasswordRecordEnvelope envelope, PasswordEntry entry) = await ReadRecordAsync<PasswordEntry>(path, EntryKind, header, dataKey).ConfigureAwait(false);
            entry.Fields ??= [];
            ValidateEntryAgainstEnvelope(path, envelope, entry);
            payload.Entries.Add(entry);
        }
        foreach (string path in Directory.EnumerateFiles(historyDirectory, "*" + RecordExtension).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            (PasswordRecordEnvelope envelope, PasswordGenerationRecord history) = await ReadRecordAsync<PasswordGenerationRecord>(path, HistoryKind, header, dataKey).ConfigureAwait(false);
            ValidateHistoryAgainstEnvelope(path, envelope, history);
            payload.History.Add(history);
        }
        // File names are matched to ids case-insensitively, so on a case-sensitive file system two
        // files differing only in case could both pass with the same id; this check rejects that.
        EnsureNoDuplicateIds(payload.Entries.Select(x => x.Id), "密码条目");
        EnsureNoDuplicateIds(payload.History.Select(x => x.Id), "生成历史");
        payload.History = payload.History.OrderByDescending(x => x.GeneratedUtc).ToList();
        return payload;
    }

    /// <summary>
    /// Validates the plaintext envelope before decrypting, then decrypts with associated data
    /// rebuilt from that envelope, so any edit to its metadata fails authentication. The plaintext
    /// buffer is wiped after deserializing, on success and on failure.
    /// </summary>
    private static async Task<(PasswordRecordEnvelope Envelope, T Value)> ReadRecordAsync<T>(
        string path, string expectedKind, PasswordVaultHeader header, byte[] dataKey)
    {
        PasswordRecordEnvelope envelope = await ReadJsonFileAsync<PasswordRecordEnvelope>(path, "加密记录 " + Path.GetFileName(path)).ConfigureAwait(false);
        ValidateRecordEnvelope(path, envelope, expectedKind, header.VaultId);
        byte[]? plain = null;
        try
        {
            try { plain = Decrypt(envelope.Payload, dataKey, RecordAad(envelope)); }
            catch (CryptographicException cex) { throw new InvalidDataException($"密码记录认证失败，文件可能已损坏：{path}", cex); }
            try
            {
                return (envelope, JsonSerializer.Deserialize<T>(plain, Json)
                    ?? throw new InvalidDataException($"密码记录内容为空：{path}"));
            }
            catch (JsonException jex) { throw new InvalidDataException($"密码记录内容无法解析：{path}", jex); }
        }
        finally { if (plain is not null) CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Tombstone state comes from DeletedAtUtc, and UpdatedUtc becomes the envelope timestamp.
    /// </summary>
    private static async Task WriteEntryRecordAsync(string root, PasswordVaultHeader header, byte[] dataKey, PasswordEntry entry)
        => await WriteRecordAsync(
            Path.Combine(root, "entries"), EntryKind, entry.Id, entry.Revision, entry.UpdatedUtc, entry.DeletedAtUtc.HasValue, entry,
            header, dataKey).ConfigureAwait(false);

    /// <summary>
    /// History records use GeneratedUtc as the envelope timestamp and are never marked deleted.
    /// </summary>
    private static async Task WriteHistoryRecordAsync(string root, PasswordVaultHeader header, byte[] dataKey, PasswordGenerationRecord history)
        => await WriteRecordAsync(
            Path.Combine(root, HistoryKind), HistoryKind, history.Id, history.Revision, history.GeneratedUtc, false, history,
            header, dataKey).ConfigureAwait(false);

    /// <summary>
    /// The id must already be present and a valid GUID, and the revision at least 1. The result is
    /// written atomically to the id plus the record extension, replacing any earlier revision of
    /// the same record.
    /// </summary>
    private static async Task WriteRecordAsync<T>(
        string directory, string kind, string id, long revision, DateTimeOffset updatedUtc, bool isDeleted, T value,
        PasswordVaultHeader header, byte[] dataKey)
    {
        string normalizedId = NormalizeRecordId(id, createWhenEmpty: false);
        if (revision < 1) throw new InvalidDataException($"记录 {normalizedId} 的修订号无效。");
        // The envelope is built before encrypting because its fields form the associated data.
        // UpdatedUtc is converted to UTC so that the ticks in RecordAad match on reload.
        var envelope = new PasswordRecordEnvelope
        {
            Version = 1,
            VaultId = header.VaultId,
            Kind = kind,
            RecordId = normalizedId,
            Revision = revision,
            UpdatedUtc = updatedUtc.ToUniversalTime(),
            IsDeleted = isDeleted
        };
        // Serialized plaintext and the final envelope bytes are both wiped once used.
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        byte[] serialized;
        try
        {
            envelope.Payload = Encrypt(plain, dataKey, RecordAad(envelope));
            serialized = JsonSerializer.SerializeToUtf8Bytes(envelope, Json);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
        Directory.CreateDirectory(directory);
        HardenDirectoryPermissions(directory);
        string path = Path.Combine(directory, normalizedId + RecordExtension);
        try { await WriteAtomicBytesAsync(path, serialized).ConfigureAwait(false); }
        finally { CryptographicOperations.ZeroMemory(serialized); }
    }

    /// <summary>
    /// Sorts newest first and, above MaxHistory, deletes the files of the surplus records and drops
    /// them. For example, 503 records leave indexes 500 to 502, so three files are deleted and
    /// RemoveRange(500, 3) runs. A missing file is skipped.
    /// </summary>
    private static async Task TrimHistoryLockedAsync(string root, PasswordVaultPayload payload)
    {
        payload.History = payload.History.OrderByDescending(x => x.GeneratedUtc).ToList();
        if (payload.History.Count <= MaxHistory) return;
        foreach (var removed in payload.History.Skip(MaxHistory).ToList())
        {
            string path = Path.Combine(root, HistoryKind, NormalizeRecordId(removed.Id, createWhenEmpty: false) + RecordExtension);
            if (File.Exists(path)) File.Delete(path);
        }
        payload.History.RemoveRange(MaxHistory, payload.History.Count - MaxHistory);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Cross-checks the decrypted entry against its envelope: id, revision, UTC timestamp and
    /// deleted flag must agree, and a tombstone must be empty. The entry's Id is rewritten in
    /// normalized form as a side effect.
    /// </summary>
    private static void ValidateEntryAgainstEnvelope(string path, PasswordRecordEnvelope envelope, PasswordEntry entry)
    {
        entry.Id = NormalizeRecordId(entry.Id, createWhenEmpty: false);
        if (!string.Equals(entry.Id, envelope.RecordId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("密码条目的内部 ID 与文件信封不一致：" + path);
        if (entry.Revision != envelope.Revision || entry.UpdatedUtc.ToUniversalTime() != envelope.UpdatedUtc.ToUniversalTime())
            throw new InvalidDataException("密码条目的版本元数据与文件信封不一致：" + path);
        if (entry.DeletedAtUtc.HasValue != envelope.IsDeleted)
            throw new InvalidDataException("密码条目的删除状态与文件信封不一致：" + path);
        if (envelope.IsDeleted && (!string.IsNullOrEmpty(entry.Title) || !string.IsNullOrEmpty(entry.Website)
            || !string.IsNullOrEmpty(entry.Username) || !string.IsNullOrEmpty(entry.Password)
            || !string.IsNullOrEmpty(entry.Notes) || entry.Fields.Count > 0))
            throw new InvalidDataException("删除墓碑不应保留密码内容：" + path);
    }

    /// <summary>
    /// Same checks for history, using GeneratedUtc as the timestamp; an envelope marked deleted is
    /// rejected outright.
    /// </summary>
    private static void ValidateHistoryAgainstEnvelope(string path, PasswordRecordEnvelope envelope, PasswordGenerationRecord history)
    {
        history.Id = NormalizeRecordId(history.Id, createWhenEmpty: false);
        if (!string.Equals(history.Id, envelope.RecordId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("生成历史的内部 ID 与文件信封不一致：" + path);
        if (history.Revision != envelope.Revision || history.GeneratedUtc.ToUniversalTime() != envelope.UpdatedUtc.ToUniversalTime())
            throw new InvalidDataException("生成历史的版本元数据与文件信封不一致：" + path);
        if (envelope.IsDeleted) throw new InvalidDataException("生成历史记录不能是删除墓碑：" + path);
    }

    /// <summary>
    /// Only version 2 is accepted. The VaultId is normalized in place, and the record envelopes are
    /// compared against that form.
    /// </summary>
    private static void ValidateHeader(PasswordVaultHeader header)
    {
        if (header.Version != 2) throw new InvalidDataException($"不支持的密码库头文件版本：{header.Version}。");
        header.VaultId = NormalizeRecordId(header.VaultId, createWhenEmpty: false);
        ValidateKdf(header.Kdf);
        ValidateCipher(header.WrappedDataKey, "数据密钥");
    }

    private static void ValidateLegacyEnvelope(LegacyPasswordVaultEnvelope envelope)
    {
        if (envelope.Version != 1) throw new InvalidDataException($"不支持的旧密码库版本：{envelope.Version}。");
        ValidateKdf(envelope.Kdf);
        ValidateCipher(envelope.WrappedDataKey, "数据密钥");
        ValidateCipher(envelope.Payload, "旧密码库内容");
    }

    /// <summary>
    /// Bounds: memory 8192 to 262144 KiB, iterations 1 to 10, parallelism 1 to 8, salt 16 to 64
    /// bytes. NewKdf's 65536 KiB, 3 passes and parallelism of at most 2 fall inside them.
    /// </summary>
    private static void ValidateKdf(VaultKdf kdf)
    {
        if (kdf is null) throw new InvalidDataException("密码库缺少密钥派生参数。");
        if (!string.Equals(kdf.Algorithm, "argon2id", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("密码库使用了不支持的密钥派生算法。");
        if (kdf.MemoryKiB is < 8 * 1024 or > 256 * 1024 || kdf.Iterations is < 1 or > 10 || kdf.Parallelism is < 1 or > 8)
            throw new InvalidDataException("密码库的 Argon2id 参数超出安全范围，拒绝加载。");
        byte[] salt = FromBase64(kdf.Salt, "Argon2id 盐值");
        try { if (salt.Length is < 16 or > 64) throw new InvalidDataException("密码库盐值长度不正确。"); }
        finally { CryptographicOperations.ZeroMemory(salt); }
    }

    /// <summary>
    /// Kind is compared case-sensitively, while ids are compared ignoring case after normalization.
    /// </summary>
    private static void ValidateRecordEnvelope(string path, PasswordRecordEnvelope envelope, string expectedKind, string vaultId)
    {
        if (envelope.Version != 1) throw new InvalidDataException($"不支持的密码记录版本：{envelope.Version}（{path}）。");
        envelope.VaultId = NormalizeRecordId(envelope.VaultId, createWhenEmpty: false);
        envelope.RecordId = NormalizeRecordId(envelope.RecordId, createWhenEmpty: false);
        if (!string.Equals(envelope.VaultId, vaultId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("密码记录属于另一个密码库，拒绝混用：" + path);
        if (!string.Equals(envelope.Kind, expectedKind, StringComparison.Ordinal))
            throw new InvalidDataException("密码记录类型不正确：" + path);
        if (envelope.Revision < 1) throw new InvalidDataException("密码记录修订号无效：" + path);
        // The file name must be the RecordId plus the extension, so a record copied under another
        // name is rejected.
        string expectedName = envelope.RecordId + RecordExtension;
        if (!string.Equals(Path.GetFileName(path), expectedName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("密码记录文件名与记录 ID 不一致：" + path);
        ValidateCipher(envelope.Payload, "记录内容");
    }

    /// <summary>
    /// Decodes all three parts to prove they are Base64, and checks the 12-byte nonce and 16-byte
    /// tag that Encrypt produces and AesGcm requires. The ciphertext length is not limited.
    /// </summary>
    private static void ValidateCipher(VaultCipher? cipher, string name)
    {
        if (cipher is null) throw new InvalidDataException("密码库缺少" + name + "密文。");
        byte[] nonce = FromBase64(cipher.Nonce, name + "随机数");
        byte[] tag = FromBase64(cipher.Tag, name + "认证标签");
        byte[] ciphertext = FromBase64(cipher.Ciphertext, name + "密文");
        try
        {
            if (nonce.Length != 12) throw new InvalidDataException(name + "随机数长度不正确。");
            if (tag.Length != 16) throw new InvalidDataException(name + "认证标签长度不正确。");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(tag);
            CryptographicOperations.ZeroMemory(ciphertext);
        }
    }

    /// <summary>
    /// Example: revision 3, not deleted, gives prefix|vaultId|entry|recordId|3|ticks|0, with ticks
    /// taken from UpdatedUtc in UTC. Because this string is authenticated, changing any of these
    /// envelope fields in the file makes decryption fail.
    /// </summary>
    private static string RecordAad(PasswordRecordEnvelope envelope)
        => string.Join('|',
            RecordAadPrefix,
            envelope.VaultId,
            envelope.Kind,
            envelope.RecordId,
            envelope.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture),
            envelope.UpdatedUtc.UtcDateTime.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            envelope.IsDeleted ? "1" : "0");

    /// <summary>
    /// Accepts any form Guid.TryParse reads and returns 32 lowercase hex digits without hyphens,
    /// e.g. 3F2504E0-4F89-11D3-9A0C-0305E82C3301 becomes 3f2504e04f8911d39a0c0305e82c3301. Blank
    /// input gets a new GUID only when createWhenEmpty is true; otherwise it throws.
    /// </summary>
    private static string NormalizeRecordId(string? id, bool createWhenEmpty)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            if (createWhenEmpty) return Guid.NewGuid().ToString("N");
            throw new InvalidDataException("密码记录缺少 ID。");
        }
        if (!Guid.TryParse(id, out Guid guid))
            throw new InvalidDataException("密码记录 ID 格式不正确：" + id);
        return guid.ToString("N");
    }

    /// <summary>
    /// Duplicates are detected ignoring case; the first repeat throws.
    /// </summary>
    private static void EnsureNoDuplicateIds(IEnumerable<string> ids, string name)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string id in ids)
            if (!set.Add(id)) throw new InvalidDataException($"{name}包含重复 ID：{id}。");
    }

    /// <summary>
    /// Returns true only if every expected item has an actual item with the same id whose JSON
    /// serialization hashes the same, and the counts agree: 3 expected against 4 actual fails even
    /// if all 3 match. ToDictionary throws on duplicate actual ids.
    /// </summary>
    private static bool RecordsMatch<T>(IEnumerable<T> expected, IEnumerable<T> actual, Func<T, string> idSelector)
    {
        var actualById = actual.ToDictionary(idSelector, StringComparer.OrdinalIgnoreCase);
        int expectedCount = 0;
        foreach (T value in expected)
        {
            expectedCount++;
            string id = idSelector(value);
            if (!actualById.TryGetValue(id, out T? other)) return false;
            byte[] expectedBytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
            byte[] actualBytes = JsonSerializer.SerializeToUtf8Bytes(other, Json);
            try
            {
                if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(expectedBytes), SHA256.HashData(actualBytes)))
                    return false;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(expectedBytes);
                CryptographicOperations.ZeroMemory(actualBytes);
            }
        }
        return expectedCount == actualById.Count;
    }

    /// <summary>
    /// Called before creating or migrating: an empty directory is accepted, while any content
    /// aborts.
    /// </summary>
    private static void EnsureTargetDirectoryIsEmptyOrMissing()
    {
        if (Directory.Exists(VaultDirectoryPath) && Directory.EnumerateFileSystemEntries(VaultDirectoryPath).Any())
            throw new IOException("密码管理目录已存在但缺少有效头文件，请先检查该目录，程序不会覆盖：" + VaultDirectoryPath);
    }

    /// <summary>
    /// Creates the root with its entries and history subdirectories and restricts all three to the
    /// owner.
    /// </summary>
    private static void CreateVaultDirectories(string root)
    {
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(Path.Combine(root, "entries"));
        Directory.CreateDirectory(Path.Combine(root, HistoryKind));
        HardenDirectoryPermissions(root);
        HardenDirectoryPermissions(Path.Combine(root, "entries"));
        HardenDirectoryPermissions(Path.Combine(root, HistoryKind));
    }

    /// <summary>
    /// The header is plain JSON; its only secret, the data key, is already wrapped.
    /// </summary>
    private static async Task WriteHeaderAsync(string path, PasswordVaultHeader header)
    {
        byte[] serialized = JsonSerializer.SerializeToUtf8Bytes(header, Json);
        try { await WriteAtomicBytesAsync(path, serialized).ConfigureAwait(false); }
        finally { CryptographicOperations.ZeroMemory(serialized); }
    }

    /// <summary>
    /// Writes to a unique temp file beside the target with write-through and an explicit flush to
    /// disk, restricts its mode, then replaces the target with a single rename. If anything fails
    /// before the rename, the finally block removes the temp file.
    /// </summary>
    private static async Task WriteAtomicBytesAsync(string path, byte[] bytes)
    {
        string? directory = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(directory)) throw new InvalidOperationException("无法确定文件目录：" + path);
        Directory.CreateDirectory(directory);
        HardenDirectoryPermissions(directory);
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // CreateNew fails rather than reusing a file if the temp name already exists.
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024, FileOptions.WriteThrough))
            {
                await stream.WriteAsync(bytes).ConfigureAwait(false);
                await stream.FlushAsync().ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            HardenPermissions(temp);
            File.Move(temp, path, overwrite: true);
            HardenPermissions(path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Reads the whole file, deserializes it and wipes the bytes. JSON null and malformed JSON both
    /// become InvalidDataException naming the file.
    /// </summary>
    private static async Task<T> ReadJsonFileAsync<T>(string path, string name)
    {
        byte[] bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
        try { return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException(name + "为空：" + path); }
        catch (JsonException jex) { throw new InvalidDataException(name + "格式已损坏，无法解析：" + path, jex); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Parallelism is the processor count clamped to 1..2: 8 cores give 2, 1 core gives 1. These
    /// values are stored in the header, so later unlocks reuse them on any machine.
    /// </summary>
    private static VaultKdf NewKdf(byte[] salt) => new()
    {
        Algorithm = "argon2id",
        Salt = Convert.ToBase64String(salt),
        MemoryKiB = 64 * 1024,
        Iterations = 3,
        Parallelism = Math.Clamp(Environment.ProcessorCount, 1, 2)
    };

    /// <summary>
    /// Runs Argon2id on a pool thread because it is CPU- and memory-heavy; its 32-byte output fits
    /// AES-256-GCM. The password's UTF-8 bytes and the decoded salt are wiped after the task
    /// completes.
    /// </summary>
    private static async Task<byte[]> DeriveKeyAsync(string password, VaultKdf config)
    {
        byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
        byte[] salt = FromBase64(config.Salt, "Argon2id 盐值");
        try
        {
            return await Task.Run(() =>
            {
                using var argon = new Konscious.Security.Cryptography.Argon2id(passwordBytes)
                {
                    Salt = salt,
                    MemorySize = config.MemoryKiB,
                    Iterations = config.Iterations,
                    DegreeOfParallelism = config.Parallelism
                };
                return argon.GetBytes(32);
            }).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(salt);
        }
    }

    /// <summary>
    /// Each call draws a fresh 12-byte nonce. The associated data is authenticated but not stored,
    /// so Decrypt must be given the same string. Only the Base64 strings leave the method; the byte
    /// buffers are wiped.
    /// </summary>
    private static VaultCipher Encrypt(byte[] plain, byte[] key, string aad)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[16];
        try
        {
            using var gcm = new AesGcm(key, 16);
            gcm.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(aad));
            return new VaultCipher
            {
                Nonce = Convert.ToBase64String(nonce),
                Ciphertext = Convert.ToBase64String(cipher),
                Tag = Convert.ToBase64String(tag)
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(cipher);
            CryptographicOperations.ZeroMemory(tag);
        }
    }

    /// <summary>
    /// Throws CryptographicException when key, associated data, nonce, ciphertext or tag do not
    /// match. On failure the plaintext is wiped here; on success the caller owns it and wipes it.
    /// </summary>
    private static byte[] Decrypt(VaultCipher value, byte[] key, string aad)
    {
        byte[] nonce = FromBase64(value.Nonce, "随机数");
        byte[] cipher = FromBase64(value.Ciphertext, "密文");
        byte[] tag = FromBase64(value.Tag, "认证标签");
        byte[] plain = new byte[cipher.Length];
        try
        {
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(nonce, cipher, tag, plain, Encoding.UTF8.GetBytes(aad));
            return plain;
        }
        catch { CryptographicOperations.ZeroMemory(plain); throw; }
        finally
        {
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(cipher);
            CryptographicOperations.ZeroMemory(tag);
        }
    }

    /// <summary>
    /// Null is treated as empty and yields an empty array, which the later length checks reject.
    /// </summary>
    private static byte[] FromBase64(string? text, string name)
    {
        try { return Convert.FromBase64String(text ?? ""); }
        catch (FormatException fex) { throw new InvalidDataException("密码库的" + name + "不是有效 Base64 数据。", fex); }
    }

    /// <summary>
    /// Length counts UTF-16 chars and must be 10 to 1024 inclusive.
    /// </summary>
    private static void ValidateNewMasterPassword(string? password)
    {
        if (string.IsNullOrEmpty(password) || password.Length < 10)
            throw new InvalidOperationException("主密码至少需要 10 个字符。建议使用一段容易记住、但别人猜不到的长密码短语。");
        if (password.Length > 1024) throw new InvalidOperationException("主密码过长，请控制在 1024 个字符以内。");
    }

    private static void EnsureUnlocked()
    {
        if (!IsUnlocked) throw new PasswordVaultLockedException();
    }

    /// <summary>
    /// On Unix, limits files to owner read and write (0600). Windows is skipped, and mode changes
    /// that are unsupported or denied are ignored.
    /// </summary>
    private static void HardenPermissions(string path)
    {
        if (OperatingSystem.IsWindows()) return;
        try { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
        catch (PlatformNotSupportedException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Directories get owner read, write and execute (0700) so the owner can still list and enter
    /// them.
    /// </summary>
    private static void HardenDirectoryPermissions(string path)
    {
        if (OperatingSystem.IsWindows()) return;
        try { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); }
        catch (PlatformNotSupportedException) { }
        catch (UnauthorizedAccessException) { }
    }
}
