using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZalnoDor.Contracts;
using ZalnoDor.Core;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Service for mouse interaction with preview edit points.
    /// Handles hover detection and click using mouse callbacks.
    /// </summary>
    public sealed class PreviewEditMouseService : IPreviewEditMouseService, IDisposable
    {
        private readonly Controller _controller;
        private bool _disposed;

        public PreviewEditMouseService(
            RhinoDoc doc,
            Brep surface,
            Func<IReadOnlyList<DataObjectEditState>> getEditStates,
            Action<DataObjectEditState> onClicked = null, // Called when a point is clicked (re-pick path)
            Action<DataObjectEditState, Point3d> onDragged = null, // Called when a point is dragged (position change only)
            Action<DataObjectEditState> onDragStarted = null, // Called when a drag starts
            Action<string> log = null,
            int thresholdPixels = 18,
            int dragThresholdPixels = 6,
            int constrainToFaceIndex = -1)
        {
            _controller = new Controller(
                doc,
                surface,
                constrainToFaceIndex,
                getEditStates,
                onClicked,
                onDragged,
                onDragStarted,
                log,
                thresholdPixels,
                dragThresholdPixels,
                Color.FromArgb(255, 150, 220, 255), // hover color - light blue
                Color.FromArgb(255, 255, 180, 50), // drag color - orange
                Color.FromArgb(255, 255, 100, 100), // selected color - red
                Color.FromArgb(255, 255, 80, 200)); // re-pick color - purple/magenta
        }

        #region IPreviewEditMouseService

        public MouseInteractionState State => _controller.State;
        public bool IsHovering => _controller.IsHovering;
        public bool IsDragging => _controller.IsDragging;
        public int DraggingIndex => _controller.DraggingIndex;
        public int RePickIndex => _controller.RePickIndex;
        public int SelectedIndex 
        { 
            get => _controller.SelectedIndex; 
            set => _controller.SelectedIndex = value; 
        } // Updated by host when selection changes

        /// <summary>
        /// True if a drag operation was just completed. Cleared after being read.
        /// </summary>
        public bool JustCompletedDrag => _controller.JustCompletedDrag;

        /// <summary>
        /// Index of the point that was just dragged. Valid only when JustCompletedDrag is true.
        /// </summary>
        public int CompletedDragIndex => _controller.CompletedDragIndex;

        /// <summary>
        /// Final position where the point was dropped. Valid only when JustCompletedDrag is true.
        /// </summary>
        public Point3d CompletedDragPosition => _controller.CompletedDragPosition;

        /// <summary>
        /// Surface normal at the final dropped position. Valid only when JustCompletedDrag is true.
        /// </summary>
        public Vector3d CompletedDragNormal => _controller.CompletedDragNormal;

        /// <summary>
        /// Index of the point where drag just started. Cleared after being read.
        /// </summary>
        public int StartedDragIndex => _controller.StartedDragIndex;

        /// <summary>
        /// True if a click just completed and state transitioned to WaitingForRePick. Cleared after being read.
        /// </summary>
        public bool JustEnteredRePick => _controller.JustEnteredRePick;

        public void ClearJustCompletedDrag() => _controller.ClearJustCompletedDrag();
        public void ClearStartedDrag() => _controller.ClearStartedDrag();
        public void ClearJustEnteredRePick() => _controller.ClearJustEnteredRePick();
        public void ClearRePick() => _controller.ClearRePick();

        public void Enable() => _controller.Enabled = true;

        public void Disable() => _controller.Enabled = false;

        public void ResetAllColors() => _controller.ResetAllColors();

        #endregion

        #region IDisposable

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                Disable();
            }
            catch
            {
            }

            try
            {
                ResetAllColors();
            }
            catch
            {
            }
        }

        #endregion

        #region Private Controller Class

        /// <summary>
        /// This is the state machine behind the service. Idle becomes PendingInteraction on a left
        /// press near a point. PendingInteraction becomes Dragging once the mouse passes the drag
        /// threshold, or WaitingForRePick on release. Dragging returns to Idle on release.
        /// WaitingForRePick leaves only through ClearRePick or ResetAllColors, because OnMouseDown
        /// starts nothing outside Idle.
        /// </summary>
        private sealed class Controller : MouseCallback
        {
            private readonly RhinoDoc _doc;
            private readonly Brep _surface;
            private readonly int _constrainToFaceIndex;
            private readonly Func<IReadOnlyList<DataObjectEditState>> _getEditStates;
            private readonly Action<DataObjectEditState> _onClicked; // Called when a point is clicked (re-pick path)
            private readonly Action<DataObjectEditState, Point3d> _onDragged; // Called when a point is dragged (position change only)
            private readonly Action<DataObjectEditState> _onDragStarted; // Called when a drag starts
            private readonly Action<string> _log;
            private readonly int _thresholdPixels;
            private readonly int _dragThresholdPixels; // Pixel movement threshold to detect drag start
            private readonly Color _hoverColor;
            private readonly Color _dragColor;
            private readonly Color _selectedColor;
            private readonly Color _rePickColor; // Color for points that have entered re-pick state

            private MouseInteractionState _state = MouseInteractionState.Idle;
            private int _currentHoverIndex = -1; // Index of currently hovered point
            private int _activeIndex = -1; // Index of pending or currently dragging point
            private Point3d _dragStartPosition = Point3d.Unset; // Position of label when mouse down occurred
            private Vector3d _dragStartNormal = Vector3d.Unset; // Normal of label when mouse down occurred
            private Point3d _dragCurrentPosition = Point3d.Unset; // Current position during drag (for constraint reference)
            private Vector3d _dragCurrentNormal = Vector3d.Unset; // Current normal during drag (for orientation reference)
            private System.Drawing.Point _mouseDownPoint; // Mouse position when mouse down occurred
            private int _rePickIndex = -1; // Index of point that can be re-picked (WaitingForRePick state), -1 = none

            /// <summary>
            /// True if a drag operation was just completed. Cleared after being read.
            /// </summary>
            public bool JustCompletedDrag { get; private set; }

            /// <summary>
            /// Index of the point that was just dragged. Valid only when JustCompletedDrag is true.
            /// </summary>
            public int CompletedDragIndex { get; private set; } = -1;

            /// <summary>
            /// Final position where the point was dropped. Valid only when JustCompletedDrag is true.
            /// </summary>
            public Point3d CompletedDragPosition { get; private set; } = Point3d.Unset;

            /// <summary>
            /// Surface normal at the final dropped position. Valid only when JustCompletedDrag is true.
            /// </summary>
            public Vector3d CompletedDragNormal { get; private set; } = Vector3d.Unset;

            /// <summary>
            /// Index of the point where drag just started. Cleared after being read.
            /// </summary>
            public int StartedDragIndex { get; private set; } = -1;

            /// <summary>
            /// Flag to indicate that a click completed and transitioned to WaitingForRePick in this mouse callback.
            /// Separate from OnMouseDown timing - this is set only when click is actually completed.
            /// </summary>
            public bool JustEnteredRePick { get; private set; }

            public Controller(
                RhinoDoc doc,
                Brep surface,
                int constrainToFaceIndex,
                Func<IReadOnlyList<DataObjectEditState>> getEditStates,
                Action<DataObjectEditState> onClicked,
                Action<DataObjectEditState, Point3d> onDragged,
                Action<DataObjectEditState> onDragStarted,
                Action<string> log,
                int thresholdPixels,
                int dragThresholdPixels,
                Color hoverColor,
                Color dragColor,
                Color selectedColor,
                Color rePickColor)
            {
                _doc = doc;
                _surface = surface;
                _constrainToFaceIndex = constrainToFaceIndex;
                _getEditStates = getEditStates;
                _onClicked = onClicked;
                _onDragged = onDragged;
                _onDragStarted = onDragStarted;
                _log = log;
                // Both thresholds have a floor of 4 pixels. A requested 2 becomes 4, so the hit
                // radius squared is never below 16.
                _thresholdPixels = Math.Max(4, thresholdPixels);
                _dragThresholdPixels = Math.Max(4, dragThresholdPixels);
                _hoverColor = hoverColor;
                _dragColor = dragColor;
                _selectedColor = selectedColor;
                _rePickColor = rePickColor;
            }

            #region Properties

            public MouseInteractionState State => _state;
            public int HoverIndex => _currentHoverIndex;
            public bool IsHovering => _currentHoverIndex >= 0;
            public bool IsDragging => _state == MouseInteractionState.Dragging;

            /// <summary>
            /// Index of the point currently being dragged, or -1 if no drag is active.
            /// </summary>
            public int DraggingIndex => _state == MouseInteractionState.Dragging || _state == MouseInteractionState.PendingInteraction ? _activeIndex : -1;

            /// <summary>
            /// Index of the point that can be re-picked (WaitingForRePick state), or -1 if none.
            /// </summary>
            public int RePickIndex => _rePickIndex;

            /// <summary>
            /// Index of the point that should be highlighted as selected (typically same as DraggingIndex during drag/pending, or RePickIndex during re-pick)
            /// </summary>
            public int SelectedIndex
            {
                get => _activeIndex;
                set
                {
                    // A new value is taken only while Idle, so the host cannot move _activeIndex
                    // during a press, drag or re-pick. Both the old and new indices are recolored
                    // so the old one loses its colour.
                    if (_activeIndex != value && _state == MouseInteractionState.Idle)
                    {
                        var oldIndex = _activeIndex;
                        _activeIndex = value;
                        UpdateLabelColors(oldIndex);
                        UpdateLabelColors(_activeIndex);
                        _doc?.Views?.Redraw();
                    }
                }
            }

            public void ClearStartedDrag()
            {
                StartedDragIndex = -1;
            }

            public void ClearJustCompletedDrag()
            {
                JustCompletedDrag = false;
                CompletedDragIndex = -1;
                CompletedDragPosition = Point3d.Unset;
                CompletedDragNormal = Vector3d.Unset;
            }

            public void ClearJustEnteredRePick()
            {
                JustEnteredRePick = false;
            }

            /// <summary>
            /// This does nothing unless a re-pick is pending on a valid index.
            /// </summary>
            public void ClearRePick()
            {
                if (_state == MouseInteractionState.WaitingForRePick && _rePickIndex >= 0)
                {
                    var oldIndex = _rePickIndex;
                    _rePickIndex = -1;
                    _state = MouseInteractionState.Idle;
                    JustEnteredRePick = false;
                    // Indices are logged one-based, so index 0 shows as label 1.
                    _log?.Invoke($"Re-pick cleared for index {oldIndex + 1}, state → Idle");
                    UpdateLabelColors(oldIndex);
                    _doc?.Views?.Redraw();
                }
            }

            #endregion

            #region MouseCallback Overrides

            /// <summary>
            /// Exceptions are swallowed so nothing escapes into Rhino's mouse callback. Only a left
            /// press in Idle state that lands near a point starts an interaction.
            /// </summary>
            protected override void OnMouseDown(MouseCallbackEventArgs e)
            {
                try
                {
                    if (_doc == null || e == null || e.View == null || e.Button != MouseButtons.Left)
                        return;

                    var editStates = _getEditStates?.Invoke();
                    if (editStates == null || editStates.Count == 0) return;

                    var viewport = e.View.ActiveViewport;
                    var mouse = e.ViewportPoint;

                    // The first point in list order within the threshold wins, so where points
                    // overlap the lowest index is taken.
                    int hitIndex = FindLabelAtPoint(editStates, viewport, mouse);

                    // If click on label in Idle state, transition to PendingInteraction
                    if (_state == MouseInteractionState.Idle && hitIndex >= 0)
                    {
                        var hitState = editStates[hitIndex];
                        _state = MouseInteractionState.PendingInteraction;
                        _activeIndex = hitIndex;
                        _mouseDownPoint = mouse;
                        // The position and normal at the press are kept as the anchor for the
                        // surface search once a drag begins.
                        _dragStartPosition = hitState.Position;
                        _dragStartNormal = hitState.SurfaceNormal;

                        // Set visual state to dragging color (temporary until drag vs click is determined)
                        TrySetLabelColor(hitState.LabelDotId, _dragColor);

                        _log?.Invoke($"MouseDown on label {hitIndex + 1}, state → PendingInteraction");
                        _doc.Views.Redraw();
                    }
                }
                catch
                {
                }
            }

            protected override void OnMouseUp(MouseCallbackEventArgs e)
            {
                try
                {
                    if (e == null || e.Button != MouseButtons.Left)
                        return;

                    var editStates = _getEditStates?.Invoke();

                    // If was pending interaction, this is a click (no drag)
                    if (_state == MouseInteractionState.PendingInteraction && _activeIndex >= 0)
                    {
                        // This guards against the edit-state list shrinking between press and
                        // release.
                        if (editStates != null && _activeIndex < editStates.Count)
                        {
                            var hitState = editStates[_activeIndex];

                            // Transition to WaitingForRePick
                            _state = MouseInteractionState.WaitingForRePick;
                            _rePickIndex = _activeIndex;
                            // The host polls this flag. Only ClearJustEnteredRePick and
                            // ClearRePick reset it.
                            JustEnteredRePick = true; // Flag for host to detect this mouse callback

                            // Set visual state to re-pick color
                            TrySetLabelColor(hitState.LabelDotId, _rePickColor);

                            _log?.Invoke($"Click detected on label {_activeIndex + 1}, state → WaitingForRePick");

                            // The callback runs after the state and color are set, so the handler
                            // already sees WaitingForRePick.
                            SafeAction.Execute(_onClicked, hitState, "OnClicked");
                        }

                        // Reset drag tracking
                        _activeIndex = -1;
                        _dragStartPosition = Point3d.Unset;
                        _dragStartNormal = Vector3d.Unset;

                        _doc?.Views?.Redraw();
                        return;
                    }

                    // If was actually dragging, handle drag completion
                    if (_state == MouseInteractionState.Dragging && _activeIndex >= 0)
                    {
                        // Drag completed - store completion info for host to read
                        if (editStates != null && _activeIndex < editStates.Count && _dragCurrentPosition.IsValid)
                        {
                            var hitState = editStates[_activeIndex];

                            // Store completion info for host to read
                            JustCompletedDrag = true;
                            CompletedDragIndex = _activeIndex;
                            CompletedDragPosition = _dragCurrentPosition;
                            // If no surface normal was found during the drag, the normal at the
                            // press is reported instead.
                            CompletedDragNormal = _dragCurrentNormal.IsValid ? _dragCurrentNormal : _dragStartNormal;

                            // Reset to normal color
                            TrySetLabelNormal(hitState.LabelDotId);

                            _log?.Invoke($"Drag completed for label {_activeIndex + 1} at {_dragCurrentPosition}, state → Idle");
                        }

                        // Reset to idle
                        _state = MouseInteractionState.Idle;
                        _activeIndex = -1;
                        _dragStartPosition = Point3d.Unset;
                        _dragStartNormal = Vector3d.Unset;
                        _dragCurrentPosition = Point3d.Unset;
                        _dragCurrentNormal = Vector3d.Unset;
                        // StartedDragIndex is cleared on release as well, so a host that never
                        // read it does not see a stale start afterwards.
                        StartedDragIndex = -1;

                        _doc?.Views?.Redraw();
                    }
                }
                catch
                {
                }
            }

            protected override void OnMouseMove(MouseCallbackEventArgs e)
            {
                try
                {
                    if (_doc == null || e == null || e.View == null)
                        return;

                    var editStates = _getEditStates?.Invoke();
                    if (editStates == null || editStates.Count == 0) return;

                    var viewport = e.View.ActiveViewport;
                    var mouse = e.ViewportPoint;

                    // Pending interaction becomes a drag once the mouse moves beyond the drag threshold
                    if (_state == MouseInteractionState.PendingInteraction && _activeIndex >= 0 && _activeIndex < editStates.Count)
                    {
                        var mdx = mouse.X - _mouseDownPoint.X;
                        var mdy = mouse.Y - _mouseDownPoint.Y;
                        // Squared distances are compared here. With a threshold of 6, dx 4 and dy
                        // 5 give 41 > 36 and start a drag. Exactly 6 pixels straight across gives
                        // 36 and stays pending.
                        if (mdx * mdx + mdy * mdy > _dragThresholdPixels * _dragThresholdPixels)
                        {
                            _state = MouseInteractionState.Dragging;
                            // Seeding the current position from the start position makes the first
                            // surface search anchor at the pressed point.
                            _dragCurrentPosition = _dragStartPosition;
                            _dragCurrentNormal = _dragStartNormal;
                            StartedDragIndex = _activeIndex;
                            _log?.Invoke($"Drag started on label {_activeIndex + 1}, state → Dragging");
                            SafeAction.Execute(_onDragStarted, editStates[_activeIndex], "OnDragStarted");
                        }
                    }

                    // While dragging, follow the mouse on the surface
                    if (_state == MouseInteractionState.Dragging && _activeIndex >= 0 && _activeIndex < editStates.Count)
                    {
                        var dragState = editStates[_activeIndex];
                        var ray = viewport.ClientToWorld(mouse);
                        // Anchoring on the last hit keeps each step near the previous one instead
                        // of jumping to other parts of the brep.
                        var anchor = _dragCurrentPosition.IsValid ? _dragCurrentPosition : _dragStartPosition;
                        var anchorNormal = _dragCurrentNormal.IsValid ? _dragCurrentNormal : _dragStartNormal;
                        var hit = FindClosestPointOnBrep(_surface, ray, anchor, anchorNormal, _constrainToFaceIndex, out var hitNormal);
                        // When the surface is missed, the last good position is kept and no
                        // callback or redraw happens.
                        if (hit.HasValue)
                        {
                            _dragCurrentPosition = hit.Value;
                            _dragCurrentNormal = hitNormal;
                            // Exceptions from the drag callback are swallowed so the drag carries
                            // on.
                            try
                            {
                                _onDragged?.Invoke(dragState, hit.Value);
                            }
                            catch
                            {
                            }
                            _doc.Views.Redraw();
                        }
                        // Hover tracking is skipped while dragging.
                        return;
                    }

                    // Hover is tracked in every other state, including pending and re-pick.
                    // UpdateLabelColors keeps the drag and re-pick colors above hover.
                    int newHoverIndex = FindLabelAtPoint(editStates, viewport, mouse);

                    if (newHoverIndex != _currentHoverIndex)
                    {
                        var oldHoverIndex = _currentHoverIndex;
                        _currentHoverIndex = newHoverIndex;
                        UpdateLabelColors(oldHoverIndex);
                        UpdateLabelColors(newHoverIndex);
                        _doc.Views.Redraw();
                    }
                }
                catch
                {
                }
            }

            #endregion

            #region Private Methods

            /// <summary>
            /// Null entries and unset positions are skipped. The method returns -1 when nothing is
            /// within the hit radius.
            /// </summary>
            private int FindLabelAtPoint(IReadOnlyList<DataObjectEditState> editStates, RhinoViewport viewport, System.Drawing.Point mouse)
            {
                for (int i = 0; i < editStates.Count; i++)
                {
                    var editState = editStates[i];
                    if (editState == null) continue;

                    // Test against point position instead of label position
                    if (editState.Position.IsValid && IsNear(viewport, mouse, editState.Position, _thresholdPixels))
                    {
                        return i;
                    }
                }

                return -1;
            }

            /// <summary>
            /// The colour priority is press or drag on this index first, then re-pick, then hover,
            /// then normal. Out-of-range indices and entries without a dot are ignored.
            /// </summary>
            private void UpdateLabelColors(int index)
            {
                if (index < 0) return;

                var editStates = _getEditStates?.Invoke();
                if (editStates == null || index >= editStates.Count) return;

                var editState = editStates[index];
                if (editState == null || editState.LabelDotId == Guid.Empty) return;

                // Determine color based on current state and index
                Color colorToSet;

                // Priority order: Dragging → PendingInteraction → WaitingForRePick → Hover → Normal

                // If dragging or pending interaction on this index, use drag color
                if ((_state == MouseInteractionState.Dragging || _state == MouseInteractionState.PendingInteraction) && _activeIndex == index)
                {
                    colorToSet = _dragColor;
                }
                // If waiting for re-pick on this index, use re-pick color (even if hovering)
                else if (_state == MouseInteractionState.WaitingForRePick && _rePickIndex == index)
                {
                    colorToSet = _rePickColor;
                }
                // If hovering on this index and not in any special state, use hover color
                else if (_currentHoverIndex == index)
                {
                    colorToSet = _hoverColor;
                }
                // Otherwise reset to normal state color
                else
                {
                    TrySetLabelNormal(editState.LabelDotId);
                    return;
                }

                TrySetLabelColor(editState.LabelDotId, colorToSet);
            }

            /// <summary>
            /// Resets all label colors to their normal (blue) state.
            /// Called when exiting edit mode or at dispose.
            /// </summary>
            public void ResetAllColors()
            {
                try
                {
                    var editStates = _getEditStates?.Invoke();
                    if (editStates == null) return;

                    foreach (var editState in editStates)
                    {
                        if (editState != null && editState.LabelDotId != Guid.Empty)
                        {
                            TrySetLabelNormal(editState.LabelDotId);
                        }
                    }

                    // Also reset internal state
                    _currentHoverIndex = -1;
                    _activeIndex = -1;
                    _state = MouseInteractionState.Idle;
                    _rePickIndex = -1;

                    _doc?.Views?.Redraw();
                }
                catch
                {
                }
            }

            private void TrySetLabelColor(Guid id, Color color)
            {
                if (_doc == null || id == Guid.Empty) return;

                var textDot = _doc.Objects.Find(id);
                if (textDot == null) return;

                try
                {
                    // The attributes are duplicated and then written back through
                    // ModifyAttributes. ColorFromObject is set so the object color is the one that
                    // shows.
                    var attributes = textDot.Attributes.Duplicate();
                    attributes.ColorSource = ObjectColorSource.ColorFromObject;
                    attributes.ObjectColor = color;
                    _doc.Objects.ModifyAttributes(id, attributes, true);
                }
                catch
                {
                }
            }

            private void TrySetLabelNormal(Guid id)
            {
                // Normal label color is blue-ish
                TrySetLabelColor(id, Color.FromArgb(255, 100, 180, 255));
            }

            /// <summary>
            /// The test is inclusive. With a threshold of 18, dx 10 and dy 15 give 325 &gt; 324 and
            /// miss, while dx 0 and dy 18 give 324 and hit.
            /// </summary>
            private static bool IsNear(RhinoViewport viewport, System.Drawing.Point mouse, Point3d worldPoint, int thresholdPixels)
            {
                if (!worldPoint.IsValid) return false;

                var clientPoint = viewport.WorldToClient(worldPoint);
                var dx = clientPoint.X - mouse.X;
                var dy = clientPoint.Y - mouse.Y;
                var distanceSquared = dx * dx + dy * dy;
                var thresholdSquared = thresholdPixels * thresholdPixels;

                return distanceSquared <= thresholdSquared;
            }

            private static void TryMoveTextDot(RhinoDoc doc, Guid dotId, string text, Point3d point)
            {
                if (doc == null || dotId == Guid.Empty) return;

                try
                {
                    // Verify the old object still exists before attempting replacement
                    var existingObject = doc.Objects.Find(dotId);
                    if (existingObject == null)
                    {
                        return;
                    }

                    var dot = new TextDot(text ?? string.Empty, point);
                    
                    // Attempt the replacement
                    doc.Objects.Replace(dotId, dot);

                }
                catch
                {
                }
            }

            /// <summary>
            /// Find the closest point on brep from a mouse ray.
            /// Uses constraint plane as reference point to prevent jumping to distant surfaces.
            /// 
            /// Strategy:
            /// - Constraint plane (through the anchor point, facing the ray) acts as initial reference
            /// - Mouse ray intersects constraint plane to get initial surface estimate
            /// - Then finds true closest point on the actual surface at that estimate position
            /// </summary>
            private static Point3d? FindClosestPointOnBrep(Brep brep, Line ray, Point3d? anchorPoint, Vector3d? anchorNormal, int constrainToFaceIndex, out Vector3d outNormal)
            {
                outNormal = Vector3d.Unset;

                if (brep == null || !brep.IsValid)
                    return null;

                // If we have a constraint plane (anchor point + normal), use it as reference
                if (anchorPoint.HasValue && anchorPoint.Value.IsValid)
                {
                    var anchor = anchorPoint.Value;

                    // Use anchor's normal or fall back to dummy normal
                    var planeNormal = anchorNormal.HasValue && anchorNormal.Value.IsValid 
                        ? anchorNormal.Value 
                        : Vector3d.ZAxis; // Fallback: world Z

                    // Create plane at anchor point
                    var ray_dir = ray.Direction;
                    ray_dir.Unitize();

                    // The plane passes through the anchor with the ray direction as its normal.
                    // The ray therefore meets it at the anchor's depth, and that estimate is then
                    // pulled onto the surface.
                    var constraintPlane = new Plane(anchor, ray_dir);

                    // Intersect mouse ray with constraint plane to get initial position estimate
                    double t;
                    if (Rhino.Geometry.Intersect.Intersection.LinePlane(ray, constraintPlane, out t))
                    {
                        var estimatedPosition = ray.PointAt(t);

                        // Find the true closest point on the real surface to our estimated position
                        if (constrainToFaceIndex >= 0 && constrainToFaceIndex < brep.Faces.Count)
                        {
                            var face = brep.Faces[constrainToFaceIndex];
                            double u, v;
                            
                            if (face.ClosestPoint(estimatedPosition, out u, out v))
                            {
                                var finalPoint = face.PointAt(u, v);
                                if (finalPoint.IsValid)
                                {
                                    // Extract normal at this point
                                    outNormal = face.NormalAt(u, v);
                                    return finalPoint;
                                }
                            }
                        }
                        else
                        {
                            var actualClosest = brep.ClosestPoint(estimatedPosition);
                            if (actualClosest.IsValid)
                            {
                                outNormal = GetNormalAtPoint(brep, actualClosest);
                                return actualClosest;
                            }
                        }
                    }
                }

                // Fallback: if no constraint plane or intersection failed,
                // try projecting ray far then finding closest surface point
                Point3d projectedPoint = ray.From + ray.Direction * 100.0;

                // If constrained to specific face, use that face's closest point
                if (constrainToFaceIndex >= 0 && constrainToFaceIndex < brep.Faces.Count)
                {
                    var face = brep.Faces[constrainToFaceIndex];
                    double u, v;
                    
                    if (face.ClosestPoint(projectedPoint, out u, out v))
                    {
                        var facePoint = face.PointAt(u, v);
                        if (facePoint.IsValid)
                        {
                            outNormal = face.NormalAt(u, v);
                            return facePoint;
                        }
                    }
                }

                // Otherwise find closest point on entire brep
                var point = brep.ClosestPoint(projectedPoint);

                if (point.IsValid)
                {
                    outNormal = GetNormalAtPoint(brep, point);
                    return point;
                }

                return null;
            }

            /// <summary>
            /// Get surface normal at a given point on the brep.
            /// </summary>
            private static Vector3d GetNormalAtPoint(Brep brep, Point3d point)
            {
                if (brep == null || !brep.IsValid)
                    return Vector3d.ZAxis;

                // Try to find which face contains this point
                foreach (var face in brep.Faces)
                {
                    if (face.ClosestPoint(point, out double u, out double v))
                    {
                        var checkPoint = face.PointAt(u, v);
                        if (checkPoint.DistanceTo(point) < 0.01) // Within tolerance
                        {
                            var normal = face.NormalAt(u, v);
                            if (normal.IsValid)
                                return normal;
                        }
                    }
                }

                return Vector3d.ZAxis; // Fallback
            }

            #endregion
        }

        #endregion
    }
}
