using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace BlockBuilder
{
    // ═══════════════════════════════════════════════════════════════════════════
    // Command Categories
    // ═══════════════════════════════════════════════════════════════════════════

    /// <summary>Command category names for the UI.</summary>
    public static class BlockBuilderCommandCategories
    {
        /// <summary>
        /// These strings are the category names shown in the UI, so changing one renames what users
        /// see.
        /// </summary>
        public const string CurveCreation = "Curve Creation";
        public const string SurfaceCreation = "Surface Creation";
        public const string Transform = "Transform";
        public const string BlockOperations = "Block Operations";
        public const string Editing = "Editing";
        public const string FileOperations = "File Operations";
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // IGeometryPipeline — Pipeline Pattern
    // ═══════════════════════════════════════════════════════════════════════════

    /// <summary>Undo action type</summary>
    public enum UndoActionType { Add, Delete, ClearAll }

    /// <summary>Pipeline stage interface</summary>
    public interface IGeometryPipelineStage
    {
        /// <summary>Human-readable stage name (for debugging)</summary>
        string Name { get; }

        /// <summary>Executes this stage, transforming geometry and enriching entry</summary>
        void Execute(GeometryPipelineContext context);
    }
}

// ═══════════════════════════════════════════════════════════════════════════
// BlockBuilder Interfaces
// ═══════════════════════════════════════════════════════════════════════════

namespace BlockBuilder.Contracts
{
    /// <summary>
    /// Entry management: add, delete, clear entries.
    /// </summary>
    public interface IBlockBuilderEntryManager
    {
        void AddPointEntry(Rhino.Geometry.Point3d point);
        /// <summary>
        /// GeometryReconstructor matches stored types by exact, case-sensitive string, for example
        /// Line, Circle or Mirror. Other values fall to its control-point curve case.
        /// </summary>
        void AddCurveEntry(string name, System.Guid objectId, string storedType);
        void AddSurfaceEntry(string name, string sourceName, System.Guid objectId);
        System.Collections.Generic.IReadOnlyList<BuilderEntry> GetEntries();
        void ClearAll();
        /// <summary>
        /// Entries are addressed by name. Returns false when nothing is deleted.
        /// </summary>
        bool DeleteEntry(string name);
    }

    /// <summary>
    /// Geometry operations: surfaces, transforms, array.
    /// </summary>
    public interface IBlockBuilderOperations
    {
        int CreatePlanarFromCurves();
        int CreateRevolveSurface(Rhino.Geometry.Line axis);
        int CapOpenSurfaces();
        int MirrorSelected(Rhino.Geometry.Plane mirrorPlane);
        int ArrayPolar(int count, Rhino.Geometry.Line axis);
    }
}
