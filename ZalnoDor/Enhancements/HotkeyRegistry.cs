/*
 * Process-wide table of hotkey bindings kept in two maps: one from name to binding, and one from
 * key to the name that currently owns that key. Register and Unregister update both maps under one
 * lock, so a key lookup resolves through its name to the live binding. TryExecute finds a binding
 * by key and runs its handler after the lock has been released. The listing methods return copies
 * of the stored bindings.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Central registry for keyboard hotkey bindings.
    /// Implements IHotkeyRegistry for external use.
    /// </summary>
    public sealed class HotkeyRegistry : ZalnoDor.Contracts.IHotkeyRegistry
    {
        private static readonly Lazy<HotkeyRegistry> s_instance =
            new Lazy<HotkeyRegistry>(() => new HotkeyRegistry());

        public static HotkeyRegistry Instance => s_instance.Value;

        private readonly Dictionary<string, HotkeyBinding> _bindings;
        /// <summary>
        /// A Keys value that carries modifier flags is a different key here from the bare key, so
        /// Ctrl+S and S can map to different bindings.
        /// </summary>
        private readonly Dictionary<Keys, string> _keyToName;
        private readonly object _syncLock = new object();

        private HotkeyRegistry()
        {
            _bindings = new Dictionary<string, HotkeyBinding>();
            _keyToName = new Dictionary<Keys, string>();
        }

        /// <summary>
        /// Registers a hotkey binding.
        /// </summary>
        public void Register(HotkeyBinding binding)
        {
            if (binding == null)
                throw new ArgumentNullException(nameof(binding));

            lock (_syncLock)
            {
                // When a name is registered again, its old key is released only if that key still
                // points to this name. If another binding has since claimed the key, that
                // binding's mapping is left alone.
                if (_bindings.TryGetValue(binding.Name, out var existing)
                    && _keyToName.TryGetValue(existing.Key, out var existingName)
                    && existingName == binding.Name)
                {
                    _keyToName.Remove(existing.Key);
                }
                _bindings[binding.Name] = binding;
                // The key goes to the newest registration. If it was mapped to another name, that
                // binding can still be found through GetBinding but no longer through its key.
                _keyToName[binding.Key] = binding.Name;
            }
        }

        /// <summary>
        /// Unregisters a hotkey binding by name.
        /// </summary>
        public void Unregister(string name)
        {
            lock (_syncLock)
            {
                if (_bindings.TryGetValue(name, out var binding))
                {
                    // This is the same ownership check as in Register, so removing a binding whose
                    // key was taken over does not remove the other binding's key.
                    if (_keyToName.TryGetValue(binding.Key, out var mappedName) && mappedName == name)
                        _keyToName.Remove(binding.Key);
                    _bindings.Remove(name);
                }
            }
        }

        /// <summary>
        /// Gets a hotkey binding by name.
        /// </summary>
        public HotkeyBinding GetBinding(string name)
        {
            lock (_syncLock)
            {
                return _bindings.TryGetValue(name, out var binding) ? binding : null;
            }
        }

        /// <summary>
        /// Gets a hotkey binding by key.
        /// </summary>
        public HotkeyBinding GetBindingByKey(Keys key)
        {
            lock (_syncLock)
            {
                if (_keyToName.TryGetValue(key, out var name))
                {
                    // GetBinding takes the same lock again on this thread, which Monitor locks
                    // allow.
                    return GetBinding(name);
                }
                return null;
            }
        }

        /// <summary>
        /// Attempts to execute a hotkey action.
        /// </summary>
        public bool TryExecute(Keys key)
        {
            // The lookup locks internally and Execute runs afterwards, so a slow handler does not
            // block other threads that use the registry.
            var binding = GetBindingByKey(key);
            if (binding != null)
            {
                ZalnoDor.Core.Logging.LibraryLog.Info($"HotkeyRegistry.TryExecute: Executing binding '{binding.Name}' for key {key}");
                return binding.Execute();
            }
            ZalnoDor.Core.Logging.LibraryLog.DebugLog($"HotkeyRegistry.TryExecute: No binding found for key {key}");
            // A false result covers both an unbound key and a handler that returned false.
            return false;
        }

        /// <summary>
        /// Gets all registered bindings.
        /// </summary>
        public IEnumerable<HotkeyBinding> GetAllBindings()
        {
            lock (_syncLock)
            {
                return new List<HotkeyBinding>(_bindings.Values);
            }
        }

        /// <summary>
        /// Gets bindings by category.
        /// </summary>
        public IEnumerable<HotkeyBinding> GetBindingsByCategory(HotkeyCategory category)
        {
            lock (_syncLock)
            {
                var result = new List<HotkeyBinding>();
                // This is a linear scan over all bindings, and the result follows dictionary
                // enumeration order.
                foreach (var b in _bindings.Values)
                {
                    if (b.Category == category)
                        result.Add(b);
                }
                return result;
            }
        }

        /// <summary>
        /// Checks if a key is registered.
        /// </summary>
        public bool IsKeyRegistered(Keys key)
        {
            lock (_syncLock)
            {
                return _keyToName.ContainsKey(key);
            }
        }

        /// <summary>
        /// Clears all registered bindings.
        /// </summary>
        public void Clear()
        {
            lock (_syncLock)
            {
                _bindings.Clear();
                _keyToName.Clear();
            }
        }
    }
}
