/*
 * Declares the document and block-library services, plus the result types their methods return.
 * Each result type has a private constructor, so it can only be built through its own success or
 * failure factory.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using ZalnoDor.Enhancements;

namespace ZalnoDor.Services
{
    public interface IBlockDocumentService
    {
        void RemovePreviewObjects(RhinoDoc doc);
        /// <summary>
        /// keepVisible lists the ids to leave shown; the returned result holds the ids that were
        /// hidden, for passing to ClearPreviewIsolation later.
        /// </summary>
        IsolationResult ApplyPreviewIsolation(RhinoDoc doc, IEnumerable<Guid> keepVisible);
        void ClearPreviewIsolation(RhinoDoc doc, IEnumerable<Guid> hiddenObjectIds);
        Rhino.Commands.Result ResolveSelectionFailure(string error);
        ValidationResult ValidateDocument(RhinoDoc doc);
    }

    public interface IBlockLibraryLoader
    {
        /// <summary>
        /// One overload takes a targetSize vector and the other does not.
        /// </summary>
        LoadDefinitionResult LoadDefinitionFromLibrary(RhinoDoc doc, string filePath, Vector3d targetSize);
        LoadDefinitionResult LoadDefinitionFromLibrary(RhinoDoc doc, string filePath);
        InstanceDefinition FindDefinitionByName(RhinoDoc doc, string name);
        BoundingBox GetDefinitionBoundingBox(InstanceDefinition definition);
        string[] GetSupportedExtensions();
        bool IsSupportedLibraryFile(string filePath);
    }

    /// <summary>Outcome of hiding everything but the preview: the ids hidden, to show again later.</summary>
    public sealed class IsolationResult
    {
        /// <summary>
        /// Private, so results are built only through Ok and Failed.
        /// </summary>
        private IsolationResult(bool success, IReadOnlyList<Guid> hiddenObjectIds)
        {
            Success = success;
            HiddenObjectIds = hiddenObjectIds;
        }

        public bool Success { get; }
        public IReadOnlyList<Guid> HiddenObjectIds { get; }

        public static IsolationResult Ok(IReadOnlyList<Guid> hiddenObjectIds) => new IsolationResult(true, hiddenObjectIds);
        /// <summary>
        /// Failed gives an empty list rather than null, so callers can iterate HiddenObjectIds
        /// without a check.
        /// </summary>
        public static IsolationResult Failed() => new IsolationResult(false, Array.Empty<Guid>());
    }

    /// <summary>Outcome of loading a library file as a block definition.</summary>
    public sealed class LoadDefinitionResult
    {
        private LoadDefinitionResult(InstanceDefinition definition, string error)
        {
            Definition = definition;
            Error = error;
        }

        public InstanceDefinition Definition { get; }
        public string Error { get; }

        /// <summary>
        /// Ok leaves Error null and Fail leaves Definition null; callers tell the two apart by
        /// which one is set.
        /// </summary>
        public static LoadDefinitionResult Ok(InstanceDefinition definition) => new LoadDefinitionResult(definition, null);
        public static LoadDefinitionResult Fail(string error) => new LoadDefinitionResult(null, error);
    }
}
