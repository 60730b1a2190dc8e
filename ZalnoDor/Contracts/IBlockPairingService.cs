/*
 * Declares how block instances are grouped into pairs by distance, how an automatic pairing
 * distance is computed, how pairs are checked, and which blocks remain unpaired.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using ZalnoDor.Core;
using ZalnoDor.Services;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Interface for block pairing operations.
    /// </summary>
    public interface IBlockPairingService
    {
        /// <summary>
        /// Takes ids and a maximum distance; the next overload takes instances directly.
        /// </summary>
        IReadOnlyList<BlockPairTuple> PairByProximity(
            RhinoDoc doc,
            IEnumerable<Guid> blockIds,
            double maxDistance);

        IReadOnlyList<BlockPairTuple> PairInstancesByProximity(
            RhinoDoc doc,
            IEnumerable<InstanceObject> instances,
            double maxDistance);

        /// <summary>
        /// Unlike the other two overloads, this one takes no document and no distance.
        /// </summary>
        IReadOnlyList<BlockPairTuple> PairByProximity(
            IEnumerable<BlockInstanceInfo> blocks);

        /// <summary>
        /// Returns a double, so its result can be passed as the maxDistance of the id-based
        /// PairByProximity.
        /// </summary>
        double ComputeAutoPairingDistance(
            RhinoDoc doc,
            IEnumerable<Guid> blockIds);

        bool ValidatePairs(IEnumerable<BlockPairTuple> pairs);

        /// <summary>
        /// Returns the blocks from allBlocks that do not appear in any of the given pairs.
        /// </summary>
        IReadOnlyList<BlockInstanceInfo> GetUnpairedBlocks(
            IEnumerable<BlockInstanceInfo> allBlocks,
            IEnumerable<BlockPairTuple> pairs);
    }
}
