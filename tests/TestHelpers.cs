/*
 * Base for every test class: its constructor points the native layer at desktop.txt through
 * WIN32_STANDIN, deletes the ini and its .bak, and empties the desk file. Helpers then write desk
 * lines and read window frames and the foreground window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using MhxyToolbox;
using Xunit;

namespace MhxyToolbox.Tests
{
    // Settings 总是用程序旁边的 MhxyToolbox.ini，所以测试不能并行（见 xunit.runner.json）。
    // 每个测试开始时：空的设置文件，空的替身桌面（stubs/win32.c 的状态文件）。
    public abstract class TestBase
    {
        internal static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string Ini = Path.Combine(Dir, "MhxyToolbox.ini");
        internal static readonly string DeskFile = Path.Combine(Dir, "desktop.txt");

        protected TestBase()
        {
            Environment.SetEnvironmentVariable("WIN32_STANDIN", DeskFile);
            File.Delete(Ini);
            File.Delete(Ini + ".bak");
            File.WriteAllText(DeskFile, "");
        }

        // 一行窗口：可见框 (x,y,w,h)，左右下各有 border 宽的透明边。
        internal static string W(long h, int pid, int x, int y, int w, int ht, string title, string flags = "v", int border = 0, long owner = 0)
        {
            // The outer rect is the visible one widened by border on the left, right and bottom:
            // 100,200,800,600 with border 7 becomes 93,200,814,607, and the four border fields
            // follow.
            return string.Join(" ", "window", h, pid, x - border, y, w + 2 * border, ht + border, border, 0, border, border, flags, owner, 0, title);
        }

        internal static void Desk(params string[] lines) { File.WriteAllLines(DeskFile, lines); }

        internal static Rectangle Frame(long h) { return Win.GetVisibleRect((IntPtr)h); }

        internal static long Foreground() { return Native.GetForegroundWindow().ToInt64(); }
    }
}
