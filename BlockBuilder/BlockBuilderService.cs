/*
 * Turns a collection of Rhino geometry into an instance definition in the active document,
 * returning its id, or Guid.Empty when there is no document, no geometry, or the add fails. A
 * separate check reports empty or null-containing geometry with a message. A panel reference is
 * stored through the constructor or SetPanel and only handed back by GetPanel.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace BlockBuilder
{
    /// <summary>
    /// Block definition maker for block authoring
    /// </summary>
    public sealed class BlockBuilderService : IBlockBuilderService
    {
        private BlockBuilderPanel _panel;

        public BlockBuilderService()
        {
        }

        public BlockBuilderService(BlockBuilderPanel panel)
        {
            _panel = panel;
        }

        public void SetPanel(BlockBuilderPanel panel)
        {
            _panel = panel;
        }

        public Guid BuildBlock(string name, IEnumerable<GeometryBase> geometry, Point3d basePoint)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                return Guid.Empty;
            }

            // Copies the sequence once, so it is enumerated a single time and can be counted
            // before the add.
            var geoList = new List<GeometryBase>(geometry);
            if (geoList.Count == 0)
            {
                return Guid.Empty;
            }

            // A negative index means the document did not add the definition.
            int definitionIndex = doc.InstanceDefinitions.Add(name, string.Empty, basePoint, geoList);
            if (definitionIndex < 0)
            {
                return Guid.Empty;
            }

            var definition = doc.InstanceDefinitions[definitionIndex];
            return definition?.Id ?? Guid.Empty;
        }

        public bool ValidateForBlock(IEnumerable<GeometryBase> geometry, out string error)
        {
            error = null;
            var geoList = new List<GeometryBase>(geometry);

            if (geoList.Count == 0)
            {
                error = "No geometry provided for block.";
                return false;
            }

            // BuildBlock does not check for null entries itself.
            foreach (GeometryBase g in geoList)
            {
                if (g is null)
                {
                    error = "Null geometry in block contents.";
                    return false;
                }
            }

            return true;
        }

        public BlockBuilderPanel GetPanel()
        {
            return _panel;
        }
    }
}
