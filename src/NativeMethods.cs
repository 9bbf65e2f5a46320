/*
 * Declares user32 and dwmapi entry points for mouse capture, window messages, process DPI
 * awareness and DWM window attributes; nothing here calls them.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeNix {
  internal static class NativeMethods {
    [DllImport("user32.dll")] public static extern bool ReleaseCapture();
    [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// SetLastError lets callers read the Win32 error code after a false return.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] public static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
    [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
  }
}
