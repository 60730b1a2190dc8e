using System.Windows.Forms;
using LicenceManager;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;

namespace GaltaRia.Commands
{
  /// <summary>
  /// Licensed block placement on surfaces (BOS).
  /// Delegates to the core Ten_BlockOnSrfCommand in BlockOnSurface.dll.
  /// License is validated by LicensedCommand.
  /// </summary>
  [CommandStyle(Rhino.Commands.Style.ScriptRunner)]
  public sealed class Ten_BlockOnSrfCommand : LicensedCommand
  {
    private readonly BlockOnSurface.Ten_BlockOnSrfCommand _coreCommand;
    public override string EnglishName => "Ten_BlockOnSrf";
    /// <summary>
    /// "BOS" differs from the hub ID, so LicensedCommand validates the license before delegating.
    /// </summary>
    protected override string ProductId => "BOS";

    public Ten_BlockOnSrfCommand()
    {
      // Created once with the wrapper; every run calls Execute on this same instance.
      _coreCommand = new BlockOnSurface.Ten_BlockOnSrfCommand();
    }

    protected override Result ExecuteCommand(RhinoDoc doc, RunMode mode)
    {
      return _coreCommand.Execute(doc, mode);
    }
  }

}
