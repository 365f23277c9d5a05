/*
 * Summarises one clash test for a bound list: the total and the per-status counts raise
 * PropertyChanged through Set when they change, while Name, Status, Guid and Test are plain
 * properties that notify nothing.
 */
using System;
using System.ComponentModel;
namespace RenneMex.Clash_Detection.Support_Classes
{
    public class ClashTestItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // An equal value returns early, so assigning the same count again raises no event.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Name { get; set; }
        public string Status { get; set; }
        public Guid Guid { get; set; } // keep as .NET Guid, consistent with ClashItem
        /// <summary>
        /// Every counter starts at 0, and nothing here ties Clashes to the sum of the status
        /// counts.
        /// </summary>
        private int _clashes, _new, _active, _reviewed, _approved, _resolved;
        public int Clashes { get => _clashes; set => Set(ref _clashes, value); }
        public int New { get => _new; set => Set(ref _new, value); }
        public int Active { get => _active; set => Set(ref _active, value); }
        public int Reviewed { get => _reviewed; set => Set(ref _reviewed, value); }
        public int Approved { get => _approved; set => Set(ref _approved, value); }
        public int Resolved { get => _resolved; set => Set(ref _resolved, value); }
        public Autodesk.Navisworks.Api.Clash.ClashTest Test { get; set; }
    }
}
