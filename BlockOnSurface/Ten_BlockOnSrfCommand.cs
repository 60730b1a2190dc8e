/*
 * Rhino command that places instances of a block loaded from a .3dm file onto a picked surface.
 * ExecuteCommand starts the timer and opens a service scope. ExecuteCore then loads persisted
 * settings, validates the document and runs the surface prompt, whose options can set the file
 * path, scale, rotation and elevation. It then loads the definition and passes it to the shared
 * BlockPlacementSessionService, with this class's methods as callbacks. The instance fields for
 * path, scale, rotation and elevation are shared between the prompt handlers, the hotkey handler
 * and the Save methods, which write each change back to persistent settings so the next run starts
 * from the last values. Preview isolation is applied around the session and cleared in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZalnoDor.Core;
using ZalnoDor.Core.Logging;
using ZalnoDor.Enhancements;
using ZalnoDor.Services;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Result = Rhino.Commands.Result;

namespace BlockOnSurface
{
    /// <summary>
    /// Block On Surface - Place blocks on a surface from a specified block file.
    /// Streamlined workflow: Choose file via dialog or Recent menu, then place blocks on target surface.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public sealed class Ten_BlockOnSrfCommand : EnhancedCommand
    {
        #region Settings Keys

        /// <summary>
        /// These keys name the stored settings. BlockFilePath, Rotation and Elevation are also
        /// passed to AddOption on the surface prompt, so renaming one of them changes both the
        /// stored key and the option label the user sees.
        /// </summary>
        private const string SettingsKeyBlockFilePath = "BlockFilePath";
        private const string SettingsKeyScaleFactorX = "ScaleFactorX";
        private const string SettingsKeyScaleFactorY = "ScaleFactorY";
        private const string SettingsKeyScaleFactorZ = "ScaleFactorZ";
        private const string SettingsKeyRotation = "Rotation";
        private const string SettingsKeyElevation = "Elevation";

        #endregion

        #region Fields

        /// <summary>
        /// Scoped by command name and group. Every save call passes the store returned by
        /// GetSettingsStore, so a missing store surfaces as an exception at the save site.
        /// </summary>
        private readonly CommandSettingsService _settings;
        private readonly RecentFilesService _recentFiles;
        /// <summary>
        /// Empty until a stored path is loaded or the user picks one. ExecuteCore fails if it is
        /// still empty after the surface prompt.
        /// </summary>
        private string _blockFilePath;
        /// <summary>
        /// Restarted at the start of each execution. Its elapsed time is read while still running
        /// for the completion event and the duration metric, and it is stopped in ExecuteCommand's
        /// finally block.
        /// </summary>
        private readonly Stopwatch _sessionTimer;
        /// <summary>
        /// Holds an Environment.TickCount value. Placement is suppressed while the current tick is
        /// earlier than this value. ExecuteCommand sets it to the current tick, which lifts any
        /// earlier suppression, and the V hotkey moves it 250 ms ahead.
        /// </summary>
        private int _suppressPlacementUntilTick;
        /// <summary>
        /// Internal scale, where 1.0 appears to the user as 10.00 (display value = internal × 10).
        /// The three axes can differ after the 1/2 hotkeys, but only X is shown by
        /// ShowCurrentSettings and used as the Scale option default.
        /// </summary>
        private double _initialScaleFactorX;
        private double _initialScaleFactorY;
        private double _initialScaleFactorZ;
        private double _initialRotation;
        private double _initialElevation;
        /// <summary>
        /// Passed to the preview isolation helper each time isolation is applied. It stays
        /// Guid.Empty until a picked reference yields an object.
        /// </summary>
        private Guid _selectedBrepId;
        private readonly PreviewIsolationHelper _previewIsolation;

        #endregion

        #region ZalnoDor Registration

        /// <summary>Command identity for ZalnoDor discovery and documentation.</summary>
        public override string EnglishName => "Ten_BlockOnSrf";

        /// <summary>User-facing description for ZalnoDor command discovery.</summary>
        public override string Description => "Place blocks on a surface from a specified block file";

        /// <summary>Command category for ZalnoDor grouping and filtering.</summary>
        public override string Category => "Block Placement";

        /// <summary>Indicates whether this command requires a license to run.</summary>
        protected override bool RequiresLicense => true;

        /// <summary>License product ID for ZalnoDor suite licensing.</summary>
        protected override string LicenseProductId => "BOS";

        #endregion

        /// <summary>
        /// Initializes a new instance of the Ten_BlockOnSrfCommand class.
        /// </summary>
        public Ten_BlockOnSrfCommand()
        {
            // These defaults are the fallbacks that LoadPersistedSettings keeps when the store
            // lacks a key or holds a non-positive scale.
            _blockFilePath = string.Empty;
            _sessionTimer = new Stopwatch();
            _suppressPlacementUntilTick = 0;
            _initialScaleFactorX = 1.0;
            _initialScaleFactorY = 1.0;
            _initialScaleFactorZ = 1.0;
            _initialRotation = 0.0;
            _initialElevation = 0.0;
            _selectedBrepId = Guid.Empty;
            _previewIsolation = new PreviewIsolationHelper();
            _settings = new CommandSettingsService("Ten_BlockOnSrf", "BlockOnSurface");
            // GetSettingsStore is passed as a delegate, so the recent-files service fetches the
            // store itself when it needs it, rather than holding one captured here.
            _recentFiles = new RecentFilesService(
                "GaltaRia.BlockOnSrf.RecentFiles",
                GetSettingsStore,
                null,
                10);
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        public Result Execute(RhinoDoc doc, RunMode mode)
        {
            // Forwards directly to the ExecuteCommand override, so both entry points get the same
            // timer reset, scope and cleanup.
            return ExecuteCommand(doc, mode);
        }

        /// <summary>
        /// EnhancedCommand execution entrypoint used by ZalnoDor licensing and command orchestration.
        /// </summary>
        protected override Result ExecuteCommand(RhinoDoc doc, RunMode mode)
        {
            // Restarting here makes the reported duration cover only this run. Setting the
            // suppression tick to "now" gives a difference of 0, which is not below 0, so
            // placement is not suppressed at the start.
            _sessionTimer.Restart();
            _suppressPlacementUntilTick = Environment.TickCount;

            using (new ServiceAccessScope("Ten_BlockOnSrf", "Command"))
            {
                try
                {
                    // The finally block stops the timer and clears preview isolation even when
                    // ExecuteCore returns early or throws. Without it, isolation applied during a
                    // session could outlive the command.
                    return ExecuteCore(doc, mode);
                }
                finally
                {
                    _sessionTimer.Stop();
                    ClearPreviewIsolation(doc);
                }
            }
        }

        /// <summary>
        /// Runs the command workflow after ZalnoDor execution boundaries are established.
        /// </summary>
        private Result ExecuteCore(RhinoDoc doc, RunMode mode)
        {
            LibraryLog.Info("=== Block On Surface (Ten_BlockOnSrf) ===");
            RhinoApp.WriteLine("Ten_BlockOnSrf: Press H during placement for hotkey help. Use Browse or Recent for file selection.");

            // Settings must be loaded before the surface prompt, because ShowCurrentSettings and
            // the option defaults read the fields this call fills.
            LoadPersistedSettings();
            ParseCommandLineArguments();

            // The document is checked before any user interaction. All errors are reported on one
            // line, joined with ", ".
            var validation = BlockDocumentService.ValidateDocument(doc);
            if (!validation.IsValid)
            {
                RhinoApp.WriteLine($"Validation failed: {string.Join(", ", validation.Errors)}");
                return Result.Failure;
            }

            ObjRef surfaceRef;
            // Cancel, Nothing and Failure from the prompt are returned unchanged, so a user cancel
            // ends the command as a cancel and not as a failure.
            var pickResult = SelectBrepWithOptions(doc, out surfaceRef);
            if (pickResult != Result.Success)
            {
                return pickResult;
            }

            Brep brep = null;
            try
            {
                // Resolving the Brep can throw. The exception is logged and treated like a null
                // Brep, so both cases end in the same "Invalid Brep selection" failure.
                brep = surfaceRef.Brep();
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Brep resolve failed", ex);
            }

            if (brep == null || !brep.IsValid)
            {
                RhinoApp.WriteLine("Invalid Brep selection.");
                LibraryLog.Error("Invalid Brep selection.");
                return Result.Failure;
            }

            var brepObject = surfaceRef.Object();
            if (brepObject != null)
            {
                // Removes the selection highlight from the picked surface and records its id for
                // preview isolation.
                BlockAttributeService.UnhighlightSelectedBrep(doc, brepObject);
                _selectedBrepId = brepObject.Id;
            }
            LibraryLog.Info($"Selected Brep ID: {brepObject?.Id.ToString() ?? "N/A"}");

            // Use specified block file
            if (string.IsNullOrEmpty(_blockFilePath))
            {
                // The path is checked only after picking, because the BlockFilePath, Browse and
                // Recent options on the pick prompt can set it. A stored path whose file has since
                // been deleted is caught by the File.Exists check below.
                RhinoApp.WriteLine("BlockFilePath is required. Use BlockFilePath option to specify a block file.");
                LibraryLog.Error("BlockFilePath not specified.");
                return Result.Failure;
            }

            if (!File.Exists(_blockFilePath))
            {
                RhinoApp.WriteLine($"Block file not found: {_blockFilePath}");
                LibraryLog.Error($"Block file not found: {_blockFilePath}");
                return Result.Failure;
            }

            // Save the block file path to persistent settings
            SaveBlockFilePath(_blockFilePath);

            LibraryLog.Info($"Block file path: {_blockFilePath}");

            // The path has already been persisted at this point. A file that exists but does not
            // load as a block therefore still becomes the default for the next run.
            var blockDef = BlockDefinitionLoaderService.LoadDefinitionFromFilePath(doc, _blockFilePath);
            if (blockDef == null)
            {
                RhinoApp.WriteLine($"Failed to load block from: {_blockFilePath}");
                LibraryLog.Error($"Failed to load block definition from: {_blockFilePath}");
                return Result.Failure;
            }

            LibraryLog.Info($"Loaded block definition: {blockDef.Name}");

            // The block data read for the library path is passed through NormalizeBlockDataName
            // with the two fixed strings. The result is the data value carried into the placement
            // session.
            var normalizedData = BlockDataService.NormalizeBlockDataName(
                BlockDataService.TryGetBlockDataFromLibraryPath(_blockFilePath),
                "Orient Block on surface",
                "Orient");

            // Only the block definition and the normalized data carry real values. The other
            // arguments are given null, empty, origin, unset, zero or identity values.
            var pairInfo = new PairDefinitionInfo(
                blockDef,
                null,
                string.Empty,
                Vector3d.Unset,
                Point3d.Origin,
                Point3d.Unset,
                Vector3d.Zero,
                normalizedData,
                Transform.Identity,
                Transform.Unset);

            // The last argument is always true here, because a null Brep already returned Failure
            // above.
            EventHub.Publish(new PlacementSessionStartedEvent(
                EnglishName,
                1,
                brep != null));
            Metrics.IncrementCounter("blockon_srf.session.started", 1);

            // Returns the number of instances placed. Zero is possible if the user ends the
            // session without placing.
            var placed = RunSingleBlockPlacementSession(doc, brep, brepObject, pairInfo);
            LibraryLog.Info($"=== Session Complete: {placed} block(s) placed ===");

            // The success flag is fixed to true, so a session that placed zero blocks is also
            // reported as completed.
            EventHub.Publish(new PlacementSessionCompletedEvent(
                EnglishName,
                placed,
                true,
                _sessionTimer.ElapsedMilliseconds));
            Metrics.RecordTiming("blockon_srf.session.duration", _sessionTimer.ElapsedMilliseconds);
            Metrics.SetGauge("blockon_srf.session.blocks_placed", placed);

            // Success is returned for any placed count, including zero.
            return Result.Success;
        }

        #region Brep Selection

        /// <summary>
        /// Prompts the user to select a target Brep surface in the model.
        /// </summary>
        /// <param name="doc">The active RhinoDoc used for picking and highlight operations.</param>
        /// <param name="objRef">When successful, receives the picked object reference.</param>
        private Result SelectBrepWithOptions(RhinoDoc doc, out ObjRef objRef)
        {
            // Left null on every path except a successful pick.
            objRef = null;

            using (var go = new GetObject())
            {
                go.SetCommandPrompt("Select surface. Options: Browse, Recent, Scale, Rotation, Elevation");
                // Only surface objects can be picked, and whole objects are picked rather than
                // sub-objects. Pre-selection is turned off, so the user always picks at this
                // prompt.
                go.GeometryFilter = ObjectType.Surface;
                go.SubObjectSelect = false;
                go.EnablePreSelect(false, true);

                // All option indices start at -1, so an index that was not added matches no
                // option. Recent stays -1 whenever the recent list is empty.
                int blockFilePathIndex = -1, browseIndex = -1, recentIndex = -1;
                int scaleIndex = -1, rotationIndex = -1, elevationIndex = -1;

                // Rebuilds the option list from scratch. It runs again after every option, so
                // Recent appears as soon as a file has been added to the recent list during this
                // prompt.
                Action setOptions = () =>
                {
                    go.ClearCommandOptions();

                    // File selection options
                    blockFilePathIndex = go.AddOption(SettingsKeyBlockFilePath);   // Manual path entry
                    browseIndex = go.AddOption("Browse");                          // File browser
                    recentIndex = _recentFiles.HasFiles ? go.AddOption("Recent") : -1; // Recent files popup

                    // Placement parameter options
                    scaleIndex = go.AddOption("Scale");
                    rotationIndex = go.AddOption(SettingsKeyRotation);
                    elevationIndex = go.AddOption(SettingsKeyElevation);
                };

                setOptions();
                // Prints the current block, scale, rotation and elevation once, before the first
                // pick.
                ShowCurrentSettings();

                while (true)
                {
                    // Each option choice is handled and the loop asks again. Only a picked object,
                    // Cancel, Nothing or an unexpected result leaves the loop.
                    var res = go.Get();

                    if (res == GetResult.Cancel)
                    {
                        LibraryLog.Info("User cancelled Brep selection.");
                        return Result.Cancel;
                    }

                    if (res == GetResult.Nothing)
                    {
                        LibraryLog.Info("No Brep selected.");
                        return Result.Nothing;
                    }

                    if (res == GetResult.Option)
                    {
                        var opt = go.Option();

                        // File selection options
                        if (opt.Index == blockFilePathIndex)
                        {
                            HandleBlockFilePathOption();
                        }
                        else if (opt.Index == browseIndex)
                        {
                            HandleBrowseOption();
                        }
                        else if (recentIndex > 0 && opt.Index == recentIndex)
                        {
                            // Reached only when Recent was actually added. The recentIndex > 0
                            // test keeps the -1 placeholder from ever matching.
                            HandleRecentFilesOption();
                        }

                        // Placement parameter options
                        else if (opt.Index == scaleIndex)
                        {
                            HandleScaleOption();
                        }
                        else if (opt.Index == rotationIndex)
                        {
                            HandleRotationOption();
                        }
                        else if (opt.Index == elevationIndex)
                        {
                            HandleElevationOption();
                        }

                        // Options are re-added after every handler, because a handler may have
                        // changed whether Recent should be offered.
                        setOptions();

                        // Update prompt to show current block file
                        if (!string.IsNullOrEmpty(_blockFilePath))
                        {
                            var fileName = Path.GetFileName(_blockFilePath);
                            // This replaces the original prompt text that listed the options. It
                            // is set only once a block path exists.
                            go.SetCommandPrompt($"Select surface. Block: {fileName}");
                        }

                        continue;
                    }

                    if (res == GetResult.Object)
                    {
                        if (go.ObjectCount > 0)
                        {
                            // Only the first picked object is used, because the command works on
                            // one surface.
                            objRef = go.Object(0);
                            LibraryLog.Info("Brep selected.");
                            return Result.Success;
                        }

                        // A pick that returned no objects goes back to the prompt instead of
                        // failing.
                        continue;
                    }

                    // Any other GetResult, such as a point or string input, ends the command with
                    // Failure.
                    LibraryLog.Info($"Unexpected GetResult: {res}");
                    return Result.Failure;
                }
            }
        }

        /// <summary>
        /// Handles the BlockFilePath option on the Brep selection prompt.
        /// Prompts the user to enter a full .3dm path and stores it for placement.
        /// </summary>
        private void HandleBlockFilePathOption()
        {
            // The current path is offered as the default entry. If the prompt does not succeed,
            // the path, the recent list and the settings are all left unchanged.
            var result = BlockFileBrowserHelper.PromptForPath(
                "Enter block file path (.3dm)",
                _blockFilePath,
                true);

            if (result.Success)
            {
                _blockFilePath = result.FilePath;
                // A successful entry is added to the recent list and saved, so it becomes both a
                // Recent entry and the next run's default.
                _recentFiles.Add(result.FilePath);
                SaveBlockFilePath(result.FilePath);
                RhinoApp.WriteLine($"Block file: {Path.GetFileName(result.FilePath)}");
            }
        }

        /// <summary>
        /// Handles the Browse option on the Brep selection prompt.
        /// Opens a file dialog to select a .3dm file.
        /// </summary>
        private void HandleBrowseOption()
        {
            // Starts the dialog from the current block path if one is set, and from the first
            // recent entry otherwise.
            var initialDir = !string.IsNullOrEmpty(_blockFilePath)
                ? _blockFilePath
                : _recentFiles.GetByIndex(0);

            var result = BlockFileBrowserHelper.BrowseForFile(
                "Select Block File",
                initialDir,
                "Rhino 3D Files (*.3dm)|*.3dm|All Files (*.*)|*.*");

            // Same update sequence as the typed-path option: set the field, add to recent,
            // persist, echo the file name.
            if (result.Success)
            {
                _blockFilePath = result.FilePath;
                _recentFiles.Add(result.FilePath);
                SaveBlockFilePath(result.FilePath);
                RhinoApp.WriteLine($"Block file: {Path.GetFileName(result.FilePath)}");
            }
        }

        /// <summary>
        /// Handles the Recent option on the Brep selection prompt.
        /// Shows a popup menu with recently used block files.
        /// </summary>
        private void HandleRecentFilesOption()
        {
            // Three outcomes are handled: a chosen file is applied like the other options, a file
            // that no longer exists only prints a message, and any other result leaves everything
            // unchanged.
            var result = BlockFileBrowserHelper.SelectFromRecent(_recentFiles, true);

            if (result.Success)
            {
                _blockFilePath = result.FilePath;
                _recentFiles.Add(result.FilePath);
                SaveBlockFilePath(result.FilePath);
                RhinoApp.WriteLine($"Block file: {Path.GetFileName(result.FilePath)}");
            }
            else if (result.FileNotFound)
            {
                RhinoApp.WriteLine("File no longer exists and was removed from recent list.");
            }
        }

        /// <summary>
        /// Scale is printed in display units from the X factor only, so an internal 1.0 prints
        /// "10.00". Rotation is rounded to whole degrees and elevation to at most three decimals.
        /// </summary>
        private void ShowCurrentSettings()
        {
            if (!string.IsNullOrEmpty(_blockFilePath))
            {
                RhinoApp.WriteLine($"Block: {Path.GetFileName(_blockFilePath)}");
            }
            else
            {
                RhinoApp.WriteLine("Block: (not set) - use Browse or BlockFilePath to select");
            }
            RhinoApp.WriteLine($"Scale: {_initialScaleFactorX * 10.0:0.00} | Rotation: {_initialRotation:0}° | Elevation: {_initialElevation:0.###}");
        }

        /// <summary>
        /// Works in display units, which are internal scale × 10. Entering 25 sets X, Y and Z to
        /// 2.5, which replaces any non-uniform X or Y set earlier with the 1/2 hotkeys.
        /// </summary>
        private void HandleScaleOption()
        {
            using (var gn = new GetNumber())
            {
                gn.SetCommandPrompt("Enter scale factor (display units, e.g., 10 = 1.0x)");
                gn.SetDefaultNumber(_initialScaleFactorX * 10.0);
                // With strict limiting, input must be greater than 0.1 display units, which means
                // greater than 0.01 internally. Every accepted value therefore passes the positive
                // check in SaveScaleFactors.
                gn.SetLowerLimit(0.1, true); // Minimum 0.01x (0.1 display units)

                var result = gn.Get();
                if (result == GetResult.Number)
                {
                    double displayScale = gn.Number();
                    double newScale = displayScale / 10.0; // Convert from display units to internal scale
                    _initialScaleFactorX = newScale;
                    _initialScaleFactorY = newScale;
                    _initialScaleFactorZ = newScale;
                    SaveScaleFactors(newScale, newScale, newScale);
                    RhinoApp.WriteLine($"Scale set to: {displayScale:0.00}");
                }
            }
        }

        /// <summary>
        /// No limits are set, so any angle is stored as entered. For example, 370 stays 370 and is
        /// not wrapped to 10.
        /// </summary>
        private void HandleRotationOption()
        {
            using (var gn = new GetNumber())
            {
                gn.SetCommandPrompt("Enter rotation angle (degrees)");
                gn.SetDefaultNumber(_initialRotation);

                var result = gn.Get();
                if (result == GetResult.Number)
                {
                    _initialRotation = gn.Number();
                    SaveRotation(_initialRotation);
                    RhinoApp.WriteLine($"Rotation set to: {_initialRotation:0}°");
                }
            }
        }

        /// <summary>
        /// No limits are set, so negative offsets are accepted and stored as entered.
        /// </summary>
        private void HandleElevationOption()
        {
            using (var gn = new GetNumber())
            {
                gn.SetCommandPrompt("Enter elevation offset");
                gn.SetDefaultNumber(_initialElevation);

                var result = gn.Get();
                if (result == GetResult.Number)
                {
                    _initialElevation = gn.Number();
                    SaveElevation(_initialElevation);
                    RhinoApp.WriteLine($"Elevation set to: {_initialElevation:0.###}");
                }
            }
        }

        #endregion

        #region Placement Session

        /// <summary>
        /// Starts an interactive placement session for one block definition.
        /// Supports transform preview, hotkey adjustments, and persisted defaults for
        /// scale, rotation, elevation, and block data.
        /// </summary>
        /// <param name="doc">The active RhinoDoc.</param>
        /// <param name="brep">The target surface used for orientation.</param>
        /// <param name="brepObject">The selected surface object (optional) for hide/restore.</param>
        /// <param name="pairInfo">Block definition and metadata to place.</param>
        /// <returns>Count of successfully placed instances.</returns>
        private int RunSingleBlockPlacementSession(RhinoDoc doc, Brep brep, RhinoObject brepObject, PairDefinitionInfo pairInfo)
        {
            // Isolation is applied around the session and cleared in this finally block. It is
            // cleared again in ExecuteCommand's finally block, which also covers failures that
            // happen before this point.
            ApplyPreviewIsolation(doc);
            try
            {
                // The initial scale, rotation and elevation are passed as double values, so the
                // session works from its own config. Save calls made from hotkeys update the
                // fields here only for the next run's defaults.
                return BlockPlacementSessionService.RunSingleBlockPlacementSession(
                    doc,
                    brep,
                    brepObject,
                    pairInfo,
                    TryGetBlockPlacementOnBrep,
                    HandleCommonHotkey,
                    ApplyPlacementAttributes,
                    ApplyBlockDataToInstance,
                    ApplyBlockDataToDefinition,
                    _initialScaleFactorX,
                    _initialScaleFactorY,
                    _initialScaleFactorZ,
                    _initialRotation,
                    _initialElevation);
            }
            finally
            {
                ClearPreviewIsolation(doc);
            }
        }

        /// <summary>
        /// Gets a placement transform on the Brep through the shared placement session service,
        /// using this command's placement suppression and transform builder.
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
            // Adapter that adds this command's suppression check and transform builder to the
            // shared placement call.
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

        /// <summary>
        /// Returns true when placement input should be temporarily ignored due to hotkey cooldown.
        /// </summary>
        private bool IsPlacementSuppressed()
        {
            // Small guard to avoid immediate placement right after pressing V
            return unchecked(Environment.TickCount - _suppressPlacementUntilTick) < 0;
        }

        /// <summary>
        /// Builds a transform that maps block definition into the selected surface point.
        /// </summary>
        /// <param name="hitPoint">The target placement point on the selected Brep.</param>
        /// <param name="hitNormal">The surface normal at the hit point.</param>
        /// <param name="rotationDegrees">The post-placement rotation angle in degrees.</param>
        /// <param name="scaleFactor">Uniform placement scale factor.</param>
        /// <param name="extraElevation">Additional vertical offset to apply after alignment.</param>
        /// <param name="flipNormal">When true, uses the opposite normal branch for alignment.</param>
        private static Transform BuildPlacementTransform(
            Point3d hitPoint,
            Vector3d hitNormal,
            double rotationDegrees,
            double scaleFactor,
            double extraElevation,
            bool flipNormal,
            Vector3d? helperXAxis)
        {
            // Passes every argument through unchanged to the shared transform service.
            return BlockTransformService.BuildPlacementTransform(
                hitPoint,
                hitNormal,
                rotationDegrees,
                scaleFactor,
                extraElevation,
                flipNormal,
                helperXAxis);
        }

        /// <summary>
        /// Handles common placement hotkeys shared by all block placement commands.
        /// </summary>
        /// <param name="key">The key that was pressed.</param>
        /// <param name="config">Mutable config for scale/rotation/elevation/flip state.</param>
        /// <param name="doc">The active RhinoDoc for refresh and redraw requests.</param>
        /// <param name="placedInstances">Mutable placement history used by undo.</param>
        /// <param name="placedCount">Updated to reflect current number of placed instances.</param>
        private void HandleCommonHotkey(
            Keys key,
            BlockPlacementConfig config,
            RhinoDoc doc,
            List<Guid> placedInstances,
            ref int placedCount)
        {
            // Keys are tested in a fixed order, and each branch returns. Any key not matched here,
            // such as F or U from the help text, falls through to HandleBasicHotkey at the end.
            if (key == Keys.Q || key == Keys.E)
            {
                // The callback persists the new uniform scale to all three axes.
                BlockHotkeyService.HandleCustomScaleHotkey(key, config, 0.005, 10.0, (scale) =>
                {
                    SaveScaleFactors(scale, scale, scale);
                });
                return;
            }

            if (key == Keys.D1 || key == Keys.D2)
            {
                // Only X and Y come from the callback. Z is taken from the config as it is, so a
                // non-uniform scale is saved with its current Z.
                BlockHotkeyService.HandleScaleXHotkey(key, config, 0.005, 10.0, (x, y) =>
                {
                    SaveScaleFactors(x, y, config.ScaleFactorZ);
                });
                return;
            }

            if (key == Keys.Z)
            {
                // Resets rotation, elevation and flip in the live config. Only rotation and
                // elevation are persisted, because there is no settings key for flip.
                config.RotationDegrees = 0;
                config.ExtraElevation = 0;
                config.FlipNormal = false;
                SaveRotation(0);
                SaveElevation(0);
                PreviewToastService.Show("Reset: Rotation=0° Elevation=0", 1.5, Color.FromArgb(230, 200, 255, 200));
                try
                {
                    // A redraw failure is logged and not thrown, so a viewport error does not end
                    // the placement session.
                    doc.Views.Redraw();
                }
                catch (Exception ex)
                {
                    LibraryLog.BestEffort("Z key redraw", ex);
                }
                return;
            }

            if (key == Keys.R)
            {
                // An internal scale of 1 is shown as 10.00 in the toast, which matches the display
                // units used by the Scale option.
                config.ScaleFactorX = 1;
                config.ScaleFactorY = 1;
                config.ScaleFactorZ = 1;
                SaveScaleFactors(1.0, 1.0, 1.0);
                PreviewToastService.Show($"Reset Scale: {1.0 * 10.0:0.00}", 1.5, Color.FromArgb(230, 200, 255, 200));
                try
                {
                    doc.Views.Redraw();
                }
                catch (Exception ex)
                {
                    LibraryLog.BestEffort("R key redraw", ex);
                }
                return;
            }

            // Rotation hotkeys use the shared handling and persist the resulting angle.
            if (key == Keys.A || key == Keys.D || key == Keys.C)
            {
                // These keys use the shared handling but are caught here so that the resulting
                // angle is persisted after each press.
                BlockHotkeyService.HandleBasicHotkey(key, config, doc, placedInstances, ref placedCount);
                SaveRotation(config.RotationDegrees);
                return;
            }

            // W/S adjust elevation
            if (key == Keys.W || key == Keys.S)
            {
                // The callback persists each new elevation as it changes.
                BlockHotkeyService.HandleElevationHotkey(key, config, (el) => SaveElevation(el));
                return;
            }

            // V toggles preview mode.
            if (key == Keys.V)
            {
                // The suppression window is pushed 250 ms ahead before toggling, so a click that
                // arrives with the toggle is not taken as a placement. The two callbacks apply or
                // clear preview isolation to match the new mode.
                _suppressPlacementUntilTick = Environment.TickCount + 250;
                BlockHotkeyService.HandleDataPreviewHotkey(config,
                    () =>
                    {
                        ApplyPreviewIsolation(doc);
                    },
                    () =>
                    {
                        ClearPreviewIsolation(doc);
                    });
                return;
            }

            // G toggles space restriction based on distance to other placed items
            if (key == Keys.G)
            {
                BlockHotkeyService.HandleSpaceHotkey(config);
                return;
            }

            // H shows hotkey help
            if (key == Keys.H)
            {
                ShowHotkeyHelp();
                return;
            }

            // Handle remaining hotkeys with the shared defaults.
            BlockHotkeyService.HandleBasicHotkey(key, config, doc, placedInstances, ref placedCount);
        }

        /// <summary>
        /// Prints fixed help text and shows a toast. The listed keys and step sizes are not derived
        /// from HandleCommonHotkey or the shared service, so they must be kept in step with them by
        /// hand.
        /// </summary>
        private static void ShowHotkeyHelp()
        {
            RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            RhinoApp.WriteLine("Ten_BlockOnSrf Hotkeys:");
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

        #endregion

        #region Document Operations

        /// <summary>
        /// Applies ZalnoDor placement metadata to a placed instance.
        /// </summary>
        /// <param name="doc">The active RhinoDoc.</param>
        /// <param name="instanceId">The placed instance object id.</param>
        private static void ApplyPlacementAttributes(RhinoDoc doc, Guid instanceId)
        {
            // Static forwarders like this one are passed as callbacks to the placement session
            // service.
            BlockAttributeService.ApplyPlacementAttributes(doc, instanceId);
        }

        /// <summary>
        /// Applies normalized ZalnoDor block data to a definition's attributes.
        /// </summary>
        /// <param name="doc">The active RhinoDoc.</param>
        /// <param name="definition">The definition to update.</param>
        /// <param name="data">Block data value from settings or attributes.</param>
        private static void ApplyBlockDataToDefinition(RhinoDoc doc, InstanceDefinition definition, string data)
        {
            BlockAttributeService.ApplyBlockDataToDefinition(doc, definition, data);
        }

        /// <summary>
        /// Applies normalized ZalnoDor block data to a placed instance's attributes.
        /// </summary>
        /// <param name="doc">The active RhinoDoc.</param>
        /// <param name="instanceId">The placed instance object id.</param>
        /// <param name="data">Block data value from settings or definition fallback.</param>
        private static void ApplyBlockDataToInstance(RhinoDoc doc, Guid instanceId, string data)
        {
            BlockAttributeService.ApplyBlockDataToInstance(doc, instanceId, data);
        }

        private static void RemovePreviewObjects(RhinoDoc doc)
        {
            BlockDocumentService.RemovePreviewObjects(doc);
        }

        private void ApplyPreviewIsolation(RhinoDoc doc)
        {
            // The current surface id is copied before each Apply, so the helper always isolates
            // against the surface picked in this run.
            _previewIsolation.SelectedBrepId = _selectedBrepId;
            _previewIsolation.Apply(doc);
        }

        private void ClearPreviewIsolation(RhinoDoc doc)
        {
            _previewIsolation.Clear(doc);
        }

        #endregion

        #region Persistent Settings

        private void ParseCommandLineArguments()
        {
        }

        private void LoadPersistedSettings()
        {
            // Loads all six keys at once. Each later Get call falls back to the field's current
            // value, so a missing key keeps the constructor default or the value from an earlier
            // run.
            var store = GetSettingsStore();
            _settings.LoadSettings(store, new[]
            {
                SettingsKeyBlockFilePath, SettingsKeyScaleFactorX, SettingsKeyScaleFactorY, SettingsKeyScaleFactorZ,
                SettingsKeyRotation, SettingsKeyElevation
            });

            var blockFilePath = _settings.GetString(SettingsKeyBlockFilePath, "");
            // A blank or whitespace-only stored path is ignored, and the field keeps its current
            // value.
            if (!string.IsNullOrWhiteSpace(blockFilePath))
                _blockFilePath = blockFilePath;

            var scaleFactorX = _settings.GetDouble(SettingsKeyScaleFactorX, _initialScaleFactorX);
            // Only positive stored scales are accepted, and each axis is checked on its own. For
            // example, a stored Y of 0 keeps Y at 1.0 while X and Z still load.
            if (scaleFactorX > 0)
                _initialScaleFactorX = scaleFactorX;

            var scaleFactorY = _settings.GetDouble(SettingsKeyScaleFactorY, _initialScaleFactorY);
            if (scaleFactorY > 0)
                _initialScaleFactorY = scaleFactorY;

            var scaleFactorZ = _settings.GetDouble(SettingsKeyScaleFactorZ, _initialScaleFactorZ);
            if (scaleFactorZ > 0)
                _initialScaleFactorZ = scaleFactorZ;

            // Rotation and elevation take any stored value without range checks.
            _initialRotation = _settings.GetDouble(SettingsKeyRotation, _initialRotation);
            _initialElevation = _settings.GetDouble(SettingsKeyElevation, _initialElevation);
        }

        /// <summary>
        /// Saves the block file path to persistent storage.
        /// The path becomes the default for future command invocations.
        /// </summary>
        private void SaveBlockFilePath(string path)
        {
            // Blank paths are ignored, so the field and the stored default are both left as they
            // were.
            if (string.IsNullOrWhiteSpace(path))
                return;

            _blockFilePath = path;
            _settings.SaveString(SettingsKeyBlockFilePath, path, GetSettingsStore());
        }

        private void SaveScaleFactors(double scaleFactorX, double scaleFactorY, double scaleFactorZ)
        {
            // Either all three axes are saved or none are. For example, (2.0, 0, 1.0) is rejected
            // whole, and the fields and stored values stay unchanged.
            if (scaleFactorX <= 0 || scaleFactorY <= 0 || scaleFactorZ <= 0 ||
                double.IsNaN(scaleFactorX) || double.IsInfinity(scaleFactorX) ||
                double.IsNaN(scaleFactorY) || double.IsInfinity(scaleFactorY) ||
                double.IsNaN(scaleFactorZ) || double.IsInfinity(scaleFactorZ))
                return;

            _initialScaleFactorX = scaleFactorX;
            _initialScaleFactorY = scaleFactorY;
            _initialScaleFactorZ = scaleFactorZ;
            var store = GetSettingsStore();
            _settings.SaveDouble(SettingsKeyScaleFactorX, scaleFactorX, store);
            _settings.SaveDouble(SettingsKeyScaleFactorY, scaleFactorY, store);
            _settings.SaveDouble(SettingsKeyScaleFactorZ, scaleFactorZ, store);
        }

        private void SaveElevation(double elevation)
        {
            // No validation is done, so any elevation, including a negative one, is stored.
            _initialElevation = elevation;
            _settings.SaveDouble(SettingsKeyElevation, elevation, GetSettingsStore());
        }

        private void SaveRotation(double rotation)
        {
            // The angle is stored as given, without normalizing it to 0–360.
            _initialRotation = rotation;
            _settings.SaveDouble(SettingsKeyRotation, rotation, GetSettingsStore());
        }

        private PersistentSettings GetSettingsStore()
        {
            try
            {
                // If there is no provider, or it returns null, an InvalidOperationException is
                // thrown. The catch block logs the error and rethrows it, so every caller sees the
                // failure, including loading at the start of ExecuteCore, each save, and the
                // recent-files service.
                var store = LibrarySettings.SettingsProvider?.Invoke();

                if (store != null)
                {
                    return store;
                }

                throw new InvalidOperationException("Persistent settings store not available.");
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Settings provider access failed", ex);
                throw;
            }
        }

        #endregion
    }
}
