/*
 * Binds keyboard chords to BlockBuilderPanel actions through the shared HotkeyRegistry and sends
 * matching key presses back to them. RegisterAll runs five grouped helpers. Each helper builds
 * HotkeyBindings from a chord in DefaultKeys, a name in Names, a description, a callback that
 * closes over the panel, a category and a number that is fixed per group. UnregisterAll removes
 * the same seventeen names one by one. The queries and ProcessKey pick out this feature's bindings
 * by the "BlockBuilder." prefix that every name carries, so a new hotkey needs that prefix, a
 * Register call in a helper and an Unregister call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ZalnoDor.Core.Logging;
using ZalnoDor.Enhancements;

namespace BlockBuilder
{
    /// <summary>
    /// Hotkey bindings for Block Builder operations.
    /// Integrates with ZalnoDor.Enhancements.HotkeyRegistry.
    /// </summary>
    public static class BlockBuilderHotkeys
    {
        /// <summary>
        /// Default key bindings for Block Builder operations.
        /// </summary>
        public static class DefaultKeys
        {
            // Curve creation hotkeys
            public static readonly Keys CreateCircle = Keys.C | Keys.Shift | Keys.Control;
            /// <summary>
            /// Each chord is one Keys value, the key code ORed with modifier flags, so Ctrl+Shift+R
            /// and Alt+R are different values and ProcessKey looks up the whole combined value.
            /// </summary>
            public static readonly Keys CreateRectangle = Keys.R | Keys.Shift | Keys.Control;
            public static readonly Keys CreateLine = Keys.L | Keys.Shift | Keys.Control;
            public static readonly Keys CreatePolyline = Keys.P | Keys.Shift | Keys.Control;

            // Surface creation hotkeys
            public static readonly Keys PlanarFromCurve = Keys.P | Keys.Alt;
            /// <summary>
            /// The surface chords reuse the letters P, R and C from the curve group and differ from
            /// them only in modifiers: Alt alone here, Ctrl+Shift there.
            /// </summary>
            public static readonly Keys RevolveAroundZ = Keys.R | Keys.Alt;
            public static readonly Keys CapOpenings = Keys.C | Keys.Alt;

            // Transform hotkeys
            public static readonly Keys MirrorYZ = Keys.Y | Keys.Control;
            public static readonly Keys MirrorZX = Keys.X | Keys.Control;
            /// <summary>
            /// ArrayPolar is Ctrl+A, while SelectAll below is Ctrl+Shift+A, so only the Shift bit
            /// tells them apart.
            /// </summary>
            public static readonly Keys ArrayPolar = Keys.A | Keys.Control;

            // Block operations
            public static readonly Keys BuildBlock = Keys.B | Keys.Control;
            /// <summary>
            /// ClearAll needs Ctrl+Shift on Delete, while the bare Delete key below removes only
            /// the selected entry.
            /// </summary>
            public static readonly Keys ClearAll = Keys.Delete | Keys.Shift | Keys.Control;

            // Editing hotkeys
            public static readonly Keys Delete = Keys.Delete;
            /// <summary>
            /// Rename is the bare F2 key with no modifier bits.
            /// </summary>
            public static readonly Keys Rename = Keys.F2;

            // Selection hotkeys
            public static readonly Keys Undo = Keys.Z | Keys.Control;
            /// <summary>
            /// SelectAll and DeselectAll share Ctrl+Shift and differ only by the letter A or D.
            /// </summary>
            public static readonly Keys SelectAll = Keys.A | Keys.Shift | Keys.Control;
            public static readonly Keys DeselectAll = Keys.D | Keys.Shift | Keys.Control;
        }

        /// <summary>
        /// Registration names for Block Builder hotkeys.
        /// </summary>
        public static class Names
        {
            /// <summary>
            /// Every name starts with "BlockBuilder.", the prefix that GetRegisteredCount,
            /// GetAllBlockBuilderHotkeys and ProcessKey filter on. These strings are also the keys
            /// UnregisterAll removes.
            /// </summary>
            public const string CreateCircle = "BlockBuilder.CreateCircle";
            public const string CreateRectangle = "BlockBuilder.CreateRectangle";
            public const string CreateLine = "BlockBuilder.CreateLine";
            public const string CreatePolyline = "BlockBuilder.CreatePolyline";
            public const string PlanarFromCurve = "BlockBuilder.PlanarFromCurve";
            public const string RevolveAroundZ = "BlockBuilder.RevolveAroundZ";
            public const string CapOpenings = "BlockBuilder.CapOpenings";
            public const string MirrorYZ = "BlockBuilder.MirrorYZ";
            public const string MirrorZX = "BlockBuilder.MirrorZX";
            public const string ArrayPolar = "BlockBuilder.ArrayPolar";
            public const string BuildBlock = "BlockBuilder.BuildBlock";
            public const string ClearAll = "BlockBuilder.ClearAll";
            public const string Delete = "BlockBuilder.Delete";
            public const string Rename = "BlockBuilder.Rename";
            public const string Undo = "BlockBuilder.Undo";
            public const string SelectAll = "BlockBuilder.SelectAll";
            public const string DeselectAll = "BlockBuilder.DeselectAll";
        }

        /// <summary>
        /// Registers all Block Builder hotkeys with the HotkeyRegistry.
        /// </summary>
        public static void RegisterAll(BlockBuilderPanel panel)
        {
            // A null panel registers nothing and also skips the metric and the log line, since
            // every callback would call into the panel.
            if (panel == null) return;

            // The registry is a singleton, so these bindings sit in the same table as bindings
            // registered by other code.
            var registry = HotkeyRegistry.Instance;

            // Curve creation hotkeys
            RegisterCurveCreationHotkeys(registry, panel);

            // Surface hotkeys
            RegisterSurfaceCreationHotkeys(registry, panel);

            // Transform hotkeys
            RegisterTransformHotkeys(registry, panel);

            // Block operations
            RegisterBlockOperationHotkeys(registry, panel);

            // Editing hotkeys
            RegisterEditingHotkeys(registry, panel);

            // The counter rises by one for each RegisterAll call, not by one for each binding.
            MetricsCollector.Instance.IncrementCounter("blockbuilder.hotkeys.registered", 1);
            // The count is read back from the registry by prefix rather than counted here; with
            // all seventeen Register calls kept and no other prefixed bindings, it logs 17.
            LibraryLog.DebugLog($"[BlockBuilder] Registered {GetRegisteredCount()} hotkeys");
        }

        /// <summary>
        /// Unregisters all Block Builder hotkeys.
        /// </summary>
        public static void UnregisterAll()
        {
            // Names are removed explicitly rather than by prefix, so a binding registered under a
            // new name stays bound unless it is also listed here.
            var registry = HotkeyRegistry.Instance;
            registry.Unregister(Names.CreateCircle);
            registry.Unregister(Names.CreateRectangle);
            registry.Unregister(Names.CreateLine);
            registry.Unregister(Names.CreatePolyline);
            registry.Unregister(Names.PlanarFromCurve);
            registry.Unregister(Names.RevolveAroundZ);
            registry.Unregister(Names.CapOpenings);
            registry.Unregister(Names.MirrorYZ);
            registry.Unregister(Names.MirrorZX);
            registry.Unregister(Names.ArrayPolar);
            registry.Unregister(Names.BuildBlock);
            registry.Unregister(Names.ClearAll);
            registry.Unregister(Names.Delete);
            registry.Unregister(Names.Rename);
            registry.Unregister(Names.Undo);
            registry.Unregister(Names.SelectAll);
            registry.Unregister(Names.DeselectAll);

            // Counted once per call, whether or not any of the names were registered.
            MetricsCollector.Instance.IncrementCounter("blockbuilder.hotkeys.unregistered", 1);
        }

        #region Registration Methods

        /// <summary>
        /// The four curve chords use category Create and number 10. Each callback returns true
        /// after calling the panel, so Execute reports the key as handled whatever the panel method
        /// does.
        /// </summary>
        private static void RegisterCurveCreationHotkeys(HotkeyRegistry registry, BlockBuilderPanel panel)
        {
            // Circle
            registry.Register(new HotkeyBinding(
                DefaultKeys.CreateCircle,
                Names.CreateCircle,
                "Create a circle curve",
                () => { panel.InvokeCreateCircle(); return true; },
                HotkeyCategory.Create,
                10,
                false));

            // Rectangle
            registry.Register(new HotkeyBinding(
                DefaultKeys.CreateRectangle,
                Names.CreateRectangle,
                "Create a rectangle curve",
                () => { panel.InvokeCreateRectangle(); return true; },
                HotkeyCategory.Create,
                10,
                false));

            // Line
            registry.Register(new HotkeyBinding(
                DefaultKeys.CreateLine,
                Names.CreateLine,
                "Create a line curve",
                () => { panel.InvokeCreateLine(); return true; },
                HotkeyCategory.Create,
                10,
                false));

            // Polyline
            registry.Register(new HotkeyBinding(
                DefaultKeys.CreatePolyline,
                Names.CreatePolyline,
                "Create a polyline curve",
                () => { panel.InvokeCreatePolyline(); return true; },
                HotkeyCategory.Create,
                10,
                false));
        }

        /// <summary>
        /// Same pattern as the curve group, with number 20 for all three surface chords.
        /// </summary>
        private static void RegisterSurfaceCreationHotkeys(HotkeyRegistry registry, BlockBuilderPanel panel)
        {
            // Planar surface from curve
            registry.Register(new HotkeyBinding(
                DefaultKeys.PlanarFromCurve,
                Names.PlanarFromCurve,
                "Create planar surface from selected curve",
                () => { panel.InvokePlanarFromCurve(); return true; },
                HotkeyCategory.Create,
                20,
                false));

            // Revolve around Z
            registry.Register(new HotkeyBinding(
                DefaultKeys.RevolveAroundZ,
                Names.RevolveAroundZ,
                "Revolve selected curve around Z axis",
                () => { panel.InvokeRevolveAroundZ(); return true; },
                HotkeyCategory.Create,
                20,
                false));

            // Cap openings
            registry.Register(new HotkeyBinding(
                DefaultKeys.CapOpenings,
                Names.CapOpenings,
                "Cap planar openings in selected surface",
                () => { panel.InvokeCapOpenings(); return true; },
                HotkeyCategory.Create,
                20,
                false));
        }

        /// <summary>
        /// The transform chords are also registered under HotkeyCategory.Create, with number 30.
        /// </summary>
        private static void RegisterTransformHotkeys(HotkeyRegistry registry, BlockBuilderPanel panel)
        {
            // Mirror YZ
            registry.Register(new HotkeyBinding(
                DefaultKeys.MirrorYZ,
                Names.MirrorYZ,
                "Mirror selected about YZ plane",
                () => { panel.InvokeMirrorYZ(); return true; },
                HotkeyCategory.Create,
                30,
                false));

            // Mirror ZX
            registry.Register(new HotkeyBinding(
                DefaultKeys.MirrorZX,
                Names.MirrorZX,
                "Mirror selected about ZX plane",
                () => { panel.InvokeMirrorZX(); return true; },
                HotkeyCategory.Create,
                30,
                false));

            // Array Polar
            registry.Register(new HotkeyBinding(
                DefaultKeys.ArrayPolar,
                Names.ArrayPolar,
                "Array polar transformation",
                () => { panel.InvokeArrayPolar(); return true; },
                HotkeyCategory.Create,
                30,
                false));
        }

        /// <summary>
        /// BuildBlock uses Create and 40. ClearAll is the one binding in this group with a
        /// different category (Advanced) and number (50).
        /// </summary>
        private static void RegisterBlockOperationHotkeys(HotkeyRegistry registry, BlockBuilderPanel panel)
        {
            // Build Block
            registry.Register(new HotkeyBinding(
                DefaultKeys.BuildBlock,
                Names.BuildBlock,
                "Build block from checked entries",
                () => { panel.InvokeBuildBlock(); return true; },
                HotkeyCategory.Create,
                40,
                false));

            // Clear All
            registry.Register(new HotkeyBinding(
                DefaultKeys.ClearAll,
                Names.ClearAll,
                "Clear all entries",
                () => { panel.InvokeClearAll(); return true; },
                HotkeyCategory.Advanced,
                50,
                false));
        }

        /// <summary>
        /// All five editing bindings use number 100. Delete and Rename use Create, Undo uses
        /// Advanced, and the two selection chords use Selection.
        /// </summary>
        private static void RegisterEditingHotkeys(HotkeyRegistry registry, BlockBuilderPanel panel)
        {
            // Delete
            registry.Register(new HotkeyBinding(
                DefaultKeys.Delete,
                Names.Delete,
                "Delete selected entry",
                () => { panel.InvokeDeleteSelected(); return true; },
                HotkeyCategory.Create,
                100,
                false));

            // Rename
            registry.Register(new HotkeyBinding(
                DefaultKeys.Rename,
                Names.Rename,
                "Rename selected entry",
                () => { panel.InvokeRenameSelected(); return true; },
                HotkeyCategory.Create,
                100,
                false));

            // Undo
            registry.Register(new HotkeyBinding(
                DefaultKeys.Undo,
                Names.Undo,
                "Undo last action",
                () => { panel.InvokeUndo(); return true; },
                HotkeyCategory.Advanced,
                100,
                false));

            // Select All
            registry.Register(new HotkeyBinding(
                DefaultKeys.SelectAll,
                Names.SelectAll,
                "Select all entries",
                () => { panel.InvokeSelectAll(); return true; },
                HotkeyCategory.Selection,
                100,
                false));

            // Deselect All
            registry.Register(new HotkeyBinding(
                DefaultKeys.DeselectAll,
                Names.DeselectAll,
                "Deselect all entries",
                () => { panel.InvokeDeselectAll(); return true; },
                HotkeyCategory.Selection,
                100,
                false));
        }

        #endregion

        #region Hotkey Queries

        /// <summary>
        /// Gets the count of registered Block Builder hotkeys.
        /// </summary>
        public static int GetRegisteredCount()
        {
            var registry = HotkeyRegistry.Instance;
            // A binding counts only if its Name begins with "BlockBuilder.". For example, the
            // result is 17 after a full RegisterAll and 0 after UnregisterAll if no other code
            // uses the prefix.
            return registry.GetAllBindings().Count(b => b.Name.StartsWith("BlockBuilder."));
        }

        /// <summary>
        /// Gets all registered Block Builder hotkey bindings.
        /// </summary>
        public static IEnumerable<HotkeyBinding> GetAllBlockBuilderHotkeys()
        {
            var registry = HotkeyRegistry.Instance;
            // ToList takes a snapshot, so later Register or Unregister calls do not change the
            // returned sequence.
            return registry.GetAllBindings().Where(b => b.Name.StartsWith("BlockBuilder.")).ToList();
        }

        /// <summary>
        /// Handles keyboard input for hotkey processing.
        /// </summary>
        public static bool ProcessKey(Keys keyData)
        {
            var registry = HotkeyRegistry.Instance;
            // The lookup uses the full keyData including modifier bits: Ctrl+Shift+C finds
            // CreateCircle, but a bare C does not.
            var binding = registry.GetBindingByKey(keyData);

            // A binding that another feature owns on the same chord is not run from here.
            if (binding != null && binding.Name.StartsWith("BlockBuilder."))
            {
                // Each binding gets its own counter, for example
                // "blockbuilder.hotkey.BlockBuilder.CreateCircle". It is incremented before
                // Execute, so it counts attempts.
                MetricsCollector.Instance.IncrementCounter("blockbuilder.hotkey." + binding.Name, 1);
                // The result is whatever Execute returns; the callbacks registered above return
                // true.
                return binding.Execute();
            }

            // Unbound chords and bindings without the prefix both end here and leave the key
            // unhandled.
            return false;
        }

        #endregion
    }
}
