/*
 * Background and offline support for licence checks. LicenseHeartbeat runs a caller-supplied
 * validation on a one-shot timer that it re-arms after each beat. It picks the normal interval or
 * a five-minute retry depending on whether RecordSuccessfulValidation was called during the beat.
 * OfflineValidationCache serializes the last server-validated state to JSON and protects it per
 * user under a product-specific registry path. It reads that state back to decide whether it may
 * still be used and for how long.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LicenceManager.Contracts;
using LicenceManager.Core;
using LicenceManager.Security;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace LicenceManager.Infrastructure
{
    /// <summary>The licence server addresses a manager works with (the manager keeps it; nothing reads it back).</summary>
    public sealed class ApiEndpointProvider
    {
        public ApiEndpointProvider(string[] endpoints)
        {
        }
    }

    /// <summary>Runs a licence validation at an interval; after a beat that was not recorded as
    /// successful, the next one comes sooner.</summary>
    public sealed class LicenseHeartbeat : IDisposable
    {
        public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(1);
        private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

        private readonly Func<Task<HeartbeatResult>> _validate;
        private readonly Action<HeartbeatResult> _onComplete;
        private readonly Action<Exception> _onError;
        private readonly TimeSpan _interval;
        private readonly object _lock = new object();
        private Timer _timer;
        /// <summary>
        /// Every beat clears this flag at its start. Only RecordSuccessfulValidation sets it back,
        /// for example from within _onComplete, and its value after the beat picks the next delay.
        /// </summary>
        private bool _lastSucceeded = true;

        public LicenseHeartbeat(Func<Task<HeartbeatResult>> validate, Action<HeartbeatResult> onComplete,
            Action<Exception> onError, TimeSpan interval)
        {
            _validate = validate ?? throw new ArgumentNullException(nameof(validate));
            _onComplete = onComplete;
            _onError = onError;
            _interval = interval;
        }

        public bool IsRunning
        {
            get { lock (_lock) return _timer != null; }
        }

        public void Start()
        {
            lock (_lock)
            {
                // The timer fires once after the interval and has no period; Beat re-arms it, so
                // beats never overlap. Calling Start while already running does nothing.
                if (_timer == null)
                    _timer = new Timer(_ => Beat(), null, _interval, Timeout.InfiniteTimeSpan);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                // Clearing _timer under the lock stops a beat in progress from re-arming it,
                // because Beat's Change goes through the same null check.
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void RecordSuccessfulValidation() => _lastSucceeded = true;

        /// <summary>
        /// Exceptions from _validate or _onComplete are routed to _onError; when _onError is null
        /// they are dropped there.
        /// </summary>
        private async void Beat()
        {
            _lastSucceeded = false;
            try
            {
                var result = await _validate().ConfigureAwait(false);
                _onComplete?.Invoke(result);
            }
            catch (Exception ex)
            {
                _onError?.Invoke(ex);
            }

            lock (_lock)
            {
                // With a one-hour interval, a beat whose callback called
                // RecordSuccessfulValidation schedules the next beat in an hour; any other beat
                // schedules it in five minutes.
                _timer?.Change(_lastSucceeded ? _interval : RetryInterval, Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose() => Stop();
    }

    /// <summary>A licence state as last validated by the server.</summary>
    public sealed class OfflineCacheState
    {
        public LicenceStatus Status { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string LicenseKey { get; set; }
        public DateTime? LicenseExpiresAt { get; set; }
        public string MachineId { get; set; }
        public int FingerprintQuality { get; set; }
        public DateTime CachedAtUtc { get; set; }
    }

    /// <summary>
    /// Keeps the last server-validated state (DPAPI-protected, per user, in
    /// HKCU\Software\GaltaRia\{product}) for use during the offline grace period.
    /// </summary>
    public sealed class OfflineValidationCache : IOfflineValidationCache
    {
        private const string ValueName = "OfflineCache";
        private readonly string _registryPath;
        private readonly byte[] _entropy;

        public OfflineValidationCache(string productId)
        {
            _registryPath = $@"Software\GaltaRia\{productId}";
            // The entropy ties the protected data to this product, so a value written for one
            // product does not unprotect under another product's entropy.
            _entropy = Encoding.UTF8.GetBytes("GaltaRia:" + productId + ":" + ValueName);
        }

        public TimeSpan RemainingGracePeriod
        {
            get
            {
                var state = Load();
                if (state == null)
                    return TimeSpan.Zero;
                // If the grace period were 7 days and the state was cached 2 days ago, 5 days
                // remain. Once the period has passed the result is zero, not negative.
                var remaining = state.CachedAtUtc + ClockProtection.MaxOfflineGracePeriod - DateTime.UtcNow;
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
        }

        public void UpdateCache(LicenceStatus status, DateTime? expiryDate, string licenseKey,
            DateTime? licenseExpiresAt, string machineId, int fingerprintQuality)
        {
            try
            {
                var state = new OfflineCacheState
                {
                    Status = status,
                    ExpiryDate = expiryDate,
                    LicenseKey = licenseKey,
                    LicenseExpiresAt = licenseExpiresAt,
                    MachineId = machineId,
                    FingerprintQuality = fingerprintQuality,
                    CachedAtUtc = DateTime.UtcNow
                };
                // CachedAtUtc is stamped here, so each call to UpdateCache restarts the grace
                // period.
                SecureStorage.WriteProtected(_registryPath, ValueName, JsonConvert.SerializeObject(state), _entropy, DataProtectionScope.CurrentUser);
            }
            catch (Exception)
            {
                // Best effort: without a cache the next offline start needs the server
            }
        }

        public bool TryApplyCachedState(out OfflineCacheState state, out string message)
        {
            state = Load();
            if (state == null)
            {
                message = "No offline validation is cached; online validation is required.";
                return false;
            }

            // The comparison is strictly greater, so a state exactly at the end of the grace
            // period is still applied.
            if (DateTime.UtcNow - state.CachedAtUtc > ClockProtection.MaxOfflineGracePeriod)
            {
                message = $"The offline grace period ended; last online validation {state.CachedAtUtc:yyyy-MM-dd}.";
                state = null;
                return false;
            }

            message = $"Using the licence state validated online on {state.CachedAtUtc:yyyy-MM-dd HH:mm} UTC.";
            return true;
        }

        public (bool, string) ValidateMachineId(string machineId)
        {
            var state = Load();
            if (state == null)
                return (false, "No cached machine ID.");
            // IDs are compared ignoring case; a null cached ID matches only a null argument.
            return string.Equals(state.MachineId, machineId, StringComparison.OrdinalIgnoreCase)
                ? (true, "Machine ID matches the cached licence.")
                : (false, "Machine ID does not match the cached licence.");
        }

        public void Clear()
        {
            try
            {
                // Only this product's value is deleted and the registry key itself remains. A
                // missing key or value is not an error.
                using (var key = Registry.CurrentUser.OpenSubKey(_registryPath, writable: true))
                    key?.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            catch (Exception)
            {
                // Best effort
            }
        }

        private OfflineCacheState Load()
        {
            try
            {
                var json = SecureStorage.ReadProtected(_registryPath, ValueName, _entropy, DataProtectionScope.CurrentUser);
                // Data that can't be read, unprotected or parsed comes back as null, the same as
                // no cache.
                return json == null ? null : JsonConvert.DeserializeObject<OfflineCacheState>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
