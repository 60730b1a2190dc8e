using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace BlockOnSurface
{
    /// <summary>
    /// Represents a block instance with its definition and size.
    /// </summary>
    public sealed class BlockInstanceInfo
    {
        /// <summary>
        /// Gets the instance object.
        /// </summary>
        public InstanceObject Instance { get; private set; }

        /// <summary>
        /// Gets the instance definition.
        /// </summary>
        public InstanceDefinition Definition { get; private set; }

        /// <summary>
        /// Gets the world position (centroid).
        /// </summary>
        public Point3d Position { get; private set; }

        /// <summary>
        /// Gets the bounding box.
        /// </summary>
        public BoundingBox BoundingBox { get; private set; }

        /// <summary>
        /// Gets the size token derived from bounding box dimensions.
        /// </summary>
        public string SizeToken { get; private set; }

        /// <summary>
        /// Gets the computed size vector (diagonal).
        /// </summary>
        public Vector3d Size { get; private set; }

        /// <summary>
        /// Creates a new BlockInstanceInfo.
        /// </summary>
        public BlockInstanceInfo(InstanceObject instance, InstanceDefinition definition, 
            Point3d position, BoundingBox boundingBox, string sizeToken)
        {
            Instance = instance;
            Definition = definition;
            Position = position;
            BoundingBox = boundingBox;
            SizeToken = sizeToken ?? string.Empty;
            // An invalid bounding box falls back to a unit diagonal. PairByProximity then still
            // sees a radius of √3 / 2, about 0.87.
            Size = boundingBox.IsValid ? boundingBox.Diagonal : new Vector3d(1, 1, 1);
        }

        /// <summary>
        /// Creates a new BlockInstanceInfo with explicit size vector.
        /// </summary>
        public BlockInstanceInfo(InstanceObject instance, InstanceDefinition definition,
            Point3d position, BoundingBox boundingBox, string sizeToken, Vector3d size)
        {
            Instance = instance;
            Definition = definition;
            Position = position;
            BoundingBox = boundingBox;
            SizeToken = sizeToken ?? string.Empty;
            // Size is taken as given. Unlike the other constructor, there is no fallback for an
            // invalid box.
            Size = size;
        }
    }

    /// <summary>
    /// Represents a pair of blocks with their helper axis and midpoint.
    /// </summary>
    public sealed class BlockPairInfo
    {
        /// <summary>
        /// Gets the first block.
        /// </summary>
        public BlockInstanceInfo First { get; private set; }

        /// <summary>
        /// Gets the second block.
        /// </summary>
        public BlockInstanceInfo Second { get; private set; }

        /// <summary>
        /// Gets the helper axis (unit vector from first to second).
        /// </summary>
        public Vector3d HelperAxis { get; private set; }

        /// <summary>
        /// Gets the midpoint between the blocks.
        /// </summary>
        public Point3d MidPoint { get; private set; }

        /// <summary>
        /// Gets the distance between blocks.
        /// </summary>
        public double Distance { get; private set; }

        /// <summary>
        /// Creates a new BlockPairInfo.
        /// </summary>
        public BlockPairInfo(BlockInstanceInfo first, BlockInstanceInfo second)
        {
            First = first;
            Second = second;
            // HelperAxis is Vector3d.Unset when the positions coincide or are invalid. MidPoint
            // and Distance are still computed.
            HelperAxis = ComputeHelperAxis(first.Position, second.Position);
            MidPoint = (first.Position + second.Position) / 2.0;
            Distance = first.Position.DistanceTo(second.Position);
        }

        private static Vector3d ComputeHelperAxis(Point3d first, Point3d second)
        {
            if (!first.IsValid || !second.IsValid) return Vector3d.Unset;
            var vec = second - first;
            if (!vec.IsValid || vec.IsTiny()) return Vector3d.Unset;
            if (!vec.Unitize()) return Vector3d.Unset;
            return vec;
        }
    }

    /// <summary>
    /// Interface for block pairing operations.
    /// </summary>
    public interface IBlockPairingService
    {
        /// <summary>
        /// Groups selected blocks into pairs based on spatial proximity.
        /// </summary>
        /// <param name="blocks">The blocks to pair.</param>
        /// <returns>Read-only list of paired blocks.</returns>
        IReadOnlyList<BlockPairInfo> PairByProximity(IReadOnlyList<BlockInstanceInfo> blocks);

        /// <summary>
        /// Computes the helper axis for pair mode from two points.
        /// </summary>
        /// <param name="first">The first point.</param>
        /// <param name="second">The second point.</param>
        /// <returns>The normalized helper axis.</returns>
        Vector3d ComputeHelperAxis(Point3d first, Point3d second);

        /// <summary>
        /// Computes the mirror plane for object mirror.
        /// </summary>
        /// <param name="surface">The surface to project onto.</param>
        /// <param name="first">The first point.</param>
        /// <param name="second">The second point.</param>
        /// <returns>The mirror plane if successful, null otherwise.</returns>
        Plane? ComputeMirrorPlane(Brep surface, Point3d first, Point3d second);

        /// <summary>
        /// Builds definitions for block placement based on mode.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="blocks">The block information.</param>
        /// <param name="mode">The placement mode.</param>
        /// <param name="sizeOption">The size option for pair mode.</param>
        /// <returns>Read-only list of pair definition information.</returns>
        IReadOnlyList<ZalnoDor.Core.PairDefinitionInfo> BuildPairDefinitions(
            RhinoDoc doc, 
            IReadOnlyList<BlockInstanceInfo> blocks,
            PlacementMode mode,
            ZalnoDor.Core.SizeOption sizeOption);
    }

    /// <summary>
    /// Service for pairing blocks and computing definitions.
    /// </summary>
    public sealed class BlockPairingService : IBlockPairingService
    {
        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        public static readonly BlockPairingService Instance = new BlockPairingService(
            BlockSizingService.Instance, 
            BlockLibraryService.Instance);

        private readonly IBlockSizingService _sizingService;
        private readonly IBlockLibraryService _libraryService;

        /// <summary>
        /// Creates a new BlockPairingService with injected services.
        /// </summary>
        public BlockPairingService(IBlockSizingService sizingService, IBlockLibraryService libraryService)
        {
            // A null service falls back to the matching shared singleton.
            _sizingService = sizingService ?? BlockSizingService.Instance;
            _libraryService = libraryService ?? BlockLibraryService.Instance;
        }

        /// <summary>
        /// Groups blocks into pairs by spatial proximity.
        /// </summary>
        public IReadOnlyList<BlockPairInfo> PairByProximity(IReadOnlyList<BlockInstanceInfo> blocks)
        {
            var pairs = new List<BlockPairInfo>();
            // Fewer than two blocks cannot form a pair, so an empty list is returned rather than
            // null.
            if (blocks == null || blocks.Count < 2) return pairs;

            // Sort by X for stable result
            var sorted = blocks.OrderBy(b => b.Position.X).ToList();
            // Indices in used refer to positions in sorted, not in the input list.
            var used = new HashSet<int>();

            for (int i = 0; i < sorted.Count; i++)
            {
                // Greedy pairing: each block takes its nearest unused neighbour further along in X
                // order, and a paired block is never considered again.
                if (used.Contains(i)) continue;

                var first = sorted[i];
                int bestIdx = -1;
                double bestDist = double.MaxValue;
                double firstRadius = first.Size.Length / 2.0;

                for (int j = i + 1; j < sorted.Count; j++)
                {
                    if (used.Contains(j)) continue;

                    var second = sorted[j];
                    double dist = first.Position.DistanceTo(second.Position);
                    double secondRadius = second.Size.Length / 2.0;
                    
                    // Distance threshold: 135% of combined radii
                    double threshold = (firstRadius + secondRadius) * 1.35;
                    // Example: diagonals of length 10 and 6 give radii 5 and 3. The blocks pair
                    // only if their centres are at most (5 + 3) × 1.35 = 10.8 apart.
                    if (dist > threshold) continue;

                    // Strict less-than keeps the earlier candidate in X order when two distances
                    // tie.
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestIdx = j;
                    }
                }

                // A block with no neighbour in range stays unpaired and does not appear in the
                // result.
                if (bestIdx >= 0)
                {
                    pairs.Add(new BlockPairInfo(first, sorted[bestIdx]));
                    used.Add(i);
                    used.Add(bestIdx);
                }
            }

            return pairs;
        }

        /// <summary>
        /// Computes the helper axis for two points.
        /// </summary>
        public Vector3d ComputeHelperAxis(Point3d first, Point3d second)
        {
            // Invalid points, coincident points or a failed unitize all give Vector3d.Unset rather
            // than a zero vector.
            if (!first.IsValid || !second.IsValid) return Vector3d.Unset;
            var vec = second - first;
            if (!vec.IsValid || vec.IsTiny()) return Vector3d.Unset;
            if (!vec.Unitize()) return Vector3d.Unset;
            return vec;
        }

        /// <summary>
        /// Computes the mirror plane for pair mode.
        /// </summary>
        public Plane? ComputeMirrorPlane(Brep surface, Point3d first, Point3d second)
        {
            if (surface == null || !surface.IsValid) return null;
            if (!first.IsValid || !second.IsValid) return null;

            var testPoint = (first + second) / 2.0;
            if (!testPoint.IsValid) return null;
            double u, v;
            Vector3d normal;
            Point3d closest;
            ComponentIndex comp;

            // Searches only within a distance of 100 of the midpoint. If no point of the brep lies
            // that close, the result is null.
            if (!surface.ClosestPoint(testPoint, out closest, out comp, out u, out v, 100, out normal))
                return null;

            // A degenerate normal is evaluated again on the first face at the returned u and v. If
            // the brep has no faces, world Z is used instead.
            if (!normal.IsValid || normal.IsTiny())
            {
                if (surface.Faces.Count > 0)
                    normal = surface.Faces[0].NormalAt(u, v);
                else
                    normal = Vector3d.ZAxis;
            }

            var helperAxis = second - first;
            var projAxis = closest - first;

            // Returns null when the two points coincide, or when the closest surface point lands
            // on the first point.
            if (helperAxis.IsTiny() || projAxis.IsTiny()) return null;

            // Compute mirror plane
            var planeNormal = helperAxis;
            if (!planeNormal.Unitize()) return null;

            var origin = (first + second) / 2.0;
            // The plane passes through the midpoint with its normal along first to second, so
            // reflecting across it swaps the two points.
            var mirrorPlane = new Plane(origin, planeNormal);

            return mirrorPlane.IsValid ? (Plane?)mirrorPlane : null;
        }

        /// <summary>
        /// Builds placement definitions based on mode.
        /// </summary>
        public IReadOnlyList<ZalnoDor.Core.PairDefinitionInfo> BuildPairDefinitions(
            RhinoDoc doc, 
            IReadOnlyList<BlockInstanceInfo> blocks,
            PlacementMode mode,
            ZalnoDor.Core.SizeOption sizeOption)
        {
            var definitions = new List<ZalnoDor.Core.PairDefinitionInfo>();
            // Null or empty input gives an empty list. A mode not handled by the switch also
            // returns an empty list.
            if (blocks == null || blocks.Count == 0) return definitions;

            switch (mode)
            {
                case PlacementMode.Single:
                    BuildSingleDefinition(doc, blocks, sizeOption, definitions);
                    break;
                case PlacementMode.Pair:
                    BuildPairDefinition(doc, blocks, sizeOption, definitions);
                    break;
                case PlacementMode.Multi:
                    BuildMultiDefinitions(doc, blocks, sizeOption, definitions);
                    break;
            }

            return definitions;
        }

        private void BuildSingleDefinition(RhinoDoc doc, IReadOnlyList<BlockInstanceInfo> blocks,
            ZalnoDor.Core.SizeOption sizeOption, List<ZalnoDor.Core.PairDefinitionInfo> definitions)
        {
            // Single mode uses only the first block; any further blocks are ignored.
            var block = blocks[0];
            var size = block.Size;
            var token = _sizingService.ComputeSizeToken(size);

            var definition = _libraryService.LoadBlockDefinition(doc, token);
            // When no definition exists for the token, nothing is added, so the result can be
            // empty without any error.
            if (definition == null) return;

            var blockData = _libraryService.GetBlockData(token);
            // Block data is applied only when it has visible content. The string is still stored
            // unchanged in the definition info.
            if (!string.IsNullOrWhiteSpace(blockData))
            {
                _libraryService.ApplyBlockDataToDefinition(doc, definition, blockData);
            }

            // Single mode fills both slots with the same definition, position and transform, and
            // leaves the helper axis unset.
            definitions.Add(new ZalnoDor.Core.PairDefinitionInfo(
                definition, definition, token,
                Vector3d.Unset,
                block.Position, block.Position, size, blockData,
                block.Instance.InstanceXform, block.Instance.InstanceXform));
        }

        private void BuildPairDefinition(RhinoDoc doc, IReadOnlyList<BlockInstanceInfo> blocks,
            ZalnoDor.Core.SizeOption sizeOption, List<ZalnoDor.Core.PairDefinitionInfo> definitions)
        {
            // Pair mode needs at least two blocks. It uses only the first two in input order, not
            // by proximity.
            if (blocks.Count < 2) return;

            var first = blocks[0];
            var second = blocks[1];
            var targetSize = _sizingService.ComputeTargetSize(first.Size, second.Size, sizeOption);
            var token = _sizingService.ComputeSizeToken(targetSize);
            var helperAxis = ComputeHelperAxis(first.Position, second.Position);

            var definition = _libraryService.LoadBlockDefinition(doc, token);
            if (definition == null) return;

            var blockData = _libraryService.GetBlockData(token);
            if (!string.IsNullOrWhiteSpace(blockData))
            {
                _libraryService.ApplyBlockDataToDefinition(doc, definition, blockData);
            }

            definitions.Add(new ZalnoDor.Core.PairDefinitionInfo(
                definition, definition, token,
                helperAxis,
                first.Position, second.Position, targetSize, blockData,
                first.Instance.InstanceXform, second.Instance.InstanceXform));
        }

        private void BuildMultiDefinitions(RhinoDoc doc, IReadOnlyList<BlockInstanceInfo> blocks,
            ZalnoDor.Core.SizeOption sizeOption, List<ZalnoDor.Core.PairDefinitionInfo> definitions)
        {
            // Multi mode pairs by proximity first. Blocks left without a partner get no
            // definition.
            var pairs = PairByProximity(blocks);

            foreach (var pair in pairs)
            {
                var targetSize = _sizingService.ComputeTargetSize(pair.First.Size, pair.Second.Size, sizeOption);
                var token = _sizingService.ComputeSizeToken(targetSize);

                var definition = _libraryService.LoadBlockDefinition(doc, token);
                // A pair whose token has no definition is skipped, and the remaining pairs still
                // produce entries.
                if (definition == null) continue;

                var blockData = _libraryService.GetBlockData(token);
                if (!string.IsNullOrWhiteSpace(blockData))
                {
                    _libraryService.ApplyBlockDataToDefinition(doc, definition, blockData);
                }

                definitions.Add(new ZalnoDor.Core.PairDefinitionInfo(
                    definition, definition, token,
                    pair.HelperAxis,
                    pair.First.Position, pair.Second.Position, targetSize, blockData,
                    pair.First.Instance.InstanceXform, pair.Second.Instance.InstanceXform));
            }
        }
    }
}
