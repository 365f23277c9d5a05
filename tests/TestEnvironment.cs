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
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "roaming"));
        LicenseServer = new RefusingLicenseServer();
        Environment.SetEnvironmentVariable(SELTELOR.Licensing.LicenseManager.FunctionsUrlSetting, LicenseServer.BaseAddress);
    }
}
