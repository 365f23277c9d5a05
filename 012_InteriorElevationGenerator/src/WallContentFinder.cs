/*
 * Finds model elements to show on one wall face of a room elevation. The constructor collects,
 * once, every non-type element of the listed categories from each model source. It skips elements
 * carrying either penetration schema, uncategorized ones and ones with no host box, and stores
 * each with its box center. On then filters that list for one face by phase, height band, position
 * along the face and depth from it. Doors and windows are judged as openings within the wall
 * rather than objects in front of it.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace InteriorElevationGenerator
{
    internal sealed class WallContent
    {
        public Element Element { get; set; }
        public ModelSource Source { get; set; }
        public BuiltInCategory Category { get; set; }
        public XYZ Center { get; set; }
        public BoundingBoxXYZ Box { get; set; }
        /// <summary>
        /// Stays InvalidElementId for elements that are not family instances or have no host.
        /// </summary>
        public ElementId HostWallId { get; set; } = ElementId.InvalidElementId;
        public bool IsPenetration { get; set; }
        public string PenetrationId { get; set; }
        public string PenetrationMappingSignature { get; set; }

        /// <summary>
        /// A door or window marked as a penetration is not treated as an opening, so On applies the
        /// in-front depth rule to it.
        /// </summary>
        public bool IsOpening => !IsPenetration && (Category == BuiltInCategory.OST_Doors ||
                                Category == BuiltInCategory.OST_Windows);
    }

    internal sealed class WallContentFinder
    {
        public static readonly BuiltInCategory[] Categories =
        {
            BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_FurnitureSystems,
            BuiltInCategory.OST_Casework, BuiltInCategory.OST_CurtainWallMullions,
            BuiltInCategory.OST_CurtainWallPanels, BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_LightingFixtures
        };

        /// <summary>
        /// Distances in feet: content up to 4 ft in front of the face, openings up to 1.5 ft behind
        /// it, and 0.25 ft of slack past the face ends and behind the face.
        /// </summary>
        private const double MaxDepth = 4.0;
        private const double MaxWallThickness = 1.5;
        private const double SideTolerance = 0.25;

        private readonly List<WallContent> _items;

        public WallContentFinder(IEnumerable<ModelSource> sources)
        {
            _items = new List<WallContent>();
            var filter = new ElementMulticategoryFilter(Categories.ToList());
            foreach (var source in sources)
            {
                using (var collector = new FilteredElementCollector(source.Document)
                    .WherePasses(filter)
                    .WhereElementIsNotElementType())
                {
                    foreach (var e in collector)
                    {
                        var schemas = e.GetEntitySchemaGuids();
                        if (schemas.Contains(PenetrationIdentityReader.RecordSchemaId) || schemas.Contains(PenetrationIdentityReader.LegacySchemaId)) continue;
                        if (e.Category == null) continue;
                        var box = source.HostBox(e);
                        if (box == null) continue;
                        _items.Add(new WallContent
                        {
                            Element = e,
                            Source = source,
                            Category = (BuiltInCategory)e.Category.Id.Value,
                            Box = box,
                            Center = (box.Min + box.Max) / 2.0,
                            HostWallId = (e as FamilyInstance)?.Host?.Id ?? ElementId.InvalidElementId
                        });
                    }
                }
            }
        }

        public List<WallContent> On(WallFace face, ModelSource roomSource, double floorZ, double topZ,
            ElementId hostPhaseId = null)
        {
            var dir = face.Direction;
            double length = face.Length;
            var hostedWallIds = new HashSet<ElementId>(face.SourceElementIds);
            var result = new List<WallContent>();

            foreach (var item in _items)
            {
                // Phase filtering applies only when a phase id is passed.
                if (hostPhaseId != null && !item.Source.IsPresentInPhase(item.Element, hostPhaseId)) continue;
                var p = item.Center;
                // The height test uses the box center with 0.5 ft of slack: with floorZ 0 and topZ
                // 10, a center at 10.4 is kept and one at 10.6 is dropped.
                if (p.Z < floorZ - 0.5 || p.Z > topZ + 0.5) continue;

                var v = p - face.Start;
                // along is the distance from face.Start in the face direction; on a 12 ft face,
                // -0.2 and 12.2 pass but -0.3 does not.
                double along = v.DotProduct(dir);
                if (along < -SideTolerance || along > length + SideTolerance) continue;
                // into is positive in the InwardNormal direction and negative behind the face.
                double into = v.DotProduct(face.InwardNormal);

                bool accepted;
                if (item.IsOpening)
                {
                    // A door or window from the room's own model that reports a host wall is kept
                    // only if that wall is one of the face's source walls, whatever its depth. Any
                    // other opening is kept by depth, from 1.5 ft behind the face to 0.5 ft in
                    // front.
                    accepted = ReferenceEquals(item.Source, roomSource) && item.HostWallId != ElementId.InvalidElementId
                        ? hostedWallIds.Contains(item.HostWallId)
                        : into > -MaxWallThickness && into < 0.5; // tolerance for a light outward coordination slip
                }
                else
                {
                    // Other content is kept when its center lies from 0.25 ft behind the face to 4
                    // ft in front; a center 1 ft out is kept, one 6 ft out is not.
                    accepted = into > -SideTolerance && into < MaxDepth;
                }
                if (accepted) result.Add(item);
            }
            return result;
        }
    }
}
