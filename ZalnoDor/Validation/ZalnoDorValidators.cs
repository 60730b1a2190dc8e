/*
 * Checks the inputs of block, document, library, surface and geometry operations, and reports each
 * problem as an error on a ValidationResult with a field name, a message and a code. Each
 * validator creates a new result per call. It returns at once when the input is null or unusable,
 * so later checks never touch it, and otherwise keeps checking so that one call can report several
 * errors. Options such as count limits, face and planarity requirements and placement bounds are
 * fixed in readonly fields at construction, so one instance can check many inputs. Tests for zero
 * size or a degenerate matrix use a 1e-12 tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalnoDor.Enhancements;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ZalnoDor.Validation
{
    /// <summary>
    /// Validates a list of block instances for batch processing.
    /// </summary>
    public sealed class BlockInstanceValidator : IValidator<IReadOnlyList<InstanceObject>>
    {
        private readonly int _minCount;
        /// <summary>
        /// Zero, the default, means there is no upper limit; only positive values are enforced.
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

            // An empty list returns here, so BLOCKS_MIN_COUNT is never added on top of
            // BLOCKS_EMPTY. It also means a minimum of 0 or 1 can never trigger the next check.
            if (input.Count == 0)
            {
                result.AddError("Blocks", "No block instances selected", "BLOCKS_EMPTY");
                return result;
            }

            // With minCount 3 and two blocks, this reports "At least 3 block(s) required, got 2"
            // and still goes on to check each block.
            if (input.Count < _minCount)
            {
                result.AddError("Blocks", $"At least {_minCount} block(s) required, got {input.Count}", "BLOCKS_MIN_COUNT");
            }

            // With maxCount 5 and six blocks, this reports an error; with maxCount 0 it is
            // skipped. Both count errors appear together only if min is greater than max.
            if (_maxCount > 0 && input.Count > _maxCount)
            {
                result.AddError("Blocks", $"Maximum {_maxCount} block(s) allowed, got {input.Count}", "BLOCKS_MAX_COUNT");
            }

            // Every entry is checked even after a count error, so one call lists all bad blocks. A
            // null entry skips its other checks through continue, because reading Id on it would
            // throw.
            for (int i = 0; i < input.Count; i++)
            {
                var block = input[i];
                if (block == null)
                {
                    result.AddError("Blocks", $"Block at index {i} is null", "BLOCK_NULL");
                    continue;
                }

                // Not exclusive with the next check: a deleted block that has no definition gets
                // both errors.
                if (block.IsDeleted)
                {
                    result.AddError("Blocks", $"Block '{block.Id}' has been deleted", "BLOCK_DELETED");
                }

                if (block.InstanceDefinition == null)
                {
                    result.AddError("Blocks", $"Block '{block.Id}' has no definition", "BLOCK_NO_DEF");
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Validates a single block instance.
    /// </summary>
    public sealed class SingleBlockValidator : IValidator<InstanceObject>
    {
        public ValidationResult Validate(InstanceObject input)
        {
            var result = new ValidationResult();

            if (input == null)
            {
                result.AddError("Block", "Block instance is null", "BLOCK_NULL");
                return result;
            }

            if (input.IsDeleted)
            {
                result.AddError("Block", "Block instance has been deleted", "BLOCK_DELETED");
            }

            // Whether the definition is deleted is checked only when a definition exists, so each
            // block gets at most one definition error.
            if (input.InstanceDefinition == null)
            {
                result.AddError("Block", "Block instance has no definition", "BLOCK_NO_DEF");
            }
            else if (input.InstanceDefinition.IsDeleted)
            {
                result.AddError("Block", "Block definition has been deleted", "BLOCK_DEF_DELETED");
            }

            // The transform is checked even when the definition check failed, so every problem is
            // reported.
            if (!input.InstanceXform.IsValid)
            {
                result.AddError("Block", "Block transform is invalid", "BLOCK_XFORM_INVALID");
            }

            return result;
        }
    }

    /// <summary>
    /// Validates a Rhino document for batch processing.
    /// </summary>
    public sealed class DocumentValidator : IValidator<RhinoDoc>
    {
        public ValidationResult Validate(RhinoDoc input)
        {
            var result = new ValidationResult();

            if (input == null)
            {
                result.AddError("Document", "Document cannot be null", "DOC_NULL");
                return result;
            }

            // The two collection checks are independent, and both errors can appear together.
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

    /// <summary>
    /// Validates library path and file structure.
    /// </summary>
    public sealed class LibraryPathValidator : IValidator<string>
    {
        private readonly bool _requireFiles;

        public LibraryPathValidator(bool requireFiles = false)
        {
            _requireFiles = requireFiles;
        }

        public ValidationResult Validate(string input)
        {
            var result = new ValidationResult();

            if (string.IsNullOrWhiteSpace(input))
            {
                result.AddError("LibraryPath", "Library folder path is not configured", "LIB_NOT_CONFIGURED");
                return result;
            }

            // Returns early because Directory.GetFiles below would throw
            // DirectoryNotFoundException on a missing folder.
            if (!System.IO.Directory.Exists(input))
            {
                result.AddError("LibraryPath", $"Library folder does not exist: {input}", "LIB_NOT_FOUND");
                return result;
            }

            if (_requireFiles)
            {
                // Only .3dm files directly in the folder count; files in subfolders do not satisfy
                // the check.
                var files = System.IO.Directory.GetFiles(input, "*.3dm", System.IO.SearchOption.TopDirectoryOnly);
                if (files.Length == 0)
                {
                    result.AddError("LibraryPath", "Library folder contains no .3dm block files", "LIB_NO_FILES");
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Validates library settings configuration.
    /// </summary>
    public sealed class LibrarySettingsValidator : IValidator<Services.LibrarySettings>
    {
        public ValidationResult Validate(Services.LibrarySettings input)
        {
            var result = new ValidationResult();

            if (input == null)
            {
                result.AddError("LibrarySettings", "Library settings is null", "SETTINGS_NULL");
                return result;
            }

            // IsConfigured is the only thing checked; a configured path is not tested here for
            // whether it exists.
            if (!input.IsConfigured)
            {
                result.AddError("LibrarySettings", "Library folder is not configured. Run Ten_LibraryFolder to set the library path.", "SETTINGS_NOT_CONFIGURED");
            }

            return result;
        }
    }

    /// <summary>
    /// Validates block size token formatting.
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

            // NumberStyles.Float with the invariant culture accepts "2.5", " 1e3 " and "-4", but
            // rejects "2,5" and "1,000", because that style does not allow thousands separators.
            if (!double.TryParse(input, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
            {
                result.AddError("SizeToken", $"Invalid size token format: '{input}'", "TOKEN_INVALID_FORMAT");
                return result;
            }

            // Zero and negative values that parse, such as "0" or "-1.5", get TOKEN_NOT_POSITIVE
            // rather than a format error.
            if (value <= 0)
            {
                result.AddError("SizeToken", $"Size token must be positive: '{input}'", "TOKEN_NOT_POSITIVE");
            }

            return result;
        }
    }

    /// <summary>
    /// Validates Brep surface for projection/limiting operations.
    /// </summary>
    public sealed class BrepSurfaceValidator : IValidator<Brep>
    {
        private readonly bool _requireSingleFace;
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

            // Returns before the faces are read, so the later checks only run on a valid Brep.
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

            if (_requireSingleFace && input.Faces.Count > 1)
            {
                result.AddError("Surface", $"Single face required, surface has {input.Faces.Count} faces", "SURFACE_MULTI_FACE");
            }

            if (_requirePlanar)
            {
                bool allPlanar = true;
                // Stops at the first non-planar face, so a Brep with several curved faces gets a
                // single SURFACE_NOT_PLANAR error.
                foreach (var face in input.Faces)
                {
                    if (!face.IsPlanar())
                    {
                        allPlanar = false;
                        break;
                    }
                }

                if (!allPlanar)
                {
                    result.AddError("Surface", "Surface must be planar", "SURFACE_NOT_PLANAR");
                }
            }

            // The size check runs whatever options are set. A valid box whose diagonal is under
            // 1e-12 counts as collapsed to a point.
            var bbox = input.GetBoundingBox(true);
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
    /// Validates a selected surface object for surface operations.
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

            // The reference itself can be non-null while its object is null, so both cases are
            // reported separately.
            var obj = input.Object();
            if (obj == null)
            {
                result.AddError("Selection", "Selected object is null", "SELECTION_OBJ_NULL");
                return result;
            }

            // Deletion does not stop the check, so the Brep conversion is still tried and its
            // errors are reported too.
            if (obj.IsDeleted)
            {
                result.AddError("Selection", "Selected object has been deleted", "SELECTION_DELETED");
            }

            Brep brep = null;
            // An exception from Brep() is treated the same as a null result, and both produce
            // SELECTION_NOT_BREP.
            try { brep = input.Brep(); } catch { brep = null; }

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

    /// <summary>
    /// Validates a Rhino transform for transformation operations.
    /// </summary>
    public sealed class TransformValidator : IValidator<Transform>
    {
        public ValidationResult Validate(Transform input)
        {
            var result = new ValidationResult();

            // Returns early so the entry and determinant checks never run on an invalid matrix.
            if (!input.IsValid)
            {
                result.AddError("Transform", "Transform is not valid", "XFORM_INVALID");
                return result;
            }

            bool isZero = true;
            // Both loop conditions include isZero, so the scan stops at the first entry above
            // 1e-12; for the identity matrix it stops at [0,0].
            for (int r = 0; r < 4 && isZero; r++)
            {
                for (int c = 0; c < 4 && isZero; c++)
                {
                    if (System.Math.Abs(input[r, c]) > 1e-12)
                    {
                        isZero = false;
                    }
                }
            }
            if (isZero)
            {
                result.AddError("Transform", "Transform is zero matrix", "XFORM_ZERO");
            }

            // Runs even after XFORM_ZERO, and a zero matrix has determinant 0, so the all-zero
            // matrix gets both XFORM_ZERO and XFORM_DEGENERATE.
            if (System.Math.Abs(input.Determinant) < 1e-12)
            {
                result.AddError("Transform", "Transform has zero determinant (degenerate)", "XFORM_DEGENERATE");
            }

            return result;
        }
    }

    /// <summary>
    /// Validates a point used for block placement.
    /// </summary>
    public sealed class PlacementPointValidator : IValidator<Point3d>
    {
        /// <summary>
        /// Nullable so that "no bounds" is distinct from any actual box.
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

            // Bounds apply only when supplied and valid; passing an invalid box turns the
            // containment check off.
            if (_bounds.HasValue && _bounds.Value.IsValid && !_bounds.Value.Contains(input))
            {
                result.AddError("Point", "Placement point is outside valid bounds", "POINT_OUT_OF_BOUNDS");
            }

            return result;
        }
    }

    /// <summary>
    /// Validates axis normal vector for block alignment.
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

            // A valid but near-zero vector passes the first check and is caught here by
            // RhinoCommon's IsTiny with its default tolerance.
            if (input.IsTiny())
            {
                result.AddError("Normal", "Normal vector is too small", "NORMAL_TINY");
            }

            return result;
        }
    }
}
