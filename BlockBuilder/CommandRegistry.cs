/*
 * Keeps one shared registry of named commands, guarded by a lock. Each command pairs a handler
 * with an optional can-execute check and is indexed both by name and by category. Registering a
 * name that is already present, compared ignoring case, replaces the stored command and its entry
 * in the new category's list. TryExecute looks a command up by name, checks it, runs it and bumps
 * a metrics counter. The static helper wires panel actions into the shared registry and removes
 * every command again through Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalnoDor.Enhancements;

namespace BlockBuilder
{
    /// <summary>
    /// Information about a registered command.
    /// </summary>
    public sealed class BlockBuilderCommandInfo
    {
        /// <summary>
        /// Gets the command name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the command description.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Gets the command category.
        /// </summary>
        public string Category { get; private set; }

        /// <summary>
        /// Gets the command handler.
        /// </summary>
        public Action Handler { get; private set; }

        /// <summary>
        /// Gets the can-execute check.
        /// </summary>
        public Func<bool> CanExecute { get; private set; }

        /// <summary>
        /// Gets when the command was registered.
        /// </summary>
        public DateTime RegisteredAt { get; private set; }

        /// <summary>
        /// Creates a new command info.
        /// </summary>
        public BlockBuilderCommandInfo(string name, string description, string category,
            Action handler, Func<bool> canExecute = null)
        {
            Name = name;
            Description = description;
            Category = category;
            Handler = handler;
            // A missing check defaults to one that always allows, so Execute and TryExecute can
            // call CanExecute without testing it for null.
            CanExecute = canExecute ?? (() => true);
            // The timestamp is taken when this object is constructed, not when it is added to the
            // registry.
            RegisteredAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Executes the command if allowed.
        /// </summary>
        public void Execute()
        {
            if (CanExecute())
            {
                // A command with a null handler passes the check but does nothing.
                Handler?.Invoke();
            }
        }
    }

    /// <summary>
    /// Registry for BlockBuilder commands with categories.
    /// </summary>
    public sealed class BlockBuilderCommandRegistry
    {
        /// <summary>
        /// Lazy creates the single instance on first access to Instance, and by default only one
        /// thread runs the factory.
        /// </summary>
        private static readonly Lazy<BlockBuilderCommandRegistry> s_instance =
            new Lazy<BlockBuilderCommandRegistry>(() => new BlockBuilderCommandRegistry());

        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        public static BlockBuilderCommandRegistry Instance => s_instance.Value;

        /// <summary>
        /// One lock guards both dictionaries so that readers never see a command in one index and
        /// not in the other halfway through an update.
        /// </summary>
        private readonly object _syncLock = new object();
        private readonly Dictionary<string, BlockBuilderCommandInfo> _commands;
        private readonly Dictionary<string, List<BlockBuilderCommandInfo>> _commandsByCategory;

        private BlockBuilderCommandRegistry()
        {
            // Keys ignore case, so "Undo" and "undo" name the same command and category.
            _commands = new Dictionary<string, BlockBuilderCommandInfo>(StringComparer.OrdinalIgnoreCase);
            _commandsByCategory = new Dictionary<string, List<BlockBuilderCommandInfo>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Registers a command.
        /// </summary>
        public void Register(BlockBuilderCommandInfo command)
        {
            // A null command is ignored and counts nothing.
            if (command == null)
                return;

            lock (_syncLock)
            {
                // The indexer overwrites, so the latest registration under a name wins; a null
                // Name makes the dictionary throw.
                _commands[command.Name] = command;

                // Commands with a null or empty category can be reached by name only and appear in
                // no category list.
                if (!string.IsNullOrEmpty(command.Category))
                {
                    if (!_commandsByCategory.TryGetValue(command.Category, out var commands))
                    {
                        commands = new List<BlockBuilderCommandInfo>();
                        _commandsByCategory[command.Category] = commands;
                    }
                    // Dropping any same-named entry first keeps at most one entry per name in this
                    // list; re-registering "Undo" under "Editing" moves it to the end.
                    commands.RemoveAll(c => c.Name.Equals(command.Name, StringComparison.OrdinalIgnoreCase));
                    commands.Add(command);
                }
            }

            // The counter is bumped outside the lock for every non-null registration, replacements
            // included.
            MetricsCollector.Instance.IncrementCounter("blockbuilder.commands.registered");
        }

        /// <summary>
        /// Registers a simple command.
        /// </summary>
        public void Register(string name, string description, string category, Action handler,
            Func<bool> canExecute = null)
        {
            Register(new BlockBuilderCommandInfo(name, description, category, handler, canExecute));
        }

        /// <summary>
        /// Gets a command by name.
        /// </summary>
        public BlockBuilderCommandInfo GetCommand(string name)
        {
            lock (_syncLock)
            {
                // Unknown names give null; a null name makes TryGetValue throw.
                return _commands.TryGetValue(name, out var info) ? info : null;
            }
        }

        /// <summary>
        /// Executes a command by name.
        /// </summary>
        public bool TryExecute(string name)
        {
            var command = GetCommand(name);
            // This returns false for an unknown name or a refused check. Execute tests CanExecute
            // again, so the check runs twice on each successful call.
            if (command != null && command.CanExecute())
            {
                command.Execute();
                // The counter key uses the name exactly as passed, so "undo" and "Undo" feed
                // separate counters although they run the same command.
                MetricsCollector.Instance.IncrementCounter($"blockbuilder.command.{name}.executed");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets all commands in a category.
        /// </summary>
        public IEnumerable<BlockBuilderCommandInfo> GetCommandsByCategory(string category)
        {
            lock (_syncLock)
            {
                if (_commandsByCategory.TryGetValue(category, out var commands))
                {
                    // A copy is returned so callers can enumerate it while other threads register
                    // or unregister.
                    return new List<BlockBuilderCommandInfo>(commands);
                }
            }
            // An unknown category gives an empty list, never null.
            return new List<BlockBuilderCommandInfo>();
        }

        /// <summary>
        /// Gets all registered commands.
        /// </summary>
        public IEnumerable<BlockBuilderCommandInfo> GetAllCommands()
        {
            lock (_syncLock)
            {
                return new List<BlockBuilderCommandInfo>(_commands.Values);
            }
        }

        /// <summary>
        /// Gets categories.
        /// </summary>
        public IEnumerable<string> GetCategories()
        {
            lock (_syncLock)
            {
                // Unregister leaves emptied lists in place, so a category stays listed after its
                // last command is removed.
                return new List<string>(_commandsByCategory.Keys);
            }
        }

        /// <summary>
        /// Unregisters a command.
        /// </summary>
        public void Unregister(string name)
        {
            lock (_syncLock)
            {
                if (_commands.TryGetValue(name, out var command))
                {
                    // The category list is pruned with the same case-insensitive match used by
                    // Register.
                    _commands.Remove(name);
                    if (!string.IsNullOrEmpty(command.Category) &&
                        _commandsByCategory.TryGetValue(command.Category, out var commands))
                    {
                        commands.RemoveAll(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    }
                }
            }
        }

        /// <summary>
        /// Clears all commands.
        /// </summary>
        public void Clear()
        {
            lock (_syncLock)
            {
                _commands.Clear();
                // Both indexes are emptied under the same lock, so no reader sees one cleared
                // without the other.
                _commandsByCategory.Clear();
            }
        }
    }

    /// <summary>
    /// Builder commands that are available for registration.
    /// </summary>
    public static class BlockBuilderCommands
    {
        /// <summary>
        /// Registers all BlockBuilder commands from a panel.
        /// </summary>
        public static void RegisterAll(BlockBuilderPanel panel)
        {
            // With no panel, nothing is registered and nothing is printed.
            if (panel == null)
                return;

            // Each lambda below captures the panel, so the registry keeps it reachable until these
            // commands are replaced or cleared; calling this again replaces them by name.
            var registry = BlockBuilderCommandRegistry.Instance;

            // Curve Creation
            registry.Register("CreateCircle", "Create a circle curve", "Curve Creation", () => panel.InvokeCreateCircle());
            registry.Register("CreateRectangle", "Create a rectangle curve", "Curve Creation", () => panel.InvokeCreateRectangle());
            registry.Register("CreateLine", "Create a line curve", "Curve Creation", () => panel.InvokeCreateLine());
            registry.Register("CreatePolyline", "Create a polyline curve", "Curve Creation", () => panel.InvokeCreatePolyline());

            // Surface Creation
            registry.Register("PlanarFromCurve", "Create planar surface from curve", "Surface Creation", () => panel.InvokePlanarFromCurve());
            registry.Register("RevolveAroundZ", "Revolve curve around Z axis", "Surface Creation", () => panel.InvokeRevolveAroundZ());
            registry.Register("CapOpenings", "Cap planar openings", "Surface Creation", () => panel.InvokeCapOpenings());

            // Transform
            registry.Register("MirrorYZ", "Mirror about YZ plane", "Transform", () => panel.InvokeMirrorYZ());
            registry.Register("MirrorZX", "Mirror about ZX plane", "Transform", () => panel.InvokeMirrorZX());
            registry.Register("ArrayPolar", "Array polar transformation", "Transform", () => panel.InvokeArrayPolar());

            // Block Operations
            registry.Register("BuildBlock", "Build block from entries", "Block Operations", () => panel.InvokeBuildBlock());
            registry.Register("ClearAll", "Clear all entries", "Block Operations", () => panel.InvokeClearAll());

            // Editing
            registry.Register("Delete", "Delete selected entry", "Editing", () => panel.InvokeDeleteSelected());
            registry.Register("Rename", "Rename selected entry", "Editing", () => panel.InvokeRenameSelected());
            registry.Register("Undo", "Undo last action", "Editing", () => panel.InvokeUndo());
            registry.Register("SelectAll", "Select all entries", "Editing", () => panel.InvokeSelectAll());
            registry.Register("DeselectAll", "Deselect all entries", "Editing", () => panel.InvokeDeselectAll());

            // The figure is not counted. It is the text "15" whenever the registry holds any
            // command, registered here or elsewhere, and "0" otherwise.
            Rhino.RhinoApp.WriteLine("[BlockBuilder] Registered {0} commands", registry.GetAllCommands().Any() ? "15" : "0");
        }

        /// <summary>
        /// Unregisters all BlockBuilder commands.
        /// </summary>
        public static void UnregisterAll()
        {
            // Clear empties the whole shared registry, not only the commands added by RegisterAll.
            BlockBuilderCommandRegistry.Instance.Clear();
        }
    }
}
