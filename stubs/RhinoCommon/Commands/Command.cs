// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Commands are run by RhinoApp.RunScript through their EnglishName.
using System;

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { }

    public enum Style { ScriptRunner }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) { }
    }

    public abstract partial class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc) => RunCommand(doc, default);
    }
}
