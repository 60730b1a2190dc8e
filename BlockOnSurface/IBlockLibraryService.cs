/*
 * Declares the contract for finding a block definition by size token and for moving block data, as
 * strings, between size tokens, file paths, definitions and placed instances.
 */
using System;
using Rhino;
using Rhino.DocObjects;

namespace BlockOnSurface
{
    public interface IBlockLibraryService
    {
        InstanceDefinition LoadBlockDefinition(RhinoDoc doc, string sizeToken);
        string GetBlockData(string sizeToken);
        string GetBlockDataFromPath(string filePath);
        string GetBlockDataFromDefinition(InstanceDefinition definition);
        void ApplyBlockDataToDefinition(RhinoDoc doc, InstanceDefinition definition, string data);
        void ApplyBlockDataToInstance(RhinoDoc doc, Guid instanceId, string data);
    }
}
