namespace InteriorElevationGenerator.Licensing
{
    /// <summary>Checks whether the signed-in Autodesk user holds the entitlement for this add-in.</summary>
    public interface ILicensingService
    {
        /// <summary>
        /// Returns the resulting state for the given user; LastStatus holds the outcome of the most
        /// recent check.
        /// </summary>
        LicenseStatus Check(string autodeskUserId);
        LicenseStatus LastStatus { get; }
    }
}
