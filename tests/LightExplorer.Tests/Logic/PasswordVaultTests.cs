using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LauncherAvalonia.Tools;

namespace LightExplorer.Tests.Logic;

// PasswordVault is static, so its tests share one class (and collection) and run one after another.
[Collection("PasswordVault")]
public sealed class PasswordVaultTests : IDisposable
{
    const string Master = "correct horse battery";
    readonly TempDir _tmp = new();

    public PasswordVaultTests()
    {
        PasswordVault.Lock();
        PasswordVault.SetStorageDirectoryForTests(_tmp.Path);
    }

    public void Dispose()
    {
        PasswordVault.Lock();
        _tmp.Dispose();
    }

    static PasswordEntry Entry(string title) => new()
    {
        Title = title, Website = "example.org", Username = "me", Password = "s3cret!",
        Fields = [new PasswordCustomField { Name = "PIN", Value = "1234" }]
    };

    [Fact]
    public async Task CreateLockUnlockRefusesWrongPasswordAndKeepsEntries()
    {
        await PasswordVault.CreateAsync(Master);
        await PasswordVault.UpsertEntryAsync(Entry("mail"));
        await PasswordVault.UpsertEntryAsync(Entry("bank"));
        var bank = PasswordVault.Entries.Single(x => x.Title == "bank");
        Assert.True(await PasswordVault.DeleteEntryAsync(bank.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => PasswordVault.CreateAsync(Master));

        PasswordVault.Lock();
        Assert.Empty(PasswordVault.Entries);
        await Assert.ThrowsAsync<PasswordVaultLockedException>(() => PasswordVault.UpsertEntryAsync(Entry("x")));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => PasswordVault.UnlockAsync("wrong password!"));
        Assert.False(PasswordVault.IsUnlocked);

        await PasswordVault.UnlockAsync(Master);
        var mail = Assert.Single(PasswordVault.Entries);
        Assert.Equal(("mail", "s3cret!", "1234"), (mail.Title, mail.Password, mail.Fields[0].Value));
        // Entries hands out copies: editing one changes nothing in the vault.
        mail.Fields[0].Value = "changed";
        Assert.Equal("1234", PasswordVault.Entries[0].Fields[0].Value);
    }

    [Fact]
    public async Task TamperedRecordIsRefusedAndTheVaultStaysLocked()
    {
        await PasswordVault.CreateAsync(Master);
        await PasswordVault.UpsertEntryAsync(Entry("mail"));
        PasswordVault.Lock();
        string file = Directory.GetFiles(PasswordVault.EntriesDirectoryPath).Single();
        // Raising the revision in the envelope breaks the AAD that binds it to the ciphertext.
        var json = File.ReadAllText(file).Replace("\"revision\": 1", "\"revision\": 2");
        File.WriteAllText(file, json);

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => PasswordVault.UnlockAsync(Master));
        Assert.Contains("认证失败", ex.Message);
        Assert.False(PasswordVault.IsUnlocked);
    }

    [Fact]
    public async Task HistoryIsKeptAndOnlyTheNewMasterPasswordUnlocksAfterAChange()
    {
        await PasswordVault.CreateAsync(Master);
        await PasswordVault.AddHistoryAsync("first-pass", "强密码");
        await PasswordVault.AddHistoryAsync("second-pass", " ");
        await PasswordVault.ChangeMasterPasswordAsync("a brand new master");
        PasswordVault.Lock();

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => PasswordVault.UnlockAsync(Master));
        await PasswordVault.UnlockAsync("a brand new master");
        Assert.Equal(["second-pass", "first-pass"], PasswordVault.History.Select(x => x.Password));
        Assert.Equal("当前规则", PasswordVault.History[0].RuleName);
    }

    [Fact]
    public async Task VersionOneVaultIsMigratedOnUnlock()
    {
        string legacy = Path.Combine(_tmp.Path, "password-vault.lepv");
        var entryId = Guid.NewGuid().ToString("D");
        var payload = new PasswordVaultPayload
        {
            Entries = [new PasswordEntry { Id = entryId, Title = "old", Password = "pw", UpdatedUtc = DateTimeOffset.UtcNow }],
            History = [new PasswordGenerationRecord { Password = "hist", GeneratedUtc = DateTimeOffset.UtcNow }]
        };
        File.WriteAllText(legacy, LegacyFile(Master, payload));
        Assert.True(PasswordVault.IsInitialized);

        await PasswordVault.UnlockAsync(Master);
        Assert.False(File.Exists(legacy));
        Assert.True(File.Exists(PasswordVault.FilePath));
        Assert.Equal(Guid.Parse(entryId).ToString("N"), Assert.Single(PasswordVault.Entries).Id);
        Assert.Equal("hist", Assert.Single(PasswordVault.History).Password);

        PasswordVault.Lock();
        await PasswordVault.UnlockAsync(Master);
        Assert.Equal("pw", PasswordVault.Entries[0].Password);
    }

    /// <summary>A version-1 file: the payload under a data key, the data key under Argon2id(master).</summary>
    static string LegacyFile(string master, PasswordVaultPayload payload)
    {
        var opts = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        var kdf = new VaultKdf { Salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)), MemoryKiB = 8192, Iterations = 1, Parallelism = 1 };
        using var argon = new Konscious.Security.Cryptography.Argon2id(Encoding.UTF8.GetBytes(master))
        {
            Salt = Convert.FromBase64String(kdf.Salt), MemorySize = kdf.MemoryKiB, Iterations = 1, DegreeOfParallelism = 1
        };
        byte[] kek = argon.GetBytes(32), dataKey = RandomNumberGenerator.GetBytes(32);
        return JsonSerializer.Serialize(new LegacyPasswordVaultEnvelope
        {
            Version = 1,
            Kdf = kdf,
            WrappedDataKey = Seal(dataKey, kek, "LightExplorer.PasswordVault.DataKey.v1"),
            Payload = Seal(JsonSerializer.SerializeToUtf8Bytes(payload, opts), dataKey, "LightExplorer.PasswordVault.Payload.v1")
        }, opts);
    }

    static VaultCipher Seal(byte[] plain, byte[] key, string aad)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(12), cipher = new byte[plain.Length], tag = new byte[16];
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(aad));
        return new VaultCipher { Nonce = Convert.ToBase64String(nonce), Ciphertext = Convert.ToBase64String(cipher), Tag = Convert.ToBase64String(tag) };
    }
}

public class PasswordGeneratorTests
{
    static PasswordRuleConfig Rule(Action<PasswordRuleConfig>? edit = null)
    {
        var rule = new PasswordRuleConfig();
        edit?.Invoke(rule);
        return rule;
    }

    [Fact]
    public void GeneratesFromTheChosenSetsOnlyWithEverySetPresent()
    {
        var rule = Rule(r => { r.Length = 4; r.SymbolCharacters = "#%"; r.ExcludedCharacters = "abcXYZ5"; });
        for (int i = 0; i < 200; i++)
        {
            string pw = PasswordGeneratorEngine.Generate(rule);
            Assert.Equal(4, pw.Length);
            Assert.Contains(pw, char.IsLower);
            Assert.Contains(pw, char.IsUpper);
            Assert.Contains(pw, char.IsDigit);
            Assert.Contains(pw, c => c is '#' or '%');
            Assert.DoesNotContain(pw, c => "abcXYZ5Il1O0o".Contains(c));
        }
        string digits = PasswordGeneratorEngine.Generate(Rule(r => { r.Length = 64; r.Lowercase = r.Uppercase = r.Symbols = false; r.AvoidAmbiguous = false; }));
        Assert.All(digits, c => Assert.True(char.IsDigit(c)));
        // 21 lower, 21 upper and 7 digits are left after the excluded and ambiguous ones, plus 2 symbols: 51.
        Assert.Equal(20 * Math.Log2(51), PasswordGeneratorEngine.EstimateEntropyBits(Rule(r => { r.SymbolCharacters = "#%"; r.ExcludedCharacters = "abcXYZ5"; })), 6);
    }

    [Fact]
    public void ImpossibleRulesGiveTheEngineMessage()
    {
        var noDigitsLeft = Rule(r => { r.Lowercase = r.Uppercase = r.Symbols = false; r.ExcludedCharacters = "23456789"; });
        var ex = Assert.Throws<InvalidOperationException>(() => PasswordGeneratorEngine.Generate(noDigitsLeft));
        Assert.Contains("数字", ex.Message);
        Assert.Equal(0, PasswordGeneratorEngine.EstimateEntropyBits(noDigitsLeft));
        Assert.Throws<InvalidOperationException>(() => PasswordGeneratorEngine.Generate(Rule(r => r.Lowercase = r.Uppercase = r.Digits = r.Symbols = false)));
        Assert.Throws<InvalidOperationException>(() => PasswordGeneratorEngine.Generate(Rule(r => r.Length = 3)));
    }

    [Fact]
    public void NormalizeKeepsFivePresetsWithinTheEditorsBounds()
    {
        var cfg = new PasswordGeneratorConfig { Presets = [Rule(r => { r.Length = 500; r.Name = " "; r.SymbolCharacters = null!; })] };
        cfg.Normalize();
        Assert.Equal(5, cfg.Presets.Count);
        Assert.Equal((128, "快捷规则 1", PasswordGeneratorEngine.DefaultSymbols), (cfg.Presets[0].Length, cfg.Presets[0].Name, cfg.Presets[0].SymbolCharacters));
        Assert.All(cfg.Presets.Where(p => p.Enabled), p => PasswordGeneratorEngine.Generate(p));
        cfg.Presets.AddRange(Enumerable.Range(0, 3).Select(_ => Rule()));
        cfg.Normalize();
        Assert.Equal(5, cfg.Presets.Count);
    }
}
