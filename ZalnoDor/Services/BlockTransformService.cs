/*
 * Builds transforms that place a block at a surface hit. It maps world XY onto a plane at the hit
 * point whose Z axis is the surface normal, rotates about that normal, and then scales in the
 * rotated frame. The instance and static placement entry points all lead into
 * BuildPlacementTransformCore. They differ in the rotation unit, whether scale is uniform or per
 * axis, and whether a helper X axis is passed. ScaleTransform, RotateTransform and the mirror
 * helpers multiply the new operation on the left, so it applies after the existing transform. The
 * shared Instance holds no state.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using ZalnoDor.Contracts;

namespace ZalnoDor.Services
{
    public sealed class BlockTransformService : IBlockTransformService
    {
        public static IBlockTransformService Instance { get; } = new BlockTransformService();

        /// <summary>
        /// The rotation here is in radians and is converted to degrees for the core. No helper axis
        /// is passed, so the plane is always world aligned.
        /// </summary>
        public Transform CalculatePlacementTransform(Point3d position, Vector3d normal, double scale, double rotation, double elevation, bool flipNormal)
        {
            return BuildPlacementTransformCore(
                position,
                normal,
                RhinoMath.ToDegrees(rotation),
                scale,
                scale,
                scale,
                elevation,
                flipNormal,
                null);
        }

        public Transform BuildPlacementTransform(PlacementTransformRequest request)
        {
            // A null request throws, whereas GetDefinitionBounds answers a null definition with
            // BoundingBox.Empty.
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            return BuildPlacementTransformCore(
                request.HitPoint,
                request.HitNormal,
                request.RotationDegrees,
                request.ScaleFactor,
                request.ScaleFactor,
                request.ScaleFactor,
                request.ExtraElevation,
                request.FlipNormal,
                request.HelperXAxis);
        }

        public BoundingBox GetDefinitionBounds(InstanceDefinition definition)
        {
            if (definition == null)
                return BoundingBox.Empty;

            return BlockPlacementUtilities.Instance.GetDefinitionBoundingBox(definition);
        }

        public Transform ScaleTransform(Transform transform, double factor)
        {
            // Factors within 0.001 of 1 leave the transform unchanged. The scale is about the
            // world origin, so positions scale too: a block at (10,0,0) scaled by 2 ends at
            // (20,0,0).
            if (Math.Abs(factor - 1.0) < 0.001)
                return transform;

            return Transform.Scale(Point3d.Origin, factor) * transform;
        }

        public Transform RotateTransform(Transform transform, Point3d center, Vector3d axis, double angle)
        {
            // Transform.Rotation takes radians, so the 0.001 skip threshold is also in radians.
            if (Math.Abs(angle) < 0.001)
                return transform;

            return Transform.Rotation(angle, axis, center) * transform;
        }

        public Transform CreateMirrorTransform(Plane mirrorPlane, Transform sourceTransform)
        {
            return CreateMirrorTransformStatic(mirrorPlane, sourceTransform);
        }

        public static Transform BuildPlacementTransform(
            Point3d hitPoint,
            Vector3d hitNormal,
            double rotationDegrees,
            double scaleFactor,
            double extraElevation,
            bool flipNormal,
            Vector3d? helperXAxis)
        {
            return BuildPlacementTransformCore(
                hitPoint,
                hitNormal,
                rotationDegrees,
                scaleFactor,
                scaleFactor,
                scaleFactor,
                extraElevation,
                flipNormal,
                helperXAxis);
        }

        /// <summary>
        /// The three factors act along the rotated placement plane's X, Y and Z axes, not along
        /// world axes.
        /// </summary>
        public static Transform BuildPlacementTransformXY(
            Point3d hitPoint,
            Vector3d hitNormal,
            double rotationDegrees,
            double scaleFactorX,
            double scaleFactorY,
            double scaleFactorZ,
            double extraElevation,
            bool flipNormal,
            Vector3d? helperXAxis)
        {
            return BuildPlacementTransformCore(
                hitPoint,
                hitNormal,
                rotationDegrees,
                scaleFactorX,
                scaleFactorY,
                scaleFactorZ,
                extraElevation,
                flipNormal,
                helperXAxis);
        }

        private static Transform BuildPlacementTransformCore(
            Point3d hitPoint,
            Vector3d hitNormal,
            double rotationDegrees,
            double scaleFactorX,
            double scaleFactorY,
            double scaleFactorZ,
            double extraElevation,
            bool flipNormal,
            Vector3d? helperXAxis)
        {
            var surfaceNormal = hitNormal;
            // An invalid or near-zero normal falls back to world Z, so a plane can always be
            // built.
            if (!surfaceNormal.IsValid || surfaceNormal.IsTiny())
                surfaceNormal = Vector3d.ZAxis;

            surfaceNormal.Unitize();

            // In the old command, the normal direction is flipped before
            // calling PlaneToPlane(WorldXY -> plane). We keep the same
            // transform structure, but expose the flip explicitly so
            // organize uses the physically correct target frame.
            if (flipNormal)
                surfaceNormal = -surfaceNormal;

            // The offset is applied after the optional flip, so a positive elevation moves along
            // the normal that is actually used.
            var surfaceOrigin = hitPoint + (surfaceNormal * extraElevation);

            Plane placementPlane;

            // The helper axis is projected into the surface plane through two cross products. With
            // normal Z and helper (1,1,0), yAxis = Z × (1,1,0) = (-1,1,0) and xAxis = yAxis × Z =
            // (1,1,0), so X follows the helper's direction in the plane.
            if (helperXAxis.HasValue && helperXAxis.Value.IsValid && !helperXAxis.Value.IsTiny())
            {
                var helperX = helperXAxis.Value;
                var yAxis = Vector3d.CrossProduct(surfaceNormal, helperX);

                // A helper parallel to the normal gives a zero cross product, so the code uses the
                // world-aligned frame instead.
                if (yAxis.IsTiny())
                {
                    placementPlane = BuildWorldAlignedPlane(surfaceOrigin, surfaceNormal);
                }
                else
                {
                    yAxis.Unitize();
                    var xAxis = Vector3d.CrossProduct(yAxis, surfaceNormal);
                    xAxis.Unitize();
                    placementPlane = new Plane(surfaceOrigin, xAxis, yAxis);
                }
            }
            else
            {
                placementPlane = BuildWorldAlignedPlane(surfaceOrigin, surfaceNormal);
            }

            // If no valid plane can be made, identity is returned and the block stays where it is.
            if (!placementPlane.IsValid)
                return Transform.Identity;

            var transform = Transform.PlaneToPlane(Plane.WorldXY, placementPlane);
            var rotatedPlane = placementPlane;

            // Apply in the exact old order:
            // PlaneToPlane first, then rotation (ZAxis), then scale.
            if (Math.Abs(rotationDegrees) > 0.001)
            {
                // The rotation turns about the placement normal through the hit origin, so the
                // block spins in place on the surface.
                var rotation = Transform.Rotation(
                    RhinoMath.ToRadians(rotationDegrees),
                    placementPlane.ZAxis,
                    placementPlane.Origin);

                transform = rotation * transform;
                // The plane is rotated along with the transform so that the scale below stretches
                // along the block's rotated axes.
                rotatedPlane.Transform(rotation);
            }

            var scaleX = Math.Abs(scaleFactorX - 1.0) > 0.001;
            var scaleY = Math.Abs(scaleFactorY - 1.0) > 0.001;
            var scaleZ = Math.Abs(scaleFactorZ - 1.0) > 0.001;

            if (scaleX || scaleY || scaleZ)
            {
                // Scaling about rotatedPlane keeps the plane origin fixed, so the block grows or
                // shrinks around the hit point instead of drifting.
                var scale = Transform.Scale(rotatedPlane, scaleFactorX, scaleFactorY, scaleFactorZ);
                transform = scale * transform;
            }

            return transform;
        }

        /// <summary>
        /// For normal Z, Y = Z × X = world Y and X = Y × Z = world X, which yields world XY. When
        /// the normal is parallel to world X, the first cross product is tiny, so world Y is tried
        /// next.
        /// </summary>
        private static Plane BuildWorldAlignedPlane(Point3d origin, Vector3d normal)
        {
            var worldX = Vector3d.XAxis;
            var worldY = Vector3d.YAxis;

            var placementYAxis = Vector3d.CrossProduct(normal, worldX);
            if (placementYAxis.IsTiny())
                placementYAxis = Vector3d.CrossProduct(normal, worldY);

            if (placementYAxis.IsTiny())
                return new Plane(origin, normal);

            placementYAxis.Unitize();
            var placementXAxis = Vector3d.CrossProduct(placementYAxis, normal);
            placementXAxis.Unitize();

            return new Plane(origin, placementXAxis, placementYAxis);
        }

        public static Transform CreateMirrorTransformStatic(Plane mirrorPlane, Transform sourceTransform)
        {
            // The mirror is applied after the source transform, so it reflects the already placed
            // result across mirrorPlane.
            return Transform.Mirror(mirrorPlane) * sourceTransform;
        }
    }
}
