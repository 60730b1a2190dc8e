// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// A selection that Enter ends with objects picked is a successful command result (Ten_EditBlockOnSrf checks it).
using Rhino.Commands;

namespace Rhino.Input.Custom
{
    public partial class GetObject
    {
        public new Result CommandResult()
        {
            var result = base.CommandResult();
            return result == Result.Nothing && _objects.Count > 0 ? Result.Success : result;
        }
    }
}
