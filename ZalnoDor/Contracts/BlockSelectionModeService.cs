/*
 * Provides one shared object behind IBlockSelectionModeService that forwards each call, with the
 * same arguments, to the static BlockSelectionModeService and returns its result unchanged. It
 * keeps no state besides its lazily created instance, so the static class alone decides how a
 * block count maps to a selection mode and what counts as valid.
 */
using System;
using ZalnoDor.Core;
using ZalnoDor.Services;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Singleton implementation of IBlockSelectionModeService that wraps the static BlockSelectionModeService class.
    /// </summary>
    public sealed class BlockSelectionModeServiceImpl : IBlockSelectionModeService
    {
        /// <summary>
        /// ExecutionAndPublication lets concurrent first reads of Instance still build only one
        /// object.
        /// </summary>
        private static readonly Lazy<BlockSelectionModeServiceImpl> _instance =
            new Lazy<BlockSelectionModeServiceImpl>(() => new BlockSelectionModeServiceImpl(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        public static BlockSelectionModeServiceImpl Instance => _instance.Value;

        /// <summary>
        /// Private, so Instance is the only access point.
        /// </summary>
        private BlockSelectionModeServiceImpl()
        {
        }

        public BlockSelectionMode DetermineSelectionMode(int blockCount)
        {
            return ZalnoDor.Services.BlockSelectionModeService.DetermineSelectionMode(blockCount);
        }

        public int GetRequiredCountForMode(BlockSelectionMode mode)
        {
            return ZalnoDor.Services.BlockSelectionModeService.GetRequiredCountForMode(mode);
        }

        public bool ValidateBlockCount(int blockCount, BlockSelectionMode mode)
        {
            return ZalnoDor.Services.BlockSelectionModeService.ValidateBlockCount(blockCount, mode);
        }

        /// <summary>
        /// The Result&lt;string&gt; from the static method is returned as produced, success or
        /// failure.
        /// </summary>
        public Result<string> ResolveSelectionFailure(int blockCount, BlockSelectionMode mode)
        {
            return ZalnoDor.Services.BlockSelectionModeService.ResolveSelectionFailure(blockCount, mode);
        }

        public string GetModeDescription(BlockSelectionMode mode)
        {
            return ZalnoDor.Services.BlockSelectionModeService.GetModeDescription(mode);
        }

        /// <summary>
        /// Only the block count is passed, so the static method alone chooses the prompt text.
        /// </summary>
        public string BuildSelectionPrompt(int blockCount)
        {
            return ZalnoDor.Services.BlockSelectionModeService.BuildSelectionPrompt(blockCount);
        }
    }
}
