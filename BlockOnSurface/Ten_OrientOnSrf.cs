/*
 * Runs an interactive placement command: the user picks one or more block instances, then a
 * surface, and copies of those blocks loaded from the configured library folder are placed onto
 * that surface. ExecuteCommand wraps ExecuteCore in a service scope and a stopwatch, and its
 * finally block clears preview isolation on every exit, including cancels and exceptions.
 * ExecuteCore checks the document and runs the instance picker, whose options change local choices
 * or the shared library settings. It then picks the surface, may animate the camera, builds pair
 * definitions and sends them to one of three session runners. Most work is delegated to static
 * services, which receive instance-method callbacks such as TryGetBlockPlacementOnBrep and
 * HandleCommonHotkey. Through those callbacks the services share this object's state (the selected
 * surface id, the placement-suppression tick and the space-hotkey flag) for the length of a
 * session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using ZalnoDor.Core;
using ZalnoDor.Core.Logging;
using ZalnoDor.Services;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using ZalnoDor.Enhancements;
using System.Windows.Forms;
using System.Threading;
using Result = Rhino.Commands.Result;

namespace BlockOnSurface
{
    /// <summary>
    /// One command object is reused across runs, so its per-run fields are reset or overwritten at
    /// the start of each execution rather than only in the constructor.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public sealed class Ten_OrientOnSrfCommand : EnhancedCommand
    {
        private const string BlockDataKey = "_bb_data";
        private const string BlockDataMarker = "BB64:";
        private static readonly string[] SizeOptionLabels = new[] { "First", "Small", "Average", "Big" };
        /// <summary>
        /// Restarted at the start of each run and stopped in ExecuteCommand's finally block;
        /// ExecuteCore reads the elapsed time while the timer is still running, for the completion
        /// event and metrics.
        /// </summary>
        private readonly Stopwatch _sessionTimer;

        /// <summary>
        /// Written by ExecuteCore after the mode is resolved and validated; it holds the mode of
        /// the most recent run.
        /// </summary>
        private BlockSelectionMode _selectionMode;
        /// <summary>
        /// Ids of the instances picked in the most recent run, in selection order, with any
        /// group-expanded members appended after them.
        /// </summary>
        private List<Guid> _selectedBlockIds;
        private Guid _selectedBrepId;
        /// <summary>
        /// A single helper is shared by the V hotkey callbacks and the end-of-run cleanup, so the
        /// isolation applied during a session is the one cleared in ExecuteCommand's finally block.
        /// </summary>
        private readonly PreviewIsolationHelper _previewIsolation;
        /// <summary>
        /// Captures each picked instance's transform at selection time, skipping entries that have
        /// no instance.
        /// </summary>
        private List<Transform> _selectedBlockPreviewTransforms;
        /// <summary>
        /// A tick deadline compared against Environment.TickCount; placement counts as suppressed
        /// while the current tick is still before it.
        /// </summary>
        private int _suppressPlacementUntilTick;
        /// <summary>
        /// Cleared only while a single-block session runs, so the G hotkey is ignored there and
        /// works in the pair and multi-pair sessions.
        /// </summary>
        private bool _allowSpaceHotkey = true;

        public override string EnglishName => "Ten_OrientOnSrf_Core";
        public override string Description => "Orient blocks on surface (1=single, 2=pair, 3+=multi-pair navigation)";
        public override string Category => "Block Placement";
        protected override bool RequiresLicense => true;
        protected override string LicenseProductId => "BOS";

        public Ten_OrientOnSrfCommand()
        {
            _sessionTimer = new Stopwatch();
            _selectionMode = BlockSelectionMode.SinglePair;
            _selectedBlockIds = new List<Guid>();
            _selectedBrepId = Guid.Empty;
            _previewIsolation = new PreviewIsolationHelper();
            _selectedBlockPreviewTransforms = new List<Transform>();
            _suppressPlacementUntilTick = 0;
        }

        /// <summary>
        /// A public entry point that takes the same path as a normal command run, including the
        /// timer, the service scope and the cleanup in ExecuteCommand.
        /// </summary>
        public Result Execute(RhinoDoc doc, RunMode mode)
        {
            return ExecuteCommand(doc, mode);
        }

        protected override Result ExecuteCommand(RhinoDoc doc, RunMode mode)
        {
            // Restart zeroes the elapsed time left over from any previous run of this reused
            // command object.
            _sessionTimer.Restart();
            // Setting the deadline to the current tick makes IsPlacementSuppressed false at the
            // start, because now minus deadline is 0, which is not below 0. This drops any
            // suppression window left over from an earlier session.
            _suppressPlacementUntilTick = Environment.TickCount;
            using (new ServiceAccessScope("Ten_OrientOnSrf", "Command"))
            {
                try
                {
                    return ExecuteCore(doc, mode);
                }
                finally
                {
                    _sessionTimer.Stop();
                    // Runs after success, failure, cancel or an exception, so any surface
                    // isolation turned on by the V hotkey never outlives the command.
                    ClearPreviewIsolation(doc);
                }
            }
        }

        private Result ExecuteCore(RhinoDoc doc, RunMode mode)
        {
            LibraryLog.Info("=== Block Placement on Surface (Ten_OrientOnSrf) ===");

            var settings = LibrarySettings.Instance;
            // A missing library folder is only a warning at this point, because the user can still
            // set it through the Set or Browse options of the instance picker; it becomes a hard
            // failure after selection.
            if (!settings.IsConfigured)
            {
                RhinoApp.WriteLine("Library folder not configured. Use Set/Browse when selecting block instance.");
                LibraryLog.Error("Library folder not configured.");
            }
            else
            {
                LibraryLog.Info($"Library folder: {settings.LibraryFolderPath}");
            }

            var validation = BlockDocumentService.ValidateDocument(doc);
            if (!validation.IsValid)
            {
                RhinoApp.WriteLine("Validation failed: " + string.Join(", ", validation.Errors));
                return Result.Failure;
            }

            SizeOption sizeOption;
            BlockSelectionMode? modeOverride;
            bool autoCamera;
            // The three out values start at Average, SinglePair and AutoCamera On, and change only
            // if the user picks the matching option while selecting.
            var selectionResult = SelectBlockInstances(doc, out sizeOption, out modeOverride, out autoCamera);
            if (!selectionResult.Success)
            {
                return ResolveSelectionFailure(selectionResult.Error);
            }

            var selectedBlocks = selectionResult.Value;
            if (selectedBlocks.Count == 0)
            {
                LibraryLog.Error("No block instances selected.");
                return Result.Failure;
            }

            // The settings are checked a second time because Set or Browse may have changed the
            // folder during selection; if it is still unset here, the run stops before any surface
            // is picked.
            if (!settings.IsConfigured)
            {
                RhinoApp.WriteLine("Library folder not configured. Use Set/Browse to select a library folder.");
                LibraryLog.Error("Library folder not configured.");
                return Result.Failure;
            }

            // The count-based mode is used only when there is no override. The picker starts the
            // override at SinglePair, and its Mode option can only change it to another value,
            // never clear it.
            var selectionMode = modeOverride ?? DetermineSelectionMode(selectedBlocks.Count);

            // Validate mode override meets mode contract
            if (modeOverride.HasValue)
            {
                // For example, if Pair requires 2 blocks and only 1 is selected, the run fails
                // here before the surface prompt appears.
                var requiredCount = GetRequiredCountForMode(selectionMode);
                if (selectedBlocks.Count < requiredCount)
                {
                    LibraryLog.Error($"Mode '{selectionMode}' requires at least {requiredCount} block(s). Selected: {selectedBlocks.Count}");
                    return Result.Failure;
                }
            }

            _selectionMode = selectionMode;
            // Ids and preview transforms are taken from the same list, so they line up index by
            // index when no entry lacks an instance.
            _selectedBlockIds = selectedBlocks.Select(b => b.Instance.Id).ToList();
            _selectedBlockPreviewTransforms = selectedBlocks
                .Where(b => b?.Instance != null)
                .Select(b => b.Instance.InstanceXform)
                .ToList();

            LibraryLog.Info($"Selection mode: {selectionMode} ({selectedBlocks.Count} block(s) selected)");

            var brepSelection = SelectBrep(doc);
            if (!brepSelection.Success)
            {
                return ResolveSelectionFailure(brepSelection.Error);
            }

            var brepRef = brepSelection.Value;
            Brep brep = null;
            // An exception while resolving the brep is logged and treated as no brep, so it ends
            // up in the same invalid-selection failure as a null or invalid result.
            try
            {
                brep = brepRef.Brep();
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Brep resolve failed", ex);
                // Ignore
            }
            if (brep == null || !brep.IsValid)
            {
                LibraryLog.Error("Invalid brep selection");
                return Result.Failure;
            }

            var brepObject = brepRef.Object();
            // Guid.Empty is stored when the reference has no object; ApplyPreviewIsolation later
            // hands this id to the isolation helper.
            _selectedBrepId = brepObject?.Id ?? Guid.Empty;
            BlockAttributeService.UnhighlightSelectedBrep(doc, brepObject);

            // The camera pass runs whenever the mode is MultiPair, even with AutoCamera Off; in
            // the other modes it follows the AutoCamera option. The combined flag is passed as the
            // animation's autoCamera argument.
            var traversePreview = selectionMode == BlockSelectionMode.MultiPair || autoCamera;
            AnimateSelectionIfNeeded(doc, brep, selectionMode, selectedBlocks, sizeOption, traversePreview);

            // An empty result means no library definition could be built for any selected block.
            // The run then fails before the session-started event is published, so no start
            // metrics are recorded for it.
            var pairDefinitions = BuildPairDefinitionsFromLibrary(doc, selectedBlocks, selectionMode, sizeOption);
            if (pairDefinitions.Count == 0)
            {
                LibraryLog.Error("Failed to load blocks from library.");
                return Result.Failure;
            }

            // Publish session started event
            EventHub.Publish(new PlacementSessionStartedEvent(EnglishName, pairDefinitions.Count, brep != null));
            Metrics.IncrementCounter("session.started", 1);
            Metrics.IncrementCounter($"session.mode.{selectionMode.ToString().ToLowerInvariant()}", 1);

            int placedCount;
            switch (selectionMode)
            {
                // Single and Pair sessions use only the first pair definition, and the multi-pair
                // session receives the whole list. Any mode value not listed here is also treated
                // as multi-pair.
                case BlockSelectionMode.SinglePair:
                    placedCount = RunSingleBlockPlacementSession(doc, brep, brepObject, pairDefinitions[0]);
                    break;
                case BlockSelectionMode.Pair:
                    placedCount = RunPairPlacementSession(doc, brep, brepObject, pairDefinitions[0]);
                    break;
                case BlockSelectionMode.MultiPair:
                default:
                    placedCount = RunMultiPairPlacementSession(doc, brep, brepObject, pairDefinitions);
                    break;
            }
            LibraryLog.Info($"=== Session Complete: {placedCount} block(s) placed ===");
            
            // The completed event always reports success as true, with however many blocks the
            // session returned, including 0.
            EventHub.Publish(new PlacementSessionCompletedEvent(EnglishName, placedCount, true, _sessionTimer.ElapsedMilliseconds));
            Metrics.RecordTiming("session.duration", _sessionTimer.ElapsedMilliseconds);
            Metrics.SetGauge("session.blocks_placed", placedCount);
            
            return Result.Success;
        }

        /// <summary>
        /// A thin wrapper over the mode service, used only when no mode override is present.
        /// </summary>
        private static BlockSelectionMode DetermineSelectionMode(int blockCount)
        {
            return BlockSelectionModeService.DetermineSelectionMode(blockCount);
        }

        private static Result ResolveSelectionFailure(string error)
        {
            return BlockDocumentService.ResolveSelectionFailure(error);
        }

        /// <summary>
        /// The default CancellationToken is CancellationToken.None, so this surface pick cannot be
        /// cancelled from code, only by the user.
        /// </summary>
        private Result<ObjRef> SelectBrep(RhinoDoc doc)
        {
            using (new ServiceAccessScope("BrepPicker", "Ten_OrientOnSrf"))
            {
                return BrepPicker.GetBrep(doc, "Select surface for block placement", default(CancellationToken));
            }
        }

        private Result<List<ZalnoDor.Core.BlockInstanceInfo>> SelectBlockInstances(
            RhinoDoc doc,
            out SizeOption sizeOption,
            out BlockSelectionMode? modeOverride,
            out bool autoCamera)
        {
            // These defaults match the initial list indexes given below: the Size list starts at
            // the Average index, Mode at index 0 (One), and AutoCamera at index 0 (On).
            sizeOption = SizeOption.Average;
            modeOverride = BlockSelectionMode.SinglePair;
            autoCamera = true;

            var settings = LibrarySettings.Instance;

            using (new ServiceAccessScope("BlockInstancePicker", "Ten_OrientOnSrf"))
            {
                using (var gp = new GetObject())
                {
                    var modeOptions = new[] { "One", "Two", "Multi" };
                    var autoCameraOptions = new[] { "On", "Off" };

                    gp.SetCommandPrompt(BuildSelectionPrompt(sizeOption, modeOverride, autoCamera));
                    gp.GeometryFilter = ObjectType.InstanceReference;
                    gp.SubObjectSelect = false;
                    // Preselection is disabled, so the user has to pick the instances
                    // interactively even if objects were already selected.
                    gp.EnablePreSelect(false, true);

                    // The chosen index is later cast straight to SizeOption, so the order of
                    // SizeOptionLabels must match the enum's numeric values.
                    var sizeOptionIndex = gp.AddOptionList("Size", SizeOptionLabels, (int)sizeOption);
                    var modeOptionIndex = gp.AddOptionList("Mode", modeOptions, 0);
                    var autoCameraOptionIndex = gp.AddOptionList("AutoCamera", autoCameraOptions, 0);
                    var setFolderOption = gp.AddOption("Set");
                    var browseOption = gp.AddOption("Browse");
                    var colorOption = gp.AddOption("Color");

                    GetResult res;
                    // Each option pick updates state and loops back into GetMultiple with counts
                    // recomputed from the current mode. The loop ends only on a non-option result
                    // or on an option index that is not handled below.
                    while (true)
                    {
                        int minCount = 1;
                        int maxCount = 0;
                        
                        if (modeOverride.HasValue)
                        {
                            var requiredCount = GetRequiredCountForMode(modeOverride.Value);
                            if (modeOverride.Value == BlockSelectionMode.SinglePair || modeOverride.Value == BlockSelectionMode.Pair)
                            {
                                // One and Two require exactly the mode's required count; for
                                // example, Pair with a required count of 2 waits until two
                                // instances are picked.
                                minCount = requiredCount;
                                maxCount = requiredCount;
                            }
                            else if (modeOverride.Value == BlockSelectionMode.MultiPair)
                            {
                                minCount = 1;
                                // In GetMultiple, a maximum of 0 means there is no upper limit, so
                                // Multi accepts one or more instances.
                                maxCount = 0;
                            }
                        }

                        res = gp.GetMultiple(minCount, maxCount);
                        if (res != GetResult.Option)
                        {
                            break;
                        }

                        var option = gp.Option();
                        if (option != null && option.Index == sizeOptionIndex)
                        {
                            sizeOption = (SizeOption)option.CurrentListOptionIndex;
                            gp.SetCommandPrompt(BuildSelectionPrompt(sizeOption, modeOverride, autoCamera));
                            LibraryLog.Info($"Size option selected: {sizeOption}");
                            continue;
                        }

                        if (option != null && option.Index == modeOptionIndex)
                        {
                            // The list indexes map to One, Two and Multi in the order of
                            // modeOptions; any other index leaves the mode unchanged.
                            switch (option.CurrentListOptionIndex)
                            {
                                case 0:
                                    modeOverride = BlockSelectionMode.SinglePair;
                                    break;
                                case 1:
                                    modeOverride = BlockSelectionMode.Pair;
                                    break;
                                case 2:
                                    modeOverride = BlockSelectionMode.MultiPair;
                                    break;
                            }
                            gp.SetCommandPrompt(BuildSelectionPrompt(sizeOption, modeOverride, autoCamera));
                            LibraryLog.Info($"Mode option selected: {modeOverride}");
                            continue;
                        }

                        if (option != null && option.Index == autoCameraOptionIndex)
                        {
                            // Index 0 is "On" in autoCameraOptions, so any other index turns the
                            // camera animation off.
                            autoCamera = option.CurrentListOptionIndex == 0;
                            gp.SetCommandPrompt(BuildSelectionPrompt(sizeOption, modeOverride, autoCamera));
                            LibraryLog.Info($"AutoCamera option selected: {(autoCamera ? "On" : "Off")}");
                            continue;
                        }

                        if (option != null && option.Index == setFolderOption)
                        {
                            HandleSetLibraryFolder(settings);
                            continue;
                        }

                        if (option != null && option.Index == browseOption)
                        {
                            HandleBrowseLibraryFolder(settings);
                            continue;
                        }

                        if (option != null && option.Index == colorOption)
                        {
                            HandlePreviewColor(settings);
                            continue;
                        }

                        break;
                    }

                    // Only a cancel is reported as a cancellation; other non-object results fall
                    // through to the object-count check.
                    if (res == GetResult.Cancel)
                    {
                        return Result<List<ZalnoDor.Core.BlockInstanceInfo>>.Fail("Operation cancelled by user");
                    }

                    if (gp.ObjectCount == 0)
                    {
                        return Result<List<ZalnoDor.Core.BlockInstanceInfo>>.Fail("No object selected");
                    }

                    // Collect block instance info
                    var blockInfos = new List<ZalnoDor.Core.BlockInstanceInfo>();
                    // Deduplicates picked ids, and the same set is passed to group expansion so
                    // that members already in the list are not added again.
                    var seen = new HashSet<Guid>();

                    for (int i = 0; i < gp.ObjectCount; i++)
                    {
                        var rhinoObject = gp.Object(i).Object();
                        var instanceObject = rhinoObject as InstanceObject;
                        // Objects that are not block instances, repeated ids and instances with no
                        // definition are skipped without an error. If nothing survives, the
                        // selection fails below.
                        if (instanceObject != null && seen.Add(instanceObject.Id))
                        {
                            var definition = instanceObject.InstanceDefinition;
                            if (definition != null)
                            {
                                // The instance transform applied to the world origin gives the
                                // block's insertion point in model space.
                                var location = instanceObject.InstanceXform * Point3d.Origin;
                                var boundingBox = GetDefinitionBoundingBox(definition);
                                var sizeToken = BlockDataService.ExtractSizeToken(definition.Name);

                                blockInfos.Add(new ZalnoDor.Core.BlockInstanceInfo(
                                    instanceObject,
                                    definition,
                                    location,
                                    boundingBox,
                                    sizeToken));
                            }
                        }
                    }

                    if (blockInfos.Count == 0)
                    {
                        return Result<List<ZalnoDor.Core.BlockInstanceInfo>>.Fail("No valid block instances selected");
                    }

                    // If Multi mode and at most 2 blocks selected, check for group membership
                    if (modeOverride == BlockSelectionMode.MultiPair && blockInfos.Count <= 2)
                    {
                        // Expand selection to include all group members
                        blockInfos = ExpandSelectionToGroupMembers(doc, blockInfos, seen);
                        LibraryLog.Info($"Expanded selection to {blockInfos.Count} block(s) from groups");
                    }

                    LibraryLog.Info($"Selected {blockInfos.Count} block instance(s)");
                    return Result<List<ZalnoDor.Core.BlockInstanceInfo>>.Ok(blockInfos);
                }
            }
        }
        /// <summary>
        /// Returns a new list that starts with the initial blocks in their order, followed by
        /// members of each of their groups in the order the document returns them. Only direct
        /// members that are block instances with a definition are added.
        /// </summary>
        private static List<ZalnoDor.Core.BlockInstanceInfo> ExpandSelectionToGroupMembers(
            RhinoDoc doc,
            List<ZalnoDor.Core.BlockInstanceInfo> initialBlocks,
            HashSet<Guid> seen)
        {
            var allBlocks = new List<ZalnoDor.Core.BlockInstanceInfo>(initialBlocks);

            foreach (var blockInfo in initialBlocks)
            {
                var instance = blockInfo.Instance;
                if (instance == null) continue;

                var blockGroups = instance.GetGroupList();
                if (blockGroups == null || blockGroups.Length == 0) continue;

                foreach (var groupId in blockGroups)
                {
                    var groupMembers = doc.Groups.GroupMembers(groupId);
                    if (groupMembers == null) continue;

                    foreach (var member in groupMembers)
                    {
                        // The id is recorded in seen before the type check, so a non-instance
                        // member is skipped here and is also not checked again through another
                        // group.
                        if (member == null || !seen.Add(member.Id)) continue;

                        var memberInstance = member as InstanceObject;
                        if (memberInstance == null) continue;

                        var definition = memberInstance.InstanceDefinition;
                        if (definition == null) continue;

                        var location = memberInstance.InstanceXform * Point3d.Origin;
                        var boundingBox = GetDefinitionBoundingBox(definition);
                        var sizeToken = BlockDataService.ExtractSizeToken(definition.Name);

                        allBlocks.Add(new ZalnoDor.Core.BlockInstanceInfo(
                            memberInstance,
                            definition,
                            location,
                            boundingBox,
                            sizeToken));
                    }
                }
            }

            return allBlocks;
        }

        private static string BuildSelectionPrompt(
            SizeOption sizeOption,
            BlockSelectionMode? modeOverride,
            bool autoCamera)
        {
            // "Auto" shows only when there is no override.
            var modeLabel = modeOverride.HasValue ? modeOverride.Value.ToString() : "Auto";
            var autoCameraLabel = autoCamera ? "On" : "Off";
            return $"Select block instance(s) (1=single, 2=pair, 3+=multi-pair)  Size: {sizeOption}  Mode: {modeLabel}  AutoCamera: {autoCameraLabel}";
        }

        /// <summary>
        /// Handles the "Set" command option - prompts user to enter library folder path.
        /// </summary>
        private static void HandleSetLibraryFolder(LibrarySettings settings)
        {
            using (var gs = new GetString())
            {
                gs.SetCommandPrompt("Enter library folder path");
                // The current folder is offered as the default, so pressing Enter keeps it.
                if (!string.IsNullOrEmpty(settings.LibraryFolderPath))
                {
                    gs.SetDefaultString(settings.LibraryFolderPath);
                }
                // Any result other than a typed string, such as a cancel, returns without changing
                // the setting.
                if (gs.Get() != GetResult.String)
                {
                    return;
                }

                var inputPath = gs.StringResult();
                if (string.IsNullOrWhiteSpace(inputPath))
                {
                    RhinoApp.WriteLine("No path entered. Use Browse to select a folder visually.");
                    return;
                }

                // Surrounding whitespace is trimmed first and then double quotes, so a pasted path
                // wrapped in quotes with trailing spaces ends up bare before the existence check.
                inputPath = inputPath.Trim().Trim('"');
                if (!Directory.Exists(inputPath))
                {
                    RhinoApp.WriteLine($"Directory does not exist: {inputPath}");
                    return;
                }

                settings.LibraryFolderPath = inputPath;
                RhinoApp.WriteLine($"Library folder set to: {inputPath}");
            }
        }

        /// <summary>
        /// Handles the "Browse" command option - opens folder browser dialog.
        /// </summary>
        private static void HandleBrowseLibraryFolder(LibrarySettings settings)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Select Block Library Folder";
                dialog.ShowNewFolderButton = true;

                // The dialog opens at the current folder only if that folder still exists.
                if (!string.IsNullOrEmpty(settings.LibraryFolderPath) && Directory.Exists(settings.LibraryFolderPath))
                {
                    dialog.SelectedPath = settings.LibraryFolderPath;
                }

                var result = dialog.ShowDialog();
                // Every dialog result other than OK is reported as a cancellation, and the setting
                // is left unchanged.
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    var selectedPath = dialog.SelectedPath;
                    if (Directory.Exists(selectedPath))
                    {
                        settings.LibraryFolderPath = selectedPath;
                        RhinoApp.WriteLine($"Library folder set to: {selectedPath}");
                        return;
                    }

                    RhinoApp.WriteLine("Selected folder does not exist.");
                    return;
                }

                RhinoApp.WriteLine("Folder selection cancelled.");
            }
        }

        private static void HandlePreviewColor(LibrarySettings settings)
        {
            using (var gs = new GetString())
            {
                gs.SetCommandPrompt("Enter preview color as R,G,B (e.g., 255,118,9)");
                var current = settings.PreviewColor;
                // The current color is offered as the default in the same R,G,B form that
                // TryParseColor accepts.
                gs.SetDefaultString($"{current.R},{current.G},{current.B}");
                if (gs.Get() != GetResult.String)
                {
                    return;
                }

                var inputColor = gs.StringResult();
                if (string.IsNullOrWhiteSpace(inputColor))
                {
                    RhinoApp.WriteLine("No color entered.");
                    return;
                }

                if (!TryParseColor(inputColor, out var parsedColor))
                {
                    RhinoApp.WriteLine("Invalid color format. Use R,G,B with values 0-255 (e.g., 255,118,9).");
                    return;
                }

                settings.PreviewColor = parsedColor;
                RhinoApp.WriteLine($"Preview color set to: {parsedColor.R},{parsedColor.G},{parsedColor.B}");
            }
        }

        private static bool TryParseColor(string value, out Color color)
        {
            // The out value is set first, so callers always get a defined color even when this
            // returns false.
            color = Color.FromArgb(255, 118, 9);
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Commas, semicolons and spaces all act as separators, and empty pieces are dropped.
            // For example, "255, 118, 9" splits into "255", "118" and "9".
            var parts = value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Fewer than three parts fails, while any parts after the third are ignored; for
            // example, "10,20,30,40" parses as 10,20,30.
            if (parts.Length < 3)
            {
                return false;
            }

            // byte.TryParse enforces the 0-255 range, so "300,0,0" or "a,b,c" returns false. The
            // resulting color is fully opaque.
            if (byte.TryParse(parts[0].Trim(), out var r) &&
                byte.TryParse(parts[1].Trim(), out var g) &&
                byte.TryParse(parts[2].Trim(), out var b))
            {
                color = Color.FromArgb(r, g, b);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the required block count for a given selection mode.
        /// </summary>
        private static int GetRequiredCountForMode(BlockSelectionMode mode)
        {
            return BlockSelectionModeService.GetRequiredCountForMode(mode);
        }

        private static void AnimateSelectionIfNeeded(
            RhinoDoc doc,
            Brep brep,
            BlockSelectionMode selectionMode,
            List<ZalnoDor.Core.BlockInstanceInfo> selectedBlocks,
            SizeOption sizeOption,
            bool autoCamera)
        {
            BlockCameraAnimationService.AnimateSelectionIfNeeded(
                doc,
                brep,
                selectionMode,
                selectedBlocks,
                sizeOption,
                autoCamera,
                null);
        }

        /// <summary>
        /// ApplyBlockDataToDefinition is passed as the callback that the utility uses while it
        /// builds definitions from the library.
        /// </summary>
        private List<PairDefinitionInfo> BuildPairDefinitionsFromLibrary(
            RhinoDoc doc,
            List<ZalnoDor.Core.BlockInstanceInfo> blocks,
            BlockSelectionMode mode,
            SizeOption sizeOption)
        {
            return BlockPlacementUtilities.BuildPairDefinitionsFromLibrary(
                doc,
                blocks,
                mode,
                sizeOption,
                ApplyBlockDataToDefinition);
        }
        private static BoundingBox GetDefinitionBoundingBox(InstanceDefinition definition)
        {
            return BlockPlacementUtilities.Instance.GetDefinitionBoundingBox(definition);
        }

        private static Plane? TryGetMirrorPlane(Brep brep, Point3d firstPoint, Point3d secondPoint)
        {
            return BlockPlacementUtilities.TryGetMirrorPlane(brep, firstPoint, secondPoint);
        }
        /// <summary>
        /// There are two overloads. When a method group is passed as a delegate, the overload whose
        /// parameters match the delegate type the service expects is the one used.
        /// </summary>
        private InstanceDefinition LoadBlockDefinitionFromLibrary(RhinoDoc doc, string sizeToken)
        {
            return BlockDefinitionLoaderService.Instance.LoadBlockDefinitionFromLibrary(doc, sizeToken);
        }

        private InstanceDefinition LoadBlockDefinitionFromLibrary(RhinoDoc doc, string sizeToken, InstanceDefinition originalDefinition)
        {
            return BlockDefinitionLoaderService.Instance.LoadBlockDefinitionFromLibrary(doc, sizeToken, originalDefinition);
        }
        /// <summary>
        /// Handles common hotkeys for block placement.
        /// </summary>
        private void HandleCommonHotkey(
            Keys key,
            BlockPlacementConfig config,
            RhinoDoc doc,
            List<Guid> placedInstances,
            ref int placedCount)
        {
            // The basic service handler runs first; when it reports the key as handled, the
            // command-specific keys below are not checked.
            if (BlockHotkeyService.HandleBasicHotkey(key, config, doc, placedInstances, ref placedCount))
            {
                return;
            }

            switch (key)
            {
                case Keys.V:
                    // Starts a 250 ms window during which IsPlacementSuppressed returns true, and
                    // the placement service receives that check through
                    // TryGetBlockPlacementOnBrep.
                    _suppressPlacementUntilTick = Environment.TickCount + 250;
                    BlockHotkeyService.HandleDataPreviewHotkey(
                        config,
                        () =>
                        {
                            // The first callback removes preview objects before applying
                            // isolation; the second callback only clears the isolation.
                            RemovePreviewObjects(doc);
                            ApplyPreviewIsolation(doc);
                        },
                        () => ClearPreviewIsolation(doc));
                    break;

                case Keys.G:
                    // The G key does nothing while a single-block session has cleared the flag.
                    if (_allowSpaceHotkey)
                    {
                        BlockHotkeyService.HandleSpaceHotkey(config);
                    }
                    break;

                case Keys.M:
                    BlockHotkeyService.HandleMirrorHotkey(config);
                    break;

                case Keys.X:
                    BlockHotkeyService.HandleEdgeSnapHotkey(config);
                    break;
            }
        }

        private static void RemovePreviewObjects(RhinoDoc doc)
        {
            BlockDocumentService.RemovePreviewObjects(doc);
        }

        private void ApplyPreviewIsolation(RhinoDoc doc)
        {
            // The brep id is copied in on every apply, so the helper always uses the surface
            // picked in the current run.
            _previewIsolation.SelectedBrepId = _selectedBrepId;
            _previewIsolation.Apply(doc);
        }

        private void ClearPreviewIsolation(RhinoDoc doc)
        {
            _previewIsolation.Clear(doc);
        }

        private static void ApplyPlacementAttributes(RhinoDoc doc, Guid instanceId)
        {
            BlockAttributeService.ApplyPlacementAttributes(doc, instanceId);
        }

        private int RunSingleBlockPlacementSession(
            RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            PairDefinitionInfo pairInfo)
        {
            // The finally block restores the flag even if the session throws, so a failed
            // single-block run does not leave G disabled for later runs.
            _allowSpaceHotkey = false;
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
                    false,
                    false,
                    false);
            }
            finally
            {
                _allowSpaceHotkey = true;
            }
        }

        private int RunPairPlacementSession(
            RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            PairDefinitionInfo pairInfo)
        {
            // Unlike the single-block session, this one receives the mirror-plane callback and
            // enables showBlockDataBlockCurve.
            return BlockPlacementSessionService.RunPairPlacementSession(
                doc,
                brep,
                brepObject,
                pairInfo,
                TryGetBlockPlacementOnBrep,
                HandleCommonHotkey,
                ApplyPlacementAttributes,
                ApplyBlockDataToInstance,
                ApplyBlockDataToDefinition,
                TryGetMirrorPlane,
                showBlockDataBlockCurve: true);
        }

        private int RunMultiPairPlacementSession(
            RhinoDoc doc,
            Brep brep,
            RhinoObject brepObject,
            List<PairDefinitionInfo> pairDefinitions)
        {
            // The multi-pair session also receives the library loader and the bounding-box
            // callback, and lambdas that route its events and counter names to EventHub and
            // Metrics, each counter increasing by 1.
            return BlockPlacementSessionService.RunMultiPairPlacementSession(
                doc,
                brep,
                brepObject,
                pairDefinitions,
                TryGetBlockPlacementOnBrep,
                HandleCommonHotkey,
                ApplyPlacementAttributes,
                ApplyBlockDataToInstance,
                ApplyBlockDataToDefinition,
                TryGetMirrorPlane,
                LoadBlockDefinitionFromLibrary,
                GetDefinitionBoundingBox,
                evt => EventHub.Publish(evt),
                counterName => Metrics.IncrementCounter(counterName, 1),
                showBlockDataBlockCurve: true);
        }

        /// <summary>
        /// Adapts the session services' placement callback by adding the suppression check and the
        /// transform builder. Because every session receives this same instance method, the
        /// V-hotkey suppression window applies to whichever session is running.
        /// </summary>
        private bool TryGetBlockPlacementOnBrep(
            RhinoDoc doc,
            Brep brep,
            Func<InstanceDefinition> definitionProvider,
            string prompt,
            out Transform transform,
            out string error,
            BlockPlacementConfig config,
            Func<IReadOnlyList<Transform>> blockPreviewTransformsProvider)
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
            // Subtracting before comparing keeps the check correct when Environment.TickCount
            // wraps past int.MaxValue. For example, with the deadline set to now+250, the
            // difference is -250, so placement is suppressed; 250 ms later it is 0, so it is not.
            return Environment.TickCount - _suppressPlacementUntilTick < 0;
        }

        /// <summary>
        /// Forwards every argument unchanged to the transform service; it is handed to the
        /// placement service as a callback rather than called directly here.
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

        private static void ApplyBlockDataToDefinition(RhinoDoc doc, InstanceDefinition definition, string data)
        {
            BlockAttributeService.ApplyBlockDataToDefinition(doc, definition, data);
        }

        private static void ApplyBlockDataToInstance(RhinoDoc doc, Guid instanceId, string data)
        {
            BlockAttributeService.ApplyBlockDataToInstance(doc, instanceId, data);
        }
    }
}
