/*
 * Arranges window sizes inside a work area, and saves, reloads and reapplies named window layouts.
 * Layout.Compute takes window sizes in order and returns one rectangle per window in the same
 * order, using a grid, a main-plus-side split or a diagonal cascade. LayoutMemory keeps each
 * layout as string keys in the shared Settings object. A comma-separated id list under "Layouts"
 * decides which profiles exist and in what order. Restoring loads a profile, pairs current windows
 * with saved rectangles by title through Match, then moves each window through Win helpers and
 * counts the outcomes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MhxyToolbox
{
    // ---------------- 布局算法 ----------------
    internal enum LayoutMode { Grid, MainSide, Cascade }

    // 行列阵：按格子排布，缩放模式下只缩小不放大。 主侧阵：主窗口放左侧剩余区域，其余窗口等比缩放平铺右侧。 层叠：原比例阶梯位移共用一个缩放比例。
    internal static class Layout
    {
        // mode：MainSide=主侧阵，Cascade=层叠，其余一律行列阵；sizes 为各窗口依次尺寸；resize=缩放 or 原比例；cascadeOffset=层叠间距。
        public static List<Rectangle> Compute(LayoutMode mode, Rectangle area, IList<Size> sizes, bool resize, int cascadeOffset)
        {
            // An empty list returns here before any Max call, which would throw on an empty
            // sequence; every other path returns exactly one rectangle per size, in input order.
            if (sizes.Count == 0) return new List<Rectangle>();
            switch (mode)
            {
                case LayoutMode.MainSide: return MainSide(area, sizes, resize);
                case LayoutMode.Cascade: return Cascade(area, sizes, resize, cascadeOffset);
                default: return Grid(area, sizes, resize);
            }
        }

        // 范围压缩。
        private static int Clamp(int v, int min, int max) { return v < min ? min : (v > max ? max : v); }
        // 按比例缩（钳到至少 1px）。
        private static Size Scale(Size s, double k) { return new Size(Math.Max(1, (int)(s.Width * k)), Math.Max(1, (int)(s.Height * k))); }

        // 行列阵：枚举「每行容量」k 求整体缩放 min(area/(k格宽), area/(行数格高)) 最大者，然后居中排布。
        private static List<Rectangle> Grid(Rectangle area, IList<Size> sizes, bool resize)
        {
            int n = sizes.Count;
            // Every cell is sized by the largest width and the largest height, so mixed sizes
            // share one cell size and each window sits at its cell's top-left with its own size.
            int maxW = sizes.Max(s => s.Width), maxH = sizes.Max(s => s.Height);

            // Ties keep the smaller per-row count because a new k must beat best by more than
            // 1e-9. Example: four 800x600 windows in 1600x900 give scales 0.375, 0.75, 0.667 and
            // 0.5 for k=1..4, so perRow=2 and best=0.75.
            int perRow = 1; double best = -1;
            for (int k = 1; k <= n; k++)
            {
                int rows = (n + k - 1) / k;
                double scale = Math.Min((double)area.Width / (k * maxW), (double)area.Height / (rows * maxH));
                if (scale > best + 1e-9) { best = scale; perRow = k; }
            }
            int rowCount = (n + perRow - 1) / perRow;

            List<Size> shown = sizes.ToList();
            // Scaling only shrinks: with resize off, or when best is at least 1, sizes stay
            // original. In the example above the windows become 600x450 and so does the cell.
            if (resize && best < 1.0)
            {
                shown = sizes.Select(s => Scale(s, best)).ToList();
                var b = Scale(new Size(maxW, maxH), best);
                maxW = b.Width; maxH = b.Height;
            }
            // 列距/行距钳到 [0, 格宽/格高]，空间不足时格子互相重叠。
            int co = perRow > 1 ? Clamp((area.Width - maxW) / (perRow - 1), 0, maxW) : 0;
            // Continuing the example: co = (1600-600)/1 = 1000, clamped to 600, and ro =
            // (900-450)/1 = 450; with resize off, ro = (900-600)/1 = 300 < 600, so the two rows
            // overlap by 300px.
            int ro = rowCount > 1 ? Clamp((area.Height - maxH) / (rowCount - 1), 0, maxH) : 0;

            // The grid block is centered; when it is wider or taller than the area, Max(0, ...)
            // pins it to the area's top-left instead of shifting it left or up. Example: gridW =
            // 600 + 600 = 1200, so left = area.X + 200.
            int gridW = maxW + co * (perRow - 1), gridH = maxH + ro * (rowCount - 1);
            int left = area.X + Math.Max(0, (area.Width - gridW) / 2);
            int top = area.Y + Math.Max(0, (area.Height - gridH) / 2);

            List<Rectangle> result = new List<Rectangle>();
            for (int i = 0; i < n; i++)
            {
                int row = i / perRow, col = i % perRow;
                // A short last row is centered under the full rows: with perRow=3 and 2 windows
                // left, rowShift = co/2.
                int inRow = Math.Min(perRow, n - row * perRow), rowShift = (perRow - inRow) * co / 2;
                result.Add(new Rectangle(new Point(left + rowShift + col * co, top + row * ro), shown[i]));
            }
            return result;
        }

        // 主侧阵：主窗口居中放在左侧剩余区域，其余窗口等比缩放后按列平铺在右侧。
        // 缩放模式下枚举列数取缩放比最大者（侧区宽度不超过 45%）；否则在主窗口放得下的前提下尽量增加列数。
        private static List<Rectangle> MainSide(Rectangle area, IList<Size> sizes, bool resize)
        {
            int n = sizes.Count;
            List<Rectangle> result = new List<Rectangle>();
            // sizes[0] is always the main window; the rest go to the side grid in order.
            Size main = sizes[0];

            // A lone window is only scaled down to fit, then centered, with no side area.
            if (n == 1)
            {
                double ks = resize ? Math.Min(1.0, Math.Min((double)area.Width / main.Width, (double)area.Height / main.Height)) : 1.0;
                Size s = Scale(main, ks);
                result.Add(new Rectangle(area.X + Math.Max(0, (area.Width - s.Width) / 2), area.Y + Math.Max(0, (area.Height - s.Height) / 2), s.Width, s.Height));
                return result;
            }

            int side = n - 1;
            int sideW = Enumerable.Max(sizes.Skip(1), s => s.Width);  // 侧窗最大宽度。
            int sideH = Enumerable.Max(sizes.Skip(1), s => s.Height); // 侧窗最大高度。

            // Without resize, sideScale stays 1 and columns are added one at a time while one more
            // column of sideW plus the main window's width still fits the area width.
            int k = 1; double sideScale = 1.0;
            if (resize)
            {
                double best = -1;
                // Example: three 800x600 side windows in 1920x1080 give 0.6, 0.54 and 0.36 for
                // j=1..3, so k=1 at 0.6 and the side cells become 480x360.
                for (int j = 1; j <= side; j++)
                {
                    int rows = (side + j - 1) / j;
                    // 侧区宽度上限为工作区宽度的 45%，缩放比不超过 100%。
                    double scale = Math.Min(1.0, Math.Min((double)area.Height / (rows * sideH), (double)area.Width * 0.45 / (j * sideW)));
                    if (scale > best + 1e-9) { best = scale; k = j; }
                }
                sideScale = best;
            }
            else
            {
                while (k < side && (k + 1) * sideW + main.Width <= area.Width) k++;
            }

            int sideRows = (side + k - 1) / k;
            int scaledSideW = (int)(sideW * sideScale), scaledSideH = (int)(sideH * sideScale);
            // 侧区宽度，不超过工作区宽度。
            int avail = Math.Min(area.Width, k * scaledSideW);

            // 缩放模式下主窗口在剩余宽度内等比缩小（不放大）。
            double mainScale = resize ? Math.Min(1.0, Math.Min((double)(area.Width - avail) / main.Width, (double)area.Height / main.Height)) : 1.0;
            // The main window gets the width left of the side grid; if that is zero or negative,
            // Scale still yields at least 1px. In the example avail=480, leaving 1440px for the
            // main window.
            Size r = Scale(main, mainScale);
            int mainLeft = area.Width - avail;
            result.Add(new Rectangle(new Point(area.X + Math.Max(0, (mainLeft - r.Width) / 2), area.Y + Math.Max(0, (area.Height - r.Height) / 2)), r));

            // Side rows spread down the full height, but the step is clamped to the cell height,
            // so rows overlap when space runs out. Columns are packed edge to edge with no gap,
            // starting avail pixels from the right edge.
            int rowStep = sideRows > 1 ? Clamp((area.Height - scaledSideH) / (sideRows - 1), 0, scaledSideH) : 0;
            int gridH = scaledSideH + rowStep * (sideRows - 1), gridTop = area.Y + Math.Max(0, (area.Height - gridH) / 2);
            int rightStart = area.Right - avail;
            for (int i = 1; i < n; i++)
            {
                int idx = i - 1, row = idx / k, col = idx % k;
                result.Add(new Rectangle(new Point(rightStart + col * scaledSideW, gridTop + row * rowStep), Scale(sizes[i], sideScale)));
            }
            return result;
        }

        // 层叠阵：每个窗口在原比例缩放后沿对角线偏移，共用一个整体比例保证全部可见。
        private static List<Rectangle> Cascade(Rectangle area, IList<Size> sizes, bool resize, int offset)
        {
            int n = sizes.Count;
            int maxW = sizes.Max(s => s.Width), maxH = sizes.Max(s => s.Height);

            double scale = 1.0;
            if (resize)
            {
                // The scale leaves room for the total diagonal shift of offset*(n-1). Example:
                // three 800x600 windows, offset 30, 1600x900 area: min(1, 1540/800, 840/600) = 1.
                scale = Math.Min(1.0, Math.Min((double)(area.Width - offset * (n - 1)) / maxW, (double)(area.Height - offset * (n - 1)) / maxH));
                if (scale < 0.2) scale = 0.2; // 窗口过多导致层叠过小时设一个最小可用比例，可能仍有溢出（极端情况）。
            }
            int dw = (int)(maxW * scale), dh = (int)(maxH * scale);
            // The per-window shift is the spare space split over n-1 steps, clamped to [0,
            // offset]; in the example (1600-800)/2 = 400 becomes 30. If the scaled window is
            // larger than the area, the step is 0 and every window stacks at the area's top-left.
            int step = n > 1 ? Clamp((area.Width - dw) / (n - 1), 0, offset) : 0;
            int stepY = n > 1 ? Clamp((area.Height - dh) / (n - 1), 0, offset) : 0;

            List<Rectangle> result = new List<Rectangle>();
            for (int i = 0; i < n; i++)
                result.Add(new Rectangle(new Point(area.X + i * step, area.Y + i * stepY), Scale(sizes[i], scale)));
            return result;
        }
    }

    // ---------------- 布局记忆 ----------------
    // settings 里每个 Layout.<id>.N 存窗口标题+矩形，Layout.<id>.Count/Name/Time 存数量、布局名与保存时间，Layouts 存 id 列表。
    internal class LayoutMemory
    {
        /// <summary>
        /// A saved window: its title with tabs replaced by spaces, plus its rectangle.
        /// </summary>
        public class Entry { public string Title; public Rectangle Rect; }
        public class Profile { public int Id; public string Name; public string Time; public List<Entry> Entries = new List<Entry>(); }

        /// <summary>
        /// All reads and writes go straight to this shared Settings object; nothing is cached here.
        /// </summary>
        private readonly Settings settings;
        public LayoutMemory(Settings settings) { this.settings = settings; }

        // 兼容旧版单布局存档（Mem.Count/Mem.N/Mem.Time）：首次启动时把它迁成「布局 1」。
        public void MigrateLegacy()
        {
            int legacyCount = settings.GetInt("Mem.Count", 0);
            // Returns at once when no legacy data exists; a migration removes the Mem.* keys, so a
            // second call does nothing.
            if (legacyCount <= 0) return;
            var ids = Ids();
            // A new id is always one above the current maximum, so an existing profile is never
            // overwritten.
            int id = ids.Count == 0 ? 1 : (ids.Max() + 1);
            string prefix = "Layout." + id + ".";
            for (int i = 0; i < legacyCount; i++)
            {
                settings.Set(prefix + i, settings.Get("Mem." + i, ""));
                settings.Remove("Mem." + i);
            }
            settings.Set(prefix + "Count", legacyCount);
            settings.Set(prefix + "Name", "布局 1");
            settings.Set(prefix + "Time", settings.Get("Mem.Time", ""));
            // The migrated profile goes first in the id list.
            ids.Insert(0, id); SaveIds(ids);
            settings.Remove("Mem.Count"); settings.Remove("Mem.Time");
        }

        private List<int> Ids()
        {
            var list = new List<int>();
            // Skips entries that are not integers and keeps only the first of any duplicate ids,
            // preserving stored order; an empty setting yields an empty list.
            foreach (string s in settings.Get("Layouts", "").Split(','))
                if (int.TryParse(s, out int id) && !list.Contains(id)) list.Add(id);
            return list;
        }
        private void SaveIds(List<int> ids) { settings.Set("Layouts", string.Join(",", ids)); }

        public List<Profile> Profiles() { return Ids().Select(Load).Where(p => p != null).ToList(); }

        public Profile Load(int id)
        {
            string prefix = "Layout." + id + ".";
            var profile = new Profile { Id = id, Name = settings.Get(prefix + "Name", "布局 " + id), Time = settings.Get(prefix + "Time", "") };
            int count = settings.GetInt(prefix + "Count", 0);
            for (int i = 0; i < count; i++)
            {
                // Each entry is "title\tx,y,w,h". Lines with the wrong field count, unparsable
                // numbers or a non-positive width or height are skipped, so Entries may hold fewer
                // items than Count.
                string[] p = settings.Get(prefix + i, "").Split('\t');
                if (p.Length != 2) continue;
                string[] g = p[1].Split(',');
                if (g.Length != 4) continue;
                if (int.TryParse(g[0], out int x) && int.TryParse(g[1], out int y) && int.TryParse(g[2], out int w) && int.TryParse(g[3], out int h) && w > 0 && h > 0)
                    profile.Entries.Add(new Entry { Title = p[0], Rect = new Rectangle(x, y, w, h) });
            }
            return profile;
        }

        // 「布局 N」N 取首个未被使用的正整数，避免和现有布局名撞车。
        public string NextDefaultName()
        {
            // Example: with "布局 1" and "布局 3" in use, the result is "布局 2".
            var used = new HashSet<string>(Profiles().Select(p => p.Name));
            int n = 1;
            while (used.Contains("布局 " + n)) n++;
            return "布局 " + n;
        }

        // 新建布局并写入窗口矩形，返回新布局 id；窗口无效时返回 -1。
        public int Create(string name, IList<GameWindow> windows)
        {
            var ids = Ids();
            int id = ids.Count == 0 ? 1 : (ids.Max() + 1);
            // When Write saves nothing, no name is set and the id is not listed, so no profile
            // appears.
            if (Write(id, windows) == 0) return -1;
            settings.Set("Layout." + id + ".Name", name);
            ids.Add(id); SaveIds(ids);
            return id;
        }

        // 已有布局覆盖；返回写入的窗口数量。
        public int Overwrite(int id, IList<GameWindow> windows) { return Write(id, windows); }

        private int Write(int id, IList<GameWindow> windows)
        {
            // Only windows that still exist and are not minimized are saved; their order becomes
            // the entry order.
            var live = windows.Where(w => Native.IsWindow(w.Handle) && !Native.IsIconic(w.Handle)).ToList();
            if (live.Count == 0) return 0;
            string prefix = "Layout." + id + ".";
            int oldCount = settings.GetInt(prefix + "Count", 0);
            for (int i = 0; i < live.Count; i++)
            {
                Rectangle r = Win.GetVisibleRect(live[i].Handle);
                // Tabs in the title are replaced because a tab separates the title from the
                // geometry in the stored value.
                settings.Set(prefix + i, live[i].Title.Replace("\t", " ") + "\t" + r.X + "," + r.Y + "," + r.Width + "," + r.Height);
            }
            // Slots left over from a longer earlier save are deleted, so Count and the keys stay
            // in step.
            for (int i = live.Count; i < oldCount; i++) settings.Remove(prefix + i);
            settings.Set(prefix + "Count", live.Count);
            settings.Set(prefix + "Time", DateTime.Now.ToString("MM-dd HH:mm"));
            return live.Count;
        }

        public void Rename(int id, string name) { settings.Set("Layout." + id + ".Name", name); }

        public void Delete(int id)
        {
            string prefix = "Layout." + id + ".";
            int count = settings.GetInt(prefix + "Count", 0);
            for (int i = 0; i < count; i++) settings.Remove(prefix + i);
            settings.Remove(prefix + "Count"); settings.Remove(prefix + "Name"); settings.Remove(prefix + "Time");
            var ids = Ids(); ids.Remove(id); SaveIds(ids);
        }

        // 把当前窗口按标题精确匹配到 entries 的矩形，重名标题按顺序依次对应；未匹配的窗口依次分到剩余的矩形。
        public static List<Rectangle?> Match(IList<GameWindow> windows, List<Entry> mem)
        {
            var result = new List<Rectangle?>();
            // used marks entries already handed out, so each saved rectangle goes to at most one
            // window.
            var used = new bool[mem.Count];
            foreach (GameWindow w in windows)
            {
                int hit = -1;
                for (int i = 0; i < mem.Count; i++)
                    if (!used[i] && mem[i].Title == w.Title.Replace("\t", " ")) { hit = i; break; }
                if (hit >= 0) { used[hit] = true; result.Add(mem[hit].Rect); }
                else result.Add(null);
            }
            // A second pass gives still-unmatched windows the leftover rectangles in entry order;
            // once entries run out the rest stay null. Example: windows A, B, C and entries [B, X]
            // give B→B, A→X, C→null.
            for (int i = 0; i < result.Count; i++)
            {
                if (result[i] != null) continue;
                int free = Array.IndexOf(used, false);
                if (free < 0) break;
                used[free] = true; result[i] = mem[free].Rect;
            }
            return result;
        }

        public RestoreResult Restore(int id, IList<GameWindow> windows, Rectangle desktop)
        {
            var result = new RestoreResult();
            // Match returns one slot per window, indexed like windows.
            List<Rectangle?> assign = Match(windows, Load(id).Entries);
            // 倒序处理，让 windows[0] 最后被移动。
            for (int i = windows.Count - 1; i >= 0; i--)
            {
                if (assign[i] == null) { result.NoSlot++; continue; }
                Rectangle target = assign[i].Value;
                // Targets that do not overlap the given desktop rectangle at all are skipped and
                // counted.
                if (!desktop.IntersectsWith(target)) { result.Offscreen++; continue; }
                IntPtr h = windows[i].Handle;
                // 最小化的窗口先不激活地还原，再移动。
                if (Native.IsIconic(h)) Native.ShowWindow(h, Native.SW_SHOWNOACTIVATE);
                // The resize flag is set only when the target size differs from the current
                // visible size.
                bool resize = Win.GetVisibleRect(h).Size != target.Size;
                // A return value of 5 from MoveVisible is counted as Denied; any other value
                // counts as Moved.
                if (Win.MoveVisible(h, target, resize, true) == 5) result.Denied++; else result.Moved++;
            }
            return result;
        }

        public class RestoreResult { public int Moved, Denied, Offscreen, NoSlot; }
    }
}
