/*
 * Exposes the free TenFree block-on-surface placement as a Rhino command. Because it derives from
 * Command rather than LicensedCommand, no license check runs, and RunCommand forwards the document
 * and run mode to a core instance.
 */
using ZalnoDor.Core.IO;
using ZalnoDor.Enhancements;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using AppSettings = ZalnoDor.Enhancements.AppSettings;
using RhinoMath = Rhino.RhinoMath;
using TenFree.Commands;

namespace GaltaRia.Commands
{
  /// <summary>
  /// Free block placement on surfaces (no license required).
  /// Delegates to the core Ten_FreeBlockOnSrfCommand in TenFree.dll.
  /// </summary>
  [CommandStyle(Rhino.Commands.Style.ScriptRunner)]
  public sealed class Ten_FreeBlockOnSrfCommand : Command
  {
    /// <summary>
    /// The core command is created once in the constructor and reused on every run; its Execute
    /// result is returned unchanged.
    /// </summary>
    private readonly TenFree.Commands.Ten_FreeBlockOnSrfCommand _coreCommand;

    public override string EnglishName => "Ten_FreeBlockOnSrf";

    public Ten_FreeBlockOnSrfCommand()
    {
      _coreCommand = new TenFree.Commands.Ten_FreeBlockOnSrfCommand();
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      return _coreCommand.Execute(doc, mode);
    }
  }
}
