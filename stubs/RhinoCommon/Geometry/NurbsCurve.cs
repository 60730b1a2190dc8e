// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// NURBS curve: degree, weighted control points and a clamped knot vector (n + degree + 1 knots).
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public partial class NurbsCurve : Curve
    {
        readonly int _degree;
        readonly List<ControlPoint> _points;
        readonly double[] _knots;

        internal NurbsCurve(int degree, List<ControlPoint> points, double[] knots)
        {
            _degree = degree; _points = points; _knots = knots;
        }

        // pointCount unit-weight points at the origin and zero knots, to be set through Points and Knots.
        public NurbsCurve(int dimension, bool rational, int order, int pointCount)
            : this(order - 1, Enumerable.Repeat(new ControlPoint(Point3d.Origin, 1), pointCount).ToList(), new double[pointCount + order]) { }

        public NurbsCurvePointList Points => new NurbsCurvePointList(_points);
        public NurbsCurveKnotList Knots => new NurbsCurveKnotList(_knots);
        internal List<ControlPoint> ControlPoints => _points;
        public override int Degree => _degree;
        internal override double T0 => _knots[_degree];
        internal override double T1 => _knots[_points.Count];
        /// <summary>
        /// This stub checks only the point and knot counts and a non-empty domain; Rhino's IsValid
        /// also rejects a knot vector whose values decrease.
        /// </summary>
        public override bool IsValid => _points.Count > _degree && _knots.Length == _points.Count + _degree + 1 && T1 > T0;

        // Straight pieces through the points, raised to 'degree' (each piece a Bezier with evenly spaced points).
        internal static NurbsCurve FromLinear(IList<Point3d> pts, int degree)
        {
            var cps = new List<ControlPoint>();
            var knots = new List<double>();
            for (int i = 0; i + 1 < pts.Count; i++)
                for (int j = 0; j < degree; j++) cps.Add(new ControlPoint(pts[i] + (pts[i + 1] - pts[i]) * ((double)j / degree), 1));
            cps.Add(new ControlPoint(pts[pts.Count - 1], 1));
            for (int i = 0; i < pts.Count; i++)
                for (int j = 0; j < (i == 0 || i == pts.Count - 1 ? degree + 1 : degree); j++) knots.Add(i);
            return new NurbsCurve(degree, cps, knots.ToArray());
        }

        // Curves of one degree, end to end, as one curve (end knots of multiplicity 'degree' at the joints).
        internal static NurbsCurve Join(List<NurbsCurve> parts)
        {
            int d = parts[0]._degree;
            var cps = new List<ControlPoint>(parts[0]._points);
            var knots = new List<double>(parts[0]._knots);
            for (int k = 1; k < parts.Count; k++)
            {
                var p = parts[k];
                knots.RemoveAt(knots.Count - 1);
                double shift = knots[knots.Count - 1] - p._knots[0], ws = cps[cps.Count - 1].Weight / p._points[0].Weight;
                cps.AddRange(p._points.Skip(1).Select(c => new ControlPoint(c.Location, c.Weight * ws)));
                knots.AddRange(p._knots.Skip(d + 1).Select(x => x + shift));
            }
            return new NurbsCurve(d, cps, knots.ToArray());
        }

        // De Boor's algorithm in homogeneous coordinates.
        public override Point3d PointAt(double t)
        {
            int p = _degree, n = _points.Count;
            t = Math.Max(T0, Math.Min(T1, t));
            int span = p;
            while (span < n - 1 && t >= _knots[span + 1]) span++;
            var d = new double[p + 1, 4];
            for (int j = 0; j <= p; j++)
            {
                var cp = _points[span - p + j];
                d[j, 0] = cp.Location.X * cp.Weight; d[j, 1] = cp.Location.Y * cp.Weight; d[j, 2] = cp.Location.Z * cp.Weight; d[j, 3] = cp.Weight;
            }
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    int i = span - p + j;
                    double den = _knots[i + p - r + 1] - _knots[i];
                    double a = den == 0 ? 0 : (t - _knots[i]) / den;
                    for (int c = 0; c < 4; c++) d[j, c] = (1 - a) * d[j - 1, c] + a * d[j, c];
                }
            return new Point3d(d[p, 0] / d[p, 3], d[p, 1] / d[p, 3], d[p, 2] / d[p, 3]);
        }

        internal override IEnumerable<double> SampleParams()
        {
            var ks = _knots.Skip(_degree).Take(_points.Count - _degree + 1).Distinct().ToList();
            return _degree == 1 ? ks : Subdivide(ks, 16);
        }

        internal override Curve Reversed()
        {
            double a = _knots[0], b = _knots[_knots.Length - 1];
            return new NurbsCurve(_degree, Enumerable.Reverse(_points).ToList(), _knots.Reverse().Select(k => a + b - k).ToArray());
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < _points.Count; i++) _points[i] = new ControlPoint(xform * _points[i].Location, _points[i].Weight);
            return true;
        }

        public override GeometryBase Duplicate() => new NurbsCurve(_degree, new List<ControlPoint>(_points), (double[])_knots.Clone());
        public override NurbsCurve ToNurbsCurve() => (NurbsCurve)Duplicate();
    }
}

namespace Rhino.Geometry.Collections
{
    public partial class NurbsCurvePointList
    {
        readonly List<ControlPoint> _points;
        internal NurbsCurvePointList(List<ControlPoint> points) { _points = points; }
        public int Count => _points.Count;
        public ControlPoint this[int index] => _points[index];
        public bool SetPoint(int index, Point3d point, double weight) { _points[index] = new ControlPoint(point, weight); return true; }
    }

    // Rhino's knot list leaves out the first and last knot of the full vector; both follow their neighbour.
    public partial class NurbsCurveKnotList : IEnumerable<double>
    {
        readonly double[] _knots;
        internal NurbsCurveKnotList(double[] knots) { _knots = knots; }
        public int Count => _knots.Length - 2;
        public double this[int index]
        {
            get => _knots[index + 1];
            set
            {
                _knots[index + 1] = value;
                if (index == 0) _knots[0] = value;
                if (index == Count - 1) _knots[_knots.Length - 1] = value;
            }
        }
        public IEnumerator<double> GetEnumerator() => _knots.Skip(1).Take(Count).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
