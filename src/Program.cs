/*
 * Starts the tool. It handles the uninstall switch, lets only one copy run through a named mutex,
 * sets DPI awareness, and runs a WPF application that stops only on an explicit Shutdown. App
 * builds every shared part on one Settings object. It connects the tray menu, float bar, hotkeys,
 * main window and a one-second WinForms timer to those parts, and Start runs once WPF has started.
 * TimerJobs keeps the timer store and the observable rows, shared by the float bar and the main
 * window, in step: it saves each changed timer and refreshes the rows from the store.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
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
            // "/uninstall" in any letter case runs Installer.Uninstall and returns its code,
            // before the single-instance check.
            if (args.Length > 0 && args[0].Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) return Installer.Uninstall();

            bool created;
            // 只许开一个；Installer 卸载前也靠这个名字判断程序是否在运行
            using (var mutex = new Mutex(true, "MhxyToolbox_SingleInstance", out created))
            {
                // Another copy owns the mutex, so this one quietly exits with 0.
                if (!created) return 0;
                // 先试按显示器感知 DPI（V2 = -4），老系统没有这个函数就退回 SetProcessDPIAware
                try { if (!Native.SetProcessDpiAwarenessContext((IntPtr)(-4))) Native.SetProcessDPIAware(); }
                catch (EntryPointNotFoundException) { Native.SetProcessDPIAware(); }
                // Runs only in the copy that owns the mutex.
                Installer.SyncInstalledVersion();

                // With OnExplicitShutdown, hiding or closing windows never ends the process; only
                // wpf.Shutdown in Exit does.
                var wpf = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
                var app = new App(wpf);
                // Start runs on the WPF dispatcher thread, so windows, the tray icon and the
                // WinForms timer are all created on the UI thread.
                wpf.Startup += delegate { app.Start(); };
                // Blocks until Shutdown; the mutex stays held for the whole run and is released by
                // the using block.
                wpf.Run();
            }
            return 0;
        }
    }

    // 程序的中枢：建好各个部件，把快捷键、托盘菜单、按钮接到对应的操作上。
    internal class App
    {
        private readonly System.Windows.Application wpf;
        /// <summary>
        /// One Settings instance shared by every part, so a change made through one part is seen by
        /// all the others.
        /// </summary>
        public readonly Settings Settings = new Settings();
        public readonly LayoutMemory Mem;
        public readonly TimerJobs Timers;
        public readonly Pins Pins;
        private readonly Badges badges;
        private FloatBar bar;
        private MainWin main;
        private HotkeyManager hotkeys;
        private NotifyIcon tray;
        private System.Windows.Forms.Timer tick;

        public App(System.Windows.Application wpf)
        {
            this.wpf = wpf;
            // Built in the constructor so later objects, such as MainWin, can reach them through
            // the public fields.
            Mem = new LayoutMemory(Settings);
            Timers = new TimerJobs(new TimerStore(Settings));
            Pins = new Pins(Settings);
            badges = new Badges(Settings);
        }

        public void Start()
        {
            // Runs before anything reads saved layouts.
            Mem.MigrateLegacy();

            tray = new NotifyIcon { Icon = SystemIcons.Application, Text = AppInfo.Name, Visible = true };
            var menu = new ContextMenuStrip();
            menu.Items.Add("打开主窗口", null, delegate { main.Show(); });
            menu.Items.Add("计时悬浮条", null, delegate { ToggleFloat(); });
            menu.Items.Add("退出", null, delegate { Exit(); });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { main.Show(); };

            bar = new FloatBar(Settings, Timers.Rows);
            // Row buttons on the bar go through TimerJobs.Act with the current UTC time.
            bar.TimerAction += delegate(TimerVM row, string tag) { Timers.Act(row, tag, DateTime.UtcNow); };
            // Closing the bar is remembered, so it starts hidden next time.
            bar.Closed += delegate { Settings.Set("FloatVisible", false); };
            bar.OpenMain += delegate { main.Show(); };
            // The bar is shown by default.
            if (Settings.GetBool("FloatVisible", true)) bar.Show();

            Pins.Show();
            badges.Update();

            // One tick per second on the UI thread drives the timers, the active-window mark, the
            // badges and the bar's topmost state.
            tick = new System.Windows.Forms.Timer { Interval = 1000 };
            tick.Tick += delegate { OnTick(); };
            tick.Start();

            hotkeys = new HotkeyManager(Settings);
            hotkeys.Pressed += OnHotkey;
            // Any failures are reported with Tell, which needs the tray icon created above.
            RegisterHotkeys();

            // The main window is created last, because its constructor reads the parts built
            // above.
            main = new MainWin(this);
            main.Show();
        }

        // 按设置重新注册快捷键；注册不上的告诉用户，并返回它们
        public List<string> RegisterHotkeys()
        {
            // RegisterAll returns the hotkeys it could not register; two failures, for example,
            // produce one balloon listing both on separate lines.
            var failed = hotkeys.RegisterAll();
            if (failed.Count > 0) Tell("这些快捷键被别的程序占用，没能注册：\n" + string.Join("\n", failed));
            return failed;
        }

        // 导入设置之后：按新设置重建计时的行、快捷键和主窗口里的列表
        public void Reload()
        {
            // A new TimerStore is built over the replaced settings. Rows stays the same
            // collection, so the bindings in the bar and main window still hold.
            Timers.Reload(new TimerStore(Settings));
            Pins.Show();
            badges.Update();
            RegisterHotkeys();
            main.Refresh();
        }

        // 通过托盘气泡告诉用户
        public void Tell(string text)
        {
            // Null or empty text shows nothing, so operations that return an empty message stay
            // silent. 3000 is the requested display time in milliseconds.
            if (!string.IsNullOrEmpty(text)) tray.ShowBalloonTip(3000, AppInfo.Name, text, ToolTipIcon.Info);
        }

        // 每秒：走完的计时存下来并提醒，刷新每一行，再把悬浮条顶上去
        private void OnTick()
        {
            // Each returned timer has just finished and has Remind set; each one gets a balloon
            // and a sound.
            foreach (var t in Timers.Tick(DateTime.UtcNow))
            {
                Tell("「" + t.Name + "」时间到了！");
                SystemSounds.Exclamation.Play();
            }
            main.Tick();
            badges.Update();
            // The bar is asked to stay on top once every tick.
            bar.KeepOnTop();
        }

        public void ShowFloat()
        {
            bar.Show();
            Settings.Set("FloatVisible", true);
        }

        private void ToggleFloat()
        {
            // The new state comes from the bar's current visibility and is saved so the next start
            // matches.
            bool show = !bar.Visible;
            if (show) bar.Show(); else bar.Hide();
            Settings.Set("FloatVisible", show);
        }

        private void OnHotkey(string id)
        {
            switch (id)
            {
                case "float": ToggleFloat(); return;
                case "tile": Tell(Win.Tile(Settings)); return;
                case "savemem": Tell(Win.SaveLayout(Mem)); return;
                case "next": Win.Switch(1); return;
                case "prev": Win.Switch(-1); return;
                case "topmost": Tell(Win.ToggleTopmost() ? "当前窗口已置顶。" : "当前窗口已取消置顶。"); return;
                case "minall": Win.MinimizeAll(); return;
                case "restoreall": Win.RestoreAll(); return;
                case "pin": Pins.Add(); main.RefreshPins(); return;
                case "clearpins": Pins.Clear(); main.RefreshPins(); return;
                case "togglepins": Tell(Pins.Toggle() ? "光点已显示。" : "光点已隐藏。"); return;
                case "badges": badges.Toggle(); return;
            }
            // Remaining ids are three letters plus a number: "mem2" restores the second layout and
            // "win5" switches to window 5. Other unmatched ids do nothing.
            if (id.StartsWith("mem")) Tell(Win.RestoreLayout(Mem, int.Parse(id.Substring(3))));
            else if (id.StartsWith("win") && !Win.SwitchTo(int.Parse(id.Substring(3)))) Tell("没有 " + id.Substring(3) + " 号窗口。");
        }

        private void Exit()
        {
            // The tick stops first so no tick runs against closed parts. Hiding the tray icon
            // before disposing removes it at once, and Shutdown last ends wpf.Run in Main.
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
        /// <summary>
        /// Replaced by Reload, so always read through this field rather than cached.
        /// </summary>
        public TimerStore Store;
        /// <summary>
        /// The single collection bound by both the float bar and the main window's timer list; it
        /// is cleared and refilled, never replaced.
        /// </summary>
        public readonly ObservableCollection<TimerVM> Rows = new ObservableCollection<TimerVM>();

        public TimerJobs(TimerStore store) { Reload(store); }

        // 换成 store 里的计时，重建全部行（同一个 Id）；程序没开或睡眠时错过的闹钟先跳过
        public void Reload(TimerStore store)
        {
            Store = store;
            DateTime now = DateTime.UtcNow;
            // Each timer for which SkipMissed reports a change is saved before the rows are built.
            foreach (var t in store.Items) if (t.SkipMissed(now)) store.Save(t);
            Rows.Clear();
            foreach (var t in store.Items) Rows.Add(NewRow(t, now));
        }

        private static TimerVM NewRow(TimerModel t, DateTime now)
        {
            // A row carries only the Id; everything it displays is copied from the model by
            // Update.
            var row = new TimerVM { Id = t.Id };
            row.Update(t, now);
            return row;
        }

        // 主窗口的编辑区：新建、保存、删除，共用的行跟着变
        public TimerVM Add(TimerModel spec, DateTime now)
        {
            // Store.Add returns the stored model, whose Id the new row takes.
            var row = NewRow(Store.Add(spec), now);
            Rows.Add(row);
            return row;
        }

        public void Update(TimerVM row, TimerModel spec, DateTime now)
        {
            // The row is refreshed from the same model instance that Store.Update was given.
            var t = Store.Find(row.Id);
            Store.Update(t, spec, now);
            row.Update(t, now);
        }

        public void Remove(TimerVM row)
        {
            // Removed from the store first, then from the shared rows.
            Store.Remove(Store.Find(row.Id));
            Rows.Remove(row);
        }

        // 行上的按钮：play 开始 / 暂停（闹钟：开 / 关），reset 重置
        public void Act(TimerVM row, string tag, DateTime now)
        {
            var t = Store.Find(row.Id);
            if (t == null) return;
            // Any other tag returns without saving.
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
                // Only timers for which CheckFinish reports true are saved; of those, only timers
                // with Remind set are returned.
                if (!t.CheckFinish(now)) continue;
                Store.Save(t);
                if (t.Remind) rung.Add(t);
            }
            // Every row is refreshed each tick, so countdown text moves even when nothing
            // finished.
            foreach (var row in Rows)
            {
                var t = Store.Find(row.Id);
                if (t != null) row.Update(t, now);
            }
            return rung;
        }
    }
}
