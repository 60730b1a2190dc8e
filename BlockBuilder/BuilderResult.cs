using System;

namespace BlockBuilder
{
    /// <summary>
    /// Represents the result of a BlockBuilder operation that can fail.
    /// </summary>
    /// <typeparam name="T">The type of the successful result value.</typeparam>
    public struct BuilderResult<T>
    {
        /// <summary>
        /// Whether the operation succeeded.
        /// </summary>
        public bool Success { get; private set; }

        /// <summary>
        /// The result value if successful; otherwise default.
        /// </summary>
        public T Value { get; private set; }

        /// <summary>
        /// The error message if failed; otherwise null.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Optional error code for categorization.
        /// </summary>
        public string ErrorCode { get; private set; }

        /// <summary>
        /// Private so results come only from Ok, Fail or FromException. A
        /// default(BuilderResult&lt;T&gt;) still exists as a struct default, with Success false and
        /// Error null.
        /// </summary>
        private BuilderResult(bool success, T value, string error, string errorCode)
        {
            Success = success;
            Value = value;
            Error = error;
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Creates a successful result with the given value.
        /// </summary>
        public static BuilderResult<T> Ok(T value) => new BuilderResult<T>(true, value, null, null);

        /// <summary>
        /// Creates a failed result with the given error message.
        /// </summary>
        public static BuilderResult<T> Fail(string error, string errorCode = null)
            => new BuilderResult<T>(false, default(T), error, errorCode);

        /// <summary>
        /// Creates a failed result from an exception.
        /// </summary>
        public static BuilderResult<T> FromException(Exception ex, string errorCode = null)
            => new BuilderResult<T>(false, default(T), ex.Message, errorCode ?? BuilderErrors.Codes.UnexpectedError);

        /// <summary>
        /// Maps the value to a new type if successful, preserving failure state.
        /// </summary>
        public BuilderResult<TOut> Map<TOut>(Func<T, TOut> mapper)
        {
            // A failure passes through with its message and code unchanged, and the mapper is
            // never called.
            if (!Success)
                return BuilderResult<TOut>.Fail(Error, ErrorCode);

            // An exception from the mapper becomes a failed result with the UnexpectedError code
            // instead of propagating.
            try
            {
                return BuilderResult<TOut>.Ok(mapper(Value));
            }
            catch (Exception ex)
            {
                return BuilderResult<TOut>.FromException(ex);
            }
        }

        /// <summary>
        /// Executes an action if successful.
        /// </summary>
        public BuilderResult<T> OnSuccess(Action<T> action)
        {
            // A null action is a no-op. If the action throws, the success becomes a failure and
            // the value is replaced by default(T).
            if (Success && action != null)
            {
                try
                {
                    action(Value);
                }
                catch (Exception ex)
                {
                    return FromException(ex);
                }
            }
            // Returns a copy of this struct, so calls can be chained without changing the caller's
            // variable.
            return this;
        }

        /// <summary>
        /// Executes an action if failed.
        /// </summary>
        public BuilderResult<T> OnFailure(Action<string, string> action)
        {
            // The action is not wrapped in try/catch, so its exceptions reach the caller.
            if (!Success && action != null)
                action(Error, ErrorCode);
            return this;
        }

        /// <summary>
        /// Gets the value or a default if failed.
        /// </summary>
        public T GetValueOrDefault(T defaultValue = default(T))
        {
            // Example: a failed result with GetValueOrDefault(5) on an int result returns 5, and a
            // successful one returns its Value.
            return Success ? Value : defaultValue;
        }

        /// <summary>
        /// Implicit conversion to bool for simple success checks.
        /// </summary>
        public static implicit operator bool(BuilderResult<T> result) => result.Success;
    }

    /// <summary>
    /// Represents the result of a BlockBuilder operation without a return value.
    /// </summary>
    public struct BuilderResult
    {
        /// <summary>
        /// Whether the operation succeeded.
        /// </summary>
        public bool Success { get; private set; }

        /// <summary>
        /// The error message if failed; otherwise null.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Optional error code for categorization.
        /// </summary>
        public string ErrorCode { get; private set; }

        /// <summary>
        /// Private so results come only from Ok, Fail or FromException. default(BuilderResult) has
        /// Success false.
        /// </summary>
        private BuilderResult(bool success, string error, string errorCode)
        {
            Success = success;
            Error = error;
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Creates a successful result.
        /// </summary>
        public static BuilderResult Ok() => new BuilderResult(true, null, null);

        /// <summary>
        /// Creates a failed result with the given error message.
        /// </summary>
        public static BuilderResult Fail(string error, string errorCode = null)
            => new BuilderResult(false, error, errorCode);

        /// <summary>
        /// Creates a failed result from an exception.
        /// </summary>
        public static BuilderResult FromException(Exception ex, string errorCode = null)
            => new BuilderResult(false, ex.Message, errorCode ?? BuilderErrors.Codes.UnexpectedError);

        /// <summary>
        /// Executes an action if successful.
        /// </summary>
        public BuilderResult OnSuccess(Action action)
        {
            // A null action is a no-op. If the action throws, the result becomes a failure with
            // the UnexpectedError code.
            if (Success && action != null)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    return FromException(ex);
                }
            }
            return this;
        }

        /// <summary>
        /// Executes an action if failed.
        /// </summary>
        public BuilderResult OnFailure(Action<string, string> action)
        {
            // Exceptions thrown by the action are not caught here.
            if (!Success && action != null)
                action(Error, ErrorCode);
            return this;
        }

        /// <summary>
        /// Implicit conversion to bool for simple success checks.
        /// </summary>
        public static implicit operator bool(BuilderResult result) => result.Success;
    }
}
