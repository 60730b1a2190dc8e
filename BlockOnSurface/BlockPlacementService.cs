using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using ZalnoDor.Services;

namespace BlockOnSurface
{
    /// <summary>
    /// Interface for block placement operations.
    /// </summary>
    public interface IBlockPlacementService
    {
        /// <summary>
        /// Places a block instance in the document.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="definition">The block definition.</param>
        /// <param name="transform">The placement transform.</param>
        /// <returns>The instance ID if successful, Guid.Empty otherwise.</returns>
        Guid PlaceBlock(RhinoDoc doc, InstanceDefinition definition, Transform transform);

        /// <summary>
        /// Places a block with optional mirror completion (object mirror).
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="definition">The block definition.</param>
        /// <param name="transform">The placement transform.</param>
        /// <param name="mirrorPlane">Optional mirror plane for object mirror.</param>
        /// <param name="mirrorEnabled">Whether to create mirror copy.</param>
        /// <returns>Result of the placement operation.</returns>
        PlacementStrategyResult PlaceBlockWithMirror(RhinoDoc doc, InstanceDefinition definition, 
            Transform transform, Plane? mirrorPlane, bool mirrorEnabled);

        /// <summary>
        /// Applies placement attributes (object color, WireDensity).
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="instanceId">The instance ID.</param>
        void ApplyPlacementAttributes(RhinoDoc doc, Guid instanceId);

        /// <summary>
        /// Deletes an instance from the document.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="instanceId">The instance ID.</param>
        /// <returns>True if deleted, false otherwise.</returns>
        bool DeleteInstance(RhinoDoc doc, Guid instanceId);
    }

    /// <summary>
    /// Service for placing block instances on surfaces.
    /// </summary>
    public sealed class BlockPlacementService : IBlockPlacementService
    {
        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        public static readonly BlockPlacementService Instance = new BlockPlacementService(
            PlacementTransformService.Instance);

        private readonly IPlacementTransformService _transformService;

        /// <summary>
        /// Creates a new BlockPlacementService with injected transform service.
        /// </summary>
        public BlockPlacementService(IPlacementTransformService transformService)
        {
            // A null service falls back to the shared transform service, so _transformService is
            // never null.
            _transformService = transformService ?? PlacementTransformService.Instance;
        }

        /// <summary>
        /// Places a block instance in the document.
        /// </summary>
        public Guid PlaceBlock(RhinoDoc doc, InstanceDefinition definition, Transform transform)
        {
            // Null inputs and an invalid transform return Guid.Empty, the same value as a failed
            // add, so callers cannot tell these cases apart.
            if (doc == null || definition == null || !transform.IsValid)
            {
                return Guid.Empty;
            }

            return doc.Objects.AddInstanceObject(definition.Index, transform);
        }

        /// <summary>
        /// Places a block with optional mirror completion.
        /// </summary>
        public PlacementStrategyResult PlaceBlockWithMirror(RhinoDoc doc, InstanceDefinition definition,
            Transform transform, Plane? mirrorPlane, bool mirrorEnabled)
        {
            // These checks repeat the ones in PlaceBlock so this method can return a message
            // instead of a bare Guid.Empty.
            if (doc == null || definition == null || !transform.IsValid)
            {
                return PlacementStrategyResult.Fail("Invalid input for placement");
            }

            // Place main instance
            var instanceId = PlaceBlock(doc, definition, transform);
            if (instanceId == Guid.Empty)
            {
                return PlacementStrategyResult.Fail("Failed to place block instance");
            }

            // Attributes go on the main instance before the mirror is tried, so the main instance
            // keeps them even when the mirror step fails.
            ApplyPlacementAttributes(doc, instanceId);

            // Handle mirror if enabled and plane available
            if (mirrorEnabled && mirrorPlane.HasValue && mirrorPlane.Value.IsValid)
            {
                var mirrorTransform = _transformService.ComputeMirrorTransform(mirrorPlane.Value, transform);
                if (mirrorTransform.IsValid)
                {
                    var mirrorInstanceId = PlaceBlock(doc, definition, mirrorTransform);
                    if (mirrorInstanceId != Guid.Empty)
                    {
                        ApplyPlacementAttributes(doc, mirrorInstanceId);
                        return PlacementStrategyResult.OkWithMirror(
                            transform, instanceId, mirrorTransform, mirrorInstanceId, 2);
                    }
                }
            }

            return PlacementStrategyResult.Ok(transform, instanceId, 1);
        }

        /// <summary>
        /// Applies standard placement attributes.
        /// </summary>
        public void ApplyPlacementAttributes(RhinoDoc doc, Guid instanceId)
        {
            if (doc == null || instanceId == Guid.Empty) return;

            // An id that is no longer in the table is skipped silently.
            var obj = doc.Objects.Find(instanceId);
            if (obj == null) return;

            try
            {
                // Attributes are edited on a copy and written back through the object table,
                // because changing obj.Attributes directly would not update the document.
                var attrs = obj.Attributes.Duplicate();
                attrs.ColorSource = ObjectColorSource.ColorFromObject;
                // The colour is read from LibrarySettings on every call, so instances placed later
                // take the current setting.
                attrs.ObjectColor = LibrarySettings.Instance.PreviewColor;
                attrs.WireDensity = -1;
                doc.Objects.ModifyAttributes(instanceId, attrs, true);
            }
            catch
            {
                // Ignore attribute errors
            }
        }

        /// <summary>
        /// Deletes an instance from the document.
        /// </summary>
        public bool DeleteInstance(RhinoDoc doc, Guid instanceId)
        {
            // Null documents and empty ids return false without touching the table.
            if (doc == null || instanceId == Guid.Empty) return false;
            return doc.Objects.Delete(instanceId, true);
        }
    }
}
