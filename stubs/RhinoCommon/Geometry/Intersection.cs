// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Intersections computed on the curves' sample polylines (refined on the curves) and the breps' faces.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        public static bool LinePlane(Line line, Plane plane, out double lineParameter)
        {
            lineParameter = RhinoMath.UnsetValue;
            double den = line.Direction * plane.ZAxis;
            if (Math.Abs(den) <= RhinoMath.ZeroTolerance * line.Length) return false;
            lineParameter = -plane.DistanceTo(line.From) / den;
            return true;
        }

        public static CurveIntersections CurvePlane(Curve curve, Plane plane, double tolerance)
        {
            var events = new CurveIntersections();
            var ts = curve.FineParams(8);
            Func<double, double> f = t => plane.DistanceTo(curve.PointAt(t));
            for (int i = 0; i < ts.Count; i++)
            {
                double a = ts[i], fa = f(a);
                if (Math.Abs(fa) <= tolerance) { events.Add(curve, a); continue; }
                if (i + 1 == ts.Count) break;
                double b = ts[i + 1], fb = f(b);
                if (Math.Abs(fb) <= tolerance || (fa > 0) == (fb > 0)) continue;
                for (int k = 0; k < 100 && b - a > 1e-15 * Math.Max(1, Math.Abs(a)); k++)
                {
                    double m = (a + b) / 2, fm = f(m);
                    if ((fm > 0) == (fa > 0)) { a = m; fa = fm; } else b = m;
                }
                events.Add(curve, (a + b) / 2);
            }
            events.Merge(tolerance);
            return events;
        }

        // Pairs of sample segments passing within tolerance; each pair refined to the closest points of the curves.
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var events = new CurveIntersections();
            List<double> ta = curveA.FineParams(8), tb = curveB.FineParams(8);
            var pa = ta.Select(curveA.PointAt).ToList();
            var pb = tb.Select(curveB.PointAt).ToList();
            for (int i = 0; i + 1 < pa.Count; i++)
                for (int j = 0; j + 1 < pb.Count; j++)
                {
                    SegmentClosest(pa[i], pa[i + 1], pb[j], pb[j + 1], out double s, out double t);
                    double gap = (pa[i] + (pa[i + 1] - pa[i]) * s).DistanceTo(pb[j] + (pb[j + 1] - pb[j]) * t);
                    if (gap > tolerance + 0.1 * (pa[i].DistanceTo(pa[i + 1]) + pb[j].DistanceTo(pb[j + 1]))) continue;
                    double u = ta[i] + (ta[i + 1] - ta[i]) * s, v = tb[j] + (tb[j + 1] - tb[j]) * t;
                    for (int k = 0; k < 4 && (curveA.Degree > 1 || curveB.Degree > 1); k++)
                    {
                        curveA.ClosestPoint(curveB.PointAt(v), out u);
                        curveB.ClosestPoint(curveA.PointAt(u), out v);
                    }
                    if (curveA.PointAt(u).DistanceTo(curveB.PointAt(v)) <= tolerance) events.Add(curveA, u);
                }
            // overlapTolerance only widens the merge distance in this stub; RhinoCommon instead
            // reports a stretch where the curves run together as an overlap event.
            events.Merge(Math.Max(tolerance, overlapTolerance));
            return events;
        }

        // Closest points of segments pq and rs as fractions along each.
        static void SegmentClosest(Point3d p, Point3d q, Point3d r, Point3d s, out double a, out double b)
        {
            Vector3d d1 = q - p, d2 = s - r, w = p - r;
            double aa = d1 * d1, bb = d1 * d2, cc = d2 * d2, dd = d1 * w, ee = d2 * w, den = aa * cc - bb * bb;
            a = den > 1e-30 * aa * cc ? Clamp((bb * ee - cc * dd) / den) : 0;
            b = cc > 0 ? Clamp((bb * a + ee) / cc) : 0;
            a = aa > 0 ? Clamp((bb * b - dd) / aa) : 0;
        }

        static double Clamp(double x) => Math.Max(0, Math.Min(1, x));

        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            // This stub never finds overlaps: overlapCurves is always empty and the method always
            // returns true. RhinoCommon also returns, as overlap curves, the parts of the curve
            // that lie on the brep.
            overlapCurves = new Curve[0];
            var pts = new List<Point3d>();
            var ts = curve.FineParams(8);
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                Point3d a = curve.PointAt(ts[i]), b = curve.PointAt(ts[i + 1]);
                foreach (var h in brep.RayHits(a, b - a))
                {
                    if (h.t < -1e-12 || h.t > 1 + 1e-12) continue;
                    var p = a + (b - a) * h.t;
                    if (!pts.Any(q => q.DistanceTo(p) <= tolerance)) pts.Add(p);
                }
            }
            intersectionPoints = pts.ToArray();
            return true;
        }

        // The ray's first hit on the breps and surfaces, then each reflection about the hit face's normal.
        public static Point3d[] RayShoot(Ray3d ray, IEnumerable<GeometryBase> geometry, int maxReflections)
        {
            var breps = geometry.Select(g => g is Brep b ? b : (g as Surface)?.ToBrep()).Where(b => b != null).ToList();
            var pts = new List<Point3d>();
            Point3d from = ray.Position;
            var dir = ray.Direction.Unit;
            for (int k = 0; k < maxReflections; k++)
            {
                double size = Math.Max(1, from.DistanceTo(Point3d.Origin));
                var hit = breps.SelectMany(b => b.RayHits(from, dir).Select(h => (b, h))).Where(x => x.h.t > 1e-9 * size).OrderBy(x => x.h.t).FirstOrDefault();
                if (hit.b == null) break;
                from += dir * hit.h.t;
                pts.Add(from);
                var n = hit.b.Faces[hit.h.face].NormalAt(hit.h.u, hit.h.v);
                dir = dir - n * (2 * (dir * n));
            }
            return pts.ToArray();
        }
    }

    public partial class CurveIntersections
    {
        readonly List<IntersectionEvent> _events = new List<IntersectionEvent>();
        public int Count => _events.Count;
        public IntersectionEvent this[int index] => _events[index];

        /// <summary>
        /// Add sets only the first curve's point and parameter. In RhinoCommon, CurveCurve events
        /// also carry the matching point and parameter on the second curve.
        /// </summary>
        internal void Add(Curve a, double ta) =>
            _events.Add(new IntersectionEvent { PointA = a.PointAt(ta), ParameterA = ta });

        // One event per place: events whose points lie within tolerance of an earlier one are dropped.
        internal void Merge(double tolerance)
        {
            var kept = new List<IntersectionEvent>();
            foreach (var e in _events.OrderBy(e => e.ParameterA))
                if (!kept.Any(k => k.PointA.DistanceTo(e.PointA) <= tolerance)) kept.Add(e);
            _events.Clear();
            _events.AddRange(kept);
        }
    }

    public partial class IntersectionEvent
    {
        public Point3d PointA { get; internal set; }
        internal double ParameterA { get; set; }
    }
}
