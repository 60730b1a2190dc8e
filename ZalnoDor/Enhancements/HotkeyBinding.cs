/*
 * Immutable description of one keyboard shortcut: the key, a name and description, a category and
 * priority, a repeat flag, and the callback to run. Execute is the single entry point for running
 * the shortcut, and it reports whether the callback handled the key.
 */
using System;
using System.Windows.Forms;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Represents a keyboard hotkey binding with its associated action.
    /// </summary>
    public sealed class HotkeyBinding
    {
        public Keys Key { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public Func<bool> Handler { get; private set; }
        public HotkeyCategory Category { get; private set; }
        public int Priority { get; private set; }
        public bool AllowRepeat { get; private set; }

        public HotkeyBinding(
            Keys key,
            string name,
            string description,
            Func<bool> handler,
            HotkeyCategory category = HotkeyCategory.Action,
            int priority = 0,
            bool allowRepeat = false)
        {
            Key = key;
            Name = name;
            Description = description;
            Handler = handler;
            Category = category;
            Priority = priority;
            AllowRepeat = allowRepeat;
        }

        /// <summary>
        /// Executes the hotkey action.
        /// </summary>
        public bool Execute()
        {
            // With no handler the binding reports false, as if the key were unhandled; otherwise
            // the handler's own result is returned.
            return Handler != null && Handler();
        }
    }
}
