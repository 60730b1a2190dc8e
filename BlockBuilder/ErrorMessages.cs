using System;

namespace BlockBuilder
{
    /// <summary>
    /// Standardized error messages for consistent error handling across the BlockBuilder.
    /// </summary>
    public static class BuilderErrors
    {
        /// <summary>
        /// Common error messages.
        /// </summary>
        public static class Messages
        {
            // Document errors
            public const string NoActiveDocument = "No active Rhino document.";

            // Selection errors
            public const string NoEntriesSelected = "No entries selected.";
            /// <summary>
            /// User-facing status text. Changing a message changes what users see but no error
            /// code.
            /// </summary>
            public const string NoCurvesSelected = "Select one or more curve entries first.";
            public const string NoSurfacesSelected = "Select one or more surface entries first.";
            public const string NoBlockSelected = "Select a block instance first.";

            // Block errors
            public const string NoEntriesToSave = "No entries to save.";
            public const string NoCheckedItems = "No items checked.";
            public const string BlockDefinitionNotFound = "Block definition not found.";

            // Reconstruction errors
            public const string CannotReconstructCurve = "Cannot reconstruct curve from stored data.";
            public const string CannotReconstructSurface = "Cannot reconstruct surface from stored data.";
            public const string CannotReconstructGeometry = "Cannot reconstruct geometry from stored data.";
            public const string CurveNotClosed = "Curve is not closed.";
            public const string CurveNotPlanar = "Curve is not planar.";

            // Operation errors
            public const string InvalidBlockData = "Invalid block data.";
            public const string AttachToInstanceFailed = "Failed to attach data to block instance.";
            public const string AttachToDefinitionFailed = "Failed to attach data to block definition.";
            public const string PipelineExecutionFailed = "Geometry pipeline execution failed.";
        }

        /// <summary>
        /// Error codes for programmatic error handling.
        /// </summary>
        public static class Codes
        {
            /// <summary>
            /// Codes become part of metrics counter names ("blockbuilder.errors." + code), so
            /// renaming a code starts a new counter.
            /// </summary>
            public const string NoActiveDocument = "BB_NO_DOC";
            public const string NoSelection = "BB_NO_SELECTION";
            public const string InvalidGeometry = "BB_INVALID_GEOM";
            public const string ReconstructionFailed = "BB_RECONSTRUCT_FAIL";
            public const string OperationFailed = "BB_OP_FAIL";
            public const string ValidationFailed = "BB_VALIDATION_FAIL";
            public const string SerializationFailed = "BB_SERIAL_FAIL";
            public const string BlockNotFound = "BB_BLOCK_NOT_FOUND";
            public const string AttachFailed = "BB_ATTACH_FAIL";
            /// <summary>
            /// FromException uses this code when the caller supplies none.
            /// </summary>
            public const string UnexpectedError = "BB_UNEXPECTED";
            public const string PIPELINE_001 = "PIPELINE_001";
        }

        /// <summary>
        /// Formats an error message for a specific entry.
        /// </summary>
        public static string ForEntry(string message, string entryName) => $"{entryName}: {message}";

        /// <summary>
        /// Formats a skip message for an entry.
        /// </summary>
        public static string Skipping(string entryName, string reason) => $"Skipping {entryName}: {reason}";
    }

    /// <summary>
    /// Extension methods for working with BuilderResult types.
    /// </summary>
    public static class BuilderResultExtensions
    {
        /// <summary>
        /// Logs a failed result to the Rhino command line and optionally shows a message.
        /// </summary>
        public static BuilderResult<T> LogAndReport<T>(this BuilderResult<T> result, Action<string> statusSetter = null)
        {
            // Successful results pass through with no logging, status change or metrics.
            if (!result.Success)
            {
                // A null code is shown as "unknown", and it is counted under
                // "blockbuilder.errors.unknown".
                Rhino.RhinoApp.WriteLine("[BlockBuilder] Error ({0}): {1}",
                    result.ErrorCode ?? "unknown",
                    result.Error);

                // The status setter gets only the message, not the code.
                statusSetter?.Invoke(result.Error);

                // Track error with metrics
                ZalnoDor.Enhancements.MetricsCollector.Instance.IncrementCounter(
                    "blockbuilder.errors." + (result.ErrorCode ?? "unknown"), 1);
            }
            // Returns the same result so the call can sit inside a chain.
            return result;
        }

        /// <summary>
        /// Logs a failed result to the Rhino command line and optionally shows a message.
        /// </summary>
        public static BuilderResult LogAndReport(this BuilderResult result, Action<string> statusSetter = null)
        {
            // Same behaviour as the generic overload: only failures are logged, reported and
            // counted.
            if (!result.Success)
            {
                Rhino.RhinoApp.WriteLine("[BlockBuilder] Error ({0}): {1}",
                    result.ErrorCode ?? "unknown",
                    result.Error);

                statusSetter?.Invoke(result.Error);

                // Track error with metrics
                ZalnoDor.Enhancements.MetricsCollector.Instance.IncrementCounter(
                    "blockbuilder.errors." + (result.ErrorCode ?? "unknown"), 1);
            }
            return result;
        }

        /// <summary>
        /// Converts a nullable value to a BuilderResult.
        /// </summary>
        public static BuilderResult<T> ToResult<T>(this T value, string errorIfNull, string errorCode = null) where T : class
        {
            // Limited to reference types by the class constraint. Only null fails, so an empty
            // string becomes Ok.
            return value == null ? BuilderResult<T>.Fail(errorIfNull, errorCode) : BuilderResult<T>.Ok(value);
        }
    }
}
