using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia;

// The row builders of the six views, and the list selection they share. Every builder appends
// its row to _rows, so a row's index in _rows is its selection index.
public partial class MainWindow
{
    /// <summary>A row of the detail view: name with icon, size, type, modified.</summary>
    Border MakeRow(Entry e, bool isUp, int index)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(ColDefs), VerticalAlignment = VerticalAlignment.Center };
        var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(IconFor(e, isUp, _compact ? 16 : 20, false));
        name.Children.Add(new TextBlock { Text = e.Name, FontSize = 13.5, Foreground = NameBrush(e, isUp), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = _colW[0] - 48 });
        g.Children.Add(name);
        if (!isUp)
        {
            Cell(g, 1, e.IsDir && !e.IsDrive ? "" : FmtSize(e.Size));
            Cell(g, 2, string.IsNullOrEmpty(e.Info) ? TypeOf(e) : e.Info);
            Cell(g, 3, e.Modified == default ? "" : e.Modified.ToString("yyyy-MM-dd HH:mm"));
        }
        var row = new Border { Height = DetailRowH, CornerRadius = new CornerRadius(4), Margin = new Thickness(4, 0), Child = g };
        row.Classes.Add("row");
        WireRow(row, e, isUp, index);
        return row;
    }

    void Cell(Grid g, int col, string text)
    {
        var tb = new TextBlock { Text = text, FontSize = 12.5, Foreground = _dim, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(tb, col);
        g.Children.Add(tb);
    }

    /// <summary>A row of the list view: small icon and name.</summary>
    Border ListRow(Entry e, bool isUp, int index)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(IconFor(e, isUp, 16, false));
        sp.Children.Add(new TextBlock { Text = e.Name, FontSize = 13, Foreground = NameBrush(e, isUp), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        var row = new Border { Height = ListRowH, CornerRadius = new CornerRadius(4), Margin = new Thickness(4, 0), Child = sp };
        row.Classes.Add("row");
        WireRow(row, e, isUp, index);
        return row;
    }

    /// <summary>A row of the content view: large icon, name and type on the left, date and size on the right.</summary>
    Border ContentRow(Entry e, bool isUp, int index)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(12, 6) };
        g.Children.Add(IconFor(e, isUp, 40, true));
        var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), Spacing = 2 };
        mid.Children.Add(new TextBlock { Text = e.Name, FontSize = 14, Foreground = NameBrush(e, isUp), TextTrimming = TextTrimming.CharacterEllipsis });
        if (!isUp) mid.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(e.Info) ? TypeOf(e) : e.Info, FontSize = 11.5, Foreground = _text3 });
        Grid.SetColumn(mid, 1); g.Children.Add(mid);
        if (!isUp)
        {
            var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 2 };
            if (e.Modified != default) right.Children.Add(new TextBlock { Text = "修改日期: " + e.Modified.ToString("yyyy-MM-dd HH:mm"), FontSize = 11.5, Foreground = _text3, HorizontalAlignment = HorizontalAlignment.Right });
            if (!e.IsDir) right.Children.Add(new TextBlock { Text = "大小: " + FmtSize(e.Size), FontSize = 11.5, Foreground = _text3, HorizontalAlignment = HorizontalAlignment.Right });
            Grid.SetColumn(right, 2); g.Children.Add(right);
        }
        var row = new Border { CornerRadius = new CornerRadius(4), Margin = new Thickness(4, 0), BorderBrush = _soft, BorderThickness = new Thickness(0, 0, 0, 1), Child = g };
        row.Classes.Add("row");
        WireRow(row, e, isUp, index);
        return row;
    }

    /// <summary>
    /// A tile of the icon views: the icon over up to <paramref name="n"/> lines of name, or, for
    /// the small icons view, the icon beside a one-line name.
    /// </summary>
    Border IconTile(Entry e, bool isUp, int index, int icon, int cw, int ch, double font, int n, bool small = false)
    {
        if (!small) return IconCell(IconFor(e, isUp, icon, true), e, isUp, index, cw, ch, n, font);
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(IconFor(e, isUp, icon, false));
        sp.Children.Add(new TextBlock { Text = e.Name, FontSize = font, Foreground = NameBrush(e, isUp), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = cw - icon - 24 });
        var inner = new Border { Padding = new Thickness(6, 2), CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Stretch, Child = sp };
        var cell = new Border { Width = cw, Height = ch, Margin = new Thickness(IconCellGap), Background = Brushes.Transparent, Child = inner };
        WireIconCell(cell, inner, e, isUp, index);
        return cell;
    }

    void WireIconCell(Border cell, Border inner, Entry e, bool isUp, int index)
    {
        inner.Classes.Add("row");
        WireRow(cell, e, isUp, index);
    }

    void BuildIconView(StackPanel panel, List<Entry> list, double icon, double cellW, double cellH, double font, int maxLines, bool horizontal)
    {
        var wp = new WrapPanel { Margin = new Thickness(10) };
        foreach (var e in list) wp.Children.Add(IconTile(e, false, _rows.Count, (int)icon, (int)cellW, (int)cellH, font, maxLines, horizontal));
        panel.Children.Add(wp);
    }

    void BuildListView(StackPanel panel, List<Entry> list)
    {
        foreach (var e in list) panel.Children.Add(ListRow(e, false, _rows.Count));
    }

    void BuildContentView(StackPanel panel, List<Entry> list)
    {
        foreach (var e in list) panel.Children.Add(ContentRow(e, false, _rows.Count));
    }

    /// <summary>A small shortcut arrow over the icon's corner.</summary>
    Control WithLinkBadge(Control icon, double size, bool isLink)
    {
        if (!isLink) return icon;
        var p = new Panel { Width = size, Height = size };
        p.Children.Add(icon);
        p.Children.Add(new Border { Width = size * 0.45, Height = size * 0.45, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Background = Brushes.White, BorderBrush = _dim, BorderThickness = new Thickness(1), Child = new TextBlock { Text = "↗", FontSize = Math.Max(7, size * 0.32), Foreground = _accent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
        return p;
    }

    /// <summary>Marks a cloud item that is being transferred or whose transfer failed.</summary>
    Control WithCloudBadge(Control icon, double size, Entry? e)
    {
        if (e == null || string.IsNullOrEmpty(e.FullPath) || !MountRegistry.IsCloud(e.FullPath)) return icon;
        var state = CloudSyncManager.StateForPath(e.FullPath);
        if (state == CloudSyncManager.PathState.None) return icon;
        var p = new Panel { Width = size, Height = size };
        p.Children.Add(icon);
        p.Children.Add(new TextBlock { Text = state == CloudSyncManager.PathState.Failed ? "!" : "⟳", FontSize = Math.Max(8, size * 0.45), FontWeight = FontWeight.Bold, Foreground = state == CloudSyncManager.PathState.Failed ? Res("B.Warn", Brushes.OrangeRed) : _accent, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom });
        return p;
    }

    // ---------------- Row input ----------------

    /// <summary>
    /// Registers a row and wires its clicks: select (Ctrl toggles, Shift extends), a second slow
    /// click renames, a double click opens, a right click opens the item menu, and a drag carries
    /// the selection out.
    /// </summary>
    void WireRow(Border row, Entry e, bool isUp, int index)
    {
        _rows.Add((row, e, isUp));
        row.PointerPressed += (_, pe) =>
        {
            var pt = pe.GetCurrentPoint(row);
            _pressPt = pe.GetPosition(this);
            _pressArgs = pe;
            _ctxBlank = false;
            if (pe.ClickCount >= 2 && pt.Properties.IsLeftButtonPressed)
            {
                CancelRenameClick();
                pe.Handled = true;
                ActivateRow(e, isUp);
                return;
            }
            if (pt.Properties.IsRightButtonPressed)
            {
                if (!_selIdx.Contains(index)) SelectOnly(index);
                return;
            }
            if (!pt.Properties.IsLeftButtonPressed) return;
            var mods = pe.KeyModifiers;
            if (mods.HasFlag(KeyModifiers.Control))
            {
                // An already selected row is deselected on release unless the press becomes a drag.
                if (_selIdx.Contains(index)) _pendingCtrlToggle = index;
                else { _selIdx.Add(index); _selIndex = index; _anchor = index; CommitSelection(); }
            }
            else if (mods.HasFlag(KeyModifiers.Shift) && _anchor >= 0) MoveFocusTo(index, KeyModifiers.Shift);
            else
            {
                bool wasSoleSelection = _selIdx.Count == 1 && _selIdx.Contains(index) && !isUp;
                if (!_selIdx.Contains(index) || _selIdx.Count > 1) SelectOnly(index);
                if (wasSoleSelection) ScheduleRenameClick(index, e);
            }
            this.FindControl<ScrollViewer>("ListScroll")?.Focus();
        };
        if (!isUp)
            row.AddHandler(ContextRequestedEvent, (_, ce) =>
            {
                ce.Handled = true;
                BuildItemMenu(e.FullPath, e.IsDir).ShowAt(row, true);
            }, RoutingStrategies.Bubble);
        WireRowDrag(row, isUp ? null : e, isUp);
    }

    void ActivateRow(Entry e, bool isUp)
    {
        if (isUp) { GoUp(); return; }
        if (_current == Computer || e.IsDir) Navigate(e.FullPath);
        else OpenFile(e.FullPath);
    }

    void SelectOnly(int index)
    {
        _selIdx.Clear();
        if (index >= 0 && index < _rows.Count && !_rows[index].IsUp) _selIdx.Add(index);
        _selIndex = index; _anchor = index;
        CommitSelection();
    }

    /// <summary>Moves the focused row; Shift extends from the anchor, Ctrl moves focus only.</summary>
    void MoveFocusTo(int idx, KeyModifiers mods)
    {
        if (_rows.Count == 0) return;
        idx = Math.Clamp(idx, 0, _rows.Count - 1);
        if (mods.HasFlag(KeyModifiers.Shift))
        {
            if (_anchor < 0) _anchor = Math.Max(0, _selIndex);
            _selIdx.Clear();
            for (int i = Math.Min(_anchor, idx); i <= Math.Max(_anchor, idx); i++)
                if (!_rows[i].IsUp) _selIdx.Add(i);
            _selIndex = idx;
            CommitSelection();
        }
        else if (mods.HasFlag(KeyModifiers.Control)) { _selIndex = idx; CommitSelection(); }
        else SelectOnly(idx);
        _rows[idx].Panel.BringIntoView();
    }

    /// <summary>Shows the selection on the rows and updates what follows it.</summary>
    void CommitSelection()
    {
        for (int i = 0; i < _rows.Count; i++)
        {
            bool on = _selIdx.Contains(i);
            var b = _rows[i].Panel;
            if (b.Classes.Contains("row")) b.Classes.Set("sel", on);
            if (b.Child is Border inner && inner.Classes.Contains("row")) inner.Classes.Set("sel", on);
        }
        _selected = _selIndex >= 0 && _selIndex < _rows.Count && _selIdx.Contains(_selIndex) ? _rows[_selIndex].Entry
            : SelectedEntries().FirstOrDefault();
        UpdateStatus();
        UpdateCommandStates();
        if (_settings.ShowPreview) UpdatePreview();
    }

    IEnumerable<Entry> SelectedEntries()
    {
        foreach (var i in _selIdx.OrderBy(i => i))
            if (i < _rows.Count && !_rows[i].IsUp && _rows[i].Entry is { } e) yield return e;
    }
}
