/*
 * Shows small always-on-top images that let clicks pass through, stay out of the taskbar and never
 * take focus, and uses them for two kinds of marker. Overlay draws a caller-built 32-bit ARGB
 * bitmap through UpdateLayeredWindow, which keeps each pixel's alpha. Pins stores reference points
 * in Settings as Pin.Count plus tab-separated Pin.N entries, and rebuilds one dot overlay per
 * entry on every change. Badges keeps one overlay per game window handle. It redraws a badge when
 * the window's number or position changes, and disposes it when the window is gone or badges are
 * turned off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace MhxyToolbox
{
    // 覆盖层小窗口：分层、鼠标穿透、置顶、不进任务栏也不抢焦点，显示一张带透明度的 32 位图。
    internal class Overlay : Form
    {
        /// <summary>
        /// Set by ShowBitmap; Badges compares it to decide whether a redraw is needed.
        /// </summary>
        public Rectangle Place { get; private set; }   // 现在显示在屏幕上的位置

        public Overlay()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            // Manual, so WinForms does not pick a position; UpdateLayeredWindow supplies it.
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // Layered for per-pixel alpha, transparent and no-activate so the game keeps input
                // and focus, and a tool window so it stays out of the taskbar.
                cp.ExStyle |= Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOPMOST;
                return cp;
            }
        }

        /// <summary>
        /// Showing the overlay never activates it.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override void WndProc(ref Message m)
        {
            // 点击穿过去，落到下面的游戏窗口上
            if (m.Msg == Native.WM_NCHITTEST) { m.Result = (IntPtr)Native.HTTRANSPARENT; return; }
            base.WndProc(ref m);
        }

        // 把 bmp（32 位，逐像素透明度）显示在屏幕 at 处；用完就把 bmp 释放掉
        public void ShowBitmap(Bitmap bmp, Point at)
        {
            // Shown first so the window exists and is visible before its content is set.
            if (!Visible) Show();
            IntPtr screen = Native.GetDC(IntPtr.Zero), mem = Native.CreateCompatibleDC(screen);
            // The fully transparent background colour keeps the bitmap's alpha. The resulting
            // HBITMAP is a separate GDI object, freed below.
            IntPtr hbmp = bmp.GetHbitmap(Color.FromArgb(0)), old = Native.SelectObject(mem, hbmp);
            var dst = new POINT(at.X, at.Y);
            var size = new SIZE(bmp.Width, bmp.Height);
            var src = new POINT(0, 0);
            // A constant alpha of 255 leaves opacity entirely to each pixel's own alpha.
            var blend = new BLENDFUNCTION { BlendOp = Native.AC_SRC_OVER, SourceConstantAlpha = 255, AlphaFormat = Native.AC_SRC_ALPHA };
            Native.UpdateLayeredWindow(Handle, screen, ref dst, ref size, mem, ref src, 0, ref blend, Native.ULW_ALPHA);
            // The old bitmap is selected back before hbmp is deleted, and both DCs are released,
            // so each call frees the GDI objects it created.
            Native.SelectObject(mem, old);
            Native.DeleteObject(hbmp);
            Native.DeleteDC(mem);
            Native.ReleaseDC(IntPtr.Zero, screen);
            // Place records the on-screen rectangle. Then bmp is disposed, so callers must not use
            // it afterwards.
            Place = new Rectangle(at, bmp.Size);
            bmp.Dispose();
        }

        /// <summary>
        /// Creates a transparent w×h 32-bit bitmap, lets draw paint on it with anti-aliasing, and
        /// hands it back for ShowBitmap to take over.
        /// </summary>
        public static Bitmap NewBitmap(int w, int h, Action<Graphics> draw)
        {
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                draw(g);
            }
            return bmp;
        }
    }

    // ---------------- 参考光点 ----------------
    // 设置里 Pin.Count 个光点，Pin.N 存放下时记下的一项（见 Items），PinsVisible 存显示还是隐藏；每个光点是一个以该点为圆心的小圆。
    internal class Pins
    {
        /// <summary>
        /// The pin at index i gets Palette[i % 8], so the ninth pin repeats red.
        /// </summary>
        public static readonly Color[] Palette = { Color.Red, Color.Lime, Color.DeepSkyBlue, Color.Gold, Color.Magenta, Color.Orange, Color.White, Color.Cyan };
        /// <summary>
        /// Dot diameter in pixels, and also the bitmap's width and height.
        /// </summary>
        private const int Dot = 12;
        private readonly Settings settings;
        /// <summary>
        /// Overlays currently on screen; Show rebuilds this list from scratch.
        /// </summary>
        public readonly List<Overlay> Dots = new List<Overlay>();

        public Pins(Settings settings) { this.settings = settings; }

        /// <summary>
        /// Visible by default when the setting is missing.
        /// </summary>
        public bool Visible { get { return settings.GetBool("PinsVisible", true); } }

        // 每个光点一项：{ 屏幕坐标 x,y, 下面的游戏窗口编号, 它的标题, 点在它可见边框里的坐标 }，不在游戏窗口上就是 - 和 桌面
        public List<string[]> Items()
        {
            var list = new List<string[]>();
            // Entries past Pin.Count are ignored, and entries without exactly four tab-separated
            // fields are skipped, so the list can be shorter than the count.
            int count = settings.GetInt("Pin.Count", 0);
            for (int i = 0; i < count; i++)
            {
                string[] p = settings.Get("Pin." + i, "").Split('\t');
                if (p.Length == 4) list.Add(p);
            }
            return list;
        }

        // 在鼠标位置放一个，记下它下面的游戏窗口（WindowFromPoint 再取顶层窗口）
        public void Add()
        {
            POINT c;
            Native.GetCursorPos(out c);
            // WindowFromPoint can return a child control; GA_ROOT climbs to the top-level window
            // so it can match Find's handles.
            IntPtr root = Native.GetAncestor(Native.WindowFromPoint(c), Native.GA_ROOT);
            var w = Win.Find().FirstOrDefault(x => x.Handle == root);
            // Off any game window, f is empty, so the relative coordinates equal the screen
            // coordinates.
            Rectangle f = w == null ? Rectangle.Empty : Win.GetVisibleRect(w.Handle);
            int n = settings.GetInt("Pin.Count", 0);
            // Example: cursor at 500,300 over window 2, whose visible frame starts at 100,50,
            // gives "500,300\t2\t<title>\t400,250". Tabs in the title become spaces so the
            // four-field split still works.
            settings.Set("Pin." + n, c.X + "," + c.Y + "\t" + (w == null ? "-\t桌面" : w.Number + "\t" + w.Title.Replace("\t", " ")) + "\t" + (c.X - f.X) + "," + (c.Y - f.Y));
            // The count is raised after the entry is written, which keeps the indexes dense from 0
            // to Count-1.
            settings.Set("Pin.Count", n + 1);
            Show();
        }

        public void Clear()
        {
            int count = settings.GetInt("Pin.Count", 0);
            // Every indexed entry and the count are removed; Show then takes the dots off the
            // screen.
            for (int i = 0; i < count; i++) settings.Remove("Pin." + i);
            settings.Remove("Pin.Count");
            Show();
        }

        public bool Toggle()
        {
            // Show draws or removes the dots to match the new state, which is then returned.
            settings.Set("PinsVisible", !Visible);
            Show();
            return Visible;
        }

        // 按设置重画全部光点
        public void Show()
        {
            // Every overlay is disposed and recreated on each call, even for unchanged pins.
            foreach (var d in Dots) d.Dispose();
            Dots.Clear();
            if (!Visible) return;
            var items = Items();
            for (int i = 0; i < items.Count; i++)
            {
                string[] xy = items[i][0].Split(',');
                int x, y;
                // Entries whose first field is not an "x,y" integer pair are skipped but still use
                // up their index i, so colours stay in step with Items.
                if (xy.Length != 2 || !int.TryParse(xy[0], out x) || !int.TryParse(xy[1], out y)) continue;
                var color = Palette[i % Palette.Length];
                var o = new Overlay();
                // The fill is inset by one pixel and the dark outline drawn one pixel smaller,
                // keeping the circle inside the 12×12 bitmap. The bitmap is offset by Dot/2, so
                // its centre lands on the stored point.
                o.ShowBitmap(Overlay.NewBitmap(Dot, Dot, delegate(Graphics g)
                {
                    using (var b = new SolidBrush(color)) g.FillEllipse(b, 1, 1, Dot - 2, Dot - 2);
                    using (var pen = new Pen(Color.FromArgb(200, Color.Black))) g.DrawEllipse(pen, 1, 1, Dot - 3, Dot - 3);
                }), new Point(x - Dot / 2, y - Dot / 2));
                Dots.Add(o);
            }
        }
    }

    // ---------------- 窗口编号 ----------------
    // 打开时（设置 BadgesVisible）每个游戏窗口可见边框的左上角显示它的编号；tick 让它跟着窗口走，窗口没了就撤掉。
    internal class Badges
    {
        private readonly Settings settings;
        /// <summary>
        /// One overlay per game window handle; an entry is removed once Find no longer returns its
        /// handle.
        /// </summary>
        public readonly Dictionary<IntPtr, Overlay> Shown = new Dictionary<IntPtr, Overlay>();

        public Badges(Settings settings) { this.settings = settings; }

        /// <summary>
        /// Off by default.
        /// </summary>
        public bool On { get { return settings.GetBool("BadgesVisible", false); } }

        public bool Toggle()
        {
            settings.Set("BadgesVisible", !On);
            Update();
            return On;
        }

        public void Update()
        {
            // When badges are off, the empty list makes the loop below dispose every shown badge.
            var ws = On ? Win.Find() : new List<GameWindow>();
            // Stale keys are copied with ToList first, so Shown can be changed inside the loop.
            foreach (var h in Shown.Keys.Where(h => !ws.Any(w => w.Handle == h)).ToList())
            {
                Shown[h].Dispose();
                Shown.Remove(h);
            }
            foreach (var w in ws)
            {
                Overlay o;
                // A new overlay starts with an empty Place and Visible false, so the check below
                // always draws it once.
                if (!Shown.TryGetValue(w.Handle, out o)) Shown[w.Handle] = o = new Overlay();
                Point at = Win.GetVisibleRect(w.Handle).Location;
                // 位置或编号变了才重画
                if (o.Place.Location == at && Equals(o.Tag, w.Number) && o.Visible) continue;
                o.Tag = w.Number;
                string text = w.Number.ToString();
                // A 30×24 semi-opaque red box with the number centred in bold white 12-pixel text,
                // placed at the top-left of the visible frame.
                o.ShowBitmap(Overlay.NewBitmap(30, 24, delegate(Graphics g)
                {
                    using (var b = new SolidBrush(Color.FromArgb(220, 200, 30, 30))) g.FillRectangle(b, 0, 0, 30, 24);
                    using (var f = new Font(FontFamily.GenericSansSerif, 12, FontStyle.Bold, GraphicsUnit.Pixel))
                        g.DrawString(text, f, Brushes.White, new RectangleF(0, 0, 30, 24), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                }), at);
            }
        }
    }
}
