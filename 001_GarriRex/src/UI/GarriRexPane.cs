/*
 * Hosts the WPF tool window in a dockable Navisworks pane and swaps it for a sign-in view
 * depending on license state. CreateControlPane builds one root panel, fills it with the tool or
 * the locked view, and subscribes to license change events. Those events are marshalled onto the
 * panel's UI thread, where OnLicenseChanged switches views only when the state differs from what
 * is shown. The tool view is recognised as a panel whose only child is an ElementHost. Every swap
 * goes through DisposeChildren, and DestroyControlPane unsubscribes before disposing the panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace GarriRex.UI
{
    [Plugin("GarriRexPane", "EZ", DisplayName = "EZ 4D")]
    [DockPanePlugin(500, 900, FixedSize = false)]
    public class GarriRexPane : DockPanePlugin
    {
        /// <summary>
        /// Holds the panel from the latest CreateControlPane until DestroyControlPane clears it.
        /// OnLicenseChanged compares against it to ignore events meant for an older panel.
        /// </summary>
        public Control _controlPane = null;
        /// <summary>
        /// Kept so that exactly the same delegate can be removed from the static event when the
        /// pane is destroyed.
        /// </summary>
        private EventHandler _licenseChanged;

        public override Control CreateControlPane()
        {
            Panel pane = new Panel { Dock = DockStyle.Fill };
            _controlPane = pane;

            if (GarriRexAddInPlugin.IsLicensedSilently()) ShowTool(pane);
            else ShowLocked(pane);
            WatchLicense(pane);
            return pane;
        }

        private void WatchLicense(Panel root)
        {
            _licenseChanged = (s, e) =>
            {
                try
                {
                    // Skips events that arrive before the handle exists or after disposal, because
                    // BeginInvoke needs a live handle. The catch covers the handle being destroyed
                    // between the check and the call.
                    if (root.IsHandleCreated && !root.IsDisposed)
                        root.BeginInvoke(new Action(() => OnLicenseChanged(root)));
                }
                catch (InvalidOperationException) { }
            };
            SELTELOR.Licensing.LicenseManager.LicenseChanged += _licenseChanged;
        }

        private void StopWatchingLicense()
        {
            if (_licenseChanged == null) return;
            SELTELOR.Licensing.LicenseManager.LicenseChanged -= _licenseChanged;
            _licenseChanged = null;
        }

        private void OnLicenseChanged(Panel root)
        {
            // Ignores stale panels. Only two transitions act: tool shown but no longer licensed
            // gives the locked view plus a notice, and locked but now licensed gives the tool.
            // Matching states do nothing, so repeated events are harmless.
            if (!ReferenceEquals(_controlPane, root) || root.IsDisposed) return;
            bool hasTool = root.Controls.Count == 1 && root.Controls[0] is ElementHost;
            bool licensed = GarriRexAddInPlugin.IsLicensedSilently();
            if (hasTool && !licensed)
            {
                ShowLocked(root);
                SELTELOR.Licensing.LicensePrompt.NotifyAccessEnded("EZ 4D");
            }
            else if (!hasTool && licensed)
            {
                ShowTool(root);
            }
        }

        public void ShowToolIfLicensed()
        {
            // Does nothing when no pane exists or the tool is already shown; it does not check the
            // license itself.
            if (_controlPane is Panel root
                && !(root.Controls.Count == 1 && root.Controls[0] is ElementHost))
                ShowTool(root);
        }

        private void ShowTool(Panel root)
        {
            var window = new GarriRexWindow();
            window.ParentDock = this;
            var host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = window
            };

            // Layout stays suspended while old children are disposed and the host is added.
            // CreateControl then forces the host and its WPF content to be created now rather than
            // on first display.
            root.SuspendLayout();
            DisposeChildren(root);
            root.Controls.Add(host);
            root.ResumeLayout();
            host.CreateControl();
        }

        private void ShowLocked(Panel root)
        {
            var label = new Label
            {
                Text = "EZ 4D needs an active license on this computer.",
                Dock = DockStyle.Top,
                Height = 48,
                Padding = new Padding(12, 12, 12, 0)
            };
            var button = new Button { Text = "Sign in or check license", AutoSize = true, Left = 12, Top = 56 };
            button.Click += (s, e) =>
            {
                // Only a true result from Check swaps in the tool; a false result leaves the
                // locked view in place.
                if (GarriRexAddInPlugin.Check()) ShowTool(root);
            };

            root.SuspendLayout();
            DisposeChildren(root);
            root.Controls.Add(button);
            root.Controls.Add(label);
            root.ResumeLayout();
        }

        private static void DisposeChildren(Panel root)
        {
            // Walks backwards because RemoveAt shifts later indexes. Each child is detached before
            // disposal, and a hosted tool window gets Shutdown called before its host is disposed.
            for (int i = root.Controls.Count - 1; i >= 0; i--)
            {
                Control child = root.Controls[i];
                root.Controls.RemoveAt(i);
                if (child is ElementHost host && host.Child is GarriRexWindow window) window.Shutdown();
                child.Dispose();
            }
        }

        public override void DestroyControlPane(Control pane)
        {
            // Unsubscribing first keeps a late license event from queuing work for the panel being
            // torn down.
            StopWatchingLicense();
            if (pane is Panel root) DisposeChildren(root);
            pane.Dispose();
            _controlPane = null;
        }
        public void CenterDockPane()
        {
            // Centering runs through BeginInvoke, which needs a handle. Without one, the call
            // waits for HandleCreated, and the handler removes itself so it fires only once.
            if (_controlPane == null) return;

            if (_controlPane.IsHandleCreated)
            {
                _controlPane.BeginInvoke(new Action(CenterHostForm));
            }
            else
            {
                EventHandler onCreated = null;
                onCreated = (s, e) =>
                {
                    _controlPane.HandleCreated -= onCreated;
                    _controlPane.BeginInvoke(new Action(CenterHostForm));
                };
                _controlPane.HandleCreated += onCreated;
            }
        }

        // Centres the floating host form on the monitor that holds Navisworks' main window
        // by setting its Location directly.
        private void CenterHostForm()
        {
            if (_controlPane == null) return;

            Form host = _controlPane.FindForm();
            if (host == null) return;

            IntPtr mainHandle = Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle;
            // Leaves the form alone when the pane sits in the main window's own form.
            if (host.Handle == mainHandle) return;

            Rectangle wa = Screen.FromHandle(mainHandle).WorkingArea;
            host.StartPosition = FormStartPosition.Manual;
            // A 1920x1040 working area at 0,0 with an 800x600 form gives (560, 220). Math.Max pins
            // a form larger than the area to its top-left corner.
            host.Location = new Point(wa.Left + Math.Max(0, (wa.Width - host.Width) / 2),
                                      wa.Top + Math.Max(0, (wa.Height - host.Height) / 2));
        }

        internal readonly GarriRex.Services.GroupingSortingService Sorter = new GarriRex.Services.GroupingSortingService();
    }

    /// <summary>
    /// Wraps a WPF Color in a new solid brush and unwraps a brush back to its color. Any other
    /// input returns Binding.DoNothing, so the target keeps its current value instead of receiving
    /// null.
    /// </summary>
    public class ColorToBrushConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is System.Windows.Media.Color color
                ? (object)new System.Windows.Media.SolidColorBrush(color)
                : System.Windows.Data.Binding.DoNothing;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is System.Windows.Media.SolidColorBrush brush
                ? (object)brush.Color
                : System.Windows.Data.Binding.DoNothing;
        }
    }
}
