/*
 * Shows a dialog that lists SMB servers found by a discovery service, lists the shares of a chosen
 * server, and opens a connected share, or an address typed by hand, as a local path in a new tab
 * of the owning window. Discovery, share listing and connecting all start with BeginRequest, which
 * cancels the previous request's token source, clears the list and marks the window busy;
 * EndRequest releases that state only if no newer request has replaced it. After each await, a
 * request checks its own token, so one replaced by a newer request stops before touching the list.
 * _server and _serverLabel record which level is shown, and Refresh and Back rely on them. Closing
 * cancels pending work but is refused while a drive-mapping dialog is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace LauncherAvalonia.Tools;

// 网络邻居弹窗：发现 SMB 服务器和共享、手动连接服务器/smb:// 地址，
// 并把真正的共享目录作为普通路径打开。
public sealed class NetworkNeighborhoodWindow : ToolWindow
{
    /// <summary>
    /// Receives the final path through OpenLocationInNewTab.
    /// </summary>
    readonly MainWindow _owner;
    readonly LauncherAvalonia.Platform.INetworkNeighborhood _network;
    readonly StackPanel _items = new() { Spacing = 2 };
    readonly TextBox _address;
    readonly TextBlock _status;
    readonly Button _backButton;
    /// <summary>
    /// Token source of the most recent request; BeginRequest replaces it, and EndRequest clears it
    /// only while it is still the same instance.
    /// </summary>
    CancellationTokenSource? _request;
    /// <summary>
    /// True while the drive-mapping dialog is open; it blocks a second mapping and blocks closing
    /// the window.
    /// </summary>
    bool _mapping;
    /// <summary>
    /// Null while the server list is shown; otherwise the host whose shares are shown, which
    /// RefreshCurrent reloads.
    /// </summary>
    string? _server;
    string _serverLabel = "";
    /// <summary>
    /// True between BeginRequest and the matching EndRequest of the current request.
    /// </summary>
    bool _busy;

    public NetworkNeighborhoodWindow(MainWindow owner, LauncherAvalonia.Platform.INetworkNeighborhood? network = null)
        : base("网络邻居", 760, 540)
    {
        _owner = owner;
        // Without an injected service, the platform's Current instance is used.
        _network = network ?? LauncherAvalonia.Platform.NetworkNeighborhood.Current;
        DestroyOnClose = true;
        MinWidth = 560;
        MinHeight = 400;

        // Three rows: the toolbar, the scrolling list of places, and the status line.
        var root = new Grid { RowDefinitions = new("Auto,*,Auto") };
        var head = new Grid { ColumnDefinitions = new("Auto,Auto,*,Auto"), Margin = new Avalonia.Thickness(12, 10, 12, 8) };
        // Back starts disabled; BrowseServerAsync enables it, and DiscoverAsync and GoBack disable
        // it again.
        _backButton = ActionButton("network.back", "返回", 0xe72b);
        _backButton.IsEnabled = false;
        _backButton.Click += (_, _) => GoBack();
        Grid.SetColumn(_backButton, 0);
        head.Children.Add(_backButton);
        var refreshButton = ActionButton("network.refresh", "刷新", 0xe72c);
        refreshButton.Margin = new Avalonia.Thickness(6, 0, 10, 0);
        refreshButton.Click += (_, _) => RefreshCurrent();
        Grid.SetColumn(refreshButton, 1);
        head.Children.Add(refreshButton);

        _address = new TextBox
        {
            PlaceholderText = Localization.T("network.addressHint", "输入服务器或 SMB 地址，例如 \\\\nas\\共享 或 smb://nas/共享"),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Enter acts like the Connect button; marking the event handled stops it from routing
        // further.
        _address.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; ConnectAddress(); }
        };
        Grid.SetColumn(_address, 2);
        head.Children.Add(_address);
        var connectButton = ActionButton("network.connect", "连接", 0xe774);
        connectButton.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        connectButton.Click += (_, _) => ConnectAddress();
        Grid.SetColumn(connectButton, 3);
        head.Children.Add(connectButton);
        Grid.SetRow(head, 0);
        root.Children.Add(head);

        // Horizontal scrolling is off, so long names are trimmed with an ellipsis instead of
        // widening the list.
        var scroller = new ScrollViewer { Content = _items, Margin = new Avalonia.Thickness(12, 0, 12, 6), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Grid.SetRow(scroller, 1);
        root.Children.Add(scroller);

        _status = new TextBlock
        {
            Text = Localization.T("network.discovering", "正在发现网络中的 SMB 服务器…"),
            FontSize = 12,
            Foreground = Brush("B.Text3", Color.Parse("#888")),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(14, 4, 14, 12)
        };
        Grid.SetRow(_status, 2);
        root.Children.Add(_status);
        SetBody(root);
        // Discovery starts once the window is shown; the task is discarded because DiscoverAsync
        // handles its own errors.
        Opened += (_, _) => _ = DiscoverAsync();
    }

    /// <summary>
    /// The key looks up the localized label, and the fallback text is passed along with it; the
    /// glyph code selects the icon drawn before the label.
    /// </summary>
    Button ActionButton(string key, string fallback, int glyph)
    {
        var button = new Button();
        var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(GlyphIcon.Make(glyph, 14, Brush("B.Text", Colors.Black)));
        panel.Children.Add(new TextBlock { Text = Localization.T(key, fallback), VerticalAlignment = VerticalAlignment.Center });
        button.Content = panel;
        button.Padding = new Avalonia.Thickness(9.0, 5);
        button.Classes.Add("cmd");
        return button;
    }

    /// <summary>
    /// Reloads the level on screen; a server is rebuilt from the stored label and host, with the
    /// last two place arguments null.
    /// </summary>
    void RefreshCurrent()
    {
        if (_server == null) _ = DiscoverAsync();
        else _ = BrowseServerAsync(new LauncherAvalonia.Platform.NetworkPlace(_serverLabel, _server, null, null));
    }

    /// <summary>
    /// Cancels any running request and returns to the server list; DiscoverAsync repeats the same
    /// reset itself.
    /// </summary>
    void GoBack()
    {
        if (_busy) _request?.Cancel();
        _server = null;
        _serverLabel = "";
        _backButton.IsEnabled = false;
        _ = DiscoverAsync();
    }

    /// <summary>
    /// Runs discovery with a 20-second limit and renders the servers with a count in the status
    /// line; cancellation is silent, and other errors are shown only if this request was not
    /// replaced.
    /// </summary>
    async Task DiscoverAsync()
    {
        if (_busy) _request?.Cancel();
        var cts = BeginRequest();
        _server = null;
        _serverLabel = "";
        _backButton.IsEnabled = false;
        _address.Text = "";
        SetStatus(Localization.T("network.discovering", "正在发现网络中的 SMB 服务器…"));
        try
        {
            var token = cts.Token;
            var places = await NetworkIo.RunTaskAsync(() => _network.DiscoverServersAsync(token), TimeSpan.FromSeconds(20), token);
            // A newer request cancels this token, so the stale result is dropped instead of
            // overwriting the newer list.
            if (cts.IsCancellationRequested) return;
            await RenderPlacesAsync(places, false, cts.Token);
            if (cts.IsCancellationRequested) return;
            SetStatus(places.Count == 0
                ? Localization.T("network.noneFound", "没有发现 SMB 服务器。也可以输入服务器名、IP 或 smb:// 地址手动连接。")
                : Localization.T("network.serverCount", "发现 {0} 台服务器。选择服务器查看共享。", places.Count));
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (!cts.IsCancellationRequested)
        {
            ShowError(Localization.T("network.discoverFailed", "发现网络邻居失败：{0}", Localization.Display(error.Message)));
        }
        finally { EndRequest(cts); }
    }

    async Task BrowseServerAsync(LauncherAvalonia.Platform.NetworkPlace server)
    {
        if (_busy) _request?.Cancel();
        var cts = BeginRequest();
        _server = server.Server;
        _serverLabel = server.Name;
        _backButton.IsEnabled = true;
        _address.Text = "smb://" + server.Server + "/";
        SetStatus(Localization.T("network.loadingShares", "正在读取 {0} 的共享…", server.Name));
        try
        {
            var token = cts.Token;
            // Share listing is given 30 seconds, which is longer than discovery.
            var shares = await NetworkIo.RunTaskAsync(() => _network.ListSharesAsync(server.Server, token), TimeSpan.FromSeconds(30), token);
            if (cts.IsCancellationRequested) return;
            await RenderPlacesAsync(shares, true, cts.Token);
            if (cts.IsCancellationRequested) return;
            SetStatus(shares.Count == 0
                ? Localization.T("network.noShares", "{0} 没有公开可见的共享；需要登录的共享可直接输入完整 SMB 地址。", server.Name)
                : Localization.T("network.shareCount", "{0} 上有 {1} 个共享。选择共享以连接并在文件管理器中打开。", server.Name, shares.Count));
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (!cts.IsCancellationRequested)
        {
            ShowError(Localization.T("network.shareListFailed", "读取 {0} 的共享失败：{1}", server.Name, Localization.Display(error.Message)));
        }
        finally { EndRequest(cts); }
    }

    /// <summary>
    /// Connects a share chosen from the list, using Name when Share is null, then probes the
    /// returned path before opening it and closing the dialog.
    /// </summary>
    async Task ConnectShareAsync(LauncherAvalonia.Platform.NetworkPlace share)
    {
        var cts = BeginRequest();
        SetStatus(Localization.T("network.connectingShare", "正在连接 {0}…", share.Name));
        try
        {
            var token = cts.Token;
            var path = await NetworkIo.RunTaskAsync(
                () => _network.ConnectShareAsync(share.Server, share.Share ?? share.Name, token),
                TimeSpan.FromSeconds(65), token);
            // An unreadable path throws here and is reported as a connect failure instead of
            // opening a tab that cannot be browsed.
            await ValidateDirectoryAsync(path, token);
            if (cts.IsCancellationRequested) return;
            _owner.OpenLocationInNewTab(path);
            Close();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (!cts.IsCancellationRequested)
        {
            ShowError(Localization.T("network.connectFailed", "连接共享失败：{0}", Localization.Display(error.Message)));
        }
        finally { EndRequest(cts); }
    }

    async void ConnectAddress()
    {
        if (!TryParseAddress(_address.Text ?? "", out var server, out var share, out var subpath, out var error))
        {
            ShowError(error);
            return;
        }
        if (share == null)
        {
            await BrowseServerAsync(new LauncherAvalonia.Platform.NetworkPlace(server, server, null, null));
            return;
        }
        var cts = BeginRequest();
        SetStatus(Localization.T("network.connectingShare", "正在连接 {0}…", share));
        try
        {
            var token = cts.Token;
            var path = await NetworkIo.RunTaskAsync(() => _network.ConnectShareAsync(server, share, token), TimeSpan.FromSeconds(65), token);
            if (cts.IsCancellationRequested) return;
            // Each validated segment is joined in order beneath the connected share's path.
            foreach (var segment in subpath) path = Path.Combine(path, segment);
            await ValidateDirectoryAsync(path, token);
            if (cts.IsCancellationRequested) return;
            _owner.OpenLocationInNewTab(path);
            Close();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (!cts.IsCancellationRequested)
        {
            ShowError(Localization.T("network.connectFailed", "连接共享失败：{0}", Localization.Display(exception.Message)));
        }
        finally { EndRequest(cts); }
    }

    static bool TryParseAddress(string input, out string server, out string? share, out string[] subpath, out string error)
    {
        server = "";
        share = null;
        subpath = [];
        error = Localization.T("network.invalidAddress", "请输入服务器名、IP、UNC 路径或 smb:// 地址。");
        var value = input.Trim();
        if (value.Length == 0) return false;

        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme.Equals("smb", StringComparison.OrdinalIgnoreCase))
        {
            if (uri.UserInfo.Length > 0) return false;
            server = uri.DnsSafeHost;
            var segments = Uri.UnescapeDataString(uri.AbsolutePath).Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length > 0) share = segments[0];
            if (segments.Length > 1) subpath = segments.Skip(1).ToArray();
        }
        else
        {
            var normalized = value.Trim().TrimStart('\\', '/').Replace('\\', '/');
            var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0 || value.Contains("://", StringComparison.Ordinal)) return false;
            server = segments[0];
            if (segments.Length > 1) share = Uri.UnescapeDataString(segments[1]);
            if (segments.Length > 2) subpath = segments.Skip(2).Select(Uri.UnescapeDataString).ToArray();
        }

        // Brackets are trimmed only for CheckHostName, so a bracketed IPv6 literal validates as
        // IPv6 while an unrecognized host name fails.
        server = server.Trim().TrimStart('\\', '/').TrimEnd('/', '\\');
        var hostName = server.Trim('[', ']');
        if (server.Length == 0 ||
            server.Contains('/') || server.Contains('\\') ||
            server.Any(char.IsControl) ||
            Uri.CheckHostName(hostName) == UriHostNameType.Unknown)
            return false;
        // In plain form an unescaped %2F can put a slash inside the share name, so that is
        // rejected here.
        if (!string.IsNullOrWhiteSpace(share) && (share.Contains('/') || share.Contains('\\')))
            return false;
        // The share, or the placeholder "valid" when there is none, and every subpath segment must
        // be non-blank, not . or .., and free of separators, colons, NUL and control characters,
        // so each Path.Combine step names a child of the share rather than a parent, a root or a
        // drive.
        if (subpath.Prepend(share ?? "valid").Any(segment =>
            string.IsNullOrWhiteSpace(segment) || segment is "." or ".." ||
            segment.IndexOfAny(['/', '\\', ':', '\0']) >= 0 || segment.Any(char.IsControl)))
            return false;

        error = "";
        return true;
    }

    /// <summary>
    /// Rebuilds the list from scratch; an empty result shows a hint that depends on whether servers
    /// or shares were requested.
    /// </summary>
    async Task RenderPlacesAsync(IReadOnlyList<LauncherAvalonia.Platform.NetworkPlace> places, bool isShareList, CancellationToken token)
    {
        _items.Children.Clear();
        if (places.Count == 0)
        {
            _items.Children.Add(new TextBlock
            {
                Text = isShareList
                    ? Localization.T("network.noSharesHint", "此服务器没有返回可见共享。可以在上方输入完整的 smb://服务器/共享 地址。")
                    : Localization.T("network.noServersHint", "网络发现没有返回服务器。请确认设备已开启文件共享，或在上方手动输入地址。"),
                FontSize = 13,
                Foreground = Brush("B.Text3", Color.Parse("#888")),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(6, 10)
            });
            return;
        }
        var rendered = 0;
        foreach (var place in places)
        {
            token.ThrowIfCancellationRequested();
            // Every 20th item yields to the dispatcher at Background priority so the window stays
            // responsive; with 45 places it yields at items 20 and 40.
            if (++rendered % 20 == 0)
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
            // The token is checked again after the yield, because a newer request may have started
            // meanwhile; the resulting OperationCanceledException is caught by the caller.
            token.ThrowIfCancellationRequested();
            var button = new Button
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Avalonia.Thickness(8, 7),
                Margin = new Avalonia.Thickness(0, 1),
                Background = Brushes.Transparent
            };
            var row = new Grid { ColumnDefinitions = new("Auto,*,Auto") };
            var icon = GlyphIcon.Make(isShareList ? 0xe8b7 : 0xe968, 19, isShareList ? Brush("B.FolderIcon", Color.Parse("#d2a63c")) : Brush("B.Accent", Color.Parse("#3478d4")));
            icon.Margin = new Avalonia.Thickness(2, 0, 9, 0);
            Grid.SetColumn(icon, 0);
            row.Children.Add(icon);
            var labels = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            labels.Children.Add(new TextBlock { Text = place.Name, FontSize = 13.5, Foreground = Brush("B.Text", Colors.Black), TextTrimming = TextTrimming.CharacterEllipsis });
            var detail = place.Detail;
            if (!string.IsNullOrWhiteSpace(detail))
                labels.Children.Add(new TextBlock { Text = detail, FontSize = 11, Foreground = Brush("B.Text3", Color.Parse("#888")), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(labels, 1);
            row.Children.Add(labels);
            var arrow = GlyphIcon.Make(0xe76c, 13, Brush("B.Text3", Color.Parse("#888")));
            arrow.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(arrow, 2);
            row.Children.Add(arrow);
            button.Content = row;
            button.Classes.Add("networkPlace");
            // The map-drive menu is added only for shares, and only on Windows.
            if (isShareList && OperatingSystem.IsWindows())
            {
                var map = new MenuItem { Header = "映射网络驱动器…" };
                map.Click += async (_, _) => await MapShareAsync(place);
                button.ContextMenu = new ContextMenu { ItemsSource = new[] { map } };
            }
            // Clicking a server row loads its shares; clicking a share row connects to it.
            button.Click += (_, _) =>
            {
                if (isShareList) _ = ConnectShareAsync(place);
                else _ = BrowseServerAsync(place);
            };
            _items.Children.Add(button);
        }
    }

    /// <summary>
    /// Cancels whatever request was running, empties the list and makes this token source the
    /// current one.
    /// </summary>
    CancellationTokenSource BeginRequest()
    {
        _request?.Cancel();
        _items.Children.Clear();
        var cts = new CancellationTokenSource();
        _request = cts;
        _busy = true;
        return cts;
    }

    /// <summary>
    /// Cancels its own source to stop leftovers, but resets the busy state only if no newer request
    /// has taken over, so a late finisher cannot clear a newer request's state.
    /// </summary>
    void EndRequest(CancellationTokenSource cts)
    {
        cts.Cancel();
        if (_request == cts)
        {
            _request = null;
            _busy = false;
        }
        cts.Dispose();
    }

    /// <summary>
    /// Opening the enumerator and reading the first entry forces real access to the directory; any
    /// I/O error propagates to the caller, and the returned true is not used.
    /// </summary>
    static Task<bool> ValidateDirectoryAsync(string path, CancellationToken token)
        => NetworkIo.RunAsync(() => { using var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator(); entries.MoveNext(); return true; }, cancellationToken: token);

    /// <summary>
    /// The window's native handle is passed as the dialog owner, or zero if none is available; a
    /// null drive opens nothing, and errors go only to the status line, not the list.
    /// </summary>
    async Task MapShareAsync(LauncherAvalonia.Platform.NetworkPlace place)
    {
        if (_mapping) return;
        _mapping = true;
        try
        {
            var drive = await LauncherAvalonia.Platform.NetworkDriveMapping.ShowAsync(
                TryGetPlatformHandle()?.Handle ?? IntPtr.Zero, place.Server, place.Share ?? place.Name);
            if (drive is not null)
            {
                SetStatus("已映射到 " + drive);
                _owner.OpenLocationInNewTab(drive);
            }
        }
        catch (Exception error) { SetStatus("映射失败：" + error.Message); }
        finally { _mapping = false; }
    }

    /// <summary>
    /// Replaces the list with the message in the warning color and repeats it in the status line.
    /// </summary>
    void ShowError(string message)
    {
        _items.Children.Clear();
        _items.Children.Add(new TextBlock
        {
            Text = message,
            FontSize = 13,
            Foreground = Brush("B.Warn", Color.Parse("#c43b35")),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(6, 10)
        });
        SetStatus(message);
    }

    /// <summary>
    /// Calls from off the UI thread are posted to it instead of setting the text directly.
    /// </summary>
    void SetStatus(string value)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) _status.Text = value;
        else Avalonia.Threading.Dispatcher.UIThread.Post(() => _status.Text = value);
    }

    /// <summary>
    /// Pending work is always cancelled; while the mapping dialog is open the close is refused and
    /// _request is kept, otherwise it is forgotten and EndRequest disposes it later.
    /// </summary>
    protected override void OnClosing(Avalonia.Controls.WindowClosingEventArgs e)
    {
        _request?.Cancel();
        if (_mapping) { e.Cancel = true; return; }
        _request = null;
        base.OnClosing(e);
    }
}
