/*
 * Dimensions architectural items on interior elevations by handing the work to a
 * PenetrationDimensioner created with its last flag set to true. IsSupported decides which wall
 * content qualifies. PhysicalFixtureBottom picks the single bottom face reference of a fixture's
 * geometry and maps it into the host model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
namespace InteriorElevationGenerator;
internal sealed class ArchitecturalDimensioner
{
    private readonly PenetrationDimensioner _dimensioner; public ArchitecturalDimensioner(Document doc, GeneratorOptions options, List<ModelSource> sources) => _dimensioner = new(doc, options, sources, true);
    /// <summary>
    /// Only items that are not penetrations and whose category is doors, windows, casework or
    /// plumbing fixtures qualify. Categories are compared as long values of BuiltInCategory.
    /// </summary>
    internal static bool IsSupported(WallContent item) { const long doors = (long)BuiltInCategory.OST_Doors, windows = (long)BuiltInCategory.OST_Windows, casework = (long)BuiltInCategory.OST_Casework, plumbing = (long)BuiltInCategory.OST_PlumbingFixtures; long c = (long)item.Category; return !item.IsPenetration && (c == doors || c == windows || c == casework || c == plumbing); }
    public PenetrationDimensionResult Dimension(View view, WallFace face, ModelSource roomSource, List<WallContent> content, double floorZ, double topZ, Level floorLevel, ElementId? hostPhaseId, Action<string> warning) => _dimensioner.Dimension(view, face, roomSource, content, floorZ, topZ, floorLevel, hostPhaseId, warning);
    internal static Reference? PhysicalFixtureBottom(WallContent item, XYZ up)
    {
        // Openings, and elements that are not family instances, get no bottom reference.
        if (item.IsOpening || item.Element is not FamilyInstance) return null;
        var candidates = new List<Reference>();
        // Walks nested instances through their symbol geometry and multiplies each instance
        // transform onto toHost. Face references stay symbol references, while normals and origins
        // are measured in host coordinates.
        void Collect(GeometryElement? geometry, Transform toHost)
        {
            if (geometry is null) return;
            foreach (GeometryObject obj in geometry)
            {
                if (obj is GeometryInstance instance) { Collect(instance.GetSymbolGeometry(), toHost.Multiply(instance.Transform)); continue; }
                if (obj is not Solid solid) continue;
                foreach (Autodesk.Revit.DB.Face face in solid.Faces)
                {
                    if (face is not PlanarFace plane || plane.Reference is null) continue;
                    XYZ normal = toHost.OfVector(plane.FaceNormal).Normalize();
                    if (!PenetrationDimensionRules.AxisMatches(normal.DotProduct(up))) continue;
                    XYZ origin = toHost.OfPoint(plane.Origin);
                    // Keeps only faces lying within 0.0001 of the bottom of the item's box. For a
                    // face whose normal passes the axis test against up, the Z of its origin is
                    // the face height.
                    if (Math.Abs(origin.Z - item.Box.Min.Z) > 0.0001) continue;
                    candidates.Add(item.Source.ToHostReference(plane.Reference));
                }
            }
        }
        // ComputeReferences must be on; otherwise faces carry no Reference and every one is
        // skipped.
        Collect(item.Element.get_Geometry(new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine }), item.Source.ToHost);
        var host = item.Source.Link?.Document ?? item.Source.Document;
        // Nested geometry can yield the same face more than once, so references are grouped by
        // their stable representation. One distinct face is returned. Zero faces, or two, such as
        // two separate feet at the same bottom height, give null.
        var distinct = candidates.GroupBy(r => r.ConvertToStableRepresentation(host)).Select(g => g.First()).ToList();
        return distinct.Count == 1 ? distinct[0] : null;
    }
}
