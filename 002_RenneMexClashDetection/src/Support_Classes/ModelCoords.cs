/*
 * Converts a document-space point into a model's viewable coordinates. The `ModelItem` overload
 * finds the model's lineage URN from the item's parent and delegates to the URN overload. That
 * overload prefers the placement `ClashManager` reports for the URN. Without a placement, it
 * inverts the fallback pin transform and then rescales by `DocUnitFactor`, which compares the
 * viewable's units with the active document's units.
 */
using System;
using Autodesk.Navisworks.Api;
using RenneMex.Clash_Detection.UI;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public static class ModelCoords
    {
        /// <summary>
        /// Document point -> viewable point of the model. Uses the model's
        /// placement when known, otherwise the inverse of the fallback
        /// pin transform.
        /// </summary>
        static public double[] WorldToModel(double[] world, ModelItem item, PinTransform fallback)
        {
            return WorldToModel(world, ClashManager.GetModelUrnFromParent(item), fallback);
        }

        static public double[] WorldToModel(double[] world, string lineageUrn, PinTransform fallback)
        {
            // A known placement takes precedence; when it is found, the fallback transform and the
            // unit factor are not consulted at all.
            var p = ClashManager.GetModelPlacement(lineageUrn);
            if (p != null) return p.WorldToViewable(world);

            // A null fallback becomes the identity, whose inverse is also the identity, so only
            // the unit factor can change the point.
            var xf = fallback ?? PinTransform.Identity();
            var local = xf.Inverse().Apply(world);
            // The forward scale of the fallback is passed, not the inverse's scale, because
            // `DocUnitFactor` multiplies it into the viewable-per-document ratio.
            var docUnitFactor = DocUnitFactor(lineageUrn, xf.Scale);
            if (docUnitFactor != 1.0)
            {
                local[0] *= docUnitFactor;
                local[1] *= docUnitFactor;
                local[2] *= docUnitFactor;
            }
            return local;
        }

        /// <summary>
        /// Allows for Document points from a model with different units
        /// to correctly land on the viewable.
        /// </summary>
        static public double DocUnitFactor(string lineageUrn, double fwdScale)
        {
            try
            {
                // A blank URN or a near-zero or negative scale means no rescaling, and the catch
                // below turns any failure, such as no main document, into 1.0 as well.
                if (string.IsNullOrEmpty(lineageUrn) || fwdScale <= 1e-12) return 1.0;
                var viewable = ClashManager.GetModelUnitsPerMeter(lineageUrn);
                if (viewable <= 0) return 1.0;
                var doc = UnitsPerMeter(global::Autodesk.Navisworks.Api.Application.MainDocument.Units);
                if (doc <= 0) return 1.0;
                // Example: a viewable at 1000 units per meter, scale 1, and a document in feet
                // (3.2808 per meter) give 1000 / 3.2808 ≈ 304.8.
                var factor = viewable * fwdScale / doc;
                // Factors within 2% of 1, such as 1.015, are treated as exactly 1 so near-matching
                // units are not rescaled.
                return Math.Abs(factor - 1.0) <= 0.02 ? 1.0 : factor;
            }
            catch { return 1.0; }
        }

        /// <summary>
        /// Returns 0 for any unit not listed, and `DocUnitFactor` treats that as unknown and falls
        /// back to 1.0.
        /// </summary>
        static public double UnitsPerMeter(global::Autodesk.Navisworks.Api.Units u)
        {
            switch (u)
            {
                case global::Autodesk.Navisworks.Api.Units.Meters:       return 1.0;
                case global::Autodesk.Navisworks.Api.Units.Centimeters:  return 100.0;
                case global::Autodesk.Navisworks.Api.Units.Millimeters:  return 1000.0;
                case global::Autodesk.Navisworks.Api.Units.Feet:         return 3.280839895013123;
                case global::Autodesk.Navisworks.Api.Units.Inches:       return 39.37007874015748;
                case global::Autodesk.Navisworks.Api.Units.Yards:        return 1.0936132983377078;
                case global::Autodesk.Navisworks.Api.Units.Kilometers:   return 0.001;
                case global::Autodesk.Navisworks.Api.Units.Micrometers:  return 1e6;
                case global::Autodesk.Navisworks.Api.Units.Miles:        return 1.0 / 1609.344;
                case global::Autodesk.Navisworks.Api.Units.Mils:         return 39370.07874015748;
                case global::Autodesk.Navisworks.Api.Units.Microinches:  return 3.9370078740157485e+07;
                default:                                                 return 0.0;
            }
        }
    }
}
