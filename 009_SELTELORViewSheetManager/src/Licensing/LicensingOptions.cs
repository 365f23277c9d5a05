namespace SELTELOR.ViewSheetManager.Licensing;

/// <summary>
/// App Store registration values for this add-in.
/// </summary>
public static class LicensingOptions
{
    /// <summary>
    /// App Store application id; empty means not yet registered.
    /// </summary>
    public const string AppStoreAppId = "";

    /// <summary>
    /// Base URL of Autodesk's entitlement web service, which hosts the public,
    /// no-authentication <c>checkentitlement</c> endpoint.
    /// </summary>
    public const string EntitlementBaseUrl = "https://apps.autodesk.com/";

    /// <summary>
    /// <c>true</c> marks a development build.
    /// </summary>
    public const bool DevelopmentMode = true;
}
