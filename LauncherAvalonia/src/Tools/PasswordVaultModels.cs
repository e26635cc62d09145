namespace LauncherAvalonia.Tools;

// The vault's file and record shapes, serialized by PasswordVault as camelCase JSON. Every string
// defaults to "" because the vault and its window call string members without null checks.

/// <summary>Argon2id parameters that turn the master password into the key that wraps the data key.</summary>
public sealed class VaultKdf
{
    public string Algorithm { get; set; } = "argon2id";
    public string Salt { get; set; } = "";
    public int MemoryKiB { get; set; }
    public int Iterations { get; set; }
    public int Parallelism { get; set; }
}

/// <summary>One AES-256-GCM ciphertext with its 12-byte nonce and 16-byte tag, all base64.</summary>
public sealed class VaultCipher
{
    public string Nonce { get; set; } = "";
    public string Ciphertext { get; set; } = "";
    public string Tag { get; set; } = "";
}

/// <summary>PasswordManager/vault.lepv (version 2): the vault id, the KDF and the wrapped data key.</summary>
public sealed class PasswordVaultHeader
{
    public int Version { get; set; }
    public string VaultId { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    public VaultKdf Kdf { get; set; } = null!;
    public VaultCipher WrappedDataKey { get; set; } = null!;
}

/// <summary>password-vault.lepv (version 1): the whole payload encrypted in one file.</summary>
public sealed class LegacyPasswordVaultEnvelope
{
    public int Version { get; set; }
    public VaultKdf Kdf { get; set; } = null!;
    public VaultCipher WrappedDataKey { get; set; } = null!;
    public VaultCipher Payload { get; set; } = null!;
}

/// <summary>One entries/*.lepr or history/*.lepr file; its metadata is bound to the payload through the AAD.</summary>
public sealed class PasswordRecordEnvelope
{
    public int Version { get; set; }
    public string VaultId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string RecordId { get; set; } = "";
    public long Revision { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
    public bool IsDeleted { get; set; }
    public VaultCipher Payload { get; set; } = null!;
}

/// <summary>The decrypted vault in memory, and the plaintext of a version-1 file.</summary>
public sealed class PasswordVaultPayload
{
    public List<PasswordEntry> Entries { get; set; } = [];
    public List<PasswordGenerationRecord> History { get; set; } = [];
}

public sealed class PasswordEntry
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Website { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Notes { get; set; } = "";
    public List<PasswordCustomField> Fields { get; set; } = [];
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
    public DateTimeOffset? DeletedAtUtc { get; set; }
    public long Revision { get; set; }

    /// <summary>A deep copy: the fields are copied too, so an edit of the clone never reaches the vault.</summary>
    public PasswordEntry Clone()
    {
        var copy = (PasswordEntry)MemberwiseClone();
        copy.Fields = (Fields ?? []).Select(x => new PasswordCustomField { Name = x.Name, Value = x.Value }).ToList();
        return copy;
    }
}

public sealed class PasswordCustomField
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}

public sealed class PasswordGenerationRecord
{
    public string Id { get; set; } = "";
    public string Password { get; set; } = "";
    public string RuleName { get; set; } = "";
    public DateTimeOffset GeneratedUtc { get; set; }
    public long Revision { get; set; }

    public PasswordGenerationRecord Clone() => (PasswordGenerationRecord)MemberwiseClone();
}

public sealed class PasswordVaultLockedException : InvalidOperationException
{
    public PasswordVaultLockedException() : base("密码库已锁定，请先解锁。") { }
}
