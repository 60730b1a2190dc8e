/*
 * Resolves which library block definitions a placement session uses.
 * BuildPairDefinitionsFromLibrary turns the selected instances into a single block, a pair or
 * proximity pairs. AddDefinition sizes each one, turns the size into a token and asks
 * BlockDefinitionLoaderService for the matching definition, reused from the document or imported
 * from the library's .3dm file. The same token fetches the library's block data, which is applied
 * through the caller's delegate. The file also gives definition bounding boxes, instance sizes and
 * planes, and the mirror plane between a pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using ZalnoDor.Contracts;
using ZalnoDor.Core;
using ZalnoDor.Core.Logging;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Sizes, size tokens, mirror planes and library pair definitions for the placement sessions.
    /// </summary>
    public sealed class BlockPlacementUtilities
    {
        public static BlockPlacementUtilities Instance { get; } = new BlockPlacementUtilities();

        private BlockPlacementUtilities()
        {
        }

        /// <summary>Union of the bounding boxes of the definition's objects (definition space).</summary>
        public BoundingBox GetDefinitionBoundingBox(InstanceDefinition definition)
        {
            // Starts Empty so the first Union takes that object's box; a null definition, or one
            // whose objects have no geometry, returns it still empty.
            var box = BoundingBox.Empty;
            if (definition == null) return box;
            foreach (var obj in definition.GetObjects())
            {
                if (obj?.Geometry != null) box.Union(obj.Geometry.GetBoundingBox(true));
            }
            return box;
        }

        /// <summary>Library size token: the X size rounded down to 0.1 (as 002's BlockSizingService).</summary>
        public string ComputeSizeToken(Vector3d size)
        {
            // Floor of tenths: an X size of 12.37 gives 123.7, floored to 123, back to 12.3,
            // written as "12.3" with a dot on any culture. Negative sizes floor away from zero, so
            // -0.04 gives "-0.1".
            return (Math.Floor(size.X * 10.0) / 10.0).ToString("0.0", CultureInfo.InvariantCulture);
        }

        public static string ExtractSizeToken(string name) => BlockDataService.ExtractSizeToken(name);

        /// <summary>
        /// Plane through the midpoint of the pair, normal to the pair axis; blocks mirror across it
        /// from one side of the pair to the other (as 002's BlockPairingService.ComputeMirrorPlane).
        /// </summary>
        public static Plane? TryGetMirrorPlane(Brep brep, Point3d firstPoint, Point3d secondPoint)
        {
            if (brep == null || !brep.IsValid || !firstPoint.IsValid || !secondPoint.IsValid) return null;

            var mid = (firstPoint + secondPoint) / 2.0;
            // The midpoint must project onto the brep within a distance of 100; the projected
            // point serves only the check below.
            if (!brep.ClosestPoint(mid, out Point3d closest, out ComponentIndex _, out double _, out double _, 100, out Vector3d _))
                return null;

            var helperAxis = secondPoint - firstPoint;
            var projAxis = closest - firstPoint;
            // Coincident pick points, or a midpoint that projects back onto the first point, give
            // no plane.
            if (helperAxis.IsTiny() || projAxis.IsTiny()) return null;

            // The normal is the pair axis itself, so the plane crosses the segment at right angles
            // through its midpoint: points (0,0,0) and (10,0,0) give the plane x = 5.
            var normal = helperAxis;
            if (!normal.Unitize()) return null;

            var plane = new Plane(mid, normal);
            return plane.IsValid ? (Plane?)plane : null;
        }

        /// <summary>
        /// One library definition per selection: the single block, the pair, or each proximity pair,
        /// sized by the size option and loaded by size token.
        /// </summary>
        public static List<PairDefinitionInfo> BuildPairDefinitionsFromLibrary(
            RhinoDoc doc,
            IList<BlockInstanceInfo> blocks,
            BlockSelectionMode mode,
            SizeOption sizeOption,
            BlockPlacementSessionService.ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition)
        {
            var definitions = new List<PairDefinitionInfo>();
            // A null document or a null or empty selection gives an empty list, never null.
            if (doc == null || blocks == null || blocks.Count == 0) return definitions;

            if (mode == BlockSelectionMode.Single)
            {
                // The same instance is passed twice, which AddDefinition detects by reference
                // equality; the SinglePair alias equals Single and also lands here.
                AddDefinition(doc, blocks[0], blocks[0], sizeOption, applyBlockDataToDefinition, definitions);
            }
            else if (mode == BlockSelectionMode.Pair)
            {
                // With fewer than two blocks nothing is added, and blocks past the second are
                // ignored.
                if (blocks.Count >= 2)
                    AddDefinition(doc, blocks[0], blocks[1], sizeOption, applyBlockDataToDefinition, definitions);
            }
            else
            {
                // Multi, MultiPair and any other value pair the blocks by proximity, one
                // definition per pair. A pair whose token has no library block is skipped without
                // stopping the rest.
                foreach (var pair in BlockPairBuilder.PairBlocksByProximity(blocks))
                    AddDefinition(doc, pair.First, pair.Second, sizeOption, applyBlockDataToDefinition, definitions);
            }

            return definitions;
        }

        private static void AddDefinition(RhinoDoc doc, BlockInstanceInfo first, BlockInstanceInfo second, SizeOption sizeOption,
            BlockPlacementSessionService.ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition, List<PairDefinitionInfo> definitions)
        {
            var calculator = BlockInstanceSizeCalculator.Instance;
            // A single block keeps its own size, while a pair is resolved to one size by the size
            // option.
            var size = ReferenceEquals(first, second)
                ? calculator.GetBlockInstanceSize(first)
                : BlockSizingUtilities.ComputeTargetSize(calculator.GetBlockInstanceSize(first), calculator.GetBlockInstanceSize(second), sizeOption);
            var token = Instance.ComputeSizeToken(size);

            var definition = BlockDefinitionLoaderService.Instance.LoadBlockDefinitionFromLibrary(doc, token);
            if (definition == null)
            {
                // The missing block is only logged, so the returned list simply lacks this entry.
                LibraryLog.Warning($"No library block for size token {token}");
                return;
            }

            var blockData = BlockDataService.TryGetBlockDataFromLibrary(token);
            // Block data is applied only when the library has some for the token and a delegate
            // was given.
            if (!string.IsNullOrWhiteSpace(blockData))
                applyBlockDataToDefinition?.Invoke(doc, definition, blockData);

            var helperAxis = second.Position - first.Position;
            // Unitize fails on a zero vector, so two blocks at one position also get Unset, like a
            // single block; otherwise the axis is a unit vector from first to second.
            if (ReferenceEquals(first, second) || !helperAxis.Unitize()) helperAxis = Vector3d.Unset;

            definitions.Add(new PairDefinitionInfo(
                definition, definition, token, helperAxis,
                first.Position, second.Position, size, blockData,
                first.Instance.InstanceXform, second.Instance.InstanceXform));
        }
    }

    /// <summary>Loads library .3dm blocks as document definitions, by file path or by size token.</summary>
    public sealed class BlockDefinitionLoaderService : IBlockDefinitionLoaderService
    {
        public static BlockDefinitionLoaderService Instance { get; } = new BlockDefinitionLoaderService();

        private BlockDefinitionLoaderService()
        {
        }

        public static InstanceDefinition LoadDefinitionFromFilePath(RhinoDoc doc, string filePath)
        {
            return BlockLibraryLoader.LoadBlockDefinitionFromLibrary(doc, filePath);
        }

        /// <summary>
        /// The definition named for the token in the configured library folder: reused if the document
        /// has it, else imported from the token's file with the file's block data on its objects.
        /// </summary>
        public InstanceDefinition LoadBlockDefinitionFromLibrary(RhinoDoc doc, string sizeToken)
        {
            var settings = LibrarySettings.Instance;
            if (doc == null || string.IsNullOrWhiteSpace(sizeToken) || !settings.IsConfigured) return null;

            var name = settings.GetBlockDefinitionName(sizeToken);
            var existing = BlockLibraryLoader.FindDefinitionByName(doc, name);
            // A definition already in the document under this name is returned as is, so it is not
            // imported again and its block data is not reapplied.
            if (existing != null) return existing;

            var filePath = settings.GetBlockFilePath(sizeToken, ".3dm");
            if (filePath == null) return null;

            var file = File3dm.Read(filePath);
            if (file == null) return null;
            var geometry = new List<GeometryBase>();
            var attributes = new List<ObjectAttributes>();
            foreach (var obj in file.Objects)
            {
                // Objects without geometry are skipped before either list grows, keeping geometry
                // and attributes index-aligned.
                var duplicate = obj?.Geometry?.Duplicate();
                if (duplicate == null) continue;
                geometry.Add(duplicate);
                attributes.Add(obj.Attributes?.Duplicate() ?? new ObjectAttributes());
            }
            if (geometry.Count == 0) return null;

            // The base point is the world origin, so the file's coordinates are taken relative to
            // it. A negative index means the table did not add the definition.
            int index = doc.InstanceDefinitions.Add(name, $"Imported from library: {Path.GetFileName(filePath)}", Point3d.Origin, geometry, attributes);
            if (index < 0) return null;
            var definition = doc.InstanceDefinitions[index];
            // Here the block data is looked up by the file path, not by the token as in
            // AddDefinition.
            var data = BlockDataService.TryGetBlockDataFromLibraryPath(filePath);
            if (!string.IsNullOrWhiteSpace(data))
                BlockAttributeService.ApplyBlockDataToDefinition(doc, definition, data);
            LibraryLog.Info($"Loaded library block {name}");
            return definition;
        }

        /// <summary>As above; the original definition stands in when the library has no block for the token.</summary>
        public InstanceDefinition LoadBlockDefinitionFromLibrary(RhinoDoc doc, string sizeToken, InstanceDefinition originalDefinition)
        {
            return LoadBlockDefinitionFromLibrary(doc, sizeToken) ?? originalDefinition;
        }
    }

    /// <summary>Sizes and reference points of placed block instances.</summary>
    public sealed class BlockInstanceSizeCalculator : IBlockInstanceSizeCalculator
    {
        public static BlockInstanceSizeCalculator Instance { get; } = new BlockInstanceSizeCalculator();

        private BlockInstanceSizeCalculator()
        {
        }

        public Vector3d GetBlockInstanceSize(BlockInstanceInfo info) => BlockSizingUtilities.GetBlockInstanceSize(info);

        public Vector3d GetBlockInstanceSize(RhinoDoc doc, RhinoObject obj)
        {
            // Anything but a block instance that has a definition gives Vector3d.Unset.
            if (!(obj is InstanceObject instance) || instance.InstanceDefinition == null) return Vector3d.Unset;
            var box = instance.Geometry.GetBoundingBox(true);
            // Wraps the instance in a BlockInstanceInfo with its world box, box centre and the
            // definition name's size token, so both overloads size through the same utility.
            var info = new BlockInstanceInfo(instance, instance.InstanceDefinition, box.IsValid ? box.Center : Point3d.Unset,
                box, BlockPlacementUtilities.ExtractSizeToken(instance.InstanceDefinition.Name));
            return GetBlockInstanceSize(info);
        }

        public Vector3d GetBlockInstanceSize(RhinoDoc doc, Guid instanceId) =>
            GetBlockInstanceSize(doc, doc?.Objects.Find(instanceId));

        public Result<Plane> GetInstancePlane(InstanceObject instance) =>
            TryGetInstancePlane(instance, out Plane plane) ? Result<Plane>.Ok(plane) : Result<Plane>.Fail("Instance has no valid plane");

        public bool TryGetInstancePlane(InstanceObject instance, out Plane plane) => BlockSizingUtilities.TryGetInstancePlane(instance, out plane);

        public Point3d GetInstanceCenter(InstanceObject instance)
        {
            var box = instance?.Geometry?.GetBoundingBox(true) ?? BoundingBox.Unset;
            return box.IsValid ? box.Center : Point3d.Unset;
        }

        public Point3d GetInstanceBasePoint(InstanceObject instance) =>
            instance == null ? Point3d.Unset : instance.InstanceXform * Point3d.Origin;
    }
}
