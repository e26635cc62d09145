/*
 * Provides global hotkeys by grabbing key combinations on the X root window from a dedicated
 * thread that owns its own display connection, and runs the bound action when a grabbed KeyPress
 * arrives. SetBindings stores the list under a lock and wakes the thread through a pipe; the
 * thread then ungrabs everything and grabs the new list, so every X call stays on that thread.
 * Each combination is grabbed in four lock variants, and a BadAccess raised by any grab is
 * reported through OnConflict. Install starts the thread, and Uninstall stops it with a bounded
 * wait.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace LauncherAvalonia.Platform.Linux;

/// <summary>
/// Global hotkeys via XGrabKey on the root window. Grabs every KeySym×mods (plus lock/numlock masks).
/// X11-only.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class X11GlobalHotkeys : IGlobalHotkeys
{
    private const string X11 = "libX11.so.6";
    private const int GrabModeAsync = 1;
    private const int KeyPress = 2;
    /// <summary>
    /// X protocol error code raised when another client already holds the same grab.
    /// </summary>
    private const int BadAccess = 10;
    // XErrorEvent layout (error_code is an unsigned char at byte 32 on glibc)
    private const int OFF_ERROR_CODE = 32;
    private const short POLLIN = 1;
    // Lock/numlock bit combinations XGrabKey does not match unless we add them:
    // none / caps / num / caps+num
    private static readonly uint[] LockVariants = { 0, X11Keysyms.LockMask, X11Keysyms.Mod2Mask, X11Keysyms.LockMask | X11Keysyms.Mod2Mask };

    private IntPtr _dpy;
    private ulong _root;
    private Thread? _thread;
    private volatile bool _stop;

    private int _xfd = -1;
    private readonly int[] _ctrl = { -1, -1 };
    private readonly object _gate = new();
    /// <summary>
    /// Replaced by any thread under _gate and read by the loop when it regrabs.
    /// </summary>
    private IReadOnlyList<HotkeyBinding> _pending = Array.Empty<HotkeyBinding>();
    /// <summary>
    /// Read and replaced only on the loop thread; the mask stored here has no lock bits, matching
    /// the normalized state of key events.
    /// </summary>
    private List<(int keycode, uint modsNorm, Action handler)> _grabbed = new();

    // X11 auto-repeat: holding the combo fires a flood of KeyPress events. Guard against
    // firing the same action again inside this window (a real second press lands after ~KeyRepeat).
    private const long AutoRepeatGuardMs = 350;
    /// <summary>
    /// The last combination that matched a grab and when it arrived, used to drop auto-repeat
    /// presses.
    /// </summary>
    private int _lastKc = -1;
    private uint _lastMods;
    private long _lastTick;
    private readonly XErrorHandler _errHandler;
    /// <summary>
    /// Cleared before each binding's grabs and set by the error handler during the XSync that
    /// follows.
    /// </summary>
    private volatile bool _grabFailed;

    public X11GlobalHotkeys()
    {
        // Runs inside Xlib on the loop thread. It records only BadAccess and returns 0, so a
        // failed grab does not end the process.
        _errHandler = (_, err) =>
        {
            try { if (Marshal.ReadByte(err, OFF_ERROR_CODE) == BadAccess) _grabFailed = true; } catch { /* ignore */ }
            return 0;
        };
    }

    public bool IsAvailable => true;
    public bool SupportsCapture => false;
    public Action<HotkeyCombo>? CaptureHandler { get; set; }
    public Action<IReadOnlyList<string>>? OnConflict { get; set; }

    public void SetBindings(IReadOnlyList<HotkeyBinding> bindings)
    {
        // A null list is stored as empty, which makes the next regrab release every key.
        lock (_gate) _pending = bindings ?? Array.Empty<HotkeyBinding>();
        Wake();
    }

    public void Install()
    {
    // A second Install while a thread exists does nothing.
    if (_thread != null) return;
    // A stop left by an earlier Uninstall would end the new loop at once.
    _stop = false;
    // If pipe fails, Wake does nothing, and the loop watches only the X connection.
    if (pipe(_ctrl) != 0) { _ctrl[0] = _ctrl[1] = -1; }
        _thread = new Thread(Loop) { IsBackground = true, Name = "X11Hotkeys" };
        _thread.Start();
    }

    public void Uninstall()
    {
        // The stop flag is set before the wake so the loop sees it right after poll returns. The
        // thread releases its grabs and display itself; _thread is cleared so Install can start
        // again.
        _stop = true;
        Wake();
        var t = _thread;
        _thread = null;
        try { t?.Join(1500); } catch { /* ignore */ }
    }

    private void Wake()
    {
        if (_ctrl[1] >= 0) { try { write(_ctrl[1], new byte[] { 1 }, 1); } catch { } }
    }

    private void Loop()
    {
        _dpy = XOpenDisplay(null);
        if (_dpy == IntPtr.Zero) return;

        // With detectable auto-repeat, holding a key gives repeated KeyPress events without
        // KeyRelease in between; failure or lack of support is ignored.
        try { XkbSetDetectableAutoRepeat(_dpy, true, out _); } catch { /* ignore */ }

        // Xlib error handlers are process-wide, so this handler also receives errors from other
        // Xlib connections in the process.
        XSetErrorHandler(_errHandler);
        _root = XDefaultRootWindow(_dpy);
        _xfd = XConnectionNumber(_dpy);

        // Grabs bindings set before Install, before the first wait.
        ApplyBindings();

        var ev = new byte[256];
        var scrap = new byte[64];
        var pfd = new byte[16]; // [pfdX, pfdCtrl] x {int fd, short events, short revents}
        while (!_stop)
        {
            Array.Clear(pfd, 0, pfd.Length);
            BitConverter.GetBytes(_xfd).CopyTo(pfd, 0);
            BitConverter.GetBytes(POLLIN).CopyTo(pfd, 4);
            BitConverter.GetBytes(_ctrl[0]).CopyTo(pfd, 8);
            BitConverter.GetBytes(POLLIN).CopyTo(pfd, 12);
            uint nfds = _ctrl[0] >= 0 ? 2u : 1u;
            // Poll hanya bila antrean Xlib kosong; event yang sudah di-buffer Xlib tidak terlihat oleh poll.
            int pendingNow = XPending(_dpy);
            int timeout = pendingNow > 0 ? 0 : -1; // -1 = tunggu sampai ada event
            if (pendingNow == 0) poll(pfd, nfds, timeout);
            // After a wake from Uninstall, the loop exits without regrabbing or handling events.
            if (_stop) break;

            short rControl = BitConverter.ToInt16(pfd, 14);
            if (_ctrl[0] >= 0 && (rControl & POLLIN) != 0)
            {
                try { read(_ctrl[0], scrap, (ulong)scrap.Length); } catch { }
                // Any wake byte means the bindings may have changed, so all grabs are rebuilt.
                ApplyBindings();
            }

            while (XPending(_dpy) > 0)
            {
                XNextEvent(_dpy, ev);
                int type = BitConverter.ToInt32(ev, 0);
                if (type != KeyPress) continue;
                uint state = BitConverter.ToUInt32(ev, 80);   // state at byte 80
                uint kc = BitConverter.ToUInt32(ev, 84);      // keycode at byte 84
                // Keeps only Shift, Control, Mod1 and Mod4, so a press with Caps Lock or Num Lock
                // on still matches the lock-free mask stored in _grabbed.
                uint norm = state & (X11Keysyms.ShiftMask | X11Keysyms.ControlMask | X11Keysyms.Mod1Mask | X11Keysyms.Mod4Mask); // Shift | Control | Mod1 | Mod4

                Action? handler = null;
                foreach (var g in _grabbed)
                {
                    // The first grab with the same keycode and mask wins.
                    if (g.keycode == (int)kc && g.modsNorm == norm) { handler = g.handler; break; }
                }
                if (handler == null) continue;

                // XkbSetDetectableAutoRepeat sends one KeyPress per repeat (no fake release).
                // ~350ms window swallows the repeat flood; a real second press arrives later.
                long now = Environment.TickCount64;
                // The time is updated on every matching press, so a held key stays suppressed. For
                // example, presses at 1000, 1030 and 1060 ms fire once; the next press of the same
                // combination at 1500 ms fires again.
                bool isStaleRepeat = (int)kc == _lastKc && norm == _lastMods && (now - _lastTick) < AutoRepeatGuardMs;
                _lastKc = (int)kc;
                _lastMods = norm;
                _lastTick = now;
                if (isStaleRepeat) continue;

                // The action runs on this X thread; its exceptions are swallowed so the loop
                // continues.
                try { handler(); } catch { /* ignore */ }
            }
        }

        UngrabAll();
        if (_dpy != IntPtr.Zero) { XCloseDisplay(_dpy); _dpy = IntPtr.Zero; }
        if (_ctrl[0] >= 0) close(_ctrl[0]);
        if (_ctrl[1] >= 0) close(_ctrl[1]);
        _ctrl[0] = _ctrl[1] = -1;
    }

    private void ApplyBindings()
    {
        IReadOnlyList<HotkeyBinding> reqs;
        // Takes a snapshot under the lock, so a concurrent SetBindings only affects the next
        // regrab.
        lock (_gate) reqs = _pending;

        UngrabAll();
        var newGrabs = new List<(int, uint, Action)>();
        var conflicts = new List<string>();
        foreach (var b in reqs)
        {
            // A binding is skipped when it is empty, has no keysym, or its keysym has no keycode
            // on the current keymap.
            if (b.Combo.IsEmpty) continue;
            ulong keysym = X11Keysyms.ToKeysym(b.Combo.Vk);
            if (keysym == 0) continue;
            byte kc = XKeysymToKeycode(_dpy, keysym);
            if (kc == 0) continue;
            uint mods = X11Keysyms.ToModMask(b.Combo.Mods);
            _grabFailed = false;
            foreach (var lock_ in LockVariants)
                XGrabKey(_dpy, kc, mods | lock_, _root, false, GrabModeAsync, GrabModeAsync);
            // XSync makes the server report any grab error now, before _grabFailed is read.
            XSync(_dpy, false);
            if (_grabFailed) conflicts.Add(b.Description ?? b.Combo.ToString());
            // The binding is stored even after a conflict, so UngrabAll later releases whichever
            // lock variants did succeed.
            newGrabs.Add(((int)kc, mods, b.Handler));
        }
        _grabbed = newGrabs;

        if (conflicts.Count > 0)
        {
            // OnConflict is called on the X thread with the descriptions of all conflicting
            // bindings at once.
            try { OnConflict?.Invoke(conflicts); } catch { /* ignore */ }
        }
    }

    private void UngrabAll()
    {
        if (_dpy == IntPtr.Zero) return;
        // Every lock variant grabbed for each key is released, then the list is emptied and XSync
        // makes sure the server has processed the ungrabs.
        foreach (var g in _grabbed)
            foreach (var lock_ in LockVariants)
                XUngrabKey(_dpy, g.keycode, g.modsNorm | lock_, _root);
        _grabbed = new List<(int, uint, Action)>();
        XSync(_dpy, false);
    }

    private delegate int XErrorHandler(IntPtr dpy, IntPtr err);

    [DllImport(X11, EntryPoint = "XOpenDisplay")] private static extern IntPtr XOpenDisplay(string? name);
    [DllImport(X11, EntryPoint = "XCloseDisplay")] private static extern int XCloseDisplay(IntPtr dpy);
    [DllImport(X11, EntryPoint = "XDefaultRootWindow")] private static extern ulong XDefaultRootWindow(IntPtr dpy);
    [DllImport(X11, EntryPoint = "XKeysymToKeycode")] private static extern byte XKeysymToKeycode(IntPtr dpy, ulong keysym);
    [DllImport(X11, EntryPoint = "XGrabKey")] private static extern int XGrabKey(IntPtr dpy, int keycode, uint modifiers, ulong grabWindow, bool ownerEvents, int pointerMode, int keyboardMode);
    [DllImport(X11, EntryPoint = "XUngrabKey")] private static extern int XUngrabKey(IntPtr dpy, int keycode, uint modifiers, ulong grabWindow);
    [DllImport(X11, EntryPoint = "XUngrabKeyboard")] private static extern int XUngrabKeyboard(IntPtr dpy, ulong time);
    [DllImport(X11, EntryPoint = "XNextEvent")] private static extern int XNextEvent(IntPtr dpy, byte[] ev);
    [DllImport(X11, EntryPoint = "XPending")] private static extern int XPending(IntPtr dpy);
    [DllImport(X11, EntryPoint = "XConnectionNumber")] private static extern int XConnectionNumber(IntPtr dpy);
    [DllImport(X11, EntryPoint = "XSync")] private static extern int XSync(IntPtr dpy, bool discard);
    [DllImport(X11, EntryPoint = "XkbSetDetectableAutoRepeat")] private static extern bool XkbSetDetectableAutoRepeat(IntPtr dpy, bool detectable, out bool supported);
    [DllImport(X11, EntryPoint = "XSetErrorHandler")] private static extern IntPtr XSetErrorHandler(XErrorHandler handler);

    [DllImport("libc", SetLastError = true)]
    private static extern int pipe([Out] int[] fds);

    [DllImport("libc", SetLastError = true)]
    private static extern int poll(byte[] fds, uint nfds, int timeout);

    [DllImport("libc", SetLastError = true)]
    private static extern long read(int fd, byte[] buf, ulong count);

    [DllImport("libc", SetLastError = true)]
    private static extern long write(int fd, byte[] buf, ulong count);

    [DllImport("libc")]
    private static extern int close(int fd);
}
