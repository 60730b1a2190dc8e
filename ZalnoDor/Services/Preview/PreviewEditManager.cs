/*
 * Keeps the previews placed in one Rhino document, together with at most one edit session on one
 * of them. Placements are added through the manager into a PreviewPlacementCollection bound to the
 * document. The session records the edit mode, the index of the placement under edit and a
 * ConfigSnapshot of placement values to restore. Undo removes the newest placement and ends the
 * session when its index no longer exists. Dispose ends the session before disposing the
 * collection.
 */
using System;
using Rhino;

namespace ZalnoDor.Services.Preview
{
    /// <summary>
    /// RePicking and Dragging are set by the session's two start methods, and None by FinalizeEdit.
    /// </summary>
    public enum PreviewEditMode
    {
        None,
        RePicking,
        Dragging,
        DragCompleted
    }

    /// <summary>The placement values an edit saves and restores.</summary>
    public sealed class ConfigSnapshot
    {
        /// <summary>
        /// The setters are private, so a snapshot cannot change after FromConfig builds it.
        /// </summary>
        public double RotationDegrees { get; private set; }
        public double ScaleFactorX { get; private set; }
        public double ScaleFactorY { get; private set; }
        public double ScaleFactorZ { get; private set; }
        public double Elevation { get; private set; }
        public bool FlipNormal { get; private set; }

        public static ConfigSnapshot FromConfig(double rotationDegrees, double scaleFactorX, double scaleFactorY, double scaleFactorZ, double elevation, bool flipNormal)
        {
            return new ConfigSnapshot
            {
                RotationDegrees = rotationDegrees,
                ScaleFactorX = scaleFactorX,
                ScaleFactorY = scaleFactorY,
                ScaleFactorZ = scaleFactorZ,
                Elevation = elevation,
                FlipNormal = flipNormal
            };
        }

        /// <summary>
        /// Copies the six placement values from the edit state into a new snapshot through
        /// FromConfig.
        /// </summary>
        public static ConfigSnapshot FromEditState(DataObjectEditState state)
        {
            return FromConfig(state.RotationDegrees, state.ScaleFactorX, state.ScaleFactorY, state.ScaleFactorZ, state.Elevation, state.FlipNormal);
        }
    }

    /// <summary>Which placed preview is being re-picked or dragged, and the config to restore after.</summary>
    public sealed class PreviewEditSession
    {
        public PreviewEditMode Mode { get; private set; }
        /// <summary>
        /// -1 means no placement is under edit; FinalizeEdit restores it and Undo compares it
        /// against the placement count.
        /// </summary>
        internal int EditIndex { get; private set; } = -1;
        public ConfigSnapshot SavedConfig { get; private set; }

        /// <summary>
        /// Overwrites any session already under way without finalizing it, so the earlier
        /// SavedConfig is lost.
        /// </summary>
        public void StartRePick(int index, ConfigSnapshot savedConfig)
        {
            Mode = PreviewEditMode.RePicking;
            EditIndex = index;
            SavedConfig = savedConfig;
        }

        /// <summary>
        /// editConfig is not stored; only the index and SavedConfig are kept.
        /// </summary>
        public void StartDrag(int index, ConfigSnapshot savedConfig, ConfigSnapshot editConfig)
        {
            Mode = PreviewEditMode.Dragging;
            EditIndex = index;
            SavedConfig = savedConfig;
        }

        /// <summary>
        /// Clears all three values, so SavedConfig is null whenever Mode is None after an edit.
        /// </summary>
        public void FinalizeEdit()
        {
            Mode = PreviewEditMode.None;
            EditIndex = -1;
            SavedConfig = null;
        }
    }

    /// <summary>Placed previews of a session and the edit under way on them.</summary>
    public sealed class PreviewEditManager : IDisposable
    {
        public PreviewEditManager(RhinoDoc doc)
        {
            Placements = new PreviewPlacementCollection(doc);
            Session = new PreviewEditSession();
        }

        public PreviewPlacementCollection Placements { get; }
        public PreviewEditSession Session { get; }

        /// <summary>
        /// Passes every argument unchanged to the collection; the session is not touched.
        /// </summary>
        public void AddPlacement(System.Collections.Generic.IReadOnlyList<Guid> objectIds, Rhino.Geometry.Transform transform, Rhino.Geometry.Point3d position, Rhino.Geometry.Vector3d surfaceNormal,
            double rotationDegrees, double scaleFactorX, double scaleFactorY, double scaleFactorZ, double elevation, bool flipNormal,
            Guid labelDotId, int brepFaceIndex)
        {
            Placements.Add(objectIds, transform, position, surfaceNormal, rotationDegrees, scaleFactorX, scaleFactorY, scaleFactorZ, elevation, flipNormal, labelDotId, brepFaceIndex);
        }

        /// <summary>Removes the last placed preview; an edit on it ends with it.</summary>
        public bool Undo()
        {
            // Returns false with the session untouched when the collection reports nothing
            // removed.
            if (!Placements.RemoveLast()) return false;
            // With no edit, EditIndex is -1 and never reaches Count. With three placements and
            // index 2 under edit, removing the last leaves Count 2, and since 2 >= 2 the edit
            // ends.
            if (Session.EditIndex >= Placements.Count) Session.FinalizeEdit();
            return true;
        }

        public void Dispose()
        {
            // The session is finalized before the collection is disposed, so no index is left
            // pointing into a disposed collection.
            Session.FinalizeEdit();
            Placements.Dispose();
        }
    }
}
