using Rhino.DocObjects;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Interface for block pair operations.
    /// </summary>
    public interface IBlockPair
    {
        InstanceDefinition First { get; }
        InstanceDefinition Second { get; }
        string SizeToken { get; }
        /// <summary>
        /// Callers should check IsValid before using First, Second or SizeToken.
        /// </summary>
        bool IsValid { get; }
    }
}
