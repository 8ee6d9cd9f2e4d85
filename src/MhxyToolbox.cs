/*
 * Keeps user settings as key=value lines in an ini file beside the executable, and stores timers,
 * countdowns and alarms in those settings. A Settings object is created first and passed to
 * TimerStore, which loads every timer listed under "Timers" from its own "Timer.<id>." keys and
 * writes them back through Settings, which rewrites the whole file on each change. TimerModel
 * keeps only its configuration plus accumulated milliseconds and a start tick, so elapsed time is
 * always worked out from a supplied current time. The store checks saved start ticks against
 * DateTime.UtcNow, and NextAlarm converts its argument from UTC, so callers are expected to pass
 * UTC times. TimerVM copies a model's computed state into bindable strings and flags, raising
 * change events only for values that actually differ.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

[assembly: System.Reflection.AssemblyVersion("1.0.0.0")]

namespace MhxyToolbox
{
    /// <summary>
    /// 用户设置：直接写在 EXE 旁边的 MhxyToolbox.ini 里（key=value，# 开头是注释）。
    /// 放在可执行文件旁边是为了方便备份、分享，也不用去翻注册表。
    /// </summary>
    internal class Settings
    {
        /// <summary>
        /// Fixed at construction, so every later Load and Save uses the same file.
        /// </summary>
        private readonly string path;
        /// <summary>
        /// Ordinal sorting makes Save write keys in a stable order, whatever order they were set
        /// in.
        /// </summary>
        private readonly SortedDictionary<string, string> values =
            new SortedDictionary<string, string>(StringComparer.Ordinal);

        public Settings()
        {
            path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MhxyToolbox.ini");
            // A missing or unreadable file leaves the dictionary empty, because read errors are
            // swallowed.
            Load();
        }

        private void Load()
        {
            if (!File.Exists(path)) return;
            try
            {
                foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    // Lines are not trimmed, so a space before '=' becomes part of the key.
                    if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                    var i = line.IndexOf('=');
                    // Splits at the first '=', so "a=b=c" gives key "a" and value "b=c". A line
                    // with no key, such as "=x", is dropped. A later duplicate key overwrites an
                    // earlier one.
                    if (i > 0) values[line.Substring(0, i)] = line.Substring(i + 1);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private void Save()
        {
            try
            {
                // Rewrites the whole file as UTF-8 without a BOM. A failed write is ignored, so
                // the in-memory values stay changed but are not persisted.
                File.WriteAllLines(path, values.Select(kv => kv.Key + "=" + kv.Value), new UTF8Encoding(false));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// 把所有设置导出成一个文本文件（方便换电脑、云盘备份）。
        /// 文件格式仍然是 key=value，只是多了表头和导出时间。
        /// </summary>
        public void Export(string file)
        {
            // Nothing is caught here, so write errors reach the caller.
            var lines = new List<string>();
            // ReadBackup rejects any file whose first line is not this header.
            lines.Add(BackupHeader);
            lines.Add("# 导出时间 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            lines.AddRange(values.Select(kv => kv.Key + "=" + kv.Value));
            File.WriteAllLines(file, lines, new UTF8Encoding(false));
        }

        public const string BackupHeader = "# 梦幻多开工具箱 设置备份";

        /// <summary>读取并校验导出的文件。 error 非空表示文件无效。</summary>
        public static Dictionary<string, string> ReadBackup(string file, out string error)
        {
            // On any failure the method returns null and error holds the message. On success error
            // stays null.
            error = null;
            string[] lines;
            try { lines = File.ReadAllLines(file, Encoding.UTF8); }
            catch (Exception e) { error = "读取失败：" + e.Message; return null; }

            // 第一行必须是表头（去掉可能的 BOM），否则不是本工具的备份
            if (lines.Length == 0 || lines[0].TrimStart('\uFEFF').Trim() != BackupHeader)
            {
                error = "这不是梦幻多开工具箱导出的设置文件。";
                return null;
            }
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            // Skips the header. Unlike Load, only '#' lines count as comments, so a ';' line that
            // contains '=' is read as data.
            foreach (var line in lines.Skip(1))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var i = line.IndexOf('=');
                if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1);
            }
            return d;
        }

        /// <summary>用导入的内容整体替换当前设置（先备份旧文件）。</summary>
        public void ReplaceAll(Dictionary<string, string> imported)
        {
            // Overwrites any earlier .bak file. A failed copy throws before the current values are
            // touched.
            if (File.Exists(path)) File.Copy(path, path + ".bak", true);
            // Clearing first drops every key that is absent from the import, rather than merging.
            values.Clear();
            foreach (var kv in imported) values[kv.Key] = kv.Value;
            Save();
        }

        /// <summary>
        /// 让任意字符串都能安全地做 key：
        /// 含有 = 或换行的会破坏文件格式，全部替换掉（= 换成全角＝，换行换成空格）。
        /// </summary>
        public static string SafeKey(string s)
        {
            // A null input becomes an empty key. For example, "a=b" becomes "a＝b".
            return (s ?? "").Replace("=", "＝").Replace("\r", " ").Replace("\n", " ");
        }

        public string Get(string key, string def)
        {
            string v;
            return values.TryGetValue(key, out v) ? v : def;
        }

        public int GetInt(string key, int def)
        {
            int v;
            // A missing key yields null, which fails to parse, so it returns def just as a
            // non-numeric value does.
            return int.TryParse(Get(key, null), out v) ? v : def;
        }

        public bool GetBool(string key, bool def)
        {
            var v = Get(key, null);
            if (v == null) return def;
            // Only "1" or "true" (in any case) counts as true, so a stored "yes" reads as false.
            // Only a missing key returns def.
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public void Set(string key, string value)
        {
            // 保证一个设置只占一行：值里若有换行也处理掉，避免弄乱文件格式
            values[key] = (value ?? "").Replace("\r", " ").Replace("\n", " ");
            // Each call rewrites the file, so setting several keys in a row writes it once per
            // key.
            Save();
        }

        public void Set(string key, int value) { Set(key, value.ToString()); }
        public void Set(string key, bool value) { Set(key, value ? "1" : "0"); }

        public void Remove(string key)
        {
            // The file is rewritten only when the key actually existed.
            if (values.Remove(key)) Save();
        }
    }

    internal enum TimerKind { Up, Down, Alarm }

    /// <summary>一个计时器 / 倒计时 / 闹钟。只保存「设置 + 已经走完的时间」。</summary>
    internal class TimerModel
    {
        public int Id;
        public string Name;
        public TimerKind Kind;
        public long DurationMs;   // 倒计时时长
        public bool Remind = true;
        public long BaseMs;       // 已累计的毫秒
        public long SinceTicks;   // 上次「开始」的时间；0 = 停了
        public int AlarmMinute;    // 每天几点：分钟（0~1439）
        public int Days;          // 重复日：0=仅一次，1<<0..6=周一…周日
        public long NextTicks;    // 下一个该响的时间（绝对值）；0 = 闹钟关闭
        public bool Rang;          // 闹钟已经到点、还没被确认

        public bool Countdown => Kind == TimerKind.Down;
        public bool IsAlarm => Kind == TimerKind.Alarm;
        /// <summary>
        /// An alarm counts as running while it has a scheduled time. Other kinds count as running
        /// while they have a start tick.
        /// </summary>
        public bool Running => IsAlarm ? NextTicks != 0 : SinceTicks != 0;

        /// <summary>到现在为止走了多少毫秒（正计时能无限大）。</summary>
        public long ElapsedMs(DateTime now)
        {
            if (IsAlarm) return 0;
            // Adds the time since the last start to the banked milliseconds. With BaseMs 5000 and
            // a start 3 s ago, the result is 8000. A start tick later than now would give a
            // negative value, which is clamped to 0.
            var ms = BaseMs + (SinceTicks == 0 ? 0 : (now.Ticks - SinceTicks) / TimeSpan.TicksPerMillisecond);
            if (ms < 0) ms = 0;
            // Countdowns are capped at their duration, so an overrun still reports exactly
            // DurationMs.
            return Countdown ? Math.Min(ms, DurationMs) : ms;
        }

        /// <summary>倒计时还剩多少毫秒；闹钟返回离下次响还有多久；正计时返回 0（不涉及）。</summary>
        public long RemainingMs(DateTime now)
        {
            if (IsAlarm) return NextTicks == 0 ? 0 : Math.Max(0, (NextTicks - now.Ticks) / TimeSpan.TicksPerMillisecond);
            // Count-up timers have DurationMs 0 after Normalize, so this clamps to 0.
            return Math.Max(0, DurationMs - ElapsedMs(now));
        }

        /// <summary>倒计时走完了 / 闹钟响了（此时即使“正在跑”也不应继续算）。</summary>
        public bool IsFinished(DateTime now)
        {
            if (IsAlarm) return Rang;
            return Countdown && ElapsedMs(now) >= DurationMs;
        }

        public void Start(DateTime now)
        {
            // For alarms, Start re-arms and clears Rang even when the alarm is already on.
            if (IsAlarm) { Rang = false; NextTicks = NextAlarm(now).Ticks; return; }
            // An already running timer keeps its start tick, so pressing start twice loses no
            // time.
            if (SinceTicks != 0) return;
            if (IsFinished(now)) BaseMs = 0;   // 走完了再按“开始”就是重来
            SinceTicks = now.Ticks;
        }

        public void Pause(DateTime now)
        {
            // Turning an alarm off leaves Rang as it is.
            if (IsAlarm) { NextTicks = 0; return; }
            if (SinceTicks == 0) return;
            // Banks the elapsed time before clearing SinceTicks, because ElapsedMs reads
            // SinceTicks.
            BaseMs = ElapsedMs(now);
            SinceTicks = 0;
        }

        public void Reset()
        {
            // Resetting an alarm only acknowledges it. Its schedule is kept.
            if (IsAlarm) { Rang = false; return; }
            BaseMs = 0;
            SinceTicks = 0;
        }

        /// <summary>如果刚好走到头，收掉计时并返回 true（别的计时不受影响）。</summary>
        public bool CheckFinish(DateTime now)
        {
            if (IsAlarm)
            {
                if (NextTicks == 0 || now.Ticks < NextTicks) return false;
                Rang = true;
                // A one-time alarm switches off. A repeating alarm is rescheduled from a second
                // past now, beyond the occurrence that just fired.
                NextTicks = Days == 0 ? 0 : NextAlarm(now.AddSeconds(1)).Ticks;
                return true;
            }
            // Only a running countdown that has reached its duration stops. It is frozen at
            // exactly DurationMs.
            if (!Countdown || SinceTicks == 0 || ElapsedMs(now) < DurationMs) return false;
            BaseMs = DurationMs;
            SinceTicks = 0;
            return true;
        }

        /// <summary>
        /// 电脑睡眠 / 程序没开的时间里错过的闹钟：
        /// 仅一次的闹钟关掉并标记为“响过”；
        /// 重复的闹钟直接排到下一次。
        /// </summary>
        public bool SkipMissed(DateTime now)
        {
            if (!IsAlarm || NextTicks == 0 || now.Ticks < NextTicks) return false;
            // Unlike CheckFinish, a skipped repeating alarm is not marked as rung.
            if (Days == 0) { NextTicks = 0; Rang = true; }
            else NextTicks = NextAlarm(now).Ticks;
            return true;
        }

        // ---- 闹钟 ----

        /// <summary>下一次该响的时间（UTC）</summary>
        public DateTime NextAlarm(DateTime nowUtc)
        {
            // Works in local wall-clock time so the alarm minute means local time, then converts
            // the result back to UTC.
            var local = nowUtc.ToLocalTime();
            var d0 = local.Date;
            // Checks today plus the next seven days. For a Monday-only mask at 21:00 on a Monday
            // with the alarm at 20:00, today is passed and days 1–6 do not match, so day 7 gives
            // next Monday 20:00.
            for (int i = 0; i <= 7; i++)
            {
                DateTime day = d0.AddDays(i);
                var t = day.AddMinutes(AlarmMinute);
                if (t <= local) continue;
                if (Days == 0 || (Days & (1 << WeekIndex(t.DayOfWeek))) != 0) return t.ToUniversalTime();
            }
            // Reached only when Days is nonzero but has none of the seven weekday bits. It falls
            // back to tomorrow at the alarm time.
            return d0.AddDays(1).AddMinutes(AlarmMinute).ToUniversalTime();
        }

        /// <summary>周一 0 … 周日 6（和窗口里的排列一致）</summary>
        public static int WeekIndex(DayOfWeek d) { return ((int)d + 6) % 7; }

        /// <summary>
        /// For example, AlarmMinute 1200 gives "20:00".
        /// </summary>
        public string AlarmClock => string.Format("{0:00}:{1:00}", AlarmMinute / 60, AlarmMinute % 60);

        /// <summary>
        /// 127 means all seven bits, 31 means bits 0–4 (Monday–Friday) and 96 means Saturday plus
        /// Sunday. Any other mask lists the chosen days, so 5 gives "周一三".
        /// </summary>
        public static string DescribeDays(int days)
        {
            if (days == 0) return "仅一次";
            if (days == 127) return "每天";
            if (days == 31) return "工作日";
            if (days == 64 + 32) return "周末";
            const string d = "一二三四五六日";
            string s = "";
            for (int i = 0; i < 7; i++) if ((days & (1 << i)) != 0) s += d[i];
            return "周" + s;
        }

        public static string Format(long ms, bool roundUp)
        {
            // 倒计时剩余向上进位（显示“00:30”而不是“00:29”），正计时已走的时间向下舍去。
            long s = roundUp ? (ms + 999) / 1000 : ms / 1000;
            long h = s / 3600, m = (s / 60) % 60, sec = s % 60;
            // Hours appear only when nonzero and are not wrapped, while minutes wrap at 60.
            return h > 0 ? string.Format("{0}:{1:00}:{2:00}", h, m, sec)
                         : string.Format("{0:00}:{1:00}", m, sec);
        }

        public static string Describe(long ms)
        {
            // Truncates to whole seconds and omits zero parts. 3,725,000 ms becomes 1 hour, 2
            // minutes, 5 seconds, and 0 ms still yields "0秒".
            long s = ms / 1000, h = s / 3600, m = (s / 60) % 60, sec = s % 60;
            string r = "";
            if (h > 0) r += h + "小时";
            if (m > 0) r += m + "分";
            if (sec > 0 || r.Length == 0) r += sec + "秒";
            return r;
        }

        public static string DescribeLeft(long ms)
        {
            // Rounds up to whole minutes: 90,000 ms becomes 2. Past an hour, minutes are shown
            // only when there are no days, so 1500 minutes becomes "1 天 1 小时".
            long m = (ms + 59999) / 60000;
            if (m < 1) return "不到 1 分";
            if (m < 60) return m + " 分";
            long d = m / 1440, h = (m / 60) % 24, min = m % 60;
            return (d > 0 ? d + " 天 " : "") + (h > 0 ? h + " 小时" : "")
                 + (d == 0 && min > 0 ? " " + min + " 分" : "");
        }
    }

    /// <summary>计时列表的存储：设置里 Timers 存编号列表，每个一组 Timer.编号.xxx。</summary>
    internal class TimerStore
    {
        // 最多 99:59:59
        public const long MaxDurationMs = 359999000L;

        private readonly Settings settings;
        /// <summary>
        /// Order follows the saved id list and is the order SaveIds writes back.
        /// </summary>
        public readonly List<TimerModel> Items = new List<TimerModel>();

        public TimerStore(Settings settings)
        {
            this.settings = settings;
            // Used to reject saved start ticks that lie in the future.
            long utc = DateTime.UtcNow.Ticks;
            var ids = settings.Get("Timers", "");
            // An empty list splits into one empty string, which fails to parse, so no timers load.
            // Repeated ids are skipped.
            foreach (var s in ids.Split(','))
            {
                int id;
                if (!int.TryParse(s, out id) || Items.Any(x => x.Id == id)) continue;
                string p = "Timer." + id + ".";
                // Each missing field falls back to a default. An unknown type loads as count-up,
                // durations are clamped to the maximum, the alarm minute defaults to 1200 and is
                // clamped to 0–1439, and Days keeps only the seven weekday bits.
                var t = new TimerModel
                {
                    Id = id,
                    Name = settings.Get(p + "Name", "计时 " + id),
                    Kind = settings.Get(p + "Type", "up") == "down" ? TimerKind.Down
                         : settings.Get(p + "Type", "up") == "alarm" ? TimerKind.Alarm : TimerKind.Up,
                    DurationMs = Math.Max(0, Math.Min(MaxDurationMs, GetLong(p + "Dur"))),
                    BaseMs = Math.Max(0, GetLong(p + "Base")),
                    Remind = settings.GetBool(p + "Remind", true),
                    AlarmMinute = Math.Max(0, Math.Min(1440 - 1, settings.GetInt(p + "AlarmMin", 1200))),
                    Days = settings.GetInt(p + "Days", 0) & 127,
                    NextTicks = Math.Max(0, GetLong(p + "Next")),
                    Rang = settings.GetBool(p + "Rang", false),
                };
                var since = GetLong(p + "Since");
                // A start tick in the future loads as stopped, while the banked BaseMs is kept.
                t.SinceTicks = since > 0 && since <= utc ? since : 0;
                // 倒计时至少给个 1 分钟的时长
                if (t.Countdown && t.DurationMs <= 0) t.DurationMs = 60000;
                // Loaded timers are not passed through Normalize.
                Items.Add(t);
            }
        }

        private long GetLong(string key)
        {
            long v;
            // A missing or non-numeric value reads as 0.
            return long.TryParse(settings.Get(key, "0"), out v) ? v : 0;
        }

        public TimerModel Find(int id) { return Items.FirstOrDefault(t => t.Id == id); }

        public string NextDefaultName(TimerKind kind)
        {
            string prefix = kind == TimerKind.Alarm ? "闹钟 " : "计时 ";
            var used = new HashSet<string>(Items.Select(t => t.Name));
            // Returns the lowest unused number, so with names "计时 1" and "计时 3" it returns "计时 2".
            for (int i = 1; ; i++) if (!used.Contains(prefix + i)) return prefix + i;
        }

        public TimerModel Add(TimerModel spec)
        {
            // The new id is the current maximum plus one, so ids 1 and 4 give 5. An id can come
            // back only after the highest one is removed.
            spec.Id = Items.Count == 0 ? 1 : Items.Max(x => x.Id) + 1;
            Normalize(spec);
            Items.Add(spec);
            SaveIds();
            Save(spec);
            return spec;
        }

        /// <summary>类型或时长改了就重置，避免改到一半已经在跑的计时。</summary>
        public void Update(TimerModel t, TimerModel spec, DateTime now)
        {
            // Normalizes the caller's spec object in place.
            Normalize(spec);
            bool kindChanged = t.Kind != spec.Kind;
            // Changing the kind or the duration discards progress and stops the timer.
            if (kindChanged || t.DurationMs != spec.DurationMs) { t.BaseMs = 0; t.SinceTicks = 0; }
            // 闹钟：时间、重复日或类型改了就清掉“响过”；原来开着（或刚换成闹钟）就按新设置排下一次，否则保持关闭
            bool clockOrRules = kindChanged || t.AlarmMinute != spec.AlarmMinute || t.Days != spec.Days;
            // Must be read before Kind is overwritten below.
            bool wasOn = t.IsAlarm && t.NextTicks != 0;
            t.Name = spec.Name;
            t.Kind = spec.Kind;
            t.DurationMs = spec.DurationMs;
            t.AlarmMinute = spec.AlarmMinute;
            t.Days = spec.Days;
            t.Remind = spec.Remind;
            if (t.IsAlarm)
            {
                if (clockOrRules)
                {
                    t.Rang = false;
                    // An alarm that was on is rescheduled for its new time. One that was off stays
                    // off, unless it has just become an alarm, in which case it is switched on.
                    t.NextTicks = (wasOn || kindChanged) ? t.NextAlarm(now).Ticks : 0;
                }
            }
            // Switching to a non-alarm kind clears any leftover schedule and rung flag.
            if (!t.IsAlarm) { t.NextTicks = 0; t.Rang = false; }
            Save(t);
        }

        private static void Normalize(TimerModel t)
        {
            if (t.Kind != TimerKind.Down) t.DurationMs = 0;
            if (t.Kind != TimerKind.Alarm) { t.Days = 0; t.NextTicks = 0; t.Rang = false; }
        }

        public void Remove(TimerModel t)
        {
            Items.Remove(t);
            string p = "Timer." + t.Id + ".";
            // Removes every key that Save writes, because Keys lists the same names.
            foreach (var k in Keys) settings.Remove(p + k);
            SaveIds();
        }

        public void Save(TimerModel t)
        {
            string p = "Timer." + t.Id + ".";
            // Each Set rewrites the settings file, so one save writes it ten times.
            settings.Set(p + "Name", t.Name);
            settings.Set(p + "Type", t.Kind == TimerKind.Down ? "down" : t.Kind == TimerKind.Alarm ? "alarm" : "up");
            settings.Set(p + "Dur", t.DurationMs.ToString());
            settings.Set(p + "Base", t.BaseMs.ToString());
            settings.Set(p + "Since", t.SinceTicks.ToString());
            settings.Set(p + "Remind", t.Remind);
            settings.Set(p + "AlarmMin", t.AlarmMinute);
            settings.Set(p + "Days", t.Days);
            settings.Set(p + "Next", t.NextTicks.ToString());
            settings.Set(p + "Rang", t.Rang);
        }

        private void SaveIds()
        {
            settings.Set("Timers", string.Join(",", Items.Select(t => t.Id)));
        }

        /// <summary>
        /// Must stay in step with the keys written in Save, or Remove will leave stale entries.
        /// </summary>
        private static readonly string[] Keys = { "Name", "Type", "Dur", "Base", "Since", "Remind", "AlarmMin", "Days", "Next", "Rang" };
    }

    /// <summary>浮窗里一行的外观（标题/种类/状态随计时刷新）。</summary>
    public class TimerVM : INotifyPropertyChanged
    {
        public int Id { get; set; }

        private string name, sub, timeText;
        public string Name { get { return name; } set { Set(ref name, value, "Name"); } }
        public string Sub { get { return sub; } set { Set(ref sub, value, "Sub"); } }
        public string TimeText { get { return timeText; } set { Set(ref timeText, value, "TimeText"); } }

        private string playIcon, playTip;   // 右边 ▶ / ‖ 的样子，随开关切换
        public string PlayIcon { get { return playIcon; } set { Set(ref playIcon, value, "PlayIcon"); } }
        public string PlayTip { get { return playTip; } set { Set(ref playTip, value, "PlayTip"); } }

        private string kindIcon;            // 行首的小图标（随种类）
        public string KindIcon { get { return kindIcon; } set { Set(ref kindIcon, value, "KindIcon"); } }

        private double progress;  // 0..1，倒计时剩余的比例
        public double Progress { get { return progress; } set { Set(ref progress, value, "Progress"); } }

        private bool running, finished, countdown, remind;
        public bool IsRunning { get { return running; } set { Set(ref running, value, "IsRunning"); } }
        public bool IsFinished { get { return finished; } set { Set(ref finished, value, "IsFinished"); } }
        /// <summary>
        /// ProgressVisibility is derived from this flag, so it is notified only when the flag
        /// really changes.
        /// </summary>
        public bool IsCountdown { get { return countdown; } set { if (Set(ref countdown, value, "IsCountdown")) Notify("ProgressVisibility"); } }
        public bool Remind { get { return remind; } set { if (Set(ref remind, value, "Remind")) Notify("RemindVisibility"); } }
        public Visibility ProgressVisibility { get { return countdown ? Visibility.Visible : Visibility.Collapsed; } }
        public Visibility RemindVisibility { get { return remind ? Visibility.Visible : Visibility.Collapsed; } }

        internal void Update(TimerModel t, DateTime now)
        {
            // Computed once, so all of the properties below agree on the same moment.
            bool fin = t.IsFinished(now);
            Name = t.Name;
            IsCountdown = t.Countdown;
            IsRunning = t.Running;   // 闹钟“在运行 = 闹钟已开启”，它靠 NextTicks 标记来判断
            IsFinished = fin;
            // The reminder mark is shown only for countdowns and alarms.
            Remind = t.Remind && t.Kind != TimerKind.Up;
            long el = t.ElapsedMs(now);
            switch (t.Kind)
            {
                case TimerKind.Down:
                    KindIcon = "\uE916";   // 倒计时
                    TimeText = TimerModel.Format(t.RemainingMs(now), true);
                    // Shows the fraction remaining, so 30,000 ms left of 60,000 gives 0.5. A
                    // finished countdown shows 1.
                    Progress = fin ? 1 : (t.DurationMs > 0 ? (double)t.RemainingMs(now) / t.DurationMs : 0);
                    string durDesc = "倒计时 " + TimerModel.Describe(t.DurationMs);
                    Sub = fin ? "好了！点 ▶ 再来一轮"
                       : t.Running ? durDesc
                       : (el > 0 ? "已暂停 · " : "") + durDesc;
                    // Chooses the tip by state: running, then finished, then partly elapsed, then
                    // fresh.
                    PlayTip = t.Running ? "暂停" : (fin ? "重新开始" : (el > 0 ? "继续" : "开始"));
                    break;
                case TimerKind.Alarm:
                    KindIcon = "\uEA8F";   // 闹钟
                    TimeText = t.AlarmClock;
                    Progress = 0;
                    string when = TimerModel.DescribeDays(t.Days);
                    // A rung alarm takes priority over showing time left or the off state.
                    if (fin) Sub = "到点了！点 ⟲ 确认";
                    else if (t.Running) Sub = when + " · 还有 " + TimerModel.DescribeLeft(t.RemainingMs(now));
                    else Sub = "已关闭 · " + when;
                    PlayTip = t.Running ? "关闭闹钟" : "开启闹钟";
                    break;
                default:
                    KindIcon = "\uE823";   // 正计时
                    TimeText = TimerModel.Format(el, false);
                    Progress = 0;
                    Sub = t.Running ? "正计时" : (el > 0 ? "已暂停 · 正计时" : "正计时");
                    PlayTip = t.Running ? "暂停" : (el > 0 ? "继续" : "开始");
                    break;
            }
            // Picks between two glyphs depending only on Running.
            PlayIcon = t.Running ? "\uE769" : "\uE768";
        }

        /// <summary>
        /// Returns whether the value changed, so setters can also notify their dependent
        /// properties.
        /// </summary>
        private bool Set<TV>(ref TV field, TV value, string p)
        {
            if (Equals(field, value)) return false;
            field = value;
            Notify(p);
            return true;
        }
        private void Notify(string p) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(p)); }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
