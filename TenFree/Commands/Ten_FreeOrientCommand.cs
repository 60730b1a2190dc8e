using Rhino;
using Rhino.Commands;

namespace TenFree.Commands
{
    /// <summary>
    /// Free block orientation: runs the orientation workflow of BlockOnSurface's Ten_OrientOnSrfCommand.
    /// </summary>
    public sealed class Ten_FreeOrientCommand
    {
        private readonly BlockOnSurface.Ten_OrientOnSrfCommand _orientCommand = new BlockOnSurface.Ten_OrientOnSrfCommand();

        /// <summary>
        /// The wrapped command is created once with this object and reused by every Execute call;
        /// nothing else happens here.
        /// </summary>
        public Result Execute(RhinoDoc doc, RunMode mode)
        {
            return _orientCommand.Execute(doc, mode);
        }
    }
}
