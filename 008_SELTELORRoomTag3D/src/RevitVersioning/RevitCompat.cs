namespace SELTELOR.RoomTag3D.RevitVersioning;

/// <summary>
/// Single place for release-specific compatibility values.
/// </summary>
public static class RevitCompat
{
    /// <summary>The Revit release this build is compiled and packaged for.</summary>
    public const int TargetRevitVersion = 2025;
}
