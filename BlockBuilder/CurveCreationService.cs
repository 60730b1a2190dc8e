/*
 * Builds Rhino curves from plain inputs. It returns null instead of a curve for non-positive
 * sizes, a line shorter than 0.001 or fewer than two polyline points.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace BlockBuilder
{
    /// <summary>
    /// Service for creating curve geometry: circles, rectangles, lines, polylines.
    /// </summary>
    public sealed class CurveCreationService : ICurveCreationService
    {
        public Curve CreateCircle(Plane plane, double radius)
        {
            if (radius <= 0) return null;
            return new Circle(plane, radius).ToNurbsCurve();
        }

        public Curve CreateRectangle(Plane plane, double width, double height)
        {
            if (width <= 0 || height <= 0) return null;
            var rect = new Rectangle3d(plane, width, height);
            return rect.ToNurbsCurve();
        }

        public Curve CreateLine(Point3d start, Point3d end)
        {
            // The 0.001 limit is a fixed distance, not the document tolerance.
            if (start.DistanceTo(end) < 0.001) return null;
            return new LineCurve(start, end);
        }

        public Curve CreatePolyline(IEnumerable<Point3d> points)
        {
            // Copying the points enumerates the sequence once; a null sequence throws here.
            var list = new List<Point3d>(points);
            if (list.Count < 2) return null;
            return new PolylineCurve(list);
        }
    }
}
