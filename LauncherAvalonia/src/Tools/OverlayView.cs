/*
 * Shows a frozen screenshot under a dark translucent layer and lets the user pick a region, then
 * annotate it and export it. The user can click to take the window under the cursor or drag out a
 * rectangle. A three-phase state machine (Pick, Selecting, Operate) is driven by the pointer
 * handlers: press records intent, move advances whatever drag is active or updates the hover
 * window, and release commits. In Operate the selection can be moved, resized by border drag or by
 * NudgeResize/NudgeMove, and annotated; annotations stack in a list that Undo pops and that
 * BackToPick or a fresh selection clears. Render and ExportSelection both map DIP coordinates to
 * screenshot pixels through EffX/EffY, so on-screen and exported output cover the same area.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace LauncherAvalonia.Tools;

/// <summary>Frozen-screen selection overlay：停格截图上 拖框/单击窗口×阶段机（选区·放大镜 / 完成态圈注）；
/// 圈注画笔·箭头·框·圆·文字·马赛克(动态像素块)、选区边框拖拽/方向键微调/拖动+尺寸气泡。
/// 导出路径在 DPI 上取像素，输出 PNG 字节。</summary>
internal sealed class OverlayView : Control
{
    /// <summary>
    /// Pick hovers windows and waits for a click or drag; Selecting tracks a rubber-band drag;
    /// Operate holds a committed selection that can be edited and annotated.
    /// </summary>
    public enum Phase { Pick, Selecting, Operate }
    /// <summary>
    /// With None in Operate, presses move or resize the selection or start a new one outside it;
    /// the drawing tools only act inside the selection.
    /// </summary>
    public enum Tool { None, Rect, Ellipse, Arrow, Pen, Text, Mosaic }

    /// <summary>
    /// Evaluated once at type initialization; every text draw checks it, so a missing default font
    /// skips text instead of throwing during render.
    /// </summary>
    internal static readonly bool FontsOk = ProbeFonts();

    private readonly Bitmap? _bg;
    /// <summary>
    /// Read by EffX/EffY only when _bg is null or bounds are zero; PixelAt reads it directly.
    /// </summary>
    private readonly double _scale;              // 截图像素 ÷ DIP（fallback）
    /// <summary>
    /// Row-major, _pxW entries per row; PixelAt reads index iy * _pxW + ix.
    /// </summary>
    private readonly int[]? _px;                 // BGRA 截图像素（拾色器）
    private readonly int _pxW, _pxH;
    /// <summary>
    /// Each entry is an outer window rect with its child rects; WindowAt scans them in list order,
    /// so the order decides which overlapping window wins.
    /// </summary>
    private readonly List<(Rect Outer, Rect[] Inners)> _nodes;  // 窗口树（DIP）

    public Tool CurrentTool { get; set; } = Tool.None;
    public Avalonia.Media.Color CurrentColor { get; set; } = Avalonia.Media.Color.Parse("#e81123");
    /// <summary>
    /// SelectionCommitted fires from EnterOperate, ReturnedToPick from BackToPick, and
    /// SelectionChangedWhileDragging when a left press outside the selection in Operate starts a
    /// new drag.
    /// </summary>
    public event System.Action? SelectionCommitted, ReturnedToPick, SelectionChangedWhileDragging;
    /// <summary>
    /// A public delegate field, not an event, so assigning it replaces any earlier handler; the
    /// press only reports the point and adds no annotation itself.
    /// </summary>
    public System.Action<Point>? TextRequested;
    public event System.Action? ExitRequested;            // Pick 档右键退出
    /// <summary>
    /// Raised on every move, resize step and nudge of the committed selection, so it can fire many
    /// times per drag.
    /// </summary>
    public event System.Action? SelectionGeometryChanged;

    /// <summary>
    /// Meaningful only in Operate; BackToPick resets it to default.
    /// </summary>
    public Rect SelectionDip { get; private set; }
    public Phase CurrentPhase { get; private set; }
    /// <summary>
    /// True while a border edge is held, which keeps the loupe visible during resizing in Operate.
    /// </summary>
    public bool IsResizing => _borderEdge != Edge.None;

    // —— 阶段机可变态 ——
    private bool _selecting, _hasSelection;
    /// <summary>
    /// Raw press point and current drag point; Norm turns them into a positive rectangle whatever
    /// the drag direction.
    /// </summary>
    private Point _selStart, _selEnd;
    /// <summary>
    /// Last known pointer position; read by the render fallback, the loupe and the release handler,
    /// which does not read its own event position.
    /// </summary>
    private Point _cursor;
    /// <summary>
    /// Window under the cursor in Pick; a zero width means not yet computed, and Render then
    /// computes it.
    /// </summary>
    private Rect _hoverRect;
    private Edge _borderEdge = Edge.None;
    private Point _pressPt;
    /// <summary>
    /// Set by a left press in Pick; cleared once the pointer moves more than 4 DIP on either axis,
    /// which turns the press into a drag selection.
    /// </summary>
    private bool _maybeClick;                // 单击 vs 拖拽
    /// <summary>
    /// While _arrowResizing is set, mouse movement no longer calls ResizeBy; it is cleared on
    /// release or on the next border grab.
    /// </summary>
    private bool _arrowResizing, _movingSel;   // 方向键微调边框 / 拖动选区
    /// <summary>
    /// Offset from the selection's top-left to the grab point, so the selection does not jump to
    /// put its corner under the cursor.
    /// </summary>
    private Point _moveGrab;
    // —— 圈注 ——
    private readonly List<Annot> _annots = new();
    /// <summary>
    /// Annotation being drawn; it joins _annots only on release, so Undo cannot remove it mid-drag.
    /// </summary>
    private Annot? _drag;
    /// <summary>
    /// Fixed anchor that Norm pairs with each move point for rect, ellipse and mosaic shapes.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Cached so UpdateCursor builds a new Cursor only when the shape actually changes.
    /// </summary>
    private StandardCursorType _curCursor = StandardCursorType.Cross;

    public OverlayView(Bitmap? bg, double scale, int[]? px, int pxW, int pxH, List<(Rect, Rect[])> nodes)
    {
        _bg = bg; _scale = scale; _px = px; _pxW = pxW; _pxH = pxH; _nodes = nodes;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Cross);
    }

    /// <summary>Bounds 可能因 WM 配置滞后而报与截图不同的逻辑宽，
    /// 直接用 _scale 会把 src 矩形按截图比例偏换算→截图区域向右偏；有 _bg 时优先用实际渲染映射。</summary>
    private double EffX => _bg is not null && Bounds.Width > 0 ? _bg.Size.Width / Bounds.Width : _scale;
    /// <summary>
    /// Example: a 3840-pixel-wide bitmap shown in 1920-DIP bounds gives EffX = 2, whatever _scale
    /// says.
    /// </summary>
    private double EffY => _bg is not null && Bounds.Height > 0 ? _bg.Size.Height / Bounds.Height : _scale;
    /// <summary>
    /// Example: DIP rect (10,20,100,50) with EffX = EffY = 2 becomes source rect (20,40,200,100).
    /// </summary>
    private Rect SrcOf(Rect r) => new(r.X * EffX, r.Y * EffY, r.Width * EffX, r.Height * EffY);
    /// <summary>
    /// Example: a = (50,80), b = (10,20) gives (10,20,40,60).
    /// </summary>
    private static Rect Norm(Point a, Point b) => new(System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y),
        System.Math.Abs(a.X - b.X), System.Math.Abs(a.Y - b.Y));
    /// <summary>
    /// The rect that Render shows undimmed and outlined and whose size the loupe reports.
    /// </summary>
    private Rect ActiveRect() => CurrentPhase switch
    {
        Phase.Selecting => Norm(_selStart, _selEnd),
        Phase.Operate => SelectionDip,
        _ => _hoverRect,   // Pick 档恒有命中窗口·OnPointerMoved 先算后绘
    };
    /// <summary>
    /// True in Pick and Selecting, and in Operate only while a border is held; Render shows the
    /// size bubble exactly when this is false.
    /// </summary>
    private bool ShowLoupe => CurrentPhase != Phase.Operate || IsResizing;

    /// <summary>命中含点的首个节点，再取其中含点且面积最小的子窗口。</summary>
    private Rect WindowAt(Point p)
    {
        // The first node containing p wins; later nodes are never checked even if they also
        // contain p.
        foreach (var (outer, inners) in _nodes)
        {
            if (!outer.Contains(p)) continue;
            var chosen = outer;
            var chosenArea = outer.Width * outer.Height;
            foreach (var inr in inners)
                if (inr.Contains(p))
                {
                    double a = inr.Width * inr.Height;
                    // Strict less-than keeps the outer rect, or the earlier child, when areas are
                    // equal.
                    if (a < chosenArea) { chosen = inr; chosenArea = a; }
                }
            return chosen;
        }
        // With no node under p the whole view is returned, so a Pick click there selects the full
        // view.
        return new Rect(0, 0, Bounds.Width, Bounds.Height);
    }

    /// <summary>拾色器：像素真值（DIP→像素索引）。</summary>
    private Avalonia.Media.Color PixelAt(Point dip)
    {
        if (_px is null) return Colors.Black;
        // Truncating conversion; e.g., DIP (10.6, 5.2) at scale 1.5 gives pixel (15, 7).
        int ix = (int)(dip.X * _scale), iy = (int)(dip.Y * _scale);
        // Points outside the pixel buffer read as black instead of indexing out of range.
        if (ix < 0 || iy < 0 || ix >= _pxW || iy >= _pxH) return Colors.Black;
        int v = _px[iy * _pxW + ix];
        // Red comes from bits 16–23, green from 8–15 and blue from 0–7; the top byte is ignored.
        return Avalonia.Media.Color.FromRgb((byte)((v >> 16) & 0xFF), (byte)((v >> 8) & 0xFF), (byte)(v & 0xFF));
    }

    private void EnterOperate(Rect sel)
    {
        // Rects under 1 DIP on either side are ignored and the phase stays as it was.
        if (sel.Width < 1 || sel.Height < 1) return;
        SelectionDip = sel;
        _hasSelection = true;
        _selecting = false;
        _borderEdge = Edge.None;
        CurrentPhase = Phase.Operate;
        // Raised after the state is set, so handlers already see Operate and the new SelectionDip.
        SelectionCommitted?.Invoke();
        InvalidateVisual();
    }

    public void BackToPick()
    {
        CurrentPhase = Phase.Pick;
        _hasSelection = false;
        _selecting = false;
        _borderEdge = Edge.None;
        SelectionDip = default;
        // Annotations are discarded outright, so they cannot be undone back into view.
        _annots.Clear();
        // Recomputed at once so Pick shows the window under the last cursor position before the
        // pointer moves again.
        _hoverRect = WindowAt(_cursor);
        ReturnedToPick?.Invoke();
        InvalidateVisual();
    }

    // ---------- 选区边框命中与光标 ----------
    private Edge HitEdge(Point p)
    {
        if (!_hasSelection) return Edge.None;
        var r = SelectionDip;
        // 8-DIP tolerance band around the selection; a point outside the band hits no edge.
        bool nearX = p.X >= r.X - 8 && p.X <= r.Right + 8;
        bool nearY = p.Y >= r.Y - 8 && p.Y <= r.Bottom + 8;
        if (!nearX || !nearY) return Edge.None;
        Edge e = Edge.None;
        // Flags combine, so a point near both left and top yields L|T; on a selection narrower
        // than 16 DIP both L and R can be set.
        if (System.Math.Abs(p.X - r.X) <= 8) e |= Edge.L;
        if (System.Math.Abs(p.X - r.Right) <= 8) e |= Edge.R;
        if (System.Math.Abs(p.Y - r.Y) <= 8) e |= Edge.T;
        if (System.Math.Abs(p.Y - r.Bottom) <= 8) e |= Edge.B;
        return e;
    }
    /// <summary>
    /// Combinations not listed, such as L|R on a tiny selection, fall back to Cross.
    /// </summary>
    private static StandardCursorType CursorFor(Edge e) => e switch
    {
        Edge.L | Edge.T => StandardCursorType.TopLeftCorner,
        Edge.R | Edge.B => StandardCursorType.BottomRightCorner,
        Edge.R | Edge.T => StandardCursorType.TopRightCorner,
        Edge.L | Edge.B => StandardCursorType.BottomLeftCorner,
        Edge.L or Edge.R => StandardCursorType.SizeWestEast,
        Edge.T or Edge.B => StandardCursorType.SizeNorthSouth,
        _ => StandardCursorType.Cross,
    };
    private void UpdateCursor(Point p)
    {
        StandardCursorType c = StandardCursorType.Cross;
        // Outside Operate the cursor is always the cross.
        if (CurrentPhase == Phase.Operate)
        {
            // A held edge keeps its resize cursor even after the pointer leaves the band.
            if (_borderEdge != Edge.None) c = CursorFor(_borderEdge);
            else if (CurrentTool == Tool.None)
            {
                Edge e = HitEdge(p);
                if (e != Edge.None) c = CursorFor(e);
                else if (SelectionDip.Contains(p)) c = StandardCursorType.SizeAll;
            }
        }
        if (c != _curCursor) { _curCursor = c; Cursor = new Cursor(c); }
    }

    private void ResizeBy(Point p)
    {
        var r = SelectionDip;
        double x = r.X, y = r.Y, right = r.Right, bottom = r.Bottom;
        // Edges cannot cross and the size stays at least 4 DIP; e.g., with right = 100, dragging
        // the left edge past it stops x at 96.
        if (_borderEdge.HasFlag(Edge.L)) x = System.Math.Min(p.X, right - 4);
        if (_borderEdge.HasFlag(Edge.R)) right = System.Math.Max(p.X, x + 4);
        if (_borderEdge.HasFlag(Edge.T)) y = System.Math.Min(p.Y, bottom - 4);
        if (_borderEdge.HasFlag(Edge.B)) bottom = System.Math.Max(p.Y, y + 4);
        SelectionDip = new Rect(x, y, right - x, bottom - y);
        SelectionGeometryChanged?.Invoke();
    }

    /// <summary>方向键微调主选区大小：默认调<b>右下角</b>，拖边框中则调该边框。</summary>
    public void NudgeResize(double dx, double dy)
    {
        if (CurrentPhase != Phase.Operate) return;
        _arrowResizing = true;  // 方向键=精调语义 → 鼠标漂移不再改边框
        // Example: selection (0,0,100,50), NudgeResize(1,0) with no border held moves right to
        // 101, giving width 101.
        Edge edges = _borderEdge == Edge.None ? (Edge.R | Edge.B) : _borderEdge;
        var r = SelectionDip;
        double x = r.X, y = r.Y, right = r.Right, bottom = r.Bottom;
        if (edges.HasFlag(Edge.L)) x = System.Math.Min(x + dx, right - 4);
        if (edges.HasFlag(Edge.R)) right = System.Math.Max(right + dx, x + 4);
        if (edges.HasFlag(Edge.T)) y = System.Math.Min(y + dy, bottom - 4);
        if (edges.HasFlag(Edge.B)) bottom = System.Math.Max(bottom + dy, y + 4);
        SelectionDip = new Rect(x, y, right - x, bottom - y);
        SelectionGeometryChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>方向键移动主选区（夹在视图内）。</summary>
    public void NudgeMove(double dx, double dy)
    {
        if (CurrentPhase != Phase.Operate) return;
        var r = SelectionDip;
        // Clamps the selection inside the view; if it is wider than the view, Max(0, …) pins x at
        // 0.
        double x = System.Math.Max(0, System.Math.Min(Bounds.Width - r.Width, r.X + dx));
        double y = System.Math.Max(0, System.Math.Min(Bounds.Height - r.Height, r.Y + dy));
        SelectionDip = new Rect(x, y, r.Width, r.Height);
        SelectionGeometryChanged?.Invoke();
        InvalidateVisual();
    }

    public void UndoOrBack()
    {
        // Each call removes one annotation; only when none are left does it drop the selection.
        if (_annots.Count > 0) { Undo(); return; }   // 有标注先撤一笔
        BackToPick();
    }

    // ---------- 阶段机 ----------
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var p = e.GetPosition(this);
        _cursor = p;
        var props = e.GetCurrentPoint(this).Properties;
        if (CurrentPhase == Phase.Pick)
        {
            // A right press in Pick only raises ExitRequested.
            if (props.IsRightButtonPressed) { ExitRequested?.Invoke(); return; }
            if (props.IsLeftButtonPressed) { _pressPt = p; _maybeClick = true; }
        }
        else if (CurrentPhase == Phase.Operate)
        {
            // A right press inside the selection does nothing; outside it discards the selection
            // and its annotations.
            if (props.IsRightButtonPressed) { if (!SelectionDip.Contains(p)) { BackToPick(); return; } }
            else if (props.IsLeftButtonPressed)
            {
                if (CurrentTool == Tool.Text)
                {
                    // Text clicks outside the selection are ignored and never start a border drag
                    // or a new selection.
                    if (SelectionDip.Contains(p)) TextRequested?.Invoke(p);
                    // Text 档禁拖边框/重画
                }
                else if (CurrentTool != Tool.None && SelectionDip.Contains(p))
                {
                    // Drawing tools start only inside the selection; presses outside fall through
                    // to border, move or reselect.
                    StartAnnot(p);
                }
                else
                {
                    Edge e2 = HitEdge(p);
                    // Border hits are tested before the inside test, so the 8-DIP band just inside
                    // an edge resizes instead of moving.
                    if (e2 != Edge.None) { _borderEdge = e2; _arrowResizing = false; }
                    else if (SelectionDip.Contains(p)) { _movingSel = true; _moveGrab = new Point(p.X - SelectionDip.X, p.Y - SelectionDip.Y); }
                    else
                    {
                        // Annotations are cleared at once, even if the release later turns out too
                        // small and returns to Pick.
                        _selecting = true;
                        _hasSelection = false;
                        _selStart = _selEnd = p;
                        _annots.Clear();
                        CurrentPhase = Phase.Selecting;
                        SelectionChangedWhileDragging?.Invoke();  // 改选语义
                    }
                }
            }
        }
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        var p = e.GetPosition(this);
        _cursor = p;
        // The order of checks sets priority: selection drag, annotation, move, border resize, then
        // Pick hover.
        if (_selecting) _selEnd = p;
        else if (_drag is not null) UpdateAnnot(p);
        else if (_movingSel)
        {
            double nx = System.Math.Max(0, System.Math.Min(Bounds.Width - SelectionDip.Width, p.X - _moveGrab.X));
            double ny = System.Math.Max(0, System.Math.Min(Bounds.Height - SelectionDip.Height, p.Y - _moveGrab.Y));
            SelectionDip = new Rect(nx, ny, SelectionDip.Width, SelectionDip.Height);
            SelectionGeometryChanged?.Invoke();
        }
        else if (_borderEdge != Edge.None)
        {
            if (!_arrowResizing) ResizeBy(p);  // 方向键路径不被鼠标漂移打脏
        }
        else if (_maybeClick && CurrentPhase == Phase.Pick)
        {
            // Movement of 4 DIP or less on both axes still counts as a click and keeps updating
            // the hover window.
            if (System.Math.Abs(p.X - _pressPt.X) > 4 || System.Math.Abs(p.Y - _pressPt.Y) > 4)
            { _maybeClick = false; _selecting = true; _selStart = _pressPt; _selEnd = p; CurrentPhase = Phase.Selecting; }
            else _hoverRect = WindowAt(p);
        }
        else if (CurrentPhase == Phase.Pick) _hoverRect = WindowAt(p);
        UpdateCursor(p);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        // The window is taken at _cursor, the last pressed or moved position.
        if (_maybeClick && CurrentPhase == Phase.Pick)
        { _maybeClick = false; EnterOperate(WindowAt(_cursor)); }  // 单击=悬停窗口选中
        else if (_selecting)
        {
            _selecting = false;
            var sel = Norm(_selStart, _selEnd);
            // A drag of 4 DIP or less on either axis goes back to Pick instead of committing.
            if (sel.Width > 4 && sel.Height > 4) EnterOperate(sel);
            else { CurrentPhase = Phase.Pick; _hoverRect = WindowAt(_cursor); }
        }
        else if (_drag is not null) { _annots.Add(_drag); _drag = null; }
        else if (_movingSel) _movingSel = false;
        else if (_borderEdge != Edge.None) { _borderEdge = Edge.None; _arrowResizing = false; }
        // Refreshed so the cursor reflects the new state without waiting for the next move.
        UpdateCursor(_cursor);
        InvalidateVisual();
    }

    /// <summary>
    /// Tool.Text and Tool.None yield a null _drag, so for them move and release treat the press as
    /// plain.
    /// </summary>
    private void StartAnnot(Point p)
    {
        _dragStart = p;
        _drag = CurrentTool switch
        {
            Tool.Rect => new RectAnnot { Rect = new Rect(p, p), Color = CurrentColor },
            Tool.Ellipse => new EllipseAnnot { Rect = new Rect(p, p), Color = CurrentColor },
            Tool.Arrow => new ArrowAnnot { A = p, B = p, Color = CurrentColor },
            Tool.Pen => new PenAnnot { Pts = { p }, Color = CurrentColor },
            Tool.Mosaic => new MosaicAnnot { Rect = new Rect(p, p) },
            _ => null,
        };
    }
    private void UpdateAnnot(Point p)
    {
        switch (_drag)
        {
            // Norm keeps the rect positive when dragging up or left of the anchor.
            case RectAnnot r: r.Rect = Norm(_dragStart, p); break;
            case EllipseAnnot el: el.Rect = Norm(_dragStart, p); break;
            case MosaicAnnot m: m.Rect = Norm(_dragStart, p); break;
            case ArrowAnnot a: a.B = p; break;
            // Each move event appends a point, so stroke density follows the pointer event rate.
            case PenAnnot pen: pen.Pts.Add(p); break;
        }
    }

    public void AddText(Point p, string text)
    {
        // Takes CurrentColor at the time of this call, not at the time of the click.
        _annots.Add(new TextAnnot { P = p, Text = text, Color = CurrentColor });
        InvalidateVisual();
    }

    /// <summary>撤最后一笔圈注（添加栈）。</summary>
    public void Undo()
    {
        // Removes the most recently added annotation, last in first out.
        if (_annots.Count > 0) { _annots.RemoveAt(_annots.Count - 1); InvalidateVisual(); }
    }

    // ---------- 渲染 ----------
    public override void Render(DrawingContext ctx)
    {
        var full = new Rect(Bounds.Size);
        if (_bg is not null) ctx.DrawImage(_bg, new Rect(_bg.Size), full);
        // The dark layer covers the whole view; the active rect is then redrawn undimmed on top of
        // it.
        ctx.FillRectangle(new SolidColorBrush(Avalonia.Media.Color.FromArgb(120, 0, 0, 0)), full);

        // Pick 档悬停兜底：鼠标瞬行先于 Moved
        if (CurrentPhase == Phase.Pick && _hoverRect.Width <= 0) _hoverRect = WindowAt(_cursor);
        // Computed after the Pick fallback above, so Pick never renders a stale zero-sized hover
        // rect.
        var active = ActiveRect();
        bool show = active.Width > 0 && active.Height > 0;
        if (show)
        {
            // Uses SrcOf so the bright copy lines up exactly with the stretched background
            // underneath.
            if (_bg is not null) ctx.DrawImage(_bg, SrcOf(active), active);
            if (CurrentPhase == Phase.Operate)
            {
                // Clipped so strokes reaching past the selection stay out of the dimmed area.
                using (ctx.PushClip(active))
                {
                    // _bg! only quiets the compiler; MosaicAnnot checks bg for null and draws flat
                    // gray instead.
                    foreach (var a in _annots) a.Draw(ctx, _bg!, EffX);
                    _drag?.Draw(ctx, _bg!, EffX);
                }
            }
            var hovering = CurrentPhase == Phase.Pick;  // 悬停高亮：亮蓝加粗 3px
            // The 3-pixel border marks a hovered window in Pick; Selecting and Operate use 1.5.
            var border = new Pen(Brushes.DeepSkyBlue, hovering ? 3 : 1.5);
            ctx.DrawRectangle(null, border, active);
            if (CurrentPhase == Phase.Operate)
                foreach (var h in Handles(active))
                    ctx.DrawRectangle(Brushes.DeepSkyBlue, null, new Rect(h.X - 3, h.Y - 3, 6, 6));

            // 选区尺寸气泡（静止态：非放大镜档）
            if (!ShowLoupe && FontsOk)
            {
                // Shown in screenshot pixels; e.g., 100 × 50 DIP at EffX = EffY = 2 reads "200 ×
                // 100".
                var ft = new FormattedText($"{(int)(active.Width * EffX)} × {(int)(active.Height * EffY)}",
                    System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    Typeface.Default, 12, Brushes.White);
                // The bubble sits 18 DIP above the selection; if that would start above y = 2 it
                // moves just inside the selection's top.
                double bx = active.X, by = active.Y - 18; if (by < 2) by = active.Y + 4;
                ctx.FillRectangle(new SolidColorBrush(Avalonia.Media.Color.FromArgb(180, 0, 0, 0)), new Rect(bx, by, ft.Width + 10, 16));
                ctx.DrawText(ft, new Point(bx + 5, by + 1));
            }
        }

        // Drawn last so the loupe sits above the selection, handles and annotations.
        if (ShowLoupe) DrawLoupe(ctx);
    }

    private static bool ProbeFonts()
    {
        // Reading GlyphTypeface forces font resolution; any exception counts as no usable fonts.
        try { _ = Typeface.Default.GlyphTypeface; return true; } catch { return false; }
    }

    private void DrawLoupe(DrawingContext ctx)
    {
        if (_bg is null) return;
        double loupeWidth = 150, previewHeight = 104, textLeft = 8, loupeHeight = 196;
        double ox = _cursor.X + 18, oy = _cursor.Y + 18;
        // The panel sits 18 DIP right of and below the cursor, flips to the other side on
        // overflow, then is clamped to at least 2 DIP from the edges.
        if (ox + loupeWidth > Bounds.Width) ox = _cursor.X - 18 - loupeWidth;
        if (oy + loupeHeight > Bounds.Height) oy = _cursor.Y - 18 - loupeHeight;
        ox = System.Math.Max(2, ox); oy = System.Math.Max(2, oy);

        var panel = new Rect(ox, oy, loupeWidth, loupeHeight);
        ctx.DrawRectangle(new SolidColorBrush(Avalonia.Media.Color.FromArgb(235, 28, 30, 36)), null, panel, 6, 6);

        var prevRect = new Rect(ox, oy, loupeWidth, previewHeight);
        // 光标周围小块放大至填满 150×104
        double dipW = 18.75, dipH = dipW * (previewHeight / loupeWidth);  // 保持框比=预览盒比，避免放大条纹
        var srcRect = SrcOf(new Rect(_cursor.X - dipW / 2, _cursor.Y - dipH / 2, dipW, dipH));
        // Nearest-neighbor sampling keeps each screenshot pixel as a sharp square instead of a
        // blur.
        using (ctx.PushClip(prevRect))
        using (ctx.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = Avalonia.Media.Imaging.BitmapInterpolationMode.None }))
            ctx.DrawImage(_bg, srcRect, prevRect);
        var line = new Pen(new SolidColorBrush(Avalonia.Media.Color.FromArgb(200, 0, 200, 255)), 1);
        // The crosshair marks the preview center, the point whose color PixelAt samples.
        ctx.DrawLine(line, new Point(prevRect.Center.X, prevRect.Y), new Point(prevRect.Center.X, prevRect.Bottom));
        ctx.DrawLine(line, new Point(prevRect.X, prevRect.Center.Y), new Point(prevRect.Right, prevRect.Center.Y));
        ctx.DrawRectangle(null, new Pen(Brushes.White, 1), prevRect);

        var px = PixelAt(_cursor);
        var sel = ActiveRect();
        // These hints are user-facing text; the first info line is drawn larger and in gold.
        string stage = CurrentPhase switch { Phase.Pick => "单击截窗口·拖动截区域", Phase.Selecting => "松开鼠标完成框选", _ => "方向键调整大小" };
        var infoLines = new[]
        {
            $"{stage}",
            $"{(int)(sel.Width * EffX)} × {(int)(sel.Height * EffY)}",
            $"坐标 {(int)(_cursor.X * EffX)}, {(int)(_cursor.Y * EffY)}",
            $"RGB {px.R},{px.G},{px.B}",
        };
        double y = oy + previewHeight + 6;
        // Without fonts the loop draws nothing and y stays put, so the swatch sits right under the
        // preview.
        for (int i = 0; FontsOk && i < infoLines.Length; i++)
        {
            var ft = new FormattedText(infoLines[i], System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                Typeface.Default, i == 0 ? 12.5 : 12, i == 0 ? Brushes.Gold : Brushes.White);
            ctx.DrawText(ft, new Point(ox + textLeft, y));
            y += 16;
        }
        var swatch = new Rect(ox + textLeft, y + 1, 12, 12);
        ctx.FillRectangle(new SolidColorBrush(px), swatch);
        ctx.DrawRectangle(null, new Pen(Brushes.White, 1), swatch);
        if (FontsOk)
        {
            // The sampled color as two-digit uppercase hex per channel, next to the swatch.
            var hexText = new FormattedText($"#{px.R:X2}{px.G:X2}{px.B:X2}", System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Typeface.Default, 12, Brushes.White);
            ctx.DrawText(hexText, new Point(ox + textLeft + 18, y));
        }
    }

    /// <summary>
    /// Eight handle points: four corners, then top and bottom midpoints, then left and right
    /// midpoints; they are only drawn, and hit testing uses HitEdge.
    /// </summary>
    private static IEnumerable<Point> Handles(Rect r)
    {
        yield return r.TopLeft; yield return r.TopRight; yield return r.BottomLeft; yield return r.BottomRight;
        yield return new Point(r.Center.X, r.Y); yield return new Point(r.Center.X, r.Bottom);
        yield return new Point(r.X, r.Center.Y); yield return new Point(r.Right, r.Center.Y);
    }

    /// <summary>确认区域：选区原图 + 圈注（坐标平移）渲染→PNG 字节（DPI 取像素）。</summary>
    public byte[] ExportSelection()
    {
        var sel = SelectionDip;
        // Returns an empty array when there is no usable selection, e.g. after BackToPick.
        if (sel.Width < 1 || sel.Height < 1) return System.Array.Empty<byte>();
        var src = SrcOf(sel);
        // Rounds to whole pixels, at least 1; e.g., 100.4 DIP at EffX 2 is 200.8, giving 201.
        int pw = System.Math.Max(1, (int)System.Math.Round(src.Width)), ph = System.Math.Max(1, (int)System.Math.Round(src.Height));
        // k comes from the rounded pixel width, so annotations scale to match the rounded output
        // exactly.
        double k = sel.Width > 0 ? pw / sel.Width : EffX;
        double ky = sel.Height > 0 ? ph / sel.Height : EffY;
        // At 96 DPI one drawing unit is one pixel of the target.
        var rtb = new RenderTargetBitmap(new PixelSize(pw, ph), new Avalonia.Vector(96, 96));
        using (var dc = rtb.CreateDrawingContext())
        {
            if (_bg is not null) dc.DrawImage(_bg, src, new Rect(0, 0, pw, ph));
            // Translation applies before scaling; e.g., sel.X = 100, k = 2 maps DIP x = 150 to
            // (150 − 100) × 2 = 100 px.
            using (dc.PushTransform(Matrix.CreateTranslation(-sel.X, -sel.Y) * Matrix.CreateScale(k, ky)))
                foreach (var a in _annots) a.Draw(dc, _bg!, k);
        }
        using var ms = new System.IO.MemoryStream();
        rtb.Save(ms);
        return ms.ToArray();
    }

    // ---------- 圈注 ----------
    [System.Flags]
    private enum Edge { None, L = 1, R = 2, T = 4, B = 8 }
    /// <summary>
    /// Annotation coordinates are view DIP; scale maps them to screenshot pixels for drawing that
    /// reads bg, which only MosaicAnnot does.
    /// </summary>
    private abstract class Annot { public Avalonia.Media.Color Color; public abstract void Draw(DrawingContext ctx, Bitmap bg, double scale); }
    private sealed class RectAnnot : Annot { public Rect Rect;
        /// <summary>
        /// Fixed 3-unit stroke; in export the scale transform widens it in proportion.
        /// </summary>
        public override void Draw(DrawingContext ctx, Bitmap bg, double scale) => ctx.DrawRectangle(null, new Pen(new SolidColorBrush(Color), 3), Rect); }
    private sealed class EllipseAnnot : Annot { public Rect Rect;
        public override void Draw(DrawingContext ctx, Bitmap bg, double scale)
        { var c = Rect.Center; ctx.DrawEllipse(null, new Pen(new SolidColorBrush(Color), 3), c, Rect.Width / 2, Rect.Height / 2); } }
    private sealed class ArrowAnnot : Annot { public Point A, B;
        public override void Draw(DrawingContext ctx, Bitmap bg, double scale)
        {
            var pen = new Pen(new SolidColorBrush(Color), 3);
            ctx.DrawLine(pen, A, B);
            // Two head strokes 14 units long, each turned 0.5 radian off the reversed shaft; with
            // A equal to B, Atan2 gives 0 and the head points left.
            double ang = System.Math.Atan2(B.Y - A.Y, B.X - A.X), head = 14;
            var p1 = new Point(B.X - head * System.Math.Cos(ang - 0.5), B.Y - head * System.Math.Sin(ang - 0.5));
            var p2 = new Point(B.X - head * System.Math.Cos(ang + 0.5), B.Y - head * System.Math.Sin(ang + 0.5));
            ctx.DrawLine(pen, B, p1); ctx.DrawLine(pen, B, p2);
        } }
    private sealed class PenAnnot : Annot { public List<Point> Pts = new();
        public override void Draw(DrawingContext ctx, Bitmap bg, double scale)
        { var pen = new Pen(new SolidColorBrush(Color), 3) { LineJoin = PenLineJoin.Round, LineCap = PenLineCap.Round };
          // Joins consecutive points; a single-point stroke from a click without movement draws
          // nothing.
          for (int i = 1; i < Pts.Count; i++) ctx.DrawLine(pen, Pts[i - 1], Pts[i]); } }
    private sealed class TextAnnot : Annot { public Point P; public string Text = "";
        public override void Draw(DrawingContext ctx, Bitmap bg, double scale)
        { if (!FontsOk) return;
          var ft = new FormattedText(Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
              Typeface.Default, 18, new SolidColorBrush(Color));
          ctx.DrawText(ft, P); } }
    /// <summary>马赛克/像素化：源裁切的动态小块重上采样（块大≈10 DIP）。</summary>
    private sealed class MosaicAnnot : Annot { public Rect Rect;
        public override void Draw(DrawingContext ctx, Bitmap bg, double scale)
        {
            // Missing bitmap or a rect under 2 DIP on either side gives a flat gray fill.
            if (bg is null || Rect.Width < 2 || Rect.Height < 2) { ctx.FillRectangle(new SolidColorBrush(Avalonia.Media.Color.FromRgb(120, 120, 120)), Rect); return; }
            // One scale is used on both axes; Render passes EffX, and export passes k.
            var src = new Rect(Rect.X * scale, Rect.Y * scale, Rect.Width * scale, Rect.Height * scale);
            // About one block per 10 DIP; e.g., a 95 × 42 DIP rect gives 9 × 4 blocks.
            int sw = System.Math.Max(1, (int)(Rect.Width / 10)), sh = System.Math.Max(1, (int)(Rect.Height / 10));
            // The source is first shrunk into this tiny bitmap, then blown back up.
            using var small = new RenderTargetBitmap(new PixelSize(sw, sh), new Avalonia.Vector(96, 96));
            using (var sctx = small.CreateDrawingContext())
                sctx.DrawImage(bg, src, new Rect(0, 0, sw, sh));
            // Nearest-neighbor upscaling turns each pixel of the tiny bitmap into a solid block.
            using (ctx.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = Avalonia.Media.Imaging.BitmapInterpolationMode.None }))
                ctx.DrawImage(small, new Rect(0, 0, sw, sh), Rect);  // 无插值邻近上采样=块效果
        } }
}
