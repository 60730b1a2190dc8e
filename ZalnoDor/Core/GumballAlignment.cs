/*
 * Sets Rhino's gumball alignment to Object by running a fixed list of command macros through
 * RhinoApp.RunScript, stopping at the first one Rhino reports as run. The interface method, the
 * obsolete bool wrapper and the static Result wrapper all lead into
 * TrySetGumballAlignmentToObjectCore. After a success, the same macro is queued to run again on a
 * few of Rhino's Idle events. The queued state (attempt counter, macro text, subscription flag) is
 * static, is shared by every caller, and is guarded by IdleLock. The Idle handler unsubscribes
 * itself once the counter runs out.
 */
using System;
using Rhino;
using ZalnoDor.Core.Logging;

namespace ZalnoDor.Core
{
    /// <summary>
    /// Centralized gumball alignment service.
    /// Sets gumball alignment to Object by running Rhino command macros
    /// and re-applies the alignment on idle.
    /// </summary>
    public sealed class GumballAlignment : ZalnoDor.Contracts.IGumballAlignmentService
    {
        /// <summary>
        /// Lazy&lt;T&gt; with only a factory is thread-safe by default, so the private constructor
        /// runs once, on the first read of Instance.
        /// </summary>
        private static readonly Lazy<GumballAlignment> s_instance = new Lazy<GumballAlignment>(
            () => new GumballAlignment());

        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        public static GumballAlignment Instance => s_instance.Value;

        private GumballAlignment()
        {
            // Constructor for singleton pattern
        }

        /// <summary>
        /// Sets gumball alignment to Object mode. Returns a Result for type-safe error handling.
        /// </summary>
        Result<string> ZalnoDor.Contracts.IGumballAlignmentService.SetGumballAlignmentToObject()
        {
            string detail;
            if (!TrySetGumballAlignmentToObjectCore(out detail))
            {
                // The core method fills detail on both failure paths, so the fallback text only
                // covers a null message.
                return Result<string>.Fail(detail ?? "Unable to set gumball alignment to Object.");
            }
            return Result<string>.Ok(detail);
        }

        /// <summary>
        /// Runs a command macro that sets Gumball Alignment to Object.
        /// </summary>
#pragma warning disable S4136, CA1724 // Type name 'GumballAlignment' matches member name; public API predates these rules
        [Obsolete("Use Instance.SetGumballAlignmentToObject() which returns Result<string> instead.")]
        public static bool TrySetGumballAlignmentToObject(out string detail)
        {
            return TrySetGumballAlignmentToObjectCore(out detail);
        }

        /// <summary>
        /// Static convenience wrapper for SetGumballAlignmentToObject. Returns a type-safe Result.
        /// </summary>
        public static Result<string> SetGumballAlignmentToObject()
        {
            // The interface method is implemented explicitly, so the cast is needed to reach it,
            // and it keeps this static method from clashing with it by name.
            return ((ZalnoDor.Contracts.IGumballAlignmentService)Instance).SetGumballAlignmentToObject();
        }
#pragma warning restore S4136, CA1724

        private static bool TrySetGumballAlignmentToObjectCore(out string detail)
        {
            detail = null;
            try
            {
                // Try each command macro until one succeeds
                string[] macros = new[]
                {
                    "_-GumballAlignment _Object _Enter",
                    "_-GumballAlignment Object _Enter",
                    "_-Gumball _On _Enter _-GumballAlignment _Object _Enter",
                    "_-Gumball _Alignment _Object _Enter",
                    "_-Gumball _Alignment=_Object _Enter",
                    "_-GumballSettings _Alignment _Object _Enter",
                    "_-GumballSettings _Alignment=_Object _Enter",
                    "_-Gumball _Off _Enter _-Gumball _On _Enter _-Gumball _Alignment _Object _Enter",
                    "_-Gumball _Off _Enter _-Gumball _On _Enter _-GumballSettings _Alignment _Object _Enter"
                };

                // Order matters: the macros are tried top to bottom, and every macro after the
                // first one RunScript accepts is skipped.
                foreach (string macro in macros)
                {
                    if (RhinoApp.RunScript(macro, echo: false))
                    {
                        // The re-apply always queues this first macro form, whichever macro
                        // actually succeeded.
                        ScheduleMacroReapplyOnIdle("_-GumballAlignment _Object _Enter");
                        detail = "Set via Rhino command macro (idle re-apply scheduled).";
                        return true;
                    }
                }

                detail = "Unable to set gumball alignment to Object.";
                LibraryLog.Error(detail);
                return false;
            }
            catch (Exception ex)
            {
                detail = ex.Message;
                LibraryLog.Error(detail);
                return false;
            }
        }

        private static readonly object IdleLock = new object();
        private static bool _idleHandlerRegistered;
        /// <summary>
        /// Number of Idle ticks left that will still run the macro; zero or less makes the next
        /// tick unsubscribe.
        /// </summary>
        private static int _idleApplyAttemptsRemaining;
        private static string _idleApplyLastMacro;

        private static void ScheduleMacroReapplyOnIdle(string macro)
        {
            if (string.IsNullOrWhiteSpace(macro))
            {
                return;
            }

            lock (IdleLock)
            {
                // Math.Max refreshes the count without stacking it: a remaining 1 becomes 3, and a
                // remaining 3 stays 3, so repeated calls never queue more than three re-runs.
                _idleApplyAttemptsRemaining = Math.Max(_idleApplyAttemptsRemaining, 3);
                _idleApplyLastMacro = macro;
                // Keeps a single Idle subscription, so one tick never runs the macro twice.
                if (_idleHandlerRegistered)
                {
                    return;
                }

                RhinoApp.Idle += RhinoAppOnIdle;
                _idleHandlerRegistered = true;
            }
        }

        /// <summary>
        /// Starting from 3, the first three ticks run the macro and leave 2, 1 and 0. The fourth
        /// tick sees 0, unsubscribes and clears the state, so a later schedule can subscribe again.
        /// </summary>
        private static void RhinoAppOnIdle(object sender, EventArgs e)
        {
            string macro;
            lock (IdleLock)
            {
                macro = _idleApplyLastMacro;
                int remaining = _idleApplyAttemptsRemaining;
                if (remaining <= 0 || string.IsNullOrWhiteSpace(macro))
                {
                    RhinoApp.Idle -= RhinoAppOnIdle;
                    _idleHandlerRegistered = false;
                    _idleApplyAttemptsRemaining = 0;
                    _idleApplyLastMacro = null;
                    return;
                }

                _idleApplyAttemptsRemaining = remaining - 1;
            }

            // The script runs after the lock is released, so IdleLock is not held while Rhino
            // executes the command.
            try
            {
                RhinoApp.RunScript(macro, echo: false);
            }
            catch (Exception ex)
            {
                // The attempt was already counted above, so a failing run still uses up one of the
                // remaining tries.
                LibraryLog.BestEffort("Gumball alignment macro reapply failed", ex);
            }
        }
    }
}
