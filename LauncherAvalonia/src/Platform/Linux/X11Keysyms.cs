using System;

namespace LauncherAvalonia.Platform.Linux;

/// <summary>
/// Lookup tables for translating Windows VK codes and .le keyboard bits
/// to X11 keysyms + xkb modifier masks for hotkey grabbing.
///
/// VK codes (Win32):
///   '0'-'9' = 0x30-0x39
///   'A'-'Z' = 0x41-0x5A
///   F1-F24  = 0x70-0x87
///   ESC=0x1B, SPACE=0x20, TAB=0x09, ENTER=0x0D, BACKSPACE=0x08,
///   DELETE=0x2E, INSERT=0x2D, HOME=0x24, END=0x23, PAGEUP=0x21,
///   PAGEDOWN=0x22, LEFT..DOWN=0x25-0x28
/// </summary>
internal static class X11Keysyms
{
    /// <summary>X11 modifier mask: Shift.</summary>
    public const uint ShiftMask   = 1u << 0;
    /// <summary>X11 modifier mask: Lock (CapsLock).</summary>
    public const uint LockMask    = 1u << 1;
    /// <summary>X11 modifier mask: Control.</summary>
    public const uint ControlMask = 1u << 2;
    /// <summary>X11 modifier mask: Mod1 (typically Alt).</summary>
    public const uint Mod1Mask    = 1u << 3;
    /// <summary>X11 modifier mask: Mod2 (typically NumLock).</summary>
    public const uint Mod2Mask    = 1u << 4;
    /// <summary>X11 modifier mask: Mod4 (typically Super/Meta).</summary>
    public const uint Mod4Mask    = 1u << 6;

    /// <summary>Convert .le keyboard bits to X11 modifier masks.</summary>
    public static uint ToModMask(byte mods)
    {
        // Bits above 0x08 are ignored, so an input of 0x10 or more gives 0 for those bits. Lock
        // and Mod2 are never set here, so a grab made with this mask does not also cover CapsLock
        // or NumLock.
        uint result = 0;
        // Note: .le bit layout differs from "intuitive" Shift=1/Control=2/Alt=4.
        if ((mods & 0x01) != 0) result |= Mod4Mask;    // bit 0 -> Mod4 (Super)
        // Example: mods 0x0A (bits 1 and 3) gives ControlMask | ShiftMask = 0x05.
        if ((mods & 0x02) != 0) result |= ControlMask; // bit 1 -> Control
        if ((mods & 0x04) != 0) result |= Mod1Mask;    // bit 2 -> Mod1 (Alt)
        if ((mods & 0x08) != 0) result |= ShiftMask;   // bit 3 -> Shift
        return result;
    }

    /// <summary>
    /// Convert a Windows VK code to its X11 keysym.
    /// Returns 0 (NoSymbol) for unmappable keys.
    /// </summary>
    public static ulong ToKeysym(int vk)
    {
        // A-Z keys
        if (vk >= 0x41 && vk <= 0x5A)
            return 0x0061u + (uint)(vk - 0x41); // 'a' = 0x0061

        // 0-9 keys
        if (vk >= 0x30 && vk <= 0x39)
            return (uint)vk;

        // F1-F24
        if (vk >= 0x70 && vk <= 0x87)
            return 0xFFBEu + (uint)(vk - 0x70); // F1 = 0xFFBE

        // Each arm maps one Win32 VK code to its X11 keysym, and any code not listed yields 0,
        // which callers must treat as "cannot grab". Delete maps to 0xFFFF, not 0xFF2E, so it does
        // not follow the VK-to-keysym offset pattern.
        return vk switch
        {
            0x1B => 0xFF1B,   // Escape
            0x20 => 0x0020,   // space
            0x09 => 0xFF09,   // Tab
            0x0D => 0xFF0D,   // Return
            0x08 => 0xFF08,   // BackSpace
            0x2E => 0xFFFF,   // Delete
            0x2D => 0xFF63,   // Insert
            0x24 => 0xFF50,   // Home
            0x23 => 0xFF57,   // End
            0x21 => 0xFF55,   // Prior (PageUp)
            0x22 => 0xFF56,   // Next (PageDown)
            0x25 => 0xFF51,   // Left
            0x26 => 0xFF52,   // Up
            0x27 => 0xFF53,   // Right
            0x28 => 0xFF54,   // Down
            _ => 0,           // NoSymbol
        };
    }
}
