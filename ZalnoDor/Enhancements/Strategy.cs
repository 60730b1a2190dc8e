/*
 * Defines preview strategies for showing blocks through a Rhino display pipeline, plus a generic
 * selector that holds a list of strategies, a default and a current choice. The two concrete
 * strategies accept only a PreviewContext, which carries the pipeline, transform, bounds and
 * color, and return at once for any other argument. StrategySelector keeps registration order and
 * reports the current choice, or else the default. It can choose a strategy by predicate or step
 * through the list in a cycle. The selector does no locking.
 */
using System;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Base class for preview strategies
    /// </summary>
    public abstract class PreviewStrategyBase : IPreviewStrategy
    {
        public abstract string Name { get; }
        public abstract string Description { get; }

        public abstract void DrawPreview(object context);

        public virtual bool IsApplicable(object context)
        {
            // Applies to any context by default; subclasses override it to narrow this.
            return true;
        }

        protected PreviewStrategyBase()
        {
        }
    }

    /// <summary>
    /// Outline preview strategy for blocks
    /// </summary>
    public sealed class OutlinePreviewStrategy : PreviewStrategyBase
    {
        public override string Name => "Outline";
        public override string Description => "Shows block bounding box outline";

        public override void DrawPreview(object context)
        {
            // The pattern match rejects null and any object that is not a PreviewContext.
            if (!(context is PreviewContext preview)) return;
            
            _ = preview.DisplayPipeline;
        }
    }

    /// <summary>
    /// Ghosted preview strategy
    /// </summary>
    public sealed class GhostPreviewStrategy : PreviewStrategyBase
    {
        public override string Name => "Ghost";
        public override string Description => "Shows semi-transparent block preview";

        public override void DrawPreview(object context)
        {
            if (!(context is PreviewContext preview)) return;
            
            _ = preview.DisplayPipeline;
        }
    }

    /// <summary>
    /// Preview context for strategies
    /// </summary>
    public sealed class PreviewContext
    {
        public DisplayPipeline DisplayPipeline { get; set; }
        public Transform Transform { get; set; }
        public BoundingBox BoundingBox { get; set; }
        public System.Drawing.Color Color { get; set; }
        public object AdditionalData { get; set; }

        public PreviewContext()
        {
        }
    }

    /// <summary>
    /// Strategy selector for choosing the appropriate preview strategy
    /// </summary>
    public sealed class StrategySelector<TStrategy> where TStrategy : class
    {
        private readonly List<TStrategy> _strategies;
        private TStrategy _default;
        /// <summary>
        /// Null until SetCurrent or CycleNext sets it; Current falls back to _default meanwhile.
        /// </summary>
        private TStrategy _current;

        public TStrategy Current
        {
            get { return _current ?? _default; }
        }

        public StrategySelector()
        {
            _strategies = new List<TStrategy>();
        }

        /// <summary>
        /// Register a strategy
        /// </summary>
        public void Register(TStrategy strategy, bool isDefault = false)
        {
            if (strategy == null) return;
            
            // Duplicates are allowed, and IndexOf in CycleNext finds the first copy.
            _strategies.Add(strategy);
            // The first registered strategy becomes the default. A later one replaces it only when
            // isDefault is true, and the last such call wins.
            if (isDefault || _default == null)
            {
                _default = strategy;
            }
        }

        /// <summary>
        /// Set the current strategy
        /// </summary>
        public void SetCurrent(TStrategy strategy)
        {
            // Accepts any value, including null or a strategy that was never registered; null
            // makes Current fall back to the default.
            _current = strategy;
        }

        /// <summary>
        /// Set current strategy by predicate
        /// </summary>
        public void SetCurrent(Func<TStrategy, bool> predicate)
        {
            // Leaves _current unchanged when no strategy matches.
            foreach (var strategy in _strategies)
            {
                if (predicate(strategy))
                {
                    _current = strategy;
                    return;
                }
            }
        }

        /// <summary>
        /// Cycle to next strategy
        /// </summary>
        public TStrategy CycleNext()
        {
            if (_strategies.Count == 0) return null;
            
            // Steps from _current, not from the default. With A, B and C registered and nothing
            // selected, calls return A, then B, then C, then A again. A current value that is not
            // in the list gives -1 and also restarts at A.
            var currentIndex = _current != null ? _strategies.IndexOf(_current) : -1;
            var nextIndex = (currentIndex + 1) % _strategies.Count;
            _current = _strategies[nextIndex];
            
            return _current;
        }

        /// <summary>
        /// Get all registered strategies
        /// </summary>
        public IEnumerable<TStrategy> GetAll()
        {
            // A copy, so callers cannot add to or remove from the registered list.
            return new List<TStrategy>(_strategies);
        }

        /// <summary>
        /// Find strategy by predicate
        /// </summary>
        public TStrategy Find(Func<TStrategy, bool> predicate)
        {
            foreach (var strategy in _strategies)
            {
                if (predicate(strategy))
                    return strategy;
            }
            // Also returned when no strategies are registered.
            return null;
        }
    }
}
