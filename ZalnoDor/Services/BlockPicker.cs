using System.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoGeometry = Rhino.Geometry;
using ZalnoDor.Contracts;
using ZalnoDor.Core;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Static wrapper for block pickup operations, providing backward compatibility with existing code.
    /// </summary>
    public static class BlockPicker
    {
        /// <summary>
        /// Gets the singleton instance of the block picker service.
        /// </summary>
        public static IBlockPicker Service => BlockPickerImpl.Instance;

        /// <summary>
        /// Gets an instance definition by name.
        /// </summary>
        public static Result<InstanceDefinition> GetDefinitionByName(RhinoDoc doc, string name)
        {
            // Every call forwards to the same instance that Service returns, so both routes behave
            // alike.
            return BlockPickerImpl.Instance.GetDefinitionByName(doc, name);
        }

        /// <summary>
        /// Gets all instance definitions matching a pattern.
        /// </summary>
        public static Result<System.Collections.Generic.IReadOnlyList<InstanceDefinition>> GetDefinitionsByPattern(RhinoDoc doc, string pattern)
        {
            // Success and failure results are passed through unchanged.
            return BlockPickerImpl.Instance.GetDefinitionsByPattern(doc, pattern);
        }

        /// <summary>
        /// Picks a block instance interactively from the viewport.
        /// </summary>
        public static Result<InstanceDefinition> PickBlockInstance(RhinoDoc doc, string prompt, CancellationToken cancellationToken = default)
        {
            // With the default token, the pick runs without any cancellation.
            return BlockPickerImpl.Instance.PickBlockInstance(doc, prompt, cancellationToken);
        }
    }
}
