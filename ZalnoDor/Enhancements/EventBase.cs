using System;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Base class for all ZalnoDor events.
    /// </summary>
    public abstract class EventBase
    {
        public DateTime Timestamp { get; private set; }
    
        protected EventBase()
        {
            // Stamped in UTC when the event object is constructed, not when it is published.
            Timestamp = DateTime.UtcNow;
        }
    }
}
