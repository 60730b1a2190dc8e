/*
 * Places block instances on a target surface in a Rhino document, using a transform built from a
 * hit point, a surface normal and user settings, with an optional mirrored copy. Concrete
 * strategies share a base whose Execute checks applicability, computes the transform, adds the
 * main instance and then tries a mirror instance, reporting through a result object. Two wrapper
 * strategies hand transform work to an inner strategy: one sets mirroring on a cloned context, the
 * other first moves the hit point onto a nearby edge. A selector stores strategies by mode and by
 * case-insensitive name and falls back to a default, and a static factory builds preset selectors.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI.Gumball;
using ZalnoDor.Services;

namespace BlockOnSurface
{
    /// <summary>
    /// Result of a placement strategy execution.
    /// Encapsulates success/failure with detailed error information.
    /// </summary>
    public sealed class PlacementStrategyResult
    {
        /// <summary>
        /// Only Ok and OkWithMirror set this to true; Fail and Cancelled leave it false and fill
        /// Error instead.
        /// </summary>
        public bool Success { get; private set; }
        public Transform Transform { get; private set; }
        /// <summary>
        /// Together with MirrorInstanceId, this stays null unless the result was built by
        /// OkWithMirror.
        /// </summary>
        public Transform? MirrorTransform { get; private set; }
        public Guid PlacedInstanceId { get; private set; }
        public Guid? MirrorInstanceId { get; private set; }
        public string Error { get; private set; }
        /// <summary>
        /// Defaults to 1 from Ok and 2 from OkWithMirror, but callers may pass any count.
        /// </summary>
        public int PlacedCount { get; private set; }

        /// <summary>
        /// A private constructor means results come only from the factory methods below, so the
        /// fields stay consistent with Success.
        /// </summary>
        private PlacementStrategyResult() { }

        public static PlacementStrategyResult Ok(Transform transform, Guid instanceId, int placedCount = 1)
        {
            return new PlacementStrategyResult
            {
                Success = true,
                Transform = transform,
                PlacedInstanceId = instanceId,
                PlacedCount = placedCount
            };
        }

        public static PlacementStrategyResult OkWithMirror(
            Transform transform,
            Guid instanceId,
            Transform mirrorTransform,
            Guid mirrorInstanceId,
            int placedCount = 2)
        {
            return new PlacementStrategyResult
            {
                Success = true,
                Transform = transform,
                PlacedInstanceId = instanceId,
                MirrorTransform = mirrorTransform,
                MirrorInstanceId = mirrorInstanceId,
                PlacedCount = placedCount
            };
        }

        /// <summary>
        /// A null message becomes "Unknown error", so a failed result never carries a null Error.
        /// </summary>
        public static PlacementStrategyResult Fail(string error)
        {
            return new PlacementStrategyResult
            {
                Success = false,
                Error = error ?? "Unknown error"
            };
        }

        /// <summary>
        /// Cancellation differs from failure only by the Error text "Cancelled", so callers must
        /// compare that string to tell the two apart.
        /// </summary>
        public static PlacementStrategyResult Cancelled()
        {
            return new PlacementStrategyResult
            {
                Success = false,
                Error = "Cancelled"
            };
        }
    }

    /// <summary>
    /// Base class for placement strategies.
    /// Provides common functionality and helper methods.
    /// </summary>
    public abstract class PlacementStrategyBase : IPlacementStrategy
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract PlacementMode Mode { get; }

        public abstract Transform ComputeTransform(PlacementStrategyContext context);

        public virtual bool UsesHelperAxis => false;
        public virtual bool SupportsMirror => false;
        public virtual bool SupportsNavigation => false;

        /// <summary>
        /// Checks only that the required references are non-null; subclasses add their own
        /// conditions on top with a logical AND.
        /// </summary>
        public virtual bool IsApplicable(PlacementStrategyContext context)
        {
            return context != null &&
                   context.Document != null &&
                   context.TargetSurface != null &&
                   context.BlockDefinition != null;
        }

        /// <summary>
        /// Dereferences context without a null check, so it relies on being called with a non-null
        /// context, as Execute does after IsApplicable.
        /// </summary>
        public virtual Transform? ComputeMirrorTransform(PlacementStrategyContext context, Transform baseTransform)
        {
            if (!SupportsMirror || !context.MirrorEnabled || !context.MirrorPlane.HasValue)
                return null;

            if (!context.MirrorPlane.Value.IsValid)
                return null;

            // Rhino multiplies right to left, so the block is first placed by baseTransform and
            // then reflected across the mirror plane in world coordinates.
            return Transform.Mirror(context.MirrorPlane.Value) * baseTransform;
        }

        public virtual PlacementStrategyResult Execute(PlacementStrategyContext context)
        {
            if (!IsApplicable(context))
                return PlacementStrategyResult.Fail("Strategy not applicable to context");

            // A transform that fails IsValid stops the placement before anything is added to the
            // document.
            var transform = ComputeTransform(context);
            if (!transform.IsValid)
                return PlacementStrategyResult.Fail("Invalid transform computed");

            var doc = context.Document;
            var definition = context.BlockDefinition;

            // Place main instance
            var instanceId = doc.Objects.AddInstanceObject(definition.Index, transform);
            // Guid.Empty means the document added nothing, so there is no partial state to undo.
            if (instanceId == Guid.Empty)
                return PlacementStrategyResult.Fail("Failed to add instance object");

            // Place mirror instance if enabled
            var mirrorTransform = ComputeMirrorTransform(context, transform);
            // A missing or failed mirror does not fail the call: the main instance stays in the
            // document and the result is Ok with a count of 1.
            if (mirrorTransform.HasValue && mirrorTransform.Value.IsValid)
            {
                var mirrorId = doc.Objects.AddInstanceObject(definition.Index, mirrorTransform.Value);
                if (mirrorId != Guid.Empty)
                {
                    return PlacementStrategyResult.OkWithMirror(transform, instanceId, mirrorTransform.Value, mirrorId, 2);
                }
            }

            return PlacementStrategyResult.Ok(transform, instanceId, 1);
        }

        /// <summary>
        /// Common transform computation for placement.
        /// </summary>
        protected Transform BuildPlacementTransform(
            Point3d point,
            Vector3d normal,
            double rotationDegrees,
            double scaleFactor,
            double extraElevation,
            bool flipNormal,
            Vector3d helperAxis)
        {
            if (!point.IsValid || !normal.IsValid || normal.IsTiny())
                return Transform.Unset;

            // Flipping reverses the side of the surface that the block's local Z axis points to.
            var n = flipNormal ? -normal : normal;
            // Unitize returns false for a zero-length vector, which would give no usable
            // orientation.
            if (!n.Unitize())
                return Transform.Unset;

            Plane plane;
            // The block's X axis is n × helperAxis, perpendicular to both. For example, n =
            // (0,0,1) and axis = (1,0,0) give xDir = (0,1,0) and yDir = n × xDir = (-1,0,0), and
            // the plane normal xDir × yDir comes back to n.
            if (helperAxis.IsValid && !helperAxis.IsTiny())
            {
                var xDir = Vector3d.CrossProduct(n, helperAxis);
                // When the helper axis is parallel to the normal the cross product vanishes, so
                // world Z is tried and then world X. A normal along Z therefore falls through to
                // X.
                if (xDir.IsTiny())
                    xDir = Vector3d.CrossProduct(n, Vector3d.ZAxis);
                if (xDir.IsTiny())
                    xDir = Vector3d.CrossProduct(n, Vector3d.XAxis);
                xDir.Unitize();

                var yDir = Vector3d.CrossProduct(n, xDir);
                yDir.Unitize();

                plane = new Plane(point, xDir, yDir);
            }
            else
            {
                // With no helper axis, Rhino chooses the in-plane axes from the normal alone, so
                // only rotationDegrees controls the block's spin.
                plane = new Plane(point, n);
            }

            if (!plane.IsValid)
                return Transform.Unset;

            // The offset is applied along the unitized normal, after flipping, so 2.0 with n =
            // (0,0,1) raises the origin by 2 model units. Offsets within ZeroTolerance are
            // ignored.
            if (Math.Abs(extraElevation) > RhinoMath.ZeroTolerance)
                plane.Origin += n * extraElevation;

            var toPlane = Transform.PlaneToPlane(Plane.WorldXY, plane);
            var rotation = Transform.Rotation(RhinoMath.ToRadians(rotationDegrees), Vector3d.ZAxis, Point3d.Origin);
            var scale = Transform.Scale(Point3d.Origin, scaleFactor);

            // Applied right to left: scale about the definition origin, then rotation about its Z
            // axis, then mapping WorldXY onto the surface plane. For example, with 90° and scale
            // 2, the definition point (1,0,0) becomes (2,0,0), then (0,2,0), then origin +
            // 2·plane.YAxis.
            return toPlane * rotation * scale;
        }
    }

    /// <summary>
    /// Single block placement without helper axis.
    /// </summary>
    public sealed class SinglePlacementStrategy : PlacementStrategyBase
    {
        public override string Name => "Single";
        public override string Description => "Single block placement without helper axis";
        public override PlacementMode Mode => PlacementMode.Single;
        public override bool SupportsMirror => true;

        public override Transform ComputeTransform(PlacementStrategyContext context)
        {
            // Passing Vector3d.Unset makes the builder take the plane-from-normal branch, so any
            // HelperAxis in the context is ignored here.
            return BuildPlacementTransform(
                context.HitPoint,
                context.SurfaceNormal,
                context.RotationDegrees,
                context.ScaleFactor,
                context.ExtraElevation,
                context.FlipNormal,
                Vector3d.Unset);
        }
    }

    /// <summary>
    /// Pair block placement with helper axis alignment.
    /// </summary>
    public sealed class PairPlacementStrategy : PlacementStrategyBase
    {
        public override string Name => "Pair";
        public override string Description => "Pair placement with helper axis alignment";
        public override PlacementMode Mode => PlacementMode.Pair;
        public override bool UsesHelperAxis => true;
        public override bool SupportsMirror => true;

        /// <summary>
        /// Without a usable helper axis this strategy is not applicable, so SelectBest moves on to
        /// Single.
        /// </summary>
        public override bool IsApplicable(PlacementStrategyContext context)
        {
            return base.IsApplicable(context) &&
                   context.HelperAxis.IsValid &&
                   !context.HelperAxis.IsTiny();
        }

        public override Transform ComputeTransform(PlacementStrategyContext context)
        {
            return BuildPlacementTransform(
                context.HitPoint,
                context.SurfaceNormal,
                context.RotationDegrees,
                context.ScaleFactor,
                context.ExtraElevation,
                context.FlipNormal,
                context.HelperAxis);
        }
    }

    /// <summary>
    /// Multi-pair block placement with pair navigation.
    /// </summary>
    public sealed class MultiPairPlacementStrategy : PlacementStrategyBase
    {
        public override string Name => "MultiPair";
        public override string Description => "Multi-pair placement with pair navigation";
        public override PlacementMode Mode => PlacementMode.Multi;
        public override bool UsesHelperAxis => true;
        public override bool SupportsMirror => true;
        public override bool SupportsNavigation => true;

        public override bool IsApplicable(PlacementStrategyContext context)
        {
            // Checks only that TotalPairs is above 1, not the helper axis. If the axis is unset,
            // the builder falls back to orienting from the normal alone.
            return base.IsApplicable(context) && context.TotalPairs > 1;
        }

        public override Transform ComputeTransform(PlacementStrategyContext context)
        {
            return BuildPlacementTransform(
                context.HitPoint,
                context.SurfaceNormal,
                context.RotationDegrees,
                context.ScaleFactor,
                context.ExtraElevation,
                context.FlipNormal,
                context.HelperAxis);
        }
    }

    /// <summary>
    /// Mirror placement strategy that wraps another strategy.
    /// </summary>
    public sealed class MirrorPlacementStrategy : PlacementStrategyBase
    {
        private readonly IPlacementStrategy _baseStrategy;

        /// <summary>
        /// Produces names such as "MirrorSingle", which is the key the selector's name lookup uses
        /// for this wrapper.
        /// </summary>
        public override string Name => "Mirror" + _baseStrategy?.Name;
        public override string Description => "Mirror placement across defined plane";
        /// <summary>
        /// Reports the inner strategy's mode, so a selector finds the wrapper under the same mode
        /// as the strategy it wraps.
        /// </summary>
        public override PlacementMode Mode => _baseStrategy?.Mode ?? PlacementMode.Single;
        public override bool UsesHelperAxis => _baseStrategy?.UsesHelperAxis ?? false;
        public override bool SupportsMirror => true;

        public MirrorPlacementStrategy(IPlacementStrategy baseStrategy)
        {
            // A null inner strategy is replaced with Single, so later delegation always has an
            // inner strategy to call.
            _baseStrategy = baseStrategy ?? new SinglePlacementStrategy();
        }

        public override bool IsApplicable(PlacementStrategyContext context)
        {
            // Besides the inner strategy's own checks, a valid mirror plane is required, because
            // Execute forces mirroring on.
            return base.IsApplicable(context) &&
                   _baseStrategy.IsApplicable(context) &&
                   context.MirrorPlane.HasValue &&
                   context.MirrorPlane.Value.IsValid;
        }

        public override Transform ComputeTransform(PlacementStrategyContext context)
        {
            return _baseStrategy.ComputeTransform(context);
        }

        public override PlacementStrategyResult Execute(PlacementStrategyContext context)
        {
            // MirrorEnabled is set on the object returned by Clone rather than on the caller's
            // context, and the base Execute reads it from there. Because this wrapper's
            // SupportsMirror is true, ComputeMirrorTransform then yields a mirror transform.
            var contextWithMirror = context.Clone();
            contextWithMirror.MirrorEnabled = true;
            return base.Execute(contextWithMirror);
        }
    }

    /// <summary>
    /// Edge-snap placement strategy that snaps to surface edges.
    /// </summary>
    public sealed class EdgeSnapPlacementStrategy : PlacementStrategyBase
    {
        private readonly IPlacementStrategy _baseStrategy;
        /// <summary>
        /// Largest hit-point-to-edge distance, in model units, at which a snap still happens.
        /// </summary>
        private readonly double _snapDistance;

        public override string Name => "EdgeSnap" + _baseStrategy?.Name;
        public override string Description => "Placement with edge snapping";
        public override PlacementMode Mode => _baseStrategy?.Mode ?? PlacementMode.Single;
        public override bool UsesHelperAxis => _baseStrategy?.UsesHelperAxis ?? false;
        /// <summary>
        /// Unlike the mirror wrapper, mirror support here simply follows the inner strategy.
        /// </summary>
        public override bool SupportsMirror => _baseStrategy?.SupportsMirror ?? false;

        public EdgeSnapPlacementStrategy(IPlacementStrategy baseStrategy, double snapDistance = 0.5)
        {
            _baseStrategy = baseStrategy ?? new SinglePlacementStrategy();
            _snapDistance = snapDistance;
        }

        public override bool IsApplicable(PlacementStrategyContext context)
        {
            return base.IsApplicable(context) && _baseStrategy.IsApplicable(context);
        }

        /// <summary>
        /// Only HitPoint is replaced; the normal, rotation and other settings still come from the
        /// original hit, so a snapped block keeps that orientation.
        /// </summary>
        public override Transform ComputeTransform(PlacementStrategyContext context)
        {
            // First try edge snap, then fall back to base strategy
            var snappedContext = TrySnapToEdge(context);
            return _baseStrategy.ComputeTransform(snappedContext);
        }

        private PlacementStrategyContext TrySnapToEdge(PlacementStrategyContext context)
        {
            if (context.TargetSurface == null || !context.HitPoint.IsValid)
                return context;

            var brep = context.TargetSurface;
            var closestPoint = Point3d.Unset;
            var minDist = double.MaxValue;

            // Scans every edge and keeps the closest point that is strictly nearer than
            // _snapDistance. With 0.5, edges at 0.3 and 0.7 snap to the 0.3 point, while edges at
            // 0.5 or farther leave the hit unchanged. A distance of 0 or less never snaps.
            foreach (var edge in brep.Edges)
            {
                if (edge == null) continue;

                // Edges where ClosestPoint reports failure are skipped and do not count toward the
                // search.
                if (edge.ClosestPoint(context.HitPoint, out double t))
                {
                    var edgePoint = edge.PointAt(t);
                    var dist = edgePoint.DistanceTo(context.HitPoint);

                    if (dist < minDist && dist < _snapDistance)
                    {
                        minDist = dist;
                        closestPoint = edgePoint;
                    }
                }
            }

            // Point3d.Unset is invalid, so it marks that no edge was in range and the original
            // context is returned.
            if (closestPoint.IsValid)
            {
                var snappedContext = context.Clone();
                snappedContext.HitPoint = closestPoint;
                return snappedContext;
            }

            return context;
        }
    }

    /// <summary>
    /// Strategy selector that chooses the best placement strategy based on context.
    /// </summary>
    public sealed class PlacementStrategySelector
    {
        /// <summary>
        /// Holds one strategy per mode, with the last registration winning. The name dictionary
        /// uses OrdinalIgnoreCase, so "pair" and "Pair" collide.
        /// </summary>
        private readonly Dictionary<PlacementMode, IPlacementStrategy> _strategies;
        private readonly Dictionary<string, IPlacementStrategy> _namedStrategies;
        /// <summary>
        /// Null until a SetCurrent call; Current then falls back to _default, and is null only if
        /// nothing was registered.
        /// </summary>
        private IPlacementStrategy _current;
        private IPlacementStrategy _default;

        public IPlacementStrategy Current => _current ?? _default;
        public PlacementMode CurrentMode => Current?.Mode ?? PlacementMode.Single;

        public PlacementStrategySelector()
        {
            _strategies = new Dictionary<PlacementMode, IPlacementStrategy>();
            _namedStrategies = new Dictionary<string, IPlacementStrategy>(StringComparer.OrdinalIgnoreCase);
        }

        public void Register(IPlacementStrategy strategy, bool isDefault = false)
        {
            // A null strategy is ignored. The first one registered becomes the default unless a
            // later call passes isDefault true.
            if (strategy == null) return;

            // Re-registering a mode replaces it here, but a differently named earlier strategy
            // stays in _namedStrategies. GetAll can therefore return more entries than
            // GetRegisteredModes.
            _strategies[strategy.Mode] = strategy;
            _namedStrategies[strategy.Name] = strategy;

            if (isDefault || _default == null)
                _default = strategy;
        }

        public IPlacementStrategy GetStrategy(PlacementMode mode)
        {
            // An unregistered mode yields the default, which may belong to a different mode or be
            // null in an empty selector.
            return _strategies.TryGetValue(mode, out var strategy) ? strategy : _default;
        }

        public IPlacementStrategy GetStrategy(string name)
        {
            // An unknown name yields the default. A null name makes Dictionary.TryGetValue throw
            // ArgumentNullException.
            return _namedStrategies.TryGetValue(name, out var strategy) ? strategy : _default;
        }

        public void SetCurrent(PlacementMode mode)
        {
            _current = GetStrategy(mode);
        }

        public void SetCurrent(string name)
        {
            _current = GetStrategy(name);
        }

        public void SetCurrent(IPlacementStrategy strategy)
        {
            // Any value is accepted; null makes Current revert to the default.
            _current = strategy;
        }

        /// <summary>
        /// Tries modes in the order Multi, Pair, Single and returns the first applicable one. If
        /// none applies it returns the default, without checking whether the default applies
        /// either.
        /// </summary>
        public IPlacementStrategy SelectBest(PlacementStrategyContext context)
        {
            // Try multi-pair first for complex configurations
            if (_strategies.ContainsKey(PlacementMode.Multi))
            {
                var multi = _strategies[PlacementMode.Multi];
                if (multi.IsApplicable(context))
                    return multi;
            }

            // Try pair
            if (_strategies.ContainsKey(PlacementMode.Pair))
            {
                var pair = _strategies[PlacementMode.Pair];
                if (pair.IsApplicable(context))
                    return pair;
            }

            // Fall back to single
            if (_strategies.ContainsKey(PlacementMode.Single))
            {
                var single = _strategies[PlacementMode.Single];
                if (single.IsApplicable(context))
                    return single;
            }

            return _default;
        }

        public IPlacementStrategy SelectByBlockCount(int blockCount)
        {
            // Three or more blocks map to Multi, exactly two to Pair, and anything else, including
            // zero or negative counts, to Single. An unregistered mode falls back to the default,
            // so a Pair-only selector returns Pair for a count of 1.
            if (blockCount >= 3)
                return GetStrategy(PlacementMode.Multi);
            if (blockCount == 2)
                return GetStrategy(PlacementMode.Pair);
            return GetStrategy(PlacementMode.Single);
        }

        public IEnumerable<IPlacementStrategy> GetAll()
        {
            return _namedStrategies.Values;
        }

        public IEnumerable<PlacementMode> GetRegisteredModes()
        {
            return _strategies.Keys;
        }

        public bool HasStrategy(PlacementMode mode)
        {
            return _strategies.ContainsKey(mode);
        }
    }

    /// <summary>
    /// Factory for creating placement strategies.
    /// </summary>
    public static class PlacementStrategies
    {
        public static PlacementStrategySelector CreateDefault()
        {
            var selector = new PlacementStrategySelector();
            // Single is the default, so lookups that miss and SelectBest calls where nothing
            // applies both end at Single.
            selector.Register(new SinglePlacementStrategy(), isDefault: true);
            selector.Register(new PairPlacementStrategy(), isDefault: false);
            selector.Register(new MultiPairPlacementStrategy(), isDefault: false);
            return selector;
        }

        public static PlacementStrategySelector CreateSingleMode()
        {
            var selector = new PlacementStrategySelector();
            selector.Register(new SinglePlacementStrategy(), isDefault: true);
            return selector;
        }

        public static PlacementStrategySelector CreatePairMode()
        {
            var selector = new PlacementStrategySelector();
            selector.Register(new PairPlacementStrategy(), isDefault: true);
            return selector;
        }

        public static PlacementStrategySelector CreateMultiMode()
        {
            var selector = new PlacementStrategySelector();
            selector.Register(new MultiPairPlacementStrategy(), isDefault: true);
            return selector;
        }

        public static PlacementStrategySelector CreateWithMirror()
        {
            var selector = new PlacementStrategySelector();
            // Each wrapper keeps its inner strategy's mode, so mode lookups and SelectBest work as
            // in CreateDefault, but every placement also tries a mirror copy.
            selector.Register(new MirrorPlacementStrategy(new SinglePlacementStrategy()), isDefault: true);
            selector.Register(new MirrorPlacementStrategy(new PairPlacementStrategy()), isDefault: false);
            selector.Register(new MirrorPlacementStrategy(new MultiPairPlacementStrategy()), isDefault: false);
            return selector;
        }

        public static PlacementStrategySelector CreateWithEdgeSnap(double snapDistance = 0.5)
        {
            var selector = new PlacementStrategySelector();
            // All three wrappers share the same snap distance, which defaults to 0.5 model units.
            selector.Register(new EdgeSnapPlacementStrategy(new SinglePlacementStrategy(), snapDistance), isDefault: true);
            selector.Register(new EdgeSnapPlacementStrategy(new PairPlacementStrategy(), snapDistance), isDefault: false);
            selector.Register(new EdgeSnapPlacementStrategy(new MultiPairPlacementStrategy(), snapDistance), isDefault: false);
            return selector;
        }

        /// <summary>
        /// Each call creates a new instance; nothing is cached or shared between calls.
        /// </summary>
        public static IPlacementStrategy Single() => new SinglePlacementStrategy();

        public static IPlacementStrategy Pair() => new PairPlacementStrategy();

        public static IPlacementStrategy Multi() => new MultiPairPlacementStrategy();

        public static IPlacementStrategy Mirror(IPlacementStrategy baseStrategy) => new MirrorPlacementStrategy(baseStrategy);

        public static IPlacementStrategy EdgeSnap(IPlacementStrategy baseStrategy, double snapDistance = 0.5)
            => new EdgeSnapPlacementStrategy(baseStrategy, snapDistance);
    }
}
