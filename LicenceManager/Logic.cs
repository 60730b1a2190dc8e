using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LicenceManager.Security;
using LicenceManager.Contracts;


namespace LicenceManager
{
    #region Dataverse Trial Record Client

    /// <summary>
    /// Product information for trial tracking
    /// </summary>
    public sealed class ProductInfo
    {
        /// <summary>
        /// Gets the product identifier
        /// </summary>
        public string ProductId { get; }
        
        /// <summary>
        /// Gets the product name
        /// </summary>
        public string ProductName { get; }

        /// <summary>
        /// Gets the accepted key prefixes for this product
        /// </summary>
        public string[] AcceptedKeyPrefixes { get; }

        /// <summary>
        /// Gets the trial duration in days
        /// </summary>
        public int TrialDays { get; }

        /// <summary>
        /// Gets whether this is a hub entitlement product (unlocks all products)
        /// </summary>
        public bool IsHubProduct { get; }

        /// <summary>
        /// Gets the product description
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Gets the product purchase/information URL
        /// </summary>
        public string PurchaseUrl { get; }

        /// <summary>
        /// Initializes product information
        /// </summary>
        public ProductInfo(string productId, string productName, string[] acceptedKeyPrefixes,
                          int trialDays = 30, bool isHubProduct = false, string description = "", string purchaseUrl = null)
        {
            // productId must be checked before the prefix default below calls ToUpperInvariant on
            // it. The constructor keeps this order so a null id reports ArgumentNullException.
            ProductId = productId ?? throw new ArgumentNullException(nameof(productId));
            ProductName = productName ?? throw new ArgumentNullException(nameof(productName));
            // Only a null array gets the default prefix. For example, "bos" becomes { "BOS-" }. An
            // empty array is kept as given and accepts no prefix.
            AcceptedKeyPrefixes = acceptedKeyPrefixes ?? new[] { productId.ToUpperInvariant() + "-" };
            // trialDays is stored without range checks. Zero or negative values are accepted here.
            TrialDays = trialDays;
            IsHubProduct = isHubProduct;
            Description = description;
            PurchaseUrl = purchaseUrl;
        }

        /// <summary>
        /// Creates a simple product info with default prefix
        /// </summary>
        public static ProductInfo Create(string productId, string productName, string description = "")
        {
            // Create spells out the same default prefix the constructor would derive, and leaves
            // purchaseUrl null.
            return new ProductInfo(
                productId: productId,
                productName: productName,
                acceptedKeyPrefixes: new[] { productId.ToUpperInvariant() + "-" },
                trialDays: 30,
                isHubProduct: false,
                description: description
            );
        }
    }

    /// <summary>
    /// Registry of available products for licensing
    /// </summary>
    public sealed class ProductRegistry : IProductRegistry
    {
        /// <summary>
        /// Keys are uppercased on every add, lookup and removal, and the comparer also ignores
        /// case. As a result, "bos" and "BOS" always name the same entry.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ProductInfo> _products =
            new System.Collections.Concurrent.ConcurrentDictionary<string, ProductInfo>(
                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each cache is null until first read and is set back to null on every change. A read
        /// after a change therefore rebuilds from the dictionary. Any new mutating method must call
        /// InvalidateProductCache.
        /// </summary>
        private volatile ProductInfo[] _cachedProductArray;
        private volatile IReadOnlyCollection<ProductInfo> _cachedProductCollection;
        private volatile ProductInfo _cachedHubProduct;

        /// <summary>
        /// Gets the singleton instance of the product registry
        /// </summary>
        public static IProductRegistry Instance { get; } = new ProductRegistry();

        #region IProductRegistry Explicit Implementation

        /// <summary>
        /// Callers get the shared cached array, not a copy. The same instance is returned until the
        /// next Register, Unregister or Clear.
        /// </summary>
        ProductInfo[] IProductRegistry.AllProducts => GetCachedProductArray();
        ProductInfo IProductRegistry.GetProduct(string productId) => GetProduct(productId);
        bool IProductRegistry.IsValidProduct(string productId) => IsRegistered(productId);

        #endregion

        /// <summary>
        /// Gets all registered products
        /// </summary>
        public System.Collections.Generic.IReadOnlyCollection<ProductInfo> AllProducts => GetCachedProductCollection();

        private ProductInfo[] GetCachedProductArray()
        {
            var array = _cachedProductArray;
            if (array != null) return array;

            // The array is a snapshot of the values at this moment. Its order is whatever the
            // dictionary enumerates, not registration order.
            array = _products.Values.ToArray();
            _cachedProductArray = array;
            return array;
        }

        private IReadOnlyCollection<ProductInfo> GetCachedProductCollection()
        {
            var collection = _cachedProductCollection;
            if (collection != null) return collection;

            // The read-only wrapper sits over the same cached array, so both views show the same
            // snapshot.
            collection = Array.AsReadOnly(GetCachedProductArray());
            _cachedProductCollection = collection;
            return collection;
        }

        /// <summary>
        /// Gets the hub entitlement product
        /// </summary>
        public ProductInfo HubProduct
        {
            get
            {
                var cached = _cachedHubProduct;
                if (cached != null) return cached;

                // When several hub products exist, the first one enumerated wins. When none
                // exists, null is cached, which reads as "not computed", so every call rescans.
                cached = _products.Values.FirstOrDefault(p => p.IsHubProduct);
                _cachedHubProduct = cached;
                return cached;
            }
        }

        /// <summary>
        /// Registers a product
        /// </summary>
        public bool Register(ProductInfo product)
        {
            if (product == null) throw new ArgumentNullException(nameof(product));
            // TryAdd keeps the existing entry on a duplicate id in any casing and returns false.
            // The caches are only invalidated when something was actually added.
            var added = _products.TryAdd(product.ProductId.ToUpperInvariant(), product);
            if (added)
            {
                InvalidateProductCache();
            }
            return added;
        }

        private void InvalidateProductCache()
        {
            _cachedProductArray = null;
            _cachedProductCollection = null;
            _cachedHubProduct = null;
        }

        /// <summary>
        /// Gets a product by ID
        /// </summary>
        public ProductInfo GetProduct(string productId)
        {
            // Null, empty or whitespace ids return null rather than throwing. IsRegistered and
            // Unregister return false for the same input.
            if (string.IsNullOrWhiteSpace(productId))
                return null;

            _products.TryGetValue(productId.ToUpperInvariant(), out var product);
            return product;
        }

        /// <summary>
        /// Checks if a product is registered
        /// </summary>
        public bool IsRegistered(string productId)
        {
            if (string.IsNullOrWhiteSpace(productId))
                return false;
            return _products.ContainsKey(productId.ToUpperInvariant());
        }

        /// <summary>
        /// Unregisters a product
        /// </summary>
        public bool Unregister(string productId)
        {
            if (string.IsNullOrWhiteSpace(productId))
                return false;
            
            var removed = _products.TryRemove(productId.ToUpperInvariant(), out _);
            if (removed)
            {
                InvalidateProductCache();
            }
            return removed;
        }

        /// <summary>
        /// Clears all registered products
        /// </summary>
        public void Clear()
        {
            // The dictionary is cleared before the caches are dropped, so a rebuild triggered in
            // between sees the emptied set.
            _products.Clear();
            InvalidateProductCache();
        }

        /// <summary>
        /// Registers built-in products from the current constants
        /// </summary>
        public void RegisterBuiltInProducts()
        {
            // Register ignores duplicates, so calling this again leaves existing entries in place.
            // The return values are not checked. A product registered earlier under one of these
            // ids keeps its own settings.
            Register(new ProductInfo(
                productId: "BBD",
                productName: "BlockBuilder",
                acceptedKeyPrefixes: new[] { "BBD-", "BB-" },
                trialDays: 30,
                description: "Visual block definition and hierarchy tools for Rhino",
                purchaseUrl: "https://galbefen.net/products/blockbuilder"
            ));
            
            Register(new ProductInfo(
                productId: "BOS",
                productName: "BlockOnSurface",
                acceptedKeyPrefixes: new[] { "BOS-" },
                trialDays: 30,
                description: "Orient and place blocks on surfaces with automatic alignment",
                purchaseUrl: "https://galbefen.net/products/blockonsurface"
            ));
            
            Register(new ProductInfo(
                productId: "DOC",
                productName: "DocTracking",
                acceptedKeyPrefixes: new[] { "DOC-", "DT-" },
                trialDays: 30,
                description: "Document tracking, session management, and folder organization",
                purchaseUrl: "https://galbefen.net/products/doctracking"
            ));
        }

        /// <summary>
        /// Static initializer to register built-in products
        /// </summary>
        public static void InitializeBuiltInProducts()
        {
            // The cast holds because Instance has no setter and is always initialised with a
            // ProductRegistry.
            var registry = (ProductRegistry)Instance;
            registry.RegisterBuiltInProducts();
        }
    }

    /// <summary>
    /// Comprehensive trial usage tracking record with tamper protection
    /// </summary>
    public sealed class TrialRecord
    {
        /// <summary>
        /// Gets the unique record identifier
        /// </summary>
        public Guid RecordId { get; }
        
        /// <summary>
        /// Gets the machine fingerprint
        /// </summary>
        public string MachineId { get; }
        
        /// <summary>
        /// Gets the product identifier
        /// </summary>
        public string ProductId { get; }
        
        /// <summary>
        /// Gets the product name
        /// </summary>
        public string ProductName { get; }
        
        /// <summary>
        /// Gets the current status (Active, Expired, Licensed)
        /// </summary>
        public string Status { get; }
        
        /// <summary>
        /// Gets the trial start time (UTC)
        /// </summary>
        public DateTime TrialStart { get; }
        
        /// <summary>
        /// Gets the trial end time (UTC)
        /// </summary>
        public DateTime TrialEnd { get; }
        
        /// <summary>
        /// Gets the licensed key (if licensed)
        /// </summary>
        public string LicenceKey { get; }
        
        /// <summary>
        /// Gets the license activation time (UTC)
        /// </summary>
        public DateTime? LicensedAt { get; }

        /// <summary>
        /// Initializes a new trial record
        /// </summary>
        public TrialRecord(Guid recordId, string machineId, string productId, string productName,
                          string status, DateTime trialStart, DateTime trialEnd,
                          string licenceKey = null, DateTime? licensedAt = null)
        {
            // The constructor does not reject Guid.Empty, empty strings, default dates or a
            // TrialEnd before TrialStart. Only TrialRecordBuilder.Build enforces the required
            // fields.
            RecordId = recordId;
            MachineId = machineId ?? throw new ArgumentNullException(nameof(machineId));
            ProductId = productId ?? throw new ArgumentNullException(nameof(productId));
            ProductName = productName ?? throw new ArgumentNullException(nameof(productName));
            Status = status ?? throw new ArgumentNullException(nameof(status));
            TrialStart = trialStart;
            TrialEnd = trialEnd;
            LicenceKey = licenceKey;
            LicensedAt = licensedAt;
        }

        /// <summary>
        /// Creates a builder for TrialRecord
        /// </summary>
        public static TrialRecordBuilder CreateBuilder() => new TrialRecordBuilder();

        /// <summary>
        /// Gets whether the trial has expired
        /// </summary>
        public bool IsExpired => DateTime.UtcNow > TrialEnd;

        /// <summary>
        /// Gets the remaining trial days
        /// </summary>
        public int DaysRemaining => Math.Max(0, (int)Math.Ceiling((TrialEnd - DateTime.UtcNow).TotalDays));
        
        /// <summary>
        /// Gets whether this is a licensed key activation
        /// </summary>
        public bool IsLicensed => !string.IsNullOrEmpty(LicenceKey) && LicensedAt.HasValue;
    }

    /// <summary>
    /// Builder for fluent TrialRecord initialization
    /// </summary>
    public sealed class TrialRecordBuilder
    {
        /// <summary>
        /// Fields start at their defaults. Build treats Guid.Empty, null or empty strings and
        /// default(DateTime) as "not set".
        /// </summary>
        private Guid _recordId;
        private string _machineId;
        private string _productId;
        private string _productName;
        private string _status;
        private DateTime _trialStart;
        private DateTime _trialEnd;
        private string _licenceKey;
        private DateTime? _licensedAt;

        /// <summary>
        /// Sets the record identifier
        /// </summary>
        public TrialRecordBuilder WithRecordId(Guid recordId)
        {
            _recordId = recordId;
            return this;
        }

        /// <summary>
        /// Sets the machine identifier
        /// </summary>
        public TrialRecordBuilder WithMachineId(string machineId)
        {
            _machineId = machineId;
            return this;
        }

        /// <summary>
        /// Sets the product identifier
        /// </summary>
        public TrialRecordBuilder WithProductId(string productId)
        {
            _productId = productId;
            return this;
        }

        /// <summary>
        /// Sets the product name
        /// </summary>
        public TrialRecordBuilder WithProductName(string productName)
        {
            _productName = productName;
            return this;
        }

        /// <summary>
        /// Sets the trial status
        /// </summary>
        public TrialRecordBuilder WithStatus(string status)
        {
            _status = status;
            return this;
        }

        /// <summary>
        /// Sets the trial start time
        /// </summary>
        public TrialRecordBuilder WithTrialStart(DateTime trialStart)
        {
            _trialStart = trialStart;
            return this;
        }

        /// <summary>
        /// Sets the trial end time
        /// </summary>
        public TrialRecordBuilder WithTrialEnd(DateTime trialEnd)
        {
            _trialEnd = trialEnd;
            return this;
        }

        /// <summary>
        /// Sets the trial period from duration
        /// </summary>
        public TrialRecordBuilder WithTrialPeriod(DateTime trialStart, int trialDays)
        {
            _trialStart = trialStart;
            // The end date is start plus trialDays. For example, 30 days ends exactly 30 × 24
            // hours after the start. A negative count puts the end before the start. AddDays
            // throws ArgumentOutOfRangeException if the result leaves the DateTime range.
            _trialEnd = trialStart.AddDays(trialDays);
            return this;
        }

        /// <summary>
        /// Sets the licensed key
        /// </summary>
        public TrialRecordBuilder WithLicenceKey(string licenceKey)
        {
            _licenceKey = licenceKey;
            return this;
        }

        /// <summary>
        /// Sets the license activation time
        /// </summary>
        public TrialRecordBuilder WithLicensedAt(DateTime? licensedAt)
        {
            _licensedAt = licensedAt;
            return this;
        }

        /// <summary>
        /// Builds the TrialRecord
        /// </summary>
        public TrialRecord Build()
        {
            // Checks run in field order, so the first missing field is the one reported. The
            // licence key and the licensed-at time stay optional.
            if (_recordId == Guid.Empty)
                throw new InvalidOperationException("RecordId is required");
            if (string.IsNullOrEmpty(_machineId))
                throw new InvalidOperationException("MachineId is required");
            if (string.IsNullOrEmpty(_productId))
                throw new InvalidOperationException("ProductId is required");
            if (string.IsNullOrEmpty(_productName))
                throw new InvalidOperationException("ProductName is required");
            if (string.IsNullOrEmpty(_status))
                throw new InvalidOperationException("Status is required");
            // default(DateTime) means unset here, so DateTime.MinValue can never be used as a
            // trial start or end.
            if (_trialStart == default)
                throw new InvalidOperationException("TrialStart is required");
            if (_trialEnd == default)
                throw new InvalidOperationException("TrialEnd is required");

            return new TrialRecord(_recordId, _machineId, _productId, _productName,
                                 _status, _trialStart, _trialEnd, _licenceKey, _licensedAt);
        }
    }
    #endregion
}

namespace LicenceManager.Security
{
    #region Clock Protection

    /// <summary>
    /// Protects against clock rollback and manipulation attacks
    /// </summary>
    public sealed class ClockProtection : IClockProtection
    {
        /// <summary>
        /// Maximum allowed time skew (clock going backward) before considered tampering
        /// </summary>
        public static readonly TimeSpan ClockSkewTolerance = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Maximum time allowed before requiring online validation (grace period)
        /// </summary>
        public static readonly TimeSpan MaxOfflineGracePeriod = TimeSpan.FromDays(7);

        /// <summary>
        /// Last recorded successful validation time
        /// </summary>
        private DateTime? _lastValidationUtc;

        /// <summary>
        /// Last known good UTC time (may be updated by heartbeat checks)
        /// This allows detecting clock rollback since the last successful validation
        /// </summary>
        private DateTime? _lastKnownGoodTimeUtc;

        private readonly string _productId;
        private readonly string _registryPath;
        private readonly ISecureStorage _secureStorage;
        private readonly NtpTimeValidation _ntpValidator;

        /// <summary>
        /// Initializes clock protection
        /// </summary>
        public ClockProtection(string productId) 
            : this(productId, new SecureStorage(productId, "ClockProtection", DataProtectionScope.CurrentUser))
        {
        }

        /// <summary>
        /// Initializes clock protection with the specified secure storage backend
        /// </summary>
        public ClockProtection(string productId, ISecureStorage secureStorage)
        {
            _productId = productId ?? throw new ArgumentNullException(nameof(productId));
            _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
            // This registry path is only read for the one-time migration in LoadCachedTimestamps
            // and cleaned up in Reset. Current timestamps live in secure storage.
            _registryPath = $@"Software\GaltaRia\{_productId}\ClockProtection";
            // The NTP validator always gets its own per-user SecureStorage, even when a different
            // storage backend is injected for the timestamps.
            _ntpValidator = new NtpTimeValidation(new SecureStorage(productId, "NtpValidation", DataProtectionScope.CurrentUser));
            // The timestamps must load after _secureStorage and _registryPath are assigned,
            // because loading reads both.
            LoadCachedTimestamps();
        }

        /// <summary>
        /// Gets the last validation timestamp
        /// </summary>
        public DateTime? LastValidationUtc => _lastValidationUtc;

        /// <summary>
        /// Gets the last known good time from any validation attempt
        /// </summary>
        public DateTime? LastKnownGoodTimeUtc => _lastKnownGoodTimeUtc;

        /// <summary>
        /// Gets whether clock has been validated via NTP
        /// </summary>
        public bool IsClockTrusted => _ntpValidator.IsClockTrusted;

        /// <summary>
        /// Checks if system clock appears to have moved backward
        /// </summary>
        /// <param name="currentUtc">Current UTC time</param>
        /// <returns>True if clock rollback suspected</returns>
        public bool IsClockRollbackSuspected(DateTime currentUtc)
        {
            if (_lastValidationUtc == null)
                return false;

            // Backward movement within the 5-minute tolerance is allowed. For example, with a last
            // validation at 12:00, a current time of 11:56 passes, but 11:54 is flagged. With no
            // recorded validation there is no baseline, so the result is false.
            return currentUtc.AddSeconds(ClockSkewTolerance.TotalSeconds) < _lastValidationUtc.Value;
        }

        /// <summary>
        /// Checks if system clock has gone backward since last known good time
        /// This uses the last known good time which is updated on every successful validation
        /// </summary>
        /// <param name="currentUtc">Current UTC time</param>
        /// <returns>True if clock rollback suspected since last known good time</returns>
        public bool IsClockRollbackSuspectedFromLastKnown(DateTime currentUtc)
        {
            if (_lastKnownGoodTimeUtc == null)
                return false;

            // This uses the same 5-minute tolerance, measured against the last-known-good time.
            // That time also advances on heartbeat checks, not just on validations.
            return currentUtc.AddSeconds(ClockSkewTolerance.TotalSeconds) < _lastKnownGoodTimeUtc.Value;
        }

        /// <summary>
        /// Gets the effective UTC time, ensuring it doesn't go backward
        /// </summary>
        public DateTime GetEffectiveUtcNow()
        {
            var systemUtc = DateTime.UtcNow;

            // With no recorded validation, the system clock is returned unchanged.
            if (_lastValidationUtc == null)
                return systemUtc;

            // If system clock went significantly backward, use last known good time
            if (systemUtc.AddSeconds(ClockSkewTolerance.TotalSeconds) < _lastValidationUtc.Value)
                return _lastValidationUtc.Value;

            // Never report a time earlier than the last validation
            if (systemUtc < _lastValidationUtc.Value)
                return _lastValidationUtc.Value;

            // In effect, the result is the later of the system time and the last validation. For
            // example, with a last validation at 12:00 and a system clock at 11:00, 12:00 is
            // returned.
            return systemUtc;
        }

        /// <summary>
        /// Gets network-verified trusted time for critical license decisions
        /// </summary>
        public (DateTime TrustedUtc, bool IsNtpVerified) GetTrustedTimeNow()
        {
            return _ntpValidator.GetTrustedTime();
        }

        /// <summary>
        /// Validates system time against NTP servers (async)
        /// </summary>
        public async Task<NtpValidationResult> ValidateTimeWithNtpAsync()
        {
            // ConfigureAwait(false) keeps the continuation off any captured synchronisation
            // context.
            return await _ntpValidator.ValidateTimeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Checks if system clock is manually manipulated (via NTP comparison)
        /// </summary>
        public bool IsClockManipulatedByNtp()
        {
            return _ntpValidator.IsClockManipulated();
        }

        /// <summary>
        /// Records a successful validation timestamp
        /// </summary>
        public void RecordValidationTimestamp(DateTime validationUtc)
        {
            // Timestamps only move forward. An earlier or equal time is ignored and nothing is
            // persisted. A recorded validation also resets the last-known-good time to the same
            // value.
            if (_lastValidationUtc == null || validationUtc > _lastValidationUtc.Value)
            {
                _lastValidationUtc = validationUtc;
                _lastKnownGoodTimeUtc = validationUtc;
                SaveTimestamps();
            }
        }

        /// <summary>
        /// Records that we've confirmed the current time is valid (heartbeat check)
        /// This updates the last known good time to detect clock rollback since this point
        /// </summary>
        public void RecordKnownGoodTime()
        {
            // This reads the raw system clock. As with validations, the value only advances, and
            // it is persisted on change.
            var now = DateTime.UtcNow;
            if (_lastKnownGoodTimeUtc == null || now > _lastKnownGoodTimeUtc.Value)
            {
                _lastKnownGoodTimeUtc = now;
                SaveTimestamps();
            }
        }

        /// <summary>
        /// Checks if grace period has been exceeded
        /// </summary>
        public bool IsOfflineGracePeriodExpired()
        {
            // A machine that was never validated online is treated as already past the grace
            // period.
            if (_lastValidationUtc == null)
                return true; // Never validated online

            // Elapsed time is measured from the effective time, so turning the clock back cannot
            // make it negative. The comparison is strict. For example, exactly 7 days since
            // validation is still within the grace period, while 7 days and 1 second is not.
            return (GetEffectiveUtcNow() - _lastValidationUtc.Value) > MaxOfflineGracePeriod;
        }

        /// <summary>
        /// Gets remaining grace period time
        /// </summary>
        public TimeSpan GetRemainingGracePeriod()
        {
            // Never validated means no remaining grace, which matches IsOfflineGracePeriodExpired
            // returning true.
            if (_lastValidationUtc == null)
                return TimeSpan.Zero;

            var elapsed = GetEffectiveUtcNow() - _lastValidationUtc.Value;
            var remaining = MaxOfflineGracePeriod - elapsed;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }

        /// <summary>
        /// Validates current clock state
        /// </summary>
        public ClockValidationResult Validate()
        {
            // The checks run in a fixed order: NTP manipulation, then rollback against the last
            // validation, then grace period. Each one returns early, so only the first failure is
            // reported. CurrentTime is the raw system clock, not the effective time.
            var currentUtc = DateTime.UtcNow;
            var result = new ClockValidationResult();

            // Check NTP-verified time manipulation
            if (_ntpValidator.IsClockManipulated())
            {
                result.IsValid = false;
                // NTP-detected manipulation is reported with ClockSkewTooLarge, not with
                // ClockRollbackDetected.
                result.ErrorCode = ClockErrorCode.ClockSkewTooLarge;
                result.Message = "System clock appears to be manipulated. Time does not match network time servers.";
                result.CurrentTime = currentUtc;
                result.LastValidationTime = _lastValidationUtc;
                result.SuggestedAction = "Synchronize your system clock with internet time servers.";
                return result;
            }

            // Check for clock rollback
            if (IsClockRollbackSuspected(currentUtc))
            {
                result.IsValid = false;
                result.ErrorCode = ClockErrorCode.ClockRollbackDetected;
                result.Message = "System clock change detected. Please connect to the internet to verify your license.";
                result.CurrentTime = currentUtc;
                result.LastValidationTime = _lastValidationUtc;
                result.SuggestedAction = "Connect to the internet and refresh your license status.";
                return result;
            }

            // Check grace period
            if (IsOfflineGracePeriodExpired())
            {
                result.IsValid = false;
                result.ErrorCode = ClockErrorCode.OfflineGracePeriodExpired;
                result.Message = "Offline validation period has expired. Please connect to the internet to verify your license.";
                result.CurrentTime = currentUtc;
                result.LastValidationTime = _lastValidationUtc;
                result.GracePeriodRemaining = TimeSpan.Zero;
                result.SuggestedAction = "Connect to the internet within the next startup to maintain license validity.";
                return result;
            }

            result.IsValid = true;
            result.ErrorCode = ClockErrorCode.None;
            result.Message = "Clock validation passed";
            result.CurrentTime = currentUtc;
            result.LastValidationTime = _lastValidationUtc;
            // On success, the remaining grace uses the effective time and is never negative.
            result.GracePeriodRemaining = GetRemainingGracePeriod();

            return result;
        }

        /// <summary>
        /// Resets clock protection (for hub entitlement changes)
        /// </summary>
        public void Reset()
        {
            // After a reset, the grace period reads as expired until a new validation is recorded.
            // The NTP validator's own state is not cleared here.
            _lastValidationUtc = null;
            _lastKnownGoodTimeUtc = null;
            _secureStorage.Clear();

            try
            {
                // A missing key yields null, so both deletions are skipped. Registry errors are
                // swallowed, so Reset never fails on this step.
                using (var key = Registry.CurrentUser.OpenSubKey(_registryPath, writable: true))
                {
                    key?.DeleteValue("LastValidationUtc", throwOnMissingValue: false);
                    key?.DeleteValue("LastKnownGoodTimeUtc", throwOnMissingValue: false);
                }
            }
            catch
            {
                // Best effort
            }
        }

        private void LoadCachedTimestamps()
        {
            // Secure storage is authoritative. The legacy registry values are only consulted when
            // no LastValidationUtc is stored there.
            _lastValidationUtc = _secureStorage.GetDateTime("LastValidationUtc");
            _lastKnownGoodTimeUtc = _secureStorage.GetDateTime("LastKnownGoodTimeUtc");

            if (_lastValidationUtc != null)
                return;

            // Migration: read legacy HKCU registry timestamps once and copy into secure storage.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(_registryPath))
                {
                    if (key == null)
                        return;

                    var validationValue = key.GetValue("LastValidationUtc")?.ToString();
                    // RoundtripKind keeps the DateTimeKind written into the string. A value with a
                    // "Z" suffix comes back as Utc, while one without zone information comes back
                    // as Unspecified.
                    if (!string.IsNullOrWhiteSpace(validationValue) &&
                        DateTime.TryParse(validationValue, null, System.Globalization.DateTimeStyles.RoundtripKind, out var validationUtc))
                    {
                        _lastValidationUtc = validationUtc;
                    }

                    var knownGoodValue = key.GetValue("LastKnownGoodTimeUtc")?.ToString();
                    if (!string.IsNullOrWhiteSpace(knownGoodValue) &&
                        DateTime.TryParse(knownGoodValue, null, System.Globalization.DateTimeStyles.RoundtripKind, out var knownGoodUtc))
                    {
                        _lastKnownGoodTimeUtc = knownGoodUtc;
                    }

                    // Migration only happens when a validation time was parsed. A lone
                    // last-known-good value stays in memory, is not saved, and the registry key is
                    // left in place.
                    if (_lastValidationUtc != null)
                    {
                        SaveTimestamps();
                        // Once the values are saved, the next load finds LastValidationUtc in
                        // secure storage and returns early. The migration therefore does not
                        // repeat even if this delete fails.
                        try { Registry.CurrentUser.DeleteSubKeyTree(_registryPath, throwOnMissingSubKey: false); } catch { /* ignore */ }
                    }
                }
            }
            catch
            {
                // Best effort
            }
        }

        private void SaveTimestamps()
        {
            // Both values are always written together, including nulls, so storage mirrors the
            // in-memory pair.
            _secureStorage.SetDateTime("LastValidationUtc", _lastValidationUtc);
            _secureStorage.SetDateTime("LastKnownGoodTimeUtc", _lastKnownGoodTimeUtc);
        }
    }

    /// <summary>
    /// Result of clock validation
    /// </summary>
    public sealed class ClockValidationResult
    {
        /// <summary>
        /// Determines whether the clock is valid.
        /// </summary>
        public bool IsValid { get; set; }
        
        /// <summary>
        /// Error message, if any.
        /// </summary>
        public string Message { get; set; } = string.Empty;
        
        /// <summary>
        /// Error code indicating the type of clock issue detected.
        /// </summary>
        public ClockErrorCode ErrorCode { get; set; }
        
        /// <summary>
        /// Current time in UTC.
        /// </summary>
        public DateTime CurrentTime { get; set; }
        
        /// <summary>
        /// Last recorded validation time in UTC, if available.
        /// </summary>
        public DateTime? LastValidationTime { get; set; }
        
        /// <summary>
        /// Remaining time within the grace period.
        /// </summary>
        public TimeSpan GracePeriodRemaining { get; set; }
        
        /// <summary>
        /// Suggested action the caller should take when validation fails.
        /// </summary>
        public string SuggestedAction { get; set; } = string.Empty;
    }

    #endregion
}
