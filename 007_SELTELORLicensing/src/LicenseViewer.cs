namespace SELTELOR.Licensing
{
    /// <summary>
    /// The license view that 002 names in an alias (ClashManager.ClashListAndSelectTree.cs). No part calls a member of
    /// it, so it holds none.
    /// </summary>
    public static class LicenseViewer
    {
    }
}
