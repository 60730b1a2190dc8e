/*
 * Binds each service interface to its existing singleton implementation in
 * ServiceContainer.Instance, and can remove those bindings again. A static flag guarded by one
 * lock makes RegisterAll run its body only once, until UnregisterAll clears the flag and allows
 * registration again. The interfaces in RegisterAll and UnregisterAll are listed separately, so an
 * interface added to one list must also be added to the other.
 */
using ZalnoDor.Contracts;
using ZalnoDor.Services;
using ZalnoDor.Tracking;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Registers all ZalnoDor services with the ZalnoDor.Enhancements ServiceContainer.
    /// </summary>
    public static class ZalnoDorServiceRegistration
    {
        private static bool _isRegistered;
        private static readonly object _lock = new object();

        /// <summary>
        /// Registers all ZalnoDor services with the container.
        /// Safe to call multiple times - will only register once.
        /// </summary>
        public static void RegisterAll()
        {
            // Skips the lock once registration has finished.
            if (_isRegistered) return;

            lock (_lock)
            {
                // Checked again inside the lock so that two threads which both passed the first
                // check don't both register.
                if (_isRegistered) return;

                // Each Instance or Service property is read at this point, so the object
                // registered is whatever that property returns now.
                var container = ServiceContainer.Instance;

                // Register enhanced services via their Instance singletons
                // UI Services - Tooltips & Overlays
                container.RegisterSingleton<IToastService>(PreviewToastServiceImpl.Instance);
                container.RegisterSingleton<IBlockSizeOptionService>(BlockSizeOptionServiceImpl.Instance);
                container.RegisterSingleton<IBlockCameraAnimationService>(BlockCameraAnimationServiceImpl.Instance);

                // Picker Services
                container.RegisterSingleton<IBlockPicker>(BlockPickerImpl.Instance);
                container.RegisterSingleton<IMultiBlockPicker>(MultiBlockPickerImpl.Instance);

                // Tracking Services
                container.RegisterSingleton<IFolderPreferences>(FolderPreferencesImpl.Instance);
                container.RegisterSingleton<IProcessFileTracker>(ProcessFileTracker.Service);
                container.RegisterSingleton<IDocumentTrackingService>(DocumentTrackingServiceAdapter.Instance);
                container.RegisterSingleton<IBrepHitTestService>(BrepHitTestServiceImpl.Instance);
                container.RegisterSingleton<IBrepPickerService>(BrepPickerServiceImpl.Instance);

                // Operation Services
                container.RegisterSingleton<IBlockSelectionModeService>(BlockSelectionModeServiceImpl.Instance);
                container.RegisterSingleton<IBlockPlacementSessionService>(BlockPlacementSessionServiceImpl.Instance);
                container.RegisterSingleton<IBlockFileBrowserHelper>(BlockFileBrowserHelper.Instance);

                // The flag is set only after every registration has succeeded. If one throws, the
                // flag stays false and a later call repeats the whole list.
                _isRegistered = true;
            }
        }

        /// <summary>
        /// Unregisters all services.
        /// </summary>
        public static void UnregisterAll()
        {
            lock (_lock)
            {
                // If RegisterAll has not run, this does nothing, so services that other code
                // registered under these interfaces are left alone.
                if (!_isRegistered) return;

                var container = ServiceContainer.Instance;
                container.Unregister<IToastService>();
                container.Unregister<IBlockSizeOptionService>();
                container.Unregister<IBlockCameraAnimationService>();
                container.Unregister<IBlockPicker>();
                container.Unregister<IMultiBlockPicker>();
                container.Unregister<IFolderPreferences>();
                container.Unregister<IProcessFileTracker>();
                container.Unregister<IDocumentTrackingService>();
                container.Unregister<IBrepHitTestService>();
                container.Unregister<IBrepPickerService>();
                container.Unregister<IBlockSelectionModeService>();
                container.Unregister<IBlockPlacementSessionService>();
                container.Unregister<IBlockFileBrowserHelper>();

                // Clearing the flag lets a later RegisterAll register the services again.
                _isRegistered = false;
            }
        }
    }
}
