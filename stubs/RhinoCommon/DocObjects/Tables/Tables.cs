// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Block definitions, layers, groups and views of a document, in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public partial class InstanceDefinitionTable
    {
        readonly RhinoDoc _doc;
        readonly List<InstanceDefinition> _definitions = new List<InstanceDefinition>();

        internal InstanceDefinitionTable(RhinoDoc doc) => _doc = doc;

        // Deleted definitions keep their index and are counted.
        public int Count => _definitions.Count;

        public InstanceDefinition this[int index] => index >= 0 && index < _definitions.Count ? _definitions[index] : null;

        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry) =>
            Add(name, description, basePoint, geometry, null);

        // The geometry is copied and moved so that the base point lies at the definition's origin.
        // Returns the new index, or -1 for an empty or taken name or no geometry.
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            var items = geometry?.Where(g => g != null).ToList();
            if (string.IsNullOrEmpty(name) || Find(name, true) != null || items == null || items.Count == 0) return -1;
            _definitions.Add(new InstanceDefinition { Name = name, Index = _definitions.Count, Objects = Copies(items, attributes, Transform.Translation(Point3d.Origin - basePoint)) });
            return _definitions.Count - 1;
        }

        // Replaces a definition's geometry; its instances stay and show the new geometry.
        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
        {
            var definition = this[idefIndex];
            var items = newGeometry?.Where(g => g != null).ToList();
            if (definition == null || definition.IsDeleted || items == null || items.Count == 0) return false;
            definition.Objects = Copies(items, newAttributes, Transform.Identity);
            foreach (var reference in _doc.Objects.OfType<InstanceObject>().Where(o => o.InstanceDefinition == definition))
                reference.InstanceXform = reference.InstanceXform;
            return true;
        }

        static RhinoObject[] Copies(List<GeometryBase> items, IEnumerable<ObjectAttributes> attributes, Transform xform)
        {
            var attributeList = attributes?.ToList();
            var objects = new RhinoObject[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                var copy = items[i].Duplicate();
                copy.Transform(xform);
                objects[i] = new RhinoObject(copy, attributeList != null && i < attributeList.Count ? attributeList[i]?.Duplicate() : null);
            }
            return objects;
        }

        public InstanceDefinition Find(string instanceDefinitionName, bool ignoreDeletedInstanceDefinitions) =>
            _definitions.FirstOrDefault(d => !(ignoreDeletedInstanceDefinitions && d.IsDeleted) &&
                string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

        // Fails while instances refer to the definition, unless they are deleted with it.
        public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
        {
            var definition = this[idefIndex];
            if (definition == null || definition.IsDeleted) return false;
            var references = _doc.Objects.OfType<InstanceObject>().Where(o => o.InstanceDefinition == definition).ToList();
            if (references.Count > 0 && !deleteReferences) return false;
            foreach (var reference in references) _doc.Objects.Delete(reference.Id, quiet);
            definition.IsDeleted = true;
            return true;
        }
    }

    public partial class LayerTable
    {
        readonly List<Layer> _layers = new List<Layer> { new Layer { Name = "Default" } };

        // Returns the new layer's index, or -1 when the name is empty or taken.
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name) || FindByFullPath(layer.Name, true) >= 0) return -1;
            _layers.Add(layer);
            return _layers.Count - 1;
        }

        /// <summary>
        /// Compares each layer's own name and ignores ignoreDeletedLayers; Rhino matches the full
        /// parent::child path.
        /// </summary>
        public int FindByFullPath(string layerPath, bool ignoreDeletedLayers) =>
            _layers.FindIndex(l => string.Equals(l.Name, layerPath, StringComparison.OrdinalIgnoreCase));
    }

    // Groups are the group indices in the objects' attributes (set from a document file).
    public partial class GroupTable
    {
        readonly RhinoDoc _doc;

        internal GroupTable(RhinoDoc doc) => _doc = doc;

        public RhinoObject[] GroupMembers(int groupIndex) =>
            _doc.Objects.Where(o => o.Attributes.Groups.Contains(groupIndex)).ToArray();
    }

    public partial class ViewTable
    {
        public RhinoView ActiveView { get; } = new RhinoView();

        // Nothing is drawn.
        public void Redraw() { }
    }
}
