/*
 * Keeps one process-wide catalogue of command metadata, indexed both by name and by category, and
 * both lookups ignore case. Register builds a CommandMetadata and keeps the two dictionaries
 * consistent: it pulls any earlier entry for the same name out of its old category list before
 * adding the new one, and Unregister and Clear undo that work. Every read and write takes the same
 * lock. Reads that return lists hand back copies, so callers can enumerate them while other
 * threads register.
 */
using System;
using System.Collections.Generic;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Registry for command metadata discovery.
    /// </summary>
    public sealed class CommandRegistry
    {
        /// <summary>
        /// Lazy in its default mode creates the single instance once, on first use of Instance,
        /// even when several threads make that first access at the same time.
        /// </summary>
        private static readonly Lazy<CommandRegistry> s_instance =
            new Lazy<CommandRegistry>(() => new CommandRegistry());

        public static CommandRegistry Instance => s_instance.Value;

        private readonly Dictionary<string, CommandMetadata> _commands;
        /// <summary>
        /// Each list holds the same metadata objects that _commands stores. CommandMetadata does
        /// not override Equals, so removing an entry from a list depends on reference equality with
        /// the current entry.
        /// </summary>
        private readonly Dictionary<string, List<CommandMetadata>> _commandsByCategory;
        private readonly object _syncLock = new object();

        private CommandRegistry()
        {
            _commands = new Dictionary<string, CommandMetadata>(StringComparer.OrdinalIgnoreCase);
            _commandsByCategory = new Dictionary<string, List<CommandMetadata>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Registers a command type for discovery.
        /// </summary>
        public void Register(string name, string description, string category, Type commandType)
        {
            // An empty name is rejected with the same ArgumentNullException as a null one.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            var metadata = new CommandMetadata(name, description, category, commandType);

            lock (_syncLock)
            {
                // Registering a name again replaces its entry, and the previous metadata is first
                // removed from its category list so it is not listed twice. For example,
                // registering "Move" under "Edit" and then under "Tools" leaves "Edit" without it
                // and "Tools" holding only the new entry. A category list emptied this way keeps
                // its key.
                if (_commands.TryGetValue(name, out var existing) &&
                    !string.IsNullOrEmpty(existing.Category) &&
                    _commandsByCategory.TryGetValue(existing.Category, out var oldCommands))
                {
                    oldCommands.Remove(existing);
                }

                _commands[name] = metadata;

                // Commands with a null or empty category are stored by name only and never appear
                // in GetCommandsByCategory.
                if (!string.IsNullOrEmpty(category))
                {
                    if (!_commandsByCategory.TryGetValue(category, out var commands))
                    {
                        commands = new List<CommandMetadata>();
                        _commandsByCategory[category] = commands;
                    }
                    commands.Add(metadata);
                }
            }
        }

        /// <summary>
        /// Registers a command type using Rhino's command metadata.
        /// </summary>
        public void Register<TCommand>() where TCommand : EnhancedCommand, new()
        {
            // An instance is constructed only to read its name, description and category. A null
            // description becomes an empty string, and a null category becomes "General".
            var cmd = new TCommand();
            Register(cmd.EnglishName, cmd.Description ?? string.Empty, cmd.Category ?? "General", typeof(TCommand));
        }

        /// <summary>
        /// Gets metadata for a command by name.
        /// </summary>
        public CommandMetadata GetCommand(string name)
        {
            lock (_syncLock)
            {
                return _commands.TryGetValue(name, out var cmd) ? cmd : null;
            }
        }

        /// <summary>
        /// Gets all commands in a category.
        /// </summary>
        public IEnumerable<CommandMetadata> GetCommandsByCategory(string category)
        {
            lock (_syncLock)
            {
                if (_commandsByCategory.TryGetValue(category, out var commands))
                {
                    // Returns a copy, so later registrations don't change a list the caller
                    // already holds. An unknown category gives an empty list, not null.
                    return new List<CommandMetadata>(commands);
                }
                return new List<CommandMetadata>();
            }
        }

        /// <summary>
        /// Gets all registered commands.
        /// </summary>
        public IEnumerable<CommandMetadata> GetAllCommands()
        {
            lock (_syncLock)
            {
                return new List<CommandMetadata>(_commands.Values);
            }
        }

        /// <summary>
        /// Checks if a command is registered.
        /// </summary>
        public bool IsRegistered(string name)
        {
            lock (_syncLock)
            {
                return _commands.ContainsKey(name);
            }
        }

        /// <summary>
        /// Unregisters a command.
        /// </summary>
        public void Unregister(string name)
        {
            lock (_syncLock)
            {
                // Unknown names are ignored.
                if (_commands.TryGetValue(name, out var metadata))
                {
                    _commands.Remove(name);

                    if (!string.IsNullOrEmpty(metadata.Category) &&
                        _commandsByCategory.TryGetValue(metadata.Category, out var categoryCommands))
                    {
                        categoryCommands.RemoveAll(m => m.Name == name);
                    }
                }
            }
        }

        /// <summary>
        /// Clears all registered commands.
        /// </summary>
        public void Clear()
        {
            lock (_syncLock)
            {
                _commands.Clear();
                _commandsByCategory.Clear();
            }
        }
    }

    /// <summary>
    /// Metadata for a registered command.
    /// </summary>
    public sealed class CommandMetadata
    {
        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Category { get; private set; }
        public Type CommandType { get; private set; }
        public DateTime RegisteredAt { get; private set; }

        public CommandMetadata(string name, string description, string category, Type commandType)
        {
            Name = name;
            Description = description;
            Category = category;
            CommandType = commandType;
            // The time is taken in UTC when the metadata is built, so registering a name again
            // gives the new entry a fresh time.
            RegisteredAt = DateTime.UtcNow;
        }
    }
}
