// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Document objects: geometry and attributes under a Guid id, with hidden, locked, selected and deleted state.
using System;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public partial class RhinoObject
    {
        bool _selected;

        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Id = Guid.NewGuid();
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }

        public Guid Id { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        public GeometryBase Geometry { get; internal set; }
        public bool IsDeleted { get; internal set; }
        public bool IsHidden { get; internal set; }
        public bool IsLocked { get; internal set; }
        public bool Visible => !IsDeleted && !IsHidden && Attributes.Visible;

        public int IsSelected(bool checkSubObjects) => _selected ? 1 : 0;

        // Hidden, locked and deleted objects cannot be selected; returns 1 when the state was set.
        public int Select(bool on)
        {
            if (on && (IsHidden || IsLocked || IsDeleted)) return 0;
            _selected = on;
            return 1;
        }

        public int[] GetGroupList() => Attributes.Groups.ToArray();

        // Attributes are held by reference, so changes made on them are already in the document.
        public bool CommitChanges() => !IsDeleted;
    }

    // A block instance: its definition placed by a transform.
    public partial class InstanceObject : RhinoObject
    {
        internal InstanceObject(InstanceDefinition definition, Transform xform, ObjectAttributes attributes)
            : base(null, attributes)
        {
            InstanceDefinition = definition;
            InstanceXform = xform;
        }

        public InstanceDefinition InstanceDefinition { get; }

        // Setting the transform places the definition's geometry anew.
        public Transform InstanceXform
        {
            get => _xform;
            internal set
            {
                _xform = value;
                Geometry = new InstanceReferenceGeometry(InstanceDefinition.Objects.Select(o => o.Geometry), value);
            }
        }

        Transform _xform;
    }

    public partial class InstanceDefinition
    {
        internal RhinoObject[] Objects;

        public string Name { get; internal set; }
        public int Index { get; internal set; }
        public Guid Id { get; } = Guid.NewGuid();
        public bool IsDeleted { get; internal set; }

        public RhinoObject[] GetObjects() => IsDeleted ? new RhinoObject[0] : Objects.ToArray();
    }

    public partial class ObjRef
    {
        readonly RhinoObject _object;

        internal ObjRef(RhinoObject obj) => _object = obj;

        public RhinoObject Object() => _object;

        public Brep Brep() => _object.Geometry as Brep ?? (_object.Geometry as Surface)?.ToBrep();

        public Curve Curve() => _object.Geometry as Curve;
    }
}
