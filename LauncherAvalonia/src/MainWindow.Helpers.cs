/*
 * Helpers for the main window: registering hotkeys into a shared list, counting hits per category,
 * closing a busy scope once, building dialog buttons and collecting existing folders as places.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LauncherAvalonia.Controls;
using LauncherAvalonia.Platform;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LauncherAvalonia
{
    public partial class MainWindow : Window, Vfs.INativeFileOps
    {
        private static void AddHotkey(string s, string id, string desc, ref HotkeyRegistration registration)
        {
            // Disabled registrations and text the parser yields as empty add nothing, so unusable
            // hotkey strings are silently skipped.
            if (!registration.h.Enabled) return;
            var c = HotkeyParser.Parse(s);
            if (c.IsEmpty) return;
            // Posting defers HotkeyDispatch onto the UI thread, whatever thread fires the binding.
            registration.list.Add(new HotkeyBinding(c, () => Dispatcher.UIThread.Post(() => HotkeyDispatch(id)), id, desc));
        }

        private int CountHits(SCat c)
        {
            // All counts every hit without filtering by category.
            if (c == SCat.All) return _hits.Count;
            return _hits.Count(h => h.Cat == c);
        }

        private static void CloseBusy(ref BusyScope scope)
        {
            // The flag makes repeat calls harmless, so Complete runs once per open scope.
            if (!scope.busyOpen) return;
            scope.busyOpen = false;
            scope.busy.Complete();
        }

        internal static Button MakeDialogButton(string t, bool primary)
        {
            var b = new Button { Content = t, Height = 32, MinWidth = 84 };
            b.Classes.Add(primary ? "new" : "outline");
            b.HorizontalContentAlignment = HorizontalAlignment.Center;
            return b;
        }

        private static void AddPlace(string label, string emoji, string? p, ref PlaceList places)
        {
            // Null, empty or missing directories are skipped.
            if (string.IsNullOrEmpty(p) || !Directory.Exists(p)) return;
            places.res.Add((label, emoji, p));
        }
    }
}
