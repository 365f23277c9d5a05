/*
 * Binds this product's id and name to the licensing library: Check goes through its prompt class,
 * and IsLicensedSilently asks the license manager directly.
 */
namespace EZSearchSets.Navisworks
{
    internal static class Licensing
    {
        public const string ProductId = "ez-search-sets";
        public const string ProductName = "EZ Search Sets";

        public static bool Check() => global::SELTELOR.Licensing.LicensePrompt.EnsureEntitled(ProductId, ProductName);
        public static bool IsLicensedSilently() => global::SELTELOR.Licensing.LicenseManager.IsEntitled(ProductId);
    }
}
