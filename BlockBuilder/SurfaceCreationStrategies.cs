/*
 * Three strategies turn a curve into a Brep (planar fill, full revolution about an axis, extrusion
 * along a vector), and a selector keeps them in registration order. The selector holds a default
 * and an optional current choice; Current falls back to the default while nothing is chosen.
 * Callers pick by name or instance, cycle through the list, or ask which strategies accept a given
 * curve. Each Create re-runs CanCreate and returns null when the curve is rejected or the Rhino
 * call yields nothing.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace BlockBuilder
{
    /// <summary>
    /// Planar surface creation strategy — creates planar surface from closed planar curve.
    /// </summary>
    public sealed class PlanarSurfaceStrategy : ISurfaceCreationStrategy
    {
        public string Name => "Planar";
        public string Description => "Creates a planar surface from a closed planar curve";

        public bool CanCreate(Curve curve)
        {
            // Open or non-planar curves give false, and Create then returns null without calling
            // Rhino.
            return curve != null && curve.IsClosed && curve.IsPlanar();
        }

        public Brep Create(Curve curve, object parameters = null)
        {
            if (!CanCreate(curve)) return null;
            var breps = Brep.CreatePlanarBreps(curve);
            // CreatePlanarBreps can return several Breps; only the first is kept.
            if (breps == null || breps.Length == 0) return null;
            return breps[0];
        }
    }

    /// <summary>
    /// Revolved surface creation strategy — creates surface by revolving curve around axis.
    /// </summary>
    public sealed class RevolvedSurfaceStrategy : ISurfaceCreationStrategy
    {
        public string Name => "Revolve";
        public string Description => "Creates a revolved surface by rotating curve around an axis";

        public bool CanCreate(Curve curve)
        {
            return curve != null;
        }

        public Brep Create(Curve curve, object parameters = null)
        {
            if (!CanCreate(curve)) return null;

            Line axis;
            // Any parameters value that is not a Line, including null, falls back to the world Z
            // axis through the origin.
            if (parameters is Line line)
            {
                axis = line;
            }
            else
            {
                axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
            }

            // Revolves a full turn, 0 to 2π radians; a null RevSurface becomes a null Brep.
            var revSurface = RevSurface.Create(curve, axis, 0.0, 2.0 * Math.PI);
            return revSurface?.ToBrep();
        }
    }

    /// <summary>
    /// Extruded surface creation strategy — creates extruded surface along direction.
    /// </summary>
    public sealed class ExtrudedSurfaceStrategy : ISurfaceCreationStrategy
    {
        public string Name => "Extrude";
        public string Description => "Creates an extruded surface by extending curve along a direction";

        public bool CanCreate(Curve curve)
        {
            return curve != null;
        }

        public Brep Create(Curve curve, object parameters = null)
        {
            if (!CanCreate(curve)) return null;

            // The vector is used as given, not unitized, so its length sets the extrusion
            // distance; a non-Vector3d parameter gives a unit extrusion along Z.
            Vector3d direction = parameters is Vector3d v ? v : Vector3d.ZAxis;
            return Surface.CreateExtrusion(curve, direction)?.ToBrep();
        }
    }

    /// <summary>
    /// Strategy selector — registry and selection logic for surface creation strategies.
    /// </summary>
    public sealed class SurfaceCreationStrategySelector
    {
        private readonly List<ISurfaceCreationStrategy> _strategies;
        private ISurfaceCreationStrategy _default;
        private ISurfaceCreationStrategy _current;

        public ISurfaceCreationStrategy Current => _current ?? _default;

        public SurfaceCreationStrategySelector()
        {
            _strategies = new List<ISurfaceCreationStrategy>();
            // Planar is registered first and flagged as default, so it is Current until SetCurrent
            // or CycleNext picks another.
            Register(new PlanarSurfaceStrategy(), isDefault: true);
            Register(new RevolvedSurfaceStrategy());
            Register(new ExtrudedSurfaceStrategy());
        }

        public void Register(ISurfaceCreationStrategy strategy, bool isDefault = false)
        {
            // Null is ignored, but duplicates are not checked, so one instance registered twice
            // appears twice when cycling.
            if (strategy == null) return;
            _strategies.Add(strategy);
            // The first registered strategy becomes default even without the flag; a later flagged
            // strategy replaces it.
            if (isDefault || _default == null)
            {
                _default = strategy;
            }
        }

        public void SetCurrent(string name)
        {
            // Matches Name case-insensitively; an unknown name sets _current to null, which makes
            // Current revert to the default.
            _current = _strategies.Find(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public void SetCurrent(ISurfaceCreationStrategy strategy)
        {
            _current = strategy;
        }

        public ISurfaceCreationStrategy CycleNext()
        {
            if (_strategies.Count == 0) return null;

            // With no current choice idx starts at -1, so the first call picks index 0 (Planar
            // with the built-ins), leaving Current unchanged. Example with three strategies:
            // current at index 2 gives (2 + 1) % 3 = 0, wrapping back to the start.
            int idx = _current != null ? _strategies.IndexOf(_current) : -1;
            idx = (idx + 1) % _strategies.Count;
            _current = _strategies[idx];
            return _current;
        }

        public ISurfaceCreationStrategy FindApplicable(Curve curve)
        {
            // Returns the first strategy in registration order whose CanCreate accepts the curve,
            // or null; with only the built-ins, Revolve accepts any non-null curve, so only a null
            // curve yields null.
            return _strategies.Find(s => s.CanCreate(curve));
        }

        public IEnumerable<ISurfaceCreationStrategy> GetAll()
        {
            // Returns a copy, so callers cannot reorder or change the registry.
            return new List<ISurfaceCreationStrategy>(_strategies);
        }

        public IEnumerable<ISurfaceCreationStrategy> GetApplicable(Curve curve)
        {
            // Same test as FindApplicable but keeps every match in registration order, giving an
            // empty list when none accept.
            var result = new List<ISurfaceCreationStrategy>();
            foreach (var s in _strategies)
            {
                if (s.CanCreate(curve))
                {
                    result.Add(s);
                }
            }
            return result;
        }
    }
}
