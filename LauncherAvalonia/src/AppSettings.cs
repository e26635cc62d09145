using System.Text.Json;
using LauncherAvalonia.Tools;

namespace LauncherAvalonia;

/// <summary>Per-folder view preferences: sort column, direction and view mode.</summary>
public sealed class DirPref
{
    public int Col { get; set; }
    public bool Asc { get; set; } = true;
    public string? View { get; set; }
}

/// <summary>One visited folder or opened file, for the frequent folders and recent files.</summary>
public sealed class AccessRec
{
    public string Path { get; set; } = "";
    public bool IsDir { get; set; }
    public int Count { get; set; }
    public long LastTicks { get; set; }
}

/// <summary>Global hotkeys, in "Win+E" style text.</summary>
public sealed class HotkeySettings
{
    public bool Enabled { get; set; } = true;
    public string FileManager { get; set; } = "Win+E";
    public string Stash { get; set; } = "Ctrl+Alt+H";
}

/// <summary>
/// The file manager's settings, in filemanager.json beside the other data of the program (the file
/// that Migration imports the older launcher's settings into).
/// </summary>
public sealed class AppSettings
{
    public List<string> Favorites { get; set; } = new();
    public Dictionary<string, string> FavoriteNames { get; set; } = new();
    public Dictionary<string, AccessRec> Access { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DirPref> DirPrefs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> OpenTabs { get; set; } = new();
    public int ActiveTab { get; set; }
    public string LastPath { get; set; } = "";
    public List<string> RecentClosed { get; set; } = new();
    public string StartPage { get; set; } = "";
    public bool ShowHidden { get; set; }
    public bool ShowPreview { get; set; }
    public bool Compact { get; set; }
    public bool AutoStart { get; set; }
    public bool Maximized { get; set; }
    public double Width { get; set; } = 1200;
    public double Height { get; set; } = 760;
    public double X { get; set; } = double.NaN;
    public double Y { get; set; } = double.NaN;
    public string View { get; set; } = "Detail";
    public string DialogView { get; set; } = "";
    public string CloudCacheDir { get; set; } = "";
    public string ScriptAction { get; set; } = "";
    /// <summary>"run" once the user chose to run executables without asking.</summary>
    public string ExecAction { get; set; } = "";
    /// <summary>The update service's address that Updater asks for the latest version.</summary>
    public string UpdateUrl { get; set; } = "";
    public HotkeySettings Hotkeys { get; set; } = new();
    public PasswordGeneratorConfig? PasswordGenerator { get; set; }
    public int PasswordAutoLockMinutes { get; set; } = 5;

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };

    public static string FilePath => DataDirectoryService.Combine("filemanager.json");

    public static AppSettings Load()
    {
        // A missing or unreadable file gives the defaults, so a broken settings file never stops
        // the program from starting.
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Written to a temporary file first, so a crash mid-write keeps the previous settings.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, FilePath, true);
    }
}
