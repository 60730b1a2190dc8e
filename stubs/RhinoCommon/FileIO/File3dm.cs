// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Real .3dm files are OpenNURBS binary and are not read. File3dm.Read (and RhinoDoc.Open) read the
// stand-in's own JSON document format instead:
//   { "tolerance": 0.001,                                  (optional)
//     "objects": [ { "id": "<guid>",                       (optional)
//                    "geometry": { "type": ..., ... },
//                    "attributes": { "name": "...", "layer": 0, "groups": [0],
//                                    "userStrings": { "key": "value" } } } ] }   (attributes optional)
// Geometry types (points are [x, y, z]; curves nest as geometry objects):
//   point {location}, textdot {text, location}, line {from, to}, polyline {points},
//   circle {center, radius, normal?}, curve {degree, points} (control points),
//   planar {boundary: closed planar curve}, extrusion {profile, direction, cap?},
//   revolution {profile, axis: [from, to]} (a full turn).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public partial class File3dmObject
    {
        internal Guid? Id;

        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
    }

    public partial class File3dmObjectTable : IEnumerable<File3dmObject>
    {
        internal readonly List<File3dmObject> Items = new List<File3dmObject>();

        public int Count => Items.Count;

        public IEnumerator<File3dmObject> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class File3dm : IDisposable
    {
        internal double Tolerance = 0.001;

        public File3dmObjectTable Objects { get; } = new File3dmObjectTable();

        // Null when the file is missing or not in the stand-in's document format.
        public static File3dm Read(string path)
        {
            // Every read error gives null here; Rhino's File3dm.Read throws FileNotFoundException
            // for a missing file.
            try { return ReadModel(path); }
            catch (Exception) { return null; }
        }

        public void Dispose() => Objects.Items.Clear();

        internal static File3dm ReadModel(string path)
        {
            var root = (IDictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                .DeserializeObject(File.ReadAllText(path));
            var file = new File3dm();
            if (root.TryGetValue("tolerance", out var tolerance)) file.Tolerance = Number(tolerance);
            foreach (IDictionary<string, object> item in (object[])root["objects"])
            {
                var obj = new File3dmObject { Geometry = Geometry((IDictionary<string, object>)item["geometry"], file.Tolerance) };
                obj.Attributes = item.TryGetValue("attributes", out var attributes)
                    ? Attributes((IDictionary<string, object>)attributes) : new ObjectAttributes();
                if (item.TryGetValue("id", out var id)) obj.Id = Guid.Parse((string)id);
                file.Objects.Items.Add(obj);
            }
            return file;
        }

        static ObjectAttributes Attributes(IDictionary<string, object> a)
        {
            var attributes = new ObjectAttributes();
            if (a.TryGetValue("name", out var name)) attributes.Name = (string)name;
            if (a.TryGetValue("layer", out var layer)) attributes.LayerIndex = (int)Number(layer);
            if (a.TryGetValue("groups", out var groups)) attributes.Groups.AddRange(((object[])groups).Select(g => (int)Number(g)));
            if (a.TryGetValue("userStrings", out var strings))
                foreach (var pair in (IDictionary<string, object>)strings) attributes.SetUserString(pair.Key, (string)pair.Value);
            return attributes;
        }

        static GeometryBase Geometry(IDictionary<string, object> g, double tolerance)
        {
            var type = (string)g["type"];
            switch (type)
            {
                case "point": return new Point(ToPoint(g["location"]));
                case "textdot": return new TextDot((string)g["text"], ToPoint(g["location"]));
                case "line": return new LineCurve(ToPoint(g["from"]), ToPoint(g["to"]));
                case "polyline": return new PolylineCurve(ToPoints(g["points"]));
                case "circle":
                    var normal = g.TryGetValue("normal", out var n) ? ToPoint(n) - Point3d.Origin : Vector3d.ZAxis;
                    return new ArcCurve(new Circle(new Plane(ToPoint(g["center"]), normal), Number(g["radius"])));
                case "curve": return Curve.CreateControlPointCurve(ToPoints(g["points"]), (int)Number(g["degree"]));
                case "planar": return Brep.CreatePlanarBreps(ToCurve(g["boundary"], tolerance))[0];
                case "extrusion":
                    var extrusion = Surface.CreateExtrusion(ToCurve(g["profile"], tolerance), ToPoint(g["direction"]) - Point3d.Origin).ToBrep();
                    return g.TryGetValue("cap", out var cap) && (bool)cap ? extrusion.CapPlanarHoles(tolerance) ?? extrusion : extrusion;
                case "revolution":
                    var axis = ToPoints(g["axis"]);
                    return RevSurface.Create(ToCurve(g["profile"], tolerance), new Line(axis[0], axis[1]), 0, 2 * Math.PI).ToBrep();
                default: throw new FormatException("Unknown geometry type: " + type);
            }
        }

        static Curve ToCurve(object value, double tolerance) => (Curve)Geometry((IDictionary<string, object>)value, tolerance);

        static List<Point3d> ToPoints(object value) => ((object[])value).Select(ToPoint).ToList();

        static Point3d ToPoint(object value)
        {
            var xyz = (object[])value;
            return new Point3d(Number(xyz[0]), Number(xyz[1]), xyz.Length > 2 ? Number(xyz[2]) : 0);
        }

        static double Number(object value) => Convert.ToDouble(value, CultureInfo.InvariantCulture);
    }
}
