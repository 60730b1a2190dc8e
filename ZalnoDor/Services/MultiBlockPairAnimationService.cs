using System;
using ZalnoDor.Contracts;
using ZalnoDor.Core.Logging;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Provides geometry-aware camera animation for multi-block pair navigation.
    /// Calculates and animates to the mid-point between the two block placement points,
    /// positioning the camera to view both blocks from the surface normal.
    /// Thread-safe singleton implementation.
    /// </summary>
    public sealed class MultiBlockPairAnimationService : IMultiBlockPairAnimationService
    {
        /// <summary>
        /// Lazy&lt;T&gt; with its default thread-safety mode runs the factory once, even when
        /// several threads read Instance first.
        /// </summary>
        private static readonly Lazy<MultiBlockPairAnimationService> s_instance =
            new Lazy<MultiBlockPairAnimationService>(() => new MultiBlockPairAnimationService());

        public static MultiBlockPairAnimationService Instance => s_instance.Value;

        private MultiBlockPairAnimationService()
        {
            // Thread-safe singleton
        }

        /// <summary>
        /// Interface callers reach the same core as the static overload, but they must pass the
        /// normal and the duration themselves because this signature has no defaults.
        /// </summary>
        bool IMultiBlockPairAnimationService.AnimateToPairMidPoint(
            Rhino.RhinoDoc doc,
            Point3d firstPoint,
            Point3d secondPoint,
            Vector3d pairSize,
            Brep brep,
            Vector3d? overrideNormal,
            int durationMs)
        {
            return AnimateToPairMidPointCore(doc, firstPoint, secondPoint, pairSize, brep, overrideNormal, durationMs);
        }

        /// <summary>
        /// Animates the camera to focus on the mid-point between two block placement points.
        /// The camera is oriented to look at the pair from the specified surface normal,
        /// with the view sized to encompass both blocks plus some margin.
        /// </summary>
        /// <param name="doc">Target Rhino document.</param>
        /// <param name="firstPoint">First block placement point in world space.</param>
        /// <param name="secondPoint">Second block placement point in world space.</param>
        /// <param name="pairSize">The size vector of the block pair (bounding box).</param>
        /// <param name="brep">Optional target brep for surface normal lookup if overrideNormal is null.</param>
        /// <param name="overrideNormal">Optional override normal for camera orientation.</param>
        /// <param name="durationMs">Animation duration in milliseconds.</param>
        /// <returns>True if animation was started successfully, otherwise false.</returns>
        public static bool AnimateToPairMidPoint(
            Rhino.RhinoDoc doc,
            Point3d firstPoint,
            Point3d secondPoint,
            Vector3d pairSize,
            Brep brep,
            Vector3d? overrideNormal = null,
            int durationMs = 600)
        {
            return AnimateToPairMidPointCore(doc, firstPoint, secondPoint, pairSize, brep, overrideNormal, durationMs);
        }

        /// <summary>
        /// Returns false without a document or an active view; otherwise it returns whatever the
        /// camera animation returns.
        /// </summary>
        private static bool AnimateToPairMidPointCore(
            Rhino.RhinoDoc doc,
            Point3d firstPoint,
            Point3d secondPoint,
            Vector3d pairSize,
            Brep brep,
            Vector3d? overrideNormal,
            int durationMs)
        {
            if (doc == null) return false;

            var view = doc.Views?.ActiveView;
            if (view == null) return false;

            // Calculate mid point between the two block placement points
            var midPoint = (firstPoint + secondPoint) / 2.0;

            // Get the pair direction vector (from first to second block)
            var pairDirection = secondPoint - firstPoint;
            // Coincident placement points give a zero vector, so the X axis keeps a usable
            // orientation for the camera's up vector.
            if (!pairDirection.IsValid || pairDirection.IsTiny())
            {
                pairDirection = Vector3d.XAxis;
            }

            // Determine the view direction (normal to the pair)
            // If override normal provided, use it; otherwise try to get from brep; fallback to Z-axis
            Vector3d viewDirection;
            // An override wins even when a brep is supplied. It is not unitized here; the camera
            // animation unitizes it.
            if (overrideNormal.HasValue)
            {
                viewDirection = overrideNormal.Value;
            }
            else if (brep != null)
            {
                // The mid point may lie off a curved surface, so the normal comes from the nearest
                // point on the brep.
                viewDirection = GetBrepNormalAtPoint(brep, midPoint);
            }
            else
            {
                // Default to Z-up if no brep or normal provided
                viewDirection = Vector3d.ZAxis;
            }

            // Ensure the direction is valid
            if (!viewDirection.IsValid || viewDirection.IsTiny())
            {
                viewDirection = Vector3d.ZAxis;
            }

            // Calculate a distance that encompasses the pair with reasonable margin
            // Use the length of the size vector times a margin factor
            double viewDistance = pairSize.Length * 3.0;
            // The distance is three times the pair's diagonal, with a floor of 15. For example,
            // size (4,3,0) has length 5 and gives 15, and (10,0,0) gives 30. Any diagonal under 5,
            // including a zero size, uses the floor.
            if (viewDistance < 15.0)
            {
                viewDistance = 15.0; // Minimum reasonable distance
            }

            // Animate camera to look at the mid point from the calculated direction
            return CameraAnimationService.AnimateCameraToPoint(
                view,
                midPoint,
                viewDirection,
                pairDirection,
                durationMs,
                viewDistance);
        }

        /// <summary>
        /// Gets a valid surface normal at a point on a brep.
        /// Falls back to Z-axis if the normal cannot be determined.
        /// </summary>
        private static Vector3d GetBrepNormalAtPoint(Brep brep, Point3d point)
        {
            if (brep == null || !brep.IsValid)
            {
                return Vector3d.ZAxis;
            }

            // Find the closest point on the brep
            if (brep.ClosestPoint(point, out Point3d closestPoint, out ComponentIndex componentIndex,
                out double u, out double v, 100.0, out Vector3d normal))
            {
                // This is reached only when a brep point lies within 100 units of the mid point;
                // beyond that the lookup fails and Z is used.
                if (normal.IsValid && !normal.IsTiny())
                {
                    normal.Unitize();
                    return normal;
                }

                // Try to get normal from the brep face directly using the parameter values
                int faceIndex = componentIndex.ComponentIndexType == ComponentIndexType.BrepFace
                    ? componentIndex.Index
                    : -1;

                // A face index exists only when the closest point falls on a face; edge and vertex
                // hits go to the Z fallback.
                if (faceIndex >= 0 && faceIndex < brep.Faces.Count)
                {
                    var face = brep.Faces[faceIndex];
                    if (face != null)
                    {
                        Vector3d faceNormal = face.NormalAt(u, v);
                        if (faceNormal.IsValid && !faceNormal.IsTiny())
                        {
                            faceNormal.Unitize();
                            return faceNormal;
                        }
                    }
                }
            }

            // Fallback to Z-axis
            return Vector3d.ZAxis;
        }
    }
}
