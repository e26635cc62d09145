/*
 * Collects a backend URL, username and password, and passes them to LesyncClient.LoginAsync. On
 * success the reply's username, token and expiry go into the shared BackendConfig, the config is
 * saved, LoggedIn is raised and the window hides. The text boxes start from the saved URL and
 * username. A logout link appears only if the config was logged in when the window was built.
 * Logout clears the credentials, saves, raises LoggedOut and hides. Both paths hide the window
 * instead of closing it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LauncherAvalonia.Backend;

namespace LauncherAvalonia.Tools;

/// <summary>登录窗口。成功后把 (url/user/token/exp) 写进 BackendConfig 并发 LoggedIn。</summary>
public sealed class LoginWindow : ToolWindow
{
    readonly TextBox _url = Tb(BackendConfig.Current.ServerUrl, "后端地址,如 https://backend.example/lesync");
    readonly TextBox _user = Tb(BackendConfig.Current.Username, "用户名");
    readonly TextBox _pass = Tb("", "密码");
    readonly TextBlock _hint = new() { Foreground = new SolidColorBrush(Color.Parse("#e5484d")),
                                       TextWrapping = TextWrapping.Wrap, FontSize = 12.5, IsVisible = false };
    readonly Button _btn = new() { Content = "登 录", HorizontalAlignment = HorizontalAlignment.Stretch,
                                   HorizontalContentAlignment = HorizontalAlignment.Center,
                                   Padding = new Thickness(0,9,0,9),
                                   Background = new SolidColorBrush(Color.Parse("#2563eb")),
                                   Foreground = Brushes.White, CornerRadius = new CornerRadius(7),
                                   FontSize = 14, Cursor = new Cursor(StandardCursorType.Hand) };

    public event Action<string>? LoggedIn;          // 用户名
    public event Action? LoggedOut;

    public LoginWindow() : base("登录云同步", 420, 360)
    {
        _pass.PasswordChar = '●';
        // The button is disabled while a request is pending, which keeps a second click from
        // starting another login.
        _btn.Click += async (_, _) => await DoLoginAsync();

        var stack = new StackPanel { Spacing = 12, Margin = new Thickness(22, 20, 22, 20) };
        stack.Children.Add(Label("后端地址")); stack.Children.Add(_url);
        stack.Children.Add(Label("用户名")); stack.Children.Add(_user);
        stack.Children.Add(Label("密码")); stack.Children.Add(_pass);
        stack.Children.Add(_hint);
        stack.Children.Add(_btn);
        // This is checked once, at construction. A window built before login never gains the
        // logout link.
        if (BackendConfig.Current.LoggedIn)
        {
            var logout = new Button { Content = $"退出登录 ({BackendConfig.Current.Username})",
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = Brushes.Transparent, Foreground = new SolidColorBrush(Color.Parse("#8a94a6")),
                BorderThickness = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand) };
            logout.Click += (_, _) => DoLogout();
            stack.Children.Add(logout);
        }
        SetBody(stack);
    }

    async System.Threading.Tasks.Task DoLoginAsync()
    {
        // URL and username are trimmed but the password is not, so its spaces are kept. Null text
        // becomes empty and fails the check below.
        var url = _url.Text?.Trim() ?? ""; var user = _user.Text?.Trim() ?? ""; var pass = _pass.Text ?? "";
        if (url.Length == 0 || user.Length == 0 || pass.Length == 0)
        { ShowHint("请填写后端地址、用户名和密码"); return; }
        // The button is disabled during the await, and any earlier error hint is hidden.
        _btn.IsEnabled = false; _btn.Content = "登录中…"; _hint.IsVisible = false;
        try
        {
            var r = await LesyncClient.LoginAsync(url, user, pass);
            // Returning here still runs the finally block, so the button is re-enabled for another
            // attempt.
            if (!r.Ok) { ShowHint("登录失败:" + r.Error); return; }
            var cfg = BackendConfig.Current;
            // The stored username comes from the server reply, not from the typed text. The URL
            // stored is the trimmed input.
            cfg.ServerUrl = url; cfg.Username = r.Username; cfg.Token = r.Token; cfg.TokenExp = r.Exp;
            cfg.Save();
            LoggedIn?.Invoke(r.Username);
            // The finally block runs after Hide, so the button is already reset when the window is
            // shown again.
            Hide();
        }
        finally { _btn.IsEnabled = true; _btn.Content = "登 录"; }
    }
    void DoLogout()
    {
        var cfg = BackendConfig.Current;
        // ServerUrl is kept. Only the user, token and expiry are cleared before saving.
        cfg.Username = ""; cfg.Token = ""; cfg.TokenExp = 0; cfg.Save();
        LoggedOut?.Invoke();
        Hide();
    }
    /// <summary>
    /// The hint update is posted to the UI thread, so it applies after the current handler returns,
    /// whichever thread calls it.
    /// </summary>
    void ShowHint(string msg) => Dispatcher.UIThread.Post(() => { _hint.Text = msg; _hint.IsVisible = true; });

    static TextBox Tb(string text, string watermark) => new()
    {
        Text = text, Watermark = watermark, FontSize = 13.5,
        Padding = new Thickness(10,8,10,8), CornerRadius = new CornerRadius(6),
    };
    static TextBlock Label(string t) => new()
    {
        Text = t, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#8a94a6")),
        Margin = new Thickness(2,0,0,-6),
    };
}
