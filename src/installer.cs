/*
 * Manages the per-user install record under the HKCU Uninstall key. It detects whether the running
 * program is the installed copy, keeps that record's DisplayVersion current, and performs the
 * uninstall. Uninstall refuses while the single-instance mutex exists, then asks for confirmation,
 * removes both shortcuts and the registry record, and finally deletes the program folder through a
 * delayed, detached cmd process. Folders are compared with SamePath.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Interop;

namespace MhxyToolbox
{
    internal static class Installer
    {
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MhxyToolbox";
        public const string ShortcutName = "梦幻多开工具箱.lnk";

        public static string DefaultDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MhxyToolbox"); }
        }

        private static string StartMenuShortcut
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName); }
        }

        private static string DesktopShortcut
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName); }
        }

        // 我是不是从安装目录里启动的（注册表里记的 InstallLocation == 我自己所在的文件夹）
        public static bool IsInstalledCopy
        {
            get
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallKey))
                {
                    string loc = k == null ? null : k.GetValue("InstallLocation") as string;
                    // A missing key, or an InstallLocation that is missing or not a string, counts
                    // as not installed.
                    return loc != null && SamePath(loc, AppDomain.CurrentDomain.BaseDirectory);
                }
            }
        }

        // 跑新版本时顺手把「版本号」写得和自己一致
        public static void SyncInstalledVersion()
        {
            try
            {
                // A copy run from elsewhere leaves the record alone. Any registry error leaves
                // DisplayVersion as it was.
                if (!IsInstalledCopy) return;
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallKey, true))
                {
                    if (k != null && (k.GetValue("DisplayVersion") as string) != AppInfo.Version)
                        k.SetValue("DisplayVersion", AppInfo.Version);
                }
            }
            catch (Exception) { }
        }

        // 返回 0 = 已卸载；返回 1 = 没卸载（程序还在运行，或用户没点「是」）
        public static int Uninstall()
        {
            // 程序还在运行就提示先退出
            Mutex m;
            if (Mutex.TryOpenExisting("MhxyToolbox_SingleInstance", out m))
            {
                // Only existence is checked, so the opened handle is released at once.
                m.Dispose();
                System.Windows.MessageBox.Show("梦幻多开工具箱正在运行。请先在右下角托盘图标上右键 → 退出，再卸载。", "卸载",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return 1;
            }

            if (System.Windows.MessageBox.Show("确定要卸载梦幻多开工具箱吗？\n\n你的设置（布局、计时、光点等）会一起删除。如需保留，请先在「其它 → 设置备份」里导出。",
                "卸载", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                return 1;

            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // 下面会删掉注册表里的项，先记下自己是不是安装副本
            bool installed = IsInstalledCopy;

            // 快捷方式
            foreach (string f in new[] { StartMenuShortcut, DesktopShortcut })
                try { if (File.Exists(f)) File.Delete(f); } catch (Exception) { }

            // 「应用和功能」里的项
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch (Exception) { }

            // 安装目录：只有确认是安装副本才批量删；从别的地方跑的话别动人家的文件夹
            if (SamePath(dir, DefaultDir) || installed)
            {
                // 稍等几秒（等让出文件锁）再删整个文件夹；用 ping 当延时
                var psi = new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + dir + "\"")
                {
                    CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetTempPath() // 工作目录设到临时文件夹，免得把安装目录挡着删不掉
                };
                // Not waited on; the cmd process keeps running after this one returns and exits.
                Process.Start(psi);
            }

            System.Windows.MessageBox.Show("梦幻多开工具箱已卸载。", "卸载", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return 0;
        }

        private static bool SamePath(string a, string b)
        {
            try
            {
                // GetFullPath normalises relative forms and trailing backslashes are trimmed, so
                // "C:\Foo\" and "c:\foo" compare equal. Paths that make GetFullPath throw count as
                // different.
                string x = Path.GetFullPath(a).TrimEnd('\\');
                string y = Path.GetFullPath(b).TrimEnd('\\');
                return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }
    }
}
