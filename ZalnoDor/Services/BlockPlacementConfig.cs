/*
 * Holds the mutable state of a block placement session. BlockPlacementConfig carries the rotation,
 * per-axis scale, elevation, spacing, mirror and display switches, and raises Changed only through
 * NotifyChanged. None of its setters calls NotifyChanged, so a writer must call it after a batch
 * of changes. MouseInteractionState and DataObjectEditState describe one placed preview while it
 * is re-picked or dragged.
 */
using System;
using Rhino.Geometry;

namespace ZalnoDor.Services
{
    /// <summary>Live settings of a placement session, changed by hotkeys and read by the point getter.</summary>
    public sealed class BlockPlacementConfig
    {
        public double RotationDegrees { get; set; }
        public double RotationStepDegrees { get; set; }
        public double ScaleFactorX { get; set; } = 1.0;
        public double ScaleFactorY { get; set; } = 1.0;
        public double ScaleFactorZ { get; set; } = 1.0;
        public double ScaleStep { get; set; }
        public double ExtraElevation { get; set; }
        public double ElevationStep { get; set; }
        /// <summary>
        /// Null means no spacing value is set, which a plain double could not tell apart from zero.
        /// </summary>
        public double? Space { get; set; }
        public bool FlipNormal { get; set; }
        public bool MirrorEnabled { get; set; }
        public bool EdgeSnapEnabled { get; set; }
        public bool ShowBlockDataPreview { get; set; }
        public bool ShowBlockDataBlockCurve { get; set; } = true;
        public bool ShowDistanceIndicators { get; set; }
        public bool ShowEditLabels { get; set; } = true;
        public bool SuppressPlacement { get; set; }
        public bool EndAfterNextPlacement { get; set; }
        public Vector3d HelperXAxisWorld { get; set; } = Vector3d.Unset;
        public Vector3d OriginalBlockDimensions { get; set; }
        public Plane? MirrorPlane { get; set; }
        public Point3d? MirrorPointA { get; set; }
        public Point3d? MirrorPointB { get; set; }
        public Func<int> GetSpaceExcludeIndex { get; set; }

        /// <summary>Uniform scale (Q/E, reset): reads X, sets X, Y and Z.</summary>
        public double ScaleFactor
        {
            get => ScaleFactorX;
            // Writing the uniform value overwrites any per-axis scale. Reading returns X only, so
            // after a non-uniform change Y and Z can differ from what the getter reports.
            set { ScaleFactorX = value; ScaleFactorY = value; ScaleFactorZ = value; }
        }

        public event Action Changed;

        /// <summary>
        /// Changed is handed to SafeAction.RaiseEvent together with its name instead of being
        /// invoked directly here.
        /// </summary>
        public void NotifyChanged() => ZalnoDor.Core.SafeAction.RaiseEvent(Changed, nameof(Changed));
    }

    public enum MouseInteractionState
    {
        Idle,
        PendingInteraction,
        Dragging,
        WaitingForRePick
    }

    /// <summary>State of one placed preview that the session can re-pick or drag.</summary>
    public sealed class DataObjectEditState
    {
        public int Index { get; set; }
        public Point3d Position { get; set; }
        public Vector3d SurfaceNormal { get; set; }
        public Transform Transform { get; set; }
        public double RotationDegrees { get; set; }
        public double ScaleFactorX { get; set; }
        public double ScaleFactorY { get; set; }
        public double ScaleFactorZ { get; set; }
        public double Elevation { get; set; }
        public bool FlipNormal { get; set; }
        public Guid LabelDotId { get; set; }
        public int PreviewObjectCount { get; set; }
        public int BrepFaceIndex { get; set; }
    }
}
