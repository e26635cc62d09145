/*
 * Opens Windows management tools and runs drive-level shell actions for the launcher. Tools,
 * settings pages and network-drive dialogs go through Launch, which starts them by shell execution
 * and logs failures instead of throwing. Drive operations take a root such as "X:\" and use
 * shell32 calls, the Shell.Application COM object or mpr.dll to show properties, eject, format,
 * clean up or resolve a mapped drive's UNC path. These drive operations catch their own exceptions
 * and report failure as false or null. No state is kept between calls.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;

namespace LauncherAvalonia.Platform.Windows;

[SupportedOSPlatform("windows")]
internal sealed class WindowsSystemPlaces : ISystemPlaces
{
    public bool Supported => true;

    public void OpenComputerManagement() => Launch("compmgmt.msc");
    public void OpenDeviceManager() => Launch("devmgmt.msc");
    public void OpenDiskManagement() => Launch("diskmgmt.msc");
    public void OpenTaskManager() => Launch("taskmgr.exe");
    public void OpenSystemProperties() => Launch("SystemPropertiesAdvanced.exe");
    public void OpenSystemAbout() => Launch("ms-settings:about");

    public void MapNetworkDrive()
    {
        // 用系统 rundll32 弹出"映射网络驱动器"对话框
        try { Launch("rundll32.exe", "shell32.dll,SHHelpShortcuts_RunDLL Connect"); }
        catch { }
    }

    public void DisconnectNetworkDrive()
    {
        // 用系统 rundll32 弹出"断开网络驱动器"对话框
        try { Launch("rundll32.exe", "shell32.dll,SHHelpShortcuts_RunDLL Disconnect"); }
        catch { }
    }

    // ---- 盘符属性 ----
    public bool ShowProperties(IntPtr hwnd, string path)
    {
        // SEE_MASK_INVOKEIDLIST makes the shell resolve the "properties" verb through the item's
        // context menu. cbSize must equal the marshalled struct size for ShellExecuteEx to accept
        // the struct.
        try
        {
            var info = new SHELLEXECUTEINFO
            {
                cbSize = Marshal.SizeOf<SHELLEXECUTEINFO>(),
                fMask = SEE_MASK_INVOKEIDLIST,
                hwnd = hwnd,
                lpVerb = "properties",
                lpFile = path,                 // "X:\" 根路径
                nShow = 1,                     // SW_SHOWNORMAL
            };
            // The result is only whether the shell accepted the request, not whether the dialog
            // stayed open.
            return ShellExecuteEx(ref info);
        }
        catch { return false; }
    }

    // ---- 弹出盘符 ----
    // Shell.Application：NameSpace(17=我的电脑) 后逐项查 Path，再找 Eject 动词执行
    public bool EjectDrive(string root)
    {
        try
        {
            var t = Type.GetTypeFromProgID("Shell.Application");
            if (t is null) return false;
            dynamic app = Activator.CreateInstance(t)!;
            dynamic ns = app.NameSpace(17);  // ssfDRIVES
            if (ns == null) return false;
            // Trailing backslashes are stripped on both sides, so "E:\" and "E:" compare equal.
            string want = root.TrimEnd('\\');
            foreach (dynamic it in ns.Items())
            {
                string p = (string)it.Path;
                if (!string.Equals(p.TrimEnd('\\'), want, StringComparison.OrdinalIgnoreCase))
                    continue;
                dynamic verbs = it.Verbs();
                foreach (dynamic v in verbs)
                {
                    // Accelerator ampersands are removed from the verb name, so "Eject" and a
                    // Chinese "弹出" label both match regardless of where the "&" falls.
                    string name = ((string)v.Name).Replace("&", "");
                    if (name.Contains("弹出") || name.Equals("Eject", StringComparison.OrdinalIgnoreCase))
                    {
                        v.DoIt();
                        return true;
                    }
                }
                // The search stops at the first item whose path matches, so a second item with the
                // same path is never checked.
                return false; // 找到盘符但无 Eject（系统/网络盘等）
            }
        }
        catch { }
        return false;
    }

    // ---- 盘片格式化 ----
    // SHFormatDrive(hwnd, driveIndex(A=0), SHFMT_ID_DEFAULT(0xFFFF), SHFMT_OPT_NONE(0))
    // 是交互式请求（阻塞当前线程直到用户在格式化窗口关闭）：放后台 STA 线程，UI 立即返回
    public bool FormatDrive(IntPtr hwnd, string root)
    {
        try
        {
            // An empty root makes root[0] throw, which the outer catch turns into false.
            char letter = char.ToUpperInvariant(root[0]);
            if (letter < 'A' || letter > 'Z') return false;
            // Drive A maps to 0, so "D:\" gives index 3.
            uint index = (uint)(letter - 'A');
            // SHFormatDrive blocks until the user closes the format window, so it runs on its own
            // thread.
            var thread = new Thread(() =>
            {
                try { SHFormatDrive(hwnd, index, SHFMT_ID_DEFAULT, SHFMT_OPT_NONE); }
                catch { }
            });
            // The comment above gives the reason for an STA thread. IsBackground keeps an open
            // format dialog from holding the process alive on exit.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // True only means the thread started, not that the format ran or succeeded.
            return true;
        }
        catch { return false; }
    }

    // ---- 磁盘清理 ----
    public bool CleanupDrive(string root)
    {
        try
        {
            char letter = char.ToUpperInvariant(root[0]);
            // The letter is not range-checked here, so "d:\" becomes the argument "/d D:".
            Launch("cleanmgr.exe", $"/d {letter}:");
            return true;
        }
        catch { return false; }
    }

    // ---- 网络驱动器解析 ----
    public string? ResolveUnc(string driveRoot)
    {
        try
        {
            string d = driveRoot.TrimEnd('\\');          // "X:"
            // Only a bare "X:" form after trimming is accepted; UNC paths and longer roots return
            // null.
            if (d.Length != 2 || d[1] != ':') return null;
            var sb = new StringBuilder(1024);
            // The buffer length is passed by reference so the API knows the capacity in
            // characters.
            int len = sb.Capacity;
            int r = WNetGetConnection(d, sb, ref len);
            // Any non-zero result, for example for a drive that is not mapped, gives null.
            return r == 0 ? sb.ToString() : null;        // 如 "\\server\share"
        }
        catch { return null; }
    }

    // ============ 辅助 ============
    private static void Launch(string file, string args = "")
    {
        // UseShellExecute lets .msc files and ms-settings: URIs open through their shell
        // associations rather than being started directly as executables.
        try { Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true }); }
        catch (Exception e) { Program.LogCrash("SystemPlaces.Launch:" + file, e); }
    }

    // ============ P/Invoke ============
    private const uint SEE_MASK_INVOKEIDLIST = 0x0000000C;
    private const uint SHFMT_ID_DEFAULT = 0xFFFF;
    private const uint SHFMT_OPT_NONE = 0;

    /// <summary>
    /// Field order and string marshalling must match the native SHELLEXECUTEINFOW layout, or cbSize
    /// and every later field would be read at the wrong offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHELLEXECUTEINFO
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpVerb;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpParameters;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpDirectory;
        public int nShow;
        public IntPtr hInstApp;
        public IntPtr lpIDList;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        public IntPtr hIcon;
        public IntPtr hProcess;
    }

    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

    [DllImport("shell32.dll")]
    private static extern uint SHFormatDrive(IntPtr hwnd, uint drive, uint fmtID, uint options);

    /// <summary>
    /// The W entry point is bound explicitly to match the Unicode strings marshalled here.
    /// </summary>
    [DllImport("mpr.dll", EntryPoint = "WNetGetConnectionW", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);
}
