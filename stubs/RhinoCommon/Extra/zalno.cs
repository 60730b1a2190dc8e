// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// The camera of the one plan view: it looks down at its target, which becomes the view's centre.
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class RhinoView
    {
        public void Redraw() { }
    }

    public partial class RhinoViewport
    {
        Point3d _cameraLocation = Point3d.Unset;

        public Point3d CameraTarget => _center;

        public Point3d CameraLocation => _cameraLocation.IsValid ? _cameraLocation : _center + Vector3d.ZAxis;

        public Vector3d CameraUp { get; set; } = Vector3d.YAxis;

        public bool SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            if (!targetLocation.IsValid || !cameraLocation.IsValid) return false;
            _center = targetLocation;
            _cameraLocation = cameraLocation;
            return true;
        }
    }
}
