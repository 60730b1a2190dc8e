/*
 * Holds the string codes that placement validation reports, grouped into document, block, surface,
 * selection and placement-input checks. Every value is distinct, so a code alone identifies one
 * check. Because these are const fields, their values are copied into calling assemblies at
 * compile time, so changing one means rebuilding those callers.
 */
namespace BlockOnSurface
{
    /// <summary>
    /// Standardized validation error code constants for placement operations.
    /// </summary>
    public static class PlacementValidationCodes
    {
        // ─── Document errors ───
        public const string DocumentNull = "DOC_NULL";
        /// <summary>
        /// The stored values are abbreviated and do not always repeat the identifier, so search by
        /// value when you trace a logged code back to its constant.
        /// </summary>
        public const string DocumentObjectsNull = "DOC_OBJECTS_NULL";
        public const string DocumentDefsNull = "DOC_DEFS_NULL";

        // ─── Block errors ───
        public const string BlocksNull = "BLOCKS_NULL";
        public const string BlocksEmpty = "BLOCKS_EMPTY";
        /// <summary>
        /// The count-bound codes sit beside the empty-list code. The limits themselves are set by
        /// the validating code, not here.
        /// </summary>
        public const string BlocksMinCount = "BLOCKS_MIN_COUNT";
        public const string BlocksMaxCount = "BLOCKS_MAX_COUNT";
        public const string BlockNull = "BLOCK_NULL";
        public const string BlockDeleted = "BLOCK_DELETED";
        public const string BlockNoDefinition = "BLOCK_NO_DEF";
        public const string BlockDefDeleted = "BLOCK_DEF_DELETED";
        /// <summary>
        /// This transform code belongs to an existing block instance and is kept apart from
        /// XFORM_INVALID in the placement group below.
        /// </summary>
        public const string BlockTransformInvalid = "BLOCK_XFORM_INVALID";

        // ─── Surface errors ───
        public const string SurfaceNull = "SURFACE_NULL";
        public const string SurfaceInvalid = "SURFACE_INVALID";
        public const string SurfaceNoFaces = "SURFACE_NO_FACES";
        /// <summary>
        /// The surface codes separate face problems (none, several, not planar) from bounding-box
        /// and degenerate geometry.
        /// </summary>
        public const string SurfaceMultiFace = "SURFACE_MULTI_FACE";
        public const string SurfaceNotPlanar = "SURFACE_NOT_PLANAR";
        public const string SurfaceBboxInvalid = "SURFACE_BBOX_INVALID";
        public const string SurfaceDegenerate = "SURFACE_DEGENERATE";

        // ─── Selection errors ───
        public const string SelectionNull = "SELECTION_NULL";
        public const string SelectionObjectNull = "SELECTION_OBJ_NULL";
        public const string SelectionDeleted = "SELECTION_DELETED";
        /// <summary>
        /// The selection codes tell an object that is not a Brep apart from one that is a Brep but
        /// invalid.
        /// </summary>
        public const string SelectionNotBrep = "SELECTION_NOT_BREP";
        public const string SelectionBrepInvalid = "SELECTION_BREP_INVALID";

        // ─── Placement-specific ───
        public const string LibraryNotConfigured = "LIB_NOT_CONFIGURED";
        public const string LibraryNotFound = "LIB_NOT_FOUND";
        public const string LibraryNoFiles = "LIB_NO_FILES";
        public const string SettingsNull = "SETTINGS_NULL";
        public const string SettingsNotConfigured = "SETTINGS_NOT_CONFIGURED";
        /// <summary>
        /// There are three separate token codes: empty, malformed, and parsed but not positive.
        /// </summary>
        public const string TokenEmpty = "TOKEN_EMPTY";
        public const string TokenInvalidFormat = "TOKEN_INVALID_FORMAT";
        public const string TokenNotPositive = "TOKEN_NOT_POSITIVE";
        public const string TransformInvalid = "XFORM_INVALID";
        public const string TransformZero = "XFORM_ZERO";
        public const string TransformDegenerate = "XFORM_DEGENERATE";
        public const string PointInvalid = "POINT_INVALID";
        public const string PointOutOfBounds = "POINT_OUT_OF_BOUNDS";
        public const string NormalInvalid = "NORMAL_INVALID";
        public const string NormalTiny = "NORMAL_TINY";
        public const string ContextNull = "CTX_NULL";
    }
}
