/*
 * Geometry helpers for picking on breps. They turn a screen point into a surface point and normal,
 * snap to the nearest open edge, build an edge-aligned plane, flip a plane's normal, compose
 * plane-based placement transforms, and relate a circle to a bounding box. The explicit interface
 * members wrap the public static Try methods, returning result objects built with Ok or Failed, or
 * nullable values. TryGetEdgeAlignedPlane and TryGetEdgeSnapIndicator both depend on
 * TryGetEdgeSnapResult, whose snap distance comes from the active document's tolerance. BrepRayHit
 * bundles a point, a normal and a component index with a validity flag fixed at construction.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using ZalnoDor.Contracts;
using Point = System.Drawing.Point;

namespace ZalnoDor.Services
{
    public sealed class BrepGeometryService : IBrepGeometryService
    {
        public static IBrepGeometryService Instance { get; } = new BrepGeometryService();

        /// <summary>
        /// These explicit implementations are reachable only through IBrepGeometryService; code
        /// holding the class type calls the public static methods directly.
        /// </summary>
        Brep IBrepGeometryService.ShrinkThenUntrimFace(BrepFace face)
        {
            return ShrinkThenUntrimFace(face);
        }

        BrepRayHit IBrepGeometryService.GetClosestPointOnBrep(RhinoViewport viewport, Point windowPoint, Brep brep)
        {
            return TryGetClosestPointOnBrep(viewport, windowPoint, brep);
        }

        bool IBrepGeometryService.TryFlipPlaneNormal(ref Plane plane)
        {
            return TryFlipPlaneNormal(ref plane);
        }

        Transform IBrepGeometryService.BuildTransformFromPlane(Plane plane, double rotationDegrees, double scaleFactor)
        {
            return BuildTransformFromPlane(plane, rotationDegrees, scaleFactor);
        }

        EdgeAlignedPlaneResult IBrepGeometryService.GetEdgeAlignedPlane(Brep brep, Point3d cursorPoint, Vector3d preferredNormal)
        {
            if (TryGetEdgeAlignedPlane(brep, cursorPoint, preferredNormal, out var plane))
                return EdgeAlignedPlaneResult.Ok(plane);

            return EdgeAlignedPlaneResult.Failed();
        }

        EdgeSnapResult IBrepGeometryService.GetEdgeSnapResult(Brep brep, Point3d nearPoint)
        {
            if (TryGetEdgeSnapResult(brep, nearPoint, out var snappedPoint, out var edgeTangent))
                return EdgeSnapResult.Ok(snappedPoint, edgeTangent);

            return EdgeSnapResult.Failed();
        }

        EdgeSnapIndicatorResult IBrepGeometryService.GetEdgeSnapIndicator(Brep brep, Point3d nearPoint)
        {
            if (TryGetEdgeSnapIndicator(brep, nearPoint, out var indicator))
                return EdgeSnapIndicatorResult.Ok(indicator);

            return EdgeSnapIndicatorResult.Failed();
        }
        System.Nullable<double> IBrepGeometryService.GetBlockDataScale(Curve curve, BoundingBox bounds)
        {
            return TryGetBlockDataScale(curve, bounds);
        }

        System.Nullable<Point3d> IBrepGeometryService.GetCurveCenter(Curve curve)
        {
            return TryGetCurveCenter(curve);
        }

        /// <summary>
        /// Returns the face as a single-face brep, with its surface shrunk close to the trims. A
        /// trimmed face is then replaced by its whole underlying surface, which drops the trims. It
        /// returns null for a null face or an invalid duplicate.
        /// </summary>
        public static Brep ShrinkThenUntrimFace(BrepFace face)
        {
            if (face == null)
                return null;

            try
            {
                var duplicate = face.DuplicateFace(false);
                if (duplicate == null || !duplicate.IsValid)
                    return null;

                // Shrinking first makes the untrimmed surface produced below cover roughly the
                // trimmed region rather than the full original surface.
                duplicate.Faces.ShrinkFaces();

                if (duplicate.IsValid && duplicate.Faces.Count > 0)
                {
                    var shrunkFace = duplicate.Faces[0];
                    // IsSurface is true for an untrimmed face, so the surface-to-brep conversion
                    // only happens when trims exist.
                    if (!shrunkFace.IsSurface)
                    {
                        var surface = shrunkFace.UnderlyingSurface();
                        if (surface != null)
                        {
                            var surfaceBrep = surface.ToBrep();
                            if (surfaceBrep != null && surfaceBrep.IsValid)
                                return surfaceBrep;
                        }
                    }

                    return duplicate;
                }

                // If shrinking left the brep invalid or without faces, the duplicate is still
                // returned as it is.
                return duplicate;
            }
            catch
            {
                // On an exception the caller gets an unshrunk copy of the face.
                return face.DuplicateFace(false);
            }
        }

        /// <summary>
        /// This does not intersect the view ray with the brep. It takes the midpoint of the frustum
        /// line through the window point and returns the brep point closest to that midpoint.
        /// </summary>
        public static BrepRayHit TryGetClosestPointOnBrep(RhinoViewport viewport, Point wp, Brep brep)
        {
            if (viewport == null || brep == null)
                return null;

            try
            {
                if (!viewport.GetFrustumLine(wp.X, wp.Y, out var worldRay))
                    return null;

                var mid = worldRay.PointAt(0.5);
                // A maximum distance of double.MaxValue means any closest point is accepted,
                // however far it is from the line.
                if (!brep.ClosestPoint(mid, out var point, out var componentIndex, out _, out _, double.MaxValue, out var normal))
                    return null;

                if (!normal.IsValid || normal.IsTiny())
                    normal = Vector3d.ZAxis;
                else
                    normal.Unitize();

                var direction = worldRay.Direction;
                // A normal whose dot product with the line direction is positive points along the
                // view line, so it is reversed to face back toward the line's start.
                if (direction.IsValid && normal * direction > 0)
                    normal = -normal;

                return new BrepRayHit(point, normal, componentIndex);
            }
            catch
            {
                // Exceptions return null rather than BrepRayHit.Invalid, so callers must check for
                // null.
                return null;
            }
        }

        /// <summary>
        /// Reverses Z, keeps X, and rebuilds Y so the frame stays right-handed. For WorldXY, Z
        /// becomes (0,0,-1), Y = Z × X = (0,-1,0), and X = Y × Z = (1,0,0), so only Y and Z change
        /// sign.
        /// </summary>
        public static bool TryFlipPlaneNormal(ref Plane plane)
        {
            if (!plane.IsValid)
                return false;

            var desiredZ = -plane.ZAxis;
            var desiredX = plane.XAxis;
            var desiredY = Vector3d.CrossProduct(desiredZ, desiredX);

            if (desiredY.IsTiny())
                desiredY = plane.YAxis;

            if (!desiredY.Unitize())
                return false;

            desiredX = Vector3d.CrossProduct(desiredY, desiredZ);
            if (!desiredX.Unitize())
                return false;

            plane = new Plane(plane.Origin, desiredX, desiredY);
            return plane.IsValid;
        }

        public static Transform BuildTransformFromPlane(Plane plane, double rotationDegrees, double scaleFactor)
        {
            return BuildTransformFromPlaneXYZ(plane, rotationDegrees, scaleFactor, scaleFactor, scaleFactor);
        }

        /// <summary>
        /// Follows the same steps as the placement core in BlockTransformService, with two
        /// differences. Any non-zero rotation is applied, and the scale tolerance is 1e-9. An
        /// invalid plane returns Transform.Unset, not identity.
        /// </summary>
        public static Transform BuildTransformFromPlaneXYZ(Plane plane, double rotationDegrees, double scaleFactorX, double scaleFactorY, double scaleFactorZ)
        {
            if (!plane.IsValid)
                return Transform.Unset;

            var xform = Transform.PlaneToPlane(Plane.WorldXY, plane);
            var finalPlane = plane;

            if (Math.Abs(rotationDegrees) > 0.0)
            {
                var rotation = Transform.Rotation(
                    RhinoMath.ToRadians(rotationDegrees),
                    plane.ZAxis,
                    plane.Origin);
                xform = rotation * xform;
                finalPlane.Transform(rotation);
            }

            var hasScale = Math.Abs(scaleFactorX - 1.0) > 1e-9 ||
                          Math.Abs(scaleFactorY - 1.0) > 1e-9 ||
                          Math.Abs(scaleFactorZ - 1.0) > 1e-9;

            if (hasScale)
            {
                var scale = Transform.Scale(finalPlane, scaleFactorX, scaleFactorY, scaleFactorZ);
                xform = scale * xform;
            }

            return xform;
        }

        /// <summary>
        /// Succeeds only when an open edge lies within the snap threshold. The plane origin is the
        /// brep point closest to the cursor, X runs along that edge's tangent and Z along the
        /// surface normal.
        /// </summary>
        public static bool TryGetEdgeAlignedPlane(Brep brep, Point3d cursorPoint, Vector3d preferredNormal, out Plane plane)
        {
            plane = Plane.Unset;

            if (brep == null || !brep.IsValid)
                return false;

            if (!TryGetEdgeSnapResult(brep, cursorPoint, out var snappedPoint, out var edgeTangent))
                return false;

            if (!brep.ClosestPoint(cursorPoint, out var pointOnBrep, out _, out _, out _, double.MaxValue, out var normal))
                return false;

            if (!normal.IsValid || normal.IsTiny())
                normal = Vector3d.ZAxis;

            if (preferredNormal.IsValid && !preferredNormal.IsTiny())
            {
                var preferred = preferredNormal;
                preferred.Unitize();
                // The surface normal is reversed when it points against the preferred normal, so
                // the plane's Z follows the caller's side.
                if (normal * preferred < 0)
                    normal = -normal;
            }

            normal.Unitize();

            // This removes the normal component of the tangent: t - (t·n)n. With n = Z and t =
            // (1,0,1)/√2, the result is (1/√2,0,0), which becomes (1,0,0) after Unitize.
            var tangent = edgeTangent - (edgeTangent * normal) * normal;
            if (tangent.IsTiny())
                tangent = edgeTangent;

            tangent.Unitize();

            var xAxis = tangent;
            var zAxis = normal;
            var yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            // A tangent parallel to the normal makes Y vanish, so world X is used as the trial X
            // axis instead.
            if (yAxis.IsTiny())
            {
                xAxis = Vector3d.XAxis;
                yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            }
            yAxis.Unitize();
            xAxis = Vector3d.CrossProduct(yAxis, zAxis);
            xAxis.Unitize();

            plane = new Plane(pointOnBrep, xAxis, yAxis);
            return plane.IsValid;
        }

        public static bool TryGetEdgeSnapResult(Brep brep, Point3d nearPoint, out Point3d snappedPoint, out Vector3d edgeTangent)
        {
            snappedPoint = Point3d.Unset;
            edgeTangent = Vector3d.Unset;

            if (brep == null || !brep.IsValid || brep.Edges == null || brep.Edges.Count == 0)
                return false;

            // The snap threshold is 100 times the model tolerance, but never less than 2. A
            // tolerance of 0.001 gives 2, 0.1 gives 10, and no active document gives 2.
            var snapThreshold = Math.Max((RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01) * 100.0, 2.0);

            var bestDistance = double.MaxValue;
            var bestPoint = Point3d.Unset;
            var bestTangent = Vector3d.Unset;
            BrepEdge bestEdge = null;
            var bestT = 0.0;

            try
            {
                foreach (var edge in brep.Edges)
                {
                    // Closed edges, such as a full circle, are skipped and can never be snapped
                    // to.
                    if (edge == null || edge.IsClosed)
                        continue;

                    if (!edge.ClosestPoint(nearPoint, out var t))
                        continue;

                    var pointOnEdge = edge.PointAt(t);
                    if (!pointOnEdge.IsValid)
                        continue;

                    var distance = pointOnEdge.DistanceTo(nearPoint);
                    // The strict comparison means the first of several equally close edges wins.
                    if (distance >= bestDistance)
                        continue;

                    bestDistance = distance;
                    bestPoint = pointOnEdge;
                    bestEdge = edge;
                    bestT = t;
                }
            }
            catch
            {
                // An exception on any edge abandons the whole search, even if earlier edges had
                // matched.
                return false;
            }

            if (!bestPoint.IsValid || bestEdge == null)
                return false;

            if (bestDistance > snapThreshold)
                return false;

            // The tangent is evaluated at the stored parameter of the winning edge, after the
            // threshold check has passed.
            bestTangent = bestEdge.TangentAt(bestT);
            if (!bestTangent.IsValid || bestTangent.IsTiny())
                return false;

            bestTangent.Unitize();
            snappedPoint = bestPoint;
            edgeTangent = bestTangent;
            return true;
        }

        public static bool TryGetEdgeSnapIndicator(Brep brep, Point3d nearPoint, out Line indicator)
        {
            indicator = Line.Unset;

            if (!TryGetEdgeSnapResult(brep, nearPoint, out var snappedPoint, out var edgeTangent))
                return false;

            // The indicator is a fixed 2 model units long, centred on the snapped point,
            // regardless of zoom.
            const double indicatorHalfLength = 1.0;
            var start = snappedPoint - (edgeTangent * indicatorHalfLength);
            var end = snappedPoint + (edgeTangent * indicatorHalfLength);
            indicator = new Line(start, end);
            return indicator.IsValid;
        }
        /// <summary>
        /// Returns the larger XY extent of the bounds divided by the circle's diameter. Bounds 10
        /// by 4 with radius 2.5 give 10 / 5 = 2. Z is ignored, and a curve that is not a circle
        /// yields null.
        /// </summary>
        public static double? TryGetBlockDataScale(Curve curve, BoundingBox bounds)
        {
            if (curve == null || !bounds.IsValid)
                return null;

            if (!curve.TryGetCircle(out var circle) || circle.Radius <= 1e-12)
                return null;

            var diagonal = bounds.Diagonal;
            var maxExtent = Math.Max(Math.Abs(diagonal.X), Math.Abs(diagonal.Y));
            if (maxExtent <= 1e-12)
                return null;

            var scale = maxExtent / (2.0 * circle.Radius);
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 1e-12)
                return null;

            return scale;
        }

        /// <summary>
        /// A circle yields its true centre. Any other curve yields the centre of its bounding box,
        /// which is not the same as its centroid.
        /// </summary>
        public static Point3d? TryGetCurveCenter(Curve curve)
        {
            if (curve == null)
                return null;

            if (curve.TryGetCircle(out var circle))
                return circle.Center;

            var bounds = curve.GetBoundingBox(true);
            if (!bounds.IsValid)
                return null;

            return bounds.Center;
        }
    }

    /// <summary>
    /// Holds one surface pick. IsValid considers only the point and normal, not the component
    /// index.
    /// </summary>
    public sealed class BrepRayHit
    {
        public Point3d Point { get; }
        public Vector3d Normal { get; }
        public ComponentIndex ComponentIndex { get; }
        public bool IsValid { get; }

        public BrepRayHit(Point3d point, Vector3d normal, ComponentIndex componentIndex)
        {
            Point = point;
            Normal = normal;
            ComponentIndex = componentIndex;
            IsValid = point.IsValid && normal.IsValid;
        }

        /// <summary>
        /// Each read of this property creates a new instance with unset values, whose IsValid is
        /// therefore false.
        /// </summary>
        public static BrepRayHit Invalid => new BrepRayHit(Point3d.Unset, Vector3d.Unset, ComponentIndex.Unset);
    }
}
