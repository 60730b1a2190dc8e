/*
 * Hides every visible document object outside a protected set while preview isolation is active,
 * then shows those same objects again. Apply records each id it hides, so Clear restores only what
 * it hid itself and leaves objects that were already hidden untouched. An active flag lets Apply
 * and Clear each run once per cycle. Set SelectedBrepId and KeepVisibleIds before Apply, because
 * the protected set is built from them at that moment. Reset forgets the recorded ids without
 * showing anything.
 */
using System;
using System.Collections.Generic;
using ZalnoDor.Contracts;
using Rhino;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Helper for layout-like hide/show behavior in live BTL preview.
    /// Hides all other scene objects while preview is active, restoring them when cleared.
    /// </summary>
    public sealed class PreviewIsolationHelper : IPreviewIsolationHelper
    {
        private readonly HashSet<Guid> _hiddenObjectIds;
        private Guid _selectedBrepId;
        private bool _previewIsolationActive;
        private IReadOnlyCollection<Guid> _keepVisibleIds;

        public PreviewIsolationHelper()
        {
            _hiddenObjectIds = new HashSet<Guid>();
            _selectedBrepId = Guid.Empty;
            _previewIsolationActive = false;
            _keepVisibleIds = Array.Empty<Guid>();
        }

        #region IPreviewIsolationHelper

        public void Apply(RhinoDoc doc)
        {
            // Returning while active keeps a second Apply from clearing the recorded ids, which
            // would leave the first batch hidden after Clear.
            if (doc == null || _previewIsolationActive)
                return;

            _hiddenObjectIds.Clear();

            // Empty ids are left out, so an unset selection never protects anything.
            var protectedIds = new HashSet<Guid>();

            if (_selectedBrepId != Guid.Empty)
            {
                protectedIds.Add(_selectedBrepId);
            }

            if (_keepVisibleIds != null)
            {
                foreach (var id in _keepVisibleIds)
                {
                    if (id != Guid.Empty)
                    {
                        protectedIds.Add(id);
                    }
                }
            }

            foreach (var obj in doc.Objects)
            {
                // Skipping objects that are already hidden keeps them out of the record, so Clear
                // will not reveal them.
                if (obj == null || protectedIds.Contains(obj.Id) || obj.IsHidden)
                    continue;

                doc.Objects.Hide(obj.Id, true);
                _hiddenObjectIds.Add(obj.Id);
            }

            _previewIsolationActive = true;

            try
            {
                doc.Views.Redraw();
            }
            catch
            {
            }
        }

        public void Clear(RhinoDoc doc)
        {
            if (doc == null || !_previewIsolationActive)
                return;

            foreach (var id in _hiddenObjectIds)
            {
                doc.Objects.Show(id, true);
            }

            // The record is emptied after restoring, so a later Apply starts from a fresh list.
            _hiddenObjectIds.Clear();
            _previewIsolationActive = false;

            try
            {
                doc.Views.Redraw();
            }
            catch
            {
            }
        }

        public void Reset()
        {
            _hiddenObjectIds.Clear();
            _selectedBrepId = Guid.Empty;
            _previewIsolationActive = false;
            _keepVisibleIds = Array.Empty<Guid>();
        }

        public bool IsActive => _previewIsolationActive;

        public Guid SelectedBrepId
        {
            get => _selectedBrepId;
            set => _selectedBrepId = value;
        }

        public IReadOnlyCollection<Guid> KeepVisibleIds
        {
            get => _keepVisibleIds;
            // A null value is stored as an empty array, so the getter never returns null.
            set => _keepVisibleIds = value ?? Array.Empty<Guid>();
        }

        #endregion
    }
}
