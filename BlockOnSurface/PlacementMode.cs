namespace BlockOnSurface
{
    /// <summary>
    /// How the selected blocks are combined for placement.
    /// </summary>
    public enum PlacementMode
    {
        /// <summary>
        /// Single is 0, so an unset PlacementMode field reads as Single.
        /// </summary>
        Single,
        Pair,
        Multi
    }
}
