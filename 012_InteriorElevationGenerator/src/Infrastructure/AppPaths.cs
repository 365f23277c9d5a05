/*
 * Gives the per-user roaming application data folder under which the logs, settings file and
 * license cache are kept.
 */
using System;
using System.IO;

namespace InteriorElevationGenerator.Infrastructure
{
    public static class AppPaths
    {
        public static string Root { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SELTELOR", "InteriorElevations");
    }
}
