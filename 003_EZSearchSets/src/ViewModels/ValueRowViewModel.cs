using System;
using EZSearchSets.Models;
using EZSearchSets.Utilities;

namespace EZSearchSets.ViewModels
{
    /// <summary>
    /// One property value the scan found.
    /// </summary>
    public sealed class ValueRowViewModel : ObservableObject
    {
        private readonly GenerateViewModel _owner;
        private bool _isSelected;
        // null means the row simply follows whatever the active naming profile says about the raw value.
        private string _customBaseName;
        private int _bundleSize;

        public ValueRowViewModel(PropertyValueInfo info, GenerateViewModel owner)
        {
            Info = info;
            _owner = owner;
        }

        public PropertyValueInfo Info { get; }

        public string Value => Info.IsBlank ? "(blank)" : Info.Value;

        public int ElementCount => Info.ElementCount;

        public bool IsBlank => Info.IsBlank;

        public string DataType => Info.DataType;

        // Blank rows can still be listed, but an Equals search cannot target an empty value.
        public bool CanCreate => !Info.IsBlank;

        public string RowToolTip => Info.IsBlank
            ? "Elements where the property exists but is empty. An Equals search cannot target blank values."
            : Info.Value + "  (" + Info.DataType + ")";

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Rows that cannot be created are never selected, so a blank row cannot be ticked.
                if (!CanCreate) value = false;
                // The owner is told only on a real change, so re-setting the same state does no
                // recount.
                if (SetProperty(ref _isSelected, value)) _owner.OnRowSelectionChanged();
            }
        }

        /// <summary>
        /// How many sets this row stands for; shown as a "×n" label when greater than one.
        /// </summary>
        public int BundleSize
        {
            get => _bundleSize;
            set
            {
                // The derived labels are raised only when the size actually changes.
                if (!SetProperty(ref _bundleSize, value)) return;
                OnPropertyChanged(nameof(IsBundled));
                OnPropertyChanged(nameof(BundleText));
            }
        }

        public bool IsBundled => _bundleSize > 1;

        public string BundleText => IsBundled ? "×" + _bundleSize : string.Empty;

        /// <summary>
        /// True while a custom base name replaces the one the naming profile produces.
        /// </summary>
        public bool HasCustomName => _customBaseName != null;

        /// <summary>
        /// The set name without prefix and suffix: the custom name if there is one, otherwise
        /// the formatted value.
        /// </summary>
        public string BaseName
        {
            get => _customBaseName ?? NameFormatter.FormatBase(Info.Value, _owner.Naming);
        }

        /// <summary>
        /// The full set name including prefix and suffix. Setting it strips the affixes back off;
        /// an empty name or one equal to the formatted value clears the custom name.
        /// </summary>
        public string SearchSetName
        {
            get => NameFormatter.ApplyAffixes(BaseName, _owner.Naming);
            set
            {
                string affixed = StripAffixes(value ?? string.Empty);
                string formatted = NameFormatter.FormatBase(Info.Value, _owner.Naming);
                // An edit that matches the generated name, or is emptied, goes back to following
                // the profile, so later profile changes reach this row again.
                _customBaseName = string.IsNullOrWhiteSpace(affixed) || affixed == formatted ? null : affixed;
                RefreshName();
                // SetCustomBaseName leaves this call out, so only edits made through the name
                // itself notify the owner.
                _owner.OnRowNameChanged();
            }
        }

        public void SetCustomBaseName(string baseName)
        {
            _customBaseName = string.IsNullOrWhiteSpace(baseName) ? null : baseName;
            RefreshName();
        }

        public void RefreshName()
        {
            OnPropertyChanged(nameof(SearchSetName));
            OnPropertyChanged(nameof(BaseName));
            OnPropertyChanged(nameof(HasCustomName));
        }

        /// <summary>
        /// Removes the profile's prefix and suffix from a full name, ignoring surrounding whitespace.
        /// </summary>
        private string StripAffixes(string name)
        {
            string prefix = _owner.Naming.Prefix ?? string.Empty;
            string suffix = _owner.Naming.Suffix ?? string.Empty;
            // Affixes are compared trimmed, because ApplyAffixes may trim the composed name. With
            // prefix "EZ - " and the name "EZ - Wall", "EZ -" is removed and the leftover " Wall"
            // is trimmed.
            string body = prefix.Trim();
            string tail = suffix.Trim();
            string s = name.Trim();

            // The matching is ordinal and case-sensitive, so a prefix typed in a different case
            // stays part of the name.
            if (body.Length > 0 && s.StartsWith(body)) s = s.Substring(body.Length);
            if (tail.Length > 0 && s.EndsWith(tail)) s = s.Substring(0, s.Length - tail.Length);
            return s.Trim();
        }
    }
}
