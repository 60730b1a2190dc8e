/*
 * Holds the mutable inputs a placement strategy needs to build one block transform: document,
 * target Brep and its object, chosen definition or definitions, hit point and normal, orientation
 * options and progress through pairs. The constructor sets non-zero defaults, and Clone copies
 * every property into a fresh instance so one placement's settings can be varied without touching
 * another's.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BlockOnSurface
{
    /// <summary>
    /// Rich context container passed to placement strategies, containing
    /// all geometry, settings, and state needed to build the placement XForm.
    /// </summary>
    public sealed class PlacementStrategyContext
    {
        public RhinoDoc Document { get; set; }

        public Brep TargetSurface { get; set; }
        public RhinoObject SurfaceObject { get; set; }

        public InstanceDefinition BlockDefinition { get; set; }
        /// <summary>
        /// Starts as an empty array rather than null, so readers can enumerate it without a null
        /// check.
        /// </summary>
        public IReadOnlyList<InstanceDefinition> BlockDefinitions { get; set; }

        public Point3d HitPoint { get; set; }
        public Vector3d SurfaceNormal { get; set; }

        /// <summary>
        /// Set to Vector3d.Unset by default; an unset vector fails IsValid, so it can be told apart
        /// from a real axis, including the zero vector.
        /// </summary>
        public Vector3d HelperAxis { get; set; }
        /// <summary>
        /// Nullable: null means no mirror plane was supplied, which is kept separate from the
        /// MirrorEnabled flag.
        /// </summary>
        public Plane? MirrorPlane { get; set; }

        /// <summary>
        /// The constructor sets this to 90.0 rather than 0 and ScaleFactor to 1.0, while
        /// ExtraElevation keeps its 0 default.
        /// </summary>
        public double RotationDegrees { get; set; }
        public double ScaleFactor { get; set; }
        public double ExtraElevation { get; set; }

        public bool FlipNormal { get; set; }
        public bool MirrorEnabled { get; set; }

        public int CurrentPairIndex { get; set; }
        public int TotalPairs { get; set; }

        public object AdditionalData { get; set; }

        public PlacementStrategyContext()
        {
            BlockDefinitions = Array.Empty<InstanceDefinition>();
            RotationDegrees = 90.0;
            ScaleFactor = 1.0;
            HelperAxis = Vector3d.Unset;
        }

        /// <summary>
        /// Shallow copy: points, vectors, the plane, numbers and flags are copied as values, but
        /// Document, TargetSurface, SurfaceObject, the definitions, the BlockDefinitions list and
        /// AdditionalData are shared references, so changing the cloned Brep also changes the
        /// original's.
        /// </summary>
        public PlacementStrategyContext Clone()
        {
            return new PlacementStrategyContext
            {
                Document = Document,
                TargetSurface = TargetSurface,
                SurfaceObject = SurfaceObject,
                BlockDefinition = BlockDefinition,
                BlockDefinitions = BlockDefinitions,
                HitPoint = HitPoint,
                SurfaceNormal = SurfaceNormal,
                HelperAxis = HelperAxis,
                MirrorPlane = MirrorPlane,
                RotationDegrees = RotationDegrees,
                ScaleFactor = ScaleFactor,
                ExtraElevation = ExtraElevation,
                FlipNormal = FlipNormal,
                MirrorEnabled = MirrorEnabled,
                CurrentPairIndex = CurrentPairIndex,
                TotalPairs = TotalPairs,
                AdditionalData = AdditionalData
            };
        }
    }
}
