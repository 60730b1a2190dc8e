using Rhino.Geometry;
using System;

namespace BlockBuilder
{
    /// <summary>Type of BuilderEntry</summary>
    public enum BuilderEntryType
    {
        /// <summary>
        /// Values follow declaration order, so inserting a member renumbers every later one.
        /// </summary>
        Point,   // точка
        Curve,   // кривая
        Surface, // поверхность
    }

    /// <summary>Hotkey category for purposeful key tracking</summary>
    public enum BlockBuilderHotkeyCategory
    {
        CurveCreation,
        SurfaceCreation,
        Transform,
        BlockOperations,
        Navigation,
        Editing,
    }
}
