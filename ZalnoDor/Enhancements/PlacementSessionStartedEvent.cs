/*
 * Immutable event payloads for a block placement session: its start, each placed block, each
 * undone placement, each move between pairs, and its completion. Each payload carries only what
 * its constructor receives, plus the UTC timestamp set by EventBase. The properties are get-only,
 * so one subscriber cannot change what others see. Point3d is a Rhino value type, so each stored
 * position is a copy.
 */
using Rhino.Geometry;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Event raised when a block placement session starts.
    /// </summary>
    public sealed class PlacementSessionStartedEvent : EventBase
    {
        public string CommandName { get; }
        public int TotalPairs { get; }
        public bool HasBrep { get; }

        public PlacementSessionStartedEvent(string commandName, int totalPairs, bool hasBrep)
        {
            CommandName = commandName;
            TotalPairs = totalPairs;
            HasBrep = hasBrep;
        }
    }

    /// <summary>
    /// Event raised when a block is placed.
    /// </summary>
    public sealed class BlockPlacedEvent : EventBase
    {
        public string DefinitionName { get; }
        public Point3d Position { get; }
        /// <summary>
        /// Running count of blocks placed in the session, as passed by the publisher.
        /// </summary>
        public int TotalPlaced { get; }

        public BlockPlacedEvent(string definitionName, Point3d position, int totalPlaced)
        {
            DefinitionName = definitionName;
            Position = position;
            TotalPlaced = totalPlaced;
        }
    }

    /// <summary>
    /// Event raised when a block placement is undone.
    /// </summary>
    public sealed class BlockPlacementUndoneEvent : EventBase
    {
        public string DefinitionName { get; }
        public Point3d Position { get; }
        /// <summary>
        /// Number of placements left after the undo, as passed by the caller.
        /// </summary>
        public int RemainingCount { get; }

        public BlockPlacementUndoneEvent(string definitionName, Point3d position, int remainingCount)
        {
            DefinitionName = definitionName;
            Position = position;
            RemainingCount = remainingCount;
        }
    }

    /// <summary>
    /// Event raised when pair navigation changes.
    /// </summary>
    public sealed class PairNavigationChangedEvent : EventBase
    {
        public int PreviousIndex { get; }
        public int CurrentIndex { get; }
        public int TotalPairs { get; }
        /// <summary>
        /// The indices are taken as given, and nothing here checks them against TotalPairs.
        /// </summary>
        public string SizeToken { get; }

        public PairNavigationChangedEvent(int previousIndex, int currentIndex, int totalPairs, string sizeToken)
        {
            PreviousIndex = previousIndex;
            CurrentIndex = currentIndex;
            TotalPairs = totalPairs;
            SizeToken = sizeToken;
        }
    }

    /// <summary>
    /// Event raised when a placement session completes.
    /// </summary>
    public sealed class PlacementSessionCompletedEvent : EventBase
    {
        public string CommandName { get; }
        public int PlacedCount { get; }
        public bool Success { get; }
        /// <summary>
        /// Elapsed time in whole milliseconds, unlike OperationExecutedEvent, which uses a
        /// TimeSpan.
        /// </summary>
        public long DurationMs { get; }

        public PlacementSessionCompletedEvent(string commandName, int placedCount, bool success, long durationMs)
        {
            CommandName = commandName;
            PlacedCount = placedCount;
            Success = success;
            DurationMs = durationMs;
        }
    }
}
