/*
 * Declares the entry points that run interactive placement sessions, as implemented by
 * BlockPlacementSessionServiceImpl. The request-based methods run a single block, a pair, or
 * several pairs. The compatibility overloads instead take a document, brep, brep object and
 * caller-supplied delegates for finding a placement, handling hotkeys, applying attributes and
 * writing block data to instances and definitions. Each returns an int from the session.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using ZalnoDor.Core;
using ZalnoDor.Services;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Interface for block placement session service.
    /// </summary>
    public interface IBlockPlacementSessionService
    {
        /// <summary>
        /// Takes a request object plus one pair definition.
        /// </summary>
        int RunSingleBlockPlacementSession(PlacementSessionRequest request, PairDefinitionInfo pairInfo);
        int RunPairPlacementSession(PlacementSessionRequest request, PairDefinitionInfo pairInfo);
        /// <summary>
        /// Takes a list of pair definitions instead of a single one.
        /// </summary>
        int RunMultiPairPlacementSession(PlacementSessionRequest request, System.Collections.Generic.List<PairDefinitionInfo> pairDefinitions);

        // Compatibility methods
        int RunSingleBlockPlacementSession(RhinoDoc doc, Brep brep, RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            BlockPlacementSessionService.TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            BlockPlacementSessionService.HandleHotkeyDelegate handleHotkey,
            BlockPlacementSessionService.ApplyAttributesDelegate applyAttributes,
            BlockPlacementSessionService.ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            BlockPlacementSessionService.ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition);

        /// <summary>
        /// Takes the transforms and ids of existing placements to edit. The optional scale,
        /// rotation, elevation and copyMode values default to 1.0, 0.0 and false.
        /// </summary>
        int RunEditBlockPlacementSession(RhinoDoc doc, Brep brep, RhinoObject brepObject,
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
            bool copyMode = false);

        /// <summary>
        /// Adds a mirror-plane delegate to the single-block delegate set.
        /// </summary>
        int RunPairPlacementSession(RhinoDoc doc, Brep brep, RhinoObject brepObject,
            PairDefinitionInfo pairInfo,
            BlockPlacementSessionService.TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            BlockPlacementSessionService.HandleHotkeyDelegate handleHotkey,
            BlockPlacementSessionService.ApplyAttributesDelegate applyAttributes,
            BlockPlacementSessionService.ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            BlockPlacementSessionService.ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition,
            BlockPlacementSessionService.TryGetMirrorPlaneDelegate tryGetMirrorPlane);
    }
}
