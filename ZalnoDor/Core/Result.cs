using System;

namespace ZalnoDor.Core
{
    /// <summary>
    /// Generic result type for safe operation handling.
    /// Eliminates bool returns with ref parameters across helpers.
    /// </summary>
    /// <typeparam name="T">Type of value returned on success.</typeparam>
    public struct Result<T>
    {
        /// <summary>
        /// default(Result&lt;T&gt;) has Success false and Error null, which reads as a failure with
        /// no message.
        /// </summary>
        public bool Success { get; private set; }
        public T Value { get; private set; }
        public string Error { get; private set; }

        private Result(bool success, T value, string error)
        {
            Success = success;
            Value = value;
            Error = error;
        }

        /// <summary>
        /// Creates a successful result with the given value.
        /// </summary>
        public static Result<T> Ok(T value) => new Result<T>(true, value, null);

        /// <summary>
        /// Creates a failed result with an error message.
        /// </summary>
        public static Result<T> Fail(string error) => new Result<T>(false, default(T), error);

        /// <summary>
        /// Creates a failed result carrying the exception's message.
        /// </summary>
        public static Result<T> FromException(Exception ex) => new Result<T>(false, default(T), ex.Message);
    }

    /// <summary>
    /// Non-generic result type for operations that don't return a value.
    /// </summary>
    public struct Result
    {
        /// <summary>
        /// default(Result) likewise reads as a failure with a null Error.
        /// </summary>
        public bool Success { get; private set; }
        public string Error { get; private set; }

        private Result(bool success, string error)
        {
            Success = success;
            Error = error;
        }

        public static Result Ok() => new Result(true, null);
        public static Result Fail(string error) => new Result(false, error);
    }
}
