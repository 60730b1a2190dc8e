/*
 * Declares the contract for pairing selected block instances by proximity, deriving a helper axis
 * and an optional mirror plane from two points, and building per-pair definitions for a placement
 * mode and size option.
 */
using System.Collections.Generic;
using ZalnoDor.Core;
using Rhino;
using Rhino.Geometry;

namespace BlockOnSurface
{
    public interface IBlockPairingService
    {
        IReadOnlyList<BlockPairInfo> PairByProximity(IReadOnlyList<BlockInstanceInfo> blocks);

        Vector3d ComputeHelperAxis(Point3d first, Point3d second);

        Plane? ComputeMirrorPlane(Brep surface, Point3d first, Point3d second);

        IReadOnlyList<PairDefinitionInfo> BuildPairDefinitions(
            RhinoDoc doc,
            IReadOnlyList<BlockInstanceInfo> blocks,
            PlacementMode mode,
            SizeOption sizeOption);
    }
}
