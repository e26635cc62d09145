/*
 * Builds, once per process, a list of system entry points (terminals, settings pages, control
 * panel applets, admin tools) for the running OS, and launches them on request. Build picks one
 * platform builder. Each builder's local Add keeps an entry only if its target resolves through
 * FindExecutable (or, on Windows, is an ms-settings: URI), then wraps a launch closure around its
 * spec. On Windows, each entry's icon comes from WindowsIconPath, which uses the registry and MMC
 * helpers that feed NormalizeWindowsIconLocation and ResolveWindowsSystemFile. Unix entries carry
 * ordered fallback commands, and LaunchUnix starts the first one it finds on PATH. Callers go
 * through Entries and TryOpen.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Diagnostics;
using System.Xml.Linq;
using Microsoft.Win32;

namespace LauncherAvalonia.Platform;

public static class SystemFunctionCatalog
{
    /// <summary>
    /// Evaluated once, when the type is first used, so availability and icons reflect the machine
    /// at that moment; programs installed later do not appear until the process restarts.
    /// </summary>
    public static IReadOnlyList<SystemFunction> Entries { get; } = Build();

    /// <summary>
    /// Turns both outcomes of Launch into a bool. A false return is logged with a synthetic
    /// InvalidOperationException carrying the display name, and an exception from Launch is logged
    /// with the entry Id and becomes false, so callers only need to check the result.
    /// </summary>
    public static bool TryOpen(SystemFunction entry)
    {
        try
        {
            var ok = entry.Launch();
            if (!ok) Program.LogCrash("SystemFunctionCatalog.Open", new InvalidOperationException("无法启动系统入口：" + entry.Name));
            return ok;
        }
        catch (Exception ex)
        {
            Program.LogCrash("SystemFunctionCatalog.Open:" + entry.Id, ex);
            return false;
        }
    }

    /// <summary>
    /// Checks Windows, then Linux, then macOS; any other platform gets an empty list rather than an
    /// error.
    /// </summary>
    private static IReadOnlyList<SystemFunction> Build() =>
        OperatingSystem.IsWindows() ? BuildWindows() :
        OperatingSystem.IsLinux() ? BuildLinux() :
        OperatingSystem.IsMacOS() ? BuildMac() : [];

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<SystemFunction> BuildWindows()
    {
        var list = new List<SystemFunction>();
        // The property pattern matches only a non-null, non-empty path, so a null or empty
        // WindowsTerminalExecutable falls back to cmd.exe under the same "terminal" id.
        var terminal = Shell.WindowsTerminalExecutable is { Length: > 0 } wt
            ? new LaunchSpec(wt)
            : new LaunchSpec("cmd.exe");
        // Call order here is the order of Entries. Add filters silently, so a missing executable
        // just leaves a gap in the list.
        Add("terminal", "终端", "Windows Terminal（未安装时使用命令提示符）", "应用", 0xe756, terminal, ["terminal", "windows terminal", "wt", "命令行", "命令提示符", "cmd"]);
        Add("powershell", "PowerShell", "Windows PowerShell", "应用", 0xe943, new LaunchSpec("powershell.exe"), ["powershell", "ps"]);
        Add("explorer", "资源管理器", "文件资源管理器", "应用", 0xec50, new LaunchSpec("explorer.exe"), ["explorer", "文件管理器", "文件"]);
        Add("notepad", "记事本", "Windows 记事本", "应用", 0xe7c3, new LaunchSpec("notepad.exe"), ["notepad", "文本编辑器", "编辑器"]);
        Add("calculator", "计算器", "Windows 计算器", "应用", 0xe8a1, new LaunchSpec("calc.exe"), ["calc", "计算"]);
        Add("task-manager", "任务管理器", "查看进程、性能和启动项", "管理工具", 0xe9d9, new LaunchSpec("taskmgr.exe"), ["taskmgr", "进程", "性能"]);

        // ms-settings: targets always pass WindowsTargetAvailable, so every settings-page entry is
        // added on any Windows machine without checking that the page exists.
        Add("settings", "Windows 设置", "系统设置主页", "系统设置", 0xe713, new LaunchSpec("ms-settings:"), ["settings", "设置"]);
        Add("display", "显示设置", "分辨率、缩放和多显示器", "系统设置", 0xe7f4, new LaunchSpec("ms-settings:display"), ["display", "显示", "分辨率", "屏幕"]);
        Add("mouse", "鼠标设置", "鼠标、触摸板和指针", "系统设置", 0xe962, new LaunchSpec("ms-settings:mousetouchpad"), ["mouse", "鼠标", "触摸板"]);
        Add("keyboard", "键盘与输入", "键盘、输入法和高级键盘设置", "系统设置", 0xe765, new LaunchSpec("ms-settings:typing"), ["keyboard", "键盘", "输入法", "输入"]);
        Add("date-time", "日期和时间", "时区、自动校时和日期格式", "系统设置", 0xe787, new LaunchSpec("ms-settings:dateandtime"), ["date", "time", "日期", "时间", "时区"]);
        Add("language", "语言和区域", "显示语言、区域格式和语言包", "系统设置", 0xe774, new LaunchSpec("ms-settings:regionlanguage"), ["language", "region", "语言", "区域"]);
        Add("network", "网络和 Internet", "Wi-Fi、以太网、VPN 和代理", "系统设置", 0xe701, new LaunchSpec("ms-settings:network-status"), ["network", "网络", "wifi", "以太网", "VPN"]);
        Add("bluetooth", "蓝牙和设备", "蓝牙、打印机、鼠标和其他设备", "系统设置", 0xe702, new LaunchSpec("ms-settings:bluetooth"), ["bluetooth", "蓝牙", "设备"]);
        Add("sound", "声音设置", "输出、输入和音量混合器", "系统设置", 0xe767, new LaunchSpec("ms-settings:sound"), ["sound", "声音", "音频", "音量"]);
        Add("apps", "应用和功能", "已安装应用、默认应用和可选功能", "系统设置", 0xe71d, new LaunchSpec("ms-settings:appsfeatures"), ["apps", "应用", "软件", "卸载"]);
        Add("personalization", "个性化", "主题、背景、颜色和任务栏", "系统设置", 0xe790, new LaunchSpec("ms-settings:personalization"), ["personalization", "主题", "背景", "任务栏"]);
        Add("windows-update", "Windows 更新", "检查更新和更新历史", "系统设置", 0xe895, new LaunchSpec("ms-settings:windowsupdate"), ["update", "windows update", "更新"]);

        // WindowsControlPanelIcon walks every subkey of HKEY_CLASSES_ROOT\CLSID. It runs while the
        // LaunchSpec argument is built, before Add decides whether the entry is kept.
        Add("control-panel", "控制面板", "传统控制面板主页", "控制面板", 0xe7f4, new LaunchSpec("control.exe", IconPath: WindowsControlPanelIcon("Control Panel")), ["control panel", "控制面板"]);
        Add("system-properties", "系统属性", "计算机名、性能、高级和系统保护", "控制面板", 0xe946, new LaunchSpec("SystemPropertiesAdvanced.exe"), ["system", "系统属性", "高级设置"]);
        // The single argument is passed unchanged to rundll32. WindowsIconPath cuts it at the
        // comma, so this entry's icon resolves from sysdm.cpl.
        Add("environment-variables", "环境变量", "编辑用户和系统环境变量", "控制面板", 0xe756, new LaunchSpec("rundll32.exe", ["sysdm.cpl,EditEnvironmentVariables"]), ["environment", "path", "环境变量"]);
        Add("this-pc-properties", "此电脑属性", "打开 Windows 系统信息和设备规格", "控制面板", 0xec4e, new LaunchSpec("ms-settings:about"), ["this pc", "computer", "此电脑", "电脑属性"]);
        // A bare .cpl file as the target relies on shell execution in LaunchWindows. Availability
        // is found through FindExecutable's System32 fallback when the file is not on PATH.
        Add("programs", "程序和功能", "卸载或更改桌面程序", "控制面板", 0xe71d, new LaunchSpec("appwiz.cpl", IconPath: WindowsControlPanelIcon("Microsoft.ProgramsAndFeatures")), ["programs", "程序", "卸载", "功能"]);
        Add("mouse-panel", "控制面板：鼠标", "传统鼠标属性", "控制面板", 0xe962, new LaunchSpec("main.cpl", IconPath: WindowsControlPanelIcon("Microsoft.Mouse")), ["mouse", "鼠标", "指针"]);
        Add("keyboard-panel", "控制面板：键盘", "传统键盘属性", "控制面板", 0xe765, new LaunchSpec("control.exe", ["keyboard"], IconPath: WindowsControlPanelIcon("Microsoft.Keyboard")), ["keyboard", "键盘"]);
        Add("date-panel", "控制面板：日期和时间", "传统日期和时间设置", "控制面板", 0xe787, new LaunchSpec("timedate.cpl", IconPath: WindowsControlPanelIcon("Microsoft.DateAndTime")), ["date", "time", "日期", "时间"]);
        Add("region-panel", "控制面板：区域", "区域格式和管理设置", "控制面板", 0xe774, new LaunchSpec("intl.cpl", IconPath: WindowsControlPanelIcon("Microsoft.RegionAndLanguage")), ["region", "locale", "区域", "语言"]);
        Add("sound-panel", "控制面板：声音", "传统声音播放、录制和通信设置", "控制面板", 0xe767, new LaunchSpec("mmsys.cpl", IconPath: WindowsControlPanelIcon("Microsoft.Sound")), ["sound", "声音", "音频"]);
        Add("network-panel", "网络连接", "查看网络适配器和连接", "控制面板", 0xe701, new LaunchSpec("ncpa.cpl", IconPath: WindowsControlPanelIcon("Network Connections")), ["network", "网络", "适配器", "连接"]);
        Add("firewall", "Windows 防火墙", "允许应用通过防火墙和高级规则", "控制面板", 0xe72e, new LaunchSpec("firewall.cpl", IconPath: WindowsControlPanelIcon("Firewall Control Panel")), ["firewall", "防火墙", "安全"]);
        Add("power", "电源选项", "电源计划、睡眠和节能", "控制面板", 0xe945, new LaunchSpec("powercfg.cpl", IconPath: WindowsControlPanelIcon("Microsoft.PowerOptions")), ["power", "电源", "睡眠", "节能"]);
        Add("printers", "打印机和扫描仪", "管理打印机、扫描仪和打印服务器", "控制面板", 0xe749, new LaunchSpec("control.exe", ["printers"], IconPath: WindowsControlPanelIcon("Printers")), ["printer", "打印机", "扫描仪"]);
        Add("fonts", "字体", "管理已安装字体", "控制面板", 0xe8d2, new LaunchSpec("control.exe", ["fonts"], IconPath: WindowsControlPanelIcon("Microsoft.Fonts")), ["fonts", "字体"]);
        Add("internet-options", "Internet 选项", "代理、安全和浏览器设置", "控制面板", 0xe774, new LaunchSpec("inetcpl.cpl", IconPath: WindowsControlPanelIcon("Microsoft.InternetOptions")), ["internet", "浏览器", "代理"]);
        Add("user-accounts", "用户账户", "用户账户和自动登录设置", "控制面板", 0xe77b, new LaunchSpec("netplwiz.exe", IconPath: WindowsControlPanelIcon("User Accounts Control Panel")), ["user", "account", "用户", "账户"]);

        // These entries run mmc.exe with a .msc argument and no explicit icon, so WindowsIconPath
        // reads the icon from the Icon element inside the .msc file. Device manager is the
        // exception, because its registry icon wins.
        Add("computer-management", "计算机管理", "事件查看器、共享文件夹、服务等管理工具", "管理工具", 0xe7ef, new LaunchSpec("mmc.exe", ["compmgmt.msc"]), ["computer management", "计算机管理", "管理"]);
        Add("device-manager", "设备管理器", "查看和管理硬件设备驱动", "管理工具", 0xe950, new LaunchSpec("mmc.exe", ["devmgmt.msc"], IconPath: WindowsControlPanelIcon("Microsoft.DeviceManager")), ["device manager", "设备", "驱动"]);
        Add("disk-management", "磁盘管理", "分区、卷和磁盘管理", "管理工具", 0xeda2, new LaunchSpec("mmc.exe", ["diskmgmt.msc"]), ["disk management", "磁盘", "分区", "卷"]);
        Add("services", "服务", "查看和管理 Windows 服务", "管理工具", 0xe713, new LaunchSpec("mmc.exe", ["services.msc"]), ["services", "服务"]);
        Add("event-viewer", "事件查看器", "查看应用、系统和安全日志", "管理工具", 0xe946, new LaunchSpec("mmc.exe", ["eventvwr.msc"]), ["event viewer", "事件", "日志"]);
        Add("task-scheduler", "任务计划程序", "创建和管理计划任务", "管理工具", 0xe823, new LaunchSpec("mmc.exe", ["taskschd.msc"]), ["task scheduler", "计划任务", "定时任务"]);
        Add("performance-monitor", "性能监视器", "查看系统性能计数器和报告", "管理工具", 0xe9d9, new LaunchSpec("mmc.exe", ["perfmon.msc"]), ["performance", "性能监视器", "perfmon"]);
        Add("system-information", "系统信息", "查看硬件和软件配置摘要", "管理工具", 0xe946, new LaunchSpec("msinfo32.exe"), ["system information", "系统信息", "msinfo32"]);
        // The 64-bit administrator lives in SystemDirectory. The rooted path means FindExecutable
        // only checks that the file exists.
        var odbc64Exe = Path.Combine(Environment.SystemDirectory, "odbcad32.exe");
        Add("odbc-64", "ODBC 数据源（64 位）", "管理 64 位 ODBC 数据源", "管理工具", 0xe71d, new LaunchSpec(odbc64Exe), ["odbc", "ODBC", "数据源", "64 位"]);
        var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The 32-bit copy is looked up under the Windows folder's SysWOW64, so the entry is
        // dropped wherever that file is absent.
        var odbc32Exe = Path.Combine(windowsDir, "SysWOW64", "odbcad32.exe");
        Add("odbc-32", "ODBC 数据源（32 位）", "管理 32 位 ODBC 数据源", "管理工具", 0xe71d, new LaunchSpec(odbc32Exe), ["odbc", "ODBC", "数据源", "32 位"]);
        Add("winver", "Windows 版本", "查看 Windows 版本和内部版本", "管理工具", 0xe946, new LaunchSpec("winver.exe"), ["winver", "版本", "内部版本"]);
        return list;

        // Captures list and spec. The icon path is computed eagerly at build time, while the
        // launch itself is deferred to the closure.
        void Add(string id, string name, string description, string category, int glyph, LaunchSpec spec, string[] keywords)
        {
            if (!WindowsTargetAvailable(spec.File)) return;
            list.Add(new SystemFunction(id, name, description, category, glyph, keywords, () => LaunchWindows(spec)) { IconPath = WindowsIconPath(spec) });
        }
    }

    /// <summary>
    /// Only the scheme prefix is tested for URIs. Every other target must resolve to an existing
    /// file via FindExecutable.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool WindowsTargetAvailable(string file) =>
        file.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase) ? true : FindExecutable(file) is not null;

    /// <summary>
    /// Resolution order: explicit IconPath, then SystemSettings.exe for ms-settings: URIs, then the
    /// first .msc or .cpl argument that exists, then the launched executable itself. Any exception
    /// yields null, meaning no icon.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? WindowsIconPath(LaunchSpec spec)
    {
        try
        {
            var windowsRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var systemRoot = Environment.SystemDirectory;
            if (!string.IsNullOrWhiteSpace(spec.IconPath)) return spec.IconPath;
            if (spec.File.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase))
            {
                var systemSettings = Path.Combine(windowsRoot, "ImmersiveControlPanel", "SystemSettings.exe");
                // The ImmersiveControlPanel copy is tried first. If it is missing, a PATH and
                // System32 search follows, which may still return null.
                return File.Exists(systemSettings) ? systemSettings : FindExecutable("SystemSettings.exe");
            }
            foreach (var arg in spec.Args)
            {
                // Example: "sysdm.cpl,EditEnvironmentVariables" loses its quotes, then everything
                // from the comma on, leaving "sysdm.cpl". A comma at index 0 is not treated as a
                // separator.
                var text = arg.Trim().Trim('"');
                var comma = text.IndexOf(',');
                if (comma > 0) text = text[..comma];
                var ext = Path.GetExtension(text);
                if (!ext.Equals(".msc", StringComparison.OrdinalIgnoreCase) &&
                    !ext.Equals(".cpl", StringComparison.OrdinalIgnoreCase)) continue;
                // Relative names are tried in System32, then the Windows folder, then as given,
                // which File.Exists resolves against the current directory.
                var candidates = Path.IsPathRooted(text)
                    ? new[] { text }
                    : new[] { Path.Combine(systemRoot, text), Path.Combine(windowsRoot, text), text };
                foreach (var candidate in candidates)
                {
                    if (!File.Exists(candidate)) continue;
                    // An .msc argument prefers the "file,index" location declared inside it and
                    // falls back to the .msc path. A .cpl argument is returned as the file itself.
                    return ext.Equals(".msc", StringComparison.OrdinalIgnoreCase)
                        ? WindowsMmcIconLocation(candidate) ?? candidate
                        : candidate;
                }
            }
            // Reached when no .msc or .cpl argument existed, e.g. notepad.exe resolves to its full
            // path on PATH or in System32.
            return FindExecutable(spec.File);
        }
        catch { return null; }
    }

    /// <summary>
    /// Parses the .msc as XML and takes the first element named Icon in any namespace and in any
    /// letter case. Both a non-blank File attribute and an integer Index are required, and the file
    /// must resolve on this machine. The result is "path,index". Load or parse failures return
    /// null.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? WindowsMmcIconLocation(string mscPath)
    {
        try
        {
            var document = XDocument.Load(mscPath, LoadOptions.PreserveWhitespace);
            var icon = document.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Icon", StringComparison.OrdinalIgnoreCase));
            if (icon is null) return null;
            var file = icon.Attribute("File")?.Value;
            if (string.IsNullOrWhiteSpace(file)) return null;
            if (!int.TryParse(icon.Attribute("Index")?.Value, out var index)) return null;
            var resolved = ResolveWindowsSystemFile(file);
            return resolved is null ? null : $"{resolved},{index}";
        }
        catch { return null; }
    }

    [SupportedOSPlatform("windows")]
    private static string? WindowsControlPanelIcon(string name)
    {
        // Blank names return null at once, before the registry is opened.
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(name)) return null;
        try
        {
            using var clsid = Registry.ClassesRoot.OpenSubKey(@"CLSID");
            if (clsid is null) return null;
            // bestScore starting at 0 means keys with no match (score 0) are skipped by the check
            // below.
            int bestScore = 0;
            string? bestIcon = null;
            foreach (var child in clsid.GetSubKeyNames())
            {
                using var key = clsid.OpenSubKey(child);
                if (key is null) continue;
                var applicationName = key.GetValue("System.ApplicationName")?.ToString();
                var displayName = key.GetValue("")?.ToString();
                int score = 0;
                // Scoring: exact System.ApplicationName match is 100, exact default value is 90,
                // default value containing the name is 50. For example, "Microsoft.Mouse" normally
                // hits the 100 case.
                if (string.Equals(applicationName, name, StringComparison.OrdinalIgnoreCase)) score = 100;
                else if (string.Equals(displayName, name, StringComparison.OrdinalIgnoreCase)) score = 90;
                else if (!string.IsNullOrWhiteSpace(displayName) &&
                    displayName.Contains(name, StringComparison.OrdinalIgnoreCase)) score = 50;
                // Only a strictly higher score replaces the current best, so the first key found
                // at a given level wins. Scoring before reading icons avoids opening subkeys for
                // keys that cannot win.
                if (score <= bestScore) continue;
                var raw = key.GetValue("Icon")?.ToString();
                // Icon sources are tried in order: the Icon value, DefaultIcon's default value,
                // then InProcServer32's default value (the server module, used as an icon file).
                if (string.IsNullOrWhiteSpace(raw))
                {
                    using var defaultIcon = key.OpenSubKey("DefaultIcon");
                    raw = defaultIcon?.GetValue("")?.ToString();
                }
                if (string.IsNullOrWhiteSpace(raw))
                {
                    using var inProc = key.OpenSubKey("InProcServer32");
                    raw = inProc?.GetValue("")?.ToString();
                }
                var normalized = NormalizeWindowsIconLocation(raw);
                // A key whose icon cannot be resolved leaves bestScore unchanged, so a
                // lower-scoring key seen later can still supply the icon.
                if (normalized is null) continue;
                bestScore = score;
                bestIcon = normalized;
                // 100 is the maximum score, so scanning stops at the first application-name match.
                if (bestScore >= 100) break;
            }
            return bestIcon;
        }
        catch { }
        return null;
    }

    [SupportedOSPlatform("windows")]
    private static string? NormalizeWindowsIconLocation(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));
        if (text.StartsWith('@')) text = text[1..].Trim().Trim('"');
        // Anything after '#' is discarded before the index is split off.
        var comment = text.IndexOf('#');
        if (comment >= 0) text = text[..comment].Trim();
        var comma = text.LastIndexOf(',');
        // int.MinValue marks "no index", so a location without one is returned as a bare path.
        int index = int.MinValue;
        var file = text;
        // The comma split applies only if the tail parses as an integer. With "shell32.dll,abc",
        // the whole text is kept as the file name, which then usually fails to resolve.
        if (comma > 0 && int.TryParse(text[(comma + 1)..].Trim(), out var parsedIndex))
        {
            file = text[..comma].Trim().Trim('"');
            index = parsedIndex;
        }
        else file = text.Trim().Trim('"');
        if (file.Length == 0) return null;
        var resolved = ResolveWindowsSystemFile(file);
        if (resolved is null) return null;
        file = resolved;
        return index == int.MinValue ? file : $"{file},{index}";
    }

    [SupportedOSPlatform("windows")]
    private static string? ResolveWindowsSystemFile(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Repeats the trimming, variable expansion and '@' stripping so that callers such as
        // WindowsMmcIconLocation can pass raw attribute text.
        var value = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));
        if (value.StartsWith('@')) value = value[1..].Trim().Trim('"');
        if (File.Exists(value)) return value;
        var system = Environment.SystemDirectory;
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (!Path.IsPathRooted(value))
        {
            var fromSystem = Path.Combine(system, value);
            if (File.Exists(fromSystem)) return fromSystem;
            var fromWindows = Path.Combine(windows, value);
            return File.Exists(fromWindows) ? fromWindows : null;
        }
        // The match is case-insensitive and needs backslashes, so forward-slash paths are not
        // rebased.
        var idx = value.IndexOf("\\Windows\\System32\\", StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
        {
            var rel = value[(idx + "\\Windows\\System32\\".Length)..];
            var candidate = Path.Combine(system, rel);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    [SupportedOSPlatform("linux")]
    private static IReadOnlyList<SystemFunction> BuildLinux()
    {
        var list = new List<SystemFunction>();
        // "~" is a placeholder that LaunchUnix replaces with the home directory. Processes start
        // without a shell, so nothing else would expand it.
        Add("files", "文件管理器", "打开用户主目录", "应用", 60496, [U("xdg-open", "~")], ["files", "file manager", "文件", "目录", "主目录"]);
        // x-terminal-emulator comes first so that a system-wide default terminal is preferred over
        // any specific emulator that happens to be installed.
        Add("terminal", "终端", "打开默认终端", "应用", 59222, [
            U("x-terminal-emulator"), U("gnome-terminal"), U("konsole"), U("xfce4-terminal"),
            U("mate-terminal"), U("tilix"), U("kitty"), U("alacritty"), U("xterm")
        ], ["terminal", "shell", "终端", "命令行"]);
        Add("settings", "系统设置", "打开桌面环境的系统设置", "系统设置", 59155, [
            U("gnome-control-center"), U("systemsettings5"), U("systemsettings"), U("xfce4-settings-manager")
        ], ["settings", "system", "设置", "系统"]);
        // Arguments differ per tool (a GNOME panel name or a KDE module name), so each candidate
        // carries its own arguments rather than sharing one set.
        Add("display", "显示设置", "分辨率、显示器和缩放", "系统设置", 59380, [
            U("gnome-control-center", "display"), U("systemsettings5", "kcm_displayconfiguration"), U("xfce4-display-settings")
        ], ["display", "显示", "屏幕", "分辨率"]);
        Add("mouse", "鼠标设置", "鼠标和触摸板", "系统设置", 59746, [
            U("gnome-control-center", "mouse"), U("systemsettings5", "kcm_mouse"), U("xfce4-mouse-settings")
        ], ["mouse", "鼠标", "触摸板"]);
        Add("keyboard", "键盘和输入", "键盘布局和输入法", "系统设置", 59237, [
            U("gnome-control-center", "keyboard"), U("systemsettings5", "kcm_keyboard"), U("xfce4-keyboard-settings")
        ], ["keyboard", "键盘", "输入法", "输入"]);
        Add("date-time", "日期和时间", "时区和时间同步", "系统设置", 59271, [
            U("gnome-control-center", "datetime"), U("systemsettings5", "kcm_clock"), U("xfce4-time-settings")
        ], ["date", "time", "日期", "时间", "时区"]);
        Add("language", "语言和区域", "系统语言、区域和格式", "系统设置", 59252, [
            U("gnome-control-center", "region"), U("systemsettings5", "kcm_regionandlang")
        ], ["language", "locale", "语言", "区域"]);
        Add("network", "网络设置", "网络连接、代理和 Wi-Fi", "系统设置", 59137, [
            U("gnome-control-center", "network"), U("nm-connection-editor"), U("systemsettings5", "kcm_networkmanagement")
        ], ["network", "wifi", "网络", "无线", "代理"]);
        Add("bluetooth", "蓝牙设置", "蓝牙设备和连接", "系统设置", 59138, [
            U("gnome-control-center", "bluetooth"), U("blueman-manager"), U("systemsettings5", "kcm_bluetooth")
        ], ["bluetooth", "蓝牙"]);
        Add("power", "电源设置", "电源、睡眠和电池", "系统设置", 59717, [
            U("gnome-control-center", "power"), U("xfce4-power-manager-settings"), U("systemsettings5", "kcm_powerdevilprofilesconfig")
        ], ["power", "battery", "电源", "电池", "睡眠"]);
        Add("printers", "打印机", "添加和管理打印机", "系统设置", 59209, [
            U("gnome-control-center", "printers"), U("system-config-printer"), U("systemsettings5", "kcm_printer_manager")
        ], ["printer", "打印机"]);
        Add("users", "用户账户", "用户、组和登录设置", "系统设置", 59259, [
            U("gnome-control-center", "user-accounts"), U("systemsettings5", "kcm_users")
        ], ["users", "account", "用户", "账户"]);
        Add("software", "软件中心", "安装和更新软件包", "应用", 59165, [
            U("gnome-software"), U("plasma-discover"), U("discover")
        ], ["software", "store", "软件", "应用", "安装"]);
        Add("system-monitor", "系统监视器", "进程、CPU 和内存", "管理工具", 59865, [
            U("gnome-system-monitor"), U("plasma-systemmonitor"), U("xfce4-taskmanager")
        ], ["system monitor", "process", "进程", "任务管理器", "性能"]);
        Add("disks", "磁盘", "磁盘、分区和挂载", "管理工具", 60834, [
            U("gnome-disks"), U("kde-partitionmanager"), U("gparted")
        ], ["disk", "partition", "磁盘", "分区", "挂载"]);
        Add("logs", "系统日志", "查看系统日志和服务日志", "管理工具", 59718, [
            U("gnome-logs"), U("ksystemlog")
        ], ["logs", "journal", "日志", "系统日志"]);
        Add("startup", "启动应用", "管理登录时自动启动的应用", "管理工具", 59155, [
            U("gnome-session-properties"), U("systemsettings5", "kcm_autostart")
        ], ["startup", "autostart", "启动项", "自启动"]);
        return list;

        // Availability is checked at build time against PATH. LaunchUnix checks again at launch
        // time and may pick a different candidate if PATH has changed.
        void Add(string id, string name, string description, string category, int glyph, UnixSpec[] specs, string[] keywords)
        {
            if (!specs.Any(s => FindExecutable(s.File) is not null)) return;
            list.Add(new SystemFunction(id, name, description, category, glyph, keywords, () => LaunchUnix(specs)));
        }
    }

    [SupportedOSPlatform("macos")]
    private static IReadOnlyList<SystemFunction> BuildMac()
    {
        var list = new List<SystemFunction>();
        Add("finder", "访达", "打开用户主目录", "应用", 60496, [U("open", "~")], ["finder", "files", "文件", "访达"]);
        Add("terminal", "终端", "打开 macOS 终端", "应用", 59222, [U("open", "-a", "Terminal")], ["terminal", "shell", "终端", "命令行"]);
        Add("textedit", "文本编辑", "打开 TextEdit", "应用", 59331, [U("open", "-a", "TextEdit")], ["textedit", "notepad", "文本", "记事本"]);
        Add("calculator", "计算器", "打开 Calculator", "应用", 59553, [U("open", "-a", "Calculator")], ["calculator", "calc", "计算器"]);
        Add("activity-monitor", "活动监视器", "进程、CPU、内存和能耗", "管理工具", 59865, [
            U("open", "-a", "Activity Monitor")
        ], ["activity monitor", "process", "进程", "任务管理器", "性能"]);
        Add("system-information", "系统信息", "查看硬件和软件配置", "管理工具", 59718, [
            U("open", "-a", "System Information")
        ], ["system information", "hardware", "系统信息", "硬件"]);
        Add("disk-utility", "磁盘工具", "磁盘、分区、急救和抹掉", "管理工具", 60834, [
            U("open", "-a", "Disk Utility")
        ], ["disk utility", "disk", "partition", "磁盘", "分区"]);
        Add("console", "控制台", "查看 macOS 系统日志", "管理工具", 59718, [
            U("open", "-a", "Console")
        ], ["console", "logs", "日志", "控制台"]);
        Add("keychain", "钥匙串访问", "管理证书、密钥和密码", "管理工具", 59182, [
            U("open", "-a", "Keychain Access")
        ], ["keychain", "certificate", "钥匙串", "证书"]);
        // x-apple.systempreferences: URLs are handed to open, which routes them to the system
        // settings app. The suffix selects a specific pane.
        Add("settings", "系统设置", "打开 macOS 系统设置", "系统设置", 59155, [U("open", "x-apple.systempreferences:")], ["settings", "preferences", "设置", "系统偏好"]);
        Add("display", "显示器", "显示器、分辨率和排列", "系统设置", 59380, [U("open", "x-apple.systempreferences:com.apple.Displays-Settings.extension")], ["display", "显示", "屏幕", "分辨率"]);
        Add("mouse", "鼠标", "鼠标和触控板", "系统设置", 59746, [U("open", "x-apple.systempreferences:com.apple.Mouse-Settings.extension")], ["mouse", "鼠标", "触控板"]);
        Add("keyboard", "键盘与输入法", "键盘、输入法和快捷键", "系统设置", 59237, [U("open", "x-apple.systempreferences:com.apple.Keyboard-Settings.extension")], ["keyboard", "input", "键盘", "输入法"]);
        Add("date-time", "日期和时间", "时区、日期和自动校时", "系统设置", 59271, [U("open", "x-apple.systempreferences:com.apple.Date-Time-Settings.extension")], ["date", "time", "日期", "时间", "时区"]);
        Add("network", "网络", "Wi-Fi、以太网和 VPN", "系统设置", 59137, [U("open", "x-apple.systempreferences:com.apple.Network-Settings.extension")], ["network", "wifi", "网络", "VPN"]);
        Add("bluetooth", "蓝牙", "蓝牙设备", "系统设置", 59138, [U("open", "x-apple.systempreferences:com.apple.BluetoothSettings")], ["bluetooth", "蓝牙"]);
        Add("sound", "声音", "输入、输出和音量", "系统设置", 59239, [U("open", "x-apple.systempreferences:com.apple.Sound-Settings.extension")], ["sound", "audio", "声音", "音频"]);
        Add("users", "用户与群组", "用户账户和登录项", "系统设置", 59259, [U("open", "x-apple.systempreferences:com.apple.Users-Groups-Settings.extension")], ["users", "account", "用户", "账户"]);
        Add("software-update", "软件更新", "检查 macOS 更新", "系统设置", 59541, [U("open", "x-apple.systempreferences:com.apple.Software-Update-Settings.extension")], ["software update", "update", "更新"]);
        return list;

        void Add(string id, string name, string description, string category, int glyph, UnixSpec[] specs, string[] keywords)
        {
            if (!specs.Any(s => FindExecutable(s.File) is not null)) return;
            list.Add(new SystemFunction(id, name, description, category, glyph, keywords, () => LaunchUnix(specs)));
        }
    }

    /// <summary>
    /// Shorthand that keeps the Linux and macOS tables compact; params lets commands without
    /// arguments be written as U("name").
    /// </summary>
    private static UnixSpec U(string file, params string[] args) => new(file, args);

    private static bool LaunchWindows(LaunchSpec spec)
    {
        try
        {
            var info = new ProcessStartInfo(spec.File) { UseShellExecute = true, WorkingDirectory = Shell.UserHomeDirectory };
            foreach (var arg in spec.Args) info.ArgumentList.Add(arg);
            Process.Start(info);
            return true;
        }
        catch (Exception ex)
        {
            // The failing target is included in the log tag. Returning false lets TryOpen log a
            // second, name-based record.
            Program.LogCrash("SystemFunctionCatalog.Windows:" + spec.File, ex);
            return false;
        }
    }

    private static bool LaunchUnix(IEnumerable<UnixSpec> specs)
    {
        foreach (var spec in specs)
        {
            if (FindExecutable(spec.File) is null) continue;
            try
            {
                // UseShellExecute is false, so the file runs directly with its arguments and no
                // shell expansion or quoting applies.
                var info = new ProcessStartInfo(spec.File) { UseShellExecute = false, WorkingDirectory = Shell.UserHomeDirectory };
                // Only an argument exactly equal to "~" is replaced. If the home directory is
                // null, the literal "~" is passed through.
                foreach (var arg in spec.Args) info.ArgumentList.Add(arg == "~" ? Shell.UserHomeDirectory ?? "~" : arg);
                Process.Start(info);
                return true;
            }
            catch { }
        }
        return false;
    }

    private static string? FindExecutable(string file)
    {
        try
        {
            if (Path.IsPathRooted(file)) return File.Exists(file) ? file : null;
            if (file.Contains(Path.DirectorySeparatorChar) || file.Contains(Path.AltDirectorySeparatorChar))
                return File.Exists(file) ? file : null;
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                // PATH entries may be quoted or padded. Entries that end up empty are skipped
                // rather than combined into a relative lookup.
                var d = dir.Trim().Trim('"');
                if (d.Length == 0) continue;
                var candidate = Path.Combine(d, file);
                if (File.Exists(candidate)) return candidate;
                // The exact name is tried first. Only extensionless names on Windows also try each
                // PATHEXT suffix, so "powershell.exe" never expands while "wt" can match "wt.EXE".
                if (OperatingSystem.IsWindows() && Path.GetExtension(file).Length == 0)
                {
                    // Used when PATHEXT is unset, so Windows lookups still find common executable
                    // types.
                    var ext = Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT;.COM";
                    foreach (var e in ext.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        candidate = Path.Combine(d, file + e);
                        if (File.Exists(candidate)) return candidate;
                    }
                }
            }
            // This fallback is why .cpl and .msc names that are not on PATH still count as
            // available on Windows.
            if (OperatingSystem.IsWindows())
            {
                var system = Environment.SystemDirectory;
                foreach (var candidate in new[] { Path.Combine(system, file), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), file) })
                    if (File.Exists(candidate)) return candidate;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// File is the launch target (executable, shell file or URI), and Args are passed one by one
    /// through ArgumentList. IconPath, when set, overrides every other icon lookup in
    /// WindowsIconPath.
    /// </summary>
    private readonly record struct LaunchSpec(string File, string[] Args, string? IconPath = null)
    {
        /// <summary>
        /// Constructor for targets without arguments. The named IconPath argument at call sites
        /// binds here because the primary constructor requires Args.
        /// </summary>
        public LaunchSpec(string File, string? IconPath = null) : this(File, [], IconPath) { }
    }

    /// <summary>
    /// One candidate command for LaunchUnix: the file is looked up on PATH, and Args may contain
    /// the "~" placeholder.
    /// </summary>
    private readonly record struct UnixSpec(string File, string[] Args);
}
