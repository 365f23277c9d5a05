/*
 * Finds which zone, if any, contains a clash point, using zone volumes from a saved selection set
 * named Zones. getZones or getZones4Issues locate that set and fill ZonesModels. runprimitives
 * then turns each zone item's fragments into world-space triangles in Zone_Primitives and widens a
 * bounding box for each name. runZones tests a point first against a zone's box and then against
 * its triangle mesh, and returns the first zone that contains it. All state is static and shared,
 * and zones are keyed by display name, so items with the same name merge into one zone.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using RenneMex.Clash_Detection.Function_Classes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public static class ZoneService
    {
        public static ModelItemCollection ZonesModels = null;
        /// <summary>
        /// Triangles for each zone display name, in world coordinates. runZones only considers
        /// names present here, and runprimitives fills it only while it is empty.
        /// </summary>
        public static Dictionary<string, List<(Point3D, Point3D, Point3D)>> Zone_Primitives = new Dictionary<string, List<(Point3D, Point3D, Point3D)>>();

        /// <summary>Navisworks → <see cref="Vec3"/> (for <see cref="ClashGeometry"/>).</summary>
        private static Vec3 ToVec3(Point3D p)
        {
            return new Vec3(p.X, p.Y, p.Z);
        }

        /// <summary>
        /// Vec3 copies of Zone_Primitives, built lazily per zone; _zoneTriangleCacheSource records
        /// which dictionary instance they came from.
        /// </summary>
        private static Dictionary<string, List<(Vec3, Vec3, Vec3)>> _zoneTriangleCache =
            new Dictionary<string, List<(Vec3, Vec3, Vec3)>>();
        private static object _zoneTriangleCacheSource;

        private static List<(Vec3, Vec3, Vec3)> GetZoneTriangles(string zoneName)
        {
            // Assigning a new dictionary to Zone_Primitives discards every cached conversion,
            // because the cache belongs to the old instance.
            if (!ReferenceEquals(_zoneTriangleCacheSource, Zone_Primitives))
            {
                _zoneTriangleCache = new Dictionary<string, List<(Vec3, Vec3, Vec3)>>();
                _zoneTriangleCacheSource = Zone_Primitives;
            }

            if (!_zoneTriangleCache.TryGetValue(zoneName, out List<(Vec3, Vec3, Vec3)> triangles))
            {
                // Throws KeyNotFoundException for an unknown zone; runZones checks ContainsKey
                // before calling this.
                var zoneTriangles = Zone_Primitives[zoneName];
                triangles = new List<(Vec3, Vec3, Vec3)>(zoneTriangles.Count);
                foreach (var (a, b, c) in zoneTriangles)
                    triangles.Add((ToVec3(a), ToVec3(b), ToVec3(c)));
                _zoneTriangleCache[zoneName] = triangles;
            }

            return triangles;
        }

        public static void GetZonePrimitives(ModelItem ZoneItem)
        {
            var path = ComApiBridge.ToInwOaPath(ZoneItem);
            var collector = new TriangleCollector();

            foreach (InwOaFragment3 fragment in path.Fragments())
            {
                // Each fragment can carry its own transform, so the transform is set on the
                // collector before that fragment's primitives are generated into it.
                var ltw = (InwLTransform3f3)fragment.GetLocalToWorldMatrix();

                var raw = ltw.Matrix;         // esto es un System.Array en runtime
                var arr = (Array)raw;

                // Copies the COM matrix into doubles element by element, whatever numeric type the
                // array holds.
                var matrix = new double[arr.Length];
                int j = 0;
                foreach (var el in arr)
                    matrix[j++] = Convert.ToDouble(el);

                collector.SetLocalToWorldMatrix(matrix);
                fragment.GenerateSimplePrimitives(nwEVertexProperty.eNORMAL, collector);
            }

            // A second item with the same display name appends its triangles to the existing zone
            // instead of replacing them.
            if (Zone_Primitives.TryGetValue(ZoneItem.DisplayName, out var zoneTriangles))
            {
                zoneTriangles.AddRange(collector.Triangles);
            }
            else
            {
                Zone_Primitives.Add(ZoneItem.DisplayName, collector.Triangles);
            }
            // Drops the stale Vec3 copy so the next lookup converts the merged list.
            _zoneTriangleCache.Remove(ZoneItem.DisplayName);

            // Items without triangles leave the bounding box untouched, so a zone can have
            // primitives but no box; runZones then skips the box test for it.
            if (collector.Triangles.Count > 0)
            {
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

                // Merged items start from the existing box: min (0,0,0) and max (5,5,3) plus a
                // vertex at (7,1,-1) give min (0,0,-1) and max (7,5,3).
                if (Zone_BoundingBoxes.TryGetValue(ZoneItem.DisplayName, out var existingBounds))
                {
                    minX = existingBounds.min.X;
                    minY = existingBounds.min.Y;
                    minZ = existingBounds.min.Z;
                    maxX = existingBounds.max.X;
                    maxY = existingBounds.max.Y;
                    maxZ = existingBounds.max.Z;
                }

                foreach (var triangle in collector.Triangles)
                {
                    var (a, b, c) = triangle;

                    minX = Math.Min(minX, Math.Min(a.X, Math.Min(b.X, c.X)));
                    minY = Math.Min(minY, Math.Min(a.Y, Math.Min(b.Y, c.Y)));
                    minZ = Math.Min(minZ, Math.Min(a.Z, Math.Min(b.Z, c.Z)));

                    maxX = Math.Max(maxX, Math.Max(a.X, Math.Max(b.X, c.X)));
                    maxY = Math.Max(maxY, Math.Max(a.Y, Math.Max(b.Y, c.Y)));
                    maxZ = Math.Max(maxZ, Math.Max(a.Z, Math.Max(b.Z, c.Z)));
                }

                Zone_BoundingBoxes[ZoneItem.DisplayName] = (
                    new Point3D(minX, minY, minZ),
                    new Point3D(maxX, maxY, maxZ)
                );
            }
        }


        public static void runprimitives()
        {
            // Builds only once: while Zone_Primitives holds anything, later calls do nothing, even
            // if ZonesModels has changed.
            if (Zone_Primitives.Count == 0 && ZonesModels!=null)
            {
                
                foreach (ModelItem zone in ZonesModels)
                {
                    GetZonePrimitives(zone);
                }
            }
        }


        public static Dictionary<string, (Point3D min, Point3D max)> Zone_BoundingBoxes = new Dictionary<string, (Point3D min, Point3D max)>();
        private static List<string> GetZoneNames(ModelItemCollection zones)
        {
            // Rebuilds only when a different collection instance is passed. Names keep first-seen
            // order with duplicates dropped, and that order decides which zone wins where zones
            // overlap.
            if (!ReferenceEquals(_zoneNameCacheSource, zones))
            {
                var names = new List<string>();
                var uniqueNames = new HashSet<string>();
                foreach (ModelItem zone in zones)
                {
                    string name = zone.DisplayName;
                    if (uniqueNames.Add(name))
                        names.Add(name);
                }

                _zoneNameCache = names;
                _zoneNameCacheSource = zones;
            }

            return _zoneNameCache;
        }

        /// <summary>
        /// Returns "No Zone" for a null collection or when no zone contains the point; a name with
        /// no primitives is skipped.
        /// </summary>
        public static string runZones(ModelItemCollection zones, Point3D clashpoint)
        {
            if (zones != null)
            {
                var clashPoint = ToVec3(clashpoint);
                foreach (string ZoneItemDisplayName in GetZoneNames(zones))
                {
                    if (Zone_Primitives.ContainsKey(ZoneItemDisplayName))
                    {
                        // The box test rejects a zone before the costlier triangle test; a zone
                        // with no box goes straight to the triangle test.
                        if (Zone_BoundingBoxes.TryGetValue(ZoneItemDisplayName, out var boundingBox) &&
                            !ClashGeometry.IsInsideAabb(
                                clashPoint,
                                ToVec3(boundingBox.min),
                                ToVec3(boundingBox.max)))
                            continue;

                        var triangles = GetZoneTriangles(ZoneItemDisplayName);
                        if (
                                triangles.Count > 0 &&
                                ClashGeometry.IsPointInsideZone(clashPoint, triangles))
                        {
                            return ZoneItemDisplayName;

                        }
                    }
                }
            }
            return "No Zone";
        }
        private static List<string> _zoneNameCache = null;
        private static object _zoneNameCacheSource = null;
        public static void getZones4Issues()//Used for mapping Zones to Existing issue
        {
            Document doc = Autodesk.Navisworks.Api.Application.MainDocument;

            // The search is depth first and takes the first item named Zones. If none is found, or
            // that item is not a selection set, ZonesModels keeps whatever it held before.
            var zonesItem = FindSavedItemByName(doc.SelectionSets.RootItem, "Zones");
            if (zonesItem is SelectionSet selectionSet)
            {
                // Explicit items take priority; a search runs only when the set has none.
                if (selectionSet.HasExplicitModelItems)
                {
                    ZonesModels = selectionSet.ExplicitModelItems;
                }
                else if (selectionSet.HasSearch)
                {
                    var search = selectionSet.Search;
                    ZonesModels = search.FindAll(Autodesk.Navisworks.Api.Application.MainDocument, false);
                }
            }
        }
        public static void getZones()//Used for Running Clash Tests
        {
            Document doc = Autodesk.Navisworks.Api.Application.MainDocument;

            var zonesItem = FindSavedItemByName(doc.SelectionSets.RootItem, "Zones");
            if (zonesItem is SelectionSet selectionSet)
            {
                if (selectionSet.HasExplicitModelItems)
                {
                    ZonesModels=selectionSet.ExplicitModelItems;
                }
                else if (selectionSet.HasSearch)
                {
                    var search = selectionSet.Search;
                    ZonesModels= search.FindAll(Autodesk.Navisworks.Api.Application.MainDocument, false);
                }
            }
            
            if (ZonesModels != null)
            {
                // Hides the zone items in the main document, including a ZonesModels left over
                // from an earlier call.
                Autodesk.Navisworks.Api.Application.MainDocument.Models.SetHidden(ZonesModels, true);
            }
        }

        /// <summary>
        /// Recursively search for a SavedItem by display name within a parent group.
        /// </summary>
        private static SavedItem FindSavedItemByName(SavedItem parent, string name)
        {
            // If the parent itself matches the name, return it
            if (parent.DisplayName == name)
                return parent;

            // If it's a group, search its children
            if (parent.IsGroup)
            {
                // Children are searched in order and recursively, so the first match in tree order
                // wins.
                foreach (SavedItem child in ((GroupItem)parent).Children)
                {
                    var result = FindSavedItemByName(child, name);
                    if (result != null)
                        return result;
                }
            }

            return null; // Not found in this branch
        }
    }
}
