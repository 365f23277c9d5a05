/*
 * Hooks the plug-in into the Navisworks ribbon and into its F1 help. On load it waits on
 * Application.Idle until the ribbon exists, then adds a panel with one large button to a tab that
 * it finds or creates by id; the button's command checks the licence and opens the dock pane. It
 * also wraps ComponentManager.HostService in a HelpHostService and re-checks that wrapper on Idle
 * at most every three seconds. With the wrapper in place, F1 over the button's tooltip opens the
 * tutorial and every other help request goes to the wrapped service. OnUnloading removes both Idle
 * handlers and puts the wrapped service back if the wrapper is still on top.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Autodesk.Windows;
using GarriRex.UI;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace GarriRex
{
    /// <summary>
    /// Registers the plug-in with Navisworks. The ribbon button and the pane lookup match the ids
    /// "EZ.GARRIREXButton" and "GarriRexPane.EZ" as plain strings, so renaming one of them means
    /// changing every match.
    /// </summary>
    [Plugin("EZ.GARRIREX", "EZ",
        ToolTip = "Open EZ 4D panel",
        DisplayName = "EZ 4D")]
    public class GarriRexAddInPlugin : EventWatcherPlugin
    {
        public const string _helpUrl = "https://www.docs.example/en/tutorials/4d";
        public const string LicenseProductId = "ez-4d";
        public const string LicenseProductName = "EZ 4D";
        private static HelpHostService _helpService;

        /// <summary>
        /// Goes through the licensing prompt class; Execute calls this before opening the pane and
        /// stops when it returns false.
        /// </summary>
        public static bool Check()
        {
            return SELTELOR.Licensing.LicensePrompt.EnsureEntitled(LicenseProductId, LicenseProductName);
        }

        /// <summary>
        /// Asks the licence manager directly instead of going through the prompt class that Check
        /// uses.
        /// </summary>
        public static bool IsLicensedSilently()
        {
            return SELTELOR.Licensing.LicenseManager.IsEntitled(LicenseProductId);
        }
        #region "events"
        public override void OnLoaded()
        {
            // Any exception from configuring licensing is swallowed so the ribbon and help hooks
            // below are still installed.
            try { SELTELOR.Licensing.LicenseManager.EnsureConfigured(); }
            catch { }
            // The ribbon may not exist yet when the plug-in loads, so the button is added from
            // Idle; Application_GuiCreated unsubscribes itself once it has run.
            Autodesk.Navisworks.Api.Application.Idle += Application_GuiCreated;
            InstallF1Help();
        }

        public override void OnUnloading()
        {
            Autodesk.Navisworks.Api.Application.Idle -= Application_GuiCreated;
            RemoveF1Help();
        }

        private static void InstallF1Help()
        {
            Autodesk.Navisworks.Api.Application.Idle += Application_IdleF1Help;
            EnsureF1Help();
        }

        private static void RemoveF1Help()
        {
            Autodesk.Navisworks.Api.Application.Idle -= Application_IdleF1Help;
            // Only restores the inner service when the wrapper is still the top of the chain; if
            // another service has wrapped it since, the chain is left as it is.
            if (_helpService != null && ComponentManager.HostService == _helpService)
                ComponentManager.HostService = _helpService.Inner;
            _helpService = null;
        }

        /// <summary>
        /// Starts at MinValue so the first Idle tick checks at once.
        /// </summary>
        private static DateTime _nextHelpCheck = DateTime.MinValue;

        private static void Application_IdleF1Help(object sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            if (now < _nextHelpCheck) return;
            // Throttle: a check at time t pushes the next one to t + 3 s, so Idle ticks in between
            // return early and skip the reflection walk.
            _nextHelpCheck = now.AddSeconds(3);
            // Re-checked on each throttled tick so the wrapper is put back if HostService is
            // replaced after load.
            EnsureF1Help();
        }

        private static void EnsureF1Help()
        {
            IComponentHostService current = ComponentManager.HostService;
            // Walks the chain from the current host service through each Inner property and stops
            // at null or at a service without one.
            for (IComponentHostService service = current; service != null; service = InnerOf(service))
            {
                if (service == _helpService)
                    return; // our wrapper is already in the chain.
            }
            // Wraps whatever is current, possibly null, so the wrapper becomes the new top and
            // forwards unhandled help to it.
            _helpService = new HelpHostService(current);
            ComponentManager.HostService = _helpService;
        }

        private static IComponentHostService InnerOf(IComponentHostService service)
        {
            // Reflection rather than a cast, so services of other types that expose a public Inner
            // property are followed too; a type without one ends the walk.
            var property = service.GetType().GetProperty("Inner");
            return property != null ? property.GetValue(service) as IComponentHostService : null;
        }

        // F1 over the plug-in's own ribbon button: open the tutorial. Every other
        // control gets the stock Navisworks help.
        private sealed class HelpHostService : IComponentHostService
        {
            /// <summary>
            /// Static, so the one-second debounce is shared by every wrapper instance, including
            /// ones created when the wrapper is reinstalled.
            /// </summary>
            private static DateTime _lastOpened = DateTime.MinValue;

            public HelpHostService(IComponentHostService inner) { Inner = inner; }

            public IComponentHostService Inner { get; }

            public void InvokeHelp(object sender)
            {
                // Anything that is not the button's tooltip goes to the wrapped service; with no
                // inner service the request is dropped.
                if (!IsButtonToolTip(sender))
                {
                    if (Inner != null) Inner.InvokeHelp(sender);
                    return;
                }

                // Never surface a Navisworks help window for this button.
                SuppressNavisworksHelp();
                DateTime now = DateTime.UtcNow;
                // Debounce: requests within one second of the last opening are ignored, e.g. calls
                // at 0.0 s and 0.4 s open the tutorial once, and a third at 1.2 s opens it again.
                if (now - _lastOpened < TimeSpan.FromSeconds(1))
                    return;
                _lastOpened = now;
                // Failures while opening the tutorial are swallowed so a help request never throws
                // into the host.
                try { SELTELOR.Tutorials.TutorialHelp.Open(null); }
                catch { }
            }
        }
        private static bool IsButtonToolTip(object sender)
        {
            // Only a WPF ToolTip sender can match; any other sender returns false.
            System.Windows.Controls.ToolTip tip = sender as System.Windows.Controls.ToolTip;
            if (tip == null)
                return false;

            // The tooltip's own DataContext is checked first, then the DataContext of the element
            // it is placed on; either must be a ribbon item with the button id.
            RibbonItem itemFromContext = tip.DataContext as RibbonItem;
            if (itemFromContext != null && itemFromContext.Id == "EZ.GARRIREXButton")
                return true;

            FrameworkElement target = tip.PlacementTarget as FrameworkElement;
            return target != null
                && target.DataContext is RibbonItem itemFromTarget
                && itemFromTarget.Id == "EZ.GARRIREXButton";
        }
        private static void SuppressNavisworksHelp()
        {
            try
            {
                // The help type is found by name through reflection across every loaded assembly,
                // and the loop stops at the first assembly that defines it.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type helpType = assembly.GetType("Autodesk.Navisworks.Gui.NWHelp", false);
                    if (helpType == null) continue;
                    // Sets the static IgnoreHelpRequest property to true; if the type or property
                    // is absent nothing happens, and any reflection error is swallowed.
                    helpType.GetProperty("IgnoreHelpRequest")?.SetValue(null, true);
                    break;
                }
            }
            catch { }
        }

        private void ComponentManager_UIElementActivated(object sender, UIElementActivatedEventArgs e)
        {
            if (e != null && e.Item != null && e.Item.Id != null && e.Item.Id == "EZ.GARRIREXButton")
            {

                System.Windows.Forms.MessageBox.Show(e.Item.Id + " is clicked!");
            }
        }
        #endregion


        //create the Ribbon button
        #region "buttons"
        private void Create_Button(Autodesk.Windows.RibbonTab Tab)
        {
            Autodesk.Windows.RibbonPanel Plugin_panel = new Autodesk.Windows.RibbonPanel();

            Autodesk.Windows.RibbonPanelSource showSource = new Autodesk.Windows.RibbonPanelSource();
            // Application_GuiCreated matches panels by this id, so a tab that already holds this
            // panel is not given a second one.
            showSource.Id = "EZ.GARRIREX";
            showSource.Name = "4D Add-ins";
            showSource.Tag = "4D Add-ins";
            showSource.Title = "4D Add-ins";
            Plugin_panel.Source = showSource;

            Autodesk.Windows.RibbonButton showButton = new Autodesk.Windows.RibbonButton();
            showButton.IsEnabled = true;
            showButton.IsVisible = true;

            // Images are read from an Images folder beside the plug-in assembly, resolved from its
            // location at run time.
            string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            showButton.Image = new BitmapImage(new Uri(Path.Combine(pluginDir, @"Images\garrirex_16.png")));
            showButton.LargeImage = new BitmapImage(new Uri(Path.Combine(pluginDir, @"Images\garrirex_32.png")));
            showButton.ShowImage = true;
            showButton.Size = Autodesk.Windows.RibbonItemSize.Large;
            showButton.ShowText = true;
            showButton.ResizeStyle = Autodesk.Windows.RibbonItemResizeStyles.ImageAndText;

            showButton.Id = "EZ.GARRIREXButton";
            showButton.Name = "EZ 4D Helper";
            showButton.Text = "EZ 4D Helper";
            showButton.HelpSource = new System.Uri(_helpUrl);

            showButton.KeyTip = "EZ 4D Helper";
            Autodesk.Windows.RibbonToolTip Tip_Help = new Autodesk.Windows.RibbonToolTip();
            Tip_Help.Title = "EZ 4D Helper";
            Tip_Help.Content = "Visualise and animate your construction schedule directly in Navisworks.";
            Tip_Help.HelpSource = new Uri(_helpUrl);
            Tip_Help.HelpTopic = "Press F1 for help: www.docs.example/en/tutorials/4d";
            Tip_Help.IsHelpEnabled = true;
            showButton.ToolTip = Tip_Help;

            showButton.Orientation = System.Windows.Controls.Orientation.Vertical;

            Plugin_panel.Source.Items.Add(showButton);

            // Execute acts only when its parameter is a ribbon item carrying the id set above.
            showButton.CommandHandler = new GarriRexCommand();

            Tab.Panels.Add(Plugin_panel);
        }
        #endregion
        private void Application_GuiCreated(object sender, EventArgs e)
        {
            // Until the ribbon exists the handler returns and stays subscribed, so it runs again
            // on the next Idle tick.
            if (Autodesk.Windows.ComponentManager.Ribbon == null) return;
            // Unsubscribing before the work makes the rest run once.
            Autodesk.Navisworks.Api.Application.Idle -= Application_GuiCreated;
            // Set to true when the tab id is found; only when it stays false is a new tab created
            // below.
            bool tabNotFound = false;
            foreach (Autodesk.Windows.RibbonTab tab in Autodesk.Windows.ComponentManager.Ribbon.Tabs)
            {
                if (tab.Id == "EZTab.EZ.EZTab")
                {
                    tabNotFound = true;

                    Autodesk.Windows.RibbonPanel garrirexPanel = null;
                    foreach (Autodesk.Windows.RibbonPanel panel in tab.Panels)
                    {
                        // The panel is added only if no panel with this source id is already on
                        // the tab.
                        if (panel.Source?.Id == "EZ.GARRIREX")
                        {
                            garrirexPanel = panel;
                            break;
                        }
                    }

                    if (garrirexPanel == null)
                    {
                        Create_Button(tab);
                    }
                }
            }

            if (!tabNotFound)
            {
                // No tab with this id exists yet, so one is created, added to the ribbon and given
                // the panel.
                Autodesk.Windows.RibbonTab newTab = new Autodesk.Windows.RibbonTab();
                newTab.Id = "EZTab.EZ.EZTab";
                newTab.Title = "EZ Add-Ins";

                Autodesk.Windows.ComponentManager.Ribbon.Tabs.Add(newTab);

                Create_Button(newTab);
            }
        }
        private void Application_GuiDestroying(object sender, EventArgs e)
        {
        }
        #region "ribbon commands"

        /// <summary>
        /// Opens the EZ 4D dock pane from the ribbon button.
        /// </summary>
        public class GarriRexCommand : ICommand
        {

            public bool CanExecute(object parameter)
            {

                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                if(parameter is RibbonItem rbi)
                {
                    if (rbi.Id == "EZ.GARRIREXButton")
                    {
                        if (!GarriRexAddInPlugin.Check()) return;
                        // The pane is looked up by its plug-in id; a missing record ends with a
                        // message box.
                        DockPanePluginRecord paneRecord = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("GarriRexPane.EZ") as DockPanePluginRecord;
                        if (paneRecord == null)
                        {
                            System.Windows.Forms.MessageBox.Show("The EZ-4D dock pane could not be found. Check the plug-in installation.");
                            return;
                        }

                        // LoadPlugin returns the pane instance, cast to GarriRexPane to reach its
                        // own methods; the pane is then activated, its tool shown subject to the
                        // licence, and centred.
                        DockPanePlugin paneInstance = paneRecord.LoadPlugin();
                        GarriRexPane pane = (GarriRexPane)paneInstance;
                        pane.ActivatePane();
                        pane.ShowToolIfLicensed();
                        pane.CenterDockPane();
                    }
                }
            }
        }
        #endregion
    }
}
