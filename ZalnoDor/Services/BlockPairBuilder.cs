/*
 * Pairs placed Rhino block instances that sit near each other, either from the document (ids or
 * InstanceObjects) or from BlockInstanceInfo values that already carry a position and bounding
 * box. Both paths sort candidates by center X and then greedily join each unpaired item with its
 * nearest later unpaired item that lies within a distance limit derived from the two bounding
 * boxes. The document paths also cap that limit by a caller distance, which
 * ComputeAutoPairingDistance can supply. ValidatePairs and GetUnpairedBlocks check the pairs
 * afterwards, and the explicit interface members forward to the static methods through the shared
 * Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalnoDor.Contracts;
using ZalnoDor.Core;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Centralized service for building block pairs using spatial proximity.
    /// </summary>
    public sealed class BlockPairBuilder : IBlockPairingService
    {
        /// <summary>
        /// Explicit interface members are reachable only through an IBlockPairingService reference
        /// such as Instance, and each one forwards to the public static method of the same purpose.
        /// </summary>
        IReadOnlyList<BlockPairTuple> IBlockPairingService.PairByProximity(RhinoDoc doc, IEnumerable<System.Guid> blockIds, double maxDistance)
        {
            return PairBlocksByProximity(doc, blockIds, maxDistance);
        }

        IReadOnlyList<BlockPairTuple> IBlockPairingService.PairInstancesByProximity(RhinoDoc doc, IEnumerable<Rhino.DocObjects.InstanceObject> instances, double maxDistance)
        {
            // ToList turns the sequence into the indexed list the static method needs; a null
            // sequence becomes an empty list, which yields no pairs.
            var instanceList = instances != null ? instances.ToList() : new List<Rhino.DocObjects.InstanceObject>();
            return PairInstancesByProximity(doc, instanceList, maxDistance);
        }

        IReadOnlyList<BlockPairTuple> IBlockPairingService.PairByProximity(IEnumerable<BlockInstanceInfo> blocks)
        {
            // Same materialization as above, because the static pairing method walks its input by
            // index.
            var blockList = blocks != null ? blocks.ToList() : new List<BlockInstanceInfo>();
            return PairBlocksByProximity(blockList);
        }

        double IBlockPairingService.ComputeAutoPairingDistance(RhinoDoc doc, IEnumerable<System.Guid> blockIds)
        {
            return ComputeAutoPairingDistance(doc, blockIds);
        }

        bool IBlockPairingService.ValidatePairs(IEnumerable<BlockPairTuple> pairs)
        {
            return ValidatePairs(pairs);
        }

        /// <summary>
        /// Implements IBlockPairingService.GetUnpairedBlocks.
        /// </summary>
        IReadOnlyList<BlockInstanceInfo> IBlockPairingService.GetUnpairedBlocks(
            IEnumerable<BlockInstanceInfo> allBlocks,
            IEnumerable<BlockPairTuple> pairs)
        {
            // A null pairs sequence counts as no pairs, so every block that has an Instance is
            // returned; blocks that are null or lack an Instance are dropped instead of being
            // reported as unpaired.
            if (allBlocks == null)
                return Array.Empty<BlockInstanceInfo>();

            // Build a set of paired instance IDs
            var pairedIds = new System.Collections.Generic.HashSet<Guid>();
            if (pairs != null)
            {
                foreach (var pair in pairs)
                {
                    // Matching is by Instance.Id, so a pair missing one side still marks its other
                    // side as paired.
                    if (pair.First?.Instance != null)
                        pairedIds.Add(pair.First.Instance.Id);
                    if (pair.Second?.Instance != null)
                        pairedIds.Add(pair.Second.Instance.Id);
                }
            }

            // Return blocks that are not paired
            return allBlocks
                .Where(b => b?.Instance != null && !pairedIds.Contains(b.Instance.Id))
                .ToList();
        }

        /// <summary>
        /// Singleton instance of the IBlockPairingService implementation.
        /// </summary>
        public static IBlockPairingService Instance { get; } = new BlockPairBuilder();

        /// <summary>
        /// Pairs block instances by spatial proximity.
        /// Takes RhinoDoc and block IDs, returns BlockPairTuple list.
        /// </summary>
        public static List<BlockPairTuple> PairBlocksByProximity(RhinoDoc doc, IEnumerable<System.Guid> blockIds, double maxDistance)
        {
            // With no document or no ids there is nothing to resolve, so an empty list is
            // returned.
            if (doc == null || blockIds == null)
                return new List<BlockPairTuple>();

            // Convert IDs to InstanceObjects
            var instances = blockIds
                .Select(id => doc.Objects.Find(id) as Rhino.DocObjects.InstanceObject)
                .Where(i => i != null)
                .ToList();

            // Ids that do not resolve to a block instance are filtered out above, and fewer than
            // two survivors cannot form a pair.
            if (instances.Count < 2)
                return new List<BlockPairTuple>();

            return PairInstancesByProximity(doc, instances, maxDistance);
        }

        /// <summary>
        /// Pairs block instances by spatial proximity.
        /// Takes RhinoDoc and InstanceObjects, returns BlockPairTuple list.
        /// </summary>
        public static List<BlockPairTuple> PairInstancesByProximity(RhinoDoc doc, IList<Rhino.DocObjects.InstanceObject> instances, double maxDistance)
        {
            if (doc == null || instances == null || instances.Count < 2)
                return new List<BlockPairTuple>();

            var pairTuples = new List<BlockPairTuple>();

            // Get centers: index, instance, center point, bbox
            var instanceInfos = new List<InstanceSortInfo>();
            // Instances that are null or whose center from BlockInstanceSizeCalculator is invalid
            // are skipped here and can never appear in a pair.
            for (int i = 0; i < instances.Count; i++)
            {
                var instance = instances[i];
                if (instance != null)
                {
                    var center = BlockInstanceSizeCalculator.Instance.GetInstanceCenter(instance);
                    if (center.IsValid)
                    {
                        // When there is no geometry the box is Unset, which later counts as a half
                        // size of 0.
                        var bbox = instance.Geometry != null ? instance.Geometry.GetBoundingBox(accurate: true) : BoundingBox.Unset;
                        instanceInfos.Add(new InstanceSortInfo(i, instance, center, bbox));
                    }
                }
            }

            // Sort by position (left to right)
            instanceInfos.Sort((a, b) => a.Center.X.CompareTo(b.Center.X));

            // Pair closest neighbors
            var pairedIndices = new HashSet<int>();
            // After the sort, pairedIndices holds positions in the sorted list, not positions in
            // the caller's list.
            for (int i = 0; i < instanceInfos.Count; i++)
            {
                if (pairedIndices.Contains(i))
                    continue;

                var info = instanceInfos[i];

                // Find closest neighbor within threshold
                int closestIdx = -1;
                double closestDist = double.MaxValue;

                for (int j = 0; j < instanceInfos.Count; j++)
                {
                    // Because j must be greater than i, only items later in X order are
                    // candidates, so the first unpaired item on the left claims its nearest later
                    // neighbour even when that neighbour is closer to an item further right.
                    if (i == j || j <= i || pairedIndices.Contains(j)) // Avoid duplicates and self-pairing
                        continue;

                    var other = instanceInfos[j];
                    // The distance is measured in 3D between centers, even though the sort uses
                    // only X.
                    double centerDist = info.Center.DistanceTo(other.Center);

                    // Proximity threshold: fixed or scale-aware
                    double infoHalfSize = info.Bbox.IsValid ? info.Bbox.Diagonal.Length / 2.0 : 0.0;
                    double otherHalfSize = other.Bbox.IsValid ? other.Bbox.Diagonal.Length / 2.0 : 0.0;
                    // Example: bounding box diagonals of 10 and 6 give half sizes 5 and 3, so the
                    // limit is (5 + 3) * 1.35 = 10.8; centers 9 apart pass and centers 12 apart do
                    // not. When both boxes are invalid the limit is 0, so only coincident centers
                    // can pair.
                    double scaleAwareDist = (infoHalfSize + otherHalfSize) * 1.35;
                    // Math.Min lets maxDistance only tighten the limit; with maxDistance 100 the
                    // 10.8 above still applies, while maxDistance 5 would reject the 9-apart pair.
                    double effectiveMaxDist = Math.Min(maxDistance, scaleAwareDist);

                    if (centerDist > effectiveMaxDist)
                        continue;

                    // The comparison is strict, so on equal distances the candidate found first in
                    // sorted order is kept.
                    if (centerDist < closestDist)
                    {
                        closestDist = centerDist;
                        closestIdx = j;
                    }
                }

                // Pair if found
                if (closestIdx >= 0)
                {
                    var pairedInfo = instanceInfos[closestIdx];

                    // Create BlockInstanceInfo using BlockInstanceSizeCalculator
                    var blockInfo1 = CreateBlockInstanceInfo(doc, info.Instance, info.Center);
                    var blockInfo2 = CreateBlockInstanceInfo(doc, pairedInfo.Instance, pairedInfo.Center);

                    // If either info cannot be built, nothing is marked, so item i stays unpaired
                    // and the candidate remains free for a later item.
                    if (blockInfo1 != null && blockInfo2 != null)
                    {
                        // Create pair tuple
                        pairTuples.Add(new BlockPairTuple(blockInfo1, blockInfo2));
                        pairedIndices.Add(i);
                        pairedIndices.Add(closestIdx);
                    }
                }
            }

            return pairTuples;
        }

        /// <summary>
        /// Creates a BlockInstanceInfo from a Rhino InstanceObject.
        /// </summary>
        private static BlockInstanceInfo CreateBlockInstanceInfo(RhinoDoc doc, InstanceObject instance, Point3d position)
        {
            // A null result tells callers to skip the instance, as happens when the document, the
            // instance or its definition is missing.
            if (doc == null || instance == null)
                return null;

            // Get instance definition
            var def = instance.InstanceDefinition;
            if (def == null)
                return null;

            // Get bounding box
            var bbox = instance.Geometry.GetBoundingBox(accurate: true);

            // Extract size token from name
            string sizeToken = BlockPlacementUtilities.ExtractSizeToken(def.Name);

            // The position is whatever point the caller passes, a center in every use here. The
            // size token comes from the definition name, not from the instance.
            return new BlockInstanceInfo(instance, def, position, bbox, sizeToken);
        }

        /// <summary>
        /// Computes optimal pairing distance based on block sizes.
        /// </summary>
        public static double ComputeAutoPairingDistance(RhinoDoc doc, IEnumerable<System.Guid> blockIds)
        {
            // Without a document or ids, a fixed fallback distance of 100 is returned.
            if (doc == null || blockIds == null)
                return 100.0; // Fallback default

            double totalSize = 0;
            int count = 0;

            foreach (var id in blockIds)
            {
                // Only sizes that report IsValid contribute, and their Length values are averaged.
                var size = BlockInstanceSizeCalculator.Instance.GetBlockInstanceSize(doc, id);
                if (size.IsValid)
                {
                    totalSize += size.Length;
                    count++;
                }
            }

            // Example: valid sizes of length 10 and 20 average to 15 and give 15 * 3 = 45. When no
            // id yields a valid size, the fallback of 100 is used.
            if (count == 0)
                return 100.0; // Fallback default

            // Distance should be proportional to average block size
            return (totalSize / count) * 3.0; // 3x average size as default pairing distance
        }

        /// <summary>
        /// Validates that every pair has both blocks and both instances set.
        /// </summary>
        public static bool ValidatePairs(IEnumerable<BlockPairTuple> pairs)
        {
            // A null sequence is invalid, but an empty sequence returns true because the loop
            // never runs.
            if (pairs == null)
                return false;

            foreach (var pair in pairs)
            {
                // Checking stops at the first pair that lacks a block, or below, an instance.
                if (pair.First == null || pair.Second == null)
                    return false;

                // Check if instances are valid
                if (pair.First.Instance == null || pair.Second.Instance == null)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Pairs block instances by spatial proximity.
        /// Takes IList&lt;BlockInstanceInfo&gt; and returns List&lt;BlockPairTuple&gt;.
        /// </summary>
        public static List<BlockPairTuple> PairBlocksByProximity(IList<BlockInstanceInfo> blocks)
        {
            // Fewer than two blocks cannot form a pair.
            if (blocks == null || blocks.Count < 2)
                return new List<BlockPairTuple>();

            var pairs = new List<BlockPairTuple>();

            // Collect blocks with a valid position
            var sortWrappers = new List<BlockInfoSortWrapper>();
            for (int i = 0; i < blocks.Count; i++)
            {
                var block = blocks[i];
                // Null blocks and blocks with an invalid Position are left out; OriginalIndex
                // records their place in the caller's list, but the pairing below does not read
                // it.
                if (block != null && block.Position.IsValid)
                {
                    sortWrappers.Add(new BlockInfoSortWrapper(block, i));
                }
            }

            // Sort by X position (left to right)
            sortWrappers.Sort((a, b) => a.Block.Position.X.CompareTo(b.Block.Position.X));

            // Pair closest neighbors
            var pairedIndices = new HashSet<int>();
            // Uses the same greedy, left-to-right scheme as PairInstancesByProximity, but with no
            // caller distance, so the limit comes only from the blocks' BoundingBox values.
            for (int i = 0; i < sortWrappers.Count; i++)
            {
                if (pairedIndices.Contains(i))
                    continue;

                var block = sortWrappers[i].Block;

                // Find closest neighbor within threshold
                int closestIdx = -1;
                double closestDist = double.MaxValue;

                for (int j = 0; j < sortWrappers.Count; j++)
                {
                    if (i == j || j <= i || pairedIndices.Contains(j)) // Avoid duplicates and self-pairing
                        continue;

                    var other = sortWrappers[j].Block;
                    double dist = block.Position.DistanceTo(other.Position);

                    // Proximity threshold: scale-aware
                    double blockHalfSize = GetHalfSize(block.BoundingBox);
                    double otherHalfSize = GetHalfSize(other.BoundingBox);
                    // Example: half sizes 4 and 4 give a limit of 8 * 1.35 = 10.8, so blocks with
                    // positions 10 apart pair.
                    double threshold = (blockHalfSize + otherHalfSize) * 1.35;

                    if (dist > threshold)
                        continue;

                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        closestIdx = j;
                    }
                }

                // Pair if found
                if (closestIdx >= 0)
                {
                    var other = sortWrappers[closestIdx].Block;
                    // Both blocks were null-checked when the wrappers were built, so they are
                    // paired as they are, with no new info created.
                    pairs.Add(new BlockPairTuple(block, other));
                    pairedIndices.Add(i);
                    pairedIndices.Add(closestIdx);
                }
            }

            return pairs;
        }

        /// <summary>
        /// Helper: Get half-size of block bounding box.
        /// </summary>
        private static double GetHalfSize(BoundingBox bbox)
        {
            // An invalid box contributes nothing to the limit, so a block with no valid box pairs
            // only if the other block's half size covers the whole distance.
            if (!bbox.IsValid)
                return 0.0;
            return bbox.Diagonal.Length / 2.0;
        }

        /// <summary>
        /// Gets blocks that are not paired.
        /// </summary>
        public static List<BlockInstanceInfo> GetUnpairedBlocks(RhinoDoc doc, IEnumerable<System.Guid> allBlockIds, IEnumerable<BlockPairTuple> pairs)
        {
            // Unlike the interface version, this overload starts from ids and needs the document
            // to resolve them.
            if (doc == null || allBlockIds == null)
                return new List<BlockInstanceInfo>();

            // Build a set of paired instance IDs
            var pairedIds = new System.Collections.Generic.HashSet<Guid>();
            if (pairs != null)
            {
                foreach (var pair in pairs)
                {
                    if (pair.First?.Instance != null)
                        pairedIds.Add(pair.First.Instance.Id);
                    if (pair.Second?.Instance != null)
                        pairedIds.Add(pair.Second.Instance.Id);
                }
            }

            // Find unpaired blocks
            var unpaired = new List<BlockInstanceInfo>();
            foreach (var id in allBlockIds)
            {
                // The raw ids are compared with the instance ids of paired blocks, so a repeated
                // id produces a repeated entry in the result.
                if (!pairedIds.Contains(id))
                {
                    var instance = doc.Objects.Find(id) as Rhino.DocObjects.InstanceObject;
                    if (instance != null)
                    {
                        // The center is passed without checking IsValid, unlike the pairing path,
                        // which drops instances with invalid centers.
                        var blockInfo = CreateBlockInstanceInfo(doc, instance, BlockInstanceSizeCalculator.Instance.GetInstanceCenter(instance));
                        if (blockInfo != null)
                            unpaired.Add(blockInfo);
                    }
                }
            }

            return unpaired;
        }

        /// <summary>
        /// Helper class for instance sorting (internal only).
        /// </summary>
        private sealed class InstanceSortInfo
        {
            /// <summary>
            /// Index keeps the position in the caller's list, while the pairing loop works with
            /// positions in the sorted list.
            /// </summary>
            public int Index { get; private set; }
            public InstanceObject Instance { get; private set; }
            public Point3d Center { get; private set; }
            public BoundingBox Bbox { get; private set; }

            public InstanceSortInfo(int index, InstanceObject instance, Point3d center, BoundingBox bbox)
            {
                Index = index;
                Instance = instance;
                Center = center;
                Bbox = bbox;
            }
        }

        /// <summary>
        /// Helper class for block info sorting (internal only).
        /// </summary>
        private sealed class BlockInfoSortWrapper
        {
            public BlockInstanceInfo Block { get; private set; }
            public int OriginalIndex { get; private set; }

            public BlockInfoSortWrapper(BlockInstanceInfo block, int originalIndex)
            {
                Block = block;
                OriginalIndex = originalIndex;
            }
        }
    }
}
