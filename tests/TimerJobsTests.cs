/*
 * Tests TimerJobs, which keeps a TimerStore and one row view model per timer for the floating bar.
 * Act handles the play and reset buttons, Tick returns the timers that finished at that moment and
 * refreshes the rows, and building it handles alarms missed while closed. Also holds CheckXaml,
 * which MainWindowTests uses too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MhxyToolbox;
using Xunit;

namespace MhxyToolbox.Tests
{
    // 计时：悬浮条的按钮、每秒的 tick、启动时跳过错过的闹钟。
    public class TimerJobsTests : TestBase
    {
        private static TimerJobs WithTimer(TimerModel spec)
        {
            // Saves through one store and builds the jobs over another, so each test starts from
            // what was read back from the ini.
            var store = new TimerStore(new Settings());
            store.Add(spec);
            return new TimerJobs(new TimerStore(new Settings()));
        }

        [Fact]
        public void TickFinishesACountdownSavesItAndShowsItOnTheRow()
        {
            var jobs = WithTimer(new TimerModel { Name = "宝图", Kind = TimerKind.Down, DurationMs = 60000 });
            var row = jobs.Rows.Single();
            var t0 = DateTime.UtcNow;
            jobs.Act(row, "play", t0);
            Assert.Equal("暂停", row.PlayTip);
            // Tick returns only the timers that finish at that moment; at 30 s, half of the 60 s
            // is left.
            Assert.Empty(jobs.Tick(t0.AddSeconds(30)));
            Assert.Equal("00:30", row.TimeText);
            Assert.Equal("宝图", jobs.Tick(t0.AddSeconds(61)).Single().Name);
            // A finished timer is returned once, not on each later tick.
            Assert.Empty(jobs.Tick(t0.AddSeconds(62)));
            Assert.Equal("好了！点 ▶ 再来一轮", row.Sub);
            Assert.Equal("00:00", row.TimeText);

            var again = new TimerJobs(new TimerStore(new Settings()));
            Assert.Equal("好了！点 ▶ 再来一轮", again.Rows.Single().Sub);
        }

        [Fact]
        public void PlayAndResetOnRunningAndFinishedTimers()
        {
            var jobs = WithTimer(new TimerModel { Name = "计时 1", Kind = TimerKind.Down, DurationMs = 60000 });
            var row = jobs.Rows.Single();
            var t = jobs.Store.Items.Single();
            var t0 = DateTime.UtcNow;
            jobs.Act(row, "play", t0);
            // A second play pauses the timer; reset then returns it to the start state.
            jobs.Act(row, "play", t0.AddSeconds(10));
            Assert.False(t.Running);
            Assert.Equal("继续", row.PlayTip);
            jobs.Act(row, "reset", t0.AddSeconds(11));
            Assert.Equal("开始", row.PlayTip);
            // Play, then a tick at 60 s to finish it, then play again at 70 s starts a fresh full
            // minute.
            jobs.Act(row, "play", t0);
            jobs.Tick(t0.AddSeconds(60));
            jobs.Act(row, "play", t0.AddSeconds(70));
            // 走完的倒计时再点 ▶ 是重来一轮
            Assert.True(t.Running);
            Assert.Equal("01:00", row.TimeText);
            Assert.Equal(t.SinceTicks.ToString(), new Settings().Get("Timer." + t.Id + ".Since", null));

            var alarm = WithTimer(new TimerModel { Name = "闹钟 1", Kind = TimerKind.Alarm, AlarmMinute = 600 });
            alarm.Act(alarm.Rows.Last(), "play", t0);
            Assert.True(alarm.Store.Items.Last().Running);
            // For an alarm, play turns it on and a second play turns it off.
            alarm.Act(alarm.Rows.Last(), "play", t0);
            Assert.Equal("开启闹钟", alarm.Rows.Last().PlayTip);
        }

        [Fact]
        public void MissedAlarmsAreSkippedAtStart()
        {
            var store = new TimerStore(new Settings());
            var once = store.Add(new TimerModel { Name = "一次", Kind = TimerKind.Alarm });
            var daily = store.Add(new TimerModel { Name = "每天", Kind = TimerKind.Alarm, Days = 127 });
            // Both alarms fell due three hours ago and are saved before TimerJobs is built.
            once.NextTicks = daily.NextTicks = DateTime.UtcNow.AddHours(-3).Ticks;
            store.Save(once);
            store.Save(daily);

            var jobs = new TimerJobs(new TimerStore(new Settings()));
            var reloaded = new TimerStore(new Settings());
            // Reading through another store shows the constructor saved its changes: the one-off
            // alarm is marked rung and stopped, and the daily one is moved ahead.
            Assert.True(reloaded.Find(once.Id).Rang);
            Assert.False(reloaded.Find(once.Id).Running);
            Assert.True(reloaded.Find(daily.Id).NextTicks > DateTime.UtcNow.Ticks);
            Assert.Equal("到点了！点 ⟲ 确认", jobs.Rows.First().Sub);
        }

        // XAML 里 FindName 要找的名字都在，每个绑定路径都是行的视图模型的属性（从元数据读：PinVM 的 Brush 在 Mono 下加载不了）
        internal static void CheckXaml(string resource, string[] names, params string[] rowTypes)
        {
            List<string> props;
            // Property names come from the metadata tables of the types whose simple name is
            // listed, without loading those types; only properties declared on them count.
            using (var pe = new PEReader(File.OpenRead(typeof(TimerVM).Assembly.Location)))
            {
                var md = pe.GetMetadataReader();
                props = md.TypeDefinitions.Select(md.GetTypeDefinition).Where(t => rowTypes.Contains(md.GetString(t.Name)))
                    .SelectMany(t => t.GetProperties().Select(p => md.GetString(md.GetPropertyDefinition(p).Name))).ToList();
            }
            XDocument doc;
            using (var s = typeof(TimerVM).Assembly.GetManifestResourceStream(resource)) doc = XDocument.Load(s);
            var x = XNamespace.Get("http://schemas.microsoft.com/winfx/2006/xaml");
            // Collects every x:Name in the document.
            var found = doc.Descendants().Select(e => (string)e.Attribute(x + "Name")).Where(n => n != null).ToList();
            // Each wanted name must exist, while extra names in the XAML are allowed.
            Assert.Empty(names.Except(found));
            // In every attribute, the word right after {Binding or {Binding Path= must be a
            // property of one of the row types.
            foreach (var a in doc.Descendants().Attributes())
                foreach (Match m in Regex.Matches(a.Value, @"\{Binding (?:Path=)?(\w+)"))
                    Assert.Contains(m.Groups[1].Value, props);
        }

        [Fact]
        public void FloatBarXamlHoldsItsNamesAndTimerBindings()
        {
            CheckXaml("FloatBar.xaml", new[] { "Handle", "BtnOpen", "BtnHide", "Empty", "Rows" }, "TimerVM");
        }
    }
}
