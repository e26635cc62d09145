/*
 * Shows system resource usage in a borderless, always-on-top floating window with two modes: a
 * compact bar that shows only the metrics the user selected, and an expanded panel with one card
 * for each of the six metrics plus a settings overlay for choosing the compact metrics. A
 * one-second DispatcherTimer calls SampleOnce, which gets a snapshot from ResourceMetrics.Current
 * off the UI thread and then runs ApplySnapshot on the dispatcher. ApplySnapshot writes formatted
 * text into the TextBlock and ProgressBar dictionaries that the build methods filled.
 * ResourceMonitorPreferences is loaded once in the constructor; the expanded flag and the metric
 * selection are written back to it whenever they change. ApplyModeLayout sizes the window for the
 * current mode, and the compact size is derived from the selected metrics. Sampling starts on
 * Opened or Reveal and stops on Closing or HideMonitor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LauncherAvalonia.Platform;

namespace LauncherAvalonia.Tools;

public sealed class ResourceMonitorWindow : Window
{
    /// <summary>
    /// The order here sets where each detail card sits in the grid (column index % 2, row index /
    /// 2, giving three rows of two). It also sets the order of the settings checkboxes, and through
    /// them the order of a newly applied compact selection.
    /// </summary>
    private static readonly ResourceMetricKind[] AllMetrics =
    {
        ResourceMetricKind.Cpu, ResourceMetricKind.Memory, ResourceMetricKind.Temperature,
        ResourceMetricKind.Network, ResourceMetricKind.Gpu, ResourceMetricKind.Io
    };

    private static readonly IBrush SurfaceBrush = new SolidColorBrush(Color.Parse("#121722"));
    private static readonly IBrush Surface2Brush = new SolidColorBrush(Color.Parse("#1B2230"));
    private static readonly IBrush MonitorBorderBrush = new SolidColorBrush(Color.Parse("#384255"));
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#F1F5FB"));
    private static readonly IBrush MenuTextBrush = new SolidColorBrush(Color.Parse("#1F2937"));
    private static readonly IBrush MutedBrush = new SolidColorBrush(Color.Parse("#A8B2C4"));
    private static readonly IBrush GreenBrush = new SolidColorBrush(Color.Parse("#51D68A"));
    private static readonly IBrush BlueBrush = new SolidColorBrush(Color.Parse("#71B7FF"));
    private static readonly IBrush AmberBrush = new SolidColorBrush(Color.Parse("#F5BE56"));
    private static readonly IBrush PinkBrush = new SolidColorBrush(Color.Parse("#F48FB1"));
    private static readonly IBrush VioletBrush = new SolidColorBrush(Color.Parse("#B69CFF"));
    private static readonly IBrush CyanBrush = new SolidColorBrush(Color.Parse("#5DD8E9"));

    private readonly ResourceMonitorPreferences _preferences;
    private readonly Border _surface;
    private readonly Grid _root;
    private readonly StackPanel _compactPanel;
    private readonly Grid _detailPanel;
    private readonly Border _settingsPanel;
    /// <summary>
    /// Cleared and refilled on each RebuildCompactMetrics, so it only ever holds the kinds
    /// currently shown in the compact bar.
    /// </summary>
    private readonly Dictionary<ResourceMetricKind, TextBlock> _compactValues = new();
    /// <summary>
    /// Filled once by BuildMetricCard for all six kinds; these entries are never rebuilt.
    /// </summary>
    private readonly Dictionary<ResourceMetricKind, TextBlock> _detailValues = new();
    private readonly Dictionary<ResourceMetricKind, ProgressBar> _detailBars = new();
    private readonly Dictionary<ResourceMetricKind, CheckBox> _settingChecks = new();
    private readonly TextBlock _updated;
    private readonly TextBlock _detailStatus;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Its token is passed to every SampleAsync call; a cancellation shows up as
    /// OperationCanceledException, which SampleOnce ignores.
    /// </summary>
    private readonly CancellationTokenSource _samplingCts = new();
    /// <summary>
    /// Interlocked flag, 0 or 1, that keeps at most one sample in flight across timer ticks and
    /// explicit StartSampling calls.
    /// </summary>
    private int _sampling;
    private bool _expanded;
    private bool _settingsVisible;
    private ResourceSnapshot? _lastSnapshot;

    public ResourceMonitorWindow()
    {
        Title = Localization.T("resourceMonitor.title", "资源占用");
        Icon = AppInfo.CreateWindowIcon();
        // These starting bounds are temporary; the ApplyModeLayout call at the end of the
        // constructor replaces them with the bounds for the saved mode.
        Width = 210;
        Height = 36;
        MinWidth = 0;
        MinHeight = 30;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowDecorations = WindowDecorations.None;
        // The transparent window background lets the rounded corners of _surface show instead of a
        // rectangular window fill.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Background = Brushes.Transparent;
        _preferences = ResourceMonitorPreferences.Load();
        _expanded = _preferences.Expanded;

        _compactPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        _detailPanel = BuildDetailPanel(out _updated, out _detailStatus);
        // BuildContextMenu makes a new MenuFlyout on each call, so the detail panel, the outer
        // surface and the compact area each get their own menu instance.
        _detailPanel.ContextFlyout = BuildContextMenu();
        _settingsPanel = BuildSettingsPanel();

        // All three children share the single grid cell; IsVisible decides which panel shows, and
        // the settings panel's ZIndex of 10 draws it over the detail panel when both are visible.
        _root = new Grid();
        _root.Children.Add(BuildCompactSurface());
        _root.Children.Add(_detailPanel);
        _root.Children.Add(_settingsPanel);
        _surface = new Border
        {
            Background = SurfaceBrush,
            BorderBrush = MonitorBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(15),
            Padding = new Thickness(8, 5),
            Child = _root
        };
        _surface.ContextFlyout = BuildContextMenu();
        Content = _surface;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => SampleOnce();
        // Escape works in two steps: first it closes an open settings overlay, and only a later
        // press hides the whole monitor.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                if (_settingsVisible) SetSettingsVisible(false);
                else HideMonitor();
                e.Handled = true;
            }
        };
        // Layout is applied again here, and sampling starts, only once the window is actually
        // open.
        Opened += (_, _) =>
        {
            ApplyModeLayout();
            StartSampling();
        };
        // Closing only stops the timer; a sample already in flight still finishes and posts its
        // result.
        Closing += (_, _) => StopSampling();
        ApplyModeLayout();
    }

    /// <summary>
    /// Brings a hidden or minimized monitor back to the front; StartSampling restarts the timer
    /// that HideMonitor stopped.
    /// </summary>
    public void Reveal()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Topmost = true;
        Activate();
        // When no native handle is available, IntPtr.Zero is passed to the foreground helper.
        LauncherAvalonia.Platform.ForegroundHelper.Bring(TryGetPlatformHandle()?.Handle ?? IntPtr.Zero);
        StartSampling();
    }

    /// <summary>
    /// Wraps the compact metrics in a drag area; a double-click on it toggles expanded mode. A
    /// transparent background rather than a null one lets the empty parts of the area receive
    /// pointer presses too.
    /// </summary>
    private Control BuildCompactSurface()
    {
        var area = new Border { Background = Brushes.Transparent, Padding = new Thickness(0), Child = _compactPanel };
        BeginDrag(area, ToggleExpanded);
        ToolTip.SetTip(area, Localization.T("resourceMonitor.compactTip", "双击展开详细资源占用，右键打开设置"));
        area.ContextFlyout = BuildContextMenu();
        RebuildCompactMetrics();
        return area;
    }

    /// <summary>
    /// The first item's header starts empty. UpdateDetailText fills it right away and again each
    /// time the menu opens, so it always names the action the current _expanded state allows. The
    /// configure item expands first because SetSettingsVisible refuses to show the overlay while
    /// the window is collapsed.
    /// </summary>
    private MenuFlyout BuildContextMenu()
    {
        var menu = new MenuFlyout();
        var detailText = MenuText("");
        var detail = new MenuItem { Header = detailText, Foreground = MenuTextBrush };
        detail.Click += (_, _) => SetExpanded(!_expanded);
        var configure = new MenuItem { Header = MenuText(Localization.T("resourceMonitor.configure", "设置精简条显示项目…")), Foreground = MenuTextBrush };
        configure.Click += (_, _) =>
        {
            SetExpanded(true);
            SetSettingsVisible(true);
        };
        var hide = new MenuItem { Header = MenuText(Localization.T("resourceMonitor.hide", "隐藏")), Foreground = MenuTextBrush };
        hide.Click += (_, _) => HideMonitor();
        menu.Items.Add(detail);
        menu.Items.Add(configure);
        menu.Items.Add(new Separator());
        menu.Items.Add(hide);
        void UpdateDetailText()
        {
            detailText.Text = Localization.T(
                _expanded ? "resourceMonitor.collapseDetail" : "resourceMonitor.expandDetail",
                _expanded ? "收缩详细信息" : "展开详细信息");
        }
        UpdateDetailText();
        menu.Opened += (_, _) => UpdateDetailText();
        return menu;
    }

    private static TextBlock MenuText(string text) => new()
    {
        Text = text,
        Foreground = MenuTextBrush,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// The out parameters let the constructor assign its readonly _updated and _detailStatus
    /// fields. The panel has three rows (header, metric cards, footer) and starts hidden until
    /// ApplyModeLayout shows it.
    /// </summary>
    private Grid BuildDetailPanel(out TextBlock updated, out TextBlock status)
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            IsVisible = false
        };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Height = 34 };
        var title = new TextBlock
        {
            Text = Localization.T("resourceMonitor.detailTitle", "资源占用"),
            Foreground = TextBrush,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 0);
        header.Children.Add(title);

        var settings = SmallButton("⚙", Localization.T("resourceMonitor.configure", "设置精简条显示项目…"));
        settings.Click += (_, _) => SetSettingsVisible(!_settingsVisible);
        Grid.SetColumn(settings, 1);
        header.Children.Add(settings);

        var close = SmallButton("×", Localization.T("resourceMonitor.hide", "隐藏"));
        close.Click += (_, _) => HideMonitor();
        Grid.SetColumn(close, 2);
        header.Children.Add(close);
        // Dragging the header moves the window and a double-click on it collapses the panel;
        // BeginDrag lets presses on the header's two buttons through to those buttons.
        BeginDrag(header, ToggleExpanded);
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var metricGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 8,
            RowSpacing = 8,
            Margin = new Thickness(0, 2, 0, 8)
        };
        // For example, Gpu at index 4 goes to column 0, row 2, and Io at index 5 goes to column 1,
        // row 2.
        for (var index = 0; index < AllMetrics.Length; index++)
        {
            var kind = AllMetrics[index];
            var card = BuildMetricCard(kind);
            Grid.SetColumn(card, index % 2);
            Grid.SetRow(card, index / 2);
            metricGrid.Children.Add(card);
        }
        Grid.SetRow(metricGrid, 1);
        root.Children.Add(metricGrid);

        // The footer shows the sampling status on the left and the time of the last snapshot on
        // the right.
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Height = 22 };
        status = new TextBlock
        {
            Text = Localization.T("resourceMonitor.collecting", "正在采样…"),
            Foreground = MutedBrush,
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(status, 0);
        footer.Children.Add(status);
        updated = new TextBlock
        {
            Text = "",
            Foreground = MutedBrush,
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(updated, 1);
        footer.Children.Add(updated);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        return root;
    }

    /// <summary>
    /// Registers the card's value text and bar under its kind so ApplySnapshot can update them. The
    /// bar starts visible only for percent metrics, and SetDetail checks that again on every
    /// snapshot.
    /// </summary>
    private Border BuildMetricCard(ResourceMetricKind kind)
    {
        var title = new TextBlock
        {
            Text = MetricTitle(kind),
            Foreground = MutedBrush,
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        titleRow.Children.Add(MetricIcon(kind, 15));
        titleRow.Children.Add(title);
        var value = new TextBlock { Text = "—", Foreground = TextBrush, FontSize = 17, FontWeight = FontWeight.SemiBold };
        _detailValues[kind] = value;
        var bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 4,
            Margin = new Thickness(0, 6, 0, 0),
            IsVisible = IsPercentMetric(kind),
            Foreground = MetricBrush(kind),
            Background = new SolidColorBrush(Color.Parse("#30394A"))
        };
        _detailBars[kind] = bar;
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(titleRow);
        stack.Children.Add(value);
        stack.Children.Add(bar);
        return new Border
        {
            Background = Surface2Brush,
            BorderBrush = new SolidColorBrush(Color.Parse("#2A3445")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(10, 7),
            Child = stack
        };
    }

    /// <summary>
    /// Checkboxes start from the saved preferences. Cancel puts them back to the saved state, and
    /// Apply commits them through ApplySettings. The horizontal margin of -5 lets the overlay reach
    /// past part of the surface padding.
    /// </summary>
    private Border BuildSettingsPanel()
    {
        var title = new TextBlock
        {
            Text = Localization.T("resourceMonitor.settingsTitle", "精简条显示项目"),
            Foreground = TextBrush,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        // Fixed item sizes make the checkboxes line up in columns of 142 pixels, however long each
        // title is.
        var grid = new WrapPanel { Orientation = Orientation.Horizontal, ItemWidth = 142, ItemHeight = 32 };
        foreach (var kind in AllMetrics)
        {
            var check = new CheckBox
            {
                Content = new TextBlock { Text = MetricTitle(kind), Foreground = TextBrush, VerticalAlignment = VerticalAlignment.Center },
                IsChecked = _preferences.Contains(kind),
                Foreground = TextBrush,
                Tag = kind
            };
            _settingChecks[kind] = check;
            grid.Children.Add(check);
        }
        var hint = new TextBlock
        {
            Text = Localization.T("resourceMonitor.settingsHelp", "至少选择一项；温度、显卡和磁盘计数器取决于系统驱动。"),
            Foreground = MutedBrush,
            FontSize = 10.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 10)
        };
        var cancel = new Button
        {
            Content = Localization.T("ui.cancel", "取消"),
            Width = 68,
            Height = 28,
            Padding = new Thickness(6, 0),
            Background = Brushes.Transparent,
            Foreground = TextBrush,
            BorderBrush = MonitorBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6)
        };
        cancel.Click += (_, _) =>
        {
            RestoreSettingChecks();
            SetSettingsVisible(false);
        };
        var apply = new Button
        {
            Content = Localization.T("ui.apply", "应用"),
            Width = 68,
            Height = 28,
            Padding = new Thickness(6, 0),
            Background = GreenBrush,
            Foreground = new SolidColorBrush(Color.Parse("#08140E")),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6)
        };
        apply.Click += (_, _) => ApplySettings();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(cancel);
        actions.Children.Add(apply);
        var body = new StackPanel();
        body.Children.Add(title);
        body.Children.Add(grid);
        body.Children.Add(hint);
        body.Children.Add(actions);
        return new Border
        {
            Background = new SolidColorBrush(Color.Parse("#182131")),
            BorderBrush = MonitorBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(14),
            Margin = new Thickness(-5, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = body,
            IsVisible = false,
            ZIndex = 10
        };
    }

    /// <summary>
    /// Builds a 30 by 30 icon button whose text is a single glyph; the "×" glyph gets a larger font
    /// (20 against 15).
    /// </summary>
    private Button SmallButton(string text, string tip)
    {
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = text,
                FontSize = text == "×" ? 20 : 15,
                Foreground = MutedBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            },
            Width = 30,
            Height = 30,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6)
        };
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// The handler runs on the tunnel route with handledEventsToo, so it sees presses before child
    /// controls can mark them handled. Presses that come from inside a Button, or that aren't
    /// left-button presses, are left alone so buttons still click. A press with ClickCount of 2 or
    /// more runs doubleClick; any other left press starts a window move drag.
    /// </summary>
    private void BeginDrag(Control area, Action doubleClick)
    {
        area.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if ((e.Source as Visual)?.FindAncestorOfType<Button>(true) is not null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            if (e.ClickCount >= 2) { doubleClick(); e.Handled = true; return; }
            BeginMoveDrag(e);
            e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>
    /// Rebuilds the compact bar from scratch. If any Network or Io metric is selected, the panel
    /// turns vertical, with primary metrics on the top row and those wider metrics on a second row.
    /// Otherwise every metric goes into one horizontal row.
    /// </summary>
    private void RebuildCompactMetrics()
    {
        _compactPanel.Children.Clear();
        _compactValues.Clear();
        var selected = SelectedCompactMetrics();
        var secondary = selected.Where(IsSecondaryMetric).ToList();
        var primary = selected.Where(kind => !IsSecondaryMetric(kind)).ToList();
        var twoRow = secondary.Count > 0;

        _compactPanel.Orientation = twoRow ? Orientation.Vertical : Orientation.Horizontal;
        _compactPanel.Spacing = twoRow ? 1 : 8;
        if (twoRow)
        {
            // A selection of only secondary metrics gets Cpu on the top row, the same substitution
            // CompactWidth makes, so the computed size matches what is built.
            if (primary.Count == 0) primary.Add(ResourceMetricKind.Cpu);
            AddCompactRow(primary, secondary: false, addAsChild: false);
            AddCompactRow(secondary, secondary: true, addAsChild: false);
        }
        else
        {
            AddCompactRow(selected, secondary: false, addAsChild: true);
        }
        // While expanded, the window keeps the detail size; the compact bounds are applied by
        // ApplyModeLayout on the next collapse.
        if (!_expanded) ApplyCompactBounds(selected);
    }

    /// <summary>
    /// With addAsChild set, _compactPanel itself is the row. Otherwise a new horizontal row is
    /// built and then appended to _compactPanel.
    /// </summary>
    private void AddCompactRow(IReadOnlyCollection<ResourceMetricKind> metrics, bool secondary, bool addAsChild)
    {
        var row = addAsChild ? _compactPanel : new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = secondary ? 6 : 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        foreach (var kind in metrics)
        {
            var value = new TextBlock
            {
                Text = "—",
                Foreground = TextBrush,
                FontSize = secondary ? 10.0 : 11.5,
                FontWeight = FontWeight.SemiBold,
                Width = CompactValueWidth(kind),
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.None,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            _compactValues[kind] = value;
            var group = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = secondary ? 3 : 4,
                VerticalAlignment = VerticalAlignment.Center
            };
            group.Children.Add(MetricIcon(kind, secondary ? 12 : 13));
            group.Children.Add(value);
            row.Children.Add(group);
        }
        if (!addAsChild) _compactPanel.Children.Add(row);
    }

    /// <summary>
    /// Distinct drops repeated kinds, and an empty selection falls back to Cpu, so the compact bar
    /// never ends up empty.
    /// </summary>
    private List<ResourceMetricKind> SelectedCompactMetrics()
    {
        var selected = _preferences.Metrics().Distinct().ToList();
        if (selected.Count == 0) selected.Add(ResourceMetricKind.Cpu);
        return selected;
    }

    private static bool IsSecondaryMetric(ResourceMetricKind kind) =>
        kind is ResourceMetricKind.Network or ResourceMetricKind.Io;

    /// <summary>
    /// Two rows need 48 pixels of height; a single row needs 36.
    /// </summary>
    private static double CompactHeight(IReadOnlyCollection<ResourceMetricKind> selected) =>
        selected.Any(IsSecondaryMetric) ? 48 : 36;

    private static double CompactValueWidth(ResourceMetricKind kind) => kind switch
    {
        ResourceMetricKind.Cpu or ResourceMetricKind.Memory or ResourceMetricKind.Gpu => 30,
        ResourceMetricKind.Temperature => 44,
        ResourceMetricKind.Network => 132,
        ResourceMetricKind.Io => 148,
        _ => 30
    };

    /// <summary>
    /// The added amount is the icon size plus the group spacing used in AddCompactRow: 12 + 3 = 15
    /// on a secondary row and 13 + 4 = 17 on a primary row.
    /// </summary>
    private static double CompactItemWidth(ResourceMetricKind kind, bool secondary) =>
        (secondary ? 15 : 17) + CompactValueWidth(kind);

    /// <summary>
    /// Predicts the compact window width. Each row's width is the sum of its item widths plus the
    /// row spacing between items, and 16 covers the compact surface's left and right padding of 8.
    /// Example: Cpu, Memory and Network give a primary row of 47 + 47 + 8 = 102 and a secondary row
    /// of 15 + 132 = 147, so the width is 16 + 147 = 163. Cpu alone gives 16 + 47 = 63. The result
    /// is clamped to the range 48 to 720.
    /// </summary>
    private static double CompactWidth(IReadOnlyCollection<ResourceMetricKind> selected)
    {
        var primary = selected.Where(kind => !IsSecondaryMetric(kind)).ToList();
        var secondary = selected.Where(IsSecondaryMetric).ToList();
        double RowWidth(IReadOnlyCollection<ResourceMetricKind> row, bool isSecondary)
        {
            if (row.Count == 0) return 0;
            return row.Sum(kind => CompactItemWidth(kind, isSecondary)) + Math.Max(0, row.Count - 1) * (isSecondary ? 6 : 8);
        }
        if (primary.Count == 0 && secondary.Count > 0) primary.Add(ResourceMetricKind.Cpu);
        var primaryWidth = RowWidth(primary, false);
        var secondaryWidth = RowWidth(secondary, true);
        var width = secondary.Count == 0
            ? 16 + primaryWidth
            : 16 + Math.Max(primaryWidth, secondaryWidth);
        return Math.Clamp(width, 48, 720);
    }

    /// <summary>
    /// The minimum size never exceeds the computed size; for example, a width of 63 gets MinWidth
    /// 63, while a width of 163 gets MinWidth 120.
    /// </summary>
    private void ApplyCompactBounds(IReadOnlyCollection<ResourceMetricKind> selected)
    {
        Width = CompactWidth(selected);
        Height = CompactHeight(selected);
        MinWidth = Math.Min(Width, 120);
        MinHeight = Math.Min(Height, 32);
    }

    /// <summary>
    /// Every kind is drawn in its metric brush except Io, whose drive icon is built from the size
    /// alone.
    /// </summary>
    private Control MetricIcon(ResourceMetricKind kind, double size)
    {
        var color = MetricBrush(kind);
        return kind switch
        {
            ResourceMetricKind.Cpu => GlyphIcon.Make(0xE9D9, size, color),
            ResourceMetricKind.Memory => MakeMemoryIcon(size, color),
            ResourceMetricKind.Temperature => MakeTemperatureIcon(size, color),
            ResourceMetricKind.Network => MakeNetworkIcon(size, color),
            ResourceMetricKind.Gpu => GlyphIcon.Make(0xEC4E, size, color),
            ResourceMetricKind.Io => GlyphIcon.MakeWindowsDrive(size),
            _ => GlyphIcon.Make(0xE9D9, size, color)
        };
    }

    /// <summary>
    /// Draws a square chip outline with three pins on each side. The chip spans 0.58 of the size
    /// starting at 0.21, which centers it (0.21 + 0.58 + 0.21 = 1). Pins sit at 0.29, 0.45 and 0.61
    /// along each edge. The Math.Max floors keep strokes visible at small sizes: at size 13 the
    /// stroke is max(1.2, 1.365) = 1.365 and the pin breadth is max(1.4, 1.69) = 1.69.
    /// </summary>
    private static Control MakeMemoryIcon(double size, IBrush brush)
    {
        size = Math.Max(1, size);
        var canvas = new Canvas
        {
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        void Pin(double left, double top, double width, double height)
        {
            var pin = new Border { Width = width, Height = height, Background = brush };
            Canvas.SetLeft(pin, left);
            Canvas.SetTop(pin, top);
            canvas.Children.Add(pin);
        }
        var stroke = Math.Max(1.2, size * 0.105);
        var chip = new Border
        {
            Width = size * 0.58,
            Height = size * 0.58,
            BorderBrush = brush,
            BorderThickness = new Thickness(stroke),
            CornerRadius = new CornerRadius(size * 0.08)
        };
        Canvas.SetLeft(chip, size * 0.21);
        Canvas.SetTop(chip, size * 0.21);
        canvas.Children.Add(chip);
        var pinLength = Math.Max(1.1, size * 0.09);
        var pinBreadth = Math.Max(1.4, size * 0.13);
        for (var index = 0; index < 3; index++)
        {
            var position = size * (0.29 + index * 0.16);
            Pin(position, size * 0.06, pinLength, pinBreadth);
            Pin(position, size * 0.81, pinLength, pinBreadth);
            Pin(size * 0.06, position, pinBreadth, pinLength);
            Pin(size * 0.81, position, pinBreadth, pinLength);
        }
        return canvas;
    }

    /// <summary>
    /// Draws a thermometer as a rounded tube from 0.12 to 0.70 of the height, overlapping a round
    /// bulb that starts at 0.47, with a small semi-transparent white highlight near the top of the
    /// tube.
    /// </summary>
    private static Control MakeTemperatureIcon(double size, IBrush brush)
    {
        size = Math.Max(1, size);
        var canvas = new Canvas
        {
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        var tube = new Border
        {
            Width = Math.Max(2, size * 0.24),
            Height = size * 0.58,
            Background = brush,
            CornerRadius = new CornerRadius(size * 0.12)
        };
        Canvas.SetLeft(tube, size * 0.38);
        Canvas.SetTop(tube, size * 0.12);
        canvas.Children.Add(tube);
        var bulb = new Ellipse { Width = size * 0.58, Height = size * 0.58, Fill = brush };
        Canvas.SetLeft(bulb, size * 0.21);
        Canvas.SetTop(bulb, size * 0.47);
        canvas.Children.Add(bulb);
        var glass = new Ellipse
        {
            Width = Math.Max(1, size * 0.18),
            Height = Math.Max(1, size * 0.18),
            Fill = Brushes.White,
            Opacity = 0.72
        };
        Canvas.SetLeft(glass, size * 0.41);
        Canvas.SetTop(glass, size * 0.17);
        canvas.Children.Add(glass);
        return canvas;
    }

    /// <summary>
    /// The shape is drawn from a fixed path, scaled uniformly into a square of the given size.
    /// </summary>
    private static Control MakeNetworkIcon(double size, IBrush brush)
    {
        size = Math.Max(1, size);
        try
        {
            var icon = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M7 2 L12 7 L9.2 7 L9.2 13.2 L14.8 13.2 L14.8 7 L12 7 L17 2 L22 7 L19.2 7 L19.2 16.8 L14 22 L9 22 L4 16.8 L4 7 L1.2 7 Z"),
                Fill = brush,
                Stretch = Stretch.Uniform,
                Width = size,
                Height = size,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            RenderOptions.SetEdgeMode(icon, EdgeMode.Antialias);
            return icon;
        }
        catch
        {
            // If parsing the geometry throws, an empty control of the same size is returned, so
            // the compact row keeps its width.
            return new Control { Width = size, Height = size };
        }
    }

    /// <summary>
    /// These titles are fixed strings and do not go through Localization.T; any other enum value
    /// falls back to its name.
    /// </summary>
    private static string MetricTitle(ResourceMetricKind kind) => kind switch
    {
        ResourceMetricKind.Cpu => "CPU",
        ResourceMetricKind.Memory => "内存",
        ResourceMetricKind.Temperature => "温度",
        ResourceMetricKind.Network => "网速",
        ResourceMetricKind.Gpu => "显卡",
        ResourceMetricKind.Io => "磁盘 IO",
        _ => kind.ToString()
    };

    private static IBrush MetricBrush(ResourceMetricKind kind) => kind switch
    {
        ResourceMetricKind.Cpu => GreenBrush,
        ResourceMetricKind.Memory => BlueBrush,
        ResourceMetricKind.Temperature => AmberBrush,
        ResourceMetricKind.Network => CyanBrush,
        ResourceMetricKind.Gpu => VioletBrush,
        ResourceMetricKind.Io => PinkBrush,
        _ => TextBrush
    };

    /// <summary>
    /// Only these three metrics get a progress bar on their detail card; every other metric shows
    /// text only.
    /// </summary>
    private static bool IsPercentMetric(ResourceMetricKind kind) =>
        kind is ResourceMetricKind.Cpu or ResourceMetricKind.Memory or ResourceMetricKind.Gpu;

    /// <summary>
    /// Expanded mode uses a fixed, resizable 470 by 350 window; compact mode recomputes its size
    /// from the selection and is not resizable.
    /// </summary>
    private void ApplyModeLayout()
    {
        _compactPanel.IsVisible = !_expanded;
        _detailPanel.IsVisible = _expanded;
        if (_expanded)
        {
            Width = 470;
            Height = 350;
            MinWidth = 400;
            MinHeight = 300;
            CanResize = true;
            _surface.CornerRadius = new CornerRadius(14);
            _surface.Padding = new Thickness(12);
        }
        else
        {
            ApplyCompactBounds(SelectedCompactMetrics());
            CanResize = false;
            _surface.CornerRadius = new CornerRadius(15);
            _surface.Padding = new Thickness(8, 5);
        }
        // Calling SetSettingsVisible again re-checks _expanded, so an overlay that was open is
        // hidden if the window is now compact, and its checkboxes are refreshed if the window is
        // still expanded.
        if (_settingsVisible) SetSettingsVisible(true);
    }

    /// <summary>
    /// Returns early when the mode is unchanged. Otherwise it saves the new mode and closes the
    /// settings overlay before resizing, so the overlay never carries over into the other mode.
    /// </summary>
    private void SetExpanded(bool expanded)
    {
        if (_expanded == expanded) return;
        _expanded = expanded;
        _preferences.Expanded = expanded;
        _preferences.SaveAsync();
        SetSettingsVisible(false);
        ApplyModeLayout();
    }

    private void ToggleExpanded() => SetExpanded(!_expanded);

    private void SetSettingsVisible(bool visible)
    {
        // The overlay can only be visible in expanded mode; a request to show it while compact
        // leaves it hidden.
        _settingsVisible = visible && _expanded;
        _settingsPanel.IsVisible = _settingsVisible;
        // Showing the overlay resets the checkboxes from the saved preferences, so edits that were
        // never applied are discarded.
        if (_settingsVisible) RestoreSettingChecks();
    }

    private void RestoreSettingChecks()
    {
        foreach (var kind in AllMetrics)
        {
            if (_settingChecks.TryGetValue(kind, out var check))
                check.IsChecked = _preferences.Contains(kind);
        }
    }

    /// <summary>
    /// The selection is collected in the order of _settingChecks. If nothing is checked, Cpu is
    /// used and its box is ticked again so the checkboxes match what is saved. The compact bar is
    /// then rebuilt, and the window is resized only if it is currently compact.
    /// </summary>
    private void ApplySettings()
    {
        var selected = _settingChecks.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToList();
        if (selected.Count == 0)
        {
            selected.Add(ResourceMetricKind.Cpu);
            _settingChecks[ResourceMetricKind.Cpu].IsChecked = true;
        }
        _preferences.SetMetrics(selected);
        _preferences.SaveAsync();
        RebuildCompactMetrics();
        SetSettingsVisible(false);
    }

    /// <summary>
    /// Starts the timer only if it isn't running, so the repeated calls from Opened and Reveal
    /// don't stack. The immediate sample fills in values without waiting for the first one-second
    /// tick.
    /// </summary>
    private void StartSampling()
    {
        if (!_timer.IsEnabled) _timer.Start();
        SampleOnce();
    }

    private void StopSampling()
    {
        _timer.Stop();
    }

    /// <summary>
    /// async void so it can be a timer handler. Interlocked.Exchange returns the old flag value, so
    /// a tick that arrives while a sample is still running returns at once instead of queuing
    /// another one.
    /// </summary>
    private async void SampleOnce()
    {
        if (Interlocked.Exchange(ref _sampling, 1) == 1)
            return;
        try
        {
            ResourceSnapshot snapshot;
            try
            {
                // ConfigureAwait(false) lets the code after this line run off the UI thread, which
                // is why both UI updates go through Dispatcher.UIThread.InvokeAsync.
                snapshot = await ResourceMetrics.Current.SampleAsync(_samplingCts.Token).ConfigureAwait(false);
                await Dispatcher.UIThread.InvokeAsync(() => ApplySnapshot(snapshot));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any failure other than cancellation is shown in the detail footer with the
                // exception message, and the previous values stay on screen.
                await Dispatcher.UIThread.InvokeAsync(() => _detailStatus.Text = Localization.T("resourceMonitor.failed", "采样失败：{0}", ex.Message));
            }
        }
        finally
        {
            // Reset in finally so that a failed or cancelled sample does not block every later
            // tick.
            Interlocked.Exchange(ref _sampling, 0);
        }
    }

    /// <summary>
    /// Runs on the UI thread. Values for all six kinds are pushed to the compact bar, and
    /// SetCompact skips kinds that aren't shown there. Only the percent metrics pass a number for
    /// the detail bars; the others pass null.
    /// </summary>
    private void ApplySnapshot(ResourceSnapshot snapshot)
    {
        _lastSnapshot = snapshot;
        SetCompact(ResourceMetricKind.Cpu, Percent(snapshot.CpuPercent));
        SetCompact(ResourceMetricKind.Memory, Percent(snapshot.MemoryPercent));
        SetCompact(ResourceMetricKind.Temperature, Temperature(snapshot.TemperatureC));
        SetCompact(ResourceMetricKind.Network, Network(snapshot.NetworkInBytesPerSecond, snapshot.NetworkOutBytesPerSecond));
        SetCompact(ResourceMetricKind.Gpu, Percent(snapshot.GpuPercent));
        SetCompact(ResourceMetricKind.Io, Io(snapshot.ReadBytesPerSecond, snapshot.WriteBytesPerSecond));

        SetDetail(ResourceMetricKind.Cpu, Percent(snapshot.CpuPercent), snapshot.CpuPercent);
        SetDetail(ResourceMetricKind.Memory, Percent(snapshot.MemoryPercent), snapshot.MemoryPercent);
        SetDetail(ResourceMetricKind.Temperature, Temperature(snapshot.TemperatureC), null);
        SetDetail(ResourceMetricKind.Network, Network(snapshot.NetworkInBytesPerSecond, snapshot.NetworkOutBytesPerSecond), null);
        SetDetail(ResourceMetricKind.Gpu, Percent(snapshot.GpuPercent), snapshot.GpuPercent);
        SetDetail(ResourceMetricKind.Io, Io(snapshot.ReadBytesPerSecond, snapshot.WriteBytesPerSecond), null);

        _updated.Text = snapshot.Timestamp.ToLocalTime().ToString("HH:mm:ss");
        _detailStatus.Text = Localization.T("resourceMonitor.ready", "后台采样中");
    }

    private void SetCompact(ResourceMetricKind kind, string value)
    {
        if (_compactValues.TryGetValue(kind, out var text)) text.Text = value;
    }

    /// <summary>
    /// A bar is shown only for a percent metric that has a value in this snapshot. Its value is
    /// clamped, so 103.4 becomes 100 and -2 becomes 0.
    /// </summary>
    private void SetDetail(ResourceMetricKind kind, string value, double? percent)
    {
        if (_detailValues.TryGetValue(kind, out var text)) text.Text = value;
        if (_detailBars.TryGetValue(kind, out var bar))
        {
            bar.IsVisible = IsPercentMetric(kind) && percent.HasValue;
            if (percent.HasValue) bar.Value = Math.Clamp(percent.Value, 0, 100);
        }
    }

    /// <summary>
    /// Percent rounds to a whole number (42.6 becomes "43%"), Temperature keeps one decimal, and a
    /// null value becomes an em dash.
    /// </summary>
    private static string Percent(double? value) => value is { } v ? $"{v:0}%" : "—";
    private static string Temperature(double? value) => value is { } v ? $"{v:0.0}°C" : "—";
    /// <summary>
    /// Network and Io fall back to a single dash only when both of their numbers are missing; if
    /// one is present, the missing one still shows as a dash inside the text.
    /// </summary>
    private static string Network(double? input, double? output) =>
        input.HasValue || output.HasValue ? $"↓{Rate(input)} ↑{Rate(output)}" : "—";
    private static string Io(double? read, double? write) =>
        read.HasValue || write.HasValue ? $"R {Rate(read)}  W {Rate(write)}" : "—";
    /// <summary>
    /// Negative rates are treated as 0. The value is divided by 1024 until it is below 1024 or the
    /// unit is GB/s. Example: 1,572,864 becomes 1536 KB/s and then 1.5, giving "1.5 MB/s". Rates of
    /// 1024 GB/s or more stay in GB/s.
    /// </summary>
    private static string Rate(double? bytes)
    {
        if (bytes is not { } value) return "—";
        value = Math.Max(0, value);
        string[] units = { "B/s", "KB/s", "MB/s", "GB/s" };
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }
        return $"{value:0.#} {units[index]}";
    }

    /// <summary>
    /// Hides the window without closing it and stops the timer, so a later Reveal can show the same
    /// window again and restart sampling.
    /// </summary>
    private void HideMonitor()
    {
        SetSettingsVisible(false);
        StopSampling();
        Hide();
    }
}
