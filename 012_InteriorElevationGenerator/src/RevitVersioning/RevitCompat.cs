/*
 * Extension that gives an ElementId's 64-bit value, or -1 when the id is null.
 */
using Autodesk.Revit.DB;

namespace InteriorElevationGenerator.RevitVersioning
{
    public static class RevitCompat
    {
        public const int TargetRevitVersion = 2026;

        public static long ToLong(this ElementId id)
        {
            return id?.Value ?? -1L;
        }
    }
}
