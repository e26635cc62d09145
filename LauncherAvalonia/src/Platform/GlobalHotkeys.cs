using LauncherAvalonia.Platform.Linux;

namespace LauncherAvalonia.Platform;

/// <summary>
/// A key plus modifiers. Vk is a Win32 virtual-key code (0 = none); Mods uses the app's bits:
/// 1 Win/Cmd/Super, 2 Ctrl, 4 Alt/Option, 8 Shift (the layout X11Keysyms and MacGlobalHotkeys read).
/// </summary>
public readonly record struct HotkeyCombo(int Vk, byte Mods)
{
    public bool IsEmpty => Vk == 0;
    public override string ToString() => HotkeyParser.Format(this);
}

public sealed record HotkeyBinding(HotkeyCombo Combo, Action Handler, string? Id = null, string? Description = null);

public interface IGlobalHotkeys
{
    bool IsAvailable { get; }
    bool SupportsCapture { get; }
    Action<HotkeyCombo>? CaptureHandler { get; set; }
    /// <summary>Receives the descriptions of bindings another program already holds; backends that
    /// cannot tell ignore it.</summary>
    Action<IReadOnlyList<string>>? OnConflict { get => null; set { } }
    void SetBindings(IReadOnlyList<HotkeyBinding> bindings);
    void Install();
    void Uninstall();
}

public static class GlobalHotkeys
{
    private static readonly Lazy<IGlobalHotkeys> _current = new(Create);

    public static IGlobalHotkeys Current => _current.Value;

    internal static IGlobalHotkeys Create()
    {
        if (OperatingSystem.IsMacOS()) return new Mac.MacGlobalHotkeys();
        if (OperatingSystem.IsLinux())
        {
            // X11 grabs need a display; a Wayland session goes through the desktop portal.
            if (LinuxSession.PreferX11() && LinuxSession.HasX11) return new X11GlobalHotkeys();
            if (LinuxSession.IsWayland) return new PortalGlobalHotkeys();
        }
        if (OperatingSystem.IsWindows()) return new Windows.WindowsGlobalHotkeys();
        return new NoGlobalHotkeys();
    }

    private sealed class NoGlobalHotkeys : IGlobalHotkeys
    {
        public bool IsAvailable => false;
        public bool SupportsCapture => false;
        public Action<HotkeyCombo>? CaptureHandler { get; set; }
        public void SetBindings(IReadOnlyList<HotkeyBinding> bindings) { }
        public void Install() { }
        public void Uninstall() { }
    }
}

/// <summary>Reads and writes shortcut text such as "Win+E" or "Ctrl+Alt+F5".</summary>
public static class HotkeyParser
{
    private static readonly (string Name, byte Bit)[] Modifiers =
    [
        ("Ctrl", 2), ("Control", 2), ("Alt", 4), ("Option", 4), ("Shift", 8),
        ("Win", 1), ("Super", 1), ("Cmd", 1), ("Command", 1), ("Meta", 1)
    ];

    private static readonly (string Name, int Vk, string Keysym)[] Named =
    [
        ("Space", 0x20, "space"), ("Tab", 0x09, "Tab"), ("Enter", 0x0D, "Return"), ("Return", 0x0D, "Return"),
        ("Esc", 0x1B, "Escape"), ("Escape", 0x1B, "Escape"), ("Backspace", 0x08, "BackSpace"),
        ("Delete", 0x2E, "Delete"), ("Del", 0x2E, "Delete"), ("Insert", 0x2D, "Insert"), ("Ins", 0x2D, "Insert"),
        ("Home", 0x24, "Home"), ("End", 0x23, "End"), ("PageUp", 0x21, "Page_Up"), ("PgUp", 0x21, "Page_Up"),
        ("PageDown", 0x22, "Page_Down"), ("PgDn", 0x22, "Page_Down"),
        ("Left", 0x25, "Left"), ("Up", 0x26, "Up"), ("Right", 0x27, "Right"), ("Down", 0x28, "Down")
    ];

    /// <summary>Any unknown part, a repeated key or a missing key gives the empty combo.</summary>
    public static HotkeyCombo Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return default;
        byte mods = 0;
        int vk = 0;
        foreach (var raw in text.Split('+', StringSplitOptions.TrimEntries))
        {
            if (raw.Length == 0) return default;
            var mod = Array.Find(Modifiers, m => m.Name.Equals(raw, StringComparison.OrdinalIgnoreCase));
            if (mod.Name != null) { mods |= mod.Bit; continue; }
            int key = KeyVk(raw);
            if (key == 0 || vk != 0) return default;
            vk = key;
        }
        return vk == 0 ? default : new HotkeyCombo(vk, mods);
    }

    private static int KeyVk(string name)
    {
        if (name.Length == 1)
        {
            char c = char.ToUpperInvariant(name[0]);
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9') return c;
            return 0;
        }
        if ((name[0] == 'F' || name[0] == 'f') && int.TryParse(name.AsSpan(1), out int f) && f is >= 1 and <= 24)
            return 0x70 + f - 1;
        return Array.Find(Named, n => n.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Vk;
    }

    public static string Format(HotkeyCombo combo)
    {
        if (combo.IsEmpty) return "";
        var parts = new List<string>();
        if ((combo.Mods & 2) != 0) parts.Add("Ctrl");
        if ((combo.Mods & 4) != 0) parts.Add("Alt");
        if ((combo.Mods & 8) != 0) parts.Add("Shift");
        if ((combo.Mods & 1) != 0) parts.Add("Win");
        parts.Add(KeyName(combo.Vk) ?? "0x" + combo.Vk.ToString("X2"));
        return string.Join("+", parts);
    }

    private static string? KeyName(int vk)
    {
        if (vk is >= 'A' and <= 'Z' or >= '0' and <= '9') return ((char)vk).ToString();
        if (vk is >= 0x70 and <= 0x87) return "F" + (vk - 0x6F);
        return Array.Find(Named, n => n.Vk == vk).Name;
    }

    /// <summary>
    /// The XDG shortcut form the GlobalShortcuts portal takes as preferred_trigger, e.g.
    /// "CTRL+ALT+e" or "LOGO+e"; null when the combo is empty or the key has no keysym name.
    /// </summary>
    public static string? ToPortalTrigger(HotkeyCombo combo)
    {
        if (combo.IsEmpty) return null;
        string? key = combo.Vk switch
        {
            >= 'A' and <= 'Z' => char.ToLowerInvariant((char)combo.Vk).ToString(),
            >= '0' and <= '9' => ((char)combo.Vk).ToString(),
            >= 0x70 and <= 0x87 => "F" + (combo.Vk - 0x6F),
            _ => Array.Find(Named, n => n.Vk == combo.Vk).Keysym
        };
        if (key == null) return null;
        var sb = new System.Text.StringBuilder();
        if ((combo.Mods & 2) != 0) sb.Append("CTRL+");
        if ((combo.Mods & 4) != 0) sb.Append("ALT+");
        if ((combo.Mods & 8) != 0) sb.Append("SHIFT+");
        if ((combo.Mods & 1) != 0) sb.Append("LOGO+");
        return sb.Append(key).ToString();
    }
}
