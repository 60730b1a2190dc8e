/*
 * Tracks which caller used which named service and for how long, in a process-wide singleton
 * guarded by one lock. RecordAccess opens a record and updates the per-service counts and callers,
 * the caller-to-services map, and a rolling list of the last 1000 records. CompleteAccess later
 * adds the measured duration to that service's totals. ServiceAccessScope links the two calls
 * around a using block and times the body with a Stopwatch. Stats and name lists come back as
 * copies, but GetRecentAccess returns the stored record objects themselves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Service access record
    /// </summary>
    public sealed class ServiceAccessRecord
    {
        public string ServiceName { get; private set; }
        public string CallerName { get; private set; }
        public DateTime AccessTime { get; private set; }
        /// <summary>
        /// Stays 0 until CompleteAccess sets it.
        /// </summary>
        public long DurationMs { get; set; }

        public ServiceAccessRecord(string serviceName, string callerName)
        {
            ServiceName = serviceName;
            CallerName = callerName;
            AccessTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Service usage statistics
    /// </summary>
    public sealed class ServiceUsageStats
    {
        public string ServiceName { get; private set; }
        public int AccessCount { get; set; }
        public long TotalDurationMs { get; set; }
        public long MinDurationMs { get; set; }
        public long MaxDurationMs { get; set; }
        /// <summary>
        /// Every RecordAccess raises AccessCount, but only completed accesses add to
        /// TotalDurationMs. So two accesses with one completed at 30 ms average 15.
        /// </summary>
        public double AverageDurationMs => AccessCount > 0 ? (double)TotalDurationMs / AccessCount : 0;
        public DateTime FirstAccess { get; set; }
        public DateTime LastAccess { get; set; }
        /// <summary>
        /// The live set is exposed here; GetStats and GetAllStats hand out copies of it.
        /// </summary>
        public HashSet<string> Callers { get; private set; }

        public ServiceUsageStats(string serviceName)
        {
            ServiceName = serviceName;
            Callers = new HashSet<string>();
            // Sentinels so the first completed duration becomes both the minimum and the maximum.
            // Until then the minimum reads long.MaxValue and the maximum reads long.MinValue.
            MinDurationMs = long.MaxValue;
            MaxDurationMs = long.MinValue;
        }
    }

    /// <summary>
    /// Service access tracker for dependency analysis
    /// </summary>
    public sealed class ServiceAccessTracker
    {
        private static readonly Lazy<ServiceAccessTracker> s_instance = 
            new Lazy<ServiceAccessTracker>(() => new ServiceAccessTracker());
        public static ServiceAccessTracker Instance => s_instance.Value;

        private readonly object _syncLock = new object();
        private readonly Dictionary<string, ServiceUsageStats> _stats;
        private readonly Dictionary<string, HashSet<string>> _dependencies;
        /// <summary>
        /// Ordered oldest first and trimmed to _maxRecentRecords.
        /// </summary>
        private readonly List<ServiceAccessRecord> _recentAccess;
        private readonly int _maxRecentRecords;

        private ServiceAccessTracker()
        {
            _stats = new Dictionary<string, ServiceUsageStats>(StringComparer.OrdinalIgnoreCase);
            _dependencies = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            _recentAccess = new List<ServiceAccessRecord>();
            // Fixed cap for _recentAccess; nothing changes it after construction.
            _maxRecentRecords = 1000;
        }

        /// <summary>
        /// Record a service access
        /// </summary>
        public ServiceAccessRecord RecordAccess(string serviceName, string callerName)
        {
            // Built before the lock is taken, so AccessTime is the UTC time of the call rather
            // than the time the lock was acquired.
            var record = new ServiceAccessRecord(serviceName, callerName);
            
            lock (_syncLock)
            {
                // Update stats
                if (!_stats.TryGetValue(serviceName, out var stats))
                {
                    stats = new ServiceUsageStats(serviceName);
                    _stats[serviceName] = stats;
                }
                stats.AccessCount++;
                stats.LastAccess = record.AccessTime;
                // default(DateTime) marks a first access that has never been set, so FirstAccess
                // is set once, on the first record.
                if (stats.FirstAccess == default(DateTime)) stats.FirstAccess = record.AccessTime;
                // A null or empty caller is still counted but listed nowhere. Callers uses the
                // default case-sensitive comparer, so "A" and "a" are two callers here, while the
                // dependency map below treats them as one.
                if (!string.IsNullOrEmpty(callerName)) stats.Callers.Add(callerName);

                // Update dependencies
                if (!string.IsNullOrEmpty(callerName))
                {
                    if (!_dependencies.TryGetValue(callerName, out var deps))
                    {
                        deps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        _dependencies[callerName] = deps;
                    }
                    deps.Add(serviceName);
                }

                // Add to recent
                _recentAccess.Add(record);
                // Drops one oldest record per add, so the list never holds more than 1000 entries.
                if (_recentAccess.Count > _maxRecentRecords)
                {
                    _recentAccess.RemoveAt(0);
                }
            }

            return record;
        }

        /// <summary>
        /// Complete an access record with duration
        /// </summary>
        public void CompleteAccess(ServiceAccessRecord record, long durationMs)
        {
            if (record == null) return;
            
            // The duration is always stored on the record, even when the stats entry below no
            // longer exists.
            record.DurationMs = durationMs;
            
            lock (_syncLock)
            {
                // If Clear ran after RecordAccess, there is no entry, and the duration is kept
                // only on the record.
                if (_stats.TryGetValue(record.ServiceName, out var stats))
                {
                    // Calling CompleteAccess twice with the same record adds its duration twice.
                    stats.TotalDurationMs += durationMs;
                    if (durationMs < stats.MinDurationMs) stats.MinDurationMs = durationMs;
                    if (durationMs > stats.MaxDurationMs) stats.MaxDurationMs = durationMs;
                }
            }
        }

        /// <summary>
        /// Get statistics for a service
        /// </summary>
        public ServiceUsageStats GetStats(string serviceName)
        {
            lock (_syncLock)
            {
                // A snapshot copy, so callers see fixed values and cannot change the live stats.
                return _stats.TryGetValue(serviceName, out var stats) ? Snapshot(stats) : null;
            }
        }

        private static ServiceUsageStats Snapshot(ServiceUsageStats source)
        {
            var copy = new ServiceUsageStats(source.ServiceName)
            {
                AccessCount = source.AccessCount,
                TotalDurationMs = source.TotalDurationMs,
                MinDurationMs = source.MinDurationMs,
                MaxDurationMs = source.MaxDurationMs,
                FirstAccess = source.FirstAccess,
                LastAccess = source.LastAccess
            };
            // Copies the caller names into the new set; the copy also uses the default comparer.
            copy.Callers.UnionWith(source.Callers);
            return copy;
        }

        /// <summary>
        /// Get all statistics
        /// </summary>
        public IEnumerable<ServiceUsageStats> GetAllStats()
        {
            lock (_syncLock)
            {
                // ToList runs every Snapshot while the lock is held; a lazy Select would run after
                // the lock was released.
                return _stats.Values.Select(Snapshot).ToList();
            }
        }

        /// <summary>
        /// Get dependencies of a specific caller
        /// </summary>
        public IEnumerable<string> GetDependencies(string callerName)
        {
            lock (_syncLock)
            {
                // Returns a new list, empty for an unknown caller, so callers never hold the live
                // set.
                return _dependencies.TryGetValue(callerName, out var deps) 
                    ? new List<string>(deps) 
                    : new List<string>();
            }
        }

        /// <summary>
        /// Get callers of a specific service
        /// </summary>
        public IEnumerable<string> GetCallers(string serviceName)
        {
            lock (_syncLock)
            {
                return _stats.TryGetValue(serviceName, out var stats) 
                    ? new List<string>(stats.Callers) 
                    : new List<string>();
            }
        }

        /// <summary>
        /// Get recent access records
        /// </summary>
        public IEnumerable<ServiceAccessRecord> GetRecentAccess(int count = 100)
        {
            lock (_syncLock)
            {
                // Takes the newest count records in oldest-first order. With 1000 stored and count
                // 100, indexes 900 to 999 are returned. A count of 0 or less gives an empty list,
                // and a count larger than the store gives every record.
                var startIndex = Math.Max(0, _recentAccess.Count - count);
                var result = new List<ServiceAccessRecord>();
                for (int i = startIndex; i < _recentAccess.Count; i++)
                {
                    result.Add(_recentAccess[i]);
                }
                return result;
            }
        }

        /// <summary>
        /// Generate dependency report
        /// </summary>
        public string GenerateDependencyReport()
        {
            var report = new System.Text.StringBuilder();
            report.AppendLine("=== Service Access Report ===");
            report.AppendLine();
            
            lock (_syncLock)
            {
                report.AppendLine("Service Usage:");
                foreach (var kvp in _stats)
                {
                    var stats = kvp.Value;
                    // Entries appear in dictionary enumeration order, not sorted, and the average
                    // is formatted to two decimals.
                    report.AppendLine($"  {stats.ServiceName}: {stats.AccessCount} accesses, avg {stats.AverageDurationMs:F2}ms");
                }
                
                report.AppendLine();
                report.AppendLine("Dependencies:");
                foreach (var kvp in _dependencies)
                {
                    // One line for each caller, listing every service it reached.
                    report.AppendLine($"  {kvp.Key} -> {string.Join(", ", kvp.Value)}");
                }
            }
            
            return report.ToString();
        }

        /// <summary>
        /// Clear all tracking data
        /// </summary>
        public void Clear()
        {
            lock (_syncLock)
            {
                // Records already handed out still accept CompleteAccess, but their durations no
                // longer reach any stats.
                _stats.Clear();
                _dependencies.Clear();
                _recentAccess.Clear();
            }
        }
    }

    /// <summary>
    /// Trackable service access scope (using pattern)
    /// </summary>
    public sealed class ServiceAccessScope : IDisposable
    {
        private readonly ServiceAccessRecord _record;
        private readonly Stopwatch _stopwatch;
        /// <summary>
        /// Stops a second Dispose from adding the same duration again.
        /// </summary>
        private bool _disposed;

        public ServiceAccessScope(string serviceName, string callerName)
        {
            // The access is recorded before the timer starts, so the measured time excludes
            // RecordAccess itself.
            _record = ServiceAccessTracker.Instance.RecordAccess(serviceName, callerName);
            _stopwatch = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _stopwatch.Stop();
                // Passes elapsed whole milliseconds, so very short bodies count as 0.
                ServiceAccessTracker.Instance.CompleteAccess(_record, _stopwatch.ElapsedMilliseconds);
                _disposed = true;
            }
        }
    }
}
