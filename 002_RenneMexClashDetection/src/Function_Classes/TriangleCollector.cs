/*
 * Gathers a Navisworks COM geometry callback's triangles as world-space points. The caller may set
 * a 16-element local-to-world matrix first; each Triangle call then converts three vertices and
 * appends them to Triangles. Lines and points are ignored.
 */
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api;

namespace RenneMex.Clash_Detection.Function_Classes
{
    public class TriangleCollector : InwSimplePrimitivesCB
    {
        public List<(Point3D, Point3D, Point3D)> Triangles = new List<(Point3D, Point3D, Point3D)>();

        /// <summary>
        /// Elements 12 to 14 are the translation. Null returns vertices unchanged.
        /// </summary>
        private double[] _mat;
        public void SetLocalToWorldMatrix(double[] mat)
        {
            _mat = mat;
        }

        private Point3D VertexToWorld(InwSimpleVertex v)
        {
            // The COM array may not start at index zero, so it is copied into a zero-based array
            // first.
            object coordObj = v.coord;
            Array arr = (Array)coordObj;
            int lo = arr.GetLowerBound(0), hi = arr.GetUpperBound(0);
            double[] c = new double[hi - lo + 1];
            for (int i = lo; i <= hi; i++) c[i - lo] = Convert.ToDouble(arr.GetValue(i));
            double x0 = c[0], y0 = c[1], z0 = c[2];

            if (_mat == null) return new Point3D(x0, y0, z0);

            double[] m = _mat;
            double wx = m[0] * x0 + m[4] * y0 + m[8] * z0 + m[12];
            double wy = m[1] * x0 + m[5] * y0 + m[9] * z0 + m[13];
            double wz = m[2] * x0 + m[6] * y0 + m[10] * z0 + m[14];
            double w = m[3] * x0 + m[7] * y0 + m[11] * z0 + m[15];
            // Divides only when w is neither near zero nor already 1. For example, w = 2 halves
            // each coordinate, and w = 0 leaves them undivided.
            if (Math.Abs(w) > 1e-9 && Math.Abs(w - 1.0) > 1e-9)
            {
                wx /= w; wy /= w; wz /= w;
            }
            return new Point3D(wx, wy, wz);
        }

        public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3)
        {
            var p1 = VertexToWorld(v1);
            var p2 = VertexToWorld(v2);
            var p3 = VertexToWorld(v3);
            Triangles.Add((p1, p2, p3));
        }

        public void Line(InwSimpleVertex v1, InwSimpleVertex v2) { }
        public void Point(InwSimpleVertex v1) { }
        public void SnapPoint(InwSimpleVertex v1) { }

    }
}
