/*
 * Checks each input of a block-on-surface placement (document, selected block instances, target
 * Brep, picked surface, library folder and settings, size token, transform, point and normal) with
 * one IValidator per input type. Each validator adds coded errors to a fresh ValidationResult.
 * Most return early when a null or invalid input would make later checks meaningless; otherwise
 * they keep going so one call can report several problems. PlacementContextValidator runs the
 * document, block, surface and library validators over one PlacementValidationContext and merges
 * their results. BlockOnSurfaceValidationPipelines wraps validators in ValidationPipeline objects,
 * caching the parameterless ones in Lazy fields and building the configurable ones anew on every
 * call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using ZalnoDor.Enhancements;
using ZalnoDor.Services;

namespace BlockOnSurface
{
    // =====================================================================
    // Document Validators
    // =====================================================================

    /// <summary>
    /// Validates that a RhinoDoc is available and its collections are present.
    /// </summary>
    public sealed class DocumentValidator : IValidator<RhinoDoc>
    {
        /// <summary>
        /// A null document stops at once. Otherwise the two collections are checked independently,
        /// so both DOC_OBJECTS_NULL and DOC_DEFS_NULL can appear together.
        /// </summary>
        public ValidationResult Validate(RhinoDoc input)
        {
            var result = new ValidationResult();

            if (input == null)
            {
                result.AddError("Document", "Document cannot be null", "DOC_NULL");
                return result;
            }

            if (input.Objects == null)
            {
                result.AddError("Document", "Document objects collection is null", "DOC_OBJECTS_NULL");
            }

            if (input.InstanceDefinitions == null)
            {
                result.AddError("Document", "Instance definitions collection is null", "DOC_DEFS_NULL");
            }

            return result;
        }
    }

    // =====================================================================
    // Block Instance Validators
    // =====================================================================

    /// <summary>
    /// Validates a collection of InstanceObjects for block-on-surface placement.
    /// </summary>
    public sealed class BlockInstanceValidator : IValidator<IReadOnlyList<InstanceObject>>
    {
        /// <summary>
        /// Lower bound on the selection size; with the default of 1, the empty-list check below
        /// already covers it.
        /// </summary>
        private readonly int _minCount;
        /// <summary>
        /// Upper bound on the selection size; 0 or any negative value means no upper limit, because
        /// the max check only runs when it is above 0.
        /// </summary>
        private readonly int _maxCount;

        public BlockInstanceValidator(int minCount = 1, int maxCount = 0)
        {
            _minCount = minCount;
            _maxCount = maxCount;
        }

        public ValidationResult Validate(IReadOnlyList<InstanceObject> input)
        {
            var result = new ValidationResult();

            if (input == null)
            {
                result.AddError("Blocks", "Block selection is null", "BLOCKS_NULL");
                return result;
            }

            // An empty list reports only BLOCKS_EMPTY and returns, so the minimum-count error is
            // not added on top of it.
            if (input.Count == 0)
            {
                result.AddError("Blocks", "No block instances selected", "BLOCKS_EMPTY");
                return result;
            }

            // The min and max checks do not return, and the per-item loop still runs, so one call
            // can report a count error together with item errors. For example, with min 2 and max
            // 2, three blocks where one is deleted gives BLOCKS_MAX_COUNT and BLOCK_DELETED.
            if (input.Count < _minCount)
            {
                result.AddError("Blocks", $"At least {_minCount} block(s) required, got {input.Count}", "BLOCKS_MIN_COUNT");
            }

            if (_maxCount > 0 && input.Count > _maxCount)
            {
                result.AddError("Blocks", $"Maximum {_maxCount} block(s) allowed, got {input.Count}", "BLOCKS_MAX_COUNT");
            }

            for (int i = 0; i < input.Count; i++)
            {
                var inst = input[i];
                // A null entry is reported by its index and skipped, because the later checks
                // would dereference it.
                if (inst == null)
                {
                    result.AddError("Blocks", $"Block at index {i} is null", "BLOCK_NULL");
                    continue;
                }

                // Deleted and missing-definition checks are independent, so one instance can add
                // both errors.
                if (inst.IsDeleted)
                {
                    result.AddError("Blocks", $"Block '{inst.Id}' has been deleted", "BLOCK_DELETED");
                }

                if (inst.InstanceDefinition == null)
                {
                    result.AddError("Blocks", $"Block '{inst.Id}' has no definition", "BLOCK_NO_DEF");
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Validates a single InstanceObject for placement.
    /// </summary>
    public sealed class SingleBlockValidator : IValidator<InstanceObject>
    {
        public ValidationResult Validate(InstanceObject input)
        {
            var result = new ValidationResult();

            // A null instance stops here. The remaining checks each run on their own, so a deleted
            // block with an invalid transform reports both.
            if (input == null)
            {
                result.AddError("Block", "Block instance is null", "BLOCK_NULL");
                return result;
            }

            if (input.IsDeleted)
            {
                result.AddError("Block", "Block instance has been deleted", "BLOCK_DELETED");
            }

            // The deleted-definition check is in the else branch, so it only runs when a
            // definition exists to inspect.
            if (input.InstanceDefinition == null)
            {
                result.AddError("Block", "Block instance has no definition", "BLOCK_NO_DEF");
            }
            else if (input.InstanceDefinition.IsDeleted)
            {
                result.AddError("Block", "Block definition has been deleted", "BLOCK_DEF_DELETED");
            }

            // The transform is checked even for deleted instances or those without a definition.
            if (!input.InstanceXform.IsValid)
            {
                result.AddError("Block", "Block transform is invalid", "BLOCK_XFORM_INVALID");
            }

            return result;
        }
    }

    // =====================================================================
    // Surface Validators
    // =====================================================================

    /// <summary>
    /// Validates a Brep surface for block-on-surface placement.
    /// </summary>
    public sealed class BrepSurfaceValidator : IValidator<Brep>
    {
        /// <summary>
        /// When true, a Brep with more than one face fails; the default is false.
        /// </summary>
        private readonly bool _requireSingleFace;
        /// <summary>
        /// When true, every face must be planar; the default is false, which is also how
        /// PlacementContextValidator builds this validator.
        /// </summary>
        private readonly bool _requirePlanar;

        public BrepSurfaceValidator(bool requireSingleFace = false, bool requirePlanar = false)
        {
            _requireSingleFace = requireSingleFace;
            _requirePlanar = requirePlanar;
        }

        public ValidationResult Validate(Brep input)
        {
            var result = new ValidationResult();

            if (input == null)
            {
                result.AddError("Surface", "Surface is null", "SURFACE_NULL");
                return result;
            }

            // An invalid Brep stops here, because the face, planarity and bounding-box checks
            // assume valid geometry.
            if (!input.IsValid)
            {
                result.AddError("Surface", "Surface is not valid", "SURFACE_INVALID");
                return result;
            }

            if (input.Faces == null || input.Faces.Count == 0)
            {
                result.AddError("Surface", "Surface has no faces", "SURFACE_NO_FACES");
                return result;
            }

            // The multi-face error does not return, so planarity and size are still checked and
            // can add errors of their own.
            if (_requireSingleFace && input.Faces.Count > 1)
            {
                result.AddError("Surface", $"Single face required, surface has {input.Faces.Count} faces", "SURFACE_MULTI_FACE");
            }

            if (_requirePlanar)
            {
                bool isPlanar = true;
                // Scans faces in order and stops at the first non-planar one, so the result gets a
                // single SURFACE_NOT_PLANAR error however many faces are curved.
                foreach (var face in input.Faces)
                {
                    if (!face.IsPlanar())
                    {
                        isPlanar = false;
                        break;
                    }
                }

                if (!isPlanar)
                {
                    result.AddError("Surface", "Surface must be planar", "SURFACE_NOT_PLANAR");
                }
            }

            // GetBoundingBox(true) requests a tight box around the actual geometry. A diagonal
            // shorter than 1e-12 is treated as zero size, for example a Brep collapsed to a point.
            BoundingBox bbox = input.GetBoundingBox(true);
            if (!bbox.IsValid)
            {
                result.AddError("Surface", "Surface has invalid bounding box", "SURFACE_BBOX_INVALID");
            }
            else if (bbox.Diagonal.Length < 1e-12)
            {
                result.AddError("Surface", "Surface is degenerate (zero size)", "SURFACE_DEGENERATE");
            }

            return result;
        }
    }

    /// <summary>
    /// Validates an ObjRef surface selection from a picker.
    /// </summary>
    public sealed class SurfaceSelectionValidator : IValidator<ObjRef>
    {
        public ValidationResult Validate(ObjRef input)
        {
            var result = new ValidationResult();

            if (input == null)
            {
                result.AddError("Selection", "Surface selection is null", "SELECTION_NULL");
                return result;
            }

            // Resolves the reference to its document object; without one there is nothing to
            // inspect, so it returns.
            var selectedObject = input.Object();
            if (selectedObject == null)
            {
                result.AddError("Selection", "Selected object is null", "SELECTION_OBJ_NULL");
                return result;
            }

            // A deleted object is still checked for Brep geometry below, so it can also collect
            // SELECTION_NOT_BREP.
            if (selectedObject.IsDeleted)
            {
                result.AddError("Selection", "Selected object has been deleted", "SELECTION_DELETED");
            }

            var brep = (Brep)null;
            // Any exception from Brep() is treated like a non-Brep selection, so the validator
            // reports SELECTION_NOT_BREP instead of throwing.
            try
            {
                brep = input.Brep();
            }
            catch
            {
                brep = null;
            }

            if (brep == null)
            {
                result.AddError("Selection", "Selection is not a valid Brep surface", "SELECTION_NOT_BREP");
            }
            else if (!brep.IsValid)
            {
                result.AddError("Selection", "Selected Brep is not valid", "SELECTION_BREP_INVALID");
            }

            return result;
        }
    }

    // =====================================================================
    // Library Validators
    // =====================================================================

    /// <summary>
    /// Validates a library folder path.
    /// </summary>
    public sealed class LibraryPathValidator : IValidator<string>
    {
        /// <summary>
        /// When true, the folder must hold at least one .3dm file at its top level.
        /// </summary>
        private readonly bool _requireFiles;

        public LibraryPathValidator(bool requireFiles = false)
        {
            _requireFiles = requireFiles;
        }

        public ValidationResult Validate(string input)
        {
            var result = new ValidationResult();

            // Blank or whitespace-only paths are reported as not configured rather than as missing
            // folders.
            if (string.IsNullOrWhiteSpace(input))
            {
                result.AddError("LibraryPath", "Library folder path is not configured", "LIB_NOT_CONFIGURED");
                return result;
            }

            // Directory.Exists is also false when the path names a file or cannot be accessed, so
            // these cases report LIB_NOT_FOUND as well.
            if (!Directory.Exists(input))
            {
                result.AddError("LibraryPath", $"Library folder does not exist: {input}", "LIB_NOT_FOUND");
                return result;
            }

            if (_requireFiles)
            {
                // Only the top level is searched, so .3dm files in subfolders do not count. The
                // array is used only for its length.
                var blockFiles = Directory.GetFiles(input, "*.3dm", SearchOption.TopDirectoryOnly);
                if (blockFiles.Length == 0)
                {
                    result.AddError("LibraryPath", "Library folder contains no .3dm block files", "LIB_NO_FILES");
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Validates library settings.
    /// </summary>
    public sealed class LibrarySettingsValidator : IValidator<LibrarySettings>
    {
        public ValidationResult Validate(LibrarySettings input)
        {
            var result = new ValidationResult();

            if (input == null)
            {
                result.AddError("LibrarySettings", "Library settings is null", "SETTINGS_NULL");
                return result;
            }

            // Relies solely on the settings' IsConfigured flag; the configured path is not checked
            // for existence here.
            if (!input.IsConfigured)
            {
                result.AddError("LibrarySettings", "Library folder is not configured. Run Ten_LibraryFolder to set the library path.", "SETTINGS_NOT_CONFIGURED");
            }

            return result;
        }
    }

    // =====================================================================
    // Size Token Validators
    // =====================================================================

    /// <summary>
    /// Validates a size token string as a positive number (e.g., "120", "150.5").
    /// </summary>
    public sealed class SizeTokenValidator : IValidator<string>
    {
        public ValidationResult Validate(string input)
        {
            var result = new ValidationResult();

            if (string.IsNullOrWhiteSpace(input))
            {
                result.AddError("SizeToken", "Size token is empty", "TOKEN_EMPTY");
                return result;
            }

            double value;
            // Parsing uses the invariant culture with NumberStyles.Float, so "150.5" and "1.2e2"
            // (120) pass whatever the user's locale. "150,5" and "1,200" fail because neither
            // comma decimals nor thousands separators are allowed.
            if (!double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                result.AddError("SizeToken", $"Invalid size token format: '{input}'", "TOKEN_INVALID_FORMAT");
            }
            else if (value <= 0.0)
            {
                result.AddError("SizeToken", $"Size token must be positive: '{input}'", "TOKEN_NOT_POSITIVE");
            }

            return result;
        }
    }

    // =====================================================================
    // Placement Operation Validators
    // =====================================================================

    /// <summary>
    /// Validates cross-cutting invariants for the block-on-surface operation.
    /// </summary>
    public sealed class PlacementContextValidator : IValidator<PlacementValidationContext>
    {
        /// <summary>
        /// These three flags choose which sub-validators run. The document is checked whatever they
        /// are set to.
        /// </summary>
        private readonly bool _requireBlocks;
        private readonly bool _requireSurface;
        private readonly bool _requireLibrary;
        /// <summary>
        /// Min and max are passed on to BlockInstanceValidator unchanged; a max of 0 means no upper
        /// limit.
        /// </summary>
        private readonly int _minBlocks;
        private readonly int _maxBlocks;

        public PlacementContextValidator(
            bool requireBlocks = true,
            bool requireSurface = true,
            bool requireLibrary = true,
            int minBlocks = 1,
            int maxBlocks = 0)
        {
            _requireBlocks = requireBlocks;
            _requireSurface = requireSurface;
            _requireLibrary = requireLibrary;
            _minBlocks = minBlocks;
            _maxBlocks = maxBlocks;
        }

        public ValidationResult Validate(PlacementValidationContext input)
        {
            var result = new ValidationResult();

            if (input == null)
            {
                result.AddError("Context", "Placement context is null", "CTX_NULL");
                return result;
            }

            // Sub-validators are built on each call rather than cached, and every result is merged
            // into one, so a single call can report document, block and surface errors together.
            var docValidator = new DocumentValidator();
            result.Merge(docValidator.Validate(input.Document));

            if (_requireBlocks)
            {
                var blockValidator = new BlockInstanceValidator(_minBlocks, _maxBlocks);
                result.Merge(blockValidator.Validate(input.SelectedBlocks));
            }

            if (_requireSurface)
            {
                // The surface is validated with neither the single-face nor the planar
                // requirement.
                var surfaceValidator = new BrepSurfaceValidator(requireSingleFace: false, requirePlanar: false);
                result.Merge(surfaceValidator.Validate(input.TargetSurface));
            }

            // The library check needs both the flag and a non-empty path; a null or empty
            // LibraryPath skips it, so only a set path is tested for existence.
            if (_requireLibrary && !string.IsNullOrEmpty(input.LibraryPath))
            {
                var libraryValidator = new LibraryPathValidator(requireFiles: false);
                result.Merge(libraryValidator.Validate(input.LibraryPath));
            }

            return result;
        }
    }

    // =====================================================================
    // Transform Validators
    // =====================================================================

    /// <summary>
    /// Validates a Rhino.Geometry.Transform for placement operations.
    /// </summary>
    public sealed class TransformValidator : IValidator<Transform>
    {
        public ValidationResult Validate(Transform input)
        {
            var result = new ValidationResult();

            // An invalid transform stops here, before the zero and determinant checks.
            if (!input.IsValid)
            {
                result.AddError("Transform", "Transform is not valid", "XFORM_INVALID");
                return result;
            }

            // Scans all 16 entries and stops at the first whose absolute value exceeds 1e-12. An
            // all-zero matrix also has a zero determinant, so it reports both XFORM_ZERO and
            // XFORM_DEGENERATE.
            bool isZero = true;
            for (int r = 0; r < 4 && isZero; r++)
            {
                for (int c = 0; c < 4 && isZero; c++)
                {
                    if (Math.Abs(input[r, c]) > 1e-12)
                    {
                        isZero = false;
                    }
                }
            }

            if (isZero)
            {
                result.AddError("Transform", "Transform is zero matrix", "XFORM_ZERO");
            }

            // A near-zero determinant means the transform flattens space and cannot be inverted.
            // The threshold is absolute, so a uniform scale of 0.00001 gives a determinant of
            // 1e-15 and is flagged even though it is not a true collapse.
            double determinant = input.Determinant;
            if (Math.Abs(determinant) < 1e-12)
            {
                result.AddError("Transform", "Transform has zero determinant (degenerate)", "XFORM_DEGENERATE");
            }

            return result;
        }
    }

    /// <summary>
    /// Validates a placement point is within valid bounds.
    /// </summary>
    public sealed class PlacementPointValidator : IValidator<Point3d>
    {
        /// <summary>
        /// Null means the point is only checked for validity, not for position.
        /// </summary>
        private readonly BoundingBox? _bounds;

        public PlacementPointValidator(BoundingBox? bounds = null)
        {
            _bounds = bounds;
        }

        public ValidationResult Validate(Point3d input)
        {
            var result = new ValidationResult();

            if (!input.IsValid)
            {
                result.AddError("Point", "Placement point is not valid", "POINT_INVALID");
                return result;
            }

            // A bounds value that fails IsValid, such as BoundingBox.Empty, is treated like no
            // bounds, so every valid point passes.
            if (_bounds.HasValue && _bounds.Value.IsValid)
            {
                if (!_bounds.Value.Contains(input))
                {
                    result.AddError("Point", "Placement point is outside valid bounds", "POINT_OUT_OF_BOUNDS");
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Validates a normal vector for placement operations.
    /// </summary>
    public sealed class NormalVectorValidator : IValidator<Vector3d>
    {
        public ValidationResult Validate(Vector3d input)
        {
            var result = new ValidationResult();

            if (!input.IsValid)
            {
                result.AddError("Normal", "Normal vector is not valid", "NORMAL_INVALID");
                return result;
            }

            // Vector length is otherwise unconstrained; any vector that is valid and not tiny
            // passes, whether or not it is unit length.
            if (input.IsTiny())
            {
                result.AddError("Normal", "Normal vector is too small", "NORMAL_TINY");
            }

            return result;
        }
    }

    // =====================================================================
    // Validation Pipeline Factories
    // =====================================================================

    /// <summary>
    /// Factory for block-on-surface validation pipelines.
    /// </summary>
    public static class BlockOnSurfaceValidationPipelines
    {
        /// <summary>
        /// Each validator is created on first use; the default Lazy mode lets only one instance be
        /// built even under concurrent access, and it is then shared.
        /// </summary>
        private static readonly Lazy<DocumentValidator> s_documentValidator =
            new Lazy<DocumentValidator>(() => new DocumentValidator());

        private static readonly Lazy<LibrarySettingsValidator> s_librarySettingsValidator =
            new Lazy<LibrarySettingsValidator>(() => new LibrarySettingsValidator());

        private static readonly Lazy<SingleBlockValidator> s_singleBlockValidator =
            new Lazy<SingleBlockValidator>(() => new SingleBlockValidator());

        private static readonly Lazy<SurfaceSelectionValidator> s_surfaceSelectionValidator =
            new Lazy<SurfaceSelectionValidator>(() => new SurfaceSelectionValidator());

        private static readonly Lazy<SizeTokenValidator> s_sizeTokenValidator =
            new Lazy<SizeTokenValidator>(() => new SizeTokenValidator());

        private static readonly Lazy<TransformValidator> s_transformValidator =
            new Lazy<TransformValidator>(() => new TransformValidator());

        private static readonly Lazy<NormalVectorValidator> s_normalValidator =
            new Lazy<NormalVectorValidator>(() => new NormalVectorValidator());

        /// <summary>
        /// Each cached pipeline is built on its first Value and wraps the shared validator from the
        /// matching Lazy field above.
        /// </summary>
        private static readonly Lazy<ValidationPipeline<RhinoDoc>> s_documentPipeline =
            new Lazy<ValidationPipeline<RhinoDoc>>(() => new ValidationPipeline<RhinoDoc>()
                .AddValidator(s_documentValidator.Value));

        private static readonly Lazy<ValidationPipeline<LibrarySettings>> s_librarySettingsPipeline =
            new Lazy<ValidationPipeline<LibrarySettings>>(() => new ValidationPipeline<LibrarySettings>()
                .AddValidator(s_librarySettingsValidator.Value));

        private static readonly Lazy<ValidationPipeline<InstanceObject>> s_singleBlockInstancePipeline =
            new Lazy<ValidationPipeline<InstanceObject>>(() => new ValidationPipeline<InstanceObject>()
                .AddValidator(s_singleBlockValidator.Value));

        private static readonly Lazy<ValidationPipeline<ObjRef>> s_surfaceSelectionPipeline =
            new Lazy<ValidationPipeline<ObjRef>>(() => new ValidationPipeline<ObjRef>()
                .AddValidator(s_surfaceSelectionValidator.Value));

        private static readonly Lazy<ValidationPipeline<string>> s_sizeTokenPipeline =
            new Lazy<ValidationPipeline<string>>(() => new ValidationPipeline<string>()
                .AddValidator(s_sizeTokenValidator.Value));

        private static readonly Lazy<ValidationPipeline<Transform>> s_transformPipeline =
            new Lazy<ValidationPipeline<Transform>>(() => new ValidationPipeline<Transform>()
                .AddValidator(s_transformValidator.Value));

        private static readonly Lazy<ValidationPipeline<Vector3d>> s_normalPipeline =
            new Lazy<ValidationPipeline<Vector3d>>(() => new ValidationPipeline<Vector3d>()
                .AddValidator(s_normalValidator.Value));

        // =====================================================================
        // Pipeline Factories
        // =====================================================================

        public static ValidationPipeline<RhinoDoc> CreateDocumentPipeline()
        {
            // Returns the same cached pipeline on every call, not a new one.
            return s_documentPipeline.Value;
        }

        public static ValidationPipeline<LibrarySettings> CreateLibrarySettingsPipeline()
        {
            return s_librarySettingsPipeline.Value;
        }

        /// <summary>
        /// Built anew on each call, because the requireFiles option changes the validator inside.
        /// </summary>
        public static ValidationPipeline<string> CreateLibraryPathPipeline(bool requireFiles = false)
        {
            return new ValidationPipeline<string>()
                .AddValidator(new LibraryPathValidator(requireFiles));
        }

        /// <summary>
        /// New on each call; the counts pass straight to BlockInstanceValidator, where a maxCount
        /// of 0 means no upper limit.
        /// </summary>
        public static ValidationPipeline<IReadOnlyList<InstanceObject>> CreateBlockSelectionPipeline(
            int minCount = 1, int maxCount = 0)
        {
            return new ValidationPipeline<IReadOnlyList<InstanceObject>>()
                .AddValidator(new BlockInstanceValidator(minCount, maxCount));
        }

        public static ValidationPipeline<IReadOnlyList<InstanceObject>> CreateSingleBlockPipeline()
        {
            // Setting min and max to 1 requires exactly one block.
            return CreateBlockSelectionPipeline(minCount: 1, maxCount: 1);
        }

        public static ValidationPipeline<IReadOnlyList<InstanceObject>> CreatePairBlockPipeline()
        {
            // Setting min and max to 2 requires exactly two blocks; one or three fail.
            return CreateBlockSelectionPipeline(minCount: 2, maxCount: 2);
        }

        public static ValidationPipeline<IReadOnlyList<InstanceObject>> CreateMultiBlockPipeline()
        {
            // Min 3 with max 0 accepts any selection of three or more blocks.
            return CreateBlockSelectionPipeline(minCount: 3, maxCount: 0);
        }

        public static ValidationPipeline<InstanceObject> CreateSingleBlockInstancePipeline()
        {
            // Shared cached pipeline, unlike the list-based block pipelines above.
            return s_singleBlockInstancePipeline.Value;
        }

        public static ValidationPipeline<Brep> CreateSurfacePipeline(
            bool requireSingleFace = false, bool requirePlanar = false)
        {
            return new ValidationPipeline<Brep>()
                .AddValidator(new BrepSurfaceValidator(requireSingleFace, requirePlanar));
        }

        public static ValidationPipeline<ObjRef> CreateSurfaceSelectionPipeline()
        {
            return s_surfaceSelectionPipeline.Value;
        }

        public static ValidationPipeline<string> CreateSizeTokenPipeline()
        {
            return s_sizeTokenPipeline.Value;
        }

        public static ValidationPipeline<Transform> CreateTransformPipeline()
        {
            return s_transformPipeline.Value;
        }

        /// <summary>
        /// Built anew on each call, because the bounds differ per use.
        /// </summary>
        public static ValidationPipeline<Point3d> CreatePlacementPointPipeline(
            BoundingBox? bounds = null)
        {
            return new ValidationPipeline<Point3d>()
                .AddValidator(new PlacementPointValidator(bounds));
        }

        public static ValidationPipeline<Vector3d> CreateNormalPipeline()
        {
            return s_normalPipeline.Value;
        }

        public static ValidationPipeline<PlacementValidationContext> CreatePlacementContextPipeline(
            bool requireBlocks = true,
            bool requireSurface = true,
            bool requireLibrary = true,
            int minBlocks = 1,
            int maxBlocks = 0)
        {
            // Built anew on each call with the given flags and counts.
            return new ValidationPipeline<PlacementValidationContext>()
                .AddValidator(new PlacementContextValidator(requireBlocks, requireSurface, requireLibrary, minBlocks, maxBlocks));
        }

        /// <summary>
        /// Pipeline for SINGLE mode (one block + one surface).
        /// </summary>
        public static ValidationPipeline<PlacementValidationContext> CreateSingleModePipeline()
        {
            // Requires exactly one block. As in every mode pipeline, the library is marked
            // required, but it is only checked when the context's LibraryPath is set.
            return CreatePlacementContextPipeline(true, true, true, minBlocks: 1, maxBlocks: 1);
        }

        /// <summary>
        /// Pipeline for PAIR mode (two blocks + one surface).
        /// </summary>
        public static ValidationPipeline<PlacementValidationContext> CreatePairModePipeline()
        {
            // Requires exactly two blocks plus the document and surface checks.
            return CreatePlacementContextPipeline(true, true, true, minBlocks: 2, maxBlocks: 2);
        }

        /// <summary>
        /// Pipeline for MULTI mode (three+ blocks + one surface).
        /// </summary>
        public static ValidationPipeline<PlacementValidationContext> CreateMultiModePipeline()
        {
            // Requires three or more blocks, with no upper limit because maxBlocks is 0.
            return CreatePlacementContextPipeline(true, true, true, minBlocks: 3, maxBlocks: 0);
        }
    }
}
