using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Input;
using ZalnoDor.Services.Preview;
using ZalnoDor.Contracts;

namespace ZalnoDor.Services.Preview
{
    /// <summary>
    /// Collection of placements for edit mode - holds the Rhino objects, transforms, and per-instance state.
    /// </summary>
    public sealed class PreviewPlacementCollection : IPreviewPlacementCollection
    {
        /// <summary>
        /// _objectIds is one flat list. Each placement owns a contiguous run of
        /// max(PreviewObjectCount, 1) ids, in placement order. With counts 3, 0 and 2, the runs are
        /// 0-2, 3 and 4-5.
        /// </summary>
        private readonly RhinoDoc _doc;
        private readonly System.Collections.Generic.List<Guid> _objectIds;
        private readonly System.Collections.Generic.List<Transform> _transforms;
        /// <summary>
        /// _transforms and _editStates are kept one-to-one and in the same order.
        /// </summary>
        private readonly System.Collections.Generic.List<DataObjectEditState> _editStates;
        private bool _disposed;

        public PreviewPlacementCollection(RhinoDoc doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _objectIds = new System.Collections.Generic.List<Guid>();
            _transforms = new System.Collections.Generic.List<Transform>();
            _editStates = new System.Collections.Generic.List<DataObjectEditState>();
        }

        /// <summary>
        /// Counts placements, not document objects.
        /// </summary>
        public int Count => _editStates.Count;

        public System.Collections.Generic.IReadOnlyList<Transform> Transforms => _transforms;

        public System.Collections.Generic.IReadOnlyList<DataObjectEditState> EditStates => _editStates;

        public System.Collections.Generic.IReadOnlyList<Guid> ObjectIds => _objectIds;

        /// <summary>
        /// Raised when a placement is added to the collection.
        /// </summary>
        public event Action<DataObjectEditState> PlacementAdded;

        /// <summary>
        /// Raised when a placement is removed from the collection.
        /// </summary>
        public event Action<int> PlacementRemoved;

        /// <summary>
        /// Raised when a placement is updated.
        /// </summary>
        public event Action<int, DataObjectEditState> PlacementUpdated;

        /// <summary>
        /// Adds a placement to the collection.
        /// </summary>
        public void Add(System.Collections.Generic.IReadOnlyList<Guid> objectIds, Transform transform, Point3d position, Vector3d surfaceNormal,
            double rotationDegrees, double scaleFactorX, double scaleFactorY, double scaleFactorZ, double elevation, bool flipNormal,
            Guid labelDotId, int brepFaceIndex = -1)
        {
            // A null or empty id list adds nothing and raises no event. This keeps every run at
            // least one id long.
            if (objectIds == null || objectIds.Count == 0) return;

            foreach (var id in objectIds)
            {
                _objectIds.Add(id);
            }
            // The transform is stored twice, in _transforms and in the edit state. UpdateAt
            // updates both.
            _transforms.Add(transform);

            // Index is the position at add time. It stays correct because removal only ever takes
            // the last placement.
            var editState = new DataObjectEditState
            {
                Position = position,
                SurfaceNormal = surfaceNormal,
                RotationDegrees = rotationDegrees,
                ScaleFactorX = scaleFactorX,
                ScaleFactorY = scaleFactorY,
                ScaleFactorZ = scaleFactorZ,
                Elevation = elevation,
                FlipNormal = flipNormal,
                Transform = transform,
                Index = _editStates.Count,
                PreviewObjectCount = objectIds.Count,
                LabelDotId = labelDotId,
                BrepFaceIndex = brepFaceIndex
            };
            _editStates.Add(editState);
            PlacementAdded?.Invoke(editState);
        }

        /// <summary>
        /// Removes the most recently added placement.
        /// </summary>
        public bool RemoveLast()
        {
            if (_editStates.Count == 0) return false;

            // Only the last placement is removed, so the Index values of all earlier placements
            // stay valid.
            var index = _editStates.Count - 1;

            // Get object count for this placement
            var editState = _editStates[index];

            // Delete label dot if it exists
            if (editState.LabelDotId != Guid.Empty)
            {
                try
                {
                    _doc.Objects.Delete(editState.LabelDotId, quiet: true);
                }
                catch
                {
                    // Silently ignore deletion failures
                }
            }

            // Delete all objects for this placement
            var objectCount = editState.PreviewObjectCount > 0 ? editState.PreviewObjectCount : 1;
            // The last placement's run sits at the tail of _objectIds, so ids are popped from the
            // end. The floor of 1 matches the offset rule used elsewhere.
            for (int i = 0; i < objectCount && _objectIds.Count > 0; i++)
            {
                var objId = _objectIds[_objectIds.Count - 1];
                // A thrown delete is swallowed, and the id is still dropped from the list.
                try
                {
                    _doc.Objects.Delete(objId, quiet: true);
                }
                catch
                {
                    // Silently ignore deletion failures
                }
                _objectIds.RemoveAt(_objectIds.Count - 1);
            }

            _editStates.RemoveAt(index);
            if (_transforms.Count > 0)
            {
                // The transform removal is guarded separately from the edit states.
                _transforms.RemoveAt(_transforms.Count - 1);
            }

            // Raised after the lists shrink. The index passed equals the new Count.
            PlacementRemoved?.Invoke(index);

            try
            {
                // Redraw failures are swallowed, so a successful removal still returns true.
                _doc.Views.Redraw();
            }
            catch
            {
                // Silently ignore redraw failures
            }

            return true;
        }

        /// <summary>
        /// Updates the transform for a given placement index.
        /// </summary>
        public void UpdateAt(int index, Transform newTransform, Point3d newPosition, Vector3d newNormal)
        {
            if (index < 0 || index >= _editStates.Count) return;

            var editState = _editStates[index];
            // The edit state is changed in place, so references already obtained from GetAt or
            // EditStates see the new values.
            editState.Position = newPosition;
            editState.SurfaceNormal = newNormal;
            editState.Transform = newTransform;

            // The transform list is only written when it has a slot at this index.
            if (index < _transforms.Count)
            {
                _transforms[index] = newTransform;
            }

            PlacementUpdated?.Invoke(index, editState);
        }

        /// <summary>
        /// Deletes all objects associated with a specific placement (used for lazy rebuild).
        /// </summary>
        public bool DeleteObjectsAt(int index)
        {
            // Slots are set to Guid.Empty instead of being removed, so the runs of later
            // placements keep their offsets until ReplaceObjectIdsAt fills them.
            if (index < 0 || index >= _editStates.Count) return false;

            var editState = _editStates[index];
            var objectCount = editState.PreviewObjectCount > 0 ? editState.PreviewObjectCount : 1;

            // Calculate starting object index for this placement
            int startObjectIndex = 0;
            // The start of a run is the sum of the preceding run lengths, each counted as at least
            // 1.
            for (int i = 0; i < index; i++)
            {
                startObjectIndex += _editStates[i].PreviewObjectCount > 0 ? _editStates[i].PreviewObjectCount : 1;
            }

            // Delete all objects for this placement
            for (int i = 0; i < objectCount && startObjectIndex + i < _objectIds.Count; i++)
            {
                var objId = _objectIds[startObjectIndex + i];
                // Already-cleared slots are skipped, so calling this twice deletes nothing more.
                if (objId != Guid.Empty)
                {
                    try
                    {
                        _doc.Objects.Delete(objId, quiet: true);
                    }
                    catch
                    {
                        // Silently ignore deletion failures
                    }
                    _objectIds[startObjectIndex + i] = Guid.Empty;
                }
            }

            try
            {
                _doc.Views.Redraw();
            }
            catch
            {
                // Silently ignore redraw failures
            }

            return true;
        }

        /// <summary>
        /// Replaces object IDs for a placement after rebuild.
        /// </summary>
        public bool ReplaceObjectIdsAt(int index, System.Collections.Generic.IReadOnlyList<Guid> newIds)
        {
            // An empty newIds is rejected. A PreviewObjectCount of 0 would still be counted as a
            // run of 1, and the offsets would drift.
            if (index < 0 || index >= _editStates.Count || newIds == null || newIds.Count == 0) return false;

            var editState = _editStates[index];
            var objectCount = editState.PreviewObjectCount > 0 ? editState.PreviewObjectCount : 1;

            // Calculate starting object index for this placement
            int startObjectIndex = 0;
            for (int i = 0; i < index; i++)
            {
                startObjectIndex += _editStates[i].PreviewObjectCount > 0 ? _editStates[i].PreviewObjectCount : 1;
            }

            // Remove old IDs
            if (startObjectIndex < _objectIds.Count)
            {
                // Min limits the removal when fewer ids remain after the start index than the run
                // length.
                var countToRemove = System.Math.Min(objectCount, _objectIds.Count - startObjectIndex);
                _objectIds.RemoveRange(startObjectIndex, countToRemove);
            }

            // Insert new IDs
            _objectIds.InsertRange(startObjectIndex, newIds);
            // Updating the count shifts the offsets of every later run. Replacing 2 ids with 3
            // moves the following runs up by 1.
            editState.PreviewObjectCount = newIds.Count;

            return true;
        }

        /// <summary>
        /// Gets the object IDs for a specific placement.
        /// </summary>
        public IReadOnlyList<Guid> GetObjectIdsAt(int index)
        {
            // An out-of-range index gives an empty list, never null.
            if (index < 0 || index >= _editStates.Count) return new List<Guid>();

            var editState = _editStates[index];
            var objectCount = editState.PreviewObjectCount > 0 ? editState.PreviewObjectCount : 1;

            // Calculate starting object index for this placement
            int startObjectIndex = 0;
            for (int i = 0; i < index; i++)
            {
                startObjectIndex += _editStates[i].PreviewObjectCount > 0 ? _editStates[i].PreviewObjectCount : 1;
            }

            // Collect IDs
            var result = new System.Collections.Generic.List<Guid>();
            for (int i = 0; i < objectCount && startObjectIndex + i < _objectIds.Count; i++)
            {
                result.Add(_objectIds[startObjectIndex + i]);
            }

            return result;
        }

        /// <summary>
        /// Gets the edit state for a specific placement index.
        /// </summary>
        public DataObjectEditState GetAt(int index)
        {
            // An out-of-range index gives null, unlike GetObjectIdsAt.
            if (index < 0 || index >= _editStates.Count) return null;
            return _editStates[index];
        }

        /// <summary>
        /// Clears all placements and deletes their Rhino objects.
        /// </summary>
        public void Clear()
        {
            // Label dots are deleted before the placement objects. Each deletion failure is
            // swallowed individually.
            foreach (var editState in _editStates)
            {
                if (editState.LabelDotId != Guid.Empty)
                {
                    try
                    {
                        _doc.Objects.Delete(editState.LabelDotId, quiet: true);
                    }
                    catch
                    {
                        // Silently ignore deletion failures
                    }
                }
            }

            foreach (var objId in _objectIds)
            {
                try
                {
                    _doc.Objects.Delete(objId, quiet: true);
                }
                catch
                {
                    // Silently ignore deletion failures
                }
            }
            // The lists are emptied even if some deletions failed.
            _objectIds.Clear();
            _transforms.Clear();
            _editStates.Clear();

            try
            {
                _doc.Views.Redraw();
            }
            catch
            {
                // Silently ignore redraw failures
            }
        }

        /// <summary>
        /// Dispose deletes no document objects. Call Clear first to remove them.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
        }
    }
}
