/*
 * Declares how basic curves are made: circles and rectangles on a plane, lines between two points,
 * and polylines through a sequence of points.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace BlockBuilder
{
    /// <summary>
    /// Interface for curve creation services.
    /// </summary>
    public interface ICurveCreationService
    {
        Curve CreateCircle(Plane plane, double radius);
        Curve CreateRectangle(Plane plane, double width, double height);
        Curve CreateLine(Point3d start, Point3d end);
        Curve CreatePolyline(IEnumerable<Point3d> points);
    }
}
