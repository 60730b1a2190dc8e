namespace BlockOnSurface
{
    /// <summary>
    /// Hotkey action categories.
    /// </summary>
    public enum PlacementHotkeyCategory
    {
        /// <summary>
        /// Values follow declaration order from 0, so inserting a member shifts every member after
        /// it.
        /// </summary>
        Transform,
        Navigation,
        Toggle,
        Action,
        System
    }
}
