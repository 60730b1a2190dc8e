// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Rhino's command-line output: here, standard output.
using System;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine() => Console.Out.WriteLine();
        public static void WriteLine(string message) => Console.Out.WriteLine(message);
        public static void WriteLine(string format, object arg0) => Console.Out.WriteLine(format, arg0);
        public static void WriteLine(string format, object arg0, object arg1) => Console.Out.WriteLine(format, arg0, arg1);
        public static void WriteLine(string format, params object[] args) => Console.Out.WriteLine(format, args);
    }
}
