/*
 * Builds a scrollable sidebar with a quick-access header, flat favorite rows, a drives header and
 * an expandable folder tree per drive. Every clickable row goes through HookRow, which records it
 * in _rows and in _byPath under its normalized path. ApplyHighlight uses those two records to
 * paint the row matching SelectedPath. Tree nodes list their subfolders the first time their
 * chevron is expanded, and the new rows register the same way. Row clicks raise NavigateRequested
 * with the row's path, while chevron clicks only toggle the node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace LauncherAvalonia.Controls;

/// <summary>
/// Left sidebar for the custom file/folder picker: "快速访问" (pinned Favorites) over "此电脑"
/// (drives). Clicking a row fires NavigateRequested (raised even when already selected, so re-click
/// on "桌面" still opens it).
/// </summary>
public sealed class PlacesSidebar : Border
{
    private readonly StackPanel _root;
    /// <summary>
    /// Every registered row, kept so ApplyHighlight can repaint all of them at once.
    /// </summary>
    private readonly List<Border> _rows = new();
    /// <summary>
    /// Keyed case-insensitively by normalized path. When a favorite and a tree node share a path,
    /// the row registered later replaces the earlier one and is the one that gets highlighted.
    /// </summary>
    private readonly Dictionary<string, Border> _byPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The highlighted row; the hover handlers leave its background alone.
    /// </summary>
    private Border? _selRow;
    private string? _selected;

    /// <summary>单击文件夹条目时触发，传入对应路径。</summary>
    public event Action<string>? NavigateRequested;

    /// <summary>
    /// Write-only; each assignment repaints at once, and a path with no registered row clears the
    /// highlight.
    /// </summary>
    public string? SelectedPath { set { _selected = value; ApplyHighlight(); } }

    public PlacesSidebar()
    {
        Width = 172;
        Background = CtrlUtil.Res("B.Surface2", Brushes.WhiteSmoke);
        _root = new StackPanel { Margin = new Avalonia.Thickness(0, 4, 0, 8) };
        Child = new ScrollViewer { Content = _root, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Build();
    }

    private void Build()
    {
        _root.Children.Clear();
        // The registries are reset along with the visuals so no stale rows keep receiving
        // highlight.
        _rows.Clear(); _byPath.Clear(); _selRow = null;

        _root.Children.Add(Header(0xE734, "快速访问", CtrlUtil.Res("B.Accent", Brushes.RoyalBlue), "\0::快速访问::"));
        foreach (var (name, path) in CtrlUtil.Favorites())
            _root.Children.Add(Leaf(name, path, 0xE8B7, CtrlUtil.Res("B.FolderIcon", Brushes.Goldenrod), 0));
        _root.Children.Add(Header(0xEC4E, "此电脑", CtrlUtil.Res("B.Text2", Brushes.Gray), "\0::此电脑::"));
        foreach (var (name, path) in CtrlUtil.Drives())
            _root.Children.Add(TreeNode(name, path, 0));

        ApplyHighlight();
    }

    /// <summary>可点击的分区头部（navPath 非 null 即特殊入口如 "\0::此电脑::"/"\0::快速访问::"）。</summary>
    private Control Header(int cp, string title, IBrush color, string? navPath = null)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 8 };
        p.Children.Add(CtrlUtil.Icon(cp, 14, color));
        p.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold, FontSize = 13, Foreground = CtrlUtil.Res("B.Text3", Brushes.Gray) });
        var border = new Border { Padding = new Avalonia.Thickness(10, 8, 8, 4), CornerRadius = new Avalonia.CornerRadius(4), Background = Brushes.Transparent, Child = p };
        if (navPath != null)
        {
            border.Cursor = new Cursor(StandardCursorType.Hand);
            HookRow(border, navPath);
            // Headers navigate only when given a navPath, and they join the highlight registry
            // under that path.
            border.PointerPressed += (_, _) => NavigateRequested?.Invoke(navPath);
        }
        return border;
    }

    /// <summary>快速访问的扁平收藏行（路径固定，无可展开的树，区别于 TreeNode）。</summary>
    private Border Leaf(string name, string path, int cp, IBrush iconColor, int indent)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 8 };
        p.Children.Add(CtrlUtil.Icon(cp, 16, iconColor));
        p.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, FontSize = 14.5, Foreground = CtrlUtil.Res("B.Text", Brushes.Black), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
        // Each indent level adds 14 px. Leaf rows start at 10 px, while tree rows start at 6 px
        // because their chevron takes up space.
        var border = new Border { Padding = new Avalonia.Thickness(10 + indent * 14, 5, 8, 5), CornerRadius = new Avalonia.CornerRadius(4), Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand), Child = p };
        HookRow(border, path);
        border.PointerPressed += (_, _) => NavigateRequested?.Invoke(path);
        return border;
    }

    /// <summary>可展开树节点：返回列容器（行 + 折叠式子区），子区需懒加载。</summary>
    private Control TreeNode(string name, string path, int indent)
    {
        // Stays hidden, and empty until first expanded, so drives are not enumerated at startup.
        var childHost = new StackPanel { IsVisible = false };
        var chev = GlyphIcon.Make(0xE70D, 10, CtrlUtil.Res("B.Text3", Brushes.Gray));
        var chevHost = new Border { Width = 18, Height = 18, Background = Brushes.Transparent,
                                    Cursor = new Cursor(StandardCursorType.Hand), Child = chev };
        SetChevron(chev, false);
        var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 6 };
        p.Children.Add(chevHost);
        p.Children.Add(CtrlUtil.Icon(0xE8B7, 16, CtrlUtil.Res("B.FolderIcon", Brushes.Goldenrod)));
        p.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, FontSize = 14.5, Foreground = CtrlUtil.Res("B.Text", Brushes.Black), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
        var row = new Border { Padding = new Avalonia.Thickness(6 + indent * 14, 5, 8, 5), CornerRadius = new Avalonia.CornerRadius(4), Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand), Child = p };
        HookRow(row, path);
        // Captured per node: collapsing only hides the children, and a later expand reuses them
        // without enumerating again.
        bool expanded = false, loaded = false;
        row.PointerPressed += (_, _) => NavigateRequested?.Invoke(path);
        chevHost.PointerPressed += (_, e) =>
        {
            expanded = !expanded;
            childHost.IsVisible = expanded;
            SetChevron(chev, expanded);
            if (expanded && !loaded)
            {
                loaded = true;
                LoadChildren(path, indent + 1, childHost);
                // The new rows have just been registered, so the highlight is reapplied in case
                // the selected path lies in this subtree.
                ApplyHighlight();
            }
            // Marking the press handled stops it bubbling to the row, so toggling does not also
            // navigate.
            e.Handled = true;
        };
        var col = new StackPanel();
        col.Children.Add(row);
        col.Children.Add(childHost);
        return col;
    }

    private static void SetChevron(Control icon, bool expanded)
    {
        icon.RenderTransformOrigin = Avalonia.RelativePoint.Center;
        // A collapsed node shows the glyph turned 90 degrees counter-clockwise; an expanded one
        // shows it unrotated.
        icon.RenderTransform = expanded ? null : new RotateTransform(-90);
    }

    /// <summary>enumerate one directory level, skipping hidden/system, cap 500.</summary>
    private void LoadChildren(string path, int indent, StackPanel host)
    {
        List<string> subs;
        try
        {
            // Inaccessible, hidden and system folders are skipped during enumeration itself.
            var opts = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };
            // Names starting with '.' are filtered out too. The 500 cap applies after sorting, so
            // the first 500 names alphabetically are shown.
            subs = Directory.EnumerateDirectories(path, "*", opts)
                      .Where(d =>
                      {
                          var name = Path.GetFileName(d);
                          return !string.IsNullOrEmpty(name) && !name.StartsWith('.');
                      })
                      .OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase).Take(500).ToList();
        }
        catch { subs = new List<string>(); }

        if (subs.Count == 0)
        {
            // The placeholder's margin follows the indent so it lines up under the expanded node.
            host.Children.Add(new TextBlock { Text = "(空)", FontSize = 12, Foreground = CtrlUtil.Res("B.Text3", Brushes.Gray), Margin = new Avalonia.Thickness(10 + indent * 14, 3, 0, 3) });
            return;
        }
        foreach (var d in subs)
            host.Children.Add(TreeNode(Path.GetFileName(d)!, d, indent));
    }

    private void HookRow(Border b, string path)
    {
        // Hover colouring skips the selected row so its highlight is not wiped on pointer exit.
        b.PointerEntered += (_, _) => { if (b != _selRow) b.Background = CtrlUtil.Res("B.SurfaceHover", Brushes.WhiteSmoke); };
        b.PointerExited  += (_, _) => { if (b != _selRow) b.Background = Brushes.Transparent; };
        _rows.Add(b);
        _byPath[CtrlUtil.Norm(path)] = b;
    }

    private void ApplyHighlight()
    {
        var sel = CtrlUtil.Res("B.SelBg", Brushes.LightBlue);
        Border? hit = null;
        if (_selected != null) _byPath.TryGetValue(CtrlUtil.Norm(_selected), out hit);
        _selRow = hit;
        // Every row is repainted, which also clears any leftover hover colour; when nothing
        // matches, no row is highlighted.
        foreach (var b in _rows) b.Background = b == hit ? sel : Brushes.Transparent;
    }
}
