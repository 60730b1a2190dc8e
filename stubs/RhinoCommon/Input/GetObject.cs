// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Objects are picked by id or name (see GetBaseClass.Ask); selected objects answer at once.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
    public partial class GetObject : GetBaseClass
    {
        readonly List<ObjRef> _objects = new List<ObjRef>();
        bool _preSelect = true;

        public ObjectType GeometryFilter { get; set; }
        public bool SubObjectSelect { get; set; }
        public bool DeselectAllBeforePostSelect { get; set; }

        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => _preSelect = enable;

        public int ObjectCount => _objects.Count;

        public ObjRef Object(int index) => _objects[index];

        public GetResult Get() => GetMultiple(1, 1);

        // Selected objects that pass the filter answer at once (pre-selection); else object ids or names are
        // read until the maximum is reached (0 = no maximum) or Enter ends the selection.
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _objects.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (_preSelect)
            {
                _objects.AddRange(doc.Objects.Where(o => o.IsSelected(false) > 0 && Accepts(o)).Select(o => new ObjRef(o)));
                if (maximumNumber > 0 && _objects.Count > maximumNumber) _objects.RemoveRange(maximumNumber, _objects.Count - maximumNumber);
                if (_objects.Count > 0 && _objects.Count >= minimumNumber) return _result = GetResult.Object;
                _objects.Clear();
            }
            while (true)
            {
                var result = Ask(token =>
                {
                    var obj = Guid.TryParse(token, out var id) ? doc.Objects.Find(id)
                        : doc.Objects.FirstOrDefault(o => o.Attributes.Name == token);
                    if (obj == null || !Accepts(obj)) return null;
                    if (!_objects.Any(r => r.Object() == obj)) _objects.Add(new ObjRef(obj));
                    return GetResult.Object;
                }, GetResult.Nothing);
                if (result == GetResult.Object && (maximumNumber <= 0 || _objects.Count < maximumNumber)) continue;
                if (result == GetResult.Nothing && _objects.Count > 0 && _objects.Count >= minimumNumber) return _result = GetResult.Object;
                return result;
            }
        }

        bool Accepts(RhinoObject obj)
        {
            if (obj.IsHidden || obj.IsLocked) return false;
            if (GeometryFilter == 0) return true;
            var g = obj.Geometry;
            var type = g is Curve ? ObjectType.Curve
                : g is Brep brep ? (brep.Faces.Count == 1 ? ObjectType.Brep | ObjectType.Surface : ObjectType.Brep)
                : g is Surface ? ObjectType.Surface
                : g is InstanceReferenceGeometry ? ObjectType.InstanceReference : 0;
            return (type & GeometryFilter) != 0;
        }
    }
}
