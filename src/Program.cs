using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Threading;
using System.Windows.Forms;

namespace MhxyToolbox
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length > 0 && args[0].Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) return Installer.Uninstall();

            bool created;
            // 只许开一个；Installer 卸载前也靠这个名字判断程序是否在运行
            using (var mutex = new Mutex(true, "MhxyToolbox_SingleInstance", out created))
            {
                if (!created) return 0;
                // 先试按显示器感知 DPI（V2 = -4），老系统没有这个函数就退回 SetProcessDPIAware
                try { if (!Native.SetProcessDpiAwarenessContext((IntPtr)(-4))) Native.SetProcessDPIAware(); }
                catch (EntryPointNotFoundException) { Native.SetProcessDPIAware(); }
                Installer.SyncInstalledVersion();

                var wpf = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
                var app = new App(wpf);
                wpf.Startup += delegate { app.Start(); };
                wpf.Run();
            }
            return 0;
        }
    }

    // 程序的中枢：建好各个部件，把快捷键、托盘菜单、按钮接到对应的操作上。
    internal class App
    {
        private readonly System.Windows.Application wpf;
        private readonly Settings settings = new Settings();
        private readonly LayoutMemory mem;
        private readonly TimerJobs timers;
        private FloatBar bar;
        private HotkeyManager hotkeys;
        private NotifyIcon tray;
        private System.Windows.Forms.Timer tick;

        public App(System.Windows.Application wpf)
        {
            this.wpf = wpf;
            mem = new LayoutMemory(settings);
            timers = new TimerJobs(new TimerStore(settings));
        }

        public void Start()
        {
            mem.MigrateLegacy();

            tray = new NotifyIcon { Icon = SystemIcons.Application, Text = AppInfo.Name, Visible = true };
            var menu = new ContextMenuStrip();
            menu.Items.Add("计时悬浮条", null, delegate { ToggleFloat(); });
            menu.Items.Add("退出", null, delegate { Exit(); });
            tray.ContextMenuStrip = menu;

            bar = new FloatBar(settings, timers.Rows);
            bar.TimerAction += delegate(TimerVM row, string tag) { timers.Act(row, tag, DateTime.UtcNow); };
            bar.Closed += delegate { settings.Set("FloatVisible", false); };
            if (settings.GetBool("FloatVisible", true)) bar.Show();

            tick = new System.Windows.Forms.Timer { Interval = 1000 };
            tick.Tick += delegate { OnTick(); };
            tick.Start();

            hotkeys = new HotkeyManager(settings);
            hotkeys.Pressed += OnHotkey;
            var failed = hotkeys.RegisterAll();
            if (failed.Count > 0) Tell("这些快捷键被别的程序占用，没能注册：\n" + string.Join("\n", failed));
        }

        // 通过托盘气泡告诉用户
        private void Tell(string text)
        {
            if (!string.IsNullOrEmpty(text)) tray.ShowBalloonTip(3000, AppInfo.Name, text, ToolTipIcon.Info);
        }

        // 每秒：走完的计时存下来并提醒，刷新每一行，再把悬浮条顶上去
        private void OnTick()
        {
            foreach (var t in timers.Tick(DateTime.UtcNow))
            {
                Tell("「" + t.Name + "」时间到了！");
                SystemSounds.Exclamation.Play();
            }
            bar.KeepOnTop();
        }

        private void ToggleFloat()
        {
            if (bar.Visible) bar.Hide(); else bar.Show();
            settings.Set("FloatVisible", bar.Visible);
        }

        private void OnHotkey(string id)
        {
            switch (id)
            {
                case "float": ToggleFloat(); return;
                case "tile": Tell(Win.Tile(settings)); return;
                case "savemem": Tell(Win.SaveLayout(mem)); return;
                case "next": Win.Switch(1); return;
                case "prev": Win.Switch(-1); return;
                case "topmost": Tell(Win.ToggleTopmost() ? "当前窗口已置顶。" : "当前窗口已取消置顶。"); return;
                case "minall": Win.MinimizeAll(); return;
                case "restoreall": Win.RestoreAll(); return;
            }
            if (id.StartsWith("mem")) Tell(Win.RestoreLayout(mem, int.Parse(id.Substring(3))));
            else if (id.StartsWith("win") && !Win.SwitchTo(int.Parse(id.Substring(3)))) Tell("没有 " + id.Substring(3) + " 号窗口。");
        }

        private void Exit()
        {
            tick.Stop();
            bar.Close();
            hotkeys.Dispose();
            tray.Visible = false;
            tray.Dispose();
            wpf.Shutdown();
        }
    }
}

namespace MhxyToolbox
{
    // 计时的活：悬浮条和主窗口共用的一份行，按钮和每秒的 tick 都走这里（不含 WPF 窗口）。
    internal class TimerJobs
    {
        public readonly TimerStore Store;
        public readonly ObservableCollection<TimerVM> Rows = new ObservableCollection<TimerVM>();

        public TimerJobs(TimerStore store)
        {
            Store = store;
            // 程序没开或睡眠时错过的闹钟，启动时跳过
            foreach (var t in store.Items) if (t.SkipMissed(DateTime.UtcNow)) store.Save(t);
            Reload(DateTime.UtcNow);
        }

        // 按 Store.Items 重建全部行（同一个 Id）
        public void Reload(DateTime now)
        {
            Rows.Clear();
            foreach (var t in Store.Items)
            {
                var row = new TimerVM { Id = t.Id };
                row.Update(t, now);
                Rows.Add(row);
            }
        }

        // 行上的按钮：play 开始 / 暂停（闹钟：开 / 关），reset 重置
        public void Act(TimerVM row, string tag, DateTime now)
        {
            var t = Store.Find(row.Id);
            if (t == null) return;
            if (tag == "play") { if (t.Running) t.Pause(now); else t.Start(now); }
            else if (tag == "reset") t.Reset();
            else return;
            Store.Save(t);
            row.Update(t, now);
        }

        // 每秒一次：返回刚走完、要提醒的计时
        public List<TimerModel> Tick(DateTime now)
        {
            var rung = new List<TimerModel>();
            foreach (var t in Store.Items)
            {
                if (!t.CheckFinish(now)) continue;
                Store.Save(t);
                if (t.Remind) rung.Add(t);
            }
            foreach (var row in Rows)
            {
                var t = Store.Find(row.Id);
                if (t != null) row.Update(t, now);
            }
            return rung;
        }
    }
}
