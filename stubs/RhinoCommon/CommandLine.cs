// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// The tokens that answer prompts: those of the running script, then the lines of standard input.
using System;
using System.Collections.Generic;
using System.Text;

namespace Rhino
{
    internal static partial class CommandLine
    {
        static readonly Stack<Queue<string>> Scripts = new Stack<Queue<string>>();
        static readonly Queue<string> Typed = new Queue<string>();

        internal static Queue<string> Push(string script)
        {
            var tokens = new Queue<string>(Split(script ?? string.Empty));
            Scripts.Push(tokens);
            return tokens;
        }

        internal static void Pop() => Scripts.Pop();

        // The next token; an empty line is "Enter", the end of input "Escape".
        internal static string Next()
        {
            var tokens = Scripts.Count > 0 ? Scripts.Peek() : Typed;
            if (tokens.Count > 0) return tokens.Dequeue();
            RhinoApp.RaiseIdle();
            var line = Console.In.ReadLine();
            if (line == null) return "Escape";
            foreach (var token in Split(line)) tokens.Enqueue(token);
            return tokens.Count > 0 ? tokens.Dequeue() : "Enter";
        }

        // Splits at white space; double quotes keep a token with spaces together.
        static List<string> Split(string text)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (var c in text)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) tokens.Add(current.ToString());
                    current.Clear();
                    any = false;
                }
                else { current.Append(c); any = true; }
            }
            if (any) tokens.Add(current.ToString());
            return tokens;
        }
    }
}
