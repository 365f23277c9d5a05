/*
 * Registers a Navisworks add-in whose ribbon commands open WPF panels hosted in dock panes, and
 * runs each command only after a license check that may prompt the user. Each dock pane builds its
 * hosted control only when the license is already present, and otherwise shows an explanatory
 * label. Live panes subscribe to license changes through WatchPane, which disables or re-enables
 * them on the UI thread, and each pane unsubscribes when it is destroyed. The clash pane also
 * stores its floating window size in DPI-independent units and reapplies it each time it lands in
 * a new top-level form. A small cache keeps the last successful verification time in a per-user
 * encrypted file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Plugins;
using Newtonsoft.Json;
using RenneMex.UI;
using RenneMex.Clash_Detection.UI;
using SELTELOR.Licensing;
using Application = Autodesk.Navisworks.Api.Application;
using Properties = RenneMex.Properties;


namespace RenneMex.Navisworks
{
    /// <summary>
    /// The command names declared here are the keys matched by ExecuteCommand and
    /// TryShowCommandHelp, so renaming one means changing both switches.
    /// </summary>
    [Plugin("EZTab", "EZ", DisplayName = "EZ Tab"), RibbonLayout("CustomTab.xaml"), RibbonTab("EZTab"),
        Command("EZ_Navigation", Icon = "Ez_Navigation_16.png",
            LargeIcon = "Ez_Navigation_32.png",
            ToolTip = "Change the navigation of Navisworks",
            DisplayName = "EZ Navigation"
            ),
        Command("EZ_Manager", Icon = "EZ_Manager.png",
            LargeIcon = "EZ_Manager_32x32.png",
            ToolTip = "Power your clash management in Navisworks!",
            DisplayName = "EZ Clash Manager"
            ),
        Command("EZ_Issues", Icon = "Issue_Transparent_16.png",
            LargeIcon = "Issue_Transparent_32.png",
            ToolTip = "Power your clash management in Navisworks!",
            DisplayName = "EZ Issue Viewer"),
        Command("GARRIREX", ToolTip = "Open the EZ 4D panel to create progressive 4D viewpoints", DisplayName = "EZ 4D")]
    public class WalkthruAddIn : CommandHandlerPlugin
    {
        /// <summary>
        /// CheckEntitlement appends "webservices/..." directly to this value, so it must keep its
        /// trailing slash.
        /// </summary>
        public const string _baseApiUrl = "https://apps.autodesk.com/";
        public const string _appId = "YOUR_APP_ID";

        public static bool isValid = false;
        private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);
        private static readonly TimeSpan FailedCheckCooldown = TimeSpan.FromSeconds(30);
        private static DateTime _lastFailedCheckUtc = DateTime.MinValue;
        /// <summary>
        /// One shared client with a 10-second timeout serves every entitlement check. A timeout
        /// surfaces as an exception from CheckEntitlement rather than as a response.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _licenseClient = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
        /// <summary>
        /// Static, so the one-minute throttle on the access-ended notice applies across all watched
        /// panes, not per pane.
        /// </summary>
        private static DateTime _lastAccessEndedNotice = DateTime.MinValue;

        /// <summary>
        /// Token returned by WatchPane. Disposing it removes the handler from LicenseChanged once,
        /// and later Dispose calls do nothing because the handler field is cleared.
        /// </summary>
        private sealed class LicenseWatch : IDisposable
        {
            private EventHandler _handler;

            public LicenseWatch(EventHandler handler)
            {
                _handler = handler;
            }

            public void Dispose()
            {
                if (_handler == null)
                    return;
                LicenseManager.LicenseChanged -= _handler;
                _handler = null;
            }
        }

        public Default_Controls dlg;
        public ClashManager clg;

        /// <summary>
        /// Used both as the licensing product key and as the help topic key for the EZ_Manager
        /// command.
        /// </summary>
        public const string LicenseProductId = "ez-clash-manager";
        public const string LicenseProductName = "EZ Clash Manager";

        /// <summary>
        /// Builds the query with both ids escaped, performs a blocking GET, and deserializes the
        /// JSON body. A non-success status throws from EnsureSuccessStatusCode. A null userId or
        /// appId makes Uri.EscapeDataString throw before any request is sent.
        /// </summary>
        public static EntitlementResponse CheckEntitlement(string appId, string userId)
        {
            // OR-ing adds TLS 1.2 to the process-wide protocol set without removing protocols
            // already enabled. This affects every ServicePointManager-based connection in the
            // process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string url =
                $"{_baseApiUrl}webservices/checkentitlement?userid={Uri.EscapeDataString(userId)}" +
                $"&appid={Uri.EscapeDataString(appId)}";

            // The async work runs on the thread pool and the caller blocks on it.
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException.
            string responseBody = System.Threading.Tasks.Task.Run(async () =>
            {
                using (HttpResponseMessage response = await _licenseClient.GetAsync(url)
                    .ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }).GetAwaiter().GetResult();

            // Json.NET matches property names case-insensitively by default. A missing "IsValid"
            // field therefore leaves it false, and an empty body yields null.
            return JsonConvert.DeserializeObject<EntitlementResponse>(responseBody);
        }

        [Serializable]
        public class EntitlementResponse
        {
            public string UserId { get; set; }
            public string AppId { get; set; }
            public bool IsValid { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Maps help requests for three commands to tutorial keys. GARRIREX and any unknown name
        /// fall through to the base handler.
        /// </summary>
        public override bool TryShowCommandHelp(string name)
        {
            switch (name)
            {
                case "EZ_Navigation":
                    SELTELOR.Tutorials.TutorialHelp.Open("ez-navigation");
                    return true;
                case "EZ_Manager":
                    SELTELOR.Tutorials.TutorialHelp.Open(LicenseProductId);
                    return true;
                case "EZ_Issues":
                    SELTELOR.Tutorials.TutorialHelp.Open("ez-issue-viewer");
                    return true;
                default:
                    return base.TryShowCommandHelp(name);
            }
        }

        /// <summary>
        /// May show a sign-in prompt, so it is used only when the user runs a command. The panes
        /// and the license watcher use the silent CheckWithoutPrompt.
        /// </summary>
        public static bool Check()
        {
            return LicensePrompt.EnsureEntitled(LicenseProductId, LicenseProductName);
        }

        public static bool CheckWithoutPrompt()
        {
            return LicenseManager.IsEntitled(LicenseProductId);
        }

        // Disables a pane when the license is revoked and re-enables it when the license is restored.
        public static IDisposable WatchPane(Control pane)
        {
            // LicenseChanged may be raised off the UI thread, so the handler only queues work onto
            // the pane's thread. The InvalidOperationException catch covers a handle being
            // destroyed between the check and BeginInvoke.
            EventHandler handler = (s, e) =>
            {
                try
                {
                    if (!pane.IsHandleCreated || pane.IsDisposed) return;
                    pane.BeginInvoke(new Action(() =>
                    {
                        // The pane can be disposed after the work is queued but before it runs.
                        if (pane.IsDisposed) return;
                        bool allowed = CheckWithoutPrompt();
                        // Only state transitions act: losing the license disables the pane and
                        // shows a notice, and regaining it re-enables the pane silently. For
                        // example, if three panes are disabled by the same revocation, the first
                        // one shows the notice and the other two are suppressed because they fall
                        // within the same minute.
                        if (pane.Enabled && !allowed)
                        {
                            pane.Enabled = false;
                            if (DateTime.UtcNow - _lastAccessEndedNotice > TimeSpan.FromMinutes(1))
                            {
                                _lastAccessEndedNotice = DateTime.UtcNow;
                                LicensePrompt.NotifyAccessEnded(LicenseProductName);
                            }
                        }
                        else if (!pane.Enabled && allowed)
                        {
                            pane.Enabled = true;
                        }
                    }));
                }
                catch (InvalidOperationException)
                {
                }
            };
            // The handler captures the pane, so the subscription keeps the pane reachable until
            // the returned token is disposed.
            LicenseManager.LicenseChanged += handler;
            return new LicenseWatch(handler);
        }

        /// <summary>
        /// Every command first passes through Check, which may prompt. If entitlement is refused,
        /// nothing runs and 0 is still returned. Unknown names fall through the switch without any
        /// action.
        /// </summary>
        public override int ExecuteCommand(string name, params string[] parameters)
        {
            if (Check())
            {
                switch (name)
                {
                    case "EZ_Navigation":
                        if (Autodesk.Navisworks.Api.Application.IsAutomated) throw new InvalidOperationException("Invalid when running using Automation");


                        // The document and its models are read here, but neither value is used
                        // later in this branch.
                        Document doc = Autodesk.Navisworks.Api.Application.MainDocument;
                        DocumentModels models = doc.Models;


                        // Dock panes are looked up by "Name.DeveloperId" from their Plugin
                        // attribute, for example "EZ Navigation" with "EZ". The loaded instance is
                        // cast to the concrete dock class to reach its extra methods.
                        var Record = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("EZ Navigation.EZ") as DockPanePluginRecord;
                        DockPanePlugin EZNav = Record.LoadPlugin();
                        var Navigation_Dock = (NavigationDock)EZNav;

                        // Activation comes first because CenterDockPane only acts once the control
                        // pane and its form exist.
                        Navigation_Dock.ActivatePane();

                        Navigation_Dock.CenterDockPane();
                        break;
                    case "EZ_Manager":
                        var Record2 = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("EZ Clash Manager.EZ") as DockPanePluginRecord;
                        DockPanePlugin cls = Record2.LoadPlugin();
                        var clashDock = (ClashDock)cls;

                        clashDock.ActivatePane();
                        // Runs after activation so the pane's form can be found and its stored
                        // size applied.
                        clashDock.RestorePaneSize();
                        break;
                    // Unlike the other branches, this one null-checks the record and the plugin,
                    // so a missing pane makes the command a no-op. Its Visible flag decides
                    // whether the command hides the pane or activates it.
                    case "GARRIREX":
                        // Toggles the EZ 4D pane
                        var rec4D = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("GarriRexPane.EZ") as DockPanePluginRecord;
                        if (rec4D != null)
                        {
                            DockPanePlugin garriRex = rec4D.LoadPlugin();
                            if (garriRex != null)
                            {
                                if (garriRex.Visible) garriRex.Visible = false;
                                else garriRex.ActivatePane();
                            }
                        }
                        break;
                    // Opens the clash pane and then the issue pane, centers the issue pane, and
                    // applies the clash pane's stored size last, once both panes are showing.
                    case "EZ_Issues":
                        var Record3 = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("EZ Clash Manager.EZ") as DockPanePluginRecord;
                        DockPanePlugin clashPlugin = Record3.LoadPlugin();
                        var issuesClashDock = (ClashDock)clashPlugin;
                        issuesClashDock.ActivatePane();


                        var Record4 = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("EZ Issue Manager.EZ") as DockPanePluginRecord;
                        DockPanePlugin iss = Record4.LoadPlugin();
                        var issueDock = (IssueDock)iss;

                        issueDock.ActivatePane();

                        issueDock.CenterDockPane();

                        issuesClashDock.RestorePaneSize();
                        break;
                }
            }

            // The return value is the same whether a command ran or the license was refused.
            return 0;
        }
    }

    /// <summary>
    /// Default pane size is 860 by 750 and stays resizable.
    /// </summary>
    [Plugin("EZ Clash Manager", "EZ"),
        DockPanePlugin(860, 750, FixedSize = false)]
    public class ClashDock : DockPanePlugin
    {
        /// <summary>
        /// Holds either the hosted clash control or a placeholder label. The fields below track the
        /// floating form whose size is persisted, debounce saves, suppress saves while a size is
        /// being applied, and stop late callbacks after teardown.
        /// </summary>
        public Control _controlPane;
        private IDisposable _licenseWatch;
        private System.Windows.Forms.Form _floatingForm;
        private System.Windows.Forms.Timer _sizeSaveTimer;
        private bool _restoringSize, _destroyingPane;
        private IntPtr _mainWindowHandle = IntPtr.Zero;
        /// <summary>
        /// The same dock object can create a pane again after a destroy, so the destroying flag is
        /// reset here first. When no license is present, only a label is returned and no license
        /// watch is attached, so the user has to reopen the pane after signing in.
        /// </summary>
        public override Control CreateControlPane()
        {
            _destroyingPane = false;

            if (!WalkthruAddIn.CheckWithoutPrompt())
            {
                _controlPane = new System.Windows.Forms.Label
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Padding = new System.Windows.Forms.Padding(12),
                    Text = "EZ Clash Manager needs an active license on this computer.\r\n\r\n" +
                           "Click EZ Clash Manager on the EZ Add-Ins ribbon to sign in, then reopen this panel."
                };
                return _controlPane;
            }

            try
            {
                // Any failure while loading resources or building the control is replaced by a
                // label showing the base exception message and the path of an error log. A failure
                // in logging itself is swallowed so the label is still returned.
                RenneMex.UI.AppearanceResources.EnsureLoaded();
                return CreateClashControlPane();
            }
            catch (Exception ex)
            {
                try { ClashManager.LogError(ex); } catch { }
                _controlPane = new System.Windows.Forms.Label
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Padding = new System.Windows.Forms.Padding(12),
                    Text = "EZ Clash Manager could not open.\r\n\r\n" +
                           ex.GetBaseException().Message + "\r\n\r\n" +
                           "Details: " + System.IO.Path.Combine(
                               Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                               "SymeLia", "error_log.txt")
                };
                return _controlPane;
            }
        }

        /// <summary>
        /// Hosts the WPF clash control in an ElementHost. The minimum size is set once the handle
        /// exists, because DPI can only be read then.
        /// </summary>
        private Control CreateClashControlPane()
        {
            ClashManager clashControl = new ClashManager();
            clashControl.ParentDock = this;

            ElementHost elemHost = new ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = clashControl
            };
            elemHost.HandleCreated += (sender, args) =>
            {
                using (var graphics = elemHost.CreateGraphics())
                {
                    // Converts the WPF size in 1/96-inch units to device pixels, rounding up. For
                    // example, a preferred width of 400 at 144 DPI gives 400 × 144 / 96 = 600
                    // pixels.
                    elemHost.MinimumSize = new Size(
                        (int)Math.Ceiling(clashControl.PreferredPaneWidth * graphics.DpiX / 96.0),
                        (int)Math.Ceiling(clashControl.MinHeight * graphics.DpiY / 96.0));
                }
            };

            // Forces the handle to be created now, so HandleCreated has already set the minimum
            // size before the pane is returned.
            elemHost.CreateControl();
            _controlPane = elemHost;
            // Docking, floating, or re-docking moves the host into a different form, which
            // triggers a new size restore.
            elemHost.ParentChanged += PaneParentChanged;
            _licenseWatch = WalkthruAddIn.WatchPane(elemHost);
            return elemHost;
        }

        /// <summary>
        /// The destroying flag is set first so queued BeginInvoke calls and timer ticks bail out.
        /// The size is saved while the floating form is still known, and only then are the timer,
        /// the event hooks, and the license watch torn down and the pane disposed.
        /// </summary>
        public override void DestroyControlPane(Control pane)
        {
            _destroyingPane = true;
            SaveFloatingSize();
            _sizeSaveTimer?.Stop();
            _sizeSaveTimer?.Dispose();
            _sizeSaveTimer = null;
            if (_floatingForm != null) _floatingForm.Resize -= FloatingSizeChanged;
            _floatingForm = null;
            if (pane != null) pane.ParentChanged -= PaneParentChanged;
            _licenseWatch?.Dispose();
            _licenseWatch = null;
            if (pane is ElementHost elemHost && elemHost.Child is ClashManager clashControl)
                clashControl.DisposePane();
            pane?.Dispose();
            _controlPane = null;
        }

        /// <summary>
        /// Deferred through BeginInvoke so FindForm runs after the parent change has finished. The
        /// catch covers a handle destroyed between the check and the call.
        /// </summary>
        private void PaneParentChanged(object sender, EventArgs args)
        {
            try
            {
                if (!_destroyingPane && _controlPane?.IsHandleCreated == true && !_controlPane.IsDisposed)
                    _controlPane.BeginInvoke((Action)RestorePaneSize);
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Applies the stored client size to the pane's own top-level floating form,
        /// once per form instance, and starts saving the size on user resizes.
        /// </summary>
        public void RestorePaneSize()
        {
            // Returning early here also covers callbacks that arrive after DestroyControlPane has
            // run.
            if (_destroyingPane || _controlPane == null || _controlPane.IsDisposed) return;

            var floatingForm = _controlPane.FindForm();
            // Reaching the same form again, including null twice, does nothing. This is what
            // limits the restore to once per form instance.
            if (floatingForm == _floatingForm) return;

            // Persist the previous user-sized window before switching instances.
            SaveFloatingSize();
            _sizeSaveTimer?.Stop();
            if (_floatingForm != null) _floatingForm.Resize -= FloatingSizeChanged;
            _floatingForm = null;

            // Without a GUI main window, for example under automation, nothing is tracked and no
            // size is ever saved.
            var mainWindow = Autodesk.Navisworks.Api.Application.Gui?.MainWindow;
            if (mainWindow == null) return;
            _mainWindowHandle = mainWindow.Handle;

            // Never touch the Navisworks main window. Wait for the pane's own form.
            if (floatingForm == null || !floatingForm.TopLevel || floatingForm.Handle == _mainWindowHandle)
                return;

            _floatingForm = floatingForm;
            // Blocks SaveFloatingSize while the stored size is applied. The Resize hook is only
            // attached after this block.
            _restoringSize = true;
            try
            {
                // The setting holds "width,height" as invariant-culture doubles in 96-DPI units,
                // as written by SaveFloatingSize. Malformed, non-positive, NaN, or infinite values
                // leave the form at its current size, and a null setting throws here and is
                // logged.
                string[] parts = Properties.Settings.Default.ClashPaneFloatingSize.Split(',');
                if (parts.Length == 2 &&
                    double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double width) &&
                    double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double height) &&
                    !double.IsNaN(width) && !double.IsInfinity(width) && width > 0 &&
                    !double.IsNaN(height) && !double.IsInfinity(height) && height > 0)
                {
                    using (var graphics = floatingForm.CreateGraphics())
                    {
                        Rectangle workingArea = Screen.FromControl(floatingForm).WorkingArea;
                        int chromeWidth = Math.Max(0, floatingForm.Width - floatingForm.ClientSize.Width);
                        int chromeHeight = Math.Max(0, floatingForm.Height - floatingForm.ClientSize.Height);
                        // Each stored dimension becomes pixels, is at least the pane minimum, and
                        // is at most the working area minus the window chrome (never below 1). For
                        // example, a stored height of 900 at 120 DPI gives 1125 pixels; with a
                        // 1040-pixel working area and 39 pixels of chrome, it is capped at 1001.
                        floatingForm.ClientSize = new Size(
                            (int)Math.Min(Math.Max(1, workingArea.Width - chromeWidth),
                                Math.Max(_controlPane.MinimumSize.Width, width * graphics.DpiX / 96.0)),
                            (int)Math.Min(Math.Max(1, workingArea.Height - chromeHeight),
                                Math.Max(_controlPane.MinimumSize.Height, height * graphics.DpiY / 96.0)));
                    }
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
            finally
            {
                _restoringSize = false;
            }

            // Only user resize events are saved; no size write occurs at startup.
            floatingForm.Resize += FloatingSizeChanged;
        }

        /// <summary>
        /// Ignores resizes during a restore and while the form is hidden, minimized or maximized,
        /// so only normal-state sizes are stored.
        /// </summary>
        private void FloatingSizeChanged(object sender, EventArgs args)
        {
            if (_destroyingPane || _restoringSize || _floatingForm?.Visible != true ||
                _floatingForm.WindowState != FormWindowState.Normal)
                return;

            // The timer is created once and reused. Every Resize restarts it, so a drag produces a
            // single save 400 ms after the last resize event.
            if (_sizeSaveTimer == null)
            {
                _sizeSaveTimer = new System.Windows.Forms.Timer { Interval = 400 };
                _sizeSaveTimer.Tick += (s, e) =>
                {
                    // The tick stops the timer itself so each burst of resizing saves only once. A
                    // WinForms timer ticks on the UI thread.
                    _sizeSaveTimer?.Stop();
                    if (!_destroyingPane) SaveFloatingSize();
                };
            }
            _sizeSaveTimer.Stop();
            _sizeSaveTimer.Start();
        }

        /// <summary>
        /// Skips the save when the tracked form is gone, not in normal state, not top-level, empty,
        /// or actually the main window. A zero main-window handle means RestorePaneSize never
        /// identified the main window, so nothing is saved.
        /// </summary>
        private void SaveFloatingSize()
        {
            try
            {
                var form = _floatingForm;
                if (form == null || form.IsDisposed || _restoringSize ||
                    form.WindowState != FormWindowState.Normal || !form.TopLevel ||
                    form.ClientSize.Width <= 0 || form.ClientSize.Height <= 0 ||
                    _mainWindowHandle == IntPtr.Zero || form.Handle == _mainWindowHandle)
                    return;

                using (var graphics = form.CreateGraphics())
                {
                    // Converts pixels back to 96-DPI units; for example, 1125 pixels at 120 DPI
                    // becomes 900. The "R" format round-trips the double exactly, so
                    // RestorePaneSize parses the same value back.
                    string value =
                        (form.ClientSize.Width * 96.0 / graphics.DpiX)
                            .ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," +
                        (form.ClientSize.Height * 96.0 / graphics.DpiY)
                            .ToString("R", System.Globalization.CultureInfo.InvariantCulture);

                    // Settings are written and saved only when the value has changed.
                    if (Properties.Settings.Default.ClashPaneFloatingSize != value)
                    {
                        Properties.Settings.Default.ClashPaneFloatingSize = value;
                        Properties.Settings.Default.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged but never propagate, so a failed save leaves the previous
                // stored size in place.
                try { ClashManager.LogError(ex); } catch { }
            }
        }
    }

    /// <summary>
    /// Default size is 300 by 860. This pane follows the same license-gated pattern as the clash
    /// pane but does not persist its size.
    /// </summary>
    [Plugin("EZ Navigation", "EZ"),
        DockPanePlugin(300, 860, FixedSize = false)]
    public class NavigationDock : DockPanePlugin
    {
        public Control _controlPane;
        private IDisposable _licenseWatch;

        public override Control CreateControlPane()
        {
            // Unlicensed panes get a static label and no license watch, so they stay as a label
            // until they are reopened.
            if (!WalkthruAddIn.CheckWithoutPrompt())
            {
                _controlPane = new System.Windows.Forms.Label
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Padding = new System.Windows.Forms.Padding(12),
                    Text = "EZ Navigation needs an active license on this computer.\r\n\r\n" +
                           "Click EZ Navigation on the EZ Add-Ins ribbon to sign in, then reopen this panel."
                };
                return _controlPane;
            }

            var mainControl = new Default_Controls();
            mainControl.ParentDock = this;

            var elemHost = new ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = mainControl
            };

            // Forces the host's handle to exist before the pane is returned, so WatchPane's handle
            // check can pass for license changes that follow.
            elemHost.CreateControl();

            this._controlPane = elemHost;
            _licenseWatch = WalkthruAddIn.WatchPane(elemHost);
            return elemHost;
        }

        /// <summary>
        /// The watch is disposed before the hosted control and pane, so no license callback targets
        /// a disposed pane.
        /// </summary>
        public override void DestroyControlPane(Control pane)
        {
            _licenseWatch?.Dispose();
            _licenseWatch = null;
            if (pane is ElementHost elemHost && elemHost.Child is Default_Controls defaultControls)
                defaultControls.DisposePane();
            pane?.Dispose();
            _controlPane = null;
        }

        /// <summary>
        /// Centers the pane's form on the working area of the monitor holding the main window. For
        /// example, with a working area starting at 0 and 1920 pixels wide, a 300-pixel form is
        /// placed at x = 810.
        /// </summary>
        public void CenterDockPane()
        {
            if (this._controlPane != null)
            {
                var form = this._controlPane.FindForm();
                if (form != null)
                {
                    // Position the dock pane center 
                    IntPtr mainWindowHandle = Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle;
                    var mainWindow = Control.FromHandle(mainWindowHandle);
                    var screen = Screen.FromHandle(mainWindowHandle);

                    // Manual start position makes the form use the Location assigned next rather
                    // than a system-chosen position.
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new System.Drawing.Point(
                        screen.WorkingArea.Left + (screen.WorkingArea.Width - form.Width) / 2,
                        screen.WorkingArea.Top + (screen.WorkingArea.Height - form.Height) / 2
                    );
                }
            }
        }
    }

    /// <summary>
    /// Default size is 650 by 450. This pane uses the same license-gated creation and teardown as
    /// the navigation pane.
    /// </summary>
    [Plugin("EZ Issue Manager", "EZ"),
        DockPanePlugin(650, 450, FixedSize = false)]
    public class IssueDock : DockPanePlugin
    {
        public Control _controlPane;
        private IDisposable _licenseWatch;

        public override Control CreateControlPane()
        {
            // Unlicensed panes show only a label, and the text tells the user how to sign in.
            if (!WalkthruAddIn.CheckWithoutPrompt())
            {
                _controlPane = new System.Windows.Forms.Label
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Padding = new System.Windows.Forms.Padding(12),
                    Text = "EZ Issue Viewer needs an active license on this computer.\r\n\r\n" +
                           "Click EZ Issue Viewer on the EZ Add-Ins ribbon to sign in, then reopen this panel."
                };
                return _controlPane;
            }

            IssueViewer issueControl = new IssueViewer();
            issueControl.ParentDock = this;

            ElementHost elemHost = new ElementHost
            {
                Child = issueControl,
                Dock = System.Windows.Forms.DockStyle.Fill
            };

            // Creating the handle now lets WatchPane's handler marshal license changes onto this
            // pane.
            elemHost.CreateControl();
            _controlPane = elemHost;

            _licenseWatch = WalkthruAddIn.WatchPane(elemHost);

            return elemHost;
        }

        /// <summary>
        /// Releases the license watch, lets the hosted viewer dispose its own resources, then
        /// disposes the host.
        /// </summary>
        public override void DestroyControlPane(Control pane)
        {
            _licenseWatch?.Dispose();
            _licenseWatch = null;
            if (pane is ElementHost elemHost && elemHost.Child is IssueViewer issueViewer)
                issueViewer.DisposePane();
            pane?.Dispose();
            _controlPane = null;
        }

        /// <summary>
        /// Uses the same centering arithmetic as the navigation pane, based on the monitor that
        /// holds the main window.
        /// </summary>
        public void CenterDockPane()
        {
            if (this._controlPane != null)
            {
                var form = this._controlPane.FindForm();
                if (form != null)
                {
                    // Position the dock pane center 
                    IntPtr mainWindowHandle = Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle;
                    var mainWindow = Control.FromHandle(mainWindowHandle);
                    var screen = Screen.FromHandle(mainWindowHandle);

                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new System.Drawing.Point(
                        screen.WorkingArea.Left + (screen.WorkingArea.Width - form.Width) / 2,
                        screen.WorkingArea.Top + (screen.WorkingArea.Height - form.Height) / 2
                    );
                }
            }
        }
    }
    /// <summary>
    /// File cache of the last successful license verification,
    /// encrypted with DPAPI for the current Windows user.
    /// </summary>
    internal static class LicenseCache
    {
        /// <summary>
        /// Resolves to a license.dat file under the roaming application data folder and is
        /// recomputed on each access.
        /// </summary>
        private static string CachePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EZTools", "license.dat");

        /// <summary>
        /// Stores "userId|ticks" encrypted with DPAPI for the current Windows user, so no other
        /// Windows account can read it. Failures are only logged, so the caller simply ends up with
        /// no cache.
        /// </summary>
        public static void Save(string userId, DateTime verifiedUtc)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                byte[] plain = System.Text.Encoding.UTF8.GetBytes(
                    userId + "|" + verifiedUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
                File.WriteAllBytes(CachePath, System.Security.Cryptography.ProtectedData.Protect(
                    plain, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        /// <summary>
        /// Returns false, with the time left at MinValue, when the file is missing, cannot be
        /// decrypted, is for another user id, or cannot be parsed. A user id containing '|' splits
        /// into more than two parts and is also rejected.
        /// </summary>
        public static bool TryLoad(string userId, out DateTime verifiedUtc)
        {
            verifiedUtc = DateTime.MinValue;
            try
            {
                if (!File.Exists(CachePath)) return false;
                byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(
                    File.ReadAllBytes(CachePath), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                string[] parts = System.Text.Encoding.UTF8.GetString(plain).Split('|');
                if (parts.Length != 2 || parts[0] != userId) return false;
                // Rebuilds the UTC time from raw ticks. Out-of-range or non-numeric ticks throw
                // here and are logged, and the method returns false.
                verifiedUtc = new DateTime(
                    long.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc);
                return true;
            }
            catch (Exception ex) { ClashManager.LogError(ex); return false; }
        }

        /// <summary>
        /// Deletes the cache file if it exists. Any I/O error is logged rather than thrown.
        /// </summary>
        public static void Clear()
        {
            try { if (File.Exists(CachePath)) File.Delete(CachePath); }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }
    }
}
