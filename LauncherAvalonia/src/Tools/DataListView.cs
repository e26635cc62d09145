using System.Collections;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace LauncherAvalonia.Tools;

/// <summary>
/// Table of rows under a header of <see cref="ListColumn"/>s: a header grid over a ListBox whose
/// rows lay out the same columns. A header click sorts by that column's text, or hands the click
/// to <see cref="ExternalSort"/> when the owner sorts its own list.
/// </summary>
public sealed class DataListView : UserControl
{
    readonly ListColumn[] _cols;
    readonly TextBlock[] _heads;
    readonly ListBox _list = new();
    IEnumerable? _source;
    int _sortCol = -1;
    bool _sortAsc = true;
    bool _resortPending;

    public event EventHandler? SelectionChanged;
    public event EventHandler? RowDoubleTapped;
    public Func<object, PopupFlyoutBase?>? RowMenuProvider { get; set; }
    public Func<PopupFlyoutBase?>? BackgroundMenuProvider { get; set; }
    /// <summary>Column index and ascending; when set, a header click calls it instead of sorting.</summary>
    public Action<int, bool>? ExternalSort { get; set; }
    /// <summary>Per-row text brush; null keeps the default.</summary>
    public Func<object, IBrush?>? RowForeground { get; set; }
    public bool ShowCellTooltips { get; set; }
    /// <summary>True: only a right-click on a row's text or icon opens the row menu; the rest of
    /// the row counts as background.</summary>
    public bool RowMenuHugsText { get; set; }

    public DataListView(params ListColumn[] cols)
    {
        _cols = cols;
        var header = Columns();
        header.Height = 32;
        header.Background = ToolWindow.Brush("B.Surface2", Color.Parse("#f6f7fa"));
        _heads = new TextBlock[cols.Length];
        for (int i = 0; i < cols.Length; i++)
        {
            int col = i;
            _heads[i] = new TextBlock { Text = cols[i].Title, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            var cell = new Border { Background = Brushes.Transparent, Padding = new Thickness(6, 0), Child = _heads[i] };
            // Each press counts (Tapped would swallow a quick second click as a double-tap).
            cell.PointerPressed += (_, e) => { if (e.GetCurrentPoint(cell).Properties.IsLeftButtonPressed) HeaderClick(col); };
            Grid.SetColumn(cell, i);
            header.Children.Add(cell);
        }
        _list.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters = { new Setter(PaddingProperty, new Thickness(0)), new Setter(MinHeightProperty, 26d), new Setter(HeightProperty, 26d) },
        });
        _list.ItemTemplate = new FuncDataTemplate<object>((o, _) => o == null ? null : Row(o));
        _list.SelectionChanged += (_, _) => SelectionChanged?.Invoke(this, EventArgs.Empty);
        _list.DoubleTapped += (_, e) =>
        {
            if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true) != null) RowDoubleTapped?.Invoke(this, EventArgs.Empty);
        };
        _list.ContextRequested += OnContextRequested;
        var dock = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);
        dock.Children.Add(_list);
        Content = dock;
    }

    /// <summary>The rows; an INotifyCollectionChanged source is followed as it changes.</summary>
    public IEnumerable? ItemsSource
    {
        get => _source;
        set
        {
            if (_source is INotifyCollectionChanged old) old.CollectionChanged -= OnSourceChanged;
            _source = value;
            if (_source is INotifyCollectionChanged now) now.CollectionChanged += OnSourceChanged;
            ApplySource();
        }
    }

    public object? SelectedItem
    {
        get => _list.SelectedItem;
        set => _list.SelectedItem = value;
    }

    /// <summary>Marks the sorted column in the header (▲ ascending, ▼ descending).</summary>
    public void SetSortIndicator(int col, bool asc)
    {
        _sortCol = col; _sortAsc = asc;
        for (int i = 0; i < _cols.Length; i++)
            _heads[i].Text = _cols[i].Title + (i == col ? (asc ? " ▲" : " ▼") : "");
    }

    void HeaderClick(int col)
    {
        // A second click on the sorted column reverses it; another column starts ascending.
        bool asc = col != _sortCol || !_sortAsc;
        SetSortIndicator(col, asc);
        if (ExternalSort != null) ExternalSort(col, asc);
        else ApplySource();
    }

    // Only an internally sorted view is a copy that must be rebuilt; otherwise the ListBox
    // follows the collection itself. A burst of adds (search results) re-sorts once.
    void OnSourceChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_sortCol < 0 || ExternalSort != null || _resortPending) return;
        _resortPending = true;
        Dispatcher.UIThread.Post(() => { _resortPending = false; ApplySource(); });
    }

    void ApplySource()
    {
        var sel = _list.SelectedItem;
        if (_source == null || _sortCol < 0 || _sortCol >= _cols.Length || ExternalSort != null) _list.ItemsSource = _source;
        else
        {
            var text = _cols[_sortCol].Text;
            var cmp = StringComparer.CurrentCultureIgnoreCase;
            var rows = _source.Cast<object>();
            _list.ItemsSource = (_sortAsc ? rows.OrderBy(text, cmp) : rows.OrderByDescending(text, cmp)).ToList();
        }
        _list.SelectedItem = sel;
    }

    Grid Columns()
    {
        var g = new Grid();
        foreach (var c in _cols)
            g.ColumnDefinitions.Add(new ColumnDefinition(c.IsStar ? new GridLength(c.StarWeight, GridUnitType.Star) : new GridLength(c.Width)) { MinWidth = c.Min });
        return g;
    }

    Control Row(object o)
    {
        var g = Columns();
        var fg = RowForeground?.Invoke(o);
        for (int i = 0; i < _cols.Length; i++)
        {
            var c = _cols[i];
            var text = c.Text(o);
            var cell = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(6, 0), HorizontalAlignment = c.Align, VerticalAlignment = VerticalAlignment.Center };
            // The icon wins; the glyph (an emoji) stands in when there is none.
            if (c.Icon?.Invoke(o) is { } icon) cell.Children.Add(new Image { Source = icon, Width = 16, Height = 16 });
            else if (c.Glyph?.Invoke(o) is { } glyph) cell.Children.Add(new TextBlock { Text = glyph });
            var tb = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis };
            if (fg != null) tb.Foreground = fg;
            cell.Children.Add(tb);
            if (ShowCellTooltips) ToolTip.SetTip(cell, c.ToolTip?.Invoke(o) ?? text);
            Grid.SetColumn(cell, i);
            g.Children.Add(cell);
        }
        return g;
    }

    void OnContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        var row = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true);
        if (row != null && RowMenuHugsText && e.Source is not TextBlock and not Image) row = null;
        PopupFlyoutBase? menu;
        if (row?.DataContext is { } item)
        {
            _list.SelectedItem = item;
            menu = RowMenuProvider?.Invoke(item);
        }
        else menu = BackgroundMenuProvider?.Invoke();
        if (menu == null) return;
        menu.ShowAt(this, true);
        e.Handled = true;
    }
}
