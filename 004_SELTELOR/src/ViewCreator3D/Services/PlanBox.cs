/*
 * Holds a plan rectangle in its own coordinate frame and extrudes it between two Z values into a
 * section box that keeps that transform.
 */
using Autodesk.Revit.DB;

namespace SELTELOR.ViewCreator3D.Services;

public sealed class PlanBox
{
    public double MinX { get; set; }
    public double MinY { get; set; }
    public double MaxX { get; set; }
    public double MaxY { get; set; }
    public Transform Transform { get; set; } = Transform.Identity;

    /// <summary>
    /// Z values are read in Transform's frame, so they match world Z only when the transform has no
    /// vertical offset or tilt.
    /// </summary>
    public BoundingBoxXYZ ToSectionBox(double bottomZ, double topZ) => new()
    {
        Transform = Transform,
        Min = new XYZ(MinX, MinY, bottomZ),
        Max = new XYZ(MaxX, MaxY, topZ)
    };
}
