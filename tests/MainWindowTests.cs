/*
 * Drives the main window's work through MainJobs without any WPF window: window rows and aliases,
 * the timer editor's parsing, layout rows, hotkey saving and the backup round trip. It also scans
 * that MainWindow.xaml has every name MainWin.cs asks for. Tests set up the desk with Desk and W,
 * call the job, then often read back through a new Settings to prove the ini was written.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MhxyToolbox;
using Xunit;

namespace MhxyToolbox.Tests
{
    // 主窗口各页里不含 WPF 的活。
    public class MainWindowTests : TestBase
    {
        [Fact]
        public void MainWindowXamlHoldsEveryNameMainWinLooksUp()
        {
            string code = File.ReadAllText(Path.Combine(Dir, "../../../../src/MainWin.cs"));
            // Takes the first quoted word given to FindName, Box or Click when a comma or closing
            // parenthesis follows it; Day0 to Day6 are added without being matched, and Distinct
            // drops repeats.
            var names = Regex.Matches(code, "(?:FindName|Box|Click)\\(\"(\\w+)\"[,)]").Cast<Match>().Select(m => m.Groups[1].Value)
                .Concat(Enumerable.Range(0, 7).Select(i => "Day" + i)).Distinct().ToArray();
            Assert.Contains("HotkeyRows", names);
            // Besides the names, every binding in the XAML must name a property of one of these
            // four row types.
            TimerJobsTests.CheckXaml("MainWindow.xaml", names, "WinVM", "MemVM", "TimerVM", "PinVM");
        }

        [Fact]
        public void AliasIsStoredAndShownByTitle()
        {
            Desk("foreground 12", W(11, 100, 0, 0, 800, 600, "梦幻西游 = 一"), W(12, 101, 10, 20, 640, 480, "梦幻西游 二"));
            var s = new Settings();
            // The alias is trimmed before it is stored, and the '=' in the title is stored in the
            // key as a full-width equals sign.
            MainJobs.SetAlias(s, "梦幻西游 = 一", " 队长 ");
            var rows = MainJobs.Windows(s);
            Assert.Equal("队长", rows[0].Alias);
            // A fresh Settings rereads the ini, so this proves the alias reached disk.
            Assert.Equal("队长", new Settings().Get("Alias.梦幻西游 ＝ 一", null));
            Assert.Equal(new[] { "1", "2" }, rows.Select(r => r.Number));
            Assert.Equal("Ctrl+Alt+2", rows[1].Key);
            Assert.Equal("640×480，位置 10,20", rows[1].Detail);
            Assert.True(rows[1].IsActive);
            MainJobs.SetAlias(s, "梦幻西游 = 一", "");
            Assert.Equal("", MainJobs.Windows(s)[0].Alias);
        }

        [Fact]
        public void TimerEditorAddsAndEditsAndRefusesBadInput()
        {
            var jobs = new TimerJobs(new TimerStore(new Settings()));
            TimerModel spec;
            // ReadTimer returns null on success and an error text otherwise; a blank name gets the
            // default, and 1:30:00 gives 1.5 × 3,600,000 = 5,400,000 ms.
            Assert.Null(MainJobs.ReadTimer(jobs.Store, TimerKind.Down, " ", "1:30:00", "", 0, true, out spec));
            var row = jobs.Add(spec, DateTime.UtcNow);
            var t = jobs.Store.Find(row.Id);
            Assert.Equal("计时 1", t.Name);
            Assert.Equal(5400000, t.DurationMs);
            Assert.Equal("1:30:00", row.TimeText);

            jobs.Act(row, "play", DateTime.UtcNow);
            Assert.Null(MainJobs.ReadTimer(jobs.Store, TimerKind.Down, "宝图", "45:00", "", 0, true, out spec));
            // Updating a running timer stops it, as the check after it shows.
            jobs.Update(row, spec, DateTime.UtcNow);
            Assert.False(t.Running);
            Assert.Equal("45:00", row.TimeText);
            Assert.Equal("宝图", new TimerStore(new Settings()).Find(row.Id).Name);

            // The alarm time 7:05 is stored as a minute count: 7 × 60 + 5 = 425.
            Assert.Null(MainJobs.ReadTimer(jobs.Store, TimerKind.Alarm, "", "", "7:05", 31, false, out spec));
            Assert.Equal(425, spec.AlarmMinute);
            Assert.Equal("闹钟 1", spec.Name);
            // The rejected forms are a zero length, 100 hours, a minutes part of 60, a lone number
            // and a non-digit part.
            foreach (var bad in new[] { "0:00", "100:00:00", "1:60", "5", "a:10" })
                Assert.NotNull(MainJobs.ReadTimer(jobs.Store, TimerKind.Down, "", bad, "", 0, true, out spec));
            Assert.NotNull(MainJobs.ReadTimer(jobs.Store, TimerKind.Alarm, "", "", "24:00", 0, true, out spec));

            jobs.Remove(row);
            Assert.Empty(jobs.Rows);
            Assert.Empty(new TimerStore(new Settings()).Items);
        }

        [Fact]
        public void LayoutIsOverwrittenRenamedAndDeleted()
        {
            var s = new Settings();
            var mem = new LayoutMemory(s);
            Desk(W(11, 100, 0, 0, 800, 600, "梦幻 1"));
            Win.SaveLayout(mem);
            Desk(W(11, 100, 50, 60, 800, 600, "梦幻 1"), W(12, 101, 900, 60, 800, 600, "梦幻 2"));
            var row = MainJobs.Layouts(mem, s).Single();
            // Overwrite replaces the entries with the windows found now and returns how many it
            // stored.
            Assert.Equal(2, mem.Overwrite(row.Id, Win.Find()));
            mem.Rename(row.Id, "打图");
            row = MainJobs.Layouts(mem, s).Single();
            Assert.Equal("打图", row.Name);
            Assert.StartsWith("2 个窗口 · ", row.Info);
            Assert.Equal("Ctrl+Shift+1", row.Key);
            // Entry 1 now holds the second window at its new position, not anything from the first
            // save.
            Assert.Equal(new System.Drawing.Rectangle(900, 60, 800, 600), mem.Load(row.Id).Entries[1].Rect);
            mem.Delete(row.Id);
            Assert.Empty(MainJobs.Layouts(mem, s));
        }

        [Fact]
        public void HotkeysAreSavedAndReadBackByKeyFor()
        {
            var s = new Settings();
            var texts = HotkeyDefs.All.Select(a => HotkeyManager.KeyFor(s, a)).ToList();
            texts[0] = "ctrl+shift+f1";
            texts[1] = "";
            texts[2] = "Ctrl+Huh";
            // One unreadable key rejects the whole save: the message names the third action and
            // its text, and the first action still reads its default afterwards.
            Assert.Equal("「复原第 2 套布局」的按键「Ctrl+Huh」认不出来。", MainJobs.SaveHotkeys(s, texts));
            Assert.Equal("Ctrl+Alt+Q", HotkeyManager.KeyFor(s, HotkeyDefs.All[0]));
            texts[2] = "Alt+0";
            Assert.Null(MainJobs.SaveHotkeys(s, texts));
            Assert.Equal("Ctrl+Shift+F1", HotkeyManager.KeyFor(s, HotkeyDefs.All[0]));
            Assert.Equal("", HotkeyManager.KeyFor(s, HotkeyDefs.All[1]));
            Assert.Equal("Alt+0", HotkeyManager.KeyFor(s, HotkeyDefs.All[2]));
        }

        [Fact]
        public void BackupIsExportedAndImportedBack()
        {
            var s = new Settings();
            var jobs = new TimerJobs(new TimerStore(s));
            TimerModel spec;
            MainJobs.ReadTimer(jobs.Store, TimerKind.Up, "跑环", "", "", 0, false, out spec);
            jobs.Add(spec, DateTime.UtcNow);
            string file = Path.Combine(Dir, "backup.txt");
            s.Export(file);
            jobs.Remove(jobs.Rows.Single());
            s.Set("Hotkey.tile", "");

            string error;
            // ReplaceAll swaps in the backup's values, and Reload makes the jobs read them through
            // a new store.
            s.ReplaceAll(Settings.ReadBackup(file, out error));
            jobs.Reload(new TimerStore(s));
            Assert.Equal("跑环", jobs.Rows.Single().Name);
            Assert.Equal("Ctrl+Alt+Q", HotkeyManager.KeyFor(new Settings(), HotkeyDefs.All[0]));
            // TestBase deleted the .bak file at the start, so a step in this test wrote it.
            Assert.True(File.Exists(Ini + ".bak"));
            Assert.Null(Settings.ReadBackup(Ini, out error));
            Assert.NotNull(error);
        }
    }
}
