/*
 * Holds an affine map between a model's viewable space and document (world) space: world = L·(v /
 * K) + T, with the inverse of L cached for the opposite direction. `Create` is the validating
 * constructor; it rejects malformed or singular input by returning null. `WorldToViewable` and
 * `PlaneToWorld` both rely on the cached inverse. Points, directions and planes each use a
 * different form of the same matrix.
 */
using System;
using Autodesk.Navisworks.Api;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public class ModelPlacement
    {
        /// <summary>
        /// L is a row-major 3x3 matrix, T is a translation in world units, and K is the number of
        /// viewable units per document unit.
        /// </summary>
        public double[] L;
        public double[] T;
        public double K = 1.0;
        /// <summary>
        /// This is set only by `Create`; `WorldToViewable` and `PlaneToWorld` read it.
        /// </summary>
        private double[] _lInv;

        /// <summary>
        /// Returns null for arrays of the wrong length or an L with |det| &lt; 1e-15. A K at or
        /// below 1e-12 becomes 1.0. The arrays are stored by reference.
        /// </summary>
        public static ModelPlacement Create(double[] linear, double[] translation, double viewableUnitsPerDocUnit)
        {
            if (linear == null || linear.Length != 9 ||
                translation == null || translation.Length != 3) return null;
            var inv = Invert3x3(linear);
            if (inv == null) return null;
            return new ModelPlacement
            {
                L = linear,
                T = translation,
                K = viewableUnitsPerDocUnit > 1e-12 ? viewableUnitsPerDocUnit : 1.0,
                _lInv = inv
            };
        }

        public bool IsIdentity
        {
            get
            {
                // K is compared exactly, while the matrix and translation entries use a 1e-9
                // tolerance.
                return K == 1.0
                    && Math.Abs(L[0] - 1) < 1e-9 && Math.Abs(L[4] - 1) < 1e-9 && Math.Abs(L[8] - 1) < 1e-9
                    && Math.Abs(L[1]) < 1e-9 && Math.Abs(L[2]) < 1e-9
                    && Math.Abs(L[3]) < 1e-9 && Math.Abs(L[5]) < 1e-9
                    && Math.Abs(L[6]) < 1e-9 && Math.Abs(L[7]) < 1e-9
                    && Math.Abs(T[0]) < 1e-9 && Math.Abs(T[1]) < 1e-9 && Math.Abs(T[2]) < 1e-9;
            }
        }

        /// <summary>
        /// Uniform linear scale implied by L (the cube root of its determinant).
        /// </summary>
        public double LinearScale
        {
            // Example: L = diag(2,2,2) has determinant 8, which gives 2. The absolute value keeps
            // mirrored matrices positive.
            get { return Math.Pow(Math.Abs(Det3x3(L)), 1.0 / 3.0); }
        }

        public bool RotationIsIdentity
        {
            get
            {
                // Beyond having zero off-diagonal entries, this also requires an equal diagonal,
                // so diag(2,2,2) passes and diag(1,2,1) fails.
                return Math.Abs(L[1]) < 1e-9 && Math.Abs(L[2]) < 1e-9
                    && Math.Abs(L[3]) < 1e-9 && Math.Abs(L[5]) < 1e-9
                    && Math.Abs(L[6]) < 1e-9 && Math.Abs(L[7]) < 1e-9
                    && Math.Abs(L[0] - L[4]) < 1e-9 && Math.Abs(L[4] - L[8]) < 1e-9;
            }
        }

        /// <summary>
        /// Returns a copy of this placement whose linear part is transposed
        /// (L -> L^T, i.e. its inverse for a pure rotation), same K and T
        /// translation.
        /// </summary>
        public ModelPlacement WithTransposedLinear()
        {
            var lt = new double[]
            {
                L[0], L[3], L[6],
                L[1], L[4], L[7],
                L[2], L[5], L[8]
            };
            // Going through `Create` recomputes the inverse. The transpose has the same
            // determinant, so this returns null only when L itself is singular.
            return Create(lt, T, K);
        }

        public double[] ViewableToWorld(double[] v)
        {
            // Divides by K before applying L. `WorldToViewable` reverses this by subtracting T,
            // applying the inverse, then multiplying by K. Example: K = 1000, L = I, T = (5,0,0)
            // maps v = (1000,0,0) to (6,0,0), and (6-5)·1000 maps it back to 1000.
            double vx = v[0] / K, vy = v[1] / K, vz = v[2] / K;
            return new double[]
            {
                L[0] * vx + L[1] * vy + L[2] * vz + T[0],
                L[3] * vx + L[4] * vy + L[5] * vz + T[1],
                L[6] * vx + L[7] * vy + L[8] * vz + T[2]
            };
        }

        public double[] WorldToViewable(double[] w)
        {
            double dx = w[0] - T[0], dy = w[1] - T[1], dz = w[2] - T[2];
            return new double[]
            {
                K * (_lInv[0] * dx + _lInv[1] * dy + _lInv[2] * dz),
                K * (_lInv[3] * dx + _lInv[4] * dy + _lInv[5] * dz),
                K * (_lInv[6] * dx + _lInv[7] * dy + _lInv[8] * dz)
            };
        }

        /// <summary>
        /// Directions use L only, since T and K do not affect a direction that is normalized. A
        /// null input returns null, and a near-zero result returns the input array unchanged.
        /// </summary>
        public double[] DirectionToWorld(double[] d)
        {
            if (d == null) return null;
            var w = new[]
            {
                L[0] * d[0] + L[1] * d[1] + L[2] * d[2],
                L[3] * d[0] + L[4] * d[1] + L[5] * d[2],
                L[6] * d[0] + L[7] * d[1] + L[8] * d[2]
            };
            double m = Math.Sqrt(w[0] * w[0] + w[1] * w[1] + w[2] * w[2]);
            if (m < 1e-12) return d;
            w[0] /= m; w[1] /= m; w[2] /= m;
            return w;
        }

        /// <summary>
        /// Moves a plane a·x+b·y+c·z+d=0 from viewable to world space, and returns it with a unit
        /// normal.
        /// </summary>
        public double[] PlaneToWorld(double[] plane)
        {
            double a = plane[0], b = plane[1], c = plane[2], d = plane[3];

            // The normal is multiplied by the transpose of L's inverse. Substituting v = K·Linv·(w
            // − T) into n·v + d = 0 gives (K·Linvᵀ·n)·(w − T) + d = 0.
            double qx = _lInv[0] * a + _lInv[3] * b + _lInv[6] * c;
            double qy = _lInv[1] * a + _lInv[4] * b + _lInv[7] * c;
            double qz = _lInv[2] * a + _lInv[5] * b + _lInv[8] * c;

            double w = K * qx, x = K * qy, y = K * qz;
            // The offset shifts by the normal dotted with T, since a point w satisfies n·(w - T) +
            // d = 0.
            double e = d - (w * T[0] + x * T[1] + y * T[2]);

            double m = Math.Sqrt(w * w + x * x + y * y);
            // A degenerate normal returns the original plane as given, without normalization.
            if (m < 1e-12) return new[] { a, b, c, d };
            // All four coefficients are divided by the normal's length, so the offset becomes a
            // signed distance in world units.
            return new[] { w / m, x / m, y / m, e / m };
        }

        static double Det3x3(double[] m)
        {
            return m[0] * (m[4] * m[8] - m[5] * m[7])
                 - m[1] * (m[3] * m[8] - m[5] * m[6])
                 + m[2] * (m[3] * m[7] - m[4] * m[6]);
        }

        /// <summary>
        /// Computes the adjugate divided by the determinant, and returns null below an absolute
        /// 1e-15 threshold.
        /// </summary>
        static double[] Invert3x3(double[] m)
        {
            double det = Det3x3(m);
            if (Math.Abs(det) < 1e-15) return null;
            double i = 1.0 / det;
            return new[]
            {
                (m[4] * m[8] - m[5] * m[7]) * i, (m[2] * m[7] - m[1] * m[8]) * i, (m[1] * m[5] - m[2] * m[4]) * i,
                (m[5] * m[6] - m[3] * m[8]) * i, (m[0] * m[8] - m[2] * m[6]) * i, (m[2] * m[3] - m[0] * m[5]) * i,
                (m[3] * m[7] - m[4] * m[6]) * i, (m[1] * m[6] - m[0] * m[7]) * i, (m[0] * m[4] - m[1] * m[3]) * i
            };
        }
    }
}
