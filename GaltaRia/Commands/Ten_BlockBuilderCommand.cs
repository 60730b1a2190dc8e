/*
 * Toggles the Block Builder panel. The BBD product ID differs from the hub ID, so
 * LicensedCommand.RunCommand validates the BBD license, and may print a trial warning, before
 * ExecuteCommand runs.
 */
using BlockBuilder;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace GaltaRia.Commands
{
  /// <summary>
  /// Opens or closes the Block Builder panel.
  /// License is validated by LicensedCommand.
  /// </summary>
  public sealed class Ten_BlockBuilderCommand : LicensedCommand
  {
    public override string EnglishName => "Ten_BlockBuilder";

    protected override string ProductId => "BBD";

    protected override Result ExecuteCommand(RhinoDoc doc, RunMode mode)
    {
      var panelId = BlockBuilderPanel.PanelId;
      // The panel's current visibility decides the action, so two runs in a row open and then
      // close it. Both branches return Success.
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
      return Result.Success;
    }
  }
}
