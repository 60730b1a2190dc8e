using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LicenceManager.Contracts;
using LicenceManager.Security;

namespace LicenceManager
{
    /// <summary>
    /// Event args for product license status changes.
    /// </summary>
    public sealed class ProductLicenseChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the product ID whose license status changed.
        /// </summary>
        public string ProductId { get; }

        /// <summary>
        /// Gets the previous license status.
        /// </summary>
        public LicenceStatus OldStatus { get; }

        /// <summary>
        /// Gets the new license status.
        /// </summary>
        public LicenceStatus NewStatus { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductLicenseChangedEventArgs"/> class.
        /// </summary>
        /// <param name="productId">The product ID whose license status changed.</param>
        /// <param name="oldStatus">The previous license status.</param>
        /// <param name="newStatus">The new license status.</param>
        public ProductLicenseChangedEventArgs(string productId, LicenceStatus oldStatus, LicenceStatus newStatus)
        {
            // ProductId holds the ID as the caller passed it, not the upper-cased dictionary key.
            ProductId = productId;
            OldStatus = oldStatus;
            NewStatus = newStatus;
        }
    }

    /// <summary>
    /// Manages licenses for multiple products.
    /// </summary>
    public sealed class MultiProductLicenceManager : IMultiProductLicenseManager, IDisposable
    {
        /// <summary>
        /// Keys are upper-cased before use, and the comparer is also case-insensitive, so "abc" and
        /// "ABC" share one manager.
        /// </summary>
        private readonly ConcurrentDictionary<string, PluginLicenceManager> _managers
            = new ConcurrentDictionary<string, PluginLicenceManager>(StringComparer.OrdinalIgnoreCase);
        private readonly string _environmentUrl;
        private readonly string _tenantId;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly bool _enableHeartbeat;
        private readonly bool _enableTamperProtection;
        private bool _disposed;
        /// <summary>
        /// Volatile so that a value written by one thread is visible to the others. Two threads
        /// racing on the first read only compute the same kind of value twice.
        /// </summary>
        private volatile string _cachedMachineId;

        /// <summary>
        /// Raised when a product's license status changes.
        /// </summary>
        public event EventHandler<ProductLicenseChangedEventArgs> LicenseStatusChanged;

        /// <summary>
        /// Creates a MultiProductLicenseManager with shared Dataverse settings.
        /// Products are added dynamically when queried.
        /// </summary>
        public MultiProductLicenceManager(string environmentUrl, string tenantId, string clientId, string clientSecret, bool enableHeartbeat = true, bool enableTamperProtection = true)
        {
            _environmentUrl = environmentUrl ?? throw new ArgumentNullException(nameof(environmentUrl));
            _tenantId = tenantId ?? throw new ArgumentNullException(nameof(tenantId));
            _clientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
            _clientSecret = clientSecret ?? throw new ArgumentNullException(nameof(clientSecret));
            _enableHeartbeat = enableHeartbeat;
            _enableTamperProtection = enableTamperProtection;
        }

        /// <summary>
        /// Gets or creates a license manager for a specific product.
        /// </summary>
        public PluginLicenceManager GetOrCreateManager(string productId)
        {
            if (string.IsNullOrWhiteSpace(productId))
            {
                throw new ArgumentException("Product ID cannot be empty", nameof(productId));
            }

            var normalizedId = productId.ToUpperInvariant();
            // Under contention, GetOrAdd can run CreateManagerForProduct more than once for the
            // same key, but only one result is stored and returned. The factory receives the
            // upper-cased ID.
            return _managers.GetOrAdd(normalizedId, CreateManagerForProduct);
        }

        /// <summary>
        /// Gets an existing manager without creating one.
        /// Returns null if no manager exists for the product.
        /// </summary>
        public PluginLicenceManager GetManager(string productId)
        {
            // Never creates a manager. Blank or unknown IDs give null, which GetStatus turns into
            // NotRegistered.
            if (string.IsNullOrWhiteSpace(productId)) return null;
            _managers.TryGetValue(productId.ToUpperInvariant(), out var manager);
            return manager;
        }

        /// <summary>
        /// Gets all currently initialized managers.
        /// </summary>
        public IReadOnlyCollection<PluginLicenceManager> AllManagers =>
            _managers.Values.ToList().AsReadOnly();

        /// <summary>
        /// Creates a manager for a specific product, looking up settings from ProductRegistry.
        /// </summary>
        private PluginLicenceManager CreateManagerForProduct(string productId)
        {
            var product = ProductRegistry.Instance.GetProduct(productId);
            if (product == null)
            {
                throw new InvalidOperationException(
                    $"Product '{productId}' is not registered. Register it first with ProductRegistry.Register().");
            }

            return new PluginLicenceManager(
                product.ProductId,
                product.ProductName,
                _environmentUrl,
                _tenantId,
                _clientId,
                _clientSecret,
                product.AcceptedKeyPrefixes,
                product.TrialDays,
                enforceFingerprintQuality: true, // Always enforce for multi-product
                enableHeartbeat: _enableHeartbeat,
                enableTamperProtection: _enableTamperProtection);
        }

        /// <summary>
        /// Gets the current status of a product.
        /// </summary>
        public LicenceStatus GetStatus(string productId)
        {
            var manager = GetManager(productId);
            return manager?.Status ?? LicenceStatus.NotRegistered;
        }

        /// <summary>
        /// Checks if a product is valid (licensed or in trial).
        /// </summary>
        public bool IsValid(string productId)
        {
            var status = GetStatus(productId);
            return status == LicenceStatus.Licensed || status == LicenceStatus.Trial;
        }

        /// <summary>
        /// Checks if a product is currently in trial mode.
        /// </summary>
        public bool IsTrial(string productId) => GetStatus(productId) == LicenceStatus.Trial;

        /// <summary>
        /// Checks if a product has a valid license activated.
        /// </summary>
        public bool IsLicensed(string productId) => GetStatus(productId) == LicenceStatus.Licensed;

        /// <summary>
        /// Gets days remaining for a product.
        /// </summary>
        public int? GetDaysRemaining(string productId)
        {
            var manager = GetManager(productId);
            if (manager?.ExpiryDate == null) return null;

            // TimeSpan.Days truncates toward zero. An expiry 2.9 days away gives 2, and one
            // already past gives a negative number, which is clamped to 0.
            var remaining = (manager.ExpiryDate.Value - DateTime.UtcNow).Days;
            return Math.Max(0, remaining);
        }

        /// <summary>
        /// Gets the expiry date for a product.
        /// </summary>
        public DateTime? GetProductExpiryDate(string productId)
        {
            return GetManager(productId)?.ExpiryDate;
        }

        /// <summary>
        /// Gets the machine ID for this device (same for all products).
        /// </summary>
        public string MachineId
        {
            get
            {
                var cached = _cachedMachineId;
                if (cached != null) return cached;

                // All managers use the same machine ID, so get from first one
                var firstManager = _managers.Values.FirstOrDefault();
                cached = firstManager?.MachineId ?? "Unknown";
                _cachedMachineId = cached;
                return cached;
            }
        }

        /// <summary>
        /// Gets all initialized product statuses.
        /// </summary>
        public IReadOnlyDictionary<string, LicenceStatus> GetAllStatuses()
        {
            // Keys are the upper-cased IDs. The returned dictionary uses the default
            // case-sensitive comparer.
            return _managers.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Status);
        }

        /// <summary>
        /// Initializes and checks license for a specific product.
        /// </summary>
        public async Task<LicenceStatus> InitializeProductAsync(string productId)
        {
            var manager = GetOrCreateManager(productId);
            // The status is captured before the await so the event fires only when this call
            // changed it. The event carries the caller's productId.
            var previousStatus = manager.Status;
            await manager.CheckLicenceStatusAsync().ConfigureAwait(false);

            if (manager.Status != previousStatus)
            {
                OnLicenseStatusChanged(productId, previousStatus, manager.Status);
            }

            return manager.Status;
        }

        /// <summary>
        /// Activates a license for a specific product.
        /// </summary>
        public async Task<(bool success, string message)> ActivateLicenseAsync(string productId, string licenseKey)
        {
            var manager = GetOrCreateManager(productId);
            var previousStatus = manager.Status;
            var result = await manager.ActivateLicenceAsync(licenseKey).ConfigureAwait(false);

            if (manager.Status != previousStatus)
            {
                OnLicenseStatusChanged(productId, previousStatus, manager.Status);
            }

            return result;
        }

        /// <summary>
        /// Starts a local trial for a product.
        /// </summary>
        public async Task<(bool success, string message)> StartTrialAsync(string productId)
        {
            var manager = GetOrCreateManager(productId);
            var previousStatus = manager.Status;
            var result = await manager.StartTrialAsync().ConfigureAwait(false);

            if (manager.Status != previousStatus)
            {
                OnLicenseStatusChanged(productId, previousStatus, manager.Status);
            }

            // Reduces the manager's result to a tuple so it matches the
            // IMultiProductLicenseManager signature.
            return (result.Success, result.Message);
        }

        /// <summary>
        /// Initializes all registered products.
        /// </summary>
        public async Task InitializeAllProductsAsync()
        {
            // Runs all products concurrently. Task.WhenAll waits for every task to finish, and the
            // await then rethrows the first failure.
            var tasks = ProductRegistry.Instance.AllProducts
                .Select(p => InitializeProductAsync(p.ProductId))
                .ToList();
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Refreshes status for all initialized products.
        /// </summary>
        public async Task RefreshAllStatusAsync()
        {
            // Only products that already have a manager are refreshed. Unlike
            // InitializeProductAsync, no LicenseStatusChanged is raised here.
            var tasks = _managers.Values
                .Select(m => m.CheckLicenceStatusAsync())
                .ToList();
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        // Explicit IMultiProductLicenseManager implementation
        LicenceStatus IMultiProductLicenseManager.GetProductStatus(string productId) => GetStatus(productId);
        int? IMultiProductLicenseManager.GetProductDaysRemaining(string productId) => GetDaysRemaining(productId);
        Task<(bool, string)> IMultiProductLicenseManager.ActivateProductAsync(string productId, string licenseKey)
            => ActivateLicenseAsync(productId, licenseKey);
        Task<(bool, string)> IMultiProductLicenseManager.StartProductTrialAsync(string productId)
            => StartTrialAsync(productId);

        /// <summary>
        /// Raises the LicenseStatusChanged event.
        /// </summary>
        private void OnLicenseStatusChanged(string productId, LicenceStatus oldStatus, LicenceStatus newStatus)
        {
            var args = new ProductLicenseChangedEventArgs(productId, oldStatus, newStatus);

            // Raise is given the current delegate value, so handlers attached after this point are
            // not called for this change.
            Core.SafeEventInvoker.Raise(LicenseStatusChanged, this, args, nameof(LicenseStatusChanged));
        }

        /// <summary>
        /// Disposes all managed license managers.
        /// </summary>
        public void Dispose()
        {
            // The flag makes repeated Dispose calls a no-op.
            if (_disposed) return;
            _disposed = true;

            foreach (var manager in _managers.Values)
            {
                manager.Dispose();
            }
            // Cleared after disposing, so AllManagers and GetAllStatuses are empty afterwards.
            _managers.Clear();
        }
    }
}
