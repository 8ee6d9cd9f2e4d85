/*
 * Checks Pins, which saves a dot at the cursor and shows it on screen, and Badges, which labels
 * each game window with its number. Both read windows from the desk file and expose what is on
 * screen through Dots and Shown, while Pins also keeps its dots in Settings.
 */
using System;
using System.Drawing;
using System.Linq;
using MhxyToolbox;
using Xunit;

namespace MhxyToolbox.Tests
{
    // 参考光点（pin / clearpins / togglepins）和窗口编号（badges）。
    public class OverlayTests : TestBase
    {
        [Fact]
        public void DotIsPlacedAtTheCursorOverAGameWindowAndKept()
        {
            Desk("cursor 150 250", W(11, 100, 100, 200, 800, 600, "梦幻西游 一", "v", 7));
            var pins = new Pins(new Settings());
            pins.Add();
            Desk("cursor 5 5", W(11, 100, 100, 200, 800, 600, "梦幻西游 一", "v", 7));
            pins.Add();
            // The dot is 12×12 and centred on the cursor: 150 − 6 = 144 and 250 − 6 = 244.
            Assert.Equal(new Rectangle(144, 244, 12, 12), pins.Dots[0].Place);

            // 后三样就是 PinVM 的 Number、Where、Coords
            var rows = new Pins(new Settings()).Items();
            // Coords are relative to the visible frame, 150 − 100 and 250 − 200; a point outside
            // any window keeps its screen coords.
            Assert.Equal(new[] { "150,250", "1", "梦幻西游 一", "50,50" }, rows[0]);
            Assert.Equal(new[] { "5,5", "-", "桌面", "5,5" }, rows[1]);
            foreach (var d in pins.Dots) d.Dispose();
        }

        [Fact]
        public void DotsAreHiddenShownAndCleared()
        {
            Desk("cursor 10 10");
            var pins = new Pins(new Settings());
            pins.Add();
            // Toggle returns the new visibility; hiding empties Dots but keeps the saved pin.
            Assert.False(pins.Toggle());
            Assert.Empty(pins.Dots);
            Assert.Single(new Pins(new Settings()).Items());
            Assert.True(pins.Toggle());
            Assert.Single(pins.Dots);
            pins.Clear();
            Assert.Empty(pins.Dots);
            Assert.Empty(new Pins(new Settings()).Items());
        }

        [Fact]
        public void BadgesFollowTheirWindowsAndGoWithThem()
        {
            Desk(W(11, 100, 100, 200, 800, 600, "梦幻 1", "v", 7), W(12, 101, 900, 200, 800, 600, "梦幻 2"));
            var badges = new Badges(new Settings());
            badges.Update();
            // Badges stay off until Toggle turns them on.
            Assert.Empty(badges.Shown);
            Assert.True(badges.Toggle());
            // Badges sit at the visible frame's corner, inside the 7-pixel border.
            Assert.Equal(new Point(100, 200), badges.Shown[(IntPtr)11].Place.Location);
            Assert.Equal(new Point(900, 200), badges.Shown[(IntPtr)12].Place.Location);

            // With window 11 gone, Update drops its badge, moves the badge of 12 and renumbers it
            // 1.
            Desk(W(12, 101, 300, 400, 800, 600, "梦幻 2"));
            badges.Update();
            Assert.Equal(new[] { (IntPtr)12 }, badges.Shown.Keys);
            Assert.Equal(new Point(300, 400), badges.Shown[(IntPtr)12].Place.Location);
            Assert.Equal(1, badges.Shown[(IntPtr)12].Tag);
            Assert.False(badges.Toggle());
            Assert.Empty(badges.Shown);
        }
    }
}
