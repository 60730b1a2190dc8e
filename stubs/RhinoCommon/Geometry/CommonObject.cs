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
        public void Dispose() { }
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
        public Point3d Location { get; private set; }
        public override bool IsValid => Location.IsValid;
        public override bool Transform(Transform xform) { Location = xform * Location; return true; }
        public override GeometryBase Duplicate() => new Point(Location);
        internal override IEnumerable<Point3d> BoxPoints(Transform xform) { yield return xform * Location; }
    }

    public partial class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; }
        public Point3d Point { get; private set; }
        public override bool IsValid => Point.IsValid && !string.IsNullOrEmpty(Text);
        public override bool Transform(Transform xform) { Point = xform * Point; return true; }
        public override GeometryBase Duplicate() => new TextDot(Text, Point);
        internal override IEnumerable<Point3d> BoxPoints(Transform xform) { yield return xform * Point; }
    }

    public partial class Mesh : GeometryBase
    {
        // Nothing here builds a mesh's faces; a mesh only stands as a type the callers test for.
        public override bool IsValid => false;
        public override bool Transform(Transform xform) => true;
        public override GeometryBase Duplicate() => new Mesh();
        internal override IEnumerable<Point3d> BoxPoints(Transform xform) => Enumerable.Empty<Point3d>();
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
