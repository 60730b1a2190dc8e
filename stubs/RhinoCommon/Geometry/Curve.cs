// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Curves keep their own data (line, arc, polyline points, control points and degree) and evaluate from it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract partial class Curve : GeometryBase
    {
        internal const double JoinTolerance = 1e-6;
        internal abstract double T0 { get; }
        internal abstract double T1 { get; }
        public abstract Point3d PointAt(double t);
        public abstract int Degree { get; }
        // Parameters (ascending, with both ends) between which the curve is smooth, or straight if Degree is 1.
        internal abstract IEnumerable<double> SampleParams();
        internal abstract Curve Reversed();

        internal Point3d PointAtStart => PointAt(T0);
        internal Point3d PointAtEnd => PointAt(T1);
        public bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) <= 1e-10 * Math.Max(1, GetBoundingBox(true).Diagonal.Length);
        public override bool IsValid => T1 > T0 && PointAtStart.IsValid;

        // The sample parameters, each smooth span cut in 'parts' pieces.
        internal List<double> FineParams(int parts)
        {
            var ts = SampleParams().ToList();
            return Degree == 1 || parts <= 1 ? ts : Subdivide(ts, parts);
        }

        // Each span between the parameters cut in 'parts' pieces.
        internal static List<double> Subdivide(List<double> ts, int parts)
        {
            var r = new List<double> { ts[0] };
            for (int i = 1; i < ts.Count; i++)
                for (int j = 1; j <= parts; j++) r.Add(ts[i - 1] + (ts[i] - ts[i - 1]) * j / parts);
            return r;
        }

        internal override IEnumerable<Point3d> BoxPoints(Transform xform) => FineParams(8).Select(t => xform * PointAt(t));

        public virtual Vector3d TangentAt(double t)
        {
            double h = (T1 - T0) * 1e-7;
            double a = Math.Max(T0, t - h), b = Math.Min(T1, t + h);
            return (PointAt(b) - PointAt(a)).Unit;
        }

        public Curve DuplicateCurve() => (Curve)Duplicate();

        public abstract NurbsCurve ToNurbsCurve();

        public virtual double GetLength()
        {
            var pts = FineParams(64).Select(PointAt).ToList();
            double len = 0;
            for (int i = 1; i < pts.Count; i++) len += pts[i - 1].DistanceTo(pts[i]);
            return len;
        }

        public bool IsPlanar() => FitPlane(FineParams(4).Select(PointAt).ToList(), out var plane) || plane.IsValid;

        // Plane through the points; for a loop the normal follows Newell's rule (the loop runs counter-clockwise about it).
        // True when the points lie within tol of it and not all on one line; plane is Unset when they are not planar.
        internal static bool FitPlane(IList<Point3d> pts, out Plane plane, double tol = 0)
        {
            plane = Plane.Unset;
            double size = BoundingBox.FromPoints(pts).Diagonal.Length;
            if (tol <= 0) tol = 1e-9 * Math.Max(1, size);
            Point3d a = pts[0], b = pts.OrderBy(p => -p.DistanceTo(a)).First();
            var far = pts.OrderBy(p => -Vector3d.CrossProduct(b - a, p - a).Length).First();
            var n = Vector3d.CrossProduct(b - a, far - a);
            var c = Point3d.Origin;
            var newell = Vector3d.Zero;
            for (int i = 0; i < pts.Count; i++)
            {
                Point3d p = pts[i], q = pts[(i + 1) % pts.Count];
                newell += new Vector3d((p.Y - q.Y) * (p.Z + q.Z), (p.Z - q.Z) * (p.X + q.X), (p.X - q.X) * (p.Y + q.Y));
                c += p;
            }
            c /= pts.Count;
            if (n.Length <= tol * (b - a).Length)
            {
                plane = (b - a).IsTiny() ? new Plane(c, Vector3d.ZAxis) : new Plane(c, new Plane(c, b - a).XAxis);
                return false;
            }
            var fit = new Plane(c, newell * n < 0 ? -n : n);
            if (pts.Any(p => Math.Abs(fit.DistanceTo(p)) > tol)) return false;
            plane = fit;
            return true;
        }

        public bool TryGetCircle(out Circle circle)
        {
            circle = new Circle(Plane.Unset, 0);
            if (this is ArcCurve ac && ac.Arc.IsCircle) { circle = new Circle(ac.Arc.Plane, ac.Arc.Radius); return true; }
            if (!IsClosed || Degree == 1) return false;
            var pts = FineParams(4).Select(PointAt).ToList();
            if (pts.Count < 4 || !FitPlane(pts, out var plane)) return false;
            Point3d p0 = pts[0], p1 = pts[pts.Count / 3], p2 = pts[2 * pts.Count / 3];
            Vector3d a = p1 - p0, b = p2 - p0, n = Vector3d.CrossProduct(a, b);
            if (n.IsTiny(1e-20)) return false;
            var center = p0 + (Vector3d.CrossProduct(n, a) * (b * b) + Vector3d.CrossProduct(b, n) * (a * a)) / (2 * (n * n));
            double r = center.DistanceTo(p0), tol = 1e-8 * Math.Max(1, r);
            if (pts.Any(p => Math.Abs(p.DistanceTo(center) - r) > tol)) return false;
            circle = new Circle(new Plane(center, p0 - center, Vector3d.CrossProduct(plane.ZAxis, p0 - center)), r);
            return true;
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            var ts = FineParams(8);
            var pts = ts.Select(PointAt).ToList();
            t = ts[0];
            double best = double.MaxValue;
            int seg = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var line = new Line(pts[i], pts[i + 1]);
                double s = Math.Max(0, Math.Min(1, line.ClosestParameter(testPoint)));
                double d = line.PointAt(s).DistanceTo(testPoint);
                if (d < best) { best = d; seg = i; t = ts[i] + (ts[i + 1] - ts[i]) * s; }
            }
            if (Degree == 1) return true;
            double lo = ts[Math.Max(0, seg - 1)], hi = ts[Math.Min(ts.Count - 1, seg + 2)];
            t = Minimize(x => PointAt(x).DistanceTo(testPoint), lo, hi);
            return true;
        }

        // Golden-section search for the minimum of f on [lo, hi].
        static double Minimize(Func<double, double> f, double lo, double hi)
        {
            const double g = 0.6180339887498949;
            double a = lo, b = hi, c = b - g * (b - a), d = a + g * (b - a), fc = f(c), fd = f(d);
            for (int i = 0; i < 80 && b - a > 1e-14 * Math.Max(1, Math.Abs(a)); i++)
            {
                if (fc < fd) { b = d; d = c; fd = fc; c = b - g * (b - a); fc = f(c); }
                else { a = c; c = d; fc = fd; d = a + g * (b - a); fd = f(d); }
            }
            double m = (a + b) / 2;
            return f(lo) < f(m) ? lo : f(hi) < f(m) ? hi : m;
        }

        public static Curve CreateControlPointCurve(IEnumerable<Point3d> points, int degree)
        {
            var pts = points.ToList();
            if (pts.Count < 2 || degree < 1) return null;
            int d = Math.Min(degree, pts.Count - 1), spans = pts.Count - d;
            var knots = new List<double>();
            for (int i = 0; i <= d; i++) knots.Add(0);
            for (int i = 1; i < spans; i++) knots.Add(i);
            for (int i = 0; i <= d; i++) knots.Add(spans);
            return new NurbsCurve(d, pts.Select(p => new ControlPoint(p, 1)).ToList(), knots.ToArray());
        }

        // Chains curves whose ends meet (reversing where needed); each chain of several becomes a PolyCurve.
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves)
        {
            var pool = inputCurves.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList();
            var result = new List<Curve>();
            Func<Point3d, Point3d, bool> meet = (p, q) => p.DistanceTo(q) <= JoinTolerance;
            while (pool.Count > 0)
            {
                var chain = new List<Curve> { pool[0] };
                pool.RemoveAt(0);
                for (bool grown = true; grown && !meet(chain[0].PointAtStart, chain[chain.Count - 1].PointAtEnd);)
                {
                    grown = false;
                    for (int i = 0; i < pool.Count && !grown; i++)
                    {
                        Curve c = pool[i];
                        Point3d s = chain[0].PointAtStart, e = chain[chain.Count - 1].PointAtEnd;
                        grown = true;
                        if (meet(c.PointAtStart, e)) chain.Add(c);
                        else if (meet(c.PointAtEnd, e)) chain.Add(c.Reversed());
                        else if (meet(c.PointAtEnd, s)) chain.Insert(0, c);
                        else if (meet(c.PointAtStart, s)) chain.Insert(0, c.Reversed());
                        else grown = false;
                        if (grown) pool.RemoveAt(i);
                    }
                }
                if (chain.Count == 1) { result.Add(chain[0]); continue; }
                var poly = new PolyCurve();
                foreach (var c in chain) poly.Append(c);
                result.Add(poly);
            }
            return result.ToArray();
        }

        // Copy of 'curve' under xform; a curve that cannot keep its kind (an arc under a shear) becomes a NURBS curve.
        internal static Curve Transformed(Curve curve, Transform xform)
        {
            var c = curve.DuplicateCurve();
            if (c.Transform(xform)) return c;
            c = curve.ToNurbsCurve();
            c.Transform(xform);
            return c;
        }
    }

    public partial class LineCurve : Curve
    {
        public LineCurve(Line line) { Line = line; }
        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
        public Line Line { get; private set; }
        /// <summary>
        /// The domain here is always [0, 1], so PointAt(t) takes a fraction of the line. A
        /// RhinoCommon LineCurve built from a line has domain [0, length], with 1 used only for a
        /// zero-length line. The same t therefore gives a different point unless the line has
        /// length 1.
        /// </summary>
        internal override double T0 => 0;
        internal override double T1 => 1;
        public override int Degree => 1;
        public override bool IsValid => Line.IsValid;
        public override Point3d PointAt(double t) => Line.PointAt(t);
        public override Vector3d TangentAt(double t) => Line.Direction.Unit;
        public override double GetLength() => Line.Length;
        internal override IEnumerable<double> SampleParams() => new[] { 0.0, 1.0 };
        internal override Curve Reversed() => new LineCurve(Line.To, Line.From);
        public override bool Transform(Transform xform) { Line = new Line(xform * Line.From, xform * Line.To); return true; }
        public override GeometryBase Duplicate() => new LineCurve(Line);
        public override NurbsCurve ToNurbsCurve() => NurbsCurve.FromLinear(new List<Point3d> { Line.From, Line.To }, 1);
    }

    // An arc or circle; parameter = angle from the arc's start, in radians.
    public partial class ArcCurve : Curve
    {
        public ArcCurve(Circle circle) { Arc = new Arc(circle.Plane, circle.Radius, 0, 2 * Math.PI); }
        internal ArcCurve(Arc arc) { Arc = arc; }
        public Arc Arc { get; private set; }
        internal override double T0 => 0;
        internal override double T1 => Arc.EndAngle - Arc.StartAngle;
        public override int Degree => 2;
        public override bool IsValid => Arc.Plane.IsValid && Arc.Radius > 0 && T1 > 0;
        public override Point3d PointAt(double t) => Arc.PointAt(Arc.StartAngle + t);
        public override Vector3d TangentAt(double t)
        {
            double a = Arc.StartAngle + t;
            return (Arc.Plane.XAxis * -Math.Sin(a) + Arc.Plane.YAxis * Math.Cos(a)).Unit;
        }
        public override double GetLength() => Arc.Radius * T1;
        internal override IEnumerable<double> SampleParams()
        {
            int n = Math.Max(4, (int)Math.Ceiling(64 * T1 / (2 * Math.PI)));
            return Enumerable.Range(0, n + 1).Select(i => T1 * i / n);
        }
        // The arc under an affine map is an ellipse arc: its ends and its extremes in each coordinate.
        internal override IEnumerable<Point3d> BoxPoints(Transform xform)
        {
            var o = xform * Arc.Center;
            Vector3d x = xform * (Arc.Center + Arc.Plane.XAxis * Arc.Radius) - o, y = xform * (Arc.Center + Arc.Plane.YAxis * Arc.Radius) - o;
            var pts = new List<Point3d> { xform * PointAt(0), xform * PointAt(T1) };
            foreach (var (cx, cy) in new[] { (x.X, y.X), (x.Y, y.Y), (x.Z, y.Z) })
                for (int k = 0; k < 2; k++)
                {
                    double a = Math.Atan2(cy, cx) + k * Math.PI, t = a - Arc.StartAngle;
                    t -= 2 * Math.PI * Math.Floor(t / (2 * Math.PI));
                    if (t <= T1) pts.Add(o + x * Math.Cos(a) + y * Math.Sin(a));
                }
            return pts;
        }
        internal override Curve Reversed()
        {
            double e = Arc.EndAngle;
            var p = Arc.Plane;
            var x = p.XAxis * Math.Cos(e) + p.YAxis * Math.Sin(e);
            var y = p.XAxis * Math.Sin(e) - p.YAxis * Math.Cos(e);
            return new ArcCurve(new Arc(new Plane(p.Origin, x, y), Arc.Radius, 0, T1));
        }
        public override bool Transform(Transform xform)
        {
            if (!xform.IsSimilarity) return false;
            var plane = Arc.Plane;
            double r = (xform * (plane.XAxis * Arc.Radius)).Length;
            if (!plane.Transform(xform)) return false;
            Arc = new Arc(plane, r, Arc.StartAngle, Arc.EndAngle);
            return true;
        }
        public override GeometryBase Duplicate() => new ArcCurve(Arc);
        public override NurbsCurve ToNurbsCurve() => Arc.ToNurbsCurve();
    }

    public partial class Polyline : List<Point3d>
    {
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }
        public NurbsCurve ToNurbsCurve() => Count < 2 ? null : NurbsCurve.FromLinear(this, 1);
    }

    // Straight segments through points; parameter i is at point i.
    public partial class PolylineCurve : Curve
    {
        readonly List<Point3d> _points;
        public PolylineCurve(IEnumerable<Point3d> points) { _points = points.ToList(); }
        public int PointCount => _points.Count;
        public Point3d Point(int index) => _points[index];
        internal override double T0 => 0;
        internal override double T1 => _points.Count - 1;
        public override int Degree => 1;
        public override Point3d PointAt(double t)
        {
            if (_points.Count == 1) return _points[0];
            int i = Math.Max(0, Math.Min(_points.Count - 2, (int)Math.Floor(t)));
            return new Line(_points[i], _points[i + 1]).PointAt(t - i);
        }
        internal override IEnumerable<double> SampleParams() => Enumerable.Range(0, _points.Count).Select(i => (double)i);
        internal override Curve Reversed() => new PolylineCurve(Enumerable.Reverse(_points));
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < _points.Count; i++) _points[i] = xform * _points[i];
            return true;
        }
        public override GeometryBase Duplicate() => new PolylineCurve(_points);
        public override NurbsCurve ToNurbsCurve() => NurbsCurve.FromLinear(_points, 1);
    }

    // Curves one after another; segment i has parameters [i, i+1].
    public partial class PolyCurve : Curve
    {
        readonly List<Curve> _segments = new List<Curve>();
        public PolyCurve() { }

        /// <summary>
        /// The curve is copied as it stands: there is no end matching, closed curves are not
        /// refused, and a PolyCurve argument is flattened into its segments. RhinoCommon's Append
        /// moves the new curve's start onto the polycurve's end. It also fails when the polycurve
        /// is closed, or when it already has segments and the new curve is closed.
        /// </summary>
        public bool Append(Curve curve)
        {
            if (curve == null || !curve.IsValid) return false;
            if (curve is PolyCurve pc) _segments.AddRange(pc._segments.Select(s => s.DuplicateCurve()));
            else _segments.Add(curve.DuplicateCurve());
            return true;
        }

        /// <summary>
        /// Segment i always spans [i, i+1] here, whatever its own domain. In RhinoCommon, a
        /// polycurve's parameters run through its segments' domain lengths laid end to end. For
        /// example, a line of length 3 followed by one of length 2 gives [0, 5] there but [0, 2]
        /// here, so PointAt and TangentAt take different t values.
        /// </summary>
        internal override double T0 => 0;
        internal override double T1 => _segments.Count;
        public override bool IsValid => _segments.Count > 0;
        public override int Degree => _segments.Count == 0 ? 1 : _segments.Max(s => s.Degree);

        int Segment(double t) => Math.Max(0, Math.Min(_segments.Count - 1, (int)Math.Floor(t)));
        double Local(int i, double t) => _segments[i].T0 + (t - i) * (_segments[i].T1 - _segments[i].T0);
        double Global(int i, double s) => i + (s - _segments[i].T0) / (_segments[i].T1 - _segments[i].T0);

        public override Point3d PointAt(double t) { int i = Segment(t); return _segments[i].PointAt(Local(i, t)); }
        public override Vector3d TangentAt(double t) { int i = Segment(t); return _segments[i].TangentAt(Local(i, t)); }
        public override double GetLength() => _segments.Sum(s => s.GetLength());
        internal override IEnumerable<double> SampleParams() =>
            _segments.SelectMany((s, i) => s.SampleParams().Select(p => Global(i, p)).Skip(i == 0 ? 0 : 1));
        internal override IEnumerable<Point3d> BoxPoints(Transform xform) => _segments.SelectMany(s => s.BoxPoints(xform));
        internal override Curve Reversed()
        {
            var r = new PolyCurve();
            for (int i = _segments.Count - 1; i >= 0; i--) r._segments.Add(_segments[i].Reversed());
            return r;
        }
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < _segments.Count; i++) _segments[i] = Transformed(_segments[i], xform);
            return true;
        }
        public override GeometryBase Duplicate() { var r = new PolyCurve(); r.Append(this); return r; }

        public override NurbsCurve ToNurbsCurve()
        {
            var parts = _segments.Select(s => s.ToNurbsCurve()).ToList();
            int d = parts.Max(p => p.Degree);
            parts = parts.Select(p => p.Degree == d ? p : NurbsCurve.FromLinear(p.Degree == 1 ? p.ControlPoints.Select(c => c.Location).ToList()
                : p.FineParams(16).Select(p.PointAt).ToList(), d)).ToList();
            return NurbsCurve.Join(parts);
        }
    }
}
