// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Breps in plain form: faces (a surface, or a plane trimmed by closed planar loops), edges as curves, and
// the open boundary loops that CapPlanarHoles closes with planar faces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public partial class Brep : GeometryBase
    {
        readonly List<BrepFace> _faces = new List<BrepFace>();
        readonly List<BrepEdge> _edges = new List<BrepEdge>();
        readonly List<Curve> _naked = new List<Curve>();

        public BrepFaceList Faces => new BrepFaceList(_faces);
        public BrepEdgeList Edges => new BrepEdgeList(_edges);
        /// <summary>
        /// This check only asks for at least one face and for every face to be valid. RhinoCommon's
        /// IsValid also checks the brep's topology, trims, edges and vertices, none of which this
        /// stub models.
        /// </summary>
        public override bool IsValid => _faces.Count > 0 && _faces.All(f => f.IsValid);

        void AddFace(BrepFace face) { face.Index = _faces.Count; _faces.Add(face); }

        [Obsolete]
        public static Brep[] CreatePlanarBreps(Curve inputLoop)
        {
            if (inputLoop == null || !inputLoop.IsClosed) return null;
            var face = BrepFace.Planar(inputLoop.DuplicateCurve(), 0);
            return face == null ? null : new[] { FromTrimmedFace(face) };
        }

        internal static Brep FromTrimmedFace(BrepFace face)
        {
            var brep = new Brep();
            brep.AddFace(face);
            brep._edges.AddRange(face.Loops.Select(l => new BrepEdge(l.DuplicateCurve())));
            return brep;
        }

        // One untrimmed face; its boundary sides (v = V0, u = U1, v = V1, u = U0) that are neither a point nor a
        // seam shared by the opposite side form the open loops.
        internal static Brep FromSurface(Surface surface, bool reversed = false)
        {
            var brep = new Brep();
            var srf = (Surface)surface.Duplicate();
            brep.AddFace(new BrepFace(srf, null) { Reversed = reversed });
            Curve s0 = srf.IsoV(srf.V0), s1 = srf.IsoU(srf.U1), s2 = srf.IsoV(srf.V1), s3 = srf.IsoU(srf.U0);
            bool closedU = Same(s1, s3), closedV = Same(s0, s2);
            double tiny = 1e-10 * Math.Max(1, srf.GetBoundingBox(true).Diagonal.Length);
            var sides = new List<Curve>();
            foreach (var (c, seam, skip) in new[] { (s0, closedV, false), (s1, closedU, false), (s2, closedV, closedV), (s3, closedU, closedU) })
            {
                if (skip || c == null || c.GetLength() <= tiny) continue;
                brep._edges.Add(new BrepEdge(c));
                if (!seam) sides.Add(c.DuplicateCurve());
            }
            brep._naked.AddRange(Curve.JoinCurves(sides));
            return brep;
        }

        static bool Same(Curve a, Curve b)
        {
            if (a == null || b == null) return a == b;
            double tol = 1e-9 * Math.Max(1, a.GetBoundingBox(true).Diagonal.Length);
            return Enumerable.Range(0, 9).All(i => a.PointAt(a.T0 + (a.T1 - a.T0) * i / 8).DistanceTo(b.PointAt(b.T0 + (b.T1 - b.T0) * i / 8)) <= tol);
        }

        // A brep without open loops comes back as a copy; one whose open loops cannot be capped gives null.
        public Brep CapPlanarHoles(double tolerance)
        {
            var brep = DuplicateBrep();
            int capped = 0;
            foreach (var loop in brep._naked.ToList())
            {
                if (loop.PointAtStart.DistanceTo(loop.PointAtEnd) > Math.Max(tolerance, 1e-10)) continue;
                var face = BrepFace.Planar(loop.DuplicateCurve(), tolerance);
                if (face == null) continue;
                brep.AddFace(face);
                brep._naked.Remove(loop);
                capped++;
            }
            if (capped == 0 && brep._naked.Count > 0) return null;
            if (brep._naked.Count == 0) brep.OrientOutward();
            return brep;
        }

        // In a closed brep, a ray leaving a face along its outward normal crosses the brep an even number of times.
        void OrientOutward()
        {
            double size = GetBoundingBox(true).Diagonal.Length;
            foreach (var face in _faces)
            {
                if (!face.InteriorPoint(out var u, out var v)) continue;
                var n = face.NormalAt(u, v);
                var dir = (n + new Plane(Point3d.Origin, n).XAxis * 0.0123).Unit;
                var hits = RayHits(face.PointAt(u, v) + n * (1e-7 * size), dir).Where(h => h.t > 0).Select(h => h.t).OrderBy(t => t).ToList();
                int count = hits.Where((t, i) => i == 0 || t - hits[i - 1] > 1e-9 * size).Count();
                if (count % 2 == 1) face.Reversed = !face.Reversed;
            }
        }

        // Where the ray from 'from' along 'dir' meets the faces: ray parameter, face index, face (u,v).
        internal List<(double t, int face, double u, double v)> RayHits(Point3d from, Vector3d dir)
        {
            var hits = new List<(double, int, double, double)>();
            foreach (var face in _faces)
            {
                double last = double.NaN;
                foreach (var h in face.RayHits(from, dir).OrderBy(h => h.t))
                {
                    if (Math.Abs(h.t - last) < 1e-10) continue;
                    last = h.t;
                    hits.Add((h.t, face.Index, h.u, h.v));
                }
            }
            return hits;
        }

        public Brep DuplicateBrep()
        {
            var brep = new Brep();
            foreach (var f in _faces) brep.AddFace(f.Copy());
            brep._edges.AddRange(_edges.Select(e => new BrepEdge(e.EdgeCurve.DuplicateCurve())));
            brep._naked.AddRange(_naked.Select(c => c.DuplicateCurve()));
            return brep;
        }

        public override GeometryBase Duplicate() => DuplicateBrep();

        public override bool Transform(Transform xform)
        {
            foreach (var f in _faces) f.Transform(xform);
            foreach (var e in _edges) e.Transform(xform);
            for (int i = 0; i < _naked.Count; i++) _naked[i] = Curve.Transformed(_naked[i], xform);
            return true;
        }

        internal override IEnumerable<Point3d> BoxPoints(Transform xform) => _faces.SelectMany(f => f.BoxPoints(xform));

        public Point3d ClosestPoint(Point3d testPoint) =>
            ClosestPoint(testPoint, out var p, out _, out _, out _, 0, out _) ? p : Point3d.Unset;

        public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            closestPoint = Point3d.Unset; ci = ComponentIndex.Unset; s = t = RhinoMath.UnsetValue; normal = Vector3d.Unset;
            double best = double.MaxValue;
            foreach (var face in _faces)
            {
                var p = face.TrimmedClosestPoint(testPoint, out var u, out var v);
                double d = p.DistanceTo(testPoint);
                if (d >= best || (maximumDistance > 0 && d > maximumDistance)) continue;
                best = d; closestPoint = p; s = u; t = v;
                ci = new ComponentIndex(ComponentIndexType.BrepFace, face.Index);
                normal = face.NormalAt(u, v);
            }
            return best < double.MaxValue;
        }
    }

    public partial class BrepFace : Surface
    {
        Surface _srf;
        readonly List<Curve> _loops;
        List<Point2d[]> _polygons;

        internal BrepFace(Surface surface, List<Curve> loops) { _srf = surface; _loops = loops; }
        internal int Index { get; set; }
        internal List<Curve> Loops => _loops;
        internal bool Reversed { get; set; }

        // A plane trimmed by a closed planar curve (null when it is not closed and planar within tol).
        internal static BrepFace Planar(Curve loop, double tol)
        {
            if (!Curve.FitPlane(loop.FineParams(4).Select(loop.PointAt).ToList(), out var plane, tol)) return null;
            var face = new BrepFace(null, new List<Curve> { loop });
            face._srf = new PlaneSurface(plane, face.LoopBox(plane));
            return face;
        }

        BoundingBox LoopBox(Plane plane) => BoundingBox.FromPoints(_loops.SelectMany(l => l.BoxPoints(Rhino.Geometry.Transform.WorldToPlane(plane))));

        internal BrepFace Copy() => new BrepFace((Surface)_srf.Duplicate(), _loops?.Select(l => l.DuplicateCurve()).ToList()) { Index = Index, Reversed = Reversed };

        public bool IsSurface => _loops == null;
        public Surface UnderlyingSurface() => _srf;

        /// <summary>
        /// duplicateMeshes is ignored because faces here carry no meshes. In RhinoCommon, passing
        /// true also copies the face's shading meshes.
        /// </summary>
        public Brep DuplicateFace(bool duplicateMeshes)
        {
            return _loops == null ? Brep.FromSurface(_srf, Reversed) : Brep.FromTrimmedFace(Copy());
        }

        internal void Shrink()
        {
            if (_srf is PlaneSurface ps) _srf = new PlaneSurface(ps.Plane, LoopBox(ps.Plane));
        }

        internal override double U0 => _srf.U0;
        internal override double U1 => _srf.U1;
        internal override double V0 => _srf.V0;
        internal override double V1 => _srf.V1;
        public override Point3d PointAt(double u, double v) => _srf.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => Reversed ? -_srf.NormalAt(u, v) : _srf.NormalAt(u, v);
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v) => _srf.ClosestPoint(testPoint, out u, out v);
        internal override double[] UGrid() => _srf.UGrid();
        internal override double[] VGrid() => _srf.VGrid();
        internal override Curve IsoU(double u) => _srf.IsoU(u);
        internal override Curve IsoV(double v) => _srf.IsoV(v);
        internal override IEnumerable<Point3d> BoxPoints(Transform xform) =>
            _loops == null ? _srf.BoxPoints(xform) : _loops.SelectMany(l => l.BoxPoints(xform));

        internal override List<(double t, double u, double v)> RayHits(Point3d from, Vector3d dir) =>
            _srf.RayHits(from, dir).Where(h => Inside(h.u, h.v)).ToList();

        public override bool Transform(Transform xform)
        {
            _srf.Transform(xform);
            if (_loops != null) for (int i = 0; i < _loops.Count; i++) _loops[i] = Curve.Transformed(_loops[i], xform);
            _polygons = null;
            if (xform.Determinant < 0) Reversed = !Reversed;
            return true;
        }

        public override GeometryBase Duplicate() => DuplicateFace(false);

        List<Point2d[]> Polygons()
        {
            var plane = ((PlaneSurface)_srf).Plane;
            return _polygons ?? (_polygons = _loops.Select(l => l.FineParams(8).Select(t => plane.Coordinates(l.PointAt(t))).ToArray()).ToList());
        }

        // Even-odd rule over the trimming loops (in the plane's coordinates).
        internal bool Inside(double u, double v)
        {
            return _loops == null || Crossings(v).Count(x => u < x) % 2 == 1;
        }

        // Where the horizontal line at v crosses the trimming loops.
        IEnumerable<double> Crossings(double v)
        {
            foreach (var poly in Polygons())
                for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                    if ((poly[i].Y > v) != (poly[j].Y > v))
                        yield return poly[j].X + (v - poly[j].Y) * (poly[i].X - poly[j].X) / (poly[i].Y - poly[j].Y);
        }

        // A point of the face away from its boundary (a trimmed face: midway between the first two crossings of a scanline).
        internal bool InteriorPoint(out double u, out double v)
        {
            u = (U0 + U1) / 2; v = V0 + (V1 - V0) * 0.5123;
            if (_loops == null) return true;
            var xs = Crossings(v).OrderBy(x => x).ToList();
            if (xs.Count < 2) return false;
            u = (xs[0] + xs[1]) / 2;
            return true;
        }

        // Closest point of the face within its trims.
        internal Point3d TrimmedClosestPoint(Point3d p, out double u, out double v)
        {
            if (_loops == null) { _srf.ClosestPoint(p, out u, out v); return _srf.PointAt(u, v); }
            var plane = ((PlaneSurface)_srf).Plane;
            var c = plane.Coordinates(p);
            if (!Inside(c.X, c.Y))
            {
                var q = _loops.Select(l => { l.ClosestPoint(p, out var t); return l.PointAt(t); }).OrderBy(x => x.DistanceTo(p)).First();
                c = plane.Coordinates(q);
            }
            u = c.X; v = c.Y;
            return plane.PointAt(u, v);
        }
    }

    // An edge of a brep: its curve.
    public partial class BrepEdge : Curve
    {
        internal BrepEdge(Curve curve) { EdgeCurve = curve; }
        internal Curve EdgeCurve { get; private set; }
        internal override double T0 => EdgeCurve.T0;
        internal override double T1 => EdgeCurve.T1;
        public override int Degree => EdgeCurve.Degree;
        public override Point3d PointAt(double t) => EdgeCurve.PointAt(t);
        public override Vector3d TangentAt(double t) => EdgeCurve.TangentAt(t);
        public override double GetLength() => EdgeCurve.GetLength();
        internal override IEnumerable<double> SampleParams() => EdgeCurve.SampleParams();
        internal override IEnumerable<Point3d> BoxPoints(Transform xform) => EdgeCurve.BoxPoints(xform);
        internal override Curve Reversed() => EdgeCurve.Reversed();
        public override bool Transform(Transform xform) { EdgeCurve = Transformed(EdgeCurve, xform); return true; }
        public override GeometryBase Duplicate() => EdgeCurve.DuplicateCurve();
        public override NurbsCurve ToNurbsCurve() => EdgeCurve.ToNurbsCurve();
    }
}

namespace Rhino.Geometry.Collections
{
    public partial class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly List<BrepFace> _faces;
        internal BrepFaceList(List<BrepFace> faces) { _faces = faces; }
        public int Count => _faces.Count;
        public BrepFace this[int index] => _faces[index];
        /// <summary>
        /// Only faces on a PlaneSurface are cut down, to their trim loops' box. Faces on other
        /// surfaces keep their full surface, and the method returns true in every case.
        /// RhinoCommon's ShrinkFaces shrinks the underlying surface of every face.
        /// </summary>
        public bool ShrinkFaces() { foreach (var f in _faces) f.Shrink(); return true; }
        public IEnumerator<BrepFace> GetEnumerator() => _faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BrepEdgeList : IEnumerable<BrepEdge>
    {
        readonly List<BrepEdge> _edges;
        internal BrepEdgeList(List<BrepEdge> edges) { _edges = edges; }
        public int Count => _edges.Count;
        public IEnumerator<BrepEdge> GetEnumerator() => _edges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
