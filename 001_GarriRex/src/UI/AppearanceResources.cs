/*
 * Makes one copy of the appearance assembly available to the process. EnsureLoaded registers a
 * resolve handler on the AppDomain once. It then reuses an assembly of that name already loaded in
 * the domain, or loads the DLL found next to this add-in's own assembly. ResolveAppearance answers
 * later failed load requests for that name with the stored copy. EnsureLoaded must run before any
 * code that references the assembly's types is JIT-compiled.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GarriRex.UI
{
    /// <summary>
    /// Loads the SELTELOR.UI appearance assembly and resolves requests for it to the loaded copy.
    /// </summary>
    internal static class AppearanceResources
    {
        /// <summary>
        /// Serialises EnsureLoaded so the handler is registered at most once and only one caller at
        /// a time sets the stored assembly.
        /// </summary>
        private static readonly object Gate = new object();
        private static Assembly _appearanceAssembly;
        private static bool _resolverRegistered;

        /// <summary>
        /// Returns the stored assembly only for a request naming it (case-insensitive) with no
        /// version or exactly the loaded version. Any other request, or any request before loading,
        /// gets null, so other resolvers or the default failure take over.
        /// </summary>
        private static Assembly ResolveAppearance(object sender, ResolveEventArgs request)
        {
            var requested = new AssemblyName(request.Name);
            Assembly appearance = _appearanceAssembly;
            if (appearance == null ||
                !string.Equals(requested.Name, "SELTELOR.UI", StringComparison.OrdinalIgnoreCase))
                return null;

            return requested.Version == null || requested.Version == appearance.GetName().Version
                ? appearance
                : null;
        }

        internal static void EnsureLoaded()
        {
            lock (Gate)
            {
                if (!_resolverRegistered)
                {
                    AppDomain.CurrentDomain.AssemblyResolve += ResolveAppearance;
                    _resolverRegistered = true;
                }

                // An already loaded SELTELOR.UI is reused so that a second copy is not loaded.
                _appearanceAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(assembly => string.Equals(
                        assembly.GetName().Name, "SELTELOR.UI", StringComparison.OrdinalIgnoreCase));
                // Returns without touching the disk when a match exists; the handler stays
                // registered either way.
                if (_appearanceAssembly != null) return;

                string path = Path.Combine(
                    Path.GetDirectoryName(typeof(AppearanceResources).Assembly.Location),
                    "SELTELOR.UI.dll");
                // Throws instead of returning quietly, so a caller such as the color scheme
                // window's constructor fails before any appearance type is touched.
                if (!File.Exists(path))
                    throw new FileNotFoundException(
                        "The EZ VDC appearance library is missing from the EZ 4D installation.", path);
                _appearanceAssembly = Assembly.LoadFrom(path);
            }
        }
    }
}
