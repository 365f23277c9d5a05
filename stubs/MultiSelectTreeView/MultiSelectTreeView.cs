// Stand-in for the MultiSelectTreeView control library (assembly MultiSelectTreeView, namespace
// System.Windows.Controls), which no registry serves here: a tree whose items can be selected
// several at a time, with only the members 002's windows use (SelectedItems, IsSelected, IsExpanded).
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace System.Windows.Controls
{
    public class MultiSelectTreeView : ItemsControl
    {
        public IList SelectedItems { get; } = new ObservableCollection<object>();

        protected override DependencyObject GetContainerForItemOverride() => new MultiSelectTreeViewItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is MultiSelectTreeViewItem;

        /// <summary>
        /// SelectedItems changes only through this call from a click, so setting IsSelected in code
        /// or by binding leaves the list as it was. A plain click also empties the list without
        /// turning IsSelected off on the other items. The library keeps the list and the items'
        /// IsSelected in step.
        /// </summary>
        internal void Select(MultiSelectTreeViewItem container, bool add)
        {
            object item = container.DataContext ?? container;
            if (!add)
            {
                SelectedItems.Clear();
            }
            if (container.IsSelected && !SelectedItems.Contains(item)) SelectedItems.Add(item);
            if (!container.IsSelected) SelectedItems.Remove(item);
        }
    }

    public class MultiSelectTreeViewItem : HeaderedItemsControl
    {
        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
            nameof(IsExpanded), typeof(bool), typeof(MultiSelectTreeViewItem),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            nameof(IsSelected), typeof(bool), typeof(MultiSelectTreeViewItem),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        protected override DependencyObject GetContainerForItemOverride() => new MultiSelectTreeViewItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is MultiSelectTreeViewItem;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            bool add = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            IsSelected = !add || !IsSelected;
            ItemsControl owner = ItemsControlFromItemContainer(this);
            while (owner != null && !(owner is MultiSelectTreeView)) owner = ItemsControlFromItemContainer(owner);
            (owner as MultiSelectTreeView)?.Select(this, add);
            e.Handled = true;
        }
    }
}
