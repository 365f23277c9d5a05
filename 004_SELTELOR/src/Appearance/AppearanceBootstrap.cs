/*
 * Beyond the one-time load, this hooks the domain's assembly resolve event so that later failed
 * lookups for the library get the copy already recorded, rather than a second copy loaded from
 * disk.
 */
using System.IO;
using System.Reflection;

namespace SELTELOR.Appearance;

/// <summary>
/// Loads the shared SELTELOR.UI library from beside this add-in, once per process.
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
            // Once an assembly is recorded, later calls return here. A call that throws leaves it
            // null, so the next call tries again.
            if (_appearanceAssembly != null) return;
            string folder = Path.GetDirectoryName(typeof(AppearanceBootstrap).Assembly.Location)!;
            string path = Path.Combine(folder, "SELTELOR.UI.dll");
            if (!File.Exists(path)) throw new FileNotFoundException("The SELTELOR appearance library is missing. Reinstall EZ VDC Tools.", path);
            // This reads only the file's identity without loading it, so that a copy already in
            // the domain can be matched below.
            AssemblyName expected = AssemblyName.GetAssemblyName(path);
            if (!_resolverRegistered)
            {
                AppDomain.CurrentDomain.AssemblyResolve += ResolveAppearance;
                _resolverRegistered = true;
            }
            // A copy already loaded with the same full name, compared case-insensitively, is
            // reused instead of being loaded a second time from the path.
            _appearanceAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => string.Equals(assembly.FullName, expected.FullName, StringComparison.OrdinalIgnoreCase)) ?? Assembly.LoadFrom(path);
        }
    }

    private static Assembly? ResolveAppearance(object? sender, ResolveEventArgs request)
    {
        AssemblyName requested = new(request.Name);
        Assembly? appearance = _appearanceAssembly;
        if (appearance is null || !string.Equals(requested.Name, "SELTELOR.UI", StringComparison.OrdinalIgnoreCase)) return null;
        // A request with no version gets the loaded copy. A request for a different version gets
        // null.
        return requested.Version is not null && requested.Version != appearance.GetName().Version ? null : appearance;
    }
}
