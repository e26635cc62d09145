using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Skia;
using Avalonia.VisualTree;
using Avalonia.Win32.Input;
using LauncherAvalonia.Controls;
using LauncherAvalonia.Vfs;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace LauncherAvalonia;

public partial class MainWindow : Window, INativeFileOps
{
    // Render one search hit as a single-line row (glyph + title · path).
    private Border SearchItem(Hit h)
    {
        var ico = new TextBlock { FontFamily = _ico, FontSize = 17, Foreground = _accent, Text = h.Glyph, VerticalAlignment = VerticalAlignment.Center, Width = 24 };
        var title = new TextBlock { Text = h.Title, FontSize = 14, Foreground = _text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        var body = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(ico);
        body.Children.Add(title);
        // Web and tab rows show no path.
        var subText = !string.IsNullOrEmpty(h.Sub) ? h.Sub
            : (h.Cat != SCat.Web && h.Cat != SCat.Tabs && !string.IsNullOrEmpty(h.Path) ? h.Path : "");
        if (!string.IsNullOrEmpty(subText)) body.Children.Add(new TextBlock { Text = MidTrunc(subText, 64), FontSize = 11.5, Foreground = _text3, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, MaxWidth = 460 });
        var row = new Border { Height = 38, Padding = new Thickness(10, 0), CornerRadius = new CornerRadius(6), Child = body };
        row.Classes.Add("row");
        row.PointerPressed += (_, e) => { if (e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) h.Act(); };
        // Right-click context menu on the search hit (real files/folders and open tabs; web rows excluded).
        row.AddHandler(Avalonia.Input.InputElement.ContextRequestedEvent, (object? a, ContextRequestedEventArgs ev) =>
        {
            Avalonia.Controls.MenuFlyout? flyout = null;
            // Open-tab hit: open it in a new tab or a new window.
            if (h.Cat == SCat.Tabs && h.Path.StartsWith("tab:", StringComparison.Ordinal)
                && int.TryParse(h.Path.AsSpan(4), out var tabIdx) && tabIdx >= 0 && tabIdx < _tabs.Count)
            {
                // For the active tab, the live _current is used rather than the tab's stored Cur.
                var tabPath = tabIdx == _active ? _current : _tabs[tabIdx].Cur;
                flyout = new AccessKeyMenuFlyout
                {
                    Items =
                    {
                        Mi("打开(_O)",     () => { HideSearch(); NewTab(tabPath); Activate(); }, 0xE710),
                        Mi("在新窗口打开(_W)", () => { HideSearch(); OpenNewWindow(tabPath); }, 0xE78B),
                    }
                };
            }
            else if (h.Cat != SCat.Web && !string.IsNullOrEmpty(h.Path) && !h.Path.StartsWith("tab:", StringComparison.Ordinal))
                flyout = BuildItemMenu(h.Path, h.IsDir);
            if (flyout is null) return;
            ev.Handled = true;
            flyout.OverlayDismissEventPassThrough = true;   // a right-click elsewhere dismisses THIS menu and still opens the other row's menu
            _searchMenuOpen = true;
            // Reassert focus on the search box once the menu closes so keyboard navigation keeps working.
            flyout.Closed += (_, _) => { _searchMenuOpen = false; if (SearchOpen) this.FindControl<TextBox>("SearchInput")?.Focus(NavigationMethod.Unspecified); };
            flyout.ShowAt(row, true);
        }, RoutingStrategies.Bubble);
        // The row's index equals its position in _searchRows at the time it is added, so hover
        // highlighting and keyboard selection share one index space.
        int myIdx = _searchRows.Count;
        row.PointerEntered += (_, _) => { if (_searchSel != myIdx) { _searchSel = myIdx; ApplySearchHighlight(); } };
        _searchRows.Add((row, h));
        return row;
    }
    // Move the .sel marker + keep the keyboard-selected row visible.
    private void ApplySearchHighlight()
    {
        for (var i = 0; i < _searchRows.Count; i++) _searchRows[i].row.Classes.Set("sel", i == _searchSel);
        // Only an in-range selection is scrolled into view. A value of -1 just clears every
        // highlight.
        if (_searchSel >= 0 && _searchSel < _searchRows.Count) _searchRows[_searchSel].row.BringIntoView();
    }
    // Mid-ellipsis (C:\Users\…\Doc.txt) so both the path root and the file name stay readable.
    private static string MidTrunc(string s, int max)
    {
        // For example, max 64 on a 100-char path keeps 63 chars: the first 32 and the last 31,
        // with "…" between them, for 64 in total.
        if (string.IsNullOrEmpty(s) || s.Length <= max) return s;
        var keep = max - 1;
        var head = (keep + 1) / 2;
        var tail = keep - head;
        return s.Substring(0, head) + "…" + s.Substring(s.Length - tail);
    }
    /// <summary>
    /// Arms the slow-click rename. Any earlier pending timer is cancelled first, so only one rename
    /// can be waiting at a time.
    /// </summary>
    private void ScheduleRenameClick(int index, Entry entry)
    {
        CancelRenameClick();
        _renameClickEntry = entry;
        _renameClickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _renameClickTimer.Tick += (_, _) =>
        {
            CancelRenameClick();
            if (_dragging) return;   // the press may have turned into a drag while waiting
            // The selection may have changed during the 500 ms wait. Rename only if this same row
            // is still the single selection and the index is still in range.
            if (_selIdx.Count != 1 || _selIndex != index || index < 0 || index >= _rows.Count) return;
            var e = _rows[index].Entry;
            // The row list may have been rebuilt meanwhile. The entry is compared by reference, so
            // a different item now sitting at the same index is not renamed, and neither is the
            // back row.
            if (e is null || e != entry || _rows[index].IsUp) return;
            if (string.IsNullOrEmpty(e.FullPath)) return;
            // Inline rename: the name becomes an editable TextBox in place.
            BeginInlineRename(index, e);
        };
        _renameClickTimer.Start();
    }
    private void CancelRenameClick()
    {
        _renameClickTimer?.Stop();
        _renameClickTimer = null;
        _renameClickEntry = null;
    }

    // Register the list area as a drop target, then wire the rubber-band selection.
    private void WireDragDrop()
    {
        var listView = this.FindControl<StackPanel>("ListRows");
        if (listView is not null)
        {
            DragDrop.SetAllowDrop(listView, true);
            listView.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            listView.AddHandler(DragDrop.DropEvent, OnDropToCurrent, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }
        WireMarquee();
    }
    private void SetActiveEditor(Control root, Action dismiss, Control? extra = null) { _activeEditor = (root, dismiss); _activeEditorExtra = extra; }
    private void ClearActiveEditor(Control root) { if (_activeEditor?.root == root) { _activeEditor = null; _activeEditorExtra = null; } }
    // Clicking outside the edited item commits/dismisses it.
    private void DismissActiveEditorIfOutside(object? source)
    {
        if (_activeEditor is not { } ed) return;
        // A press on the editor or any of its descendants keeps it open, and so does a press on
        // the extra control.
        if (source is Visual v) { if (v == ed.root || v.GetVisualAncestors().Contains(ed.root)) return;
            if (_activeEditorExtra is { } ex && (v == ex || v.GetVisualAncestors().Contains(ex))) return; }
        // The editor state is cleared before dismiss runs, so a re-entrant call from inside
        // dismiss finds nothing to dismiss.
        var dismiss = ed.dismiss;
        _activeEditor = null; _activeEditorExtra = null;
        dismiss();
    }
    private void WireMarquee()
    {
        // Tunnel handlers on the window see presses before the rows and scrollbars do, and they do
        // not run for events that are already handled.
        AddHandler(InputElement.PointerPressedEvent, OnListPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
        AddHandler(InputElement.PointerMovedEvent, OnListMoved, RoutingStrategies.Tunnel, handledEventsToo: false);
        AddHandler(InputElement.PointerReleasedEvent, OnListReleased, RoutingStrategies.Tunnel, handledEventsToo: false);
    }
    // Row index under a visual's ancestor chain, or -1.
    private int HitRowIndex(object? src)
    {
        if (src is not Visual v) return -1;
        for (Visual? a = v; a is not null; a = a.GetVisualParent())
            for (var i = 0; i < _rows.Count; i++) if (ReferenceEquals(a, _rows[i].Panel)) return i;
        return -1;
    }

    // Press inside the list: a press on a row/scrollbar belongs to that control; a press on empty
    // space focuses the list and starts a rubber-band selection (Ctrl/Shift adds onto the existing set).
    private void OnListPressed(object? s, PointerPressedEventArgs e)
    {
        _ctxShift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);   // BuildBlankMenu: highlights Paste for shift+right-click
        _ctxBlank = true;   // optimistic default; OnContextRequested clears this on real rows
        // This runs before any of the early returns below, so a press anywhere outside the editor
        // commits it. A press inside the editor returns on the next line and keeps editing.
        DismissActiveEditorIfOutside(e.Source);   // commit an inline rename that isn't the press target (a press ON the edit must keep it)
        if (_activeEditor is { } ed && e.Source is Visual ev && (ev == ed.root || ev.GetVisualAncestors().Contains(ed.root))) return;
        if (this.FindControl<ScrollViewer>("ListScroll") is not { } scroll) return;
        if (!e.GetCurrentPoint(scroll).Properties.IsLeftButtonPressed) return;
        if (e.Source is not Visual src) return;
        if (src != scroll && !src.GetVisualAncestors().Contains(scroll)) return;
        if (src is Avalonia.Controls.Primitives.ScrollBar || src is Avalonia.Controls.Primitives.Thumb || src.GetVisualAncestors().Any(a => a is Avalonia.Controls.Primitives.ScrollBar)) return;
        // Blank-space click on the quick-access or computer home page clears that page's item selection.
        if (_current == QaPath) ClearQaSelection();
        if (_current == Computer) ClearPcSelection();
        if (IsSpecialPage) return;   // special home page has no list — nothing to select/rubber-band
        // Focus is taken before the row test, so a press on a row also gives the list keyboard
        // focus.
        scroll.Focusable = true;
        scroll.Focus();
        // A press on a row returns here, so only a press on empty space starts a band.
        if (HitRowIndex(e.Source) >= 0) return;   // a row press is handled by that row
        var additive = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // With Ctrl or Shift, the existing selection is copied as the base the band adds to.
        // Otherwise the selection is cleared.
        _marqueeBase.Clear();
        if (additive) foreach (var i in _selIdx) _marqueeBase.Add(i);
        else ClearSelection();
        _marqueeActive = true; _marqueeShown = false; _mqMoves = 0;
        _marqueeStart = e.GetPosition(scroll);
        Op("框选");
        MqLog($"PRESS start={_marqueeStart.X:0},{_marqueeStart.Y:0} rows={_rows.Count} add={additive}");
    }

    // Marquee diagnostics log.
    private void MqLog(string m) { try { File.AppendAllText(MqLogPath, $"{DateTime.Now:HH:mm:ss.fff} {m}\n"); } catch { } }

    // Drag updates the band and recomputes the selection by hit-testing each row's bounds (TranslatePoint into the scroll viewer).
    private void OnListMoved(object? s, PointerEventArgs e)
    {
        if (!_marqueeActive) return;
        var scroll = this.FindControl<ScrollViewer>("ListScroll")!;
        var cur = e.GetPosition(scroll);
        var rect = new Rect(Math.Min(_marqueeStart.X, cur.X), Math.Min(_marqueeStart.Y, cur.Y),
            Math.Abs(cur.X - _marqueeStart.X), Math.Abs(cur.Y - _marqueeStart.Y));
        if (++_mqMoves <= 2) MqLog($"MOVE#{_mqMoves} cur={cur.X:0},{cur.Y:0} rect={rect.Width:0}x{rect.Height:0}");
        if (!_marqueeShown)
        {
            // Under 4 px in both directions the press still counts as a click, and the selection
            // is not touched.
            if (rect.Width < 4 && rect.Height < 4) return;   // below threshold: still a click, not a drag
            _marqueeShown = true;
            if (this.FindControl<Border>("Marquee") is { } marquee) marquee.IsVisible = true;
        }
        if (this.FindControl<Border>("Marquee") is { } band)
        {
            Canvas.SetLeft(band, rect.X); Canvas.SetTop(band, rect.Y);
            band.Width = rect.Width; band.Height = rect.Height;
        }
        // The selection is rebuilt from the base on every move, so rows the band has left become
        // unselected again.
        _selIdx.Clear();
        foreach (var i in _marqueeBase) _selIdx.Add(i);
        for (var i = 0; i < _rows.Count; i++)
        {
            if (_rows[i].IsUp) continue;
            var b = _rows[i].Panel;
            // TranslatePoint returns null for a row that is not in the visual tree, and such a row
            // is skipped.
            var pos = b.TranslatePoint(new Point(0, 0), scroll);
            if (pos is null) continue;
            var br = new Rect(pos.Value, b.Bounds.Size);
            if (br.Intersects(rect)) _selIdx.Add(i);
        }
        // A band selection has no single focused row.
        _selIndex = -1;
        CommitSelection();
    }

    // A pending Ctrl-toggle press that did not become a drag deselects its row on release;
    // then the rubber band (if any) is hidden while its selection stays.
    private void OnListReleased(object? s, PointerReleasedEventArgs e)
    {
        // The pending Ctrl toggle is handled before the marquee check because it applies even when
        // no band was started.
        if (_pendingCtrlToggle >= 0)
        {
            var ti = _pendingCtrlToggle;
            _pendingCtrlToggle = -1;
            if (!_dragging && ti < _rows.Count)
            {
                _selIdx.Remove(ti);
                // If the removed row was the focused one, focus moves to the highest remaining
                // index, or -1 when the selection is empty.
                if (_selIndex == ti) _selIndex = _selIdx.Count > 0 ? _selIdx.Max() : -1;
                CommitSelection();
            }
        }
        if (!_marqueeActive) return;
        MqLog($"RELEASE moves={_mqMoves} shown={_marqueeShown} sel={_selIdx.Count}");
        _marqueeActive = false;
        if (this.FindControl<Border>("Marquee") is { } band) band.IsVisible = false;
        _marqueeShown = false;   // selection stays
    }

    private void ClearSelection()
    {
        // The method returns early when nothing is selected, so an empty selection never triggers
        // a redundant commit.
        if (_selIdx.Count == 0 && _selIndex < 0) return;
        _selIdx.Clear(); _anchor = -1; _selIndex = -1;
        CommitSelection();
    }

    private static bool IsExe(string path) => ExeExt.Contains(System.IO.Path.GetExtension(path));

    // Any execute bit set (never on Windows).
    private static bool HasExecBit(string path)
    {
        if (OperatingSystem.IsWindows()) return false;
        try
        {
            var mode = File.GetUnixFileMode(path);
            return mode.HasFlag(UnixFileMode.UserExecute) || mode.HasFlag(UnixFileMode.GroupExecute) || mode.HasFlag(UnixFileMode.OtherExecute);
        }
        catch { return false; }
    }

    private static bool IsRunnable(string path)
        => IsExe(path) || (!OperatingSystem.IsWindows() && (HasExecBit(path) || System.IO.Path.GetExtension(path).Equals(".sh", StringComparison.OrdinalIgnoreCase)));

    private static bool IsMacAppBundle(string path)
        => OperatingSystem.IsMacOS() && path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar).EndsWith(".app", StringComparison.OrdinalIgnoreCase);

    private static bool IsArchiveZip(string p) => System.IO.Path.GetExtension(p).Equals(".zip", StringComparison.OrdinalIgnoreCase);

    // Split "X:\dir\a.zip\sub\file" into the existing .zip file and the '/'-separated path inside it.
    private static bool TryParseArchivePath(string path, out string archive, out string inner)
    {
        archive = "";
        inner = "";
        for (var i = path.IndexOf(".zip", StringComparison.OrdinalIgnoreCase); i >= 0; i = path.IndexOf(".zip", i + 4, StringComparison.OrdinalIgnoreCase))
        {
            var end = i + 4;
            if (end < path.Length && path[end] != '\\' && path[end] != '/') continue;
            var candidate = path.Substring(0, end);
            if (!File.Exists(candidate)) continue;
            archive = System.IO.Path.GetFullPath(candidate);
            // The inner path always uses '/' with no leading or trailing slash. The archive root
            // gives an empty inner path.
            inner = end == path.Length ? "" : path.Substring(end + 1).Replace('\\', '/').Trim('/');
            return true;
        }
        return false;
    }

    private static string ArchiveChildPath(string archive, string inner)
    {
        // An empty inner path means the archive itself.
        if (string.IsNullOrEmpty(inner)) return archive;
        return archive + System.IO.Path.DirectorySeparatorChar + inner.Replace('/', System.IO.Path.DirectorySeparatorChar);
    }

    // Any archive format the extractor understands (compound tar suffixes first).
    private static bool IsArchiveAny(string p)
    {
        var name = System.IO.Path.GetFileName(p).ToLowerInvariant();
        foreach (var suffix in new[] { ".tar.gz", ".tar.bz2", ".tar.xz", ".tar.zst", ".tar.lz", ".tar.z" })
            if (name.EndsWith(suffix, StringComparison.Ordinal)) return true;
        var exts = new[] { ".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".zipx", ".cab", ".zst", ".lz", ".lzma", ".z", ".arj", ".iso" };
        var ext = System.IO.Path.GetExtension(name);
        foreach (var x in exts)
            if (ext.Equals(x, StringComparison.Ordinal)) return true;
        return false;
    }

    private static string? FindOnPath(string exe)
    {
        try
        {
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator))
            {
                // Empty PATH entries, such as those produced by "::", are skipped. Any exception
                // gives null.
                if (string.IsNullOrWhiteSpace(dir)) continue;
                var candidate = System.IO.Path.Combine(dir, exe);
                if (File.Exists(candidate)) return candidate;
            }
        }
        catch { }
        return null;
    }

    private static bool SameVolume(string? a, string b)
    {
        try
        {
            // A null source becomes "", whose full path throws and is caught as "not same volume".
            var ra = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(a ?? ""));
            var rb = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(b));
            return !string.IsNullOrEmpty(ra) && string.Equals(ra, rb, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static bool SameParentDir(string src, string targetDir)
    {
        try
        {
            // Trailing separators are trimmed before taking the parent, so "C:\a\b\" has parent
            // "C:\a". Case is ignored only on Windows.
            var parent = System.IO.Path.GetFullPath(System.IO.Path.GetDirectoryName(src.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)) ?? "");
            var target = System.IO.Path.GetFullPath(targetDir);
            var cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return string.Equals(parent.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar),
                target.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), cmp);
        }
        catch { return false; }
    }

    // Explorer-style drop effect: Ctrl+Shift / Alt = link, Ctrl = copy, Shift = move,
    // otherwise move on the same volume and copy across volumes or into cloud folders.
    private static DragDropEffects DragEffectFor(DragEventArgs e, string? targetDir, bool dropOnProgram)
    {
        var files = e.DataTransfer?.TryGetFiles();
        if (files is null) return DragDropEffects.None;
        if (dropOnProgram) return DragDropEffects.Link;
        var cloud = targetDir is not null && MountRegistry.IsCloud(targetDir);
        var mods = e.KeyModifiers;
        if (!cloud && ((mods.HasFlag(KeyModifiers.Control) && mods.HasFlag(KeyModifiers.Shift)) || mods.HasFlag(KeyModifiers.Alt)))
            return DragDropEffects.Link;
        if (mods.HasFlag(KeyModifiers.Control)) return DragDropEffects.Copy;
        if (mods.HasFlag(KeyModifiers.Shift)) return DragDropEffects.Move;
        if (cloud) return DragDropEffects.Copy;
        // The volume is judged only by the first dropped file with a local path.
        var first = files.Select(f => f.Path?.LocalPath).FirstOrDefault(p => !string.IsNullOrEmpty(p));
        // With no usable source path, GetFullPath("") throws inside SameVolume and returns false,
        // so the drop falls back to Copy.
        if (targetDir is null || !SameVolume(first, targetDir)) return DragDropEffects.Copy;
        return DragDropEffects.Move;
    }

    // Local paths carried by a drop (empty list when none).
    private static List<string> DropPaths(DragEventArgs e)
    {
        var files = e.DataTransfer?.TryGetFiles();
        return files?.Select(f => f.Path?.LocalPath).Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).ToList()
            ?? new List<string>();
    }

    // The folder a drop lands in: the current real folder, or a writable cloud folder; otherwise null.
    private string? DropTargetDir
    {
        get
        {
            if (InRealDir) return _current;
            // A cloud folder accepts drops only when its provider reports the Write capability. A
            // null provider counts as no capabilities.
            if (MountRegistry.IsCloud(_current))
            {
                var provider = MountRegistry.Resolve(_current).Item1;
                if ((provider?.Caps ?? default(FsCaps)).HasFlag(FsCaps.Write)) return _current;
            }
            return null;
        }
    }

    private void OnDragOver(object? s, DragEventArgs e)
    {
        // Inside an archive, any drop that carries local files is offered as Copy, and modifiers
        // are ignored.
        if (TryParseArchivePath(_current, out _, out _))
        {
            e.DragEffects = DropPaths(e).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
            return;
        }
        e.DragEffects = DragEffectFor(e, DropTargetDir, false);
    }
}
