/*
 * Pairs an item with display text, an optional detail and a selection flag for checkbox binding.
 * The constructor writes the flag directly, so the initial selection raises neither
 * PropertyChanged nor SelectionChanged.
 */
using System;

namespace SELTELOR.ViewSheetManager.Core.Mvvm
{
    /// <summary>Wraps a value with a checkbox-bindable IsSelected flag.</summary>
    public sealed class SelectableItem<T> : ObservableObject
    {
        private bool _isSelected;

        public SelectableItem(T item, string display, string detail = null, bool isSelected = false)
        {
            Item = item;
            Display = display;
            Detail = detail;
            _isSelected = isSelected;
        }

        public T Item { get; }

        public string Display { get; }

        public string Detail { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // SelectionChanged follows PropertyChanged and fires only when the value actually
                // differs.
                if (SetProperty(ref _isSelected, value)) SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Raised when <see cref="IsSelected"/> changes.</summary>
        public event EventHandler SelectionChanged;

        public override string ToString() => Display;
    }
}
