/*
 * Holds the static state an overlay reads to draw colored 3D pin markers: the marker list, an
 * on/off flag, the hover cursor, and one highlighted issue that can fade. Set swaps in a new list
 * rather than changing the old one, so a reader holding Markers keeps a complete snapshot.
 * SetHighlight starts a highlight whose CreatedUtc is the moment it is made, and FadeHighlightOut
 * stamps that highlight's fade start. Clear empties the markers and the highlight but leaves
 * Enabled and HoverCursor as they are.
 */
using System;
using System.Collections.Generic;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public struct PinMarker
    {
        public double X, Y, Z;
        public byte R, G, B;
        public string Label;
        // Matching key for hover highlight.
        public string IssueGuid;
        public PinMarker(double x, double y, double z, byte r, byte g, byte b, string label = null, string issueGuid = null)
        {
            X = x; Y = y; Z = z; R = r; G = g; B = b; Label = label; IssueGuid = issueGuid;
        }
    }

    public class PinHoverCursor
    {
        public double ClientX, ClientY;
        public int ClientW, ClientH;
    }

    public class PinHighlight
    {
        public string IssueGuid;
        public string CameraKey;
        public DateTime CreatedUtc = DateTime.UtcNow;
        // Timestamp for the fade-out; null = stays at full opacity.
        public DateTime? FadeStartUtc;
    }

    public static class PinOverlayState
    {
        private static volatile IReadOnlyList<PinMarker> _markers = new List<PinMarker>();
        public static volatile bool Enabled = false;
        public static volatile PinHoverCursor HoverCursor;
        public static volatile PinHighlight Highlight;

        public static void SetHighlight(string issueGuid)
        {
            // A null or empty guid removes the highlight. Any other value replaces it with a new
            // entry, which resets both timestamps.
            Highlight = string.IsNullOrEmpty(issueGuid) ? null : new PinHighlight { IssueGuid = issueGuid };
        }

        public static void FadeHighlightOut()
        {
            PinHighlight entry = Highlight;
            // Only the first call stamps FadeStartUtc, so repeated calls do not restart a fade
            // already running.
            if (entry != null && !entry.FadeStartUtc.HasValue)
            {
                entry.FadeStartUtc = DateTime.UtcNow;
            }
        }

        public static IReadOnlyList<PinMarker> Markers => _markers;

        public static void Set(IEnumerable<PinMarker> markers)
        {
            // The input is copied, so changes the caller later makes to its own collection do not
            // reach the overlay.
            _markers = new List<PinMarker>(markers);
        }

        public static void Clear()
        {
            _markers = new List<PinMarker>();
            Highlight = null;
        }
    }
}
