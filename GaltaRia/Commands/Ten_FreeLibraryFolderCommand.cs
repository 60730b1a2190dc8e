using System.Windows.Forms;
using LicenceManager;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using ZalnoDor.Enhancements;
using TenFree.Commands;

namespace GaltaRia.Commands
{
  /// <summary>
  /// Free command for selecting the block library folder (no license required).
  /// Delegates to the core Ten_LibraryFolderCommand in TenFree.dll.
  /// </summary>
  [CommandStyle(Rhino.Commands.Style.ScriptRunner)]
  public sealed class Ten_FreeLibraryFolderCommand : Command
  {
    private readonly TenFree.Commands.Ten_LibraryFolderCommand _coreCommand;

    public override string EnglishName => "Ten_FreeLibraryFolder";

    /// <summary>
    /// Derives from Command rather than LicensedCommand, so no license check runs before
    /// delegating.
    /// </summary>
    public Ten_FreeLibraryFolderCommand()
    {
      // Created once with the wrapper; every run reuses this instance.
      _coreCommand = new TenFree.Commands.Ten_LibraryFolderCommand();
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      return _coreCommand.Execute(doc, mode);
    }
  }
}
