/*
 * Loads the GaltaRia plug-in into Rhino and answers license questions for the TEN product and any
 * other product code callers ask about. OnLoad registers services and commands first, then blocks
 * until license setup has finished. After that it points library settings at the plug-in's own
 * settings and registers the Block Builder and DocTracking panels, each only while its product
 * code is licensed or in trial. Status queries go to the multi-product manager when it exists,
 * fall back to the single TEN manager when it does not, and otherwise report Unknown or null.
 * Status-change events open or close panels at runtime, and OnShutdown unsubscribes, disposes and
 * clears everything load filled in.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Rhino;
using Rhino.PlugIns;
using LicenceManager;
using LicenceManager.Security;
using ZalnoDor;
using ZalnoDor.Core.Logging;
using ZalnoDor.Enhancements;
using BlockBuilder;
using DocTracking.Panels;
using ZalnoDor.Services;
using ZalnoDor.Tracking;
using GaltaRia.Commands;

namespace GaltaRia
{
    using ClosedXML.Excel;
    using DocTracking.Tracking;
    using System.Collections.Generic;

    /// <summary>
    /// GaltaRia Rhino Plugin
    /// Version 2.0 - Modular enhancement suite with centralized licensing
    /// </summary>
    public sealed class GaltaRiaPlugIn : PlugIn
    {
        /// <summary>
        /// The most recently constructed plug-in, set by the constructor; Instance throws while it
        /// is still null, and InstanceOrNull lets callers test for that instead.
        /// </summary>
        private static GaltaRiaPlugIn? _instance;

        // Product configuration
        public const string ProductId = "TEN";
        public const string ProductName = "GaltaRia";
        /// <summary>
        /// Passed to the TEN PluginLicenceManager as its trial length in days.
        /// </summary>
        public const int TrialDays = 30;

        // Licensing components
        private PluginLicenceManager? _licenceManager;
        /// <summary>
        /// When non-null, this manager answers every product query, including TEN's. It stays null
        /// when credentials are missing or license setup throws before it is built, and queries
        /// then fall back to _licenceManager.
        /// </summary>
        private MultiProductLicenceManager? _multiProductManager;

        // Security components
        private HardenedSecurityGuard? _securityGuard;
        /// <summary>
        /// Both this and _secureStorage feed DistributedLicenseValidator and LicenseGuard. The
        /// validator is created only after the security guard, TEN manager and storage all exist.
        /// </summary>
        private DistributedLicenseValidator? _distributedValidator;
        private ObfuscatedStorage? _secureStorage;

        // Feature state
        private bool _isLicenseValid;
        /// <summary>
        /// Set only when the comprehensive security check reports not secure. IsSecurityCompromised
        /// ORs it with the guard's own live flag.
        /// </summary>
        private bool _securityCompromised;
        /// <summary>
        /// Stops RegisterBlockBuilderPanel from registering the panel type twice. It is set only
        /// after RegisterPanel returns without throwing.
        /// </summary>
        private bool _blockBuilderPanelRegistered;
        private string _licenseMessage = string.Empty;

        public GaltaRiaPlugIn()
        {
            _instance = this;
        }

        public static GaltaRiaPlugIn Instance =>
            _instance ?? throw new InvalidOperationException("Plugin not initialized");

        public static GaltaRiaPlugIn? InstanceOrNull => _instance;

        /// <summary>
        /// Product version from assembly
        /// </summary>
        public static string ProductVersion
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
            }
        }

        /// <summary>
        /// Get credentials securely
        /// </summary>
        private static SecureCredentialManager.DataverseCredentials GetSecureCredentials()
        {
            // Credentials are read, and if they are invalid the store is re-checked and read once
            // more. The result can therefore still be invalid, and callers must test IsValid
            // themselves.
            var credentials = SecureCredentialManager.GetCredentials();

            if (!credentials.IsValid)
            {
                LibraryLog.Warning("No secure credentials found. Please configure via environment variables or run credential setup.");
                StoreInitialCredentialsIfNeeded();
                credentials = SecureCredentialManager.GetCredentials();
            }

            return credentials;
        }

        /// <summary>
        /// Check the credential store and warn if it holds no valid credentials
        /// </summary>
        private static void StoreInitialCredentialsIfNeeded()
        {
            // Writes nothing to the credential store: it only re-reads it and logs a warning when
            // nothing valid is there. A read failure is logged rather than thrown.
            try
            {
                // Check if credentials already exist
                var existing = SecureCredentialManager.GetCredentials();
                if (existing.IsValid)
                {
                    return; // Already have valid credentials
                }

                LibraryLog.Warning("No credentials found. Please configure environment variables or run the installer.");
            }
            catch (Exception ex)
            {
                LibraryLog.Warning($"Could not check credentials: {ex.Message}");
            }
        }

        /// <summary>
        /// Public accessor for the license manager
        /// </summary>
        public PluginLicenceManager? LicenceManager => _licenceManager;

        /// <summary>
        /// Public accessor for the multi-product license manager
        /// </summary>
        public MultiProductLicenceManager? MultiProductManager => _multiProductManager;

        /// <summary>
        /// Whether the license is valid and active
        /// </summary>
        public bool IsLicenseValid => _isLicenseValid;

        /// <summary>
        /// Current license status
        /// </summary>
        public LicenceStatus LicenseStatus => _licenceManager?.Status ?? LicenceStatus.Unknown;

        /// <summary>
        /// Current license message
        /// </summary>
        public string LicenseMessage => _licenseMessage;

        /// <summary>
        /// Whether running in trial mode
        /// </summary>
        public bool IsTrialMode => _licenceManager?.Status == LicenceStatus.Trial;

        /// <summary>
        /// Whether fully licensed
        /// </summary>
        public bool IsLicensed => _licenceManager?.Status == LicenceStatus.Valid;

        /// <summary>
        /// License expiry date if applicable
        /// </summary>
        public DateTime? ExpiryDate => _licenceManager?.ExpiryDate;

        /// <summary>
        /// Days remaining in license
        /// </summary>
        public int? DaysRemaining
        {
            get
            {
                // Null when there is no TEN manager or it has no expiry date.
                if (_licenceManager?.ExpiryDate == null) return null;
                // TimeSpan.Days truncates toward zero. An expiry 36 hours away gives 1, and one 10
                // hours away gives 0, the same value as an expired license.
                var days = (_licenceManager.ExpiryDate.Value - DateTime.UtcNow).Days;
                // A license that expired three days ago gives -3 here, which is clamped to 0.
                return Math.Max(0, days);
            }
        }

        /// <summary>
        /// Machine ID for license binding
        /// </summary>
        public string MachineId => _licenceManager?.MachineId ?? "Unknown";

        /// <summary>
        /// Whether the plugin has been tampered with
        /// </summary>
        public bool IsSecurityCompromised
        {
            // Reports a problem if either the startup check failed or the guard has flagged one
            // since.
            get { return _securityCompromised || (_securityGuard?.IsSecurityCompromised ?? false); }
        }

        /// <summary>
        /// Public accessor for the distributed license validator
        /// </summary>
        public DistributedLicenseValidator? Validator => _distributedValidator;

        /// <summary>
        /// Get status for specific product
        /// </summary>
        public LicenceStatus GetProductLicenseStatus(string productId)
        {
            // The multi-product manager takes precedence for every id once it exists, so the TEN
            // fallback below applies only when it was never created.
            if (_multiProductManager != null)
            {
                return _multiProductManager.GetStatus(productId);
            }

            // Fallback to legacy single-product status
            if (string.Equals(productId, ProductId, StringComparison.OrdinalIgnoreCase))
            {
                // This is Unknown as well when the TEN manager is null, for example after setup
                // found no credentials.
                return LicenseStatus;
            }

            return LicenceStatus.Unknown;
        }

        /// <summary>
        /// Check if specific product is in trial mode
        /// </summary>
        public bool IsProductTrial(string productId)
        {
            return GetProductLicenseStatus(productId) == LicenceStatus.Trial;
        }

        /// <summary>
        /// Check if specific product is licensed
        /// </summary>
        public bool IsProductLicensed(string productId)
        {
            return GetProductLicenseStatus(productId) == LicenceStatus.Valid;
        }

        /// <summary>
        /// Check if specific product is valid (licensed or trial)
        /// </summary>
        public bool IsProductValid(string productId)
        {
            // Trial counts as valid here. This is the test that gates both the Block Builder and
            // DocTracking panels.
            var status = GetProductLicenseStatus(productId);
            return status == LicenceStatus.Valid || status == LicenceStatus.Trial;
        }

        /// <summary>
        /// Get days remaining for specific product
        /// </summary>
        public int? GetProductDaysRemaining(string productId)
        {
            if (_multiProductManager != null)
            {
                // Goes straight to the manager, so an unregistered id gets whatever the manager
                // returns for it.
                return _multiProductManager.GetDaysRemaining(productId);
            }

            // Fallback to legacy
            if (string.Equals(productId, ProductId, StringComparison.OrdinalIgnoreCase))
            {
                return DaysRemaining;
            }

            return null;
        }

        /// <summary>
        /// Get expiry date for specific product
        /// </summary>
        public DateTime? GetProductExpiryDate(string productId)
        {
            if (_multiProductManager != null)
            {
                // Looks up the product's own manager; a null manager for an unknown id yields a
                // null date.
                var manager = _multiProductManager.GetManager(productId);
                return manager?.ExpiryDate;
            }

            // Fallback to legacy
            if (string.Equals(productId, ProductId, StringComparison.OrdinalIgnoreCase))
            {
                return ExpiryDate;
            }

            return null;
        }

        /// <summary>
        /// Activate license for specific product
        /// </summary>
        public async Task<(bool Success, string Message)> ActivateProductLicenseAsync(string productId, string licenseKey)
        {
            if (_multiProductManager != null)
            {
                // ConfigureAwait(false) means the caller's continuation may resume off Rhino's UI
                // thread.
                return await _multiProductManager.ActivateLicenseAsync(productId, licenseKey).ConfigureAwait(false);
            }

            // Fallback for TEN
            if (string.Equals(productId, ProductId, StringComparison.OrdinalIgnoreCase))
            {
                return await ActivateLicenseAsync(licenseKey).ConfigureAwait(false);
            }

            // Without the multi-product manager, only the TEN id (case-insensitive) can be
            // activated.
            return (false, $"Product '{productId}' not found. Register it with ProductRegistry first.");
        }

        /// <summary>
        /// Start trial for specific product
        /// </summary>
        public async Task<(bool Success, string Message)> StartProductTrialAsync(string productId)
        {
            if (_multiProductManager != null)
            {
                return await _multiProductManager.StartTrialAsync(productId).ConfigureAwait(false);
            }

            // Trials for any product, TEN included, need the multi-product manager; there is no
            // single-manager fallback here.
            return (false, "Multi-product manager not initialized");
        }

        /// <summary>
        /// The order matters. Commands and services are registered before licensing, and the panel
        /// registrations come after licensing because they call IsProductValid, which reads the
        /// managers that licensing creates.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                LibraryLog.Info($"=== {ProductName} v{ProductVersion} Loading ===");

                // Initialize enhancement systems
                InitializeEnhancements();

                // BLOCK on license initialization to ensure it completes before commands can run
                var licenseTask = Task.Run(() => InitializeLicenseAsync());
                // Blocks Rhino's load until license setup finishes, so no command runs before the
                // managers exist. Task.Run keeps the awaits inside from needing this thread to
                // continue.
                var licenseResult = licenseTask.GetAwaiter().GetResult();

                if (!licenseResult)
                {
                    RhinoApp.WriteLine($"{ProductName}: {_licenseMessage}");
                    LibraryLog.Warning($"License validation: {_licenseMessage}");
                }

                // Point SettingsProvider at the plug-in's PersistentSettings and reload.
                LibrarySettings.SettingsProvider = () => Settings;
                // Reloads only after the provider points at this plug-in's PersistentSettings, so
                // values are read from Rhino's stored settings.
                LibrarySettings.Instance.ReloadFromSettings();

                // Register Block Builder panel if its license is valid
                RegisterBlockBuilderPanel();

                // Register DocTracking panel if its license is valid
                RegisterDocTrackingPanel();

                // Set gumball alignment to Object by default
                SetGumballToObject();

                // Show startup notification
                ShowStartupMessage();

                LibraryLog.Info($"{ProductName} plugin loaded successfully");

                return LoadReturnCode.Success;
            }
            catch (Exception ex)
            {
                errorMessage = $"Failed to load {ProductName}: {ex.Message}";
                LibraryLog.Error(errorMessage);
                // Any exception anywhere in loading makes Rhino show errorMessage in a dialog;
                // steps after the failing one are skipped.
                return LoadReturnCode.ErrorShowDialog;
            }
        }

        /// <summary>
        /// DocTracking is stopped first, then the license objects, then the shared registries. One
        /// try block covers all of it, so a throwing step skips the rest, while base.OnShutdown
        /// still runs.
        /// </summary>
        protected override void OnShutdown()
        {
            try
            {
                DocumentTrackingHost.Shutdown();

                _securityGuard?.Dispose();
                _securityGuard = null;
                _distributedValidator = null;
                _secureStorage = null;

                if (_multiProductManager != null)
                {
                    // Unsubscribes before disposing, so a status change raised during disposal
                    // cannot reach the panel logic.
                    _multiProductManager.LicenseStatusChanged -= OnProductLicenseStatusChanged;
                    _multiProductManager.Dispose();
                    _multiProductManager = null;
                }

                _licenceManager?.Dispose();
                _licenceManager = null;

                // These clears undo what InitializeEnhancements and RegisterServices filled during
                // load.
                PluginManager.Instance.ShutdownAll();
                ZalnoDorServiceRegistration.UnregisterAll();
                global::BlockOnSurface.BlockOnSurfaceServiceRegistration.UnregisterAll();
                HotkeyRegistry.Instance.Clear();
                CommandRegistry.Instance.Clear();
                ServiceContainer.Instance.Clear();
                ServiceAccessTracker.Instance.Clear();

                LibraryLog.Info($"{ProductName} plugin shutdown complete");
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Plugin shutdown error", ex);
            }

            base.OnShutdown();
        }

        /// <summary>
        /// Runs for any product whose status changes. The log uses the registered product name and
        /// falls back to the raw id when the registry has none.
        /// </summary>
        private void OnProductLicenseStatusChanged(object? sender, ProductLicenseChangedEventArgs e)
        {
            var product = global::LicenceManager.ProductRegistry.Instance.GetProduct(e.ProductId);
            var productName = product?.ProductName ?? e.ProductId;

            LibraryLog.Info($"[{productName}] License status changed: {e.OldStatus} -> {e.NewStatus}");

            // Update TEN license state if this is the TEN product
            if (string.Equals(e.ProductId, GaltaRiaPlugIn.ProductId, StringComparison.OrdinalIgnoreCase))
            {
                // Keeps IsLicenseValid in step with TEN's status, with trial counting as valid.
                _isLicenseValid = e.NewStatus == LicenceStatus.Valid || e.NewStatus == LicenceStatus.Trial;
            }

            // Update Block Builder panel based on BBD license status
            if (string.Equals(e.ProductId, "BBD", StringComparison.OrdinalIgnoreCase))
            {
                // Only a crossing between valid and not valid acts. A change from Trial to Valid
                // leaves the panel alone, while Trial to Unknown closes it.
                var wasLicensed = e.OldStatus == LicenceStatus.Valid || e.OldStatus == LicenceStatus.Trial;
                var isLicensed = e.NewStatus == LicenceStatus.Valid || e.NewStatus == LicenceStatus.Trial;

                if (wasLicensed && !isLicensed)
                {
                    LibraryLog.Info("[BlockBuilder] License expired or invalidated - closing panel");
                    // _blockBuilderPanelRegistered stays true after this close.
                    CloseBlockBuilderPanel();
                }
                else if (!wasLicensed && isLicensed)
                {
                    LibraryLog.Info("[BlockBuilder] License activated - registering panel");
                    RegisterBlockBuilderPanel();
                }
            }

            if (string.Equals(e.ProductId, "DOC", StringComparison.OrdinalIgnoreCase))
            {
                // Same crossing rule as Block Builder: losing validity shuts tracking down, and
                // gaining it runs the full DocTracking registration again.
                var wasLicensed = e.OldStatus == LicenceStatus.Valid || e.OldStatus == LicenceStatus.Trial;
                var isLicensed = e.NewStatus == LicenceStatus.Valid || e.NewStatus == LicenceStatus.Trial;

                if (wasLicensed && !isLicensed)
                {
                    LibraryLog.Info("[DocTracking] License expired or invalidated - shutting down tracking");
                    DocumentTrackingHost.Shutdown();
                }
                else if (!wasLicensed && isLicensed)
                {
                    LibraryLog.Info("[DocTracking] License activated - initializing tracking");
                    RegisterDocTrackingPanel();
                }
            }
        }

        /// <summary>
        /// Runs the security check, sets up storage and credentials, registers products, builds and
        /// initializes the multi-product manager, then the TEN manager and distributed validator.
        /// Every path shown returns true, so load continues even when licensing is unavailable.
        /// </summary>
        private async Task<bool> InitializeLicenseAsync()
        {
            try
            {
                LibraryLog.Info("Initializing security systems...");

                _securityGuard = HardenedSecurityGuard.GetInstance(ProductId);
                // The path and method name are passed to the guard's check. A failed check only
                // sets _securityCompromised and logs; setup carries on.
                var scResult = _securityGuard.PerformComprehensiveCheck(
                    "C:\\Users\\devuser\\Projects\\rhino\\GaltaRia\\src\\GaltaRia\\GaltaRiaPlugIn.cs",
                    nameof(InitializeLicenseAsync));

                if (!scResult.IsSecure)
                {
                    _securityCompromised = true;
                    LibraryLog.Warning($"Security check failed: {scResult.Summary}");
                }
                else
                {
                    LibraryLog.Info("Security check passed");
                }

                // Storage is keyed by ProductId and kept for the distributed validator.
                _secureStorage = new ObfuscatedStorage(ProductId);

                LibraryLog.Info("Loading secure credentials...");
                var credentials = GetSecureCredentials();

                // With no credentials both managers stay null. Every product then reports Unknown,
                // no licensed panel registers, and the hub itself still counts as usable.
                if (!credentials.IsValid)
                {
                    LibraryLog.Error("No valid credentials found. License system disabled.");
                    _isLicenseValid = true;
                    _licenseMessage = "Hub ready (credentials not configured)";
                    return true;
                }

                LibraryLog.Info("Secure credentials loaded successfully");

                // Initialize all products (registers BBD, BOS in ProductRegistry)
                global::LicenceManager.ProductRegistry.InitializeBuiltInProducts();
                // Logs how many products InitializeBuiltInProducts left in the registry.
                LibraryLog.Info($"Registered {(global::LicenceManager.ProductRegistry.Instance.AllProducts.Length)} products for licensing");

                // The heartbeat is on for the multi-product manager. The handler is attached
                // before InitializeAllProductsAsync, so status changes during the first check
                // already reach OnProductLicenseStatusChanged.
                _multiProductManager = new MultiProductLicenceManager(
                    credentials.EnvironmentUrl,
                    credentials.TenantId,
                    credentials.ClientId,
                    credentials.ClientSecret,
                    enableHeartbeat: true);
                    // offlineCacheEnabled: true);  (no such option: every manager keeps an offline cache)

                _multiProductManager.LicenseStatusChanged += OnProductLicenseStatusChanged;

                await _multiProductManager.InitializeAllProductsAsync().ConfigureAwait(false);

                // The hub counts as valid regardless of individual product results; per-product
                // gating happens through IsProductValid.
                _isLicenseValid = true;
                _licenseMessage = "Hub ready - individual products require licenses";

                // The TEN manager is built last, with the accepted key prefixes and trial length.
                // Activation uses it, while status queries prefer the multi-product manager.
                _licenceManager = new PluginLicenceManager(
                    ProductId,
                    ProductName,
                    credentials.EnvironmentUrl,
                    credentials.TenantId,
                    credentials.ClientId,
                    credentials.ClientSecret,
                    AcceptedKeyPrefixes,
                    TrialDays,
                    enableHeartbeat: true);
                    // offlineCacheEnabled: false,  (no such option: the manager always keeps an offline cache)
                    // storeCredentials: false);    (no such option: the manager never stores credentials)

                if (_securityGuard != null && _licenceManager != null && _secureStorage != null)
                {
                    _distributedValidator = new DistributedLicenseValidator(
                        _licenceManager,
                        _securityGuard,
                        _secureStorage);

                    LibraryLog.Info("Distributed license validator initialized");

                    // Hands the validator and guard to the static LicenseGuard so code outside
                    // this class can run distributed checks.
                    LicenseGuard.Initialize(_distributedValidator, _securityGuard);
                    LibraryLog.Info("Static LicenseGuard initialized for distributed validation");
                }

                return true;
            }
            catch (Exception ex)
            {
                LibraryLog.Error($"License initialization failed: {ex.Message}");
                // Any exception still reports success in offline mode. Fields assigned before the
                // throw keep their values, and fields after it stay null.
                _isLicenseValid = true;
                _licenseMessage = "Hub ready (offline mode)";
                return true;
            }
        }

        /// <summary>
        /// Activate a license key.
        /// </summary>
        public async Task<(bool Success, string Message)> ActivateLicenseAsync(string licenseKey)
        {
            // The manager is null when credentials were missing or setup threw before it was
            // built.
            if (_licenceManager == null)
            {
                return (false, "License manager not initialized");
            }

            try
            {
                var (success, message) = await _licenceManager.ActivateLicenceAsync(licenseKey).ConfigureAwait(false);

                if (success)
                {
                    _isLicenseValid = true;
                    _licenseMessage = "License activated successfully";
                    // Starts the heartbeat again on the TEN manager after a successful activation.
                    _licenceManager.StartHeartbeat();
                    return (true, _licenseMessage);
                }

                // Falls back to a generic message when the manager returns no message.
                return (false, message ?? "Invalid license key or activation failed");
            }
            catch (Exception ex)
            {
                return (false, $"Activation error: {ex.Message}");
            }
        }

        /// <summary>
        /// Refresh license status from server.
        /// </summary>
        public async Task RefreshLicenseStatusAsync()
        {
            // Does nothing until the TEN manager exists. Otherwise it reruns the whole setup,
            // including the security check and construction of new managers.
            if (_licenceManager == null) return;

            await InitializeLicenseAsync().ConfigureAwait(false);
        }

        private void InitializeEnhancements()
        {
            // Services are registered before commands, and plug-in modules are initialized only
            // once both are in place; the loaded event is published last.
            MetricsCollector.Instance.IncrementCounter("plugin.loaded", 1L);
            HotkeyRegistry.Instance.Clear();
            RegisterServices();
            RegisterCommands();
            PluginManager.Instance.InitializeAll();
            ServiceAccessTracker.Instance.Clear();
            EventHub.Instance.Publish(new PluginLoadedEvent(null, true));
        }

        private void RegisterServices()
        {
            // Puts the shared singletons in the container, then lets the ZalnoDor and
            // BlockOnSurface modules add their own services.
            var container = ServiceContainer.Instance;
            container.RegisterSingleton(EventHub.Instance);
            container.RegisterSingleton(MetricsCollector.Instance);
            container.RegisterSingleton(HotkeyRegistry.Instance);
            container.RegisterSingleton(CommandRegistry.Instance);
            container.RegisterSingleton(PluginManager.Instance);
            container.RegisterSingleton(ServiceAccessTracker.Instance);
            ZalnoDorServiceRegistration.RegisterAll();
            global::BlockOnSurface.BlockOnSurfaceServiceRegistration.RegisterAll();
        }

        private void RegisterCommands()
        {
            // Each entry gives a command name, its description, a category and the command type.
            var registry = CommandRegistry.Instance;

            // Launcher commands
            registry.Register("Ten_BlockBuilder", "Open Block Builder panel for creating and managing block geometry", "Block Building", typeof(Ten_BlockBuilderCommand));

            // Enhancement commands
            registry.Register("Ten_OrientOnSrf", "Orient multiple blocks on surface with pair navigation", "Block Placement", typeof(Ten_OrientOnSrfCommand));
            registry.Register("Ten_Document", "Document tracking and session management panel", "Document Tracking", typeof(Ten_DocumentCommand));

            // Free commands
            registry.Register("Ten_FreeOrient", "Free block orientation (no license required)", "Block Placement", typeof(Ten_FreeOrientCommand));
            registry.Register("Ten_FreeBlockOnSrf", "Free block on surface placement (no license required)", "Block Placement", typeof(Ten_FreeBlockOnSrfCommand));
            registry.Register("Ten_FreeLibraryFolder", "Set library folder path for block loading (free)", "Settings", typeof(Ten_FreeLibraryFolderCommand));

            // License management
            registry.Register("Ten_ProductLicense", "Manage licenses for all GaltaRia products", "License", typeof(Ten_ProductLicenseCommand));

            // Help
            registry.Register("Ten_About", "Show product information and support", "Help", typeof(Ten_AboutCommand));
        }

        private void RegisterBlockBuilderPanel()
        {
            try
            {
                // The license test comes before the duplicate test, so an unlicensed product is
                // reported as such even if its panel was registered earlier.
                if (!IsProductValid("BBD"))
                {
                    LibraryLog.Info($"Block Builder panel not registered: BBD license is not valid");
                    return;
                }

                if (_blockBuilderPanelRegistered)
                {
                    LibraryLog.Info($"Block Builder panel already registered");
                    return;
                }

                // Resolved before registering, since the icon depends on the running Rhino
                // version.
                var panelIcon = GetBlockBuilderPanelIcon();

                global::Rhino.UI.Panels.RegisterPanel(
                    this,
                    typeof(BlockBuilderPanel),
                    "Block Builder",
                    panelIcon);

                // Set only on success, so after a failure a later call retries registration.
                _blockBuilderPanelRegistered = true;
                LibraryLog.Info($"Block Builder panel registered");
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Failed to register Block Builder panel", ex);
            }
        }

        private void CloseBlockBuilderPanel()
        {
            try
            {
                // Closes by the panel's id; the registration itself and
                // _blockBuilderPanelRegistered are left as they are.
                global::Rhino.UI.Panels.ClosePanel(BlockBuilderPanel.PanelId);
                LibraryLog.Info($"Block Builder panel closed due to license expiration");
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Failed to close Block Builder panel", ex);
            }
        }

        private void RegisterDocTrackingPanel()
        {
            try
            {
                if (!IsProductValid("DOC"))
                {
                    LibraryLog.Info($"DocTracking panel not registered: DOC license is not valid");
                    return;
                }

                // Hands the panel type, an icon provider and an Excel export callback to
                // DocumentTrackingHost, which calls them later.
                DocumentTrackingHost.Initialize(new DocumentTrackingConfiguration
                {
                    Owner = this,
                    LogPrefix = "[DocTracking]",
                    PanelTitle = "Document Tracking",
                    PanelType = typeof(DocTrackingPanel),
                    PanelIconProvider = GetDocTrackingPanelIcon,
                    ExcelExporter = ExportDocTrackingToExcel,
                });

                LibraryLog.Info("DocTracking panel registered");
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Failed to register DocTracking panel", ex);
            }
        }

        private static System.Drawing.Icon? GetDocTrackingPanelIcon()
        {
            try
            {
                // Reads the icon embedded in the DocTracking assembly. A missing resource or any
                // load failure yields null.
                using var stream = typeof(DocTrackingPanel).Assembly.GetManifestResourceStream("DocTracking.images.icon.ico");
                return stream == null ? null : new System.Drawing.Icon(stream);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Appends one row per summary to the named sheet of the workbook at exportPath, creating
        /// the workbook or sheet when needed.
        /// </summary>
        private static void ExportDocTrackingToExcel(
            string exportPath,
            string sheetName,
            IReadOnlyCollection<DocumentSummaryInfo> summaries)
        {
            using var workbook = ExcelHelper.OpenOrCreateWorkbook(exportPath);
            var worksheet = ExcelHelper.GetOrCreateWorksheet(workbook, sheetName);
            var lastRow = ExcelHelper.GetLastRow(worksheet);

            // An empty sheet gets the standard headers, and row 1 then counts as the last used
            // row.
            if (lastRow == 0)
            {
                ExcelHelper.EnsureStandardHeaders(worksheet);
                lastRow = 1;
            }

            // One local timestamp is shared by every row of a single export.
            var recordedAt = DateTime.Now;
            foreach (var summary in summaries)
            {
                // Rows follow on from the last used row. With a header plus four rows the last row
                // is 5, so three summaries land in rows 6, 7 and 8.
                lastRow++;
                ExcelHelper.WriteTrackingRow(
                    worksheet,
                    lastRow,
                    recordedAt,
                    summary.DocumentName,
                    summary.TotalDuration,
                    summary.SessionCount,
                    summary.RhinoVersion);
            }

            // Saves once after all rows are written; an empty collection still saves the headers
            // or the unchanged sheet.
            ExcelHelper.AutoFitAndSave(workbook, worksheet, exportPath);
        }


        private void SetGumballToObject()
        {
            try
            {
                // Runs the scripted GumballAlignment command without echo. A failure is only
                // logged, so load continues.
                RhinoApp.RunScript("_-GumballAlignment _Object _Enter", false);
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Failed to set Gumball alignment", ex);
            }
        }

        private void ShowStartupMessage()
        {
            // Printed on every load, whatever the license outcome.
            RhinoApp.WriteLine($"{ProductName} v{ProductVersion} [OK Ready]");
            RhinoApp.WriteLine("  Hub: Free (no license required)");
            RhinoApp.WriteLine("  Products: Run Ten_ProductLicense to manage BBD/BOS/DOC licenses");
            RhinoApp.WriteLine("  Commands: Ten_BlockBuilder, Ten_OrientOnSrf, Ten_Document, Ten_FreeOrient, Ten_FreeLibraryFolder, Ten_ProductLicense");
        }

        /// <summary>
        /// Tries the icon embedded in this assembly and falls back to the system application icon.
        /// Rhino 8 and later get it as is; older versions get a copy drawn on the control
        /// background color.
        /// </summary>
        private static System.Drawing.Icon? GetBlockBuilderPanelIcon()
        {
            System.Drawing.Icon? icon = null;

            try
            {
                using var stream = typeof(GaltaRiaPlugIn).Assembly.GetManifestResourceStream(
                    "GaltaRia.images.icon.ico");

                if (stream != null)
                {
                    icon = new System.Drawing.Icon(stream);
                }
            }
            catch
            {
                icon = null;
            }

            // Covers both a missing resource and a failed load.
            icon ??= System.Drawing.SystemIcons.Application;

            // Rhino 8 and later use the icon as is; older versions get a light
            // background behind it.
            if (RhinoApp.Version.Major >= 8)
            {
                return icon;
            }

            return CreatePanelIconWithBackground(icon, System.Drawing.SystemColors.Control);
        }

        /// <summary>
        /// Draws the icon over a solid fill in a 32-bit ARGB bitmap of the same size, then turns
        /// that bitmap into a new icon.
        /// </summary>
        private static System.Drawing.Icon CreatePanelIconWithBackground(
            System.Drawing.Icon icon,
            System.Drawing.Color backgroundColor)
        {
            var size = icon.Size;

            using var bitmap = new System.Drawing.Bitmap(
                size.Width,
                size.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(backgroundColor);
                graphics.DrawIcon(
                    icon,
                    new System.Drawing.Rectangle(System.Drawing.Point.Empty, size));
            }

            // GetHicon creates a native icon handle that Icon.FromHandle does not take ownership
            // of.
            var iconHandle = bitmap.GetHicon();
            try
            {
                using var backedIcon = System.Drawing.Icon.FromHandle(iconHandle);
                // A clone is returned so the native handle can be destroyed in the finally block
                // while the caller keeps a usable icon.
                return (System.Drawing.Icon)backedIcon.Clone();
            }
            finally
            {
                DestroyIcon(iconHandle);
            }
        }

        /// <summary>
        /// Win32 call that frees the handle created by Bitmap.GetHicon.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(nint hIcon);

        // Accepted license key prefixes
        private static readonly string[] AcceptedKeyPrefixes = { "TEN-", "TENH-" };
    }
}
