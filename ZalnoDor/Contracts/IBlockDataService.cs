/*
 * Declares ways to fetch a block-data string from a library entry, a library file path or a
 * definition, and to pull a size token out of a name.
 */
using Rhino;
using Rhino.DocObjects;
using ZalnoDor.Services;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Interface for block data operations.
    /// </summary>
    public interface IBlockDataService
    {
        string TryGetBlockDataFromLibrary(string sizeToken);
        string TryGetBlockDataFromLibraryPath(string blockFilePath);
        string TryGetBlockDataFromDefinition(InstanceDefinition definition);
        /// <summary>
        /// Its output is the kind of value TryGetBlockDataFromLibrary takes.
        /// </summary>
        string ExtractSizeToken(string name);
    }
}
