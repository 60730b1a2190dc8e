using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalnoDor.Core.Logging;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Stateless service for loading block definitions from external library files.
    /// Provides block library loading as an injectable service.
    /// </summary>
    public sealed class BlockLibraryLoader : IBlockLibraryLoader
    {
        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        public static IBlockLibraryLoader Instance { get; } = new BlockLibraryLoader();

        #region Interface Implementation

        /// <summary>
        /// Explicit interface members turn a null result into a Fail result with a fixed message;
        /// the specific reason appears only in the log.
        /// </summary>
        LoadDefinitionResult IBlockLibraryLoader.LoadDefinitionFromLibrary(
            RhinoDoc doc,
            string filePath,
            Vector3d targetSize)
        {
            var definition = LoadBlockDefinitionFromLibrary(doc, filePath, targetSize);
            if (definition != null)
                return LoadDefinitionResult.Ok(definition);
            return LoadDefinitionResult.Fail("Failed to load block definition from library");
        }

        LoadDefinitionResult IBlockLibraryLoader.LoadDefinitionFromLibrary(RhinoDoc doc, string filePath)
        {
            var definition = LoadBlockDefinitionFromLibrary(doc, filePath);
            if (definition != null)
                return LoadDefinitionResult.Ok(definition);
            return LoadDefinitionResult.Fail("Failed to load block definition from library");
        }

        InstanceDefinition IBlockLibraryLoader.FindDefinitionByName(RhinoDoc doc, string name)
        {
            return FindDefinitionByName(doc, name);
        }

        BoundingBox IBlockLibraryLoader.GetDefinitionBoundingBox(InstanceDefinition definition)
        {
            return GetDefinitionBoundingBox(definition);
        }

        string[] IBlockLibraryLoader.GetSupportedExtensions()
        {
            return GetSupportedExtensions();
        }

        bool IBlockLibraryLoader.IsSupportedLibraryFile(string filePath)
        {
            return IsSupportedLibraryFile(filePath);
        }

        #endregion

        #region Static Methods (Implementation)

        /// <summary>
        /// Loads or resolves an InstanceDefinition from a library .3dm file based on the file path.
        /// If a definition already exists with the derived name (folder_sizeToken format), reuses it.
        /// </summary>
        /// <param name="doc">The Rhino document to load the definition into</param>
        /// <param name="filePath">Full path to the library .3dm file</param>
        /// <param name="targetSize">Recommended block size. If valid, block will be scaled to approximate it.</param>
        /// <returns>The InstanceDefinition, or null if loading failed</returns>
        public static InstanceDefinition LoadBlockDefinitionFromLibrary(
            RhinoDoc doc,
            string filePath,
            Vector3d targetSize)
        {
            if (doc == null)
            {
                LibraryLog.Warning("LoadBlockDefinitionFromLibrary: doc is null");
                return null;
            }

            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                LibraryLog.Warning($"LoadBlockDefinitionFromLibrary: invalid file path");
                return null;
            }

            // Derive definition name from the parent folder and the size token
            var parentFolder = Path.GetFileName(Path.GetDirectoryName(filePath));
            // For a file in a drive root the directory has no folder name, so the file name
            // without extension is used instead.
            if (string.IsNullOrWhiteSpace(parentFolder))
            {
                parentFolder = Path.GetFileNameWithoutExtension(filePath);
            }
            var sizeToken = BlockPlacementUtilities.Instance.ComputeSizeToken(targetSize);
            // The name depends only on folder and size token, not on the file name. Two files in
            // one folder with the same token therefore resolve to the same definition.
            string definitionName = $"{parentFolder}_{sizeToken}";

            // Check if definition already exists - reuse it
            var existingDef = FindDefinitionByName(doc, definitionName);
            // An existing definition is returned without rereading the file, so changes to the
            // library file are not picked up while that definition exists.
            if (existingDef != null)
            {
                LibraryLog.Info($"Reusing existing definition: {definitionName}");
                return existingDef;
            }

            // Load the file and import its geometry
            return LoadAndCreateDefinition(doc, filePath, definitionName, targetSize);
        }

        /// <summary>
        /// Overload without target size - loads natural size from file.
        /// </summary>
        public static InstanceDefinition LoadBlockDefinitionFromLibrary(RhinoDoc doc, string filePath)
        {
            // Unlike the sized overload, these failures return null without logging.
            if (doc == null || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return null;

            // Derive definition name from the parent folder
            var parentFolder = Path.GetFileName(Path.GetDirectoryName(filePath));
            if (string.IsNullOrWhiteSpace(parentFolder))
            {
                parentFolder = Path.GetFileNameWithoutExtension(filePath);
            }
            string definitionName = parentFolder;

            // Check for existing definitions with same name and add suffix if needed
            int suffix = 1;
            string finalName = definitionName;
            // This overload never reuses a definition. If "Chairs" exists the new one becomes
            // "Chairs_1", then "Chairs_2", so each load adds another definition.
            while (FindDefinitionByName(doc, finalName) != null)
            {
                finalName = $"{definitionName}_{suffix}";
                suffix++;
            }

            return LoadAndCreateDefinition(doc, filePath, finalName, Vector3d.Unset);
        }

        /// <summary>
        /// Finds an existing InstanceDefinition by name.
        /// </summary>
        public static InstanceDefinition FindDefinitionByName(RhinoDoc doc, string name)
        {
            if (doc == null || string.IsNullOrWhiteSpace(name))
                return null;

            return doc.InstanceDefinitions.Find(name, true);
        }

        /// <summary>
        /// Internal method to load file and create InstanceDefinition.
        /// </summary>
        private static InstanceDefinition LoadAndCreateDefinition(
            RhinoDoc doc,
            string filePath,
            string definitionName,
            Vector3d targetSize)
        {
            // The null check sits before the try because there is nothing to dispose yet.
            var file3dm = File3dm.Read(filePath);
            if (file3dm == null)
            {
                LibraryLog.Warning($"Failed to read file: {filePath}");
                return null;
            }

            try
            {
                var objectTable = file3dm.Objects;
                if (objectTable == null || objectTable.Count == 0)
                {
                    LibraryLog.Warning($"No objects in file: {filePath}");
                    return null;
                }

                // Collect all geometry and attributes from the file
                var geometries = new List<GeometryBase>();
                var attributes = new List<ObjectAttributes>();

                foreach (var obj in objectTable)
                {
                    if (obj == null || obj.Geometry == null)
                        continue;

                    // Geometry and attributes are duplicated because file3dm is disposed in
                    // finally, while the document keeps using them.
                    var geomBase = obj.Geometry.Duplicate();
                    if (geomBase == null)
                        continue;

                    geometries.Add(geomBase);
                    // Attributes are added in the same step as geometry, so both lists stay
                    // index-aligned for InstanceDefinitions.Add. Objects without attributes get
                    // default ones.
                    attributes.Add(obj.Attributes != null ? obj.Attributes.Duplicate() : new ObjectAttributes());
                }

                if (geometries.Count == 0)
                {
                    LibraryLog.Warning($"No valid geometry found in file: {filePath}");
                    return null;
                }

                // Calculate current bounding box
                var currentBbox = BoundingBox.Empty;
                foreach (var geom in geometries)
                {
                    currentBbox.Union(geom.GetBoundingBox(true));
                }

                // Determine base point - use bbox center for auto-created definitions
                Point3d basePoint = currentBbox.IsValid
                    ? currentBbox.Center
                    : Point3d.Origin;

                // Set base Z to bbox minimum so the block sits on the ground line
                basePoint.Z = currentBbox.Min.Z;

                // Scale geometry to approximate target size (if valid target provided)
                if (targetSize.IsValid && !targetSize.IsTiny())
                {
                    var currentSize = currentBbox.Diagonal;
                    if (currentSize.IsValid && !currentSize.IsTiny())
                    {
                        // Calculate scale factors for each axis
                        double scaleX = Math.Abs(currentSize.X) > 0.001
                            ? targetSize.X / currentSize.X
                            : 0.0;
                        double scaleY = Math.Abs(currentSize.Y) > 0.001
                            ? targetSize.Y / currentSize.Y
                            : 0.0;
                        double scaleZ = Math.Abs(currentSize.Z) > 0.001
                            ? targetSize.Z / currentSize.Z
                            : 0.0;
                        // Axes thinner than 0.001 contribute 0 and are left out of the count, so
                        // flat geometry averages only its real axes. Example: current 2×4×0 with
                        // target 1×2×5 gives (0.5 + 0.5 + 0) / 2 = 0.5.
                        int axisCount = (Math.Abs(currentSize.X) > 0.001 ? 1 : 0)
                            + (Math.Abs(currentSize.Y) > 0.001 ? 1 : 0)
                            + (Math.Abs(currentSize.Z) > 0.001 ? 1 : 0);

                        // Use uniform scaling based on average to maintain aspect ratio
                        double avgScale = axisCount > 0
                            ? (scaleX + scaleY + scaleZ) / axisCount
                            : 1.0;
                        // Factors within 0.001 of 1 are skipped, so near-matching geometry is not
                        // transformed at all.
                        if (Math.Abs(avgScale - 1.0) > 0.001)
                        {
                            // Scaling about the base point keeps that point fixed. The block stays
                            // centered in X and Y, and its bottom stays at the original minimum Z.
                            var scaleTransform = Transform.Scale(basePoint, avgScale);
                            foreach (var geom in geometries)
                            {
                                geom.Transform(scaleTransform);
                            }
                        }
                    }
                }

                // Create the definition
                int idx = doc.InstanceDefinitions.Add(
                    definitionName,
                    string.Empty,  // Description
                    basePoint,
                    geometries,
                    attributes);

                // Add reports failure with a negative index; otherwise the index fetches the
                // stored definition.
                if (idx >= 0)
                {
                    LibraryLog.Info($"Created definition: {definitionName}");
                    return doc.InstanceDefinitions[idx];
                }

                LibraryLog.Warning($"Failed to create definition: {definitionName}");
                return null;
            }
            finally
            {
                // Runs on every path inside the try, including the early returns for empty files.
                file3dm.Dispose();
            }
        }

        /// <summary>
        /// Gets the bounding box of an InstanceDefinition by examining its geometry.
        /// Delegates to BlockPlacementUtilities service.
        /// </summary>
        public static BoundingBox GetDefinitionBoundingBox(InstanceDefinition definition)
        {
            return BlockPlacementUtilities.Instance.GetDefinitionBoundingBox(definition);
        }

        /// <summary>
        /// Gets the list of supported library file extensions.
        /// </summary>
        public static string[] GetSupportedExtensions()
        {
            // A new array is built on each call, so changes a caller makes to it do not carry
            // over.
            return new[] { ".3dm" };
        }

        /// <summary>
        /// Checks if a file path has a supported library extension.
        /// </summary>
        public static bool IsSupportedLibraryFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return false;

            var ext = Path.GetExtension(filePath);
            if (string.IsNullOrWhiteSpace(ext))
                return false;

            // The comparison ignores case, and GetExtension includes the dot: "a.3DM" matches,
            // while "a" and "a." return false.
            return GetSupportedExtensions().Any(e =>
                string.Equals(e, ext, StringComparison.OrdinalIgnoreCase));
        }

        #endregion
    }
}
