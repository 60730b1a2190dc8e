/*
 * Lists the placement-session keys in the shared hotkey registry so they appear there with their
 * descriptions. RegisterDefaults adds each key in turn through Register, which builds the registry
 * entry and attaches a callback that takes no action.
 */
using System.Windows.Forms;
using ZalnoDor.Enhancements;

namespace BlockOnSurface
{
    /// <summary>
    /// Default hotkeys of the placement sessions, listed in the shared HotkeyRegistry.
    /// The sessions handle these keys themselves, so the bindings leave them unhandled.
    /// </summary>
    public static class PlacementHotkeys
    {
        public static void RegisterDefaults()
        {
            Register(Keys.Q, "ScaleDown", "Scale 3D down (uniform X,Y,Z)");
            Register(Keys.E, "ScaleUp", "Scale 3D up (uniform X,Y,Z)");
            Register(Keys.D1, "ScaleXDown", "Scale X only down");
            Register(Keys.D2, "ScaleXUp", "Scale X only up");
            Register(Keys.A, "RotateLeft", "Rotate -15°");
            Register(Keys.D, "RotateRight", "Rotate +15°");
            Register(Keys.C, "Rotate45", "Rotate +45°");
            Register(Keys.W, "ElevationUp", "Elevation up");
            Register(Keys.S, "ElevationDown", "Elevation down");
            Register(Keys.F, "FlipNormal", "Flip normal");
            Register(Keys.Z, "ResetRotation", "Reset rotation/elevation");
            Register(Keys.R, "ResetScale", "Reset scale");
            Register(Keys.U, "Undo", "Undo last placement");
            Register(Keys.V, "Preview", "Toggle preview mode");
            Register(Keys.G, "Space", "Space restriction");
            Register(Keys.M, "Mirror", "Mirror");
            Register(Keys.X, "EdgeSnap", "Edge snap");
            Register(Keys.H, "Help", "Hotkey help");
        }

        private static void Register(Keys key, string name, string description)
        {
            // Each name is stored as "Placement." + name, so Keys.Q is listed as
            // "Placement.ScaleDown". The callback returns false on every press and performs
            // nothing itself.
            HotkeyRegistry.Instance.Register(new HotkeyBinding(key, "Placement." + name, description, () => false));
        }
    }
}
