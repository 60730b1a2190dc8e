namespace ZalnoDor.Core
{
    /// <summary>How many blocks a placement works on; 002 names the same modes SinglePair/MultiPair.</summary>
    public enum BlockSelectionMode
    {
        Single,
        Pair,
        Multi,
        /// <summary>
        /// These aliases share values: SinglePair equals Single, so comparisons, switches and
        /// ToString cannot tell them apart.
        /// </summary>
        SinglePair = Single,
        MultiPair = Multi
    }

    /// <summary>Which size a pair of blocks is resolved to (the order of the "Size" option list).</summary>
    public enum SizeOption
    {
        /// <summary>
        /// First is 0 and therefore the default value of a SizeOption field.
        /// </summary>
        First,
        Small,
        Average,
        Big
    }
}
