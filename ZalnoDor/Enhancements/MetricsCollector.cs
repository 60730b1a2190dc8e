/*
 * Process-wide store for three kinds of named metrics: counters that only add, gauges that keep
 * the last value set, and timing samples from which summary statistics are computed on demand.
 * Counters and gauges live in concurrent dictionaries and take no lock. Each timing list is a
 * plain List guarded by the single _syncLock, which also guards the snapshot history.
 * GetAllMetrics, TakeSnapshot and GenerateReport all read the same stores and compute timing
 * statistics through GetTimingStats. TimingScope feeds RecordTiming from a using block, and Reset
 * or Dispose empties everything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ZalnoDor.Contracts;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Collects and aggregates metrics from command operations.
    /// Thread-safe singleton with memory-bounded aggregation.
    /// </summary>
    public sealed class MetricsCollector : IMetricsCollector, IDisposable
    {
        private static readonly Lazy<MetricsCollector> s_instance =
            new Lazy<MetricsCollector>(() => new MetricsCollector());

        public static MetricsCollector Instance => s_instance.Value;

        private readonly ConcurrentDictionary<string, long> _counters;
        /// <summary>
        /// Each name has a list of samples in insertion order, oldest first. The eviction in
        /// RecordTiming relies on that order, and the list is never sorted in place.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<double>> _timings;
        private readonly ConcurrentDictionary<string, double> _gauges;
        /// <summary>
        /// Holds the snapshots appended by TakeSnapshot, capped at 100 with the oldest dropped
        /// first.
        /// </summary>
        private readonly List<MetricSnapshot> _history;
        /// <summary>
        /// This field is not readonly because Reset moves it forward, which restarts the uptime
        /// that GetUptime measures.
        /// </summary>
        private DateTime _startTime;
        private bool _isDisposed;
        private readonly object _syncLock = new object();

        private MetricsCollector()
        {
            _counters = new ConcurrentDictionary<string, long>();
            _timings = new ConcurrentDictionary<string, List<double>>();
            _gauges = new ConcurrentDictionary<string, double>();
            _history = new List<MetricSnapshot>();
            _startTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Increments a counter by the specified value.
        /// </summary>
        public void IncrementCounter(string name, long value = 1)
        {
            // AddOrUpdate makes the addition atomic per key, and a missing counter starts at
            // value. For example, IncrementCounter("x", 5) on an unknown name stores 5, and a
            // later call with the default adds 1 to make 6. Negative values decrease the counter.
            _counters.AddOrUpdate(name, value, (_, current) => current + value);
        }

        /// <summary>
        /// Increments a counter by 1. Interface implementation.
        /// </summary>
        void IMetricsCollector.IncrementCounter(string name)
        {
            // The explicit interface members forward to the public overload, so both paths update
            // the same counters.
            IncrementCounter(name, 1);
        }

        /// <summary>
        /// Increments a counter by a specific amount. Interface implementation.
        /// </summary>
        void IMetricsCollector.IncrementCounter(string name, long value)
        {
            IncrementCounter(name, value);
        }

        /// <summary>
        /// Starts timing an operation. Returns a scope that records timing on disposal.
        /// </summary>
        public IDisposable StartTiming(string name)
        {
            // The scope captures the start time now and records the elapsed wall-clock time when
            // it is disposed, so the measured work belongs in a using block. A scope that is never
            // disposed records nothing.
            return new TimingScope(this, name);
        }

        /// <summary>
        /// Gets all metrics. Interface implementation.
        /// </summary>
        public IDictionary<string, object> GetAllMetrics()
        {
            var result = new Dictionary<string, object>();

            // Enumerating a ConcurrentDictionary does not throw under concurrent writes, but the
            // values seen may mix states from before and after an update.
            foreach (var kvp in _counters)
            {
                result["counter." + kvp.Key] = kvp.Value;
            }

            foreach (var kvp in _gauges)
            {
                result["gauge." + kvp.Key] = kvp.Value;
            }

            // Only the average and count are exposed for each timing here, under keys such as
            // "timing.cmd.avg" and "timing.cmd.count". Names whose list is empty are skipped
            // because GetTimingStats returns null for them.
            foreach (var kvp in _timings)
            {
                var stats = GetTimingStats(kvp.Key);
                if (stats != null)
                {
                    result[$"timing.{kvp.Key}.avg"] = stats.Avg;
                    result[$"timing.{kvp.Key}.count"] = stats.Count;
                }
            }

            return result;
        }

        /// <summary>
        /// Records a timing measurement.
        /// </summary>
        public void RecordTiming(string name, double milliseconds)
        {
            // GetOrAdd creates the list outside the lock, but every change to the list itself
            // happens inside the lock.
            var list = _timings.GetOrAdd(name, _ => new List<double>());
            lock (_syncLock)
            {
                list.Add(milliseconds);

                // Limit history to last 1000 measurements per metric
                if (list.Count > 1000)
                {
                    // When the 1001st sample is added, the oldest sample at index 0 is dropped,
                    // which keeps exactly 1000. Each RemoveAt(0) shifts all the remaining
                    // elements.
                    list.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Records a timing measurement from TimeSpan.
        /// </summary>
        public void RecordTiming(string name, TimeSpan duration)
        {
            // TotalMilliseconds keeps the fractional part, so 1.5 ms is stored as 1.5.
            RecordTiming(name, duration.TotalMilliseconds);
        }

        /// <summary>
        /// Sets a gauge value.
        /// </summary>
        public void SetGauge(string name, double value)
        {
            _gauges[name] = value;
        }

        /// <summary>
        /// Gets a counter value.
        /// </summary>
        public long GetCounter(string name)
        {
            // An unknown counter reads as 0 rather than throwing, so it looks the same as a
            // counter that was reset.
            return _counters.TryGetValue(name, out var value) ? value : 0L;
        }

        /// <summary>
        /// Gets timing statistics for a metric.
        /// </summary>
        public TimingStats GetTimingStats(string name)
        {
            // Returns null both for names never recorded and for lists that exist but are empty.
            if (!_timings.TryGetValue(name, out var timings))
                return null;

            lock (_syncLock)
            {
                if (timings.Count == 0)
                    return null;

                // The samples are copied before sorting so the stored list stays in arrival order
                // for eviction.
                var sorted = timings.ToArray();
                Array.Sort(sorted);

                int count = sorted.Length;
                double sum = 0;
                for (int i = 0; i < count; i++)
                    sum += sorted[i];

                // Each percentile takes the sample at index count times the fraction, truncated.
                // For samples 30, 10 and 20, the sorted copy is 10, 20, 30, giving Min 10, Max 30
                // and Avg 20. P50 is at index 1 and gives 20, while P95 is at index (int)2.85 = 2
                // and gives 30, as does P99. With one sample, every statistic equals that sample.
                return new TimingStats(
                    count,
                    sorted[0],
                    sorted[count - 1],
                    sum / count,
                    sorted[count / 2],
                    sorted[(int)(count * 0.95)],
                    sorted[(int)(count * 0.99)]);
            }
        }

        /// <summary>
        /// Gets a gauge value.
        /// </summary>
        public double GetGauge(string name)
        {
            // An unknown gauge reads as 0.0.
            return _gauges.TryGetValue(name, out var value) ? value : 0.0;
        }

        /// <summary>
        /// Takes a snapshot of current metrics.
        /// </summary>
        public MetricSnapshot TakeSnapshot()
        {
            var timingStats = new Dictionary<string, TimingStats>();
            foreach (var kvp in _timings)
            {
                var stats = GetTimingStats(kvp.Key);
                if (stats != null)
                {
                    timingStats[kvp.Key] = stats;
                }
            }

            // Counters and gauges are copied into new dictionaries, so the snapshot does not
            // change as recording continues.
            var snapshot = new MetricSnapshot
            {
                Timestamp = DateTime.UtcNow,
                Counters = new Dictionary<string, long>(_counters),
                Gauges = new Dictionary<string, double>(_gauges),
                TimingStats = timingStats
            };

            lock (_syncLock)
            {
                _history.Add(snapshot);

                // Limit snapshot history
                if (_history.Count > 100)
                {
                    _history.RemoveAt(0);
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Gets the time since metrics collection started.
        /// </summary>
        public TimeSpan GetUptime()
        {
            return DateTime.UtcNow - _startTime;
        }

        /// <summary>
        /// Resets all metrics.
        /// </summary>
        public void Reset()
        {
            _counters.Clear();
            _timings.Clear();
            _gauges.Clear();

            lock (_syncLock)
            {
                _history.Clear();
            }

            // Uptime restarts from the moment of the reset, not from first use.
            _startTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Generates a metric report.
        /// </summary>
        public MetricReport GenerateReport()
        {
            var timingStats = new Dictionary<string, TimingStats>();
            foreach (var kvp in _timings)
            {
                var stats = GetTimingStats(kvp.Key);
                if (stats != null)
                {
                    timingStats[kvp.Key] = stats;
                }
            }

            // Unlike TakeSnapshot, this report is not added to the history.
            return new MetricReport
            {
                GeneratedAt = DateTime.UtcNow,
                Uptime = GetUptime(),
                Counters = new Dictionary<string, long>(_counters),
                Gauges = new Dictionary<string, double>(_gauges),
                Timings = timingStats
            };
        }

        public void Dispose()
        {
            // A second call returns early, and the first call clears all metrics through Reset.
            if (_isDisposed) return;

            _isDisposed = true;
            Reset();
        }
    }

    /// <summary>
    /// Timing statistics for a metric.
    /// </summary>
    public sealed class TimingStats
    {
        /// <summary>
        /// Count is the number of samples used, which is at most 1000 per metric because of the cap
        /// in RecordTiming. All values are in milliseconds.
        /// </summary>
        public int Count { get; private set; }
        public double Min { get; private set; }
        public double Max { get; private set; }
        public double Avg { get; private set; }
        public double P50 { get; private set; }
        public double P95 { get; private set; }
        public double P99 { get; private set; }

        public TimingStats(int count, double min, double max, double avg, double p50, double p95, double p99)
        {
            Count = count;
            Min = min;
            Max = max;
            Avg = avg;
            P50 = p50;
            P95 = p95;
            P99 = p99;
        }
    }

    /// <summary>
    /// Snapshot of metrics at a point in time.
    /// </summary>
    public sealed class MetricSnapshot
    {
        /// <summary>
        /// The properties are settable, so TakeSnapshot's object initializer replaces the empty
        /// dictionaries that the constructor creates.
        /// </summary>
        public DateTime Timestamp { get; set; }
        public Dictionary<string, long> Counters { get; set; }
        public Dictionary<string, double> Gauges { get; set; }
        public Dictionary<string, TimingStats> TimingStats { get; set; }

        public MetricSnapshot()
        {
            Counters = new Dictionary<string, long>();
            Gauges = new Dictionary<string, double>();
            TimingStats = new Dictionary<string, TimingStats>();
        }
    }

    /// <summary>
    /// Comprehensive metric report.
    /// </summary>
    public sealed class MetricReport
    {
        public DateTime GeneratedAt { get; set; }
        public TimeSpan Uptime { get; set; }
        public Dictionary<string, long> Counters { get; set; }
        public Dictionary<string, double> Gauges { get; set; }
        public Dictionary<string, TimingStats> Timings { get; set; }

        public MetricReport()
        {
            Counters = new Dictionary<string, long>();
            Gauges = new Dictionary<string, double>();
            Timings = new Dictionary<string, TimingStats>();
        }
    }

    /// <summary>
    /// Scope for timing operations.
    /// </summary>
    internal sealed class TimingScope : IDisposable
    {
        private readonly MetricsCollector _collector;
        private readonly string _name;
        /// <summary>
        /// DateTime.UtcNow is used for both ends, so the measured span follows the wall clock.
        /// </summary>
        private readonly DateTime _start;

        public TimingScope(MetricsCollector collector, string name)
        {
            _collector = collector;
            _name = name;
            _start = DateTime.UtcNow;
        }

        public void Dispose()
        {
            // Each call records another sample, so disposing the scope twice records two samples.
            var elapsed = DateTime.UtcNow - _start;
            _collector.RecordTiming(_name, elapsed);
        }
    }
}
