using System.Runtime.InteropServices;

namespace LauncherAvalonia.Platform;

/// <summary>The system "Map network drive" dialog for one share (Windows only).</summary>
public static class NetworkDriveMapping
{
    /// <summary>
    /// Shows the dialog with \\server\share filled in and fixed; gives the mapped drive root ("Z:\"),
    /// the share's UNC path when it was connected without a letter, or null when cancelled.
    /// </summary>
    public static Task<string?> ShowAsync(nint owner, string server, string share)
    {
        if (!OperatingSystem.IsWindows()) return Task.FromResult<string?>(null);
        string unc = @"\\" + server.TrimStart('\\').TrimEnd('\\') + @"\" + share.Trim('\\');
        var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The dialog is modal and may use shell COM objects: it gets its own STA thread.
        var t = new Thread(() =>
        {
            try { done.SetResult(Show(owner, unc)); }
            catch (Exception ex) { done.SetException(ex); }
        }) { IsBackground = true, Name = "MapNetworkDrive" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return done.Task;
    }

    private static string? Show(nint owner, string unc)
    {
        var remote = Marshal.StringToHGlobalUni(unc);
        var res = Marshal.AllocHGlobal(Marshal.SizeOf<NETRESOURCE>());
        try
        {
            Marshal.StructureToPtr(new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpRemoteName = remote }, res, false);
            var dlg = new CONNECTDLGSTRUCT
            {
                cbStructure = (uint)Marshal.SizeOf<CONNECTDLGSTRUCT>(),
                hwndOwner = owner,
                lpConnRes = res,
                dwFlags = CONNDLG_RO_PATH | CONNDLG_PERSIST
            };
            uint rc = WNetConnectionDialog1(ref dlg);
            if (rc == ERROR_CANCELLED || rc == unchecked((uint)-1)) return null;
            if (rc != 0) throw new System.ComponentModel.Win32Exception((int)rc);
            // dwDevNum is 1 for A:; 0xFFFFFFFF means a connection without a drive letter.
            return dlg.dwDevNum is >= 1 and <= 26 ? (char)('A' + dlg.dwDevNum - 1) + @":\" : unc;
        }
        finally
        {
            Marshal.FreeHGlobal(res);
            Marshal.FreeHGlobal(remote);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NETRESOURCE
    {
        public uint dwScope, dwType, dwDisplayType, dwUsage;
        public IntPtr lpLocalName, lpRemoteName, lpComment, lpProvider;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CONNECTDLGSTRUCT
    {
        public uint cbStructure;
        public IntPtr hwndOwner, lpConnRes;
        public uint dwFlags, dwDevNum;
    }

    private const uint RESOURCETYPE_DISK = 1, CONNDLG_RO_PATH = 0x1, CONNDLG_PERSIST = 0x10, ERROR_CANCELLED = 1223;

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetConnectionDialog1W")]
    private static extern uint WNetConnectionDialog1(ref CONNECTDLGSTRUCT dlg);
}
