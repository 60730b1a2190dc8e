/*
 * Declares geometry operations: planar and revolved Breps from a curve, capping a Brep, mirroring
 * about a plane and rotating by an angle about a line axis.
 */
using Rhino;
using Rhino.Geometry;

namespace BlockBuilder
{
    /// <summary>
    /// Interface for geometry operation services.
    /// </summary>
    public interface IGeometryOperationService
    {
        Brep CreatePlanarSurface(Curve curve);
        Brep CreateRevolvedSurface(Curve curve, Line axis);
        Brep CapBrep(Brep brep);
        GeometryBase MirrorGeometry(GeometryBase geometry, Plane mirrorPlane);
        GeometryBase RotateGeometry(GeometryBase geometry, double angle, Line axis);
    }
}
