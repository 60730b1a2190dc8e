/*
 * Declares operations that set attributes on placed instances and on definition members,
 * unhighlight a picked brep, and store or read a block-data string on instances and definitions.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using ZalnoDor.Services;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Interface for block attribute operations.
    /// </summary>
    public interface IBlockAttributeService
    {
        void ApplyPlacementAttributes(RhinoDoc doc, Guid instanceId);
        void ApplyDefinitionMemberAttributes(RhinoDoc doc, InstanceDefinition definition);
        void UnhighlightSelectedBrep(RhinoDoc doc, RhinoObject brepObject);
        /// <summary>
        /// The write counterpart of GetBlockDataFromInstance; the definition overload stores the
        /// same kind of string on an InstanceDefinition instead.
        /// </summary>
        void ApplyBlockDataToInstance(RhinoDoc doc, Guid instanceId, string data);
        void ApplyBlockDataToDefinition(RhinoDoc doc, InstanceDefinition definition, string data);
        string GetBlockDataFromInstance(RhinoDoc doc, Guid instanceId);
    }
}
