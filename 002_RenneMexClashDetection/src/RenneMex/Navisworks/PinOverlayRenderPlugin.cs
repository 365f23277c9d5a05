using System;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using RenneMex.Clash_Detection.Support_Classes;
using RenneMex.Clash_Detection.UI;

namespace RenneMex.Navisworks
{
    /// <summary>
    /// Draws saved pin markers over the Navisworks 3D view. A view-overlay render plugin:
    /// OverlayRender runs after the scene, so the circles are drawn on top of the model.
    /// </summary>
    [Plugin("EZ Pin Overlay", "EZ")]
    public class PinOverlayRenderPlugin : RenderPlugin
    {
        private static bool _loaded;

        // Loads the plugin so the host renders the overlay: a render plugin is loaded only when asked for.
        public static void EnsureLoaded()
        {
            if (_loaded) return;
            try
            {
                if (Application.Plugins.FindPlugin("EZ Pin Overlay.EZ") is RenderPluginRecord record)
                {
                    record.LoadPlugin();
                    _loaded = true;
                }
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        private const double OuterRadius = 6;      // white dot, client pixels
        private const double InnerRadius = 5;      // marker-colored dot
        private const double HoverRadius = 10;     // cursor proximity for the text label (px)
        private const double HighlightFadeMs = 700;  // label fade-out once a highlighted pin's camera moves
        private const double HighlightGraceMs = 800; // ignore camera movement this long after creation (the marker click's own flight)
        private static readonly TextFontInfo _promptFont =
            new TextFontInfo("Segoe UI", 16, 700, false, false);
        private static readonly TextFontInfo _labelFont =
            new TextFontInfo("Segoe UI", 13, 700, false, false);
        private const string PromptText =
            "Click a point in the model to place the issue  (right-click or Esc to cancel)";

        public override void OverlayRender(View view, Graphics graphics)
        {
            try
            {
                int w = graphics.WindowWidth, h = graphics.WindowHeight;

                // The pick-mode prompt is independent of the pin overlay state —
                // the overlay may be toggled off while a pick is in flight.
                if (PinPickTool.IsPicking) DrawPrompt(graphics, w, h);

                if (!PinOverlayState.Enabled) return;
                var markers = PinOverlayState.Markers;
                if (markers == null || markers.Count == 0) return;

                // clip stays null when the viewpoint copy or section lookup throws, or when
                // sectioning is off, so no marker is culled by clipping.
                ClipPlaneSet clip = null;
                Viewpoint vp = null;
                try
                {
                    vp = view.CreateViewpointCopy();
                    ClipPlaneSet cp = SectionCompatibility.Get(vp);
                    if (cp != null && cp.Enabled) clip = cp;
                }
                catch { }

                // Highlight for the just-clicked pin: while fading, a redraw is requested
                // on each pass so the label alpha keeps decreasing until it is gone.
                PinHighlight hl = PinOverlayState.Highlight;
                double hlAlpha = 0;
                if (hl != null)
                {
                    try
                    {
                        // A camera change ends the highlight — but not in the first moments after it's created (that's the marker-click's own
                        // flight), and only a real change (float round-trip noise ignored).
                        string camKey = vp == null ? null : vp.GetCamera() + "|" + vp.HeightField.ToString("R");
                        // While the grace window is open the stored key keeps tracking the camera,
                        // so the fade compares against where the click's flight settled rather
                        // than where it started.
                        if (hl.CameraKey == null || (DateTime.UtcNow - hl.CreatedUtc).TotalMilliseconds < HighlightGraceMs) hl.CameraKey = camKey;
                        else if (camKey != null && camKey != hl.CameraKey && !hl.FadeStartUtc.HasValue) hl.FadeStartUtc = DateTime.UtcNow;
                    }
                    catch { }

                    if (!hl.FadeStartUtc.HasValue)
                    {
                        hlAlpha = 1; // settling: solid until the camera moves
                    }
                    else
                    {
                        // t is the fraction of the fade elapsed: 350 ms after FadeStartUtc gives t
                        // = 0.5, alpha 0.5; at 700 ms or more the highlight is cleared.
                        double t = (DateTime.UtcNow - hl.FadeStartUtc.Value).TotalMilliseconds / HighlightFadeMs;
                        // Clearing the highlight here means later passes skip the fade entirely
                        // and stop requesting redraws.
                        if (t >= 1) PinOverlayState.Highlight = null;
                        else
                        {
                            hlAlpha = 1 - t;
                            // Each fading pass asks for another overlay pass; without it the label
                            // would freeze at a partial alpha until something else redraws the
                            // view.
                            try { view.RequestDelayedRedraw(ViewRedrawRequests.OverlayRender); } catch { }
                        }
                    }
                }

                PinHoverCursor hover = PinOverlayState.HoverCursor;
                double mbZ = -1, mbY = -1;
                // Offer labels only while the hover was published at the current client size;
                // stale/foreign sizes would be misaligned.
                bool hoverValid = hover != null && Math.Abs(hover.ClientW - w) <= 2 && Math.Abs(hover.ClientH - h) <= 2;
                // Window coordinates have Y growing upward, so the hover Y published from the top
                // of the client area is flipped as h - ClientY before it is compared with
                // projected marker positions.
                if (hoverValid) { mbZ = hover.ClientX; mbY = h - hover.ClientY; }
                string closestLabel = null, closestIssueGuid = null;
                // Starting at HoverRadius squared means only markers within 10 px qualify; the <=
                // test lets a later marker at equal distance win the tie.
                double closestX = 0, closestY = 0, closestD2 = HoverRadius * HoverRadius;

                Color outer = Color.FromByteRGB(255, 255, 255);

                graphics.BeginWindowContext();
                try
                {
                    for (int i = 0; i < markers.Count; i++)
                    {
                        // A failure on one marker is logged and the loop moves on, so one bad
                        // entry does not hide the rest.
                        try
                        {
                            PinMarker pm = markers[i];
                            Point3D wp = new Point3D(pm.X, pm.Y, pm.Z);

                            if (clip != null && clip.Clips(wp)) continue; // clipped by a section box

                            ProjectionResult proj = view.ProjectPoint(wp, false, false);
                            if (proj == null) continue;                   // fully off/behind the view
                            // Depth outside [-1, 1] is outside the near/far range, so the marker
                            // is not drawn even if its X/Y land on screen.
                            if (proj.Depth < -1 || proj.Depth > 1) continue;

                            double x = proj.X, y = proj.Y;                // client pixels
                            // Markers projecting outside the client area are skipped, and they
                            // also never count as hover candidates.
                            if (x < 0 || y < 0 || x > w || y > h) continue;

                            var c = new Point2D(x, y);

                            // The white dot is drawn first and the 5 px colored dot over it,
                            // leaving a 1 px white ring.
                            graphics.Color(outer, 1);
                            graphics.Circle(c, OuterRadius, true);
                            graphics.Color(Color.FromByteRGB(pm.R, pm.G, pm.B), 1);
                            graphics.Circle(c, InnerRadius, true);

                            if (hlAlpha > 0 && hl != null && !string.IsNullOrEmpty(pm.IssueGuid)
                                && pm.IssueGuid == hl.IssueGuid && !string.IsNullOrEmpty(pm.Label))
                            {
                                DrawLabel(graphics, "Issue " + pm.Label, x, y, w, h, hlAlpha);
                            }

                            if (hoverValid && !string.IsNullOrEmpty(pm.Label))
                            {
                                double dx = x - mbZ, dy = y - mbY;
                                double d2 = dx * dx + dy * dy;
                                if (d2 <= closestD2) { closestD2 = d2; closestLabel = pm.Label; closestIssueGuid = pm.IssueGuid; closestX = x; closestY = y; }
                            }
                        }
                        catch (Exception ex)
                        {
                            ClashManager.LogError(ex);
                        }
                    }

                    // Hover label (on top of circles). Suppressed while the same issue's highlight label is showing.
                    if (closestLabel != null && !(hlAlpha > 0 && hl != null && closestIssueGuid == hl.IssueGuid))
                    {
                        DrawLabel(graphics, "Issue " + closestLabel, closestX, closestY, w, h);
                    }
                }
                finally { graphics.EndWindowContext(); }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        private static void DrawLabel(Graphics g, string text, double px, double py, int w, int h, double alpha = 1)
        {
            try
            {
                if (!g.CanRenderText2D(_labelFont, text)) return;

                // th = 14 is the fallback height used when Text2DExtents throws.
                double tw = 0, th = 14;
                try
                {
                    TextExtents2D ext = g.Text2DExtents(_labelFont, text);
                    tw = ext.Bounds.Max.X - ext.Bounds.Min.X;
                    th = ext.Bounds.Max.Y - ext.Bounds.Min.Y;
                }
                catch { }

                // The label sits 4 px beyond the dot's lower-right edge; it flips to the left or
                // below when it would pass within 4 px of the window edge.
                double tx = px + OuterRadius + 4;
                double ty = py + OuterRadius + 4;
                // The horizontal flip needs a measured width; if measuring failed tw is 0 and the
                // label stays right.
                if (tw > 0 && tx + tw > w - 4) tx = px - OuterRadius - 4 - tw;
                if (ty + th > h - 4) ty = py - OuterRadius - 4 - th;

                g.Color(Color.FromByteRGB(0, 0, 0), 0.9 * alpha);
                // A dark copy offset by one pixel sits under the white text as a shadow so it
                // reads on light and dark model areas.
                g.Text2D(_labelFont, text, new Point2D(tx + 1, ty - 1), 0, 0);
                g.Color(Color.FromByteRGB(255, 255, 255), 1 * alpha);
                g.Text2D(_labelFont, text, new Point2D(tx, ty), 0, 0);
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        private static void DrawPrompt(Graphics g, int w, int h)
        {
            try
            {
                if (!g.CanRenderText2D(_promptFont, PromptText)) return;

                double tw = 0;
                try
                {
                    TextExtents2D ext = g.Text2DExtents(_promptFont, PromptText);
                    tw = ext.Bounds.Max.X - ext.Bounds.Min.X;
                }
                catch { }

                // Without a measured width the prompt starts at a quarter of the window width; it
                // is never placed closer than 8 px to the left edge.
                double tx = tw > 0 ? (w - tw) / 2 : w * 0.25;
                if (tx < 8) tx = 8;
                const double ty = 40;

                // DrawPrompt opens its own window context because it runs before the marker pass's
                // context and also runs when markers are disabled or empty.
                g.BeginWindowContext();
                try
                {
                    g.Color(Color.FromByteRGB(0, 0, 0), 0.85);
                    g.Text2D(_promptFont, PromptText, new Point2D(tx + 1, ty - 1), 0, 0);
                    g.Color(Color.FromByteRGB(255, 255, 255), 1);
                    g.Text2D(_promptFont, PromptText, new Point2D(tx, ty), 0, 0);
                }
                finally { g.EndWindowContext(); }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }
    }
}
