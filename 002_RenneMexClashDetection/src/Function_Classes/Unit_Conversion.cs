using System;
using System.Windows;
using Autodesk.Navisworks.Api;

namespace RenneMex.Clash_Detection.Function_Classes
{
    public static class Unit_Conversion
    {
        /// <summary>
        /// Convert a user-entered length (in the given unit) to the document's
        /// internal unit.
        /// </summary>
        public static double ConvertInputToInternal(double input, string unit)
        {
            // Reads the units of MainDocument, so a main document must be open.
            return Support_Classes.LengthUnits.Convert(input, unit,
                Autodesk.Navisworks.Api.Application.MainDocument.Units.ToString());
        }

        /// <summary>
        /// Convert an internal-unit length back to the given output unit.
        /// Mirrors ConvertInputToInternal.
        /// </summary>
        public static double ConvertInternalToOutput(double input, string unit)
        {
            return Support_Classes.LengthUnits.Convert(input,
                Autodesk.Navisworks.Api.Application.MainDocument.Units.ToString(), unit);
        }

        /// <summary>
        /// Convert a value in metres to the document's internal unit.
        /// </summary>
        public static double MetersToInternal(double meters) => ConvertInputToInternal(meters, "m");

        /// <summary>
        /// One-time migration: converts explicitly-set distance settings
        /// (Top_Offset / Bottom_Offset / P_Distance) to metres and tags
        /// DistancePreferencesUnits "m", so it runs only once.
        /// </summary>
        public static void EnsureDistancePreferences()
        {
            RenneMex.Properties.Settings env = RenneMex.Properties.Settings.Default;
            if (env.DistancePreferencesUnits == "m") return; // already migrated

            string[] props = new[] { "Top_Offset", "Bottom_Offset", "P_Distance" };
            foreach (string p in props)
            {
                // The cast requires each of these settings to be typed as double.
                double stored = (double)env[p];
                // Only convert explicitly-set values; leave defaults untouched.
                if (!env.PropertyValues[p].UsingDefaultValue)
                {
                    // The stored value is read as being in the internal unit of whichever document
                    // is open now, so the result depends on that document.
                    env[p] = ConvertInternalToOutput(stored, "m");
                }
            }
            // The tag is set and saved only after the loop. If the loop throws, nothing is saved
            // and the migration runs again on the next call.
            env.DistancePreferencesUnits = "m";
            env.Save();
        }
    }
}
