namespace RenneMex.UI
{
    /// <summary>
    /// The appearance library loader, shared with EZ 4D: the project compiles 001's
    /// GarriRex.UI.AppearanceResources into this add-in and this name hands on to it.
    /// </summary>
    internal static class AppearanceResources
    {
        internal static void EnsureLoaded() => GarriRex.UI.AppearanceResources.EnsureLoaded();
    }
}
