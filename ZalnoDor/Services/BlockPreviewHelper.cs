/*
 * Keeps a single temporary block instance in the Rhino document as a preview of the current
 * instance definition, tracked by its object id. Show and UpdateTransform create the instance
 * lazily through EnsurePreviewInstance, while SetDefinition, Clear and Dispose delete it so that
 * the next Show or UpdateTransform adds a fresh one. UpdateTransform takes an absolute placement
 * and turns it into a relative move of the existing instance. Document failures are logged through
 * LibraryLog.BestEffort and swallowed. After Dispose, every method except the PreviewColor
 * accessors returns without effect.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using ZalnoDor.Contracts;
using ZalnoDor.Core.Logging;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Temporary in-document block preview helper.
    /// Uses a temporary instance object and transform updates (no geometry XOR drawing).
    /// </summary>
    public class BlockPreviewHelper : IBlockPreviewHelper, IDisposable
    {
        private readonly RhinoDoc _doc;
        private InstanceDefinition _definition;
        /// <summary>
        /// Null means no preview is tracked. It is reset to null after every delete attempt, even a
        /// failed one, and when a visibility change finds the object gone.
        /// </summary>
        private Guid? _previewInstanceId;
        /// <summary>
        /// The color is applied only when an instance is created, so changing PreviewColor later
        /// does not recolor an existing preview.
        /// </summary>
        private Color _previewColor;
        private bool _isDisposed;

        public BlockPreviewHelper(RhinoDoc doc, InstanceDefinition definition)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            // The definition may be null. In that case EnsurePreviewInstance does nothing until
            // SetDefinition supplies one.
            _definition = definition;
            _previewColor = Color.FromArgb(128, 255, 165, 0);
            _isDisposed = false;
        }

        public Color PreviewColor
        {
            get => _previewColor;
            set => _previewColor = value;
        }

        public void SetDefinition(InstanceDefinition newDefinition)
        {
            if (_isDisposed)
            {
                return;
            }

            // A null definition or one with the same index leaves the current preview in place.
            // When no definition is held, `_definition?.Index` is null, so any non-null definition
            // is accepted.
            if (newDefinition == null || newDefinition.Index == _definition?.Index)
            {
                return;
            }

            _definition = newDefinition;
            // The old instance is only removed here. A new one at identity is added on the next
            // Show or UpdateTransform.
            TryDeletePreviewInstance();
        }

        public void Show()
        {
            if (_isDisposed)
            {
                return;
            }

            // The instance is ensured before the visibility change so that the first Show creates
            // something to make visible.
            EnsurePreviewInstance();
            TrySetPreviewVisibility(true);
        }

        public void Hide()
        {
            if (_isDisposed)
            {
                return;
            }

            // Hide never creates an instance; with no preview it does nothing.
            TrySetPreviewVisibility(false);
        }

        public void Clear()
        {
            if (_isDisposed)
            {
                return;
            }

            TryDeletePreviewInstance();
        }

        public void UpdateTransform(Transform transform)
        {
            if (_isDisposed)
            {
                return;
            }

            // An invalid transform is ignored and the preview keeps its last placement.
            if (!transform.IsValid)
            {
                return;
            }

            EnsurePreviewInstance();
            TryApplyAbsoluteInstanceTransform(transform);
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // The flag is set first so that a second Dispose and all later calls return early.
            _isDisposed = true;
            TryDeletePreviewInstance();
        }

        private void EnsurePreviewInstance()
        {
            if (_doc == null || _definition == null)
            {
                return;
            }

            // The tracked object is reused only if it still exists and uses the current
            // definition. Otherwise the stale id is deleted and a new instance is added.
            if (_previewInstanceId.HasValue)
            {
                var existing = _doc.Objects.Find(_previewInstanceId.Value) as InstanceObject;
                if (existing != null &&
                    existing.InstanceDefinition != null &&
                    existing.InstanceDefinition.Index == _definition.Index)
                {
                    return;
                }

                TryDeletePreviewInstance();
            }

            // Adding at identity makes InstanceXform start as identity, so the first
            // UpdateTransform delta equals the target itself.
            var objectId = _doc.Objects.AddInstanceObject(
                _definition.Index,
                Transform.Identity);

            // Guid.Empty means the add failed. The id stays unset, so the next call tries again.
            if (objectId == Guid.Empty)
            {
                return;
            }

            _previewInstanceId = objectId;
            TryApplyPreviewAttributes(objectId);
        }

        private void TryApplyAbsoluteInstanceTransform(Transform target)
        {
            if (_doc == null || !_previewInstanceId.HasValue || _previewInstanceId.Value == Guid.Empty)
            {
                return;
            }

            var found = _doc.Objects.Find(_previewInstanceId.Value) as InstanceObject;
            if (found == null)
            {
                return;
            }

            // Because delta * current must equal target, delta = target * inverse(current). For
            // example, a current translation of (10,0,0) and a target of (15,0,0) give a delta of
            // (5,0,0). A non-invertible current transform skips the update.
            if (!found.InstanceXform.TryGetInverse(out var inverse))
            {
                return;
            }

            var delta = target * inverse;
            if (!delta.IsValid)
            {
                return;
            }

            try
            {
                _doc.Objects.Transform(found.Id, delta, true);
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Block preview transform failed", ex);
                // Best effort only.
            }
        }

        private void TryApplyPreviewAttributes(Guid objectId)
        {
            if (_doc == null || objectId == Guid.Empty)
            {
                return;
            }

            var rhinoObject = _doc.Objects.Find(objectId);
            if (rhinoObject == null)
            {
                return;
            }

            try
            {
                var attributes = rhinoObject.Attributes.Duplicate();
                // The attributes are duplicated so that unrelated settings are kept. Switching
                // color, material and plot sources to the object makes the preview color, not the
                // layer, drive the display.
                attributes.Name = "__GaltaRiaBlockPreview";
                attributes.Mode = ObjectMode.Normal;
                attributes.ObjectDecoration = ObjectDecoration.None;
                attributes.ColorSource = ObjectColorSource.ColorFromObject;
                attributes.ObjectColor = _previewColor;
                attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                attributes.PlotColorSource = ObjectPlotColorSource.PlotColorFromObject;
                attributes.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject;
                attributes.WireDensity = -1;
                _doc.Objects.ModifyAttributes(objectId, attributes, true);
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Block preview attribute update failed", ex);
                // Best effort only.
            }
        }

        private void TrySetPreviewVisibility(bool visible)
        {
            if (_doc == null || !_previewInstanceId.HasValue || _previewInstanceId.Value == Guid.Empty)
            {
                return;
            }

            var rhinoObject = _doc.Objects.Find(_previewInstanceId.Value);
            if (rhinoObject == null)
            {
                _previewInstanceId = null;
                return;
            }

            try
            {
                // An unnecessary attribute modification is skipped when the object is already in
                // the requested state.
                if (rhinoObject.Attributes.Visible == visible)
                {
                    return;
                }

                var attributes = rhinoObject.Attributes.Duplicate();
                attributes.Visible = visible;
                _doc.Objects.ModifyAttributes(rhinoObject.Id, attributes, true);
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Block preview visibility update failed", ex);
                // Best effort only.
            }
        }

        private void TryDeletePreviewInstance()
        {
            // With nothing to delete, the id is still cleared so that the state stays consistent.
            if (_doc == null || !_previewInstanceId.HasValue || _previewInstanceId.Value == Guid.Empty)
            {
                _previewInstanceId = null;
                return;
            }

            try
            {
                _doc.Objects.Delete(_previewInstanceId.Value, true);
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Block preview delete failed", ex);
                // Best effort only.
            }

            // The id is cleared even if Delete threw, so a failed delete is not retried through
            // this id.
            _previewInstanceId = null;

            try
            {
                // The views are redrawn so that the removed preview disappears. Other paths here
                // do not trigger a redraw themselves.
                _doc.Views.Redraw();
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Block preview redraw failed", ex);
                // Redraw is best effort here.
            }
        }
    }
}
