/*
 * IsProcessRunning and ClearCache share one cache dictionary and lock on it, so lookups, refreshes
 * and clears never interleave. A slow process query therefore holds up every other caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ZalnoDor.Core.IO
{
    /// <summary>
    /// Answers whether a process id is alive, caching each answer for a few seconds or until <see cref="ClearCache"/>.
    /// </summary>
    public static class ProcessHelper
    {
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(5);
        private static readonly Dictionary<int, (bool Running, DateTime CheckedUtc)> Cache = new Dictionary<int, (bool, DateTime)>();

        public static bool IsProcessRunning(int processId)
        {
            lock (Cache)
            {
                // An answer under 5 s old is returned without querying; one checked 3 s ago is
                // reused for 2 s more.
                if (Cache.TryGetValue(processId, out var cached) && DateTime.UtcNow - cached.CheckedUtc < CacheLifetime)
                    return cached.Running;

                bool running;
                try
                {
                    using var process = Process.GetProcessById(processId);
                    running = !process.HasExited;
                }
                catch (Exception)
                {
                    // Any failure, including no process having that id, is cached as not running
                    // for the same 5 s.
                    running = false;
                }

                // Entries are overwritten and are removed only by ClearCache.
                Cache[processId] = (running, DateTime.UtcNow);
                return running;
            }
        }

        public static void ClearCache()
        {
            lock (Cache)
            {
                Cache.Clear();
            }
        }
    }
}
