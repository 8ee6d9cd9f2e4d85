using System;
using System.Drawing;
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
        private HotkeyManager hotkeys;
        private NotifyIcon tray;

        public App(System.Windows.Application wpf)
        {
            this.wpf = wpf;
            mem = new LayoutMemory(settings);
        }

        public void Start()
        {
            mem.MigrateLegacy();

            tray = new NotifyIcon { Icon = SystemIcons.Application, Text = AppInfo.Name, Visible = true };
            var menu = new ContextMenuStrip();
            menu.Items.Add("退出", null, delegate { Exit(); });
            tray.ContextMenuStrip = menu;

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

        private void OnHotkey(string id)
        {
            switch (id)
            {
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
            hotkeys.Dispose();
            tray.Visible = false;
            tray.Dispose();
            wpf.Shutdown();
        }
    }
}
