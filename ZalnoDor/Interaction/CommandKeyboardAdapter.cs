using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Rhino;
using ZalnoDor.Core;
using ZalnoDor.Enhancements;

namespace ZalnoDor.Interaction
{
    /// <summary>
    /// Hears the keys Rhino passes to plug-ins (RhinoApp.KeyboardEvent) while a command runs.
    /// A monitored key runs its registry binding if it has one, else raises HotkeyTriggered.
    /// A key pressed while a modifier (Shift/Ctrl/Alt) is held is a Rhino shortcut, not a hotkey.
    /// </summary>
    public sealed class CommandKeyboardAdapter : IDisposable
    {
        private readonly HotkeyRegistry _registry;
        private readonly HashSet<Keys> _monitored = new HashSet<Keys>();
        private readonly HashSet<Keys> _echoSuppressed = new HashSet<Keys>();
        private readonly HashSet<Keys> _heldModifiers = new HashSet<Keys>();
        private bool _listening;

        public CommandKeyboardAdapter(HotkeyRegistry registry, bool suppressLetterAndDigit, bool trackForTextInput)
        {
            _registry = registry;
        }

        public event EventHandler<Keys> HotkeyTriggered;

        /// <summary>Keys not echoed to the command line when heard.</summary>
        public void SuppressEcho(Keys[] keys) => _echoSuppressed.UnionWith(keys ?? new Keys[0]);

        public void StartMonitoring(Keys[] keys)
        {
            _monitored.UnionWith(keys ?? new Keys[0]);
            // Subscribe once; later calls only add keys.
            if (_listening) return;
            RhinoApp.KeyboardEvent += OnKeyboardEvent;
            _listening = true;
        }

        public void StopMonitoring()
        {
            if (_listening) RhinoApp.KeyboardEvent -= OnKeyboardEvent;
            _listening = false;
            _monitored.Clear();
            ResetKeyState();
        }

        /// <summary>Forgets modifiers heard so far (there is no key-up event to release them).</summary>
        public void ResetKeyState() => _heldModifiers.Clear();

        private void OnKeyboardEvent(int key)
        {
            // Masking drops the modifier bits so the code matches plain Keys values in the sets.
            var k = (Keys)key & Keys.KeyCode;
            // Modifiers are only recorded, never run as hotkeys; with no key-up event they stay
            // held until the next key or ResetKeyState.
            if (k == Keys.ShiftKey || k == Keys.ControlKey || k == Keys.Menu)
            {
                _heldModifiers.Add(k);
                return;
            }

            // A modifier applies only to the next non-modifier key: Ctrl then S skips S, and a
            // later S alone fires again.
            bool modified = _heldModifiers.Count > 0;
            _heldModifiers.Clear();
            if (modified || !_monitored.Contains(k)) return;

            if (!_echoSuppressed.Contains(k)) RhinoApp.WriteLine(k.ToString());
            // A registry binding wins; HotkeyTriggered is raised only when none ran.
            if (_registry != null && _registry.TryExecute(k)) return;
            SafeAction.RaiseEvent(HotkeyTriggered, this, k, nameof(HotkeyTriggered));
        }

        public void Dispose() => StopMonitoring();
    }
}
