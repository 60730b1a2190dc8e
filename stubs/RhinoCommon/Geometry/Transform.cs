// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// 4x4 affine/projective transform with value equality (used as a dictionary key).
using System;

namespace Rhino.Geometry
{
    public partial struct Transform : IEquatable<Transform>
    {
        double m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public double this[int row, int column]
        {
            get
            {
                switch (row * 4 + column)
                {
                    case 0: return m00; case 1: return m01; case 2: return m02; case 3: return m03;
                    case 4: return m10; case 5: return m11; case 6: return m12; case 7: return m13;
                    case 8: return m20; case 9: return m21; case 10: return m22; case 11: return m23;
                    case 12: return m30; case 13: return m31; case 14: return m32; case 15: return m33;
                    default: throw new IndexOutOfRangeException();
                }
            }
            // The setter is internal in this stub, whereas RhinoCommon's Transform indexer can
            // also be set publicly.
            internal set
            {
                switch (row * 4 + column)
                {
                    case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break;
                    case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break;
                    case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break;
                    case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        static Transform Diagonal(double d) { var t = new Transform(); for (int i = 0; i < 4; i++) t[i, i] = d; return t; }
        public static Transform Identity => Diagonal(1);
        public static Transform Unset { get { var t = new Transform(); for (int i = 0; i < 16; i++) t[i / 4, i % 4] = RhinoMath.UnsetValue; return t; } }

        public bool IsValid
        {
            get { for (int i = 0; i < 16; i++) if (!RhinoMath.IsValidDouble(this[i / 4, i % 4])) return false; return true; }
        }

        // Linear part L and translation d: p -> L p + d.
        static Transform Affine(Vector3d c0, Vector3d c1, Vector3d c2, Vector3d d)
        {
            var t = Identity;
            t.m00 = c0.X; t.m10 = c0.Y; t.m20 = c0.Z;
            t.m01 = c1.X; t.m11 = c1.Y; t.m21 = c1.Z;
            t.m02 = c2.X; t.m12 = c2.Y; t.m22 = c2.Z;
            t.m03 = d.X; t.m13 = d.Y; t.m23 = d.Z;
            return t;
        }

        // The transform fixing 'center' whose linear part is given by its action on a vector.
        static Transform AboutPoint(Point3d center, Func<Vector3d, Vector3d> linear)
        {
            var c0 = linear(Vector3d.XAxis); var c1 = linear(Vector3d.YAxis); var c2 = linear(Vector3d.ZAxis);
            var lc = c0 * center.X + c1 * center.Y + c2 * center.Z;
            return Affine(c0, c1, c2, center.AsVector - lc);
        }

        public static Transform Translation(Vector3d motion) => Affine(Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, motion);

        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var k = rotationAxis.Unit;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians);
            return AboutPoint(rotationCenter, v => v * c + Vector3d.CrossProduct(k, v) * s + k * ((k * v) * (1 - c)));
        }

        public static Transform Mirror(Point3d pointOnMirrorPlane, Vector3d normalToMirrorPlane)
        {
            var n = normalToMirrorPlane.Unit;
            return AboutPoint(pointOnMirrorPlane, v => v - n * (2 * (n * v)));
        }

        public static Transform Mirror(Plane mirrorPlane) => Mirror(mirrorPlane.Origin, mirrorPlane.ZAxis);

        public static Transform Scale(Point3d anchor, double scaleFactor) => AboutPoint(anchor, v => v * scaleFactor);

        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor) =>
            AboutPoint(plane.Origin, v => plane.XAxis * ((v * plane.XAxis) * xScaleFactor)
                + plane.YAxis * ((v * plane.YAxis) * yScaleFactor) + plane.ZAxis * ((v * plane.ZAxis) * zScaleFactor));

        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            Func<Vector3d, Vector3d> lin = v => plane1.XAxis * (v * plane0.XAxis) + plane1.YAxis * (v * plane0.YAxis) + plane1.ZAxis * (v * plane0.ZAxis);
            return Translation(plane1.Origin - Point3d.Origin) * AboutPoint(Point3d.Origin, lin) * Translation(Point3d.Origin - plane0.Origin);
        }

        // World coordinates to the coordinates of 'plane' (x along XAxis, ...).
        internal static Transform WorldToPlane(Plane plane) => PlaneToPlane(plane, Plane.WorldXY);

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i, j] = s;
                }
            return r;
        }

        public static Point3d operator *(Transform t, Point3d p)
        {
            double w = t.m30 * p.X + t.m31 * p.Y + t.m32 * p.Z + t.m33;
            if (w == 0) w = 1;
            return new Point3d((t.m00 * p.X + t.m01 * p.Y + t.m02 * p.Z + t.m03) / w,
                               (t.m10 * p.X + t.m11 * p.Y + t.m12 * p.Z + t.m13) / w,
                               (t.m20 * p.X + t.m21 * p.Y + t.m22 * p.Z + t.m23) / w);
        }

        public static Vector3d operator *(Transform t, Vector3d v) =>
            new Vector3d(t.m00 * v.X + t.m01 * v.Y + t.m02 * v.Z, t.m10 * v.X + t.m11 * v.Y + t.m12 * v.Z, t.m20 * v.X + t.m21 * v.Y + t.m22 * v.Z);

        // Gaussian elimination with partial pivoting on [M | I]; the sign of the swaps gives the determinant.
        double Eliminate(out Transform inverse)
        {
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = this[i, j]; a[i, 4 + i] = 1; }
            double det = 1;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (a[p, c] == 0) { inverse = Unset; return 0; }
                if (p != c) { det = -det; for (int j = 0; j < 8; j++) { var tmp = a[p, j]; a[p, j] = a[c, j]; a[c, j] = tmp; } }
                double piv = a[c, c];
                det *= piv;
                for (int j = 0; j < 8; j++) a[c, j] /= piv;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c || a[r, c] == 0) continue;
                    double f = a[r, c];
                    for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
                }
            }
            inverse = new Transform();
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) inverse[i, j] = a[i, 4 + j];
            return det;
        }

        public double Determinant => Eliminate(out _);

        public bool TryGetInverse(out Transform inverseTransform) => Eliminate(out inverseTransform) != 0;

        // True when the transform keeps angles (rotation, mirror, uniform scale, translation).
        internal bool IsSimilarity
        {
            get
            {
                var x = this * Vector3d.XAxis; var y = this * Vector3d.YAxis; var z = this * Vector3d.ZAxis;
                double l = x * x, tol = 1e-9 * Math.Max(1, l);
                return m30 == 0 && m31 == 0 && m32 == 0 && l > 0 && Math.Abs(y * y - l) < tol && Math.Abs(z * z - l) < tol
                    && Math.Abs(x * y) < tol && Math.Abs(y * z) < tol && Math.Abs(x * z) < tol;
            }
        }

        public static bool operator ==(Transform a, Transform b) => a.Equals(b);
        public static bool operator !=(Transform a, Transform b) => !a.Equals(b);
        public bool Equals(Transform o)
        {
            for (int i = 0; i < 16; i++) if (this[i / 4, i % 4] != o[i / 4, i % 4]) return false;
            return true;
        }
        public override bool Equals(object obj) => obj is Transform t && Equals(t);
        public override int GetHashCode()
        {
            int h = 17;
            for (int i = 0; i < 16; i++) h = h * 31 + RhinoMath.Hash(this[i / 4, i % 4]);
            return h;
        }
    }
}
