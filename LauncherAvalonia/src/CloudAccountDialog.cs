/*
 * Builds a modal window for adding or editing one cloud storage account, and on a successful save
 * hands back the account object plus a separate dictionary of secret fields. The protocol dropdown
 * drives two helpers: ApplyPreset writes a tip into the shared hint line, and RebuildFields swaps
 * the per-protocol input rows into one panel. All input controls are created once as fields and
 * keep their text across protocol switches. TestConnectionAsync builds a throwaway provider from
 * the current inputs, and Save validates them. Save then writes into the same CloudAccount
 * instance it was given (or a fresh one) and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia;

/// <summary>添加 / 编辑一个「账户型」网盘（坚果云 / Nextcloud / ownCloud / 其它 WebDAV）。</summary>
public sealed class CloudAccountDialog : Window
{
    /// <summary>
    /// The protocols the dropdown always offers. Any other kind is listed only when an existing
    /// account of that kind is being edited.
    /// </summary>
    private static readonly CloudKind[] BaseKinds =
        { CloudKind.WebDav, CloudKind.Sftp, CloudKind.S3, CloudKind.Rclone };

    /// <summary>缓存等级（仅这两级有意义：文件缓存 / 全量缓存）。与界面「缓存等级」下拉一一对应。</summary>
    private static readonly (CacheLevel level, string label)[] Levels =
    {
        (CacheLevel.Files, "标准（缓存打开过的文件）"),
        (CacheLevel.Full,  "完整（文件 + 目录列表）"),
    };

    /// <summary>结果：保存成功后 = 完整账户（Kind/Config/Cache…）；外加要写入保险箱的密钥字段。</summary>
    public CloudAccount? ResultAccount { get; private set; }
    /// <summary>
    /// Both results stay null when the window is closed by cancel or the title bar, so a non-null
    /// value means Save ran to its end.
    /// </summary>
    public Dictionary<string, string>? ResultSecrets { get; private set; }

    /// <summary>
    /// Dropdown order: index i in _kind is Kinds[i], so every SelectedIndex lookup goes through
    /// this array.
    /// </summary>
    private readonly CloudKind[] Kinds;

    private readonly TextBox _name = Tb("如：我的坚果云");
    private readonly ComboBox _kind = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// One message line shared by the protocol tips, the connection test results and the validation
    /// errors. Whichever writes last wins, and each writer sets its own colour.
    /// </summary>
    private readonly GlyphStatus _hint = new() { Foreground = Brushes.Gray, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    // ---- WebDAV 字段 ----
    private readonly TextBox _url = Tb("https://dav.jianguoyun.com/dav/");
    private readonly TextBox _user = Tb("用户名 / 邮箱");
    private readonly TextBox _pass = new() { PasswordChar = '●', PlaceholderText = "密码 / 应用密码", Width = 320 };
    private readonly TextBox _root = Tb("可空，账户内子目录如 /备份");

    // ---- S3 字段 ----
    private readonly TextBox _s3Bucket = Tb("my-bucket");
    private readonly TextBox _s3Endpoint = Tb("可空 = AWS 官方；MinIO/R2 填 https://…");
    private readonly TextBox _s3Region = Tb("可空，如 us-east-1");
    private readonly TextBox _s3Prefix = Tb("可空，桶内子目录如 backups/");
    private readonly TextBox _s3Ak = Tb("Access Key ID");
    private readonly TextBox _s3Sk = new() { PasswordChar = '●', PlaceholderText = "Secret Access Key", Width = 320 };

    // ---- SFTP 字段 ----
    private readonly TextBox _sHost = Tb("192.168.1.1 或 sftp.example.com");
    private readonly TextBox _sPort = new() { Text = "22", Width = 80 };
    private readonly TextBox _sUser = Tb("用户名");
    private readonly TextBox _sPass = new() { PasswordChar = '●', PlaceholderText = "密码（可空：留空走私钥/免密）", Width = 320 };
    private readonly TextBox _sKey = new() { PlaceholderText = "PEM 私钥内容（可选，粘贴 -----BEGIN...-----END 全文）", Width = 320, AcceptsReturn = true, Height = 80 };
    private readonly TextBox _sPhrase = new() { PasswordChar = '●', PlaceholderText = "私钥密码（可空）", Width = 320 };
    private readonly TextBox _sRoot = Tb("可空，根路径如 /home/user");

    // ---- rclone 字段 ----
    private readonly TextBox _rcRemote = Tb("rclone config 里的 remote 名，如 onedrive");
    private readonly TextBox _rcExe = Tb("可空 = 自动查 PATH 或 releases/rclone.exe");

    // ---- 本地缓存 ----
    private readonly CheckBox _cacheOn = new() { Content = "启用本地缓存", IsChecked = true };
    private readonly ComboBox _cacheLevel = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox _cacheMB = new() { Width = 120, PlaceholderText = "MB" };

    /// <summary>自动同步修改（默认开）：改完自动回传网盘；关掉则只在网盘目录右键"立即同步修改"时传。</summary>
    private readonly CheckBox _autoSync = new() { Content = "自动同步修改（改完自动回传）", IsChecked = true };

    /// <summary>
    /// Emptied and refilled by RebuildFields on every protocol change. The cache and sync controls
    /// sit outside it so they are never cleared.
    /// </summary>
    private readonly StackPanel _fields = new() { Spacing = 8 };

    /// <summary>
    /// Never null after the constructor. In edit mode it is the caller's own instance, so Save's
    /// writes land directly on that account object.
    /// </summary>
    private readonly CloudAccount? _editing;

    /// <summary>existing != null 时进入"编辑模式"：预填字段、保留 Id（保存时覆盖该账户而非新建）、密码从保险箱回填。</summary>
    public CloudAccountDialog(CloudAccount? existing = null)
    {
        _editing = existing ?? new CloudAccount();
        // 编辑时若该账户的协议不在 BaseKinds 里，把它追加上，避免「🔧修改设置」被硬塞成 WebDAV。
        Kinds = existing != null && Array.IndexOf(BaseKinds, existing.Kind) < 0
            ? new List<CloudKind>(BaseKinds) { existing.Kind }.ToArray()
            : BaseKinds;

        Title = existing == null ? "添加网盘" : "编辑网盘";
        Width = 480; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;

        // The labels are added in Kinds order, which keeps the dropdown index and the array index
        // aligned.
        foreach (var k in Kinds) _kind.Items!.Add(CloudManager.KindLabel(k));

        // This is set before the handler below is attached, so it triggers no rebuild. The
        // constructor ends with an explicit ApplyPreset/RebuildFields instead.
        _kind.SelectedIndex = 0;
        _kind.SelectionChanged += (_, _) => { ApplyPreset(); RebuildFields(); };

        // 缓存：等级下拉 + 默认上限
        foreach (var (_, label) in Levels) _cacheLevel.Items!.Add(label);
        _cacheLevel.SelectedIndex = 0;
        _cacheMB.Text = "1024";
        // 关掉「启用本地缓存」时把等级/上限禁用（没缓存就没什么好调的）
        _cacheOn.IsCheckedChanged += (_, _) => UpdateCacheEnabled();

        var root = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 8 };
        root.Children.Add(Row("名称", _name));
        root.Children.Add(Row("协议", _kind));
        root.Children.Add(_fields);
        root.Children.Add(_hint);
        // 缓存设置块（放在协议字段下面、整体底部；不塞进动态 _fields，避免切协议时被清掉）
        root.Children.Add(new Border { Height = 1, Background = Brushes.DimGray, Opacity = 0.3, Margin = new Avalonia.Thickness(0, 6, 0, 2) });
        root.Children.Add(_cacheOn);
        root.Children.Add(Row("缓存等级", _cacheLevel));
        root.Children.Add(Row("缓存上限", _cacheMB));
        root.Children.Add(new TextBlock { Text = "缓存放本地，重复打开更快；超过上限按最近最少使用淘汰。关闭后每次都从网盘读。", Foreground = Brushes.Gray, FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        // 同步设置块
        root.Children.Add(new Border { Height = 1, Background = Brushes.DimGray, Opacity = 0.3, Margin = new Avalonia.Thickness(0, 6, 0, 2) });
        root.Children.Add(_autoSync);
        root.Children.Add(new TextBlock { Text = "开启后：用外部程序打开云端文件、改完（停手 3 秒）自动回传网盘。关闭后不自动传，攒着等你在网盘目录右键“立即同步修改”一次统一传，适合临时集中改一批再传。", Foreground = Brushes.Gray, FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        // 测试连接：不落盘，用当前输入的草稿建一个临时 provider 试 ListAsync("/")
        var test = new Button { Content = "测试连接", MinWidth = 80 };
        // The button is passed in so the test can disable it while it runs.
        test.Click += async (_, _) => await TestConnectionAsync(test);

        var save = new Button { Content = "保存", IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = "取消", IsCancel = true, MinWidth = 80 };
        // Save closes the window only after validation passes. A missing field leaves it open with
        // a warning in the hint line.
        save.Click += (_, _) => Save();
        cancel.Click += (_, _) => Close();
        var btns = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, save },
        };
        // With LastChildFill off, the button group is not stretched, so the test button stays at
        // the left edge and cancel/save stay at the right.
        var footerRow = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(test, Dock.Left);
        DockPanel.SetDock(btns, Dock.Right);
        footerRow.Children.Add(test);
        footerRow.Children.Add(btns);
        root.Children.Add(footerRow);
        Content = root;

        // ---- 编辑回填 ----
        if (existing != null)
        {
            _name.Text = existing.DisplayName;
            var ki = Array.IndexOf(Kinds, existing.Kind);
            // Changing the selection here fires the SelectionChanged handler once. The explicit
            // calls at the end of the constructor repeat that work with the final state.
            if (ki >= 0) _kind.SelectedIndex = ki;
            // Secrets are looked up by account Id. Any key missing from the store falls back to an
            // empty string below.
            var sec = CredentialStore.Get(existing.Id);
            // WebDAV and SFTP read the same "username" config key and the same "password" secret.
            // Both forms are therefore prefilled from one stored value, whichever protocol the
            // account uses.
            _url.Text = existing.Get("url");
            _user.Text = existing.Get("username");
            _pass.Text = sec.GetValueOrDefault("password", "");
            _root.Text = existing.Get("rootPath");
            _s3Bucket.Text = existing.Get("bucket");
            _s3Endpoint.Text = existing.Get("endpoint");
            _s3Region.Text = existing.Get("region");
            _s3Prefix.Text = existing.Get("prefix");
            _s3Ak.Text = sec.GetValueOrDefault("accessKey", "");
            _s3Sk.Text = sec.GetValueOrDefault("secretKey", "");
            _sHost.Text = existing.Get("host");
            _sPort.Text = existing.Get("port", "22");
            _sUser.Text = existing.Get("username");
            _sPass.Text = sec.GetValueOrDefault("password", "");
            _sKey.Text = sec.GetValueOrDefault("privateKey", "");
            _sPhrase.Text = sec.GetValueOrDefault("passphrase", "");
            _sRoot.Text = existing.Get("rootPath");
            _rcRemote.Text = existing.Get("remoteName");
            _rcExe.Text = existing.Get("rcloneExe");
            // 缓存：从账户回填（开关 / 等级 / 上限MB）
            _cacheOn.IsChecked = existing.CacheEnabled;
            // If the stored level is neither Files nor Full, FindIndex returns -1 and the dropdown
            // keeps its default of index 0.
            var li = Array.FindIndex(Levels, x => x.level == existing.CacheLevel);
            if (li >= 0) _cacheLevel.SelectedIndex = li;
            _cacheMB.Text = existing.CacheSizeMB.ToString();
            // 自动同步开关：编辑模式下从账户回填
            _autoSync.IsChecked = existing.AutoSync;
        }

        // The order is: hint for the selected kind, then that kind's rows, then the enabled state
        // of the cache controls to match the prefilled checkbox. Setting IsChecked to its current
        // value raises no change event, so this last call is still needed.
        ApplyPreset();
        RebuildFields();
        UpdateCacheEnabled();
    }

    /// <summary>
    /// This only greys out the controls. Save still reads the level and size even when caching is
    /// off.
    /// </summary>
    private void UpdateCacheEnabled()
    {
        var on = _cacheOn.IsChecked == true;
        _cacheLevel.IsEnabled = on;
        _cacheMB.IsEnabled = on;
    }

    /// <summary>
    /// SelectedIndex is -1 while nothing is selected. Math.Max maps that to 0, the first kind.
    /// </summary>
    private CloudKind CurrentKind => Kinds[Math.Max(0, _kind.SelectedIndex)];

    /// <summary>
    /// These group kinds by the form they share: four kinds use the WebDAV inputs and seven use the
    /// rclone inputs.
    /// </summary>
    private bool IsWebDavKind(CloudKind k) => k == CloudKind.WebDav || k == CloudKind.Nextcloud || k == CloudKind.Owncloud || k == CloudKind.Jianguoyun;
    private bool IsRcloneKind(CloudKind k) => k == CloudKind.Rclone || k == CloudKind.OneDrive || k == CloudKind.GoogleDrive || k == CloudKind.Dropbox || k == CloudKind.Mega || k == CloudKind.AliyunDrive || k == CloudKind.BaiduPan;

    /// <summary>按当前协议切换字段面板显示。</summary>
    private void RebuildFields()
    {
        // Row returns cached row panels, so clearing and re-adding reuses the same row instances
        // instead of creating new ones.
        _fields.Children.Clear();
        var k = CurrentKind;
        if (IsWebDavKind(k))
        {
            _fields.Children.Add(Row("地址", _url));
            _fields.Children.Add(Row("账号", _user));
            _fields.Children.Add(Row("密码", _pass));
            _fields.Children.Add(Row("子目录", _root));
        }
        else if (k == CloudKind.S3)
        {
            _fields.Children.Add(Row("Bucket", _s3Bucket));
            _fields.Children.Add(Row("Endpoint", _s3Endpoint));
            _fields.Children.Add(Row("Region", _s3Region));
            _fields.Children.Add(Row("前缀", _s3Prefix));
            _fields.Children.Add(Row("AccessKey", _s3Ak));
            _fields.Children.Add(Row("SecretKey", _s3Sk));
        }
        else if (k == CloudKind.Sftp)
        {
            _fields.Children.Add(Row("主机", _sHost));
            _fields.Children.Add(Row("端口", _sPort));
            _fields.Children.Add(Row("用户名", _sUser));
            _fields.Children.Add(Row("密码", _sPass));
            _fields.Children.Add(Row("私钥", _sKey));
            _fields.Children.Add(Row("私钥密码", _sPhrase));
            _fields.Children.Add(Row("根路径", _sRoot));
        }
        else if (IsRcloneKind(k))
        {
            _fields.Children.Add(Row("Remote", _rcRemote));
            _fields.Children.Add(Row("rclone路径", _rcExe));
        }
    }

    private void ApplyPreset()
    {
        var k = CurrentKind;
        if (IsRcloneKind(k))
        {
            // rclone 能用没？
            var found = RcloneProvider.TryFindExe((_rcExe.Text ?? "").Trim().NullIfWhiteSpace());
            if (found == null)
            {
                _hint.Foreground = Brushes.OrangeRed;
                _hint.Text = "✗ 未检测到 rclone 可执行文件。请在「rclone路径」填写完整路径，或把 rclone 放进 releases/ 目录 / 加入 PATH 后再用。";
            }
            else
            {
                _hint.Foreground = Brushes.Gray;
                _hint.Text = $"已检测到 rclone：{found}。先在本机 `rclone config` 配好名为 <remote> 的账户，这里填那个名字即可，首次进入会自动启 rclone serve webdav。";
            }
            // The rclone kinds return here, so the switch below covers only the other kinds. Its
            // default arm supplies the generic WebDAV text.
            return;
        }
        _hint.Text = k switch
        {
            CloudKind.Jianguoyun => "坚果云：在 网页端→账户信息→安全选项→添加应用 生成\"应用密码\"，密码处填它（不是登录密码）。",
            CloudKind.Nextcloud => "Nextcloud：地址形如 https://你的域名/remote.php/dav/files/用户名/ 。建议用应用专用密码。",
            CloudKind.Owncloud => "ownCloud：地址形如 https://你的域名/remote.php/webdav/ 。",
            CloudKind.S3 => "S3 兼容：AWS S3 / MinIO / Cloudflare R2 / 阿里 OSS S3 兼容层 均可用。Endpoint 空=AWS官方，MinIO/R2 填服务地址。",
            CloudKind.Sftp => "SFTP：密码 / PEM 私钥 / 免密三选一。都留空＝读 ~/.ssh/config 的 IdentityFile 或默认私钥(id_ed25519/id_rsa…)免密登录。",
            _ => "WebDAV：填服务端 DAV 根地址 + 账号密码。支持 NAS / alist / rclone serve 等。",
        };
    }

    /// <summary>测试连接：用当前输入的草稿构造 provider，调一次 ListAsync("/") 看能不能连通。</summary>
    private async Task TestConnectionAsync(Button btn)
    {
        // The finally block re-enables the button on every path, including the early returns for
        // missing fields.
        btn.IsEnabled = false;
        _hint.Foreground = Brushes.Gray;
        _hint.Text = "正在测试连接…";
        var kind = CurrentKind;
        try
        {
            if (IsWebDavKind(kind))
            {
                var url = (_url.Text ?? "").Trim();
                if (url.Length == 0) { _hint.Foreground = Brushes.OrangeRed; _hint.Text = "⚠ 请先填写地址"; return; }
                // The "__test__" id marks a temporary provider, and `using` disposes it when the
                // branch ends. The password is passed untrimmed, just as Save stores it.
                using var p = new WebDavProvider("__test__", url, (_user.Text ?? "").Trim(), _pass.Text ?? "", (_root.Text ?? "").Trim());
                var items = await p.ListAsync("/");
                _hint.Foreground = Brushes.SeaGreen; _hint.Text = $"✓ 连接成功，根目录 {items.Count} 项";
            }
            else if (kind == CloudKind.S3)
            {
                var bucket = (_s3Bucket.Text ?? "").Trim();
                if (bucket.Length == 0) { _hint.Foreground = Brushes.OrangeRed; _hint.Text = "⚠ 请填写 Bucket"; return; }
                // Unlike endpoint and region, which become null when blank, the prefix is passed
                // trimmed and may be empty or null.
                using var p = new S3Provider("__test__", bucket, _s3Prefix.Text?.Trim(),
                    (_s3Ak.Text ?? "").Trim(), _s3Sk.Text ?? "",
                    (_s3Endpoint.Text ?? "").Trim().NullIfWhiteSpace(),
                    (_s3Region.Text ?? "").Trim().NullIfWhiteSpace());
                var items = await p.ListAsync("/");
                _hint.Foreground = Brushes.SeaGreen; _hint.Text = $"✓ 连接成功，桶内 {items.Count} 项";
            }
            else if (kind == CloudKind.Sftp)
            {
                var host = (_sHost.Text ?? "").Trim();
                if (host.Length == 0) { _hint.Foreground = Brushes.OrangeRed; _hint.Text = "⚠ 请填写主机"; return; }
                // If the port text does not parse, TryParse leaves port at 0, and that value is
                // passed to the provider as is.
                int.TryParse((_sPort.Text ?? "22").Trim(), out var port);
                using var p = new SftpProvider("__test__", host, port, (_sUser.Text ?? "").Trim(),
                    _sPass.Text?.NullIfWhiteSpace(), _sKey.Text?.NullIfWhiteSpace(), _sPhrase.Text?.NullIfWhiteSpace(),
                    (_sRoot.Text ?? "").Trim().NullIfWhiteSpace());
                var items = await p.ListAsync("/");
                _hint.Foreground = Brushes.SeaGreen; _hint.Text = $"✓ 连接成功，根目录 {items.Count} 项";
            }
            else if (IsRcloneKind(kind))
            {
                var remote = (_rcRemote.Text ?? "").Trim();
                if (remote.Length == 0) { _hint.Foreground = Brushes.OrangeRed; _hint.Text = "⚠ 请先填写 Remote 名"; return; }
                // The executable is looked up again because the path box may have been edited
                // after ApplyPreset last checked.
                var exe = RcloneProvider.TryFindExe((_rcExe.Text ?? "").Trim().NullIfWhiteSpace());
                if (exe == null) { _hint.Foreground = Brushes.OrangeRed; _hint.Text = "✗ 没找到 rclone 可执行文件。请在「rclone路径」填写完整路径，或把 rclone 放进 releases/ 目录 / 加入 PATH。"; return; }
                using var p = new RcloneProvider("__test__", remote, exe);
                var items = await p.ListAsync("/");
                _hint.Foreground = Brushes.SeaGreen; _hint.Text = $"✓ 连接成功，根目录 {items.Count} 项";
            }
        }
        catch (Exception ex)
        {
            // Any exception from building or listing shows up here as just its message.
            _hint.Foreground = Brushes.OrangeRed; _hint.Text = "✗ 连接失败：" + ex.Message;
        }
        finally { btn.IsEnabled = true; }
    }

    private void Save()
    {
        // Validation stops at the first empty required field, before anything is written to
        // _editing, so a cancelled edit leaves the caller's account as it was.
        var name = (_name.Text ?? "").Trim();
        // The name is checked for every protocol before any protocol-specific validation.
        if (name.Length == 0) { _hint.Text = "⚠ 请填写名称"; _hint.Foreground = Brushes.OrangeRed; return; }
        var kind = CurrentKind;

        var secrets = new Dictionary<string, string>();
        if (IsWebDavKind(kind))
        {
            var url = (_url.Text ?? "").Trim();
            if (url.Length == 0) { _hint.Text = "⚠ 请填写地址"; _hint.Foreground = Brushes.OrangeRed; return; }
            _editing.Config["url"] = url;
            _editing.Config["username"] = (_user.Text ?? "").Trim();
            SetOrRemove("rootPath", _root.Text);
            // The WebDAV password is kept untrimmed, under the same "password" key the constructor
            // reads back for both the WebDAV and SFTP forms.
            secrets["password"] = _pass.Text ?? "";
        }
        else if (kind == CloudKind.S3)
        {
            var bucket = (_s3Bucket.Text ?? "").Trim();
            if (bucket.Length == 0) { _hint.Text = "⚠ 请填写 Bucket"; _hint.Foreground = Brushes.OrangeRed; return; }
            _editing.Config["bucket"] = bucket;
            SetOrRemove("endpoint", _s3Endpoint.Text);
            SetOrRemove("region", _s3Region.Text);
            SetOrRemove("prefix", _s3Prefix.Text);
            secrets["accessKey"] = (_s3Ak.Text ?? "").Trim();
            secrets["secretKey"] = _s3Sk.Text ?? "";
        }
        else if (kind == CloudKind.Sftp)
        {
            var host = (_sHost.Text ?? "").Trim();
            if (host.Length == 0) { _hint.Text = "⚠ 请填写主机"; _hint.Foreground = Brushes.OrangeRed; return; }
            _editing.Config["host"] = host;
            // The port is stored as typed text with no numeric check. An empty box is stored as an
            // empty string, not "22".
            _editing.Config["port"] = (_sPort.Text ?? "22").Trim();
            _editing.Config["username"] = (_sUser.Text ?? "").Trim();
            SetOrRemove("rootPath", _sRoot.Text);
            secrets["password"] = _sPass.Text ?? "";
            // SFTP always writes all three secret keys, even when they are empty.
            secrets["privateKey"] = _sKey.Text ?? "";
            secrets["passphrase"] = _sPhrase.Text ?? "";
        }
        else if (IsRcloneKind(kind))
        {
            // The rclone kinds add no secrets, so ResultSecrets is an empty dictionary for them.
            var remote = (_rcRemote.Text ?? "").Trim();
            if (remote.Length == 0) { _hint.Text = "⚠ 请填写 Remote 名"; _hint.Foreground = Brushes.OrangeRed; return; }
            _editing.Config["remoteName"] = remote;
            SetOrRemove("rcloneExe", _rcExe.Text);
        }

        // 编辑模式：_editing 是同一个实例（Id 已经在构造函数里设好），这里直接覆写字段
        _editing!.DisplayName = name;
        // The selected kind overwrites the account's kind, so editing a Nextcloud account and
        // picking S3 turns it into an S3 account.
        _editing.Kind = kind;
        // ---- 本地缓存字段 ----
        _editing.CacheEnabled = _cacheOn.IsChecked == true;
        // The dropdown index maps back through Levels. An index of -1 falls back to Files.
        _editing.CacheLevel = Levels[Math.Max(0, _cacheLevel.SelectedIndex)].level;
        // Example: "2048" sets 2048. "abc", "0" or "-5" leave the current CacheSizeMB unchanged,
        // which in edit mode is the value the account already had.
        if (int.TryParse((_cacheMB.Text ?? "").Trim(), out var mb) && mb > 0) _editing.CacheSizeMB = mb;
        // 自动同步修改开关
        _editing.AutoSync = _autoSync.IsChecked == true;

        // These are set only here, just before closing, which is what lets callers treat non-null
        // as a confirmed save.
        ResultAccount = _editing;
        ResultSecrets = secrets;
        Close();
    }

    /// <summary>
    /// A blank or whitespace-only optional field deletes the key instead of storing "". This way
    /// clearing a box in edit mode removes the old value.
    /// </summary>
    private void SetOrRemove(string key, string? val)
    {
        var v = (val ?? "").Trim();
        if (v.Length > 0) _editing!.Config[key] = v;
        else _editing!.Config.Remove(key);
    }

    // ---------- 小工具 ----------

    private static TextBox Tb(string watermark) => new() { PlaceholderText = watermark, Width = 320 };

    /// <summary>标签 + 控件并排一行。</summary>
    private Control Row(string label, Control field)
    {
        // The label is used only the first time a field is wrapped. Later calls for the same
        // control return that first row, whatever label they pass.
        if (_rowCache.TryGetValue(field, out var cached)) return cached; // 缓存避免重新构建导致控件父子冲突
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new TextBlock { Text = label, Width = 64, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray });
        row.Children.Add(field);
        _rowCache[field] = row;
        return row;
    }
    /// <summary>
    /// Keyed by the input control and kept for the dialog's lifetime, so each control belongs to
    /// exactly one row panel.
    /// </summary>
    private readonly Dictionary<Control, Control> _rowCache = new();
}
