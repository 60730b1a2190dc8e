/*
 * Keeps named plugins in a process-wide singleton, with a case-insensitive name lookup and a list
 * sorted by descending Priority, both guarded by one lock. InitializeAll walks that list from the
 * highest priority, and ShutdownAll walks it backwards; each logs per-plugin failures and carries
 * on. Once InitializeAll has run, Register, SetEnabled and replacing a plugin start enabled
 * plugins straight away. Every initialize or shutdown the manager performs publishes a
 * PluginLoadedEvent to EventHub, with IsLoaded true or false. PluginBase supplies defaults:
 * enabled on construction, version 1.0.0, priority 0, and a log line for each lifecycle call.
 */
using System;
using System.Collections.Generic;
using ZalnoDor.Core.Logging;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Abstract plugin base class
    /// </summary>
    public abstract class PluginBase : IPlugin
    {
        public abstract string Name { get; }
        public virtual string Version => "1.0.0";
        public virtual string Description => string.Empty;
        public virtual int Priority => 0;
        /// <summary>
        /// Setting this directly only flips the flag; only SetEnabled also calls Initialize or
        /// Shutdown to match.
        /// </summary>
        public bool IsEnabled { get; set; }

        protected PluginBase()
        {
            IsEnabled = true;
        }

        public virtual void Initialize()
        {
            LibraryLog.Info($"Plugin '{Name}' v{Version} initialized");
        }

        public virtual void Shutdown()
        {
            LibraryLog.Info($"Plugin '{Name}' shutdown");
        }
    }

    /// <summary>
    /// Plugin loaded event
    /// </summary>
    public sealed class PluginLoadedEvent : EventBase
    {
        public IPlugin Plugin { get; private set; }
        public bool IsLoaded { get; private set; }

        public PluginLoadedEvent(IPlugin plugin, bool isLoaded)
        {
            Plugin = plugin;
            IsLoaded = isLoaded;
        }
    }

    /// <summary>
    /// Plugin manager singleton for extensibility
    /// </summary>
    public sealed class PluginManager
    {
        /// <summary>
        /// Lazy creates one thread-safe instance on the first access to Instance.
        /// </summary>
        private static readonly Lazy<PluginManager> s_instance = 
            new Lazy<PluginManager>(() => new PluginManager());
        public static PluginManager Instance => s_instance.Value;

        private readonly object _syncLock = new object();
        private readonly Dictionary<string, IPlugin> _plugins;
        /// <summary>
        /// Holds the same plugins as _plugins, ordered highest Priority first; Register re-sorts it
        /// after every add.
        /// </summary>
        private readonly List<IPlugin> _sortedPlugins;
        /// <summary>
        /// True between InitializeAll and ShutdownAll. It decides whether Register and SetEnabled
        /// act on a plugin immediately.
        /// </summary>
        private bool _isInitialized;

        private PluginManager()
        {
            _plugins = new Dictionary<string, IPlugin>(StringComparer.OrdinalIgnoreCase);
            _sortedPlugins = new List<IPlugin>();
        }

        /// <summary>
        /// Register a plugin
        /// </summary>
        public void Register(IPlugin plugin)
        {
            if (plugin == null) throw new ArgumentNullException("plugin");

            lock (_syncLock)
            {
                // A plugin whose name matches ignoring case is replaced. The old instance is taken
                // out of the sorted list, and no Shutdown call is made on it here.
                if (_plugins.TryGetValue(plugin.Name, out var existing))
                {
                    _sortedPlugins.Remove(existing);
                }
                _plugins[plugin.Name] = plugin;
                _sortedPlugins.Add(plugin);
                // Sorts in descending order, so priorities 5, 0 and 10 end up as 10, 5, 0.
                // List.Sort is not stable, so plugins with equal priority may not keep their
                // registration order.
                _sortedPlugins.Sort((a, b) => b.Priority.CompareTo(a.Priority));

                // For late registration after InitializeAll, an enabled plugin starts here. Unlike
                // in InitializeAll, an exception from Initialize reaches the caller.
                if (_isInitialized && plugin.IsEnabled)
                {
                    plugin.Initialize();
                    EventHub.Instance.Publish(new PluginLoadedEvent(plugin, true));
                }
            }
        }

        /// <summary>
        /// Unregister a plugin
        /// </summary>
        public void Unregister(string name)
        {
            lock (_syncLock)
            {
                if (_plugins.TryGetValue(name, out var plugin))
                {
                    // Called even when the plugin is disabled or the manager was never
                    // initialized. If Shutdown throws, the plugin stays registered and no event is
                    // published.
                    plugin.Shutdown();
                    _plugins.Remove(name);
                    _sortedPlugins.Remove(plugin);
                    EventHub.Instance.Publish(new PluginLoadedEvent(plugin, false));
                }
            }
        }

        /// <summary>
        /// Get a plugin by name
        /// </summary>
        public IPlugin GetPlugin(string name)
        {
            lock (_syncLock)
            {
                return _plugins.TryGetValue(name, out var plugin) ? plugin : null;
            }
        }

        /// <summary>
        /// Get a plugin by type
        /// </summary>
        public T GetPlugin<T>(string name) where T : class, IPlugin
        {
            // Returns null both when the name is unknown and when the plugin is not a T.
            return GetPlugin(name) as T;
        }

        /// <summary>
        /// Get all plugins of a specific type, sorted by priority
        /// </summary>
        public IEnumerable<T> GetPlugins<T>() where T : class, IPlugin
        {
            lock (_syncLock)
            {
                // Built inside the lock as a new list in priority order, so callers can enumerate
                // it without holding the lock.
                var result = new List<T>();
                foreach (var p in _sortedPlugins)
                {
                    if (p is T t) result.Add(t);
                }
                return result;
            }
        }

        /// <summary>
        /// Get all registered plugins
        /// </summary>
        public IEnumerable<IPlugin> GetAllPlugins()
        {
            lock (_syncLock)
            {
                return new List<IPlugin>(_sortedPlugins);
            }
        }

        /// <summary>
        /// Initialize all enabled plugins
        /// </summary>
        public void InitializeAll()
        {
            lock (_syncLock)
            {
                // Repeat calls do nothing until ShutdownAll clears the flag.
                if (_isInitialized) return;
                
                foreach (var plugin in _sortedPlugins)
                {
                    if (plugin.IsEnabled)
                    {
                        try
                        {
                            plugin.Initialize();
                            EventHub.Instance.Publish(new PluginLoadedEvent(plugin, true));
                        }
                        catch (Exception ex)
                        {
                            // A plugin that fails is logged and skipped, with no loaded event. The
                            // flag below is still set.
                            LibraryLog.Error($"Failed to initialize plugin '{plugin.Name}': {ex.Message}");
                        }
                    }
                }
                _isInitialized = true;
            }
        }

        /// <summary>
        /// Shutdown all plugins
        /// </summary>
        public void ShutdownAll()
        {
            lock (_syncLock)
            {
                if (!_isInitialized) return;

                // Runs in the reverse of initialize order, so the highest-priority plugin shuts
                // down last.
                for (int i = _sortedPlugins.Count - 1; i >= 0; i--)
                {
                    var plugin = _sortedPlugins[i];
                    if (!plugin.IsEnabled) continue;
                    try
                    {
                        plugin.Shutdown();
                        EventHub.Instance.Publish(new PluginLoadedEvent(plugin, false));
                    }
                    catch (Exception ex)
                    {
                        LibraryLog.Error($"Failed to shutdown plugin '{plugin.Name}': {ex.Message}");
                    }
                }
                // Reset so that a later InitializeAll starts the enabled plugins again.
                _isInitialized = false;
            }
        }

        /// <summary>
        /// Enable or disable a plugin
        /// </summary>
        public void SetEnabled(string name, bool enabled)
        {
            lock (_syncLock)
            {
                if (_plugins.TryGetValue(name, out var plugin))
                {
                    // The old value is compared with the new one, so only a real change triggers
                    // Initialize or Shutdown. Before InitializeAll, only the flag changes.
                    var wasEnabled = plugin.IsEnabled;
                    plugin.IsEnabled = enabled;
                    
                    if (_isInitialized)
                    {
                        if (enabled && !wasEnabled)
                        {
                            plugin.Initialize();
                            EventHub.Instance.Publish(new PluginLoadedEvent(plugin, true));
                        }
                        else if (!enabled && wasEnabled)
                        {
                            plugin.Shutdown();
                            EventHub.Instance.Publish(new PluginLoadedEvent(plugin, false));
                        }
                    }
                }
            }
        }
    }
}
