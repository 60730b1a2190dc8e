/*
 * Declares loading a block definition from the library by size token into a document.
 */
using Rhino;
using Rhino.DocObjects;
using ZalnoDor.Services;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Interface for block definition loader operations.
    /// </summary>
    public interface IBlockDefinitionLoaderService
    {
        InstanceDefinition LoadBlockDefinitionFromLibrary(RhinoDoc doc, string sizeToken);
        /// <summary>
        /// The extra originalDefinition parameter is the only difference from the first overload.
        /// </summary>
        InstanceDefinition LoadBlockDefinitionFromLibrary(RhinoDoc doc, string sizeToken, InstanceDefinition originalDefinition);
    }
}
