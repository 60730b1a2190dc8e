using System;
using ZalnoDor.Contracts;
using ZalnoDor.Core;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Service for determining block selection modes based on block count.
    /// Active path is wrapper-only: UI handlers should flow through <see cref="Contracts.IBlockSelectionModeService"/>.
    /// No global instance creation inside this class.
    /// </summary>
    public static class BlockSelectionModeService
    {
        /// <summary>
        /// Gets the singleton instance for global state management.
        /// Callers should use this rather than creating new instances.
        /// </summary>
        public static IBlockSelectionModeService Service => BlockSelectionModeServiceImpl.Instance;
    
        /// <summary>
        /// Determines the appropriate selection mode based on the number of selected blocks.
        /// </summary>
        /// <param name="blockCount">Number of block instances selected</param>
        /// <returns>The appropriate selection mode</returns>
        public static BlockSelectionMode DetermineSelectionMode(int blockCount)
        {
            // Zero and negative counts also map to Single.
            if (blockCount <= 1)
                return BlockSelectionMode.Single;

            if (blockCount == 2)
                return BlockSelectionMode.Pair;

            return BlockSelectionMode.Multi;
        }

        /// <summary>
        /// Gets the required block count for a given selection mode.
        /// </summary>
        public static int GetRequiredCountForMode(BlockSelectionMode mode)
        {
            // Multi and any unrecognized value both require three blocks.
            switch (mode)
            {
                case BlockSelectionMode.Single:
                    return 1;
                case BlockSelectionMode.Pair:
                    return 2;
                case BlockSelectionMode.Multi:
                default:
                    return 3;
            }
        }

        /// <summary>
        /// Validates whether the given block count is sufficient for the specified mode.
        /// </summary>
        public static bool ValidateBlockCount(int blockCount, BlockSelectionMode mode)
        {
            var requiredCount = GetRequiredCountForMode(mode);
            // Larger counts pass. For example, 5 blocks satisfy Pair, which needs 2.
            return blockCount >= requiredCount;
        }

        /// <summary>
        /// Resolves an explicit validation/parsing failure message for UI surfaces.
        /// </summary>
        public static Result<string> ResolveSelectionFailure(int blockCount, BlockSelectionMode mode)
        {
            // Checked before the mode requirement, so an empty selection gets this message even in
            // Single mode.
            if (blockCount <= 0)
            {
                return Result<string>.Fail("No block instances selected");
            }

            var requiredCount = GetRequiredCountForMode(mode);
            if (blockCount < requiredCount)
            {
                // For example, Multi with 2 blocks gives "requires at least 3 block(s), but only 2
                // selected".
                return Result<string>.Fail(
                    $"Selection requires at least {requiredCount} block(s), but only {blockCount} selected");
            }

            // Reached when the count meets the requirement. The result is still a failure, because
            // this method only produces failure messages.
            return Result<string>.Fail("Unknown selection error");
        }

        /// <summary>
        /// Gets a descriptive string for the selection mode.
        /// </summary>
        public static string GetModeDescription(BlockSelectionMode mode)
        {
            switch (mode)
            {
                case BlockSelectionMode.Single:
                    return "Single block placement";
                case BlockSelectionMode.Pair:
                    return "Block pair placement";
                case BlockSelectionMode.Multi:
                    return "Multiple block pairs placement";
                default:
                    return "Unknown mode";
            }
        }

        /// <summary>
        /// Builds a selection prompt based on current state.
        /// </summary>
        public static string BuildSelectionPrompt(int blockCount)
        {
            // Only exactly 0 gets the generic prompt. Negative counts fall through and are
            // described as Single.
            if (blockCount == 0)
            {
                return "Select block instances (1 for single, 2 for pair, 3+ for multi)";
            }

            var mode = DetermineSelectionMode(blockCount);
            // For example, 4 gives "Selected 4 block(s) - Multiple block pairs placement. Press
            // Enter...".
            return $"Selected {blockCount} block(s) - {GetModeDescription(mode)}. Press Enter to confirm or continue selecting";
        }
    }
}
