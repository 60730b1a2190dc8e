/*
 * Declares how placement hotkeys are handled, covering basic keys, mirror, edge snap, data
 * preview, and undo of the last placement.
 */
using System;
using System.Windows.Forms;
using Rhino;
using Rhino.Geometry;
using ZalnoDor.Services;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Interface for block hotkey operations.
    /// </summary>
    public interface IBlockHotkeyService
    {
        /// <summary>
        /// The bool reports whether the key was handled.
        /// </summary>
        bool HandleBasicHotkey(Keys key, HotkeyContext context);
        bool HandleMirrorHotkey(BlockPlacementConfig config);
        bool HandleEdgeSnapHotkey(BlockPlacementConfig config);
        /// <summary>
        /// The two callbacks let the caller react when preview is switched on or off.
        /// </summary>
        bool HandleDataPreviewHotkey(BlockPlacementConfig config, Action onPreviewEnabled, Action onPreviewDisabled);
        bool UndoLastPlacement(HotkeyContext context);
    }
}
