// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
using System.Collections.Generic;
using System.Drawing;

namespace Rhino.DocObjects
{
    /// <summary>
    /// ObjectType's flag values here (Curve 1, Surface 2, Brep 4, InstanceReference 8) are not
    /// RhinoCommon's, where Curve is 4, Surface 8, Brep 16 and InstanceReference 4096. Numbers
    /// stored or compared by value do not carry over between them.
    /// </summary>
    [System.Flags]
    public enum ObjectType { Curve = 1, Surface = 2, Brep = 4, InstanceReference = 8 }
    public enum ObjectColorSource { ColorFromLayer, ColorFromObject, ColorFromParent }
    public enum ObjectPlotColorSource { PlotColorFromObject, PlotColorFromParent }
    public enum ObjectPlotWeightSource { PlotWeightFromObject }
    public enum ObjectMaterialSource { MaterialFromObject }
    public enum ObjectMode { Normal }
    public enum ObjectDecoration { None }

    public partial class ObjectAttributes
    {
        Dictionary<string, string> _userStrings = new Dictionary<string, string>();
        internal List<int> Groups = new List<int>();

        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; }
        public ObjectMaterialSource MaterialSource { get; set; }
        public ObjectPlotColorSource PlotColorSource { get; set; }
        public ObjectPlotWeightSource PlotWeightSource { get; set; }
        public int WireDensity { get; set; } = 1;
        public ObjectMode Mode { get; set; }
        public ObjectDecoration ObjectDecoration { get; set; }
        public bool Visible { get; set; } = true;

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy._userStrings = new Dictionary<string, string>(_userStrings);
            copy.Groups = new List<int>(Groups);
            return copy;
        }

        public string GetUserString(string key) => _userStrings.TryGetValue(key, out var value) ? value : null;

        // A null value removes the key.
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) _userStrings.Remove(key);
            else _userStrings[key] = value;
            return true;
        }
    }

    public partial class Layer
    {
        public string Name { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
    }
}
