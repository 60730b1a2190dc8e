// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Value types: planes, lines, boxes, circles, arcs, rectangles, rays, component indices.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public partial struct Plane
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            var z = normal.Unit;
            var hint = Math.Abs(z.Y) < 0.9 ? Vector3d.YAxis : Vector3d.ZAxis;
            var x = Vector3d.CrossProduct(hint, z).Unit;
            Origin = origin; XAxis = x; YAxis = Vector3d.CrossProduct(z, x); ZAxis = z;
        }

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            var x = xDirection.Unit;
            var z = Vector3d.CrossProduct(xDirection, yDirection).Unit;
            Origin = origin; XAxis = x; YAxis = Vector3d.CrossProduct(z, x); ZAxis = z;
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; private set; }
        public Vector3d YAxis { get; private set; }
        public Vector3d ZAxis { get; private set; }
        public Vector3d Normal => ZAxis;

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane WorldYZ => new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis);
        public static Plane WorldZX => new Plane(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis);
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };

        /// <summary>
        /// This stub does not test the Z axis length or that the frame is right-handed, both of
        /// which Rhino's IsValid requires.
        /// </summary>
        public bool IsValid =>
            Origin.IsValid && XAxis.IsValid && YAxis.IsValid && ZAxis.IsValid
            && Math.Abs(XAxis.Length - 1) < 1e-8 && Math.Abs(YAxis.Length - 1) < 1e-8 && Math.Abs(XAxis * YAxis) < 1e-8
            && Math.Abs(ZAxis * XAxis) < 1e-8 && Math.Abs(ZAxis * YAxis) < 1e-8;

        public bool Transform(Transform xform)
        {
            if (!IsValid || !xform.IsValid) return false;
            var o = xform * Origin;
            var x = xform * (Origin + XAxis) - o;
            var y = xform * (Origin + YAxis) - o;
            if (Vector3d.CrossProduct(x, y).IsTiny(1e-14)) return false;
            this = new Plane(o, x, y);
            return true;
        }

        internal Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        internal double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
        internal Point2d Coordinates(Point3d p) { var d = p - Origin; return new Point2d(d * XAxis, d * YAxis); }
    }

    public partial struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Point3d From { get; }
        public Point3d To { get; }
        public Vector3d Direction => To - From;
        public double Length => From.DistanceTo(To);
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);
        public Point3d PointAt(double t) => From + (To - From) * t;
        internal double ClosestParameter(Point3d p)
        {
            var d = Direction; double l2 = d * d;
            return l2 > 0 ? ((p - From) * d) / l2 : 0;
        }
    }

    public partial struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public Point3d Min { get; }
        public Point3d Max { get; }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => (Min + Max) / 2;
        public Vector3d Diagonal => Max - Min;
        public bool Contains(Point3d point) =>
            IsValid && point.IsValid && point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y && point.Z >= Min.Z && point.Z <= Max.Z;

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            this = new BoundingBox(new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z)),
                new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z)));
        }

        internal static BoundingBox FromPoints(IEnumerable<Point3d> points)
        {
            var box = Empty;
            foreach (var p in points) if (p.IsValid) box.Union(new BoundingBox(p, p));
            return box;
        }
    }

    public partial struct Circle
    {
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Plane Plane { get; }
        public double Radius { get; }
        public Point3d Center => Plane.Origin;
        public NurbsCurve ToNurbsCurve() => new Arc(Plane, Radius, 0, 2 * Math.PI).ToNurbsCurve();
    }

    public partial struct Arc
    {
        internal Arc(Plane plane, double radius, double startAngle, double endAngle)
        { Plane = plane; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        public Plane Plane { get; }
        public double Radius { get; }
        internal double StartAngle { get; }
        internal double EndAngle { get; }
        public Point3d Center => Plane.Origin;
        public bool IsCircle => Math.Abs(Math.Abs(EndAngle - StartAngle) - 2 * Math.PI) < RhinoMath.ZeroTolerance;
        internal Point3d PointAt(double angle) => Plane.PointAt(Radius * Math.Cos(angle), Radius * Math.Sin(angle));

        // Exact rational quadratic: one Bezier piece per <= 90 degrees, middle weights cos(half piece angle).
        internal NurbsCurve ToNurbsCurve()
        {
            double sweep = EndAngle - StartAngle;
            int pieces = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 2) - 1e-9));
            double step = sweep / pieces, w = Math.Cos(step / 2);
            var pts = new List<ControlPoint>();
            var knots = new List<double> { 0, 0, 0 };
            for (int i = 0; i < pieces; i++)
            {
                double a0 = StartAngle + i * step, am = a0 + step / 2;
                if (i == 0) pts.Add(new ControlPoint(PointAt(a0), 1));
                pts.Add(new ControlPoint(Plane.PointAt(Radius * Math.Cos(am) / w, Radius * Math.Sin(am) / w), w));
                pts.Add(new ControlPoint(PointAt(a0 + step), 1));
                double k = (i + 1) * Math.Abs(step);
                knots.Add(k); knots.Add(k);
            }
            knots.Add(knots[knots.Count - 1]);
            return new NurbsCurve(2, pts, knots.ToArray());
        }
    }

    public partial struct Rectangle3d
    {
        public Rectangle3d(Plane plane, double width, double height) { Plane = plane; Width = width; Height = height; }
        internal Plane Plane { get; }
        internal double Width { get; }
        internal double Height { get; }
        public NurbsCurve ToNurbsCurve() => new Polyline(new[]
        {
            Plane.PointAt(0, 0), Plane.PointAt(Width, 0), Plane.PointAt(Width, Height), Plane.PointAt(0, Height), Plane.PointAt(0, 0)
        }).ToNurbsCurve();
    }

    public partial struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        public Point3d Position { get; }
        public Vector3d Direction { get; }
    }

    /// <summary>
    /// Only two of Rhino's ComponentIndexType members exist in this stub, with the same values as
    /// in Rhino.
    /// </summary>
    public enum ComponentIndexType { InvalidType = 0, BrepFace = 3 }

    public partial struct ComponentIndex
    {
        internal ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
        public static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);
    }

    public partial struct ControlPoint
    {
        internal ControlPoint(Point3d location, double weight) { Location = location; Weight = weight; }
        public Point3d Location { get; }
        public double Weight { get; }
    }
}
