/*
 * Starts the Avalonia file manager as a single instance. Main installs crash logging, sets the app
 * identity, handles the jump-list self-test and parses arguments. A named mutex decides which
 * process owns the UI: a later process forwards its path or request through a named pipe and
 * exits, while the first stores it in PendingPath. Startup exceptions are logged to the temp
 * folder and rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;

namespace LauncherAvalonia;

class Program
{
    // 启动错误落盘：用于定位任务栏图标点击无反应等错误（写到 TEMP，无需管理员）
    public static readonly string CrashLogPath = Path.Combine(Path.GetTempPath(), "fm-crash.log");
    /// <summary>
    /// Appends a timestamped block with the exception text; write errors are swallowed so logging
    /// never crashes the caller.
    /// </summary>
    public static void LogCrash(string where, Exception? ex)
    {
        try { File.AppendAllText(CrashLogPath, $"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{where}] ===\n{ex}\n\n"); } catch { }
    }

    private static Mutex? _single;
    public static bool SelfTestDialogs; // 测试用：弹一个保持几秒的原生对话框
    public const string PipeName = "LightExplorer.FileManager.IPC";
    /// <summary>首实例收到的待打开路径（App 启动/激活时消费）。</summary>
    public static string? PendingPath;

    [STAThread]
    public static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogCrash("AppDomain", e.ExceptionObject as Exception);

        // 统一 AUMID（让中转任务栏 + 主程序窗口属于同一个 Jump List 组）
        Platform.JumpList.SetAppId();

        // 富文本 Jump List 探针：单独跑、不弹 UI
        if (Array.Exists(args, a => a.Equals("--selftest-jumplist", StringComparison.OrdinalIgnoreCase)))
        {
            Platform.JumpList.Update(new[] { ("文档", @"C:\Users"), ("Windows", @"C:\Windows") },
                                     new[] { ("根目录", @"C:\") });
            System.Threading.Thread.Sleep(2500);  // COM 异步完成
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "le-jumplist-probe.txt"), "probe done at " + DateTime.Now.ToString("HH:mm:ss"));
            return;   // 不进 UI 线程，进程直接退出
        }

        string? pathArg = ParsePathArg(args);
        bool alsoNew = Array.Exists(args, a => a.Equals("--new-window", StringComparison.OrdinalIgnoreCase));
        bool isRelaunch = Array.Exists(args, a => a.Equals("--relaunch", StringComparison.OrdinalIgnoreCase));
        SelfTestDialogs = Array.Exists(args, a => a.Equals("--selftest-dialogs", StringComparison.OrdinalIgnoreCase));

        // 单实例：已有窗口 -> 把路径发过去并退出（资源管理器右键"打开方式"也会新开进程，统一转交）
        if (!SelfTestDialogs)
        {
            // With initiallyOwned true, first being true means this process now owns the mutex.
            // The dialog self-test skips the check entirely.
            _single = new Mutex(true, "LightExplorer.FileManager.SingleInstance", out bool first);
            // On relaunch, poll every 200 ms up to 60 times, about 12 seconds; an abandoned mutex
            // means the old owner exited without releasing, and the wait still grants ownership.
            if (!first)
            {
                // 重启(--relaunch)：旧进程正在退出，等它把 mutex 释放掉
                if (isRelaunch)
                    for (int i = 0; i < 60 && !first; i++) { System.Threading.Thread.Sleep(200); try { if (_single.WaitOne(0)) first = true; } catch (AbandonedMutexException) { first = true; } }
            }
            // A new-window request sends "<new-window>" and drops any path argument.
            if (!first) { SendToExisting(alsoNew ? "<new-window>" : pathArg); return; }
        }
        PendingPath = pathArg;
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex) { LogCrash("Main", ex); throw; }
        // Keeps the mutex object alive, and so owned, until the desktop lifetime ends.
        GC.KeepAlive(_single);
    }

    static string? ParsePathArg(string[] args)
    {
        // Returns the first argument naming an existing file or directory, made absolute; strings
        // that throw are ignored.
        foreach (var a in args)
            try { if (Directory.Exists(a) || File.Exists(a)) return Path.GetFullPath(a); } catch { }
        return null;
    }

    static void SendToExisting(string? path)
    {
        try
        {
            using var c = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits at most 2 seconds for the running instance; any failure is ignored and this
            // process exits anyway.
            c.Connect(2000);
            using var w = new StreamWriter(c, Encoding.UTF8);
            // With no path, "<activate>" asks the running instance to bring itself forward.
            w.Write(string.IsNullOrEmpty(path) ? "<activate>" : path);
        }
        catch { }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new Win32PlatformOptions { CompositionMode = new[] { Win32CompositionMode.RedirectionSurface } })
            .WithInterFont()
            // 中文环境（Linux）：Avalonia 默认无 CJK 字体 fallback 会渲染成方框；挂上 CJK 字体兜底
            .With(new FontManagerOptions
            {
                DefaultFamilyName = "avares://Avalonia.Fonts.Inter/Assets#Inter",
                FontFallbacks = new[]
                {
                    new FontFallback { FontFamily = new FontFamily("Noto Sans CJK SC") },
                    new FontFallback { FontFamily = new FontFamily("WenQuanYi Zen Hei") },
                },
            })
            .LogToTrace();
}
