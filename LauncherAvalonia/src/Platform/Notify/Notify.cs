using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using LauncherAvalonia.Platform;

namespace LauncherAvalonia.Platform.Notify;

public static class NotificationCenter
{
    private static readonly FallbackNotifier Fallback = new();
    private static readonly SystemNotifier Native = new();

    /// <summary>
    /// Any sound plays before delivery is tried, so it is heard even when both notifiers fail. The
    /// fallback runs whenever the native path is skipped or reports not delivered.
    /// </summary>
    public static async Task<NotifyResult> NotifyAsync(NotificationRequest req, CancellationToken ct = default)
    {
        string? snd = req.Sound;
        if (req.Urgency == Urgency.Critical && string.IsNullOrEmpty(snd)) snd = null;
        // A sound of "none", in any letter case, turns the sound off. Null or empty gets the
        // default beep.
        if (!string.Equals(snd, "none", StringComparison.OrdinalIgnoreCase))
            SoundPlayer.Play(snd);

        bool wantsActions = req.Actions is { Count: > 0 };
        // The native path is used only when no actions are asked for. It sends just title and body
        // and never returns an ActionId.
        if (Native.Caps != NotifierCaps.None && !wantsActions)
        {
            var nat = await Native.NotifyAsync(req, ct).ConfigureAwait(false);
            if (nat.Delivered) return nat;
        }
        return await Fallback.NotifyAsync(req, ct).ConfigureAwait(false);
    }

    // Lihtne overload praegu ei vaja actionseid ega dismissit
    public static Task<NotifyResult> NotifyAsync(string title, string body,
        Urgency urgency = Urgency.Normal, string? sound = null)
        => NotifyAsync(new NotificationRequest(title, body, urgency, Sound: sound));

    /// <summary>
    /// Only the fallback notifier is asked to dismiss; native notifications are not passed the tag.
    /// </summary>
    public static void Dismiss(string? tag) => Fallback.DismissByTag(tag);
}

/// <summary>
/// Süsteemi märguanne natiivse OS kanali kaudu (macOS ja Linux).
/// </summary>
public sealed class SystemNotifier : INotifier
{
    public NotifierCaps Caps { get; } =
        OperatingSystem.IsMacOS() || OperatingSystem.IsLinux()
            ? NotifierCaps.Sound | NotifierCaps.Title
            : NotifierCaps.None;

    public Task<NotifyResult> NotifyAsync(NotificationRequest req, CancellationToken ct = default)
    {
        bool ok = false;
        try
        {
            if (OperatingSystem.IsMacOS())
                ok = Mac.MacNotify.Send(req.Title, req.Body);
            else if (OperatingSystem.IsLinux())
                ok = Linux.LinuxNotify.Send(req.Title, req.Body);
        }
        catch { ok = false; }
        // Any exception from the OS channel counts as not delivered, so the caller falls back.
        return Task.FromResult(ok ? NotifyResult.DeliveredNoAction : NotifyResult.NotDelivered);
    }
}

public static class SoundPlayer
{
    private const uint SND_ASYNC    = 0x0001; // asünkrooniline
    private const uint SND_FILENAME = 0x00020000; // Faili
    private const uint MB_OK        = 0x0000;

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(string? pszSound, nint hmod, uint fdwSound);

    [DllImport("user32.dll")]
    private static extern bool MessageBeep(uint uType);

    public static void Play(string? sound)
    {
        try
        {
            if (string.Equals(sound, "none", StringComparison.OrdinalIgnoreCase)) return;
            var file = ResolveFile(sound);

            if (OperatingSystem.IsWindows())        PlayWindows(file);
            else if (OperatingSystem.IsMacOS())     PlayMac(file);
            else                                    PlayLinux(file);
        }
        catch { }
    }

    /// <summary>
    /// A rooted path is used only if the file exists. Any other name is looked up as a .wav under
    /// Assets/sounds, e.g. "ding" gives &lt;base&gt;/Assets/sounds/ding.wav. Null means each
    /// platform plays its default beep.
    /// </summary>
    private static string? ResolveFile(string? sound)
    {
        if (string.IsNullOrWhiteSpace(sound)) return null;
        if (Path.IsPathRooted(sound) && File.Exists(sound)) return sound;
        var path = Path.Combine(AppContext.BaseDirectory,
                                "Assets", "sounds", sound + ".wav");
        return File.Exists(path) ? path : null;
    }

    private static void PlayWindows(string? file)
    {
        if (file is not null) PlaySound(file, nint.Zero, SND_ASYNC | SND_FILENAME);
        else                  MessageBeep(MB_OK);
    }

    private static void PlayMac(string? file)
    {
        if (file is not null) Spawn("afplay", file);
        else                  Spawn("osascript", "-e", "beep");
    }

    private static void PlayLinux(string? file)
    {
        // On Linux the tools are tried in order paplay, aplay, then canberra-gtk-play, then the
        // freedesktop message sound. Each step runs only if the earlier one could not be started.
        if (file is not null && (Spawn("paplay", file) || Spawn("aplay", "-q", file))) return;
        if (Spawn("canberra-gtk-play", "-i", "message")) return;
        Spawn("paplay", "/usr/share/sounds/freedesktop/stereo/message.oga");
    }

    private static bool Spawn(string exe, params string[] args)
    {
        try
        {
            var si = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            foreach (var a in args) si.ArgumentList.Add(a);
            // True only means the process started. Its exit code is not awaited, so playback
            // itself may still fail.
            return Process.Start(si) is not null;
        }
        catch { return false; }
    }
}
