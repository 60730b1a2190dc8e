// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// A point typed at a point prompt is the mouse moving to its window position and clicking there.
using System;
using System.Windows.Forms;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;

namespace Rhino.Input.Custom
{
    public partial class GetPointMouseEventArgs : EventArgs
    {
        internal GetPointMouseEventArgs(RhinoViewport viewport, System.Drawing.Point windowPoint)
        {
            Viewport = viewport;
            WindowPoint = windowPoint;
        }

        public RhinoViewport Viewport { get; }
        public System.Drawing.Point WindowPoint { get; }
    }

    public partial class GetPointDrawEventArgs : DrawEventArgs
    {
        internal GetPointDrawEventArgs(RhinoViewport viewport) : base(viewport) { }
    }

    public partial class GetPoint : GetBaseClass
    {
        internal Point3d _point = Point3d.Unset;

        // The base point only anchors what Rhino draws while the mouse moves; nothing is drawn here.
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }

        // A typed point x,y,z (or x,y) is the mouse moving to that point's window position and clicking there.
        public GetResult Get() => Ask(token =>
        {
            var parts = token.Split(',');
            var xyz = new double[3];
            if (parts.Length < 2 || parts.Length > 3) return null;
            for (int i = 0; i < parts.Length; i++)
                if (!TryParseNumber(parts[i], out xyz[i])) return null;
            _point = new Point3d(xyz[0], xyz[1], xyz[2]);
            var view = RhinoDoc.ActiveDoc.Views.ActiveView;
            var client = view.ActiveViewport.WorldToClient(_point);
            var windowPoint = new System.Drawing.Point((int)Math.Round(client.X), (int)Math.Round(client.Y));
            MouseCallback.Raise(view, windowPoint, MouseButtons.None);
            OnMouseMove(new GetPointMouseEventArgs(view.ActiveViewport, windowPoint));
            OnDynamicDraw(new GetPointDrawEventArgs(view.ActiveViewport));
            MouseCallback.Raise(view, windowPoint, MouseButtons.Left);
            return GetResult.Point;
        }, GetResult.Nothing);

        protected virtual void OnMouseMove(GetPointMouseEventArgs e) { }

        protected virtual void OnDynamicDraw(GetPointDrawEventArgs e) { }
    }
}

namespace Rhino.Input
{
    public static partial class RhinoGet
    {
        public static Result GetPoint(string prompt, bool acceptNothing, out Point3d point)
        {
            using (var gp = new Custom.GetPoint())
            {
                gp.SetCommandPrompt(prompt);
                gp.AcceptNothing(acceptNothing);
                gp.Get();
                point = gp._point;
                return gp.CommandResult();
            }
        }

        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber, double lowerLimit, double upperLimit)
        {
            using (var gn = new Custom.GetNumber())
            {
                gn.SetCommandPrompt(prompt);
                gn.AcceptNothing(acceptNothing);
                gn.SetDefaultNumber(outputNumber);
                gn.SetLowerLimit(lowerLimit, false);
                gn._upper = upperLimit;
                gn.Get();
                var result = gn.CommandResult();
                if (result == Result.Success) outputNumber = gn.Number();
                return result;
            }
        }
    }
}
