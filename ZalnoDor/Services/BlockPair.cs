using Rhino.DocObjects;
using ZalnoDor.Contracts;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Encapsulates a pair of matching block definitions (e.g., Left and Right versions of the same block type).
    /// It holds InstanceDefinition references rather than placed instances. For pairs of placed block
    /// instances, use ZalnoDor.Core.BlockPairTuple.
    /// </summary>
    public sealed class BlockPair : IBlockPair
    {
        /// <summary>
        /// Either definition may be null; the constructor does not check, and IsValid reports it.
        /// </summary>
        public InstanceDefinition First { get; private set; }
        public InstanceDefinition Second { get; private set; }
        public string SizeToken { get; private set; }

        /// <summary>
        /// Creates a new block pair.
        /// </summary>
        /// <param name="first">The first block definition (e.g., Left).</param>
        /// <param name="second">The second block definition (e.g., Right).</param>
        /// <param name="sizeToken">The size token that identifies matching blocks.</param>
        public BlockPair(InstanceDefinition first, InstanceDefinition second, string sizeToken)
        {
            First = first;
            Second = second;
            // A null size token is stored as an empty string, so SizeToken is never null.
            SizeToken = sizeToken ?? string.Empty;
        }

        /// <summary>
        /// Checks if this pair is valid (both definitions are not null).
        /// </summary>
        public bool IsValid => First != null && Second != null;
    }
}
