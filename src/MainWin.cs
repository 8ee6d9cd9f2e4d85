/*
 * Builds the main window from the embedded XAML and connects its named controls to App's shared
 * parts: the windows list, saved layouts, timers, hotkeys, pins and settings backup. MainWin holds
 * only WPF control references. The non-UI work is done by the static MainJobs: building row
 * objects, checking timer fields and validating hotkeys. Each MainJobs method returns rows, or an
 * error string that MainWin shows in a message box. Refresh refills every page from Settings, so
 * it must run again after settings are replaced. App calls Tick once a second to mark the
 * foreground window. Closing only hides the window, so one instance lives until the program shuts
 * down.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace MhxyToolbox
{
    // 主窗口。和悬浮条一样：读入 MainWindow.xaml，用 FindName 找到控件再接上；关掉只是藏起来。
    internal class MainWin
    {
        /// <summary>
        /// The window loaded from XAML; every control is looked up on it by name with FindName.
        /// </summary>
        private readonly Window win;
        private readonly App app;
        /// <summary>
        /// timerList is bound once to the shared Timers.Rows collection; the other three get a
        /// fresh ItemsSource list on each refresh.
        /// </summary>
        private readonly ListView winList, memList, timerList, pinList;
        /// <summary>
        /// One capture box per HotkeyDefs.All entry, in the same order, so index i in both lists
        /// means the same action in Refresh and in SaveHotkeys.
        /// </summary>
        private readonly List<TextBox> hotkeyBoxes = new List<TextBox>();
        /// <summary>
        /// Rows last bound to winList, kept so Tick can flip IsActive on them without enumerating
        /// the windows again.
        /// </summary>
        private List<WinVM> windows = new List<WinVM>();

        public MainWin(App app)
        {
            this.app = app;
            // The stream is found by plain resource name and disposed as soon as XamlReader has
            // parsed it.
            var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("MainWindow.xaml");
            using (s) win = (Window)XamlReader.Load(s);
            win.Title = AppInfo.Name + " " + AppInfo.Version;
            // 关掉只是藏起来；退出程序时 Application.Shutdown 会真的关掉它
            win.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) { e.Cancel = true; win.Hide(); };
            winList = (ListView)win.FindName("WinList");
            memList = (ListView)win.FindName("MemList");
            timerList = (ListView)win.FindName("TimerList");
            // This is the same collection the float bar shows, so rows added or removed through
            // TimerJobs appear in both views without a refresh.
            timerList.ItemsSource = app.Timers.Rows;
            pinList = (ListView)win.FindName("PinList");

            // ---- 窗口 ----
            Click("BtnRefresh", RefreshWindows);
            // Tile reports through a tray balloon, then the list is rebuilt because window sizes
            // and positions have changed.
            Click("BtnTile", delegate { app.Tell(Win.Tile(app.Settings)); RefreshWindows(); });
            var mode = (ComboBox)win.FindName("ModeBox");
            // The combo index is cast straight to LayoutMode, so the combo's item order must match
            // the enum order; -1 (nothing selected) is ignored.
            mode.SelectionChanged += delegate { if (mode.SelectedIndex >= 0) app.Settings.Set("LayoutMode", ((LayoutMode)mode.SelectedIndex).ToString()); };
            var resize = (CheckBox)win.FindName("ChkResize");
            resize.Click += delegate { app.Settings.Set("LayoutResize", resize.IsChecked == true); };
            var offset = Box("OffsetBox");
            // The value is stored only when the text parses as an int; otherwise the old setting
            // stays until the next Refresh rewrites the box.
            offset.LostFocus += delegate { int v; if (int.TryParse(offset.Text, out v)) app.Settings.Set("CascadeOffset", v); };
            Click("BtnAlias", delegate
            {
                var row = winList.SelectedItem as WinVM;
                if (row == null) return;
                // The alias is keyed by window title, and an empty or whitespace box clears it
                // (see SetAlias).
                MainJobs.SetAlias(app.Settings, row.Title, Box("AliasBox").Text);
                RefreshWindows();
            });
            // Selecting a row copies its current alias into the edit box so it can be changed or
            // cleared.
            winList.SelectionChanged += delegate { var row = winList.SelectedItem as WinVM; if (row != null) Box("AliasBox").Text = row.Alias; };
            winList.MouseDoubleClick += delegate { var row = winList.SelectedItem as WinVM; if (row != null) Win.Activate(row.Handle); };

            // ---- 布局 ----
            Click("BtnSaveMem", delegate { app.Tell(Win.SaveLayout(app.Mem)); RefreshLayouts(); });
            // Index is the 1-based display position as text; RestoreLayout picks the profile by
            // that position, not by Id.
            Click("BtnRestore", delegate { var row = memList.SelectedItem as MemVM; if (row != null) app.Tell(Win.RestoreLayout(app.Mem, int.Parse(row.Index))); });
            Click("BtnOverwrite", delegate
            {
                var row = memList.SelectedItem as MemVM;
                if (row == null || !Confirm("用现在的窗口位置覆盖「" + row.Name + "」？")) return;
                // Overwrite returns how many windows it stored; 0 means no game window was found.
                if (app.Mem.Overwrite(row.Id, Win.Find()) == 0) Say("没有找到游戏窗口。");
                RefreshLayouts();
            });
            Click("BtnRename", delegate
            {
                var row = memList.SelectedItem as MemVM;
                if (row == null) return;
                string name = Box("MemNameBox").Text.Trim();
                // A name that is blank after trimming is rejected before Rename is reached.
                if (name.Length == 0) { Say("名字不能为空。"); return; }
                app.Mem.Rename(row.Id, name);
                RefreshLayouts();
            });
            Click("BtnDeleteMem", delegate
            {
                var row = memList.SelectedItem as MemVM;
                if (row == null || !Confirm("删除「" + row.Name + "」？")) return;
                app.Mem.Delete(row.Id);
                RefreshLayouts();
            });

            // ---- 计时 ----
            ((ComboBox)win.FindName("KindBox")).SelectedIndex = 0;
            ((CheckBox)win.FindName("ChkRemind")).IsChecked = true;
            timerList.SelectionChanged += delegate { ShowTimer(timerList.SelectedItem as TimerVM); };
            // The new row becomes the selection, which fires SelectionChanged and reloads the edit
            // area from the stored timer.
            Click("BtnNewTimer", delegate { TimerModel spec; if (ReadTimer(out spec)) timerList.SelectedItem = app.Timers.Add(spec, DateTime.UtcNow); });
            Click("BtnSaveTimer", delegate
            {
                var row = timerList.SelectedItem as TimerVM;
                TimerModel spec;
                // Without a selected row nothing happens; ReadTimer shows any validation error
                // itself.
                if (row != null && ReadTimer(out spec)) app.Timers.Update(row, spec, DateTime.UtcNow);
            });
            Click("BtnDeleteTimer", delegate { var row = timerList.SelectedItem as TimerVM; if (row != null) app.Timers.Remove(row); });
            Click("BtnShowFloat", delegate { app.ShowFloat(); });

            // ---- 快捷键 ----
            var lines = (StackPanel)win.FindName("HotkeyRows");
            // One line per hotkey definition. The box is added first and docked right, so the
            // label, added last, fills the remaining width.
            foreach (var a in HotkeyDefs.All)
            {
                var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var box = new TextBox { Width = 160 };
                DockPanel.SetDock(box, Dock.Right);
                line.Children.Add(box);
                line.Children.Add(new TextBlock { Text = a.Name, VerticalAlignment = VerticalAlignment.Center });
                lines.Children.Add(line);
                hotkeyBoxes.Add(box);
                // 按住修饰键再按一个键，就把这组键记进框里；没按修饰键照常打字、退格
                box.PreviewKeyDown += delegate(object sender, KeyEventArgs e)
                {
                    var mods = Keyboard.Modifiers;
                    // With none of Ctrl, Alt, Shift or Win held, the key passes through as normal
                    // typing, so hotkey text can also be typed or deleted by hand.
                    if ((mods & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift | ModifierKeys.Windows)) == 0) return;
                    // While Alt is held, WPF reports Key.System and puts the real key in
                    // SystemKey. The key is then converted to a virtual-key code to fit the Forms
                    // Keys enum that Hotkey uses.
                    var k = (System.Windows.Forms.Keys)KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
                    if (Hotkey.IsModifierKey(k)) return; // 只按着修饰键，等主键
                    var m = System.Windows.Forms.Keys.None;
                    if ((mods & ModifierKeys.Control) != 0) m |= System.Windows.Forms.Keys.Control;
                    if ((mods & ModifierKeys.Alt) != 0) m |= System.Windows.Forms.Keys.Alt;
                    if ((mods & ModifierKeys.Shift) != 0) m |= System.Windows.Forms.Keys.Shift;
                    // Example: holding Ctrl+Shift and pressing F5 gives Modifiers Control|Shift,
                    // Win false and Key F5, shown as Hotkey.ToString formats it. Handled stops F5
                    // from also reaching the box.
                    box.Text = new Hotkey { Modifiers = m, Win = (mods & ModifierKeys.Windows) != 0, Key = k }.ToString();
                    e.Handled = true;
                };
            }
            Click("BtnSaveHotkeys", delegate
            {
                // Texts are passed in HotkeyDefs.All order; a non-null result means nothing was
                // saved.
                string error = MainJobs.SaveHotkeys(app.Settings, hotkeyBoxes.Select(b => b.Text).ToList());
                if (error != null) { Say(error); return; }
                // RegisterHotkeys already reports failures in a tray balloon, so a message box
                // appears here only when every key registered.
                var failed = app.RegisterHotkeys();
                if (failed.Count == 0) Say("快捷键已保存。");
                // Refresh rewrites the boxes from settings, showing each key in the form it was
                // saved.
                Refresh();
            });

            // ---- 光点 ----
            Click("BtnClearPins", delegate { if (Confirm("清除全部光点？")) { app.Pins.Clear(); RefreshPins(); } });
            Click("BtnTogglePins", delegate { app.Pins.Toggle(); });

            // ---- 其它 ----
            Click("BtnExport", delegate
            {
                var dlg = new Microsoft.Win32.SaveFileDialog { FileName = "梦幻多开工具箱设置.txt", Filter = "设置备份 (*.txt)|*.txt" };
                if (dlg.ShowDialog(win) != true) return;
                // Export errors are shown to the user, not rethrown.
                try { app.Settings.Export(dlg.FileName); Say("已导出到 " + dlg.FileName); }
                catch (Exception ex) { Say("导出失败：" + ex.Message); }
            });
            Click("BtnImport", delegate
            {
                var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "设置备份 (*.txt)|*.txt|所有文件|*.*" };
                if (dlg.ShowDialog(win) != true) return;
                string error;
                // The backup is fully read before the question is asked, so an unreadable file
                // never reaches the confirmation or touches the current settings.
                var imported = Settings.ReadBackup(dlg.FileName, out error);
                if (imported == null) { Say(error); return; }
                if (!Confirm("导入会替换现在的全部设置（旧的存为 MhxyToolbox.ini.bak）。继续吗？")) return;
                app.Settings.ReplaceAll(imported);
                // Reload rebuilds timers, pins, badges and hotkeys, then calls Refresh on this
                // window.
                app.Reload();
            });
            ((TextBlock)win.FindName("VersionText")).Text = AppInfo.Name + " 版本 " + AppInfo.Version;
            ((TextBlock)win.FindName("SiteText")).Text = AppInfo.Site;
            // Fills every page once all handlers are attached.
            Refresh();
        }

        public void Show()
        {
            // Settings and windows are read again each time, since the window may have been hidden
            // a long while.
            Refresh();
            win.Show();
            // Show alone does not undo a minimize.
            if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
            win.Activate();
        }

        // 按设置重新填各页
        public void Refresh()
        {
            LayoutMode m;
            // Missing or unknown text falls back to Grid. Setting SelectedIndex below fires
            // ModeBox's SelectionChanged handler, which writes the same mode back.
            if (!Enum.TryParse(app.Settings.Get("LayoutMode", "Grid"), out m)) m = LayoutMode.Grid;
            ((ComboBox)win.FindName("ModeBox")).SelectedIndex = (int)m;
            ((CheckBox)win.FindName("ChkResize")).IsChecked = app.Settings.GetBool("LayoutResize", true);
            // 30 is the same cascade default that Tile uses.
            Box("OffsetBox").Text = app.Settings.GetInt("CascadeOffset", 30).ToString();
            // Relies on hotkeyBoxes having been built from HotkeyDefs.All in the constructor, so
            // the indexes line up.
            for (int i = 0; i < hotkeyBoxes.Count; i++) hotkeyBoxes[i].Text = HotkeyManager.KeyFor(app.Settings, HotkeyDefs.All[i]);
            RefreshWindows();
            RefreshLayouts();
            RefreshPins();
        }

        // 每秒：标出现在的前台窗口
        public void Tick()
        {
            // Skipped while the window is hidden; Show refreshes the rows anyway.
            if (!win.IsVisible) return;
            IntPtr fg = Native.GetForegroundWindow();
            // Only the flag on the existing row objects changes, not the list itself.
            foreach (var row in windows) row.IsActive = row.Handle == fg;
        }

        private void RefreshWindows()
        {
            // Each call builds new row objects, and Tick then works on these new rows.
            windows = MainJobs.Windows(app.Settings);
            winList.ItemsSource = windows;
        }

        private void RefreshLayouts() { memList.ItemsSource = MainJobs.Layouts(app.Mem, app.Settings); }

        // 光点的颜色和画在屏幕上的一样
        public void RefreshPins()
        {
            // The colour index i is the position in Items, the same index Pins.Show uses, so each
            // swatch matches its dot on screen. Number, Where and Coords are fields 1 to 3 of a
            // stored pin entry.
            pinList.ItemsSource = app.Pins.Items().Select((d, i) =>
            {
                var c = Pins.Palette[i % Pins.Palette.Length];
                return new PinVM { Index = i + 1, Number = d[1], Where = d[2], Coords = d[3], Brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(c.R, c.G, c.B)) };
            }).ToList();
        }

        private void ShowTimer(TimerVM row)
        {
            // If the row is null or its timer no longer exists, the edit area keeps its contents.
            var t = row == null ? null : app.Timers.Store.Find(row.Id);
            if (t == null) return;
            ((ComboBox)win.FindName("KindBox")).SelectedIndex = (int)t.Kind;
            Box("TimerNameBox").Text = t.Name;
            // Only countdowns show a duration; for other kinds the box is cleared.
            Box("DurationBox").Text = t.Countdown ? TimerModel.Format(t.DurationMs, false) : "";
            Box("AlarmBox").Text = t.AlarmClock;
            // Day0 to Day6 map to bits 0 to 6 of Days; for example, Days = 5 (binary 101) checks
            // Day0 and Day2.
            for (int i = 0; i < 7; i++) ((CheckBox)win.FindName("Day" + i)).IsChecked = (t.Days & (1 << i)) != 0;
            ((CheckBox)win.FindName("ChkRemind")).IsChecked = t.Remind;
        }

        private bool ReadTimer(out TimerModel spec)
        {
            int days = 0;
            // Reverse of ShowTimer: checking Day1 and Day3 gives days = 2 | 8 = 10.
            for (int i = 0; i < 7; i++) if (((CheckBox)win.FindName("Day" + i)).IsChecked == true) days |= 1 << i;
            // The KindBox index is cast to TimerKind, so the combo's order must match the enum.
            string error = MainJobs.ReadTimer(app.Timers.Store, (TimerKind)((ComboBox)win.FindName("KindBox")).SelectedIndex,
                Box("TimerNameBox").Text, Box("DurationBox").Text, Box("AlarmBox").Text, days, ((CheckBox)win.FindName("ChkRemind")).IsChecked == true, out spec);
            if (error != null) Say(error);
            // On error spec may be only partly filled; callers use it only when this returns true.
            return error == null;
        }

        private TextBox Box(string name) { return (TextBox)win.FindName(name); }

        /// <summary>
        /// Each button must exist in the XAML under this name. The lookup happens once, when the
        /// handler is attached.
        /// </summary>
        private void Click(string name, Action a) { ((Button)win.FindName(name)).Click += delegate { a(); }; }

        /// <summary>
        /// The message box is owned by the main window and titled with the app name.
        /// </summary>
        private void Say(string text) { MessageBox.Show(win, text, AppInfo.Name); }

        private bool Confirm(string text)
        {
            return MessageBox.Show(win, text, AppInfo.Name, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }
    }

    // 主窗口里不含 WPF 的部分：窗口和布局的行、别名、计时编辑区、快捷键的保存。
    internal static class MainJobs
    {
        /// <summary>
        /// Finds the definition by Id and returns the key text configured for it; First throws when
        /// no definition has that Id.
        /// </summary>
        private static string KeyOf(Settings s, string id) { return HotkeyManager.KeyFor(s, HotkeyDefs.All.First(a => a.Id == id)); }

        public static List<WinVM> Windows(Settings s)
        {
            IntPtr fg = Native.GetForegroundWindow();
            // One row per game window found right now, sized and placed by its visible frame.
            return Win.Find().Select(w =>
            {
                Rectangle r = Win.GetVisibleRect(w.Handle);
                // Only windows 1 to 10 show a hotkey, read from definitions win1 to win10; window
                // 3, for example, shows the key set for "win3".
                return new WinVM
                {
                    Handle = w.Handle, Title = w.Title, Number = w.Number.ToString(), Name = w.Title,
                    Alias = s.Get("Alias." + Settings.SafeKey(w.Title), ""),
                    Detail = r.Width + "×" + r.Height + "，位置 " + r.X + "," + r.Y,
                    Key = w.Number <= 10 ? KeyOf(s, "win" + w.Number) : "",
                    IsActive = w.Handle == fg,
                };
            }).ToList();
        }

        // 别名按窗口标题记；空的就清掉
        public static void SetAlias(Settings s, string title, string alias)
        {
            // SafeKey turns the title into a settings key, so the same title keeps its alias
            // across restarts.
            string key = "Alias." + Settings.SafeKey(title);
            // A whitespace-only alias removes the key instead of storing blanks.
            if (string.IsNullOrWhiteSpace(alias)) s.Remove(key); else s.Set(key, alias.Trim());
        }

        public static List<MemVM> Layouts(LayoutMemory mem, Settings s)
        {
            // Index is the 1-based position. Only the first four profiles show a hotkey (mem1 to
            // mem4). The " · time" part of Info is left out when Time is empty.
            return mem.Profiles().Select((p, i) => new MemVM
            {
                Id = p.Id, Index = (i + 1).ToString(), Name = p.Name,
                Info = p.Entries.Count + " 个窗口" + (p.Time.Length > 0 ? " · " + p.Time + " 保存" : ""),
                Key = i < 4 ? KeyOf(s, "mem" + (i + 1)) : "",
            }).ToList();
        }

        // 编辑区填的内容变成一个计时的设置；填得不对就返回要告诉用户的话
        public static string ReadTimer(TimerStore store, TimerKind kind, string name, string duration, string alarm, int days, bool remind, out TimerModel spec)
        {
            // A blank name takes the store's next default name for this kind; Days and Remind are
            // copied for every kind.
            spec = new TimerModel { Kind = kind, Name = string.IsNullOrWhiteSpace(name) ? store.NextDefaultName(kind) : name.Trim(), Days = days, Remind = remind };
            if (kind == TimerKind.Down)
            {
                // A countdown needs 0 < ms <= MaxDurationMs; for example, "1:30" gives 90000.
                long ms = ParseDuration(duration);
                if (ms <= 0 || ms > TimerStore.MaxDurationMs) return "时长请写成 h:mm:ss 或 mm:ss，要大于 0，最多 99:59:59。";
                spec.DurationMs = ms;
            }
            if (kind == TimerKind.Alarm)
            {
                DateTime t;
                // The H:mm format accepts one- or two-digit hours, so "8:05" and "20:30" both
                // parse. The time is stored as minutes since midnight, e.g. 20:30 gives 1230.
                if (!DateTime.TryParseExact((alarm ?? "").Trim(), "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
                    return "闹钟时间请写成 HH:mm，比如 20:30。";
                spec.AlarmMinute = t.Hour * 60 + t.Minute;
            }
            // Other kinds need no extra field.
            return null;
        }

        // h:mm:ss 或 mm:ss 变成毫秒；认不出来返回 -1
        private static long ParseDuration(string text)
        {
            // Example: "1:02:03" splits into three parts, giving 3723 seconds.
            string[] p = (text ?? "").Trim().Split(':');
            // A single part (plain seconds) or four parts are rejected.
            if (p.Length < 2 || p.Length > 3) return -1;
            long total = 0;
            for (int i = 0; i < p.Length; i++)
            {
                int v;
                // NumberStyles.None rejects signs, spaces and empty parts. The first part has no
                // upper limit but later parts must be below 60, so "90:00" means 90 minutes while
                // "1:60" fails.
                if (!int.TryParse(p[i], NumberStyles.None, CultureInfo.InvariantCulture, out v) || (i > 0 && v >= 60)) return -1;
                // Each new part shifts the running total up by a factor of 60.
                total = total * 60 + v;
            }
            return total * 1000;
        }

        // 快捷键页的「保存」：先全部检查，有认不出来的就一个都不存；空的表示不用这个快捷键
        public static string SaveHotkeys(Settings s, IList<string> texts)
        {
            // The first pass only validates. texts must have at least as many entries as
            // HotkeyDefs.All.
            for (int i = 0; i < HotkeyDefs.All.Length; i++)
                if (texts[i].Trim().Length > 0 && Hotkey.Parse(texts[i]).IsEmpty)
                    return "「" + HotkeyDefs.All[i].Name + "」的按键「" + texts[i].Trim() + "」认不出来。";
            // The second pass writes every definition in Hotkey.ToString's normalized form, blank
            // ones included.
            for (int i = 0; i < HotkeyDefs.All.Length; i++) s.Set("Hotkey." + HotkeyDefs.All[i].Id, Hotkey.Parse(texts[i]).ToString());
            return null;
        }
    }
}
