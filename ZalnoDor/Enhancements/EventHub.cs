/*
 * Declares the event hub, whose Publish writes each event's type name and round-trip ("O")
 * timestamp to the verbose log. Alongside it are the hotkey category enum and the validator,
 * plug-in and preview strategy contracts.
 */
using ZalnoDor.Core.Logging;

namespace ZalnoDor.Enhancements
{
    /// <summary>Publishes the library's events; with no subscribers they go to the log.</summary>
    public sealed class EventHub
    {
        public static EventHub Instance { get; } = new EventHub();

        public void Publish<T>(T evt) where T : EventBase
        {
            // A null event is dropped without logging.
            if (evt != null)
            {
                LibraryLog.Verbose($"Event {evt.GetType().Name} at {evt.Timestamp:O}");
            }
        }
    }

    public enum HotkeyCategory
    {
        Action,
        Navigation,
        Create,
        Selection,
        Advanced
    }

    public interface IValidator<T>
    {
        ValidationResult Validate(T input);
    }
}

namespace ZalnoDor.Enhancements
{
    public interface IPlugin
    {
        string Name { get; }
        int Priority { get; }
        bool IsEnabled { get; set; }
        void Initialize();
        void Shutdown();
    }

    public interface IPreviewStrategy { }
}
