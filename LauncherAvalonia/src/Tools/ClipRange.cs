namespace LauncherAvalonia.Tools;

/// <summary>The time filter of the clipboard history; the window starts on the first.</summary>
public enum ClipRange { Today, Week, Month }
