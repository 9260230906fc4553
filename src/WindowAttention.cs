/*
 * Uses user32 to test whether the foreground window belongs to a given window's owner chain, and
 * to start or stop taskbar flashing of that window.
 */
using System;
using System.Runtime.InteropServices;

internal static class WindowAttention {
    private struct FlashInfo {
        internal uint Size;
        internal IntPtr Window;
        internal uint Flags;
        internal uint Count;
        internal uint Timeout;
    }
    const uint CmdOwner = 4;

    [DllImport("user32.dll")]
    static extern bool FlashWindowEx(ref FlashInfo info);
    [DllImport("user32.dll")]
    internal static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    static extern IntPtr GetWindow(IntPtr window, uint command);

    internal static bool FamilyForeground(IntPtr window) {
        return FamilyWindow(GetForegroundWindow(), window);
    }

    internal static bool FamilyWindow(IntPtr candidate, IntPtr window) {
        // Walks owner links upward from the candidate, stopping at a null handle or after 32 steps
        // so a cyclic chain cannot loop forever. A dialog owned by the window counts as family.
        for (int i = 0; candidate != IntPtr.Zero && i < 32; i++, candidate = GetWindow(candidate, CmdOwner)) {
            if (candidate == window) {
                return true;
            }
        }
        return false;
    }

    internal static void Flash(IntPtr window, bool start) {
        FlashInfo info = new FlashInfo();
        // FlashWindowEx reads the structure's byte size from Size.
        info.Size = (uint)Marshal.SizeOf(typeof(FlashInfo));
        info.Window = window;
        // Stopping passes zero flags, and Count is set to its maximum so a small count does not
        // end the flashing.
        info.Flags = start ? 14u : 0u;
        info.Count = uint.MaxValue;
        FlashWindowEx(ref info);
    }
}
