using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using ZalnoDor.Contracts;
using ZalnoDor.Enhancements;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Centralized hotkey handling for Block Placement commands.
    /// Provides consistent hotkey behavior across all block placement modes.
    /// </summary>
    public sealed class BlockHotkeyService : IBlockHotkeyService
    {
        /// <summary>Singleton instance for convenient access</summary>
        public static IBlockHotkeyService Instance { get; } = new BlockHotkeyService();

        #region IBlockHotkeyService Implementation

        /// <summary>
        /// Instance entry point. It unpacks the context and delegates to the static handler. A null
        /// context, or a context without Config, returns false and leaves the count untouched.
        /// </summary>
        public bool HandleBasicHotkey(Keys key, HotkeyContext context)
        {
            if (context?.Config == null) return false;
            // Bridge to static method - the actual implementation is there
            int placedCount = context.PlacedCount;
            // PlacedCount is a property and cannot be passed by ref, so it goes through a local
            // and is written back after the call, including when the U key changed it.
            bool handled = HandleBasicHotkeyStatic(key, context.Config, context.Document, context.PlacedInstances, ref placedCount);
            context.PlacedCount = placedCount;
            return handled;
        }

        /// <summary>
        /// Explicit interface members forward to the static methods of the same name, so both call
        /// styles share one implementation.
        /// </summary>
        bool IBlockHotkeyService.HandleMirrorHotkey(BlockPlacementConfig config)
        {
            return HandleMirrorHotkey(config);
        }

        bool IBlockHotkeyService.HandleEdgeSnapHotkey(BlockPlacementConfig config)
        {
            return HandleEdgeSnapHotkey(config);
        }

        bool IBlockHotkeyService.HandleDataPreviewHotkey(BlockPlacementConfig config, Action onPreviewEnabled, Action onPreviewDisabled)
        {
            return HandleDataPreviewHotkey(config, onPreviewEnabled, onPreviewDisabled);
        }

        public bool UndoLastPlacement(HotkeyContext context)
        {
            // Only a null context is rejected here. A null Document or PlacedInstances is reported
            // by the static overload as nothing to undo.
            if (context == null) return false;
            // Bridge to static method - the actual implementation is there
            int placedCount = context.PlacedCount;
            // Same round trip through a local as above, because a property cannot be passed by
            // ref.
            bool result = UndoLastPlacement(context.Document, context.PlacedInstances, ref placedCount);
            context.PlacedCount = placedCount;
            return result;
        }

        #endregion

        #region Static Methods (Original Implementation)

        /// <summary>
        /// Handle standard rotation, scale, elevation, reset, and flip hotkeys (static version with explicit parameters).
        /// </summary>
        /// <param name="key">The key that was pressed</param>
        /// <param name="config">Configuration to update</param>
        /// <param name="doc">Current document</param>
        /// <param name="placedInstances">List of placed instance IDs for undo</param>
        /// <param name="placedCount">Placed count to update after undo</param>
        /// <returns>True if key was handled, false otherwise</returns>
        public static bool HandleBasicHotkey(
            Keys key,
            BlockPlacementConfig config,
            RhinoDoc doc,
            List<Guid> placedInstances,
            ref int placedCount)
        {
            return HandleBasicHotkeyStatic(key, config, doc, placedInstances, ref placedCount);
        }

        /// <summary>
        /// Returns true only for keys that changed config. Only then is NotifyChanged raised, once,
        /// after the switch.
        /// </summary>
        private static bool HandleBasicHotkeyStatic(
            Keys key,
            BlockPlacementConfig config,
            RhinoDoc doc,
            List<Guid> placedInstances,
            ref int placedCount)
        {
            if (config == null) return false;

            // Toast colors for different actions
            var rotationColor = Color.FromArgb(230, 200, 255, 230);
            var scaleColor = Color.FromArgb(230, 200, 230, 255);
            var elevationColor = Color.FromArgb(230, 255, 230, 200);
            var flipColor = Color.FromArgb(230, 230, 200, 255);
            var resetColor = Color.FromArgb(230, 200, 255, 200);

            bool handled = false;

            switch (key)
            {
                case Keys.A:
                    // A and D add or subtract the step with no wrapping, so RotationDegrees can go
                    // negative or past 360.
                    config.RotationDegrees -= config.RotationStepDegrees;
                    handled = true;
                    PreviewToastService.Show($"Rotate: {config.RotationDegrees:0.##}°", 1.5, rotationColor);
                    break;

                case Keys.D:
                    config.RotationDegrees += config.RotationStepDegrees;
                    handled = true;
                    PreviewToastService.Show($"Rotate: {config.RotationDegrees:0.##}°", 1.5, rotationColor);
                    break;

                case Keys.Q:
                    config.ScaleFactor += config.ScaleStep;
                    handled = true;
                    PreviewToastService.Show($"Scale: {config.ScaleFactor:0.##}", 1.5, scaleColor);
                    break;

                case Keys.E:
                    // Scale never drops below 0.1. With 0.15 and a step of 0.1 the result is 0.1,
                    // and the toast switches to the min warning.
                    config.ScaleFactor = Math.Max(0.1, config.ScaleFactor - config.ScaleStep);
                    handled = true;
                    bool atMinScale = config.ScaleFactor <= 0.1;
                    var toastColor = atMinScale ? Color.FromArgb(230, 255, 200, 150) : scaleColor;
                    PreviewToastService.Show(
                        atMinScale ? $"⚠ Scale: {config.ScaleFactor:0.##} (min)" : $"Scale: {config.ScaleFactor:0.##}",
                        1.5,
                        toastColor);
                    break;

                case Keys.W:
                    config.ExtraElevation += config.ElevationStep;
                    handled = true;
                    PreviewToastService.Show($"Elevation: {config.ExtraElevation:0.###}", 1.5, elevationColor);
                    break;

                case Keys.S:
                    config.ExtraElevation -= config.ElevationStep;
                    handled = true;
                    PreviewToastService.Show($"Elevation: {config.ExtraElevation:0.###}", 1.5, elevationColor);
                    break;

                case Keys.Z:
                    // Reset restores rotation to 90, not 0. It resets only the uniform
                    // ScaleFactor; ScaleFactorX, Y and Z keep their values.
                    config.RotationDegrees = 90.0;
                    config.ScaleFactor = 1.0;
                    config.ExtraElevation = 0.0;
                    config.FlipNormal = false;
                    handled = true;
                    PreviewToastService.Show("Reset", 1.5, resetColor);
                    break;

                case Keys.C:
                    // C steps by a fixed 45 and wraps with %, which keeps the sign in C#: 350
                    // gives 35, but -100 gives -55.
                    config.RotationDegrees = (config.RotationDegrees + 45.0) % 360.0;
                    handled = true;
                    PreviewToastService.Show($"Rotate: {config.RotationDegrees:0.##}°", 1.5, rotationColor);
                    break;

                case Keys.F:
                    config.FlipNormal = !config.FlipNormal;
                    handled = true;
                    PreviewToastService.Show($"Flip: {(config.FlipNormal ? "On" : "Off")}", 1.5, flipColor);
                    break;

                case Keys.U:
                    // Undo shows its own toast and leaves handled false. No NotifyChanged is
                    // raised, and the caller gets false even when a block was removed.
                    UndoLastPlacement(doc, placedInstances, ref placedCount);
                    break;

                // Mode-specific: B, R, T, V are handled by individual classes
                case Keys.B:
                case Keys.R:
                case Keys.T:
                case Keys.V:
                    // Leaving handled false returns false and skips NotifyChanged, so these keys
                    // reach the caller's own handling unchanged.
                    break;
            }

            if (handled)
            {
                config.NotifyChanged();
            }

            return handled;
        }

        /// <summary>
        /// Handle H key for mirror toggle.
        /// </summary>
        /// <param name="config">Configuration to update</param>
        /// <returns>True if toggled, false if mirror not available</returns>
        public static bool HandleMirrorHotkey(BlockPlacementConfig config)
        {
            if (config == null) return false;

            // Mirror can only be toggled when a mirror plane is known. Otherwise the flag stays as
            // is, a warning toast shows and no change is notified.
            if (config.MirrorPlane.HasValue)
            {
                config.MirrorEnabled = !config.MirrorEnabled;
                PreviewToastService.Show($"Mirror: {(config.MirrorEnabled ? "On" : "Off")}", 1.5);
                config.NotifyChanged();
                return true;
            }

            PreviewToastService.Show("Mirror: unavailable", 2.0, Color.FromArgb(230, 255, 200, 200));
            return false;
        }

        /// <summary>
        /// Handle E key for edge snap toggle.
        /// </summary>
        /// <param name="config">Configuration to update</param>
        /// <returns>True if toggled</returns>
        public static bool HandleEdgeSnapHotkey(BlockPlacementConfig config)
        {
            if (config == null) return false;

            // Always toggles and always returns true; there is no availability check as with
            // mirror.
            config.EdgeSnapEnabled = !config.EdgeSnapEnabled;
            PreviewToastService.Show($"EdgeSnap: {(config.EdgeSnapEnabled ? "On" : "Off")}", 1.5);
            config.NotifyChanged();
            return true;
        }

        /// <summary>
        /// Handle Q/E keys for scale in Custom mode.
        /// </summary>
        /// <param name="key">The key that was pressed (Q or E)</param>
        /// <param name="config">Configuration to update</param>
        /// <param name="scaleStep">Scale increment amount</param>
        /// <param name="displayMultiplier">Multiplier for display calculation</param>
        /// <param name="onScaleChanged">Callback with new scale value</param>
        /// <returns>True if handled</returns>
        public static bool HandleCustomScaleHotkey(
            Keys key,
            BlockPlacementConfig config,
            double scaleStep,
            double displayMultiplier,
            Action<double> onScaleChanged = null)
        {
            if (config == null) return false;

            bool handled = false;
            if (key == Keys.Q)
            {
                // Q grows all three axes by the same absolute step, so non-uniform ratios are not
                // preserved: 1.0 and 2.0 become 1.1 and 2.1.
                config.ScaleFactorX += scaleStep;
                config.ScaleFactorY += scaleStep;
                config.ScaleFactorZ += scaleStep;
                handled = true;
            }
            else if (key == Keys.E)
            {
                // Each axis is floored at 0.1 on its own. atMin below becomes true as soon as any
                // one axis reaches the floor.
                config.ScaleFactorX = Math.Max(0.1, config.ScaleFactorX - scaleStep);
                config.ScaleFactorY = Math.Max(0.1, config.ScaleFactorY - scaleStep);
                config.ScaleFactorZ = Math.Max(0.1, config.ScaleFactorZ - scaleStep);
                handled = true;
            }

            if (handled)
            {
                bool atMin = config.ScaleFactorX <= 0.1 || config.ScaleFactorY <= 0.1 || config.ScaleFactorZ <= 0.1;
                var toastColor = atMin ? Color.FromArgb(230, 255, 200, 150) : Color.FromArgb(230, 200, 230, 255);

                // Calculate actual 3D scale (block dimensions * scale factor)
                var dims = config.OriginalBlockDimensions;
                // Real dimensions are used only when all three are positive. Example: dims 2×4×1
                // with factors of 1.5 show 3.00 x 6.00 x 1.50. Otherwise the toast shows X times
                // displayMultiplier and ignores Y and Z.
                if (dims.X > 0 && dims.Y > 0 && dims.Z > 0)
                {
                    double actual3DScaleX = dims.X * config.ScaleFactorX;
                    double actual3DScaleY = dims.Y * config.ScaleFactorY;
                    double actual3DScaleZ = dims.Z * config.ScaleFactorZ;
                    PreviewToastService.Show(
                        atMin ? $"⚠ Scale 3D: {actual3DScaleX:0.00} x {actual3DScaleY:0.00} x {actual3DScaleZ:0.00} (min)" : $"Scale 3D: {actual3DScaleX:0.00} x {actual3DScaleY:0.00} x {actual3DScaleZ:0.00}",
                        1.5,
                        toastColor);
                }
                else
                {
                    // Fallback when dimensions are not available
                    double scale3D = config.ScaleFactorX * displayMultiplier;
                    PreviewToastService.Show(
                        atMin ? $"⚠ Scale 3D: {scale3D:0.00} (min)" : $"Scale 3D: {scale3D:0.00}",
                        1.5,
                        toastColor);
                }
                config.NotifyChanged();
                // The callback receives only ScaleFactorX, after NotifyChanged has run.
                onScaleChanged?.Invoke(config.ScaleFactorX);
            }

            return handled;
        }

        /// <summary>
        /// Handle 1/2 keys for scale X in Custom2 mode.
        /// </summary>
        /// <param name="key">The key that was pressed (1 or 2)</param>
        /// <param name="config">Configuration to update</param>
        /// <param name="scaleStep">Scale increment amount</param>
        /// <param name="displayMultiplier">Multiplier for display calculation</param>
        /// <param name="onScaleChanged">Callback with (scaleX, scaleY) values</param>
        /// <returns>True if handled</returns>
        public static bool HandleScaleXHotkey(
            Keys key,
            BlockPlacementConfig config,
            double scaleStep,
            double displayMultiplier,
            Action<double, double> onScaleChanged = null)
        {
            if (config == null) return false;

            bool handled = false;
            // D1 and D2 are the top-row digit keys, not the numeric keypad keys.
            if (key == Keys.D1)
            {
                config.ScaleFactorX += scaleStep;
                handled = true;
            }
            else if (key == Keys.D2)
            {
                config.ScaleFactorX = Math.Max(0.1, config.ScaleFactorX - scaleStep);
                handled = true;
            }

            if (handled)
            {
                bool atMin = config.ScaleFactorX <= 0.1;
                var toastColor = atMin ? Color.FromArgb(230, 255, 200, 150) : Color.FromArgb(230, 200, 230, 255);

                // Calculate actual 3D scale (block dimensions * scale factor)
                var dims = config.OriginalBlockDimensions;
                // Only the X dimension needs to be positive here, unlike the three-axis check in
                // HandleCustomScaleHotkey.
                if (dims.X > 0)
                {
                    double actual3DScaleX = dims.X * config.ScaleFactorX;
                    PreviewToastService.Show(
                        atMin ? $"⚠ Scale X: {actual3DScaleX:0.00} (min)" : $"Scale X: {actual3DScaleX:0.00}",
                        1.5,
                        toastColor);
                }
                else
                {
                    // Fallback when dimensions are not available
                    double scaleX3D = config.ScaleFactorX * displayMultiplier;
                    PreviewToastService.Show(
                        atMin ? $"⚠ Scale X: {scaleX3D:0.00} (min)" : $"Scale X: {scaleX3D:0.00}",
                        1.5,
                        toastColor);
                }
                config.NotifyChanged();
                onScaleChanged?.Invoke(config.ScaleFactorX, config.ScaleFactorY);
            }

            return handled;
        }

        /// <summary>
        /// Handle 1/2 keys for scale Y in Custom2 mode.
        /// </summary>
        /// <param name="key">The key that was pressed (1 or 2)</param>
        /// <param name="config">Configuration to update</param>
        /// <param name="scaleStep">Scale increment amount</param>
        /// <param name="displayMultiplier">Multiplier for display calculation</param>
        /// <param name="onScaleChanged">Callback with (scaleX, scaleY) values</param>
        /// <returns>True if handled</returns>
        public static bool HandleScaleYHotkey(
            Keys key,
            BlockPlacementConfig config,
            double scaleStep,
            double displayMultiplier,
            Action<double, double> onScaleChanged = null)
        {
            if (config == null) return false;

            bool handled = false;
            // Uses the same D1/D2 keys as HandleScaleXHotkey, so the caller decides which of the
            // two receives a key.
            if (key == Keys.D1)
            {
                config.ScaleFactorY += scaleStep;
                handled = true;
            }
            else if (key == Keys.D2)
            {
                config.ScaleFactorY = Math.Max(0.1, config.ScaleFactorY - scaleStep);
                handled = true;
            }

            if (handled)
            {
                // This toast always uses displayMultiplier, never OriginalBlockDimensions. It
                // shows no min marker or warning color, even when Y sits at 0.1.
                double scaleY3D = config.ScaleFactorY * displayMultiplier;
                double scaleX3D = config.ScaleFactorX * displayMultiplier;
                PreviewToastService.Show($"Scale Y: {scaleY3D:0.00} (X: {scaleX3D:0.00})", 1.5);
                config.NotifyChanged();
                onScaleChanged?.Invoke(config.ScaleFactorX, config.ScaleFactorY);
            }

            return handled;
        }

        /// <summary>
        /// Handle W/S keys for elevation adjustment.
        /// </summary>
        /// <param name="key">The key that was pressed (W or S)</param>
        /// <param name="config">Configuration to update</param>
        /// <param name="onElevationChanged">Callback with new elevation value</param>
        /// <returns>True if handled</returns>
        public static bool HandleElevationHotkey(
            Keys key,
            BlockPlacementConfig config,
            Action<double> onElevationChanged = null)
        {
            if (config == null) return false;

            // ElevationStep is applied without a clamp, so elevation can go below zero. Unlike the
            // basic handler, this one passes no toast color and reports through a callback.
            bool handled = false;
            if (key == Keys.W)
            {
                config.ExtraElevation += config.ElevationStep;
                handled = true;
            }
            else if (key == Keys.S)
            {
                config.ExtraElevation -= config.ElevationStep;
                handled = true;
            }

            if (handled)
            {
                PreviewToastService.Show($"Elevation: {config.ExtraElevation:0.###}", 1.5);
                config.NotifyChanged();
                onElevationChanged?.Invoke(config.ExtraElevation);
            }

            return handled;
        }

        /// <summary>
        /// Handle Z key for reset in Custom mode.
        /// </summary>
        /// <param name="config">Configuration to reset</param>
        /// <param name="displayMultiplier">Multiplier for display calculation</param>
        /// <param name="onReset">Callback with reset values</param>
        /// <returns>True if handled</returns>
        public static bool HandleResetHotkeyWithCustomDisplay(
            BlockPlacementConfig config,
            double displayMultiplier,
            Action<double, double> onReset = null)
        {
            if (config == null) return false;

            config.RotationDegrees = 90.0;
            config.ScaleFactor = 1.0;
            config.ExtraElevation = 0.0;
            config.FlipNormal = false;

            // ScaleFactor was just set to 1.0, so the toast shows displayMultiplier itself: 2.5
            // displays as "Scale: 2.50".
            double scale3D = config.ScaleFactor * displayMultiplier;
            PreviewToastService.Show($"Reset (Scale: {scale3D:0.00})", 1.5, Color.FromArgb(230, 200, 255, 200));
            config.NotifyChanged();
            // onReset always receives (1.0, 0.0), the values set just above.
            onReset?.Invoke(config.ScaleFactor, config.ExtraElevation);

            return true;
        }

        /// <summary>
        /// Handle tilde key for Block/Data preview toggle.
        /// </summary>
        /// <param name="config">Configuration to update</param>
        /// <param name="onPreviewEnabled">Callback when data preview is enabled</param>
        /// <param name="onPreviewDisabled">Callback when data preview is disabled</param>
        /// <returns>True if handled</returns>
        public static bool HandleDataPreviewHotkey(
            BlockPlacementConfig config,
            Action onPreviewEnabled,
            Action onPreviewDisabled)
        {
            if (config == null) return false;

            config.ShowBlockDataPreview = !config.ShowBlockDataPreview;
            PreviewToastService.Show($"Preview: {(config.ShowBlockDataPreview ? "Data" : "Block")}", 1.5);

            // The callbacks run after the flag flips but before NotifyChanged, so handlers see the
            // new mode first.
            if (config.ShowBlockDataPreview)
            {
                onPreviewEnabled?.Invoke();
            }
            else
            {
                onPreviewDisabled?.Invoke();
            }

            config.NotifyChanged();
            return true;
        }

        /// <summary>
        /// Handle U key for undo last placement.
        /// </summary>
        /// <param name="doc">Current document</param>
        /// <param name="placedInstances">List of placed instance IDs</param>
        /// <param name="placedCount">Placed count reference</param>
        /// <returns>True if undo successful</returns>
        public static bool UndoLastPlacement(RhinoDoc doc, List<Guid> placedInstances, ref int placedCount)
        {
            // A null document, a null list and an empty list all report "Nothing to undo" the same
            // way.
            if (doc == null || placedInstances == null || placedInstances.Count == 0)
            {
                PreviewToastService.Show("Nothing to undo", 2.0, Color.FromArgb(230, 255, 200, 200));
                return false;
            }

            int lastIdx = placedInstances.Count - 1;
            Guid lastId = placedInstances[lastIdx];

            // Only the most recent entry is tried. Guid.Empty is rejected before Delete, so it
            // never reaches the object table.
            if (lastId != Guid.Empty && doc.Objects.Delete(lastId, quiet: true))
            {
                placedInstances.RemoveAt(lastIdx);
                // The count is floored at 0, so a count that drifted below the list size cannot go
                // negative.
                placedCount = Math.Max(0, placedCount - 1);
                PreviewToastService.Show("Undo: Block removed", 2.0, Color.FromArgb(230, 255, 230, 200));
                
                // Publish undo event for observability
                EventHub.Instance.Publish(
                    new BlockPlacementUndoneEvent("Block", Rhino.Geometry.Point3d.Unset, placedCount));
                MetricsCollector.Instance.IncrementCounter("blocks.undone", 1L);
                
                // A redraw failure is swallowed, so it cannot turn a completed delete into an
                // exception after the list and count were already updated.
                try { doc.Views.Redraw(); } catch { }
                return true;
            }

            // If the delete failed because the object is already gone, or the id is empty, the
            // stale entry is still dropped so the next U reaches the previous placement. The
            // method still returns false. If the object exists but could not be deleted, the list
            // is left unchanged.
            if (lastId == Guid.Empty || doc.Objects.Find(lastId) == null)
            {
                placedInstances.RemoveAt(lastIdx);
                placedCount = Math.Max(0, placedCount - 1);
            }

            return false;
        }

        /// <summary>
        /// Handle Spacebar hotkey for cycling through discrete space values in Linear3 mode.
        /// Cycles: Off → 0.05 → 0.1 → 0.15 → 0.2 → Off (repeating)
        /// Shows float value in toast message.
        /// </summary>
        /// <param name="config">Configuration to update</param>
        /// <returns>True if handled</returns>
        public static bool HandleSpaceHotkey(BlockPlacementConfig config)
        {
            if (config == null) return false;

            string spaceDisplay;

            // Cycle through discrete space values: Off → 0.05 → 0.1 → 0.15 → 0.2 → Off
            // Simple logic: if current space is below midpoint of next step, go up; otherwise turn off
            if (!config.Space.HasValue)
            {
                // The thresholds are midpoints, so a Space value set elsewhere snaps to the
                // following step: 0.08 goes to 0.15, zero or negatives go to 0.1, and 0.175 and
                // above turn spacing off.
                config.Space = 0.05;
            }
            else if (config.Space.Value < 0.075)  // Below midpoint of 0.05-0.1
            {
                config.Space = 0.1;
            }
            else if (config.Space.Value < 0.125)  // Below midpoint of 0.1-0.15
            {
                config.Space = 0.15;
            }
            else if (config.Space.Value < 0.175)  // Below midpoint of 0.15-0.2
            {
                config.Space = 0.2;
            }
            else
            {
                config.Space = null;  // Wrap around to off
            }

            // F2 always shows two decimals, so 0.1 displays as 0.10.
            spaceDisplay = config.Space.HasValue ? $"{config.Space.Value:F2}" : "Off";
            PreviewToastService.Show($"Space: {spaceDisplay}", 1.5);

            config.NotifyChanged();
            return true;
        }

        #endregion
    }
}
