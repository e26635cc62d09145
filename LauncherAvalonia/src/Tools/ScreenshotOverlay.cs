/*
 * Freezes the whole virtual desktop into a bitmap before the overlay appears, then covers every
 * screen with a borderless topmost window so the user selects and annotates over that still image.
 * The constructor grabs pixels per OS: Windows interop also returns pixel data and the window tree
 * used for snapping, Linux tries a native X11 grab then command-line tools, and macOS runs
 * screencapture. It hands the result to OverlayView and wires that view's events to a toolbar on a
 * Canvas layered above it. Finish renders the selection to PNG, closes the window, then passes the
 * bytes to one of the public callbacks. A static helper also puts a PNG on the Linux clipboard
 * through external tools.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace LauncherAvalonia.Tools
{
    public sealed class ScreenshotOverlay : Window
    {
        /// <summary>
        /// Holds the toolbar and the in-place text boxes; it is added to the Grid after _view, so
        /// it is drawn above the view and its coordinates are the window's DIPs.
        /// </summary>
        private readonly Canvas _ui = new Canvas();
        private readonly OverlayView _view;
        private StackPanel _toolbar;
        /// <summary>
        /// Primary screen DIP scale, fixed in the constructor; it converts physical-pixel bounds
        /// and window rects to the overlay's logical coordinates.
        /// </summary>
        private readonly double _scale;
        /// <summary>
        /// True only when some grab returned bytes that decoded into a Bitmap; the window is still
        /// built when it is false.
        /// </summary>
        public bool CaptureOk { get; private set; }

        // 选区完成后的出口(复制/保存/OCR/翻译/入库)。窗口关闭前先把标注后的位图渲出来交给这些回调。
        public Action<byte[]> OnCopy, OnSave, OnOcr, OnTranslate, OnSaveToKb;

        public ScreenshotOverlay()
        {
            // Removing the toolbar and nulling the field keeps the null checks in ShowToolbar,
            // PositionToolbar and the geometry handler consistent.
            void HideToolbar()
            {
                if (_toolbar != null)
                {
                    _ui.Children.Remove(_toolbar);
                    _toolbar = null;
                }
            }

            // Must run first: Position, Width, Height and Phys all depend on these bounds and on
            // the _scale it fills.
            var b = VirtualDesktopBounds(out _scale); // 虚拟桌面物理像素边界

            // ———— 冻结桌面 + 窗口枚举(物理像素) ————
            byte[] rgba = Array.Empty<byte>(); int[] order = null; int rw = 0, rh = 0;
            // One entry per top-level window, holding its rect and its child rects, all in
            // overlay-local DIPs; the list stays empty off Windows.
            var windows = new List<(Avalonia.Rect win, Avalonia.Rect[] kids)>();
            if (OperatingSystem.IsWindows())
            {
                (rgba, order, rw, rh) = Platform.Windows.ScreenInterop.CaptureScreenEx(b.X, b.Y, b.Width, b.Height);
                foreach (var top in Platform.Windows.WindowEnum.TopLevelTree())
                {
                    var kids = new Avalonia.Rect[top.Children.Count];
                    // Phys divides by _scale, which is already set above.
                    for (int i = 0; i < kids.Length; i++) kids[i] = Phys(top.Children[i], b);
                    windows.Add((Phys(top.Rect, b), kids));
                }
            }
            else if (OperatingSystem.IsLinux())
                rgba = LinuxGrabFullScreen(b);
            else if (OperatingSystem.IsMacOS())
                rgba = MacGrabFullScreen(b);

            Bitmap bmp = null;
            // An empty array means every grab failed, so bmp stays null and OverlayView receives
            // no image.
            if (rgba.Length > 0)
                using (var ms = new MemoryStream(rgba)) bmp = new Bitmap(ms);
            CaptureOk = bmp != null;
            // Only the Windows grab hands back the pixels; elsewhere the colour picker reads them
            // from the decoded screenshot.
            if (bmp != null && order == null) (order, rw, rh) = PixelsOf(bmp);

            WindowDecorations = WindowDecorations.None;
            Topmost = true;
            CanResize = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Position takes physical pixels while Width and Height are DIPs, hence the division;
            // bounds of 3840x1080 at scale 1.5 give a 2560x720 DIP window.
            Position = b.Position;
            Width = b.Width / _scale;
            Height = b.Height / _scale;
            Background = Brushes.Black;
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Cross);

            // order, rw and rh are still null and zero when no bitmap was decoded.
            _view = new OverlayView(bmp, _scale, order, rw, rh, windows);
            _view.SelectionCommitted += ShowToolbar;
            _view.ReturnedToPick += HideToolbar;                   // 回到拾取:作废旧工具栏(之后重建)
            _view.SelectionChangedWhileDragging += HideToolbar;    // 拖拽中重画选区:先藏工具栏
            _view.ExitRequested += Close;
            // 选区被鼠标拖动/方向键微调: 若工具栏已开则**跟随重新定位**而不是隐藏,用户不必每次先双击收回去。
            _view.SelectionGeometryChanged += () => { if (_toolbar != null) PositionToolbar(); };

            // Double-tap copies only in the Operate phase with no drawing tool active, so
            // double-clicks made while annotating do not end the capture.
            _view.DoubleTapped += (_, _) =>
            {
                if (_view.CurrentPhase == OverlayView.Phase.Operate && _view.CurrentTool == OverlayView.Tool.None)
                    Finish(OnCopy);
            };

            var stack = new Grid();
            stack.Children.Add(_view);
            stack.Children.Add(_ui);
            Content = stack;

            KeyDown += (_, e) =>
            {
                // Escape closes without calling any callback, so nothing is exported.
                if (e.Key == Avalonia.Input.Key.Escape) { Close(); return; }
                if (e.Key is Avalonia.Input.Key.Enter)
                {
                    if (_view.CurrentPhase == OverlayView.Phase.Operate) Finish(OnCopy);
                    return;
                }
                // Ctrl+Z calls Undo, whereas the toolbar's undo button calls UndoOrBack.
                if (e.Key == Avalonia.Input.Key.Z && e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control))
                { _view.Undo(); return; }
                // 方向键: 仅在操作阶段生效,移动选区;正在调整大小时改为微调尺寸。
                if (e.Key is Avalonia.Input.Key.Left or Avalonia.Input.Key.Right or Avalonia.Input.Key.Up or Avalonia.Input.Key.Down)
                {
                    if (_view.CurrentPhase == OverlayView.Phase.Operate)
                    {
                        // Each press gives one unit on one axis, e.g. Left is dx -1, dy 0; Up is
                        // dx 0, dy -1.
                        double dx = e.Key == Avalonia.Input.Key.Left ? -1 : (e.Key == Avalonia.Input.Key.Right ? 1 : 0);
                        double dy = e.Key == Avalonia.Input.Key.Up ? -1 : (e.Key == Avalonia.Input.Key.Down ? 1 : 0);
                        if (_view.IsResizing) _view.NudgeResize(dx, dy);
                        else                  _view.NudgeMove(dx, dy);
                        e.Handled = true;
                    }
                    // Outside Operate the arrow key is left unhandled and nothing moves.
                    return;
                }
            };
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // The cross cursor is replaced before the window closes.
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow);
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (OperatingSystem.IsMacOS())
                Platform.Mac.MacCursor.ResetToArrow(); // 主动把光标恢复成箭头
        }

        private Avalonia.PixelRect VirtualDesktopBounds(out double scale)
        {
            // 虚拟桌面边界 = 所有屏 Bounds 的并集(主屏可能落在右侧/下方,只用主屏 Bounds 会漏掉其它屏)。
            // 同时取主屏的 DIP 缩放,让浮层窗口是那个逻辑尺寸。
            var screens = Screens.All;
            // Falls back to the first screen when no primary is reported; with no screens at all
            // the scale becomes 1.0.
            var primary = Screens.Primary ?? (screens.Count > 0 ? screens[0] : null);
            scale = primary?.Scaling ?? 1.0;
            // With no screens, a fixed 1920x1080 rectangle at the origin is used.
            if (screens.Count == 0) return new Avalonia.PixelRect(0, 0, 1920, 1080);
            // Union example: screens at (0,0,1920,1080) and (-1280,-200,1280,1024) give x1 -1280,
            // y1 -200, x2 1920, y2 1080, i.e. the rect (-1280,-200,3200,1280).
            int x1 = int.MaxValue, y1 = int.MaxValue, x2 = int.MinValue, y2 = int.MinValue;
            foreach (var s in screens)
            {
                var r = s.Bounds;
                x1 = Math.Min(x1, r.X); y1 = Math.Min(y1, r.Y);
                x2 = Math.Max(x2, r.X + r.Width); y2 = Math.Max(y2, r.Y + r.Height);
            }
            return new Avalonia.PixelRect(x1, y1, x2 - x1, y2 - y1);
        }

        private void ShowToolbar()
        {
            // Every commit builds a fresh bar; removing the previous one first keeps only one on
            // the canvas.
            if (_toolbar != null) _ui.Children.Remove(_toolbar);
            _toolbar = BuildToolbar();
            _ui.Children.Add(_toolbar);
            // Positioning runs after the bar is added so its measured size is available.
            PositionToolbar();
        }

        // ——— 全屏冻结抓取 ———
        private static byte[] LinuxGrabFullScreen(Avalonia.PixelRect b)
        {
            // 先走原生 X11 抓屏;拿不到再回落到命令行截屏工具链。
            var grabbed = Platform.Linux.X11ScreenGrab.Grab(b.X, b.Y, b.Width, b.Height);
            if (grabbed.Length > 0) return grabbed;
            // One temp path per call, shared by all candidates; TryGrab deletes any leftover file
            // before each attempt, and the finally block removes it.
            var tmp = Path.Combine(Path.GetTempPath(), $"le-shot-{Guid.NewGuid():N}.png");
            // The WxH+X+Y geometry is passed only to maim; the other tools capture the whole
            // screen or output rather than exactly these bounds.
            string geom = $"{b.Width}x{b.Height}+{b.X}+{b.Y}";
            // 逐个试(各发行版预装工具不一样)。
            var candidates = new[]
            {
                (exe: "maim",            args: new[]{"-g", geom, tmp}),           // X11
                (exe: "scrot",           args: new[]{"-o", tmp}),                 // X11,截全屏
                (exe: "import",          args: new[]{"-window", "root", tmp}),    // ImageMagick,截 X display root
                (exe: "gnome-screenshot", args: new[]{"-f", tmp}),                // GNOME
                (exe: "spectacle",       args: new[]{"-b", "-n", "-o", tmp}),    // KDE
                (exe: "grim",            args: new[]{tmp}),                       // Wayland(wlroots/sway),截整个输出
            };
            try
            {
                // The first tool that succeeds wins, so the array order is the order of
                // preference.
                foreach (var (exe, args) in candidates)
                    if (TryGrab(exe, args, tmp, out var bytes)) return bytes;
                return Array.Empty<byte>();
            }
            finally { try { File.Delete(tmp); } catch { } }
        }

        private static byte[] MacGrabFullScreen(Avalonia.PixelRect b)
        {
            var tmp = Path.Combine(Path.GetTempPath(), $"le-shot-{Guid.NewGuid():N}.png");
            try
            {
                // `-x` 静默(不响快门) `-C` 捕获光标 `-t png` 显式指定输出格式。
                if (TryGrab("/usr/sbin/screencapture", new[]{"-x", "-C", "-t", "png", tmp}, tmp, out var bytesA)) return bytesA;
                if (TryGrab("screencapture",            new[]{"-x", "-C", "-t", "png", tmp}, tmp, out var bytesB)) return bytesB;
                return Array.Empty<byte>();
            }
            finally { try { File.Delete(tmp); } catch { } }
        }

        /// <summary>
        /// Returns true only if the process starts, exits within 6 seconds with code 0 and leaves a
        /// non-empty file; every failure yields false and an empty array.
        /// </summary>
        private static bool TryGrab(string exe, string[] args, string outFile, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            // Deleting any stale output keeps a file from an earlier tool from being taken as this
            // tool's result.
            try { if (File.Exists(outFile)) File.Delete(outFile); } catch { }
            try
            {
                var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
                // ArgumentList passes each argument separately, so paths with spaces need no
                // quoting.
                foreach (var a in args) psi.ArgumentList.Add(a);
                using var p = Process.Start(psi);
                if (p == null) return false;
                // A tool still running after 6 seconds is killed and counted as a failure.
                if (!p.WaitForExit(6000)) { try { p.Kill(); } catch { } return false; }
                if (p.ExitCode != 0 || !File.Exists(outFile)) return false;
                bytes = File.ReadAllBytes(outFile);
                return bytes.Length > 0;
            }
            catch { /* Process.Start 找不到/启动失败:绝不能让异常传出去(在构造函数里同步调用) */ return false; }
        }

        // Linux: 把 PNG 写到剪贴板——优先 xclip(X11)/wl-copy(Wayland),都没装就返回 false。
        public static bool LinuxCopyImageToClipboard(byte[] png)
        {
            var tmp = Path.Combine(Path.GetTempPath(), $"le-clip-{Guid.NewGuid():N}.png");
            try
            {
                // The PNG goes to disk first because xclip reads it by path, while wl-copy
                // receives the same file through stdin.
                File.WriteAllBytes(tmp, png);
                // xclip(X11):-selection clipboard -t image/png
                if (TryPipeFile("xclip", new[] { "-selection", "clipboard", "-t", "image/png", "-i", tmp }, tmp)) return true;
                // wl-copy(Wayland):stdin 喂二进制
                if (TryPipeFile("wl-copy", new[] { "--type", "image/png" }, tmp)) return true;
                return false;
            }
            catch { return false; }
        }

        // 把文件内容管过进程 stdin——包住 RedirectStandardInput + 写 + 等退出码(超时 1.5s 视为成功,剪贴板工具常驻)
        private static bool TryPipeFile(string exe, string[] args, string file)
        {
            try
            {
                bool needStdin = exe == "wl-copy"; // xclip 自己开文件不需要 stdin,wl-copy 必须
                var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardInput = needStdin, RedirectStandardError = true };
                foreach (var a in args) psi.ArgumentList.Add(a);
                var p = Process.Start(psi); if (p == null) return false;
                if (needStdin)
                    using (var s = p.StandardInput.BaseStream) { var data = File.ReadAllBytes(file); s.Write(data, 0, data.Length); }
                if (p.WaitForExit(1500)) return p.ExitCode == 0;
                return true; // 常驻代持剪贴板,进程还活着就算成功
            }
            catch { return false; }
        }

        private void PositionToolbar()
        {
            if (_toolbar == null) return;
            // Measuring with unlimited space gives the bar its natural width and height before
            // clamping.
            _toolbar.Measure(Avalonia.Size.Infinity);
            double w = _toolbar.DesiredSize.Width, h = _toolbar.DesiredSize.Height;
            var s = _view.SelectionDip;
            // Left-aligned with the selection but kept inside the window: with Width 1920, w 500
            // and s.X 1600, x becomes 1420.
            double x = s.X; if (x + w > Width) x = Width - w; if (x < 0) x = 0;
            // 8 DIPs below the selection, or 8 above when it would overflow: with Height 1080, h
            // 30 and s.Bottom 1060, y 1068 overflows, so y = s.Y - 38, clamped at 0.
            double y = s.Bottom + 8; if (y + h > Height) y = s.Y - 8 - h; if (y < 0) y = 0;
            Canvas.SetLeft(_toolbar, x); Canvas.SetTop(_toolbar, y);
        }

        private StackPanel BuildToolbar()
        {
            var dark = new SolidColorBrush(Color.Parse("#2a2d34"));
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1, Background = dark, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow) };
            bar.Children.Add(ToolBtn("▭", OverlayView.Tool.Rect));
            bar.Children.Add(ToolBtn("○", OverlayView.Tool.Ellipse));
            bar.Children.Add(ToolBtn("↗", OverlayView.Tool.Arrow));
            bar.Children.Add(ToolBtn("✎", OverlayView.Tool.Pen));
            bar.Children.Add(ToolBtn("A", OverlayView.Tool.Text));
            bar.Children.Add(ToolBtn("▦", OverlayView.Tool.Mosaic));
            bar.Children.Add(Sep());
            // Six colour swatches, each setting the view's current colour.
            foreach (var c in new[] { "#e81123", "#ffb900", "#16c60c", "#0078d7", "#ffffff", "#000000" })
                bar.Children.Add(ColorBtn(Color.Parse(c)));
            bar.Children.Add(Sep());
            // Undo here calls UndoOrBack, unlike Ctrl+Z.
            bar.Children.Add(ActBtn("撤销", () => _view.UndoOrBack()));
            bar.Children.Add(ActBtn("复制", () => Finish(OnCopy)));
            bar.Children.Add(ActBtn("保存", () => Finish(OnSave)));
            bar.Children.Add(ActBtn("OCR", () => Finish(OnOcr)));
            bar.Children.Add(ActBtn("翻译", () => Finish(OnTranslate)));
            bar.Children.Add(ActBtn("入库", () => Finish(OnSaveToKb)));
            // Exit closes without exporting anything.
            bar.Children.Add(ActBtn("退出", () => Close()));
            return bar;
        }

        private Button ToolBtn(string glyph, OverlayView.Tool tool)
        {
            var b = new Button
            {
                Content = glyph, Width = 25, Height = 25, FontSize = 13, Foreground = Brushes.White, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(4), Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center
            };
            b.Classes.Add("shotbtn");
            b.Click += (_, _) =>
            {
                // Clicking the active tool again turns it off (Tool.None).
                _view.CurrentTool = _view.CurrentTool == tool ? OverlayView.Tool.None : tool;
                // Highlighting matches buttons by their Tool tag, so colour and action buttons are
                // skipped; an empty collection stands in when no bar exists.
                foreach (var ch in _toolbar?.Children ?? new Avalonia.Controls.Controls())
                    if (ch is Button tb && tb.Tag is OverlayView.Tool t)
                        tb.Background = t == _view.CurrentTool ? new SolidColorBrush(Color.Parse("#0078d7")) : Brushes.Transparent;
                // Choosing Text links the view's text request to the in-place editor below.
                if (tool == OverlayView.Tool.Text) _view.TextRequested = pt => BeginTextInput(pt);
            };
            // The Tag is read only when a click happens, so setting it after the handler is
            // attached is enough.
            b.Tag = tool;
            return b;
        }

        private Button ColorBtn(Color c)
        {
            var b = new Button { Width = 16, Height = 16, MinWidth = 16, MinHeight = 16, Margin = new Thickness(1.5, 0), VerticalAlignment = VerticalAlignment.Center,
                                 Background = new SolidColorBrush(c), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Padding = new Thickness(0), CornerRadius = new CornerRadius(2) };
            // The colour applies to later annotations; an open text box keeps the colour it was
            // created with.
            b.Click += (_, _) => _view.CurrentColor = c;
            return b;
        }

        private Button ActBtn(string text, Action act)
        {
            var b = new Button { Content = text, Height = 25, FontSize = 12, Foreground = Brushes.White, Background = Brushes.Transparent,
                                 BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 0),
                                 HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
            b.Classes.Add("shotbtn");
            b.Click += (_, _) => act();
            return b;
        }

        private static Control Sep() => new Avalonia.Controls.Border { Width = 1, Margin = new Thickness(3, 4), Background = new SolidColorBrush(Color.Parse("#55ffffff")) };

        // ------- 文字注释就地输入 -------
        private void BeginTextInput(Avalonia.Point ptDip)
        {
            // Text and border use the current colour at the moment the box is created.
            var tb = new TextBox
            {
                MinWidth = 120, Foreground = new SolidColorBrush(_view.CurrentColor), Background = new SolidColorBrush(Color.Parse("#22000000")),
                FontSize = 18, BorderBrush = new SolidColorBrush(_view.CurrentColor), BorderThickness = new Thickness(1), Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Ibeam)
            };
            Canvas.SetLeft(tb, ptDip.X); Canvas.SetTop(tb, ptDip.Y);
            _ui.Children.Add(tb);
            // Focus lets typing start at once; losing focus later commits the text.
            tb.Focus();
            void Commit()
            {
                // Enter removes the box, so a later LostFocus call finds it gone and returns
                // without adding the text twice.
                if (!_ui.Children.Contains(tb)) return;
                string txt = tb.Text ?? "";
                _ui.Children.Remove(tb);
                // Empty or blank-null text adds no annotation.
                if (!string.IsNullOrEmpty(txt)) _view.AddText(ptDip, txt);
            }
            // Both keys are marked handled so the window's KeyDown does not also act, e.g. Escape
            // cancels only the text instead of closing the overlay.
            tb.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { e.Handled = true; Commit(); } else if (e.Key == Avalonia.Input.Key.Escape) { e.Handled = true; _ui.Children.Remove(tb); } };
            tb.LostFocus += (_, _) => Commit();
        }

        private void Finish(Action<byte[]> sink)
        {
            // With no callback assigned, the overlay just closes.
            if (sink == null) { Close(); return; }
            // The export runs before Close, while the view still holds the selection and
            // annotations; an empty result means the callback is never called.
            var png = _view.ExportSelection();
            Close();
            if (png.Length > 0) sink(png);
        }

        /// <summary>The bitmap's pixels as 0xRRGGBB, row by row, in the form OverlayView's picker reads.</summary>
        internal static (int[] px, int w, int h) PixelsOf(Bitmap bmp)
        {
            int w = bmp.PixelSize.Width, h = bmp.PixelSize.Height;
            // Four bytes per pixel with a row stride of w*4, matching the CopyPixels call.
            var buf = new byte[w * h * 4];
            // Pinning keeps the array still so CopyPixels can write through its raw address.
            var pin = System.Runtime.InteropServices.GCHandle.Alloc(buf, System.Runtime.InteropServices.GCHandleType.Pinned);
            try { bmp.CopyPixels(new Avalonia.PixelRect(0, 0, w, h), pin.AddrOfPinnedObject(), buf.Length, w * 4); }
            finally { pin.Free(); }
            // Decoded bitmaps are BGRA or RGBA, depending on the platform's native order.
            int ri = bmp.Format == Avalonia.Platform.PixelFormat.Rgba8888 ? 0 : 2, bi = 2 - ri;
            var px = new int[w * h];
            for (int i = 0; i < px.Length; i++)
                px[i] = buf[i * 4 + ri] << 16 | buf[i * 4 + 1] << 8 | buf[i * 4 + bi];
            return (px, w, h);
        }

        private Avalonia.Rect Phys(Avalonia.PixelRect pr, Avalonia.PixelRect b)
        {
            // 减去虚拟桌面物理原点(原点可为负:比主屏高的副屏) → DIP 局部画布坐标。
            return new Avalonia.Rect((pr.X - b.X) / _scale, (pr.Y - b.Y) / _scale, pr.Width / _scale, pr.Height / _scale);
        }
    }
}
