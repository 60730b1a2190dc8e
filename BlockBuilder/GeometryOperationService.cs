using System;
using Rhino;
using Rhino.Geometry;

namespace BlockBuilder
{
    /// <summary>
    /// Service for performing geometry operations: surfacing, revolving, capping, transforming.
    /// </summary>
    public sealed class GeometryOperationService : IGeometryOperationService
    {
        /// <summary>
        /// Creates a planar surface from a closed planar curve.
        /// </summary>
        public Brep CreatePlanarSurface(Curve curve)
        {
            if (curve == null || !curve.IsClosed || !curve.IsPlanar())
                return null;

            var breps = Brep.CreatePlanarBreps(curve);
            return breps != null && breps.Length > 0 ? breps[0] : null;
        }

        /// <summary>
        /// Revolves a curve around an axis, creating a surface (360 degrees).
        /// </summary>
        public Brep CreateRevolvedSurface(Curve curve, Line axis)
        {
            if (curve == null) return null;

            // Sweeps the full 0 to 2π range; a null result from RevSurface.Create is passed on as
            // null.
            var revSurf = Rhino.Geometry.RevSurface.Create(curve, axis, 0, Math.PI * 2);
            return revSurf?.ToBrep();
        }

        /// <summary>
        /// Caps planar openings in a Brep.
        /// </summary>
        public Brep CapBrep(Brep brep)
        {
            if (brep == null) return null;

            // Falls back to 0.001 when no document is active, so capping still runs outside an
            // open model.
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            return brep.CapPlanarHoles(tolerance);
        }

        /// <summary>
        /// Mirrors geometry across the specified mirror plane.
        /// </summary>
        public GeometryBase MirrorGeometry(GeometryBase geometry, Plane mirrorPlane)
        {
            if (geometry == null) return null;

            // Transforms a copy, so the caller's geometry is left unchanged.
            var dup = geometry.Duplicate();
            dup.Transform(Transform.Mirror(mirrorPlane));
            return dup;
        }

        /// <summary>
        /// Rotates geometry around the specified axis.
        /// </summary>
        public GeometryBase RotateGeometry(GeometryBase geometry, double angle, Line axis)
        {
            if (geometry == null) return null;

            // The axis runs from From to To, so swapping the line's ends reverses the rotation
            // sense; angle is in radians.
            var axisVector = axis.To - axis.From;
            var dup = geometry.Duplicate();
            dup.Transform(Transform.Rotation(angle, axisVector, axis.From));
            return dup;
        }
    }
}
