/*
 * Manages temporary preview state in a Rhino document and maps selection errors to command
 * results. ApplyPreviewIsolation hides every visible object not in a keep set and records what it
 * hid. ClearPreviewIsolation later shows exactly those ids again, so the two calls must be paired
 * with the same list. RemovePreviewObjects deletes objects carrying the preview name, and
 * ValidateDocument checks a document and its collections before use.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using ZalnoDor.Enhancements;
using ZalnoDor.Core.Logging;

namespace ZalnoDor.Services
{
    public sealed class BlockDocumentService : IBlockDocumentService
    {
        public static IBlockDocumentService Instance { get; } = new BlockDocumentService();
        /// <summary>
        /// Exact, case-sensitive object name that RemovePreviewObjects matches on.
        /// </summary>
        private const string PreviewObjectName = "__GaltaRiaBlockPreview";

        void IBlockDocumentService.RemovePreviewObjects(RhinoDoc doc) => RemovePreviewObjects(doc);

        /// <summary>
        /// Wraps the static method, collecting the hidden ids into a list that is returned
        /// read-only; a null document yields a failed result.
        /// </summary>
        IsolationResult IBlockDocumentService.ApplyPreviewIsolation(RhinoDoc doc, IEnumerable<Guid> keepVisible)
        {
            if (doc == null) return IsolationResult.Failed();
            var hidden = new List<Guid>();
            if (!ApplyPreviewIsolation(doc, keepVisible, hidden)) return IsolationResult.Failed();
            return IsolationResult.Ok(hidden.AsReadOnly());
        }

        void IBlockDocumentService.ClearPreviewIsolation(RhinoDoc doc, IEnumerable<Guid> hiddenObjectIds) =>
            ClearPreviewIsolation(doc, hiddenObjectIds);

        Result IBlockDocumentService.ResolveSelectionFailure(string error) => ResolveSelectionFailure(error);

        ValidationResult IBlockDocumentService.ValidateDocument(RhinoDoc doc) => ValidateDocument(doc);

        public static void RemovePreviewObjects(RhinoDoc doc)
        {
            if (doc == null) return;
            try
            {
                // Any exception during the scan stops it and is logged, so matching objects after
                // that point remain in the document.
                foreach (var obj in doc.Objects)
                {
                    if (obj == null) continue;
                    var name = obj.Attributes?.Name;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (name == PreviewObjectName) doc.Objects.Delete(obj.Id, true);
                }
            }
            catch (Exception ex)
            {
                ZalnoDor.Core.Logging.LibraryLog.BestEffort("Preview cleanup failed", ex);
            }
        }

        public static bool ApplyPreviewIsolation(RhinoDoc doc, IEnumerable<Guid> keepVisible, ICollection<Guid> hiddenObjectIds)
        {
            if (doc == null) return false;
            var keep = new HashSet<Guid>(keepVisible ?? Array.Empty<Guid>());

            foreach (var obj in doc.Objects)
            {
                if (obj == null) continue;
                if (keep.Contains(obj.Id)) continue;
                // Objects that are already hidden are not recorded, so they stay hidden after
                // ClearPreviewIsolation.
                if (obj.IsHidden) continue;
                doc.Objects.Hide(obj.Id, true);
                hiddenObjectIds?.Add(obj.Id);
            }

            // Redraw failures are ignored, and the result is true for any non-null document.
            try { doc.Views.Redraw(); }
            catch { /* ignore */ }

            return true;
        }

        public static void ClearPreviewIsolation(RhinoDoc doc, IEnumerable<Guid> hiddenObjectIds)
        {
            if (doc == null || hiddenObjectIds == null) return;
            foreach (var id in hiddenObjectIds) doc.Objects.Show(id, true);
            try { doc.Views.Redraw(); }
            catch { /* ignore */ }
        }

        /// <summary>
        /// A blank error means the user backed out and maps to Cancel. Any other text is logged as
        /// an error and maps to Cancel only if it contains 'cancel' in any case, e.g. 'Operation
        /// cancelled'; otherwise the result is Failure.
        /// </summary>
        public static Result ResolveSelectionFailure(string error)
        {
            if (string.IsNullOrWhiteSpace(error))
            {
                LibraryLog.Info("Selection cancelled by user.");
                return Result.Cancel;
            }

            LibraryLog.Error(error);
            if (error.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) < 0) return Result.Failure;
            return Result.Cancel;
        }

        public static ValidationResult ValidateDocument(RhinoDoc doc)
        {
            // Rules are added in order, with the null check placed ahead of the rules that read
            // the document's collections.
            return new ValidationPipeline<RhinoDoc>()
                .AddRule(d => d != null, "Document cannot be null")
                .AddRule(d => d.Objects != null, "Document objects collection is null")
                .AddRule(d => d.InstanceDefinitions != null, "Instance definitions collection is null")
                .Validate(doc);
        }
    }
}
