/*
 * Holds one row of the clash tree as a WPF binding source, either a single result or a group whose
 * nested rows sit in Children. Status, Assigned, asignee_int, status_int, Color and Tied_To_Issues
 * go through Set, which raises PropertyChanged only when the value actually changes; the remaining
 * properties are plain and notify nothing. ApplyStatus ties the status text, its index in
 * StatusNames and its shared brush together, so status changes should go through it rather than
 * through Status alone.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
namespace RenneMex.Clash_Detection.Support_Classes
{
    public class ClashItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Freezing makes the brush read-only, so one instance can be shared by every item and used
        /// from any thread without an edit to one row's colour reaching the others.
        /// </summary>
        private static SolidColorBrush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
        // Frozen brushes are shared by every item instead of allocating a new brush
        // for each one.
        private static readonly SolidColorBrush NewBrush = Frozen(255, 0, 0);
        private static readonly SolidColorBrush ActiveBrush = Frozen(255, 128, 0);
        private static readonly SolidColorBrush ReviewedBrush = Frozen(0, 204, 255);
        private static readonly SolidColorBrush ApprovedBrush = Frozen(0, 255, 0);
        private static readonly SolidColorBrush ResolvedBrush = Frozen(255, 255, 0);

        /// <summary>
        /// Status names in order; <see cref="status_int"/> is an index into this list.
        /// </summary>
        public static readonly System.Collections.Generic.List<string> StatusNames = new System.Collections.Generic.List<string>
        { "New", "Active", "Reviewed", "Approved", "Resolved" };

        /// <summary>
        /// Index of <paramref name="status"/> within <see cref="StatusNames"/>.
        /// An unrecognised value maps to 0.
        /// </summary>
        public static int StatusIndex(string status)
        {
            // IndexOf is case-sensitive: "Reviewed" gives 2, while "reviewed" or "Closed" gives -1
            // and falls back to 0, the New entry.
            int i = StatusNames.IndexOf(status);
            return i >= 0 ? i : 0;
        }

        public static SolidColorBrush StatusBrush(string status)
        {
            // A null or unknown status falls to the New brush, matching StatusIndex's fallback to
            // 0, so an unrecognised status shows as New in both the index and the colour.
            switch (status)
            {
                case "Active": return ActiveBrush;
                case "Reviewed": return ReviewedBrush;
                case "Approved": return ApprovedBrush;
                case "Resolved": return ResolvedBrush;
                default: return NewBrush;
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private bool Set<T>(ref T field, T value,
            [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // The default comparer compares brushes by reference, so reapplying the same status
            // hands back the same shared brush and raises no Color notification; the return value
            // tells the caller whether anything changed.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            return true;
        }

        private int _asigneeInt;
        private string _status;
        private string _assigned;
        private SolidColorBrush _color;
        private int _statusInt;
        private bool _tiedToIssues;

        /// <summary>
        /// Applies a status and keeps the combo index and the colour in step with it.
        /// </summary>
        public void ApplyStatus(string status)
        {
            // Example: ApplyStatus("Closed") stores "Closed" in Status but sets status_int to 0
            // and the New brush, so for unknown names the text and the index disagree.
            Status = status;
            status_int = StatusIndex(status);
            Color = StatusBrush(status);
        }

        public string Name { get; set; }
        public Guid Guid { get; set; }   // raw .NET Guid, NOT Autodesk.Navisworks.Api.Guid
        public List<string> l_asignee { get; set; }

        public int asignee_int
        {
            get => _asigneeInt;
            set => Set(ref _asigneeInt, value);
        }

        /// <summary>
        /// This and the other auto-properties raise no PropertyChanged, so a bound view sees a
        /// later change only when it reads the item again.
        /// </summary>
        public Visibility visiblegroup { get; set; }

        public Visibility visiblesingle { get; set; }

        public string Status
        {
            get => _status;
            set => Set(ref _status, value);
        }

        public string Level { get; set; }
        public string GridIntersection { get; set; }
        public string Found { get; set; }
        public string Approved { get; set; }
        public string Approvedby { get; set; }

        public string Assigned
        {
            get => _assigned;
            set => Set(ref _assigned, value);
        }

        public string Clashpoint { get; set; }
        public string Zone { get; set; }
        public string Template { get; set; }
        public Autodesk.Navisworks.Api.Clash.ClashTest ClashTest { get; set; }

        public SolidColorBrush Color
        {
            get => _color;
            set => Set(ref _color, value);
        }

        public List<string> l_Status { get; set; }

        public int status_int
        {
            get => _statusInt;
            set => Set(ref _statusInt, value);
        }

        public Autodesk.Navisworks.Api.Clash.ClashResult ClashResult { get; set; }
        public Autodesk.Navisworks.Api.Clash.ClashResultGroup ClashResultGroup { get; set; }
        /// <summary>
        /// Computed on each read and never announced through PropertyChanged, so adding to Children
        /// does not by itself refresh a binding on HasChildren.
        /// </summary>
        public bool HasChildren => Children.Count > 0;

        public bool Tied_To_Issues
        {
            get => _tiedToIssues;
            set => Set(ref _tiedToIssues, value);
        }
        public ObservableCollection<ClashItem> Children { get; set; } = new ObservableCollection<ClashItem>();
    }
}
