/*
 * Records one undoable change to builder entries, holding either a single GeometryRecord or a list
 * of them.
 */
using System;
using System.Collections.Generic;

namespace BlockBuilder
{
    /// <summary>
    /// Represents an undoable operation on entries.
    /// </summary>
    public sealed class UndoAction
    {
        public UndoActionType Type { get; private set; }
        public GeometryRecord Entry { get; private set; }
        public List<GeometryRecord> Entries { get; private set; }

        /// <summary>
        /// This is the single-entry form and leaves Entries null; the list form does the reverse,
        /// so only one of the two is set.
        /// </summary>
        public UndoAction(UndoActionType type, GeometryRecord entry)
        {
            Type = type;
            Entry = entry;
            Entries = null;
        }

        public UndoAction(UndoActionType type, List<GeometryRecord> entries)
        {
            Type = type;
            Entry = null;
            Entries = entries;
        }
    }
}
