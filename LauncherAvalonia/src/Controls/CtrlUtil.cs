/*
 * Provides shared helpers for the sidebar's quick-access and this-PC lists: theme brushes with
 * fallbacks, glyph icons from a bundled font, and path lists as (Title, Path) pairs. Local drives
 * or Unix mount points are read fresh on each call. Network and remote-desktop locations are found
 * once and then cached in a static field for the session. Favorites come from AppSettings, or from
 * well-known user folders when no stored entry exists on disk, and both routes deduplicate through
 * AddExistingFolder with case-insensitive normalized paths.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LauncherAvalonia.Controls
{
    /// <summary>快速访问/此电脑 图标与列表的常用公用实现。</summary>
    internal static class CtrlUtil
    {
        /// <summary>与界面「此电脑」一致的虚拟路径</summary>
        public const string ThisPcPath = "\0::此电脑::";

        /// <summary>与界面「快速访问」一致的虚拟路径</summary>
        public const string QuickAccessPath = "\0::快速访问::";

        /// <summary>图标字体（只创建一次）</summary>
        private static Avalonia.Media.FontFamily? _icons;
        /// <summary>网络/远程桌面位置缓存（会话内有效）</summary>
        private static IReadOnlyList<(string Title, string Path)>? _netCache;

        /// <summary>
        /// Looks up a brush in the application resources by key, with no theme variant given.
        /// </summary>
        public static IBrush Res(string key, IBrush fallback) {
            if (Application.Current?.Resources.TryGetResource(key, null, out object? obj) == true
                && obj is IBrush b)
                return b;
            // Reached when there is no current Application, the key is missing, or the resource is
            // not an IBrush.
            return fallback;
        }

        /// <summary>Segoe Fluent Icons 图标字体。</summary>
        public static FontFamily IconFont()
            => _icons ??= new FontFamily("avares://LightExplorer/Assets/SegoeFluentIcons.ttf#Segoe Fluent Icons");

        /// <summary>
        /// cp is a Unicode code point rendered as one glyph; ConvertFromUtf32 throws for values
        /// outside the valid range or in the surrogate range.
        /// </summary>
        public static TextBlock Icon(int cp, double size, IBrush fill) {
            return new TextBlock {
                FontFamily = IconFont(),                 // 来自 Assets/*.ttf，不依赖系统安装
                FontSize = size,
                Foreground = fill,
                Text = char.ConvertFromUtf32(cp),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        /// <summary>
        /// Null becomes empty, and trailing separators are removed so that "C:\" and "C:" compare
        /// equal, e.g. "/home/u/" gives "/home/u" and "/" gives "".
        /// </summary>
        public static string Norm(string path) => (path ?? "").TrimEnd('\\', '/');

        /// <summary>兼容旧调用：返回「显示标题 + 根路径」本地磁盘列表。</summary>
        public static IReadOnlyList<(string Title, string Path)> Drives() => DrivesLocal();

        /// <summary>本机驱动器或 Unix 挂载点（取驱动器列表出错则返回空列表）。</summary>
        public static IReadOnlyList<(string Title, string Path)> DrivesLocal() {
            var list = new List<(string Title, string Path)>();
            if (OperatingSystem.IsWindows()) {
                DriveInfo[] drives;
                // If the drive list cannot be read at all, an empty list is returned rather than
                // an exception.
                try { drives = DriveInfo.GetDrives(); } catch { return list; }
                foreach (var d in drives) {
                    bool r;
                    // IsReady can throw for some drives, so each drive is checked on its own and
                    // one bad drive does not drop the rest.
                    try { r = d.IsReady; } catch { r = false; }
                    if (!r) continue;
                    string letter = d.Name.TrimEnd('\\');
                    string lab;
                    try { lab = string.IsNullOrWhiteSpace(d.VolumeLabel) ? "本地磁盘" : d.VolumeLabel; }
                    catch { lab = "本地磁盘"; }
                    // A drive labelled "Data" at "D:\" becomes the title "Data (D:)" with path
                    // "D:\".
                    list.Add(($"{lab} ({letter})", d.RootDirectory.FullName));
                }
            } else {
                // Outside Windows the filesystem root is always the first entry, followed by the
                // direct subfolders of each mount directory that exists.
                list.Add(("根目录 /", "/"));
                foreach (var root in new[] { "/media", "/mnt", "/run/media" }) {
                    if (!Directory.Exists(root)) continue;
                    IEnumerable<string> dirs;
                    try { dirs = Directory.EnumerateDirectories(root); } catch { continue; }
                    foreach (var d in dirs)
                        list.Add((Path.GetFileName(d), d));
                }
            }
            return list;
        }

        /// <summary>
        /// 只看固定目录/命令行，不依赖 atime 与进程扫描。
        /// 会话内缓存一次。
        /// </summary>
        public static IReadOnlyList<(string Title, string Path)> NetworkAndRdpLocations() {
            // Once filled, the same list is returned for every later call, so shares mapped
            // afterwards do not appear until the process restarts.
            if (_netCache != null)
                return _netCache;
            var list = new List<(string Title, string Path)>();
            try {
                if (OperatingSystem.IsLinux()) {
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    var roots = new List<string>();
                    if (!string.IsNullOrEmpty(home)) {
                        roots.Add(Path.Combine(home, "thinclient_drives"));
                        roots.Add(Path.Combine(home, "tsclient"));
                    }
                    roots.Add("/root/thinclient_drives");
                    roots.Add("/root/tsclient");
                    // Deduplicates by share name, so a name found under both the home folder and
                    // /root is listed once, from the home root, which is checked first.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var root in roots) {
                        try {
                            if (!Directory.Exists(root)) continue;
                            foreach (var d in Directory.EnumerateDirectories(root)) {
                                string name = Path.GetFileName(d);
                                if (string.IsNullOrEmpty(name) || name.StartsWith('.')) continue;
                                if (!seen.Add(name)) continue;
                                // The colon is trimmed and then added back, so both "C" and "C:"
                                // give the title suffix "(C:)".
                                list.Add(($"远程桌面 ({name.TrimEnd(':')}:)", d));
                            }
                        } catch {
                        }
                    }
                } else if (OperatingSystem.IsWindows()) {
                    // 用 net use 取 UNC 连接
                    var seenUnc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var psi = new ProcessStartInfo("net.exe", "use") {
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using (var p = Process.Start(psi)) {
                        // An empty result is cached too, so the command is not run again.
                        if (p == null) return _netCache = list;
                        string o = p.StandardOutput.ReadToEnd();
                        // Output is read to the end first, and then the process gets up to 4000 ms
                        // to exit before it is killed.
                        if (!p.WaitForExit(4000)) { try { p.Kill(); } catch { } }
                        // Picks out every token that starts with two backslashes and runs to the
                        // next whitespace in the command's text output.
                        foreach (Match m in Regex.Matches(o, @"\\\\[^\s]+")) {
                            string unc = m.Value.TrimEnd('\\', '/');
                            if (unc.Length < 3) continue;
                            if (!seenUnc.Add(unc)) continue;
                            bool exists = false;
                            try { exists = Directory.Exists(unc); } catch { }
                            // UNC paths that cannot be reached are left out.
                            if (!exists) continue;
                            bool isTsClient = unc.ToLowerInvariant().Contains(@"\tsclient\");
                            // For "\\tsclient\C", lastSeg is "C" and the title becomes the
                            // remote-desktop form ending in "(C:)"; other shares use the full UNC
                            // path as the title.
                            string lastSeg = unc[(unc.LastIndexOf('\\') + 1)..];
                            string title = isTsClient
                                ? ($"远程桌面 ({lastSeg}:)")
                                : unc;
                            list.Add((title, unc));
                        }
                    }
                }
            } catch {
            }

            _netCache = list;
            return list;
        }

        /// <summary>侧栏收藏：AppSettings 存路径列表；空表或过滤后空则用内置默认项（以创建顺序 + 去重）。</summary>
        public static IReadOnlyList<(string Title, string Path)> Favorites() {
            var res = new List<(string Title, string Path)>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var s = AppSettings.Load();
            // Stored entries that are empty or no longer exist on disk are dropped; if none are
            // left, the built-in defaults below are used.
            var fromStore = s.Favorites.Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p)).ToList();
            if (fromStore.Count > 0) {
                foreach (var p in fromStore) {
                    string n = Norm(p);
                    string showName;
                    // Custom names are keyed by the normalized path, and the folder name is the
                    // default. For a root such as "/", Norm gives "" and the raw stored path is
                    // shown instead.
                    if (!s.FavoriteNames.TryGetValue(n, out string? storedName) || string.IsNullOrEmpty(storedName))
                        showName = Path.GetFileName(n) is { Length: > 0 } f ? f : p;
                    else
                        showName = storedName;
                    AddExistingFolder(showName, p, ref res, seen);
                }
                return res;
            }
            // Defaults are added in this order, and a folder that repeats an earlier one (such as
            // a desktop folder equal to home) is skipped.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            AddExistingFolder("主目录", home, ref res, seen);
            AddExistingFolder("桌面", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ref res, seen);
            AddExistingFolder("文档", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ref res, seen);
            AddExistingFolder("图片", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), ref res, seen);
            // Downloads has no SpecialFolder value here, so it is built from the home folder; AddExistingFolder
            // skips it when it does not exist.
            AddExistingFolder("下载", string.IsNullOrEmpty(home) ? null : Path.Combine(home, "Downloads"), ref res, seen);
            return res;
        }

        private static void AddExistingFolder(string name, string? path, ref List<(string Title, string Path)> res, HashSet<string> seen) {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
            // The first name added for a normalized path wins, and later duplicates are ignored.
            if (seen.Add(Norm(path))) res.Add((name, path));
        }
    }
}
