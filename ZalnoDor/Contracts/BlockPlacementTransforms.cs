/*
 * Carries what is needed to place a block at a surface hit: the point and normal, plus rotation,
 * scale, extra elevation, a flip flag and an optional X axis. FromConfig reads config.Rotation as
 * radians and stores degrees, so a rotation of π/2 becomes RotationDegrees 90.
 */
using Rhino;
using Rhino.Geometry;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Request data for calculating placement transforms.
    /// </summary>
    public sealed class PlacementTransformRequest
    {
        public Point3d HitPoint { get; set; }
        public Vector3d HitNormal { get; set; }
        public double RotationDegrees { get; set; }
        /// <summary>
        /// Defaults to 1.0 so that a request built without a config keeps the block at its own size
        /// rather than scaling it to zero.
        /// </summary>
        public double ScaleFactor { get; set; } = 1.0;
        public double ExtraElevation { get; set; }
        public bool FlipNormal { get; set; }
        /// <summary>
        /// Nullable, and FromConfig never sets it, so requests built from a config always carry
        /// null here.
        /// </summary>
        public Vector3d? HelperXAxis { get; set; }

        public PlacementTransformRequest() { }

        public PlacementTransformRequest(Point3d hitPoint, Vector3d hitNormal)
        {
            HitPoint = hitPoint;
            HitNormal = hitNormal;
        }

        /// <summary>
        /// Creates a request using values from a placement config.
        /// </summary>
        public static PlacementTransformRequest FromConfig(
            Point3d hitPoint,
            Vector3d hitNormal,
            IBlockPlacementConfig config)
        {
            // Only RotationDegrees is converted; Scale, Elevation and FlipNormal are copied as
            // they are.
            return new PlacementTransformRequest
            {
                HitPoint = hitPoint,
                HitNormal = hitNormal,
                RotationDegrees = RhinoMath.ToDegrees(config.Rotation),
                ScaleFactor = config.Scale,
                ExtraElevation = config.Elevation,
                FlipNormal = config.FlipNormal
            };
        }
    }
}
