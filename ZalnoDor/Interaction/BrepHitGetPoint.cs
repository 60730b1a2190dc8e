/*
 * Runs an interactive point pick over one Brep that previews a block instance at the spot under
 * the cursor, oriented by the surface normal or an aligned edge and adjusted by rotation, scale,
 * elevation and flip settings read from a shared config. Each mouse move casts a ray at the Brep,
 * narrows later shots to a cached per-face Brep, turns the hit into a placement transform, and
 * pushes that transform to the block preview and an optional mirrored preview. When block data
 * curves exist and a space requirement is set, the transform is measured against the placed
 * transforms from a provider and pushed away from any that are too close, or held at the last
 * accepted position. Each dynamic draw then paints the edge indicator, a toast, the data curves
 * and distance labels from that stored state. Both handlers first poll the definition provider, so
 * a changed definition resets every geometry cache before anything is computed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalnoDor.Core;
using ZalnoDor.Core.Logging;
using ZalnoDor.Services;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Runtime;
using BlockDataRecord = ZalnoDor.Services.BlockDataRecord;

namespace ZalnoDor.Interaction
{
    /// <summary>
    /// Subclass of GetPoint whose OnMouseMove and OnDynamicDraw overrides own all per-pick state;
    /// callers read the outcome through TryGetLastHit, TryGetLastTransform, MinDistanceToPlaced and
    /// IsPlacementBlocked, and Dispose removes the config subscription and frees cached geometry.
    /// </summary>
    public sealed class BrepHitGetPoint : GetPoint
    {
        private const string BlockDataKey = "_bb_data";
        /// <summary>
        /// Prefix on block data text; EnsureBlockDataGeometry strips it, Base64-decodes the
        /// remainder and reads the bytes as UTF-8, while text without it is parsed as is.
        /// </summary>
        private const string BlockDataMarker = "BB64:";
        /// <summary>
        /// Upper bound on cached face Breps; adding a seventh distinct face evicts the least
        /// recently used one.
        /// </summary>
        private const int FaceCacheSize = 6;
        private readonly RhinoDoc _doc;
        private readonly Brep _brep;
        /// <summary>
        /// Polled by SyncDefinition on every mouse move and draw; after the constructor it is not
        /// null, because a null argument becomes a provider returning null.
        /// </summary>
        private readonly Func<InstanceDefinition> _definitionProvider;
        /// <summary>
        /// Definition both previews currently show; it can stay null until the provider first
        /// returns one.
        /// </summary>
        private InstanceDefinition _currentDefinition;
        private readonly BlockPlacementConfig _config;
        private readonly BlockPreviewHelper _preview;
        private readonly BlockPreviewHelper _mirrorPreview;
        /// <summary>
        /// Kept in a field so Dispose can unsubscribe the same delegate instance it subscribed.
        /// </summary>
        private readonly Action _configChangedHandler;
        /// <summary>
        /// Supplies the transforms of already placed blocks; the image of the world origin under
        /// each one is taken as that block's base point in all distance math.
        /// </summary>
        private readonly Func<IReadOnlyList<Transform>> _blockPreviewTransformsProvider;
        /// <summary>
        /// Geometry built from the definition's block data records, in definition space; it is
        /// moved by a transform only when drawn.
        /// </summary>
        private List<GeometryBase> _blockDataGeometry;
        private List<BlockDataRecord> _blockDataRecords;
        /// <summary>
        /// Curve joined from the records named Orient; when present it is the base curve for every
        /// gap, flee and distance indicator calculation.
        /// </summary>
        private Curve _blockDataOrientCurve;
        /// <summary>
        /// Circle named Block; it serves as the base curve only when no orient curve exists, and
        /// the data preview draws it at each placed transform.
        /// </summary>
        private Curve _blockDataBlockCurve;
        private BoundingBox _blockDataDefinitionBounds;
        /// <summary>
        /// Face whose preview Brep sits in _lastFaceBrep, or -1 when later shots must go to the
        /// whole Brep.
        /// </summary>
        private int _lastFaceIndex;
        /// <summary>
        /// Per-face Brep from the LRU cache; consecutive moves over the same face are tested
        /// against it before falling back to the whole Brep.
        /// </summary>
        private Brep _lastFaceBrep;

        /// <summary>
        /// LRU cache for face preview Breps; evicts least recently used entry when full.
        /// Uses LinkedList + dictionary node for O(1) move-to-front on cache hit.
        /// </summary>
        private readonly Dictionary<int, Brep> _facePreviewCache;
        /// <summary>
        /// Recency order of cached face indices: the front holds the most recently used face and
        /// the back is evicted first.
        /// </summary>
        private readonly LinkedList<int> _facePreviewLru;
        private readonly Dictionary<int, LinkedListNode<int>> _faceCacheNodes;

        // Distance indicator caching
        private Curve _cachedCurrentDistanceCurve;
        /// <summary>
        /// Definition index the block data fields were built for; -1 forces a reload on the next
        /// EnsureBlockDataGeometry call.
        /// </summary>
        private int _blockDataDefinitionIndex = -1;
        /// <summary>
        /// Transform the single cached current curve was built for; Unset means no curve has been
        /// built yet.
        /// </summary>
        private Transform _cachedCurrentTransformForDistance = Transform.Unset;
        /// <summary>
        /// Base curve moved to each placed transform, keyed by transform value; entries stay until
        /// the definition changes or the object is disposed.
        /// </summary>
        private readonly Dictionary<Transform, Curve> _cachedPlacedDistanceCurves = new Dictionary<Transform, Curve>();
        private List<GeometryBase> _cachedTransformedBlockData;
        private Transform _cachedBlockDataTransform = Transform.Unset;
        /// <summary>
        /// Transformed duplicates of data preview geometry for stable transforms such as placed
        /// blocks; the current and mirror transforms are not stored here, because
        /// DrawBlockDataGeometryCached treats them as transient.
        /// </summary>
        private readonly Dictionary<Transform, List<GeometryBase>> _cachedTransformedGeometryByXform = new Dictionary<Transform, List<GeometryBase>>();
        /// <summary>
        /// One-element list wrapping the orient curve so it can go through the list-based drawing
        /// path without allocating a list per frame.
        /// </summary>
        private List<GeometryBase> _singleOrientCurveList;
        private List<GeometryBase> _singleBlockCurveList;

        // Cached state for expensive recomputations
        private BrepRayHit _lastHit;
        /// <summary>
        /// When false, _lastHit must be ignored even though the field still holds an older hit.
        /// </summary>
        private bool _hasLastHit;
        /// <summary>
        /// Placement transform the block preview shows; it changes only through
        /// UpdateTransformFromHit.
        /// </summary>
        private Transform _lastTransform;
        private Transform _lastMirrorTransform;
        private bool _hasLastTransform;
        private bool _hasLastMirrorTransform;
        /// <summary>
        /// Cursor position of the last processed move; used to skip repeated moves at the same
        /// pixel and to place the toast text.
        /// </summary>
        private System.Drawing.Point _lastWindowPoint;
        private bool _hasLastWindowPoint;
        private Line _edgeIndicator;
        private bool _hasEdgeIndicator;
        /// <summary>
        /// Smallest signed gap from the current transform to any counted placed block;
        /// double.MaxValue when nothing is placed or no base curve exists.
        /// </summary>
        private double _minDistanceToPlaced = double.MaxValue;
        /// <summary>
        /// Last transform that was accepted for display; a failed flee leaves the preview at this
        /// position instead of showing an overlapping one.
        /// </summary>
        private Transform _lastValidTransform = Transform.Unset;
        private bool _hasLastValidTransform;
        
        // Colors for distance rendering
        private static readonly System.Drawing.Color DistanceLineColor = System.Drawing.Color.FromArgb(200, 100, 200, 255);
        private static readonly System.Drawing.Color DistanceTextColor = System.Drawing.Color.FromArgb(255, 255, 255, 200);
        /// <summary>
        /// Warning colors mark gaps smaller than the minimum safe space in the distance labels.
        /// </summary>
        private static readonly System.Drawing.Color WarningLineColor = System.Drawing.Color.FromArgb(220, 255, 120, 80);
        private static readonly System.Drawing.Color WarningTextColor = System.Drawing.Color.FromArgb(255, 255, 180, 120);
        // Distance rendering colors (slightly dimmed for indicators)
        private static readonly System.Drawing.Color DimmedLineColor = System.Drawing.Color.FromArgb(150, 100, 200, 255);
        /// <summary>
        /// Dimmed colors are used by the consecutive-pair distance drawing, which labels in smaller
        /// text.
        /// </summary>
        private static readonly System.Drawing.Color DimmedTextColor = System.Drawing.Color.FromArgb(180, 255, 255, 200);
        // Edge indicator color
        private static readonly System.Drawing.Color EdgeIndicatorColor = System.Drawing.Color.FromArgb(230, 255, 230, 200);
        
        /// <summary>
        /// Throws for a null document, Brep or config and for an invalid Brep; a null definition
        /// provider or transform provider is replaced with one returning null or an empty list.
        /// </summary>
        public BrepHitGetPoint(RhinoDoc doc, Brep brep, Func<InstanceDefinition> definitionProvider, BlockPlacementConfig config, Func<IReadOnlyList<Transform>> blockPreviewTransformsProvider)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (brep == null) throw new ArgumentNullException(nameof(brep));
            if (!brep.IsValid) throw new ArgumentException("Brep must be valid", nameof(brep));
            if (config == null) throw new ArgumentNullException(nameof(config));

            _doc = doc;
            _brep = brep;
            _definitionProvider = definitionProvider ?? (() => null);
            // A throwing provider is logged and yields null here, so both preview helpers can
            // start without a definition.
            _currentDefinition = SafeInvokeDefinitionProvider();
            _config = config;
            _preview = new BlockPreviewHelper(doc, _currentDefinition);
            _mirrorPreview = new BlockPreviewHelper(doc, _currentDefinition);
            _blockPreviewTransformsProvider = blockPreviewTransformsProvider ?? (() => Array.Empty<Transform>());
            // Recomputes the transform and preview from the stored hit whenever a config value
            // changes, so edits to rotation, scale or mirroring show without moving the mouse;
            // before the first valid hit it does nothing.
            _configChangedHandler = () =>
            {
                if (_hasLastHit)
                {
                    UpdateTransformFromHit(_lastHit);
                    UpdatePreviewFromLastTransform();
                    SafeRedraw();
                }
            };
            // The subscription keeps a reference to this object through the lambda; Dispose
            // removes it.
            _config.Changed += _configChangedHandler;
            _lastFaceIndex = -1;
            _lastFaceBrep = null;
            _facePreviewCache = new Dictionary<int, Brep>();
            _facePreviewLru = new LinkedList<int>();
            _faceCacheNodes = new Dictionary<int, LinkedListNode<int>>();
            _lastHit = BrepRayHit.Invalid;
            _hasLastHit = false;
            _lastTransform = Transform.Identity;
            _lastMirrorTransform = Transform.Identity;
            _hasLastTransform = false;
            _hasLastMirrorTransform = false;
            _hasLastWindowPoint = false;
            _edgeIndicator = Line.Unset;
            _hasEdgeIndicator = false;
        }

        /// <summary>
        /// Returns true if a valid B-Rep hit was computed during the last preview (mouse-move) pass.
        /// </summary>
        public bool TryGetLastHit(out BrepRayHit hit)
        {
            // The stored hit is copied out even when the result is false, so callers should use it
            // only on true.
            hit = _lastHit;
            return _hasLastHit && hit.IsValid;
        }

        /// <summary>
        /// Returns true if a valid transform (including roll/pitch/scale) was computed during the last preview pass.
        /// </summary>
        public bool TryGetLastTransform(out Transform transform)
        {
            // Reflects whichever transform UpdateTransformFromHit accepted, which after a failed
            // flee is still the earlier accepted position.
            transform = _lastTransform;
            return _hasLastTransform && transform.IsValid;
        }

        /// <summary>
        /// Gets the minimum distance between the current placement point and all placed blocks.
        /// Returns double.MaxValue if no placed blocks exist.
        /// </summary>
        public double MinDistanceToPlaced => _minDistanceToPlaced;

        /// <summary>
        /// Returns true if placement is blocked because the current distance to a placed block is less than the configured space requirement.
        /// </summary>
        public bool IsPlacementBlocked
        {
            get
            {
                if (!_config.Space.HasValue) return false;
                // With Space 2.0 the threshold is 1.999: a gap of 1.9985 blocks placement and
                // 1.9995 does not; with nothing placed the distance is double.MaxValue and never
                // blocks.
                return _minDistanceToPlaced < _config.Space.Value - 0.001;
            }
        }

        /// <summary>
        /// Wraps the definition provider so a throwing provider logs the error and yields null
        /// instead of aborting construction.
        /// </summary>
        private InstanceDefinition SafeInvokeDefinitionProvider()
        {
            try
            {
                return _definitionProvider?.Invoke();
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Definition provider failed", ex);
                return null;
            }
        }
 
        /// <summary>
        /// Called after every hit update; a failure is logged and ignored, so the transform and
        /// previews already computed stay.
        /// </summary>
        private void SafeSetBasePoint(Point3d point, bool onMouseUp)
        {
            try
            {
                SetBasePoint(point, onMouseUp);
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("SetBasePoint failed", ex);
            }
        }

        /// <summary>
        /// Returns an empty list when the provider throws or returns null, so callers can test
        /// Count without catching.
        /// </summary>
        private IReadOnlyList<Transform> SafeGetPreviewTransforms()
        {
            try
            {
                return _blockPreviewTransformsProvider?.Invoke() ?? Array.Empty<Transform>();
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Preview transforms provider failed", ex);
                return Array.Empty<Transform>();
            }
        }

        /// <summary>
        /// Stricter than Transform.IsValid alone: each of the 16 matrix entries is also checked for
        /// NaN and infinity.
        /// </summary>
        private static bool IsTransformValid(Transform xform)
        {
            if (!xform.IsValid) return false;
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    double v = xform[r, c];
                    if (double.IsNaN(v) || double.IsInfinity(v)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Redraws all views of the document; failures are logged so a draw problem cannot end the
        /// pick.
        /// </summary>
        private void SafeRedraw()
        {
            try
            {
                _doc.Views?.Redraw();
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("View redraw failed", ex);
            }
        }

        /// <summary>
        /// Resolves the cursor to a surface point in tiers: a ray at the whole Brep, then a ray at
        /// the cached face Brep, then the closest point on that face Brep, then the closest point
        /// on the whole Brep. Every tier that finds a point runs the same pipeline: mirror plane,
        /// transform, previews, base point. Finding nothing clears all state, and any exception is
        /// logged and clears hit, transform and previews.
        /// </summary>
        protected override void OnMouseMove(GetPointMouseEventArgs e)
        {
            try
            {
                // Polled first so a definition switched between moves resets caches before any
                // transform is built.
                SyncDefinition();

                // Without a viewport no ray can be cast, so all hit state is dropped and both
                // previews are hidden.
                if (e == null || e.Viewport == null)
                {
                    _lastFaceIndex = -1;
                    _lastFaceBrep = null;
                    _hasLastHit = false;
                    _hasLastTransform = false;
                    _preview.Hide();
                    _mirrorPreview.Hide();
                    base.OnMouseMove(e!);
                    return;
                }

                // Skip re-entrant processing if mouse hasn't moved (prevents re-entrant OnDynamicDraw)
                var windowPoint = e.WindowPoint;
                if (_hasLastWindowPoint && windowPoint == _lastWindowPoint && _hasLastHit)
                {
                    // Mouse hasn't moved, skip re-processing but allow draw to update
                    base.OnMouseMove(e);
                    return;
                }
                _lastWindowPoint = windowPoint;
                _hasLastWindowPoint = true;

                // The whole-Brep hit yields a face index only when its component is a BrepFace
                // whose index lies inside the face range.
                var hitResult = BrepHitTest.ViewportRayShoot(e.Viewport, windowPoint, _brep);
                bool hadWholeBrepHit = hitResult.Success;
                BrepRayHit primaryHit = hadWholeBrepHit ? hitResult.Value : BrepRayHit.Invalid;
                int primaryFaceIndex = -1;
                if (hadWholeBrepHit && primaryHit.IsValid)
                {
                    var comp = primaryHit.ComponentIndex;
                    if (comp.ComponentIndexType == ComponentIndexType.BrepFace &&
                        comp.Index >= 0 && comp.Index < _brep.Faces.Count)
                        primaryFaceIndex = comp.Index;
                }

                // A face other than the cached one is under the cursor: its face Brep replaces the
                // cached one and the ray is cast again at that face Brep alone.
                if (primaryFaceIndex >= 0 && primaryFaceIndex != _lastFaceIndex)
                {
                    _lastFaceIndex = primaryFaceIndex;
                    var face = _brep.Faces[primaryFaceIndex];
                    _lastFaceBrep = GetOrCreateFacePreviewBrep(primaryFaceIndex, face);
                    if (_lastFaceBrep != null)
                    {
                        var faceResult = BrepHitTest.ViewportRayShoot(e.Viewport, windowPoint, _lastFaceBrep);
                        // If the ray misses the face Brep, the whole-Brep hit is used instead.
                        BrepRayHit faceHit = faceResult.Success ? faceResult.Value : primaryHit;
                        _lastHit = faceHit;
                        _hasLastHit = faceHit.IsValid;
                        if (_hasLastHit)
                        {
                            UpdateMirrorPlane();
                            UpdateTransformFromHit(faceHit);
                            UpdatePreviewFromLastTransform();
                            // Set after the transform, so the pick's base point follows the
                            // surface point that the preview is placed on.
                            SafeSetBasePoint(faceHit.Point, false);
                        }
                        else
                        {
                            _hasLastTransform = false;
                            _preview.Hide();
                            _mirrorPreview.Hide();
                            SafeSetBasePoint(Point3d.Unset, false);
                        }
                        base.OnMouseMove(e);
                        return;
                    }
                    // No face Brep could be built, so the whole-Brep hit is used directly while
                    // the face index stays recorded.
                    _lastHit = primaryHit;
                    _hasLastHit = primaryHit.IsValid;
                    if (_hasLastHit)
                    {
                        UpdateMirrorPlane();
                        UpdateTransformFromHit(primaryHit);
                        UpdatePreviewFromLastTransform();
                        SafeSetBasePoint(primaryHit.Point, false);
                    }
                    else
                    {
                        _hasLastTransform = false;
                        _preview.Hide();
                        _mirrorPreview.Hide();
                        SafeSetBasePoint(Point3d.Unset, false);
                    }
                    base.OnMouseMove(e);
                    return;
                }

                // Reached when the face is unchanged or the whole-Brep ray missed; the cached face
                // Brep is tried first, so moves near its border can still resolve to that face.
                if (_lastFaceBrep != null)
                {
                    var faceHitResult = BrepHitTest.ViewportRayShoot(e.Viewport, windowPoint, _lastFaceBrep);
                    if (faceHitResult.Success)
                    {
                        var faceHit = faceHitResult.Value;
                        _lastHit = faceHit;
                        _hasLastHit = faceHit.IsValid;
                        if (_hasLastHit)
                        {
                            UpdateMirrorPlane();
                            UpdateTransformFromHit(faceHit);
                            UpdatePreviewFromLastTransform();
                            SafeSetBasePoint(faceHit.Point, false);
                        }
                        else
                        {
                            _hasLastTransform = false;
                            _preview.Hide();
                            _mirrorPreview.Hide();
                            SafeSetBasePoint(Point3d.Unset, false);
                        }
                        base.OnMouseMove(e);
                        return;
                    }
                    // The ray missed the face Brep, so the closest point on it to the cursor is
                    // used; the hit flag is set to true directly because validity was just
                    // checked.
                    var wholeBrepHit = BrepGeometryService.TryGetClosestPointOnBrep(e.Viewport, windowPoint, _lastFaceBrep);
                    if (wholeBrepHit != null && wholeBrepHit.IsValid)
                    {
                        _lastHit = wholeBrepHit;
                        _hasLastHit = true;
                        UpdateMirrorPlane();
                        UpdateTransformFromHit(wholeBrepHit);
                        UpdatePreviewFromLastTransform();
                        SafeSetBasePoint(wholeBrepHit.Point, false);
                        base.OnMouseMove(e);
                        return;
                    }
                }

                // Last resort: closest point on the whole Brep. If it lies on a face, that face's
                // Brep becomes the cached target for the next move; otherwise the face target is
                // cleared.
                var brepClosest = BrepGeometryService.TryGetClosestPointOnBrep(e.Viewport, windowPoint, _brep);
                if (brepClosest != null && brepClosest.IsValid)
                {
                    var comp = brepClosest.ComponentIndex;
                    if (comp.ComponentIndexType == ComponentIndexType.BrepFace &&
                        comp.Index >= 0 && comp.Index < _brep.Faces.Count)
                    {
                        if (_lastFaceIndex != comp.Index)
                        {
                            _lastFaceIndex = comp.Index;
                            var face = _brep.Faces[comp.Index];
                            _lastFaceBrep = GetOrCreateFacePreviewBrep(comp.Index, face);
                        }
                    }
                    else
                    {
                        _lastFaceIndex = -1;
                        _lastFaceBrep = null;
                    }
                    _lastHit = brepClosest;
                    _hasLastHit = brepClosest.IsValid;
                    if (_hasLastHit)
                    {
                        UpdateMirrorPlane();
                        UpdateTransformFromHit(brepClosest);
                        UpdatePreviewFromLastTransform();
                        SafeSetBasePoint(brepClosest.Point, false);
                    }
                    else
                    {
                        _hasLastTransform = false;
                        _preview.Hide();
                        _mirrorPreview.Hide();
                        SafeSetBasePoint(Point3d.Unset, false);
                    }
                    base.OnMouseMove(e);
                    return;
                }

                // Nothing under or near the cursor: hit, transform, face cache, previews and edge
                // indicator are all cleared and the base point unset, and control falls through to
                // the base call below.
                _lastFaceIndex = -1;
                _lastFaceBrep = null;
                _hasLastHit = false;
                _hasLastTransform = false;
                _facePreviewCache.Clear();
                _facePreviewLru.Clear();
                _faceCacheNodes.Clear();
                _preview.Hide();
                _mirrorPreview.Hide();
                _edgeIndicator = Line.Unset; // Hide edge indicator when no valid hit
                _hasEdgeIndicator = false;
                SafeSetBasePoint(Point3d.Unset, false);
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("BrepHitGetPoint.OnMouseMove failed", ex);
                _lastFaceIndex = -1;
                _lastFaceBrep = null;
                _hasLastHit = false;
                _hasLastTransform = false;
                _preview.Hide();
                _mirrorPreview.Hide();
                _edgeIndicator = Line.Unset; // Hide edge indicator on error
                _hasEdgeIndicator = false;
            }

            // Reached after the no-hit path and after an exception; every other path calls the
            // base itself and returns early.
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Draws from state computed in OnMouseMove, apart from re-syncing the definition; any
        /// drawing failure is logged and the base draw still runs.
        /// </summary>
        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            try
            {
                SyncDefinition();

                // Draw edge snap indicator line
                if (_config.EdgeSnapEnabled && _hasEdgeIndicator && _edgeIndicator.IsValid)
                {
                    e.Display.DrawLine(_edgeIndicator, EdgeIndicatorColor, 2);
                }

                // Draw toast if active
                var toast = PreviewToastService.GetMessageIfActive();
                if (toast != null)
                {
                    // The toast sits 24 pixels below the last cursor position, e.g. at (300, 224)
                    // for a cursor at (300, 200), or at (20, 40) before any move was processed.
                    var pos = _hasLastWindowPoint
                        ? new Point2d(_lastWindowPoint.X, _lastWindowPoint.Y + 24)
                        : new Point2d(20, 40);
                    e.Display.Draw2dText(toast.Message, toast.Color, pos, false, 28);
                }

                if (_config.ShowBlockDataPreview)
                {
                    // Data curves are drawn here each frame rather than through the preview
                    // helpers, which UpdatePreviewFromLastTransform clears in this mode.
                    DrawBlockDataPreview(e.Display);
                }
                if (_config.ShowDistanceIndicators)
                {
                    DrawDistanceIndicators(e.Display, e.Viewport);
                }
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Edge snap preview draw failed", ex);
            }

            base.OnDynamicDraw(e);
        }

        /// <summary>
        /// Casts the ray again from the stored cursor position in the given viewport, against the
        /// cached face Brep or the whole Brep, and reruns the hit pipeline; any miss leaves the
        /// previous state untouched.
        /// </summary>
        private void RefreshHitFromViewport(RhinoViewport viewport)
        {
            if (viewport == null) return;
            if (!_hasLastWindowPoint) return;
            var targetBrep = _lastFaceBrep ?? _brep;
            if (targetBrep == null || !targetBrep.IsValid) return;

            var hitResult = BrepHitTest.ViewportRayShoot(viewport, _lastWindowPoint, targetBrep);
            if (!hitResult.Success) return;
            var hit = hitResult.Value;
            if (!hit.IsValid) return;

            _lastHit = hit;
            _hasLastHit = true;
            UpdateMirrorPlane();
            UpdateTransformFromHit(hit);
            UpdatePreviewFromLastTransform();
            SafeSetBasePoint(hit.Point, false);
        }

        // Mirror state is stored in BlockPlacementConfig

        private void UpdateMirrorPlane()
        {
            // Needs both mirror points in the config; the plane is derived against the cached face
            // Brep when one exists, and a failed derivation leaves the previous MirrorPlane in
            // place.
            if (_config == null) return;
            if (!_config.MirrorPointA.HasValue) return;
            if (!_config.MirrorPointB.HasValue) return;

            var basePoint = _config.MirrorPointA.Value;
            var previewPoint = _config.MirrorPointB.Value;
            var targetBrep = _lastFaceBrep ?? _brep;
            
            var mirrorPlaneResult = BlockPlacementUtilities.TryGetMirrorPlane(targetBrep, basePoint, previewPoint);
            if (mirrorPlaneResult.HasValue)
            {
                // Written back to the shared config, so every reader of MirrorPlane, including
                // UpdateMirrorPreview and DrawBlockDataPreview, sees the plane for the current
                // target.
                _config.MirrorPlane = mirrorPlaneResult.Value;
            }
        }

        private void UpdateMirrorPreview()
        {
            // Each early exit hides the mirror preview and clears the mirror flag, so
            // DrawBlockDataPreview's fallback path skips the mirrored copy.
            if (!_config.MirrorEnabled)
            {
                _mirrorPreview.Hide();
                _hasLastMirrorTransform = false;
                return;
            }

            if (!_config.MirrorPlane.HasValue || !_config.MirrorPlane.Value.IsValid)
            {
                _mirrorPreview.Hide();
                _hasLastMirrorTransform = false;
                return;
            }

            // Ensure main preview transform is valid
            if (!_hasLastTransform || !_lastTransform.IsValid)
            {
                _mirrorPreview.Hide();
                _hasLastMirrorTransform = false;
                return;
            }

            var mirror = Transform.Mirror(_config.MirrorPlane.Value);
            // Placement is applied first and the reflection second; e.g. with a mirror plane at x
            // = 0 and a placement moving the origin to (5, 2, 0), the mirrored block sits at (-5,
            // 2, 0).
            _lastMirrorTransform = mirror * _lastTransform;
            _hasLastMirrorTransform = _lastMirrorTransform.IsValid;

            // In data preview mode the mirror transform is still stored, because
            // DrawBlockDataPreview draws the data geometry with it, but both block previews are
            // cleared.
            if (_config.ShowBlockDataPreview)
            {
                _preview.Clear();
                _mirrorPreview.Clear();
                return;
            }

            if (_hasLastMirrorTransform)
            {
                _mirrorPreview.Show();
                _mirrorPreview.UpdateTransform(_lastMirrorTransform);
            }
            else
            {
                _mirrorPreview.Hide();
            }
        }

        /// <summary>
        /// Order matters: the block data must be loaded before checking whether a data preview is
        /// possible, and the mirror preview is updated last because it is built from
        /// _lastTransform.
        /// </summary>
        private void UpdatePreviewFromLastTransform()
        {
            // Ensure transform is valid before showing preview
            if (!_hasLastTransform || !_lastTransform.IsValid)
            {
                _preview.Hide();
                _mirrorPreview.Hide();
                return;
            }

            var definition = _currentDefinition;
            if (definition != null)
            {
                // Loads the block data for the current definition so the availability check below
                // and the distance math see up-to-date curves.
                EnsureBlockDataGeometry(definition);
            }

            // A data preview without any data falls back to the block preview and tells the user
            // with a short toast; the flag is cleared before notifying so this branch does not
            // fire again for the same definition.
            if (_config.ShowBlockDataPreview && !IsDataPreviewAvailable())
            {
                _config.ShowBlockDataPreview = false;
                PreviewToastService.Show("Preview: Block", 1.5);
                _config.NotifyChanged();
            }

            CheckProximityToExistingPreviews();

            if (_config.ShowBlockDataPreview)
            {
                _preview.Clear();
                _mirrorPreview.Clear();
                UpdateMirrorPreview();
                return;
            }

            // Show runs before UpdateTransform so a hidden preview becomes visible at the new
            // placement.
            _preview.Show();
            _preview.UpdateTransform(_lastTransform);
            UpdateMirrorPreview();
        }

        private bool IsDataPreviewAvailable()
        {
            // Either named curve counts as data even when the generic geometry list is empty.
            if (_blockDataOrientCurve != null || _blockDataBlockCurve != null)
            {
                return true;
            }

            return _blockDataGeometry != null && _blockDataGeometry.Count > 0;
        }

        private void CheckProximityToExistingPreviews()
        {
            var providerTransforms = _blockPreviewTransformsProvider?.Invoke();
            if (providerTransforms == null || providerTransforms.Count == 0) return;

            // Distance feedback is handled by CalculateMinDistanceToAllPlaced()
        }

        /// <summary>
        /// Calculates the signed gap between two transforms based on their transformed block data curves.
        /// Uses curve-plane bisector intersection points for the proximity calculation.
        /// </summary>
        private double CalculateSignedDistance(Transform currentTransform, Transform placedTransform, Curve baseCurve)
        {
            // Measures the gap between two blocks along the line joining their base points: the
            // base curve is moved to both transforms, cut with a plane through the midpoint whose
            // normal is horizontal and perpendicular to that line, and each block's radius is the
            // distance from its base point to its cut point nearest the other block. The result is
            // the center distance minus both radii, so overlaps are negative.
            if (!currentTransform.IsValid || !placedTransform.IsValid || baseCurve == null)
                return double.MaxValue;

            var placedBasePoint = placedTransform * Point3d.Origin;
            var currentBasePoint = currentTransform * Point3d.Origin;

            var directionVector = currentBasePoint - placedBasePoint;
            // Base points closer than 0.001 count as touching and yield a gap of 0.
            if (directionVector.Length < 0.001)
                return 0.0;

            directionVector.Unitize();

            // A vertical joining line makes the cross product with Z vanish, so the X axis is used
            // instead; e.g. direction (0, 0, 1) gives normal (0, 1, 0).
            var perpendicularToDirVector = Vector3d.CrossProduct(directionVector, Vector3d.ZAxis);
            if (perpendicularToDirVector.Length < 0.001)
            {
                perpendicularToDirVector = Vector3d.CrossProduct(directionVector, Vector3d.XAxis);
            }
            perpendicularToDirVector.Unitize();

            var betweenPoint = (placedBasePoint + currentBasePoint) / 2.0;
            var bisectorPlane = new Plane(betweenPoint, perpendicularToDirVector);

            // The placed curve comes from the per-transform cache, while the current curve is a
            // fresh duplicate because the current transform changes with each move.
            var placedCurve = GetOrCreatePlacedDistanceCurve(baseCurve, placedTransform);

            var currentCurve = baseCurve.DuplicateCurve();
            currentCurve.Transform(currentTransform);

            var intersectionWithPlaced = GetCurvePlaneIntersectionClosestTo(placedCurve, bisectorPlane, currentBasePoint);
            var intersectionWithCurrent = GetCurvePlaneIntersectionClosestTo(currentCurve, bisectorPlane, placedBasePoint);

            // A curve that misses the plane counts with zero radius, since its base point stands
            // in for the cut point.
            var placedIntersectionPoint = intersectionWithPlaced ?? placedBasePoint;
            var currentIntersectionPoint = intersectionWithCurrent ?? currentBasePoint;

            var centerDistance = placedBasePoint.DistanceTo(currentBasePoint);
            var placedRadiusAtIntersection = placedBasePoint.DistanceTo(placedIntersectionPoint);
            var currentRadiusAtIntersection = currentBasePoint.DistanceTo(currentIntersectionPoint);
            // Example with an orient circle of radius 3, placed base at the origin and current
            // base at (10, 0, 0): the plane y = 0 cuts the placed circle nearest at (3, 0, 0) and
            // the current one at (7, 0, 0), giving 10 - (3 + 3) = 4.
            var gapDistance = centerDistance - (placedRadiusAtIntersection + currentRadiusAtIntersection);

            return gapDistance;
        }

        /// <summary>
        /// Calculates the minimum distance from the current transform to all placed block transforms.
        /// Returns the minimum distance across all transforms, or double.MaxValue if no transforms exist.
        /// </summary>
        private double CalculateMinDistanceToAllPlaced(Transform currentTransform, out Transform closestPlacedTransform)
        {
            // closestPlacedTransform stays Unset when no placed transform is counted.
            closestPlacedTransform = Transform.Unset;

            var providerTransforms = SafeGetPreviewTransforms();
            if (providerTransforms == null || providerTransforms.Count == 0)
                return double.MaxValue;

            // Use orient curve for distance calculation
            var baseCurve = _blockDataOrientCurve ?? _blockDataBlockCurve;
            if (baseCurve == null)
                return double.MaxValue;

            // The config's exclusion callback names one list index that does not count, and -1 or
            // a missing callback counts all; the same rule is applied in
            // CalculateMultiObjectFleeTransform.
            int excludeIndex = _config.GetSpaceExcludeIndex?.Invoke() ?? -1;
            double minDistance = double.MaxValue;
            for (int i = 0; i < providerTransforms.Count; i++)
            {
                if (i == excludeIndex)
                    continue;

                var placedTransform = providerTransforms[i];
                if (!placedTransform.IsValid)
                    continue;

                var signedDistance = CalculateSignedDistance(currentTransform, placedTransform, baseCurve);
                // Negative gaps are smaller than any positive one, so the most overlapping block
                // is reported as closest.
                if (signedDistance < minDistance)
                {
                    minDistance = signedDistance;
                    closestPlacedTransform = placedTransform;
                }
            }

            return minDistance;
        }

        /// <summary>
        /// Overload that doesn't output the closest transform.
        /// </summary>
        private double CalculateMinDistanceToAllPlaced(Transform currentTransform)
        {
            // Used where only the distance matters, such as re-checking a flee result.
            return CalculateMinDistanceToAllPlaced(currentTransform, out _);
        }

        /// <summary>
        /// Draws visual distance indicators (dashed lines and distance measurements)
        /// from the current placement point to the closest placed block points.
        /// </summary>
        private void DrawDistanceIndicators(DisplayPipeline display, RhinoViewport viewport)
        {
            // Labels the gap to the last valid placed transform in the list first, then every
            // other placed transform through DrawCurrentToAllPlacedDistances, which skips
            // transforms equal to the first one.
            var providerTransforms = _blockPreviewTransformsProvider?.Invoke();
            if (providerTransforms == null || providerTransforms.Count == 0)
                return;

            if (!_hasLastTransform || !_lastTransform.IsValid)
                return;

            // Use orient curve for distance calculation
            var baseCurve = _blockDataOrientCurve ?? _blockDataBlockCurve;
            if (baseCurve == null)
                return;

            Transform lastValidPlacedTransform = Transform.Identity;
            // Walks backwards so the most recently appended valid transform is picked; Identity
            // remains when none is valid.
            for (int i = providerTransforms.Count - 1; i >= 0; i--)
            {
                if (providerTransforms[i].IsValid)
                {
                    lastValidPlacedTransform = providerTransforms[i];
                    break;
                }
            }

            if (!lastValidPlacedTransform.IsValid)
                return;

            // The current curve comes from the one-slot cache, so repeated frames at the same
            // transform reuse one duplicate.
            var cachedCurrentCurve = GetOrUpdateCurrentDistanceCurve(baseCurve, _lastTransform);
            var lastPlacedBasePoint = lastValidPlacedTransform * Point3d.Origin;

            var currentBasePoint = _lastTransform * Point3d.Origin;
            var direction = currentBasePoint - lastPlacedBasePoint;

            if (direction.Length < 0.001)
                return;

            direction.Unitize();

            var perp = Vector3d.CrossProduct(direction, Vector3d.ZAxis);
            if (perp.Length < 0.001)
            {
                perp = Vector3d.CrossProduct(direction, Vector3d.XAxis);
            }
            perp.Unitize();

            var midPoint = (lastPlacedBasePoint + currentBasePoint) / 2.0;
            var plane = new Plane(midPoint, perp);

            var cachedPlacedCurve = GetOrCreatePlacedDistanceCurve(baseCurve, lastValidPlacedTransform);
            var intersectionWithPlaced = GetCurvePlaneIntersectionClosestTo(cachedPlacedCurve, plane, currentBasePoint);
            var intersectionWithCurrent = GetCurvePlaneIntersectionClosestTo(cachedCurrentCurve, plane, lastPlacedBasePoint);

            var placedIntersectionPoint = intersectionWithPlaced ?? lastPlacedBasePoint;
            var currentIntersectionPoint = intersectionWithCurrent ?? currentBasePoint;

            var centerDistance = lastPlacedBasePoint.DistanceTo(currentBasePoint);
            var placedRadiusAtIntersection = lastPlacedBasePoint.DistanceTo(placedIntersectionPoint);
            var currentRadiusAtIntersection = currentBasePoint.DistanceTo(currentIntersectionPoint);
            var signedDistance = centerDistance - (placedRadiusAtIntersection + currentRadiusAtIntersection);

            // Labels are shown within Space + 0.3, but never within less than 0.5; e.g. Space 1.0
            // gives 1.3, Space 0.1 gives 0.5, and no Space gives 0.5.
            double distanceRange = _config.Space.HasValue
                ? Math.Max(0.5, _config.Space.Value + 0.3)
                : 0.5;
            double minSafeSpace = _config.Space.HasValue ? _config.Space.Value : 0.1;

            // Gaps of either sign inside the range are labeled; with range 1.3, gaps of -1.0 and
            // 1.2 are drawn and 1.5 is not.
            if (Math.Abs(signedDistance) < distanceRange)
            {
                var labelPoint = (placedIntersectionPoint + currentIntersectionPoint) / 2.0;
                // Gaps below the minimum safe space (Space, or 0.1 without one) use the warning
                // colors and a warning sign prefix.
                bool isOverlapping = signedDistance < minSafeSpace;

                display.DrawDottedLine(
                    placedIntersectionPoint,
                    currentIntersectionPoint,
                    isOverlapping ? WarningLineColor : DistanceLineColor);

                var labelText = isOverlapping
                    ? $"⚠ {signedDistance:F2}"
                    : $"{signedDistance:F2}";

                display.Draw2dText(
                    labelText,
                    isOverlapping ? WarningTextColor : DistanceTextColor,
                    labelPoint,
                    true,
                    16);
            }

            // Distance from current to all other placed blocks
            DrawCurrentToAllPlacedDistances(display, providerTransforms, baseCurve, currentBasePoint, cachedCurrentCurve, lastValidPlacedTransform);
        }

        /// <summary>
        /// Same gap formula and label rules as the main indicator, applied to each placed transform
        /// except ones equal to skipTransform; transforms whose base point coincides with the
        /// current one are skipped.
        /// </summary>
        private void DrawCurrentToAllPlacedDistances(DisplayPipeline display, IReadOnlyList<Transform> transforms, Curve baseCurve, Point3d currentBasePoint, Curve cachedCurrentCurve, Transform skipTransform)
        {
            if (transforms == null || transforms.Count == 0)
                return;

            double distanceRange = _config.Space.HasValue
                ? Math.Max(0.5, _config.Space.Value + 0.3)
                : 0.5;
            double minSafeSpace = _config.Space.HasValue ? _config.Space.Value : 0.1;

            foreach (var placedTransform in transforms)
            {
                if (!placedTransform.IsValid || placedTransform == skipTransform)
                    continue;

                var placedBasePoint = placedTransform * Point3d.Origin;

                var direction = currentBasePoint - placedBasePoint;
                if (direction.Length < 0.001)
                    continue;

                direction.Unitize();
                var perp = Vector3d.CrossProduct(direction, Vector3d.ZAxis);
                if (perp.Length < 0.001)
                {
                    perp = Vector3d.CrossProduct(direction, Vector3d.XAxis);
                }
                perp.Unitize();

                var midPoint = (placedBasePoint + currentBasePoint) / 2.0;
                var plane = new Plane(midPoint, perp);

                var cachedPlacedCurve = GetOrCreatePlacedDistanceCurve(baseCurve, placedTransform);
                var intersectionWithPlaced = GetCurvePlaneIntersectionClosestTo(cachedPlacedCurve, plane, currentBasePoint);
                var intersectionWithCurrent = GetCurvePlaneIntersectionClosestTo(cachedCurrentCurve, plane, placedBasePoint);

                var placedIntersectionPoint = intersectionWithPlaced ?? placedBasePoint;
                var currentIntersectionPoint = intersectionWithCurrent ?? currentBasePoint;

                var centerDistance = placedBasePoint.DistanceTo(currentBasePoint);
                var placedRadiusAtIntersection = placedBasePoint.DistanceTo(placedIntersectionPoint);
                var currentRadiusAtIntersection = currentBasePoint.DistanceTo(currentIntersectionPoint);
                var signedDistance = centerDistance - (placedRadiusAtIntersection + currentRadiusAtIntersection);

                if (Math.Abs(signedDistance) >= distanceRange)
                    continue;

                var labelPoint = (placedIntersectionPoint + currentIntersectionPoint) / 2.0;
                bool isOverlapping = signedDistance < minSafeSpace;

                display.DrawDottedLine(
                    placedIntersectionPoint,
                    currentIntersectionPoint,
                    isOverlapping ? WarningLineColor : DistanceLineColor);

                var labelText = isOverlapping
                    ? $"⚠ {signedDistance:F2}"
                    : $"{signedDistance:F2}";

                display.Draw2dText(
                    labelText,
                    isOverlapping ? WarningTextColor : DistanceTextColor,
                    labelPoint,
                    true,
                    16);
            }
        }

        /// <summary>
        /// Labels the boundary-to-boundary distance between each neighbouring pair in list order,
        /// in dimmed colors and smaller text. Unlike the signed gap this is a plain point distance,
        /// so only distances from 0.001 up to, but not including, 0.5 are drawn.
        /// </summary>
        private void DrawConsecutivePlacedDistances(DisplayPipeline display, IReadOnlyList<Transform> transforms, Curve baseCurve)
        {
            if (transforms.Count < 2)
                return;

            for (int i = 0; i < transforms.Count - 1; i++)
            {
                var transform1 = transforms[i];
                var transform2 = transforms[i + 1];

                if (!transform1.IsValid || !transform2.IsValid)
                    continue;

                var point1 = transform1 * Point3d.Origin;
                var point2 = transform2 * Point3d.Origin;

                var direction = point2 - point1;

                if (direction.Length < 0.001)
                    continue;

                direction.Unitize();
                var perp = Vector3d.CrossProduct(direction, Vector3d.ZAxis);
                if (perp.Length < 0.001)
                {
                    perp = Vector3d.CrossProduct(direction, Vector3d.XAxis);
                }
                perp.Unitize();

                var midPoint = (point1 + point2) / 2.0;
                var plane = new Plane(midPoint, perp);

                var cachedCurve1 = GetOrCreatePlacedDistanceCurve(baseCurve, transform1);
                var intersection1 = GetCurvePlaneIntersectionClosestTo(cachedCurve1, plane, point2);
                var cachedCurve2 = GetOrCreatePlacedDistanceCurve(baseCurve, transform2);
                var intersection2 = GetCurvePlaneIntersectionClosestTo(cachedCurve2, plane, point1);

                var p1Boundary = intersection1 ?? point1;
                var p2Boundary = intersection2 ?? point2;

                var distance = p1Boundary.DistanceTo(p2Boundary);
                if (distance < 0.001 || distance >= 0.5)
                    continue;

                var labelPoint = (p1Boundary + p2Boundary) / 2.0;
                display.DrawDottedLine(p1Boundary, p2Boundary, DimmedLineColor);
                var labelText = $"{distance:F2}";
                display.Draw2dText(
                    labelText,
                    DimmedTextColor,
                    labelPoint,
                    true,
                    12);
            }
        }

        /// <summary>
        /// Returns the curve-plane intersection point nearest targetPoint, or null when the curve
        /// is null or misses the plane; tolerance comes from the active document, or 0.001 without
        /// one.
        /// </summary>
        private Point3d? GetCurvePlaneIntersectionClosestTo(Curve curve, Plane plane, Point3d targetPoint)
        {
            if (curve == null)
                return null;

            var intersections = Rhino.Geometry.Intersect.Intersection.CurvePlane(curve, plane, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);
            if (intersections == null || intersections.Count == 0)
                return null;

            // A single intersection needs no comparison; otherwise the first point nearest the
            // target wins, so ties keep the earlier point.
            if (intersections.Count == 1)
                return intersections[0].PointA;

            Point3d closestPoint = intersections[0].PointA;
            double closestDist = closestPoint.DistanceTo(targetPoint);

            for (int j = 1; j < intersections.Count; j++)
            {
                var currentPoint = intersections[j].PointA;
                var currentDist = currentPoint.DistanceTo(targetPoint);
                if (currentDist < closestDist)
                {
                    closestDist = currentDist;
                    closestPoint = currentPoint;
                }
            }

            return closestPoint;
        }

        /// <summary>
        /// Draws block data as curves instead of the block: when a named curve exists, the orient
        /// curve at the current transform and the block circle at each placed transform, plus
        /// mirrored copies; otherwise every record's geometry at the current and mirror transforms.
        /// </summary>
        private void DrawBlockDataPreview(DisplayPipeline display)
        {
            if (!_hasLastTransform || !_lastTransform.IsValid) return;

            var definition = _currentDefinition;
            if (definition == null) return;

            EnsureBlockDataGeometry(definition);
            
            // Always prefer orient curve as the primary preview
            Curve orientCurve = _blockDataOrientCurve;
            // The block circle is drawn only while the config enables it, while the orient curve
            // is drawn whenever it exists.
            Curve blockCurve = _config == null || _config.ShowBlockDataBlockCurve ? _blockDataBlockCurve : null;

            if (orientCurve == null && blockCurve == null)
            {
                if (_blockDataGeometry == null || _blockDataGeometry.Count == 0) return;
            }

            var color = LibrarySettings.Instance.PreviewColor;

            if (orientCurve != null || blockCurve != null)
            {
                if (orientCurve != null)
                {
                    EnsureSingleOrientCurveList();
                    DrawBlockDataGeometryCached(display, _singleOrientCurveList, _lastTransform, color);
                }

                if (blockCurve != null)
                {
                    // Block circles mark the placed transforms, or the current one when nothing is
                    // placed yet.
                    var blockTransforms = _blockPreviewTransformsProvider?.Invoke() ?? Array.Empty<Transform>();
                    if (blockTransforms.Count == 0)
                    {
                        blockTransforms = new[] { _lastTransform };
                    }
                    EnsureSingleBlockCurveList();
                    foreach (var xf in blockTransforms)
                    {
                        if (xf.IsValid)
                        {
                            DrawBlockDataGeometryCached(display, _singleBlockCurveList, xf, color);
                        }
                    }
                }

                if (_config.MirrorEnabled && _config.MirrorPlane.HasValue && _config.MirrorPlane.Value.IsValid)
                {
                    // Orient curves use the stored mirror transform, while block circles reflect
                    // each placed transform with the current mirror plane.
                    var mirrorXform = Transform.Mirror(_config.MirrorPlane.Value);
                    var providerTransforms = _blockPreviewTransformsProvider?.Invoke() ?? Array.Empty<Transform>();
                    if (providerTransforms.Count == 0)
                    {
                        providerTransforms = new[] { _lastTransform };
                    }

                    if (orientCurve != null)
                    {
                        DrawBlockDataGeometryCached(display, _singleOrientCurveList, _lastMirrorTransform, color);
                    }

                    if (blockCurve != null)
                    {
                        foreach (var xf in providerTransforms)
                        {
                            if (!xf.IsValid) continue;
                            var mirroredTransform = mirrorXform * xf;
                            DrawBlockDataGeometryCached(display, _singleBlockCurveList, mirroredTransform, color);
                        }
                    }
                }
                return;
            }

            // Fallback when neither named curve exists: every record's geometry at the current
            // transform, plus at the mirror transform when mirroring is on and a mirror transform
            // was built.
            DrawBlockDataGeometryCached(display, _blockDataGeometry, _lastTransform, color);
            if (_config.MirrorEnabled && _hasLastMirrorTransform && _lastMirrorTransform.IsValid)
            {
                DrawBlockDataGeometryCached(display, _blockDataGeometry, _lastMirrorTransform, color);
            }
        }

        private void EnsureSingleOrientCurveList()
        {
            if (_singleOrientCurveList == null)
            {
                _singleOrientCurveList = new List<GeometryBase>(1);
            }

            // The list is refilled when the curve object changed, compared by reference, e.g.
            // after a definition reload replaced the curve.
            if (_singleOrientCurveList.Count == 0 || !ReferenceEquals(_singleOrientCurveList[0], _blockDataOrientCurve))
            {
                _singleOrientCurveList.Clear();
                _singleOrientCurveList.Add(_blockDataOrientCurve);
            }
        }

        private void EnsureSingleBlockCurveList()
        {
            if (_singleBlockCurveList == null)
            {
                _singleBlockCurveList = new List<GeometryBase>(1);
            }

            if (_singleBlockCurveList.Count == 0 || !ReferenceEquals(_singleBlockCurveList[0], _blockDataBlockCurve))
            {
                _singleBlockCurveList.Clear();
                _singleBlockCurveList.Add(_blockDataBlockCurve);
            }
        }

        private void DrawBlockDataGeometryCached(DisplayPipeline display, List<GeometryBase> geometry, Transform xform, System.Drawing.Color color)
        {
            if (geometry == null || geometry.Count == 0) return;

            // The current and mirror transforms change on every move, so their duplicates are
            // built per frame and disposed after drawing; storing them would add a dictionary
            // entry per cursor position.
            bool transient = xform == _lastTransform || xform == _lastMirrorTransform;
            List<GeometryBase> cached;
            // Stable transforms reuse their transformed copies across frames; null sources and
            // failed duplicates are skipped.
            if (transient || !_cachedTransformedGeometryByXform.TryGetValue(xform, out cached))
            {
                cached = new List<GeometryBase>(geometry.Count);
                for (int i = 0; i < geometry.Count; i++)
                {
                    var src = geometry[i];
                    if (src == null) continue;
                    var dup = src.Duplicate();
                    if (dup == null) continue;
                    dup.Transform(xform);
                    cached.Add(dup);
                }
                if (!transient)
                {
                    _cachedTransformedGeometryByXform[xform] = cached;
                }
            }

            for (int i = 0; i < cached.Count; i++)
            {
                var g = cached[i];
                // Curves and point objects are drawn; other geometry types are kept in the list
                // but not drawn.
                if (g is Curve c)
                {
                    display.DrawCurve(c, color, 2);
                }
                else if (g is Point p)
                {
                    display.DrawPoint(p.Location, PointStyle.RoundControlPoint, 4, color);
                }
            }

            // Transient copies are disposed right after drawing since nothing else references
            // them.
            if (transient)
            {
                for (int i = 0; i < cached.Count; i++)
                {
                    cached[i]?.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds the block data fields for a definition: optional marker decoding, record parsing,
        /// the two named curves, and one curve or point per record.
        /// </summary>
        private void EnsureBlockDataGeometry(InstanceDefinition definition)
        {
            var index = definition.Index;
            // An empty geometry list does not count as loaded, so a definition with no usable data
            // is read again on the next call.
            if (_blockDataGeometry != null && _blockDataGeometry.Count > 0 && _blockDataDefinitionIndex == index)
                return;

            // All fields are reset before parsing, so every early return below leaves an empty
            // list and null curves.
            _blockDataDefinitionIndex = index;
            _blockDataGeometry = new List<GeometryBase>();
            _blockDataRecords = null;
            _blockDataOrientCurve = null;
            _blockDataBlockCurve = null;
            _blockDataDefinitionBounds = BlockPlacementUtilities.Instance.GetDefinitionBoundingBox(definition);

            var raw = BlockDataService.TryGetBlockDataFromDefinition(definition);
            if (string.IsNullOrWhiteSpace(raw)) return;

            var recordText = raw;
            if (raw.StartsWith(BlockDataMarker, StringComparison.Ordinal))
            {
                var encoded = raw.Substring(BlockDataMarker.Length);
                try
                {
                    var bytes = Convert.FromBase64String(encoded);
                    recordText = System.Text.Encoding.UTF8.GetString(bytes);
                }
                catch
                {
                    // Undecodable Base64 leaves the fields in their reset state.
                    return;
                }
            }

            var records = BlockDataGeometryService.DeserializeBlockDataRecords(recordText);
            if (records == null || records.Count == 0) return;

            _blockDataRecords = records;
            // These two lookups feed the distance, flee and data preview code, which prefer them
            // over the generic geometry list.
            _blockDataOrientCurve = BlockDataGeometryService.TryGetAllNamedCurvesJoined(records, "Orient", preferPolyline: true);
            _blockDataBlockCurve = BlockDataGeometryService.TryGetNamedCurve(records, "Block", preferPolyline: false, typeFilter: "Circle");

            // Each record becomes a curve when possible, else a point, else it is skipped; null
            // records are skipped.
            foreach (var record in records)
            {
                if (record == null) continue;
                var curve = BlockDataGeometryService.RecordToCurve(record);
                if (curve != null)
                {
                    _blockDataGeometry.Add(curve);
                }
                else
                {
                    var point = BlockDataGeometryService.RecordToPoint(record);
                    if (point != null)
                    {
                        _blockDataGeometry.Add(new Point(point.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Reads the provider each time and resets only when the definition index differs;
        /// exceptions are swallowed and a null result keeps the current definition.
        /// </summary>
        private void SyncDefinition()
        {
            if (_definitionProvider == null) return;
            InstanceDefinition latest = null;
            try
            {
                latest = _definitionProvider();
            }
            catch
            {
                latest = null;
            }

            if (latest == null) return;
            // Compared by index, so a new object for the same definition causes no reset.
            if (_currentDefinition != null && latest.Index == _currentDefinition.Index) return;

            _currentDefinition = latest;
            _preview.SetDefinition(latest);
            _mirrorPreview.SetDefinition(latest);
            // Every cache built from the old definition's curves is dropped; the index -1 forces
            // EnsureBlockDataGeometry to reload.
            _blockDataDefinitionIndex = -1;
            _blockDataGeometry = null;
            _blockDataRecords = null;
            _blockDataOrientCurve = null;
            _blockDataBlockCurve = null;
            ClearTransformedGeometryCache();
            ClearPlacedDistanceCurveCache();
            _cachedCurrentDistanceCurve?.Dispose();
            _cachedCurrentDistanceCurve = null;
            // An active placement is re-previewed at once with the new definition and the views
            // redrawn, without waiting for the next mouse move.
            if (_hasLastTransform)
            {
                UpdatePreviewFromLastTransform();
                SafeRedraw();
            }
        }

        /// <summary>
        /// Disposes each stored duplicate before clearing; the one-element lists are emptied so the
        /// Ensure methods refill them with the new curves.
        /// </summary>
        private void ClearTransformedGeometryCache()
        {
            foreach (var kvp in _cachedTransformedGeometryByXform)
            {
                var list = kvp.Value;
                foreach (var g in list)
                {
                    g?.Dispose();
                }
            }
            _cachedTransformedGeometryByXform.Clear();
            _singleOrientCurveList?.Clear();
            _singleBlockCurveList?.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing first stops config changes from reaching this object while its
                // previews are being disposed.
                _config.Changed -= _configChangedHandler;
                _preview.Dispose();
                _mirrorPreview.Dispose();

                // Dispose cached distance curves
                _cachedCurrentDistanceCurve?.Dispose();
                foreach (var curve in _cachedPlacedDistanceCurves.Values)
                {
                    curve?.Dispose();
                }
                _cachedPlacedDistanceCurves.Clear();

                // Dispose cached transformed block data
                if (_cachedTransformedBlockData != null)
                {
                    foreach (var geometry in _cachedTransformedBlockData)
                    {
                        geometry?.Dispose();
                    }
                    _cachedTransformedBlockData = null;
                }

                foreach (var kvp in _cachedTransformedGeometryByXform)
                {
                    var list = kvp.Value;
                    foreach (var g in list)
                    {
                        g?.Dispose();
                    }
                }
                _cachedTransformedGeometryByXform.Clear();
            }
            base.Dispose(disposing);
        }

        #region Distance Curve Caching

        /// <summary>
        /// One-slot cache: a different transform disposes the previous duplicate before building
        /// the new one, so callers must not keep the returned curve across transform changes.
        /// </summary>
        private Curve GetOrUpdateCurrentDistanceCurve(Curve baseCurve, Transform currentTransform)
        {
            if (_cachedCurrentDistanceCurve != null && _cachedCurrentTransformForDistance == currentTransform)
            {
                return _cachedCurrentDistanceCurve;
            }

            _cachedCurrentDistanceCurve?.Dispose();
            _cachedCurrentDistanceCurve = baseCurve.DuplicateCurve();
            _cachedCurrentDistanceCurve.Transform(currentTransform);
            _cachedCurrentTransformForDistance = currentTransform;
            return _cachedCurrentDistanceCurve;
        }

        /// <summary>
        /// Grows by one curve per distinct placed transform and has no size limit; the key is the
        /// transform alone, which is enough because the cache is cleared whenever the definition,
        /// and so the base curve, changes.
        /// </summary>
        private Curve GetOrCreatePlacedDistanceCurve(Curve baseCurve, Transform placedTransform)
        {
            if (_cachedPlacedDistanceCurves.TryGetValue(placedTransform, out var cached))
            {
                return cached;
            }

            var curve = baseCurve.DuplicateCurve();
            curve.Transform(placedTransform);
            _cachedPlacedDistanceCurves[placedTransform] = curve;
            return curve;
        }

        /// <summary>
        /// Called on definition change; disposes every cached curve and empties the map.
        /// </summary>
        private void ClearPlacedDistanceCurveCache()
        {
            foreach (var curve in _cachedPlacedDistanceCurves.Values)
            {
                curve?.Dispose();
            }
            _cachedPlacedDistanceCurves.Clear();
        }

        /// <summary>
        /// LRU lookup of face Breps: a hit moves the face to the front; a miss builds the Brep,
        /// adds it at the front and evicts from the back beyond six entries. E.g. after faces 0 to
        /// 5, visiting 2 gives order 2,5,4,3,1,0, and adding 6 evicts face 0.
        /// </summary>
        private Brep GetOrCreateFacePreviewBrep(int faceIndex, BrepFace face)
        {
            if (_facePreviewCache.TryGetValue(faceIndex, out var cached))
            {
                TouchFaceCache(faceIndex);
                return cached;
            }

            // A null result is not cached, so a face that yields no Brep is tried again on its
            // next visit.
            var shrunk = BrepGeometryService.ShrinkThenUntrimFace(face);
            if (shrunk == null) return null;

            _facePreviewCache[faceIndex] = shrunk;
            var newNode = _facePreviewLru.AddFirst(faceIndex);
            _faceCacheNodes[faceIndex] = newNode;

            // Eviction removes the index from the Brep map, the node map and the list together,
            // keeping all three in step.
            while (_facePreviewLru.Count > FaceCacheSize)
            {
                var last = _facePreviewLru.Last;
                if (last == null) break;
                var victimIndex = last.Value;
                _facePreviewCache.Remove(victimIndex);
                _faceCacheNodes.Remove(victimIndex);
                _facePreviewLru.RemoveLast();
            }

            return shrunk;
        }

        private void TouchFaceCache(int faceIndex)
        {
            // Moves an existing node to the front in constant time; list order is the only record
            // of recency.
            if (_faceCacheNodes.TryGetValue(faceIndex, out var node))
            {
                if (!ReferenceEquals(node, _facePreviewLru.First))
                {
                    _facePreviewLru.Remove(node);
                    _facePreviewLru.AddFirst(node);
                }
            }
            else
            {
                var newNode = _facePreviewLru.AddFirst(faceIndex);
                _faceCacheNodes[faceIndex] = newNode;
            }
        }
        #endregion

        private void UpdateTransformFromHit(BrepRayHit hit)
        {
            // Builds the placement transform from the hit, then applies the space rule: a
            // violating transform is replaced by a flee position that clears every counted block;
            // if none is found and an earlier transform was accepted, that one is kept and
            // _minDistanceToPlaced keeps the violating value, so IsPlacementBlocked reports true
            // while the preview stays put.
            var targetBrep = _lastFaceBrep ?? _brep;
            Transform xf;

            // Edge snapping is used only when an edge-aligned plane is found at the hit; otherwise
            // placement falls back to the surface normal below.
            if (_config.EdgeSnapEnabled && 
                BrepGeometryService.TryGetEdgeAlignedPlane(targetBrep, hit.Point, hit.Normal, out var edgeAlignedPlane))
            {
                if (BrepGeometryService.TryGetEdgeSnapIndicator(targetBrep, hit.Point, out var indicator))
                {
                    _edgeIndicator = indicator;
                    _hasEdgeIndicator = true;
                }
                else
                {
                    _edgeIndicator = Line.Unset;
                    _hasEdgeIndicator = false;
                }

                // Flip and elevation are applied to the plane here because
                // BuildTransformFromPlaneXYZ receives only rotation and scale, whereas
                // BuildPlacementTransformXY takes them as arguments.
                if (_config.FlipNormal)
                {
                    BrepGeometryService.TryFlipPlaneNormal(ref edgeAlignedPlane);
                }

                if (Math.Abs(_config.ExtraElevation) > 0.0)
                {
                    // Elevation moves the origin along the plane's Z axis, e.g. 0.5 lifts the
                    // block 0.5 units off the surface after any flip.
                    edgeAlignedPlane.Origin += edgeAlignedPlane.ZAxis * _config.ExtraElevation;
                }

                xf = BrepGeometryService.BuildTransformFromPlaneXYZ(edgeAlignedPlane, _config.RotationDegrees, _config.ScaleFactorX, _config.ScaleFactorY, _config.ScaleFactorZ);
            }
            else
            {
                xf = BlockTransformService.BuildPlacementTransformXY(
                    hit.Point, hit.Normal,
                    _config.RotationDegrees,
                    _config.ScaleFactorX,
                    _config.ScaleFactorY,
                    _config.ScaleFactorZ,
                    _config.ExtraElevation,
                    _config.FlipNormal,
                    _config.HelperXAxisWorld);
                
                // Without edge snapping the indicator is cleared so OnDynamicDraw stops drawing
                // it.
                _edgeIndicator = Line.Unset;
                _hasEdgeIndicator = false;
            }

            // Calculate distance from current point to all placed transforms
            _minDistanceToPlaced = CalculateMinDistanceToAllPlaced(xf, out var closestPlacedTransform);

            // Check if space constraint is violated with curve intersection-based calculation
            if (_config.Space.HasValue && _minDistanceToPlaced < (_config.Space.Value - 0.001))
            {
                // Space violation detected - try to find alternative position (max 5 iterations)
                var fleeTransform = CalculateMultiObjectFleeTransform(hit, xf, _config.Space.Value);
                
                // The flee result is measured again against every counted block; only a clearance
                // of at least Space minus 0.001 replaces the transform and the reported distance.
                if (fleeTransform.IsValid)
                {
                    // Verify the flipped position maintains minimum distance to all other transforms
                    double flipMinDist = CalculateMinDistanceToAllPlaced(fleeTransform);
                    if (flipMinDist >= (_config.Space.Value - 0.001))
                    {
                        // Apply flipped transform - it safely clears all existing blocks
                        _lastTransform = fleeTransform;
                        _hasLastTransform = true;
                        _lastValidTransform = fleeTransform;
                        _hasLastValidTransform = true;
                        _minDistanceToPlaced = flipMinDist;
                        return;
                    }
                }
                
                // Fallback: maintain last valid position if available
                if (_hasLastValidTransform && _lastValidTransform.IsValid)
                {
                    // Keep last valid transform for safe preview
                    return;
                }
            }

            // Apply the calculated transform (respecting space constraint)
            _lastTransform = xf;
            // Reached with no space rule, no violation, or a failed flee before any transform was
            // accepted, e.g. on the first move; then the violating transform is shown and
            // IsPlacementBlocked reports it.
            _hasLastTransform = xf.IsValid;
            
            if (_hasLastTransform)
            {
                _lastValidTransform = xf;
                _hasLastValidTransform = true;
            }
        }

        /// <summary>
        /// Calculates transform that finds valid placement for mouse position when interfering with multiple objects.
        /// Re-evaluates interference on flip and repeats as needed.
        /// </summary>
        private Transform CalculateMultiObjectFleeTransform(BrepRayHit hit, Transform mouseTransform, double requiredSpace)
        {
            // Moves the placement away from the closest violating block, up to five times: each
            // flee position is checked against all counted blocks and returned once it clears
            // them, otherwise it becomes the start of the next round. It returns Unset without a
            // base curve, without counted blocks, or when a single flee fails.
            var baseCurve = _blockDataOrientCurve ?? _blockDataBlockCurve;
            if (baseCurve == null)
                return Transform.Unset;

            var transforms = SafeGetPreviewTransforms();
            if (transforms == null || transforms.Count == 0)
                return Transform.Unset;

            // Use unified skip index
            int excludeIndex = _config.GetSpaceExcludeIndex?.Invoke() ?? -1;
            // Pairs of placed transform and base point, skipping the excluded index and invalid
            // transforms.
            var activeTransforms = new List<Tuple<Transform, Point3d>>();
            
            for (int i = 0; i < transforms.Count; i++)
            {
                if (i == excludeIndex)
                    continue;

                var t = transforms[i];
                if (t.IsValid)
                {
                    var worldPos = t * Point3d.Origin;
                    activeTransforms.Add(Tuple.Create(t, worldPos));
                }
            }

            if (activeTransforms.Count == 0)
                return Transform.Unset; // No blocks to avoid

            var currentMouseTransform = mouseTransform;
            // Bounds the work per mouse move; after five rounds the last flee position is returned
            // and the caller checks it again.
            const int MaxIterations = 5;

            for (int iteration = 0; iteration < MaxIterations; iteration++)
            {
                // Find the closest objects that violate space
                Transform closestTransform = Transform.Unset;
                double minDist = double.MaxValue;
                var currentWorldPos = currentMouseTransform * Point3d.Origin;

                foreach (var activeTransform in activeTransforms)
                {
                    var transform = activeTransform.Item1;
                    var signedDist = CalculateSignedDistance(currentMouseTransform, transform, baseCurve);
                    // Only blocks violating the space rule are candidates, and the most
                    // overlapping one is chosen.
                    if (signedDist < requiredSpace - 0.001 && signedDist < minDist)
                    {
                        minDist = signedDist;
                        closestTransform = transform;
                    }
                }

                // With no violation in a round the current position is returned; in the first
                // round this is the mouse transform itself.
                if (!closestTransform.IsValid)
                {
                    // No more interference found
                    return currentMouseTransform;
                }

                // Calculate flee transform for this interference
                var prospectiveFlip = CalculateFleeTransform(hit, currentMouseTransform, closestTransform, requiredSpace);
                
                if (!prospectiveFlip.IsValid)
                {
                    // Can't find flip, fail
                    return Transform.Unset;
                }

                // Validate the flipped position doesn't hit other objects
                var flipMinDist = CalculateMinDistanceToAllPlaced(prospectiveFlip);
                
                // A flee that clears every block ends the search at once.
                if (flipMinDist >= requiredSpace - 0.001)
                {
                    // Flip is valid, return it
                    return prospectiveFlip;
                }

                // Flip position has interference, try the flip as new base position
                currentMouseTransform = prospectiveFlip;
                // Loop continues to check if this new position also has interference
            }

            // After max iterations, return the last flipped position
            return currentMouseTransform;
        }

        /// <summary>
        /// Calculates a flee transform away from a single placed block.
        /// </summary>
        private Transform CalculateFleeTransform(BrepRayHit hit, Transform mouseTransform, Transform closestPlacedTransform, double requiredSpace)
        {
            // Places the block along the line from the placed base point through the mouse
            // position, far enough out for both radii and the required space, then projects that
            // point back onto the target Brep and rebuilds the transform there.
            var baseCurve = _blockDataOrientCurve ?? _blockDataBlockCurve;
            if (baseCurve == null)
                return Transform.Unset;

            var placedBasePoint = closestPlacedTransform * Point3d.Origin;
            var mouseWorldPos = mouseTransform * Point3d.Origin;

            var directionVector = mouseWorldPos - placedBasePoint;
            if (directionVector.Length < 0.001)
                return Transform.Unset;

            directionVector.Unitize();

            var cachedPlacedCurve = GetOrCreatePlacedDistanceCurve(baseCurve, closestPlacedTransform);
            var perpendicularToDirVector = Vector3d.CrossProduct(directionVector, Vector3d.ZAxis);
            if (perpendicularToDirVector.Length < 0.001)
            {
                perpendicularToDirVector = Vector3d.CrossProduct(directionVector, Vector3d.XAxis);
            }
            perpendicularToDirVector.Unitize();

            var betweenPoint = (placedBasePoint + mouseWorldPos) / 2.0;
            var bisectorPlane = new Plane(betweenPoint, perpendicularToDirVector);
            var intersection = GetCurvePlaneIntersectionClosestTo(cachedPlacedCurve, bisectorPlane, mouseWorldPos);
            // The placed block's radius is its base-to-cut distance toward the mouse, or 0 when
            // the curve misses the plane.
            double placedRadiusAtIntersection = intersection.HasValue ? placedBasePoint.DistanceTo(intersection.Value) : 0.0;

            var mouseRadiusAtIntersection = placedRadiusAtIntersection; // Approximate, conservative

            // Example with Space 1 and radius 3, placed base at the origin and mouse at (2, 0, 0):
            // 1 + 3 + 3 + 0.002 = 7.002, so the target point is (7.002, 0, 0), whose gap by the
            // signed formula is 1.002.
            var totalDistanceNeeded = requiredSpace + placedRadiusAtIntersection + mouseRadiusAtIntersection + 0.002;
            var fleeWorldPosition = placedBasePoint + directionVector * totalDistanceNeeded;

            var targetBrep = _lastFaceBrep ?? _brep;
            // The closest point search is limited to 1.0 units, so a target point farther from the
            // Brep yields Unset.
            if (targetBrep.ClosestPoint(fleeWorldPosition, out var fleePointOnBrep, out var fleeComponentIndex, out var fleeU, out var fleeV, 1.0, out var fleeNormal))
            {
                // Uses the same edge-snap, flip and elevation steps as UpdateTransformFromHit, so
                // a flee position is built the same way as a normal placement.
                if (_config.EdgeSnapEnabled &&
                    BrepGeometryService.TryGetEdgeAlignedPlane(targetBrep, fleePointOnBrep, fleeNormal, out var flipAlignedPlane))
                {
                    if (_config.FlipNormal)
                    {
                        BrepGeometryService.TryFlipPlaneNormal(ref flipAlignedPlane);
                    }

                    if (Math.Abs(_config.ExtraElevation) > 0.0)
                    {
                        flipAlignedPlane.Origin += flipAlignedPlane.ZAxis * _config.ExtraElevation;
                    }

                    return BrepGeometryService.BuildTransformFromPlaneXYZ(flipAlignedPlane, _config.RotationDegrees, _config.ScaleFactorX, _config.ScaleFactorY, _config.ScaleFactorZ);
                }

                var fleeTransform = BlockTransformService.BuildPlacementTransformXY(
                    fleePointOnBrep, fleeNormal,
                    _config.RotationDegrees,
                    _config.ScaleFactorX,
                    _config.ScaleFactorY,
                    _config.ScaleFactorZ,
                    _config.ExtraElevation,
                    _config.FlipNormal,
                    _config.HelperXAxisWorld);
                return fleeTransform;
            }
            return Transform.Unset;
        }
    }
}
