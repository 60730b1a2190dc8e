/*
 * Runs interactive block-placement sessions on a Brep. The single-block and edit sessions stage
 * each pick as preview objects and create real block instances from them only after the picking
 * loop ends. The pair and multi-pair sessions insert instances, plus an optional mirrored copy, on
 * every pick. Each session builds a BlockPlacementConfig, wires a CommandKeyboardAdapter whose
 * hotkey handler changes that config, and loops on a caller-supplied placement delegate until it
 * returns false. In the preview sessions a PreviewEditManager and a PreviewEditMouseService are
 * shared: after each pick the loop reads the mouse service's flags to choose between a drag drop,
 * a re-pick and a new placement. Private helpers rebuild preview geometry from block data text,
 * add number label dots, and find the surface normal and face index at a point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalnoDor;
using ZalnoDor.Core;
using ZalnoDor.Interaction;
using ZalnoDor.Enhancements;
using ZalnoDor.Core.Logging;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using ZalnoDor.Services;
using ZalnoDor.Services.Preview;
using ZalnoDor.Contracts;
using Keys = System.Windows.Forms.Keys;
using Enhancements = ZalnoDor.Enhancements;
namespace ZalnoDor.Services
{
    /// <summary>
    /// Holds no mutable static state. Each session keeps its config, preview manager, counters and
    /// error text in locals, and the hotkey and mouse lambdas capture those locals. Everything the
    /// caller owns (picking, attribute writing, hotkey logic, mirror-plane lookup) comes in as a
    /// delegate.
    /// </summary>
    public static class BlockPlacementSessionService
    {
        /// <summary>
        /// Exposes the inline session service instance.
        /// </summary>
        public static ZalnoDor.Contracts.IBlockPlacementSessionService Service
            => ZalnoDor.Contracts.BlockPlacementSessionServiceImpl.Instance;

        // ---- Delegates to avoid referencing command private methods ----
        public delegate bool TryGetBlockPlacementOnBrepDelegate(
            Rhino.RhinoDoc doc,
            Brep brep,
            Func<InstanceDefinition> getDefinition,
            string prompt,
            out Transform transform,
            out string error,
            BlockPlacementConfig config,
            Func<List<Transform>> getPreviewTransforms);

        /// <summary>
        /// Called once for each newly created instance id, before any block data is written to that
        /// instance.
        /// </summary>
        public delegate void ApplyAttributesDelegate(Rhino.RhinoDoc doc, Guid instanceId);
        /// <summary>
        /// Called with the session's block data string only when that string is not null or
        /// whitespace.
        /// </summary>
        public delegate void ApplyBlockDataToInstanceDelegate(Rhino.RhinoDoc doc, Guid instanceId, string blockData);
        /// <summary>
        /// Called after the instance write with the same block data, so the definition is written
        /// again for every instance created.
        /// </summary>
        public delegate void ApplyBlockDataToDefinitionDelegate(Rhino.RhinoDoc doc, InstanceDefinition definition, string blockData);
        /// <summary>
        /// The session passes its own placed list and a counter by ref. Every session here hands
        /// the handler a separate local counter and copies it back into placedCount after each
        /// call, so the handler's changes show up in the returned count.
        /// </summary>
        public delegate void HandleHotkeyDelegate(Keys key, BlockPlacementConfig config, Rhino.RhinoDoc doc, List<Guid> placedInstances, ref int placedCount);
        /// <summary>
        /// Loads or creates a block definition from the library by size token.
        /// </summary>
        public delegate InstanceDefinition LoadBlockDefinitionFromLibraryDelegate(Rhino.RhinoDoc doc, string sizeToken);

        /// <summary>
        /// Tries to get a mirror plane for pair placement.
        /// </summary>
        public delegate Plane? TryGetMirrorPlaneDelegate(Brep brep, Point3d firstPoint, Point3d secondPoint);
        // Delegate to check whether placement should be suppressed (hover/drag)
        public delegate bool IsPlacementSuppressedDelegate();

        /// <summary>
        /// A base key set for sessions. Compared with PairHotkeys it lacks D1, D2, R, G and H, and
        /// it has none of the N/P navigation keys.
        /// </summary>
        private static readonly Keys[] CommonHotkeys = new[] { Keys.Q, Keys.E, Keys.A, Keys.D, Keys.Z, Keys.C, Keys.W, Keys.S, Keys.F, Keys.U, Keys.V, Keys.M, Keys.X };

        /// <summary>
        /// Hotkeys for pair mode: includes 1/2 for scaleX (width) only
        /// </summary>
        private static readonly Keys[] PairHotkeys = new[] { Keys.Q, Keys.E, Keys.D1, Keys.D2, Keys.A, Keys.D, Keys.Z, Keys.C, Keys.R, Keys.W, Keys.S, Keys.F, Keys.U, Keys.V, Keys.M, Keys.X, Keys.G, Keys.H };

        /// <summary>
        /// Hotkeys for multi-pair mode: includes N/P for pair navigation
        /// </summary>
        private static readonly Keys[] MultiPairHotkeys = new[] { Keys.Q, Keys.E, Keys.D1, Keys.D2, Keys.A, Keys.D, Keys.Z, Keys.C, Keys.R, Keys.W, Keys.S, Keys.F, Keys.U, Keys.V, Keys.M, Keys.X, Keys.G, Keys.N, Keys.P, Keys.H };

        /// <summary>
        /// Every RunSingleBlockPlacementSession overload forwards to
        /// RunSingleBlockPlacementSessionInternal. They differ only in which starting values they
        /// accept, and the rest default to scale 1.0, rotation 0, elevation 0 and all three display
        /// toggles on. With one uniform initialScaleFactor, for example 1.2, X, Y and Z each start
        /// at 1.2. The X/Y-plus-elevation overload keeps Z at 1.0.
        /// </summary>
        public static int RunSingleBlockPlacementSession(
            Rhino.RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            HandleHotkeyDelegate handleHotkey,
            ApplyAttributesDelegate applyAttributes,
            ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition)
            => RunSingleBlockPlacementSessionInternal(
                doc,
                brep,
                brepObject,
                pairInfo,
                tryGetPlacement,
                handleHotkey,
                applyAttributes,
                applyBlockDataToInstance,
                applyBlockDataToDefinition,
                initialScaleFactorX: 1.0,
                initialScaleFactorY: 1.0,
                initialScaleFactorZ: 1.0,
                initialRotationDegrees: 0.0,
                initialExtraElevation: 0.0,
                showBlockDataBlockCurve: true,
                showDistanceIndicators: true,
                showEditLabels: true);

        /// <summary>
        /// Runs a single-block placement session with optional Block curve preview control.
        /// </summary>
        public static int RunSingleBlockPlacementSession(
            Rhino.RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            HandleHotkeyDelegate handleHotkey,
            ApplyAttributesDelegate applyAttributes,
            ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition,
            bool showBlockDataBlockCurve,
            bool showDistanceIndicators = true,
            bool showEditLabels = true)
            => RunSingleBlockPlacementSessionInternal(
                doc,
                brep,
                brepObject,
                pairInfo,
                tryGetPlacement,
                handleHotkey,
                applyAttributes,
                applyBlockDataToInstance,
                applyBlockDataToDefinition,
                initialScaleFactorX: 1.0,
                initialScaleFactorY: 1.0,
                initialScaleFactorZ: 1.0,
                initialRotationDegrees: 0.0,
                initialExtraElevation: 0.0,
                showBlockDataBlockCurve: showBlockDataBlockCurve,
                showDistanceIndicators: showDistanceIndicators,
                showEditLabels: showEditLabels);

        /// <summary>
        /// Runs a single-block placement session with initial scale factor (backward compatibility).
        /// </summary>
        public static int RunSingleBlockPlacementSession(
            Rhino.RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            HandleHotkeyDelegate handleHotkey,
            ApplyAttributesDelegate applyAttributes,
            ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition,
            double initialScaleFactor)
            => RunSingleBlockPlacementSessionInternal(
                doc,
                brep,
                brepObject,
                pairInfo,
                tryGetPlacement,
                handleHotkey,
                applyAttributes,
                applyBlockDataToInstance,
                applyBlockDataToDefinition,
                initialScaleFactorX: initialScaleFactor,
                initialScaleFactorY: initialScaleFactor,
                initialScaleFactorZ: initialScaleFactor,
                initialRotationDegrees: 0.0,
                initialExtraElevation: 0.0,
                showBlockDataBlockCurve: true,
                showDistanceIndicators: true,
                showEditLabels: true);

        /// <summary>
        /// Runs a single-block placement session with initial scale factor and elevation (backward compatibility).
        /// </summary>
        public static int RunSingleBlockPlacementSession(
            Rhino.RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            HandleHotkeyDelegate handleHotkey,
            ApplyAttributesDelegate applyAttributes,
            ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition,
            double initialScaleFactor,
            double initialExtraElevation)
            => RunSingleBlockPlacementSessionInternal(
                doc,
                brep,
                brepObject,
                pairInfo,
                tryGetPlacement,
                handleHotkey,
                applyAttributes,
                applyBlockDataToInstance,
                applyBlockDataToDefinition,
                initialScaleFactorX: initialScaleFactor,
                initialScaleFactorY: initialScaleFactor,
                initialScaleFactorZ: initialScaleFactor,
                initialRotationDegrees: 0.0,
                initialExtraElevation: initialExtraElevation,
                showBlockDataBlockCurve: true,
                showDistanceIndicators: true,
                showEditLabels: true);

        /// <summary>
        /// Runs a single-block placement session with initial scale X/Y and elevation.
        /// </summary>
        public static int RunSingleBlockPlacementSession(
            Rhino.RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            HandleHotkeyDelegate handleHotkey,
            ApplyAttributesDelegate applyAttributes,
            ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition,
            double initialScaleFactorX,
            double initialScaleFactorY,
            double initialExtraElevation)
            => RunSingleBlockPlacementSessionInternal(
                doc,
                brep,
                brepObject,
                pairInfo,
                tryGetPlacement,
                handleHotkey,
                applyAttributes,
                applyBlockDataToInstance,
                applyBlockDataToDefinition,
                initialScaleFactorX: initialScaleFactorX,
                initialScaleFactorY: initialScaleFactorY,
                initialScaleFactorZ: 1.0,
                initialRotationDegrees: 0.0,
                initialExtraElevation: initialExtraElevation,
                showBlockDataBlockCurve: true,
                showDistanceIndicators: true,
                showEditLabels: true);

        /// <summary>
        /// Runs a single-block placement session with all 4 DataObject parameters.
        /// </summary>
        public static int RunSingleBlockPlacementSession(
            Rhino.RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            HandleHotkeyDelegate handleHotkey,
            ApplyAttributesDelegate applyAttributes,
            ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition,
            double initialScaleFactorX,
            double initialScaleFactorY,
            double initialScaleFactorZ,
            double initialExtraElevation)
            => RunSingleBlockPlacementSessionInternal(
                doc,
                brep,
                brepObject,
                pairInfo,
                tryGetPlacement,
                handleHotkey,
                applyAttributes,
                applyBlockDataToInstance,
                applyBlockDataToDefinition,
                initialScaleFactorX: initialScaleFactorX,
                initialScaleFactorY: initialScaleFactorY,
                initialScaleFactorZ: initialScaleFactorZ,
                initialRotationDegrees: 0.0,
                initialExtraElevation: initialExtraElevation,
                showBlockDataBlockCurve: true,
                showDistanceIndicators: true,
                showEditLabels: true);

        /// <summary>
        /// Runs a single-block placement session with all 5 DataObject properties (rotation, scale X/Y/Z, elevation).
        /// </summary>
        public static int RunSingleBlockPlacementSession(
            Rhino.RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            HandleHotkeyDelegate handleHotkey,
            ApplyAttributesDelegate applyAttributes,
            ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition,
            double initialScaleFactorX,
            double initialScaleFactorY,
            double initialScaleFactorZ,
            double initialRotationDegrees,
            double initialExtraElevation)
            => RunSingleBlockPlacementSessionInternal(
                doc,
                brep,
                brepObject,
                pairInfo,
                tryGetPlacement,
                handleHotkey,
                applyAttributes,
                applyBlockDataToInstance,
                applyBlockDataToDefinition,
                initialScaleFactorX: initialScaleFactorX,
                initialScaleFactorY: initialScaleFactorY,
                initialScaleFactorZ: initialScaleFactorZ,
                initialRotationDegrees: initialRotationDegrees,
                initialExtraElevation: initialExtraElevation,
                showBlockDataBlockCurve: true,
                showDistanceIndicators: true,
                showEditLabels: true);

        /// <summary>
        /// Runs a single-block placement session with initial scale, elevation, and optional Block curve preview control.
        /// </summary>
        public static int RunSingleBlockPlacementSession(
            Rhino.RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            HandleHotkeyDelegate handleHotkey,
            ApplyAttributesDelegate applyAttributes,
            ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition,
            double initialScaleFactorX,
            double initialScaleFactorY,
            double initialScaleFactorZ,
            double initialRotationDegrees,
            double initialExtraElevation,
            bool showBlockDataBlockCurve,
            bool showDistanceIndicators = true,
            bool showEditLabels = true)
            => RunSingleBlockPlacementSessionInternal(
                doc,
                brep,
                brepObject,
                pairInfo,
                tryGetPlacement,
                handleHotkey,
                applyAttributes,
                applyBlockDataToInstance,
                applyBlockDataToDefinition,
                initialScaleFactorX: initialScaleFactorX,
                initialScaleFactorY: initialScaleFactorY,
                initialScaleFactorZ: initialScaleFactorZ,
                initialRotationDegrees: initialRotationDegrees,
                initialExtraElevation: initialExtraElevation,
                showBlockDataBlockCurve: showBlockDataBlockCurve,
                showDistanceIndicators: showDistanceIndicators,
                showEditLabels: showEditLabels);

        /// <summary>
        /// Runs an edit placement session with pre-placed blocks from existing instances.
        /// Allows adding new blocks and canceling the entire session without affecting original docs.
        /// </summary>
        /// <param name="doc">The current Rhino document.</param>
        /// <param name="brep">The target Brep surface for placement.</param>
        /// <param name="brepObject">The object containing the brep (can be null).</param>
        /// <param name="pairInfo">The pair definition info with block definitions.</param>
        /// <param name="tryGetPlacement">Delegate for getting placement.</param>
        /// <param name="handleHotkey">Delegate for handling hotkeys.</param>
        /// <param name="applyAttributes">Delegate for applying attributes.</param>
        /// <param name="applyBlockDataToInstance">Delegate for applying block data.</param>
        /// <param name="applyBlockDataToDefinition">Delegate for applying block definition data.</param>
        /// <param name="existingTransforms">List of existing instance transforms for pre-placement.</param>
        /// <param name="existingInstanceIds">List of original instance IDs to delete (if not copy mode).</param>
        /// <param name="copyMode">If true, create new instances without deleting originals. If false, replace mode.</param>
        /// <returns>The count of newly placed (preview) instances.</returns>
        public static int RunEditBlockPlacementSession(
            Rhino.RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            HandleHotkeyDelegate handleHotkey,
            ApplyAttributesDelegate applyAttributes,
            ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition,
            List<Transform> existingTransforms,
            List<Guid> existingInstanceIds,
            double initialScaleX = 1.0,
            double initialScaleY = 1.0,
            double initialScaleZ = 1.0,
            double initialRotation = 0.0,
            double initialElevation = 0.0,
            bool copyMode = false,
            bool initialFlip = false)
        {
            // The guards below reject a missing document, Brep, pair info, first definition or
            // placement delegate before any undo record or preview object is created.
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (brep == null) throw new ArgumentNullException(nameof(brep));
            if (pairInfo == null) throw new ArgumentNullException(nameof(pairInfo));
            // Only pairInfo.First is previewed and instanced in this session; the Second
            // definition is not used here.
            if (pairInfo.First == null) throw new ArgumentException("PairInfo.First cannot be null", nameof(pairInfo));
            if (tryGetPlacement == null) throw new ArgumentNullException(nameof(tryGetPlacement));
            // Transforms and instance ids are paired by position in the loop below. Both lists
            // must be non-empty, and entries beyond the shorter list are ignored.
            if (existingTransforms == null || existingTransforms.Count == 0) throw new ArgumentException("existingTransforms cannot be null or empty", nameof(existingTransforms));
            if (existingInstanceIds == null || existingInstanceIds.Count == 0) throw new ArgumentException("existingInstanceIds cannot be null or empty", nameof(existingInstanceIds));

            // Both the preview builder and the final AddInstanceObject use this definition for
            // every placement, pre-loaded or new.
            InstanceDefinition blockDefinition = pairInfo.First;
            // Starts at zero. It changes only through the hotkey handler's ref counter and through
            // the finalize loop, which adds one per created instance.
            int placedCount = 0;
            // Stays empty while the loop runs, because real instances are created only after it
            // ends. Any placed-list logic in handleHotkey therefore sees an empty list during the
            // session.
            List<Guid> placedInstances = new List<Guid>();

            // Prompt shown by the placement getter on each pass. U and V are handled inline below,
            // and the other keys go to handleHotkey.
            string prompt = "Click to place/edit block, Enter to finish (A/D=Rotate, Q/E=Scale3D, 1/2=ScaleX, W/S=Elevation, F=Flip, V=Data, Z=Reset, C=45°, U=Undo, H=Help)";

            // Create preview manager for lightweight previews
            ZalnoDor.Services.Preview.PreviewEditManager previewManager = new ZalnoDor.Services.Preview.PreviewEditManager(doc);

            // Compute block dimensions for config
            var defBox = BlockPlacementUtilities.Instance.GetDefinitionBoundingBox(blockDefinition);
            // The size of the definition's bounding box along each axis. For example, a box from
            // (0,0,0) to (2,1,0.5) gives (2,1,0.5). An invalid box yields Vector3d.Zero.
            Vector3d defBoxSize = defBox.IsValid
                ? new Vector3d(defBox.Max.X - defBox.Min.X, defBox.Max.Y - defBox.Min.Y, defBox.Max.Z - defBox.Min.Z)
                : Vector3d.Zero;

            // Seeds the shared config from the caller's starting values. It uses a 3-degree
            // rotation step and 0.05 steps for scale and elevation. Data preview starts on, and
            // ShowEditLabels is left at BlockPlacementConfig's default.
            var config = new BlockPlacementConfig
            {
                RotationDegrees = initialRotation,
                RotationStepDegrees = 3.0,
                ScaleFactorX = initialScaleX,
                ScaleFactorY = initialScaleY,
                ScaleFactorZ = initialScaleZ,
                ScaleStep = 0.05,
                ExtraElevation = initialElevation,
                ElevationStep = 0.05,
                FlipNormal = initialFlip,
                HelperXAxisWorld = Vector3d.Unset,
                OriginalBlockDimensions = defBoxSize,
                ShowBlockDataPreview = true,
                ShowDistanceIndicators = true,
                ShowBlockDataBlockCurve = true
            };

            // Convert existing instances to preview objects at their current positions
            uint previewConversionUndo = doc.BeginUndoRecord("Edit Block Instances - Convert to Preview");
            // The conversion of existing instances into previews, and the deletion of the
            // originals in replace mode, sit inside one undo record that the finally block always
            // closes, even if a step throws.
            try
            {
                // Bounded by both counts. For example, three transforms with two ids converts only
                // the first two.
                for (int i = 0; i < existingTransforms.Count && i < existingInstanceIds.Count; i++)
                {
                    // The stored transform is reused as-is for the preview, so a pre-loaded block
                    // appears exactly where its instance was.
                    Transform t = existingTransforms[i];
                    Guid sourceId = existingInstanceIds[i];
                    
                    // An invalid transform or an empty id skips the entry entirely, so no preview
                    // is made for it and no original is deleted.
                    if (!t.IsValid || sourceId == Guid.Empty)
                        continue;

                    double origScaleFactorX, origScaleFactorY, origScaleFactorZ, origRotation, origElevation;
                    bool origFlipNormal;
                    
                    // Reads the per-instance options that the finalize step saves with
                    // SavePlacementOptions. They are attached to the preview's edit state so
                    // re-picks and drags keep each block's own scale, rotation, elevation and
                    // flip.
                    BlockAttributeService.TryGetPlacementOptions(doc, sourceId, out origScaleFactorX, out origScaleFactorY, out origScaleFactorZ, out origRotation, out origElevation, out origFlipNormal);

                    // A local copy is passed by ref because CreatePreviewObjects sets it to false
                    // when no data curves can be built and it falls back to a block-instance
                    // preview.
                    bool showDataPreview = config.ShowBlockDataPreview;
                    var previewIds = CreatePreviewObjects(doc, blockDefinition, pairInfo.BlockData, t, ref showDataPreview, config.ShowBlockDataBlockCurve);
                    // A fallback turns data preview off in the shared config, so later previews
                    // are built in block mode. A toast and a change notification are raised.
                    if (showDataPreview != config.ShowBlockDataPreview)
                    {
                        config.ShowBlockDataPreview = showDataPreview;
                        ZalnoDor.Services.PreviewToastService.Show("Preview: Block");
                        config.NotifyChanged();
                    }

                    // The placement is registered only when at least one preview object was
                    // created.
                    if (previewIds.Count > 0)
                    {
                        // Transforming the origin gives the insertion point. For a transform that
                        // only translates by (5,2,0), the result is (5,2,0).
                        Point3d instancePos = t * Point3d.Origin;
                        // Looked up from the Brep at the insertion point rather than from the
                        // transform, so the stored normal matches the surface under the block.
                        Vector3d normal = GetSurfaceNormalAt(brep, instancePos);
                        int brepFaceIndex = GetBrepFaceIndexAt(brep, instancePos);

                        // The current count is passed as the zero-based index before the add, so
                        // the first pre-loaded block gets the label "1". When ShowEditLabels is
                        // off, Guid.Empty is stored.
                        Guid labelId = config.ShowEditLabels ? AddEditLabelForPreviewAt(doc, previewManager.Placements.Count, instancePos) : Guid.Empty;

                        // Stores the original instance's own options, not the session config, so
                        // each pre-loaded block keeps its individual values.
                        previewManager.AddPlacement(previewIds, t, instancePos, normal, origRotation, origScaleFactorX, origScaleFactorY, origScaleFactorZ, origElevation, origFlipNormal, labelId, brepFaceIndex);

                        LibraryLog.Info($"Pre-loaded block {previewManager.Placements.Count} for editing (scale={origScaleFactorX:F2},{origScaleFactorY:F2},{origScaleFactorZ:F2} rot={origRotation:F1}°)");
                    }

                    // Copy mode leaves the originals in place, so finishing adds new instances
                    // next to them. Replace mode deletes each original here, inside the same undo
                    // record as the conversion.
                    if (!copyMode)
                    {
                        RhinoObject originalInstance = doc.Objects.Find(sourceId);
                        if (originalInstance != null)
                        {
                            // The original is unlocked and shown before deletion, so the delete
                            // call acts on a normal, visible object.
                            if (originalInstance.IsLocked)
                            {
                                doc.Objects.Unlock(sourceId, true);
                            }
                            if (!originalInstance.Visible)
                            {
                                doc.Objects.Show(sourceId, true);
                            }
                            // quiet suppresses messages from the delete. The success flag is only
                            // logged; it does not change the flow.
                            bool deleted = doc.Objects.Delete(sourceId, quiet: true);
                            LibraryLog.Info($"Delete original instance {sourceId}: {(deleted ? "SUCCESS" : "FAILED")}");
                        }
                        else
                        {
                            // A missing original is only logged; its preview has already been
                            // created above.
                            LibraryLog.Info($"Original instance {sourceId} not found for deletion");
                        }
                    }
                }
                // One redraw after all conversions, rather than one per block.
                doc.Views.Redraw();
                
                // Used only for the log line and the console message that follow.
                string modeText = copyMode ? "copy" : "replace";
                LibraryLog.Info($"copyMode={copyMode}, modeText={modeText}");
                RhinoApp.WriteLine($"Loaded {previewManager.Placements.Count} existing block(s) for editing ({modeText} mode)");
            }
            finally
            {
                // Closing this record groups every preview creation and deletion above into one
                // undo step.
                doc.EndUndoRecord(previewConversionUndo);
            }

            // Holds the last error text from the placement getter. It is checked after the session
            // to decide whether to log.
            string error = null;

            // Created either before the loop, when blocks were pre-loaded, or lazily inside it
            // after the first placement. It is disposed in the finally block below.
            PreviewEditMouseService previewEditMouse = null;

            // Keyboard monitoring lives for the whole picking loop. The using block disposes the
            // adapter after finalization has run inside it.
            using (var kb = new CommandKeyboardAdapter(
                Enhancements.HotkeyRegistry.Instance,
                suppressLetterAndDigit: false,
                trackForTextInput: false))
            {
                // The hotkey handler works on this separate counter, and the result is copied back
                // into placedCount after each call.
                int localPlacedCount = placedCount;
                // Runs for each monitored hotkey. U and V are handled here against the preview
                // manager, and the other keys are forwarded to handleHotkey.
                kb.HotkeyTriggered += (sender2, key) =>
                {
                    // U removes the last preview placement through the manager. With no
                    // placements, U falls through to handleHotkey instead.
                    if (key == Keys.U && previewManager.Placements.Count > 0)
                    {
                        if (previewManager.Undo())
                        {
                            RhinoApp.WriteLine("Undo: Removed last preview object");
                        }
                        return;
                    }
                    // V hotkey: toggle between showing actual preview objects vs bounding box
                    if (key == Keys.V)
                    {
                        // Flips between data-curve previews and block-instance previews, and
                        // announces the requested mode with a toast.
                        config.ShowBlockDataPreview = !config.ShowBlockDataPreview;
                        ZalnoDor.Services.PreviewToastService.Show(
                            $"Preview: {(config.ShowBlockDataPreview ? "Data" : "Block")}");

                        // Switch existing placed objects to new mode
                        if (previewManager.Placements.Count > 0)
                        {
                            // Every existing placement is rebuilt in the new mode. If any rebuild
                            // had to fall back to a block instance, the helper returns false.
                            bool newDataPreview = config.ShowBlockDataPreview;
                            bool actualDataPreview = SwitchPlacedObjectsDisplayMode(
                                doc, previewManager, blockDefinition, pairInfo.BlockData, newDataPreview, config.ShowBlockDataBlockCurve);
                            // A forced fallback overrides the user's toggle: the config switches
                            // back to block mode and a second toast reports it.
                            if (actualDataPreview != newDataPreview)
                            {
                                config.ShowBlockDataPreview = actualDataPreview;
                                ZalnoDor.Services.PreviewToastService.Show("Preview: Block");
                            }
                        }
                        // Raised whether or not any placements existed, so anything watching the
                        // config sees the toggle.
                        config.NotifyChanged();
                        return;
                    }
                    // Keys other than U and V, and U with no placements, go to the caller's
                    // handler. That handler can change rotation, scale, elevation and flip in the
                    // shared config.
                    handleHotkey(key, config, doc, placedInstances, ref localPlacedCount);
                    placedCount = localPlacedCount;
                };
                // Echo suppression and monitoring use the same PairHotkeys set, so digit keys 1
                // and 2 are caught here as well.
                kb.SuppressEcho(PairHotkeys);
                // Monitoring starts before the loop and is stopped in the finally block, so an
                // exception in the loop still releases the keys.
                kb.StartMonitoring(PairHotkeys);
                try
                {
                    // Reports the definition name and the number of pre-loaded placements.
                    RhinoApp.WriteLine($"Edit session: {blockDefinition.Name} ({previewManager.Placements.Count} pre-loaded)");

                    // Create mouse service for dragging preview objects (if any pre-loaded)
                    if (previewManager.Placements.Count > 0)
                    {
                        // Built up front only when pre-loading produced placements. The edit-state
                        // list is read through a callback so it reflects adds and undos made
                        // later.
                        previewEditMouse = new PreviewEditMouseService(
                            doc,
                            brep,
                            getEditStates: () => previewManager.Placements.EditStates,
                            onClicked: (DataObjectEditState state) =>
                            {
                                // Guard against re-triggering while already in re-pick mode
                                if (previewManager.Session.Mode == PreviewEditMode.RePicking)
                                {
                                    // A second click while a re-pick is pending is ignored, so the
                                    // saved config from the first click is not overwritten.
                                    LibraryLog.Info("Already in re-pick mode, ignoring label click");
                                    return;
                                }
                                
                                // Index is zero-based, so block 1 in the log and the toast matches
                                // label "1".
                                LibraryLog.Info($"Block {state.Index + 1} clicked - entering re-pick mode");
                                // A timed toast in a light pink colour tells the user that the
                                // next click re-places this block.
                                ZalnoDor.Services.PreviewToastService.Show($"Click a new location for block {state.Index + 1}", seconds: 2.5, color: System.Drawing.Color.FromArgb(230, 255, 180, 220));

                                // Snapshot of the config before it is overwritten with the clicked
                                // block's values. It is restored once the re-pick completes.
                                var savedState = ZalnoDor.Services.Preview.ConfigSnapshot.FromConfig(
                                    config.RotationDegrees, config.ScaleFactorX, config.ScaleFactorY,
                                    config.ScaleFactorZ, config.ExtraElevation, config.FlipNormal);
                                // Puts the session in re-pick mode for this index and keeps the
                                // snapshot as SavedConfig.
                                previewManager.Session.StartRePick(state.Index, savedState);
                                
                                // Apply clicked block's properties to config
                                config.RotationDegrees = state.RotationDegrees;
                                // Loading the block's own scale, elevation and flip into the
                                // config makes the live preview and the re-placed block keep its
                                // settings, and hotkeys during the re-pick adjust that block.
                                config.ScaleFactorX = state.ScaleFactorX;
                                config.ScaleFactorY = state.ScaleFactorY;
                                config.ScaleFactorZ = state.ScaleFactorZ;
                                config.ExtraElevation = state.Elevation;
                                config.FlipNormal = state.FlipNormal;
                                // Notifies config listeners after all six fields are set, so they
                                // see one consistent change.
                                config.NotifyChanged();
                                
                                // Clear old objects immediately so the re-pick block snaps at click position
                                // not at old position. We'll re-add new objects on re-pick completion.
                                if (state.Index >= 0 && state.Index < previewManager.Placements.Count)
                                {
                                    // Deleting the block's preview objects now means only the live
                                    // preview is drawn during the re-pick. New objects are created
                                    // when the next pick completes.
                                    previewManager.Placements.DeleteObjectsAt(state.Index);
                                }
                            },
                            onDragged: null,
                            onDragStarted: (DataObjectEditState state) =>
                            {
                                // Guard against being in drag mode already
                                if (previewManager.Session.Mode == PreviewEditMode.Dragging)
                                {
                                    // A drag already in progress keeps its first saved snapshots.
                                    return;
                                }
                                
                                // The session's current settings, restored after the drop.
                                var currentConfig = ZalnoDor.Services.Preview.ConfigSnapshot.FromConfig(
                                    config.RotationDegrees, config.ScaleFactorX, config.ScaleFactorY,
                                    config.ScaleFactorZ, config.ExtraElevation, config.FlipNormal);
                                // The dragged block's own settings, built from the edit state's
                                // fields.
                                var editConfig = ZalnoDor.Services.Preview.ConfigSnapshot.FromConfig(
                                    state.RotationDegrees, state.ScaleFactorX, state.ScaleFactorY,
                                    state.ScaleFactorZ, state.Elevation, state.FlipNormal);
                                // Enters drag mode with both snapshots. SavedConfig later returns
                                // the current-config one.
                                previewManager.Session.StartDrag(state.Index, currentConfig, editConfig);

                                // Apply clicked block's properties to config
                                config.RotationDegrees = state.RotationDegrees;
                                // While dragging, the config carries the dragged block's values,
                                // so the live preview shows it as it was placed.
                                config.ScaleFactorX = state.ScaleFactorX;
                                config.ScaleFactorY = state.ScaleFactorY;
                                config.ScaleFactorZ = state.ScaleFactorZ;
                                config.ExtraElevation = state.Elevation;
                                config.FlipNormal = state.FlipNormal;
                                // Notifies listeners once after the swap of all six values.
                                config.NotifyChanged();
                            },
                            log: (msg) => LibraryLog.Info($"[EditSession] {msg}"));
                        // The service starts reacting to mouse input only after Enable.
                        previewEditMouse.Enable();
                    }

                    // One pass per result from the placement getter. Each pass handles exactly one
                    // of: a drag drop, a pass-through while the mouse owns an interaction, a
                    // re-pick, or a new placement.
                    while (true)
                    {
                        // Create preview mouse service if not already created (e.g. placed only via active placement loop)
                        if (previewEditMouse == null && previewManager.Placements.Count > 0)
                        {
                            // Covers sessions whose first placement was made in this loop. This
                            // variant has no drag-start handler, and its click handler snapshots
                            // the config before entering re-pick.
                            previewEditMouse = new PreviewEditMouseService(
                                doc,
                                brep,
                                getEditStates: () => previewManager.Placements.EditStates,
                                onClicked: (DataObjectEditState state) =>
                                {
                                    // Guard against re-triggering while already in re-pick mode
                                    if (previewManager.Session.Mode == PreviewEditMode.RePicking)
                                    {
                                        // Ignores clicks during an active re-pick, keeping the
                                        // first snapshot.
                                        return;
                                    }
                                    
                                    var currentConfig = ZalnoDor.Services.Preview.ConfigSnapshot.FromConfig(
                                        config.RotationDegrees, config.ScaleFactorX, config.ScaleFactorY,
                                        config.ScaleFactorZ, config.ExtraElevation, config.FlipNormal);
                                    // The snapshot passed here becomes SavedConfig and is restored
                                    // after the re-place.
                                    previewManager.Session.StartRePick(state.Index, currentConfig);

                                    // Initialize config with block's properties for 360° rotation tracking
                                    config.RotationDegrees = state.RotationDegrees;
                                    // Copies the clicked block's options into the config so the
                                    // re-pick preview starts from them.
                                    config.ScaleFactorX = state.ScaleFactorX;
                                    config.ScaleFactorY = state.ScaleFactorY;
                                    config.ScaleFactorZ = state.ScaleFactorZ;
                                    config.ExtraElevation = state.Elevation;
                                    config.FlipNormal = state.FlipNormal;
                                    config.NotifyChanged();

                                    // Clear old objects immediately so the re-pick block snaps at click position
                                    // not at old position. We'll re-add new objects on re-pick completion.
                                    if (state.Index >= 0 && state.Index < previewManager.Placements.Count)
                                    {
                                        // The old preview objects are removed right away; new ones
                                        // are added when the pick completes.
                                        previewManager.Placements.DeleteObjectsAt(state.Index);
                                    }
                                },
                                onDragged: null,
                                onDragStarted: null,
                                log: (msg) => LibraryLog.Info($"[EditSession] {msg}"));
                            // Enabled immediately, so clicks on placements take effect from the
                            // next getter call.
                            previewEditMouse.Enable();
                        }

                        // Block placement whenever preview mouse is actively editing (pending interaction or drag)
                        var interactionState = previewEditMouse?.State ?? MouseInteractionState.Idle;
                        // -1 when there is no mouse service or no pending re-pick.
                        int rePickIdx = previewEditMouse?.RePickIndex ?? -1;
                        // A pending click or an active drag on a placement means the mouse service
                        // owns the current interaction.
                        bool pendingOrDrag = interactionState == MouseInteractionState.PendingInteraction
                                          || interactionState == MouseInteractionState.Dragging;
                        
                        // If hovering over any suppressed item, set SuppressPlacement to safely halt the generic getter
                        bool isGlobalHover = rePickIdx < 0 && previewEditMouse != null && previewEditMouse.IsHovering;
                        // Placement is suppressed while the mouse owns an interaction, or while
                        // the cursor hovers over a placement outside a re-pick. During a re-pick
                        // hovering does not suppress, so the pick can land on or near another
                        // block.
                        config.SuppressPlacement = pendingOrDrag || isGlobalHover;

                        // Tell the spatial check to ignore the single object being re-picked.
                        config.GetSpaceExcludeIndex = () => previewEditMouse?.RePickIndex ?? -1;

                        // The getter receives the placements' transforms as a fresh list on each
                        // call, so its previews follow adds and undos. A false result (Enter,
                        // cancel or failure) ends the loop, and error keeps the getter's message.
                        if (!tryGetPlacement(doc, brep, () => blockDefinition, prompt, out Transform transform, out error, config, () => previewManager.Placements.Transforms.ToList()))
                        {
                            break;
                        }

                        // Re-check state after SPACE loop (may have changed during SPACE interruption)
                        interactionState = previewEditMouse?.State ?? MouseInteractionState.Idle;
                        // Read again because the mouse service can change state while the getter
                        // is waiting.
                        rePickIdx = previewEditMouse?.RePickIndex ?? -1;

                        // Handle drag completion: move the dropped block and restore the config
                        if (previewEditMouse != null && previewEditMouse.JustCompletedDrag)
                        {
                            // The drop index, position and normal are copied before the flag is
                            // cleared, so the drop is handled once.
                            int completedIdx = previewEditMouse.CompletedDragIndex;
                            Point3d completedPos = previewEditMouse.CompletedDragPosition;
                            Vector3d completedNormal = previewEditMouse.CompletedDragNormal;
                            previewEditMouse.ClearJustCompletedDrag();

                            // A stale index or an invalid drop point skips the move, but the
                            // config is still restored below.
                            if (completedIdx >= 0 && completedIdx < previewManager.Placements.Count && completedPos.IsValid)
                            {
                                var editState = previewManager.Placements.GetAt(completedIdx);
                                // When the mouse service supplies no valid normal, the surface
                                // normal at the drop point is used.
                                if (!completedNormal.IsValid) completedNormal = GetSurfaceNormalAt(brep, completedPos);
                                // Rebuilt from the block's stored options rather than the live
                                // config, so a drag moves the block without changing its scale,
                                // rotation, elevation or flip.
                                var newTransform = BlockTransformService.BuildPlacementTransformXY(
                                    completedPos, completedNormal,
                                    editState.RotationDegrees, editState.ScaleFactorX, editState.ScaleFactorY,
                                    editState.ScaleFactorZ, editState.Elevation, editState.FlipNormal, null);

                                // Updates the stored transform, position and normal before the
                                // preview geometry is rebuilt from the new transform.
                                previewManager.Placements.UpdateAt(completedIdx, newTransform, completedPos, completedNormal);
                                // Rebuild the dropped block's previews as they were made (data or block, with or without the Block curve)
                                previewManager.Placements.DeleteObjectsAt(completedIdx);
                                bool dragShowData = config.ShowBlockDataPreview;
                                // The new previews follow the session's current data or block
                                // mode. A fallback reported through dragShowData is not written
                                // back into the config.
                                previewManager.Placements.ReplaceObjectIdsAt(completedIdx,
                                    CreatePreviewObjects(doc, blockDefinition, pairInfo.BlockData, newTransform, ref dragShowData, config.ShowBlockDataBlockCurve));
                                // Moves the label dot to the drop point and keeps its one-based
                                // number.
                                TryMoveTextDot(doc, editState.LabelDotId, (completedIdx + 1).ToString(), completedPos);
                                doc.Views.Redraw();
                            }

                            // The session mode is checked for both Dragging and DragCompleted, so
                            // the config is restored whichever state the drop left behind.
                            if (previewManager.Session.Mode == PreviewEditMode.DragCompleted ||
                                previewManager.Session.Mode == PreviewEditMode.Dragging)
                            {
                                // The snapshot taken at drag start. If it is missing, the config
                                // keeps the dragged block's values.
                                var savedDrag = previewManager.Session.SavedConfig;
                                if (savedDrag != null)
                                {
                                    config.RotationDegrees = savedDrag.RotationDegrees;
                                    config.ScaleFactorX = savedDrag.ScaleFactorX;
                                    config.ScaleFactorY = savedDrag.ScaleFactorY;
                                    config.ScaleFactorZ = savedDrag.ScaleFactorZ;
                                    config.ExtraElevation = savedDrag.Elevation;
                                    config.FlipNormal = savedDrag.FlipNormal;
                                }
                                // Leaves the edit mode so the next click can start a new re-pick
                                // or drag.
                                previewManager.Session.FinalizeEdit();
                                config.NotifyChanged();
                                doc.Views.Redraw();
                            }

                            // The getter's transform is discarded, because the pick that ended the
                            // drag must not also add a new block.
                            continue;
                        }

                        // Block placement while preview mouse is actively editing to prevent concurrent config state corruption
                        if (interactionState == MouseInteractionState.PendingInteraction ||
                            interactionState == MouseInteractionState.Dragging)
                        {
                            // Preview mouse is editing an existing preview - let it own the interaction
                            // Continue loop to re-evaluate hit result after user releases drag/click
                            continue;
                        }
                        
                        // Consume the JustEnteredRePick flag and fall through to placement
                        // so the block moves to the click location.
                        if (previewEditMouse != null && previewEditMouse.JustEnteredRePick)
                        {
                            // Clearing the flag lets this same pick fall through to the re-place
                            // branch, so one click on a new spot both ends the re-pick and moves
                            // the block.
                            previewEditMouse.ClearJustEnteredRePick();
                        }

                        // Check if this is a re-placement of an existing block (WaitingForRePick state)
                        if (interactionState == MouseInteractionState.WaitingForRePick && rePickIdx >= 0 && rePickIdx < previewManager.Placements.Count)
                        {
                            // Each re-place is its own undo record, closed in the finally block
                            // even when the branch continues.
                            uint rePickUndo = doc.BeginUndoRecord("Re-place Block");
                            try
                            {
                                // Read before UpdateAt so its label dot id and index are available
                                // for the label move below.
                                var editState = previewManager.Placements.GetAt(rePickIdx);
                                
                                bool rePickShowData = config.ShowBlockDataPreview;
                                // Previews are built at the getter's transform, which already
                                // includes the block's options loaded into the config at click
                                // time.
                                var newPreviewIds = CreatePreviewObjects(doc, blockDefinition, pairInfo.BlockData, transform, ref rePickShowData, config.ShowBlockDataBlockCurve);
                                // A fallback to block mode is stored in the config and announced,
                                // as in new placements.
                                if (rePickShowData != config.ShowBlockDataPreview)
                                {
                                    config.ShowBlockDataPreview = rePickShowData;
                                    ZalnoDor.Services.PreviewToastService.Show("Preview: Block");
                                    config.NotifyChanged();
                                }
                                
                                if (newPreviewIds.Count > 0)
                                {
                                    // The new objects take the slot of the objects deleted when
                                    // the click started the re-pick.
                                    previewManager.Placements.ReplaceObjectIdsAt(rePickIdx, newPreviewIds);

                                    Point3d instancePosition = transform * Point3d.Origin;
                                    Vector3d instanceNormal = GetSurfaceNormalAt(brep, instancePosition);
                                    int brepFaceIndex = GetBrepFaceIndexAt(brep, instancePosition);
                                    // Updates transform, position and normal. Face index and
                                    // options are set on the state separately below.
                                    previewManager.Placements.UpdateAt(rePickIdx, transform, instancePosition, instanceNormal);

                                    var updatedState = previewManager.Placements.GetAt(rePickIdx);
                                    if (updatedState != null)
                                    {
                                        updatedState.BrepFaceIndex = brepFaceIndex;
                                        
                                        // Copies the config, which started as the block's own
                                        // options and may have been changed by hotkeys during the
                                        // re-pick, into the block's state, so finalization saves
                                        // those values.
                                        updatedState.RotationDegrees = config.RotationDegrees;
                                        updatedState.ScaleFactorX = config.ScaleFactorX;
                                        updatedState.ScaleFactorY = config.ScaleFactorY;
                                        updatedState.ScaleFactorZ = config.ScaleFactorZ;
                                        updatedState.Elevation = config.ExtraElevation;
                                        updatedState.FlipNormal = config.FlipNormal;
                                    }

                                    // Moves the label dot to the new position, numbered index plus
                                    // one.
                                    TryMoveTextDot(doc, editState.LabelDotId, $"{editState.Index + 1}", instancePosition);
                                }

                                // Ends the mouse service's re-pick. This runs even when no preview
                                // objects were created.
                                previewEditMouse?.ClearRePick();

                                if (previewManager.Session.Mode == PreviewEditMode.RePicking)
                                {
                                    // The settings saved when the re-pick began, so new blocks go
                                    // back to using the session's values.
                                    var savedState = previewManager.Session.SavedConfig;
                                    if (savedState != null)
                                    {
                                        config.RotationDegrees = savedState.RotationDegrees;
                                        config.ScaleFactorX = savedState.ScaleFactorX;
                                        config.ScaleFactorY = savedState.ScaleFactorY;
                                        config.ScaleFactorZ = savedState.ScaleFactorZ;
                                        config.ExtraElevation = savedState.Elevation;
                                        config.FlipNormal = savedState.FlipNormal;
                                    }
                                    // Leaves re-pick mode so a new click can start another edit.
                                    previewManager.Session.FinalizeEdit();
                                    config.NotifyChanged();
                                    doc.Views.Redraw();
                                }

                                // The finally block below still closes the undo record before the
                                // loop continues.
                                continue;
                            }
                            finally
                            {
                                // Closes the re-place record on every exit from the try block.
                                doc.EndUndoRecord(rePickUndo);
                            }
                        }

                        // Each new placement gets its own undo record.
                        uint undo = doc.BeginUndoRecord("Insert Block");
                        try
                        {
                            // A local copy, switched off by CreatePreviewObjects if data curves
                            // can't be built.
                            bool newPreviewDataMode = config.ShowBlockDataPreview;
                            var previewIds = CreatePreviewObjects(doc, blockDefinition, pairInfo.BlockData, transform, ref newPreviewDataMode, config.ShowBlockDataBlockCurve);
                            if (newPreviewDataMode != config.ShowBlockDataPreview)
                            {
                                config.ShowBlockDataPreview = newPreviewDataMode;
                                ZalnoDor.Services.PreviewToastService.Show("Preview: Block");
                                config.NotifyChanged();
                            }
                            
                            // A placement is recorded only when preview objects exist; otherwise
                            // the loop ends and finalization runs for what was already placed.
                            if (previewIds.Count > 0)
                            {
                                Point3d instancePosition = transform * Point3d.Origin;
                                Vector3d instanceNormal = GetSurfaceNormalAt(brep, instancePosition);
                                int brepFaceIndex = GetBrepFaceIndexAt(brep, instancePosition);

                                // Placements.Count before the add is the zero-based index of the
                                // new block, so its label shows Count + 1.
                                Guid labelDotId = config.ShowEditLabels ? AddEditLabelForPreviewAt(doc, previewManager.Placements.Count, instancePosition) : Guid.Empty;

                                // The state stores the live config values, because new blocks use
                                // the session settings as they stand at the moment of the pick.
                                previewManager.AddPlacement(previewIds, transform, instancePosition, instanceNormal, 
                                    config.RotationDegrees, config.ScaleFactorX, config.ScaleFactorY, 
                                    config.ScaleFactorZ, config.ExtraElevation, config.FlipNormal,
                                    labelDotId, brepFaceIndex);
                                LibraryLog.Info($"Placed block {previewManager.Placements.Count}");
                                continue;
                            }
                            else
                            {
                                break;
                            }
                        }
                        finally
                        {
                            // The undo record is closed in a guarded call, and exceptions from it
                            // are swallowed so the loop's own control flow wins.
                            if (undo >= 0) { try { doc.EndUndoRecord(undo); } catch { } }
                        }
                    }
                }
                finally
                {
                    // Keys stop being handled before instances are created, so no hotkey can
                    // change the config during finalization.
                    kb.StopMonitoring();
                    
                    // Clean up preview mouse service
                    if (previewEditMouse != null)
                    {
                        // Disabled before disposal so the service stops reacting to mouse input
                        // first.
                        previewEditMouse.Disable();
                        previewEditMouse.Dispose();
                    }
                }

                // Create instances from previews
                // Delete label dots and preview objects (delete before Dispose)
                try
                {
                    // Label dots are removed before instances are added. Each delete is wrapped,
                    // so one failure does not stop the rest.
                    foreach (var state in previewManager.Placements.EditStates)
                    {
                        if (state.LabelDotId != Guid.Empty)
                        {
                            try { doc.Objects.Delete(state.LabelDotId, true); } catch { }
                        }
                    }
                }
                catch { }

                try
                {
                    // The preview objects are deleted before the real instances are added, so each
                    // block is not left with a duplicate preview next to it.
                    foreach (var previewId in previewManager.Placements.ObjectIds)
                    {
                        try { doc.Objects.Delete(previewId, true); } catch { }
                    }
                }
                catch { }

                // Transforms and edit states are parallel lists. Any index beyond the edit-state
                // list gets no saved options.
                var editStateList = previewManager.Placements.EditStates;
                var transforms = previewManager.Placements.Transforms;
                for (int i = 0; i < transforms.Count; i++)
                {
                    Transform t = transforms[i];
                    DataObjectEditState editState = i < editStateList.Count ? editStateList[i] : null;

                    // Each created instance is its own undo step.
                    uint undo = doc.BeginUndoRecord("Finalize Block");
                    Guid id;
                    try
                    {
                        // Inserts the definition at the final preview transform. A failed insert
                        // returns Guid.Empty, and that placement is then skipped.
                        id = doc.Objects.AddInstanceObject(blockDefinition.Index, t);
                    }
                    finally
                    {
                        if (undo >= 0) { try { doc.EndUndoRecord(undo); } catch { } }
                    }

                    if (id != Guid.Empty)
                    {
                        // Caller-defined attributes go first, then the block data on the instance
                        // and on the definition when data is present.
                        applyAttributes(doc, id);
                        if (!string.IsNullOrWhiteSpace(pairInfo.BlockData))
                        {
                            applyBlockDataToInstance(doc, id, pairInfo.BlockData);
                            applyBlockDataToDefinition(doc, blockDefinition, pairInfo.BlockData);
                        }

                        // Save placement options (scaleX/Y/Z and elevation) from edit state
                        if (editState != null)
                        {
                            // Persists the block's own options, so a later edit session reading
                            // them with TryGetPlacementOptions, as in the pre-load above, can
                            // restore them.
                            BlockAttributeService.SavePlacementOptions(doc, id, editState.ScaleFactorX, editState.ScaleFactorY, editState.ScaleFactorZ, editState.RotationDegrees, editState.Elevation, editState.FlipNormal);
                        }

                        // The new instance id is recorded in placedInstances as well as in the
                        // count.
                        placedInstances.Add(id);
                        // One increment per created instance. The count sent with the event below
                        // is the running total.
                        placedCount++;

                        Point3d position = t * Point3d.Origin;
                        // The event position is the insertion point, found by transforming the
                        // origin.
                        Enhancements.EventHub.Instance.Publish(new Enhancements.BlockPlacedEvent(blockDefinition.Name, position, placedCount));
                        // Counted under a key separate from the single-block session's key.
                        Enhancements.MetricsCollector.Instance.IncrementCounter("blocks.placed.edit", 1);
                    }
                }

                // Disposed after all its objects have been deleted and its states read.
                previewManager.Dispose();
            }
            
            // Cancel messages are not logged. For example, "Operation cancelled by user" contains
            // "cancel" and is skipped, while "No hit on surface" is logged as an error.
            if (!string.IsNullOrWhiteSpace(error) && error.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) < 0)
            {
                LibraryLog.Error(error);
            }
            
            // The hotkey handler's last counter value plus one for each instance created during
            // finalization.
            return placedCount;
        }


        /// <summary>
        /// Core helper - From any point on a Brep surface.
        /// Clicking anywhere on the Brep returns a placement transform.
        /// Uses BrepHitGetPoint instead of Rhino's GetPoint to avoid needing osnap hits.
        /// </summary>
        public static bool TryGetBlockPlacementOnBrep(
            Rhino.RhinoDoc doc,
            Brep brep,
            Func<InstanceDefinition> definitionProvider,
            string prompt,
            out Transform transform,
            out string error,
            BlockPlacementConfig config,
            Func<IReadOnlyList<Transform>> blockPreviewTransformsProvider,
            IsPlacementSuppressedDelegate isPlacementSuppressed,
            Func<Point3d, Vector3d, double, double, double, bool, Vector3d?, Transform> buildPlacementTransform)
            {
            // Identity and an empty error are the results seen by the caller on every early
            // return.
            transform = Transform.Identity;
            error = string.Empty;

            // A null document, a null Brep or an invalid Brep fails before any picking UI is
            // shown.
            if (doc == null || brep == null || !brep.IsValid)
            {
                error = "Invalid input for placement";
                return false;
            }

            // Use BrepHitGetPoint - intercepts MouseDown directly so no osnaps needed
            using (BrepHitGetPoint gp = new BrepHitGetPoint(doc, brep, definitionProvider, config, blockPreviewTransformsProvider))
            {
                // AcceptNothing lets Enter end the pick with GetResult.Nothing, which is reported
                // as a cancel below. Typed strings are refused.
                gp.SetCommandPrompt(prompt);
                gp.AcceptNothing(true);
                gp.AcceptString(false);

                // Loops so that suppressed clicks, options and strings re-prompt instead of ending
                // the pick.
                while (true)
                {
                    // Blocks until the user clicks, presses Enter or Esc, or selects an option.
                    GetResult res = gp.Get();

                    if (res == GetResult.Point)
                    {
                        // A click while the caller reports suppression (hover or drag over a
                        // placement) is swallowed, so it never yields a placement.
                        if (isPlacementSuppressed())
                        {
                            // Try again - placement suppressed due to hover/drag
                            continue;
                        }

                        // Get the computed transform from BrepHitGetPoint (includes scale, rotation, elevation, etc.)
                        if (gp.TryGetLastTransform(out transform))
                        {
                            // Prefers the transform the getter already computed for its live
                            // preview, which includes rotation, scale, elevation and flip.
                            return true;
                        }

                        // Fallback: compute basic transform if not available
                        if (gp.TryGetLastHit(out BrepRayHit hit))
                        {
                            // Fallback built from the raw hit with the uniform ScaleFactor and the
                            // helper X axis. The per-axis scale factors are not passed to it.
                            transform = buildPlacementTransform(
                                hit.Point,
                                hit.Normal,
                                config.RotationDegrees,
                                config.ScaleFactor,
                                config.ExtraElevation,
                                config.FlipNormal,
                                config.HelperXAxisWorld);
                            return true;
                        }

                        // A click with no stored hit and no transform is reported as a failure.
                        error = "No hit on surface";
                        return false;
                    }

                    // Enter and Esc both return false. The message contains "cancel", so the
                    // sessions' error logging skips it.
                    if (res == GetResult.Cancel || res == GetResult.Nothing)
                    {
                        error = "Operation cancelled by user";
                        return false;
                    }

                    // String and option results re-prompt; any other result falls through to
                    // "Unexpected result".
                    if (res != GetResult.String && res != GetResult.Option)
                        break;
                }

                // Reached only for a result type that is not handled above.
                error = "Unexpected result";
                return false;
            }
        }

        /// <summary>
        /// Unified single-block placement session. Places previews that can be edited, dragged
        /// and re-picked, and creates block instances from them when the session ends.
        /// </summary>
        /// <returns>The number of instances created in the document.</returns>
        private static int RunSingleBlockPlacementSessionInternal(
            Rhino.RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            HandleHotkeyDelegate handleHotkey,
            ApplyAttributesDelegate applyAttributes,
            ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition,
            double initialScaleFactorX,
            double initialScaleFactorY,
            double initialScaleFactorZ,
            double initialRotationDegrees,
            double initialExtraElevation,
            bool showBlockDataBlockCurve,
            bool showDistanceIndicators,
            bool showEditLabels)
        {
            // Unlike the edit session, every delegate is checked for null here, so a missing one
            // fails before the session starts.
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (brep == null) throw new ArgumentNullException(nameof(brep));
            if (pairInfo == null) throw new ArgumentNullException(nameof(pairInfo));
            if (pairInfo.First == null) throw new ArgumentException("PairInfo.First cannot be null", nameof(pairInfo));
            if (tryGetPlacement == null) throw new ArgumentNullException(nameof(tryGetPlacement));
            if (handleHotkey == null) throw new ArgumentNullException(nameof(handleHotkey));
            if (applyAttributes == null) throw new ArgumentNullException(nameof(applyAttributes));
            if (applyBlockDataToInstance == null) throw new ArgumentNullException(nameof(applyBlockDataToInstance));
            if (applyBlockDataToDefinition == null) throw new ArgumentNullException(nameof(applyBlockDataToDefinition));

            // Starts at zero. It changes only through the hotkey handler's counter and the
            // finalize loop below.
            int placedCount = 0;
            // Stays empty during the loop, because instances are created only after it ends.
            var placedInstances = new List<Guid>();

            // Same hotkey hints as the edit session, shown on each getter call.
            string prompt = "Click to place block, Enter to finish (A/D=Rotate, Q/E=Scale3D, 1/2=ScaleX, W/S=Elevation, F=Flip, V=Data, Z=Reset, C=45°, U=Undo, H=Help)";

            // Create preview manager for lightweight previews
            var previewManager = new ZalnoDor.Services.Preview.PreviewEditManager(doc);

            // The only definition previewed and instanced; pairInfo.Second is not used here.
            InstanceDefinition blockDefinition = pairInfo.First;

            // Compute block dimensions for config
            var defBox = BlockPlacementUtilities.Instance.GetDefinitionBoundingBox(blockDefinition);
            // Bounding-box extents of the definition, or zero when the box is invalid. For
            // example, min (1,1,0) and max (4,3,2) gives (3,2,2).
            Vector3d defBoxSize = defBox.IsValid
                ? new Vector3d(defBox.Max.X - defBox.Min.X, defBox.Max.Y - defBox.Min.Y, defBox.Max.Z - defBox.Min.Z)
                : Vector3d.Zero;

            // Unlike the edit session, flip always starts off, and the three display toggles come
            // from the caller.
            var config = new BlockPlacementConfig
            {
                RotationDegrees = initialRotationDegrees,
                RotationStepDegrees = 3.0,
                ScaleFactorX = initialScaleFactorX,
                ScaleFactorY = initialScaleFactorY,
                ScaleFactorZ = initialScaleFactorZ,
                ScaleStep = 0.05,
                ExtraElevation = initialExtraElevation,
                ElevationStep = 0.05,
                FlipNormal = false,
                HelperXAxisWorld = Vector3d.Unset,
                OriginalBlockDimensions = defBoxSize,
                ShowBlockDataPreview = true,
                ShowDistanceIndicators = showDistanceIndicators,
                ShowEditLabels = showEditLabels,
                ShowBlockDataBlockCurve = showBlockDataBlockCurve
            };

            // Keeps the last getter message for the log check after the session.
            string error = null;

            // Created once the first placement exists, and disposed again if undo removes every
            // placement.
            PreviewEditMouseService previewEditMouse = null;

            // The adapter is disposed when this block exits, after the loop and its finally have
            // run.
            using (var kb = new CommandKeyboardAdapter(
                Enhancements.HotkeyRegistry.Instance,
                suppressLetterAndDigit: false,
                trackForTextInput: false))
            {
                // The handler updates this copy, which is written back to placedCount after each
                // call.
                int localPlacedCount = placedCount;
                // Same dispatch as the edit session: U and V act on previews, and other keys go to
                // handleHotkey.
                kb.HotkeyTriggered += (sender, key) =>
                {
                    // With no placements, U is forwarded to handleHotkey.
                    if (key == Keys.U && previewManager.Placements.Count > 0)
                    {
                        if (previewManager.Undo())
                        {
                            RhinoApp.WriteLine("Undo: Removed last preview object");
                        }
                        return;
                    }
                    // V hotkey: toggle between showing actual preview objects vs bounding box
                    if (key == Keys.V)
                    {
                        // Toggles the requested preview mode and announces it.
                        config.ShowBlockDataPreview = !config.ShowBlockDataPreview;
                        ZalnoDor.Services.PreviewToastService.Show(
                            $"Preview: {(config.ShowBlockDataPreview ? "Data" : "Block")}");

                        // Switch existing placed objects to new mode
                        if (previewManager.Placements.Count > 0)
                        {
                            bool newDataPreview = config.ShowBlockDataPreview;
                            // Rebuilds every placement's preview objects in the new mode and
                            // reports whether data mode held for all of them.
                            bool actualDataPreview = SwitchPlacedObjectsDisplayMode(
                                doc, previewManager, blockDefinition, pairInfo.BlockData, newDataPreview, config.ShowBlockDataBlockCurve);
                            // If any rebuild fell back to a block instance, the config is forced
                            // back to block mode.
                            if (actualDataPreview != newDataPreview)
                            {
                                config.ShowBlockDataPreview = actualDataPreview;
                                ZalnoDor.Services.PreviewToastService.Show("Preview: Block");
                            }
                        }
                        // Raised even when there were no placements to rebuild.
                        config.NotifyChanged();
                        return;
                    }
                    // Other keys change the shared config through the caller's handler.
                    handleHotkey(key, config, doc, placedInstances, ref localPlacedCount);
                    placedCount = localPlacedCount;
                };
                // The PairHotkeys set is used, including 1/2 for X scale and H for help, matching
                // the prompt.
                kb.SuppressEcho(PairHotkeys);
                // Started before the try block whose finally stops it.
                kb.StartMonitoring(PairHotkeys);
                try
                {
                    RhinoApp.WriteLine($"Single block placement: {blockDefinition.Name}");

                    // One getter result per pass; the branches below decide how that result is
                    // used.
                    while (true)
                    {
                        // Create the preview mouse service once there is something to edit
                        if (previewManager.Placements.Count > 0)
                        {
                            // Created once. Later passes reuse it while placements exist.
                            if (previewEditMouse == null)
                            {
                                // Edit states are read through a callback, so the service sees
                                // adds and undos without being rebuilt.
                                previewEditMouse = new PreviewEditMouseService(
                                    doc,
                                    brep,
                                    getEditStates: () => previewManager.Placements.EditStates,
                                    onClicked: (DataObjectEditState state) =>
                                    {
                                        // Guard against re-triggering while already in re-pick mode
                                        if (previewManager.Session.Mode == PreviewEditMode.RePicking)
                                        {
                                            // Ignores further clicks while a re-pick is pending,
                                            // so the first saved snapshot survives.
                                            LibraryLog.Info("Already in re-pick mode, ignoring label click");
                                            return;
                                        }

                                        // Logs the one-based number that matches the label dot.
                                        LibraryLog.Info($"Data object {state.Index + 1} clicked - entering re-pick mode");
                                        // A 2.5-second toast tells the user that the next click
                                        // re-places this object.
                                        ZalnoDor.Services.PreviewToastService.Show($"Click a new location for object {state.Index + 1}", seconds: 2.5, color: System.Drawing.Color.FromArgb(230, 255, 180, 220));

                                        // The session settings as they were before the click,
                                        // restored after the re-place.
                                        var savedState = ZalnoDor.Services.Preview.ConfigSnapshot.FromConfig(
                                            config.RotationDegrees, config.ScaleFactorX, config.ScaleFactorY,
                                            config.ScaleFactorZ, config.ExtraElevation, config.FlipNormal);
                                        // Enters re-pick mode for this index with that snapshot.
                                        previewManager.Session.StartRePick(state.Index, savedState);

                                        // Apply clicked object's properties to config
                                        config.RotationDegrees = state.RotationDegrees;
                                        // The object's own options replace the session values
                                        // while it is being re-picked.
                                        config.ScaleFactorX = state.ScaleFactorX;
                                        config.ScaleFactorY = state.ScaleFactorY;
                                        config.ScaleFactorZ = state.ScaleFactorZ;
                                        config.ExtraElevation = state.Elevation;
                                        config.FlipNormal = state.FlipNormal;
                                        // Listeners are told once, after all six values are set.
                                        config.NotifyChanged();
                                        LibraryLog.Info($"Re-pick: saved current config, switched to object {state.Index + 1} properties (rot={state.RotationDegrees:F1}, scale={state.ScaleFactorX:F2})");

                                        // Clear old objects immediately so the re-picked object snaps at the click position
                                        if (state.Index >= 0 && state.Index < previewManager.Placements.Count)
                                        {
                                            // Removes the object's preview geometry so only the
                                            // live preview is drawn until the new pick.
                                            previewManager.Placements.DeleteObjectsAt(state.Index);
                                        }
                                    },
                                    onDragged: null,
                                    onDragStarted: (DataObjectEditState state) =>
                                    {
                                        // Guard against being in drag mode already
                                        if (previewManager.Session.Mode == PreviewEditMode.Dragging)
                                        {
                                            // A drag already in progress keeps its snapshots.
                                            return;
                                        }

                                        // The session settings restored after the drop.
                                        var currentConfig = ZalnoDor.Services.Preview.ConfigSnapshot.FromConfig(
                                            config.RotationDegrees, config.ScaleFactorX, config.ScaleFactorY,
                                            config.ScaleFactorZ, config.ExtraElevation, config.FlipNormal);
                                        // The dragged object's settings, built directly from its
                                        // edit state.
                                        var editConfig = ZalnoDor.Services.Preview.ConfigSnapshot.FromEditState(state);
                                        // SavedConfig will return currentConfig when the drop is
                                        // handled.
                                        previewManager.Session.StartDrag(state.Index, currentConfig, editConfig);

                                        // Apply dragged object's properties to config
                                        config.RotationDegrees = state.RotationDegrees;
                                        // The config carries the dragged object's values during
                                        // the drag. Listeners are not notified in this handler.
                                        config.ScaleFactorX = state.ScaleFactorX;
                                        config.ScaleFactorY = state.ScaleFactorY;
                                        config.ScaleFactorZ = state.ScaleFactorZ;
                                        config.ExtraElevation = state.Elevation;
                                        config.FlipNormal = state.FlipNormal;
                                        LibraryLog.Info($"Drag started: saved current config, switched to object {state.Index + 1} properties (rot={state.RotationDegrees:F1}, scale={state.ScaleFactorX:F2})");
                                    },
                                    log: (msg) => LibraryLog.Info($"[PreviewEdit] {msg}"));
                                // Enabled right after creation so the next getter call can see
                                // clicks and drags.
                                previewEditMouse.Enable();
                            }
                        }
                        else if (previewEditMouse != null)
                        {
                            // When undo has removed every placement, the service is torn down. It
                            // is created fresh after the next placement.
                            previewEditMouse.Disable();
                            previewEditMouse.Dispose();
                            previewEditMouse = null;
                        }

                        // Block placement whenever preview mouse is actively editing (pending interaction or drag)
                        var interactionState = previewEditMouse?.State ?? MouseInteractionState.Idle;
                        // -1 means no object is being re-picked.
                        int rePickIdx = previewEditMouse?.RePickIndex ?? -1;
                        // A pending click or a drag means the mouse service owns the current
                        // gesture.
                        bool pendingOrDrag = interactionState == MouseInteractionState.PendingInteraction
                                          || interactionState == MouseInteractionState.Dragging;

                        // Hovering over a placed object also halts placement
                        bool isGlobalHover = rePickIdx < 0 && previewEditMouse != null && previewEditMouse.IsHovering;
                        // Suppression stops the getter from turning this click into a new
                        // placement.
                        config.SuppressPlacement = pendingOrDrag || isGlobalHover;

                        // Tell the spatial check to ignore the single object being re-picked.
                        config.GetSpaceExcludeIndex = () => previewEditMouse?.RePickIndex ?? -1;

                        // The preview transforms are copied per call. A false result ends the loop
                        // and leaves the getter's message in error.
                        if (!tryGetPlacement(doc, brep, () => blockDefinition, prompt, out Transform transform, out error, config, () => previewManager.Placements.Transforms.ToList()))
                        {
                            // Leaving the loop goes on to finalization of every staged placement.
                            break;
                        }

                        // Re-check state after the getter returned
                        interactionState = previewEditMouse?.State ?? MouseInteractionState.Idle;
                        // Read again after the getter returns, because the mouse service can
                        // change state during the pick.
                        rePickIdx = previewEditMouse?.RePickIndex ?? -1;

                        // Handle drag completion: move the dropped object and restore the config
                        if (previewEditMouse != null && previewEditMouse.JustCompletedDrag)
                        {
                            // The drop data is captured and the flag cleared, so each drop is
                            // processed once.
                            int completedIdx = previewEditMouse.CompletedDragIndex;
                            Point3d completedPos = previewEditMouse.CompletedDragPosition;
                            Vector3d completedNormal = previewEditMouse.CompletedDragNormal;
                            previewEditMouse.ClearJustCompletedDrag();

                            // An out-of-range index or an invalid drop point skips the move;
                            // config restoration still runs.
                            if (completedIdx >= 0 && completedIdx < previewManager.Placements.Count && completedPos.IsValid)
                            {
                                var editState = previewManager.Placements.GetAt(completedIdx);
                                // Logs the one-based object number and the drop point.
                                LibraryLog.Info($"[DRAG-DROP] Completed for object {completedIdx + 1} at {completedPos}");

                                // Build new transform at the dropped position
                                if (!completedNormal.IsValid) completedNormal = GetSurfaceNormalAt(brep, completedPos);
                                // Uses the object's stored options, so dragging changes only its
                                // position and the surface normal.
                                var newTransform = BlockTransformService.BuildPlacementTransformXY(
                                    completedPos, completedNormal,
                                    editState.RotationDegrees, editState.ScaleFactorX, editState.ScaleFactorY,
                                    editState.ScaleFactorZ, editState.Elevation, editState.FlipNormal, null);

                                // State is updated before the previews are rebuilt from the new
                                // transform.
                                previewManager.Placements.UpdateAt(completedIdx, newTransform, completedPos, completedNormal);
                                // Rebuild the dropped block's previews as they were made (data or block, with or without the Block curve)
                                previewManager.Placements.DeleteObjectsAt(completedIdx);
                                bool dragShowData = config.ShowBlockDataPreview;
                                // Previews are rebuilt in the current mode. A fallback here does
                                // not change the config flag.
                                previewManager.Placements.ReplaceObjectIdsAt(completedIdx,
                                    CreatePreviewObjects(doc, blockDefinition, pairInfo.BlockData, newTransform, ref dragShowData, config.ShowBlockDataBlockCurve));
                                // Keeps the label number at index plus one and moves it to the
                                // drop point.
                                TryMoveTextDot(doc, editState.LabelDotId, (completedIdx + 1).ToString(), completedPos);
                                doc.Views.Redraw();
                            }

                            // Restore config and fully exit DragCompleted mode
                            if (previewManager.Session.Mode == PreviewEditMode.DragCompleted ||
                                previewManager.Session.Mode == PreviewEditMode.Dragging)
                            {
                                // If no snapshot exists, the config keeps the dragged object's
                                // values.
                                var savedDrag = previewManager.Session.SavedConfig;
                                if (savedDrag != null)
                                {
                                    config.RotationDegrees = savedDrag.RotationDegrees;
                                    config.ScaleFactorX = savedDrag.ScaleFactorX;
                                    config.ScaleFactorY = savedDrag.ScaleFactorY;
                                    config.ScaleFactorZ = savedDrag.ScaleFactorZ;
                                    config.ExtraElevation = savedDrag.Elevation;
                                    config.FlipNormal = savedDrag.FlipNormal;
                                    // Logs the restored rotation and X scale.
                                    LibraryLog.Info($"[DRAG-DROP] Restored config (rot={savedDrag.RotationDegrees:F1}, scale={savedDrag.ScaleFactorX:F2})");
                                }
                                // Clears drag mode so the next gesture starts from a clean state.
                                previewManager.Session.FinalizeEdit();
                                config.NotifyChanged();
                                doc.Views.Redraw();
                            }

                            // The pick that ended the drag must not also place a new object, so
                            // its transform is dropped.
                            continue;
                        }

                        // Preview mouse is editing an existing preview - let it own the interaction
                        if (interactionState == MouseInteractionState.PendingInteraction ||
                            interactionState == MouseInteractionState.Dragging)
                        {
                            // The getter result is ignored while the mouse service owns a click or
                            // drag; the loop simply asks again.
                            continue;
                        }

                        // Consume the JustEnteredRePick flag and fall through to placement
                        // so the object moves to the click location.
                        if (previewEditMouse != null && previewEditMouse.JustEnteredRePick)
                        {
                            // The same pick that was flagged now re-places the object, so no
                            // second click is needed.
                            previewEditMouse.ClearJustEnteredRePick();
                            // Logs that the object is being placed at the current pick without
                            // waiting for another click.
                            LibraryLog.Info("[CLICK-TO-EDIT] Auto-placing at click position (no second click needed)");
                        }

                        // Check if this is a re-placement of an existing object (WaitingForRePick state)
                        if (interactionState == MouseInteractionState.WaitingForRePick && rePickIdx >= 0 && rePickIdx < previewManager.Placements.Count)
                        {
                            // Each re-place is one undo step, closed in the finally block.
                            uint rePickUndo = doc.BeginUndoRecord("Re-place Data Object");
                            try
                            {
                                // Held for its label id and index; it is the same state object
                                // that is updated below.
                                var editState = previewManager.Placements.GetAt(rePickIdx);

                                // Passed by ref so a fallback to block mode is visible here.
                                bool rePickShowData = config.ShowBlockDataPreview;
                                var newPreviewIds = CreatePreviewObjects(doc, blockDefinition, pairInfo.BlockData, transform, ref rePickShowData, config.ShowBlockDataBlockCurve);
                                // The fallback is stored in the config and announced.
                                if (rePickShowData != config.ShowBlockDataPreview)
                                {
                                    config.ShowBlockDataPreview = rePickShowData;
                                    ZalnoDor.Services.PreviewToastService.Show("Preview: Block");
                                    config.NotifyChanged();
                                }

                                if (newPreviewIds.Count > 0)
                                {
                                    // Fills the slot emptied when the click deleted the old
                                    // preview objects.
                                    previewManager.Placements.ReplaceObjectIdsAt(rePickIdx, newPreviewIds);

                                    Point3d instancePosition = transform * Point3d.Origin;
                                    Vector3d instanceNormal = GetSurfaceNormalAt(brep, instancePosition);
                                    int brepFaceIndex = GetBrepFaceIndexAt(brep, instancePosition);
                                    // Transform, position and normal come from the new pick.
                                    previewManager.Placements.UpdateAt(rePickIdx, transform, instancePosition, instanceNormal);

                                    var updatedState = previewManager.Placements.GetAt(rePickIdx);
                                    if (updatedState != null)
                                    {
                                        updatedState.BrepFaceIndex = brepFaceIndex;

                                        // The config's values, which started as this object's own
                                        // and may have been changed by hotkeys during the re-pick,
                                        // are saved into its state.
                                        updatedState.RotationDegrees = config.RotationDegrees;
                                        updatedState.ScaleFactorX = config.ScaleFactorX;
                                        updatedState.ScaleFactorY = config.ScaleFactorY;
                                        updatedState.ScaleFactorZ = config.ScaleFactorZ;
                                        updatedState.Elevation = config.ExtraElevation;
                                        updatedState.FlipNormal = config.FlipNormal;
                                    }

                                    // Moves the label dot to the new insertion point.
                                    TryMoveTextDot(doc, editState.LabelDotId, $"{editState.Index + 1}", instancePosition);
                                    // Logs the new position and the rotation and X scale now
                                    // stored on the object.
                                    LibraryLog.Info($"[CLICK-TO-EDIT] Object {rePickIdx + 1} re-placed at {instancePosition} (rot={config.RotationDegrees:F1}, scale={config.ScaleFactorX:F2})");

                                    // A 1.5-second light green toast confirms the re-place.
                                    ZalnoDor.Services.PreviewToastService.Show($"Object {rePickIdx + 1} re-placed", seconds: 1.5, color: System.Drawing.Color.FromArgb(230, 180, 255, 180));
                                }

                                // Ends the mouse service's re-pick state.
                                previewEditMouse?.ClearRePick();

                                // Restores the session settings saved at click time, so the next
                                // new object uses them.
                                if (previewManager.Session.Mode == PreviewEditMode.RePicking)
                                {
                                    var savedState = previewManager.Session.SavedConfig;
                                    if (savedState != null)
                                    {
                                        config.RotationDegrees = savedState.RotationDegrees;
                                        config.ScaleFactorX = savedState.ScaleFactorX;
                                        config.ScaleFactorY = savedState.ScaleFactorY;
                                        config.ScaleFactorZ = savedState.ScaleFactorZ;
                                        config.ExtraElevation = savedState.Elevation;
                                        config.FlipNormal = savedState.FlipNormal;
                                        // Logs the restored rotation and X scale.
                                        LibraryLog.Info($"[CLICK-TO-EDIT] Restored config (rot={savedState.RotationDegrees:F1}, scale={savedState.ScaleFactorX:F2})");
                                    }
                                    // Leaves re-pick mode.
                                    previewManager.Session.FinalizeEdit();
                                    config.NotifyChanged();
                                    doc.Views.Redraw();
                                }

                                // The finally block closes the undo record before the next pass.
                                continue;
                            }
                            finally
                            {
                                // Always closes the re-place record.
                                doc.EndUndoRecord(rePickUndo);
                            }
                        }

                        // Each new object is one undo step.
                        uint undo = doc.BeginUndoRecord("Insert Block");
                        try
                        {
                            // Passed by ref so a fallback to block mode can be detected.
                            bool newPreviewDataMode = config.ShowBlockDataPreview;
                            // Tries data-curve previews first, then a block instance.
                            var previewIds = CreatePreviewObjects(doc, blockDefinition, pairInfo.BlockData, transform, ref newPreviewDataMode, config.ShowBlockDataBlockCurve);
                            // A fallback is kept in the config so later objects start in block
                            // mode.
                            if (newPreviewDataMode != config.ShowBlockDataPreview)
                            {
                                config.ShowBlockDataPreview = newPreviewDataMode;
                                ZalnoDor.Services.PreviewToastService.Show("Preview: Block");
                                config.NotifyChanged();
                            }

                            // An object is recorded only when preview objects were made.
                            if (previewIds.Count > 0)
                            {
                                // The insertion point is the image of the origin under the pick
                                // transform.
                                Point3d instancePosition = transform * Point3d.Origin;
                                Vector3d instanceNormal = GetSurfaceNormalAt(brep, instancePosition);
                                int brepFaceIndex = GetBrepFaceIndexAt(brep, instancePosition);

                                // Labelled with Count + 1, read before the add. It is empty when
                                // labels are off.
                                Guid labelDotId = config.ShowEditLabels ? AddEditLabelForPreviewAt(doc, previewManager.Placements.Count, instancePosition) : Guid.Empty;

                                // New objects store the live config values, fixing their options
                                // at pick time.
                                previewManager.AddPlacement(previewIds, transform, instancePosition, instanceNormal,
                                    config.RotationDegrees, config.ScaleFactorX, config.ScaleFactorY,
                                    config.ScaleFactorZ, config.ExtraElevation, config.FlipNormal,
                                    labelDotId, brepFaceIndex);
                                LibraryLog.Info($"Placed object {previewManager.Placements.Count} (deferred block placement)");
                                // A one-shot flag: when it is set on the config, it is cleared
                                // here and the session ends right after this placement.
                                if (config.EndAfterNextPlacement)
                                {
                                    config.EndAfterNextPlacement = false;
                                    break;
                                }
                                continue;
                            }

                            // Failing to build any preview ends the loop, but placements made
                            // before it are still finalized below.
                            LibraryLog.Error("Unable to insert preview data objects.");
                            break;
                        }
                        finally
                        {
                            // Closed in a guarded call; exceptions from EndUndoRecord are
                            // swallowed.
                            if (undo >= 0) { try { doc.EndUndoRecord(undo); } catch { } }
                        }
                    }
                }
                finally
                {
                    // Hotkeys stop before instances are created.
                    kb.StopMonitoring();

                    // Clean up preview mouse service
                    if (previewEditMouse != null)
                    {
                        // Disposal exceptions are swallowed so they cannot skip the finalization
                        // that follows.
                        try { previewEditMouse.Dispose(); } catch { }
                        previewEditMouse = null;
                    }
                }
            }

            // Create instances from previews
            if (previewManager.Placements.Count > 0)
            {
                // Delete label dots and preview objects before Dispose
                try
                {
                    // Label dots are removed first. Each delete is wrapped so one failure does not
                    // stop the others.
                    foreach (var state in previewManager.Placements.EditStates)
                    {
                        if (state.LabelDotId != Guid.Empty)
                        {
                            try { doc.Objects.Delete(state.LabelDotId, true); } catch { }
                        }
                    }
                }
                catch { }

                try
                {
                    // Preview geometry is removed before the real instances are added.
                    foreach (var previewId in previewManager.Placements.ObjectIds)
                    {
                        try { doc.Objects.Delete(previewId, true); } catch { }
                    }
                }
                catch { }

                // Transforms and edit states are read as parallel lists. A missing edit state
                // means no options are saved for that instance.
                var editStateList = previewManager.Placements.EditStates;
                var transforms = previewManager.Placements.Transforms;
                for (int i = 0; i < transforms.Count; i++)
                {
                    Transform t = transforms[i];
                    DataObjectEditState editState = i < editStateList.Count ? editStateList[i] : null;

                    // Each instance gets its own undo record.
                    uint undo = doc.BeginUndoRecord("Insert Block");
                    Guid id;
                    try
                    {
                        // Inserts the definition at the placement's final transform; Guid.Empty
                        // means the insert failed and the instance is skipped.
                        id = doc.Objects.AddInstanceObject(blockDefinition.Index, t);
                    }
                    finally
                    {
                        if (undo >= 0) { try { doc.EndUndoRecord(undo); } catch { } }
                    }

                    if (id != Guid.Empty)
                    {
                        // Caller attributes first, then block data on the instance and the
                        // definition when data exists.
                        applyAttributes(doc, id);
                        if (!string.IsNullOrWhiteSpace(pairInfo.BlockData))
                        {
                            applyBlockDataToInstance(doc, id, pairInfo.BlockData);
                            applyBlockDataToDefinition(doc, blockDefinition, pairInfo.BlockData);
                        }

                        // Save placement options (scaleX/Y/Z and elevation) from edit state
                        if (editState != null)
                        {
                            // Saves the object's options on the instance, where an edit session
                            // can read them back later.
                            BlockAttributeService.SavePlacementOptions(doc, id, editState.ScaleFactorX, editState.ScaleFactorY, editState.ScaleFactorZ, editState.RotationDegrees, editState.Elevation, editState.FlipNormal);
                        }

                        placedInstances.Add(id);
                        // One per created instance. The running total goes into the event.
                        placedCount++;

                        Point3d position = t * Point3d.Origin;
                        // Published with the definition name and the insertion point.
                        Enhancements.EventHub.Instance.Publish(new Enhancements.BlockPlacedEvent(blockDefinition.Name, position, placedCount));
                        // Counted under the single-session metric key.
                        Enhancements.MetricsCollector.Instance.IncrementCounter("blocks.placed.single", 1);
                        // Logs the new instance id.
                        LibraryLog.Info($"Placed single block (from preview): {id}");
                    }
                }

                // Disposed after its objects are deleted and its lists read.
                previewManager.Dispose();
            }

            // Messages containing "cancel" in any case are not logged; other getter errors are.
            if (!string.IsNullOrWhiteSpace(error) && error.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) < 0)
            {
                LibraryLog.Error(error);
            }

            // The number of instances created, plus any change the hotkey handler made to its
            // counter.
            return placedCount;
        }

        // Runs a pair placement session with all UI and delegates
        public static int RunPairPlacementSession(
            Rhino.RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            HandleHotkeyDelegate handleHotkey,
            ApplyAttributesDelegate applyAttributes,
            ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition,
            TryGetMirrorPlaneDelegate tryGetMirrorPlane,
            bool showBlockDataBlockCurve = true)
        {
            // Every delegate, including the mirror-plane lookup, must be present before the
            // session starts.
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (brep == null) throw new ArgumentNullException(nameof(brep));
            if (pairInfo == null) throw new ArgumentNullException(nameof(pairInfo));
            if (pairInfo.First == null) throw new ArgumentException("PairInfo.First cannot be null", nameof(pairInfo));
            if (tryGetPlacement == null) throw new ArgumentNullException(nameof(tryGetPlacement));
            if (handleHotkey == null) throw new ArgumentNullException(nameof(handleHotkey));
            if (applyAttributes == null) throw new ArgumentNullException(nameof(applyAttributes));
            if (applyBlockDataToInstance == null) throw new ArgumentNullException(nameof(applyBlockDataToInstance));
            if (applyBlockDataToDefinition == null) throw new ArgumentNullException(nameof(applyBlockDataToDefinition));
            // Needed immediately, because the mirror plane is computed when the config is built.
            if (tryGetMirrorPlane == null) throw new ArgumentNullException(nameof(tryGetMirrorPlane));

            // Counts real instances, including mirrored copies, because this session inserts
            // directly.
            int placedCount = 0;
            // Unlike the preview sessions, this list holds live document instances during the
            // loop, so the hotkey handler can act on them.
            var placedInstances = new List<Guid>();

            // Hints for this session, including M for mirror. It has no 1/2 or H hint even though
            // those keys are monitored.
            string prompt = "Click to place block, Enter to finish (A/D=Rotate, Q/E=Scale, W/S=Elevation, F=Flip, V=Data, M=Mirror, Z=Reset, C=45°, U=Undo)";

            // Only this definition is inserted, for both the main instance and the mirror.
            InstanceDefinition firstBlockDefinition = pairInfo.First;
            // Used only in the start message.
            InstanceDefinition secondBlockDefinition = pairInfo.Second;

            // Rotation starts at 90° with uniform scale. The helper axis and the mirror plane and
            // points come from the pair info, and the plane is computed once for the whole
            // session.
            var config = new BlockPlacementConfig
            {
                RotationDegrees = 90.0,
                RotationStepDegrees = 3.0,
                ScaleFactor = 1.0,
                ScaleStep = 0.05,
                ExtraElevation = 0.0,
                ElevationStep = 0.05,
                FlipNormal = false,
                HelperXAxisWorld = pairInfo.HelperAxis,
                MirrorPlane = tryGetMirrorPlane(brep, pairInfo.FirstPosition, pairInfo.SecondPosition),
                MirrorPointA = pairInfo.FirstPosition,
                MirrorPointB = pairInfo.SecondPosition,
                ShowBlockDataBlockCurve = showBlockDataBlockCurve
            };

            // Holds the getter's final message for the log check.
            string error = null;

            // The adapter is disposed when the session ends.
            using (var kb = new CommandKeyboardAdapter(
                Enhancements.HotkeyRegistry.Instance,
                suppressLetterAndDigit: false,
                trackForTextInput: false))
            {
                // Mirrors placedCount for the hotkey handler. It is also refreshed after each
                // insertion so the handler sees the current total.
                int localPlacedCount = placedCount;
                // Every monitored key is forwarded to the caller's handler; no key is handled
                // inline in this session.
                kb.HotkeyTriggered += (sender, key) =>
                {
                    handleHotkey(key, config, doc, placedInstances, ref localPlacedCount);
                    placedCount = localPlacedCount;
                };
                // Uses PairHotkeys for both echo suppression and monitoring.
                kb.SuppressEcho(PairHotkeys);
                kb.StartMonitoring(PairHotkeys);
                try
                {
                    // Reports both definition names at the start.
                    RhinoApp.WriteLine($"Pair placement: {firstBlockDefinition.Name} / {secondBlockDefinition.Name} (helper axis active)");

                    while (true)
                    {
                        // The getter's preview shows the pair's two stored transforms, not the
                        // blocks placed so far. False ends the session.
                        if (!tryGetPlacement(doc, brep, () => firstBlockDefinition, prompt, out Transform transform, out error, config, () => new List<Transform> { pairInfo.FirstTransform, pairInfo.SecondTransform }))
                        {
                            break;
                        }

                        // The main instance and its mirror share one undo record, so one undo step
                        // removes both.
                        uint undo = doc.BeginUndoRecord("Insert Block");
                        Guid id;
                        Guid mirrorId = Guid.Empty;
                        try
                        {
                            // The main instance is placed at the picked transform.
                            id = doc.Objects.AddInstanceObject(firstBlockDefinition.Index, transform);
                            // A mirror is added only when mirroring is on in the config and a
                            // valid plane exists.
                            if (config.MirrorEnabled && config.MirrorPlane.HasValue && config.MirrorPlane.Value.IsValid)
                            {
                                // Multiplying with the mirror on the left applies the placement
                                // first and then the reflection. An instance placed at P appears
                                // again at P's reflection across the plane.
                                var mirrorTransform = Transform.Mirror(config.MirrorPlane.Value) * transform;
                                mirrorId = doc.Objects.AddInstanceObject(firstBlockDefinition.Index, mirrorTransform);
                            }
                        }
                        finally
                        {
                            // Closed in a guarded call; exceptions from it are swallowed.
                            if (undo >= 0) { try { doc.EndUndoRecord(undo); } catch { } }
                        }

                        // A failed main insert ends the session.
                        if (id == Guid.Empty)
                        {
                            LibraryLog.Error("Unable to insert block instance.");
                            break;
                        }

                        // Attributes and block data are applied to the main instance before it is
                        // recorded.
                        applyAttributes(doc, id);
                        if (!string.IsNullOrWhiteSpace(pairInfo.BlockData))
                        {
                            applyBlockDataToInstance(doc, id, pairInfo.BlockData);
                            applyBlockDataToDefinition(doc, firstBlockDefinition, pairInfo.BlockData);
                        }
                        // Recorded so the most recent insert can be undone by UndoLastPlacement.
                        placedInstances.Add(id);

                        // The mirrored copy gets the same attributes and block data as the main
                        // instance.
                        if (mirrorId != Guid.Empty)
                        {
                            applyAttributes(doc, mirrorId);
                            if (!string.IsNullOrWhiteSpace(pairInfo.BlockData))
                            {
                                applyBlockDataToInstance(doc, mirrorId, pairInfo.BlockData);
                                applyBlockDataToDefinition(doc, firstBlockDefinition, pairInfo.BlockData);
                            }
                            // Added after the main id, so a later undo removes the mirror first.
                            placedInstances.Add(mirrorId);
                        }

                        // One per instance. For example, a mirrored pick raises the count by 2.
                        placedCount++;
                        if (mirrorId != Guid.Empty)
                        {
                            placedCount++;
                        }
                        // Keeps the hotkey handler's counter in step with inserts made outside it.
                        localPlacedCount = placedCount;

                        Point3d position = transform * Point3d.Origin;
                        // One event per pick, at the main instance's insertion point.
                        Enhancements.EventHub.Instance.Publish(new Enhancements.BlockPlacedEvent(firstBlockDefinition.Name, position, placedCount));
                        // Counted once per pick, whether or not a mirror was added.
                        Enhancements.MetricsCollector.Instance.IncrementCounter("blocks.placed.pair", 1);

                        // Logs only the main instance id.
                        LibraryLog.Info($"Placed pair block: {id}");
                    }
                }
                finally
                {
                    // Stops monitoring when the loop exits, including by exception.
                    kb.StopMonitoring();
                }
            }

            // Cancels and Enter are not logged; other getter messages are.
            if (!string.IsNullOrWhiteSpace(error) && error.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) < 0)
            {
                LibraryLog.Error(error);
            }

            // Total real instances, mirrors included, plus any changes made by the hotkey handler.
            return placedCount;
        }

        // Undo handling used by command and facade
        /// <summary>
        /// Removes the most recently placed block instance from the document and placed list.
        /// </summary>
        public static bool UndoLastPlacement(Rhino.RhinoDoc doc, List<Guid> placedInstances, ref int placedCount)
        {
            // An empty list prints a message and still reports success.
            if (placedInstances.Count == 0)
            {
                Rhino.RhinoApp.WriteLine("Nothing to undo");
                return true;
            }

            // The most recent insert is last in the list. For a mirrored pick, that is the mirror.
            int idx = placedInstances.Count - 1;
            Guid id = placedInstances[idx];
            // An empty id at the end is left in place and nothing is deleted.
            if (id != Guid.Empty)
            {
                // The list and the count change only when the document delete succeeds.
                if (doc.Objects.Delete(id, true))
                {
                    placedInstances.RemoveAt(idx);
                    // Clamped so the count never goes below zero.
                    placedCount = Math.Max(0, placedCount - 1);
                    Rhino.RhinoApp.WriteLine("Undo: Block removed");
                // Published with a generic name and an unset position, because the removed
                // instance's location is not looked up.
                Enhancements.EventHub.Instance.Publish(new Enhancements.BlockPlacementUndoneEvent("Block", Point3d.Unset, placedCount));
                    Enhancements.MetricsCollector.Instance.IncrementCounter("blocks.undone");
                    // Redraw exceptions are swallowed so undo still reports success.
                    try { doc.Views.Redraw(); } catch { }
                }
            }

            // Returns true whether or not anything was deleted.
            return true;
        }

        // Adapter-first wrappers
        /// <summary>
        /// Adapter — single-block session using a PlacementSessionRequest.
        /// Behavior preserved; DI seams available via the request context.
        /// </summary>
        public static int RunSingleBlockPlacementSession(
            PlacementSessionRequest request,
            PairDefinitionInfo pairInfo)
        {
            // Both the request and the pair info are required.
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (pairInfo == null) throw new ArgumentNullException(nameof(pairInfo));

            // Forwards to the nine-argument overload, so the request path always starts with unit
            // scale, zero rotation and elevation, and all display toggles on.
            return RunSingleBlockPlacementSession(
                request.Document,
                request.TargetBrep,
                request.BrepObject,
                pairInfo,
                request.TryGetPlacement,
                request.HandleHotkey,
                request.ApplyAttributes,
                request.ApplyBlockDataToInstance,
                request.ApplyBlockDataToDefinition);
        }

        /// <summary>
        /// Runs a helper-axis pair session using request delegates.
        /// </summary>
        public static int RunPairPlacementSession(
            PlacementSessionRequest request,
            PairDefinitionInfo pairInfo)
        {
            // Both the request and the pair info are required.
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (pairInfo == null) throw new ArgumentNullException(nameof(pairInfo));

            // The request must report that it is set up for pair mode; otherwise an
            // InvalidOperationException is thrown before any UI.
            if (!request.ValidateForPairMode())
            {
                throw new InvalidOperationException("PlacementSessionRequest is not configured for pair mode. TryGetMirrorPlane is required.");
            }

            // Forwards the request's delegates, with the Block curve shown.
            return RunPairPlacementSession(
                request.Document,
                request.TargetBrep,
                request.BrepObject,
                pairInfo,
                request.TryGetPlacement,
                request.HandleHotkey,
                request.ApplyAttributes,
                request.ApplyBlockDataToInstance,
                request.ApplyBlockDataToDefinition,
                request.TryGetMirrorPlane,
                showBlockDataBlockCurve: true);
        }

        /// <summary>
        /// Runs a multi-pair session using request-bound delegates and definition loading.
        /// </summary>
        public static int RunMultiPairPlacementSession(
            PlacementSessionRequest request,
            List<PairDefinitionInfo> pairDefinitions)
        {
            // Both the request and the definition list are required.
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (pairDefinitions == null) throw new ArgumentNullException(nameof(pairDefinitions));

            // The request must report that it is set up for multi-pair mode before the session
            // starts.
            if (!request.ValidateForMultiPairMode())
            {
                throw new InvalidOperationException("PlacementSessionRequest is not configured for multi-pair mode. TryGetMirrorPlane, LoadBlockDefinition, and GetDefinitionBoundingBox are required.");
            }

            // Forwards the request's event publisher and counter delegates, so metrics and events
            // go through the request.
            return RunMultiPairPlacementSession(
                request.Document,
                request.TargetBrep,
                request.BrepObject,
                pairDefinitions,
                request.TryGetPlacement,
                request.HandleHotkey,
                request.ApplyAttributes,
                request.ApplyBlockDataToInstance,
                request.ApplyBlockDataToDefinition,
                request.TryGetMirrorPlane,
                request.LoadBlockDefinition,
                request.GetDefinitionBoundingBox,
                request.PublishBlockPlacedEvent,
                request.IncrementCounter,
                showBlockDataBlockCurve: true);
        }

        // Multi-pair navigation placement session
        public static int RunMultiPairPlacementSession(
            Rhino.RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            List<PairDefinitionInfo> pairDefinitions,
            TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            HandleHotkeyDelegate handleHotkey,
            ApplyAttributesDelegate applyAttributes,
            ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition,
            TryGetMirrorPlaneDelegate tryGetMirrorPlane,
            LoadBlockDefinitionFromLibraryDelegate loadBlockDefinition,
            Func<InstanceDefinition, BoundingBox> getDefinitionBoundingBox,
            Action<ZalnoDor.Enhancements.BlockPlacedEvent> publishBlockPlacedEvent,
            Action<string> incrementCounter,
            bool showBlockDataBlockCurve = true)
        {
            // The two multi-pair-only delegates for loading and bounding boxes are checked along
            // with the rest. The event and counter actions are not checked.
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (brep == null) throw new ArgumentNullException(nameof(brep));
            if (pairDefinitions == null) throw new ArgumentNullException(nameof(pairDefinitions));
            if (tryGetPlacement == null) throw new ArgumentNullException(nameof(tryGetPlacement));
            if (handleHotkey == null) throw new ArgumentNullException(nameof(handleHotkey));
            if (applyAttributes == null) throw new ArgumentNullException(nameof(applyAttributes));
            if (applyBlockDataToInstance == null) throw new ArgumentNullException(nameof(applyBlockDataToInstance));
            if (applyBlockDataToDefinition == null) throw new ArgumentNullException(nameof(applyBlockDataToDefinition));
            if (tryGetMirrorPlane == null) throw new ArgumentNullException(nameof(tryGetMirrorPlane));
            if (loadBlockDefinition == null) throw new ArgumentNullException(nameof(loadBlockDefinition));
            if (getDefinitionBoundingBox == null) throw new ArgumentNullException(nameof(getDefinitionBoundingBox));
            // An empty list returns 0 before any navigation or keyboard setup.
            if (pairDefinitions.Count == 0) return 0;

            // Counts real instances, mirrors included.
            int placedCount = 0;
            var placedInstances = new List<Guid>();

            // With one pair the N/P hints are left out of the prompt.
            int pairCount = pairDefinitions.Count;
            string prompt = pairCount > 1
                ? "Click to place, N=Next pair, P=Previous pair, Enter to finish (A/D=Rotate, Q/E=Scale, W/S=Elevation, F=Flip, M=Mirror, Z=Reset, C=45°, U=Undo)"
                : "Click to place, Enter to finish (A/D=Rotate, Q/E=Scale, W/S=Elevation, F=Flip, M=Mirror, Z=Reset, C=45°, U=Undo)";

            // Starts with each pair's First definition. An entry is replaced when navigation to
            // that pair loads a definition by size token.
            var loadedDefinitions = pairDefinitions.Select(p => p.First).ToList();

            // Builds one navigation target per pair, in the same order as pairDefinitions, so a
            // navigation index is also a list index.
            var navTargets = pairDefinitions.Select(info =>
            {
                // Wraps both definitions and the size token.
                var pair = new BlockPair(info.First, info.Second, info.SizeToken);
                // The up direction is the image of world Z under the stored transform; the
                // translation part does not affect a vector. For an identity transform this is
                // (0,0,1). An invalid transform gives Vector3d.Unset.
                var firstUp = info.FirstTransform.IsValid ? info.FirstTransform * Vector3d.ZAxis : Vector3d.Unset;
                var secondUp = info.SecondTransform.IsValid ? info.SecondTransform * Vector3d.ZAxis : Vector3d.Unset;

                // Each target carries both positions, the size, the token, the pair and the two up
                // vectors.
                return new PairNavigationTarget(info.FirstPosition, info.SecondPosition, info.PairSize, info.SizeToken, pair, firstUp, secondUp);
            }).ToList();

            // Starts from pair 0's helper axis and mirror data, with rotation at 90° and uniform
            // scale.
            var config = new BlockPlacementConfig
            {
                RotationDegrees = 90.0,
                RotationStepDegrees = 3.0,
                ScaleFactor = 1.0,
                ScaleStep = 0.05,
                ExtraElevation = 0.0,
                ElevationStep = 0.05,
                FlipNormal = false,
                HelperXAxisWorld = pairDefinitions[0].HelperAxis,
                MirrorPlane = tryGetMirrorPlane(brep, pairDefinitions[0].FirstPosition, pairDefinitions[0].SecondPosition),
                MirrorPointA = pairDefinitions[0].FirstPosition,
                MirrorPointB = pairDefinitions[0].SecondPosition,
                ShowBlockDataBlockCurve = showBlockDataBlockCurve
            };

            // Holds the getter's final message.
            string error = null;

            // The navigation service is disposed after the keyboard adapter, at the end of the
            // session.
            using (var navigation = new MultiBlockPairNavigationService(doc, brep, navTargets))
            {
                // Runs when the current pair changes. It retargets the helper axis and the mirror,
                // then loads the definition for the new pair.
                navigation.PairIndexChanged += (index) =>
                {
                    if (index >= 0 && index < pairDefinitions.Count)
                    {
                        // Copies the new pair's helper axis and mirror points into the config.
                        config.HelperXAxisWorld = pairDefinitions[index].HelperAxis;
                        config.MirrorPointA = pairDefinitions[index].FirstPosition;
                        config.MirrorPointB = pairDefinitions[index].SecondPosition;
                        // The mirror plane is recomputed for the new pair, and listeners are
                        // notified.
                        config.MirrorPlane = tryGetMirrorPlane(brep, pairDefinitions[index].FirstPosition, pairDefinitions[index].SecondPosition);
                        config.NotifyChanged();

                        var sizeToken = pairDefinitions[index].SizeToken;
                        // Looked up by size token. A null result keeps the definition that was
                        // already cached for that index.
                        var definition = loadBlockDefinition(doc, sizeToken);
                        if (definition != null)
                        {
                            loadedDefinitions[index] = definition;
                        }
                    }
                };

                // Start is called before Initialize.
                navigation.Start();
                navigation.Initialize();

                using (var kb = new CommandKeyboardAdapter(
                    Enhancements.HotkeyRegistry.Instance,
                    suppressLetterAndDigit: false,
                    trackForTextInput: false))
                {
                    // Mirrors placedCount for the hotkey handler and is refreshed after each
                    // insert.
                    int localPlacedCount = placedCount;
                    // All keys, including N and P, go to the caller's handler.
                    kb.HotkeyTriggered += (sender, key) =>
                    {
                        handleHotkey(key, config, doc, placedInstances, ref localPlacedCount);
                        placedCount = localPlacedCount;
                    };
                    // Monitors the multi-pair set, which adds N and P to the pair keys.
                    kb.SuppressEcho(MultiPairHotkeys);
                    kb.StartMonitoring(MultiPairHotkeys);
                    try
                    {
                    // Reports how many pairs can be navigated.
                    RhinoApp.WriteLine($"Placement session started. {pairCount} pair(s) available.");
                    // Shows the current pair as one-based, with its size token.
                    RhinoApp.WriteLine($"Current pair: {navigation.CurrentPairIndex + 1}/{pairCount} - {pairDefinitions[navigation.CurrentPairIndex].SizeToken}");

                    while (true)
                    {
                        // The definition and preview lambdas read CurrentPairIndex when the getter
                        // calls them, so switching pairs during a pick changes both. False ends
                        // the session.
                        if (!tryGetPlacement(
                                doc,
                                brep,
                                () => loadedDefinitions[navigation.CurrentPairIndex],
                                prompt,
                                out Transform transform,
                                out error,
                                config,
                                () => new List<Transform>
                                {
                                    pairDefinitions[navigation.CurrentPairIndex].FirstTransform,
                                    pairDefinitions[navigation.CurrentPairIndex].SecondTransform
                                }))
                        {
                            break;
                        }

                        // Read after the getter returns, so the insert uses the pair that was
                        // current at the click.
                        var info = pairDefinitions[navigation.CurrentPairIndex];
                        var definition = loadedDefinitions[navigation.CurrentPairIndex];

                        // The instance and its mirror share one undo record.
                        uint undo = doc.BeginUndoRecord("Insert Block");
                        Guid id;
                        Guid mirrorId = Guid.Empty;
                        try
                        {
                            // Inserted from the cached definition, which may be the one loaded for
                            // the pair's size token.
                            id = doc.Objects.AddInstanceObject(definition.Index, transform);
                            // Mirrors only when enabled and the current pair's plane is valid.
                            if (config.MirrorEnabled && config.MirrorPlane.HasValue && config.MirrorPlane.Value.IsValid)
                            {
                                // Placement first, then reflection across the plane.
                                var mirrorTransform = Transform.Mirror(config.MirrorPlane.Value) * transform;
                                mirrorId = doc.Objects.AddInstanceObject(definition.Index, mirrorTransform);
                            }
                        }
                        finally
                        {
                            // Closed in a guarded call; exceptions from it are swallowed.
                            if (undo >= 0) { try { doc.EndUndoRecord(undo); } catch { } }
                        }

                        // A failed main insert ends the session.
                        if (id == Guid.Empty)
                        {
                            LibraryLog.Error("Unable to insert block instance.");
                            break;
                        }

                        // Block data comes from the current pair's info.
                        applyAttributes(doc, id);
                        if (!string.IsNullOrWhiteSpace(info.BlockData))
                        {
                            applyBlockDataToInstance(doc, id, info.BlockData);
                            applyBlockDataToDefinition(doc, definition, info.BlockData);
                        }
                        // Recorded so undo can remove the most recent insert.
                        placedInstances.Add(id);

                        if (mirrorId != Guid.Empty)
                        {
                            // The mirrored copy gets the same attributes and data.
                            applyAttributes(doc, mirrorId);
                            if (!string.IsNullOrWhiteSpace(info.BlockData))
                            {
                                applyBlockDataToInstance(doc, mirrorId, info.BlockData);
                                applyBlockDataToDefinition(doc, definition, info.BlockData);
                            }
                            placedInstances.Add(mirrorId);
                        }

                        // One per instance; a mirrored pick adds 2.
                        placedCount++;
                        if (mirrorId != Guid.Empty)
                        {
                            placedCount++;
                        }
                        // Keeps the handler's counter in step with the inserts.
                        localPlacedCount = placedCount;
                        // Clears the adapter's key state after each placement.
                        kb.ResetKeyState();

                        Point3d position = transform * Point3d.Origin;
                        // The event carries the pair's First name, even when a definition was
                        // loaded for the size token.
                        publishBlockPlacedEvent(new ZalnoDor.Enhancements.BlockPlacedEvent(info.First.Name, position, placedCount));
                        // Counted once per pick under the multi-pair key.
                        incrementCounter("blocks.placed.multi");

                        // Logs the instance id and the one-based pair number.
                        LibraryLog.Info($"Inserted block instance: {id} (Pair {navigation.CurrentPairIndex + 1})");
                    }
                    }
                    finally
                    {
                        // Stops key monitoring on every exit from the loop.
                        kb.StopMonitoring();
                    }
                }
            }

            // Non-cancel getter messages are logged as errors.
            if (!string.IsNullOrWhiteSpace(error) && error.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) < 0)
            {
                LibraryLog.Error(error);
            }

            // Total instances inserted, mirrors included, plus hotkey-handler changes.
            return placedCount;
        }

        #region Preview Edit Helper Methods

        /// <summary>
        /// Switch placed objects between block border preview and data curves preview.
        /// </summary>
        /// <returns>True if dataPreview was honored; False if fallback to block mode was forced.</returns>
        private static bool SwitchPlacedObjectsDisplayMode(Rhino.RhinoDoc doc, ZalnoDor.Services.Preview.PreviewEditManager previewManager, 
            InstanceDefinition blockDefinition, string blockData, bool showDataPreview, bool showBlockDataBlockCurve)
        {
            // With nothing to switch, the requested mode is returned unchanged.
            if (doc == null || previewManager == null || previewManager.Placements.Count == 0) return showDataPreview;

            // Starts as requested and turns false once any placement falls back to a block
            // instance.
            bool actualDataPreview = showDataPreview;

            // The count is captured once, since this loop does not add or remove placements.
            for (int i = 0, n = previewManager.Placements.Count; i < n; i++)
            {
                var editState = previewManager.Placements.GetAt(i);
                // Placements with no state or an invalid transform are skipped and keep their
                // current objects.
                if (editState == null) continue;
                
                if (!editState.Transform.IsValid) continue;

                // 删除当前预览对象
                var oldIds = previewManager.Placements.GetObjectIdsAt(i);
                foreach (var oldId in oldIds)
                {
                    if (oldId != Guid.Empty)
                    {
                        try { doc.Objects.Delete(oldId, true); } catch { }
                    }
                }

                // 创建新的预览对象（根据新模式）
                var previewTransform = editState.Transform;
                // Built with the mode so far. For example, with three placements where the second
                // falls back, the first stays data, the second and third are built as blocks, and
                // false is returned.
                bool localDataPreview = actualDataPreview;
                var newPreviewIds = CreatePreviewObjects(doc, blockDefinition, blockData, previewTransform, ref localDataPreview, showBlockDataBlockCurve);
                // Carries a fallback forward to the remaining placements.
                if (localDataPreview != actualDataPreview)
                {
                    actualDataPreview = localDataPreview;
                }
                
                // The stored ids are replaced only when new objects were made.
                if (newPreviewIds.Count > 0)
                {
                    previewManager.Placements.ReplaceObjectIdsAt(i, newPreviewIds);
                }
            }

            // One redraw after all placements are rebuilt.
            doc.Views.Redraw();
            // The caller compares this with the requested mode and switches the config when they
            // differ.
            return actualDataPreview;
        }

        /// <summary>
        /// Creates preview objects representing the block's data.
        /// Tries data curves preview first, falls back to block instance preview if unavailable.
        /// </summary>
        /// <returns>List of preview object IDs created.</returns>
        private static List<Guid> CreatePreviewObjects(Rhino.RhinoDoc doc, InstanceDefinition definition, string blockData, Transform transform, ref bool showDataPreview, bool showBlockDataBlockCurve)
        {
            // Attempt data curve preview if requested
            if (showDataPreview)
            {
                // Data curves are tried first, with or without the record named "Block".
                var previews = AddBlockDataPreviewObjects(doc, definition, blockData, transform, showBlockDataBlockCurve);
                // Any created object counts as success.
                if (previews.Count > 0)
                    return previews;
                
                // Data preview failed; fall back to block instance
                ZalnoDor.Core.Logging.LibraryLog.Info("[Preview] Data preview unavailable; falling back to block instance preview.");
                // Signals the fallback through the ref argument so the caller can update its
                // config.
                showDataPreview = false;
            }

            // Use block instance representation
            return AddBlockInstancePreviewObjects(doc, definition, transform);
        }

        /// <summary>
        /// Creates preview objects as a block instance reference.
        /// </summary>
        /// <returns>List of preview object IDs created (typically one instance).</returns>
        private static List<Guid> AddBlockInstancePreviewObjects(Rhino.RhinoDoc doc, InstanceDefinition definition, Transform transform)
        {
            // Empty means nothing was created, and callers treat that as a failed placement.
            var previews = new List<Guid>();
            if (doc == null || definition == null)
                return previews;

            // A real instance of the definition serves as the preview in block mode.
            Guid instId = doc.Objects.AddInstanceObject(definition.Index, transform);
            if (instId != Guid.Empty)
            {
                // The new instance is looked up to change its attributes.
                var inst = doc.Objects.Find(instId);
                if (inst != null)
                {
                    // Mark as preview object
                    var attr = inst.Attributes.Duplicate();
                    // The name marks it as a preview, and it is coloured with the configured
                    // preview colour.
                    attr.Name = "__GaltaRiaBlockPreview";
            attr.ObjectColor = LibrarySettings.Instance.PreviewColor;
                    attr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
                    // Applied quietly so the change does not show messages.
                    doc.Objects.ModifyAttributes(instId, attr, quiet: true);
                }
                // Added even if the lookup failed, since the instance itself exists.
                previews.Add(instId);
            }
            else
            {
                // Logs the definition index when the insert fails.
                ZalnoDor.Core.Logging.LibraryLog.Info($"[Preview] Failed to create block instance preview (definition index={definition.Index}).");
            }

            // Holds either one id or none.
            return previews;
        }

        /// <summary>
        /// Creates lightweight preview objects by converting block definition geometry back to curves.
        /// Adds them to the document at the specified transform for visual preview without creating an instance.
        /// </summary>
        /// <returns>List of preview object IDs that were created.</returns>
        private static List<Guid> AddBlockDataPreviewObjects(Rhino.RhinoDoc doc, InstanceDefinition definition, string blockData, Transform transform, bool includeBlockCurve = true)
        {
            // An empty list makes CreatePreviewObjects fall back to a block instance.
            var previews = new List<Guid>();

            if (doc == null || definition == null)
                return previews;

            // Data passed by the caller takes priority; otherwise it is read from the definition.
            string sourceData = !string.IsNullOrWhiteSpace(blockData)
                ? blockData
                : BlockDataService.TryGetBlockDataFromDefinition(definition);

            // Without data there is nothing to draw.
            if (string.IsNullOrWhiteSpace(sourceData))
                return previews;

            // Handle BB64: format - decode Base64 to get plain text
            string processedData = sourceData;
            // Data with the "BB64:" prefix holds UTF-8 text in Base64 after the prefix.
            if (sourceData.StartsWith("BB64:", StringComparison.Ordinal))
            {
                string base64Part = sourceData.Substring("BB64:".Length);
                try
                {
                    // Invalid Base64 returns an empty list, which triggers the block fallback.
                    byte[] bytes = Convert.FromBase64String(base64Part);
                    processedData = Encoding.UTF8.GetString(bytes);
                }
                catch
                {
                    return previews;
                }
            }

            // Convert block data records back to curves/points
            var records = BlockDataGeometryService.DeserializeBlockDataRecords(processedData);
            // No records means no data preview.
            if (records == null || records.Count == 0)
                return previews;

            var geometries = new List<GeometryBase>();
            foreach (var rec in records)
            {
                if (rec == null) continue;
                // With the Block curve hidden, records named "Block" in any case are skipped.
                if (!includeBlockCurve && string.Equals(rec.Name, "Block", StringComparison.OrdinalIgnoreCase))
                    continue;
                
                // A record becomes a curve when it can; otherwise it is tried as a point, and
                // records that are neither are dropped.
                var curve = BlockDataGeometryService.RecordToCurve(rec);
                if (curve != null)
                {
                    geometries.Add(curve);
                    continue;
                }
                
                var pt = BlockDataGeometryService.RecordToPoint(rec);
                if (pt.HasValue)
                {
                    geometries.Add(new Point(pt.Value));
                }
            }

            // If every record was skipped, an empty list is returned.
            if (geometries.Count == 0)
                return previews;

            // Create preview objects with highlight attributes
            var previewColor = LibrarySettings.Instance.PreviewColor;

            foreach (var geom in geometries)
            {
            if (geom == null) continue;

                // The parsed geometry is duplicated before being transformed.
                var previewGeom = geom.Duplicate();
                if (previewGeom == null) continue;

                try
                {
                    // Moves the duplicate from definition space to the placement. If this throws,
                    // the duplicate is added untransformed.
                    previewGeom.Transform(transform);
                }
                catch { }

            // The name marks it as a preview. Colour, plot colour, plot weight and material come
            // from the object, and WireDensity is -1.
            var attr = new ObjectAttributes
            {
                Name = "__GaltaRiaBlockPreview",
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = previewColor,
                PlotColorSource = ObjectPlotColorSource.PlotColorFromObject,
                PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject,
                MaterialSource = ObjectMaterialSource.MaterialFromObject,
                WireDensity = -1
            };

                // One document object per geometry; failed adds are left out of the list.
                Guid objId = doc.Objects.Add(previewGeom, attr);
                if (objId != Guid.Empty)
                {
                    previews.Add(objId);
                }
            }

            // The ids of all preview objects created for this placement.
            return previews;
        }

        /// <summary>
        /// Creates a small number label dot at the instance position for identifying edited blocks.
        /// </summary>
        private static Guid AddEditLabelForPreview(Rhino.RhinoDoc doc, DataObjectEditState editState)
        {
            // A null document, a null state or an invalid position gives no label.
            if (doc == null || editState == null || !editState.Position.IsValid)
                return Guid.Empty;

            try
            {
                // Labels are one-based: index 0 shows "1".
                string labelText = (editState.Index + 1).ToString();
                var textDot = new Rhino.Geometry.TextDot(labelText, editState.Position);

                // The name carries the zero-based index, and the dot uses a fixed light blue.
                var attr = new ObjectAttributes
                {
                    Name = "__GaltaRiaEditLabel_" + editState.Index,
                ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = System.Drawing.Color.FromArgb(255, 100, 180, 255),
                PlotColorSource = ObjectPlotColorSource.PlotColorFromObject
            };

                // The id of the added dot, or Guid.Empty if the add failed.
                Guid dotId = doc.Objects.AddTextDot(textDot, attr);
                if (dotId != Guid.Empty)
                {
                    ZalnoDor.Core.Logging.LibraryLog.Info($"Added edit label {labelText} at {editState.Position}");
                }
                return dotId;
            }
            catch (Exception ex)
            {
                // Failures are logged and give Guid.Empty, so callers simply have no label.
                ZalnoDor.Core.Logging.LibraryLog.BestEffort("Failed to add edit label", ex);
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Creates a small number label dot at the given position for identifying edited blocks.
        /// </summary>
        private static Guid AddEditLabelForPreviewAt(Rhino.RhinoDoc doc, int index, Point3d position)
        {
            // An invalid position gives Guid.Empty, which callers store as no label.
            if (doc == null || !position.IsValid)
                return Guid.Empty;

            try
            {
                // One-based text from a zero-based index. For example, index 2 shows "3" and is
                // named with suffix 2.
                string labelText = (index + 1).ToString();
                var textDot = new Rhino.Geometry.TextDot(labelText, position);

                // Same naming and colour as AddEditLabelForPreview.
                var attr = new ObjectAttributes
                {
                    Name = "__GaltaRiaEditLabel_" + index,
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = System.Drawing.Color.FromArgb(255, 100, 180, 255),
                    PlotColorSource = ObjectPlotColorSource.PlotColorFromObject
                };

                // Guid.Empty when the add failed.
                Guid dotId = doc.Objects.AddTextDot(textDot, attr);
                if (dotId != Guid.Empty)
                {
                    ZalnoDor.Core.Logging.LibraryLog.Info($"Added edit label {labelText} at {position}");
                }
                // The dot id is stored in the placement's edit state so the dot can be moved and
                // deleted later.
                return dotId;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and give Guid.Empty.
                ZalnoDor.Core.Logging.LibraryLog.BestEffort("Failed to add edit label at position", ex);
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Finds the normal under a point by snapping to the Brep, then finding the face that
        /// contains the snapped point.
        /// </summary>
        private static Vector3d GetSurfaceNormalAt(Brep brep, Point3d point)
        {
            // An invalid Brep gives world Z.
            if (brep == null || !brep.IsValid)
                return Vector3d.ZAxis;

            try
            {
                // The closest point on the whole Brep is computed first.
                var closestPoint = brep.ClosestPoint(point);
                // Faces are checked in order, so on a shared edge the first matching face supplies
                // the normal.
                foreach (var face in brep.Faces)
                {
                    // A face matches when its own closest point lies within 0.001 of the Brep's
                    // closest point.
                    if (face.ClosestPoint(closestPoint, out double u, out double v)
                        && face.PointAt(u, v).DistanceTo(closestPoint) < 0.001)
                    {
                        // The normal at the face parameters; an invalid normal makes the search
                        // try the next face.
                        var normal = face.NormalAt(u, v);
                        if (normal.IsValid)
                            return normal;
                    }
                }
            }
            catch { }

            // Fallback when no face matches or an exception occurs.
            return Vector3d.ZAxis;
        }

        /// <summary>
        /// Same snapping test as GetSurfaceNormalAt, but returns the matching face's index.
        /// </summary>
        private static int GetBrepFaceIndexAt(Brep brep, Point3d point)
        {
            // -1 means no face could be identified.
            if (brep == null || !brep.IsValid)
                return -1;

            try
            {
                // Snaps to the whole Brep first.
                var closestPoint = brep.ClosestPoint(point);
                // The first face within 0.001 of the snapped point wins.
                for (int i = 0; i < brep.Faces.Count; i++)
                {
                    var face = brep.Faces[i];
                    if (face.ClosestPoint(closestPoint, out double u, out double v))
                    {
                        // Check if this face is actually at the closest point
                        if (face.PointAt(u, v).DistanceTo(closestPoint) < 0.001)
                            return i;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and lead to -1.
                ZalnoDor.Core.Logging.LibraryLog.BestEffort("Failed to get Brep face index", ex);
            }

            return -1;
        }

        /// <summary>
        /// Updates a specific preview object at the given edit index.
        /// When a block is moved, update all its preview objects with a new transform.
        /// </summary>
        private static void UpdatePreviewObjectsAtIndex(Rhino.RhinoDoc doc, InstanceDefinition definition, string blockData, List<Guid> previewObjectIds, int editIndex, Transform newTransform)
        {
            // The flat id list is read as consecutive blocks of geometry-count entries, one block
            // per placement.
            if (doc == null || definition == null || previewObjectIds == null)
                return;

            // Get the original geometry from block definition
            var geometries = GetBlockDataGeometry(definition, blockData);
            int geomCount = geometries?.Count ?? 0;
            // With no geometry the slot size is zero, so nothing can be updated.
            if (geomCount == 0)
            {
                ZalnoDor.Core.Logging.LibraryLog.Info("[UpdatePreview] No geometry in list");
                return;
            }

            // Calculate the range of preview objects for this edit index
            int startIdx = editIndex * geomCount;
            int endIdx = startIdx + geomCount;

            // A slot that does not fit in the list is logged and left untouched.
            if (startIdx < 0 || endIdx > previewObjectIds.Count)
            {
                ZalnoDor.Core.Logging.LibraryLog.Info($"[UpdatePreview] Index out of range: start={startIdx}, end={endIdx}, count={previewObjectIds.Count}");
                return;
            }

            // Transform the original geometry and replace each existing preview object
            for (int i = startIdx; i < endIdx && i < previewObjectIds.Count; i++)
            {
                Guid previewId = previewObjectIds[i];
                // Empty slots are skipped.
                if (previewId == Guid.Empty) continue;

                // The id's position inside its slot selects the matching geometry.
                int geomIdx = i - startIdx;
                if (geomIdx < 0 || geomIdx >= geometries.Count) continue;

                var originalGeom = geometries[geomIdx];
                if (originalGeom == null) continue;

                // Duplicate and transform the geometry
                var transformedGeom = originalGeom.Duplicate();
                if (transformedGeom == null) continue;

                try
                {
                    // A transform that throws skips this object and leaves it unchanged.
                    transformedGeom.Transform(newTransform);
                }
                catch
                {
                    // Transform failed - geometry may be non-invertible
                    continue;
                }

                // Try to replace existing object geometry
                try
                {
                    // An id no longer in the document is logged and skipped.
                    var existingObj = doc.Objects.Find(previewId);
                    if (existingObj == null)
                    {
                        ZalnoDor.Core.Logging.LibraryLog.Info($"[UpdatePreview] Object not found: {previewId}");
                        continue;
                    }

                    // The old attributes are copied so the replacement keeps the preview name and
                    // colour.
                    var attr = existingObj.Attributes.Duplicate();
                    
                    // Delete old object and add new one
                    doc.Objects.Delete(previewId, true);
                    
                    Guid newId = Guid.Empty;
                    // The replacement is added with the add method for its geometry type: curve,
                    // point, surface, Brep or mesh.
                    if (transformedGeom is Rhino.Geometry.Curve curve)
                    {
                        newId = doc.Objects.AddCurve(curve, attr);
                    }
                    else if (transformedGeom is Point pt)
                    {
                        newId = doc.Objects.AddPoint(pt.Location, attr);
                    }
                    else if (transformedGeom is Rhino.Geometry.Surface surf)
                    {
                        newId = doc.Objects.AddSurface(surf, attr);
                    }
                    else if (transformedGeom is Rhino.Geometry.Brep brep)
                    {
                        newId = doc.Objects.AddBrep(brep, attr);
                    }
                    else if (transformedGeom is Rhino.Geometry.Mesh mesh)
                    {
                        newId = doc.Objects.AddMesh(mesh, attr);
                    }
                        
                    // The slot takes the new id, or Guid.Empty if the add failed, so later passes
                    // skip it.
                    if (newId != Guid.Empty)
                    {
                        previewObjectIds[i] = newId;
                        ZalnoDor.Core.Logging.LibraryLog.Info($"[UpdatePreview] Updated object {previewId} -> {newId}");
                    }
                    else
                    {
                        ZalnoDor.Core.Logging.LibraryLog.Info($"[UpdatePreview] Failed to add new geometry for index {i}");
                        previewObjectIds[i] = Guid.Empty;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged per object, and the loop goes on to the next one.
                    ZalnoDor.Core.Logging.LibraryLog.Info($"[UpdatePreview] Exception: {ex.Message}");
                }
            }

            try
            {
                // Redraw failures are swallowed.
                doc.Views.Redraw();
            }
            catch { }
        }

        /// <summary>
        /// Gets the original geometry from block definition for re-transformation.
        /// </summary>
        private static List<GeometryBase> GetBlockDataGeometry(InstanceDefinition definition, string blockData)
        {
            // Parses the data the same way as AddBlockDataPreviewObjects, but keeps every record,
            // including "Block".
            var geometries = new List<GeometryBase>();
            // Without a definition there is no fallback data source.
            if (definition == null) return geometries;

            // Caller data first, then data stored on the definition.
            string sourceData = !string.IsNullOrWhiteSpace(blockData)
                ? blockData
                : BlockDataService.TryGetBlockDataFromDefinition(definition);

            if (string.IsNullOrWhiteSpace(sourceData))
                return geometries;

            string processedData = sourceData;
            // Removes the "BB64:" prefix and decodes the rest as UTF-8 Base64.
            if (sourceData.StartsWith("BB64:", StringComparison.Ordinal))
            {
                string base64Part = sourceData.Substring("BB64:".Length);
                try
                {
                    byte[] bytes = Convert.FromBase64String(base64Part);
                    processedData = Encoding.UTF8.GetString(bytes);
                }
                catch
                {
                    // Bad Base64 gives an empty list.
                    return geometries;
                }
            }

            // Records become curves or points below.
            var records = BlockDataGeometryService.DeserializeBlockDataRecords(processedData);
            if (records == null || records.Count == 0)
                return geometries;

            foreach (var rec in records)
            {
                if (rec == null) continue;
                
                // A record becomes a curve when it can, otherwise a point; anything else is
                // dropped.
                var curve = BlockDataGeometryService.RecordToCurve(rec);
                if (curve != null)
                {
                    geometries.Add(curve);
                    continue;
                }
                
                var pt = BlockDataGeometryService.RecordToPoint(rec);
                if (pt.HasValue)
                {
                    geometries.Add(new Point(pt.Value));
                }
            }

            // Geometry in definition space, not yet transformed.
            return geometries;
        }

        /// <summary>
        /// Clears one placement's slot in the flat id list, using the same slot arithmetic as
        /// UpdatePreviewObjectsAtIndex.
        /// </summary>
        private static void DeletePreviewObjectsAtIndex(Rhino.RhinoDoc doc, InstanceDefinition definition, string blockData, List<Guid> previewObjectIds, int editIndex)
        {
            if (doc == null || definition == null || previewObjectIds == null)
                return;

            // The slot size is the parsed geometry count.
            var geometries = GetBlockDataGeometry(definition, blockData);
            int geomCount = geometries?.Count ?? 0;
            // Zero geometry means there is no slot to clear.
            if (geomCount == 0)
                return;

            // For example, 3 geometries and editIndex 1 clears ids 3 to 5.
            int startIdx = editIndex * geomCount;
            int endIdx = startIdx + geomCount;

            // A slot that does not fit in the list is left untouched.
            if (startIdx < 0 || endIdx > previewObjectIds.Count)
                return;

            for (int i = startIdx; i < endIdx && i < previewObjectIds.Count; i++)
            {
                Guid previewId = previewObjectIds[i];
                if (previewId == Guid.Empty) continue;

                try
                {
                    // Delete exceptions are swallowed; the slot is emptied regardless.
                    doc.Objects.Delete(previewId, true);
                }
                catch { }
                // Emptying the slot keeps later slots at their positions.
                previewObjectIds[i] = Guid.Empty;
            }

            try
            {
                // Redraw failures are swallowed.
                doc.Views.Redraw();
            }
            catch { }
        }

        /// <summary>
        /// Updates the preview object IDs in the tracking list after new objects are created.
        /// </summary>
        private static void UpdatePreviewObjectIdsAtIndex(List<Guid> previewObjectIds, int editIndex, List<Guid> newIds, int objectsPerPlacement)
        {
            // A zero slot size would put every placement in slot 0, so nothing is written.
            if (previewObjectIds == null || newIds == null || objectsPerPlacement == 0)
                return;

            // For example, objectsPerPlacement 4 and editIndex 1 starts writing at 4.
            int startIdx = editIndex * objectsPerPlacement;

            // Writes at most one slot's worth of ids; extra new ids are ignored.
            for (int i = 0; i < newIds.Count && i < objectsPerPlacement; i++)
            {
                int idx = startIdx + i;
                // Writes that fall outside the list are skipped.
                if (idx >= 0 && idx < previewObjectIds.Count)
                {
                    previewObjectIds[idx] = newIds[i];
                }
            }
        }

        /// <summary>
        /// Attempts to move a text dot by replacing it with a new dot at the target point.
        /// </summary>
        private static void TryMoveTextDot(Rhino.RhinoDoc doc, Guid dotId, string text, Point3d point)
        {
            // An empty id means the placement has no label.
            if (doc == null || dotId == Guid.Empty)
                return;

            try
            {
                // A dot that is already gone is not recreated.
                var obj = doc.Objects.Find(dotId);
                if (obj == null)
                    return;

                // Null text becomes an empty label.
                var newDot = new Rhino.Geometry.TextDot(text ?? string.Empty, point);
                // Replace keeps the object id, so the LabelDotId stored in the edit state stays
                // valid for later moves and the final delete.
                doc.Objects.Replace(dotId, newDot);
            }
            catch { }
        }

        #endregion
    }
}
