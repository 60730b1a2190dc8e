/*
 * Holds the mutable state for placing blocks on a surface: input selections, values tied to the
 * current block size, values from the latest hit on the surface, tuning settings and results.
 * Callers read and write the typed properties directly. Extra values go into a string-keyed bag
 * through Set, Get and Has. Clone produces a copy with its own list of placed ids and its own bag,
 * but shares every referenced object with the original.
 */
using ZalnoDor.Core;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace BlockOnSurface
{
    /// <summary>
    /// Shared state passed through the placement pipeline from the UI events
    /// down to the actual block insertion.
    /// </summary>
    public sealed class PlacementPipelineContext
    {
        /// <summary>
        /// Values are stored as object, so value types are boxed. Keys use the default string
        /// comparer, which is case-sensitive.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, object> _data;

        // ------------------------------------------------------------------
        // Inputs
        // ------------------------------------------------------------------
        public RhinoDoc Document { get; set; }
        /// <summary>
        /// The constructor sets this and PairDefinitions to empty arrays, so they start as empty
        /// lists rather than null.
        /// </summary>
        public IReadOnlyList<BlockInstanceInfo> SelectedBlocks { get; set; }
        public Brep TargetSurface { get; set; }
        public RhinoObject SurfaceObject { get; set; }
        public SizeOption SizeOption { get; set; }
        public PlacementMode Mode { get; set; }
        public IReadOnlyList<PairDefinitionInfo> PairDefinitions { get; set; }

        // ------------------------------------------------------------------
        // Per-size state
        // ------------------------------------------------------------------
        public InstanceDefinition CurrentDefinition { get; set; }
        public string CurrentSizeToken { get; set; }
        public Vector3d HelperAxis { get; set; }
        /// <summary>
        /// Null means no mirror plane is set.
        /// </summary>
        public Plane? MirrorPlane { get; set; }

        // ------------------------------------------------------------------
        // Per-mouse-move state
        // ------------------------------------------------------------------
        public Point3d HitPoint { get; set; }
        public Vector3d SurfaceNormal { get; set; }
        public Transform PlacementTransform { get; set; }
        public Transform? MirrorTransform { get; set; }

        // ------------------------------------------------------------------
        // Tuning parameters
        // ------------------------------------------------------------------
        public double RotationDegrees { get; set; }
        public double ScaleFactor { get; set; }
        public double ExtraElevation { get; set; }
        public bool FlipNormal { get; set; }
        public bool MirrorEnabled { get; set; }
        /// <summary>
        /// Only the setter is private, so the list itself can still be changed. AddPlacedInstance
        /// changes it together with PlacedCount.
        /// </summary>
        public List<Guid> PlacedInstanceIds { get; private set; }

        // ------------------------------------------------------------------
        // Result tracking
        // ------------------------------------------------------------------
        public int PlacedCount { get; set; }
        /// <summary>
        /// HasError is true only for a non-empty string, so SetError(null) or SetError("") clears
        /// the error state.
        /// </summary>
        public string Error { get; set; }
        public bool IsCancelled { get; set; }

        // ------------------------------------------------------------------
        // Convenience
        // ------------------------------------------------------------------
        public bool HasError => !string.IsNullOrEmpty(Error);

        // ------------------------------------------------------------------
        // Construction
        // ------------------------------------------------------------------
        public PlacementPipelineContext()
        {
            SelectedBlocks = Array.Empty<BlockInstanceInfo>();
            PairDefinitions = Array.Empty<PairDefinitionInfo>();
            PlacedInstanceIds = new List<Guid>();
            _data = new Dictionary<string, object>();
            // Rotation starts at 90 degrees and scale at 1, so a new context carries these values
            // before any tuning.
            RotationDegrees = 90.0;
            ScaleFactor = 1.0;
            // Vector3d.Unset is not a valid vector, so an IsValid check can tell this starting
            // value apart from an axis that was assigned later.
            HelperAxis = Vector3d.Unset;
        }

        /// <summary>
        /// Chaining to this() applies all the defaults before the document is assigned.
        /// </summary>
        public PlacementPipelineContext(RhinoDoc doc) : this()
        {
            Document = doc;
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------
        public void Cancel()
        {
            // This only raises the flag. Nothing here stops work already in progress.
            IsCancelled = true;
        }

        public void SetError(string error)
        {
            Error = error;
        }

        public void AddPlacedInstance(Guid instanceId)
        {
            // Guid.Empty is ignored, so neither the list nor the count changes. A repeated id is
            // added again and counted twice.
            if (instanceId != Guid.Empty)
            {
                PlacedInstanceIds.Add(instanceId);
                PlacedCount++;
            }
        }

        /// <summary>Store an arbitrary key/value pair in the context.</summary>
        public void Set<T>(string key, T value)
        {
            // An existing key is overwritten. A null key throws from the dictionary.
            _data[key] = value;
        }

        /// <summary>Retrieve a value that was previously stored with Set&lt;T&gt;.</summary>
        public T Get<T>(string key, T defaultValue = default)
        {
            // The stored type must match T. For example, after Set("n", 3), Get<double>("n")
            // returns defaultValue because a boxed int is not a double. A stored null also returns
            // defaultValue.
            if (_data.TryGetValue(key, out var v) && v is T typed)
                return typed;
            return defaultValue;
        }

        /// <summary>
        /// This is true even when the stored value is null or of another type, so Get can still
        /// return the default.
        /// </summary>
        public bool Has(string key) => _data.ContainsKey(key);

        public PlacementPipelineContext Clone()
        {
            // The object initializer runs after the parameterless constructor, so these copies
            // replace its defaults. Brep, document, lists and other references are shared with the
            // original, not duplicated.
            var clone = new PlacementPipelineContext
            {
                Document = Document,
                SelectedBlocks = SelectedBlocks,
                TargetSurface = TargetSurface,
                SurfaceObject = SurfaceObject,
                SizeOption = SizeOption,
                Mode = Mode,
                PairDefinitions = PairDefinitions,
                CurrentDefinition = CurrentDefinition,
                CurrentSizeToken = CurrentSizeToken,
                HelperAxis = HelperAxis,
                MirrorPlane = MirrorPlane,
                HitPoint = HitPoint,
                SurfaceNormal = SurfaceNormal,
                PlacementTransform = PlacementTransform,
                MirrorTransform = MirrorTransform,
                RotationDegrees = RotationDegrees,
                ScaleFactor = ScaleFactor,
                ExtraElevation = ExtraElevation,
                FlipNormal = FlipNormal,
                MirrorEnabled = MirrorEnabled,
                PlacedCount = PlacedCount,
                Error = Error,
                IsCancelled = IsCancelled
            };

            // The clone gets its own new list, so ids added later to one context do not appear in
            // the other. PlacedCount was already copied above.
            foreach (var id in PlacedInstanceIds)
                clone.PlacedInstanceIds.Add(id);

            // Only the dictionary is new. Values held by reference are still shared between both
            // contexts.
            foreach (var kv in _data)
                clone._data[kv.Key] = kv.Value;

            return clone;
        }
    }
}
