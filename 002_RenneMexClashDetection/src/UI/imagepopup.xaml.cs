/*
 * Shows a single image in a WPF window, either from a bitmap the caller already built or by
 * loading one from a URI string, and closes the window on Escape. Both constructors load shared
 * appearance resources before InitializeComponent and then make the Navisworks main window the
 * owner. A failed image load or a failed owner attachment is logged and does not throw, so the
 * window still opens.
 */
using System;
using System.Windows.Media.Imaging;
using Autodesk.Navisworks.Api;
using RenneMex.UI;

namespace RenneMex.Clash_Detection.UI
{
    /// <summary>
    /// Image popup, shown as a child window of Navisworks.
    /// </summary>
    public partial class ImagePopup : System.Windows.Window
    {
        public ImagePopup(BitmapImage bmp)
        {
            AppearanceResources.EnsureLoaded();
            InitializeComponent();
            KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
            img.Source = bmp;
            HookNavisworksOwner();
        }

        public ImagePopup(string url)
        {
            AppearanceResources.EnsureLoaded();
            InitializeComponent();
            KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole image during EndInit, so nothing stays open on the source
                // after the constructor returns.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(url);
                bi.EndInit();
                img.Source = bi;
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
            HookNavisworksOwner();
        }

        private void HookNavisworksOwner()
        {
            try
            {
                new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle;
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }
    }
}
