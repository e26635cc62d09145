/*
 * Shows a small, always-on-top window with a message, an optional spinning glyph and, in progress
 * mode, a subtitle, bar and percentage. The constructor builds every control once. Callers then
 * update them through SetText and SetProgress, and finish with Complete. Any other close, whether
 * from the Cancel button or the window itself, goes through OnClosing and raises Cancelled at most
 * once. The _done flag that Complete and OnClosing share is what tells the two cases apart.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace LauncherAvalonia.Tools;

/// <summary>
/// 加载 / 进度提示对话框。
/// 两种模式:
///  - 不定进度(progress=false):spinGlyph 旋转 + 一行居中消息。用于「正在跳转…」。
///  - 确定进度(progress=true):进度条 + 副标题 + 百分比,后台任务通过
///    <see cref="SetProgress"/> 推送进度。关闭窗口=取消(Cancelled 事件);
///    完成后调 <see cref="Complete"/> 关闭(不触发 Cancelled)。
///    用于「文件操作中…」(复制/移动/跨盘)。
/// </summary>
public sealed class LoadingDialog : ToolWindow
{
    readonly TextBlock _msg;
    readonly TextBlock? _spin;
    readonly DispatcherTimer? _spinTimer;
    readonly RotateTransform? _rot;
    readonly TextBlock? _sub;
    readonly ProgressBar? _bar;
    readonly TextBlock? _pct;
    double _angle;
    bool _done;

    /// <summary>完成前被关闭窗口时触发(用户点了取消)。</summary>
    public event Action? Cancelled;

    /// <summary>
    /// Base height depends on mode: 210 with progress, 190 with a spinner only, 150 for message
    /// only; MinHeight below keeps each 20 smaller. Callers name the progress mode progress,
    /// showProgress or indeterminate (a bar that starts indeterminate); cancellable=false hides
    /// the Cancel button.
    /// </summary>
    public LoadingDialog(string title, string? spinGlyph = null,
                         bool showInTaskbar = false, bool progress = false,
                         bool showProgress = false, bool indeterminate = false, bool cancellable = true)
        : base(title, 340, progress || showProgress || indeterminate ? 210 : (spinGlyph != null ? 190 : 150))
    {
        // Any of the three flags selects progress mode. Folding them here lets the rest of the
        // constructor test only progress. For example, indeterminate=true gives the progress
        // layout with a bar that starts animating.
        progress |= showProgress || indeterminate;
        MinWidth = 300;
        MinHeight = progress ? 190 : (spinGlyph != null ? 170 : 130);
        CanResize = false;
        // 默认不进任务栏、永远置顶 —— 避免 Alt+Tab 小窗口。需要从任务栏找回时才打开。
        ShowInTaskbar = showInTaskbar; Topmost = true;
        DestroyOnClose = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Row 0 takes all remaining height, so the stack is centred vertically. Row 1 sizes to the
        // button and keeps it pinned to the bottom.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };

        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 10,
        };
        if (spinGlyph != null)
        {
            _rot = new RotateTransform(0);
            _spin = new TextBlock
            {
                Text = spinGlyph, FontSize = 30,
                HorizontalAlignment = HorizontalAlignment.Center,
                RenderTransform = _rot,
                RenderTransformOrigin = RelativePoint.Center,
            };
            stack.Children.Add(_spin);
            // Ticks run on the UI thread, so the handler can touch _rot directly.
            _spinTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(33),   // ~30fps,够顺滑且省电
            };
            // Each tick adds 12 degrees every 33 ms, so one full turn takes 30 ticks, about one
            // second. The modulo keeps _angle in the range 0 to 359.
            _spinTimer.Tick += (_, _) => { _angle = (_angle + 12) % 360; _rot.Angle = _angle; };
            _spinTimer.Start();
        }
        _msg = new TextBlock
        {
            Text = "请稍候…", FontSize = 13, Foreground = Brush("B.Text", Colors.Black),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        _msg.Margin = new Thickness(16, 0);
        stack.Children.Add(_msg);
        // When cancellable is false the button is hidden rather than left out, so the Auto row
        // collapses. Closing the window by other means still raises Cancelled.
        var button = new Button
        {
            Content = "取消",
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14),
            IsVisible = cancellable,
        };
        // Close reaches OnClosing while _done is still false, so this counts as a cancel.
        button.Click += (_, _) => Close();
        Grid.SetRow(stack, 0);
        root.Children.Add(stack);
        Grid.SetRow(button, 1);
        root.Children.Add(button);
        // These controls are added after _msg, so they appear below the message inside the centred
        // stack.
        if (progress)
        {
            _sub = new TextBlock
            {
                Text = "", FontSize = 12,
                Foreground = Brush("B.TextDim", Color.FromRgb(102, 102, 102)),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 300,
                Margin = new Thickness(16, 0),
            };
            // The bar starts indeterminate only when requested. It then animates until SetProgress
            // receives a fraction of 0 or more.
            _bar = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Width = 280, Height = 10, IsIndeterminate = indeterminate };
            _pct = new TextBlock
            {
                Text = "0%", FontSize = 12, Foreground = Brush("B.Text", Colors.Black),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            stack.Children.Add(_sub);
            stack.Children.Add(_bar);
            stack.Children.Add(_pct);
        }
        SetBody(root);
    }

    public void SetText(string s) => _msg.Text = s;
    /// <summary>fraction 0..1;fraction&lt;0 时退回不定进度动画。</summary>
    public void SetProgress(string subtitle, double fraction)
    {
        // Outside progress mode these controls were never created, so the call does nothing.
        if (_sub == null || _bar == null || _pct == null) return;
        _sub.Text = subtitle;
        if (fraction < 0)
        {
            _bar.IsIndeterminate = true;
            _pct.Text = "";
            return;
        }
        _bar.IsIndeterminate = false;
        // The fraction is clamped first, then rounded with Math.Round's default to-even rule. For
        // example, 0.456 gives 46, 1.3 gives 100 and 0.125 gives 12.
        int pct = (int)Math.Round(Math.Clamp(fraction, 0, 1) * 100);
        _bar.Value = pct;
        _pct.Text = pct + "%";
    }
    /// <summary>操作已完成:关闭窗口但不触发 Cancelled。</summary>
    public void Complete() { _done = true; Close(); }
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Stopping the timer ends the rotation updates on the closing window.
        _spinTimer?.Stop();
        // _done is set before the invoke, so a later close cannot raise Cancelled again. After
        // Complete it stays silent.
        if (!_done) { _done = true; Cancelled?.Invoke(); }
        base.OnClosing(e);
    }
}
