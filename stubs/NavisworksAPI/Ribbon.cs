// Stand-in for the ribbon types of Autodesk.Windows (AdWindows) that the Navisworks add-ins use.
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public interface IComponentHostService
    {
        void InvokeHelp(object sender);
    }

    public static class ComponentManager
    {
        /// <summary>
        /// This stays null until something sets it in this stub, while in AdWindows the ribbon
        /// comes from the host.
        /// </summary>
        public static RibbonControl Ribbon { get; set; }
        public static IComponentHostService HostService { get; set; }
    }

    public class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; }
        public object Tag { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public enum RibbonItemSize { Standard, Large }

    [Flags]
    public enum RibbonItemResizeStyles { NoResize = 0, HideText = 1, ChangeSize = 2, Collapse = 4, ImageAndText = 8 }

    public class UIElementActivatedEventArgs : EventArgs
    {
        public RibbonItem Item { get; set; }
    }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public string KeyTip { get; set; }
        public object ToolTip { get; set; }
        public Uri HelpSource { get; set; }
        public RibbonItemResizeStyles ResizeStyle { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public Orientation Orientation { get; set; } = Orientation.Horizontal;
        public ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public Uri HelpSource { get; set; }
        public string HelpTopic { get; set; }
        public bool IsHelpEnabled { get; set; }
    }
}
