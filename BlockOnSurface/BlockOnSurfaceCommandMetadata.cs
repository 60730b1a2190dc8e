/*
 * Describes one registered command: its name, description, category and the Type that implements
 * it, all fixed at construction, plus an enable flag that callers may change.
 */
using System;

namespace BlockOnSurface {
    /// <summary>
    /// Metadata of a command held by <see cref="BlockOnSurfaceCommandRegistry"/>.
    /// </summary>
    public sealed class BlockOnSurfaceCommandMetadata {
        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Category { get; private set; }
        public Type CommandType { get; private set; }
        public bool IsEnabled { get; set; }

        public BlockOnSurfaceCommandMetadata(string name, string description, string category, Type commandType) {
            Name = name;
            Description = description;
            Category = category;
            CommandType = commandType;
            // New entries start enabled until something clears IsEnabled.
            IsEnabled = true;
        }
    }
}
