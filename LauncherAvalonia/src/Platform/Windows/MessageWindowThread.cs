using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LauncherAvalonia.Platform.Windows;

/// <summary>
/// A hidden message-only window with its own thread and message loop: the target of WM_HOTKEY
/// (RegisterHotKey binds to the window's thread) and of WM_CLIPBOARDUPDATE.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class MessageWindowThread : IDisposable
{
    private const uint WM_DESTROY = 0x0002, WM_CLOSE = 0x0010, WM_APP_CALL = 0x8000 + 1;
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    private readonly Func<uint, IntPtr, IntPtr, bool> _handler;
    private readonly WndProc _proc;
    private readonly ConcurrentQueue<(Action Call, ManualResetEventSlim Done)> _calls = new();
    private readonly Thread _thread;
    private readonly string _class = "LightExplorer.Msg." + Guid.NewGuid().ToString("N");
    private IntPtr _hwnd;
    private int _threadId;

    public IntPtr Hwnd => _hwnd;

    /// <summary>handler returns true for the messages it handled.</summary>
    public MessageWindowThread(string name, Func<uint, IntPtr, IntPtr, bool> handler)
    {
        _handler = handler;
        _proc = Proc;
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() => Run(ready)) { IsBackground = true, Name = name };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        ready.Wait();
        if (_hwnd == IntPtr.Zero) throw new InvalidOperationException("CreateWindowEx failed for " + name);
    }

    /// <summary>Runs the action on the window's thread and waits for it.</summary>
    public void Invoke(Action action)
    {
        if (Environment.CurrentManagedThreadId == _threadId) { action(); return; }
        using var done = new ManualResetEventSlim();
        _calls.Enqueue((action, done));
        if (PostMessage(_hwnd, WM_APP_CALL, IntPtr.Zero, IntPtr.Zero)) done.Wait(TimeSpan.FromSeconds(5));
    }

    public void Dispose()
    {
        if (_hwnd != IntPtr.Zero) PostMessage(_hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        if (Environment.CurrentManagedThreadId != _threadId) _thread.Join(TimeSpan.FromSeconds(2));
    }

    private void Run(ManualResetEventSlim ready)
    {
        _threadId = Environment.CurrentManagedThreadId;
        var wc = new WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = GetModuleHandle(null),
            lpszClassName = _class
        };
        if (RegisterClassEx(ref wc) != 0)
            _hwnd = CreateWindowEx(0, _class, "", 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, wc.hInstance, IntPtr.Zero);
        ready.Set();
        if (_hwnd == IntPtr.Zero) return;
        while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }
        _hwnd = IntPtr.Zero;
        UnregisterClass(_class, wc.hInstance);
    }

    private IntPtr Proc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        switch (msg)
        {
            case WM_APP_CALL:
                while (_calls.TryDequeue(out var c))
                {
                    try { c.Call(); } catch (Exception ex) { Program.LogCrash("MessageWindowThread", ex); }
                    c.Done.Set();
                }
                return IntPtr.Zero;
            case WM_CLOSE:
                DestroyWindow(hwnd);
                return IntPtr.Zero;
            case WM_DESTROY:
                PostQuitMessage(0);
                return IntPtr.Zero;
        }
        try { if (_handler(msg, wParam, lParam)) return IntPtr.Zero; }
        catch (Exception ex) { Program.LogCrash("MessageWindowThread", ex); }
        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    private delegate IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint cbSize, style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public IntPtr hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName, lpszClassName;
        public IntPtr hIconSm;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int x, y; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool UnregisterClass(string name, IntPtr instance);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(uint exStyle, string cls, string title, uint style, int x, int y, int w, int h,
        IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr DefWindowProc(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr DispatchMessage(ref MSG msg);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern void PostQuitMessage(int code);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string? name);
}
