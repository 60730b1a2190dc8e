using System;
using System.Collections.Generic;
using System.Linq;
using ZalnoDor.Enhancements;

namespace BlockOnSurface {
    /// <summary>
    /// Registry for BlockOnSurface-specific commands with discovery and metadata support.
    /// Thread-safe singleton pattern.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Commands are stored as <see cref="BlockOnSurfaceCommandMetadata"/> and grouped by category.
    /// </para>
    /// <para>
    /// Commands are registered via <see cref="BlockOnSurfaceCommands.RegisterAll"/>.
    /// </para>
    /// </remarks>
    public sealed class BlockOnSurfaceCommandRegistry {
        /// <summary>
        /// Lazy builds the single instance once, even when the first calls come from several
        /// threads.
        /// </summary>
        private static readonly Lazy<BlockOnSurfaceCommandRegistry> s_instance =
            new Lazy<BlockOnSurfaceCommandRegistry>(() => new BlockOnSurfaceCommandRegistry());

        /// <summary>
        /// Gets the singleton instance of the registry.
        /// </summary>
        public static BlockOnSurfaceCommandRegistry Instance => s_instance.Value;

        private readonly object _syncLock = new object();
        private readonly Dictionary<string, BlockOnSurfaceCommandMetadata> _commands;
        private readonly Dictionary<string, List<BlockOnSurfaceCommandMetadata>> _commandsByCategory;

        private BlockOnSurfaceCommandRegistry() {
            // Both maps compare keys case-insensitively, so "Ten_OrientOnSrf" and
            // "ten_orientonsrf" refer to the same command.
            _commands = new Dictionary<string, BlockOnSurfaceCommandMetadata>(StringComparer.OrdinalIgnoreCase);
            _commandsByCategory = new Dictionary<string, List<BlockOnSurfaceCommandMetadata>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Registers a command with the specified metadata.
        /// </summary>
        /// <param name="name">The command name (case-insensitive).</param>
        /// <param name="description">Command description for help/UI.</param>
        /// <param name="category">Command category for grouping (e.g., "Placement", "Library").</param>
        /// <param name="commandType">The command class type.</param>
        public void Register(string name, string description, string category, Type commandType) {
            // A null or empty name is ignored silently, and no metadata is created.
            if (string.IsNullOrEmpty(name))
                return;

            var metadata = new BlockOnSurfaceCommandMetadata(name, description, category, commandType);

            lock (_syncLock) {
                // Registering an existing name replaces its metadata entirely, which also resets
                // IsEnabled to true.
                _commands[name] = metadata;

                // A command without a category is stored only in _commands. It never appears in
                // GetByCategory or GetCategories.
                if (!string.IsNullOrEmpty(category)) {
                    if (!_commandsByCategory.TryGetValue(category, out var categoryList)) {
                        categoryList = new List<BlockOnSurfaceCommandMetadata>();
                        _commandsByCategory[category] = categoryList;
                    }
                    // Removes an earlier entry with this name before adding, so a repeated
                    // registration does not create a duplicate in the category list.
                    categoryList.RemoveAll(m => m.Name == name);
                    categoryList.Add(metadata);
                }
            }
        }

        /// <summary>
        /// Registers a command with the specified metadata using generic type parameter.
        /// </summary>
        /// <typeparam name="TCommand">The command class type.</typeparam>
        /// <param name="name">The command name (case-insensitive).</param>
        /// <param name="description">Command description for help/UI.</param>
        /// <param name="category">Command category for grouping.</param>
        public void Register<TCommand>(string name, string description, string category = "BlockOnSurface") {
            Register(name, description, category, typeof(TCommand));
        }

        /// <summary>
        /// Gets command metadata by name (case-insensitive lookup).
        /// </summary>
        /// <param name="name">The command name to look up.</param>
        /// <returns>The command metadata, or null if not found.</returns>
        public BlockOnSurfaceCommandMetadata GetCommand(string name) {
            lock (_syncLock) {
                // A null name makes the dictionary throw ArgumentNullException rather than return
                // null.
                return _commands.TryGetValue(name, out var metadata) ? metadata : null;
            }
        }

        /// <summary>
        /// Gets all commands in a specific category.
        /// </summary>
        /// <param name="category">The category to filter by.</param>
        /// <returns>Commands in the specified category.</returns>
        public IEnumerable<BlockOnSurfaceCommandMetadata> GetByCategory(string category) {
            lock (_syncLock) {
                // The copy is taken under the lock, so callers can enumerate it while other
                // threads register or unregister.
                return _commandsByCategory.TryGetValue(category, out var commands)
                    ? new List<BlockOnSurfaceCommandMetadata>(commands)
                    : Enumerable.Empty<BlockOnSurfaceCommandMetadata>();
            }
        }

        /// <summary>
        /// Gets all registered commands.
        /// </summary>
        /// <returns>All command metadata.</returns>
        public IEnumerable<BlockOnSurfaceCommandMetadata> GetAll() {
            lock (_syncLock) {
                return new List<BlockOnSurfaceCommandMetadata>(_commands.Values);
            }
        }

        /// <summary>
        /// Gets only enabled commands.
        /// </summary>
        /// <returns>All enabled command metadata.</returns>
        public IEnumerable<BlockOnSurfaceCommandMetadata> GetEnabled() {
            lock (_syncLock) {
                // ToList runs the filter inside the lock. A deferred Where would only be
                // enumerated after the lock was released.
                return _commands.Values.Where(c => c.IsEnabled).ToList();
            }
        }

        /// <summary>
        /// Checks if a command is registered.
        /// </summary>
        /// <param name="name">The command name to check.</param>
        /// <returns>True if the command is registered.</returns>
        public bool IsRegistered(string name) {
            lock (_syncLock) {
                return _commands.ContainsKey(name);
            }
        }

        /// <summary>
        /// Enables or disables a command.
        /// </summary>
        /// <param name="name">The command name.</param>
        /// <param name="enabled">Whether to enable the command.</param>
        public void SetEnabled(string name, bool enabled) {
            lock (_syncLock) {
                if (_commands.TryGetValue(name, out var metadata)) {
                    // This changes the shared metadata object, so instances already returned by
                    // GetCommand, GetAll or GetByCategory show the new state.
                    metadata.IsEnabled = enabled;
                }
            }
        }

        /// <summary>
        /// Unregisters a command by name.
        /// </summary>
        /// <param name="name">The command name to unregister.</param>
        public void Unregister(string name) {
            lock (_syncLock) {
                if (_commands.TryGetValue(name, out var metadata)) {
                    _commands.Remove(name);

                    // An emptied category list stays in the map, so its name is still returned by
                    // GetCategories.
                    if (!string.IsNullOrEmpty(metadata.Category) &&
                        _commandsByCategory.TryGetValue(metadata.Category, out var categoryList)) {
                        categoryList.RemoveAll(m => m.Name == name);
                    }
                }
            }
        }

        /// <summary>
        /// Clears all registered commands.
        /// </summary>
        public void Clear() {
            lock (_syncLock) {
                _commands.Clear();
                _commandsByCategory.Clear();
            }
        }

        /// <summary>
        /// Gets the count of registered commands.
        /// </summary>
        public int Count {
            get {
                lock (_syncLock) {
                    return _commands.Count;
                }
            }
        }

        /// <summary>
        /// Gets all registered command categories.
        /// </summary>
        /// <returns>All category names.</returns>
        public IEnumerable<string> GetCategories() {
            lock (_syncLock) {
                return new List<string>(_commandsByCategory.Keys);
            }
        }
    }

    /// <summary>
    /// Registration helpers for BlockOnSurface commands.
    /// </summary>
    public static class BlockOnSurfaceCommands {
        /// <summary>
        /// Registers all known BlockOnSurface commands.
        /// </summary>
        public static void RegisterAll() {
            // Registering this name again, in any casing, overwrites this entry.
            BlockOnSurfaceCommandRegistry.Instance.Register("Ten_OrientOnSrf", "Orient blocks on surface with various placement modes", "Placement", typeof(Ten_OrientOnSrfCommand));
        }

        /// <summary>
        /// Unregisters all BlockOnSurface commands.
        /// </summary>
        public static void UnregisterAll() {
            // Clears the entire registry, not only the commands added by RegisterAll.
            BlockOnSurfaceCommandRegistry.Instance.Clear();
        }

        /// <summary>
        /// Gets all registered command names.
        /// </summary>
        /// <returns>All registered command names.</returns>
        public static IEnumerable<string> GetCommandNames() {
            // GetAll returns a snapshot, so the names reflect the registry at call time even
            // though Select is deferred.
            return BlockOnSurfaceCommandRegistry.Instance.GetAll().Select(c => c.Name);
        }
    }

    /// <summary>
    /// Service registration helpers for BlockOnSurface services with DI container.
    /// </summary>
    public static class BlockOnSurfaceServiceRegistration {
        /// <summary>
        /// Registers all BlockOnSurface services with the service container.
        /// </summary>
        public static void RegisterAll() {
            var container = ZalnoDor.Enhancements.ServiceContainer.Instance;

            // Core services
            container.RegisterSingleton<IBlockSizingService>(BlockSizingService.Instance);
            container.RegisterSingleton<IBlockLibraryService>(BlockLibraryService.Instance);
            // BlockPairingService.Instance is built from BlockSizingService.Instance and
            // BlockLibraryService.Instance, so the container hands out the same objects the
            // pairing service uses.
            container.RegisterSingleton<IBlockPairingService>(BlockPairingService.Instance);
            container.RegisterSingleton<IPlacementTransformService>(PlacementTransformService.Instance);
            container.RegisterSingleton<IBlockPlacementService>(BlockPlacementService.Instance);

            // Strategy selector
            container.RegisterSingleton<PlacementStrategySelector>(PlacementStrategies.CreateDefault());

            // Register default hotkeys
            PlacementHotkeys.RegisterDefaults();

            // Register commands
            BlockOnSurfaceCommands.RegisterAll();
        }

        /// <summary>
        /// Unregisters all BlockOnSurface services from the service container.
        /// </summary>
        public static void UnregisterAll() {
            var container = ZalnoDor.Enhancements.ServiceContainer.Instance;

            // Services are removed one by one. Hotkeys and commands are then cleared as a whole,
            // including entries that RegisterAll did not add.
            container.Unregister<IBlockSizingService>();
            container.Unregister<IBlockLibraryService>();
            container.Unregister<IBlockPairingService>();
            container.Unregister<IPlacementTransformService>();
            container.Unregister<IBlockPlacementService>();
            container.Unregister<PlacementStrategySelector>();

            // Clear hotkeys
            HotkeyRegistry.Instance.Clear();

            // Clear commands
            BlockOnSurfaceCommandRegistry.Instance.Clear();
        }
    }
}
