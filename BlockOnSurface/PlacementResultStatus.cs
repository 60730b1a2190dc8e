namespace BlockOnSurface
{
    /// <summary>
    /// Outcome of a placement operation.
    /// </summary>
    public enum PlacementResultStatus
    {
        /// <summary>
        /// Success is 0, so a default-initialized status reads as Success rather than a failure.
        /// </summary>
        Success,
        ValidationFailed,
        TransformFailed,
        PlacementFailed,
        Cancelled,
        Error
    }
}
