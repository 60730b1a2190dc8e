// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Mouse callbacks hear the moves and clicks of the points typed at point prompts.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Rhino.Display;

namespace Rhino.UI
{
    public partial class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, System.Drawing.Point viewportPoint, MouseButtons button)
        {
            View = view;
            ViewportPoint = viewportPoint;
            Button = button;
        }

        public RhinoView View { get; }
        public System.Drawing.Point ViewportPoint { get; }
        public MouseButtons Button { get; }
    }

    public abstract partial class MouseCallback
    {
        static readonly List<MouseCallback> Active = new List<MouseCallback>();

        public bool Enabled
        {
            get => Active.Contains(this);
            set { Active.Remove(this); if (value) Active.Add(this); }
        }

        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }

        // No button: a move to the point; a button: a click there (down, then up).
        internal static void Raise(RhinoView view, System.Drawing.Point point, MouseButtons button)
        {
            var e = new MouseCallbackEventArgs(view, point, button);
            foreach (var callback in Active.ToArray())
            {
                if (button == MouseButtons.None) callback.OnMouseMove(e);
                else
                {
                    callback.OnMouseDown(e);
                    callback.OnMouseUp(e);
                }
            }
        }
    }
}
