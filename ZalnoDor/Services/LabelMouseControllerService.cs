/*
 * Lets the user drag one TextDot across a Brep with the left mouse button, and tints the dot while
 * the cursor hovers over it or drags it. The outer service only builds and owns a nested
 * MouseCallback, switching it on and off and resetting colors; all the work happens in the
 * callback's mouse handlers. The label's position is owned by the caller, which exposes it through
 * getPoint and setPoint, while the controller moves the dot itself and then calls onMoved. A press
 * within the pixel radius of the projected point starts a drag, each move projects the cursor ray
 * onto the Brep, and release ends the drag.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using ZalnoDor.Contracts;
using ZalnoDor.Core;
using System;
using System.Drawing;
using System.Windows.Forms;
using Point = System.Drawing.Point;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Mouse controller for editable data labels/markers.
    /// Enables dragging a label along a surface and hover/drag highlighting.
    /// </summary>
    public sealed class LabelMouseControllerService : ILabelMouseControllerService, IDisposable
    {
        /// <summary>
        /// Receives mouse events from Rhino while Enabled is true. Its state is two flags:
        /// hovering, updated only while not dragging, and dragging, set by a press near the label
        /// and cleared by a left-button release.
        /// </summary>
        private sealed class Controller : MouseCallback
        {
            private RhinoDoc _doc;
            private Brep _surface;
            /// <summary>
            /// Not readonly: TryMoveTextDot stores a new ID here when the dot has to be deleted and
            /// re-added, so later events act on the new object.
            /// </summary>
            private Guid _labelDotId;
            private Func<Point3d> _getPoint;
            private Action<Point3d> _setPoint;
            /// <summary>
            /// Pick radius in screen pixels, compared against the projected label point.
            /// </summary>
            private int _thresholdPixels;
            private Color _hoverColor;
            private Color _dragColor;
            private Action _onMoved;
            private Action<string> _log;

            private bool _isDragging;
            private bool _isHovering;
            private Guid _currentHoverId = Guid.Empty;

            public Controller(
                RhinoDoc doc,
                Brep surface,
                Guid labelDotId,
                Func<Point3d> getPoint,
                Action<Point3d> setPoint,
                Action onMoved,
                Action<string> log,
                int thresholdPixels,
                Color hoverColor,
                Color dragColor)
            {
                _doc = doc;
                _surface = surface;
                _labelDotId = labelDotId;
                _getPoint = getPoint;
                _setPoint = setPoint;
                _onMoved = onMoved;
                _log = log;
                // A radius below 4 pixels is raised to 4. The outer default is 14, and the edit
                // label service passes 18.
                _thresholdPixels = Math.Max(4, thresholdPixels);
                _hoverColor = hoverColor;
                _dragColor = dragColor;
            }

            public bool IsHovering => _isHovering;
            public bool IsDragging => _isDragging;

            /// <summary>
            /// Only the left button can start a drag, and only when the cursor is within the pixel
            /// radius of where the label point lands on screen. The event is not cancelled, so
            /// Rhino also handles the click. Exceptions are swallowed.
            /// </summary>
            protected override void OnMouseDown(MouseCallbackEventArgs e)
            {
                try
                {
                    if (_doc == null || _surface == null || e == null || e.View == null) return;
                    if (e.Button != MouseButtons.Left) return;

                    var viewport = e.View.ActiveViewport;
                    var mouse = e.ViewportPoint;

                    var markerPoint = _getPoint.Invoke();
                    if (_labelDotId != Guid.Empty && IsNear(viewport, mouse, markerPoint, _thresholdPixels))
                    {
                        _isDragging = true;
                        _currentHoverId = _labelDotId;
                        TrySetObjectColor(_doc, _labelDotId, _dragColor);
                        _log?.Invoke("Started dragging data label");
                        _doc.Views.Redraw();
                    }
                }
                catch { }
            }

            /// <summary>
            /// A left-button release ends a drag. Because _isHovering is not updated while
            /// dragging, the color goes back to the hover color if the cursor was over the label
            /// before the drag began, and otherwise to the layer color.
            /// </summary>
            protected override void OnMouseUp(MouseCallbackEventArgs e)
            {
                try
                {
                    if (e == null) return;
                    if (e.Button != MouseButtons.Left) return;

                    if (_isDragging)
                    {
                        _isDragging = false;

                        // Restore hover color or normal color
                        if (_isHovering)
                        {
                            TrySetObjectColor(_doc, _labelDotId, _hoverColor);
                        }
                        else
                        {
                            TrySetObjectNormal(_doc, _labelDotId);
                        }

                        _doc?.Views?.Redraw();
                    }
                }
                catch { }
            }

            protected override void OnMouseMove(MouseCallbackEventArgs e)
            {
                try
                {
                    if (_doc == null || _surface == null || e == null || e.View == null) return;

                    var viewport = e.View.ActiveViewport;
                    var mouse = e.ViewportPoint;

                    if (_isDragging)
                    {
                        // Project mouse to nearest point on surface
                        var ray = viewport.ClientToWorld(mouse);
                        // ClientToWorld gives a world line through the cursor pixel. The point
                        // used is where that line meets the Brep, or else the Brep point nearest a
                        // fallback sample.
                        var hitPoint = FindClosestPointOnBrep(_surface, ray);

                        // This is null only for a null or invalid Brep. Otherwise the fallback
                        // always yields a value, so the label moves to the nearest surface point
                        // even when the cursor misses the surface.
                        if (hitPoint != null)
                        {
                            // setPoint runs first; the edit label service uses it to store the
                            // position and the normal. The dot is then moved with the text "Edit",
                            // its drag color is applied again, and onMoved runs through
                            // SafeAction.Execute.
                            _setPoint.Invoke(hitPoint.Value);

                            // Update the TextDot position in document
                            TryMoveTextDot(_doc, _labelDotId, "Edit", hitPoint.Value);

                            // Update drag color
                            TrySetObjectColor(_doc, _labelDotId, _dragColor);

                            // Notify movement
                            SafeAction.Execute(_onMoved, "OnMoved");
                        }

                        // The view is redrawn on every drag move.
                        _doc.Views.Redraw();
                    }
                    else
                    {
                        // Check hover state
                        var markerPoint = _getPoint.Invoke();
                        bool wasHovering = _isHovering;
                        // Hover is recomputed on every move, but colors change and the view is
                        // redrawn only when the hover state flips, so plain mouse movement over
                        // empty space causes no redraw.
                        _isHovering = _labelDotId != Guid.Empty && IsNear(viewport, mouse, markerPoint, _thresholdPixels);

                        if (_isHovering != wasHovering)
                        {
                            if (_isHovering)
                            {
                                _currentHoverId = _labelDotId;
                                TrySetObjectColor(_doc, _labelDotId, _hoverColor);
                            }
                            else
                            {
                                _currentHoverId = Guid.Empty;
                                TrySetObjectNormal(_doc, _labelDotId);
                            }
                            _doc.Views.Redraw();
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Returns the dot to its layer color and clears both flags, so a drag in progress is
            /// abandoned without waiting for a release.
            /// </summary>
            public void ResetColors()
            {
                try
                {
                    if (_labelDotId != Guid.Empty)
                    {
                        TrySetObjectNormal(_doc, _labelDotId);
                    }
                    _currentHoverId = Guid.Empty;
                    _isDragging = false;
                    _isHovering = false;
                    _doc?.Views?.Redraw();
                }
                catch { }
            }

            /// <summary>
            /// Compares squared pixel distances, which avoids a square root. With a radius of 18,
            /// an offset of (10, 14) gives 296 ≤ 324, so the point is near; an offset of (13, 13)
            /// gives 338, so it is not.
            /// </summary>
            private static bool IsNear(RhinoViewport viewport, Point mouse, Point3d worldPoint, int thresholdPixels)
            {
                // An invalid point is never near, so no hover or drag can start from it.
                if (!worldPoint.IsValid) return false;

                var screenPoint = viewport.WorldToClient(worldPoint);
                var dx = screenPoint.X - mouse.X;
                var dy = screenPoint.Y - mouse.Y;
                var threshold = thresholdPixels;

                return (dx * dx + dy * dy) <= (threshold * threshold);
            }

            /// <summary>
            /// Setting the source to the object makes the given color override the layer color for
            /// this dot only.
            /// </summary>
            private static void TrySetObjectColor(RhinoDoc doc, Guid id, Color color)
            {
                if (doc == null || id == Guid.Empty) return;
                var obj = doc.Objects.Find(id);
                if (obj == null) return;

                try
                {
                    var attrs = obj.Attributes.Duplicate();
                    attrs.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
                    attrs.ObjectColor = color;
                    doc.Objects.ModifyAttributes(id, attrs, true);
                }
                catch { }
            }

            /// <summary>
            /// Switching back to the layer color source undoes either tint; the stored object color
            /// is left as it is.
            /// </summary>
            private static void TrySetObjectNormal(RhinoDoc doc, Guid id)
            {
                if (doc == null || id == Guid.Empty) return;
                var obj = doc.Objects.Find(id);
                if (obj == null) return;

                try
                {
                    var attrs = obj.Attributes.Duplicate();
                    attrs.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromLayer;
                    doc.Objects.ModifyAttributes(id, attrs, true);
                }
                catch { }
            }

            /// <summary>
            /// Not static, because a failed Replace is followed by a delete and re-add, and the new
            /// ID is stored in _labelDotId.
            /// </summary>
            private void TryMoveTextDot(RhinoDoc doc, Guid dotId, string text, Point3d point)
            {
                if (doc == null || dotId == Guid.Empty) return;

                try
                {
                    var replacement = new TextDot(text ?? string.Empty, point);
                    if (!doc.Objects.Replace(dotId, replacement))
                    {
                        var oldAttributes = doc.Objects.Find(dotId)?.Attributes?.Duplicate();
                        TryDeleteObject(doc, dotId);
                        if (oldAttributes != null)
                        {
                            _labelDotId = doc.Objects.AddTextDot(replacement, oldAttributes);
                        }
                        else
                        {
                            _labelDotId = doc.Objects.AddTextDot(replacement);
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Deletes the object and swallows any error; a null document or an empty ID does
            /// nothing.
            /// </summary>
            private static void TryDeleteObject(RhinoDoc doc, Guid id)
            {
                if (doc == null || id == Guid.Empty) return;
                try
                {
                    doc.Objects.Delete(id, true);
                }
                catch { }
            }

            /// <summary>
            /// The ray is stretched into a 20000-unit segment centered on its start point and
            /// intersected with the Brep at tolerance 0.001; the hit nearest the start wins. For
            /// example, with start (0,0,0) and direction (0,0,-5) unitized to (0,0,-1), hits at z =
            /// 2 and z = -3 are at distances 2 and 3, so z = 2 is returned.
            /// </summary>
            private static Point3d? FindClosestPointOnBrep(Brep brep, Line ray)
            {
                if (brep == null || !brep.IsValid) return null;

                // Project ray to brep to find nearest surface point
                var rayDir = ray.Direction;
                rayDir.Unitize();

                // Try intersection first
                var intersect = Intersection.CurveBrep(
                    new LineCurve(new Line(ray.From - rayDir * 10000, ray.From + rayDir * 10000)),
                    brep,
                    0.001,
                    out var interCurves,
                    out var interPoints);

                if (intersect && interPoints != null && interPoints.Length > 0)
                {
                    Point3d? closest = null;
                    double closestDist = double.MaxValue;

                    foreach (var pt in interPoints)
                    {
                        // Unset points are skipped, so a list made only of unset points falls
                        // through to the fallback.
                        if (pt != Point3d.Unset)
                        {
                            var dist = pt.DistanceTo(ray.From);
                            if (dist < closestDist)
                            {
                                closestDist = dist;
                                closest = pt;
                            }
                        }
                    }

                    if (closest.HasValue)
                        return closest;
                }

                // Fallback: project from far along ray
                var sample = ray.From + rayDir * 100;
                // With no usable hit, the point 100 units along the ray is projected onto the
                // Brep, giving the nearest Brep point even when the cursor is off the surface.
                return brep.ClosestPoint(sample);
            }
        }

        /// <summary>
        /// The single callback this service owns; all public members forward to it.
        /// </summary>
        private readonly Controller _controller;
        private bool _disposed;

        /// <summary>
        /// When no values are given, the radius defaults to 14 pixels and fixed hover and drag
        /// colors are used. Nothing reacts to the mouse until Enable is called.
        /// </summary>
        public LabelMouseControllerService(
            RhinoDoc doc,
            Brep surface,
            Guid labelDotId,
            Func<Point3d> getPoint,
            Action<Point3d> setPoint,
            Action onMoved,
            Action<string> log = null,
            int thresholdPixels = 14,
            Color? hoverColor = null,
            Color? dragColor = null)
        {
            _controller = new Controller(
                doc,
                surface,
                labelDotId,
                getPoint,
                setPoint,
                onMoved,
                log,
                thresholdPixels,
                hoverColor ?? Color.FromArgb(255, 100, 150, 255),
                dragColor ?? Color.FromArgb(255, 255, 150, 50));
        }

        public bool IsHovering => _controller.IsHovering;
        public bool IsDragging => _controller.IsDragging;

        /// <summary>
        /// Turning Enabled on makes Rhino start delivering mouse events to the callback; Disable
        /// stops them.
        /// </summary>
        public void Enable()
        {
            _controller.Enabled = true;
        }

        public void Disable()
        {
            _controller.Enabled = false;
        }

        public void ResetColors()
        {
            _controller.ResetColors();
        }

        #region IDisposable

        /// <summary>
        /// Only the first call does any work. The callback is disabled first so it stops receiving
        /// events, and then the dot goes back to its layer color; errors in either step are
        /// swallowed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { Disable(); } catch { }
            try { ResetColors(); } catch { }
        }

        #endregion
    }
}
