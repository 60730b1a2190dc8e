/*
 * Registers the free TenFree orientation tool as Ten_FreeOrient. It derives from Command directly,
 * so unlike LicensedCommand subclasses it runs without license validation and forwards each run to
 * a wrapped core command.
 */
using ZalnoDor.Enhancements;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Color = System.Drawing.Color;
using AppSettings = ZalnoDor.Enhancements.AppSettings;
using RhinoMath = Rhino.RhinoMath;
using TenFree.Commands;

namespace GaltaRia.Commands
{
  /// <summary>
  /// Free block orientation command (no license required).
  /// Delegates to the core Ten_FreeOrientCommand in TenFree.dll.
  /// </summary>
  [CommandStyle(Rhino.Commands.Style.ScriptRunner)]
  public sealed class Ten_FreeOrientCommand : Command
  {
    private readonly TenFree.Commands.Ten_FreeOrientCommand _coreCommand;

    public override string EnglishName => "Ten_FreeOrient";

    public Ten_FreeOrientCommand()
    {
      _coreCommand = new TenFree.Commands.Ten_FreeOrientCommand();
    }

    /// <summary>
    /// The core command's Result goes straight back to Rhino, so a cancel or failure from it
    /// surfaces unchanged.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      return _coreCommand.Execute(doc, mode);
    }
  }
}
