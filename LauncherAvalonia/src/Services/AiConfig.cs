using System.Text.Json;

namespace LauncherAvalonia.Services;

/// <summary>
/// The AI endpoint settings that AiSettingsWindow edits (an OpenAI-compatible service), kept as
/// ai.json in the program's data folder.
/// </summary>
public sealed class AiConfig
{
    public string Endpoint { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string Model { get; set; } = "";
    public string VisionModel { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 60;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private static AiConfig? _current;

    public static AiConfig Current => _current ??= Load();

    public static string FilePath => DataDirectoryService.Combine("ai.json");

    public static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, Json));
    }

    /// <summary>A missing or unreadable file gives the defaults, so a damaged file never stops the settings window.</summary>
    private static AiConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AiConfig>(File.ReadAllText(FilePath), Json) ?? new AiConfig();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new AiConfig();
    }
}
