/*
 * Registers a Navisworks event-watcher plugin that puts an EZ Search Sets button on a ribbon tab
 * that other add-ins can share, and keeps a wrapper around the ribbon's help host service.
 * OnLoaded and OnUnloading subscribe and unsubscribe the idle handler and install or remove the
 * wrapper. The idle handler reruns both steps at most every three seconds, so the button appears
 * once the ribbon exists and the wrapper is put back if it has been replaced. The wrapper sends F1
 * raised on the button's tooltip to the tutorial page and passes every other help request to the
 * service it wraps. The button's command checks the license, then loads, shows and positions the
 * dock pane.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Avw = global::Autodesk.Windows;
using EZSearchSets.Utilities;

namespace EZSearchSets.Navisworks
{
    [global::Autodesk.Navisworks.Api.Plugins.Plugin(
        "EZSearchSets",
        "EZ",
        DisplayName = "EZ Search Sets",
        ToolTip = "Generate Search Sets from model properties")]
    public class EZSearchSetsAddIn : global::Autodesk.Navisworks.Api.Plugins.EventWatcherPlugin
    {
        /// <summary>
        /// A tab with this id, or failing that one titled SharedTabTitle, is reused; EnsureButton
        /// creates a tab only when neither exists.
        /// </summary>
        public const string SharedTabId = "EZTab.EZ.EZTab";
        public const string SharedTabTitle = "EZ Add-Ins";
        public const string SharedPanelTitle = "Coordination Add-ins";
        public const string ButtonId = "EZ.EZSearchSetsButton";
        /// <summary>
        /// Id given to the panel EnsureButton creates when the tab has no panel titled
        /// SharedPanelTitle.
        /// </summary>
        private const string OwnPanelId = "EZ.EZSearchSets.Panel";

        /// <summary>
        /// Set on the first failure in OnIdle, so a failure that recurs on every later check is
        /// logged only once.
        /// </summary>
        private bool _loggedFailure;

        // The button's tooltip, kept so F1 raised on it can be recognised.
        private static global::Autodesk.Windows.RibbonToolTip _buttonToolTip;

        // The ribbon routes F1 through the host service. We replace that host
        // service with a pass-through that intercepts the button's help and opens
        // the tutorial page instead, while forwarding every other help request to
        // the original host service untouched.
        private static HelpHostService _helpService;
        /// <summary>
        /// Idle fires often; OnIdle does its work at most once per interval.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(3);
        private DateTime _nextCheck = DateTime.MinValue;
        private const string HelpUrl = "https://www.vendor-docs.example/en/tutorials/ez-search-sets";

        public override void OnLoaded()
        {
            global::Autodesk.Navisworks.Api.Application.Idle += OnIdle;
            InstallF1Help();
        }

        public override void OnUnloading()
        {
            global::Autodesk.Navisworks.Api.Application.Idle -= OnIdle;
            // The idle handler is detached first, so it cannot reinstall the help wrapper right
            // after it has been removed.
            RemoveF1Help();
        }

        private static void InstallF1Help()
        {
            Avw.IComponentHostService current = Avw.ComponentManager.HostService;

            // Do nothing if our service is already somewhere in the chain.
            for (Avw.IComponentHostService existing = current; existing is not null; existing = InnerOf(existing))
            {
                // The walk follows Inner properties down from the current service, so if another
                // wrapper now sits over ours, ours is still found and not wrapped again. After
                // RemoveF1Help clears the field, no non-null service matches, and a new wrapper is
                // installed.
                if (ReferenceEquals(existing, _helpService))
                {
                    return;
                }
            }

            // Wraps whatever service is current, which may be null; in that case HelpHostService
            // drops every request that is not the button's.
            _helpService = new HelpHostService(current);
            Avw.ComponentManager.HostService = _helpService;
            Logger.Info("F1 help service installed over " + (current?.GetType().FullName ?? "null") + ".");
        }

        private static void RemoveF1Help()
        {
            // The previous service is put back only when ours is still on top; if another service
            // now wraps ours, the chain is left as it is and only the field is cleared.
            if (_helpService is not null &&
                ReferenceEquals(Avw.ComponentManager.HostService, _helpService))
            {
                Avw.ComponentManager.HostService = _helpService.Inner;
            }

            _helpService = null;
        }

        // Services that wrap another one expose it through a public Inner
        // property, so walking up recognises them without naming their types.
        private static Avw.IComponentHostService InnerOf(Avw.IComponentHostService service) =>
            service.GetType().GetProperty(nameof(HelpHostService.Inner))?.GetValue(service)
            as Avw.IComponentHostService;

        /// <summary>
        /// Recognises the button's tooltip three ways: its content is the RibbonToolTip stored by
        /// CreateButton, its DataContext is the ribbon item with ButtonId, or the element it is
        /// placed on has that item as DataContext. A sender that is not a WPF ToolTip is rejected.
        /// </summary>
        private static bool IsButtonToolTip(object sender)
        {
            if (sender is not global::System.Windows.Controls.ToolTip toolTip)
            {
                return false;
            }

            if (_buttonToolTip is not null && ReferenceEquals(toolTip.Content, _buttonToolTip))
            {
                return true;
            }

            if (toolTip.DataContext is Avw.RibbonItem item && item.Id == ButtonId)
            {
                return true;
            }

            return (toolTip.PlacementTarget as global::System.Windows.FrameworkElement)?.DataContext is Avw.RibbonItem target
                && target.Id == ButtonId;
        }

        // Asks Navisworks to ignore the help request so only our page opens.
        // Reflection keeps the build independent of which Navisworks release
        // ships the switch, and a failure here is only logged.
        private static void SuppressNavisworksHelp()
        {
            try
            {
                // Takes the first loaded assembly that defines the type; if none does, or the type
                // lacks the property, nothing is set and nothing is logged.
                Type nwHelp = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("Autodesk.Navisworks.Gui.NWHelp", throwOnError: false))
                    .FirstOrDefault(t => t is not null);
                nwHelp
                    ?.GetProperty("IgnoreHelpRequest", BindingFlags.Static | BindingFlags.Public)
                    ?.SetValue(null, true);
            }
            catch (Exception error)
            {
                Logger.Warn("Could not suppress Navisworks help: " + error.Message);
            }
        }

        private void OnIdle(object sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            // Example: a check at 12.0 s sets the next one to 15.0 s, so Idle events at 12.5 s and
            // 14.9 s return here and the one at 15.1 s runs.
            if (now < _nextCheck)
            {
                return;
            }

            // Scheduled before the work, so a check that throws is retried only every three
            // seconds.
            _nextCheck = now + CheckInterval;

            try
            {
                // The ribbon may not exist yet early in startup; the help wrapper is checked
                // either way.
                if (Avw.ComponentManager.Ribbon is not null)
                {
                    EnsureButton();
                }

                // The host service may be swapped after we installed ours, so
                // reassert it on each check.
                InstallF1Help();
            }
            catch (Exception error)
            {
                if (_loggedFailure)
                {
                    return;
                }

                _loggedFailure = true;
                Logger.Error("Could not add the EZ Search Sets ribbon button", error);
            }
        }

        private static void EnsureButton()
        {
            Avw.RibbonControl ribbon = Avw.ComponentManager.Ribbon;

            Avw.RibbonTab tab = ribbon.Tabs.FirstOrDefault(t => t.Id == SharedTabId);
            // Matching by title as well picks up a tab created under another id.
            tab ??= ribbon.Tabs.FirstOrDefault(t => t.Title == SharedTabTitle);
            if (tab is null)
            {
                tab = new Avw.RibbonTab { Id = SharedTabId, Title = SharedTabTitle };
                ribbon.Tabs.Add(tab);
            }

            // Any panel already holding the button ends the call, so repeated idle checks add
            // nothing.
            if (tab.Panels.Any(p => p.Source?.Items.Any(i => i.Id == ButtonId) == true))
            {
                return;
            }

            // Reuses any panel with the shared title, whatever its id.
            Avw.RibbonPanel panel = tab.Panels.FirstOrDefault(p => p.Source?.Title == SharedPanelTitle);
            if (panel is null)
            {
                panel = new Avw.RibbonPanel
                {
                    Source = new Avw.RibbonPanelSource { Id = OwnPanelId, Title = SharedPanelTitle, Name = SharedPanelTitle }
                };
                tab.Panels.Add(panel);
            }

            panel.Source.Items.Add(CreateButton());
            Logger.Info("Ribbon button added to tab '" + tab.Title + "' (" + tab.Id + ").");
        }

        private static Avw.RibbonButton CreateButton()
        {
            // Images are looked up in an Images folder beside the add-in assembly.
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;

            var button = new Avw.RibbonButton
            {
                Id = ButtonId,
                Name = "EZ Search Sets",
                Text = "EZ Search Sets",
                ShowText = true,
                ShowImage = true,
                Size = Avw.RibbonItemSize.Large,
                Orientation = Orientation.Vertical,
                IsEnabled = true,
                IsVisible = true,
                KeyTip = "SS",
                CommandHandler = new ShowPaneCommand()
            };
            var toolTip = new Avw.RibbonToolTip
            {
                Title = "EZ Search Set Generator",
                Content = "Create Navisworks Search Sets from model property values, such as one set per MEP system. Close the pane with its X button.",
                HelpSource = new System.Uri(HelpUrl),
                HelpTopic = "Press F1 for help: www.vendor-docs.example/en/tutorials/ez-search-sets",
                IsHelpEnabled = true
            };
            // Static and overwritten on each call, so IsButtonToolTip matches the tooltip of the
            // most recently created button.
            _buttonToolTip = toolTip;
            button.ToolTip = toolTip;

            string largeImage = Path.Combine(assemblyDirectory, "Images", "ezsearchsets_32.png");
            string smallImage = Path.Combine(assemblyDirectory, "Images", "ezsearchsets_16.png");
            // A missing image file leaves that image unset rather than failing.
            if (File.Exists(smallImage))
            {
                button.Image = new BitmapImage(new Uri(smallImage));
            }

            if (File.Exists(largeImage))
            {
                button.LargeImage = new BitmapImage(new Uri(largeImage));
            }

            return button;
        }

        // Forwards help requests to the wrapped host service, except those raised
        // on the button's tooltip, which open the tutorial page instead.
        private sealed class HelpHostService : Avw.IComponentHostService
        {
            public HelpHostService(Avw.IComponentHostService inner)
            {
                Inner = inner;
            }

            public Avw.IComponentHostService Inner { get; }
            private static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(1);
            /// <summary>
            /// Static, so the one-second window still holds after the wrapper has been reinstalled
            /// as a new instance.
            /// </summary>
            private static DateTime _lastOpened = DateTime.MinValue;

            public void InvokeHelp(object sender)
            {
                if (IsButtonToolTip(sender))
                {
                    // Called before the repeat check, so Navisworks help is suppressed even for a
                    // request that opens nothing.
                    SuppressNavisworksHelp();

                    DateTime now = DateTime.UtcNow;
                    // Example: F1 at 5.0 s opens the page; a request at 5.6 s falls inside the
                    // window and returns; one at 6.2 s opens the page again, because only an
                    // opening moves _lastOpened.
                    if (now - _lastOpened < RepeatWindow)
                    {
                        return;
                    }

                    _lastOpened = now;
                    try
                    {
                        global::SELTELOR.Tutorials.TutorialHelp.Open();
                    }
                    catch (Exception error)
                    {
                        Logger.Error("Could not open the EZ Search Sets help page", error);
                    }
                    return;
                }

                // Every other request goes to the wrapped service; with no wrapped service it is
                // dropped.
                Inner?.InvokeHelp(sender);
            }
        }

        /// <summary>
        /// The button's command; it can always execute and checks the license before touching the
        /// pane.
        /// </summary>
        private sealed class ShowPaneCommand : ICommand
        {
            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter)
            {
                try
                {
                    // A failed license check ends the command before the pane is loaded.
                    if (!Licensing.Check())
                        return;

                    // Found by the pane's plugin id; a missing or disabled record is logged and
                    // ignored.
                    global::Autodesk.Navisworks.Api.Plugins.DockPanePluginRecord record =
                        global::Autodesk.Navisworks.Api.Application.Plugins
                            .FindPlugin(EZSearchSetsPane.PluginId) as
                        global::Autodesk.Navisworks.Api.Plugins.DockPanePluginRecord;

                    if (record is null || !record.IsEnabled)
                    {
                        Logger.Warn("Dock pane plugin EZSearchSetsPane.EZ not found or disabled.");
                        return;
                    }

                    // Read before LoadPlugin, because it later decides between centering the
                    // window and raising it.
                    bool firstOpen = record.LoadedPlugin is null;
                    if (firstOpen)
                        record.LoadPlugin();

                    if (record.LoadedPlugin is not EZSearchSetsPane pane)
                        return;

                    pane.Visible = true;
                    pane.ActivatePane();

                    // Check has just passed, so this builds the tool if the pane still has no
                    // host, replacing a lock screen left from an earlier failed check.
                    pane.ShowToolIfLicensed();

                    if (firstOpen)
                        pane.CenterOnNavisworks();
                    else
                        pane.BringToFront();
                }
                catch (Exception error)
                {
                    // Errors are logged and also shown to the user.
                    Logger.Error("Could not open EZ Search Sets", error);
                    ErrorPresenter.Show(error);
                }
            }
        }
    }
}
