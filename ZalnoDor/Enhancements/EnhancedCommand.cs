using System;
using System.Diagnostics;
using Rhino;
using Rhino.Commands;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Enhanced command with built-in event publishing and metrics collection.
    /// </summary>
    public abstract class EnhancedCommand : Rhino.Commands.Command
    {
        protected EventHub EventHub => EventHub.Instance;
        protected MetricsCollector Metrics => MetricsCollector.Instance;

        private readonly Stopwatch _executionTimer;

        protected EnhancedCommand()
        {
            // One timer serves every run of this instance. RunCommand restarts it, so time from
            // earlier runs never carries over.
            _executionTimer = new Stopwatch();
        }

        /// <summary>
        /// The command description. Override to provide.
        /// </summary>
        public virtual string Description => null;

        /// <summary>
        /// The command category. Override to provide.
        /// </summary>
        public virtual string Category => "General";

        /// <summary>
        /// Whether this command requires a valid Ten license.
        /// </summary>
        protected virtual bool RequiresLicense => false;

        /// <summary>
        /// Product ID to check for license validation.
        /// </summary>
        protected virtual string LicenseProductId => "TEN";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            _executionTimer.Restart();

            try
            {
                // The license check runs before the "started" counter. A blocked run therefore
                // counts only under license_blocked, records no duration and publishes no
                // CommandExecutedEvent.
                if (RequiresLicense && !ValidateLicenseForExecution())
                {
                    RhinoApp.WriteLine("This command requires a valid license.");
                    Metrics.IncrementCounter($"command.{EnglishName}.license_blocked");
                    return Result.Cancel;
                }

                Metrics.IncrementCounter($"command.{EnglishName}.started");

                var result = ExecuteCommand(doc, mode);

                _executionTimer.Stop();
                // Duration is recorded for every returned result, success or not, but not when
                // ExecuteCommand throws.
                Metrics.RecordTiming($"command.{EnglishName}.duration", _executionTimer.ElapsedMilliseconds);

                if (result == Result.Success)
                {
                    Metrics.IncrementCounter($"command.{EnglishName}.succeeded");
                }
                else
                {
                    Metrics.IncrementCounter($"command.{EnglishName}.failed");
                }

                // The error text is null here even when the result is not Success. Only exceptions
                // carry a message.
                EventHub.Publish(new CommandExecutedEvent(
                    EnglishName,
                    result == Result.Success,
                    null));

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions thrown before "started" land here too, for example from
                // ValidateLicenseForExecution. In that case "error" can be counted without a
                // matching "started".
                _executionTimer.Stop();
                Metrics.IncrementCounter($"command.{EnglishName}.error");

                EventHub.Publish(new CommandExecutedEvent(
                    EnglishName,
                    false,
                    ex.Message));

                RhinoApp.WriteLine($"Error: {ex.Message}");
                return Result.Failure;
            }
        }

        /// <summary>
        /// Override this method to implement command logic.
        /// </summary>
        protected abstract Result ExecuteCommand(RhinoDoc doc, RunMode mode);

        /// <summary>
        /// Validates license before command execution. Override for custom validation.
        /// </summary>
        protected virtual bool ValidateLicenseForExecution()
        {
            // The default accepts everything, so RequiresLicense alone blocks nothing unless this
            // is overridden.
            return true;
        }

        /// <summary>
        /// Records a custom metric for this command.
        /// </summary>
        protected void RecordMetric(string metricName, long value)
        {
            // Custom metrics share the command.{EnglishName}. prefix. Names such as "duration" or
            // "started" merge with the built-in ones.
            Metrics.RecordTiming($"command.{EnglishName}.{metricName}", value);
        }

        /// <summary>
        /// Increments a counter for this command.
        /// </summary>
        protected void IncrementCounter(string counterName)
        {
            Metrics.IncrementCounter($"command.{EnglishName}.{counterName}");
        }
    }
}
