/*
 * Runs a Rhino command that re-places existing block instances on a chosen Brep, either moving
 * them or, in Copy mode, leaving the originals and creating copies. ExecuteCommand restarts the
 * timer and wraps ExecuteCore in a service access scope, with a finally block that always stops
 * the timer and clears preview isolation. ExecuteCore validates the document, asks for instances
 * and then a Brep, and reads block data and initial placement options from the first instance. It
 * then collects the transforms and ids of all selected instances and hands everything to
 * BlockPlacementSessionService. That service calls back into this class for picking points,
 * hotkeys and attribute writes. The callbacks share two fields: _suppressPlacementUntilTick, set
 * by the V hotkey and read by IsPlacementSuppressed, and _selectedBrepId, which feeds the preview
 * isolation helper.
 */
using BlockOnSurface;
using ZalnoDor.Core.Logging;
using ZalnoDor.Enhancements;
using ZalnoDor.Services;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Brep = Rhino.Geometry.Brep;
using Keys = System.Windows.Forms.Keys;

namespace BlockOnSurface
{
    /// <summary>
    /// Ten_EditBlockOnSrf - Edit previously placed blocks on a surface.
    /// Select block instances to edit, then select the target Brep to re-place them.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public sealed class Ten_EditBlockOnSrfCommand : EnhancedCommand
    {
        /// <summary>
        /// Restarted at the start of each run and stopped in ExecuteCommand's finally block; its
        /// elapsed milliseconds go into the completion event, the duration timing and nothing else.
        /// </summary>
        private readonly Stopwatch _sessionTimer = new Stopwatch();
        /// <summary>
        /// Tick count (Environment.TickCount, milliseconds) before which placement picks are
        /// ignored; IsPlacementSuppressed compares against it and the V hotkey pushes it 250 ms
        /// ahead.
        /// </summary>
        private int _suppressPlacementUntilTick;
        /// <summary>
        /// Stays Guid.Empty until a Brep object is resolved in ExecuteCore; it is copied into the
        /// isolation helper each time isolation is applied.
        /// </summary>
        private Guid _selectedBrepId = Guid.Empty;
        /// <summary>
        /// The same helper instance handles every Apply and Clear call, so isolation state is held
        /// here across hotkey callbacks and the final cleanup.
        /// </summary>
        private readonly PreviewIsolationHelper _previewIsolation = new PreviewIsolationHelper();
        /// <summary>
        /// Holds the Copy toggle from instance selection; it is passed to the editing session as
        /// its copyMode argument.
        /// </summary>
        private bool _copyMode; // When True, keep originals and create copies

        public override string EnglishName => "Ten_EditBlockOnSrf";
        public override string Description => "Edit previously placed blocks on a surface";
        public override string Category => "Block Placement";
        protected override bool RequiresLicense => true;
        protected override string LicenseProductId => "BOS";

        /// <summary>
        /// Public entry that forwards to ExecuteCommand, so calling it directly still gets the
        /// timer, service scope and isolation cleanup.
        /// </summary>
        public Result Execute(RhinoDoc doc, RunMode mode)
        {
            return ExecuteCommand(doc, mode);
        }

        protected override Result ExecuteCommand(RhinoDoc doc, RunMode mode)
        {
            _sessionTimer.Restart();
            // Setting the tick to now makes the difference in IsPlacementSuppressed zero, which is
            // not below zero, so placement is allowed from the start.
            _suppressPlacementUntilTick = Environment.TickCount;

            using (new ServiceAccessScope(
                "Ten_EditBlockOnSrf",
                "Command"))
            {
                Result commandResult;
                try
                {
                    commandResult = ExecuteCore(doc, mode);
                }
                finally
                {
                    // Runs even when ExecuteCore throws or returns early after isolation was
                    // applied; RunEditingSession also clears isolation, so Clear can run twice in
                    // one command.
                    _sessionTimer.Stop();
                    ClearPreviewIsolation(doc);
                }

                return commandResult;
            }
        }

        private Result ExecuteCore(RhinoDoc doc, RunMode mode)
        {
            LibraryLog.Info("=== Edit Block On Surface (Ten_EditBlockOnSrf) ===");
            RhinoApp.WriteLine("Ten_EditBlockOnSrf: Select block instances to edit, then select the target surface");

            // Any failure stops the command before prompting, and the errors are printed joined
            // with ", ".
            var validation = BlockDocumentService.ValidateDocument(doc);
            if (!validation.IsValid)
            {
                RhinoApp.WriteLine("Validation failed: " + string.Join(", ", validation.Errors));
                return Result.Failure;
            }

            // Step 1: Select block instances to edit (with optional Copy toggle)
            bool copyMode;
            var selectedInstances = SelectBlockInstances(doc, out copyMode);
            // Null means the user cancelled or picked nothing; an empty list means no picked
            // object was an InstanceObject.
            if (selectedInstances == null || selectedInstances.Count == 0)
            {
                RhinoApp.WriteLine("No block instances selected.");
                return Result.Cancel;
            }
            _copyMode = copyMode;

            LibraryLog.Info($"Selected {selectedInstances.Count} block instance(s) to edit (Copy={(copyMode ? "Yes" : "No")})");

            // Get the block definition from the first selected instance
            var firstInstance = selectedInstances[0];
            // Only the first instance's definition is used for block data and pair info, while the
            // transforms and ids of every selected instance are still handed to the session.
            var blockDefinition = firstInstance.InstanceDefinition;
            if (blockDefinition == null)
            {
                RhinoApp.WriteLine("Could not find block definition for selected instance.");
                return Result.Failure;
            }

            // Step 2: Select target Brep surface
            var brepResult = SelectTargetBrep(doc, out var brepObjRef);
            if (brepResult != Result.Success)
                return brepResult;

            Brep brep = null;
            RhinoObject brepObject = null;
            // Resolving the Brep can throw; the exception is only logged, and the null check below
            // turns it into an invalid-selection failure.
            try
            {
                brep = brepObjRef.Brep();
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Brep resolve failed", ex);
            }

            if (brep == null || !brep.IsValid)
            {
                RhinoApp.WriteLine("Invalid Brep selection.");
                return Result.Failure;
            }

            // Unhighlight the selected Brep and remember it for preview isolation
            brepObject = brepObjRef.Object();
            // If no RhinoObject is returned, _selectedBrepId keeps whatever value it already held.
            if (brepObject != null)
            {
                BlockAttributeService.UnhighlightSelectedBrep(doc, brepObject);
                _selectedBrepId = brepObject.Id;
            }

            // Extract block data from the definition or first instance
            var blockData = BlockDataService.TryGetBlockDataFromDefinition(blockDefinition);
            if (string.IsNullOrWhiteSpace(blockData))
            {
                blockData = BlockAttributeService.GetBlockDataFromInstance(doc, firstInstance.Id);
            }
            blockData = BlockDataService.NormalizeBlockDataName(blockData, "Orient Block on surface", "Orient");

            // Read the block's initial placement options from attributes
            double initialScaleX = 1.0, initialScaleY = 1.0, initialScaleZ = 1.0;
            double initialRotation = 0.0, initialElevation = 0.0;
            bool initialFlip = false;

            // Because these are out arguments, their values after the call come from
            // TryGetPlacementOptions whether or not it returns true; the return value only decides
            // whether the log line is written.
            if (BlockAttributeService.TryGetPlacementOptions(doc, firstInstance.Id,
                out initialScaleX, out initialScaleY, out initialScaleZ, out initialRotation, out initialElevation, out initialFlip))
            {
                LibraryLog.Info($"Read placement options: Scale={initialScaleX:F2},{initialScaleY:F2},{initialScaleZ:F2} Rot={initialRotation:F1}° Elev={initialElevation:F2} Flip={initialFlip}");
            }

            // Create pair info from the definition
            var pairInfo = new ZalnoDor.Core.PairDefinitionInfo(
                blockDefinition, // Use block as main definition
                null, // No rotation block for edit mode
                string.Empty,
                Vector3d.Unset, // No overridden normal
                Point3d.Origin,
                Point3d.Unset,
                Vector3d.Zero,
                blockData,
                Transform.Identity, // No rotation block xform
                Transform.Unset); // No transform locked yet

            // Store existing transforms from all selected instances for preview
            var existingTransforms = new List<Transform>();
            // Both lists are filled in the same loop, so index i in existingTransforms and
            // existingInstanceIds always refers to the same instance.
            var existingInstanceIds = new List<Guid>();
            foreach (var inst in selectedInstances)
            {
                existingTransforms.Add(inst.InstanceXform);
                existingInstanceIds.Add(inst.Id);
            }

            // Publish session started event
            EventHub.Publish(new PlacementSessionStartedEvent(
                EnglishName,
                selectedInstances.Count,
                brep != null));

            Metrics.IncrementCounter("edit_blockon_srf.session.started", 1L);

            // Step 3: Run editing placement loop (multi-instance aware)
            var placedCount = RunEditingSession(doc, brep, brepObject, pairInfo, blockDefinition,
                existingTransforms, existingInstanceIds, initialScaleX, initialScaleY, initialScaleZ,
                initialRotation, initialElevation, _copyMode, initialFlip);

            LibraryLog.Info($"=== Edit Session Complete: {placedCount} block(s) total ===");

            // Publish session completed event
            EventHub.Publish(new PlacementSessionCompletedEvent(
                EnglishName,
                placedCount,
                true,
                _sessionTimer.ElapsedMilliseconds));

            Metrics.RecordTiming("edit_blockon_srf.session.duration", _sessionTimer.ElapsedMilliseconds);
            Metrics.SetGauge("edit_blockon_srf.session.blocks_placed", placedCount);

            return Result.Success;
        }

        /// <summary>
        /// Lets the user pick one or more block instances (GetMultiple(1, 0) means at least one, no
        /// upper limit) and returns the Copy toggle through copyMode. Already selected instances
        /// are accepted through pre-selection. Each time the user clicks the Copy option,
        /// GetMultiple returns Option and the loop prompts again with the toggled value.
        /// </summary>
        private List<InstanceObject> SelectBlockInstances(RhinoDoc doc, out bool copyMode)
        {
            copyMode = false;
            var instances = new List<InstanceObject>();

            using (var gi = new GetObject())
            {
                gi.SetCommandPrompt("Select block instances to edit (Enter when done)");
                gi.GeometryFilter = ObjectType.InstanceReference;
                gi.SubObjectSelect = false;
                gi.EnablePreSelect(true, true);

                var copyToggle = new OptionToggle(false, "No", "Yes");
                gi.AddOptionToggle("Copy", ref copyToggle);

                GetResult res;
                do
                {
                    res = gi.GetMultiple(1, 0);
                } while (res == GetResult.Option);

                // On Cancel or Nothing, copyMode stays false and the caller treats null as
                // "nothing selected".
                if (res == GetResult.Cancel || res == GetResult.Nothing)
                    return null;

                copyMode = copyToggle.CurrentValue;

                if (gi.CommandResult() != Result.Success)
                    return null;

                // Objects that are not InstanceObject are skipped, so the list can be shorter than
                // ObjectCount.
                for (int i = 0; i < gi.ObjectCount; i++)
                {
                    var rhinoObj = gi.Object(i).Object();
                    if (rhinoObj is InstanceObject instanceObj)
                    {
                        instances.Add(instanceObj);
                    }
                }
            }

            return instances;
        }

        /// <summary>
        /// Prompts for one Brep with pre-selection disabled, so a fresh pick is always required. It
        /// returns Cancel, Nothing, Failure or Success, and objRef is non-null only on Success.
        /// </summary>
        private Result SelectTargetBrep(RhinoDoc doc, out ObjRef objRef)
        {
            objRef = null;

            using (var gb = new GetObject())
            {
                gb.SetCommandPrompt("Select target surface (Brep) for editing");
                gb.GeometryFilter = ObjectType.Brep;
                gb.SubObjectSelect = false;
                gb.EnablePreSelect(false, true);

                var brepResult = gb.Get();
                if (brepResult == GetResult.Cancel)
                {
                    LibraryLog.Info("User cancelled Brep selection.");
                    return Result.Cancel;
                }

                if (brepResult == GetResult.Nothing)
                {
                    LibraryLog.Info("No Brep selected.");
                    return Result.Nothing;
                }

                // Any other get result, such as an option or a point, or a pick with no objects,
                // is reported as Failure.
                if (brepResult != GetResult.Object || gb.ObjectCount == 0)
                    return Result.Failure;

                objRef = gb.Object(0);
                LibraryLog.Info("Target Brep selected.");
                return Result.Success;
            }
        }

        /// <summary>
        /// Applies preview isolation for the whole session and clears it in a finally block. The
        /// session service receives this class's methods as callbacks and returns the number of
        /// blocks placed.
        /// </summary>
        private int RunEditingSession(
            RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            ZalnoDor.Core.PairDefinitionInfo pairInfo,
            InstanceDefinition blockDefinition,
            List<Transform> existingTransforms,
            List<Guid> existingInstanceIds,
            double initialScaleX,
            double initialScaleY,
            double initialScaleZ,
            double initialRotation,
            double initialElevation,
            bool copyMode,
            bool initialFlip)
        {
            ApplyPreviewIsolation(doc);
            try
            {
                return BlockPlacementSessionService.RunEditBlockPlacementSession(
                    doc,
                    brep,
                    brepObject,
                    pairInfo,
                    TryGetBlockPlacementOnBrep,
                    HandleCommonHotkey,
                    ApplyPlacementAttributes,
                    ApplyBlockDataToInstance,
                    ApplyBlockDataToDefinition,
                    existingTransforms,
                    existingInstanceIds,
                    initialScaleX,
                    initialScaleY,
                    initialScaleZ,
                    initialRotation,
                    initialElevation,
                    copyMode,
                    initialFlip);
            }
            finally
            {
                ClearPreviewIsolation(doc);
            }
        }

        /// <summary>
        /// Adds two callbacks to the service call: IsPlacementSuppressed, which blocks picks during
        /// the V hotkey window, and BuildPlacementTransform, which turns a surface hit into a block
        /// transform.
        /// </summary>
        private bool TryGetBlockPlacementOnBrep(
            RhinoDoc doc,
            Brep brep,
            Func<InstanceDefinition> definitionProvider,
            string prompt,
            out Transform transform,
            out string error,
            BlockPlacementConfig config,
            Func<List<Transform>> blockPreviewTransformsProvider)
        {
            return BlockPlacementSessionService.TryGetBlockPlacementOnBrep(
                doc,
                brep,
                definitionProvider,
                prompt,
                out transform,
                out error,
                config,
                blockPreviewTransformsProvider,
                IsPlacementSuppressed,
                BuildPlacementTransform);
        }

        #region Helper Methods

        private bool IsPlacementSuppressed()
        {
            // The int subtraction stays correct across TickCount wrap-around. Example: if the
            // field is now+250, then at now+100 the result is -150, so placement is suppressed; at
            // now+300 the result is 50, so it is not.
            return Environment.TickCount - _suppressPlacementUntilTick < 0;
        }

        private static Transform BuildPlacementTransform(Point3d hitPoint, Vector3d hitNormal,
            double rotationDegrees, double scaleFactor, double extraElevation, bool flipNormal,
            Vector3d? helperXAxis)
        {
            return BlockTransformService.BuildPlacementTransform(
                hitPoint, hitNormal, rotationDegrees, scaleFactor, extraElevation,
                flipNormal, helperXAxis);
        }

        /// <summary>
        /// Routes a key pressed during the session to BlockHotkeyService or to local resets. Q/E
        /// and 1/2 scaling is bounded between 0.005 and 10.0, with no-op change callbacks. A/D/C
        /// and the default branch both go to HandleBasicHotkey; the default branch covers F and U.
        /// </summary>
        private void HandleCommonHotkey(Keys key, BlockPlacementConfig config, RhinoDoc doc,
            List<Guid> placedInstances, ref int placedCount)
        {
            // Q/E = Scale 3D (uniform X,Y,Z)
            if (key == Keys.Q || key == Keys.E)
            {
                BlockHotkeyService.HandleCustomScaleHotkey(key, config, 0.005, 10.0, _ => { });
            }
            // 1/2 = Scale X only
            else if (key == Keys.D1 || key == Keys.D2)
            {
                BlockHotkeyService.HandleScaleXHotkey(key, config, 0.005, 10.0, (_, __) => { });
            }
            // Z = Reset rotation/elevation
            else if (key == Keys.Z)
            {
                // Z also clears FlipNormal, even though its toast mentions only rotation and
                // elevation.
                config.RotationDegrees = 0.0;
                config.ExtraElevation = 0.0;
                config.FlipNormal = false;
                PreviewToastService.Show("Reset: Rotation=0° Elevation=0", 1.5, Color.FromArgb(230, 200, 255, 200));
                // Redraw failures are swallowed so a view error cannot end the session.
                try { doc.Views.Redraw(); } catch { }
            }
            // R = Reset scale
            else if (key == Keys.R)
            {
                // R resets all three axes to 1.0, which undoes both uniform Q/E scaling and X-only
                // 1/2 scaling.
                config.ScaleFactorX = 1.0;
                config.ScaleFactorY = 1.0;
                config.ScaleFactorZ = 1.0;
                PreviewToastService.Show($"Reset Scale: {1.0:0.00}", 1.5, Color.FromArgb(230, 200, 255, 200));
                try { doc.Views.Redraw(); } catch { }
            }
            // A/D = Rotate ±15°, C = Rotate +45°
            else if (key == Keys.A || key == Keys.D || key == Keys.C)
            {
                // All rotation hotkeys handled by BlockHotkeyService
                BlockHotkeyService.HandleBasicHotkey(key, config, doc, placedInstances, ref placedCount);
            }
            // W/S = Elevation
            else if (key == Keys.W || key == Keys.S)
            {
                BlockHotkeyService.HandleElevationHotkey(key, config, _ => { });
            }
            // V = Preview dataset
            else if (key == Keys.V)
            {
                // Pushing the suppression tick 250 ms ahead makes IsPlacementSuppressed return
                // true for that time. The service also gets callbacks to apply and clear isolation
                // for the selected Brep.
                _suppressPlacementUntilTick = Environment.TickCount + 250;
                BlockHotkeyService.HandleDataPreviewHotkey(
                    config,
                    () => ApplyPreviewIsolation(doc),
                    () => ClearPreviewIsolation(doc));
            }
            // G = Space toggle
            else if (key == Keys.G)
            {
                BlockHotkeyService.HandleSpaceHotkey(config);
            }
            // H = Help
            else if (key == Keys.H)
            {
                ShowHotkeyHelp();
            }
            // Default: Basic hotkeys (F, U)
            else
            {
                BlockHotkeyService.HandleBasicHotkey(key, config, doc, placedInstances, ref placedCount);
            }
        }

        /// <summary>
        /// Prints the key list to the command line and shows a shorter toast for 3 seconds.
        /// </summary>
        private static void ShowHotkeyHelp()
        {
            RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            RhinoApp.WriteLine("Ten_EditBlockOnSrf Hotkeys:");
            RhinoApp.WriteLine("  Q/E = Scale 3D (uniform X,Y,Z)");
            RhinoApp.WriteLine("  1/2 = Scale X only");
            RhinoApp.WriteLine("  A/D = Rotate ±15°, C = Rotate +45°");
            RhinoApp.WriteLine("  W/S = Elevation up/down");
            RhinoApp.WriteLine("  F = Flip normal, Z = Reset rotation/elevation");
            RhinoApp.WriteLine("  R = Reset scale, U = Undo last placement");
            RhinoApp.WriteLine("  V = Toggle preview mode, G = Space restriction");
            RhinoApp.WriteLine("  H = This help");
            RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            PreviewToastService.Show("Hotkeys: Q/E=Scale, A/D=Rotate, G=Space, H=Help", 3.0, Color.FromArgb(230, 200, 220, 255));
        }

        /// <summary>
        /// Instance-level callbacks like this one are given to the session service, which decides
        /// when to call them on new or edited instances.
        /// </summary>
        private static void ApplyPlacementAttributes(RhinoDoc doc, Guid instanceId)
        {
            BlockAttributeService.ApplyPlacementAttributes(doc, instanceId);
        }

        /// <summary>
        /// Writes block data onto a definition; passed to the session as a callback.
        /// </summary>
        private static void ApplyBlockDataToDefinition(RhinoDoc doc, InstanceDefinition definition, string data)
        {
            BlockAttributeService.ApplyBlockDataToDefinition(doc, definition, data);
        }

        private static void ApplyBlockDataToInstance(RhinoDoc doc, Guid instanceId, string data)
        {
            BlockAttributeService.ApplyBlockDataToInstance(doc, instanceId, data);
        }

        /// <summary>
        /// Copies the current Brep id into the helper before every Apply, so isolation, including
        /// re-application from the V hotkey, uses the Brep chosen in this run.
        /// </summary>
        private void ApplyPreviewIsolation(RhinoDoc doc)
        {
            // Use shared PreviewIsolationHelper for consistent behavior
            _previewIsolation.SelectedBrepId = _selectedBrepId;
            _previewIsolation.Apply(doc);
        }

        /// <summary>
        /// Called from the session's finally, ExecuteCommand's finally and the V hotkey's clear
        /// callback.
        /// </summary>
        private void ClearPreviewIsolation(RhinoDoc doc)
        {
            // Use shared PreviewIsolationHelper for consistent restoration
            _previewIsolation.Clear(doc);
        }

        #endregion
    }
}
