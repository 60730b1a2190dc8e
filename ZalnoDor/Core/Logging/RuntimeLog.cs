using System;

namespace ZalnoDor.Core.Logging
{
    /// <summary>
    /// Centralized logging facade for the domain layer.
    /// Writes to the Rhino console and to an optional custom sink.
    /// </summary>
    public static class LibraryLog
    {
        /// <summary>
        /// Sync guards the prefix, the verbose flag and the sink.
        /// </summary>
        private static readonly object Sync = new object();
        private static string _prefix = "[ZalnoDor]";
        private static bool _verbose = false;
        private static Action<string> _sink = null; // Optional custom sink (e.g., for testing)

        /// <summary>
        /// Configures logging prefix and verbosity.
        /// </summary>
        public static void Configure(string prefix, bool enableVerbose = false)
        {
            lock (Sync)
            {
                // A null, empty or whitespace prefix falls back to the default.
                _prefix = string.IsNullOrWhiteSpace(prefix) ? "[ZalnoDor]" : prefix;
                _verbose = enableVerbose;
            }
        }

        /// <summary>
        /// Attaches a custom log sink (useful for unit testing or alternative output).
        /// </summary>
        public static void AttachSink(Action<string> sink)
        {
            lock (Sync)
            {
                _sink = sink;
            }
        }

        /// <summary>
        /// Gets or sets whether verbose logging is enabled.
        /// </summary>
        public static bool VerboseEnabled
        {
            get
            {
                lock (Sync)
                {
                    return _verbose;
                }
            }
            set
            {
                lock (Sync)
                {
                    _verbose = value;
                }
            }
        }

        /// <summary>
        /// Logs an informational message.
        /// </summary>
        public static void Info(string message)
        {
            Write("INFO", message);
        }

        /// <summary>
        /// Logs an error message.
        /// </summary>
        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        /// <summary>
        /// Logs a warning message.
        /// </summary>
        public static void Warning(string message)
        {
            Write("WARN", message);
        }

        /// <summary>
        /// Logs a verbose message (only if verbose is enabled).
        /// </summary>
        public static void Verbose(string message)
        {
            if (!_verbose)
            {
                return;
            }

            Write("VERBOSE", message);
        }

        /// <summary>
        /// Debug messages are discarded.
        /// </summary>
        public static void DebugLog(string message)
        {
        }

        /// <summary>
        /// Logs an exception as a warning.
        /// </summary>
        public static void BestEffort(string context, Exception ex)
        {
            // Written at WARN level as "context: message", e.g. "Gumball alignment macro reapply
            // failed: <message>".
            Write("WARN", $"{context}: {ex.Message}");
        }

        private static void Write(string level, string message)
        {
            string prefix;
            Action<string> sink;

            // Prefix and sink are copied under the lock, so the console write and the sink call
            // below run without holding Sync.
            lock (Sync)
            {
                prefix = _prefix;
                sink = _sink;
            }

            // Produces, for example, "[ZalnoDor] [ERROR] Unable to set gumball alignment to
            // Object.".
            string formatted = $"{prefix} [{level}] {message}";

            // Always log to Rhino console
            try
            {
                // A failure here is swallowed, and the sink is still called afterwards.
                global::Rhino.RhinoApp.WriteLine(formatted);
            }
            catch
            {
                // Fallback if RhinoApp not available (e.g., in unit tests)
            }

            // Chain to custom sink if attached
            if (sink != null)
            {
                // Exceptions from the sink are swallowed, so a failing sink never makes a logging
                // call throw.
                try
                {
                    sink(formatted);
                }
                catch
                {
                    // Sink error shouldn't break logging
                }
            }
        }
    }
}
