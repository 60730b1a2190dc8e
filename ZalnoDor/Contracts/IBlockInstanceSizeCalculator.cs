/*
 * Declares ways to measure a block instance's size and to read its plane, center and base point.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using ZalnoDor.Core;
using ZalnoDor.Services;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Interface for block instance size calculation.
    /// </summary>
    public interface IBlockInstanceSizeCalculator
    {
        Vector3d GetBlockInstanceSize(BlockInstanceInfo info);
        Vector3d GetBlockInstanceSize(RhinoDoc doc, RhinoObject obj);
        Vector3d GetBlockInstanceSize(RhinoDoc doc, Guid instanceId);
        /// <summary>
        /// The plane is offered both as a Result and in the Try/out style, so callers can choose
        /// either error style.
        /// </summary>
        Result<Plane> GetInstancePlane(InstanceObject instance);
        bool TryGetInstancePlane(InstanceObject instance, out Plane plane);
        Point3d GetInstanceCenter(InstanceObject instance);
        Point3d GetInstanceBasePoint(InstanceObject instance);
    }
}
