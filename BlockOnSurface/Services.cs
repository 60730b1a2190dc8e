/*
 * Measures placed block instances along their own axes, picks a target size from two measurements
 * and turns it into a one-decimal token string. It also loads block definitions from a library of
 * .3dm files, whose paths LibrarySettings resolves from a size token. Loaded or reused definitions
 * get uniform display attributes, and a text payload stored as a user string is copied from the
 * file onto the definition's members. Placed instances can be tagged with the same payload. Both
 * services are singletons with no state of their own, and they swallow file and attribute errors,
 * returning null, defaults or nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI.Gumball;
using ZalnoDor.Core;
using ZalnoDor.Services;

namespace BlockOnSurface
{
    /// <summary>
    /// Service for computing size-related operations on block instances.
    /// </summary>
    public sealed class BlockSizingService : IBlockSizingService
    {
        /// <summary>
        /// The single shared instance; the private constructor prevents any others.
        /// </summary>
        public static readonly BlockSizingService Instance = new BlockSizingService();

        private BlockSizingService() { }

        /// <summary>
        /// Takes a bounding box aligned to the plane from TryGetInstancePlane, so a rotated block
        /// reports its local extents rather than a world-aligned box. When no plane or box is
        /// available, it falls back to the world bounding-box diagonal. A null instance, or any
        /// exception, gives (1,1,1).
        /// </summary>
        public Vector3d GetBlockInstanceSize(InstanceObject instance)
        {
            if (instance == null)
                return new Vector3d(1, 1, 1);

            try
            {
                Plane plane;
                if (!TryGetInstancePlane(instance, out plane))
                {
                    var bbox = instance.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
                    return bbox.IsValid ? bbox.Diagonal : new Vector3d(1, 1, 1);
                }

                var geometry = instance.Geometry;
                if (geometry == null)
                {
                    var bbox = instance.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
                    return bbox.IsValid ? bbox.Diagonal : new Vector3d(1, 1, 1);
                }

                var localBbox = geometry.GetBoundingBox(plane);
                if (!localBbox.IsValid)
                {
                    var bbox = instance.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
                    return bbox.IsValid ? bbox.Diagonal : new Vector3d(1, 1, 1);
                }

                // Math.Abs keeps each extent non-negative; the components are the extents along
                // the instance plane's X, Y and Z.
                return new Vector3d(
                    Math.Abs(localBbox.Max.X - localBbox.Min.X),
                    Math.Abs(localBbox.Max.Y - localBbox.Min.Y),
                    Math.Abs(localBbox.Max.Z - localBbox.Min.Z));
            }
            catch
            {
                return new Vector3d(1, 1, 1);
            }
        }

        /// <summary>
        /// Recovers the instance frame by sending the world origin and the unit X and Y points
        /// through InstanceXform. The differences are the transformed axis directions, unitized so
        /// scaling does not change the plane's axes.
        /// </summary>
        public bool TryGetInstancePlane(InstanceObject instance, out Plane plane)
        {
            plane = Plane.Unset;
            if (instance == null)
                return false;

            try
            {
                var xform = instance.InstanceXform;
                var origin = xform * Point3d.Origin;
                var xPoint = xform * new Point3d(1, 0, 0);
                var yPoint = xform * new Point3d(0, 1, 0);

                var xDir = xPoint - origin;
                var yDir = yPoint - origin;

                // Unitize fails on a zero-length vector, as when the transform collapses an axis,
                // and the method then reports no plane.
                if (!xDir.Unitize() || !yDir.Unitize())
                    return false;

                plane = new Plane(origin, xDir, yDir);
                return plane.IsValid;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Example: first (2,2,2) with volume 8 and second (1,1,10) with volume 10 give (2,2,2) for
        /// First and Small, (1,1,10) for Big, and (1.5,1.5,6) for Average. Unrecognized options use
        /// Average.
        /// </summary>
        public Vector3d ComputeTargetSize(Vector3d first, Vector3d second, SizeOption option)
        {
            switch (option)
            {
                case SizeOption.First:
                    return first;

                case SizeOption.Small:
                    return GetSmallSize(first, second);

                case SizeOption.Big:
                    return GetBigSize(first, second);

                case SizeOption.Average:
                default:
                    return GetAverageSize(first, second);
            }
        }

        /// <summary>
        /// Uses only X, truncated down to one decimal and always written with a dot: 12.37 gives
        /// "12.3", 12 gives "12.0", and -0.05 gives "-0.1" because Math.Floor rounds toward
        /// negative infinity.
        /// </summary>
        public string ComputeSizeToken(Vector3d size)
        {
            return (Math.Floor(size.X * 10.0) / 10.0).ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Volumes are compared by absolute value; on a tie, both this helper and GetBigSize return
        /// first.
        /// </summary>
        private static Vector3d GetSmallSize(Vector3d first, Vector3d second)
        {
            var vol1 = Math.Abs(first.X * first.Y * first.Z);
            var vol2 = Math.Abs(second.X * second.Y * second.Z);
            return vol1 <= vol2 ? first : second;
        }

        private static Vector3d GetBigSize(Vector3d first, Vector3d second)
        {
            var vol1 = Math.Abs(first.X * first.Y * first.Z);
            var vol2 = Math.Abs(second.X * second.Y * second.Z);
            return vol1 >= vol2 ? first : second;
        }

        private static Vector3d GetAverageSize(Vector3d first, Vector3d second)
        {
            return new Vector3d(
                (first.X + second.X) / 2.0,
                (first.Y + second.Y) / 2.0,
                (first.Z + second.Z) / 2.0);
        }
    }

    /// <summary>
    /// Service for loading block definitions from library.
    /// </summary>
    public sealed class BlockLibraryService : IBlockLibraryService
    {
        public static readonly BlockLibraryService Instance = new BlockLibraryService();

        private BlockLibraryService() { }

        /// <summary>
        /// Returns null when the document, library configuration, token or resolved path is
        /// missing. An existing, non-deleted definition named after the file without its extension
        /// is reused; on each call its member colors are normalized and its block data is refreshed
        /// from the file. Otherwise the file is imported as a new definition.
        /// </summary>
        public InstanceDefinition LoadBlockDefinition(RhinoDoc doc, string sizeToken)
        {
            if (doc == null)
                return null;

            var settings = LibrarySettings.Instance;
            if (!settings.IsConfigured)
                return null;

            if (string.IsNullOrEmpty(sizeToken))
                return null;

            var blockPath = settings.GetBlockFilePath(sizeToken, ".3dm");
            if (string.IsNullOrEmpty(blockPath))
                return null;

            var definitionName = Path.GetFileNameWithoutExtension(blockPath);
            var existingDef = doc.InstanceDefinitions.Find(definitionName, true);
            if (existingDef != null && !existingDef.IsDeleted)
            {
                ApplyDefinitionMemberAttributes(doc, existingDef);
                var dataFromFile = GetBlockDataFromPath(blockPath);
                if (!string.IsNullOrWhiteSpace(dataFromFile))
                {
                    ApplyBlockDataToDefinition(doc, existingDef, dataFromFile);
                }
                return existingDef;
            }

            return ImportBlockFromFile(doc, blockPath);
        }

        /// <summary>
        /// Reads the payload for a token without a document, resolving the path the same way
        /// LoadBlockDefinition does.
        /// </summary>
        public string GetBlockData(string sizeToken)
        {
            var settings = LibrarySettings.Instance;
            if (settings == null || !settings.IsConfigured)
                return null;

            if (string.IsNullOrWhiteSpace(sizeToken))
                return null;

            var blockPath = settings.GetBlockFilePath(sizeToken, ".3dm");
            return GetBlockDataFromPath(blockPath);
        }

        /// <summary>
        /// Reads block data from a library file path without modifying the document.
        /// Useful for pre-block measurement/preview flows.
        /// </summary>
        public string GetBlockDataFromPath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return null;

            File3dm file = null;
            try
            {
                file = File3dm.Read(filePath);
            }
            catch
            {
                file = null;
            }

            if (file == null)
                return null;

            // Returns the first object's user string that starts with BlockDataMarker and skips
            // values without it. An unreadable file, or one with no marked value, gives null.
            foreach (var obj in file.Objects)
            {
                if (obj == null)
                    continue;

                string data = null;
                try
                {
                    data = obj.Attributes.GetUserString(BlockDataKey);
                }
                catch
                {
                    data = null;
                }

                if (!string.IsNullOrEmpty(data) && data.StartsWith(BlockDataMarker))
                {
                    return data;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike the file reader, this accepts the first non-blank value under BlockDataKey from
        /// any member object without checking the marker.
        /// </summary>
        public string GetBlockDataFromDefinition(InstanceDefinition definition)
        {
            if (definition == null)
                return null;

            RhinoObject[] objects = null;
            try
            {
                objects = definition.GetObjects();
            }
            catch
            {
                objects = null;
            }

            if (objects == null || objects.Length == 0)
                return null;

            foreach (var obj in objects)
            {
                if (obj == null)
                    continue;

                string data = null;
                try
                {
                    data = obj.Attributes.GetUserString(BlockDataKey);
                }
                catch
                {
                    data = null;
                }

                if (!string.IsNullOrWhiteSpace(data))
                {
                    return data;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the same payload onto every member object of the definition. ModifyAttributes
        /// runs with quiet set, and a failure on one object does not stop the rest.
        /// </summary>
        public void ApplyBlockDataToDefinition(RhinoDoc doc, InstanceDefinition definition, string data)
        {
            if (doc == null || definition == null || string.IsNullOrWhiteSpace(data))
                return;

            RhinoObject[] objects = null;
            try
            {
                objects = definition.GetObjects();
            }
            catch
            {
                objects = null;
            }

            if (objects == null || objects.Length == 0)
                return;

            foreach (var obj in objects)
            {
                if (obj == null)
                    continue;

                try
                {
                    var attrs = obj.Attributes.Duplicate();
                    attrs.SetUserString(BlockDataKey, data);
                    doc.Objects.ModifyAttributes(obj.Id, attrs, true);
                }
                catch (Exception)
                {
                    // Attribute tagging is best-effort.
                }
            }
        }

        /// <summary>
        /// Tags a single placed object; an empty id, blank data or an id not found in the document
        /// leaves everything unchanged.
        /// </summary>
        public void ApplyBlockDataToInstance(RhinoDoc doc, Guid instanceId, string data)
        {
            if (doc == null || instanceId == Guid.Empty || string.IsNullOrWhiteSpace(data))
                return;

            var obj = doc.Objects.Find(instanceId);
            if (obj == null)
                return;

            try
            {
                var attrs = obj.Attributes.Duplicate();
                attrs.SetUserString(BlockDataKey, data);
                doc.Objects.ModifyAttributes(obj.Id, attrs, true);
            }
            catch (Exception)
            {
                // Attribute tagging is best-effort.
            }
        }

        /// <summary>
        /// Copies each object's geometry from the file, skipping nested block references, and gives
        /// every copy fresh attributes on layer index 0, with color and plot color taken from the
        /// parent and the library preview color set. The definition is named after the file and
        /// based at the world origin. It returns null if the file has no usable geometry, Add fails
        /// or any exception occurs.
        /// </summary>
        private InstanceDefinition ImportBlockFromFile(RhinoDoc doc, string filePath)
        {
            try
            {
                var file = File3dm.Read(filePath);
                if (file == null)
                    return null;

                var geometryList = new List<GeometryBase>();
                var attrList = new List<ObjectAttributes>();
                var definitionColor = LibrarySettings.Instance.PreviewColor;

                foreach (var obj in file.Objects)
                {
                    if (obj == null)
                        continue;

                    GeometryBase geom = null;
                    try
                    {
                        geom = obj.Geometry;
                    }
                    catch
                    {
                        geom = null;
                    }

                    if (geom == null || geom is InstanceReferenceGeometry)
                        continue;

                    var dupGeom = geom.Duplicate();
                    if (dupGeom == null)
                        continue;

                    geometryList.Add(dupGeom);
                    var attrs = new ObjectAttributes();
                    attrs.LayerIndex = 0;
                    attrs.ColorSource = ObjectColorSource.ColorFromParent;
                    attrs.ObjectColor = definitionColor;
                    attrs.PlotColorSource = ObjectPlotColorSource.PlotColorFromParent;
                    attrs.WireDensity = -1;
                    attrList.Add(attrs);
                }

                if (geometryList.Count == 0)
                    return null;

                var definitionName = Path.GetFileNameWithoutExtension(filePath);
                var newIndex = doc.InstanceDefinitions.Add(definitionName, $"Imported from library: {filePath}", Point3d.Origin, geometryList, attrList);

                // A negative index means Add failed. On success, the new definition's members are
                // tagged with the file's payload so that GetBlockDataFromDefinition can later find
                // it.
                if (newIndex >= 0)
                {
                    var definition = doc.InstanceDefinitions[newIndex];
                    var data = GetBlockDataFromPath(filePath);
                    if (!string.IsNullOrWhiteSpace(data))
                    {
                        ApplyBlockDataToDefinition(doc, definition, data);
                    }
                    return definition;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Applies the same display attributes that ImportBlockFromFile gives new members, so
        /// reused and freshly imported definitions are displayed alike.
        /// </summary>
        private void ApplyDefinitionMemberAttributes(RhinoDoc doc, InstanceDefinition definition)
        {
            if (doc == null || definition == null)
                return;

            RhinoObject[] objects = null;
            try
            {
                objects = definition.GetObjects();
            }
            catch
            {
                objects = null;
            }

            if (objects == null || objects.Length == 0)
                return;

            var color = LibrarySettings.Instance.PreviewColor;
            foreach (var obj in objects)
            {
                if (obj == null)
                    continue;

                try
                {
                    var attrs = obj.Attributes.Duplicate();
                    attrs.ColorSource = ObjectColorSource.ColorFromParent;
                    attrs.ObjectColor = color;
                    attrs.PlotColorSource = ObjectPlotColorSource.PlotColorFromParent;
                    attrs.WireDensity = -1;
                    doc.Objects.ModifyAttributes(obj.Id, attrs, true);
                }
                catch (Exception)
                {
                    // Display normalization is best-effort; placement should continue.
                }
            }
        }

        /// <summary>
        /// The user-string key that every block-data reader and writer in this class uses.
        /// </summary>
        public const string BlockDataKey = "_bb_data";
        /// <summary>
        /// The prefix a value needs to be accepted by GetBlockDataFromPath; the other readers and
        /// the writers do not check it.
        /// </summary>
        public const string BlockDataMarker = "BB64:";
    }
}
