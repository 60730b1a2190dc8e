/*
 * Checks curves before surface and transform operations by wrapping each curve, with its entry and
 * operation names, in a context object and running it through a chain of validators. The static
 * factories pick which validators apply to each operation. Every pipeline starts with the
 * existence check, and the other validators let a null curve pass, so only that first check
 * reports it. ValidateAndReport runs a pipeline, writes each error to the Rhino command line,
 * passes the joined messages to an optional status callback and bumps a pass or fail metric
 * counter.
 */
using System;
using ZalnoDor.Enhancements;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace BlockBuilder
{
    /// <summary>
    /// Represents a curve for validation purposes.
    /// </summary>
    public sealed class CurveValidationContext
    {
        /// <summary>
        /// May be null; the validators, not the constructor, deal with a missing curve.
        /// </summary>
        public Curve Curve { get; private set; }
        public string EntryName { get; private set; }
        public string OperationName { get; private set; }

        /// <summary>
        /// Null names are replaced with defaults, so validators can put EntryName and OperationName
        /// into messages without null checks; a null curve is kept as is.
        /// </summary>
        public CurveValidationContext(Curve curve, string entryName, string operationName)
        {
            Curve = curve;
            EntryName = entryName ?? "Unknown";
            OperationName = operationName ?? "Operation";
        }
    }

    /// <summary>
    /// Validator that ensures a curve exists.
    /// </summary>
    public sealed class CurveExistsValidator : IValidator<CurveValidationContext>
    {
        public ValidationResult Validate(CurveValidationContext input)
        {
            // Both a null context and a context without a curve fail here. The constructor
            // replaces a null operation name, so the fallback text appears only when the context
            // itself is null, giving "Cannot perform operation: curve is null or missing.". A
            // context built with a null name gives "Cannot Operation: ..." instead.
            if (input == null || input.Curve == null)
            {
                return ValidationResult.Failure(
                    string.Format("Cannot {0}: curve is null or missing.",
                        input?.OperationName ?? "perform operation"));
            }
            return ValidationResult.Success();
        }
    }

    /// <summary>
    /// Validator that ensures a curve is closed.
    /// </summary>
    public sealed class ClosedCurveValidator : IValidator<CurveValidationContext>
    {
        public ValidationResult Validate(CurveValidationContext input)
        {
            // A missing curve passes here, because CurveExistsValidator, which every pipeline in
            // this file adds first, is the check that reports it.
            if (input?.Curve == null)
                return ValidationResult.Success();

            if (!input.Curve.IsClosed)
            {
                var result = new ValidationResult();
                // The error is keyed to the "Curve" field and carries the code CURVE_NOT_CLOSED,
                // so callers can tell it apart from the planar and length failures.
                result.AddError(
                    "Curve",
                    string.Format("'{0}' is not closed. {1} requires a closed curve.",
                        input.EntryName,
                        input.OperationName),
                    "CURVE_NOT_CLOSED");
                return result;
            }
            return ValidationResult.Success();
        }
    }

    /// <summary>
    /// Validator that ensures a curve is planar.
    /// </summary>
    public sealed class PlanarCurveValidator : IValidator<CurveValidationContext>
    {
        public ValidationResult Validate(CurveValidationContext input)
        {
            if (input?.Curve == null)
                return ValidationResult.Success();

            // IsPlanar is called without a tolerance argument, so no document tolerance is passed
            // in here.
            if (!input.Curve.IsPlanar())
            {
                var result = new ValidationResult();
                result.AddError(
                    "Curve",
                    string.Format("'{0}' is not planar. {1} requires a planar curve.",
                        input.EntryName,
                        input.OperationName),
                    "CURVE_NOT_PLANAR");
                return result;
            }
            return ValidationResult.Success();
        }
    }

    /// <summary>
    /// Validator for revolve operations that checks if curve crosses the axis.
    /// </summary>
    public sealed class RevolveCurveValidator : IValidator<CurveValidationContext>
    {
        /// <summary>
        /// The axis of revolution; it is only used to look for places where the profile touches or
        /// crosses it.
        /// </summary>
        private readonly Line _axis;

        public RevolveCurveValidator(Line axis)
        {
            _axis = axis;
        }

        public ValidationResult Validate(CurveValidationContext input)
        {
            if (input?.Curve == null)
                return ValidationResult.Success();

            // Check if curve crosses axis (produces warning but allows operation)
            var curveBbox = input.Curve.GetBoundingBox(true);
            // Intersection.CurveCurve takes curves, so the axis line is wrapped in a LineCurve,
            // which is bounded by the line's two end points.
            var lineCurve = new LineCurve(_axis);
            // Both the intersection and the overlap tolerance are 0.001, so a profile that comes
            // within that distance of the axis counts as crossing it.
            var intersections = Intersection.CurveCurve(input.Curve, lineCurve, 0.001, 0.001);

            if (intersections != null && intersections.Count > 0)
            {
                // Just warn, don't fail
                Rhino.RhinoApp.WriteLine("[BlockBuilder] Warning: '{0}' crosses revolve axis - may create self-intersecting surface.", input.EntryName);
            }

            // The result is success whether or not the curve crosses the axis: this validator can
            // only warn on the command line and never blocks a revolve.
            return ValidationResult.Success();
        }
    }

    /// <summary>
    /// Validator that ensures a curve has a minimum length.
    /// </summary>
    public sealed class MinimumLengthValidator : IValidator<CurveValidationContext>
    {
        /// <summary>
        /// Curves shorter than this fail; a length exactly equal to it passes, because the test is
        /// a strict less-than.
        /// </summary>
        private readonly double _minLength;

        public MinimumLengthValidator(double minLength = 0.001)
        {
            _minLength = minLength;
        }

        public ValidationResult Validate(CurveValidationContext input)
        {
            if (input?.Curve == null)
                return ValidationResult.Success();

            double length = input.Curve.GetLength();
            // With the default 0.001, a curve of length 0.0004 fails and its message shows
            // "length: 0.000". Both numbers are rounded to three decimals for display, while the
            // comparison uses full precision.
            if (length < _minLength)
            {
                var result = new ValidationResult();
                result.AddError(
                    "Curve",
                    string.Format("'{0}' is too short (length: {1:0.000}). Minimum length is {2:0.000}.",
                        input.EntryName, length, _minLength),
                    "CURVE_TOO_SHORT");
                return result;
            }
            return ValidationResult.Success();
        }
    }

    /// <summary>
    /// Pre-configured validation pipelines for common operations.
    /// </summary>
    public static class CurveValidationPipelines
    {
        /// <summary>
        /// Pipeline for planar surface creation (requires closed, planar, non-null curve).
        /// </summary>
        public static ValidationPipeline<CurveValidationContext> ForPlanarSurface()
        {
            return new ValidationPipeline<CurveValidationContext>()
                .AddValidator(new CurveExistsValidator())
                .AddValidator(new MinimumLengthValidator())
                .AddValidator(new ClosedCurveValidator())
                .AddValidator(new PlanarCurveValidator());
        }

        /// <summary>
        /// Pipeline for revolve surface creation.
        /// </summary>
        public static ValidationPipeline<CurveValidationContext> ForRevolveSurface(Line axis)
        {
            // There is no closed or planar check, so an open profile may be revolved, and the axis
            // check only warns.
            return new ValidationPipeline<CurveValidationContext>()
                .AddValidator(new CurveExistsValidator())
                .AddValidator(new MinimumLengthValidator())
                .AddValidator(new RevolveCurveValidator(axis));
        }

        /// <summary>
        /// Pipeline for curve capping operations (no edge-specific validation).
        /// </summary>
        public static ValidationPipeline<CurveValidationContext> ForCapSurface()
        {
            // Only existence is checked, so open, non-planar or very short curves all reach the
            // cap operation.
            return new ValidationPipeline<CurveValidationContext>()
                .AddValidator(new CurveExistsValidator());
        }

        /// <summary>
        /// Pipeline for mirror operations (no edge requirements).
        /// </summary>
        public static ValidationPipeline<CurveValidationContext> ForMirror()
        {
            // Same checks as ForArrayPolar: the curve must exist and be at least 0.001 long.
            return new ValidationPipeline<CurveValidationContext>()
                .AddValidator(new CurveExistsValidator())
                .AddValidator(new MinimumLengthValidator());
        }

        /// <summary>
        /// Pipeline for polar array operations.
        /// </summary>
        public static ValidationPipeline<CurveValidationContext> ForArrayPolar()
        {
            return new ValidationPipeline<CurveValidationContext>()
                .AddValidator(new CurveExistsValidator())
                .AddValidator(new MinimumLengthValidator());
        }

        /// <summary>
        /// Validates a curve and returns error information if validation fails.
        /// </summary>
        public static bool ValidateAndReport(ValidationPipeline<CurveValidationContext> pipeline, CurveValidationContext context, Action<string> statusSetter)
        {
            var result = pipeline.Validate(context);
            if (!result.IsValid)
            {
                // Each message is written to the command line and also collected; with two errors
                // "A" and "B", the status callback receives "A B".
                var errorMessages = new System.Collections.Generic.List<string>();
                foreach (var error in result.Errors)
                {
                    errorMessages.Add(error.Message);
                    Rhino.RhinoApp.WriteLine("[BlockBuilder] Validation error: {0}", error.Message);
                }

                // The callback is optional; without it, errors reach only the command line and the
                // failure counter.
                if (statusSetter != null)
                {
                    statusSetter(string.Join(" ", errorMessages));
                }

                // Track validation failure
                ZalnoDor.Enhancements.MetricsCollector.Instance.IncrementCounter("blockbuilder.validation.failed", 1);
                // The fail counter goes up once per failed validation, not once per error.
                return false;
            }

            // Track validation success
            ZalnoDor.Enhancements.MetricsCollector.Instance.IncrementCounter("blockbuilder.validation.passed", 1);
            return true;
        }
    }
}
