using System;
using Rhino;
using Rhino.Geometry;

namespace BlockOnSurface
{
    /// <summary>
    /// Interface for placement transform operations.
    /// </summary>
    public interface IPlacementTransformService
    {
        /// <summary>
        /// Builds the placement transform from point, normal, and parameters.
        /// </summary>
        Transform BuildPlacementTransform(
            Point3d point,
            Vector3d normal,
            double rotationDegrees,
            double scaleFactor,
            double extraElevation,
            bool flipNormal,
            Vector3d helperAxis);

        /// <summary>
        /// Computes the mirror transform for object mirror.
        /// </summary>
        Transform ComputeMirrorTransform(Plane mirrorPlane, Transform baseTransform);
    }

    /// <summary>
    /// Service for computing placement transforms.
    /// </summary>
    public sealed class PlacementTransformService : IPlacementTransformService
    {
        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        public static readonly PlacementTransformService Instance = new PlacementTransformService();

        private PlacementTransformService() { }

        /// <summary>
        /// Builds the placement transform from point, normal, and parameters.
        /// </summary>
        public Transform BuildPlacementTransform(
            Point3d point,
            Vector3d normal,
            double rotationDegrees,
            double scaleFactor,
            double extraElevation,
            bool flipNormal,
            Vector3d helperAxis)
        {
            if (!point.IsValid || !normal.IsValid || normal.IsTiny())
            {
                return Transform.Identity;
            }

            // Apply flip
            var effectiveNormal = flipNormal ? -normal : normal;
            if (!effectiveNormal.Unitize())
            {
                return Transform.Identity;
            }

            // Build base plane
            Plane basePlane;
            if (helperAxis.IsValid && !helperAxis.IsTiny())
            {
                var cross = Vector3d.CrossProduct(effectiveNormal, helperAxis);
                // A helper parallel to the normal gives a zero cross product, so world Z and then
                // world X serve as fallbacks.
                if (cross.IsTiny())
                {
                    cross = Vector3d.CrossProduct(effectiveNormal, Vector3d.ZAxis);
                }
                if (cross.IsTiny())
                {
                    cross = Vector3d.CrossProduct(effectiveNormal, Vector3d.XAxis);
                }
                cross.Unitize();
                // X runs along normal × helper and Y along normal × X, so the plane's Z equals the
                // effective normal and the helper axis only fixes rotation about it.
                var transverse = Vector3d.CrossProduct(effectiveNormal, cross);
                transverse.Unitize();
                basePlane = new Plane(point, cross, transverse);
            }
            else
            {
                // Without a helper axis, the plane's in-surface X direction is chosen from the
                // normal alone.
                basePlane = new Plane(point, effectiveNormal);
            }

            if (!basePlane.IsValid)
            {
                return Transform.Identity;
            }

            // Apply extra elevation
            if (Math.Abs(extraElevation) > 1e-12)
            {
                // Uses the flipped normal, so flipping also reverses the direction of the
                // elevation offset.
                basePlane.Origin = basePlane.Origin + (effectiveNormal * extraElevation);
            }

            // Compute transforms
            var toPlane = Transform.PlaneToPlane(Plane.WorldXY, basePlane);
            // Rotation and scale act about the world origin before toPlane runs, so the pivot is
            // the block's own origin, which lands on the elevated surface point.
            var rotation = Transform.Rotation(RhinoMath.ToRadians(rotationDegrees), Vector3d.ZAxis, Point3d.Origin);
            var scale = Transform.Scale(Point3d.Origin, scaleFactor);

            // Compose transforms
            return toPlane * rotation * scale;
        }

        /// <summary>
        /// Computes the mirror transform for object mirror.
        /// </summary>
        public Transform ComputeMirrorTransform(Plane mirrorPlane, Transform baseTransform)
        {
            if (!mirrorPlane.IsValid || !baseTransform.IsValid)
            {
                // Failure here yields Unset, unlike the Identity returned on placement failure.
                return Transform.Unset;
            }

            // The mirror applies after the placement, in world coordinates.
            return Transform.Mirror(mirrorPlane) * baseTransform;
        }
    }
}
