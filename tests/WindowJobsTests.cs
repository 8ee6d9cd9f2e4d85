/*
 * Runs Win's window actions on windows described in desktop.txt: tiling, saving and restoring
 * layouts, switching by order or number, topmost, minimizing and restoring all, the Find filter
 * and numbering, and moving by the visible frame. The last test writes the real HKCU uninstall key
 * for Installer and deletes it afterwards.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Microsoft.Win32;
using MhxyToolbox;
using Xunit;

namespace MhxyToolbox.Tests
{
    // 窗口的各个活（快捷键 tile / mem1..4 / savemem / next / prev / winN / topmost / minall / restoreall）跑在替身桌面上。
    public class WindowJobsTests : TestBase
    {
        [Fact]
        public void TileSpreadsWindowsOnTheScreenOfWindowOne()
        {
            // Both windows start at 5,5; window 11 carries the m flag and must not be iconic after
            // tiling.
            Desk(W(11, 100, 5, 5, 800, 600, "梦幻西游 一", "vm", 7), W(12, 101, 5, 5, 800, 600, "梦幻西游 二", "v", 7));
            var settings = new Settings();
            Assert.Equal("已铺开 2 个窗口。", Win.Tile(settings));
            Rectangle area = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            // The two 800-wide windows sit side by side, 1600 wide, centred in the primary
            // screen's working area, which depends on the machine running the test.
            int left = area.X + (area.Width - 1600) / 2, top = area.Y + (area.Height - 600) / 2;
            Assert.Equal(new Rectangle(left, top, 800, 600), Frame(11));
            Assert.Equal(new Rectangle(left + 800, top, 800, 600), Frame(12));
            Assert.False(Native.IsIconic((IntPtr)11));
            // 倒序移动：1 号窗口最后在最上面
            Assert.Equal((IntPtr)11, Native.WindowFromPoint(new POINT(left + 10, top + 10)));

            settings.Set("LayoutMode", "Cascade");
            settings.Set("CascadeOffset", 40);
            Win.Tile(settings);
            Assert.Equal(new Point(area.X + 40, area.Y + 40), Frame(12).Location);
        }

        [Fact]
        public void SaveLayoutThenRestoreItWithDeniedAndMissing()
        {
            var mem = new LayoutMemory(new Settings());
            Assert.Equal("没有找到游戏窗口。", Win.SaveLayout(mem));
            Desk(W(11, 100, 10, 20, 800, 600, "梦幻西游 一", "v", 7), W(12, 101, 900, 20, 640, 480, "梦幻西游 二"));
            // The saved rect is the visible frame, 10,20,800,600, not the outer rect widened by
            // the 7-pixel border.
            Assert.Equal("已保存为「布局 1」。", Win.SaveLayout(mem));
            Assert.Equal(new Rectangle(10, 20, 800, 600), mem.Profiles()[0].Entries[0].Rect);

            // Window 11 is now elsewhere, smaller and flagged m; window 12 is flagged d, which
            // makes it refuse to move.
            Desk(W(11, 100, 300, 300, 400, 300, "梦幻西游 一", "vm", 7), W(12, 101, 0, 0, 640, 480, "梦幻西游 二", "vd"));
            // Number 1 is the first saved layout; window 11 returns to its saved frame, while
            // window 12 stays put and is counted as denied.
            string told = Win.RestoreLayout(mem, 1);
            Assert.Equal(new Rectangle(10, 20, 800, 600), Frame(11));
            Assert.False(Native.IsIconic((IntPtr)11));
            Assert.Equal(new Rectangle(0, 0, 640, 480), Frame(12));
            Assert.StartsWith("「布局 1」：已复原 1 个窗口。1 个窗口拒绝移动", told);
            Assert.Equal("没有第 2 套布局。", Win.RestoreLayout(mem, 2));
        }

        [Fact]
        public void SwitchWrapsAndGoesByNumber()
        {
            Desk("foreground 12", W(11, 100, 0, 0, 100, 100, "梦幻 1"), W(12, 101, 0, 0, 100, 100, "梦幻 2"), W(13, 102, 0, 0, 100, 100, "梦幻 3", "vm"));
            // With 12 in front, Switch(1) goes to the next number, 13, which is not iconic
            // afterwards; the next call wraps to 11, and Switch(-1) wraps back to 13.
            Win.Switch(1);
            Assert.Equal(13, Foreground());
            Assert.False(Native.IsIconic((IntPtr)13));
            Win.Switch(1);
            Assert.Equal(11, Foreground());
            Win.Switch(-1);
            Assert.Equal(13, Foreground());
            Assert.True(Win.SwitchTo(2));
            Assert.Equal(12, Foreground());
            Assert.False(Win.SwitchTo(4));
        }

        [Fact]
        public void TopmostTogglesTheForegroundWindow()
        {
            Desk("foreground 11", W(11, 100, 0, 0, 100, 100, "梦幻 1"));
            // ToggleTopmost returns the new state and sets or clears WS_EX_TOPMOST on the
            // foreground window.
            Assert.True(Win.ToggleTopmost());
            Assert.Equal(Native.WS_EX_TOPMOST, Native.GetWindowLong((IntPtr)11, Native.GWL_EXSTYLE));
            Assert.False(Win.ToggleTopmost());
            Assert.Equal(0, Native.GetWindowLong((IntPtr)11, Native.GWL_EXSTYLE));
        }

        [Fact]
        public void MinimizeAllThenRestoreAll()
        {
            Desk(W(11, 100, 0, 0, 100, 100, "梦幻 1"), W(12, 101, 0, 0, 100, 100, "梦幻 2"), W(13, 102, 0, 0, 100, 100, "记事本"));
            Win.MinimizeAll();
            Assert.True(Native.IsIconic((IntPtr)11) && Native.IsIconic((IntPtr)12));
            Assert.False(Native.IsIconic((IntPtr)13));
            Win.RestoreAll();
            Assert.False(Native.IsIconic((IntPtr)11) || Native.IsIconic((IntPtr)12));
        }

        [Fact]
        public void FindKeepsOnlyGameWindowsNumberedByProcessThenHandle()
        {
            int self = Process.GetCurrentProcess().Id;
            Desk(W(30, 200, 0, 0, 10, 10, "梦幻 c"), W(21, 100, 0, 0, 10, 10, "梦幻 b"), W(20, 100, 0, 0, 10, 10, "梦幻 a"),
                W(40, self, 0, 0, 10, 10, "梦幻 自己"), W(41, 300, 0, 0, 10, 10, "梦幻 隐藏", "-"), W(42, 300, 0, 0, 10, 10, "梦幻 被占", "vc"),
                W(43, 300, 0, 0, 10, 10, "梦幻 对话框", "v", 0, 30), W(44, 300, 0, 0, 10, 10, "别的游戏"));
            var found = Win.Find();
            // Find drops the tool's own process, the hidden window, the c-flagged one, the dialog
            // owned by 30 and the other title. The rest sort by process id, then handle: pid 100
            // gives 20 and 21, then pid 200 gives 30.
            Assert.Equal(new[] { "梦幻 a", "梦幻 b", "梦幻 c" }, found.Select(w => w.Title));
            Assert.Equal(new[] { 1, 2, 3 }, found.Select(w => w.Number));
        }

        [Fact]
        public void MoveVisibleAddsTheInvisibleBorderBackAndReportsDenial()
        {
            Desk(W(11, 100, 0, 0, 400, 300, "梦幻 1", "v", 7), W(12, 100, 0, 0, 400, 300, "梦幻 2", "vd"));
            // MoveVisible returns 0 on success and adds the invisible border back: x 100 − 7 = 93,
            // width 800 + 14 = 814, height 600 + 7 = 607.
            Assert.Equal(0, Win.MoveVisible((IntPtr)11, new Rectangle(100, 50, 800, 600), true, false));
            RECT r;
            Native.GetWindowRect((IntPtr)11, out r);
            Assert.Equal(new Rectangle(93, 50, 814, 607), r.ToRectangle());
            Assert.Equal(new Rectangle(100, 50, 800, 600), Frame(11));
            // With the third argument false, only the position changes, so the size stays 800×600.
            Win.MoveVisible((IntPtr)11, new Rectangle(0, 0, 10, 10), false, false);
            Assert.Equal(new Rectangle(0, 0, 800, 600), Frame(11));
            // A window that refuses gets 5, the Win32 access-denied code.
            Assert.Equal(5, Win.MoveVisible((IntPtr)12, new Rectangle(1, 1, 10, 10), false, false));
        }

        [Fact]
        public void SyncInstalledVersionWritesTheRunningVersion()
        {
            // Writes an old DisplayVersion for an install in the test folder; SyncInstalledVersion
            // must then replace it with 1.0.0.
            using (var k = Registry.CurrentUser.CreateSubKey(Installer.UninstallKey))
            {
                k.SetValue("InstallLocation", AppDomain.CurrentDomain.BaseDirectory);
                k.SetValue("DisplayVersion", "0.1.0");
            }
            Installer.SyncInstalledVersion();
            using (var k = Registry.CurrentUser.OpenSubKey(Installer.UninstallKey))
                Assert.Equal("1.0.0", k.GetValue("DisplayVersion"));
            Registry.CurrentUser.DeleteSubKeyTree(Installer.UninstallKey);
        }
    }
}
