using ZalnoDor.Enhancements;
using Rhino.Geometry;

namespace BlockBuilder
{
    /// <summary>
    /// Event published when a panel opens or closes.
    /// </summary>
    public sealed class BlockBuilderPanelStateChangedEvent : EventBase
    {
        /// <summary>
        /// All properties are set once in the constructor with private setters, so an event cannot
        /// change after it is published.
        /// </summary>
        public string PanelId { get; private set; }
        public string PanelName { get; private set; }
        public bool IsOpen { get; private set; }

        public BlockBuilderPanelStateChangedEvent(string panelId, string panelName, bool isOpen)
        {
            PanelId = panelId;
            PanelName = panelName;
            IsOpen = isOpen;
        }
    }

    /// <summary>
    /// Event published when an entry is added to the block builder.
    /// </summary>
    public sealed class BlockBuilderEntryAddedEvent : EventBase
    {
        public string EntryName { get; private set; }
        /// <summary>
        /// The entry type is free-form text, not an enum, so subscribers must match the exact
        /// strings used by publishers.
        /// </summary>
        public string EntryType { get; private set; }

        public BlockBuilderEntryAddedEvent(string entryName, string entryType)
        {
            EntryName = entryName;
            EntryType = entryType;
        }
    }

    /// <summary>
    /// Event published when a block is saved.
    /// </summary>
    public sealed class BlockBuilderBlockSavedEvent : EventBase
    {
        public string BlockName { get; private set; }
        public int ItemCount { get; private set; }
        /// <summary>
        /// Failed saves are published too. Success tells them apart, and ItemCount is recorded
        /// either way.
        /// </summary>
        public bool Success { get; private set; }

        public BlockBuilderBlockSavedEvent(string blockName, int itemCount, bool success)
        {
            BlockName = blockName;
            ItemCount = itemCount;
            Success = success;
        }
    }

    /// <summary>
    /// Event published when a block is loaded for editing.
    /// </summary>
    public sealed class BlockBuilderBlockLoadedEvent : EventBase
    {
        public string BlockName { get; private set; }
        public int ItemCount { get; private set; }
        /// <summary>
        /// Failed loads are published as well, so Success must be checked before using ItemCount.
        /// </summary>
        public bool Success { get; private set; }

        public BlockBuilderBlockLoadedEvent(string blockName, int itemCount, bool success)
        {
            BlockName = blockName;
            ItemCount = itemCount;
            Success = success;
        }
    }
}
