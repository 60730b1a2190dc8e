/*
 * Holds the inputs for moving a view's camera toward a point: the target, the look and orientation
 * directions, a duration in milliseconds and a distance.
 */
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using ZalnoDor.Core;
using ZalnoDor.Services;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Request data for camera animation.
    /// </summary>
    public sealed class CameraAnimationRequest
    {
        public RhinoView View { get; set; }
        public Point3d TargetPoint { get; set; }
        public Vector3d LookDirection { get; set; }
        public Vector3d OrientationDirection { get; set; }
        /// <summary>
        /// Duration defaults to 1000 ms and distance to 5.0 unless the caller overrides them.
        /// </summary>
        public int DurationMs { get; set; } = 1000;
        public double TargetDistance { get; set; } = 5.0;

        public CameraAnimationRequest() { }

        public CameraAnimationRequest(RhinoView view, Point3d targetPoint, Vector3d lookDirection)
        {
            View = view;
            TargetPoint = targetPoint;
            LookDirection = lookDirection;
            // Only this constructor sets the world Z axis here; the parameterless one leaves
            // OrientationDirection as the zero vector.
            OrientationDirection = Vector3d.ZAxis;
        }
    }
}
