// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Rhino's command line: output on standard output; scripts and standard input lines answer the prompts.
using System;
using System.Collections.Generic;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino
{
    public delegate void KeyboardHookEvent(int key);

    public static partial class RhinoApp
    {
        public static void WriteLine(string message) => Console.Out.WriteLine(message);
        public static void WriteLine(string format, object arg0) => Console.Out.WriteLine(format, arg0);
        public static void WriteLine(string format, object arg0, object arg1) => Console.Out.WriteLine(format, arg0, arg1);

        public static Version Version { get; } = new Version(8, 0);

        public static event EventHandler Idle;

        // Raised with a System.Windows.Forms.Keys value for a typed token Key=<name>.
        public static event KeyboardHookEvent KeyboardEvent;

        static readonly Dictionary<string, Command> Commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        static readonly List<PlugIn> PlugIns = new List<PlugIn>();

        // Runs the command named by the first token (then any further commands); the other tokens answer its prompts.
        public static bool RunScript(string script, bool echo)
        {
            var tokens = CommandLine.Push(script);
            try
            {
                while (tokens.Count > 0)
                {
                    var name = tokens.Dequeue().TrimStart('_', '-');
                    if (name.Length == 0 || name.Equals("Enter", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!Commands.TryGetValue(name, out var command))
                    {
                        WriteLine("Unknown command: {0}", name);
                        return false;
                    }
                    if (echo) WriteLine("Command: {0}", command.EnglishName);
                    command.Run(RhinoDoc.ActiveDoc);
                }
                return true;
            }
            finally
            {
                CommandLine.Pop();
            }
        }

        internal static void RaiseKey(int key) => KeyboardEvent?.Invoke(key);

        // Host side: what the example host and the tests need to do Rhino's part.

        // Raised by the host while it waits for input; also lets Windows Forms windows (panels) process their messages.
        public static void RaiseIdle()
        {
            Idle?.Invoke(null, EventArgs.Empty);
            UI.Panels.DoEvents();
        }

        // Creates the plug-in, calls OnLoad, then adds every public non-abstract Command of its assembly to the command table.
        public static LoadReturnCode LoadPlugIn(Type plugInType, out string errorMessage)
        {
            var plugIn = (PlugIn)Activator.CreateInstance(plugInType);
            errorMessage = string.Empty;
            var code = plugIn.Load(ref errorMessage);
            if (code != LoadReturnCode.Success) return code;
            PlugIns.Add(plugIn);
            foreach (var type in plugInType.Assembly.GetExportedTypes())
            {
                if (typeof(Command).IsAssignableFrom(type) && !type.IsAbstract)
                    AddCommand((Command)Activator.CreateInstance(type));
            }
            return code;
        }

        public static void AddCommand(Command command) => Commands[command.EnglishName] = command;

        // Calls OnShutdown on the loaded plug-ins, closes the panels and empties the command table.
        public static void Shutdown()
        {
            foreach (var plugIn in PlugIns) plugIn.Shutdown();
            PlugIns.Clear();
            Commands.Clear();
            UI.Panels.CloseAll();
        }
    }
}
