/*
 * Declares loading a block definition from a file into a document and looking definitions up by
 * name, listing them, or checking that one exists.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Interface for loading and managing block definitions.
    /// </summary>
    public interface IBlockDefinitionLoader
    {
        InstanceDefinition LoadFromFile(RhinoDoc doc, string filePath);
        InstanceDefinition GetByName(RhinoDoc doc, string name);
        IEnumerable<InstanceDefinition> GetAll(RhinoDoc doc);
        bool Exists(RhinoDoc doc, string name);
    }
}
