using System;
using System.IO;
using Rhino;

namespace GaltaRia.Tests
{
    // The stand-in's command line as the tests drive it: what a script prints, and the lines typed at a command's prompts.
    internal static class CommandLine
    {
        /// <summary>
        /// The script is passed with false as the second argument of RunScript, and everything it
        /// prints is returned.
        /// </summary>
        public static string Run(string script) => Capture(() => RhinoApp.RunScript(script, false));

        /// <summary>
        /// Console.Out is put back in finally, so a throwing action does not leave later output
        /// going into this writer.
        /// </summary>
        public static string Capture(Action action)
        {
            var saved = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(saved); }
            return output.ToString();
        }

        /// <summary>
        /// Each line of lines answers the next prompt in order. Console.In is restored even when
        /// run throws.
        /// </summary>
        public static T Typed<T>(string lines, Func<T> run)
        {
            var saved = Console.In;
            Console.SetIn(new StringReader(lines));
            try { return run(); }
            finally { Console.SetIn(saved); }
        }
    }
}
