// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Base classes of all geometry, points, text dots, meshes and instance references.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Runtime
{
    public abstract partial class CommonObject : IDisposable
    {
        public virtual bool IsValid => true;
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }
}

namespace Rhino.Geometry
{
    public abstract partial class GeometryBase : Runtime.CommonObject
    {
        public abstract bool Transform(Transform xform);
        public abstract GeometryBase Duplicate();

        // Points whose box, under xform, is the box of the geometry under xform.
        internal abstract IEnumerable<Point3d> BoxPoints(Transform xform);

        internal virtual BoundingBox GetBoundingBox(Transform xform) => BoundingBox.FromPoints(BoxPoints(xform));
        public BoundingBox GetBoundingBox(bool accurate) => GetBoundingBox(Rhino.Geometry.Transform.Identity);
        public BoundingBox GetBoundingBox(Plane plane) =>
            plane.IsValid ? GetBoundingBox(Rhino.Geometry.Transform.WorldToPlane(plane)) : BoundingBox.Unset;
    }

    public partial class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override bool IsValid => Location.IsValid;
        public override bool Transform(Transform xform) { Location = xform * Location; return true; }
        public override GeometryBase Duplicate() => new Point(Location);
        internal override IEnumerable<Point3d> BoxPoints(Transform xform) { yield return xform * Location; }
    }

    public partial class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; set; }
        public Point3d Point { get; set; }
        public override bool IsValid => Point.IsValid && !string.IsNullOrEmpty(Text);
        public override bool Transform(Transform xform) { Point = xform * Point; return true; }
        public override GeometryBase Duplicate() => new TextDot(Text, Point);
        internal override IEnumerable<Point3d> BoxPoints(Transform xform) { yield return xform * Point; }
    }

    public partial class Mesh : GeometryBase
    {
        internal List<Point3d> Vertices { get; } = new List<Point3d>();
        public override bool IsValid => Vertices.Count > 0;
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++) Vertices[i] = xform * Vertices[i];
            return true;
        }
        public override GeometryBase Duplicate() { var m = new Mesh(); m.Vertices.AddRange(Vertices); return m; }
        internal override IEnumerable<Point3d> BoxPoints(Transform xform) => Vertices.Select(v => xform * v);
    }

    // A block instance: the definition's geometry placed by a transform.
    public partial class InstanceReferenceGeometry : GeometryBase
    {
        readonly List<GeometryBase> _definition;
        Transform _xform;

        public InstanceReferenceGeometry(IEnumerable<GeometryBase> definitionGeometry, Transform xform)
        {
            _definition = definitionGeometry.Where(g => g != null).ToList();
            _xform = xform;
        }

        public override bool IsValid => _xform.IsValid;
        public override bool Transform(Transform xform) { _xform = xform * _xform; return true; }
        public override GeometryBase Duplicate() => new InstanceReferenceGeometry(_definition, _xform);
        internal override IEnumerable<Point3d> BoxPoints(Transform xform) => _definition.SelectMany(g => g.BoxPoints(xform * _xform));
    }
}
