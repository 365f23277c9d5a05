using Autodesk.Revit.DB;

namespace SELTELOR.ViewSheetManager.RevitVersioning
{
    /// <summary>
    /// ElementId.Value is 64-bit. This is the one place long/ElementId conversions are
    /// written, so a further API change means editing this file rather than every command.
    /// </summary>
    public static class RevitCompat
    {
        /// <summary>The Revit version this build targets.</summary>
        public const int TargetRevitVersion = 2026;

        /// <summary>An ElementId's value as a neutral long; -1 is "no id".</summary>
        public static long ToLong(this ElementId id)
        {
            // A null id maps to -1, the same value the callers treat as "no id".
            return id == null ? -1L : id.Value;
        }

        /// <summary>Builds an ElementId from a neutral long.</summary>
        public static ElementId ToElementId(this long value)
        {
            return new ElementId(value);
        }

        /// <summary>Builds an ElementId from a neutral long, or InvalidElementId from null.</summary>
        public static ElementId ToElementId(this long? value)
        {
            // Null maps to InvalidElementId rather than to an id built from -1.
            return value.HasValue ? new ElementId(value.Value) : ElementId.InvalidElementId;
        }
    }
}
