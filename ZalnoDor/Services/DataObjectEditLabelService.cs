/*
 * Keeps an ordered set of edit states, each shown in the Rhino document as a numbered TextDot on
 * its own layer and paired with a LabelMouseControllerService that lets the user drag it across
 * the surface. Three lists (states, controllers, dot IDs) are kept parallel, so a position in one
 * is the same label in the others, and the number shown on each dot is that position plus one.
 * Dragging feeds back through OnLabelMoved and OnLabelMovedComplete, which update the state and
 * raise ObjectMoved. Selection recolors the dots and raises ObjectSelected. Removal renumbers the
 * labels after the removed one, and Dispose clears everything.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using ZalnoDor.Contracts;
using ZalnoDor.Core;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Manages numbered edit labels (TextDots) placed on a surface.
    /// Each label gets a mouse controller so it can be dragged along the surface.
    /// </summary>
    public sealed class DataObjectEditLabelService : IDataObjectEditLabelService, IDisposable
    {
        /// <summary>
        /// Labels go on a layer looked up by this full path and created if it is absent. Unselected
        /// dots show this layer's color because their color source is the layer.
        /// </summary>
        private const string LabelLayerName = "GaltaRia_EditLabels";
        /// <summary>
        /// Object names are this prefix plus the zero-based index at creation, so the dot showing
        /// "1" carries index 0 in its name.
        /// </summary>
        private const string EditLabelPrefix = "TEN_EditLabel_";

        private RhinoDoc _doc;
        private Brep _surface;
        private Action<string> _log;
        /// <summary>
        /// _editStates, _mouseControllers and _labelDotIds are parallel: entry i of each belongs to
        /// the same label, and every add and remove works on all three at the same position.
        /// </summary>
        private List<DataObjectEditState> _editStates;
        private List<LabelMouseControllerService> _mouseControllers;
        private List<Guid> _labelDotIds;
        /// <summary>
        /// Cached index of the label layer. A value of -1 means it is not resolved yet, so
        /// EnsureLabelLayer looks it up or creates it on the next add.
        /// </summary>
        private int _labelLayerIndex;
        private DataObjectEditState _selectedState;
        private bool _disposed;

        /// <summary>
        /// ObjectSelected fires from SelectEditState only for an in-range index. ObjectMoved fires
        /// from the drag callback after each step that lands on the surface.
        /// </summary>
        public event Action<DataObjectEditState> ObjectSelected;
        public event Action<DataObjectEditState> ObjectMoved;

        public DataObjectEditState SelectedState => _selectedState;
        public IReadOnlyList<DataObjectEditState> EditStates => _editStates;

        /// <summary>
        /// The document and surface are required. The log may be null, because every log call is
        /// null-conditional.
        /// </summary>
        public DataObjectEditLabelService(RhinoDoc doc, Brep surface, Action<string> log = null)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _surface = surface ?? throw new ArgumentNullException(nameof(surface));
            _log = log;
            _editStates = new List<DataObjectEditState>();
            _mouseControllers = new List<LabelMouseControllerService>();
            _labelDotIds = new List<Guid>();
            _labelLayerIndex = -1;
            _selectedState = null;
        }

        /// <summary>
        /// Adds an edit label (TextDot) with associated mouse controller.
        /// </summary>
        public Guid AddEditLabel(DataObjectEditState state)
        {
            // A null state, or one with an invalid position, adds nothing and returns Guid.Empty,
            // so callers must check the returned ID.
            if (state == null || !state.Position.IsValid) return Guid.Empty;

            EnsureLabelLayer();

            // The new label takes the next list position: with three labels present it gets index
            // 3 and the dot text "4".
            var labelIndex = _editStates.Count;
            state.Index = labelIndex;

            // Create TextDot at position with incremental numbering
            var dot = new TextDot((labelIndex + 1).ToString(), state.Position);
            var attr = CreateLabelAttributes(labelIndex);

            // If Rhino cannot add the dot, nothing is appended to the lists, so they stay
            // parallel.
            var id = _doc.Objects.AddTextDot(dot, attr);
            if (id == Guid.Empty)
            {
                _log?.Invoke("Failed to create edit label");
                return Guid.Empty;
            }

            state.LabelDotId = id;
            _editStates.Add(state);
            _labelDotIds.Add(id);

            // Create mouse controller for this label
            var controller = new LabelMouseControllerService(
                _doc,
                _surface,
                id,
                () => state.Position,
                p => OnLabelMoved(state, p),
                () => OnLabelMovedComplete(state),
                _log,
                18,
                Color.FromArgb(255, 100, 200, 255),
                Color.FromArgb(255, 255, 180, 50));

            // The controller reads and writes this state object through closures rather than
            // through an index. It therefore stays attached to the right label after removals
            // shift positions. It uses an 18-pixel pick radius and its own hover and drag colors.
            controller.Enable();
            _mouseControllers.Add(controller);

            _log?.Invoke($"Added edit label {labelIndex + 1} at {state.Position}");
            _doc.Views.Redraw();
            return id;
        }

        /// <summary>
        /// Updates position of a specific edit label.
        /// </summary>
        public void UpdateLabelPosition(int index, Point3d newPosition)
        {
            // Out-of-range indices are ignored. Only the position and the dot change here; unlike
            // a drag, this does not recompute the surface normal.
            if (index < 0 || index >= _editStates.Count) return;

            var state = _editStates[index];
            state.Position = newPosition;

            // Update the TextDot position
            var dotId = _labelDotIds[index];
            if (dotId != Guid.Empty)
            {
                // The dot keeps its number text. TryMoveTextDot may store a new ID if an in-place
                // replace fails.
                TryMoveTextDot(dotId, (index + 1).ToString(), newPosition);
            }

            _doc.Views.Redraw();
        }

        /// <summary>
        /// Removes a specific edit label and its state.
        /// </summary>
        public void RemoveEditLabel(int index)
        {
            if (index < 0 || index >= _editStates.Count) return;

            // Remove mouse controller
            if (index < _mouseControllers.Count)
            {
                // The controller is disposed first, which turns off its mouse handling and resets
                // its dot's color before the dot is deleted. Errors are swallowed so that the
                // removal still goes ahead.
                try { _mouseControllers[index].Dispose(); } catch { }
                _mouseControllers.RemoveAt(index);
            }

            // Delete TextDot from document
            if (index < _labelDotIds.Count)
            {
                var dotId = _labelDotIds[index];
                if (dotId != Guid.Empty)
                {
                    try { _doc.Objects.Delete(dotId, true); } catch { }
                }
                _labelDotIds.RemoveAt(index);
            }

            // Remove state
            if (_selectedState == _editStates[index])
            {
                // This is a reference comparison, so a removed state cannot stay selected.
                _selectedState = null;
            }

            // The state is removed only after the checks above, which still need it at this index.
            _editStates.RemoveAt(index);

            // Renumber remaining labels
            for (int i = index; i < _editStates.Count; i++)
            {
                // Every later label moves down one. For example, removing index 0 from labels 1,
                // 2, 3 makes the old second label index 0 with text "1", and the third label index
                // 1 with text "2".
                _editStates[i].Index = i;
                if (i < _labelDotIds.Count && _labelDotIds[i] != Guid.Empty)
                {
                    TryMoveTextDot(_labelDotIds[i], (i + 1).ToString(), _editStates[i].Position);
                }
            }

            _doc.Views.Redraw();
        }

        /// <summary>
        /// Removes the last edit label.
        /// </summary>
        public void RemoveLastEditLabel()
        {
            // Does nothing when the list is empty. Otherwise it takes the same path as
            // RemoveEditLabel; removing the last entry leaves nothing to renumber.
            if (_editStates.Count > 0)
            {
                RemoveEditLabel(_editStates.Count - 1);
            }
        }

        /// <summary>
        /// Clears all edit labels and resets state.
        /// </summary>
        public void ClearAllLabels()
        {
            // Controllers are disposed before their dots are deleted. Each failure is swallowed so
            // the rest are still cleared. The label layer and its cached index are kept.
            foreach (var controller in _mouseControllers)
            {
                try { controller.Dispose(); } catch { }
            }
            _mouseControllers.Clear();

            foreach (var dotId in _labelDotIds)
            {
                if (dotId != Guid.Empty)
                {
                    try { _doc.Objects.Delete(dotId, true); } catch { }
                }
            }
            _labelDotIds.Clear();
            _editStates.Clear();
            _selectedState = null;
            _doc.Views.Redraw();
        }

        /// <summary>
        /// Selects an edit state and highlights its label.
        /// </summary>
        public void SelectEditState(int index)
        {
            // Out-of-range indices, including -1, clear the selection without changing colors or
            // raising ObjectSelected.
            if (index < 0 || index >= _editStates.Count)
            {
                _selectedState = null;
                return;
            }

            _selectedState = _editStates[index];

            // Highlight selected label
            for (int i = 0; i < _labelDotIds.Count; i++)
            {
                var dotId = _labelDotIds[i];
                if (dotId == Guid.Empty) continue;

                // The selected dot switches to its own object color and all the others go back to
                // the layer color, so at most one dot is highlighted. Controller hover and drag
                // handling also rewrite these colors.
                if (i == index)
                {
                    // Selected: highlight in red
                    TrySetObjectColor(dotId, Color.FromArgb(255, 255, 100, 100));
                }
                else
                {
                    TrySetObjectNormal(dotId);
                }
            }

            _doc.Views.Redraw();
            // The event is raised after the colors have been set.
            SafeAction.RaiseEvent(ObjectSelected, _selectedState, "ObjectSelected");
        }

        /// <summary>
        /// Gets the edit state at specified index.
        /// </summary>
        public DataObjectEditState GetEditState(int index)
        {
            // Returns null rather than throwing for an out-of-range index.
            if (index < 0 || index >= _editStates.Count) return null;
            return _editStates[index];
        }

        public int Count => _editStates.Count;

        #region Private Methods

        /// <summary>
        /// The controller calls this on each drag step with the point it found on the surface. The
        /// normal at that point is computed and stored alongside the new position.
        /// </summary>
        private void OnLabelMoved(DataObjectEditState state, Point3d newPosition)
        {
            // Update surface normal for new position
            var normal = GetSurfaceNormalAt(_surface, newPosition);
            state.SurfaceNormal = normal;
            state.Position = newPosition;
        }

        /// <summary>
        /// This is the controller's onMoved callback, which runs on every drag step that hits the
        /// surface, not only at release. As a result, this log line and ObjectMoved repeat while
        /// dragging.
        /// </summary>
        private void OnLabelMovedComplete(DataObjectEditState state)
        {
            _log?.Invoke($"Label {state.Index + 1} moved to {state.Position}");
            SafeAction.RaiseEvent(ObjectMoved, state, "ObjectMoved");
        }

        private void EnsureLabelLayer()
        {
            // Only a resolved index is cached. If both the lookup and the add fail, the index
            // stays -1, CreateLabelAttributes leaves the layer unset, and the next add tries
            // again.
            if (_labelLayerIndex >= 0) return;

            // Deleted layers are skipped in the lookup, so a deleted layer with this name leads to
            // a new one being added.
            _labelLayerIndex = _doc.Layers.FindByFullPath(LabelLayerName, true);
            if (_labelLayerIndex < 0)
            {
                var layer = new Layer
                {
                    Name = LabelLayerName,
                    Color = Color.FromArgb(255, 150, 200, 255),
                    IsVisible = true,
                    IsLocked = false
                };
                _labelLayerIndex = _doc.Layers.Add(layer);
            }
        }

        private ObjectAttributes CreateLabelAttributes(int index)
        {
            var attr = new ObjectAttributes();
            attr.Name = EditLabelPrefix + index.ToString();
            // The color comes from the layer so that TrySetObjectNormal can undo a highlight just
            // by switching the source back.
            attr.ColorSource = ObjectColorSource.ColorFromLayer;
            if (_labelLayerIndex >= 0)
            {
                attr.LayerIndex = _labelLayerIndex;
            }
            return attr;
        }

        /// <summary>
        /// Moves a dot by replacing its geometry with a new TextDot; when Replace succeeds, the ID
        /// is kept. When it fails, the dot is deleted and re-added with a copy of its old
        /// attributes, and the new ID is written into _labelDotIds and into the matching state so
        /// later calls find it. Exceptions are swallowed.
        /// </summary>
        private void TryMoveTextDot(Guid dotId, string text, Point3d point)
        {
            if (dotId == Guid.Empty) return;

            try
            {
                var replacement = new TextDot(text ?? string.Empty, point);
                if (!_doc.Objects.Replace(dotId, replacement))
                {
                    var oldAttributes = _doc.Objects.Find(dotId)?.Attributes?.Duplicate();
                    _doc.Objects.Delete(dotId, true);
                    var newId = oldAttributes == null
                        ? _doc.Objects.AddTextDot(replacement)
                        : _doc.Objects.AddTextDot(replacement, oldAttributes);

                    var index = _labelDotIds.IndexOf(dotId);
                    if (index >= 0 && newId != Guid.Empty)
                    {
                        _labelDotIds[index] = newId;
                        if (index < _editStates.Count)
                        {
                            _editStates[index].LabelDotId = newId;
                        }
                    }
                }
            }
            catch { }
        }

        private void TrySetObjectColor(Guid id, Color color)
        {
            if (id == Guid.Empty) return;
            var rhinoObj = _doc.Objects.Find(id);
            if (rhinoObj == null) return;

            try
            {
                var attrs = rhinoObj.Attributes.Duplicate();
                // Switching the color source to the object lets a single dot override the layer
                // color.
                attrs.ColorSource = ObjectColorSource.ColorFromObject;
                attrs.ObjectColor = color;
                _doc.Objects.ModifyAttributes(id, attrs, true);
            }
            catch { }
        }

        private void TrySetObjectNormal(Guid id)
        {
            if (id == Guid.Empty) return;
            var rhinoObj = _doc.Objects.Find(id);
            if (rhinoObj == null) return;

            try
            {
                var attrs = rhinoObj.Attributes.Duplicate();
                attrs.ColorSource = ObjectColorSource.ColorFromLayer;
                _doc.Objects.ModifyAttributes(id, attrs, true);
            }
            catch { }
        }

        /// <summary>
        /// Returns the normal at the surface point nearest the given point. A search distance of 0
        /// means no distance limit. The face normal from ClosestPoint is used only when the nearest
        /// component is a face, not an edge or a vertex.
        /// </summary>
        private static Vector3d GetSurfaceNormalAt(Brep brep, Point3d point)
        {
            if (brep == null || !brep.IsValid) return Vector3d.ZAxis;

            if (brep.ClosestPoint(point, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, 0.0, out Vector3d faceNormal)
                && ci.ComponentIndexType == ComponentIndexType.BrepFace && faceNormal.IsValid && !faceNormal.IsTiny())
                return faceNormal;

            // Otherwise the first face that can project closestPoint supplies the normal; this
            // need not be the face nearest the point. If no face can, the Z axis is returned, as
            // it is for a null or invalid Brep.
            foreach (var face in brep.Faces)
            {
                if (face.ClosestPoint(closestPoint, out double u, out double v))
                {
                    var normal = face.NormalAt(u, v);
                    if (normal.IsValid)
                        return normal;
                }
            }

            return Vector3d.ZAxis;
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // Only the first call does any work: it sets the flag and then clears all controllers,
            // dots and states.
            if (_disposed) return;
            _disposed = true;

            ClearAllLabels();
        }

        #endregion
    }
}
