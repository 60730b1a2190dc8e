/*
 * Holds immutable result objects for edge snapping, edge-aligned planes and snap indicator lines.
 * Each type has a private constructor and only Ok and Failed factories, so Success is true only
 * together with a real value. Failed fills in the Unset value, so callers must check Success
 * before using the geometry.
 */
using Rhino.Geometry;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Holds a snapped point together with the edge tangent at that point.
    /// </summary>
    public sealed class EdgeSnapResult
    {
        public bool Success { get; private set; }
        public Point3d SnappedPoint { get; private set; }
        public Vector3d EdgeTangent { get; private set; }

        private EdgeSnapResult(bool success, Point3d snappedPoint, Vector3d edgeTangent)
        {
            Success = success;
            SnappedPoint = snappedPoint;
            EdgeTangent = edgeTangent;
        }

        public static EdgeSnapResult Ok(Point3d snappedPoint, Vector3d edgeTangent)
        {
            return new EdgeSnapResult(true, snappedPoint, edgeTangent);
        }

        public static EdgeSnapResult Failed()
        {
            // Both values are Unset, so using them without checking Success yields invalid
            // geometry.
            return new EdgeSnapResult(false, Point3d.Unset, Vector3d.Unset);
        }
    }

    public sealed class EdgeAlignedPlaneResult
    {
        public bool Success { get; private set; }
        public Plane Plane { get; private set; }

        private EdgeAlignedPlaneResult(bool success, Plane plane)
        {
            Success = success;
            Plane = plane;
        }

        public static EdgeAlignedPlaneResult Ok(Plane plane)
        {
            return new EdgeAlignedPlaneResult(true, plane);
        }

        public static EdgeAlignedPlaneResult Failed()
        {
            // Plane.Unset marks the failure case and is not a usable plane.
            return new EdgeAlignedPlaneResult(false, Plane.Unset);
        }
    }

    public sealed class EdgeSnapIndicatorResult
    {
        public bool Success { get; private set; }
        public Line Indicator { get; private set; }

        private EdgeSnapIndicatorResult(bool success, Line indicator)
        {
            Success = success;
            Indicator = indicator;
        }

        public static EdgeSnapIndicatorResult Ok(Line indicator)
        {
            return new EdgeSnapIndicatorResult(true, indicator);
        }

        public static EdgeSnapIndicatorResult Failed()
        {
            // Line.Unset means there is no indicator to draw.
            return new EdgeSnapIndicatorResult(false, Line.Unset);
        }
    }
}
