using LicenceManager;
using ZalnoDor.Enhancements;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using BlockOnSurface;

namespace GaltaRia.Commands
{
  /// <summary>
  /// Licensed block editing command (BOS).
  /// Delegates to the core Ten_EditBlockOnSrfCommand in BlockOnSurface.dll.
  /// License is validated by LicensedCommand.
  /// </summary>
  [CommandStyle(Rhino.Commands.Style.ScriptRunner)]
  public sealed class Ten_EditBlockOnSrfCommand : LicensedCommand
  {
    private readonly BlockOnSurface.Ten_EditBlockOnSrfCommand _coreCommand;

    public override string EnglishName => "Ten_EditBlockOnSrf";
    /// <summary>
    /// "BOS" differs from the hub ID, so the license is validated before delegating. The other BOS
    /// commands use the same product ID.
    /// </summary>
    protected override string ProductId => "BOS";

    public Ten_EditBlockOnSrfCommand()
    {
      // Created once with the wrapper; each run calls Execute on this same instance.
      _coreCommand = new BlockOnSurface.Ten_EditBlockOnSrfCommand();
    }

    protected override Result ExecuteCommand(RhinoDoc doc, RunMode mode)
    {
      return _coreCommand.Execute(doc, mode);
    }
  }
}
