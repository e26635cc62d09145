/*
 * Shows host-supplied objects in a file browser, either as a sortable details table or as icon or
 * list tiles, and reads every item attribute through the delegates passed to the constructor.
 * Setting Items copies and sorts the objects into _sorted, then Render rebuilds the whole content.
 * Each tile registers in _tiles, so SetSelected can repaint highlights and type-ahead can scroll
 * to a match. Clicks, right-clicks, type-ahead and the details table all route selection through
 * SetSelected, and Enter or double-tap raises ItemActivated. Only the details view's column
 * headers change the sort, and folders always stay ahead of files.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using LauncherAvalonia.Tools;
namespace LauncherAvalonia.Controls;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class FileListView : UserControl
{
    public enum FileView { Details, Large, Medium, Small, List }
    private enum SortKey { Name, Date, Type, Size }

    /// <summary>
    /// The control reads item data only through these host accessors, so items can be any object
    /// type; beyond them it relies only on reference equality and list lookups.
    /// </summary>
    private readonly Func<object, string> _name;
    private readonly Func<object, bool> _isDir;
    private readonly Func<object, string> _modified;
    private readonly Func<object, string> _typeStr;
    private readonly Func<object, string> _sizeText;   // "-" for folders — display
    private readonly Func<object, long> _sizeValue;    // folders = -1 — sort
    private readonly Func<object, DateTime> _sortTime;
    private readonly Func<object, int> _iconGlyph;
    private readonly Func<object, double, IImage?> _iconImage; // thumbnail/icon override

    private IReadOnlyList<object> _items = Array.Empty<object>();
    /// <summary>
    /// Both views render this list and type-ahead searches it; ReSort replaces it with a new list
    /// rather than changing it in place.
    /// </summary>
    private List<object> _sorted = new();
    private object? _selected;
    private bool _sortAsc = true;
    private FileView _view = FileView.Details;
    private SortKey _sortKey = SortKey.Name;
    /// <summary>
    /// Render clears this and Wire fills it, so in Details view it stays empty and the highlight
    /// and scroll loops do nothing.
    /// </summary>
    private readonly List<(object It, Border Tile)> _tiles = new();

    public FileListView(
        Func<object, string> name, Func<object, bool> isDir, Func<object, string> modified,
        Func<object, string> typeStr, Func<object, string> sizeText, Func<object, long> sizeValue,
        Func<object, DateTime> sortTime, Func<object, int>? iconGlyph = null,
        Func<object, double, IImage?>? iconImage = null)
    {
        (_name, _isDir, _modified, _typeStr, _sizeText, _sizeValue, _sortTime) =
            (name, isDir, modified, typeStr, sizeText, sizeValue, sortTime);
        // Without an iconGlyph delegate, each item gets one of two fixed glyph codes, chosen by
        // _isDir.
        _iconGlyph = iconGlyph ?? (o => _isDir(o) ? 59575 : 59331);
        _iconImage = iconImage;
        Focusable = true;
        KeyDown += (_, e) =>
        {
            // Enter does nothing while nothing is selected.
            if (e.Key == Key.Enter && _selected != null)
            {
                ItemActivated?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
            }
        };
        // type-ahead: typing jumps to & selects the matching filename
        AddHandler(InputElement.TextInputEvent, OnTypeAhead,
            Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble, true);
    }

    private string _typeBuf = "";
    private long _typeAt;
    private void OnTypeAhead(object? s, TextInputEventArgs e)
    {
        var txt = e.Text;
        if (string.IsNullOrEmpty(txt) || char.IsControl(txt[0])) return;
        long now = Environment.TickCount64;
        // Keys more than 900 ms apart start a new search, so typing "r" then "e" quickly searches
        // for "re".
        if (now - _typeAt > 900) _typeBuf = "";
        _typeAt = now;
        _typeBuf += txt;
        var list = _sorted;
        if (list.Count == 0) return;
        int start = 0;
        var needle = _typeBuf;
        // Pressing the same letter again cycles through the matches. With sorted items ab, sa, sb,
        // the first "s" selects sa; a second "s" makes the needle "s" and starts at index 2, so sb
        // is selected. If the selection is not in the list, IndexOf gives -1 and the search starts
        // at 0.
        if (_typeBuf.Length > 1 && _typeBuf.All(x => char.ToLowerInvariant(x) == char.ToLowerInvariant(_typeBuf[0])))
        {
            needle = _typeBuf[..1];
            start = (_selected != null ? list.IndexOf(_selected) : -1) + 1;
        }
        for (int i = 0; i < list.Count; i++)
        {
            // The modulo wraps the search past the end back to the top.
            var it = list[(start + i) % list.Count];
            if (!_name(it).StartsWith(needle, StringComparison.OrdinalIgnoreCase)) continue;
            SetSelected(it, true);
            foreach (var (obj, tile) in _tiles)
                if (obj == it) { tile.BringIntoView(); break; }
            // The input is marked handled only on a match; otherwise it keeps routing.
            e.Handled = true;
            return;
        }
    }

    public IReadOnlyList<object> Items
    {
        get => _items;
        // A null value becomes an empty list, and the selection is cleared without raising
        // SelectionChanged.
        set { _items = value ?? Array.Empty<object>(); _selected = null; ReSort(); Render(); }
    }
    public FileView View
    {
        get => _view;
        set { if (_view == value) return; _view = value; Render(); }
    }
    /// <summary>
    /// Setting the selection from code does not raise SelectionChanged.
    /// </summary>
    public object? SelectedItem { get => _selected; set => SetSelected(value, false); }
    public event EventHandler? SelectionChanged;
    public event EventHandler? ItemActivated;

    /// <summary>Right-click menu builder, supplied by the host panel.</summary>
    public Func<object?, PopupFlyoutBase?>? MenuProvider;
    // Blank-space right-click via MenuProvider(null).
    void PopMenu(object? item, Control anchor)
    {
        // If there is no provider or it returns no flyout, nothing is shown; otherwise the flyout
        // opens at the pointer.
        MenuProvider?.Invoke(item)?.ShowAt(anchor, true);
    }

    /// <summary>
    /// Maps details column indexes 0 to 3 to sort keys; any other index falls back to Name.
    /// KeyToCol is the inverse.
    /// </summary>
    static SortKey ColToKey(int col) => col switch { 1 => SortKey.Date, 2 => SortKey.Type, 3 => SortKey.Size, _ => SortKey.Name };
    static int KeyToCol(SortKey k) => k switch { SortKey.Date => 1, SortKey.Type => 2, SortKey.Size => 3, _ => 0 };

    void ReSort()
    {
        // The items are copied so that sorting never reorders the caller's list.
        var l = _items.ToList();
        l.Sort(Compare);
        _sorted = l;
    }

    int Compare(object a, object b)
    {
        var da = _isDir(a); var db = _isDir(b);
        // This return comes before the direction flip, so folders lead in both ascending and
        // descending order.
        if (da != db) return da ? -1 : 1;     // folders always first
        int c;
        switch (_sortKey)
        {
            case SortKey.Size: c = _sizeValue(a).CompareTo(_sizeValue(b)); break;
            case SortKey.Date: c = _sortTime(a).CompareTo(_sortTime(b)); break;
            case SortKey.Type: c = string.Compare(_typeStr(a), _typeStr(b), StringComparison.OrdinalIgnoreCase); break;
            default: c = 0; break;
        }
        // Ties, and the Name key itself, fall back to a case-insensitive name order. For example,
        // two equal-sized files "b.txt" and "A.txt" sort with A first when ascending.
        if (c == 0) c = string.Compare(_name(a), _name(b), StringComparison.OrdinalIgnoreCase);
        return _sortAsc ? c : -c;
    }

    void Render()
    {
        // The tile list must be emptied before the rebuild, because Wire adds entries again for
        // the new tiles.
        _tiles.Clear();
        Content = _view == FileView.Details ? BuildDetails() : BuildIcons();
    }

    Control BuildDetails()
    {
        var dlv = new DataListView(
            new ListColumn
            {
                Title = "名称", Width = 0, Min = 160,
                Text = o => _name(o),
                Icon = _iconImage == null ? null : (o => _iconImage(o, 16)),
                Glyph = o => _isDir(o) ? "📁" : "📄",
            },
            new ListColumn { Title = "修改日期", Width = 140, Min = 110, Text = o => _modified(o) },
            new ListColumn { Title = "类型", Width = 90, Min = 70, Text = o => _typeStr(o) },
            new ListColumn { Title = "大小", Width = 90, Min = 60, Align = Avalonia.Layout.HorizontalAlignment.Right, Text = o => _sizeText(o) })
        { ItemsSource = _sorted, RowMenuHugsText = true };
        // Header clicks sort this control's own list and push it back to the table, then restore
        // the selection.
        dlv.ExternalSort = (col, asc) =>
        {
            _sortKey = ColToKey(col); _sortAsc = asc;
            ReSort(); dlv.ItemsSource = _sorted;
            if (_selected != null) dlv.SelectedItem = _selected;
        };
        // A rebuilt table shows the current sort on its header.
        dlv.SetSortIndicator(KeyToCol(_sortKey), _sortAsc);
        // Restores the selection after a view switch or an Items reset.
        if (_selected != null) dlv.SelectedItem = _selected;
        dlv.RowMenuProvider = it => MenuProvider?.Invoke(it);
        // A right-click on empty space clears the selection, which raises SelectionChanged, before
        // asking for the menu that has no item.
        dlv.BackgroundMenuProvider = () => { SetSelected(null, true); return MenuProvider?.Invoke(null); };
        dlv.SelectionChanged += (_, _) =>
        {
            // Only non-null table selections are passed on, so a cleared table selection leaves
            // _selected unchanged.
            if (dlv.SelectedItem is { } it) SetSelected(it, true);
        };
        dlv.RowDoubleTapped += (_, _) => { if (_selected != null) ItemActivated?.Invoke(this, EventArgs.Empty); };
        dlv.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && _selected != null)
            {
                ItemActivated?.Invoke(this, EventArgs.Empty);
                // Marking the event handled stops the control's own Enter handler from raising
                // ItemActivated a second time as the event bubbles up.
                e.Handled = true;
            }
        };
        return dlv;
    }

    Control BuildIcons()
    {
        // List view stacks one tile per row; Large, Medium and Small views wrap tiles across rows.
        Panel wrap = _view == FileView.List
            ? new StackPanel { Margin = new Thickness(4) }
            : new WrapPanel { Margin = new Thickness(6) };
        foreach (var it in _sorted)
        {
            // The arguments are icon size, cell width and cell height. List passes NaN as the
            // width so its rows stretch.
            Control tile = _view switch
            {
                FileView.Large => VerticalTile(it, 64, 110, 120, maxLines: 3, font: 12.5),
                FileView.Medium => VerticalTile(it, 46, 76, 92, maxLines: 2, font: 12.5),
                FileView.Small => HorizontalTile(it, 16, 178, 30, font: 13),
                _ /*List*/ => HorizontalTile(it, 16, double.NaN, 24, font: 13),
            };
            wrap.Children.Add(tile);
        }
        var sv = new ScrollViewer { Content = wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Focus the control on any interaction so KeyDown (Enter to open) works anywhere in the panel,
        // not just on clicked tiles.
        sv.PointerPressed += (_, _) => Focus();
        // Blank-space right-click menu.
        sv.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Right) return;
            // A right-click on blank space clears the selection and opens the menu with no item.
            // Tile right-clicks mark the event handled, so this handler does not run for them.
            SetSelected(null, true);
            PopMenu(null, sv);
        };
        return sv;
    }

    // Themed icon (thumbnail overrides glyph). Folders use B.FolderIcon, files use B.FileIcon.
    IBrush IconBrush(object it) => _isDir(it) ? CtrlUtil.Res("B.FolderIcon", Brushes.Goldenrod) : CtrlUtil.Res("B.FileIcon", Brushes.SteelBlue);
    Control IconControl(object it, double size)
    {
        // A host image, requested at the tile's icon size, takes precedence over the glyph.
        var img = _iconImage?.Invoke(it, size);
        if (img != null)
        {
            return new Image { Source = img, Width = size, Height = size, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        }
        return CtrlUtil.Icon(_iconGlyph(it), size, IconBrush(it));
    }


    // Vertical tile: icon on top, name below (Large / Medium)
    Border VerticalTile(object it, double icon, double cellW, double cellH, int maxLines, double font)
    {
        var i = IconControl(it, icon);
        var name = new TextBlock
        {
            Text = _name(it),
            FontSize = font,
            Foreground = CtrlUtil.Res("B.Text", Brushes.Black),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = maxLines,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = cellW - 16,
        };
        var inner = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, Children = { i, name } };
        var hi = new Border { Padding = new Thickness(6, 6), CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.Transparent, Child = inner };
        // The cell is a fixed-size slot, and the inner border (hi) is the part that shows hover
        // and selection.
        var cell = new Border { Width = cellW, Height = cellH, Margin = new Thickness(2), Background = Brushes.Transparent, Child = hi };
        Wire(cell, hi, it);
        return cell;
    }

    // Horizontal tile: icon on the left, name to the right (Small / List)
    Border HorizontalTile(object it, double icon, double w, double h, double font)
    {
        var i = IconControl(it, icon);
        i.Margin = new Thickness(0, 0, 8, 0);
        var name = new TextBlock
        {
            Text = _name(it),
            FontSize = font,
            Foreground = CtrlUtil.Res("B.Text", Brushes.Black),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            MaxLines = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var inner = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(i, 0); Grid.SetColumn(name, 1);
        inner.Children.Add(i); inner.Children.Add(name);
        var hi = new Border { Padding = new Thickness(8, 0), CornerRadius = new CornerRadius(4),
            Background = Brushes.Transparent, Child = inner, Height = h };
        // A NaN width leaves the tile unsized, so List rows fill the available width.
        if (!double.IsNaN(w)) hi.Width = w;
        var cell = new Border { Margin = new Thickness(2), Background = Brushes.Transparent, Child = hi };
        if (double.IsNaN(w)) cell.HorizontalAlignment = HorizontalAlignment.Stretch;
        Wire(cell, hi, it);
        return cell;
    }

    void Wire(Border cell, Border hi, object it)
    {
        // The highlight border is registered here, not the cell, so selection paint only covers
        // the icon and name area.
        _tiles.Add((it, hi));
        var hoverBg = CtrlUtil.Res("B.SurfaceHover", new SolidColorBrush(Color.Parse("#f2f5fb")));
        // Hover changes only unselected tiles, so the selection colour is never overwritten.
        hi.PointerEntered += (_, _) => { if (_selected != it) hi.Background = hoverBg; };
        hi.PointerExited += (_, _) => { if (_selected != it) hi.Background = Brushes.Transparent; };
        hi.PointerPressed += (_, _) => SetSelected(it, true);
        hi.DoubleTapped += (_, _) => { SetSelected(it, true); ItemActivated?.Invoke(this, EventArgs.Empty); };
        hi.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Right) return;
            SetSelected(it, true);
            // The right-clicked tile is selected first, so the menu it opens refers to that item.
            PopMenu(it, hi);
            e.Handled = true;
        };
    }

    void SetSelected(object? it, bool fire)
    {
        // Re-selecting the current item skips the repaint but can still raise the event.
        if (_selected == it) { if (fire) SelectionChanged?.Invoke(this, EventArgs.Empty); return; }
        _selected = it;
        var sel = CtrlUtil.Res("B.SelBg", new SolidColorBrush(Color.Parse("#d8ecfd")));
        // Every tile is repainted, so this also clears any hover colour left on the tile that was
        // selected before.
        foreach (var (obj, tile) in _tiles) tile.Background = obj == it ? sel : Brushes.Transparent;
        // The table is updated only if it does not already show this item, for example when the
        // change came from the table itself.
        if (Content is DataListView dlv && dlv.SelectedItem != it) dlv.SelectedItem = it;
        if (fire) SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}
