/*
 * Defines the global hotkey actions and their default key strings, parses and prints strings such
 * as "Ctrl+Alt+T", and registers them system-wide. HotkeyManager owns a hidden window. RegisterAll
 * reads each action's stored string (or its default), parses it, registers it under a running
 * integer id and records which action that id belongs to. When WM_HOTKEY arrives, WndProc looks up
 * that integer and raises Pressed with the action's Id. RegisterAll drops earlier registrations
 * first, so it can be called again after the settings change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace MhxyToolbox
{
    // 一条快捷键是干什么的：id 是注册时用的标记，name 显示在设置界面里，def 是默认按键。
    internal class HotkeyAction
    {
        /// <summary>
        /// Also forms the settings key "Hotkey." + Id and is the string passed to Pressed.
        /// </summary>
        public string Id;
        public string Name;
        public string Default;   // "" = 默认不设
        public HotkeyAction(string id, string name, string def) { Id = id; Name = name; Default = def; }
    }

    internal static class HotkeyDefs
    {
        // 默认键位：编号窗口切换用 Ctrl+Alt+数字；铺开用 Ctrl+Alt+Q；复原布局用 Ctrl+Shift+1~4。
        public static readonly HotkeyAction[] All = new HotkeyAction[]
        {
            new HotkeyAction("tile",      "一键铺开窗口",          "Ctrl+Alt+Q"),
            new HotkeyAction("mem1",      "复原第 1 套布局",       "Ctrl+Shift+1"),
            new HotkeyAction("mem2",      "复原第 2 套布局",       "Ctrl+Shift+2"),
            new HotkeyAction("mem3",      "复原第 3 套布局",       "Ctrl+Shift+3"),
            new HotkeyAction("mem4",      "复原第 4 套布局",       "Ctrl+Shift+4"),
            new HotkeyAction("savemem",   "把当前位置存成新布局",   ""),
            new HotkeyAction("float",     "显示/隐藏计时悬浮条",   "Ctrl+Alt+J"),
            new HotkeyAction("pin",       "在鼠标位置放参考光点",   "Ctrl+Alt+D"),
            new HotkeyAction("clearpins", "清除全部光点",          "Ctrl+Alt+G"),
            new HotkeyAction("togglepins","显示/隐藏光点",         "Ctrl+Alt+H"),
            new HotkeyAction("next",      "切换到下一个窗口",       "Ctrl+Alt+E"),
            new HotkeyAction("prev",      "切换到上一个窗口",       "Ctrl+Alt+W"),
            new HotkeyAction("win1",      "切换到 1 号窗口",        "Ctrl+Alt+1"),
            new HotkeyAction("win2",      "切换到 2 号窗口",        "Ctrl+Alt+2"),
            new HotkeyAction("win3",      "切换到 3 号窗口",        "Ctrl+Alt+3"),
            new HotkeyAction("win4",      "切换到 4 号窗口",        "Ctrl+Alt+4"),
            new HotkeyAction("win5",      "切换到 5 号窗口",        "Ctrl+Alt+5"),
            new HotkeyAction("win6",      "切换到 6 号窗口",        "Ctrl+Alt+6"),
            new HotkeyAction("win7",      "切换到 7 号窗口",        "Ctrl+Alt+7"),
            new HotkeyAction("win8",      "切换到 8 号窗口",        "Ctrl+Alt+8"),
            new HotkeyAction("win9",      "切换到 9 号窗口",        "Ctrl+Alt+9"),
            new HotkeyAction("win10",     "切换到 10 号窗口",        "Ctrl+Alt+0"),
            new HotkeyAction("topmost",   "当前窗口置顶/取消置顶",  "Ctrl+Alt+T"),
            new HotkeyAction("minall",    "最小化全部游戏窗口",     "Ctrl+Alt+M"),
            new HotkeyAction("restoreall","还原全部游戏窗口",       "Ctrl+Alt+R"),
            new HotkeyAction("badges",    "显示/隐藏窗口编号",      "Ctrl+Alt+B"),
        };
    }

    // 一组快捷键
    internal struct Hotkey
    {
        public Keys Modifiers;     // 只许 Ctrl、Alt、Shift 三种
        public bool Win;           // Windows 键也算一个修饰键，单独记
        public Keys Key;           // 主键；为空表示没设

        /// <summary>
        /// Modifiers without a main key still count as empty and are not registered.
        /// </summary>
        public bool IsEmpty { get { return Key == Keys.None; } }

        // RegisterHotKey 用的修饰键位图
        public uint NativeMods
        {
            get
            {
                // Example: Ctrl+Alt+T gives MOD_CONTROL | MOD_ALT. MOD_NOREPEAT is added by the
                // caller.
                uint n = 0;
                if ((Modifiers & Keys.Control) != 0) n |= Native.MOD_CONTROL;
                if ((Modifiers & Keys.Alt) != 0) n |= Native.MOD_ALT;
                if ((Modifiers & Keys.Shift) != 0) n |= Native.MOD_SHIFT;
                if (Win) n |= Native.MOD_WIN;
                return n;
            }
        }

        public static bool IsModifierKey(Keys k)
        {
            // Covers both the generic and the left/right virtual key codes. Keys.Menu is the Alt
            // key.
            return k == Keys.ControlKey || k == Keys.ShiftKey || k == Keys.Menu
                || k == Keys.LWin || k == Keys.RWin
                || k == Keys.LControlKey || k == Keys.RControlKey
                || k == Keys.LShiftKey || k == Keys.RShiftKey
                || k == Keys.LMenu || k == Keys.RMenu;
        }

        // 把「Ctrl+Alt+T」「ctrl+shift+3」「win+q」之类的写法解析出来（大小写、空格都不计较）
        public static Hotkey Parse(string s)
        {
            var h = new Hotkey();
            if (string.IsNullOrWhiteSpace(s)) return h;
            // Empty tokens, as in "Ctrl++T" or a trailing '+', are skipped. If several
            // non-modifier tokens appear, the last one wins.
            foreach (string part in s.Split('+'))
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                switch (p.ToLowerInvariant())
                {
                    case "ctrl": case "control": h.Modifiers |= Keys.Control; continue;
                    case "alt": h.Modifiers |= Keys.Alt; continue;
                    case "shift": h.Modifiers |= Keys.Shift; continue;
                    case "win": h.Win = true; continue;
                }
                Keys k;
                // A single digit is cast from its character code, which equals Keys.D0–D9. So "3"
                // becomes Keys.D3, rather than the numeric enum value 3 that Enum.TryParse would
                // return.
                if (p.Length == 1 && p[0] >= '0' && p[0] <= '9') k = (Keys)p[0];
                else if (p == "`" || p == "~") k = Keys.Oemtilde;
                else if (!Enum.TryParse(p, true, out k)) return new Hotkey(); // 识别不出就当没设，免得注册一个怪键
                h.Key = k;
            }
            return h;
        }

        public override string ToString()
        {
            if (IsEmpty) return "";
            var ps = new List<string>();
            if ((Modifiers & Keys.Control) != 0) ps.Add("Ctrl");
            if ((Modifiers & Keys.Alt) != 0) ps.Add("Alt");
            if ((Modifiers & Keys.Shift) != 0) ps.Add("Shift");
            if (Win) ps.Add("Win");
            // Digits and the tilde key are written in the same short form Parse accepts, so the
            // output parses back to the same key. Control|Alt with D0 prints "Ctrl+Alt+0".
            if (Key >= Keys.D0 && Key <= Keys.D9) ps.Add((Key - Keys.D0).ToString());
            else if (Key == Keys.Oemtilde) ps.Add("`");
            else ps.Add(Key.ToString());
            return string.Join("+", ps);
        }
    }

    // 全局快捷键的管理。
    // 全局快捷键要先 RegisterHotKey 才收得到；同一个键被别的程序占着的话注册会失败，会记下来提示给你。
    internal class HotkeyManager : NativeWindow, IDisposable
    {
        private readonly Settings settings;
        public event Action<string> Pressed;   // 参数是 HotkeyAction.Id

        // 注册时 id(int) → 动作 id
        private readonly Dictionary<int, string> ids = new Dictionary<int, string>();

        public HotkeyManager(Settings settings)
        {
            this.settings = settings;
            // Default CreateParams gives an invisible, parentless window. WM_HOTKEY messages for
            // registrations made on Handle arrive here.
            CreateHandle(new CreateParams()); // 消息窗口，接收热键消息
        }

        // 给出某个动作现在用的键位（没存过就是默认值）
        public static string KeyFor(Settings s, HotkeyAction a)
        {
            return s.Get("Hotkey." + a.Id, a.Default);
        }

        // 按当前保存的键位重新注册一遍。返回注册失败的那些（提示用户）。
        public List<string> RegisterAll()
        {
            UnregisterAll();
            var failed = new List<string>();
            // Ids start at 1 and advance for every non-empty hotkey, failed ones included. So ids
            // holds only successful registrations, and each id is unique within one pass.
            int next = 1;
            foreach (var a in HotkeyDefs.All)
            {
                var hk = Hotkey.Parse(KeyFor(settings, a));
                if (hk.IsEmpty) continue;
                // MOD_NOREPEAT: holding the keys down fires only once.
                if (Native.RegisterHotKey(Handle, next, hk.NativeMods | Native.MOD_NOREPEAT, (uint)hk.Key))
                    ids[next] = a.Id;
                else
                    failed.Add(a.Name + "（" + hk + "）");
                next++;
            }
            return failed;
        }

        public void UnregisterAll()
        {
            // Only registered ids are released, and the map is then emptied, so calling this twice
            // does nothing extra.
            foreach (int id in ids.Keys) Native.UnregisterHotKey(Handle, id);
            ids.Clear();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_HOTKEY)
            {
                string act;
                // WParam carries the id given to RegisterHotKey. Unknown ids, or a missing
                // subscriber, are ignored, but the message is still consumed instead of reaching
                // base.WndProc.
                if (ids.TryGetValue(m.WParam.ToInt32(), out act) && Pressed != null) Pressed(act);
                return;
            }
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            // Hotkeys are released while the window that owns them still exists.
            UnregisterAll();
            DestroyHandle();
        }
    }
}
