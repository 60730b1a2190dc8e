/*
 * Two immutable event payloads that describe the outcome of a finished unit of work. One is for a
 * named command and carries an optional error text; the other is for a categorized operation and
 * carries its measured duration. Both inherit a UTC creation timestamp from EventBase. Their
 * setters are private, so each value is fixed once the object is constructed.
 */
using System;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Event data for command execution.
    /// </summary>
    public sealed class CommandExecutedEvent : EventBase
    {
        public string CommandName { get; private set; }
        public bool Success { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// The error parameter defaults to null, so a successful result needs only a name and a
        /// flag.
        /// </summary>
        public CommandExecutedEvent(string commandName, bool success, string error = null)
        {
            CommandName = commandName;
            Success = success;
            ErrorMessage = error;
        }
    }

    /// <summary>
    /// Event data for operation completion.
    /// </summary>
    public sealed class OperationExecutedEvent : EventBase
    {
        public string OperationName { get; private set; }
        public string Category { get; private set; }
        public bool Success { get; private set; }
        public TimeSpan Duration { get; private set; }

        public OperationExecutedEvent(string name, string category, bool success, TimeSpan duration)
        {
            OperationName = name;
            Category = category;
            Success = success;
            Duration = duration;
        }
    }
}
