/*
 * Holds the active language's key-to-string table and, for English, a reverse map from Chinese
 * text to English, used to translate text already placed in controls. Initialize and SetLanguage
 * rebuild all tables under one lock, and T looks up keyed strings with a caller-supplied fallback.
 * Display and ApplyToVisualTree translate raw Chinese text by exact match, then a diagnostic
 * suffix, then placeholder templates, then known prefixes, in that order. String files come from a
 * Localization folder beside the app, then from embedded resources, and otherwise an empty table
 * is used.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LauncherAvalonia
{
public static class Localization
{
    /// <summary>
    /// Gate serializes rebuilding the tables against lookups through T and Display.
    /// </summary>
    private static readonly object Gate = new();
    private static Dictionary<string, string> _strings = new(StringComparer.Ordinal);
    private static Dictionary<string, string> _zhToCurrent = new(StringComparer.Ordinal);
    private static IReadOnlyList<KeyValuePair<string, string>> _zhPrefixes =
        Array.Empty<KeyValuePair<string, string>>();
    private static IReadOnlyList<TranslationTemplate> _zhTemplates = Array.Empty<TranslationTemplate>();
    /// <summary>
    /// Chinese is the starting language, and with it the translation map stays empty until English
    /// is selected.
    /// </summary>
    private static string _language = "zh-CN";

    public static string Language => _language;

    public static void Initialize(string language)
    {
        lock (Gate)
        {
            // The order matters: BuildTranslationMap reads _strings, so it must be loaded first,
            // and the template and prefix maps are both derived from the translation map.
            _language = Normalize(language);
            _strings = Load(_language);
            _zhToCurrent = BuildTranslationMap(_language);
            _zhTemplates = BuildTemplateMap(_zhToCurrent);
            _zhPrefixes = BuildPrefixMap(_zhToCurrent);
        }
    }

    public static void SetLanguage(string language)
    {
        var normalized = Normalize(language);
        lock (Gate)
        {
            // Choosing the current language again does nothing, so LanguageChanged fires only on a
            // real change.
            if (string.Equals(_language, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _language = normalized;
            _strings = Load(_language);
            _zhToCurrent = BuildTranslationMap(_language);
            _zhTemplates = BuildTemplateMap(_zhToCurrent);
            _zhPrefixes = BuildPrefixMap(_zhToCurrent);
        }
        // Raised after the lock is released, once all tables hold the new language, so handlers
        // see consistent strings.
        LanguageChanged?.Invoke();
    }

    public static event Action? LanguageChanged;

    public static string T(string key, string fallback)
    {
        lock (Gate)
        {
            // A key present with an empty value is treated as missing and the fallback is
            // returned.
            return _strings.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value)
                ? value
                : fallback;
        }
    }

    public static string T(string key, string fallback, params object?[] args)
    {
        var template = T(key, fallback);
        // With no arguments the template is returned as is, so literal braces need no escaping;
        // otherwise it is formatted with invariant culture, e.g. "{0} items" with 3 gives "3
        // items".
        return args.Length == 0
            ? template
            : string.Format(CultureInfo.InvariantCulture, template, args);
    }

    public static string Display(string fallback)
    {
        lock (Gate)
        {
            return Translate(fallback);
        }
    }

    public static void ApplyToVisualTree(Control root)
    {
        // Only English needs translation of Chinese text on screen, so any other language leaves
        // the tree untouched.
        if (!string.Equals(_language, "en-US", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // Each control is checked against every case below, so a control can have several of
            // its texts translated in one pass.
            foreach (var visual in root.GetVisualDescendants())
            {
                if (visual is not Control control)
                {
                    continue;
                }

                if (control is TextBlock text)
                {
                    text.Text = Translate(text.Text);
                }
                if (control is TextBox box)
                {
                    box.PlaceholderText = Translate(box.PlaceholderText);
                }
                if (control is Button button && button.Content is string label)
                {
                    button.Content = Translate(label);
                }
                if (control is ContentControl content && content.Content is string contentLabel)
                {
                    content.Content = Translate(contentLabel);
                }
                if (control is MenuItem item && item.Header is string header)
                {
                    item.Header = Translate(header);
                }
                if (control is TabItem tab && tab.Header is string tabHeader)
                {
                    tab.Header = Translate(tabHeader);
                }

                // Only string tooltips are translated; tooltips holding controls or other objects
                // are left unchanged.
                if (ToolTip.GetTip(control) is string tip)
                {
                    ToolTip.SetTip(control, Translate(tip));
                }

                if (control is Window window)
                {
                    window.Title = Translate(window.Title);
                }
            }
        }
        catch
        {
            // Localization is best-effort; never let visual traversal fail the caller.
        }
    }

    /// <summary>
    /// Callers hold Gate or accept reading the current tables without it; null or empty input
    /// returns an empty or unchanged string.
    /// </summary>
    private static string Translate(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }

        if (_zhToCurrent.TryGetValue(text, out var whole))
        {
            return whole;
        }

        // Keep structured diagnostic evidence after the translated prefix,
        // for example "message (_Code = ...)".
        var evidence = text.IndexOf("(_", StringComparison.Ordinal);
        if (evidence > 0 && text.IndexOf(')', evidence + 2) > evidence &&
            _zhToCurrent.TryGetValue(text[..evidence], out var wholePrefix))
        {
            return wholePrefix + text[evidence..];
        }

        // Templates are ordered longest pattern first, and the first one that matches wins.
        foreach (var template in _zhTemplates)
        {
            var match = template.Pattern.Match(text);
            if (!match.Success)
            {
                continue;
            }

            // CurrentParts always has one more entry than CurrentGroups, so literals and captured
            // values alternate; e.g. parts ["Copied ", " files to ", ""] with groups [g0, g1]
            // rebuild "Copied 3 files to D:\x".
            var translated = template.CurrentParts[0];
            for (var i = 0; i < template.CurrentGroups.Length; i++)
            {
                translated += match.Groups[template.CurrentGroups[i]].Value +
                    template.CurrentParts[i + 1];
            }
            return translated;
        }

        // Prefixes are ordered longest first, so the most specific prefix is replaced and the rest
        // of the text is kept.
        foreach (var pair in _zhPrefixes)
        {
            if (text.StartsWith(pair.Key, StringComparison.Ordinal))
            {
                return pair.Value + text[pair.Key.Length..];
            }
        }

        return text;
    }

    /// <summary>
    /// A plain entry counts as a prefix only if it ends in a full- or half-width colon, an
    /// ellipsis, a space or a newline; an entry with a placeholder contributes the text before its
    /// first brace on each side. Prefixes must be at least two characters long and contain a CJK
    /// character, and a later duplicate overwrites an earlier one.
    /// </summary>
    private static IReadOnlyList<KeyValuePair<string, string>> BuildPrefixMap(
        Dictionary<string, string> map)
    {
        var prefixes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (source, translated) in map)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(translated))
            {
                continue;
            }

            int sourceToken = source.IndexOf('{');
            string sourcePrefix;
            string translatedPrefix;
            if (sourceToken < 0)
            {
                if (!source.EndsWith('：') &&
                    !source.EndsWith(':') &&
                    !source.EndsWith('…') &&
                    !source.EndsWith(' ') &&
                    !source.EndsWith('\n'))
                {
                    continue;
                }
                sourcePrefix = source;
                translatedPrefix = translated;
            }
            else
            {
                sourcePrefix = source[..sourceToken];
                int translatedToken = translated.IndexOf('{');
                if (translatedToken < 0)
                {
                    continue;
                }
                translatedPrefix = translated[..translatedToken];
            }
            if (sourcePrefix.Length < 2 || !sourcePrefix.Any(IsCjk))
            {
                continue;
            }
            prefixes[sourcePrefix] = translatedPrefix;
        }

        return prefixes
            .OrderByDescending(entry => entry.Key.Length)
            .ToArray();
    }

    private static IReadOnlyList<TranslationTemplate> BuildTemplateMap(
        Dictionary<string, string> map)
    {
        var templates = new List<TranslationTemplate>();
        // Matches a brace-wrapped token with no nested braces, such as {0} or {name}.
        var token = new Regex(@"\{[^{}]+\}", RegexOptions.CultureInvariant);
        foreach (var (source, translated) in map)
        {
            if (string.IsNullOrEmpty(source) ||
                string.IsNullOrEmpty(translated) ||
                !source.Contains('{'))
            {
                continue;
            }

            var zhTokens = token.Matches(source).Select(m => m.Value).Distinct(StringComparer.Ordinal)
                .ToArray();
            // Skips the entry if the translation drops any placeholder, since its captured value
            // would have nowhere to go.
            if (zhTokens.Length == 0 || !zhTokens.All(t => translated.Contains(t, StringComparison.Ordinal)))
            {
                continue;
            }

            // Each distinct placeholder gets a group name by its first position in the source, so
            // a placeholder that appears in a different order in the translation still maps to the
            // right capture.
            var groupNames = zhTokens.Select((_, i) => "g" + i).ToArray();
            // Only the placeholders become lazy groups. The literal parts are regex-escaped,
            // so they match as plain text.
            string pattern = "";
            int literalStart = 0;
            foreach (Match match in token.Matches(source))
            {
                int index = Array.IndexOf(zhTokens, match.Value);
                // Lazy groups plus the ^...$ anchors make each literal split the text at its first
                // possible position; Singleline lets a captured value span line breaks.
                pattern += Regex.Escape(source[literalStart..match.Index]) +
                    "(?<" + groupNames[index] + ">.*?)";
                literalStart = match.Index + match.Length;
            }
            pattern += Regex.Escape(source[literalStart..]);
            var patternRegex = new Regex(
                "^" + pattern + "$",
                RegexOptions.CultureInvariant | RegexOptions.Singleline);

            // Splits the translation into literal parts and the group to insert after each, for
            // rebuilding in Translate.
            var parts = new List<string>();
            var groups = new List<string>();
            int start = 0;
            foreach (Match match in token.Matches(translated))
            {
                parts.Add(translated[start..match.Index]);
                int index = Array.IndexOf(zhTokens, match.Value);
                groups.Add(groupNames[index]);
                start = match.Index + match.Length;
            }
            parts.Add(translated[start..]);

            templates.Add(new TranslationTemplate
            {
                Pattern = patternRegex,
                GroupNames = groupNames,
                CurrentGroups = groups.ToArray(),
                CurrentParts = parts.ToArray()
            });
        }

        // Ordering by pattern length tries templates with more literal text first, so a broad one
        // such as "{0}" cannot hide a more specific one.
        return templates
            .OrderByDescending(template => template.Pattern.ToString().Length)
            .ToArray();
    }

    /// <summary>
    /// Treats code points U+3400 to U+9FFF as CJK, which is enough to tell Chinese source text
    /// apart from ASCII.
    /// </summary>
    private static bool IsCjk(char c) => c >= 0x3400 && c <= 0x9fff;

    private sealed class TranslationTemplate
    {
        public required Regex Pattern { get; init; }
        public required string[] GroupNames { get; init; }
        public required string[] CurrentGroups { get; init; }
        public required string[] CurrentParts { get; init; }
    }

    /// <summary>
    /// Pairs Chinese and current-language strings that share a key. Identical pairs are skipped,
    /// and when the same Chinese text appears under several keys, the first one enumerated wins.
    /// Depends on _strings already holding the current language.
    /// </summary>
    private static Dictionary<string, string> BuildTranslationMap(string language)
    {
        if (!string.Equals(language, "en-US", StringComparison.OrdinalIgnoreCase))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        var source = Load("zh-CN");
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, zh) in source)
        {
            if (_strings.TryGetValue(key, out var current) &&
                !string.Equals(zh, current, StringComparison.Ordinal) &&
                !map.ContainsKey(zh))
            {
                map[zh] = current;
            }
        }
        return map;
    }

    /// <summary>
    /// Any tag starting with "en", such as "en-GB", maps to en-US; everything else, null included,
    /// maps to zh-CN.
    /// </summary>
    private static string Normalize(string? language) =>
        language?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? "en-US"
            : "zh-CN";

    /// <summary>
    /// Tries the file deployed beside the app first; if it is missing or fails to parse, the
    /// embedded resource named AssemblyName.Localization.&lt;language&gt;.json is used.
    /// </summary>
    private static Dictionary<string, string> Load(string language)
    {
        try
        {
            var deployed = Path.Combine(AppContext.BaseDirectory, "Localization", language + ".json");
            if (File.Exists(deployed))
            {
                try
                {
                    var data = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(deployed));
                    if (data is not null)
                    {
                        return new Dictionary<string, string>(data, StringComparer.Ordinal);
                    }
                }
                catch
                {
                    // A launcher update can overlap with this process. Keep
                    // the embedded default instead of refusing to start.
                }
            }

            // Also reached when the deployed file deserializes to null.
            var assembly = typeof(Localization).Assembly;
            var resourceName = assembly.GetName().Name + ".Localization." + language + ".json";
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is not null)
            {
                using var reader = new StreamReader(stream);
                var data = JsonSerializer.Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
                if (data is not null)
                {
                    return new Dictionary<string, string>(data, StringComparer.Ordinal);
                }
            }
        }
        catch
        {
        }

        // Any failure in the outer block, or a missing resource, leaves an empty table, so T
        // returns fallbacks and the translation maps stay empty.
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
}
