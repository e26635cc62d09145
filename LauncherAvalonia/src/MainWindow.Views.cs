/*
 * Builds the cards on the window's home views: pinned folder cards, system folder cards, and the
 * drive and location cards of "This PC". Each card is a Border with the "row" class, fixed-size in
 * compact mode and multiplied by CardScale() otherwise. A press selects a card, and a double tap
 * (or a single tap on system cards) opens its path through Navigate. Each card's context menu
 * comes from BuildItemMenu for that card's own path. RenderComputerHome draws the drive sections
 * at once, then runs DiscoverExtraLocations on a worker thread and posts the extra sections back
 * only if _loadToken is unchanged.
 */
namespace LauncherAvalonia;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using LauncherAvalonia.Vfs;
using Microsoft.Win32;

public partial class MainWindow
{
    /// <summary>
    /// Builds a quick-access folder card for path. In this card, pinned only sets the pin's colour
    /// and tooltip, while clicking the pin toggles the favourite. Compact mode gives a fixed 240x34
    /// one-line card. Otherwise every size is multiplied by scale: at scale 1.25 the card is 300x70
    /// with a 40px icon.
    /// </summary>
    private Control FolderCard(string label, string path, bool pinned)
    {
        double scale = CardScale();
        bool compact = CompactHome();
        double iconSize = compact ? 18 : 32 * scale;
        Bitmap? folderBmp = ShellIcons.ForFolder(true);
        // Falls back to an emoji text glyph when ShellIcons gives no bitmap, so the card always
        // has an icon element.
        Control icon = folderBmp != null
            ? new Image { Source = folderBmp, Width = iconSize, Height = iconSize, VerticalAlignment = VerticalAlignment.Center }
            : new TextBlock
            {
                FontSize = compact ? 16 : 28 * scale,
                Text = "📁",
                VerticalAlignment = VerticalAlignment.Center,
            };
        var nameTb = new TextBlock
        {
            Text = label,
            FontSize = 13,
            Foreground = _text,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The parent-folder line is built either way but is added to the stack only outside
        // compact mode.
        var pathTb = new TextBlock
        {
            Text = ParentDisplay(path),
            FontSize = 11.5,
            Foreground = _text3,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var textStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Width = compact ? 170 : 150 * scale,
        };
        textStack.Children.Add(nameTb);
        if (!compact)
        {
            textStack.Children.Add(pathTb);
        }

        var fav = new TextBlock
        {
            FontFamily = _ico,
            FontSize = 13,
            Text = "\uE718",                        // 图钉；亮色＝已固定，灰色＝未固定
            Foreground = pinned ? _accent : _text3,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(2, 2, 0, 0),
        };
        ToolTip.SetTip(fav, pinned ? "取消固定" : "固定到快速访问");
        fav.PointerPressed += (_, e) =>
        {
            // Marking the press handled stops it bubbling up to the card's own PointerPressed, so
            // clicking the pin does not also select the card or open a preview.
            e.Handled = true;
            ToggleFavoritePath(path);
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = compact ? 8 : 10 };
        row.Children.Add(icon);
        row.Children.Add(textStack);
        row.Children.Add(fav);

        var card = new Border
        {
            Width = compact ? 240 : 240 * scale,
            Height = compact ? 34 : 56 * scale,
            Padding = new Thickness(10, compact ? 4 : 8),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 10, compact ? 6 : 10),
            Child = row,
        };
        card.Classes.Add("row");

        // A single press only selects the card, plus a preview when ShowPreview is on; opening the
        // folder needs a double tap.
        card.PointerPressed += (_, _) =>
        {
            SelectQaCard(card);
            if (_settings.ShowPreview)
            {
                ShowPreviewFor(path, true);
            }
        };
        card.DoubleTapped += (_, _) => Navigate(path, true);
        // 右键菜单：点的是哪张就对哪个目标生效（path 来自卡片本身）
        var menu = BuildItemMenu(path, fromHome: true);
        // On menu close, the selection is cleared only if this card is still the selected one, so
        // closing a menu does not drop a selection that has since moved to another card.
        menu.Closed += (_, _) =>
        {
            if (_qaSelCard == card)
            {
                ClearQaSelection();
            }
        };
        card.ContextFlyout = menu;
        return card;
    }

    // 系统常用文件夹
    private List<(string Label, string Emoji, string Path)> SystemFolders()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var list = new List<(string, string, string)>();

        // Skips null or empty paths, because GetFolderPath returns an empty string when a special
        // folder is unavailable; the order of the Add calls is the display order.
        void Add(string label, string emoji, string? p)
        {
            if (!string.IsNullOrEmpty(p))
            {
                list.Add((label, emoji, p));
            }
        }

        Add("桌面", "🖥", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        // Downloads is the only entry checked for existence; the others need only a non-empty path
        // and may name folders that are missing.
        if (Directory.Exists(Path.Combine(home, "Downloads"))) Add("下载", "⬇", Path.Combine(home, "Downloads")); // SpecialFolder 无下载项，用拼法兜底
        Add("文档", "📄", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        Add("图片", "🖼", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        Add("音乐", "🎵", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
        Add("视频", "🎬", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));

        return list;
    }

    // 系统常用文件夹卡片（与「此电脑」的驱动器卡片、快速访问的固定夹卡片同一样式）
    private Control SystemCard(string label, string emoji, Action onOpen, string? path = null)
    {
        // Builds the smaller system-folder card. Tapping runs onOpen, and a context menu is
        // attached only when a path is passed in. At scale 1.5 the card is 198x66; compact mode is
        // a fixed 150x32.
        double scale = CardScale();
        bool compact = CompactHome();
        // The icon is picked by exact label text, so a label not in this list, or a renamed one,
        // gets the last fallback glyph.
        int glyph = label switch
        {
            "桌面" => 0xE7F4,
            "下载" => 0xE896,
            "文档" => 0xE8A5,
            "图片" => 0xEB9F,
            "音乐" => 0xE8D6,
            "视频" => 0xE714,
            "回收站" => 0xE74D,
            _ => 0xE8B7,
        };
        var icon = GlyphIcon.Make(glyph, compact ? 18 : 24 * scale, _folder);

        var nameTb = new TextBlock
        {
            Text = label,
            FontSize = 13,
            Foreground = _text,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(icon);
        row.Children.Add(nameTb);

        var card = new Border
        {
            Width = compact ? 150 : 132 * scale,
            Height = compact ? 32 : 44 * scale,
            Padding = new Thickness(10, compact ? 4 : 6),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 10, compact ? 6 : 10),
            Child = row,
        };
        card.Classes.Add("row");
        // Uses Tapped, so one click opens the target, unlike the folder and drive cards that open
        // on a double tap.
        card.Tapped += (_, _) => onOpen();
        if (path != null)
        {
            card.ContextFlyout = BuildItemMenu(path, fromHome: true);
        }

        return card;
    }

    // 「回收站」没有固定路径：Windows 用 shell:RecycleBinFolder，Linux 用 ~/.local/share/Trash/files
    private void OpenRecycleBin()
    {
        // On Windows this hands off to Explorer, so the bin opens outside this window. Elsewhere
        // it navigates inside the window to the trash files folder, or sets a status message if
        // that folder is missing. Any exception is logged instead of thrown.
        try
        {
            if (OperatingSystem.IsWindows())
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "shell:RecycleBinFolder") { UseShellExecute = true });
            }
            else
            {
                string trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".local", "share", "Trash", "files");
                if (Directory.Exists(trash))
                {
                    Navigate(trash, true);
                }
                else
                {
                    SetStatus("未找到回收站目录");
                }
            }
        }
        catch (Exception ex)
        {
            Program.LogCrash("OpenRecycleBin", ex);
        }
    }

    private void ToggleFavoritePath(string path)
    {
        // Adding is a plain list add followed by PersistSettings; removing goes through
        // RemoveFavorite.
        if (IsPinned(path))
        {
            RemoveFavorite(path);
        }
        else
        {
            _settings.Favorites.Add(path);
            PersistSettings();
        }
        // The sidebar and favourites are rebuilt on every toggle, so every pin marker and list
        // reflects the new state.
        BuildSidebar();
        BuildFaves();
        // Of the file listings, only the quick-access view is rebuilt; other open folders keep
        // their rows.
        if (_current == QaPath)
        {
            BuildRows();
        }
    }

    // 此电脑：固定磁盘/可移动/光驱/网络/其它 分组卡片；
    // 异步补充可发现的"远程桌面(X:)"、网络共享、云盘等位置
    private void RenderComputerHome(StackPanel host)
    {
        // Clears the host, list state and card selection first, so cards from an earlier render do
        // not stay in _pcCards.
        host.Children.Clear();
        ResetListState();
        _pcSelCard = null;
        _pcCards.Clear();
        // Captures the load token; the background pass compares it with _loadToken and drops its
        // results if it has changed by the time they arrive.
        int token = _loadToken;
        var root = new StackPanel { Margin = new Thickness(16, 12, 16, 16) };
        DriveInfo[] drives = RealDrives();
        (string title, DCat cat)[] sections =
        [
            ("固定磁盘", DCat.Fixed),
            ("可移动存储", DCat.Removable),
            ("光盘驱动器", DCat.CDRom),
            ("网络位置", DCat.Network),
            ("其它", DCat.Other),
        ];
        // Sections follow this fixed order and empty categories are skipped, so a machine with
        // only fixed disks shows a single section.
        foreach ((string title, DCat cat) in sections)
        {
            List<DriveInfo> group = drives.Where(d => DriveCat(d) == cat).ToList();
            if (group.Count == 0)
            {
                continue;
            }

            var wrap = new WrapPanel();
            foreach (DriveInfo d in group)
            {
                var card = (Border)DriveCard(d, token);
                // The registered text is the drive name with trailing separators trimmed plus the
                // category's default name; for example, "C:\" becomes "C:" followed by
                // DefaultDriveNameC's text.
                RegHome(card, d.Name.TrimEnd('\\', '/') + " " + DefaultDriveNameC(DriveCat(d)), () => Navigate(d.RootDirectory.FullName, true));
                wrap.Children.Add(card);
            }

            AddSection(root, title, wrap);
        }

        // The placeholder appears only when no drive section was added; extra locations found
        // later are still appended after it.
        if (root.Children.Count == 0)
        {
            root.Children.Add(new TextBlock { Text = "未发现驱动器", Foreground = _text3, Margin = new Thickness(2, 4) });
        }

        host.Children.Add(root);
        UpdateStatus();

        // Discovery runs off the UI thread because it starts a process, waits up to 4 seconds and
        // probes network paths, any of which may block.
        _ = Task.Run(() =>
        {
            List<(string Cat, string Name, string Path)> extra = DiscoverExtraLocations();
            if (extra.Count == 0)
            {
                return;
            }

            // Controls must be created on the UI thread, so the results are posted back to it
            // before any cards are built.
            Dispatcher.UIThread.Post(() =>
            {
                if (token != _loadToken)
                {
                    return;
                }

                // Each category becomes its own section after the drive sections, in first-found
                // order. A name containing 远程 gets the monitor emoji, one containing 网络 gets the
                // globe, and any other gets the cloud.
                foreach (IGrouping<string, (string Cat, string Name, string Path)> g in extra.GroupBy(x => x.Cat))
                {
                    var wrap = new WrapPanel();
                    string emoji = g.Key.Contains("远程") ? "🖥" : g.Key.Contains("网络") ? "🌐" : "☁";
                    foreach ((string _, string name, string p) in g)
                    {
                        var card = (Border)LocationCard(name, p, emoji);
                        RegHome(card, name, () => Navigate(p, true));
                        wrap.Children.Add(card);
                    }

                    AddSection(root, g.Key, wrap);
                }
            });
        });
    }

    // 「此电脑」里的网络/其它位置卡片；card 写进 _pcCards，方便单击卡片外时取消选中
    private Control LocationCard(string name, string path, string emoji)
    {
        // Works like FolderCard but has an emoji icon, shows the full path instead of the parent
        // folder, and has no pin. At scale 1.25 the card is 335x80; compact mode is a fixed
        // 260x34.
        double scale = CardScale();
        bool compact = CompactHome();
        var iconTb = new TextBlock
        {
            FontSize = compact ? 16 : 24 * scale,
            Text = emoji,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var nameTb = new TextBlock
        {
            Text = name,
            FontSize = 13,
            Foreground = _text,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var pathTb = new TextBlock
        {
            Text = path,
            FontSize = 11.5,
            Foreground = _text3,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var textStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Width = compact ? 210 : 200 * scale,
        };
        textStack.Children.Add(nameTb);
        if (!compact)
        {
            textStack.Children.Add(pathTb);
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = compact ? 8 : 10 };
        row.Children.Add(iconTb);
        row.Children.Add(textStack);

        var card = new Border
        {
            Width = compact ? 260 : 268 * scale,
            Height = compact ? 34 : 64 * scale,
            Padding = new Thickness(compact ? 10 : 12, compact ? 4 : 8),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 10, compact ? 6 : 10),
            Child = row,
        };
        card.Classes.Add("row");
        _pcCards.Add(card);
        card.PointerPressed += (_, _) => SelectPcCard(card);
        card.DoubleTapped += (_, _) => Navigate(path, true);
        // 右键菜单：点的是哪张就对哪个目标生效
        var menu = BuildItemMenu(path, fromHome: true);
        // Same guard as the folder cards, but on the _pcSelCard selection.
        menu.Closed += (_, _) =>
        {
            if (_pcSelCard == card)
            {
                ClearPcSelection();
            }
        };
        card.ContextFlyout = menu;
        return card;
    }

    // 配置的驱动器之外再发现其它可访问位置：远程桌面驱动器、UNC 网络位置、OneDrive 等云盘
    private List<(string Cat, string Name, string Path)> DiscoverExtraLocations()
    {
        // seen is shared by the net use, registry and environment-variable passes, so a path found
        // by an earlier pass is not added again; comparison ignores case.
        var found = new List<(string Cat, string Name, string Path)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // On Linux only the remote-desktop folders are returned; the Windows-only passes below are
        // skipped.
        if (OperatingSystem.IsLinux())
        {
            // Linux：远程桌面把客户端驱动器挂在家目录下的 thinclient_drives / tsclient
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var roots = new List<string>();
            if (!string.IsNullOrEmpty(home))
            {
                roots.Add(Path.Combine(home, "thinclient_drives"));
                roots.Add(Path.Combine(home, "tsclient"));
            }

            roots.Add("/root/thinclient_drives"); // 进程若以其他用户运行时的兜底
            roots.Add("/root/tsclient");
            // Keyed by folder name, so a drive name found under two roots appears once, and the
            // earlier root in the list wins.
            var seenDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string root in roots)
            {
                // A root that cannot be read is skipped silently, and later roots are still
                // checked.
                try
                {
                    if (!Directory.Exists(root))
                    {
                        continue;
                    }

                    foreach (string sub in Directory.EnumerateDirectories(root))
                    {
                        string name = Path.GetFileName(sub);
                        if (string.IsNullOrEmpty(name) || name.StartsWith('.') || !seenDirs.Add(name))
                        {
                            continue;
                        }

                        // A trailing colon is trimmed and then added back, so folders named "C"
                        // and "C:" both become "远程桌面 (C:)".
                        string drive = name.TrimEnd(':');
                        found.Add(("远程桌面", "远程桌面 (" + drive + ":)", sub));
                    }
                }
                catch
                {
                }
            }

            return found;
        }

        // net use：列出所有已连接（含未映射盘符的）网络共享
        try
        {
            var psi = new ProcessStartInfo("net.exe", "use")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using Process? p = Process.Start(psi);
            if (p != null)
            {
                // The output is read to the end before waiting, so the child cannot block on a
                // full output pipe; if it has not exited 4 seconds later it is killed.
                string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(4000))
                {
                    try
                    {
                        p.Kill();
                    }
                    catch
                    {
                    }
                }

                // Takes every run of non-blank text that starts with two backslashes. For example,
                // a line with "Z:  \\server\share\" yields "\\server\share" after trimming;
                // results shorter than 3 characters or already seen are skipped.
                foreach (object m in Regex.Matches(output, @"\\\\[^\s]+"))
                {
                    string unc = ((Match)m).Value.TrimEnd('\\', '/');
                    if (unc.Length < 3 || !seen.Add(unc))
                    {
                        continue;
                    }

                    bool ok = false;
                    // Only shares that exist and are reachable are added; a throw counts as
                    // unreachable.
                    try
                    {
                        ok = Directory.Exists(unc);
                    }
                    catch
                    {
                    }   // 不可达的共享可能抛出

                    if (ok)
                    {
                        // UNC 形如 \\tsclient\D → 是远程桌面磁盘共享
                        bool rdp = unc.ToLowerInvariant().Contains("\\tsclient\\");
                        // The label is the text after the last backslash. For "\\tsclient\D" this
                        // gives "远程桌面 (D:)", while a normal share keeps its full UNC as the name.
                        string label = unc[(unc.LastIndexOf('\\') + 1)..];
                        found.Add((rdp ? "远程桌面" : "网络位置", rdp ? "远程桌面 (" + label + ":)" : unc, unc));
                    }
                }
            }
        }
        catch
        {
        }

        // 云盘等虚拟位置（OneDrive/Dropbox…）：从 MyComputer 命名空间的 CLSID 取目标路径
        try
        {
            // Reads the namespace under both machine and user keys; the catch sits outside the
            // loops, so one failure ends the whole registry pass.
            RegistryKey?[] roots = [Registry.LocalMachine, Registry.CurrentUser];
            foreach (RegistryKey? rk in roots)
            {
                using RegistryKey? ns = rk?.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace");
                if (ns == null)
                {
                    continue;
                }

                foreach (string clsid in ns.GetSubKeyNames())
                {
                    if (!clsid.StartsWith("{"))
                    {
                        continue;
                    }

                    using RegistryKey? bag = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\Instance\InitPropertyBag");
                    // Entries are skipped unless their InitPropertyBag holds a non-empty string
                    // TargetFolderPath.
                    if (bag?.GetValue("TargetFolderPath") is not string tf || string.IsNullOrEmpty(tf))
                    {
                        continue;
                    }

                    // Environment variables in the target are expanded, and the result must exist
                    // and be new to seen before it is added.
                    string full = Environment.ExpandEnvironmentVariables(tf);
                    if (!Directory.Exists(full) || !seen.Add(full))
                    {
                        continue;
                    }

                    using RegistryKey? cls = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid);
                    // The display name is the CLSID key's default value, or else the last folder
                    // segment of the target.
                    string? display = cls?.GetValue(null) as string;
                    if (string.IsNullOrWhiteSpace(display))
                    {
                        display = Path.GetFileName(full.TrimEnd('\\'));
                    }

                    found.Add(("云盘 / 其它位置", display!, full));
                }
            }
        }
        catch
        {
        }

        // 各家云盘兜底：环境变量指向的同步根目录
        foreach (string var in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            string? d = Environment.GetEnvironmentVariable(var);
            if (!string.IsNullOrEmpty(d) && seen.Add(d))
            {
                try
                {
                    if (Directory.Exists(d))
                    {
                        found.Add(("云盘 / 其它位置", Path.GetFileName(d.TrimEnd('\\')), d));
                    }
                }
                catch
                {
                }
            }
        }

        // Entries come in pass order: net use shares, then registry targets, then
        // environment-variable folders; the caller groups them in that first-found order.
        return found;
    }
}
