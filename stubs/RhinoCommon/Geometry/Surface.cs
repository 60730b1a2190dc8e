// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Surfaces evaluated on (u,v): planes, extrusions of a curve, revolutions of a curve; closest points and
// ray hits use a grid of triangles refined by Newton steps on the surface itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract partial class Surface : GeometryBase
    {
        internal abstract double U0 { get; }
        internal abstract double U1 { get; }
        internal abstract double V0 { get; }
        internal abstract double V1 { get; }
        public abstract Point3d PointAt(double u, double v);
        // Grid parameters between which the surface is well approximated by flat triangles.
        internal abstract double[] UGrid();
        internal abstract double[] VGrid();
        // The curve of constant u (running in v) and of constant v (running in u); null where degenerate.
        internal abstract Curve IsoU(double u);
        internal abstract Curve IsoV(double v);

        public override bool IsValid => U1 > U0 && V1 > V0;

        // Second-order differences taken inside [ulo,uhi] x [vlo,vhi] (the domain, or a grid cell so as not to straddle a kink).
        internal void Derivatives(double u, double v, out Vector3d su, out Vector3d sv, double ulo = double.MinValue, double uhi = double.MaxValue, double vlo = double.MinValue, double vhi = double.MaxValue)
        {
            su = Diff(x => PointAt(x, v), u, (U1 - U0) * 1e-6, Math.Max(U0, ulo), Math.Min(U1, uhi));
            sv = Diff(x => PointAt(u, x), v, (V1 - V0) * 1e-6, Math.Max(V0, vlo), Math.Min(V1, vhi));
        }

        static Vector3d Diff(Func<double, Point3d> f, double x, double h, double lo, double hi)
        {
            if (x - h < lo && x + 2 * h <= hi) return ((f(x + h) - f(x)) * 4 - (f(x + 2 * h) - f(x))) / (2 * h);
            if (x + h > hi && x - 2 * h >= lo) return ((f(x - h) - f(x)) * 4 - (f(x - 2 * h) - f(x))) / (-2 * h);
            return (f(x + h) - f(x - h)) / (2 * h);
        }

        /// <summary>
        /// The normal comes from finite-difference derivatives, so it is only approximate, unlike
        /// Rhino, which evaluates surface derivatives exactly.
        /// </summary>
        public virtual Vector3d NormalAt(double u, double v)
        {
            Derivatives(u, v, out var su, out var sv);
            var n = Vector3d.CrossProduct(su, sv);
            // At a pole (a point on a revolve axis) take the normal a little way into the surface.
            for (int i = 1; i <= 3 && n.IsTiny(1e-12 * Math.Max(1, su.Length * sv.Length)); i++)
            {
                double f = Math.Pow(10, i - 6);
                Derivatives(u + ((U0 + U1) / 2 - u) * f, v + ((V0 + V1) / 2 - v) * f, out su, out sv);
                n = Vector3d.CrossProduct(su, sv);
            }
            return n.Unit;
        }

        // The nearest grid triangles give candidate cells; in each, Gauss-Newton steps on |S(u,v) - P|^2 kept inside the cell.
        public virtual bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            var candidates = Triangles().Select(tri =>
            {
                var q = TriangleClosest(testPoint, tri[0].p, tri[1].p, tri[2].p, out var bu, out var bv);
                return (d: q.DistanceTo(testPoint), tri, bu, bv);
            }).Where(c => !double.IsNaN(c.d)).OrderBy(c => c.d).Take(6);
            u = U0; v = V0;
            double best = double.MaxValue;
            foreach (var (_, tri, bu, bv) in candidates)
            {
                var (cu, cv, ulo, uhi, vlo, vhi) = Cell(tri, bu, bv);
                for (int i = 0; i < 30; i++)
                {
                    Derivatives(cu, cv, out var su, out var sv, ulo, uhi, vlo, vhi);
                    var r = testPoint - PointAt(cu, cv);
                    double a = su * su, b = su * sv, c = sv * sv, det = a * c - b * b;
                    if (Math.Abs(det) < 1e-30) break;
                    double du = (c * (su * r) - b * (sv * r)) / det, dv = (a * (sv * r) - b * (su * r)) / det, nu = cu, nv = cv;
                    // Halve the step until it brings the point closer (the step overshoots where the surface bends away).
                    for (double f = 1; f > 1e-3 && PointAt(nu, nv).DistanceTo(testPoint) >= r.Length; f /= 2)
                    {
                        nu = Math.Max(ulo, Math.Min(uhi, cu + du * f));
                        nv = Math.Max(vlo, Math.Min(vhi, cv + dv * f));
                    }
                    if (PointAt(nu, nv).DistanceTo(testPoint) >= r.Length) break;
                    cu = nu; cv = nv;
                }
                double d = PointAt(cu, cv).DistanceTo(testPoint);
                if (d < best) { best = d; u = cu; v = cv; }
            }
            // This stub returns true in every case, even when no grid triangle gives a distance
            // and u, v are left at the domain start, whereas RhinoCommon's ClosestPoint returns
            // false when it fails.
            return true;
        }

        // Closest point of triangle abc to p, with its barycentric weights of b and c.
        static Point3d TriangleClosest(Point3d p, Point3d a, Point3d b, Point3d c, out double wb, out double wc)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            wb = wc = 0;
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3d bp = p - b; double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) { wb = 1; return b; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { wb = d1 / (d1 - d3); return a + ab * wb; }
            Vector3d cp = p - c; double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) { wc = 1; return c; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { wc = d2 / (d2 - d6); return a + ac * wc; }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { wc = (d4 - d3) / ((d4 - d3) + (d5 - d6)); wb = 1 - wc; return b + (c - b) * wc; }
            double den = 1 / (va + vb + vc);
            wb = vb * den; wc = vc * den;
            return a + ab * wb + ac * wc;
        }

        /// <summary>
        /// Planarity is judged only from a 9 by 9 sample of surface points passed to
        /// Curve.FitPlane, so a bend that falls between samples is not seen, whereas Rhino tests
        /// the surface itself.
        /// </summary>
        public bool IsPlanar()
        {
            var pts = new List<Point3d>();
            for (int i = 0; i <= 8; i++)
                for (int j = 0; j <= 8; j++) pts.Add(PointAt(U0 + (U1 - U0) * i / 8, V0 + (V1 - V0) * j / 8));
            return Curve.FitPlane(pts, out _);
        }

        public Brep ToBrep() => Brep.FromSurface(this);

        public static Surface CreateExtrusion(Curve profileCurve, Vector3d direction) =>
            profileCurve == null || direction.IsTiny() ? null : new ExtrusionSurface(profileCurve.DuplicateCurve(), direction);

        internal override IEnumerable<Point3d> BoxPoints(Transform xform) =>
            UGrid().SelectMany(u => VGrid().Select(v => xform * PointAt(u, v)));

        // Grid triangles: corner parameters and points (the grid is kept until the surface moves).
        (double u, double v, Point3d p)[,] _grid;
        internal void ClearGrid() => _grid = null;
        // The (u, v) at barycentric (bu, bv) of a grid triangle, and the bounds of its grid cell.
        static (double u, double v, double ulo, double uhi, double vlo, double vhi) Cell((double u, double v, Point3d p)[] tri, double bu, double bv) =>
            (tri[0].u + bu * (tri[1].u - tri[0].u) + bv * (tri[2].u - tri[0].u), tri[0].v + bu * (tri[1].v - tri[0].v) + bv * (tri[2].v - tri[0].v),
             tri.Min(t => t.u), tri.Max(t => t.u), tri.Min(t => t.v), tri.Max(t => t.v));

        internal IEnumerable<(double u, double v, Point3d p)[]> Triangles()
        {
            if (_grid == null)
            {
                var us = UGrid(); var vs = VGrid();
                _grid = new (double, double, Point3d)[us.Length, vs.Length];
                for (int i = 0; i < us.Length; i++)
                    for (int j = 0; j < vs.Length; j++) _grid[i, j] = (us[i], vs[j], PointAt(us[i], vs[j]));
            }
            var g = _grid;
            for (int i = 0; i + 1 < g.GetLength(0); i++)
                for (int j = 0; j + 1 < g.GetLength(1); j++)
                {
                    yield return new[] { g[i, j], g[i + 1, j], g[i + 1, j + 1] };
                    yield return new[] { g[i, j], g[i + 1, j + 1], g[i, j + 1] };
                }
        }

        // Parameters (ray parameter t, u, v) where the ray from 'from' along 'dir' meets the surface.
        internal virtual List<(double t, double u, double v)> RayHits(Point3d from, Vector3d dir)
        {
            var hits = new List<(double, double, double)>();
            foreach (var tri in Triangles())
            {
                Point3d a = tri[0].p, b = tri[1].p, c = tri[2].p;
                Vector3d e1 = b - a, e2 = c - a, p = Vector3d.CrossProduct(dir, e2);
                double det = e1 * p;
                if (Math.Abs(det) < 1e-30) continue;
                var s = from - a;
                double bu = (s * p) / det;
                var q = Vector3d.CrossProduct(s, e1);
                double bv = (dir * q) / det, t = (e2 * q) / det;
                const double eps = 1e-9;
                if (bu < -eps || bv < -eps || bu + bv > 1 + eps) continue;
                // Newton steps on S(u,v) = from + t dir, inside the triangle's grid cell.
                var (u, v, ulo, uhi, vlo, vhi) = Cell(tri, bu, bv);
                for (int i = 0; i < 8; i++)
                {
                    Derivatives(u, v, out var su, out var sv, ulo, uhi, vlo, vhi);
                    var r = from + dir * t - PointAt(u, v);
                    var m = new Transform();
                    for (int k = 0; k < 3; k++) { m[k, 0] = Get(su, k); m[k, 1] = Get(sv, k); m[k, 2] = -Get(dir, k); }
                    m[3, 3] = 1;
                    if (!m.TryGetInverse(out var inv)) break;
                    var d = inv * r;
                    u = Math.Max(ulo, Math.Min(uhi, u + d.X)); v = Math.Max(vlo, Math.Min(vhi, v + d.Y)); t += d.Z;
                }
                hits.Add((t, u, v));
            }
            return hits;
        }

        static double Get(Vector3d v, int k) => k == 0 ? v.X : k == 1 ? v.Y : v.Z;
    }

    // A plane over the rectangle [U0,U1] x [V0,V1] of its coordinates.
    internal sealed partial class PlaneSurface : Surface
    {
        Plane _plane;
        double _u0, _u1, _v0, _v1;
        internal PlaneSurface(Plane plane, BoundingBox uvBox)
        {
            _plane = plane; _u0 = uvBox.Min.X; _u1 = uvBox.Max.X; _v0 = uvBox.Min.Y; _v1 = uvBox.Max.Y;
        }
        internal Plane Plane => _plane;
        internal override double U0 => _u0;
        internal override double U1 => _u1;
        internal override double V0 => _v0;
        internal override double V1 => _v1;
        public override Point3d PointAt(double u, double v) => _plane.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => _plane.ZAxis;
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            var c = _plane.Coordinates(testPoint);
            u = Math.Max(_u0, Math.Min(_u1, c.X)); v = Math.Max(_v0, Math.Min(_v1, c.Y));
            return true;
        }
        internal override double[] UGrid() => new[] { _u0, _u1 };
        internal override double[] VGrid() => new[] { _v0, _v1 };
        internal override Curve IsoU(double u) => new LineCurve(PointAt(u, _v0), PointAt(u, _v1));
        internal override Curve IsoV(double v) => new LineCurve(PointAt(_u0, v), PointAt(_u1, v));
        internal override List<(double t, double u, double v)> RayHits(Point3d from, Vector3d dir)
        {
            var hits = new List<(double, double, double)>();
            double den = dir * _plane.ZAxis;
            if (Math.Abs(den) < 1e-15 * dir.Length) return hits;
            double t = -_plane.DistanceTo(from) / den;
            var c = _plane.Coordinates(from + dir * t);
            hits.Add((t, c.X, c.Y));
            return hits;
        }
        public override bool Transform(Transform xform)
        {
            ClearGrid();
            var corners = new[] { PointAt(_u0, _v0), PointAt(_u1, _v0), PointAt(_u1, _v1), PointAt(_u0, _v1) }.Select(p => xform * p).ToList();
            if (!_plane.Transform(xform)) return false;
            var box = BoundingBox.FromPoints(corners.Select(p => { var c = _plane.Coordinates(p); return new Point3d(c.X, c.Y, 0); }));
            _u0 = box.Min.X; _u1 = box.Max.X; _v0 = box.Min.Y; _v1 = box.Max.Y;
            return true;
        }
        public override GeometryBase Duplicate() => new PlaneSurface(_plane, new BoundingBox(new Point3d(_u0, _v0, 0), new Point3d(_u1, _v1, 0)));
    }

    // The curve swept along a vector: S(u,v) = C(u) + v D, v in [0,1].
    internal sealed partial class ExtrusionSurface : Surface
    {
        Transform Xform = Rhino.Geometry.Transform.Identity;
        public override bool Transform(Transform xform) { Xform = xform * Xform; ClearGrid(); return true; }
        readonly Curve _curve;
        readonly Vector3d _direction;
        internal ExtrusionSurface(Curve curve, Vector3d direction) { _curve = curve; _direction = direction; }
        internal override double U0 => _curve.T0;
        internal override double U1 => _curve.T1;
        internal override double V0 => 0;
        internal override double V1 => 1;
        public override Point3d PointAt(double u, double v) => Xform * (_curve.PointAt(u) + _direction * v);
        internal override double[] UGrid() => _curve.FineParams(4).ToArray();
        internal override double[] VGrid() => new[] { 0.0, 1.0 };
        internal override Curve IsoU(double u) => new LineCurve(PointAt(u, 0), PointAt(u, 1));
        internal override Curve IsoV(double v) => Curve.Transformed(_curve, Xform * Rhino.Geometry.Transform.Translation(_direction * v));
        internal override IEnumerable<Point3d> BoxPoints(Transform xform) =>
            _curve.BoxPoints(xform * Xform).Concat(_curve.BoxPoints(xform * Xform * Rhino.Geometry.Transform.Translation(_direction)));
        public override GeometryBase Duplicate() => new ExtrusionSurface(_curve.DuplicateCurve(), _direction) { Xform = Xform };
    }

    // The curve turned about an axis: u = angle, v = curve parameter.
    public partial class RevSurface : Surface
    {
        Transform Xform = Rhino.Geometry.Transform.Identity;
        public override bool Transform(Transform xform) { Xform = xform * Xform; ClearGrid(); return true; }
        readonly Curve _curve;
        readonly Line _axis;
        readonly double _a0, _a1;
        RevSurface(Curve curve, Line axis, double a0, double a1) { _curve = curve; _axis = axis; _a0 = a0; _a1 = a1; }

        public static RevSurface Create(Curve revoluteCurve, Line axisOfRevolution, double startAngleRadians, double endAngleRadians)
        {
            if (revoluteCurve == null || !axisOfRevolution.IsValid || endAngleRadians <= startAngleRadians) return null;
            return new RevSurface(revoluteCurve.DuplicateCurve(), axisOfRevolution, startAngleRadians, Math.Min(endAngleRadians, startAngleRadians + 2 * Math.PI));
        }

        internal override double U0 => _a0;
        internal override double U1 => _a1;
        internal override double V0 => _curve.T0;
        internal override double V1 => _curve.T1;
        Transform Turn(double angle) => Rhino.Geometry.Transform.Rotation(angle, _axis.Direction, _axis.From);
        public override Point3d PointAt(double u, double v) => Xform * (Turn(u) * _curve.PointAt(v));
        internal override double[] UGrid()
        {
            int n = Math.Max(4, (int)Math.Ceiling(64 * (_a1 - _a0) / (2 * Math.PI)));
            return Enumerable.Range(0, n + 1).Select(i => _a0 + (_a1 - _a0) * i / n).ToArray();
        }
        internal override double[] VGrid() => _curve.FineParams(2).ToArray();
        internal override Curve IsoU(double u) => Curve.Transformed(_curve, Xform * Turn(u));
        internal override Curve IsoV(double v) { var arc = CircleOf(_curve.PointAt(v)); return arc == null ? null : Curve.Transformed(arc, Xform); }

        // The arc a point travels about the axis (null for a point on the axis).
        ArcCurve CircleOf(Point3d p)
        {
            var center = _axis.PointAt(_axis.ClosestParameter(p));
            var x = p - center;
            if (x.Length <= 1e-12 * Math.Max(1, _axis.Length)) return null;
            var plane = new Plane(center, x, Vector3d.CrossProduct(_axis.Direction, x));
            return new ArcCurve(new Arc(plane, x.Length, _a0, _a1));
        }

        internal override IEnumerable<Point3d> BoxPoints(Transform xform) =>
            _curve.FineParams(8).Select(v => _curve.PointAt(v)).SelectMany(p =>
                CircleOf(p)?.BoxPoints(xform * Xform) ?? new[] { xform * Xform * p });

        public override GeometryBase Duplicate() => new RevSurface(_curve.DuplicateCurve(), _axis, _a0, _a1) { Xform = Xform };
    }
}
