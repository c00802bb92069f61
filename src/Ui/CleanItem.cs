/*
 * Holds the bindable state of one cleanup row. Percent, Selected and Status raise change
 * notifications, and Percent also notifies the derived PercentText and HasPercent. The other
 * properties do not notify.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DllFix.Core;

namespace DllFix.Ui
{
    public class CleanItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied first so that an unsubscribe between the null check and the call
        /// cannot leave a null delegate.
        /// </summary>
        void Raise(string name) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(name)); }

        int _percent;
        public int Percent
        {
            get { return _percent; }
            set { _percent = value; Raise("Percent"); Raise("PercentText"); Raise("HasPercent"); }
        }
        /// <summary>
        /// Example: 0 shows nothing, 45 shows "45%", and 100 or more shows the completion text.
        /// </summary>
        public string PercentText { get { return _percent > 0 ? (_percent < 100 ? _percent + "%" : "完成") : ""; } }
        public Visibility HasPercent { get { return _percent > 0 ? Visibility.Visible : Visibility.Collapsed; } }
        public string Name { get; set; }
        public string Detail { get; set; }
        public string Path { get; set; }
        public long Bytes { get; set; }
        public int Files { get; set; }
        bool _selected;
        public bool Selected
        {
            get { return _selected; }
            // Setting the same value returns early and raises no notification.
            set { if (_selected == value) return; _selected = value; Raise("Selected"); }
        }
        public CleanKind Kind { get; set; }
        public string Drive { get; set; }

        string _status = "";
        public string Status { get { return _status; } set { _status = value; Raise("Status"); } }
        /// <summary>
        /// SizeText and CountText derive from Bytes and Files, which raise no notifications, so a
        /// binding shows the values it read.
        /// </summary>
        public string SizeText { get { return Bytes > 0 ? CleanEngine.FormatSize(Bytes) : "—"; } }
        public string CountText { get { return Files > 0 ? Files + " 个文件" : ""; } }
    }
}
