/*
 * Provides null-safe helpers: assignee names come back as "" for null, and a viewpoint's clip
 * planes can be read, set or switched off.
 */
using Autodesk.Navisworks.Api;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public static class AssigneeCompatibility
    {
        public static string AssigneeName(this string assignee) { return assignee ?? ""; }
        public static string AssigneeName(this Assignee assignee) { return assignee?.DisplayName ?? ""; }
    }

    public static class SectionCompatibility
    {
        public static ClipPlaneSet Get(Viewpoint view)
        {
            if (view == null) return null;
            return view.ClipPlanes;
        }
        public static void Set(Viewpoint view, ClipPlaneSet planes) { view.ClipPlanes = planes; }
        public static void Disable(Viewpoint view)
        {
            // Does nothing for a null viewpoint or null planes; otherwise the disabled set is
            // assigned back to the viewpoint.
            ClipPlaneSet planes = Get(view);
            if (planes == null) return;
            planes.Enabled = false; Set(view, planes);
        }
    }
}
