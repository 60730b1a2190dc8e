/*
 * Bundles the state a hotkey handler needs, and provides a single shared object that passes each
 * placement-session call straight to the static BlockPlacementSessionService methods. The shared
 * object holds no state besides its own lazily created instance, and each method returns the
 * static method's int unchanged. The delegate-based overloads let callers supply placement lookup,
 * hotkey handling, attribute application and block-data writing themselves. The pair overload with
 * delegates also passes a fixed true as an extra last argument that callers cannot set.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Display;
using ZalnoDor.Contracts;
using ZalnoDor.Core;
using ZalnoDor.Services;
using ZalnoDor.Services.Preview;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Context for hotkey handling during block placement.
    /// </summary>
    public sealed class HotkeyContext
    {
        public BlockPlacementConfig Config { get; set; }
        public RhinoDoc Document { get; set; }
        /// <summary>
        /// Every constructor leaves this non-null, and the third one substitutes an empty list when
        /// given null; the setter can still assign null afterwards.
        /// </summary>
        public System.Collections.Generic.List<Guid> PlacedInstances { get; set; }
        /// <summary>
        /// Nothing here keeps this in step with PlacedInstances.Count, so callers must update the
        /// two together.
        /// </summary>
        public int PlacedCount { get; set; }

        /// <summary>
        /// Leaves Config and Document null, so a handler using this context must set them before
        /// reading them.
        /// </summary>
        public HotkeyContext()
        {
            PlacedInstances = new System.Collections.Generic.List<Guid>();
        }

        public HotkeyContext(BlockPlacementConfig config, RhinoDoc doc)
        {
            Config = config;
            Document = doc;
            PlacedInstances = new System.Collections.Generic.List<Guid>();
        }

        /// <summary>
        /// The given list is stored by reference rather than copied, so ids added through the
        /// context are also visible to the caller's list.
        /// </summary>
        public HotkeyContext(BlockPlacementConfig config, RhinoDoc doc, System.Collections.Generic.List<Guid> placedInstances, int placedCount)
        {
            Config = config;
            Document = doc;
            PlacedInstances = placedInstances ?? new System.Collections.Generic.List<Guid>();
            PlacedCount = placedCount;
        }
    }

    /// <summary>
    /// Singleton implementation of IBlockPlacementSessionService that wraps the static BlockPlacementSessionService class.
    /// </summary>
    public sealed class BlockPlacementSessionServiceImpl : IBlockPlacementSessionService
    {
        /// <summary>
        /// ExecutionAndPublication lets only one thread run the factory, so concurrent first calls
        /// to Instance still create a single object.
        /// </summary>
        private static readonly Lazy<BlockPlacementSessionServiceImpl> _instance =
            new Lazy<BlockPlacementSessionServiceImpl>(() => new BlockPlacementSessionServiceImpl(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        public static BlockPlacementSessionServiceImpl Instance => _instance.Value;

        /// <summary>
        /// Private, so Instance is the only way to obtain this object.
        /// </summary>
        private BlockPlacementSessionServiceImpl()
        {
        }

        public int RunSingleBlockPlacementSession(PlacementSessionRequest request, PairDefinitionInfo pairInfo)
        {
            return BlockPlacementSessionService.RunSingleBlockPlacementSession(request, pairInfo);
        }
        public int RunPairPlacementSession(PlacementSessionRequest request, PairDefinitionInfo pairInfo)
        {
            return BlockPlacementSessionService.RunPairPlacementSession(request, pairInfo);
        }
        public int RunMultiPairPlacementSession(PlacementSessionRequest request, System.Collections.Generic.List<PairDefinitionInfo> pairDefinitions)
        {
            return BlockPlacementSessionService.RunMultiPairPlacementSession(request, pairDefinitions);
        }

        // Compatibility methods matching old signatures (used by callers)
        public int RunSingleBlockPlacementSession(RhinoDoc doc, Brep brep, RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            BlockPlacementSessionService.TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            BlockPlacementSessionService.HandleHotkeyDelegate handleHotkey,
            BlockPlacementSessionService.ApplyAttributesDelegate applyAttributes,
            BlockPlacementSessionService.ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            BlockPlacementSessionService.ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition)
        {
            return BlockPlacementSessionService.RunSingleBlockPlacementSession(
                doc, brep, brepObject, pairInfo, tryGetPlacement, handleHotkey, applyAttributes, applyBlockDataToInstance, applyBlockDataToDefinition);
        }

        /// <summary>
        /// The defaults (scale 1.0 on each axis, rotation and elevation 0.0, copyMode false) are
        /// passed through as given, and the existing transform and id lists are handed over without
        /// being checked or copied.
        /// </summary>
        public int RunEditBlockPlacementSession(RhinoDoc doc, Brep brep, RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            BlockPlacementSessionService.TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            BlockPlacementSessionService.HandleHotkeyDelegate handleHotkey,
            BlockPlacementSessionService.ApplyAttributesDelegate applyAttributes,
            BlockPlacementSessionService.ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            BlockPlacementSessionService.ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition,
            System.Collections.Generic.List<Transform> existingTransforms,
            System.Collections.Generic.List<Guid> existingInstanceIds,
            double initialScaleX = 1.0,
            double initialScaleY = 1.0,
            double initialScaleZ = 1.0,
            double initialRotation = 0.0,
            double initialElevation = 0.0,
            bool copyMode = false)
        {
            return BlockPlacementSessionService.RunEditBlockPlacementSession(
                doc, brep, brepObject, pairInfo, tryGetPlacement, handleHotkey, applyAttributes,
                applyBlockDataToInstance, applyBlockDataToDefinition, existingTransforms, existingInstanceIds,
                initialScaleX, initialScaleY, initialScaleZ, initialRotation, initialElevation, copyMode);
        }

        public int RunPairPlacementSession(RhinoDoc doc, Brep brep, RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            BlockPlacementSessionService.TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            BlockPlacementSessionService.HandleHotkeyDelegate handleHotkey,
            BlockPlacementSessionService.ApplyAttributesDelegate applyAttributes,
            BlockPlacementSessionService.ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            BlockPlacementSessionService.ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition,
            BlockPlacementSessionService.TryGetMirrorPlaneDelegate tryGetMirrorPlane)
        {
            // The final true is fixed here, so any call through this wrapper runs the static pair
            // session with that flag set.
            return BlockPlacementSessionService.RunPairPlacementSession(
                doc, brep, brepObject, pairInfo, tryGetPlacement, handleHotkey, applyAttributes,
                applyBlockDataToInstance, applyBlockDataToDefinition, tryGetMirrorPlane, true);
        }
    }
}
