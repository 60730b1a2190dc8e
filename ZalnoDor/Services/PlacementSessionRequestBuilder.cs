/*
 * Packs what a placement session takes into a PlacementSessionRequest. That means eight required
 * collaborators (document, target brep, its RhinoObject and five delegates), null-checked on
 * construction, plus five optional dependencies that vary by placement mode.
 * PlacementSessionRequestBuilder takes the required values up front and lets callers chain With
 * calls for the optional ones, and Build copies everything into a new request. The request's
 * ValidateForPairMode and ValidateForMultiPairMode report whether the optional delegates a mode
 * requires are present; nothing checks them at build time.
 */
using System;
using ZalnoDor.Contracts;
using ZalnoDor.Core.Logging;
using ZalnoDor.Enhancements;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Aggregates the parameters required by <see cref="BlockPlacementSessionService.Begin"/> into a single request object.
    /// </summary>
    public sealed class PlacementSessionRequest
    {
        /// <summary>
        /// Required members are get-only, set once in the constructor and non-null afterwards.
        /// </summary>
        public RhinoDoc Document { get; }
        public Brep TargetBrep { get; }
        public RhinoObject BrepObject { get; }
        public BlockPlacementSessionService.TryGetBlockPlacementOnBrepDelegate TryGetPlacement { get; }
        public BlockPlacementSessionService.HandleHotkeyDelegate HandleHotkey { get; }
        public BlockPlacementSessionService.ApplyAttributesDelegate ApplyAttributes { get; }
        public BlockPlacementSessionService.ApplyBlockDataToInstanceDelegate ApplyBlockDataToInstance { get; }
        public BlockPlacementSessionService.ApplyBlockDataToDefinitionDelegate ApplyBlockDataToDefinition { get; }

        // Optional fields per mode:
        public BlockPlacementSessionService.TryGetMirrorPlaneDelegate TryGetMirrorPlane { get; set; }
        /// <summary>
        /// Like TryGetMirrorPlane, these stay null unless set; the setters are public, so a request
        /// can still be changed after Build.
        /// </summary>
        public BlockPlacementSessionService.LoadBlockDefinitionFromLibraryDelegate LoadBlockDefinition { get; set; }
        /// <summary>
        /// Needed, together with the loader and the mirror plane, for multi-pair mode.
        /// </summary>
        public Func<InstanceDefinition, BoundingBox> GetDefinitionBoundingBox { get; set; }
        /// <summary>
        /// Neither this nor IncrementCounter is checked by either validation method, so consumers
        /// may find them null.
        /// </summary>
        public Action<BlockPlacedEvent> PublishBlockPlacedEvent { get; set; }
        public Action<string> IncrementCounter { get; set; }

        public PlacementSessionRequest(
            RhinoDoc document,
            Brep targetBrep,
            RhinoObject brepObject,
            BlockPlacementSessionService.TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            BlockPlacementSessionService.HandleHotkeyDelegate handleHotkey,
            BlockPlacementSessionService.ApplyAttributesDelegate applyAttributes,
            BlockPlacementSessionService.ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            BlockPlacementSessionService.ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition)
        {
            // Each required argument throws ArgumentNullException naming its parameter, so a
            // request with a missing required member cannot be constructed.
            Document = document ?? throw new ArgumentNullException(nameof(document));
            TargetBrep = targetBrep ?? throw new ArgumentNullException(nameof(targetBrep));
            BrepObject = brepObject ?? throw new ArgumentNullException(nameof(brepObject));
            TryGetPlacement = tryGetPlacement ?? throw new ArgumentNullException(nameof(tryGetPlacement));
            HandleHotkey = handleHotkey ?? throw new ArgumentNullException(nameof(handleHotkey));
            ApplyAttributes = applyAttributes ?? throw new ArgumentNullException(nameof(applyAttributes));
            ApplyBlockDataToInstance = applyBlockDataToInstance ?? throw new ArgumentNullException(nameof(applyBlockDataToInstance));
            ApplyBlockDataToDefinition = applyBlockDataToDefinition ?? throw new ArgumentNullException(nameof(applyBlockDataToDefinition));
        }

        /// <summary>
        /// Pair mode needs only the mirror-plane delegate.
        /// </summary>
        public bool ValidateForPairMode()
        {
            return TryGetMirrorPlane != null;
        }

        /// <summary>
        /// Multi-pair mode adds the block-definition loader and the bounding-box getter to pair
        /// mode's requirement, so a request passing this check also passes ValidateForPairMode.
        /// </summary>
        public bool ValidateForMultiPairMode()
        {
            return TryGetMirrorPlane != null && LoadBlockDefinition != null && GetDefinitionBoundingBox != null;
        }
    }

    /// <summary>
    /// Builder that fluently collects optional dependencies into a <see cref="PlacementSessionRequest"/>.
    /// </summary>
    public sealed class PlacementSessionRequestBuilder
    {
        /// <summary>
        /// Required values are captured once and are readonly; only the optional fields below can
        /// change between Build calls.
        /// </summary>
        private readonly RhinoDoc _document;
        private readonly Brep _targetBrep;
        private readonly RhinoObject _brepObject;
        private readonly BlockPlacementSessionService.TryGetBlockPlacementOnBrepDelegate _tryGetPlacement;
        private readonly BlockPlacementSessionService.HandleHotkeyDelegate _handleHotkey;
        private readonly BlockPlacementSessionService.ApplyAttributesDelegate _applyAttributes;
        private readonly BlockPlacementSessionService.ApplyBlockDataToInstanceDelegate _applyBlockDataToInstance;
        private readonly BlockPlacementSessionService.ApplyBlockDataToDefinitionDelegate _applyBlockDataToDefinition;

        /// <summary>
        /// Optional dependencies start null; each With method overwrites its field, and passing
        /// null clears it.
        /// </summary>
        private BlockPlacementSessionService.TryGetMirrorPlaneDelegate _tryGetMirrorPlane;
        private BlockPlacementSessionService.LoadBlockDefinitionFromLibraryDelegate _loadBlockDefinition;
        private Func<InstanceDefinition, BoundingBox> _getDefinitionBoundingBox;
        private Action<BlockPlacedEvent> _publishBlockPlacedEvent;
        private Action<string> _incrementCounter;

        public PlacementSessionRequestBuilder(
            RhinoDoc document,
            Brep targetBrep,
            RhinoObject brepObject,
            BlockPlacementSessionService.TryGetBlockPlacementOnBrepDelegate tryGetPlacement,
            BlockPlacementSessionService.HandleHotkeyDelegate handleHotkey,
            BlockPlacementSessionService.ApplyAttributesDelegate applyAttributes,
            BlockPlacementSessionService.ApplyBlockDataToInstanceDelegate applyBlockDataToInstance,
            BlockPlacementSessionService.ApplyBlockDataToDefinitionDelegate applyBlockDataToDefinition)
        {
            // Bad required input fails when the builder is created, before any With calls, so the
            // constructor checks inside Build never throw.
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _targetBrep = targetBrep ?? throw new ArgumentNullException(nameof(targetBrep));
            _brepObject = brepObject ?? throw new ArgumentNullException(nameof(brepObject));
            _tryGetPlacement = tryGetPlacement ?? throw new ArgumentNullException(nameof(tryGetPlacement));
            _handleHotkey = handleHotkey ?? throw new ArgumentNullException(nameof(handleHotkey));
            _applyAttributes = applyAttributes ?? throw new ArgumentNullException(nameof(applyAttributes));
            _applyBlockDataToInstance = applyBlockDataToInstance ?? throw new ArgumentNullException(nameof(applyBlockDataToInstance));
            _applyBlockDataToDefinition = applyBlockDataToDefinition ?? throw new ArgumentNullException(nameof(applyBlockDataToDefinition));
        }

        /// <summary>
        /// Returns the same builder instance so the With calls can be chained in any order.
        /// </summary>
        public PlacementSessionRequestBuilder WithMirrorPlane(BlockPlacementSessionService.TryGetMirrorPlaneDelegate tryGetMirrorPlane)
        {
            _tryGetMirrorPlane = tryGetMirrorPlane;
            return this;
        }

        public PlacementSessionRequestBuilder WithBlockDefinitionLoader(BlockPlacementSessionService.LoadBlockDefinitionFromLibraryDelegate loadBlockDefinition)
        {
            _loadBlockDefinition = loadBlockDefinition;
            return this;
        }

        public PlacementSessionRequestBuilder WithBoundingBoxGetter(Func<InstanceDefinition, BoundingBox> getDefinitionBoundingBox)
        {
            _getDefinitionBoundingBox = getDefinitionBoundingBox;
            return this;
        }

        public PlacementSessionRequestBuilder WithEventPublisher(Action<BlockPlacedEvent> publishBlockPlacedEvent)
        {
            _publishBlockPlacedEvent = publishBlockPlacedEvent;
            return this;
        }

        public PlacementSessionRequestBuilder WithMetricsCounter(Action<string> incrementCounter)
        {
            _incrementCounter = incrementCounter;
            return this;
        }

        /// <summary>
        /// Each call creates a new request from the builder's current fields; later With calls do
        /// not affect requests already built, though all of them share the same document and
        /// delegate references.
        /// </summary>
        public PlacementSessionRequest Build()
        {
            // Optional values are assigned through the object initializer after the constructor
            // has run its null checks.
            return new PlacementSessionRequest(
                _document,
                _targetBrep,
                _brepObject,
                _tryGetPlacement,
                _handleHotkey,
                _applyAttributes,
                _applyBlockDataToInstance,
                _applyBlockDataToDefinition)
            {
                TryGetMirrorPlane = _tryGetMirrorPlane,
                LoadBlockDefinition = _loadBlockDefinition,
                GetDefinitionBoundingBox = _getDefinitionBoundingBox,
                PublishBlockPlacedEvent = _publishBlockPlacedEvent,
                IncrementCounter = _incrementCounter
            };
        }
    }
}
