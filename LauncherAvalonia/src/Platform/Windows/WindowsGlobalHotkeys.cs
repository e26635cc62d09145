using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LauncherAvalonia.Platform.Windows;

/// <summary>
/// System-wide hotkeys through RegisterHotKey on a message-only window. A combo the system already
/// holds (Win+E belongs to Explorer) is taken with a low-level keyboard hook on the same thread
/// instead, so it reaches us first; OnConflict hears of the ones neither way could take.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsGlobalHotkeys : IGlobalHotkeys
{
    private const uint WM_HOTKEY = 0x0312, MOD_NOREPEAT = 0x4000;
    private const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;

    private readonly object _gate = new();
    private IReadOnlyList<HotkeyBinding> _bindings = [];
    private readonly List<int> _registered = new();
    private List<HotkeyBinding> _hooked = new();
    private MessageWindowThread? _window;
    private IntPtr _hook;
    private HookProc? _hookProc;

    public bool IsAvailable => true;
    public bool SupportsCapture => false;
    public Action<HotkeyCombo>? CaptureHandler { get; set; }
    public Action<IReadOnlyList<string>>? OnConflict { get; set; }

    public void SetBindings(IReadOnlyList<HotkeyBinding> bindings)
    {
        lock (_gate)
        {
            _bindings = bindings.Where(b => !b.Combo.IsEmpty).ToList();
            if (_window != null) _window.Invoke(Register);
        }
    }

    public void Install()
    {
        lock (_gate)
        {
            _window ??= new MessageWindowThread("GlobalHotkeys", OnMessage);
            _window.Invoke(Register);
        }
    }

    public void Uninstall()
    {
        lock (_gate)
        {
            if (_window == null) return;
            _window.Invoke(Unregister);
            _window.Dispose();
            _window = null;
        }
    }

    /// <summary>The app's bits (1 Win, 2 Ctrl, 4 Alt, 8 Shift) as RegisterHotKey's MOD_* flags.</summary>
    internal static uint Win32Mods(byte mods) =>
        ((mods & 1) != 0 ? 0x8u : 0) | ((mods & 2) != 0 ? 0x2u : 0) | ((mods & 4) != 0 ? 0x1u : 0) | ((mods & 8) != 0 ? 0x4u : 0);

    // Runs on the window's thread.
    private void Register()
    {
        Unregister();
        var conflicts = new List<string>();
        var hooked = new List<HotkeyBinding>();
        for (int i = 0; i < _bindings.Count; i++)
        {
            var b = _bindings[i];
            if (RegisterHotKey(_window!.Hwnd, i + 1, Win32Mods(b.Combo.Mods) | MOD_NOREPEAT, (uint)b.Combo.Vk)) _registered.Add(i + 1);
            else hooked.Add(b);
        }
        _hooked = hooked;
        if (hooked.Count > 0)
        {
            _hookProc ??= HookCallback;
            _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, GetModuleHandle(null), 0);
            if (_hook == IntPtr.Zero)
            {
                conflicts.AddRange(hooked.Select(b => b.Description ?? b.Combo.ToString()));
                _hooked = new();
            }
        }
        if (conflicts.Count > 0) OnConflict?.Invoke(conflicts);
    }

    private void Unregister()
    {
        foreach (var id in _registered) UnregisterHotKey(_window!.Hwnd, id);
        _registered.Clear();
        if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _hooked = new();
    }

    private bool OnMessage(uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg != WM_HOTKEY) return false;
        int index = (int)wParam - 1;
        var list = _bindings;
        if (index >= 0 && index < list.Count) list[index].Handler();
        return true;
    }

    private IntPtr HookCallback(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && ((int)wParam == WM_KEYDOWN || (int)wParam == WM_SYSKEYDOWN))
        {
            int vk = Marshal.ReadInt32(lParam);
            byte mods = CurrentMods();
            var hit = _hooked.FirstOrDefault(b => b.Combo.Vk == vk && b.Combo.Mods == mods);
            if (hit != null)
            {
                // Releasing Win after a swallowed key would open the Start menu; an unassigned key
                // in between tells the shell the Win key was used in a combination.
                if ((mods & 1) != 0) { keybd_event(0xE8, 0, 0, UIntPtr.Zero); keybd_event(0xE8, 0, 2, UIntPtr.Zero); }
                hit.Handler();
                return new IntPtr(1);
            }
        }
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    private static byte CurrentMods()
    {
        static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
        return (byte)((Down(0x5B) || Down(0x5C) ? 1 : 0) | (Down(0x11) ? 2 : 0) | (Down(0x12) ? 4 : 0) | (Down(0x10) ? 8 : 0));
    }

    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string? name);
}
