// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Panels are shown in plain Windows Forms windows.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public static partial class Panels
    {
        static readonly Dictionary<Guid, (Type Type, string Caption, Icon Icon)> Registered = new Dictionary<Guid, (Type, string, Icon)>();
        static readonly Dictionary<Guid, Form> Windows = new Dictionary<Guid, Form>();

        // The panel's id is its type's Guid attribute.
        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon icon) =>
            Registered[panelType.GUID] = (panelType, caption, icon);

        public static void OpenPanel(Guid panelId)
        {
            if (!Windows.TryGetValue(panelId, out var form))
            {
                if (!Registered.TryGetValue(panelId, out var panel)) return;
                // Each panel opens here in its own window with a fixed starting size, unlike
                // Rhino, which shows panels inside its own dockable panel containers.
                form = new Form { Text = panel.Caption, Icon = panel.Icon, Size = new Size(420, 640) };
                var control = (Control)Activator.CreateInstance(panel.Type);
                control.Dock = DockStyle.Fill;
                form.Controls.Add(control);
                form.FormClosed += (s, e) => Windows.Remove(panelId);
                Windows[panelId] = form;
            }
            form.Show();
        }

        public static void ClosePanel(Guid panelId)
        {
            if (Windows.TryGetValue(panelId, out var form)) form.Close();
        }

        public static bool IsPanelVisible(Guid panelId) => Windows.TryGetValue(panelId, out var form) && form.Visible;

        internal static void DoEvents()
        {
            if (Windows.Count > 0) Application.DoEvents();
        }

        internal static void CloseAll()
        {
            foreach (var id in new List<Guid>(Windows.Keys)) ClosePanel(id);
        }
    }
}
