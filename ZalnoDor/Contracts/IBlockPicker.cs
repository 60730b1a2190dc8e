/*
 * Declares lookup of block definitions by name or pattern and interactive picking of an instance's
 * definition, each wrapped in a Result.
 */
using System.Collections.Generic;
using System.Threading;
using Rhino;
using Rhino.DocObjects;
using ZalnoDor.Core;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Interface for block selection operations.
    /// </summary>
    public interface IBlockPicker
    {
        Result<InstanceDefinition> GetDefinitionByName(RhinoDoc doc, string name);

        Result<IReadOnlyList<InstanceDefinition>> GetDefinitionsByPattern(RhinoDoc doc, string pattern);

        /// <summary>
        /// The cancellation token defaults to default, which never cancels.
        /// </summary>
        Result<InstanceDefinition> PickBlockInstance(RhinoDoc doc, string prompt, CancellationToken cancellationToken = default);
    }
}
