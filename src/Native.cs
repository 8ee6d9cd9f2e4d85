/*
 * Declares the Win32 functions, structs and constants the program calls through P/Invoke from
 * user32, kernel32, gdi32 and dwmapi. The structs use sequential layout so their fields match the
 * native memory order. The constants are the standard Windows values passed as flags, indexes and
 * commands to these functions.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace MhxyToolbox
{
    // ---------------- P/Invoke ----------------
    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        /// <summary>
        /// Edges as the native RECT stores them: right and bottom, not width and height.
        /// </summary>
        public int Left, Top, Right, Bottom;
        /// <summary>
        /// FromLTRB turns edges into a size; for example, Left 10 and Right 110 give Width 100.
        /// </summary>
        public Rectangle ToRectangle() { return Rectangle.FromLTRB(Left, Top, Right, Bottom); }
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct POINT { public int X, Y; public POINT(int x, int y) { X = x; Y = y; } }
    [StructLayout(LayoutKind.Sequential)]
    internal struct SIZE { public int cx, cy; public SIZE(int w, int h) { cx = w; cy = h; } }
    [StructLayout(LayoutKind.Sequential)]
    internal struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

    internal static class Native
    {
        /// <summary>
        /// Special insert-after handles for SetWindowPos: 0 places a window at the top of the
        /// z-order, while -1 and -2 move it into or out of the topmost band.
        /// </summary>
        public static readonly nint HWND_TOP = (IntPtr)0;
        public static readonly nint HWND_TOPMOST = (IntPtr)(-1);
        public static readonly nint HWND_NOTOPMOST = (IntPtr)(-2);

        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        /// <summary>
        /// The buffer passed with max must leave room for the terminating null, so its capacity is
        /// usually GetWindowTextLength + 1.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr hWnd, StringBuilder sb, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextLength(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr hWnd, StringBuilder sb, int max);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a call failed.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool BringWindowToTop(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);
        [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr hWnd, int index, int value);
        [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
        [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);
        [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(POINT pt);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT pt);
        [DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);
        [DllImport("kernel32.dll")] public static extern uint SetThreadExecutionState(uint flags);
        /// <summary>
        /// Two overloads of one export: the RECT form reads DWMWA_EXTENDED_FRAME_BOUNDS and the int
        /// form reads DWMWA_CLOAKED. size must be the byte size of the out value, and the return
        /// value is an HRESULT where 0 means success.
        /// </summary>
        [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr hWnd, int attr, out RECT value, int size);
        [DllImport("dwmapi.dll", EntryPoint="DwmGetWindowAttribute")] public static extern int DwmGetWindowAttribute(IntPtr hWnd, int attr, out int value, int size);
        /// <summary>
        /// With ULW_ALPHA and AC_SRC_ALPHA, the source bitmap must carry premultiplied per-pixel
        /// alpha.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool UpdateLayeredWindow(IntPtr hWnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize, IntPtr hdcSrc, ref POINT pptSrc, int crKey, ref BLENDFUNCTION pblend, int flags);
        /// <summary>
        /// Every GetDC must be paired with ReleaseDC, and every CreateCompatibleDC with DeleteDC.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr hdc);
        /// <summary>
        /// SelectObject returns the previously selected object, which is selected back before the
        /// DC is deleted.
        /// </summary>
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();

        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x8000000;
        /// <summary>
        /// SWP flags combine with bitwise OR; NOSIZE and NOMOVE make SetWindowPos ignore the size
        /// or the position arguments.
        /// </summary>
        public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
        public const int SW_SHOWNOACTIVATE = 4, SW_SHOWMINNOACTIVE = 7, SW_RESTORE = 9;
        public const uint GW_OWNER = 4, GA_ROOT = 2;
        /// <summary>
        /// Returning HTTRANSPARENT from WM_NCHITTEST passes mouse input to the window underneath in
        /// the same thread.
        /// </summary>
        public const int WM_HOTKEY = 0x0312, WM_NCHITTEST = 0x84, HTTRANSPARENT = -1;
        /// <summary>
        /// MOD_NOREPEAT stops repeated WM_HOTKEY messages while the key is held down.
        /// </summary>
        public const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;
        /// <summary>
        /// ES_CONTINUOUS keeps the requested state until the next SetThreadExecutionState call;
        /// passing it alone clears earlier requests.
        /// </summary>
        public const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x1, ES_DISPLAY_REQUIRED = 0x2;
        public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        public const int ULW_ALPHA = 0x2;
        public const byte AC_SRC_OVER = 0x0, AC_SRC_ALPHA = 0x1;
        public const int DWMWA_CLOAKED = 14;
    }
}
