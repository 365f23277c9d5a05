using System.Runtime.CompilerServices;
using SELTELOR.Stubs;

namespace SELTELOR.Tests;

/// <summary>
/// Runs before any test: user folders point into a fresh temporary folder, and the licensing library
/// is pointed at the refusing licence-server stand-in on this machine.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; }
    public static RefusingLicenseServer LicenseServer { get; private set; }

    [ModuleInitializer]
    internal static void Initialize()
    {
        Root = Path.Combine(Path.GetTempPath(), "seltelor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        // The folders must exist: the runtime answers an empty path for a user folder that is missing.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "local")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "roaming")).FullName);
        LicenseServer = new RefusingLicenseServer();
        Environment.SetEnvironmentVariable(SELTELOR.Licensing.LicenseManager.FunctionsUrlSetting, LicenseServer.BaseAddress);
    }
}
