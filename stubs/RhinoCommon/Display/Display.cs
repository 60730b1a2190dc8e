// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// There is no renderer: draw calls draw nothing. The one view looks down on the world XY plane.
using System;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { RoundControlPoint }

    public partial class DisplayPipeline
    {
        public void DrawLine(Line line, Color color, int thickness) { }
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawDottedLine(Point3d from, Point3d to, Color color) { }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height) { }
        public void Draw2dText(string text, Color color, Point3d worldCoordinate, bool middleJustified, int height) { }
    }

    public partial class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport) => Viewport = viewport;

        public DisplayPipeline Display { get; } = new DisplayPipeline();
        public RhinoViewport Viewport { get; }
    }

    public partial class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
    }

    // Plan (top) parallel projection on a 1000 x 800 pixel window, at first one world unit per pixel with the
    // world origin at the window's centre: window X grows with world X, window Y against world Y; rays run
    // down the world Z axis.
    public partial class RhinoViewport
    {
        const double Width = 1000, Height = 800, Depth = 1.0e5;
        Point3d _center = Point3d.Origin;
        double _unitsPerPixel = 1;

        public Point2d WorldToClient(Point3d worldPoint) => new Point2d(
            Width / 2 + (worldPoint.X - _center.X) / _unitsPerPixel,
            Height / 2 - (worldPoint.Y - _center.Y) / _unitsPerPixel);

        public Line ClientToWorld(System.Drawing.Point clientPoint)
        {
            GetFrustumLine(clientPoint.X, clientPoint.Y, out var line);
            return line;
        }

        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            double x = _center.X + (screenX - Width / 2) * _unitsPerPixel;
            double y = _center.Y - (screenY - Height / 2) * _unitsPerPixel;
            worldLine = new Line(new Point3d(x, y, Depth), new Point3d(x, y, -Depth));
            return true;
        }

        // Centres the box and fits its XY extent into the window with a 10% margin.
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            _center = box.Center;
            var size = box.Diagonal;
            _unitsPerPixel = Math.Max(Math.Max(size.X / Width, size.Y / Height) * 1.1, 1.0e-6);
            return true;
        }
    }
}
