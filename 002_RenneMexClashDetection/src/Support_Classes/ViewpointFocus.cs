/*
 * Geometry helpers for focusing a viewpoint on clash points and drawing a circle markup around one
 * of them. Bounds and BoundsForPoints build a validated section box around one or many points.
 * CameraToScreen projects a camera-relative point to pixels, with y measured from the bottom.
 * CircleNativeBounds sizes a circle that stays inside the view, CircleScreenBounds flips it to
 * top-down y, and CircleJson serializes such a box as a redline collection holding one ellipse.
 * Invalid input throws ArgumentException with a user-facing message rather than returning a
 * fallback.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public static class ViewpointFocus
    {
        public const string CircleJsonEmpty =
            "{\"Type\":\"RedlineCollection\",\"Version\":1,\"Values\":[]}";

        public static (double[] Min, double[] Max) Bounds(double[] center, double padding,
            double topOffset, double bottomOffset)
        {
            if (center == null || center.Length != 3 || !LengthUnits.IsFinite(padding) || padding <= 0)
                throw new ArgumentException("A clash point and positive focus padding are required.");
            foreach (var value in center)
                if (!LengthUnits.IsFinite(value)) throw new ArgumentException("The clash point is invalid.");
            if (!LengthUnits.IsFinite(topOffset) || !LengthUnits.IsFinite(bottomOffset))
                throw new ArgumentException("The section offsets are invalid.");
            // Padding is applied equally on every axis, and the offsets only move the bottom and
            // top faces; for example, center z 10, padding 2, bottomOffset 0.5 and topOffset -1
            // give z from 8.5 to 11.
            var min = new[] { center[0] - padding, center[1] - padding, center[2] - padding + bottomOffset };
            var max = new[] { center[0] + padding, center[1] + padding, center[2] + padding + topOffset };
            // The point must stay strictly inside the box vertically; with padding 2, a topOffset
            // of -2 puts max z at 10, equal to center z, and throws.
            if (max[2] <= center[2] || min[2] >= center[2])
                throw new ArgumentException("Section offsets exclude the clash point. Increase focus padding or adjust the offsets.");
            return (min, max);
        }

        public static (double[] Min, double[] Max) BoundsForPoints(IEnumerable<double[]> points,
            double padding, double topOffset, double bottomOffset)
        {
            // Every point passes through Bounds, so one bad point fails the whole call; a null
            // sequence yields null here and is rejected together with the empty case.
            var boxes = points?.Select(point => Bounds(point, padding, topOffset, bottomOffset)).ToList();
            if (boxes == null || boxes.Count == 0) throw new ArgumentException("At least one clash point is required.");
            // The result is the per-axis union of all single-point boxes.
            return (Enumerable.Range(0, 3).Select(axis => boxes.Min(box => box.Min[axis])).ToArray(),
                Enumerable.Range(0, 3).Select(axis => boxes.Max(box => box.Max[axis])).ToArray());
        }

        public static (double X, double Y) CameraToScreen(double right, double up, double distance,
            double horizontalExtent, double verticalExtent, double rightOffset, double upOffset, int width, int height)
        {
            if (width <= 0 || height <= 0 || !LengthUnits.IsFinite(distance) || distance <= 0 ||
                !LengthUnits.IsFinite(horizontalExtent) || horizontalExtent <= 0 ||
                !LengthUnits.IsFinite(verticalExtent) || verticalExtent <= 0 ||
                !LengthUnits.IsFinite(right) || !LengthUnits.IsFinite(up) ||
                !LengthUnits.IsFinite(rightOffset) || !LengthUnits.IsFinite(upOffset))
                throw new ArgumentException("The clash cannot be projected through this camera.");
            // The offsets and extents map the view centre to half the width and height; for
            // example, right 1, rightOffset 0, horizontalExtent 4 and width 800 give x 600. A
            // larger up value gives a larger y, so y counts from the bottom. Points outside the
            // view are not rejected here.
            return ((0.5 + (right - rightOffset) / horizontalExtent) * width,
                (0.5 + (up - upOffset) / verticalExtent) * height);
        }

        public static (double MinX, double MinY, double MaxX, double MaxY) CircleScreenBounds(
            double x, double bottomY, int width, int height, double percent)
        {
            var bounds = CircleNativeBounds(x, bottomY, width, height, percent);
            // Flips y by subtracting it from height and swaps min and max so MinY stays below
            // MaxY; native y 100 to 160 in a 600-high view becomes 440 to 500.
            return (bounds.MinX, height - bounds.MaxY, bounds.MaxX, height - bounds.MinY);
        }

        public static (double MinX, double MinY, double MaxX, double MaxY) CircleNativeBounds(
            double x, double bottomY, int width, int height, double percent)
        {
            if (width <= 0 || height <= 0 || !LengthUnits.IsFinite(x) || !LengthUnits.IsFinite(bottomY) ||
                x < 0 || x > width || bottomY < 0 || bottomY > height ||
                !LengthUnits.IsFinite(percent) || percent < 1 || percent > 25)
                throw new ArgumentException("The clash point must be visible before adding a circle.");
            // The radius starts as percent of the shorter side, then shrinks to the distance to
            // the nearest edge so the circle fits; 800 by 600 at 5 percent gives 30, but x 20 cuts
            // it to 20.
            var maximumRadius = Math.Min(width, height) * percent / 100.0;
            maximumRadius = Math.Min(maximumRadius, Math.Min(Math.Min(x, width - x), Math.Min(bottomY, height - bottomY)));
            if (maximumRadius < 2) throw new ArgumentException("The clash point is too close to the view edge to circle.");
            return (x - maximumRadius, bottomY - maximumRadius, x + maximumRadius, bottomY + maximumRadius);
        }

        public static string CircleJson(double minX, double minY, double maxX, double maxY)
        {
            return JsonConvert.SerializeObject(new
            {
                Type = "RedlineCollection",
                Version = 1,
                Values = new[] { new {
                    Type = "RedlineEllipse", Version = 1, Filled = 3,
                    Color = new double[] { 1, 0, 0 },
                    Point1 = new[] { Math.Min(minX, maxX), Math.Min(minY, maxY) },
                    Point2 = new[] { Math.Max(minX, maxX), Math.Max(minY, maxY) }
                } }
            });
        }
    }
}
