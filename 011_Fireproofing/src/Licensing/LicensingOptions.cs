namespace Fireproofing.Licensing;

/// <summary>Compile-time licensing policy. Only the product owner's signed release build should clear DevelopmentMode.</summary>
public static class LicensingOptions
{
    /// <summary>Development builds bypass Autodesk entitlement checks so code can be tested without the commercial rollout overhead.</summary>
    public const bool DevelopmentMode = true;
    /// <summary>Publicly visible App Store app ID. Required for production subscription verification.</summary>
    public const string AppStoreAppId = "";
    /// <summary>Autodesk entitlement host. Keep the trailing slash.</summary>
    public const string EntitlementBaseUrl = "https://apps.autodesk.com/";
}
