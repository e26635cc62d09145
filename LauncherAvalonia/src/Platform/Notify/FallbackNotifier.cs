/*
 * Shows in-app toast windows stacked at the bottom right of the primary screen's working area, and
 * reports how each one ended as a NotifyResult. NotifyAsync builds a ToastWindow on the UI thread,
 * adds it to the shared static Live list and repositions every live toast. The window's one-shot
 * Done event removes it, repositions the rest and completes the caller's task. DismissByTag closes
 * toasts through the same Done path, and every access to Live runs on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace LauncherAvalonia.Platform.Notify;

/// <summary>
/// Avalonia 内置应用内 toast — 永远不报错的兜底（Caps = Actions | Icon），
/// 顶栈管理：右下角，最新在最下，超出工作区往上堆叠。
/// AutoDismiss=false 的主动通知有 ✕ 按钮。
/// </summary>
public sealed class FallbackNotifier : INotifier
{
    public NotifierCaps Caps =>
        NotifierCaps.Actions | NotifierCaps.Icon;

    /// <summary>
    /// Shared by all instances and touched only on the UI thread. It is kept in show order, so
    /// index 0 is the oldest toast and the last entry is the newest.
    /// </summary>
    private static readonly List<ToastWindow> Live = new();
    /// <summary>
    /// Margin is the gap to the working-area edges and Gap the vertical space between toasts.
    /// ToastW is the fixed width, used both as the window Width and in the x position.
    /// </summary>
    private const double Margin = 16, Gap = 10, ToastW = 340;

    public Task<NotifyResult> NotifyAsync(
        NotificationRequest req, CancellationToken ct = default)
    {
        // Completes once with the toast's outcome. RunContinuationsAsynchronously keeps the
        // caller's continuation from running inline inside the Done handler while the window is
        // closing.
        var tcs = new TaskCompletionSource<NotifyResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        void Show()
        {
            // A failure while creating or showing the window resolves the task with NotDelivered
            // instead of throwing, as INotifier requires.
            try
            {
                var w = new ToastWindow(req);
                // Done fires at most once per window, so removal, reflow and completion happen
                // once; TrySetResult ignores any later completion attempt.
                w.Done += r =>
                {
                    Live.Remove(w);
                    Reflow();
                    tcs.TrySetResult(r);
                };
                Live.Add(w);
                w.Show();   // toast 是顶层浮窗，不用 ShowDialog
                // Repositions every toast, pushing older ones upward to make room for this one at
                // the bottom.
                Reflow();
            }
            catch { tcs.TrySetResult(NotifyResult.NotDelivered); }
        }
        // Callers may be on any thread. Off the UI thread the work is posted, so the returned task
        // completes only after the dispatcher runs it.
        if (Dispatcher.UIThread.CheckAccess()) Show();
        else Dispatcher.UIThread.Post(Show);
        return tcs.Task;
    }

    public void DismissByTag(string tag)
    {
        // Null or blank tags are never matched, so the method returns early.
        if (string.IsNullOrWhiteSpace(tag)) return;
        void Do()
        {
            // Iterates a snapshot because Dismiss raises Done synchronously, and Done removes the
            // window from Live during the loop. Matching is ordinal and case-sensitive, and every
            // toast with the tag is closed.
            foreach (var w in Live.ToArray())
                if (string.Equals(w.NotificationTag, tag, StringComparison.Ordinal))
                    w.Dismiss();
        }
        if (Dispatcher.UIThread.CheckAccess()) Do();
        else Dispatcher.UIThread.Post(Do);
    }

    /// <summary>
    /// Places toasts from the newest upward. Example: working area right 1920 and bottom 1040,
    /// newest toast 80 high, older toast 100 high. bottom starts at 1024, the newest goes to y 944
    /// and x 1920-16-340=1564, and bottom drops to 934 for the gap. The older toast then goes to y
    /// 834. All toasts use the oldest toast's primary screen, or a 1280x720 area when none is
    /// known.
    /// </summary>
    private static void Reflow()
    {
        var screen = Live.Count > 0 ? Live[0].Screens?.Primary : null;
        var wa = screen?.WorkingArea;
        double x = wa?.Right ?? 1280, bottom = (wa?.Bottom ?? 720) - Margin;
        for (int i = Live.Count - 1; i >= 0; i--)   // 新的在最底
        {
            var w = Live[i];
            // Uses the laid-out height when there is one, and otherwise the Height property for a
            // window that has not been measured yet.
            double h = w.Bounds.Height > 1 ? w.Bounds.Height : w.Height;
            bottom -= h;
            w.Position = new PixelPoint((int)(x - Margin - ToastW), (int)bottom);
            bottom -= Gap;
        }
    }

    /// <summary>
    /// A borderless, topmost toast window with no taskbar entry. _fired makes it report one result
    /// however it ends.
    /// </summary>
    private sealed class ToastWindow : Window
    {
        private DispatcherTimer? _timer;
        private bool _fired;
        public string? NotificationTag { get; }

        /// <summary>Done(result) 一次性回调：点正文/按钮=操作，×=dismiss</summary>
        public event Action<NotifyResult>? Done;

        public ToastWindow(NotificationRequest req)
        {
            NotificationTag = req.Tag;
            WindowDecorations = WindowDecorations.None;
            CanResize = false;
            ShowInTaskbar = false;
            Topmost = true;
            Width = ToastW;
            SizeToContent = SizeToContent.Height;
            // The window itself is transparent, so only the rounded card and its shadow show.
            Background = Brushes.Transparent;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };

            var accent = req.Urgency switch
            {
                Urgency.Critical => Color.Parse("#e5484d"),
                Urgency.Low => Color.Parse("#8a94a6"),
                _ => Color.Parse("#3b82f6"),
            };

            var stack = new StackPanel
            {
                Margin = new Thickness(14, Gap, Gap, 12),
                Spacing = 6,
            };

            // 标题行 + 关闭按钮（非自动关闭的主动通知才给 ✕）
            var header = new Avalonia.Controls.Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            };
            var titleBlock = new TextBlock
            {
                Text = req.Title,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#1a2233")),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 8, 2),
            };
            Avalonia.Controls.Grid.SetColumn(titleBlock, 0);
            header.Children.Add(titleBlock);
            // The close button appears when requested, or whenever the toast will not close
            // itself. Clicking it reports Delivered with action id "dismiss".
            if (req.ShowCloseButton || !req.AutoDismiss)
            {
                var closeBtn = new Button
                {
                    Content = "×",
                    FontSize = 18,
                    Width = 28, Height = 28,
                    Padding = new Thickness(0),
                    Background = Brushes.Transparent,
                    Foreground = new SolidColorBrush(Color.Parse("#657086")),
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(6),
                    Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                };
                ToolTip.SetTip(closeBtn, "关闭（保留为未处理）");
                closeBtn.Click += (_, _) => Finish(new NotifyResult(true, "dismiss"));
                Avalonia.Controls.Grid.SetColumn(closeBtn, 1);
                header.Children.Add(closeBtn);
            }
            stack.Children.Add(header);

            if (!string.IsNullOrEmpty(req.Body))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = req.Body,
                    FontSize = 12.5,
                    Foreground = new SolidColorBrush(Color.Parse("#48546a")),
                    TextWrapping = TextWrapping.Wrap,
                    MaxLines = 6,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }

            if (req.Actions is { Count: > 0 })
            {
                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(0, 4, 0, 0),
                };
                foreach (var a in req.Actions)
                {
                    var btn = new Button
                    {
                        Content = a.Label,
                        FontSize = 12,
                        Padding = new Thickness(12, 5),
                        Background = new SolidColorBrush(Color.Parse("#eef2f8")),
                        Foreground = new SolidColorBrush(Color.Parse("#1a2233")),
                        BorderThickness = new Thickness(0),
                        CornerRadius = new CornerRadius(6),
                        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                    };
                    var id = a.Id;
                    // The result carries this action's Id as ActionId.
                    btn.Click += (_, _) => Finish(new NotifyResult(true, id));
                    row.Children.Add(btn);
                }
                stack.Children.Add(row);
            }

            var card = new Border
            {
                Background = new SolidColorBrush(Colors.White),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(0),
                Child = new Avalonia.Controls.Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("4,*"),
                    Children =
                    {
                        new Border
                        {
                            Background = new SolidColorBrush(accent),
                            CornerRadius = new CornerRadius(10, 0, 0, 10),
                        },
                        Use(stack, 1),
                    },
                },
                Margin = new Thickness(6),
                BoxShadow = new BoxShadows(new BoxShadow
                {
                    Blur = 18, OffsetY = 4, Color = Color.FromArgb(60, 0, 0, 0),
                }),
            };
            Content = card;

            // 自动关闭的通知：点卡片正文即完成（按钮除外）
            if (req.AutoDismiss)
            {
                // Auto-dismissing toasts also finish on a press anywhere on the card. Presses
                // whose source is a Button are left to that button's Click.
                card.PointerPressed += (_, e) =>
                {
                    if (e.Source is Button) return;   // 按钮自己处理
                    Finish(NotifyResult.DeliveredNoAction);
                };
            }

            // The 6-second timer runs only for auto-dismissing, non-critical toasts. It starts on
            // Opened, so the countdown begins once the window is shown; critical toasts stay until
            // clicked or dismissed.
            if (req.AutoDismiss && req.Urgency != Urgency.Critical)
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                _timer.Tick += (_, _) => Finish(NotifyResult.DeliveredNoAction);
                Opened += (_, _) => _timer.Start();
            }
            Closed += (_, _) => FinishFromClosed();
        }

        private static Control Use(Control c, int col)
        {
            Avalonia.Controls.Grid.SetColumn(c, col);
            return c;
        }

        public void Dismiss() => Finish(new NotifyResult(true, "dismiss"));

        /// <summary>
        /// Done is raised before Close. Close then raises Closed, and FinishFromClosed returns
        /// early because _fired is already set.
        /// </summary>
        private void Finish(NotifyResult r)
        {
            if (_fired) return;
            _fired = true;
            _timer?.Stop();
            Done?.Invoke(r);
            Close();
        }

        /// <summary>
        /// Covers closes not started by Finish and reports them as a dismiss, so the caller's task
        /// still completes.
        /// </summary>
        private void FinishFromClosed()
        {
            // 外部强制关：按 x 处理
            if (_fired) return;
            _fired = true;
            _timer?.Stop();
            Done?.Invoke(new NotifyResult(true, "dismiss"));
        }
    }
}
