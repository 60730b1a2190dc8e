/*
 * Declares the contract for inserting a block definition into a document under a transform,
 * optionally with a mirrored copy, then setting placement attributes on an instance or deleting it
 * by id.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BlockOnSurface
{
    public interface IBlockPlacementService
    {
        Guid PlaceBlock(RhinoDoc doc, InstanceDefinition definition, Transform transform);

        /// <summary>
        /// The mirror plane may be null, and a separate flag turns mirroring on or off.
        /// </summary>
        PlacementStrategyResult PlaceBlockWithMirror(
            RhinoDoc doc,
            InstanceDefinition definition,
            Transform transform,
            Plane? mirrorPlane,
            bool mirrorEnabled);

        void ApplyPlacementAttributes(RhinoDoc doc, Guid instanceId);
        bool DeleteInstance(RhinoDoc doc, Guid instanceId);
    }
}
