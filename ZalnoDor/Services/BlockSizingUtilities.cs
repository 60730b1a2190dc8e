/*
 * Measures a block instance along its own axes and picks or blends two such measurements.
 * GetBlockInstanceSize gets a plane from the instance transform through TryGetInstancePlane,
 * bounds the instance geometry in that plane, and returns the box's edge lengths. Each failure
 * falls back to the diagonal of the world bounding box carried by the BlockInstanceInfo, or to a
 * unit vector if that box is invalid. ComputeTargetSize then reduces two measured sizes to one,
 * either by choosing on volume or by averaging. All methods are static and hold no state; they
 * only write to the log.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using ZalnoDor.Core;
using ZalnoDor.Core.Logging;


namespace ZalnoDor.Services
{
    /// <summary>
    /// Utility methods for block sizing operations
    /// </summary>
    public static class BlockSizingUtilities
    {
        /// <summary>
        /// Get block instance dimensions in the block's local plane
        /// </summary>
        public static Vector3d GetBlockInstanceSize(BlockInstanceInfo info)
        {
            // A missing info or instance yields a unit size instead of an exception, so callers
            // always receive a usable vector.
            if (info == null || info.Instance == null)
                return new Vector3d(1, 1, 1);

            try
            {
                // Get the block's transformation plane
                if (!TryGetInstancePlane(info.Instance, out Plane blockPlane))
                {
                    LibraryLog.Warning("Failed to get instance plane, using bounding box diagonal");
                    // This fallback measures the world-aligned box, so a rotated instance reports
                    // world extents rather than lengths along its own axes.
                    return info.BoundingBox.IsValid ? info.BoundingBox.Diagonal : new Vector3d(1, 1, 1);
                }

                // Get the actual geometry bounding box in the block's local plane
                var geometry = info.Instance.Geometry;
                if (geometry == null)
                {
                    LibraryLog.Warning("Instance geometry is null, using bounding box diagonal");
                    return info.BoundingBox.IsValid ? info.BoundingBox.Diagonal : new Vector3d(1, 1, 1);
                }

                // Bounding in the instance plane expresses the box in that plane's frame, so the
                // Max-Min differences below are lengths along the instance's own axes rather than
                // world axes.
                var boundingBoxInBlockPlane = geometry.GetBoundingBox(blockPlane);

                if (!boundingBoxInBlockPlane.IsValid)
                {
                    LibraryLog.Warning("Invalid bounding box in local plane, using world bbox diagonal");
                    return info.BoundingBox.IsValid ? info.BoundingBox.Diagonal : new Vector3d(1, 1, 1);
                }

                // Calculate dimensions in the block's local plane
                var size = new Vector3d(
                    Math.Abs(boundingBoxInBlockPlane.Max.X - boundingBoxInBlockPlane.Min.X),
                    Math.Abs(boundingBoxInBlockPlane.Max.Y - boundingBoxInBlockPlane.Min.Y),
                    Math.Abs(boundingBoxInBlockPlane.Max.Z - boundingBoxInBlockPlane.Min.Z)
                );

                LibraryLog.Info($"Block instance size in local plane: X={size.X:F3}, Y={size.Y:F3}, Z={size.Z:F3}");

                return size;
            }
            catch (Exception ex)
            {
                // Any exception takes the same fallback as the explicit failure paths above.
                LibraryLog.Error($"Error computing block instance size: {ex.Message}");
                return info.BoundingBox.IsValid ? info.BoundingBox.Diagonal : new Vector3d(1, 1, 1);
            }
        }

        /// <summary>
        /// Extract the transformation plane from instance transform
        /// </summary>
        public static bool TryGetInstancePlane(InstanceObject instanceObject, out Plane plane)
        {
            // The plane stays Unset on every path that returns false.
            plane = Plane.Unset;

            if (instanceObject == null)
                return false;

            try
            {
                // Mapping the origin and the unit X and Y points through the transform gives the
                // images of the world axes, including any scale. For example, scaling by 2 and
                // moving to (5,0,0) sends (1,0,0) to (7,0,0), so xAxis is (2,0,0) before Unitize.
                var xform = instanceObject.InstanceXform;
                var origin = xform * Point3d.Origin;
                var pointX = xform * new Point3d(1, 0, 0);
                var pointY = xform * new Point3d(0, 1, 0);

                var xAxis = pointX - origin;
                var yAxis = pointY - origin;

                // Unitize fails on a zero-length axis, for example when the transform has zero
                // scale along X or Y.
                if (!xAxis.Unitize() || !yAxis.Unitize())
                {
                    LibraryLog.Warning("Invalid block plane axes");
                    return false;
                }

                plane = new Plane(origin, xAxis, yAxis);
                // The result is still checked because parallel X and Y images cannot form a valid
                // plane.
                return plane.IsValid;
            }
            catch (Exception ex)
            {
                LibraryLog.Error($"Error getting instance plane: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Compute target size based on selection option
        /// </summary>
        public static Vector3d ComputeTargetSize(Vector3d first, Vector3d second, SizeOption option)
        {
            // Any option other than First, Small or Big, including undefined enum values, averages
            // the two sizes.
            switch (option)
            {
                case SizeOption.First:
                    return first;
                case SizeOption.Small:
                    return GetSmallSize(first, second);
                case SizeOption.Big:
                    return GetBigSize(first, second);
                default:
                    return GetAverageSize(first, second);
            }
        }

        /// <summary>
        /// Get smallest size by volume
        /// </summary>
        public static Vector3d GetSmallSize(Vector3d first, Vector3d second)
        {
            // Volume is the absolute product of the components. With first (2,3,4) at volume 24
            // and second (1,1,10) at volume 10, this method returns second. On equal volumes it
            // returns first.
            var firstVolume = Math.Abs(first.X * first.Y * first.Z);
            var secondVolume = Math.Abs(second.X * second.Y * second.Z);
            return firstVolume <= secondVolume ? first : second;
        }

        /// <summary>
        /// Get biggest size by volume
        /// </summary>
        public static Vector3d GetBigSize(Vector3d first, Vector3d second)
        {
            var firstVolume = Math.Abs(first.X * first.Y * first.Z);
            var secondVolume = Math.Abs(second.X * second.Y * second.Z);
            // Because of >=, a tie returns first here as well, so Small and Big give the same
            // result when the volumes are equal.
            return firstVolume >= secondVolume ? first : second;
        }

        /// <summary>
        /// Get average of two sizes
        /// </summary>
        public static Vector3d GetAverageSize(Vector3d first, Vector3d second)
        {
            // The average is taken component by component and does not keep the volume. The sizes
            // (2,3,4) and (1,1,10) give (1.5,2,7), which has a volume of 21.
            return new Vector3d(
                (first.X + second.X) / 2.0,
                (first.Y + second.Y) / 2.0,
                (first.Z + second.Z) / 2.0
            );
        }

        /// <summary>
        /// Calculate volume of a vector size
        /// </summary>
        public static double GetVolume(Vector3d size)
        {
            return Math.Abs(size.X * size.Y * size.Z);
        }
    }
}
