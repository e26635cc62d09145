/*
 * Runs an XDND drag source on its own thread with its own X display connection. The UI thread
 * passes pointer positions, drop and cancel requests through volatile fields, then wakes the
 * thread through a pipe. The thread owns an unmapped 1x1 window that holds XdndSelection. It finds
 * the XdndAware window under the pointer, sends it Enter, Position, Leave and Drop client
 * messages, and tracks acceptance from XdndStatus. It answers SelectionRequest with the paths as
 * text/uri-list or gnome-copied-files. Start must run first, and Finish requests the drop. The
 * loop ends on cancel, a refused drop, XdndFinished, losing the selection before a drop, or four
 * seconds after a drop, and then releases the window, display, error handler and pipe.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace LauncherAvalonia.Platform.Linux;

/// <summary>
/// Native X11 XDND source (selection owner) mengikuti thread gerak kursor OS, sehingga drag
/// terus lanjut meskipun kursor keluar jendela kita.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class X11DragSource
{
    private const string X11 = "libX11.so.6";
    /// <summary>
    /// Xlib event type numbers, compared with the first int of each event that XNextEvent writes
    /// into the buffer.
    /// </summary>
    private const int ClientMessage = 33;
    private const int SelectionRequest = 30;
    private const int SelectionClear = 29;
    private const int PropModeReplace = 0;
    private const short POLLIN = 1;

    /// <summary>
    /// Only non-empty paths are kept, in caller order; every served format lists them in this
    /// order.
    /// </summary>
    private readonly string[] _paths;
    /// <summary>
    /// Only chooses the first line ("cut" or "copy") of the gnome-copied-files text; the XDND
    /// action sent is always copy.
    /// </summary>
    private readonly bool _cut;

    /// <summary>
    /// The display and every atom below belong to the connection opened in LoopCore and are used
    /// only on the drag thread.
    /// </summary>
    private IntPtr _dpy;
    private ulong _root, _srcWin;
    private ulong _aAware, _aSelection;
    private ulong _aEnter, _aPosition, _aStatus, _aLeave, _aDrop, _aFinished;
    private ulong _aActionCopy, _aActionMove;
    private ulong _aTypeList, _aTargets, _aUriList, _aGnome;
    private Thread? _thread;
    /// <summary>
    /// Held in a field so the delegate stays reachable for as long as Xlib keeps its function
    /// pointer installed.
    /// </summary>
    private readonly XErrorHandler _errHandler;
    /// <summary>
    /// Restored in Loop's finally block, but only if _errHandlerSet shows the handler was replaced.
    /// </summary>
    private IntPtr _prevErrHandler;
    private bool _errHandlerSet;

    private int _xfd = -1;                 // fd koneksi X (untuk poll)
    private readonly int[] _ctrl = { -1, -1 }; // pipe: [0]=read,[1]=write, untuk membangunkan poll

    /// <summary>
    /// Written by the caller's thread and read by the drag thread. _posDirty collapses several
    /// UpdatePosition calls between wakes into one HandleMove with the latest coordinates.
    /// </summary>
    private volatile bool _posDirty, _dropReq, _cancelReq;
    private volatile int _curX, _curY;
    /// <summary>
    /// Becomes true the first time any XdndAware window is found under the pointer, and stays true
    /// after that.
    /// </summary>
    public volatile bool SawTarget;
    /// <summary>Set once the drop went out to a target that accepted it.</summary>
    public volatile bool Delivered;
    /// <summary>
    /// Holds the window that was sent XdndDrop; it is left null when the drop was refused or never
    /// requested.
    /// </summary>
    public ulong? DropTarget { get; private set; }
    /// <summary>
    /// Set when a drop is sent, and set again in Loop's finally block, so Finish stops waiting as
    /// soon as either happens.
    /// </summary>
    private readonly ManualResetEventSlim _dropSettled = new();

    /// <summary>
    /// The fields from here down are touched only by the drag thread. _target is 0 when no aware
    /// window is under the pointer. _accepted is reset whenever the target changes.
    /// </summary>
    private ulong _target;
    private int _targetVer;
    private bool _accepted;
    private bool _awaitingFinish;
    /// <summary>
    /// Environment.TickCount64 value after which the loop stops waiting for XdndFinished.
    /// </summary>
    private long _dropDeadline;

    public X11DragSource(IEnumerable<string> paths, bool cut)
    {
        _paths = paths.Where(p => !string.IsNullOrEmpty(p)).ToArray();
        _cut = cut;
        // Abaikan error X; jangan biarkan default handler membunuh seluruh proses.
        _errHandler = (_, _) => 0;
    }

    public bool HasPaths => _paths.Length > 0;

    public bool Start(int rootX, int rootY)
    {
    // With no paths there is nothing to offer, so no thread is started and the call returns false.
    if (_paths.Length == 0) return false;
    // The starting position is marked dirty so that the first loop pass sends Enter and Position
    // at once.
    _curX = rootX; _curY = rootY; _posDirty = true;
    // If pipe fails, both ends stay -1: Wake does nothing and the loop polls only the X
    // connection.
    if (pipe(_ctrl) != 0) { _ctrl[0] = _ctrl[1] = -1; }
        // A background thread, so an unfinished drag does not keep the process alive.
        _thread = new Thread(Loop) { IsBackground = true, Name = "X11DragSource" };
        _thread.Start();
        return true;
    }

    /// <summary>
    /// Each request sets its flag before Wake, so the woken loop always sees the flag.
    /// </summary>
    public void UpdatePosition(int rootX, int rootY) { _curX = rootX; _curY = rootY; _posDirty = true; Wake(); }
    public void Drop() { _dropReq = true; Wake(); }
    public void Cancel() { _cancelReq = true; Wake(); }

    /// <summary>False once the drag thread has ended, so the caller stops following the pointer.</summary>
    public bool Move(Avalonia.PixelPoint p) { UpdatePosition(p.X, p.Y); return _thread is { IsAlive: true }; }

    /// <summary>
    /// Drops and waits only until the drop is sent or refused, not for XdndFinished: the target
    /// may be this app's own window, whose UI thread is the caller.
    /// </summary>
    public bool Finish() { Drop(); _dropSettled.Wait(1000); return Delivered; }

    private void Wake()
    {
        // Only the wake-up matters, not the byte's value; the loop drains up to 64 bytes per pass.
        if (_ctrl[1] >= 0) { try { write(_ctrl[1], new byte[] { 1 }, 1); } catch { } }
    }

    private void Loop()
    {
        // Any exception is logged, and cleanup in finally still runs.
        try { LoopCore(); }
        catch (Exception ex) { Program.LogCrash("X11DragSource", ex); }
        finally
        {
            // Ensures a waiting Finish returns when the thread ends for any reason, including an
            // early return from LoopCore.
            _dropSettled.Set();
            if (_dpy != IntPtr.Zero)
            {
                try { if (_srcWin != 0) XDestroyWindow(_dpy, _srcWin); } catch { }
                try { XCloseDisplay(_dpy); } catch { }
                _dpy = IntPtr.Zero;
            }
            if (_errHandlerSet) { XSetErrorHandlerPtr(_prevErrHandler); _errHandlerSet = false; }
            if (_ctrl[0] >= 0) close(_ctrl[0]);
            if (_ctrl[1] >= 0) close(_ctrl[1]);
            _ctrl[0] = _ctrl[1] = -1;
        }
    }

    private void LoopCore()
    {
        // A separate connection, so that all drag traffic stays on this thread.
        _dpy = XOpenDisplay(null);
        if (_dpy == IntPtr.Zero) return;
        _prevErrHandler = XSetErrorHandler(_errHandler);
        _errHandlerSet = true;
        _root = XDefaultRootWindow(_dpy);
        _xfd = XConnectionNumber(_dpy);

        _aAware = XInternAtom(_dpy, "XdndAware", false);
        _aSelection = XInternAtom(_dpy, "XdndSelection", false);
        _aEnter = XInternAtom(_dpy, "XdndEnter", false);
        _aPosition = XInternAtom(_dpy, "XdndPosition", false);
        _aStatus = XInternAtom(_dpy, "XdndStatus", false);
        _aLeave = XInternAtom(_dpy, "XdndLeave", false);
        _aDrop = XInternAtom(_dpy, "XdndDrop", false);
        _aFinished = XInternAtom(_dpy, "XdndFinished", false);
        _aActionCopy = XInternAtom(_dpy, "XdndActionCopy", false);
        _aActionMove = XInternAtom(_dpy, "XdndActionMove", false);
        _aTypeList = XInternAtom(_dpy, "XdndTypeList", false);
        _aTargets = XInternAtom(_dpy, "TARGETS", false);
        _aUriList = XInternAtom(_dpy, "text/uri-list", false);
        _aGnome = XInternAtom(_dpy, "x-special/gnome-copied-files", false);

        // The window is never mapped. It only carries XdndAware, owns the selection, and its id
        // goes in l[0] of every XDND message.
        _srcWin = XCreateSimpleWindow(_dpy, _root, 0, 0, 1, 1, 0, 0, 0);
        // nilai XdndAware = versi (5) sebagai long
        var aware = new byte[8];
        BitConverter.GetBytes((long)5).CopyTo(aware, 0);
        // Xlib takes format-32 property data as C longs, so the single value occupies 8 bytes.
        XChangeProperty(_dpy, _srcWin, _aAware, 4 /*XA_ATOM*/, 32, PropModeReplace, aware, 1);

        // Time 0 is CurrentTime. If another client ends up owning the selection, the drag ends
        // without contacting any target.
        XSetSelectionOwner(_dpy, _aSelection, _srcWin, 0);
        if (XGetSelectionOwner(_dpy, _aSelection) != _srcWin) return;
        XFlush(_dpy);

        // 256 bytes is more than Xlib's XEvent union, so XNextEvent cannot write past the buffer.
        var evbuf = new byte[256];
        var scrap = new byte[64];
        // Buffer poll: [pfdX, pfdCtrl] x {int fd, short events, short revents} = 2*8 = 16 byte
        var pfd = new byte[16];
        bool done = false;
        while (!done)
        {
            // The array is rebuilt on every pass because poll overwrites the revents fields.
            Array.Clear(pfd, 0, pfd.Length);
            BitConverter.GetBytes(_xfd).CopyTo(pfd, 0);
            BitConverter.GetBytes(POLLIN).CopyTo(pfd, 4);
            BitConverter.GetBytes(_ctrl[0]).CopyTo(pfd, 8);
            BitConverter.GetBytes(POLLIN).CopyTo(pfd, 12);
            // Without a pipe, only the first entry is passed to poll.
            uint nfds = _ctrl[0] >= 0 ? 2u : 1u;
            // Poll hanya bila antrean Xlib kosong; event yang sudah di-buffer Xlib tidak terlihat oleh poll.
            int pendingNow = XPending(_dpy);
            // A timeout of 0 means events are already queued, 200 ms lets the drop deadline be
            // checked while waiting for XdndFinished, and -1 blocks until the X fd or the pipe is
            // readable.
            int timeout = pendingNow > 0 ? 0 : (_awaitingFinish ? 200 : -1);
            if (pendingNow == 0) poll(pfd, nfds, timeout);
            // Reads revents of the pipe entry; when poll was skipped, the cleared buffer leaves
            // this at 0.
            short rControl = BitConverter.ToInt16(pfd, 14);

            if (_ctrl[0] >= 0 && (rControl & POLLIN) != 0)
            {
                try { read(_ctrl[0], scrap, (ulong)scrap.Length); } catch { }
            }

            // After a drop has been sent, cancelling just ends the loop without a Leave, since the
            // target already has the drop.
            if (_cancelReq)
            {
                if (_target != 0 && !_awaitingFinish) SendLeave(_target);
                done = true;
            }

            // Pointer moves are ignored once the drop has been sent.
            if (!done && !_awaitingFinish && _posDirty)
            {
                _posDirty = false;
                HandleMove(_curX, _curY);
            }

            if (!done && !_awaitingFinish && _dropReq)
            {
                _dropReq = false;
                // The drop counts as delivered as soon as XdndDrop is sent; Finish is released
                // here, and the loop then waits up to 4000 ms for XdndFinished. For example, a
                // drop at tick 10000 gives a deadline of 14000.
                if (_target != 0 && _accepted) { SendDrop(_target); DropTarget = _target; Delivered = true; _dropSettled.Set(); _awaitingFinish = true; _dropDeadline = Environment.TickCount64 + 4000; }
                else
                {
                    // The drop was refused or no target was present: the target gets a Leave,
                    // Delivered stays false, and finally releases Finish.
                    if (_target != 0) SendLeave(_target);
                    done = true;
                }
            }

            // Drains everything Xlib has queued, since poll cannot see events already read into
            // Xlib's buffer.
            while (XPending(_dpy) > 0)
            {
                XNextEvent(_dpy, evbuf);
                int type = BitConverter.ToInt32(evbuf, 0);
                if (type == ClientMessage)
                {
                    // Same layout as SendClient builds: message_type at 40, data.l[0] (the sender
                    // window) at 56, and data.l[1] (flags, bit 0 = accept) at 64.
                    ulong msgType = BitConverter.ToUInt64(evbuf, 40);
                    if (msgType == _aStatus)
                    {
                        ulong fromWin = BitConverter.ToUInt64(evbuf, 56);
                        long flags = BitConverter.ToInt64(evbuf, 64);
                        // A status from a window other than the current target is ignored.
                        if (fromWin == _target) _accepted = (flags & 1) != 0;
                    }
                    else if (msgType == _aFinished)
                    {
                        done = true;
                    }
                }
                else if (type == SelectionRequest)
                {
                    ServeSelection(evbuf);
                }
                else if (type == SelectionClear)
                {
                    // Another client taking XdndSelection before the drop ends the drag; after the
                    // drop, the loop keeps waiting for XdndFinished or the deadline.
                    if (!_awaitingFinish) done = true;
                }
            }
            if (_awaitingFinish && Environment.TickCount64 > _dropDeadline) done = true;
        }
    }

    private void HandleMove(int rx, int ry)
    {
        // Each move re-runs the window search, so a target under the pointer is found even when
        // this app's windows do not report the motion.
        var (win, ver) = FindTarget(rx, ry);
        // When the window under the pointer changes, the old target gets Leave and acceptance is
        // reset before the new one gets Enter.
        if (win != _target)
        {
            if (_target != 0) SendLeave(_target);
            _target = win; _targetVer = ver; _accepted = false;
            if (_target != 0) SendEnter(_target, ver);
        }
        // Position is sent on every move, not only on entry, so the target keeps replying with
        // XdndStatus.
        if (_target != 0)
        {
            SawTarget = true;
            SendPosition(_target, rx, ry);
        }
    }

    /// <summary>Telusuri child terdalam di bawah kursor, lalu naik mencari jendela ber-XdndAware.</summary>
    private (ulong win, int version) FindTarget(int rx, int ry)
    {
        // The first loop walks down through XQueryPointer children to the deepest window under the
        // pointer, capped at 64 levels.
        ulong cur = _root;
        for (int i = 0; i < 64; i++)
        {
            if (!XQueryPointer(_dpy, cur, out _, out ulong child, out _, out _, out _, out _, out _)) break;
            if (child == 0) break;
            cur = child;
        }
        ulong w = cur;
        // The second loop climbs parents until a window reports an XdndAware version. The root
        // window itself is never checked, and (0, 0) means no target was found.
        for (int i = 0; i < 64 && w != 0 && w != _root; i++)
        {
            int v = GetXdndAware(w);
            if (v > 0) return (w, v);
            if (XQueryTree(_dpy, w, out _, out ulong parent, out IntPtr children, out _) != 0)
            {
                if (children != IntPtr.Zero) XFree(children);
            }
            w = parent;
        }
        return (0, 0);
    }

    private int GetXdndAware(ulong w)
    {
        // Reads one item of XdndAware as type ATOM; a failed request, a missing property or zero
        // items all give 0, which means not aware.
        int rc = XGetWindowProperty(_dpy, w, _aAware, 0, 1, false, 4 /*XA_ATOM*/,
            out ulong actualType, out int format, out ulong nitems, out _, out IntPtr data);
        if (rc != 0) return 0;
        int v = 0;
        if (data != IntPtr.Zero)
        {
            // The version is held in a C long, and ReadInt32 takes its low 32 bits.
            if (actualType != 0 && nitems > 0) v = Marshal.ReadInt32(data);
            XFree(data);
        }
        return v;
    }

    private void SendEnter(ulong target, int ver)
    {
        // The protocol version goes in the top byte of l[1], capped at 5; for example, version 3
        // gives 3 << 24 = 0x03000000. Bit 0 stays clear because only two types are offered, in
        // l[2] and l[3].
        long l1 = (long)Math.Min(ver, 5) << 24;
        ulong typeA = _aUriList, typeB = _aGnome;
        SendClient(target, _aEnter, (long)_srcWin, l1, (long)typeA, (long)typeB, 0);
    }

    private void SendPosition(ulong target, int rx, int ry)
    {
        // Root coordinates are packed as x in the high 16 bits and y in the low 16 bits; for
        // example, (100, 50) gives 0x00640032. l[3] is timestamp 0 and l[4] requests the copy
        // action.
        long packed = ((long)(rx & 0xFFFF) << 16) | (ry & 0xFFFF);
        SendClient(target, _aPosition, (long)_srcWin, 0, packed, 0, (long)_aActionCopy);
    }

    private void SendLeave(ulong target) => SendClient(target, _aLeave, (long)_srcWin, 0, 0, 0, 0);

    private void SendDrop(ulong target) => SendClient(target, _aDrop, (long)_srcWin, 0, 0, 0, 0);

    /// <summary>Offset field XClientMessage untuk format=32: window@32, message_type@40, format@48, data.l[0]@56, l[1]@64, l[2]@72, l[3]@80, l[4]@88.</summary>
    private void SendClient(ulong target, ulong msgType, long l0, long l1, long l2, long l3, long l4)
    {
        // These offsets assume a 64-bit XClientMessageEvent: type, serial, send_event, display,
        // and then window at 32.
        const int CM_WINDOW = 32;
        const int CM_MSGTYPE = 40;
        const int CM_FORMAT = 48;
        const int CM_L0 = 56;
        var ev = new byte[256];
        BitConverter.GetBytes(ClientMessage).CopyTo(ev, 0);     // type
        // send_event = 1 marks the event as synthetic, as XSendEvent would.
        BitConverter.GetBytes((long)1).CopyTo(ev, 16);                     // send_event
        BitConverter.GetBytes(target).CopyTo(ev, CM_WINDOW);    // window (destinasi)
        BitConverter.GetBytes(msgType).CopyTo(ev, CM_MSGTYPE);  // message_type
        BitConverter.GetBytes(32).CopyTo(ev, CM_FORMAT);        // format
        BitConverter.GetBytes(l0).CopyTo(ev, CM_L0);       // l[0]
        BitConverter.GetBytes(l1).CopyTo(ev, 64);                     // l[1]
        BitConverter.GetBytes(l2).CopyTo(ev, 72);                      // l[2]
        BitConverter.GetBytes(l3).CopyTo(ev, 80);                      // l[3]
        BitConverter.GetBytes(l4).CopyTo(ev, 88);                      // l[4]
        // With an empty event mask and no propagation, the event goes to the client that created
        // the target window.
        XSendEvent(_dpy, target, false, 0, ev);
        // Flushed at once, because the loop may block in poll next and the request would otherwise
        // sit in Xlib's output buffer.
        XFlush(_dpy);
    }

    /// <summary>Layani SelectionRequest: sajikan isi drag lewat ChangeProperty + kirim SelectionNotify ke requestor.</summary>
    private void ServeSelection(byte[] sr)
    {
        const int SR_REQUESTOR = 40, SR_SELECTION = 48, SR_TARGET = 56,
            SR_PROPERTY = 64, SR_TIME = 72;
        ulong requestor = BitConverter.ToUInt64(sr, SR_REQUESTOR);
        ulong selection = BitConverter.ToUInt64(sr, SR_SELECTION);
        ulong target = BitConverter.ToUInt64(sr, SR_TARGET);
        ulong property = BitConverter.ToUInt64(sr, SR_PROPERTY);
    ulong time = BitConverter.ToUInt64(sr, SR_TIME);
        // For a requestor that gives no property, the reply is written into a property named after
        // the target.
        if (property == 0) property = target;

        ulong served = property;
        // TARGETS lists the two offered types as format-32 atoms, 8 bytes each on the Xlib side.
        if (target == _aTargets)
        {
            var buf = new byte[2 * 8];
            BitConverter.GetBytes((long)_aUriList).CopyTo(buf, 0);
            BitConverter.GetBytes((long)_aGnome).CopyTo(buf, 8);
            XChangeProperty(_dpy, requestor, property, 4 /*XA_ATOM*/, 32, PropModeReplace, buf, 2);
        }
        else if (target == _aUriList)
        {
            var data = Encoding.UTF8.GetBytes(BuildUriList());
            // Format 8 means the element count is the UTF-8 byte length.
            XChangeProperty(_dpy, requestor, property, target, 8, PropModeReplace, data, data.Length);
        }
        else if (target == _aGnome)
        {
            var data = Encoding.UTF8.GetBytes(BuildGnome());
            XChangeProperty(_dpy, requestor, property, target, 8, PropModeReplace, data, data.Length);
        }
        else
        {
            // For any other target nothing is written, and the reply with property 0 tells the
            // requestor the conversion was refused.
            served = 0;
        }

        var resp = new byte[256];
        BitConverter.GetBytes(31).CopyTo(resp, 0);          // SelectionNotify
        BitConverter.GetBytes((long)1).CopyTo(resp, 16);               // send_event
        BitConverter.GetBytes(requestor).CopyTo(resp, 32);  // requestor
        BitConverter.GetBytes(selection).CopyTo(resp, 40);  // selection
        BitConverter.GetBytes(target).CopyTo(resp, 48);     // target
        BitConverter.GetBytes(served).CopyTo(resp, 56);     // property
        BitConverter.GetBytes(time).CopyTo(resp, 64);       // time
        XSendEvent(_dpy, requestor, false, 0, resp);
        XFlush(_dpy);
    }

    internal string BuildUriList()
    {
        var sb = new StringBuilder();
        foreach (var p in _paths) { sb.Append(PathToUri(p)); sb.Append("\r\n"); }
        return sb.ToString();
    }

    internal string BuildGnome()
    {
        var sb = new StringBuilder();
        sb.Append(_cut ? "cut" : "copy");
        foreach (var p in _paths) { sb.Append('\n'); sb.Append(PathToUri(p)); }
        return sb.ToString();
    }

    private static string PathToUri(string path)
    {
        try { return new Uri(path).AbsoluteUri; }
        catch { return "file://" + path; }
    }

    private delegate int XErrorHandler(IntPtr dpy, IntPtr err);

    [DllImport(X11, EntryPoint = "XOpenDisplay")] private static extern IntPtr XOpenDisplay(string? name);
    [DllImport(X11, EntryPoint = "XCloseDisplay")] private static extern int XCloseDisplay(IntPtr dpy);
    [DllImport(X11, EntryPoint = "XDefaultRootWindow")] private static extern ulong XDefaultRootWindow(IntPtr dpy);
    [DllImport(X11, EntryPoint = "XInternAtom")] private static extern ulong XInternAtom(IntPtr dpy, string name, bool onlyIfExists);
    [DllImport(X11, EntryPoint = "XCreateSimpleWindow")] private static extern ulong XCreateSimpleWindow(IntPtr dpy, ulong parent, int x, int y, uint w, uint h, uint bw, ulong border, ulong bg);
    [DllImport(X11, EntryPoint = "XDestroyWindow")] private static extern int XDestroyWindow(IntPtr dpy, ulong w);
    [DllImport(X11, EntryPoint = "XSetSelectionOwner")] private static extern int XSetSelectionOwner(IntPtr dpy, ulong sel, ulong owner, ulong time);
    [DllImport(X11, EntryPoint = "XGetSelectionOwner")] private static extern ulong XGetSelectionOwner(IntPtr dpy, ulong sel);
    [DllImport(X11, EntryPoint = "XSendEvent")] private static extern int XSendEvent(IntPtr dpy, ulong w, bool propagate, long mask, byte[] ev);
    [DllImport(X11, EntryPoint = "XChangeProperty")] private static extern int XChangeProperty(IntPtr dpy, ulong w, ulong prop, ulong type, int format, int mode, byte[] data, int nelements);
    [DllImport(X11, EntryPoint = "XQueryPointer")] private static extern bool XQueryPointer(IntPtr dpy, ulong w, out ulong root, out ulong child, out int rootX, out int rootY, out int winX, out int winY, out uint mask);
    [DllImport(X11, EntryPoint = "XQueryTree")] private static extern int XQueryTree(IntPtr dpy, ulong w, out ulong root, out ulong parent, out IntPtr children, out uint nchildren);
    [DllImport(X11, EntryPoint = "XGetWindowProperty")] private static extern int XGetWindowProperty(IntPtr dpy, ulong w, ulong prop, long offset, long length, bool delete, ulong reqType, out ulong actualType, out int actualFormat, out ulong nitems, out ulong bytesAfter, out IntPtr propRet);
    [DllImport(X11, EntryPoint = "XFree")] private static extern int XFree(IntPtr p);
    [DllImport(X11, EntryPoint = "XFlush")] private static extern int XFlush(IntPtr dpy);
    [DllImport(X11, EntryPoint = "XSync")] private static extern int XSync(IntPtr dpy, bool discard);
    [DllImport(X11, EntryPoint = "XPending")] private static extern int XPending(IntPtr dpy);
    [DllImport(X11, EntryPoint = "XNextEvent")] private static extern int XNextEvent(IntPtr dpy, byte[] ev);
    [DllImport(X11, EntryPoint = "XConnectionNumber")] private static extern int XConnectionNumber(IntPtr dpy);
    [DllImport(X11, EntryPoint = "XSetErrorHandler")] private static extern IntPtr XSetErrorHandler(XErrorHandler handler);
    /// <summary>
    /// The same entry point declared with a pointer argument, so the handler pointer saved earlier
    /// can be put back unchanged.
    /// </summary>
    [DllImport(X11, EntryPoint = "XSetErrorHandler")] private static extern IntPtr XSetErrorHandlerPtr(IntPtr handler);

    [DllImport("libc", SetLastError = true)] private static extern int pipe([Out] int[] fds);
    [DllImport("libc", SetLastError = true)] private static extern int poll(byte[] fds, uint nfds, int timeout);
    [DllImport("libc", SetLastError = true)] private static extern long read(int fd, byte[] buf, ulong count);
    [DllImport("libc", SetLastError = true)] private static extern long write(int fd, byte[] buf, ulong count);
    [DllImport("libc")] private static extern int close(int fd);
}
