using System.Collections.Generic;
using System.Linq;
using ZalnoDor.Core;
using ZalnoDor.Enhancements;

namespace BlockOnSurface
{
    /// <summary>
    /// Extension methods for integrating ValidationResult with Result&lt;T&gt; pattern.
    /// </summary>
    public static class PlacementValidationExtensions
    {
        /// <summary>
        /// Converts a ValidationResult to a formatted error message string.
        /// </summary>
        public static string GetErrorMessage(this ValidationResult result)
        {
            // A null or valid result gives an empty string, never null.
            if (result == null || result.IsValid)
            {
                return string.Empty;
            }

            // Messages are joined in error order, e.g. errors printing "A" and "B" give "A; B".
            return string.Join("; ", result.Errors.Select(e => e.ToString()));
        }

        /// <summary>
        /// Filters validation errors by a specific error code.
        /// </summary>
        public static IEnumerable<ValidationError> GetErrorsByCode(this ValidationResult result, string code)
        {
            if (result == null || result.IsValid)
            {
                return Enumerable.Empty<ValidationError>();
            }

            // Lazy and ordinal, so codes must match exactly including case.
            return result.Errors.Where(e => e.ErrorCode == code);
        }

        /// <summary>
        /// Checks if a specific error code exists in the validation result.
        /// </summary>
        public static bool HasErrorCode(this ValidationResult result, string code)
        {
            // Unlike GetErrorsByCode, this does not consult IsValid; it scans Errors directly.
            return result != null && result.Errors.Any(e => e.ErrorCode == code);
        }

        /// <summary>
        /// Converts a ValidationResult into a Result&lt;T&gt; with the given value.
        /// </summary>
        public static Result<T> ToResult<T>(this ValidationResult validationResult, T value)
        {
            // The result must be non-null, since IsValid is read without a guard.
            if (validationResult.IsValid)
            {
                return Result<T>.Ok(value);
            }

            return Result<T>.Fail(validationResult.GetErrorMessage());
        }

        /// <summary>
        /// Converts a ValidationResult into a non-generic Result.
        /// </summary>
        public static Result ToResult(this ValidationResult validationResult)
        {
            if (validationResult.IsValid)
            {
                return Result.Ok();
            }

            return Result.Fail(validationResult.GetErrorMessage());
        }
    }
}
