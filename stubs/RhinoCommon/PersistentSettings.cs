// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// A plug-in's settings: strings by key, saved at once to a JSON file per plug-in in the user's
// application-data folder (RhinoCommonStandIn/<plug-in assembly>.settings.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace Rhino
{
    public partial class PersistentSettings
    {
        readonly string _path;
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        PersistentSettings(string path)
        {
            _path = path;
            if (File.Exists(path))
                _values = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
        }

        internal static PersistentSettings ForPlugIn(Type plugInType) => new PersistentSettings(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RhinoCommonStandIn", plugInType.Assembly.GetName().Name + ".settings.json"));

        public string GetString(string key, string defaultValue) => _values.TryGetValue(key, out var value) ? value : defaultValue;

        public void SetString(string key, string value)
        {
            _values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, new JavaScriptSerializer().Serialize(_values));
        }
    }
}
