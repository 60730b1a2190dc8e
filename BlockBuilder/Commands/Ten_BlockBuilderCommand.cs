/*
 * Toggles the panel identified by BlockBuilderPanel.PanelId: each run checks whether that panel is
 * visible, closes it if so and opens it otherwise, and logs which change was made.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace BlockBuilder.Commands
{
    /// <summary>
    /// BlockBuilder command — toggles the BlockBuilder dockable panel.
    /// </summary>
    public sealed class Ten_BlockBuilderCommand : Command
    {
        public override string EnglishName => "Ten_BlockBuilder";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var panelId = BlockBuilderPanel.PanelId;

            if (Panels.IsPanelVisible(panelId))
            {
                Panels.ClosePanel(panelId);
                RhinoApp.WriteLine("[Ten_BlockBuilder] Block Builder panel closed.");
            }
            else
            {
                Panels.OpenPanel(panelId);
                RhinoApp.WriteLine("[Ten_BlockBuilder] Block Builder panel opened.");
            }

            // Both branches report Success, so repeated runs simply alternate open and closed.
            return Result.Success;
        }
    }
}
