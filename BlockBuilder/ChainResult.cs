namespace BlockBuilder
{
    /// <summary>
    /// Result type for pipeline operations.
    /// Contains either a success value or an error message with context.
    /// </summary>
    public readonly struct ChainResult<T>
    {
        /// <summary>
        /// Whether the operation was successful.
        /// </summary>
        public bool Success { get; }

        /// <summary>
        /// The resulting value (valid only if Success is true).
        /// </summary>
        public T Value { get; }

        /// <summary>
        /// Error message (valid only if Success is false).
        /// </summary>
        public string Error { get; }

        /// <summary>
        /// Index of the failed operation (-1 if not applicable).
        /// </summary>
        public int FailedOperationIndex { get; }

        /// <summary>
        /// Only Ok and Fail call this, but default(ChainResult&lt;T&gt;) skips it: Success is
        /// false, Error null and FailedOperationIndex 0 rather than -1.
        /// </summary>
        private ChainResult(bool success, T value, string error, int failedIndex)
        {
            Success = success;
            Value = value;
            Error = error;
            FailedOperationIndex = failedIndex;
        }

        /// <summary>
        /// Creates a successful result with a value.
        /// </summary>
        public static ChainResult<T> Ok(T value)
        {
            return new ChainResult<T>(true, value, null, -1);
        }

        /// <summary>
        /// Creates a failed result with an error message.
        /// </summary>
        public static ChainResult<T> Fail(string error, int failedIndex = -1)
        {
            // Value holds default(T) here, so it may be null or zero; read it only after checking
            // Success, which the implicit bool conversion also reports.
            return new ChainResult<T>(false, default(T), error, failedIndex);
        }

        /// <summary>
        /// Implicit conversion to bool for easy checking.
        /// </summary>
        public static implicit operator bool(ChainResult<T> result) => result.Success;
    }
}
