using Rhino.Geometry;

namespace BlockOnSurface
{
    /// <summary>
    /// Builds placement transforms from point, normal, and rotation parameters.
    /// </summary>
    public interface IPlacementTransformService
    {
        /// <summary>
        /// Takes the rotation in degrees, not radians.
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
        /// Takes the base placement, so the mirror is derived from that transform rather than built
        /// from scratch.
        /// </summary>
        Transform ComputeMirrorTransform(Plane mirrorPlane, Transform baseTransform);
    }
}
