/*
 * Adds filename autocomplete to a labelled TextBox, with suggestions shown in a popup list under
 * the box. Each edit runs UpdateSuggestions, which splits the text at its last slash or backslash.
 * It gets candidate names from SuggestProvider or from the disk through EnumMatches and shows at
 * most 40 of them. Up and Down move the highlight and copy the highlighted entry into the box.
 * Enter either commits the highlighted entry or raises Submitted. The _navFilling flag is shared
 * by every place that sets the text in code, so those changes do not start a new suggestion
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace LauncherAvalonia.Controls;

/// <summary>
/// "文件名:" label + editbox with an autocomplete suggestion dropdown, done in-house
/// (Avalonia has no built-in autocomplete). Files-mode lists files+folders; dir-field mode lists
/// folders only (and DirOnly makes it non-editable). ↑/↓ navigate with auto-fill.
/// </summary>
public sealed class FileNameBox : Grid
{
    private readonly Label _label;
    private readonly Avalonia.Controls.Primitives.AccessText _labelText;
    private readonly TextBox _input;
    private readonly Avalonia.Controls.Primitives.Popup _sugPopup;
    private readonly ListBox _sugList;
    private bool _dirOnly;
    private bool _navFilling;

    /// <summary>Base directory for relative/partial completions ("" / null = no relative completion).</summary>
    public string CurrentDir { get; set; } = "";
    /// <summary>Optional provider for completions of a bare name (no path separator) — overrides disk enumeration.</summary>
    public Func<string, IEnumerable<string>>? SuggestProvider;
    public bool IncludeFiles { get; set; }
    public bool DirOnly
    {
        get => _dirOnly;
        // Turning DirOnly on also closes any open suggestions, since a read-only box gets no more
        // edits to refresh them.
        set { _dirOnly = value; _input.IsReadOnly = value; _labelText.Text = value ? "目录：" : "文件名(_N)："; if (value) _sugPopup.IsOpen = false; }
    }
    public string Text { get => _input.Text ?? ""; set => _input.Text = value; }
    public event Action? Submitted;

    public FileNameBox()
    {
        ColumnDefinitions = new ColumnDefinitions("Auto,*");
        _input = new TextBox { VerticalAlignment = VerticalAlignment.Center, MinWidth = 240 };
        _labelText = new Avalonia.Controls.Primitives.AccessText { Text = "文件名(_N)：" };
        _label = new Label { Content = _labelText, Target = _input, VerticalAlignment = VerticalAlignment.Center,
                             Foreground = CtrlUtil.Res("B.Text2", Brushes.Gray), Padding = new Avalonia.Thickness(0, 0, 6, 0) };
        Grid.SetColumn(_label, 0); Grid.SetColumn(_input, 1);
        Children.Add(_label); Children.Add(_input);

        _sugList = new ListBox { MaxHeight = 240, Background = CtrlUtil.Res("B.Surface", Brushes.White) };
        // A pointer release on the list commits whatever item is then selected, so a single click
        // picks a suggestion.
        _sugList.PointerReleased += (_, _) => { if (_sugList.SelectedItem is string s) CommitSuggestion(s); };
        _sugPopup = new Avalonia.Controls.Primitives.Popup
        {
            PlacementTarget = _input, Placement = Avalonia.Controls.PlacementMode.BottomEdgeAlignedLeft,
            IsLightDismissEnabled = false,
            Child = new Border
            {
                Background = CtrlUtil.Res("B.Surface", Brushes.White),
                BorderBrush = CtrlUtil.Res("B.Border", Brushes.Gainsboro), BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(4),
                Child = _sugList
            }
        };
        Grid.SetColumn(_sugPopup, 1); Children.Add(_sugPopup);

        _input.KeyDown += InputKey;
        // Suggestions refresh on every text edit except in DirOnly mode, during arrow-key
        // filling and while the box has no focus (a name set by a list selection).
        _input.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty && !_dirOnly && !_navFilling && _input.IsFocused) UpdateSuggestions(); };
        // The popup is not light-dismissable, so losing focus to anything outside the list is what closes it.
        _input.LostFocus += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            // The check is posted so it runs after the focus has moved; if the user clicked into
            // the list, focus inside the list keeps the popup open.
            if (!_input.IsFocused && !_sugList.IsKeyboardFocusWithin) _sugPopup.IsOpen = false;
        });
    }

    public void FocusInput()
    {
        _input.Focus();
        _input.SelectAll();
    }

    private void InputKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // With an entry highlighted, Enter only commits it and closes the list; a second Enter
            // then raises Submitted.
            if (_sugPopup.IsOpen && _sugList.SelectedItem is string s) CommitSuggestion(s);
            else { _sugPopup.IsOpen = false; Submitted?.Invoke(); }
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _sugPopup.IsOpen)
        {
            _sugPopup.IsOpen = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Down && _sugPopup.IsOpen)
        {
            // From no highlight, Down picks the first item; otherwise it steps forward and stops
            // at the last one (with 3 items, index 2 stays 2).
            _sugList.SelectedIndex = _sugList.SelectedIndex < 0 ? 0 : Math.Min(_sugList.SelectedIndex + 1, _sugList.ItemCount - 1);
            FillFromSelection();
            e.Handled = true;
        }
        else if (e.Key == Key.Up && _sugPopup.IsOpen)
        {
            // From no highlight, Up jumps to the last item; otherwise it steps back and stops at
            // index 0.
            _sugList.SelectedIndex = _sugList.SelectedIndex < 0 ? _sugList.ItemCount - 1 : Math.Max(_sugList.SelectedIndex - 1, 0);
            FillFromSelection();
            e.Handled = true;
        }
    }

    /// <summary>↑/↓ 导航：以当前高亮项填充文本并置末尾；_navFilling 阻抑输入处理器重开弹窗/重置选中。</summary>
    private void FillFromSelection()
    {
        if (_sugList.SelectedItem is not string s) return;
        _navFilling = true;
        _input.Text = s;
        _input.CaretIndex = s.Length;
        _navFilling = false;
    }

    private void UpdateSuggestions()
    {
        string s = _input.Text ?? "";
        // Clearing the box closes the list instead of listing everything.
        if (s.Length == 0) { _sugPopup.IsOpen = false; return; }
        // For "C:\Users\ab", the separator sits at index 8, giving dirPrefix "C:\Users\", tail
        // "ab", and the rooted baseDir "C:\Users\". For "src/ma" with CurrentDir "D:\proj", the
        // base becomes "D:\proj\src".
        int sep = s.LastIndexOfAny(new[] { '\\', '/' });
        string dirPrefix, tail, baseDir;
        System.Collections.Generic.List<string> results;
        if (sep >= 0)
        {
            dirPrefix = s[..(sep + 1)]; tail = s[(sep + 1)..];
            string dirPart = s[..sep];
            if (Path.IsPathRooted(s)) baseDir = dirPrefix;
            else baseDir = string.IsNullOrEmpty(CurrentDir) ? "" : Path.Combine(CurrentDir, dirPart);
        }
        else if (Path.IsPathRooted(s)) { dirPrefix = ""; tail = s; baseDir = CurrentDir; }
        else { dirPrefix = ""; tail = s; baseDir = CurrentDir; }

        // SuggestProvider is used only for a bare name with no separator. Matches get dirPrefix
        // put back, so a chosen entry keeps the typed path.
        results = (sep < 0 && SuggestProvider != null ? SuggestProvider(tail) : EnumMatches(baseDir, tail))
            .Select(n => dirPrefix + n)
            .Take(40).ToList();

        if (results.Count == 0) { _sugPopup.IsOpen = false; return; }
        _sugList.SelectedIndex = -1;   // reset so the next ↓ picks the first entry
        _sugList.ItemsSource = results;
        // The popup takes the input's current width so the list lines up under the box.
        _sugPopup.Width = _input.Bounds.Width;
        _sugPopup.IsOpen = true;
    }

    private IEnumerable<string> EnumMatches(string baseDir, string prefix)
    {
        List<string> names = new();
        // An empty or missing base directory gives no matches rather than an exception.
        if (string.IsNullOrEmpty(baseDir) || !Directory.Exists(baseDir)) return names;
        try
        {
            // Folders come before files, and each group is sorted case-insensitively. Names
            // starting with '.' are dropped, and an empty prefix matches every name.
            names.AddRange(Directory.EnumerateDirectories(baseDir).Select(Path.GetFileName)
                .Where(n => !string.IsNullOrEmpty(n) && !n!.StartsWith('.') && (prefix.Length == 0 || n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))!)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)!);
            if (IncludeFiles)
                names.AddRange(Directory.EnumerateFiles(baseDir).Select(Path.GetFileName)
                    .Where(n => !string.IsNullOrEmpty(n) && !n!.StartsWith('.') && (prefix.Length == 0 || n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))!)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)!);
        }
        catch { /* not navigable root — suppress silently */ }
        // Matches gathered before an enumeration failure are still returned.
        return names;
    }

    private void CommitSuggestion(string name)
    {
        _sugPopup.IsOpen = false;
        // Closing the popup hands the focus back to the box, so the flag keeps the new text from
        // opening the list again.
        _navFilling = true;
        _input.Text = name;
        _navFilling = false;
        // The caret moves to the end so further typing extends the chosen name.
        _input.CaretIndex = name.Length;
        _input.Focus();
    }
}
