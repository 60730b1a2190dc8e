// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// The document's tables; RhinoDoc.Open reads the stand-in's JSON document format (see FileIO/File3dm.cs).
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;

namespace Rhino
{
    public partial class RhinoDoc
    {
        RhinoDoc()
        {
            Objects = new ObjectTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Groups = new GroupTable(this);
        }

        public ObjectTable Objects { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public LayerTable Layers { get; } = new LayerTable();
        public GroupTable Groups { get; }
        public ViewTable Views { get; } = new ViewTable();

        // Host side: opens a document file of the stand-in's JSON format as the active document
        // (its objects keep the ids the file gives them).
        public static RhinoDoc Open(string path)
        {
            var file = File3dm.ReadModel(path);
            var doc = new RhinoDoc { ModelAbsoluteTolerance = file.Tolerance };
            foreach (var item in file.Objects)
            {
                var obj = new RhinoObject(item.Geometry, item.Attributes);
                if (item.Id.HasValue) obj.Id = item.Id.Value;
                doc.Objects.Add(obj);
            }
            return ActiveDoc = doc;
        }
    }
}
