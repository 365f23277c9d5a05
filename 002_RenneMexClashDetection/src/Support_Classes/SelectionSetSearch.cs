/*
 * Defines view-model nodes for checkable lists and for trees of saved selection sets and model
 * items, plus a simple filter triple. Each node implements INotifyPropertyChanged so views can
 * track selection and expansion. SelectionItem wraps a SavedItem and SelectionModelItem wraps a
 * ModelItem. Both hold a fixed parent link and an observable child collection, and these together
 * form the tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop.ComApi;
using RenneMex.Clash_Detection.UI;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>
    /// Represents an item in a multi-select tree view.
    /// </summary>
    public class SelectableValue : INotifyPropertyChanged
    {
        public string Name { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Raises a change on every assignment, even when the value is unchanged, whereas
                // the tree nodes below compare first.
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class SelectableValue_CM : INotifyPropertyChanged
    {
        public string Name { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        // INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Virtual so a derived type can intercept or add notifications; in this class it is the
        /// only path that raises PropertyChanged.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class Filter
    {
        public string Property { get; set; }
        public string Condition { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Joins the three parts with single spaces, so a null part leaves an empty slot: Property
        /// "Level", Condition "equals" and a null Value give "Level equals ".
        /// </summary>
        public string Display => $"{Property} {Condition} {Value}";
    }

    /// <summary>
    /// Represents a Selection Set item in a multi-select tree view.
    /// </summary>
    public class SelectionItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the parent of this item.
        /// </summary>
        public readonly SelectionItem parent;

        /// <summary>
        /// Gets or sets the display name of the item.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the associated selection set
        /// </summary>
        public SavedItem Set { get; set; }

        /// <summary>
        /// Gets the children of this item.
        /// </summary>
        public ObservableCollection<SelectionItem> Children { get; set; } = new ObservableCollection<SelectionItem>();

        /// <summary>
        /// The parent is fixed here and is null for a root. Adding the node to a Children
        /// collection does not set it, so the caller keeps it consistent with the collection the
        /// node sits in.
        /// </summary>
        public SelectionItem(SelectionItem parent)
        {
            this.parent = parent;
        }

        private bool isExpanded;
        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                // Compares before assigning, so setting the same value raises no notification.
                if (value != isExpanded)
                {
                    isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        private bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                // Same compare-first rule as IsExpanded: only a real change is announced.
                if (value != isSelected)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Plain properties that raise no change, so a view picks up new values only when it
        /// rebinds the item.
        /// </summary>
        public Visibility visiblefind { get; set; }
        public Visibility visiblemodel { get; set; }
        public BitmapImage Image { get; set; }
        /// <summary>
        /// Computed from Children on each read and never announced, so a view bound to it does not
        /// refresh when children are added later.
        /// </summary>
        public bool HasChildren => Children.Count > 0;
    }
    public class SelectionModelItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the parent of this item.
        /// </summary>
        public readonly SelectionModelItem parent;

        /// <summary>
        /// Gets or sets the display name of the item.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the associated model item
        /// </summary>
        public ModelItem Model { get; set; }

        /// <summary>
        /// Gets the children of this item.
        /// </summary>
        public ObservableCollection<SelectionModelItem> Children { get; set; } = new ObservableCollection<SelectionModelItem>();

        /// <summary>
        /// Same parent rule as SelectionItem: set once here, and null at the root.
        /// </summary>
        public SelectionModelItem(SelectionModelItem parent)
        {
            this.parent = parent;
        }

        private bool isExpanded;
        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                if (value != isExpanded)
                {
                    isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        private bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (value != isSelected)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// As in SelectionItem, these raise no change notification.
        /// </summary>
        public Visibility visiblefind { get; set; }
        public Visibility visiblemodel { get; set; }
        public BitmapImage Image { get; set; }
        /// <summary>
        /// Same as SelectionItem.HasChildren: recomputed on each read and never announced.
        /// </summary>
        public bool HasChildren => Children.Count > 0;
    }
}
