/*
 * Shows a full-screen, one-at-a-time viewer for the image files in the opened file's folder,
 * sorted by name ignoring case, and pages through them by keys, mouse wheel, side buttons or a
 * right-click menu. LoadImageAsync brings each image in: it decodes off the UI thread through
 * Decode, stores the result in BitmapCache, then prefetches nearby files. Zoom, pan, rotation,
 * flips and fit mode live in fields, and changes to them reach the screen through ApplyTransform.
 * ApplyTransform gives the still Image and the GIF overlay one shared transform and centres both
 * on the canvas. A LayoutUpdated handler redoes the initial zoom, or refits, once the canvas has a
 * real size and whenever that size changes. The constructor is private, so windows come only from
 * Open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace LauncherAvalonia.Tools
{
    public sealed class ImageViewerWindow : Window
    {
        /// <summary>
        /// Extensions are stored without the dot. The set ignores case, and IsImageFile lowercases
        /// before the lookup as well.
        /// </summary>
        private static readonly HashSet<string> ImgExts = new(StringComparer.OrdinalIgnoreCase)
        {
            "jpg","jpeg","png","bmp","gif","webp","tiff","tif","ico","avif","heic","jxl","svg"
        };

        /// <summary>
        /// After the constructor this list holds at least the opened path, so _images[_index] is
        /// always valid.
        /// </summary>
        private readonly List<string> _images = new();
        private int _index;
        /// <summary>
        /// Stays null until the first image loads. The zoom and transform methods return early
        /// while it is null.
        /// </summary>
        private Bitmap? _bitmap;
        /// <summary>
        /// True while a load is running. A second LoadImageAsync call returns at once, and the
        /// running load's finally block picks up any index change.
        /// </summary>
        private bool _loading;

        // View transform
        private double _zoom = 1.0;
        /// <summary>
        /// While true, a canvas resize or a rotation refits the image. Manual zoom, pan, flip and
        /// the 1:1 actions clear it.
        /// </summary>
        private bool _fitMode = true;   // fit to window by default
        /// <summary>
        /// The pan is the offset of the image centre from the canvas centre, in canvas pixels.
        /// </summary>
        private double _panX;
        private double _panY;
        /// <summary>
        /// Rotate keeps this normalised to 0 to 359. It only changes in 90-degree steps, so it is
        /// always one of the four listed values.
        /// </summary>
        private int _rotation;          // degrees: 0, 90, 180, 270
        private bool _flipH;
        private bool _flipV;

        // Drag state
        private bool _dragging;
        /// <summary>
        /// The drag start point and the pan at that moment are stored together. Each move then sets
        /// the pan from the total offset since the press, rather than adding up small deltas.
        /// </summary>
        private Point _dragStart;
        private double _panXAtDrag;
        private double _panYAtDrag;

        // UI
        private readonly Canvas _canvas;
        private readonly Image _img;
        // Animated GIFs play here, laid over _img with the same transform; _img keeps the first frame.
        private readonly Avalonia.Labs.Gif.GifImage _gif = new() { Stretch = Avalonia.Media.Stretch.None, RenderTransformOrigin = RelativePoint.Center, IsHitTestVisible = false };
        private readonly TextBlock _info;
        private readonly TextBlock _nameBar;
        private readonly TextBlock _hint;
        private readonly Button _btnPrev;
        private readonly Button _btnNext;
        private readonly Button _btnBrowse;
        private readonly string? _browseDir;
        /// <summary>
        /// Replaced after each successful load, so only the latest image's prefetch runs to
        /// completion.
        /// </summary>
        private CancellationTokenSource _prefetchCts = new();

        /// <summary>
        /// Example: "Photo.JPG" gives ".JPG", then "JPG", then "jpg", which is in the set.
        /// </summary>
        public static bool IsImageFile(string path) =>
            ImgExts.Contains(Path.GetExtension(path).TrimStart('.').ToLowerInvariant());

        /// <summary>
        /// Posts to the UI thread, so it can be called from any thread. It returns before the
        /// window is shown.
        /// </summary>
        public static void Open(string path, string? browseDirTarget = null)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                new ImageViewerWindow(path, browseDirTarget).Show();
            });
        }

        private ImageViewerWindow(string path, string? browseDirTarget)
        {
            // If no browse target is given, the directory browser opens on the image's own folder.
            _browseDir = browseDirTarget ?? Path.GetDirectoryName(path);
            Background = Brushes.Black;
            WindowState = WindowState.FullScreen;
            Title = "图片查看器 - LightExplorer";
            ExtendClientAreaToDecorationsHint = true;

            var dir = Path.GetDirectoryName(path);
            if (dir != null && Directory.Exists(dir))
            {
                // Directory.GetFiles lists only the top level of the folder, with no subfolders.
                // Sorting with OrdinalIgnoreCase puts "b.png" after "A.png".
                _images.AddRange(Directory.GetFiles(dir)
                    .Where(IsImageFile)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            }
            // Keeps the viewer usable when the folder is missing or the file's extension is not in
            // ImgExts.
            if (_images.Count == 0) _images.Add(path);
            // IndexOf matches strings exactly. If the given path is spelled differently from what
            // GetFiles returns, the result is -1, and Max turns it into 0, so the first image is
            // shown.
            _index = Math.Max(0, _images.IndexOf(path));

            // With Stretch None the control draws at the bitmap's own size. ApplyTransform sets
            // Width and Height and does all the scaling.
            _img = ImageQuality.Apply(new Image { Stretch = Avalonia.Media.Stretch.None });
            // A centre origin makes rotation, flips and zoom pivot on the image centre, which
            // ApplyTransform places at the canvas centre plus the pan.
            _img.RenderTransformOrigin = RelativePoint.Center;

            // Info panel
            _info = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                Background = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)),
                FontSize = 13,
                Padding = new Thickness(8, 4),
                TextWrapping = TextWrapping.NoWrap,
                IsHitTestVisible = false,
            };

            // Name bar
            _nameBar = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                Background = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)),
                FontSize = 13,
                Padding = new Thickness(8, 4),
                HorizontalAlignment = HorizontalAlignment.Center,
                IsHitTestVisible = false,
            };

            // Keyboard/help hint at bottom
            _hint = new TextBlock
            {
                Text = "← → 滚轮 翻页  Space 原大小/翻页  +/- 缩放  拖动 平移  H/V 翻转  R/L 旋转  1 原大小  0 适应  F 全屏  右键 菜单  Esc 关闭",
                Foreground = new SolidColorBrush(Color.FromArgb(140, 200, 200, 200)),
                Background = new SolidColorBrush(Color.FromArgb(100, 0, 0, 0)),
                FontSize = 11,
                Padding = new Thickness(8, 3),
                TextWrapping = TextWrapping.NoWrap,
                IsHitTestVisible = false,
            };
            Canvas.SetBottom(_hint, 0);

            // Navigation buttons
            _btnPrev = NavBtn("❮");
            _btnNext = NavBtn("❯");
            _btnBrowse = new Button
            {
                Content = "📂 目录浏览",
                Background = new SolidColorBrush(Color.FromArgb(160, 40, 40, 40)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 4),
                FontSize = 12,
            };
            _btnBrowse.Click += (_, _) => BrowseDirectory();

            // Layout: canvas
            _canvas = new Canvas
            {
                Background = Brushes.Black,
                ClipToBounds = true,
            };

            Canvas.SetLeft(_img, 0); Canvas.SetTop(_img, 0);
            _canvas.Children.Add(_img);
            // Canvas children draw in the order they were added. The GIF therefore covers the
            // still image, and the overlays and buttons added later sit above both.
            _canvas.Children.Add(_gif);
            Canvas.SetLeft(_info, 8); Canvas.SetTop(_info, 8);
            _canvas.Children.Add(_info);
            Canvas.SetTop(_nameBar, 8);
            _canvas.Children.Add(_nameBar);
            _canvas.Children.Add(_hint);

            _btnPrev.Click += (_, _) => Navigate(-1);
            _btnNext.Click += (_, _) => Navigate(1);
            // The previous button has a fixed left edge. The next button's left edge depends on
            // the canvas width, so RepositionAll sets it.
            Canvas.SetLeft(_btnPrev, 8); _canvas.Children.Add(_btnPrev);
            _canvas.Children.Add(_btnNext);

            Canvas.SetRight(_btnBrowse, 8);
            Canvas.SetTop(_btnBrowse, 8);
            _canvas.Children.Add(_btnBrowse);

            Content = _canvas;

            _canvas.PointerWheelChanged += OnWheel;
            _canvas.PointerPressed += OnPointerPressed;
            _canvas.PointerMoved += OnPointerMoved;
            _canvas.PointerReleased += OnPointerReleased;
            // Tunnel, so the arrows page before focus navigation takes them for the buttons.
            AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);

            // A bitmap can finish loading before the canvas has a size; the first real layout then
            // reruns the initial zoom with valid bounds. After bounds are valid once, later
            // layouts reposition overlays and redo the transform when the canvas size changes.
            bool firstLayout = true;
            // Holds the size seen at the previous layout, so only real size changes trigger a
            // refit.
            var lastSize = _canvas.Bounds.Size;
            LayoutUpdated += (_, _) =>
            {
                RepositionAll();
                // Example: the bitmap loads while the bounds are still 0×0, so SmartInitialZoom
                // falls back to 1:1. The first layout with a width above zero runs it again with
                // real bounds.
                if (firstLayout && _bitmap != null && _canvas.Bounds.Width > 0)
                {
                    firstLayout = false;
                    SmartInitialZoom();
                }
                else if (!firstLayout && _canvas.Bounds.Size != lastSize)
                {
                    if (_fitMode) FitToWindow(); else ApplyTransform();
                }
                lastSize = _canvas.Bounds.Size;
                // Always mark first layout done once bounds are valid, regardless of bitmap
                if (_canvas.Bounds.Width > 0)
                    firstLayout = false;
            };
            // Started only after the window opens, so the canvas exists when the first load ends.
            // The task is not awaited.
            Opened += (_, _) => _ = LoadImageAsync(_images[_index]);
        }

        /// <summary>
        /// These buttons are 40×48. RepositionAll uses ch/2 - 24 (half the height) to centre them
        /// vertically, and cw - 48 (width plus an 8 margin) to place the right one.
        /// </summary>
        private static Button NavBtn(string text) => new Button
        {
            Content = text,
            Width = 40,
            Height = 48,
            FontSize = 20,
            Background = new SolidColorBrush(Color.FromArgb(120, 40, 40, 40)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
        };

        /// <summary>
        /// Only one load runs at a time: when it finishes and _index has moved meanwhile, the
        /// image at the current index is loaded next.
        /// </summary>
        private async Task LoadImageAsync(string path)
        {
            if (_loading) return;
            _loading = true;
            // Clears the old image before the await, so the previous picture is not left on screen
            // while "加载中…" shows. The old GIF source is released if it can be disposed.
            _img.Source = null;
            var oldGif = _gif.Source;
            _gif.Source = null;
            (oldGif as IDisposable)?.Dispose();
            _info.Text = "加载中…";
            try
            {
                // A cache hit skips decoding. A miss decodes on the thread pool and stores the
                // bitmap for later visits.
                var bmp = BitmapCache.Get(path)
                          ?? await Task.Run(() =>
                          {
                              var b = Decode(path);
                              BitmapCache.Put(path, b);
                              return b;
                          });
                // If the user navigated during the await, the result is dropped. The return still
                // runs the finally block, which loads the current index.
                if (_images[_index] != path) return;
                _bitmap = bmp;
                _img.Source = bmp;
                _gif.Source = path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
                    ? await Task.Run(() => { using var s = File.OpenRead(path); return AnimatedGif.ReadSource(s); }) : null;
                // When a GIF plays, the still image is hidden but keeps its bitmap, so sizing and
                // info still use it.
                _img.Opacity = _gif.Source == null ? 1 : 0;
                // Flips and rotation reset for every image. SmartInitialZoom then picks the zoom
                // from the new size.
                _flipH = _flipV = false;
                _rotation = 0;
                SmartInitialZoom();
                UpdateInfo(path);

                // Cancels the previous image's prefetch, then starts a new one around the new
                // index.
                _prefetchCts.Cancel();
                _prefetchCts = new CancellationTokenSource();
                _ = PrefetchAsync(_prefetchCts.Token);
            }
            catch (Exception ex)
            {
                _info.Text = $"无法加载：{ex.Message}";
            }
            finally
            {
                _loading = false;
                // Example: pressing → twice quickly starts a load of i+1. The second press returns
                // early with _index at i+2, so when the first load ends it finds a mismatch and
                // loads i+2 here.
                if (_images[_index] != path) _ = LoadImageAsync(_images[_index]);
            }
        }

        /// <summary>
        /// HEIC/HEIF and SVG go through ImageFormatDecoder; the rest (a GIF's first frame too)
        /// through Avalonia's own loader.
        /// </summary>
        internal static Bitmap Decode(string path)
        {
            // Files not detected as HEIF and not ending in ".svg" are decoded by the Bitmap
            // constructor directly from the path. This method is static and is called on
            // thread-pool threads.
            if (!ImageFormatDecoder.IsHeif(path) && !path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                return new Bitmap(path);
            using var s = File.OpenRead(path);
            return ImageFormatDecoder.IsHeif(path) ? ImageFormatDecoder.DecodeHeif(s) : ImageFormatDecoder.DecodeSvg(s, 4096, 4096);
        }

        private async Task PrefetchAsync(CancellationToken ct)
        {
            // Order is next, the one after, then previous. Unlike Navigate, it does not wrap past
            // either end of the list.
            foreach (int delta in new[] { 1, 2, -1 })
            {
                if (ct.IsCancellationRequested) return;
                // Reads _index again on each step, so a navigation during the prefetch shifts the
                // later targets.
                int i = _index + delta;
                if (i < 0 || i >= _images.Count) continue;
                var p = _images[i];
                if (BitmapCache.Get(p) == null)
                {
                    try
                    {
                        await Task.Run(() =>
                        {
                            var b = Decode(p);
                            BitmapCache.Put(p, b);
                        }, ct);
                    }
                    catch { }
                    // The short pause comes only after an actual decode. Files already cached are
                    // skipped without it.
                    await Task.Delay(10, ct);
                }
            }
        }

        private void UpdateInfo(string path)
        {
            if (_bitmap == null) return;
            var fi = new FileInfo(path);
            // The cast to long keeps the product from overflowing int for very large images.
            // Example: 4000 × 3000 = 12,000,000, shown as "12.0 MP".
            long pixels = (long)_bitmap.PixelSize.Width * _bitmap.PixelSize.Height;
            _info.Text = $"{_bitmap.PixelSize.Width} × {_bitmap.PixelSize.Height}  {pixels / 1_000_000.0:F1} MP  {FormatSize(fi.Length)}";
            _nameBar.Text = $"{Path.GetFileName(path)}  [{_index + 1}/{_images.Count}]";
            Title = $"{Path.GetFileName(path)} - 图片查看器";
        }

        /// <summary>
        /// Examples: 1023 gives "1023 B", 1536 gives "2 KB", and 3,145,728 gives "3.0 MB".
        /// </summary>
        private static string FormatSize(long b) => b switch
        {
            < 1024 => $"{b} B",
            < 1024 * 1024 => $"{b / 1024.0:F0} KB",
            _ => $"{b / 1048576.0:F1} MB",
        };

        private void Navigate(int delta)
        {
            if (_images.Count == 0) return;
            // Adding Count keeps the left side non-negative, because C#'s % keeps the sign. With 5
            // images, index 0 and delta -1, (0 - 1 + 5) % 5 = 4. This works only when |delta| is
            // at most Count; callers pass ±1.
            _index = (_index + delta + _images.Count) % _images.Count;
            _ = LoadImageAsync(_images[_index]);
        }

        // ---- Transforms ----

        private void FitToWindow()
        {
            if (_bitmap == null) return;
            double cw = _canvas.Bounds.Width;
            double ch = _canvas.Bounds.Height;
            // Setting fit mode before returning makes the later size change in LayoutUpdated run
            // FitToWindow again with real bounds.
            if (cw <= 0 || ch <= 0) { _fitMode = true; return; } // not laid out yet, defer
            // At 90° or 270° the shown width is the bitmap's height, so the two sides swap.
            int bw = _rotation is 90 or 270 ? _bitmap.PixelSize.Height : _bitmap.PixelSize.Width;
            int bh = _rotation is 90 or 270 ? _bitmap.PixelSize.Width : _bitmap.PixelSize.Height;
            // Example: a 1920×1080 canvas and a 4000×3000 bitmap give min(0.48, 0.36) = 0.36, so
            // the height limits the zoom.
            _zoom = Math.Min(cw / bw, ch / bh);
            _panX = 0; _panY = 0;
            _fitMode = true;
            ApplyTransform();
        }

        private void SmartInitialZoom()
        {
            if (_bitmap == null) return;
            double cw = _canvas.Bounds.Width, ch = _canvas.Bounds.Height;
            int bw = _rotation is 90 or 270 ? _bitmap.PixelSize.Height : _bitmap.PixelSize.Width;
            int bh = _rotation is 90 or 270 ? _bitmap.PixelSize.Width : _bitmap.PixelSize.Height;
            // Images that already fit are shown at 1:1 and never enlarged. For example, 800×600 on
            // 1920×1080 stays at zoom 1 with fit mode off.
            if (cw <= 0 || ch <= 0 || (bw <= cw && bh <= ch))
            {
                // No window size yet, or image fits natively — show at 1:1
                _zoom = 1.0; _panX = 0; _panY = 0; _fitMode = false;
                ApplyTransform();
            }
            else FitToWindow();
        }

        private void SetZoom(double z, Point? pivot = null)
        {
            if (_bitmap == null)
                return;
            double cw = _canvas.Bounds.Width, ch = _canvas.Bounds.Height;
            z = Math.Clamp(z, 0.05, 64.0);
            if (pivot.HasValue)
            {
                // dx and dy are the pivot's offset from the image centre. Scaling moves that
                // offset to dx·z/_zoom, and the pan takes back the difference so the point under
                // the pivot stays put. Example: dx = 100 and zoom going from 1 to 2 add -100 to
                // _panX.
                double dx = pivot.Value.X - cw / 2 - _panX;
                double dy = pivot.Value.Y - ch / 2 - _panY;
                _panX += dx - dx * (z / _zoom);
                _panY += dy - dy * (z / _zoom);
            }
            _zoom = z;
            _fitMode = false;
            ApplyTransform();
        }

        private void ApplyTransform()
        {
            if (_bitmap == null)
                return;
            double cw = _canvas.Bounds.Width, ch = _canvas.Bounds.Height;
            // Layout uses the unrotated bitmap size. The centred transform origin keeps a rotated
            // image centred too.
            double bw = _bitmap.PixelSize.Width, bh = _bitmap.PixelSize.Height;

            // Flip
            double fx = _flipH ? -1.0 : 1.0;
            double fy = _flipV ? -1.0 : 1.0;

            // Compose: flip first, then rotate, then scale
            var tf = new TransformGroup();
            if (_flipH || _flipV)
                tf.Children.Add(new ScaleTransform(fx, fy));
            if (_rotation != 0)
                tf.Children.Add(new RotateTransform(_rotation));
            tf.Children.Add(new ScaleTransform(_zoom, _zoom));
            // The same TransformGroup instance goes to both controls, so the GIF overlay always
            // matches the still image.
            _img.RenderTransform = tf;
            _gif.RenderTransform = tf;

            // Example: a 1920×1080 canvas, a 4000×3000 bitmap and no pan give left -1040 and top
            // -960. Scaling by 0.36 around the centre then shows a 1440×1080 image centred on the
            // canvas.
            double x = cw / 2 - bw / 2 + _panX;
            double y = ch / 2 - bh / 2 + _panY;
            Canvas.SetLeft(_img, x);
            Canvas.SetTop(_img, y);
            _img.Width = bw; _img.Height = bh;
            Canvas.SetLeft(_gif, x); Canvas.SetTop(_gif, y);
            _gif.Width = bw; _gif.Height = bh;

            RepositionAll();
        }

        private void RepositionAll()
        {
            double cw = _canvas.Bounds.Width, ch = _canvas.Bounds.Height;
            // Before the first layout the bounds are zero, so positions are left alone until a
            // later layout.
            if (cw <= 0) return;
            Canvas.SetTop(_btnPrev, ch / 2 - 24);
            Canvas.SetTop(_btnNext, ch / 2 - 24);
            Canvas.SetLeft(_btnNext, cw - 48);
            // Hint at very bottom
            Canvas.SetLeft(_hint, 0);
            Canvas.SetBottom(_hint, 0);
            // Name bar top center
            Canvas.SetLeft(_nameBar, cw / 2 - 200);
            _nameBar.Width = 400;
        }

        // ---- Actions ----

        private void FlipH() { _flipH = !_flipH; _fitMode = false; ApplyTransform(); }
        private void FlipV() { _flipV = !_flipV; _fitMode = false; ApplyTransform(); }
        /// <summary>
        /// Examples: 270 + 90 gives (270 + 90 + 360) % 360 = 0, and 0 - 90 gives 270. Fit mode is
        /// kept, so a fitted image refits with its sides swapped.
        /// </summary>
        private void Rotate(int deg) { _rotation = (_rotation + deg + 360) % 360; if (_fitMode) FitToWindow(); else ApplyTransform(); }

        // ---- Input ----

        private void OnWheel(object? sender, PointerWheelEventArgs e)
        {
            // The wheel pages through images instead of zooming: up (positive Y) goes back, down
            // goes forward.
            Navigate(e.Delta.Y > 0 ? -1 : 1);
        }

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var p = e.GetCurrentPoint(_canvas);
            // A right click opens the menu and does not start a drag. Presses with no left button
            // are ignored.
            if (p.Properties.IsRightButtonPressed) { ShowContextMenu(); return; }
            if (!p.Properties.IsLeftButtonPressed) return;
            _dragging = true;
            _dragStart = e.GetPosition(_canvas);
            _panXAtDrag = _panX;
            _panYAtDrag = _panY;
            // Capture keeps move and release events coming while the pointer leaves the canvas, so
            // a drag always ends through OnPointerReleased.
            e.Pointer.Capture(_canvas);
        }

        private void ShowContextMenu()
        {
            var cm = new ContextMenu();
            // Each entry's Click calls the given action, so menu items and their matching keys
            // share one code path.
            void Item(string h, Action a, bool enabled = true)
            {
                var mi = new MenuItem { Header = h, IsEnabled = enabled };
                mi.Click += (_, _) => a();
                cm.Items.Add(mi);
            }
            void Sep() => cm.Items.Add(new Separator());

            Item("上一张  [← / PgUp]", () => Navigate(-1));
            Item("下一张  [→ / PgDn]", () => Navigate(1));
            Sep();
            Item("放大  [+]", () => SetZoom(_zoom * 1.25));
            Item("缩小  [-]", () => SetZoom(_zoom / 1.25));
            Item("原始大小  [1]", () => { _fitMode = false; _panX = 0; _panY = 0; _zoom = 1; ApplyTransform(); });
            Item("适应窗口  [0]", FitToWindow);
            Sep();
            Item("向右旋转 90°  [R]", () => Rotate(90));
            Item("向左旋转 90°  [L]", () => Rotate(-90));
            Item("水平翻转  [H]", FlipH);
            Item("垂直翻转  [V]", FlipV);
            Sep();
            Item("目录浏览  [B]", BrowseDirectory);
            Item("关闭  [Esc]", Close);

            // A new menu is built on every right click, so it needs no state kept between
            // openings.
            cm.Open(_canvas);
        }

        private void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            if (!_dragging) return;
            var cur = e.GetPosition(_canvas);
            _panX = _panXAtDrag + (cur.X - _dragStart.X);
            _panY = _panYAtDrag + (cur.Y - _dragStart.Y);
            // Panning leaves fit mode, so a later resize keeps the pan instead of re-centring.
            _fitMode = false;
            ApplyTransform();
        }

        private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            _dragging = false;
            e.Pointer.Capture(null);
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Left: case Key.PageUp: Navigate(-1); break;
                case Key.Right: case Key.PageDown: Navigate(1); break;
                // Space: toggle original size <-> next image
                case Key.Space:
                    // Space goes to the next image only when already at 1:1 (within 0.001) with
                    // fit mode off. Otherwise it switches to 1:1 first. Example: a fitted 0.36
                    // view needs two presses to advance, while an image that already fitted at 1:1
                    // advances on the first press.
                    if (!_fitMode && Math.Abs(_zoom - 1.0) < 0.001) Navigate(1);
                    else { _fitMode = false; _panX = 0; _panY = 0; _zoom = 1; ApplyTransform(); }
                    break;
                case Key.D0: case Key.NumPad0: FitToWindow(); break;
                case Key.D1: case Key.NumPad1:
                    _fitMode = false; _panX = 0; _panY = 0; _zoom = 1; ApplyTransform(); break;
                case Key.OemPlus: case Key.Add: SetZoom(_zoom * 1.25); break;
                case Key.OemMinus: case Key.Subtract: SetZoom(_zoom / 1.25); break;
                case Key.H: FlipH(); break;
                case Key.V: FlipV(); break;
                case Key.R: Rotate(90); break;
                case Key.L: Rotate(-90); break;
                // F switches between full screen and maximized.
                case Key.F: WindowState = WindowState == WindowState.FullScreen ? WindowState.Maximized : WindowState.FullScreen; break;
                case Key.B: BrowseDirectory(); break;
                case Key.Escape: Close(); break;
            }
            // Every key is marked handled, listed or not. Because the handler tunnels, focused
            // children such as the buttons do not get key presses.
            e.Handled = true;
        }

        private void BrowseDirectory()
        {
            // When no browse target was stored, it falls back to the current image's folder. It
            // does nothing if no folder can be found.
            var dir = _browseDir ?? Path.GetDirectoryName(_images.ElementAtOrDefault(_index) ?? "");
            if (string.IsNullOrEmpty(dir)) return;
            // Opens the folder in a new main window, then closes this viewer.
            MainWindow.OpenNewWindow(dir);
            Close();
        }
    }
}
