namespace SELTELOR.RoomTag3D.Services;

/// <summary>Files shipped beside the add-in.</summary>
public static class AddinResources
{
    public static string Folder => Path.GetDirectoryName(typeof(AddinResources).Assembly.Location)!;
}
