/*
 * View models for WPF data binding. WinVM raises PropertyChanged for its changeable properties.
 * When Alias, Key or IsActive change, it also raises the matching computed Visibility property, so
 * bound views hide an empty alias or key and show the active marker. MemVM and PinVM are plain
 * holders with no change notification, so bound views keep the values read at binding time.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;

namespace MhxyToolbox
{
    public class WinVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Handle and Title are plain fields. Assigning them raises no PropertyChanged, and WPF
        /// bindings read properties, not fields.
        /// </summary>
        public IntPtr Handle;

        private string number;
        public string Number { get { return number; } set { Set(ref number, value, "Number"); } }

        private string name;
        public string Name { get { return name; } set { Set(ref name, value, "Name"); } }

        public string Title;
        private string detail;
        public string Detail { get { return detail; } set { Set(ref detail, value, "Detail"); } }

        private string alias;
        public string Alias
        {
            get { return alias; }
            // AliasVisibility is derived from alias, so it is announced as well. This happens even
            // when Set skipped an unchanged value.
            set { Set(ref alias, value, "Alias"); Notify("AliasVisibility"); }
        }

        private string key;
        public string Key
        {
            get { return key; }
            set { Set(ref key, value, "Key"); Notify("KeyVisibility"); }
        }


        private bool active;
        public bool IsActive
        {
            get { return active; }
            set
            {
                // Returning early keeps an unchanged assignment from raising either notification.
                // ActiveVisibility is raised along with IsActive because it is computed from
                // active.
                if (active == value) { return; }
                active = value;
                Notify("IsActive");
                Notify("ActiveVisibility");
            }
        }

        public Visibility AliasVisibility
        {
            get
            {
                // Both null and "" collapse. A whitespace-only alias such as " " stays Visible.
                if (string.IsNullOrEmpty(alias)) { return Visibility.Collapsed; }
                return Visibility.Visible;
            }
        }
        public Visibility KeyVisibility
        {
            get
            {
                if (string.IsNullOrEmpty(key)) { return Visibility.Collapsed; }
                return Visibility.Visible;
            }
        }
        public Visibility ActiveVisibility
        {
            get
            {
                if (!active) { return Visibility.Collapsed; }
                return Visibility.Visible;
            }
        }

        private void Set(ref string field, string value, string prop)
        {
            // String == compares contents, so assigning an equal string or null over null changes
            // nothing and raises no event.
            if (field == value) { return; }
            field = value;
            Notify(prop);
        }
        private void Notify(string p)
        {
            // With no subscribers the event is null, and this check avoids invoking it.
            if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(p)); }
        }

    }
    

    public class MemVM
    {
        public int Id { get; set; }
        public string Index { get; set; }
        public string Name { get; set; }
        public string Info { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// Computed from Key on each read. MemVM raises no notifications, so changing Key after
        /// binding does not update a bound view.
        /// </summary>
        public Visibility KeyVisibility { get { return string.IsNullOrEmpty(Key) ? Visibility.Collapsed : Visibility.Visible; } }
    }

    public class PinVM
    {
        public int Index { get; set; }
        public string Number { get; set; }
        public string Where { get; set; }
        public string Coords { get; set; }
        public Brush Brush { get; set; }
    }
}
