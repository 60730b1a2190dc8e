using LicenceManager;
using Rhino;
using Rhino.Commands;
using ZalnoDor.Enhancements;
using ZalnoDor.Licensing;
using BlockOnSurface;
using Plane = Rhino.Geometry.Plane;

namespace GaltaRia.Commands
{
  /// <summary>
  /// Licensed block orientation on surfaces (BOS).
  /// Delegates to the core Ten_OrientOnSrfCommand in BlockOnSurface.dll.
  /// License is validated by LicensedCommand.
  /// </summary>
  [CommandStyle(Rhino.Commands.Style.ScriptRunner)]
  public sealed class Ten_OrientOnSrfCommand : LicensedCommand
  {
    private readonly BlockOnSurface.Ten_OrientOnSrfCommand _coreCommand;
    public override string EnglishName => "Ten_OrientOnSrf";
    /// <summary>
    /// "BOS" differs from the hub ID, so LicensedCommand validates the license before delegating.
    /// </summary>
    protected override string ProductId => "BOS";

    public Ten_OrientOnSrfCommand()
    {
      // Created once with the wrapper; each run calls Execute on this same instance.
      _coreCommand = new BlockOnSurface.Ten_OrientOnSrfCommand();
    }

    protected override Result ExecuteCommand(RhinoDoc doc, RunMode mode)
    {
      return _coreCommand.Execute(doc, mode);
    }
  }

}
