namespace BlockBuilder
{
    /// <summary>
    /// Operation type constants (string-based).
    /// Used by GeometryChain and OperationStep for operation identification.
    /// </summary>
    public static class OperationType
    {
        /// <summary>
        /// These values are written into serialized chains and, as consts, compiled into callers,
        /// so changing one breaks stored data and needs callers rebuilt.
        /// </summary>
        public const string Planar            = "Planar";
        public const string Revolve           = "Revolve";
        public const string Cap               = "Cap";
        public const string Mirror            = "Mirror";
        public const string ArrayPolar        = "ArrayPolar";
        public const string Extrude           = "Extrude";
        public const string Loft              = "Loft";
        public const string Sweep             = "Sweep";
        public const string BooleanUnion      = "BooleanUnion";
        public const string BooleanDifference = "BooleanDifference";
        public const string BooleanIntersection = "BooleanIntersection";
        public const string Join              = "Join";
        public const string Scale             = "Scale";
        public const string Rotate            = "Rotate";
        /// <summary>
        /// A new constant must also go into All, or IsValid rejects it.
        /// </summary>
        public const string Move              = "Move";

        /// <summary>
        /// All valid operation types.
        /// </summary>
        public static readonly string[] All = new[]
        {
            Planar, Revolve, Cap, Mirror, ArrayPolar, Extrude,
            Loft, Sweep, BooleanUnion, BooleanDifference,
            BooleanIntersection, Join, Scale, Rotate, Move
        };

        /// <summary>
        /// Checks if the type string is a known operation type.
        /// </summary>
        public static bool IsValid(string type)
        {
            // Comparison is ordinal and case-sensitive: "planar" and null both return false.
            return System.Array.IndexOf(All, type) >= 0;
        }
    }
}
