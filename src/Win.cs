/*
 * Finds game windows and does all moving, ordering and focus changes through Win32 calls. Find
 * enumerates top-level windows and numbers the matches from 1, by process id and then by handle.
 * The other methods that work on game windows call Find again rather than keeping a list, so
 * numbers always reflect the windows present at that moment. Positions are handled as visible
 * frames: GetVisibleRect reads the DWM frame, and MoveVisible adds the invisible border back.
 * Tile, RestoreLayout and SaveLayout return a message that callers show in the tray.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace MhxyToolbox
{
    // 一个游戏窗口：句柄、标题、编号（1 起，窗口活着时不变）。
    internal class GameWindow
    {
        public IntPtr Handle;
        public string Title;
        public int Number;
    }

    // ---------------- 窗口操作 ----------------
    // 所有 Win32 窗口操作都在这里，不用 WPF 类型。
    internal static class Win
    {
        // 找游戏窗口：别的进程的可见顶层窗口、没有所有者、没被隐藏（cloaked），标题含「梦幻」。按进程号、句柄排序编号。
        public static List<GameWindow> Find()
        {
            var found = new List<KeyValuePair<uint, GameWindow>>();
            uint self = (uint)Process.GetCurrentProcess().Id;
            Native.EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                uint pid;
                Native.GetWindowThreadProcessId(h, out pid);
                // Skips this process's own windows, invisible windows and windows that have an
                // owner.
                if (pid == self || !Native.IsWindowVisible(h) || Native.GetWindow(h, Native.GW_OWNER) != IntPtr.Zero) return true;
                int cloaked;
                // Cloaked windows are skipped; if the query itself fails, the window is kept.
                if (Native.DwmGetWindowAttribute(h, Native.DWMWA_CLOAKED, out cloaked, 4) == 0 && cloaked != 0) return true;
                string title = Title(h);
                // A plain substring match on the title.
                if (title.Contains("梦幻")) found.Add(new KeyValuePair<uint, GameWindow>(pid, new GameWindow { Handle = h, Title = title }));
                return true;
            }, IntPtr.Zero);
            // Sorting by process id, then handle, keeps numbers fixed while the windows live; with
            // pids 300 and 120, the pid-120 window is number 1.
            var list = found.OrderBy(p => p.Key).ThenBy(p => p.Value.Handle.ToInt64()).Select(p => p.Value).ToList();
            for (int i = 0; i < list.Count; i++) list[i].Number = i + 1;
            return list;
        }

        public static string Title(IntPtr h)
        {
            // The buffer is sized to the reported length plus one for the terminator.
            var sb = new StringBuilder(Native.GetWindowTextLength(h) + 1);
            Native.GetWindowText(h, sb, sb.Capacity);
            return sb.ToString();
        }

        // 可见边框（不含 Win10 的透明缩放边）；拿不到就用 GetWindowRect。
        public static Rectangle GetVisibleRect(IntPtr h)
        {
            RECT r;
            // 0 is S_OK; on failure the full window rectangle is used, which includes any
            // invisible border.
            if (Native.DwmGetWindowAttribute(h, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out r, Marshal.SizeOf(typeof(RECT))) == 0) return r.ToRectangle();
            Native.GetWindowRect(h, out r);
            return r.ToRectangle();
        }

        // 把可见边框放到 target 上（补回透明边）。返回 0，或 SetWindowPos 失败时的错误码（5 = 拒绝访问）。
        public static int MoveVisible(IntPtr h, Rectangle target, bool resize, bool raise)
        {
            RECT wr;
            Native.GetWindowRect(h, out wr);
            Rectangle w = wr.ToRectangle(), v = GetVisibleRect(h);
            // Border widths between full and visible rectangles; full left 92 and visible left 100
            // give l = 8, so placing the visible frame at x 0 puts the window at -8.
            int l = v.Left - w.Left, t = v.Top - w.Top, r = w.Right - v.Right, b = w.Bottom - v.Bottom;
            // Never activates. The size is kept when resize is false, and the z-order is kept when
            // raise is false.
            uint flags = Native.SWP_NOACTIVATE | (resize ? 0 : Native.SWP_NOSIZE) | (raise ? 0 : Native.SWP_NOZORDER);
            if (!Native.SetWindowPos(h, Native.HWND_TOP, target.X - l, target.Y - t, target.Width + l + r, target.Height + t + b, flags))
                return Marshal.GetLastWin32Error();
            return 0;
        }

        // 切到某个窗口：最小化的先还原，借前台线程的输入权再 SetForegroundWindow。
        public static void Activate(IntPtr h)
        {
            if (Native.IsIconic(h)) Native.ShowWindow(h, Native.SW_RESTORE);
            uint pid, me = Native.GetCurrentThreadId();
            uint fg = Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out pid);
            // Sharing input with the foreground thread lets SetForegroundWindow work from this
            // process. It is skipped when there is no foreground thread or that thread is this
            // one.
            bool attached = fg != 0 && fg != me && Native.AttachThreadInput(me, fg, true);
            Native.SetForegroundWindow(h);
            Native.BringWindowToTop(h);
            if (attached) Native.AttachThreadInput(me, fg, false);
        }

        // 一键铺开：按编号顺序排到 1 号窗口所在屏幕的工作区；倒序移动，让 1 号最后在最上面。
        public static string Tile(Settings settings)
        {
            var ws = Find();
            if (ws.Count == 0) return "没有找到游戏窗口。";
            // Minimized windows are shown without activation so the moves below take effect.
            foreach (var w in ws) if (Native.IsIconic(w.Handle)) Native.ShowWindow(w.Handle, Native.SW_SHOWNOACTIVATE);
            var sizes = ws.Select(w => GetVisibleRect(w.Handle).Size).ToList();
            LayoutMode mode;
            if (!Enum.TryParse(settings.Get("LayoutMode", "Grid"), out mode)) mode = LayoutMode.Grid;
            bool resize = settings.GetBool("LayoutResize", true);
            // The work area of the screen holding window 1, which excludes the taskbar.
            Rectangle area = Screen.FromRectangle(GetVisibleRect(ws[0].Handle)).WorkingArea;
            // Layout.Compute returns one target rectangle per size, in the same order as ws.
            var rects = Layout.Compute(mode, area, sizes, resize, settings.GetInt("CascadeOffset", 30));
            int denied = 0;
            // Moving in reverse with raise true puts window 1 on top last. Each error 5 (access
            // denied) is counted for the hint.
            for (int i = ws.Count - 1; i >= 0; i--)
                if (MoveVisible(ws[i].Handle, rects[i], resize, true) == 5) denied++;
            return "已铺开 " + ws.Count + " 个窗口。" + (denied > 0 ? DeniedHint(denied) : "");
        }

        private static string DeniedHint(int n)
        {
            return n + " 个窗口拒绝移动（游戏可能以管理员权限运行，请以管理员身份运行本工具）。";
        }

        // 复原第 n 套布局（n 从 1 起），告诉用户结果。
        public static string RestoreLayout(LayoutMemory mem, int n)
        {
            var ps = mem.Profiles();
            // An out-of-range n only returns a message.
            if (n < 1 || n > ps.Count) return "没有第 " + n + " 套布局。";
            // The virtual-screen bounds of all monitors are passed so Restore can skip targets
            // that lie off every screen.
            var r = mem.Restore(ps[n - 1].Id, Find(), SystemInformation.VirtualScreen);
            string s = "「" + ps[n - 1].Name + "」：已复原 " + r.Moved + " 个窗口。";
            if (r.Denied > 0) s += DeniedHint(r.Denied);
            if (r.Offscreen > 0) s += r.Offscreen + " 个位置在屏幕外，已跳过。";
            if (r.NoSlot > 0) s += r.NoSlot + " 个窗口没有对应的位置。";
            return s;
        }

        // 把当前窗口位置存成新布局。
        public static string SaveLayout(LayoutMemory mem)
        {
            string name = mem.NextDefaultName();
            // Create returns a negative value when it finds no windows.
            if (mem.Create(name, Find()) < 0) return "没有找到游戏窗口。";
            return "已保存为「" + name + "」。";
        }

        // 切到前台窗口之后（step=1）或之前（step=-1）的游戏窗口，首尾相接。
        public static void Switch(int step)
        {
            var ws = Find();
            if (ws.Count == 0) return;
            IntPtr fg = Native.GetForegroundWindow();
            int i = ws.FindIndex(w => w.Handle == fg);
            // When the foreground window is not a game window, forward starts at the first window
            // (-1 + 1 = 0) and backward starts at the last.
            if (i < 0) i = step > 0 ? -1 : 0;
            // The double modulo keeps the index non-negative: i = 0, step -1 and 3 windows give
            // ((-1 % 3) + 3) % 3 = 2.
            Activate(ws[((i + step) % ws.Count + ws.Count) % ws.Count].Handle);
        }

        // 切到 n 号窗口；没有这个编号返回 false。
        public static bool SwitchTo(int n)
        {
            var w = Find().FirstOrDefault(x => x.Number == n);
            if (w == null) return false;
            Activate(w.Handle);
            return true;
        }

        // 前台窗口置顶 / 取消置顶；返回置顶后的状态。
        public static bool ToggleTopmost()
        {
            IntPtr h = Native.GetForegroundWindow();
            // on is true when the window is not topmost yet.
            bool on = (Native.GetWindowLong(h, Native.GWL_EXSTYLE) & Native.WS_EX_TOPMOST) == 0;
            Native.SetWindowPos(h, on ? Native.HWND_TOPMOST : Native.HWND_NOTOPMOST, 0, 0, 0, 0,
                Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
            return on;
        }

        public static void MinimizeAll()
        {
            // Minimizes without changing focus.
            foreach (var w in Find()) Native.ShowWindow(w.Handle, Native.SW_SHOWMINNOACTIVE);
        }

        public static void RestoreAll()
        {
            // Only minimized windows are restored.
            foreach (var w in Find()) if (Native.IsIconic(w.Handle)) Native.ShowWindow(w.Handle, Native.SW_RESTORE);
        }
    }
}
