/*
 * Declares service contracts; the first four expose members for callers to use, and the rest have
 * no members and serve only as types.
 */
using ZalnoDor.Core;

namespace ZalnoDor.Contracts
{
    public interface IMetricsCollector
    {
        void IncrementCounter(string name);
        /// <summary>
        /// Second overload takes an explicit value alongside the counter name.
        /// </summary>
        void IncrementCounter(string name, long value);
    }

    public interface IGumballAlignmentService
    {
        Result<string> SetGumballAlignmentToObject();
    }

    public interface IBlockSizeOptionService
    {
        /// <summary>
        /// The bool reports whether an option was chosen, and the choice is returned in
        /// selectedOption.
        /// </summary>
        bool TryShowSizeOptionDialog(SizeOption initialOption, out SizeOption selectedOption);
        /// <summary>
        /// Maps a selection mode to an integer count.
        /// </summary>
        int GetRequiredCountForMode(BlockSelectionMode mode);
        /// <summary>
        /// Builds prompt text for a size option; the nullable modeOverride allows no override.
        /// </summary>
        string BuildSelectionPrompt(SizeOption sizeOption, BlockSelectionMode? modeOverride, bool autoCamera);
    }

    public interface IToastInfo
    {
        /// <summary>
        /// Read-only text and color for one toast.
        /// </summary>
        string Message { get; }
        System.Drawing.Color Color { get; }
    }

    // Registered or implemented, but nothing is called through these yet.
    public interface IToastService { }
    public interface IHotkeyRegistry { }
    public interface ILibrarySettings { }
    public interface IBlockSelectionModeService { }
    public interface IBrepHitTestService { }
    public interface IBrepPickerService { }
    public interface IMultiBlockPicker { }
    public interface IBlockTransformService { }
    public interface IBlockPreviewHelper { }
    public interface IPreviewIsolationHelper { }
    public interface IPreviewPlacementCollection { }
    public interface IPreviewEditMouseService { }
    public interface ILabelMouseControllerService { }
    public interface IDataObjectEditLabelService { }
    public interface IMultiBlockPairNavigationService { }
    public interface IFolderPreferences { }
    public interface IProcessFileTracker { }
    public interface IDocumentTrackingService { }
}
