/*
 * Shows each pinned note in its own borderless, always-on-top window, with at most one window per
 * note Id, tracked in a static map that ShowFor, Refresh and CloseFor look up. Edits to the text,
 * the chosen colour and the window position are written back to the NoteRec and saved through
 * NotesStore.Save straight away. The window restores its stored position when Opened fires, and
 * only after that does it start recording moves. Apply repaints the title, text and colours from a
 * record and suppresses the save that a text change would otherwise trigger.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LauncherAvalonia.Services;

namespace LauncherAvalonia.Tools;

public sealed class PinnedNoteWindow : Window
{
    /// <summary>
    /// Maps a note Id to its open window. ShowFor adds entries and the Closed handler removes them,
    /// so a second ShowFor for the same Id reuses the window instead of opening another.
    /// </summary>
    private static readonly Dictionary<string, PinnedNoteWindow> OpenedNotes = new(StringComparer.Ordinal);
    /// <summary>
    /// These are the colour choices offered by the colour button; the second value is stored in
    /// NoteRec.Color and later parsed by NoteColor.
    /// </summary>
    private static readonly (string Name, string Color)[] NoteColors =
    [
        ("淡黄", "#FFF8B8"),
        ("淡蓝", "#CDEBFF"),
        ("淡绿", "#D7F5D0"),
        ("淡粉", "#FFD9E5"),
        ("淡紫", "#E8D9FF"),
        ("白色", "#FFFFFF")
    ];
    private readonly NoteRec _note;
    private readonly TextBox _body;
    private readonly TextBlock _title;
    private readonly Border _card, _header, _bodySurface;
    /// <summary>
    /// Set while Apply writes into the controls, so the text observer does not treat the load as a
    /// user edit.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Stays false until Opened has run RestorePosition, so moves before then are not saved and the
    /// centred startup location cannot overwrite the stored one.
    /// </summary>
    private bool _positionReady;
    /// <summary>
    /// True only while RestorePosition assigns Position, so the PositionChanged event this raises
    /// is not written back.
    /// </summary>
    private bool _restoringPosition;

    /// <summary>
    /// Raised only when the close button unpins a note, after the store has been saved.
    /// </summary>
    public static event Action<NoteRec>? PinChanged;

    public static void ShowFor(NoteRec note)
    {
        // An already open note is refreshed from the passed record and brought to the front rather
        // than duplicated.
        if (OpenedNotes.TryGetValue(note.Id, out var existing))
        {
            existing.Apply(note);
            existing.Show();
            existing.Activate();
            return;
        }
        var window = new PinnedNoteWindow(note);
        OpenedNotes[note.Id] = window;
        window.Show();
        window.Activate();
    }

    public static void CloseFor(string id)
    {
        if (!OpenedNotes.TryGetValue(id, out var window)) return;
        window.Close();
        OpenedNotes.Remove(id);
    }

    public static void Refresh(NoteRec note)
    {
        if (OpenedNotes.TryGetValue(note.Id, out var window)) window.Apply(note);
    }

    private PinnedNoteWindow(NoteRec note)
    {
        _note = note;
        Title = string.IsNullOrWhiteSpace(note.Title) ? "便签" : note.Title;
        Width = 300; Height = 260; MinWidth = 220; MinHeight = 160;
        ShowInTaskbar = false; Topmost = true; CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowDecorations = WindowDecorations.BorderOnly;
        ExtendClientAreaToDecorationsHint = true;
        Background = Brushes.Transparent;
        // The position is restored once the window is open, and saving is enabled only after that.
        Opened += (_, _) => { RestorePosition(); _positionReady = true; };
        PositionChanged += (_, _) => SavePosition();
        _title = new TextBlock { Text = Title, FontSize = 13, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var color = new Button { Content = "颜色", Height = 28, MinWidth = 44, Padding = new Thickness(6, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        color.Click += (_, _) => ChooseColor(color);
        var close = new Button { Content = "×", Width = 30, Height = 28, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        // Closing through this button unpins the note, whereas closing through CloseFor leaves
        // IsPinned unchanged.
        close.Click += (_, _) => { _note.IsPinned = false; NotesStore.Save(); PinChanged?.Invoke(_note); Close(); };
        var header = new Grid { ColumnDefinitions = new("*,Auto,Auto"), Height = 32, Margin = new Thickness(8, 2, 4, 2) };
        var titleDrag = new Border { Background = Brushes.Transparent, Child = _title };
        Grid.SetColumn(titleDrag, 0); header.Children.Add(titleDrag);
        Grid.SetColumn(color, 1); header.Children.Add(color);
        Grid.SetColumn(close, 2); header.Children.Add(close);
        // Only the title area starts a window drag, so the colour and close buttons keep their
        // clicks.
        BeginDragOn(titleDrag);
        _body = new TextBox { Text = note.Body, AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(10), FontSize = 14, VerticalContentAlignment = VerticalAlignment.Top };
        // Every text change, down to single keystrokes, writes the whole store; loads through
        // Apply are skipped via _loading so they are not saved back, and so is the unchanged text
        // the subscription reports first, which would otherwise touch UpdatedAtUtc at each start.
        _body.GetObservable(TextBox.TextProperty).Subscribe(new NoteObserver(v =>
        {
            if (_loading || (v ?? "") == _note.Body) return;
            _note.Body = v ?? "";
            _note.UpdatedAtUtc = DateTime.UtcNow;
            NotesStore.Save();
        }));
        var root = new Grid { RowDefinitions = new("Auto,*") };
        _header = new Border { Background = HeaderBrush(note), CornerRadius = new CornerRadius(8, 8, 0, 0), Child = header };
        _bodySurface = new Border { Background = BodyBrush(note), Child = _body };
        Grid.SetRow(_header, 0); root.Children.Add(_header);
        Grid.SetRow(_bodySurface, 1); root.Children.Add(_bodySurface);
        _card = new Border { Background = BodyBrush(note), BorderBrush = NoteBorderBrush(note), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = root };
        Content = _card;
        // Removing the entry on close means a later ShowFor builds a fresh window.
        Closed += (_, _) => { SavePosition(); OpenedNotes.Remove(_note.Id); };
    }

    /// <summary>
    /// The handler runs in the tunnel phase with handledEventsToo set, so a left press starts
    /// BeginMoveDrag even if a child already handled it; other buttons pass through.
    /// </summary>
    private void BeginDragOn(Control control) => control.AddHandler(PointerPressedEvent, (_, e) =>
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) { BeginMoveDrag(e); e.Handled = true; }
    }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);

    private void RestorePosition()
    {
        // Nothing is restored when either coordinate is missing, so the window keeps its centred
        // startup location.
        if (_note.PinnedX is not int rawX || _note.PinnedY is not int rawY) return;
        // A stored screen index that no longer exists falls back to the primary screen.
        var screen = FindScreen(_note.PinnedScreenIndex) ?? Screens.Primary;
        if (screen == null) return;
        var area = screen.WorkingArea;
        var minX = area.X; var minY = area.Y;
        // The window may not start within 100 px of the right edge or 60 px of the bottom edge.
        // For a working area spanning 0 to 1920, a stored X of 2500 becomes 1820 and a negative X
        // becomes 0; Math.Max keeps each maximum at least its minimum on tiny areas.
        var maxX = Math.Max(minX, area.Right - 100); var maxY = Math.Max(minY, area.Bottom - 60);
        _restoringPosition = true;
        try { Position = new PixelPoint(Math.Clamp(rawX, minX, maxX), Math.Clamp(rawY, minY, maxY)); }
        finally { _restoringPosition = false; }
    }

    private Avalonia.Platform.Screen? FindScreen(int? index)
    {
        // Null or negative indexes, and indexes past the current screen count, give null.
        if (index is null or < 0) return null;
        var screens = Screens.All;
        return index.Value < screens.Count ? screens[index.Value] : null;
    }

    private void SavePosition()
    {
        if (!_positionReady || _restoringPosition || !IsVisible) return;
        // The screen index is found by reference in Screens.All. With no match it is stored as
        // null, which RestorePosition treats as the primary screen.
        var screen = Screens.ScreenFromWindow(this);
        var screens = Screens.All;
        int? screenIndex = null;
        if (screen != null)
        {
            for (var i = 0; i < screens.Count; i++)
            {
                if (ReferenceEquals(screens[i], screen)) { screenIndex = i; break; }
            }
        }
        _note.PinnedScreenIndex = screenIndex;
        _note.PinnedX = Position.X;
        _note.PinnedY = Position.Y;
        NotesStore.Save();
    }

    /// <summary>
    /// Used both for outside refreshes and after a colour change, and it rebuilds all four brushes
    /// from the record's colour.
    /// </summary>
    private void Apply(NoteRec note)
    {
        _loading = true;
        Title = string.IsNullOrWhiteSpace(note.Title) ? "便签" : note.Title;
        _title.Text = Title;
        _body.Text = note.Body;
        _header.Background = HeaderBrush(note);
        _bodySurface.Background = BodyBrush(note);
        _card.Background = BodyBrush(note);
        _card.BorderBrush = NoteBorderBrush(note);
        _loading = false;
    }

    private void ChooseColor(Control target)
    {
        var menu = new ContextMenu();
        foreach (var option in NoteColors)
        {
            var item = new MenuItem { Header = option.Name, Tag = option.Color };
            // Each item carries its colour in Tag; choosing one saves the record and repaints the
            // window through Apply.
            item.Click += (_, _) =>
            {
                if (item.Tag is not string value) return;
                _note.Color = value;
                NotesStore.Save();
                Apply(_note);
            };
            menu.Items.Add(item);
        }
        menu.Open(target);
    }

    /// <summary>
    /// A missing or unparsable colour falls back to white instead of throwing.
    /// </summary>
    private static Color NoteColor(NoteRec n) { try { return Color.Parse(n.Color); } catch { return Colors.White; } }
    /// <summary>
    /// Blends linearly from a towards b with alpha forced opaque, and the cast truncates: channel
    /// 100 mixed 0.62 toward white gives 100 + 155 × 0.62 = 196.1, stored as 196.
    /// </summary>
    private static Color Mix(Color a, Color b, double bWeight) => Color.FromArgb(255,
        (byte)Math.Clamp(a.R + (b.R - a.R) * bWeight, 0, 255),
        (byte)Math.Clamp(a.G + (b.G - a.G) * bWeight, 0, 255),
        (byte)Math.Clamp(a.B + (b.B - a.B) * bWeight, 0, 255));
    private static IBrush HeaderBrush(NoteRec n) => new SolidColorBrush(NoteColor(n));
    /// <summary>
    /// The body is the note colour lightened 62% toward white and the border is darkened 12% toward
    /// black (channel 100 becomes 88), so header, body and border differ in shade.
    /// </summary>
    private static IBrush BodyBrush(NoteRec n) => new SolidColorBrush(Mix(NoteColor(n), Colors.White, 0.62));
    private static IBrush NoteBorderBrush(NoteRec n) => new SolidColorBrush(Mix(NoteColor(n), Colors.Black, 0.12));

    /// <summary>
    /// Adapts the Text property observable to a callback and ignores completion and errors.
    /// </summary>
    private sealed class NoteObserver(Action<string?> action) : IObserver<string?>
    {
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(string? value) => action(value);
    }
}
