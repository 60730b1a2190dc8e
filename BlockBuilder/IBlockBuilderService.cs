/*
 * Declares a service for building a block from geometry around a base point, checking geometry
 * beforehand with an error message, and handing out the BlockBuilderPanel.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace BlockBuilder
{
    /// <summary>
    /// Interface for block builder services.
    /// </summary>
    public interface IBlockBuilderService
    {
        Guid BuildBlock(string name, IEnumerable<GeometryBase> geometry, Point3d basePoint);
        bool ValidateForBlock(IEnumerable<GeometryBase> geometry, out string error);
        BlockBuilderPanel GetPanel();
    }
}
