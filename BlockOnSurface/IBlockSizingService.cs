/*
 * Declares the contract for measuring instance sizes, combining two sizes by a size option,
 * turning a size into a token, and reading an instance plane.
 */
using Rhino.DocObjects;
using Rhino.Geometry;
using ZalnoDor.Core;

namespace BlockOnSurface
{
    public interface IBlockSizingService
    {
        Vector3d GetBlockInstanceSize(InstanceObject instance);

        Vector3d ComputeTargetSize(Vector3d first, Vector3d second, SizeOption option);

        string ComputeSizeToken(Vector3d size);

        bool TryGetInstancePlane(InstanceObject instance, out Plane plane);
    }
}
