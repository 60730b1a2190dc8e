/*
 * Implements a Rhino command that places a block, loaded from a .3dm file, onto a surface the user
 * picks. RunCommand times the run and wraps ExecuteCore. ExecuteCore restores the stored file
 * path, scale, rotation and elevation, then runs a selection prompt whose options can change those
 * values. It then loads the block definition and hands control to BlockPlacementSessionService,
 * passing this class's methods as callbacks for hotkeys, transforms and attributes. The option
 * handlers and hotkeys write through the Save methods, which update the _initial fields and the
 * settings store together, so the next run starts from the last values used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZalnoDor.Core;
using ZalnoDor.Core.Logging;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using ZalnoDor.Enhancements;
using ZalnoDor.Services;
using Result = Rhino.Commands.Result;

namespace TenFree.Commands
{
    [CommandStyle(Style.ScriptRunner)]
    public sealed class Ten_FreeBlockOnSrfCommand : Command
    {
        /// <summary>
        /// These keys name the stored values. BlockFilePath, Rotation and Elevation are also used
        /// as command-line option names in SelectBrepWithOptions, so renaming them changes what the
        /// user types.
        /// </summary>
        private const string SettingsKeyBlockFilePath = "BlockFilePath";
        private const string SettingsKeyScaleFactorX = "ScaleFactorX";
        private const string SettingsKeyScaleFactorY = "ScaleFactorY";
        private const string SettingsKeyScaleFactorZ = "ScaleFactorZ";
        private const string SettingsKeyRotation = "Rotation";
        private const string SettingsKeyElevation = "Elevation";
        /// <summary>
        /// Converts between the internal scale and the number the user sees. An internal 1.0 is
        /// shown as 10.00, and an entered 25 is stored as 2.5.
        /// </summary>
        private const double ScaleDisplayFactor = 10.0;
        private const double ScaleResetDefaultValue = 1.0;
        /// <summary>
        /// The step handed to BlockHotkeyService, together with ScaleDisplayFactor, for the Q/E and
        /// 1/2 scale hotkeys.
        /// </summary>
        private const double UniformScaleHotkeyAmount = 0.005;
        /// <summary>
        /// After V is pressed, placement stays suppressed for this many milliseconds through
        /// _suppressPlacementUntilTick.
        /// </summary>
        private const int PreviewHotkeySuppressionMs = 250;
        private readonly CommandSettingsService _settings;
        private readonly RecentFilesService _recentFiles;
        /// <summary>
        /// Empty until stored settings or a file option set it; ExecuteCore fails if it is still
        /// empty after selection.
        /// </summary>
        private string _blockFilePath;
        private readonly Stopwatch _sessionTimer;
        /// <summary>
        /// An Environment.TickCount deadline; IsPlacementSuppressed compares against it by
        /// subtraction.
        /// </summary>
        private int _suppressPlacementUntilTick;

        /// <summary>
        /// Starting values for each placement session. The option handlers and hotkeys overwrite
        /// them through the Save methods, and LoadPersistedSettings refreshes them from the store.
        /// </summary>
        private double _initialScaleFactorX;
        private double _initialScaleFactorY;
        private double _initialScaleFactorZ;
        private double _initialRotation;
        private double _initialElevation;
        private readonly PreviewIsolationHelper _previewIsolation;

        private EventHub EventHub => EventHub.Instance;
        private MetricsCollector Metrics => MetricsCollector.Instance;

        public override string EnglishName { get { return "Ten_FreeBlockOnSrf"; } }

        /// <summary>
        /// Sets the defaults that LoadPersistedSettings later overrides, so an absent stored scale
        /// falls back to 1.0. GetSettingsStore is passed as a delegate, so the store is looked up
        /// only when the recent-file service needs it.
        /// </summary>
        public Ten_FreeBlockOnSrfCommand()
        {
            _blockFilePath = string.Empty;
            _sessionTimer = new Stopwatch();
            _suppressPlacementUntilTick = 0;
            _initialScaleFactorX = ScaleResetDefaultValue;
            _initialScaleFactorY = ScaleResetDefaultValue;
            _initialScaleFactorZ = ScaleResetDefaultValue;
            _initialRotation = 0.0;
            _initialElevation = 0.0;
            _selectedBrepId = Guid.Empty;
            _previewIsolation = new PreviewIsolationHelper();
            _settings = new CommandSettingsService("Ten_FreeBlockOnSrf", "BlockOnSurface");
            _recentFiles = new RecentFilesService("GaltaRia.FreeBlockOnSrf.RecentFiles",
                GetSettingsStore, null, 10);
        }

        /// <summary>
        /// Public entry that follows the same path as a Rhino invocation, including timing and
        /// preview cleanup.
        /// </summary>
        public Result Execute(RhinoDoc doc, RunMode mode)
        {
            return RunCommand(doc, mode);
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Restarted on every run so ElapsedMilliseconds in ExecuteCore covers only this run.
            _sessionTimer.Restart();

            using (new ServiceAccessScope("Ten_FreeBlockOnSrf", "Command"))
            {
                try
                {
                    return ExecuteCore(doc, mode);
                }
                finally
                {
                    // Clearing the isolation here also covers early returns and exceptions from
                    // ExecuteCore, not just a finished session.
                    _sessionTimer.Stop();
                    ClearPreviewIsolation(doc);
                }
            }
        }

        private Result ExecuteCore(RhinoDoc doc, RunMode mode)
        {
            LibraryLog.Info("=== Block On Surface (Ten_FreeBlockOnSrf) ===");

            RhinoApp.WriteLine(
                "Ten_FreeBlockOnSrf: Press H during placement for hotkey help. Use Browse or Recent for file selection.");

            // Settings are read before the selection prompt so ShowCurrentSettings and the option
            // defaults reflect the last run.
            LoadPersistedSettings();
            ParseCommandLineArguments();

            // The document is checked before any prompt; on failure every reported error is joined
            // into one line.
            var validation = BlockDocumentService.ValidateDocument(doc);
            if (!validation.IsValid)
            {
                RhinoApp.WriteLine("Validation failed: " + string.Join(", ", validation.Errors));
                return Result.Failure;
            }

            ObjRef objRef;
            var selectionResult = SelectBrepWithOptions(doc, out objRef);
            if (selectionResult != Result.Success)
                return selectionResult;

            Brep brep = null;
            // A throw from resolving the Brep is logged and then handled as an invalid selection,
            // so the user gets the same failure message.
            try
            {
                brep = objRef.Brep();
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

            var brepObject = objRef.Object();
            if (brepObject != null)
            {
                // The picked surface is unhighlighted, and its id is kept for
                // ApplyPreviewIsolation during the session.
                BlockAttributeService.UnhighlightSelectedBrep(doc, brepObject);
                _selectedBrepId = brepObject.Id;
            }
            LibraryLog.Info($"Selected Brep ID: {brepObject?.Id.ToString() ?? "N/A"}");

            // The path is checked only after selection because the Browse, Recent and
            // BlockFilePath options may set it during the prompt.
            if (string.IsNullOrEmpty(_blockFilePath))
            {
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

            // Only a path that exists on disk reaches this point, so that is what gets stored for
            // the next run.
            SaveBlockFilePath(_blockFilePath);
            LibraryLog.Info($"Block file path: {_blockFilePath}");

            var blockDef = BlockDefinitionLoaderService.LoadDefinitionFromFilePath(doc, _blockFilePath);
            if (blockDef == null)
            {
                RhinoApp.WriteLine($"Failed to load block from: {_blockFilePath}");
                LibraryLog.Error($"Failed to load block definition from: {_blockFilePath}");
                return Result.Failure;
            }

            LibraryLog.Info($"Loaded block definition: {blockDef.Name}");

            // Block data read for the library path is normalized using the two given strings
            // before it travels inside pairInfo.
            var blockData = BlockDataService.NormalizeBlockDataName(
                BlockDataService.TryGetBlockDataFromLibraryPath(_blockFilePath),
                "Orient Block on surface",
                "Orient");

            // Only the first slot of the pair is filled. The second definition is null, its
            // position and transform are Unset, and the first uses the origin and the identity
            // transform.
            var pairInfo = new PairDefinitionInfo(
                first: blockDef,
                second: null,
                sizeToken: string.Empty,
                helperAxis: Vector3d.Unset,
                firstPosition: Point3d.Origin,
                secondPosition: Point3d.Unset,
                pairSize: Vector3d.Zero,
                blockData: blockData,
                firstTransform: Transform.Identity,
                secondTransform: Transform.Unset);

            // Publish session started event
            EventHub.Publish(new PlacementSessionStartedEvent(
                EnglishName, 
                1, // File-based block = 1 block
                brep != null));
            Metrics.IncrementCounter("blockon_srf.session.started");
            
            // Returns the number of blocks placed; that count feeds the completion event and the
            // metrics below.
            var placedCount = RunSingleBlockPlacementSession(doc, brep, brepObject, pairInfo);
            LibraryLog.Info($"=== Session Complete: {placedCount} block(s) placed ===");
            
            // Publish session completed event
            EventHub.Publish(new PlacementSessionCompletedEvent(
                EnglishName,
                placedCount,
                true,
                _sessionTimer.ElapsedMilliseconds));
            Metrics.RecordTiming("blockon_srf.session.duration", _sessionTimer.ElapsedMilliseconds);
            Metrics.SetGauge("blockon_srf.session.blocks_placed", placedCount);
            
            return Result.Success;
        }

        /// <summary>
        /// Select a Brep surface with command-line options for block file selection.
        /// </summary>
        /// <param name="doc">The RhinoDoc.</param>
        /// <param name="objRef">Output: the selected object reference.</param>
        /// <returns>Result.Success if a Brep was selected, otherwise Cancel, Nothing or Failure.</returns>
        private Result SelectBrepWithOptions(RhinoDoc doc, out ObjRef objRef)
        {
            // Set first so every return path other than a picked object leaves it null.
            objRef = null;

            using (var getter = new GetObject())
            {
                getter.SetCommandPrompt("Select surface. Options: Browse, Recent, Scale, Rotation, Elevation");
                getter.GeometryFilter = ObjectType.Surface;
                getter.SubObjectSelect = false;
                // Preselected objects are not accepted, so the user must pick a surface after the
                // command starts.
                getter.EnablePreSelect(false, true);

                // A value of -1 marks an option that is not currently on the prompt;
                // refreshOptions reassigns every index each time it rebuilds the list.
                int blockFilePathIndex = -1;
                int browseIndex = -1;
                int recentIndex = -1;
                int scaleIndex = -1;
                int rotationIndex = -1;
                int elevationIndex = -1;

                Action refreshOptions = () =>
                {
                    getter.ClearCommandOptions();
                    blockFilePathIndex = getter.AddOption(SettingsKeyBlockFilePath);
                    browseIndex = getter.AddOption("Browse");
                    // Recent is offered only when the list has entries. AddOption returns positive
                    // indices, so the later recentIndex > 0 test also excludes the -1 marker.
                    recentIndex = _recentFiles.HasFiles ? getter.AddOption("Recent") : -1;
                    scaleIndex = getter.AddOption("Scale");
                    rotationIndex = getter.AddOption(SettingsKeyRotation);
                    elevationIndex = getter.AddOption(SettingsKeyElevation);
                };
                refreshOptions();

                ShowCurrentSettings();

                // Loops after each option choice until an object is picked, the user cancels or
                // ends input, or an unexpected result arrives.
                while (true)
                {
                    var res = getter.Get();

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

                    if (res == GetResult.Object)
                    {
                        // Guards against an Object result that carries no objects by asking again.
                        if (getter.ObjectCount <= 0)
                            continue;

                        objRef = getter.Object(0);
                        LibraryLog.Info("Brep selected.");
                        return Result.Success;
                    }

                    if (res == GetResult.Option)
                    {
                        var option = getter.Option();

                        if (option.Index == blockFilePathIndex)
                        {
                            HandleBlockFilePathOption();
                        }
                        else if (option.Index == browseIndex)
                        {
                            HandleBrowseOption();
                        }
                        else if (recentIndex > 0 && option.Index == recentIndex)
                        {
                            HandleRecentFilesOption();
                        }
                        else if (option.Index == scaleIndex)
                        {
                            HandleScaleOption();
                        }
                        else if (option.Index == rotationIndex)
                        {
                            HandleRotationOption();
                        }
                        else if (option.Index == elevationIndex)
                        {
                            HandleElevationOption();
                        }

                        // The options are rebuilt so that Recent appears once a file has been
                        // chosen. If a file is set, the prompt text is then replaced with one
                        // naming that file.
                        refreshOptions();

                        if (!string.IsNullOrEmpty(_blockFilePath))
                        {
                            string fileName = Path.GetFileName(_blockFilePath);
                            getter.SetCommandPrompt($"Select surface. Block: {fileName}");
                        }

                        continue;
                    }

                    LibraryLog.Info($"Unexpected GetResult: {res}");
                    return Result.Failure;
                }
            }
        }

        /// <summary>
        /// On success the path is written to the field, the recent list and the settings store; on
        /// failure nothing changes.
        /// </summary>
        private void HandleBlockFilePathOption()
        {
            var result = BlockFileBrowserHelper.PromptForPath(
                "Enter block file path (.3dm)", 
                _blockFilePath,
                true);
            
            if (result.Success)
            {
                _blockFilePath = result.FilePath;
                _recentFiles.Add(result.FilePath);
                SaveBlockFilePath(result.FilePath);
                RhinoApp.WriteLine("Block file: " + Path.GetFileName(result.FilePath));
            }
        }

        private void HandleBrowseOption()
        {
            // The dialog starts from the current file, or from the first recent entry when no file
            // is set.
            string initialFilter = !string.IsNullOrEmpty(_blockFilePath) 
                ? _blockFilePath 
                : _recentFiles.GetByIndex(0);
            
            var result = BlockFileBrowserHelper.BrowseForFile(
                "Select Block File", 
                initialFilter,
                "Rhino 3D Files (*.3dm)|*.3dm|All Files (*.*)|*.*");
            
            if (result.Success)
            {
                _blockFilePath = result.FilePath;
                _recentFiles.Add(result.FilePath);
                SaveBlockFilePath(result.FilePath);
                RhinoApp.WriteLine("Block file: " + Path.GetFileName(result.FilePath));
            }
        }

        private void HandleRecentFilesOption()
        {
            var result = BlockFileBrowserHelper.SelectFromRecent(_recentFiles, true);
            
            if (result.Success)
            {
                _blockFilePath = result.FilePath;
                _recentFiles.Add(result.FilePath);
                SaveBlockFilePath(result.FilePath);
                RhinoApp.WriteLine("Block file: " + Path.GetFileName(result.FilePath));
            }
            else if (result.FileNotFound)
            {
                RhinoApp.WriteLine("File no longer exists and was removed from recent list.");
            }
        }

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

            // Only the X scale is shown, multiplied for display. For example, X = 1.25 prints as
            // 12.50, and rotation is rounded to whole degrees.
            RhinoApp.WriteLine($"Scale: {_initialScaleFactorX * ScaleDisplayFactor:0.00} | Rotation: {_initialRotation:0}° | Elevation: {_initialElevation:0.###}");
        }

        private void HandleScaleOption()
        {
            using (var nget = new GetNumber())
            {
                nget.SetCommandPrompt("Enter scale factor (display units, e.g., 10 = 1.0x)");
                nget.SetDefaultNumber(_initialScaleFactorX * ScaleDisplayFactor);
                // The entered value must be strictly greater than 0.1 display units, which is 0.01
                // internally.
                nget.SetLowerLimit(0.1, true);
                var res = nget.Get();

                if (res == GetResult.Number)
                {
                    double enteredScale = nget.Number();
                    // For example, entering 15 stores 1.5 on all three axes. This overrides any
                    // separate X scale that was set earlier with the 1/2 hotkeys.
                    double newScale = enteredScale / ScaleDisplayFactor;
                    _initialScaleFactorX = newScale;
                    _initialScaleFactorY = newScale;
                    _initialScaleFactorZ = newScale;
                    SaveScaleFactors(newScale, newScale, newScale);
                    RhinoApp.WriteLine($"Scale set to: {enteredScale:0.00}");
                }
            }
        }

        private void HandleRotationOption()
        {
            using (var nget = new GetNumber())
            {
                nget.SetCommandPrompt("Enter rotation angle (degrees)");
                nget.SetDefaultNumber(_initialRotation);
                // No limits are set, so any angle, including a negative one or one beyond 360, is
                // stored as entered.
                var res = nget.Get();

                if (res == GetResult.Number)
                {
                    _initialRotation = nget.Number();
                    SaveRotation(_initialRotation);
                    RhinoApp.WriteLine($"Rotation set to: {_initialRotation:0}°");
                }
            }
        }

        private void HandleElevationOption()
        {
            using (var nget = new GetNumber())
            {
                nget.SetCommandPrompt("Enter elevation offset");
                nget.SetDefaultNumber(_initialElevation);
                // No limits are set, so negative offsets are accepted.
                var res = nget.Get();

                if (res == GetResult.Number)
                {
                    _initialElevation = nget.Number();
                    SaveElevation(_initialElevation);
                    RhinoApp.WriteLine($"Elevation set to: {_initialElevation:0.###}");
                }
            }
        }

        /// <summary>
        /// The _initial values are passed by value as the session's starting state. Hotkey changes
        /// go to the session's config and are saved back through the callbacks.
        /// </summary>
        private int RunSingleBlockPlacementSession(RhinoDoc doc, Brep brep, RhinoObject brepObject, PairDefinitionInfo pairInfo)
        {
            // Isolation is applied before control passes to the session and is cleared in finally,
            // even if the session throws.
            ApplyPreviewIsolation(doc);

            try
            {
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
                    _initialElevation,
                    true,
                    false,
                    true);
            }
            finally
            {
                ClearPreviewIsolation(doc);
            }
        }

        /// <summary>
        /// Adapts the session service's placement query by adding this command's suppression check
        /// and transform builder.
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

        private bool IsPlacementSuppressed()
        {
            // Subtracting before comparing keeps the test correct across TickCount wraparound.
            // With a deadline of 1000, a tick of 900 gives -100 and suppresses placement, while
            // 1300 gives 300 and allows it.
            return Environment.TickCount - _suppressPlacementUntilTick < 0;
        }

        /// <summary>
        /// Static pass-through that gives the transform builder the delegate shape the session
        /// service expects.
        /// </summary>
        private static Transform BuildPlacementTransform(
            Point3d hitPoint,
            Vector3d hitNormal,
            double rotationDegrees,
            double scaleFactor,
            double extraElevation,
            bool flipNormal,
            Vector3d? helperXAxis)
        {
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
        /// Dispatches on the key. Most branches write the changed values back through the Save
        /// methods, so the next run starts from them. Keys not matched here, such as F and U from
        /// the help text, fall through to HandleBasicHotkey at the end.
        /// </summary>
        private void HandleCommonHotkey(
            Keys key,
            BlockPlacementConfig config,
            RhinoDoc doc,
            List<System.Guid> placedInstances,
            ref int placedCount)
        {
            if (key == Keys.Q || key == Keys.E)
            {
                // Uniform scale keys. The callback persists the same value on all three axes, and
                // SaveScaleFactors ignores a non-positive result.
                BlockHotkeyService.HandleCustomScaleHotkey(key, config, UniformScaleHotkeyAmount, ScaleDisplayFactor,
                    scale =>
                    {
                        SaveScaleFactors(scale, scale, scale);
                    });
                return;
            }

            if (key == Keys.D1 || key == Keys.D2)
            {
                // X-only scale keys. The callback receives the new X and Y and keeps Z from the
                // config, so all three stored values stay consistent.
                BlockHotkeyService.HandleScaleXHotkey(key, config, UniformScaleHotkeyAmount, ScaleDisplayFactor,
                    (x, y) =>
                {
                    SaveScaleFactors(x, y, config.ScaleFactorZ);
                });
                return;
            }

            if (key == Keys.Z)
            {
                // Resets rotation, elevation and the normal flip. Only rotation and elevation are
                // persisted; the flip lives only in the config.
                config.RotationDegrees = 0.0;
                config.ExtraElevation = 0.0;
                config.FlipNormal = false;
                SaveRotation(0.0);
                SaveElevation(0.0);
                PreviewToastService.Show("Reset: Rotation=0° Elevation=0", 1.5, Color.FromArgb(230, 200, 255, 200));
                try
                {
                    // A failing redraw is only logged, so the reset still stands.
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
                // Resets all axes to 1.0, which the toast shows as 10.00.
                config.ScaleFactorX = ScaleResetDefaultValue;
                config.ScaleFactorY = ScaleResetDefaultValue;
                config.ScaleFactorZ = ScaleResetDefaultValue;
                SaveScaleFactors(ScaleResetDefaultValue, ScaleResetDefaultValue, ScaleResetDefaultValue);
                PreviewToastService.Show($"Reset Scale: {ScaleResetDefaultValue * ScaleDisplayFactor:0.00}", 1.5,
                    Color.FromArgb(230, 200, 255, 200));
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

            if (key == Keys.A || key == Keys.D || key == Keys.C)
            {
                // The basic handler changes the rotation in config; it is saved afterwards so the
                // stored value matches.
                BlockHotkeyService.HandleBasicHotkey(key, config, doc, placedInstances, ref placedCount);
                SaveRotation(config.RotationDegrees);
                return;
            }

            if (key == Keys.W || key == Keys.S)
            {
                // SaveElevation is passed as the callback, so each elevation step is persisted by
                // the hotkey service.
                BlockHotkeyService.HandleElevationHotkey(key, config, SaveElevation);
                return;
            }

            if (key == Keys.V)
            {
                // The deadline is set before the toggle, so placement attempts during the next 250
                // ms are ignored. The two callbacks let the preview toggle apply or clear
                // isolation.
                _suppressPlacementUntilTick = Environment.TickCount + PreviewHotkeySuppressionMs;
                BlockHotkeyService.HandleDataPreviewHotkey(config,
                    () => { ApplyPreviewIsolation(doc); },
                    () => { ClearPreviewIsolation(doc); });
                return;
            }

            if (key == Keys.H)
            {
                ShowHotkeyHelp();
                return;
            }

            // Any other key goes to the shared handler, and nothing is persisted from this path.
            BlockHotkeyService.HandleBasicHotkey(key, config, doc, placedInstances, ref placedCount);
        }

        /// <summary>
        /// Writes the key list to the command line and shows a shorter toast.
        /// </summary>
        private static void ShowHotkeyHelp()
        {
            RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            RhinoApp.WriteLine("Ten_FreeBlockOnSrf Hotkeys:");
            RhinoApp.WriteLine("  Q/E = Scale 3D (uniform X,Y,Z)");
            RhinoApp.WriteLine("  1/2 = Scale X only");
            RhinoApp.WriteLine("  A/D = Rotate ±15°, C = Rotate +45°");
            RhinoApp.WriteLine("  W/S = Elevation up/down");
            RhinoApp.WriteLine("  F = Flip normal, Z = Reset rotation/elevation");
            RhinoApp.WriteLine("  R = Reset scale, U = Undo last placement");
            RhinoApp.WriteLine("  V = Toggle preview mode");
            RhinoApp.WriteLine("  H = This help");
            RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            PreviewToastService.Show("Hotkeys: Q/E=Scale, A/D=Rotate, H=Help", 3.0, Color.FromArgb(230, 200, 220, 255));
        }

        /// <summary>
        /// Static adapters that forward to BlockAttributeService with the delegate signatures the
        /// session expects.
        /// </summary>
        private static void ApplyPlacementAttributes(RhinoDoc doc, System.Guid instanceId)
        {
            BlockAttributeService.ApplyPlacementAttributes(doc, instanceId);
        }

        private static void ApplyBlockDataToDefinition(RhinoDoc doc, InstanceDefinition definition, string data)
        {
            BlockAttributeService.ApplyBlockDataToDefinition(doc, definition, data);
        }

        private static void ApplyBlockDataToInstance(RhinoDoc doc, System.Guid instanceId, string data)
        {
            BlockAttributeService.ApplyBlockDataToInstance(doc, instanceId, data);
        }

        private static void RemovePreviewObjects(RhinoDoc doc)
        {
            BlockDocumentService.RemovePreviewObjects(doc);
        }



        /// <summary>
        /// Set in ExecuteCore after selection and copied into the isolation helper each time
        /// isolation is applied.
        /// </summary>
        private Guid _selectedBrepId;

        private void ApplyPreviewIsolation(RhinoDoc doc)
        {
            // The id is copied on every call because it is known only after selection, not when
            // the helper is constructed.
            _previewIsolation.SelectedBrepId = _selectedBrepId;
            _previewIsolation.Apply(doc);
        }

        private void ClearPreviewIsolation(RhinoDoc doc)
        {
            // Called from the session's finally, from the V hotkey and from RunCommand's finally,
            // so it can run more than once per command.
            _previewIsolation.Clear(doc);
        }

        private void ParseCommandLineArguments()
        {
        }

        private void LoadPersistedSettings()
        {
            // GetSettingsStore throws when no store is available, which ends the command through
            // RunCommand's finally block.
            var store = GetSettingsStore();
            _settings.LoadSettings(store, new[]
            {
                SettingsKeyBlockFilePath, 
                SettingsKeyScaleFactorX, 
                SettingsKeyScaleFactorY, 
                SettingsKeyScaleFactorZ, 
                SettingsKeyRotation, 
                SettingsKeyElevation
            });

            string filePath = _settings.GetString(SettingsKeyBlockFilePath, "");
            // A blank stored path is ignored, so the field keeps whatever it held before.
            if (!string.IsNullOrWhiteSpace(filePath))
                _blockFilePath = filePath;

            double scaleFactorX = _settings.GetDouble(SettingsKeyScaleFactorX, _initialScaleFactorX);
            // Stored scales that are zero or negative are ignored, and the field keeps its current
            // value.
            if (scaleFactorX > 0.0)
                _initialScaleFactorX = scaleFactorX;

            double scaleFactorY = _settings.GetDouble(SettingsKeyScaleFactorY, _initialScaleFactorY);
            if (scaleFactorY > 0.0)
                _initialScaleFactorY = scaleFactorY;

            double scaleFactorZ = _settings.GetDouble(SettingsKeyScaleFactorZ, _initialScaleFactorZ);
            if (scaleFactorZ > 0.0)
                _initialScaleFactorZ = scaleFactorZ;

            // Rotation and elevation are taken as stored, with the current field as the default.
            _initialRotation = _settings.GetDouble(SettingsKeyRotation, _initialRotation);
            _initialElevation = _settings.GetDouble(SettingsKeyElevation, _initialElevation);
        }



        private void SaveBlockFilePath(string path)
        {
            // Blank paths are ignored; otherwise the field is updated before the value is stored.
            if (string.IsNullOrWhiteSpace(path)) return;
            _blockFilePath = path;
            _settings.SaveString(SettingsKeyBlockFilePath, path, GetSettingsStore());
        }

        private void SaveScaleFactors(double scaleFactorX, double scaleFactorY, double scaleFactorZ)
        {
            // The whole triple is rejected if any axis is non-positive, NaN or infinite, and then
            // neither the fields nor the store change. For example, (2.0, 0, 1.0) saves nothing.
            if (scaleFactorX <= 0.0 || scaleFactorY <= 0.0 || scaleFactorZ <= 0.0 ||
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
            // Accepts any value and updates the field and the store together.
            _initialElevation = elevation;
            _settings.SaveDouble(SettingsKeyElevation, elevation, GetSettingsStore());
        }

        private void SaveRotation(double rotation)
        {
            // Accepts any value and updates the field and the store together.
            _initialRotation = rotation;
            _settings.SaveDouble(SettingsKeyRotation, rotation, GetSettingsStore());
        }



        /// <summary>
        /// Resolves the store from LibrarySettings.SettingsProvider. A missing provider or a null
        /// store raises InvalidOperationException, which is logged and then rethrown to the caller.
        /// </summary>
        private PersistentSettings GetSettingsStore()
        {
            try
            {
                var provider = LibrarySettings.SettingsProvider;
                var store = provider?.Invoke();
                if (store != null)
                    return store;

                throw new InvalidOperationException("Persistent settings store not available.");
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Settings provider access failed", ex);
                throw;
            }
        }
    }
}
