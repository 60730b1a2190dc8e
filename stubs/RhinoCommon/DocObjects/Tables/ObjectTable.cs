// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// The document's objects, in memory. Added geometry and attributes are copied, as the callers expect.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public partial class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) => _doc = doc;

        // Enumerates a snapshot, so objects may be deleted while enumerating.
        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public RhinoObject Find(Guid objectId) => _objects.FirstOrDefault(o => o.Id == objectId);

        internal Guid Add(RhinoObject obj)
        {
            _objects.Add(obj);
            return obj.Id;
        }

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes) =>
            geometry == null ? Guid.Empty : Add(new RhinoObject(geometry.Duplicate(), attributes?.Duplicate()));

        public Guid AddCurve(Curve curve) => Add(curve, null);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
        public Guid AddBrep(Brep brep) => Add(brep, null);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);
        public Guid AddSurface(Surface surface, ObjectAttributes attributes) => Add(surface, attributes);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);
        public Guid AddTextDot(TextDot dot) => Add(dot, null);
        public Guid AddTextDot(TextDot dot, ObjectAttributes attributes) => Add(dot, attributes);
        public Guid AddPoint(Point3d point) => Add(new Point(point), null);
        public Guid AddPoint(Point3d point, ObjectAttributes attributes) => Add(new Point(point), attributes);

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform)
        {
            var definition = _doc.InstanceDefinitions[instanceDefinitionIndex];
            if (definition == null || definition.IsDeleted || !instanceXform.IsValid) return Guid.Empty;
            return Add(new InstanceObject(definition, instanceXform, null));
        }

        public bool Delete(Guid objectId, bool quiet)
        {
            var obj = Find(objectId);
            if (obj == null) return false;
            _objects.Remove(obj);
            obj.IsDeleted = true;
            obj.Select(false);
            return true;
        }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) =>
            ModifyAttributes(Find(objectId) ?? FindDefinitionObject(objectId), newAttributes, quiet);

        // A block definition's own objects are reached by id too, as the callers expect.
        RhinoObject FindDefinitionObject(Guid objectId)
        {
            for (int i = 0; i < _doc.InstanceDefinitions.Count; i++)
            {
                var found = _doc.InstanceDefinitions[i].Objects?.FirstOrDefault(o => o.Id == objectId);
                if (found != null) return found;
            }
            return null;
        }

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || obj.IsDeleted || newAttributes == null) return false;
            obj.Attributes = newAttributes.Duplicate();
            return true;
        }

        // Moves the object (deleteOriginal) or adds a moved copy; returns the id of the moved object.
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var obj = Find(objectId);
            if (obj == null || !xform.IsValid) return Guid.Empty;
            if (obj is InstanceObject instance)
            {
                if (!deleteOriginal)
                    return Add(new InstanceObject(instance.InstanceDefinition, xform * instance.InstanceXform, obj.Attributes.Duplicate()));
                instance.InstanceXform = xform * instance.InstanceXform;
                return obj.Id;
            }
            var geometry = obj.Geometry.Duplicate();
            if (!geometry.Transform(xform)) return Guid.Empty;
            if (!deleteOriginal) return Add(new RhinoObject(geometry, obj.Attributes.Duplicate()));
            obj.Geometry = geometry;
            return obj.Id;
        }

        // An instance given other geometry becomes a plain object under the same id.
        public bool Replace(Guid objectId, GeometryBase geometry)
        {
            var obj = Find(objectId);
            if (obj == null || geometry == null) return false;
            if (obj is InstanceObject)
            {
                var replacement = new RhinoObject(geometry.Duplicate(), obj.Attributes)
                    { Id = obj.Id, IsHidden = obj.IsHidden, IsLocked = obj.IsLocked };
                _objects[_objects.IndexOf(obj)] = replacement;
                obj.IsDeleted = true;
            }
            else obj.Geometry = geometry.Duplicate();
            return true;
        }

        /// <summary>
        /// In this stub Hide, Show and Unlock ignore ignoreLayerMode. In RhinoCommon that argument
        /// decides whether the object's layer state is overridden.
        /// </summary>
        public bool Hide(Guid objectId, bool ignoreLayerMode) => SetState(objectId, o => { o.IsHidden = true; o.Select(false); });
        public bool Show(Guid objectId, bool ignoreLayerMode) => SetState(objectId, o => o.IsHidden = false);
        public bool Unlock(Guid objectId, bool ignoreLayerMode) => SetState(objectId, o => o.IsLocked = false);

        bool SetState(Guid objectId, Action<RhinoObject> set)
        {
            var obj = Find(objectId);
            if (obj == null) return false;
            set(obj);
            return true;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            _objects.Where(o => o.IsSelected(false) > 0).ToList();
    }
}
