using System.Security.Cryptography;

namespace LauncherAvalonia.Tools;

/// <summary>One generator rule: the current rule of the generator page, or a quick preset kept in the settings.</summary>
public sealed class PasswordRuleConfig
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int Length { get; set; } = 20;
    public bool Lowercase { get; set; } = true;
    public bool Uppercase { get; set; } = true;
    public bool Digits { get; set; } = true;
    public bool Symbols { get; set; } = true;
    public bool RequireEverySelectedType { get; set; } = true;
    public bool AvoidAmbiguous { get; set; } = true;
    public string SymbolCharacters { get; set; } = PasswordGeneratorEngine.DefaultSymbols;
    public string ExcludedCharacters { get; set; } = "";

    public PasswordRuleConfig Clone() => (PasswordRuleConfig)MemberwiseClone();
}

/// <summary>The quick presets of the generator page, stored in the settings as PasswordGenerator.</summary>
public sealed class PasswordGeneratorConfig
{
    public const int PresetCount = 5;

    public List<PasswordRuleConfig> Presets { get; set; } = [];

    /// <summary>
    /// Keeps exactly PresetCount presets (the editor shows one card each, so a short list is
    /// filled from the defaults and a long one cut), lengths within the editor's 4–128 and no
    /// blank names or null strings, so Presets[0] always exists.
    /// </summary>
    public void Normalize()
    {
        Presets ??= [];
        Presets.RemoveAll(x => x is null);
        var defaults = Defaults();
        for (int i = Presets.Count; i < PresetCount; i++) Presets.Add(defaults[i]);
        if (Presets.Count > PresetCount) Presets.RemoveRange(PresetCount, Presets.Count - PresetCount);
        for (int i = 0; i < Presets.Count; i++)
        {
            var p = Presets[i];
            p.Length = Math.Clamp(p.Length, 4, 128);
            p.Name = string.IsNullOrWhiteSpace(p.Name) ? $"快捷规则 {i + 1}" : p.Name.Trim();
            p.SymbolCharacters ??= PasswordGeneratorEngine.DefaultSymbols;
            p.ExcludedCharacters ??= "";
        }
    }

    private static List<PasswordRuleConfig> Defaults() =>
    [
        new() { Name = "强密码", Length = 20 },
        new() { Name = "字母数字", Length = 16, Symbols = false },
        new() { Name = "超长", Length = 32 },
        new() { Name = "PIN 码", Length = 6, Lowercase = false, Uppercase = false, Symbols = false, AvoidAmbiguous = false },
        new() { Name = "易读", Length = 12, Uppercase = false, Symbols = false, Enabled = false },
    ];
}

/// <summary>Draws passwords from the operating system's cryptographic random source.</summary>
public static class PasswordGeneratorEngine
{
    public const string DefaultSymbols = "!@#$%^&*-_=+?";

    // Characters that look alike in common fonts (I l 1 | O 0 o and quote marks).
    private const string Ambiguous = "Il1|O0o`'\"";

    public static string Generate(PasswordRuleConfig rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        var sets = CharacterSets(rule);
        if (rule.Length is < 4 or > 128) throw new InvalidOperationException("密码长度需在 4–128 之间。");
        if (rule.RequireEverySelectedType && sets.Count > rule.Length)
            throw new InvalidOperationException("长度不足以让每种已选类型都至少出现一次。");
        string pool = new(sets.SelectMany(x => x).Distinct().ToArray());
        var chars = new char[rule.Length];
        int n = 0;
        // One character of each chosen set first, the rest from the whole pool, then a shuffle so
        // the guaranteed characters don't sit at fixed positions.
        if (rule.RequireEverySelectedType)
            foreach (string set in sets) chars[n++] = set[RandomNumberGenerator.GetInt32(set.Length)];
        while (n < chars.Length) chars[n++] = pool[RandomNumberGenerator.GetInt32(pool.Length)];
        for (int i = chars.Length - 1; i > 0; i--)
        {
            int j = RandomNumberGenerator.GetInt32(i + 1);
            (chars[i], chars[j]) = (chars[j], chars[i]);
        }
        return new string(chars);
    }

    /// <summary>Length × log2 of the pool size; 0 for a rule that can't generate.</summary>
    public static double EstimateEntropyBits(PasswordRuleConfig rule)
    {
        try
        {
            int pool = CharacterSets(rule).SelectMany(x => x).Distinct().Count();
            return pool < 2 ? 0 : Math.Max(0, rule.Length) * Math.Log2(pool);
        }
        catch (InvalidOperationException) { return 0; }
    }

    /// <summary>The chosen sets after the ambiguous and excluded characters are taken out; a chosen set left empty is an error.</summary>
    private static List<string> CharacterSets(PasswordRuleConfig rule)
    {
        var chosen = new List<(string Name, string Chars)>();
        if (rule.Lowercase) chosen.Add(("小写字母", "abcdefghijklmnopqrstuvwxyz"));
        if (rule.Uppercase) chosen.Add(("大写字母", "ABCDEFGHIJKLMNOPQRSTUVWXYZ"));
        if (rule.Digits) chosen.Add(("数字", "0123456789"));
        if (rule.Symbols) chosen.Add(("符号", rule.SymbolCharacters ?? ""));
        if (chosen.Count == 0) throw new InvalidOperationException("请至少选择一种字符类型。");
        string excluded = (rule.ExcludedCharacters ?? "") + (rule.AvoidAmbiguous ? Ambiguous : "");
        var sets = new List<string>();
        foreach (var (name, chars) in chosen)
        {
            string left = new(chars.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c) && excluded.IndexOf(c) < 0).Distinct().ToArray());
            if (left.Length == 0) throw new InvalidOperationException($"{name}在排除字符后没有可用字符，请调整规则。");
            sets.Add(left);
        }
        return sets;
    }
}
