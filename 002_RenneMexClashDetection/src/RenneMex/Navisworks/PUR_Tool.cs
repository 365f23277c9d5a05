using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Plugins;
using RenneMex.Clash_Detection.UI;
using SELTELOR.Licensing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Threading;



namespace RenneMex.Navisworks
{
    /// <summary>
    /// The plugin id together with the developer id "EZ" forms the name used by FindPlugin lookups.
    /// </summary>
    [Plugin("ToolOverride", "EZ")]
    public class PUR_ToolPlugin : InputPlugin
    {
        public Document _doc;



        public const string _baseApiUrl = "https://apps.autodesk.com/";

        // Application id assigned by the Autodesk App Store.
        public const string _appId = "YOUR_APP_ID";

        public PUR_ToolPlugin()
        {
            // A license change can occur mid-session; if the license is no longer valid while
            // the tool is active, drop back to the disabled state.
            LicenseManager.LicenseChanged += (s, e) =>
            {
                // Only a tool that is running gets disabled here; '_disabledByUser' is left as it
                // was, so a later input event may re-check the licence and turn the tool back on.
                if (_enabled && !WalkthruAddIn.CheckWithoutPrompt())
                {
                    _enabled = false;
                }
            };
        }

        private bool _enabled;
        private bool _disabledByUser;

        // Interval of the movement timer.
        private const double TARGET_INTERVAL_MS = 10;
        private DispatcherTimer timer;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                // Writing through this property also records the user's choice. The licence paths
                // assign '_enabled' directly so that this flag stays unchanged.
                _enabled = value;
                _disabledByUser = !value;
                // Going disabled drops the tracked keys and stops the timer.
                if (!value)
                {
                    pressedKeys.Clear();
                    if (timer != null) timer.Stop();
                    // A pending Alt+click section command is dropped when the tool is disabled.
                    HasPassed = false;
                }
            }
        }

        public bool initialized;
        public bool HasPassed;

        // Raised when the speed is changed from the keyboard.
        public event Action<double> OnSpeedChanged;
        public double speed = RenneMex.Properties.Settings.Default.speed;
        private double speedMod = 1;

        // Keys currently held down (between KeyDown and KeyUp).
        private HashSet<ushort> pressedKeys = new HashSet<ushort>();

        // Wall-clock time of the previous UpdateCamera tick, used to scale movement by elapsed time.
        private DateTime lastTick = DateTime.UtcNow;

        public void Init()
        {
            // Idempotent: the timer is only created once.
            if (timer != null) return;

            // Render priority lets the ticks run alongside view redraws instead of waiting behind
            // lower-priority work.
            timer = new DispatcherTimer(DispatcherPriority.Render);
            timer.Interval = TimeSpan.FromMilliseconds(TARGET_INTERVAL_MS);
            timer.Tick += UpdateCamera;
        }

        // Parses a 3D vector literal following the given field name out of the camera
        // description string.
        private static bool TryParseVector(string camVal, string fieldName, out double vx, out double vy, out double vz)
        {
            vx = vy = vz = 0;
            int idx = camVal.IndexOf(fieldName, 0);
            if (idx < 0) return false;
            // The value is taken to start three characters after the field name, which assumes a
            // fixed separator between the name and the opening bracket.
            int start = idx + fieldName.Length + 3;
            if (start >= camVal.Length) return false;
            string val = camVal.Substring(start);
            int end = val.IndexOf(']');
            if (end < 0) return false;
            val = val.Substring(0, end);
            string[] parts = val.Split(',');
            // Only the first three comma-separated components are read; any extra ones are
            // ignored.
            if (parts.Length < 3) return false;
            return double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out vx)
                && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out vy)
                && double.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out vz);
        }

        // Checks whether the key is actually still held down, so a missed KeyUp doesn't keep
        // the camera moving.
        private static bool IsKeyPhysicallyDown(ushort navKey)
        {
            var key = KeyInterop.KeyFromVirtualKey(navKey);
            return Keyboard.IsKeyDown(key);
        }

        // Moves the camera once per tick for as long as any nav key is held. W/S move along the
        // view direction, A/D strafe, E/Q move up/down. The step is scaled by the elapsed time
        // since the previous tick so movement speed doesn't depend on the tick rate.
        private void UpdateCamera(object sender, EventArgs e)
        {
            if (!enabled)
            {
                pressedKeys.Clear();
                if (timer != null) timer.Stop();
                return;
            }

            // Drop keys whose KeyUp was never received.
            pressedKeys.RemoveWhere(k => !IsKeyPhysicallyDown(k));

            bool anyHeld = pressedKeys.Contains(RenneMex.Properties.Settings.Default.W)
                || pressedKeys.Contains(RenneMex.Properties.Settings.Default.S)
                || pressedKeys.Contains(RenneMex.Properties.Settings.Default.A)
                || pressedKeys.Contains(RenneMex.Properties.Settings.Default.D)
                || pressedKeys.Contains(RenneMex.Properties.Settings.Default.Q)
                || pressedKeys.Contains(RenneMex.Properties.Settings.Default.E);
            if (!anyHeld)
            {
                // No nav key held - stop and re-arm the baseline so the next hold doesn't
                // get a catch-up step.
                lastTick = DateTime.UtcNow;
                if (timer != null) timer.Stop();
                return;
            }

            // Scale the step by the elapsed time relative to a ~16ms frame.
            DateTime nowTicks = DateTime.UtcNow;
            double elapsedMs = (nowTicks - lastTick).TotalMilliseconds;
            lastTick = nowTicks;
            // Elapsed time is expressed in frames of about 16 ms, so a 10 ms tick gives dt = 0.625
            // and a 32 ms gap gives dt = 2.0.
            double dt = elapsedMs / 16.0;
            // Capping at 4.0 limits one step to four frames' worth of movement, so a 500 ms stall
            // moves the camera no more than a 64 ms gap would.
            if (dt > 4.0) dt = 4.0; // clamp after a stall so there is no jump

            Document doc = Autodesk.Navisworks.Api.Application.MainDocument;
            if (doc == null || doc.Models.Count == 0)
            {
                pressedKeys.Clear();
                if (timer != null) timer.Stop();
                return;
            }

            // The copy is edited and then written back in one CopyFrom, so the document never sees
            // a half-updated viewpoint.
            Autodesk.Navisworks.Api.Viewpoint viewpoint = doc.CurrentViewpoint.CreateCopy();
            // This switches the document to perspective before the move, so the walk always
            // happens in a perspective view.
            viewpoint = ChangeToPerspective(viewpoint, doc);

            Point3D pt = viewpoint.Position;
            bool changed = false;

            speed = RenneMex.Clash_Detection.Support_Classes.NavigationSpeed.Normalize(speed);
            // Math.Max stops a backwards clock step from producing a negative dt, which would
            // reverse the movement. Example: speed 2, Shift held (3) and dt 0.625 give a step of
            // 3.75 model units.
            double MoveScale = speed * speedMod * Math.Max(0, dt);

            // Up (E) / Down (Q)
            if (pressedKeys.Contains(RenneMex.Properties.Settings.Default.E) || pressedKeys.Contains((ushort)'e'))
            {
                // Vertical steps are 0.75 of MoveScale (1.5 / 2), so with MoveScale 4 the camera
                // rises by 3 units per tick.
                pt = new Point3D(pt.X, pt.Y, pt.Z + (1.5 * MoveScale / 2));
                changed = true;
            }

            if (pressedKeys.Contains(RenneMex.Properties.Settings.Default.Q) || pressedKeys.Contains((ushort)'q'))
            {
                pt = new Point3D(pt.X, pt.Y, pt.Z - (1.5 * MoveScale / 2));
                changed = true;
            }

            bool anyWASD = pressedKeys.Contains(RenneMex.Properties.Settings.Default.W) || pressedKeys.Contains((ushort)'w')
                || pressedKeys.Contains(RenneMex.Properties.Settings.Default.S) || pressedKeys.Contains((ushort)'s')
                || pressedKeys.Contains(RenneMex.Properties.Settings.Default.A) || pressedKeys.Contains((ushort)'a')
                || pressedKeys.Contains(RenneMex.Properties.Settings.Default.D) || pressedKeys.Contains((ushort)'d');

            // Both vectors stay at zero when the view direction can't be parsed, so W/S/A/D still
            // set 'changed' but leave the position where it was.
            double fx = 0, fy = 0, fz = 0, sx = 0, sy = 0, sz = 0;

            // Pull the forward/up basis vectors out of the camera description.
            if (anyWASD)
            {
                string camVal = viewpoint.GetCamera();
                bool gotView = TryParseVector(camVal, "ViewDirection", out double vdX, out double vdY, out double vdZ);

                int upIdx = camVal.IndexOf("UpDirection");
                bool gotUp = false;
                double uX = 0, uY = 0, uZ = 0;
                if (upIdx >= 0)
                {
                    // Both directions are parsed from the text after the second "UpDirection" when
                    // one exists, and from the first otherwise.
                    int searchFrom = upIdx + "UpDirection".Length;
                    int nextField = camVal.IndexOf("UpDirection", searchFrom);
                    string upBlock = nextField >= 0 ? camVal.Substring(nextField) : camVal.Substring(upIdx);
                    gotUp = TryParseVector(upBlock, "UpDirection", out uX, out uY, out uZ);
                }

                if (gotView)
                {
                    fx = vdX; fy = vdY; fz = vdZ;

                    if (gotUp)
                    {
                        // sideways = forward x up
                        sx = vdY * uZ - vdZ * uY;
                        sy = -vdX * uZ + vdZ * uX;
                        sz = vdX * uY - vdY * uX;
                    }
                }
            }

            // Forward/back along the view direction.
            if (pressedKeys.Contains(RenneMex.Properties.Settings.Default.W) || pressedKeys.Contains((ushort)'w'))
            {
                pt = new Point3D(pt.X + MoveScale * fx, pt.Y + MoveScale * fy, pt.Z + MoveScale * fz);
                changed = true;
            }

            if (pressedKeys.Contains(RenneMex.Properties.Settings.Default.S) || pressedKeys.Contains((ushort)'s'))
            {
                pt = new Point3D(pt.X - MoveScale * fx, pt.Y - MoveScale * fy, pt.Z - MoveScale * fz);
                changed = true;
            }

            // Strafe - A moves left, D moves right.
            if (pressedKeys.Contains(RenneMex.Properties.Settings.Default.A) || pressedKeys.Contains((ushort)'a'))
            {
                pt = new Point3D(pt.X - MoveScale * sx, pt.Y - MoveScale * sy, pt.Z - MoveScale * sz);
                changed = true;
            }

            if (pressedKeys.Contains(RenneMex.Properties.Settings.Default.D) || pressedKeys.Contains((ushort)'d'))
            {
                pt = new Point3D(pt.X + MoveScale * sx, pt.Y + MoveScale * sy, pt.Z + MoveScale * sz);
                changed = true;
            }

            if (!changed) return;

            viewpoint.Position = pt;

            // While the left mouse button is down, apply the move without switching the tool.
            bool leftMouseDown = (System.Windows.Forms.Control.MouseButtons & System.Windows.Forms.MouseButtons.Left) != 0;
            // Setting the free-orbit tool during a drag would interfere with the mouse tool the
            // user is currently using.
            if (!leftMouseDown) viewpoint.Tool = Tool.NavigateFreeOrbit;

            doc.CurrentViewpoint.CopyFrom(viewpoint);
            if (!leftMouseDown) doc.Tool.Value = Tool.NavigateFreeOrbit;
        }

        public override bool KeyDown(View view, KeyModifiers modifier, ushort key, double timeOffset)
        {
            // ESC while pin-picking cancels the pick.
            if (key == 0x1B /* VK_ESCAPE */ && RenneMex.Navisworks.PinPickTool.IsPicking)
            {
                RenneMex.Navisworks.PinPickTool.Cancel();
                return true;
            }

            if (enabled)
            {
                if (!initialized)
                {
                    Init();
                    initialized = true;
                }

                // Writing through the setter also clears '_disabledByUser' while the tool is
                // active.
                enabled = true;
                _doc = Autodesk.Navisworks.Api.Application.MainDocument;

                // Speed adjusts only on the first press, so holding a key doesn't ratchet.
                bool fresh = !pressedKeys.Contains(key);

                if (fresh && (key == RenneMex.Properties.Settings.Default.R))
                {
                    // Large speed increase.
                    speed = RenneMex.Clash_Detection.Support_Classes.NavigationSpeed.Adjust(speed, 2.0);
                    // Each speed change is saved to user settings straight away, so it carries
                    // over into the next session.
                    RenneMex.Properties.Settings.Default.speed = speed;
                    RenneMex.Properties.Settings.Default.Save();
                    OnSpeedChanged?.Invoke(speed);
                }
                if (fresh && (key == RenneMex.Properties.Settings.Default.F))
                {
                    // Large speed decrease.
                    speed = RenneMex.Clash_Detection.Support_Classes.NavigationSpeed.Adjust(speed, 0.5);
                    RenneMex.Properties.Settings.Default.speed = speed;
                    RenneMex.Properties.Settings.Default.Save();
                    OnSpeedChanged?.Invoke(speed);
                }
                if (fresh && (key == RenneMex.Properties.Settings.Default.T))
                {
                    // Small speed increase.
                    speed = RenneMex.Clash_Detection.Support_Classes.NavigationSpeed.Adjust(speed, 1.5);
                    RenneMex.Properties.Settings.Default.speed = speed;
                    RenneMex.Properties.Settings.Default.Save();
                    OnSpeedChanged?.Invoke(speed);
                }
                if (fresh && (key == RenneMex.Properties.Settings.Default.G))
                {
                    // Small speed decrease.
                    speed = RenneMex.Clash_Detection.Support_Classes.NavigationSpeed.Adjust(speed, 2.0 / 3.0);
                    RenneMex.Properties.Settings.Default.speed = speed;
                    RenneMex.Properties.Settings.Default.Save();
                    OnSpeedChanged?.Invoke(speed);
                }

                // Shift = 3x of the current speed.
                speedMod = (modifier & KeyModifiers.Shift) != 0 ? 3 : 1;

                pressedKeys.Add(key);

                // Only start the timer for nav keys UpdateCamera moves the camera for.
                bool isNavKey = key == RenneMex.Properties.Settings.Default.W ||
                                key == RenneMex.Properties.Settings.Default.S ||
                                key == RenneMex.Properties.Settings.Default.A ||
                                key == RenneMex.Properties.Settings.Default.D ||
                                key == RenneMex.Properties.Settings.Default.E ||
                                key == RenneMex.Properties.Settings.Default.Q;
                if (isNavKey && timer != null && !timer.IsEnabled)
                {
                    // Arm the baseline so the first tick measures a real elapsed gap.
                    lastTick = DateTime.UtcNow;
                    timer.Start();
                }
            }
            else if (!_disabledByUser)
            {
                // Only re-check the license when the user hasn't explicitly disabled the tool.
                _enabled = WalkthruAddIn.CheckWithoutPrompt();
                if (enabled)
                {
                    // This runs once after a successful licence check; it can't loop because
                    // 'enabled' is now true.
                    return KeyDown(view, modifier, key, timeOffset);
                }
            }

            return enabled;
        }

        public override bool KeyUp(View view, KeyModifiers modifier, ushort key, double timeOffset)
        {
            // The key is removed before the enabled check, so releases are tracked even while the
            // tool is disabled.
            pressedKeys.Remove(key);

            if (enabled)
            {
                _doc = Autodesk.Navisworks.Api.Application.MainDocument;
                if (_doc == null) return false;

                if (key == RenneMex.Properties.Settings.Default.two) {_doc.Tool.Value = Tool.NavigateWalk; }
                if (key == RenneMex.Properties.Settings.Default.Z) {_doc.Tool.Value = Tool.NavigateZoom;}
                if (key == RenneMex.Properties.Settings.Default.one) { _doc.Tool.Value = Tool.NavigateOrbit; }
                if (key == RenneMex.Properties.Settings.Default.three) { _doc.Tool.Value = Tool.NavigatePan; }

                // Single-press commands, issued once per key release.
                if (key == RenneMex.Properties.Settings.Default.X)
                {
                    ExecuteCommand("RoamerGUI_OM_MEASURE_LOCK_Z");
                }

                if (key == RenneMex.Properties.Settings.Default.C)
                {
                    ExecuteCommand("RoamerGUI_OM_MEASURE_LOCK_PERPENDICULAR");
                }

                if (key == RenneMex.Properties.Settings.Default.V)
                {
                    ExecuteCommand("RoamerGUI_MEASURE_SHORTESTDIST");
                }

                if (key == RenneMex.Properties.Settings.Default.four)
                {
                    ExecuteCommand("RoamerGUI_OM_SECTION_TRANSLATE");
                }

                if (key == RenneMex.Properties.Settings.Default.Space)
                {
                    // Switch to Select before starting the measurement.
                    _doc.Tool.Value = Tool.Select;
                    ExecuteCommand("RoamerGUI_OM_MEASURE_NAV");
                }
            }
            else if (!_disabledByUser)
            {
                // See the matching KeyDown block.
                _enabled = WalkthruAddIn.CheckWithoutPrompt();
                if (enabled)
                {
                    return KeyUp(view, modifier, key, timeOffset);
                }
            }

            return enabled;
        }
        public override bool MouseDown(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset)
        {
            if (enabled)
            {
                if (!initialized)
                {
                    Init();
                    initialized = true;
                }

                enabled = true;

                // This requires Alt alone; Alt combined with another modifier does not arm the
                // section command.
                if (modifiers == KeyModifiers.Alt)
                {
                    HasPassed = true;
                }

            }
            else if (!_disabledByUser)
            {
                // see the matching KeyDown/KeyUp blocks - same rule, don't re-enable a
                // plugin the user explicitly toggled off.
                _enabled = WalkthruAddIn.CheckWithoutPrompt();
                if (enabled)
                {
                    return MouseDown(view, modifiers, button, x, y, timeOffset);
                }
            }

            // Mouse-down is never consumed, so the application's own tools still handle the click.
            return false;
        }

        public override bool MouseDrag(View view, KeyModifiers modifiers, int x, int y, double timeOffset)
        {
            return base.MouseDrag(view, modifiers, x, y, timeOffset);
        }

        public override bool MouseUp(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset)
        {
            if (enabled)
            {
                enabled = true;

                if (HasPassed)
                {
                    // Alt + click creates a section plane from the picked face.
                    ExecuteCommand("RoamerGUI_OM_SECTION_FROMPLANE");
                    HasPassed = false;
                }
            }
            else if (!_disabledByUser)
            {
                // see the matching KeyDown/KeyUp blocks - same rule, don't re-enable a
                // plugin the user explicitly toggled off.
                _enabled = WalkthruAddIn.CheckWithoutPrompt();
                if (enabled)
                {
                    return MouseUp(view, modifiers, button, x, y, timeOffset);
                }
            }

            return false;
        }

        public Viewpoint ChangeToPerspective(Viewpoint vpoint, Document doc)
        {
            if (vpoint.Projection != ViewpointProjection.Perspective)
            {
                vpoint.Projection = ViewpointProjection.Perspective;
                // The field of view is set to about 45 degrees, given in radians (pi/4 is about
                // 0.785398).
                vpoint.HeightField = 0.785398;
                // The document changes at once, before any movement is applied by the caller.
                doc.CurrentViewpoint.CopyFrom(vpoint);
            }

            return vpoint;
        }


        // Runs a built-in command, logging any failure.
        private static void ExecuteCommand(string commandId)
        {
            var ctx = Autodesk.Navisworks.Api.Interop.LcUCIPExecutionContext.ISREQUIRED;
            try
            {
                Autodesk.Navisworks.Api.Interop.LcRmFrameworkInterface.ExecuteCommand(commandId, ctx);
            }
            catch (Exception ex)
            {
                Clash_Detection.UI.ClashManager.LogError(ex);
            }
        }
    }

    // --- Issue-pin placement ---

    [Plugin("EZ Pin Pick", "EZ")]
    public class PinPickTool : InputPlugin
    {
        /// <summary>
        /// This is the Win32 virtual-key code for Escape.
        /// </summary>
        private const ushort VK_ESCAPE = 0x1B;

        private bool _active;
        private Action<Point3D, ModelItem> _onPicked;
        private Action _onCancelled;
        /// <summary>
        /// Only one pick session is tracked. A new Begin replaces this reference, but the earlier
        /// instance keeps its callbacks.
        /// </summary>
        private static PinPickTool _current; // the single live pick session, for static cancel

        // True only while a pick is in progress.
        public static bool IsPicking { get; private set; }

        // Cancel the in-progress pick.
        public static void Cancel()
        {
            // This does nothing when no pick is active.
            _current?.Finish(null, null);
        }

        // Redraw the active view's overlay so the pick state is shown right away.
        private static void RequestOverlayRedraw()
        {
            try
            {
                Autodesk.Navisworks.Api.Application.ActiveDocument?.ActiveView?.RequestDelayedRedraw(ViewRedrawRequests.OverlayRender);
            }
            catch { }
        }

        public static void Begin(Action<Point3D, ModelItem> onPicked, Action onCancelled)
        {
            try
            {
                if (Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("EZ Pin Pick.EZ") is InputPluginRecord rec)
                {
                    // LoadPlugin returns the plugin instance that Navisworks routes input to, and
                    // the pick state is stored on that instance.
                    var inst = (PinPickTool)rec.LoadPlugin();
                    inst._onPicked = onPicked;
                    inst._onCancelled = onCancelled;
                    inst._active = true;
                    _current = inst;
                    IsPicking = true;
                    PinOverlayRenderPlugin.EnsureLoaded();
                    RequestOverlayRedraw();
                    // The Select tool is used so the click reaches this plugin rather than a
                    // navigation tool.
                    Autodesk.Navisworks.Api.Application.MainDocument.Tool.Value = Tool.Select;
                }
                else
                {
                    // The caller is always told the outcome, either through a cancel callback or
                    // through the pick result.
                    onCancelled?.Invoke();
                }
            }
            catch (Exception ex) { Clash_Detection.UI.ClashManager.LogError(ex); onCancelled?.Invoke(); }
        }

        // Called once on the first successful pick or on cancel - hands the picked point
        // (or null on cancel) back to the caller's continuation.
        private void Finish(Point3D point, ModelItem item)
        {
            // The callbacks are cleared before they are invoked, so a second Finish does nothing,
            // and a callback that starts a new pick is not affected.
            if (!_active) return;
            _active = false;
            IsPicking = false;
            _current = null;
            RequestOverlayRedraw();
            var success = _onPicked;
            var cancel = _onCancelled;
            _onPicked = null;
            _onCancelled = null;

            if (point != null) success?.Invoke(point, item);
            else cancel?.Invoke();
        }

        public override bool MouseDown(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset)
        {
            if (!_active) return false;

            // Any button other than left cancels.
            if (button != 1)
            {
                Finish(null, null);
                return true;
            }

            if (button == 1)
            {
                var result = view.PickItemFromPoint(x, y);
                // A click that misses geometry leaves the pick active instead of cancelling it.
                if (result?.ModelItem == null || result.Point == null)
                    return true; // keep listening; click again to retry

                Finish(result.Point, result.ModelItem);
                return true;
            }

            return true;
        }

        public override bool KeyDown(View view, KeyModifiers modifier, ushort key, double timeOffset)
        {
            if (!_active) return false;
            if (key == VK_ESCAPE) Finish(null, null);
            // While the pick is active, every key is consumed so no navigation hotkeys fire.
            return true; // swallow every key while picking
        }
    }

    // Watches left clicks on the 3D view, hit-tests them against the pin overlay markers,
    // highlights the hit pin and opens the Issue Manager pane on that issue.
    [Plugin("EZ Pin Click", "EZ")]
    public class PinClickPlugin : InputPlugin
    {
        /// <summary>
        /// The hit radius is in screen pixels. Comparisons use squared distance (100), so no square
        /// root is needed.
        /// </summary>
        private const double HitRadius = 10.0; // px

        private static bool _loaded;

        // Loads the plugin so it receives mouse events without prior manual activation.
        public static void EnsureLoaded()
        {
            // The flag is set only after a successful load, so a failed lookup is tried again on
            // the next call.
            if (_loaded) return;
            try
            {
                if (Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("EZ Pin Click.EZ") is InputPluginRecord p)
                {
                    p.LoadPlugin();
                    _loaded = true;
                }
            }
            catch (Exception ex) { Clash_Detection.UI.ClashManager.LogError(ex); }
        }

        public override bool MouseDown(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset)
        {
            try
            {
                if (button != 1) return false;               // left click only
                if (PinPickTool.IsPicking) return false;     // a pick is in progress
                if (!RenneMex.Clash_Detection.Support_Classes.PinOverlayState.Enabled)
                    return false;

                var pins = RenneMex.Clash_Detection.Support_Classes.PinOverlayState.Markers;
                if (pins == null || pins.Count == 0) return false;

                // Cursor position in client coordinates; y is flipped.
                var ms = CursorProbe.Sample();
                if (ms == null) return false;

                // The Y coordinate is flipped so the cursor matches ProjectPoint's bottom-up
                // screen coordinates.
                double cx = ms.ClientX, cy = ms.ClientH - ms.ClientY;
                double r2 = HitRadius * HitRadius;

                string hitGuid = null;
                // Starting the best distance at the radius means the closest marker inside the
                // radius wins, and a marker at exactly 10 px still counts as a hit.
                double bestSq = r2;

                // Skip pins clipped by the current section planes.
                ClipPlaneSet section = null;
                try
                {
                    var vp = view.CreateViewpointCopy();
                    var sv = RenneMex.Clash_Detection.Support_Classes.SectionCompatibility.Get(vp);
                    if (sv != null && sv.Enabled) section = sv;
                }
                catch { }

                for (int i = 0; i < pins.Count; i++)
                {
                    var m = pins[i];
                    // Markers without an issue id have nothing to open, so they are skipped.
                    if (string.IsNullOrEmpty(m.IssueGuid)) continue;
                    var anchor = new Point3D(m.X, m.Y, m.Z);

                    if (section != null && section.Clips(anchor))
                        continue;

                    var proj = view.ProjectPoint(anchor, false, false);
                    // Depth outside the range -1 to 1 means the point lies outside the clip range,
                    // for example behind the camera, so it can't be clicked.
                    if (proj == null || proj.Depth < -1.0 || proj.Depth > 1.0) continue;
                    double dx = proj.X - cx, dy = proj.Y - cy;
                    double d2 = dx * dx + dy * dy;
                    if (d2 <= bestSq) { bestSq = d2; hitGuid = m.IssueGuid; }
                }

                if (hitGuid == null)
                {
                    // Miss = deselect: fade the highlight out.
                    RenneMex.Clash_Detection.Support_Classes.PinOverlayState.FadeHighlightOut();
                    // A miss returns false, so the click still goes on to normal selection.
                    return false;
                }

                RenneMex.Clash_Detection.Support_Classes.PinOverlayState.SetHighlight(hitGuid);

                // Opening the Issue Manager pane and the issue details is marshaled to the dispatcher.
                string guid = hitGuid;
                // The pane is opened after the current input event returns, not while it is still
                // being handled.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("EZ Issue Manager.EZ") is
                            DockPanePluginRecord rec)
                        {
                            var pane = rec.LoadPlugin() as DockPanePlugin;
                            pane?.ActivatePane();
                        }
                        RenneMex.Clash_Detection.Add_ons.AppEvents.RaiseGoToIssueRequested(guid);
                    }
                    catch (Exception ex) { Clash_Detection.UI.ClashManager.LogError(ex); }
                }));
                // A hit consumes the click so it doesn't also select model geometry.
                return true;
            }
            catch (Exception ex) { Clash_Detection.UI.ClashManager.LogError(ex); return false; }
        }
    }
}
