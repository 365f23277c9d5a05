/*
 * Finds one ModelItem by walking a slash-separated list of child indexes down from model root
 * items, and gives the world-space center of an item's bounding box. Resolve first walks only the
 * models whose root display name matches viewableName case-insensitively. If that finds nothing,
 * it walks the path from every model root and returns the item only when exactly one model yields
 * a match. Any exception in either method gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;

namespace RenneMex.Clash_Detection.Support_Classes
{
    // Resolves a child-index path ("0/3/7") to a ModelItem without a selection-tree search.
    public static class AccPathResolver
    {
        public static ModelItem Resolve(string viewableName, string externalId)
        {
            try
            {
                // An empty or null id, or any segment that is not an integer (for example "0//3"
                // or "0/a"), makes ParsePath return null and ends the lookup.
                int[] idx = ParsePath(externalId);
                if (idx == null)
                {
                    return null;
                }

                DocumentModels models = Application.MainDocument.Models;

                if (!string.IsNullOrEmpty(viewableName))
                {
                    for (int m = 0; m < models.Count; m++)
                    {
                        ModelItem root = models[m].RootItem;
                        if (string.Equals(root.DisplayName, viewableName, StringComparison.OrdinalIgnoreCase))
                        {
                            ModelItem found = Walk(root, idx);
                            if (found != null) return found;
                        }
                    }
                }

                // The fallback also runs when a named model matched but the path fell outside its
                // tree. It stops at the second hit, because two models holding the same index path
                // make the answer ambiguous.
                ModelItem any = null;
                int hits = 0;
                for (int m = 0; m < models.Count; m++)
                {
                    ModelItem found = Walk(models[m].RootItem, idx);
                    if (found != null)
                    {
                        hits++;
                        any = found;
                        if (hits > 1) return null;
                    }
                }
                return hits == 1 ? any : null;
            }
            catch
            {
                return null;
            }
        }

        // World-space center of an item's bounding box, or null.
        public static double[] BoundingBoxCenter(ModelItem item)
        {
            try
            {
                if (item == null) return null;
                // Each axis is the midpoint of min and max; for example Min.X 2 and Max.X 6 give
                // 4.
                BoundingBox3D bb = item.BoundingBox();
                if (bb == null) return null;
                return new[]
                {
                    (bb.Min.X + bb.Max.X) / 2.0,
                    (bb.Min.Y + bb.Max.Y) / 2.0,
                    (bb.Min.Z + bb.Max.Z) / 2.0
                };
            }
            catch
            {
                return null;
            }
        }

        private static int[] ParsePath(string externalId)
        {
            if (string.IsNullOrEmpty(externalId))
            {
                return null;
            }

            string[] parts = externalId.Split('/');
            int[] idx = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                // Negative numbers parse here but are rejected by Walk, so "-1" resolves to
                // nothing.
                if (!int.TryParse(parts[i], out idx[i]))
                {
                    return null;
                }
            }
            return idx.Length == 0 ? null : idx;
        }

        private static ModelItem Walk(ModelItem root, int[] idx)
        {
            ModelItem cur = root;
            foreach (int step in idx)
            {
                // Children is copied into a list at every step so it can be indexed and its count
                // checked. For "0/3" the walk takes the root's first child, then that child's
                // fourth child.
                List<ModelItem> kids = cur.Children.ToList();
                if (step < 0 || step >= kids.Count)
                {
                    return null;
                }
                cur = kids[step];
            }
            return cur;
        }
    }
}
