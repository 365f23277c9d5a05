/*
 * Holds a saved folder name and its viewpoint count, with a display label.
 */
namespace GarriRex.Services
{
    public class SavedRunInfo
    {
        public string FolderName    { get; set; }
        public int    ViewCount     { get; set; }

        public string Label => $"{FolderName} ({ViewCount} viewpoints)";
    }
}
