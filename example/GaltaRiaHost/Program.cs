// The start: does Rhino's part for the GaltaRia plug-in, through the Rhino stand-in (see README).
// Opens the document named on the command line (if any), loads the plug-in, runs each line typed on
// standard input as a command line until Exit or end of input, then shuts the plug-in down.
using System;
using Rhino;
using Rhino.PlugIns;

namespace GaltaRiaHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length > 0) RhinoDoc.OpenDocument(args[0]);

            if (RhinoApp.LoadPlugIn(typeof(GaltaRia.GaltaRiaPlugIn), out var errorMessage) != LoadReturnCode.Success)
            {
                Console.Error.WriteLine(errorMessage);
                return 1;
            }

            try
            {
                while (true)
                {
                    RhinoApp.RaiseIdle();
                    var line = Console.ReadLine();
                    if (line == null || line.Trim().Equals("Exit", StringComparison.OrdinalIgnoreCase)) break;
                    if (line.Trim().Length > 0) RhinoApp.RunScript(line, true);
                }
            }
            finally
            {
                RhinoApp.Shutdown();
            }

            return 0;
        }
    }
}
