/*
 * Immutable record with value equality, holding one window's handle, process id, title, process,
 * executable, visual state and topmost flag.
 */
#nullable enable

namespace LauncherAvalonia.Platform;

public sealed record UnstashedWindow(long Hwnd, uint Pid, string Title, string Proc, string Exe, WinVisualState State, bool Topmost);
