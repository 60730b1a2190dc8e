/*
 * Runs an action up to a given number of attempts, logging each failure and sleeping on the
 * calling thread between attempts.
 */
using System;
using System.Threading;
using ZalnoDor.Core.Logging;

namespace ZalnoDor.Core.IO
{
    /// <summary>
    /// Retries registry operations that can fail transiently (key in use by another process).
    /// </summary>
    public static class RegistryHelper
    {
        public static bool RetryOperation(Action operation, int maxRetries, int retryDelayMs)
        {
            // maxRetries counts total attempts, and a value of 0 or less returns false without
            // calling the action; 3 attempts at 100 ms sleep at most 200 ms, with no sleep after
            // the last failure.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    operation();
                    return true;
                }
                catch (Exception ex)
                {
                    LibraryLog.Verbose($"Registry operation failed (attempt {attempt}/{maxRetries}): {ex.Message}");
                    if (attempt < maxRetries)
                        Thread.Sleep(retryDelayMs);
                }
            }

            // Reached only when every attempt threw; the exceptions are logged, not rethrown.
            return false;
        }
    }
}
