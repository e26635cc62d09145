/*
 * Registers global shortcuts through the desktop portal over its own session-bus connection.
 * Install starts RunAsync once: it subscribes to the portal's Request.Response and
 * GlobalShortcuts.Activated signals, calls CreateSession, waits up to 8 s for a Response carrying
 * a session handle, then calls BindAsync. SetBindings stores the list until that handle exists and
 * rebinds on every call after it. BindAsync rebuilds the id-to-handler map under a lock, and the
 * Activated callback looks each incoming id up there to run its handler.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace LauncherAvalonia.Platform.Linux;

/// <summary>
/// Wayland 后端：直连 xdg-desktop-portal 的 GlobalShortcuts（可指定 preferred_trigger）。
///
/// 激活走信号：portal 通过 Response(handle, results{session_handle}) 返回会话路径，
/// 再经 Activated(session_handle, shortcut_id, …) 推送触发。作匹配键前先去掉
/// shortcut_id 的前导 ':'。
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class PortalGlobalHotkeys : IGlobalHotkeys
{
    private const string Dest = "org.freedesktop.portal.Desktop";
    private const string Obj = "/org/freedesktop/portal/desktop";
    private const string Iface = "org.freedesktop.portal.GlobalShortcuts";

    private DBusConnection? _conn;
    /// <summary>
    /// Completed by the first Response that carries a session handle; continuations run
    /// asynchronously so the awaiting RunAsync does not resume inside the D-Bus signal callback.
    /// </summary>
    private readonly TaskCompletionSource<bool> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile IReadOnlyList<HotkeyBinding> _bindings = Array.Empty<HotkeyBinding>();
    private volatile string? _session;
    private readonly Dictionary<string, Action> _idToHandler = new();
    /// <summary>
    /// Stays 0 until Install swaps it to 1 with Interlocked.Exchange, so a second Install returns
    /// at once.
    /// </summary>
    private int _started;
    private int _tokenSeq; // handle_token 须唯一，否则请求路径相同导致响应碰撞

    public bool IsAvailable => true;

    // Portal 后端不支持录制快捷键。
    public bool SupportsCapture => false;
    public Action<HotkeyCombo>? CaptureHandler { get; set; }

    public void SetBindings(IReadOnlyList<HotkeyBinding>? bindings)
    {
        // Null becomes an empty list, which BindAsync sends as an empty shortcut array. Before the
        // session exists nothing is sent; RunAsync binds the stored list once the handle arrives.
        _bindings = bindings ?? Array.Empty<HotkeyBinding>();
        if (_session != null)
            _ = BindAsync();
    }

    public void Install()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = RunAsync();
    }

    public void Uninstall()
    {
        try { _conn?.Dispose(); } catch { }
        _conn = null;
    }

    private async Task RunAsync()
    {
        try
        {
            // An own connection: Uninstall disposes it, and the shared Session one serves the tray probe.
            _conn = new DBusConnection(DBusAddress.Session!);
            await _conn.ConnectAsync();

            // 监听 Request.Response（不按路径过滤）与 GlobalShortcuts.Activated 信号。
            await _conn.AddMatchAsync(
                new MatchRule
                {
                    Type = MessageType.Signal,
                    Sender = Dest,
                    Interface = "org.freedesktop.portal.Request",
                    Member = "Response",
                },
                static (Message m, object? _) =>
                {
                    var r = m.GetBodyReader();
                    uint code = r.ReadUInt32();
                    // results: a{sv}，含 session_handle；其值可能是变体 o 或 s，两种都试
                    string? handle = null;
                    var dict = r.ReadDictionaryOfStringToVariantValue();
                    if (dict.TryGetValue("session_handle", out var v))
                    {
                        try
                        {
                            handle = v.Type == VariantValueType.ObjectPath
                                ? v.GetObjectPathAsString()
                                : v.GetString();
                        }
                        catch { /* 取不到则保持 null，外层视为创建失败 */ }
                    }
                    return (code, handle);
                },
                (Exception? ex, (uint code, string? handle) v, object? rs, object? hs) =>
                {
                    // Only a non-null handle updates _session; TrySetResult lets the first such
                    // Response complete _ready and ignores later ones.
                    if (ex != null) return;
                    if (v.handle != null)
                    {
                        _session = v.handle;
                        _ready.TrySetResult(true);
                    }
                },
                ObserverFlags.None, null, null, false);

            await _conn.AddMatchAsync(
                new MatchRule
                {
                    Type = MessageType.Signal,
                    Sender = Dest,
                    Interface = Iface,
                    Member = "Activated",
                },
                static (Message m, object? _) =>
                {
                    var r = m.GetBodyReader();
                    // Activated carries the session path first; it is read and discarded, so
                    // dispatch depends on the shortcut id alone.
                    r.ReadObjectPath();
                    return r.ReadString();
                },
                (Exception? ex, string id, object? rs, object? hs) =>
                {
                    if (ex != null) return;
                    Action? h;
                    // The handler is fetched under the same lock BindAsync takes when replacing
                    // the map, then run outside it; any exception it throws is swallowed.
                    lock (_idToHandler) _idToHandler.TryGetValue(id, out h);
                    if (h != null)
                    {
                        try { h(); } catch { }
                    }
                },
                ObserverFlags.None, null, null, false);

            // The reply is a Request path that goes unused; the session handle comes later through
            // the Response signal, which is why both matches are added before this call.
            await _conn.CallMethodAsync(BuildCreateSession(),
                (Message m, object? s) => m.GetBodyReader().ReadObjectPath());

            // If no handle arrives within 8 s, RunAsync ends without binding; SetBindings still
            // binds later if a late Response has set _session.
            var done = await Task.WhenAny(_ready.Task, Task.Delay(8000));
            if (done == _ready.Task && _session != null)
                await BindAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Produces "le1", "le2" and so on, so every request gets a fresh handle_token and therefore
    /// its own Request path.
    /// </summary>
    private string NextToken() => "le" + Interlocked.Increment(ref _tokenSeq);

    private MessageBuffer BuildCreateSession()
    {
        var w = _conn!.GetMessageWriter();
        w.WriteMethodCallHeader(Dest, Obj, Iface, "CreateSession", "a{sv}", MessageFlags.None);
        var sd = w.WriteDictionaryStart();
        w.WriteDictionaryEntryStart(); w.WriteString("handle_token"); w.WriteVariantString(NextToken());
        w.WriteDictionaryEntryStart(); w.WriteString("session_handle_token"); w.WriteVariantString("le_shortcuts");
        w.WriteDictionaryEnd(sd);
        return w.CreateMessage();
    }

    private async Task BindAsync()
    {
        // Session and bindings are copied to locals once, so a concurrent SetBindings or Response
        // cannot change them partway through.
        var session = _session;
        if (session == null || _conn is null) return;
        var list = _bindings;

        var idToHandler = new Dictionary<string, Action>();
        var shortcuts = new List<(string id, string desc, string? trigger)>();
        int seq = 0;
        foreach (var b in list)
        {
            // Bindings with an empty combo are left out of both the map and the request.
            if (b.Combo.IsEmpty) continue;
            // Ids without a name get sc0, sc1 and so on, the counter moving only for them; a
            // repeated id leaves the last binding's handler in the map.
            var id = NormId(b.Id) ?? $"sc{seq++}";
            idToHandler[id] = b.Handler;
            shortcuts.Add((id, b.Description ?? id, HotkeyParser.ToPortalTrigger(b.Combo)));
        }

        lock (_idToHandler)
        {
            // The map is swapped before BindShortcuts is sent, so Activated lookups use the new
            // ids even if the call then fails.
            _idToHandler.Clear();
            foreach (var kv in idToHandler) _idToHandler[kv.Key] = kv.Value;
        }

        var msg = BuildBindShortcuts(session, shortcuts);
        try
        {
            await _conn.CallMethodAsync(msg,
                (Message m, object? s) => m.GetBodyReader().ReadObjectPath());
        }
        catch
        {
        }
    }

    private MessageBuffer BuildBindShortcuts(string session, List<(string id, string desc, string? trigger)> shortcuts)
    {
        var w = _conn!.GetMessageWriter();
        // Signature: session path, array of (id, options dict) structs, parent window string,
        // options dict.
        w.WriteMethodCallHeader(Dest, Obj, Iface, "BindShortcuts", "oa(sa{sv})sa{sv}", MessageFlags.None);
        w.WriteObjectPath(session);
        var arr = w.WriteArrayStart(DBusType.Struct);
        foreach (var item in shortcuts)
        {
            w.WriteStructureStart();
            w.WriteString(item.id);
            var inner = w.WriteDictionaryStart();
            w.WriteDictionaryEntryStart(); w.WriteString("description"); w.WriteVariantString(item.desc);
            // preferred_trigger is added only when the combo converts to a portal trigger string.
            if (item.trigger != null)
            {
                w.WriteDictionaryEntryStart(); w.WriteString("preferred_trigger"); w.WriteVariantString(item.trigger);
            }
            w.WriteDictionaryEnd(inner);
        }
        w.WriteArrayEnd(arr);
        w.WriteString(""); // parent_window：传空串

        var opts = w.WriteDictionaryStart();
        w.WriteDictionaryEntryStart(); w.WriteString("handle_token"); w.WriteVariantString(NextToken());
        w.WriteDictionaryEnd(opts);
        return w.CreateMessage();
    }

    /// <summary>
    /// A null or empty id gives null, which makes BindAsync generate one; ":open" becomes "open".
    /// </summary>
    private static string? NormId(string? id) =>
        string.IsNullOrEmpty(id) ? null : id.TrimStart(':');
}
