using System;

namespace ZalnoDor.Core
{
    /// <summary>
    /// Safe execution wrapper for actions that need to handle exceptions gracefully.
    /// Replaces scattered try-catch patterns throughout helper code.
    /// </summary>
    public static class SafeAction
    {
        /// <summary>
        /// Executes an action safely with error logging.
        /// </summary>
        public static void Execute(Action action, string context = null)
        {
            // A null action is a no-op and nothing is logged.
            if (action == null) return;
            try
            {
                action();
            }
            catch (System.Exception ex)
            {
                // Every exception is caught and logged under the context, or "Action" when none is
                // given; nothing is rethrown.
                LogException(context ?? "Action", ex);
            }
        }

        /// <summary>
        /// Executes an action with a parameter safely with error logging.
        /// </summary>
        public static void Execute<T>(Action<T> action, T arg, string context = null)
        {
            if (action == null) return;
            try
            {
                action(arg);
            }
            catch (System.Exception ex)
            {
                // Without a context, the label is the type name of T, e.g. "Int32" for an int
                // argument.
                LogException(context ?? typeof(T).Name, ex);
            }
        }

        /// <summary>
        /// Safely invokes an event handler and logs errors.
        /// Useful for safely raising events without throwing.
        /// </summary>
        public static void RaiseEvent(Action handler, string eventName = null)
        {
            if (handler == null) return;
            // Each subscriber is invoked separately, so one that throws is logged and the later
            // subscribers still run. A plain multicast call would stop at the first exception.
            foreach (Action delegate_ in handler.GetInvocationList())
            {
                try
                {
                    delegate_();
                }
                catch (System.Exception ex)
                {
                    LogException(eventName ?? "Event", ex);
                }
            }
        }

        /// <summary>
        /// Safely invokes an event handler with a parameter and logs errors.
        /// </summary>
        public static void RaiseEvent<T>(Action<T> handler, T arg, string eventName = null)
        {
            if (handler == null) return;
            // Same per-subscriber invocation as above, with every subscriber receiving the same
            // arg.
            foreach (Action<T> delegate_ in handler.GetInvocationList())
            {
                try
                {
                    delegate_(arg);
                }
                catch (System.Exception ex)
                {
                    LogException(eventName ?? typeof(T).Name, ex);
                }
            }
        }

        /// <summary>
        /// Safely invokes an EventHandler with sender and args.
        /// </summary>
        public static void RaiseEvent(EventHandler handler, object sender, EventArgs args, string eventName = null)
        {
            if (handler == null) return;
            // Same per-subscriber invocation; sender and args pass through unchanged.
            foreach (EventHandler delegate_ in handler.GetInvocationList())
            {
                try
                {
                    delegate_(sender, args);
                }
                catch (System.Exception ex)
                {
                    LogException(eventName ?? "Event", ex);
                }
            }
        }

        /// <summary>
        /// Safely invokes a generic EventHandler with sender and typed args.
        /// </summary>
        public static void RaiseEvent<T>(EventHandler<T> handler, object sender, T args, string eventName = null)
        {
            if (handler == null) return;
            // Same per-subscriber invocation; without an event name, the label is the type name of
            // T.
            foreach (EventHandler<T> delegate_ in handler.GetInvocationList())
            {
                try
                {
                    delegate_(sender, args);
                }
                catch (System.Exception ex)
                {
                    LogException(eventName ?? typeof(T).Name, ex);
                }
            }
        }

        /// <summary>
        /// Safely executes a cleanup action (e.g., disposing resources).
        /// Logs errors but doesn't propagate them.
        /// </summary>
        public static void Cleanup(Action cleanup, string context = null)
        {
            // A null cleanup is a no-op.
            if (cleanup == null) return;
            try
            {
                cleanup();
            }
            catch (System.Exception ex)
            {
                LogException(context ?? "Cleanup", ex);
            }
        }

        /// <summary>
        /// Safely disposes a disposable object.
        /// </summary>
        public static void SafeDispose(System.IDisposable disposable, string context = null)
        {
            // A null disposable is skipped; an exception from Dispose is logged under "Dispose"
            // unless a context is given.
            if (disposable == null) return;
            try
            {
                disposable.Dispose();
            }
            catch (System.Exception ex)
            {
                LogException(context ?? "Dispose", ex);
            }
        }

        /// <summary>
        /// Failures inside logging are swallowed, so none of these helpers throws from its own
        /// catch block.
        /// </summary>
        private static void LogException(string context, System.Exception ex)
        {
            try
            {
                // Log to Logging facade
                Logging.LibraryLog.BestEffort(context, ex);
            }
            catch
            {
                // Logging failed too; silently fail (we're in error handling)
            }
        }
    }
}
