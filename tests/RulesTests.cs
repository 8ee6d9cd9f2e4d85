/*
 * Tests the rules under the jobs: Layout.Compute geometry, LayoutMemory storage, legacy migration
 * and title matching, Settings parsing and backup files, TimerModel's countdown and alarm
 * arithmetic, TimerStore persistence and Hotkey parsing. Many tests write raw keys with Set, or
 * read them with a fresh Settings, to check the stored form directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MhxyToolbox;
using Xunit;

namespace MhxyToolbox.Tests
{
    // 各个活所依靠的规则：布局算法、布局记忆、设置、计时、快捷键。
    public class RulesTests : TestBase
    {
        private static readonly Rectangle Screen1080 = new Rectangle(0, 0, 1920, 1080);
        private static List<Size> Sizes(int n) { return Enumerable.Repeat(new Size(800, 600), n).ToList(); }

        [Fact]
        public void LayoutComputeGridMainSideCascade()
        {
            // No windows give no rectangles. Below, grid scales 800×600 by 0.9 so that two rows of
            // 540 fill 1080, and the 1440-wide block is centred at (1920 − 1440) / 2 = 240.
            // Main-side puts the 720-wide column flush right at 1200 and centres the unscaled main
            // window in the 1200×1080 to its left, at 200,240. Cascade steps each window by the
            // offset 30.
            Assert.Empty(Layout.Compute(LayoutMode.Grid, Screen1080, new List<Size>(), true, 30));
            // 行列阵：4 个 800x600 每行 2 个，缩到 0.9 并居中
            Assert.Equal(new[] { new Rectangle(240, 0, 720, 540), new Rectangle(960, 0, 720, 540), new Rectangle(240, 540, 720, 540), new Rectangle(960, 540, 720, 540) },
                Layout.Compute(LayoutMode.Grid, Screen1080, Sizes(4), true, 30));
            // 主侧阵：主窗口原大小居中在左侧，其余缩到 0.9 排在右侧一列
            Assert.Equal(new[] { new Rectangle(200, 240, 800, 600), new Rectangle(1200, 0, 720, 540), new Rectangle(1200, 540, 720, 540) },
                Layout.Compute(LayoutMode.MainSide, Screen1080, Sizes(3), true, 30));
            // 层叠：不缩放时按间距阶梯排开
            Assert.Equal(new[] { new Point(0, 0), new Point(30, 30), new Point(60, 60) },
                Layout.Compute(LayoutMode.Cascade, Screen1080, Sizes(3), false, 30).Select(r => r.Location));
        }

        [Fact]
        public void LayoutMemoryLoadMatchMigrateDelete()
        {
            var s = new Settings();
            s.Set("Mem.Count", 3);
            // Legacy Mem.* keys hold one layout as a title, a tab, then x,y,w,h; Layouts lists
            // profile ids, here only 4.
            s.Set("Mem.0", "梦幻 甲\t1,2,300,200");
            s.Set("Mem.1", "坏数据");
            s.Set("Mem.2", "梦幻 乙\t5,6,0,200");
            s.Set("Layouts", "4");
            s.Set("Layout.4.Count", 1);
            s.Set("Layout.4.0", "梦幻 丙\t9,9,100,100");
            var mem = new LayoutMemory(s);
            mem.MigrateLegacy();
            var ps = mem.Profiles();
            // The migrated layout becomes profile 5, after the existing 4, and is listed first.
            Assert.Equal(new[] { 5, 4 }, ps.Select(p => p.Id));
            Assert.Equal("布局 1", ps[0].Name);
            // 坏的和宽度为 0 的都丢掉
            Assert.Single(ps[0].Entries);
            Assert.Null(s.Get("Mem.Count", null));
            Assert.Equal("布局 2", mem.NextDefaultName());

            var entries = new List<LayoutMemory.Entry>
            {
                new LayoutMemory.Entry { Title = "甲", Rect = new Rectangle(1, 1, 1, 1) },
                new LayoutMemory.Entry { Title = "乙", Rect = new Rectangle(2, 2, 2, 2) },
                new LayoutMemory.Entry { Title = "甲", Rect = new Rectangle(3, 3, 3, 3) },
            };
            // The two 甲 windows take the 甲 entries in order, 1 then 3; 丁 then takes the leftover 乙
            // entry; 戊 gets null because the entries ran out.
            var windows = new[] { "丁", "甲", "甲", "戊" }.Select(t => new GameWindow { Title = t }).ToList();
            // 同名按顺序对应，没对上的窗口依次分剩下的，分完为止
            Assert.Equal(new Rectangle?[] { new Rectangle(2, 2, 2, 2), new Rectangle(1, 1, 1, 1), new Rectangle(3, 3, 3, 3), null },
                LayoutMemory.Match(windows, entries));

            mem.Delete(5);
            // Deleting 5 removes it from the id list and drops its keys.
            Assert.Equal("4", s.Get("Layouts", ""));
            Assert.Null(s.Get("Layout.5.0", null));
            Assert.Null(s.Get("Layout.5.Name", null));
        }

        [Fact]
        public void SettingsLoadSaveAndBackupErrors()
        {
            // Comment lines and a line with no key are skipped, and a repeated key keeps its last
            // value, so A reads 2.
            File.WriteAllLines(Ini, new[] { "# 注释", "; 注释", "=无键", "A=1", "B=yes", "A=2" });
            var s = new Settings();
            Assert.Equal(2, s.GetInt("A", 0));
            // B=yes reads as false rather than as the default, while GetInt on it falls back to 7.
            Assert.False(s.GetBool("B", true));
            Assert.True(s.GetBool("C", true));
            Assert.Equal(7, s.GetInt("B", 7));
            s.Set("多行", "一\r\n二");
            s.Remove("A");
            var again = new Settings();
            // Each of \r and \n is saved as a space, hence two spaces.
            Assert.Equal("一  二", again.Get("多行", null));
            Assert.Null(again.Get("A", null));
            // SafeKey swaps '=' for a full-width sign and a newline for a space, so a key cannot
            // break the key=value line.
            Assert.Equal("a＝b c", Settings.SafeKey("a=b\nc"));

            string file = Path.Combine(Dir, "backup.txt");
            s.Export(file);
            string error;
            var read = Settings.ReadBackup(file, out error);
            Assert.Null(error);
            Assert.Equal("yes", read["B"]);
            File.WriteAllText(file, "A=1");
            Assert.Null(Settings.ReadBackup(file, out error));
            Assert.Equal("这不是梦幻多开工具箱导出的设置文件。", error);
            Assert.Null(Settings.ReadBackup(Path.Combine(Dir, "没有这个文件.txt"), out error));
            Assert.StartsWith("读取失败：", error);
        }

        [Fact]
        public void TimerModelCountdownAndAlarms()
        {
            var t0 = new DateTime(2026, 1, 5, 4, 0, 0, DateTimeKind.Utc);
            var down = new TimerModel { Kind = TimerKind.Down, DurationMs = 60000 };
            down.Start(t0);
            down.Pause(t0.AddSeconds(20));
            down.Start(t0.AddSeconds(30));
            // The timer runs 0–20 s, pauses, then resumes at 30; at 40 it has run 20 + 10 = 30 s
            // of 60, leaving 30,000 ms.
            Assert.Equal(30000, down.RemainingMs(t0.AddSeconds(40)));
            // It ends at 30 + 40 = 70 s, so 60 is early; CheckFinish is true only on the first
            // call after that, while IsFinished stays true.
            Assert.False(down.CheckFinish(t0.AddSeconds(60)));
            Assert.True(down.CheckFinish(t0.AddSeconds(80)));
            Assert.False(down.CheckFinish(t0.AddSeconds(81)));
            Assert.True(down.IsFinished(t0.AddSeconds(90)));
            // 走完后再开始就从头来
            down.Start(t0.AddSeconds(100));
            Assert.Equal(60000, down.RemainingMs(t0.AddSeconds(100)));

            var once = new TimerModel { Kind = TimerKind.Alarm, AlarmMinute = 0 };
            once.Start(t0);
            DateTime ring = new DateTime(once.NextTicks, DateTimeKind.Utc);
            Assert.True(ring > t0 && ring <= t0.AddDays(1));
            Assert.True(once.CheckFinish(ring));
            Assert.True(once.Rang && !once.Running);

            // Days = 127 sets the low seven bits, so this alarm repeats; 31 sets the low five.
            var daily = new TimerModel { Kind = TimerKind.Alarm, AlarmMinute = 0, Days = 127 };
            daily.Start(t0);
            ring = new DateTime(daily.NextTicks, DateTimeKind.Utc);
            // 错过的重复闹钟直接排到下一次，不算响过
            Assert.True(daily.SkipMissed(ring.AddHours(1)));
            Assert.Equal(ring.AddDays(1), new DateTime(daily.NextTicks, DateTimeKind.Utc));
            Assert.False(daily.Rang);
            Assert.False(daily.SkipMissed(ring.AddHours(2)));
            Assert.Equal("工作日", TimerModel.DescribeDays(31));
            Assert.Equal("1:01:01", TimerModel.Format(3661000, false));
            // The short form shows 1 ms as 00:01, so a partial second counts as a whole one here.
            Assert.Equal("00:01", TimerModel.Format(1, true));
        }

        [Fact]
        public void TimerStoreSavesReloadsAndUpdates()
        {
            var s = new Settings();
            var store = new TimerStore(s);
            var t = store.Add(new TimerModel { Name = store.NextDefaultName(TimerKind.Down), Kind = TimerKind.Down, DurationMs = 60000, Days = 3 });
            Assert.Equal("计时 1", t.Name);
            // Days given to a countdown are cleared to 0 by Add.
            Assert.Equal(0, t.Days);
            t.Start(DateTime.UtcNow.AddSeconds(-10));
            store.Save(t);
            s.Set("Timer.1.Since", DateTime.UtcNow.AddDays(1).Ticks.ToString());
            var loaded = new TimerStore(new Settings()).Find(1);
            // 开始时间在将来的当作停着
            Assert.False(loaded.Running);
            Assert.Equal(TimerKind.Down, loaded.Kind);

            t.Start(DateTime.UtcNow);
            store.Update(t, new TimerModel { Name = "新", Kind = TimerKind.Down, DurationMs = 120000 }, DateTime.UtcNow);
            Assert.False(t.Running);
            store.Remove(t);
            Assert.Equal("", s.Get("Timers", null));
            Assert.Null(s.Get("Timer.1.Name", null));
        }

        [Fact]
        public void HotkeyParseToStringAndKeyFor()
        {
            var h = Hotkey.Parse(" ctrl + shift+3 ");
            Assert.Equal(Keys.Control | Keys.Shift, h.Modifiers);
            Assert.Equal(Keys.D3, h.Key);
            // NativeMods uses the RegisterHotKey flags MOD_CONTROL (0x2) and MOD_SHIFT (0x4);
            // input is trimmed and case is ignored.
            Assert.Equal(0x2u | 0x4u, h.NativeMods);
            Assert.Equal("Ctrl+Shift+3", h.ToString());
            // Modifiers print in a fixed order, and ~ is read as the same key as `.
            Assert.Equal("Alt+Win+`", Hotkey.Parse("win+alt+~").ToString());
            Assert.True(Hotkey.Parse("Ctrl+Nope").IsEmpty);
            var s = new Settings();
            var tile = HotkeyDefs.All[0];
            Assert.Equal("Ctrl+Alt+Q", HotkeyManager.KeyFor(s, tile));
            s.Set("Hotkey.tile", "");
            // An empty stored key overrides the default rather than falling back to it.
            Assert.Equal("", HotkeyManager.KeyFor(s, tile));
        }
    }
}
