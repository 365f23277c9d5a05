/*
 * Loads the appearance library once per process, under a lock, from the folder of this assembly,
 * and answers later load requests for it with that same copy. A missing file throws
 * FileNotFoundException. An already loaded assembly with the same full name is reused before
 * LoadFrom is tried.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SELTELOR.Appearance;

/// <summary>
/// Loads the shared SELTELOR.UI appearance library from next to this add-in and maps later load
/// requests to that one copy.
/// </summary>
internal static class AppearanceBootstrap
{
    private static readonly object Gate = new();
    private static Assembly? _appearanceAssembly;
    private static bool _resolverRegistered;

    internal static void EnsureLoaded()
    {
        lock (Gate)
        {
            if (_appearanceAssembly is not null) return;
            string directory = Path.GetDirectoryName(typeof(AppearanceBootstrap).Assembly.Location)!;
            string path = Path.Combine(directory, "SELTELOR.UI.dll");
            if (!File.Exists(path))
                throw new FileNotFoundException("The SELTELOR appearance library is missing. Reinstall EZ VDC Tools.", path);
            AssemblyName expected = AssemblyName.GetAssemblyName(path);
            // The resolver is added only once, even if an earlier call threw after this point and
            // left the assembly unset.
            if (!_resolverRegistered)
            {
                AppDomain.CurrentDomain.AssemblyResolve += ResolveAppearance;
                _resolverRegistered = true;
            }
            _appearanceAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(
                assembly => string.Equals(assembly.FullName, expected.FullName, StringComparison.OrdinalIgnoreCase));
            _appearanceAssembly ??= Assembly.LoadFrom(path);
        }
    }

    private static Assembly? ResolveAppearance(object? sender, ResolveEventArgs request)
    {
        var requested = new AssemblyName(request.Name);
        Assembly? assembly = _appearanceAssembly;
        if (assembly is null ||
            !string.Equals(requested.Name, "SELTELOR.UI", StringComparison.OrdinalIgnoreCase)) return null;
        // Returns null for other names or for a different requested version, so other resolve
        // handlers may answer. A request without a version gets the loaded copy.
        if (requested.Version is not null && requested.Version != assembly.GetName().Version) return null;
        return assembly;
    }
}
