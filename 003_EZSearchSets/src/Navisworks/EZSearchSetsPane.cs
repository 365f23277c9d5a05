/*
 * Hosts the tool as a Navisworks dock pane whose root panel shows either the WPF main view inside
 * an ElementHost or a lock screen, depending on the license. CreateControlPane picks the first
 * view and subscribes to license changes. Each change is marshalled to the UI thread and swaps the
 * content in place, while the lock screen's button retries the license check. DestroyControlPane
 * unsubscribes and disposes everything. Helpers raise or center the pane's window when it floats
 * and leave a docked pane alone.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using EZSearchSets.Utilities;
using EZSearchSets.ViewModels;
using EZSearchSets.Views;

namespace EZSearchSets.Navisworks
{
    /// <summary>
    /// Registered under the id held in PluginId, which the ribbon command uses to find this pane;
    /// the pane opens at 560 by 860 and can be resized.
    /// </summary>
    [Plugin("EZSearchSetsPane", "EZ", DisplayName = "EZ Search Set Generator")]
    [DockPanePlugin(560, 860, FixedSize = false)]
    public class EZSearchSetsPane : DockPanePlugin
    {
        public const string PluginId = "EZSearchSetsPane.EZ";

        /// <summary>
        /// Non-null only while the tool is shown; other methods test it to tell the tool from the
        /// lock screen.
        /// </summary>
        private ElementHost _host;
        private MainViewModel _viewModel;
        private Panel _root;
        /// <summary>
        /// Kept so the same delegate can be removed from the static event when the pane is
        /// destroyed.
        /// </summary>
        private EventHandler _licenseChanged;

        public override Control CreateControlPane()
        {
            _root = new Panel { Dock = DockStyle.Fill };

            // Only the silent check is used here; the prompting check runs from the ribbon command
            // or the sign-in button.
            if (Licensing.IsLicensedSilently())
                ShowTool();
            else
                ShowLocked();

            WatchLicense(_root);

            return _root;
        }

        // License changes while the pane is open show or take down the tool.
        // Marshalled onto the UI thread.
        private void WatchLicense(Panel root)
        {
            _licenseChanged = (s, e) =>
            {
                try
                {
                    // The event may be raised off the UI thread; BeginInvoke needs a created,
                    // undisposed handle, and a root without one ignores the change.
                    if (root.IsHandleCreated && !root.IsDisposed)
                        root.BeginInvoke(new Action(() => OnLicenseChanged(root)));
                }
                catch (InvalidOperationException)
                {
                    // Pane torn down between the check and the marshal.
                }
            };

            global::SELTELOR.Licensing.LicenseManager.LicenseChanged += _licenseChanged;
        }

        private void StopWatchingLicense()
        {
            if (_licenseChanged is null)
                return;

            global::SELTELOR.Licensing.LicenseManager.LicenseChanged -= _licenseChanged;
            _licenseChanged = null;
        }

        private void OnLicenseChanged(Panel root)
        {
            // Drops calls queued for a root that has since been disposed or replaced by a newer
            // pane.
            if (!ReferenceEquals(_root, root) || root.IsDisposed)
                return;

            bool licensed = Licensing.IsLicensedSilently();

            if (_host is not null && !licensed)
            {
                // Take down the tool in place and show the lock screen, then
                // dispose the old host.
                ElementHost old = _host;
                // The view model and field are cleared before ShowLocked, so ReplaceContent treats
                // the old host as an ordinary control.
                _viewModel?.Dispose();
                _viewModel = null;
                _host = null;

                ShowLocked();

                old.Dispose();

                global::SELTELOR.Licensing.LicensePrompt.NotifyAccessEnded(Licensing.ProductName);
            }
            else if (_host is null && licensed)
            {
                ShowTool();
            }
        }

        /// <summary>
        /// Does nothing before the pane exists or while the tool is already shown, and does not
        /// check the license itself.
        /// </summary>
        public void ShowToolIfLicensed()
        {
            if (_root is not null && _host is null)
                ShowTool();
        }

        private void ShowTool()
        {
            Control content;
            try
            {
                // A failure while building the view model or view shows a label pointing at the
                // log file instead of the tool.
                _viewModel = new MainViewModel();
                MainView view = new MainView { DataContext = _viewModel };
                _host = new ElementHost { Dock = DockStyle.Fill, Child = view };
                content = _host;
            }
            catch (Exception error)
            {
                Logger.Error("Could not create the EZ Search Sets pane", error);
                content = new Label
                {
                    Text = "EZ Search Sets could not start. See " + Utilities.AppPaths.LogFile,
                    Dock = DockStyle.Fill
                };
            }

            ReplaceContent(content);
            // Forces the host's handle once it is in the panel; skipped when creation failed and
            // _host stayed null.
            _host?.CreateControl();
        }

        private void ShowLocked()
        {
            // The message is docked at the top and is 48 pixels high; the button sits below it at
            // 56.
            var message = new Label
            {
                Text = "EZ Search Sets needs an active license on this computer.",
                Dock = DockStyle.Top,
                Height = 48,
                Padding = new Padding(12, 12, 12, 0)
            };

            var signIn = new Button
            {
                Text = "Sign in or check license",
                AutoSize = true,
                Left = 12,
                Top = 56
            };
            // Runs the prompting license check and shows the tool only on success; otherwise the
            // lock screen stays.
            signIn.Click += (s, e) =>
            {
                if (Licensing.Check())
                    ShowTool();
            };

            ReplaceContent(signIn, message);
        }

        private void ReplaceContent(params Control[] controls)
        {
            // Layout is suspended so the panel lays out once after all the swaps.
            _root.SuspendLayout();
            // Walks backwards so removing at index i does not shift controls not yet visited; each
            // removed control is disposed except the one _host refers to.
            for (int i = _root.Controls.Count - 1; i >= 0; i--)
            {
                Control existing = _root.Controls[i];
                _root.Controls.RemoveAt(i);
                if (!ReferenceEquals(existing, _host))
                    existing.Dispose();
            }

            foreach (Control control in controls)
                _root.Controls.Add(control);

            _root.ResumeLayout();
        }

        public override void DestroyControlPane(Control pane)
        {
            // Unsubscribing first keeps later license events from queuing work for this pane.
            StopWatchingLicense();
            _viewModel?.Dispose();
            _viewModel = null;
            // Disposing the pane also disposes its child controls, the host among them.
            pane?.Dispose();
            // With the fields cleared, ShowToolIfLicensed does nothing until a new pane is
            // created.
            _host = null;
            _root = null;
        }

        // Raises the pane's host window when the pane was already open.
        public void BringToFront() => BringHostToFront(_root);

        /// <summary>
        /// Raises and activates a floating pane's own form; any error is logged as a warning.
        /// </summary>
        public static void BringHostToFront(global::System.Windows.Forms.Control child)
        {
            try
            {
                Form host = child?.FindForm();
                if (host is null)
                {
                    return;
                }

                // A docked pane's form is the Navisworks main window; leave it as it is.
                if (host.Handle == global::Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle)
                {
                    return;
                }

                host.BringToFront();
                host.Activate();
            }
            catch (Exception error)
            {
                Logger.Warn("Could not bring the EZ Search Sets pane to the front", error);
            }
        }

        // Centers the pane's window on the monitor showing Navisworks. Called
        // only for the first open.
        public void CenterOnNavisworks()
        {
            // Example: a working area at 0,0 of 1920 by 1040 and a 560 by 860 window give a
            // location of 680, 90.
            Form host = _root?.FindForm();
            // A docked pane's form is the Navisworks main window; leave it where it is.
            if (host is null || host.Handle == global::Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle)
                return;

            // Uses the monitor that holds the Navisworks main window, not the one holding the
            // pane.
            System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromHandle(
                global::Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle);

            host.StartPosition = FormStartPosition.Manual;
            host.Location = new Point(
                screen.WorkingArea.Left + (screen.WorkingArea.Width - host.Width) / 2,
                screen.WorkingArea.Top + (screen.WorkingArea.Height - host.Height) / 2);
        }
    }
}
