/*
 * Wraps a small always-on-top timer window whose layout is loaded from the embedded FloatBar.xaml
 * resource. The XAML must supply elements named Rows, BtnOpen, BtnHide, Handle and Empty, or the
 * casts in the constructor throw. Rows is bound directly to the shared timer collection, and
 * changes to that collection only toggle the empty placeholder. Clicks are passed out as the
 * TimerAction, OpenMain and Closed events instead of being handled here. The position is read from
 * settings once at construction and written back after each drag.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;

namespace MhxyToolbox
{
    // 计时悬浮条窗口。做成一个独立的小窗口：置顶、无边框、能拖、能隐藏。
    // 游戏是窗口模式时游戏窗口能盖住它，所以需要一个工具窗口浮在最上面。
    internal class FloatBar
    {
        private readonly Window win;
        private readonly Settings settings;
        private readonly ObservableCollection<TimerVM> items;

        // 点了某条的按钮 → (计时项, 操作标记)
        public event Action<TimerVM, string> TimerAction;
        public event Action OpenMain;     // 点了顶栏的「打开主窗口」
        public event Action Closed;       // 点了顶栏的隐藏按钮

        public FloatBar(Settings settings, ObservableCollection<TimerVM> items)
        {
            this.settings = settings;
            this.items = items;

            var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("FloatBar.xaml");
            // XamlReader.Load parses the whole stream before it returns, so the using block can
            // dispose it straight away.
            using (s) win = (Window)XamlReader.Load(s);

            var rows = (ItemsControl)win.FindName("Rows");
            rows.ItemsSource = items;
            items.CollectionChanged += OnItemsChanged;
            // Run once now, because OnItemsChanged only fires on later changes.
            UpdateEmpty();

            // 一条里的按钮共用这一处（靠按钮上的 Tag 分辨是哪个）
            rows.AddHandler(Button.ClickEvent, new RoutedEventHandler(delegate(object sender, RoutedEventArgs e)
            {
                // Button clicks inside row templates bubble up to Rows. The row's DataContext is
                // its TimerVM, and the button's Tag string is passed through unchanged. A Tag that
                // is not a string arrives as null.
                var b = e.OriginalSource as Button;
                var t = b == null ? null : b.DataContext as TimerVM;
                if (t != null && TimerAction != null) TimerAction(t, b.Tag as string);
                // Marked handled even when no timer was found, so the click stops bubbling at
                // Rows.
                e.Handled = true;
            }));

            ((Button)win.FindName("BtnOpen")).Click += delegate(object sender, RoutedEventArgs e) { if (OpenMain != null) OpenMain(); };
            ((Button)win.FindName("BtnHide")).Click += delegate(object sender, RoutedEventArgs e) { Hide(); if (Closed != null) Closed(); };

            // 拖动：在空白处按下 → 挪窗口；松手后记下位置（点的是按钮就不挪）
            ((FrameworkElement)win.FindName("Handle")).MouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                // A press anywhere inside a button is left alone so that button still gets its
                // click. Only FrameworkElement sources are walked up the tree.
                if (e.OriginalSource is FrameworkElement && FindButton((DependencyObject)e.OriginalSource) != null) return;
                // DragMove blocks until the mouse is released and throws InvalidOperationException
                // if the left button is already up. That case is ignored, and the position is
                // saved either way.
                try { win.DragMove(); } catch (System.InvalidOperationException) { }
                SavePosition();
            };

            // 工具窗口样式：不出现在 alt-tab、不占任务栏。窗口句柄拿到后才能改扩展样式。
            win.SourceInitialized += delegate
            {
                // The handle exists only from SourceInitialized on. NOACTIVATE also stops a click
                // on the bar from taking focus.
                var h = new WindowInteropHelper(win).Handle;
                int ex = Native.GetWindowLong(h, Native.GWL_EXSTYLE);
                Native.SetWindowLong(h, Native.GWL_EXSTYLE, ex | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE);
            };

            win.WindowStartupLocation = WindowStartupLocation.Manual;
            PlaceFromSettings();
        }

        // ---- 显示 / 隐藏 ----
        public bool Visible { get { return win.IsVisible; } }

        public void Show()
        {
            if (!win.IsVisible) win.Show();
            // 把它顶上去——Topmost 要反复设一次才稳
            win.Topmost = false;
            win.Topmost = true;
        }

        public void Hide()
        {
            if (win.IsVisible) win.Hide();
        }

        public void Close()
        {
            // The collection outlives the bar, so the handler is removed first; otherwise changes
            // would keep calling into a closed window.
            items.CollectionChanged -= OnItemsChanged;
            win.Close();
        }

        // 游戏窗口会把置顶的东西盖住，来一下把自己再顶到最前面
        public void KeepOnTop()
        {
            if (!win.IsVisible) return;
            var h = new WindowInteropHelper(win).Handle;
            // HWND_TOPMOST only re-raises the z-order. The flags leave position, size and focus
            // untouched.
            Native.SetWindowPos(h, Native.HWND_TOPMOST, 0, 0, 0, 0,
                Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        }

        // 先在屏幕外显示，让它量出自己的大小
        public Window ShowOffscreen()
        {
            // Placed far outside any monitor, so the window is laid out and measured without being
            // seen. The caller moves it afterwards.
            win.Left = -30000;
            win.Top = -30000;
            win.Show();
            return win;
        }

        // ---- 内部 ----
        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateEmpty();
        }

        private void UpdateEmpty()
        {
            ((FrameworkElement)win.FindName("Empty")).Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // 放到记下的位置上；从没放过、或者上回记的位置已经跑到屏幕外（换过显示器），就放到右上角
        private void PlaceFromSettings()
        {
            var wa = SystemParameters.WorkArea;
            // int.MinValue marks a missing setting. For example, a work-area right edge of 1920
            // and a width of 260 give a default x of 1640 and a y of work-area top + 120.
            double x = settings.GetInt("FloatX", int.MinValue);
            double y = settings.GetInt("FloatY", int.MinValue);
            if (x == int.MinValue || y == int.MinValue) { x = wa.Right - win.Width - 20; y = wa.Top + 120; }

            double vl = SystemParameters.VirtualScreenLeft, vt = SystemParameters.VirtualScreenTop;
            // The tolerances allow a partly hidden bar. On a single 1920-wide screen at 0, any x
            // from -100 up to 1860 is kept, while a saved x of 3000 resets to the default.
            if (x < vl - 100 || y < vt - 10 || x > vl + SystemParameters.VirtualScreenWidth - 60 || y > vt + SystemParameters.VirtualScreenHeight - 40)
            { x = wa.Right - win.Width - 20; y = wa.Top + 120; }

            win.Left = x;
            win.Top = y;
        }

        private void SavePosition()
        {
            settings.Set("FloatX", (int)win.Left);
            settings.Set("FloatY", (int)win.Top);
        }

        private static Button FindButton(DependencyObject d)
        {
            while (d != null && !(d is Button)) d = VisualTreeHelper.GetParent(d);
            return d as Button;
        }
    }
}
