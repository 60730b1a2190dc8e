using System;
using System.Collections.Generic;
using Rhino.Input;
using Rhino.Input.Custom;
using ZalnoDor.Contracts;
using ZalnoDor.Core;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Implementation service for block size option handling.
    /// Active path is wrapper-only: UI handlers should flow through legacy <see cref="BlockSizeOptionService"/>.
    /// </summary>
    public sealed class BlockSizeOptionServiceImpl : IBlockSizeOptionService
    {
        /// <summary>
        /// Lazy creates the singleton on first access and is thread-safe in its default mode.
        /// </summary>
        private static readonly Lazy<BlockSizeOptionServiceImpl> _instance =
            new Lazy<BlockSizeOptionServiceImpl>(() => new BlockSizeOptionServiceImpl());

        /// <summary>
        /// Label order must follow the numeric values of SizeOption, because the enum is cast to a
        /// list index and back.
        /// </summary>
        private static readonly string[] SizeOptionLabels =
        {
            "First",
            "Second",
            "Average",
            "Minimum",
            "Maximum"
        };

        /// <summary>
        /// Gets the singleton instance of the block size option service.
        /// </summary>
        public static IBlockSizeOptionService Instance => _instance.Value;

        private BlockSizeOptionServiceImpl()
        {
        }

        /// <summary>
        /// Shows the size option dialog for library block selection.
        /// </summary>
        /// <param name="initialOption">Initial size option</param>
        /// <param name="selectedOption">Selected size option (output)</param>
        /// <returns>True if option was confirmed, false if cancelled</returns>
        public bool TryShowSizeOptionDialog(SizeOption initialOption, out SizeOption selectedOption)
        {
            // Initialize output with default option since C# requires out params
            // to be set before any exit path (the scope extends throughout the method).
            // Early returns (cancelled/context-lost) use this initialized value.
            selectedOption = initialOption;

            // Create command-line option prompt using Rhino's GetOption
            using (var getOption = new GetOption())
            {
                getOption.SetCommandPrompt("Select size option for library block");
                // Enter on an empty prompt returns GetResult.Nothing, which confirms the current
                // option.
                getOption.AcceptNothing(true);
                int currentOptionIndex = (int)initialOption;

                int sizeOptionIndex = getOption.AddOptionList(
                    "Size",
                    SizeOptionLabels,
                    currentOptionIndex);

                // Picking a list entry only updates the choice and prompts again. Only Enter,
                // success, cancel or failure leave the loop.
                while (true)
                {
                    var getResult = getOption.Get();
                    if (getResult == GetResult.Option)
                    {
                        if (getOption.OptionIndex() == sizeOptionIndex)
                        {
                            // A null option keeps the current index, and out-of-range indices are
                            // ignored.
                            int selectedListIndex = getOption.Option()?.CurrentListOptionIndex ?? currentOptionIndex;
                            if (selectedListIndex >= 0 && selectedListIndex < SizeOptionLabels.Length)
                            {
                                currentOptionIndex = selectedListIndex;
                                selectedOption = (SizeOption)currentOptionIndex;
                            }
                        }

                        continue;
                    }

                    if (getResult == GetResult.Nothing)
                    {
                        // Enter pressed - use current option
                        selectedOption = (SizeOption)currentOptionIndex;
                        return true;
                    }

                    // On a false return, selectedOption holds the last option picked in this loop,
                    // or initialOption if none was picked.
                    var commandResult = getOption.CommandResult();
                    if (commandResult == Rhino.Commands.Result.Success)
                    {
                        selectedOption = (SizeOption)currentOptionIndex;
                        return true;
                    }
                    else if (commandResult == Rhino.Commands.Result.Cancel)
                    {
                        // User cancelled
                        return false;
                    }
                    else
                    {
                        // Context lost or failed
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the required block count for a given selection mode.
        /// </summary>
        /// <param name="mode">Selection mode</param>
        /// <returns>Required block count</returns>
        public int GetRequiredCountForMode(BlockSelectionMode mode)
        {
            // Multi mode asks for at least three blocks. Unknown modes fall back to one.
            switch (mode)
            {
                case BlockSelectionMode.Single:
                    return 1;
                case BlockSelectionMode.Pair:
                    return 2;
                case BlockSelectionMode.Multi:
                    return 3;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Builds a descriptive string for symbols selection.
        /// </summary>
        /// <param name="sizeOption">Size option to display</param>
        /// <param name="modeOverride">Block mode override</param>
        /// <param name="autoCamera">AutoCam flag</param>
        /// <returns>Selection prompt string</returns>
        public string BuildSelectionPrompt(SizeOption sizeOption, BlockSelectionMode? modeOverride, bool autoCamera)
        {
            // Size always comes first. Example: Size=Average, Pair mode and AutoCam give "Select
            // block instances (Size=Average, Mode=Pair, AutoCam=ON)".
            var parts = new List<string>
            {
                $"Size={sizeOption}"
            };

            if (modeOverride.HasValue)
            {
                parts.Add($"Mode={modeOverride.Value}");
            }

            if (autoCamera)
            {
                parts.Add("AutoCam=ON");
            }

            return $"Select block instances ({string.Join(", ", parts)})";
        }
    }

    /// <summary>
    /// Service wrapper for block size option handling.
    /// Active path is wrapper-only: UI handlers should flow through <see cref="Contracts.IBlockSizeOptionService"/>.
    /// </summary>
    public static class BlockSizeOptionService
    {
        /// <summary>
        /// Gets the service instance.
        /// </summary>
        public static IBlockSizeOptionService Service => BlockSizeOptionServiceImpl.Instance;

        /// <summary>
        /// Shows the size option dialog for library block selection.
        /// </summary>
        public static bool TryShowSizeOptionDialog(SizeOption initialOption, out SizeOption selectedOption)
        {
            // All three wrappers delegate to the same singleton, so they behave exactly as the
            // implementation does.
            return BlockSizeOptionServiceImpl.Instance.TryShowSizeOptionDialog(initialOption, out selectedOption);
        }

        /// <summary>
        /// Gets the required block count for a given selection mode.
        /// </summary>
        public static int GetRequiredCountForMode(BlockSelectionMode mode)
        {
            return BlockSizeOptionServiceImpl.Instance.GetRequiredCountForMode(mode);
        }

        /// <summary>
        /// Builds a descriptive string for symbols selection.
        /// </summary>
        public static string BuildSelectionPrompt(SizeOption sizeOption, BlockSelectionMode? modeOverride, bool autoCamera)
        {
            return BlockSizeOptionServiceImpl.Instance.BuildSelectionPrompt(sizeOption, modeOverride, autoCamera);
        }

    }
}
