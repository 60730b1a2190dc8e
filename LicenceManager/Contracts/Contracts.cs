/*
 * Declares the interfaces the licensing library is built on: the product registry, the
 * multi-product licence operations, the licence server client, clock protection, secure timestamp
 * storage and the offline validation cache. It also holds the request types sent to the server and
 * the clock error codes. OfflineValidationCache implements the cache interface, storing the last
 * server-validated state that TryApplyCachedState later hands back while its grace period lasts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LicenceManager.Infrastructure;
using LicenceManager.Security;

namespace LicenceManager.Contracts
{
    /// <summary>Registry of licensable products.</summary>
    public interface IProductRegistry
    {
        ProductInfo[] AllProducts { get; }
        ProductInfo GetProduct(string productId);
        bool IsValidProduct(string productId);
    }

    /// <summary>Licence operations over several products.</summary>
    public interface IMultiProductLicenseManager
    {
        LicenceStatus GetProductStatus(string productId);
        int? GetProductDaysRemaining(string productId);
        Task<(bool, string)> ActivateProductAsync(string productId, string licenseKey);
        Task<(bool, string)> StartProductTrialAsync(string productId);
    }

    /// <summary>Licence manager of one product.</summary>
    public interface IPluginLicenceManager
    {
    }

    /// <summary>Licence server client: trial and licence records.</summary>
    public interface ILicenseApiClient
    {
        /// <summary>
        /// Trial records are looked up by machine and product together, licence records by licence
        /// key alone.
        /// </summary>
        Task<IReadOnlyList<TrialRecord>> GetTrialRecordsAsync(string machineId, string productId);
        Task<IReadOnlyList<LicenceRecord>> GetLicenceRecordsAsync(string licenceKey);
        /// <summary>
        /// Creating a trial returns the Guid of the new record; TrialUpdateRequest.RecordId names
        /// that record when it is changed later.
        /// </summary>
        Task<Guid> CreateTrialRecordAsync(TrialCreateRequest request);
        Task UpdateTrialRecordAsync(TrialUpdateRequest request);
    }

    /// <summary>Guards licence decisions against clock changes.</summary>
    public interface IClockProtection
    {
        DateTime? LastValidationUtc { get; }
        ClockValidationResult Validate();
        void RecordValidationTimestamp(DateTime validationUtc);
        void Reset();
    }

    /// <summary>Protected per-user store of timestamps.</summary>
    public interface ISecureStorage
    {
        DateTime? GetDateTime(string name);
        void SetDateTime(string name, DateTime? value);
        void Clear();
    }

    /// <summary>Last server-validated licence state, used while the server can't be reached.</summary>
    public interface IOfflineValidationCache
    {
        TimeSpan RemainingGracePeriod { get; }
        /// <summary>
        /// OfflineValidationCache stamps the state with the current UTC time. That stamp starts the
        /// grace period measured by RemainingGracePeriod and TryApplyCachedState.
        /// </summary>
        void UpdateCache(LicenceStatus status, DateTime? expiryDate, string licenseKey,
            DateTime? licenseExpiresAt, string machineId, int fingerprintQuality);
        /// <summary>
        /// In OfflineValidationCache this returns false, with state null, when nothing is cached or
        /// the grace period has passed.
        /// </summary>
        bool TryApplyCachedState(out OfflineCacheState state, out string message);
        (bool, string) ValidateMachineId(string machineId);
        void Clear();
    }

    /// <summary>Kinds of clock problem.</summary>
    public enum ClockErrorCode
    {
        None,
        ClockRollbackDetected,
        ClockSkewTooLarge,
        OfflineGracePeriodExpired
    }

    /// <summary>Fields of a new trial record.</summary>
    public sealed class TrialCreateRequest
    {
        public string MachineId { get; set; }
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public string Status { get; set; }
        public DateTime TrialStart { get; set; }
        public DateTime TrialEnd { get; set; }
    }

    /// <summary>Fields changed on a trial record.</summary>
    public sealed class TrialUpdateRequest
    {
        public Guid RecordId { get; set; }
        public string Status { get; set; }
        public string LicenceKey { get; set; }
        public DateTime? LicensedAt { get; set; }
        public string MachineId { get; set; }
    }
}
