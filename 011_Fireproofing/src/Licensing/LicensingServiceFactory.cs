namespace Fireproofing.Licensing
{
    public static class LicensingServiceFactory
    {
        /// <summary>
        /// Fireproofing requires a valid EZ Fireproofing license on every machine.
        /// </summary>
        public static ILicensingService Create() => new SelteLorLicensingService();
    }
}
