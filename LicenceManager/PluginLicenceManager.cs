/*
 * Decides whether the plugin may run by combining local checks (tamper guards, clock rollback and
 * machine fingerprint) with trial and licence records fetched through the API client, and keeps
 * the verdict in status fields whose writes are grouped under _statusLock. CheckLicenceStatusAsync
 * is the central path: tamper checks, then the clock check, then a trial lookup across every
 * fingerprint candidate, the newest trial and, if licensed, its licence record. A successful
 * online result refreshes the validation timestamp and the offline cache; an exception falls back
 * to that cache. StartTrialAsync and ActivateLicenceAsync create or upgrade records and set status
 * directly, while export, release and import move a licence between machines, with import reusing
 * ActivateLicenceAsync. When enabled, the heartbeat reruns the status check periodically and
 * reports through events.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using LicenceManager.Contracts;
using LicenceManager.Core;
using LicenceManager.Infrastructure;
using LicenceManager.Security;

namespace LicenceManager
{
    /// <summary>
    /// Main manager for plugin licensing, trial management, and tamper protection.
    /// Provides comprehensive licensing functionality including online validation and offline caching.
    /// </summary>
    public sealed class PluginLicenceManager : IPluginLicenceManager, IDisposable
    {
        /// <summary>
        /// Scopes everything per product: status strings, the default key prefix, the registry key,
        /// clock protection, the offline cache and the tamper hash are all derived from this id.
        /// </summary>
        private readonly string _productId;
        private readonly string _productName;
        /// <summary>
        /// Status text written to trial records: the lower-cased product id plus a suffix, so "ABC"
        /// gives "abc(trial)" here and "abc(licensed)" below. StartTrialAsync and
        /// ReleaseLicenseAfterExportAsync write the trial value; ActivateLicenceAsync writes the
        /// licensed one.
        /// </summary>
        private readonly string _trialStatusValue;
        private readonly string _licensedStatusValue;
        /// <summary>
        /// A normalized key must start with one of these prefixes; the default is the upper-cased
        /// id plus a hyphen, so "abc" yields "ABC-".
        /// </summary>
        private readonly string[] _acceptedKeyPrefixes;
        /// <summary>
        /// Number of days added to the current UTC time when StartTrialAsync creates a trial.
        /// </summary>
        private readonly int _trialDays;
        private readonly DataverseApiClient _apiClient;
        private readonly ApiEndpointProvider _endpointProvider;
        private readonly IClockProtection _clockProtection;
        private readonly IOfflineValidationCache _offlineCache;
        private readonly LicenseHeartbeat _heartbeat;
        /// <summary>
        /// Current fingerprint: written into new trials, compared against licence bindings, and
        /// stored in the offline cache and the registry.
        /// </summary>
        private readonly string _machineId;
        /// <summary>
        /// Every id in this list is queried for trial records, so a trial stored under another
        /// candidate id still turns up and can then be moved to _machineId.
        /// </summary>
        private readonly string[] _machineIdCandidates;
        /// <summary>
        /// Score out of 100; 50 is the threshold used both by HasValidFingerprint and by the
        /// quality gate in StartTrialAsync.
        /// </summary>
        private readonly int _fingerprintQuality;
        private readonly bool _isVirtualMachine;
        private readonly bool _enforceFingerprintQuality;
        private readonly bool _enableHeartbeat;
        private readonly bool _enableTamperProtection;

        /// <summary>
        /// Writes to the status fields below are grouped under this lock so that one check's
        /// related updates land together.
        /// </summary>
        private readonly object _statusLock = new object();
        /// <summary>
        /// Current verdict; CanRun is true only for Licensed or Trial.
        /// </summary>
        private LicenceStatus _status;
        /// <summary>
        /// Trial end date, set from trial records, from StartTrialAsync or from the offline cache;
        /// licence expiry is kept apart in _activeLicenceExpiresAt.
        /// </summary>
        private DateTime? _expiryDate;
        /// <summary>
        /// Newest trial record found by CheckLicenceStatusAsync. Activation, export and release
        /// read it, so they rely on a status check having run first: release refuses without it and
        /// activation then skips the record update.
        /// </summary>
        private TrialRecord? _currentTrial;
        private string? _activeLicenceKey;
        /// <summary>
        /// Null while licensed means no expiry, which HasPermanentLicence reports as a permanent
        /// licence.
        /// </summary>
        private DateTime? _activeLicenceExpiresAt;
        /// <summary>
        /// True after a clock rollback or when the online path threw; reset to false by each online
        /// outcome in CheckLicenceStatusAsync.
        /// </summary>
        private bool _isOffline;
        /// <summary>
        /// Set by any failed tamper check; no code here clears it again.
        /// </summary>
        private bool _isTampered;
        /// <summary>
        /// Makes Dispose run its body once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Creates a builder for configuring the license manager with a fluent API.
        /// This is the recommended way to create instances.
        /// </summary>
        /// <returns>A new builder instance for configuring the license manager</returns>
        public static PluginLicenceManagerBuilder CreateBuilder()
        {
            return new PluginLicenceManagerBuilder();
        }

        /// <summary>
        /// Constructor using API credentials.
        /// </summary>
        public PluginLicenceManager(
            string productId,
            string productName,
            string environmentUrl,
            string tenantId,
            string clientId,
            string clientSecret,
            string[]? acceptedKeyPrefixes = null,
            int trialDays = 30,
            bool enforceFingerprintQuality = true,
            bool enableHeartbeat = true,
            bool enableTamperProtection = true)
        {
            // Only the product id and name are null-checked; the credentials and the environment
            // URL are passed on as given.
            _productId = productId ?? throw new ArgumentNullException(nameof(productId));
            _productName = productName ?? throw new ArgumentNullException(nameof(productName));
            // Invariant casing keeps the status strings the same whatever the current culture is.
            _trialStatusValue = productId.ToLowerInvariant() + "(trial)";
            _licensedStatusValue = productId.ToLowerInvariant() + "(licensed)";
            // A null argument gives the single default prefix; a supplied array is used as is, so
            // an empty one makes ActivateLicenceAsync reject every key.
            _acceptedKeyPrefixes = acceptedKeyPrefixes ?? new[] { productId.ToUpperInvariant() + "-" };
            _trialDays = trialDays;
            _enforceFingerprintQuality = enforceFingerprintQuality;
            _enableHeartbeat = enableHeartbeat;
            _enableTamperProtection = enableTamperProtection;

            // Enable TLS 1.2 for HTTPS connections
            EnableTls12();

            // Store assembly hash for tamper detection
            TamperProtection.StoreAssemblyHash(productId);

            // Generate fingerprint with quality score
            var fingerprintResult = MachineFingerprint.GenerateSecureFingerprint();
            // The fingerprint is generated once and these four fields stay fixed for the
            // instance's lifetime; ValidateFingerprint and GetFingerprintDiagnostics generate a
            // fresh one on each call.
            _machineId = fingerprintResult.Fingerprint;
            _machineIdCandidates = fingerprintResult.MachineIdCandidates;
            _fingerprintQuality = fingerprintResult.QualityScore;
            _isVirtualMachine = fingerprintResult.IsVirtualMachine;

            // Initialize security components
            _clockProtection = new ClockProtection(productId);
            // Both components are keyed by product id, so separate products keep separate
            // validation timestamps and cached states.
            _offlineCache = new OfflineValidationCache(productId);

            // Initialize API infrastructure
            _endpointProvider = new ApiEndpointProvider(new[] { environmentUrl });
            // Created after EnableTls12 has widened the process-wide protocol flags above, using
            // the credentials given to the constructor.
            _apiClient = new DataverseApiClient(
                environmentUrl,
                tenantId,
                clientId,
                clientSecret);

            // Initialize heartbeat if enabled
            if (_enableHeartbeat)
            {
                // Only built when heartbeat is enabled; otherwise the field stays null and
                // StartHeartbeat, StopHeartbeat and IsHeartbeatRunning fall through their null
                // checks. The lambda runs a full validation, and its result or exception is routed
                // to the two callbacks, which raise the public events.
                _heartbeat = new LicenseHeartbeat(
                    async () => await PerformHeartbeatValidationAsync().ConfigureAwait(false),
                    OnHeartbeatComplete,
                    OnHeartbeatError,
                    LicenseHeartbeat.DefaultInterval);
            }
        }

        /// <summary>
        /// Ensures TLS 1.2 is enabled for secure HTTPS connections.
        /// </summary>
        private static void EnableTls12()
        {
            // Setting the protocol can throw on older runtimes; the catch lets construction
            // continue with whatever protocols are already enabled.
            try
            {
                // The OR keeps any protocols that are already enabled and adds TLS 1.2 and 1.1 to
                // the setting, which affects every ServicePointManager connection in the process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11;
            }
            catch
            {
                // Legacy framework without TLS 1.2 support - proceed with defaults
            }
        }

        // Public properties
        public LicenceStatus Status => _status;
        public DateTime? ExpiryDate => _expiryDate;
        public string MachineId => _machineId;
        public string[] MachineIdCandidates => _machineIdCandidates;
        public string ProductId => _productId;
        public string ProductName => _productName;
        public string? ActiveLicenceKey => _activeLicenceKey;
        public DateTime? ActiveLicenceExpiresAt => _activeLicenceExpiresAt;
        /// <summary>
        /// Permanent means Licensed with no expiry date recorded for the active licence.
        /// </summary>
        public bool HasPermanentLicence => _status == LicenceStatus.Licensed && !_activeLicenceExpiresAt.HasValue;
        /// <summary>
        /// Compares only the expiry against the current UTC time, whatever the status; it is true
        /// from the exact expiry instant onward.
        /// </summary>
        public bool RequiresLicenceRenewal => _activeLicenceExpiresAt.HasValue
            && DateTime.UtcNow >= _activeLicenceExpiresAt.Value;
        public int FingerprintQuality => _fingerprintQuality;
        public bool IsVirtualMachine => _isVirtualMachine;
        /// <summary>
        /// Uses the same 50 threshold as the quality gate in StartTrialAsync.
        /// </summary>
        public bool HasValidFingerprint => _fingerprintQuality >= 50;
        public bool IsOffline => _isOffline;
        public bool IsTampered => _isTampered;
        /// <summary>
        /// False when heartbeat is disabled, because the field is null.
        /// </summary>
        public bool IsHeartbeatRunning => _heartbeat?.IsRunning ?? false;
        /// <summary>
        /// Delegates to the offline cache, which owns the grace period.
        /// </summary>
        public TimeSpan RemainingOfflineGracePeriod => _offlineCache.RemainingGracePeriod;
        /// <summary>
        /// The timestamp recorded after each successful online check in CheckLicenceStatusAsync.
        /// </summary>
        public DateTime? LastOnlineValidation => _clockProtection.LastValidationUtc;

        /// <summary>
        /// Rounds partial days up and clamps to zero: an expiry 36 hours away gives 1.5, reported
        /// as 2, and a past expiry gives 0. It is also 0 for any status other than Trial.
        /// </summary>
        public int DaysRemaining => _expiryDate.HasValue && _status == LicenceStatus.Trial
            ? Math.Max(0, (int)Math.Ceiling((_expiryDate.Value - DateTime.UtcNow).TotalDays))
            : 0;

        /// <summary>
        /// Every other status, including ClockTampered, MachineIdMismatch and
        /// RequiresOnlineValidation, blocks running.
        /// </summary>
        public bool CanRun => _status == LicenceStatus.Licensed || _status == LicenceStatus.Trial;

        /// <summary>
        /// Validates the current machine fingerprint and returns the result.
        /// </summary>
        public FingerprintValidationResult ValidateFingerprint()
        {
            // Generates a fresh fingerprint rather than reusing _machineId, so the result reflects
            // the hardware as it is now.
            var result = MachineFingerprint.GenerateSecureFingerprint();

            if (!result.IsValid)
            {
                // An invalid fingerprint returns the generator's own message as the failure
                // reason.
                return FingerprintValidationResult.Failure(result.ValidationMessage);
            }

            return FingerprintValidationResult.Success(
                result.Fingerprint,
                result.QualityScore,
                result.IsVirtualMachine);
        }

        /// <summary>
        /// Performs detailed validation of a stored fingerprint against the current machine.
        /// </summary>
        public (bool isMatch, string message) RevalidateFingerprint(string storedFingerprint)
        {
            // A null or empty stored value is reported as a match, so callers that have no stored
            // fingerprint pass.
            if (string.IsNullOrEmpty(storedFingerprint))
                return (true, "No stored fingerprint to validate against");

            // The third element of the returned tuple is discarded; only the match flag and the
            // message reach the caller.
            var (isMatch, message, _) = MachineFingerprint.ValidateAgainstStored(storedFingerprint);
            return (isMatch, message);
        }

        /// <summary>
        /// Gets diagnostic information about the current machine fingerprint.
        /// </summary>
        public FingerprintDiagnostics GetFingerprintDiagnostics()
        {
            // The presence flags report only whether each component came back non-empty, never the
            // component values.
            var result = MachineFingerprint.GenerateSecureFingerprint();

            return new FingerprintDiagnostics
            {
                Fingerprint = result.Fingerprint,
                QualityScore = result.QualityScore,
                IsValid = result.IsValid,
                IsVirtualMachine = result.IsVirtualMachine,
                ValidationMessage = result.ValidationMessage,
                CpuIdPresent = !string.IsNullOrEmpty(result.Components.CpuId),
                MotherboardSerialPresent = !string.IsNullOrEmpty(result.Components.MotherboardSerial),
                BiosSerialPresent = !string.IsNullOrEmpty(result.Components.BiosSerial),
                MacAddressPresent = !string.IsNullOrEmpty(result.Components.MacAddress),
                DiskSerialPresent = !string.IsNullOrEmpty(result.Components.DiskSerial),
                WindowsProductIdPresent = !string.IsNullOrEmpty(result.Components.WindowsProductId),
                MachineGuidPresent = !string.IsNullOrEmpty(result.Components.MachineGuid),
                ValidComponentCount = result.Components.ValidComponentCount,
                TotalComponentCount = result.Components.TotalComponentCount
            };
        }

        /// <summary>
        /// Checks and updates the licence status.
        /// </summary>
        public async Task CheckLicenceStatusAsync()
        {
            // Check for tampering first
            if (_enableTamperProtection)
            {
                // Tamper checks run before any network call. A failed comprehensive check, a
                // failed quick check or any exception from the guard marks the instance tampered,
                // sets Revoked and ends the check, so a guard that throws counts as tampering.
                try
                {
                    var tamperCheck = HardenedSecurityGuard.GetInstance(_productId);
                    // Passes a fixed file path and this method's name as the inputs to the
                    // comprehensive check.
                    var securityResult = tamperCheck.PerformComprehensiveCheck(
                        @"C:\Users\devuser\Projects\rhino\GaltaRia\src\LicenceManager\PluginLicenceManager.cs",
                        nameof(CheckLicenceStatusAsync));

                    if (!securityResult.IsSecure)
                    {
                        lock (_statusLock)
                        {
                            _isTampered = true;
                            _status = LicenceStatus.Revoked;
                        }
                        return;
                    }

                    // The quick check only runs once the comprehensive check has passed.
                    if (!tamperCheck.QuickSecurityCheck())
                    {
                        lock (_statusLock)
                        {
                            _isTampered = true;
                            _status = LicenceStatus.Revoked;
                        }
                        return;
                    }
                }
                catch
                {
                    lock (_statusLock)
                    {
                        _isTampered = true;
                        _status = LicenceStatus.Revoked;
                    }
                    return;
                }
            }

            // Legacy tamper check
            if (_enableTamperProtection)
            {
                // A second tamper check that runs only after the guard's checks pass; a failure
                // has the same effect.
                var tamperCheck = TamperProtection.PerformCheck();
                if (!tamperCheck.IsValid)
                {
                    lock (_statusLock)
                    {
                        _isTampered = true;
                        _status = LicenceStatus.Revoked;
                    }
                    return;
                }
            }

            // Check clock protection
            var clockResult = _clockProtection.Validate();
            // Only a detected rollback stops the check, setting ClockTampered and the offline
            // flag; any other clock error falls through to the online lookup.
            if (!clockResult.IsValid)
            {
                if (clockResult.ErrorCode == ClockErrorCode.ClockRollbackDetected)
                {
                    lock (_statusLock)
                    {
                        _status = LicenceStatus.ClockTampered;
                        _isOffline = true;
                    }
                    return;
                }
            }

            try
            {
                // Per-candidate failures are swallowed inside the helper, so if every candidate
                // fails the list comes back empty and the code below records NotRegistered rather
                // than taking the offline catch.
                var records = await GetTrialRecordsWithCandidatesAsync().ConfigureAwait(false);
                // The latest TrialStart wins: with one record started earlier and one started
                // later, the later one is used.
                var trial = records.OrderByDescending(t => t.TrialStart).FirstOrDefault();

                if (trial == null)
                {
                    lock (_statusLock)
                    {
                        _status = LicenceStatus.NotRegistered;
                        _isOffline = false;
                    }
                    return;
                }

                // Kept before the upgrade attempt so activation, export and release can use the
                // record even if the upgrade fails.
                _currentTrial = trial;
                // Moves the record to the current fingerprint when it was found through another
                // candidate id; this helper never throws.
                await TryUpgradeTrialMachineIdAsync(trial).ConfigureAwait(false);

                // A licensed trial with a key is checked against its licence record, and the first
                // active record is used. A licensed trial with no key, or with no usable record,
                // falls through to the trial date check below.
                if (trial.IsLicensed)
                {
                    if (!string.IsNullOrEmpty(trial.LicenceKey))
                    {
                        var licences = await _apiClient.GetLicenceRecordsAsync(trial.LicenceKey).ConfigureAwait(false);
                        var licence = licences.FirstOrDefault(l => l.IsActive);

                        // A valid licence sets Licensed, refreshes the validation timestamp and
                        // the offline cache, then returns. _expiryDate keeps whatever value it
                        // held before.
                        if (licence != null && licence.IsValid)
                        {
                            lock (_statusLock)
                            {
                                _status = LicenceStatus.Licensed;
                                _activeLicenceKey = licence.LicenceKey;
                                _activeLicenceExpiresAt = licence.ExpiresAt;
                                _isOffline = false;
                            }

                            // This timestamp is what the clock check compares against next time to
                            // detect a rollback.
                            _clockProtection.RecordValidationTimestamp(DateTime.UtcNow);
                            _offlineCache.UpdateCache(_status, _expiryDate, _activeLicenceKey,
                                _activeLicenceExpiresAt, _machineId, _fingerprintQuality);
                            return;
                        }

                        // An expired licence returns without refreshing the timestamp or the
                        // cache.
                        if (licence != null && licence.IsExpired)
                        {
                            lock (_statusLock)
                            {
                                _status = LicenceStatus.LicenceExpired;
                                _isOffline = false;
                                return;
                            }
                        }

                        if (licence != null && !licence.IsActive)
                        {
                            lock (_statusLock)
                            {
                                _status = LicenceStatus.Revoked;
                                _isOffline = false;
                                return;
                            }
                        }
                    }
                }

                // Reached by unlicensed trials and by licensed trials whose licence could not be
                // confirmed; the outcome then depends only on the trial's own end date.
                if (trial.IsExpired)
                {
                    lock (_statusLock)
                    {
                        _status = LicenceStatus.TrialExpired;
                        _expiryDate = trial.TrialEnd;
                        _isOffline = false;
                    }
                }
                else
                {
                    lock (_statusLock)
                    {
                        _status = LicenceStatus.Trial;
                        _expiryDate = trial.TrialEnd;
                        _isOffline = false;
                    }
                }

                // Both trial outcomes, expired and running, refresh the timestamp and the cache
                // before returning.
                _clockProtection.RecordValidationTimestamp(DateTime.UtcNow);
                _offlineCache.UpdateCache(_status, _expiryDate, _activeLicenceKey,
                    _activeLicenceExpiresAt, _machineId, _fingerprintQuality);
            }
            catch (Exception)
            {
                // Any exception from the online path switches to offline mode; this flag is set
                // outside the lock.
                _isOffline = true;

                // Try to use cached state
                if (_offlineCache.TryApplyCachedState(out var cachedState, out var message))
                {
                    var machineValid = _offlineCache.ValidateMachineId(_machineId);
                    // Item1 is the match flag.
                    if (!machineValid.Item1)
                    {
                        lock (_statusLock)
                        {
                            _status = LicenceStatus.MachineIdMismatch;
                            return;
                        }
                    }

                    lock (_statusLock)
                    {
                        // A true result from TryApplyCachedState is taken to mean cachedState is
                        // non-null.
                        _status = cachedState!.Status;
                        _expiryDate = cachedState.ExpiryDate;
                        _activeLicenceKey = cachedState.LicenseKey;
                        _activeLicenceExpiresAt = cachedState.LicenseExpiresAt;
                    }
                }
                else
                {
                    lock (_statusLock)
                    {
                        _status = LicenceStatus.RequiresOnlineValidation;
                    }
                }
            }
        }

        /// <summary>
        /// Gets all trial records across candidate machine IDs.
        /// </summary>
        private async Task<System.Collections.Generic.List<TrialRecord>> GetTrialRecordsWithCandidatesAsync()
        {
            // Records are de-duplicated by RecordId because the same record can be returned for
            // more than one candidate id.
            var allRecords = new System.Collections.Generic.List<TrialRecord>();
            var seenIds = new System.Collections.Generic.HashSet<Guid>();

            // Candidates are queried one after another, one API call each.
            foreach (var candidateId in _machineIdCandidates)
            {
                try
                {
                    var records = await _apiClient.GetTrialRecordsAsync(candidateId, _productId).ConfigureAwait(false);

                    foreach (var record in records)
                    {
                        if (seenIds.Add(record.RecordId))
                        {
                            allRecords.Add(record);
                        }
                    }
                }
                catch
                {
                    // A failing candidate is skipped so the remaining candidates can still find
                    // records.
                    continue;
                }
            }

            return allRecords;
        }

        /// <summary>
        /// Attempts to update trial record with enhanced fingerprint if matched by candidate.
        /// </summary>
        private async Task TryUpgradeTrialMachineIdAsync(TrialRecord? trial)
        {
            // Without a record or a stored machine id there is nothing to compare against, so
            // nothing is upgraded.
            if (trial == null || string.IsNullOrEmpty(trial.MachineId))
                return;

            // The record already carries the current fingerprint (compared case-insensitively), so
            // no update is needed.
            if (trial.MachineId.Equals(_machineId, StringComparison.OrdinalIgnoreCase))
                return;

            // Check if trial's MachineId is a candidate match
            if (!MachineFingerprint.MatchesMachineId(trial.MachineId, _machineIdCandidates))
                return;

            // Upgrade the trial record to use the current (enhanced) machine ID
            try
            {
                // Passes the record's own status and key together with the current fingerprint.
                // Errors are ignored because the record was already found by candidate matching.
                await _apiClient.UpdateTrialRecordAsync(
                    trial.RecordId,
                    trial.Status,
                    trial.LicenceKey,
                    null,
                    _machineId).ConfigureAwait(false);
            }
            catch
            {
                // Silent fail - matching worked, that's what matters for trial validation
            }
        }

        /// <summary>
        /// Attempts to start a new trial with quality validation.
        /// </summary>
        public async Task<TrialRegistrationResult> StartTrialAsync()
        {
            // Validate fingerprint quality before registration
            if (_enforceFingerprintQuality)
            {
                // Two gates apply only when enforcement is on: the generator's own check of the
                // id, then the score threshold. A score of 42 fails the second gate with a message
                // showing "42/100".
                var (isValid, message) = MachineFingerprint.ValidateForTrialRegistration(_machineId);

                if (!isValid)
                {
                    return TrialRegistrationResult.InvalidFingerprint(message, _fingerprintQuality);
                }

                if (_fingerprintQuality < 50)
                {
                    return TrialRegistrationResult.InvalidFingerprint(
                        $"Machine fingerprint quality ({_fingerprintQuality}/100) is below minimum required ({50}/100). " +
                        "Please ensure all hardware components are accessible.",
                        _fingerprintQuality);
                }
            }

            try
            {
                // Only the current fingerprint is searched here, not the candidate list that
                // CheckLicenceStatusAsync uses.
                var existing = await _apiClient.GetTrialRecordsAsync(_machineId, _productId).ConfigureAwait(false);
                // An unexpired, unlicensed trial is reused and no new record is created; expired
                // or licensed records for this id do not count here, so they don't prevent a new
                // trial.
                var activeTrial = existing.FirstOrDefault(t => !t.IsExpired && !t.IsLicensed);

                if (activeTrial != null)
                {
                    lock (_statusLock)
                    {
                        _status = LicenceStatus.Trial;
                        _expiryDate = activeTrial.TrialEnd;
                    }
                    return TrialRegistrationResult.AlreadyExists(activeTrial.TrialEnd);
                }

                // With the default of 30 trial days, the trial ends 30 days after this UTC
                // instant.
                var now = DateTime.UtcNow;
                var trialEnd = now.AddDays(_trialDays);

                var recordId = await _apiClient.CreateTrialRecordAsync(
                    _machineId,
                    _productId,
                    _productName,
                    _trialStatusValue,
                    now,
                    trialEnd).ConfigureAwait(false);

                // An empty Guid from the API counts as a failed creation.
                if (recordId != Guid.Empty)
                {
                    lock (_statusLock)
                    {
                        _status = LicenceStatus.Trial;
                        _expiryDate = trialEnd;
                    }

                    // Store fingerprint in registry for future validation
                    SaveFingerprintToRegistry(_machineId, _fingerprintQuality);
                    // The registry copy gives PeriodicRevalidationAsync a baseline to compare
                    // against.
                    return TrialRegistrationResult.Succeeded(
                        recordId,
                        trialEnd,
                        _machineId,
                        _fingerprintQuality);
                }

                return TrialRegistrationResult.Failed("Trial creation failed - no record ID returned");
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a failed result, so callers never see this method
                // throw.
                return TrialRegistrationResult.Failed($"Trial creation failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Legacy method that returns bool for backward compatibility.
        /// </summary>
        [Obsolete("Use StartTrialAsync() which returns TrialRegistrationResult for better error handling")]
        public async Task<bool> StartTrialLegacyAsync()
        {
            // Collapses the detailed result into its success flag.
            var result = await StartTrialAsync().ConfigureAwait(false);
            return result.Success;
        }

        /// <summary>
        /// Activates a licence key.
        /// </summary>
        public async Task<(bool success, string message)> ActivateLicenceAsync(string licenceKey)
        {
            // A blank key is rejected before any network call.
            if (string.IsNullOrWhiteSpace(licenceKey))
                return (false, "Licence key is required");

            // Input such as " abc-123 " becomes "ABC-123", which matches the default prefix
            // "ABC-".
            var normalizedKey = licenceKey.Trim().ToUpperInvariant();

            // The prefix comparison ignores case as well, so supplied prefixes in any case match.
            if (!_acceptedKeyPrefixes.Any(p => normalizedKey.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            {
                return (false, "Invalid licence key format. Expected prefix: " + string.Join(" or ", _acceptedKeyPrefixes));
            }

            try
            {
                // Only the first returned record is checked, in this order: not found, revoked,
                // expired, then bound to another machine.
                var licences = await _apiClient.GetLicenceRecordsAsync(normalizedKey).ConfigureAwait(false);
                var licence = licences.FirstOrDefault();

                if (licence == null)
                    return (false, "Licence key not found");

                if (!licence.IsActive)
                    return (false, "Licence has been revoked");

                if (licence.IsExpired)
                    return (false, $"Licence expired on {licence.ExpiresAt:yyyy-MM-dd}");

                // A licence with no machine id is accepted on any machine; a bound licence must
                // equal the current fingerprint exactly, with no candidate matching and with case
                // taken into account.
                if (!string.IsNullOrEmpty(licence.MachineId) && licence.MachineId != _machineId)
                    return (false, "Licence is bound to a different machine");

                // The trial record is marked licensed only if a status check has already loaded
                // it. If this update throws, the catch returns a failure and the local status
                // stays unchanged, because the lock block comes after it.
                if (_currentTrial != null)
                {
                    await _apiClient.UpdateTrialRecordAsync(
                        _currentTrial.RecordId,
                        _licensedStatusValue,
                        normalizedKey,
                        DateTime.UtcNow).ConfigureAwait(false);
                }

                lock (_statusLock)
                {
                    _status = LicenceStatus.Licensed;
                    _activeLicenceKey = normalizedKey;
                    _activeLicenceExpiresAt = licence.ExpiresAt;
                }

                // Registry failures are swallowed, so activation still succeeds if the local copy
                // cannot be written.
                SaveLicenceToRegistry(normalizedKey, licence.ExpiresAt);
                // Perpetual licences get a message without a date; the others show the expiry
                // date.
                return (true, licence.IsPerpetual
                    ? "Licence activated (perpetual)"
                    : $"Licence activated until {licence.ExpiresAt:yyyy-MM-dd}");
            }
            catch (Exception ex)
            {
                return (false, $"Activation failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Performs periodic revalidation of the machine fingerprint.
        /// </summary>
        public async Task<(bool isValid, string message)> PeriodicRevalidationAsync()
        {
            try
            {
                // On the first run there is no baseline, so the current fingerprint is stored and
                // the check passes.
                var stored = GetStoredFingerprintFromRegistry();
                if (string.IsNullOrEmpty(stored))
                {
                    SaveFingerprintToRegistry(_machineId, _fingerprintQuality);
                    return (true, "Initial fingerprint stored");
                }

                // Needs a similarity of at least 0.85: a value of 0.9 passes and shows as "90%",
                // while 0.8 fails.
                var similarity = MachineFingerprint.CalculateSimilarity(_machineId, stored);
                if (similarity >= 0.85)
                {
                    return (true, $"Fingerprint validated (similarity: {similarity:P0})");
                }

                return (false, "Machine fingerprint has changed significantly. " +
                    "This may indicate the software was moved to a different machine without proper license transfer.");
            }
            catch (Exception ex)
            {
                return (false, $"Revalidation failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Exports the active licence into a passphrase-protected transfer package.
        /// </summary>
        public (bool success, string? packageContent, string? errorMessage) ExportLicense(string passphrase)
        {
            // Checks run in this order: licensed status, a non-blank active key, then a
            // passphrase.
            if (_status != LicenceStatus.Licensed)
                return (false, null, "License export requires an active license on this machine.");

            if (string.IsNullOrWhiteSpace(_activeLicenceKey))
                return (false, null, "No active license key found to export.");

            if (string.IsNullOrWhiteSpace(passphrase))
                return (false, null, "Passphrase is required for license export.");

            try
            {
                // TrialId falls back to an empty Guid when no trial has been loaded; the host name
                // recorded here is what ImportLicenseAsync reports on success.
                var snapshot = new LicenseTransferService.LicenseTransferSnapshot
                {
                    TrialId = _currentTrial?.RecordId ?? Guid.Empty,
                    ProductId = _productId,
                    ProductName = _productName,
                    LicenseKey = _activeLicenceKey ?? string.Empty,
                    MachineId = _machineId,
                    ExportedAtUtc = DateTime.UtcNow,
                    LicenseExpiresAtUtc = _activeLicenceExpiresAt,
                    LicensedAtUtc = _currentTrial?.LicensedAt,
                    ExportedByUser = Environment.UserName ?? "Unknown",
                    ExportedByHost = Environment.MachineName ?? "Unknown"
                };

                // The transfer service builds the package from the snapshot and the passphrase;
                // any exception becomes an error tuple.
                var package = LicenseTransferService.CreateTransferPackage(snapshot, passphrase);
                return (true, package, null);
            }
            catch (Exception ex)
            {
                return (false, null, $"Failed to create transfer package: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets the default file name for a licence export.
        /// </summary>
        public string GetLicenseExportFileName()
        {
            // The service derives the name from the product id.
            return LicenseTransferService.GetDefaultFileName(_productId);
        }

        /// <summary>
        /// Releases the licence from this machine after it has been exported.
        /// </summary>
        public async Task<(bool success, string message)> ReleaseLicenseAfterExportAsync()
        {
            // Both a Licensed status and a loaded trial record are needed, so a status check must
            // have run first.
            if (_status != LicenceStatus.Licensed || _currentTrial == null)
                return (false, "No active license to release.");

            try
            {
                // The record goes back to the trial status value, with the key and the other
                // optional fields passed as null.
                await _apiClient.UpdateTrialRecordAsync(
                    _currentTrial.RecordId,
                    _trialStatusValue,
                    null,
                    null,
                    null).ConfigureAwait(false);

                lock (_statusLock)
                {
                    // Locally the licence becomes TrialExpired. Clearing the cache and resetting
                    // the clock protection removes the state that the offline path would otherwise
                    // reapply.
                    _status = LicenceStatus.TrialExpired;
                    _activeLicenceKey = null;
                    _activeLicenceExpiresAt = null;
                }

                _offlineCache.Clear();
                _clockProtection.Reset();
                return (true, "License released successfully. You can now import it on another machine.");
            }
            catch (Exception ex)
            {
                return (false, $"Failed to release license: {ex.Message}");
            }
        }

        /// <summary>
        /// Imports a licence from a passphrase-protected transfer package and activates it.
        /// </summary>
        public async Task<(bool success, string message)> ImportLicenseAsync(string fileContent, string passphrase)
        {
            // Import runs in this order: decrypt with the passphrase, validate the snapshot, match
            // the product id (case-insensitively), then activate.
            if (string.IsNullOrWhiteSpace(fileContent))
                return (false, "Transfer file content is required.");

            if (string.IsNullOrWhiteSpace(passphrase))
                return (false, "Passphrase is required.");

            if (!LicenseTransferService.TryDecryptPackage(fileContent, passphrase, out var snapshot, out var decryptError))
                return (false, decryptError);

            var validation = LicenseTransferService.ValidateTransferSnapshot(snapshot);
            if (!validation.Item1)
                return (false, validation.Item2);

            if (!snapshot.ProductId.Equals(_productId, StringComparison.OrdinalIgnoreCase))
            {
                return (false, "This transfer file is for " + snapshot.ProductId +
                    ", but you are trying to import into " + _productId + ".");
            }

            // Activation repeats every server check, including the prefix format and the machine
            // binding, against this machine's fingerprint.
            var activation = await ActivateLicenceAsync(snapshot.LicenseKey).ConfigureAwait(false);
            if (!activation.Item1)
                return (false, "Failed to activate imported license: " + activation.Item2);

            return (true, "License imported successfully from " + snapshot.ExportedByHost + ".");
        }

        // Save licence to registry
        private void SaveLicenceToRegistry(string licenceKey, DateTime? expiresAt)
        {
            // Writes under the current user's per-product key; CreateSubKey opens the key or
            // creates it. Any failure is swallowed.
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    $@"Software\GaltaRia\{_productId}");
                key?.SetValue("LicenceKey", licenceKey);
                key?.SetValue("ProductName", _productName);
                key?.SetValue("MachineId", _machineId);
                key?.SetValue("FingerprintQuality", _fingerprintQuality);
                // Timestamps use the round-trip "o" format so they can be parsed back without
                // losing precision or kind.
                key?.SetValue("LastValidated", DateTime.UtcNow.ToString("o"));
                if (expiresAt.HasValue)
                {
                    key?.SetValue("ExpiresAt", expiresAt.Value.ToString("o"));
                }
            }
            catch { }
        }

        // Save fingerprint to registry for historical tracking
        private void SaveFingerprintToRegistry(string fingerprint, int quality)
        {
            try
            {
                // Shares the key with the licence values, so both writers update the same
                // FingerprintQuality value.
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    $@"Software\GaltaRia\{_productId}");
                key?.SetValue("StoredFingerprint", fingerprint);
                key?.SetValue("FingerprintQuality", quality);
                key?.SetValue("FingerprintDate", DateTime.UtcNow.ToString("o"));
            }
            catch { }
        }

        // Get stored fingerprint from registry
        private string? GetStoredFingerprintFromRegistry()
        {
            try
            {
                // A missing key or value yields null, as does any exception, which
                // PeriodicRevalidationAsync treats as having no baseline.
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    $@"Software\GaltaRia\{_productId}");
                return key?.GetValue("StoredFingerprint")?.ToString();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Starts the license heartbeat monitoring.
        /// </summary>
        public void StartHeartbeat()
        {
            // Does nothing when heartbeat is disabled.
            _heartbeat?.Start();
        }

        /// <summary>
        /// Stops the license heartbeat monitoring.
        /// </summary>
        public void StopHeartbeat()
        {
            // Does nothing when heartbeat is disabled.
            _heartbeat?.Stop();
        }

        /// <summary>
        /// Performs a single heartbeat validation check.
        /// </summary>
        private async Task<HeartbeatResult> PerformHeartbeatValidationAsync()
        {
            // A debugger hit sets only the tamper flag here; OnHeartbeatComplete then sets Revoked
            // when it receives the TamperDetected result.
            try
            {
                // Quick tamper check
                if (_enableTamperProtection && TamperProtection.QuickDebuggerCheck())
                {
                    lock (_statusLock)
                    {
                        _isTampered = true;
                    }
                    return HeartbeatResult.TamperDetected("Debugger detected during heartbeat");
                }

                // Re-validate the current licence status
                await CheckLicenceStatusAsync().ConfigureAwait(false);

                // Read after the full status check, so only Licensed or Trial count as a valid
                // heartbeat.
                var currentStatus = _status;

                // Check for license validity
                if (currentStatus == LicenceStatus.Licensed || currentStatus == LicenceStatus.Trial)
                {
                    return HeartbeatResult.Valid(currentStatus);
                }

                return HeartbeatResult.Invalid($"License status: {currentStatus}", currentStatus);
            }
            catch (Exception ex)
            {
                // Any exception is reported as a network error result rather than being passed to
                // the error callback.
                return HeartbeatResult.NetworkError(ex.Message);
            }
        }

        private void OnHeartbeatComplete(HeartbeatResult result)
        {
            // Only valid results are recorded as successful validations on the heartbeat.
            if (result.Status == HeartbeatStatus.Valid)
            {
                _heartbeat?.RecordSuccessfulValidation();
            }
            else if (result.Status == HeartbeatStatus.TamperDetected)
            {
                lock (_statusLock)
                {
                    _isTampered = true;
                    _status = LicenceStatus.Revoked;
                }
            }

            // Every result reaches subscribers, whatever its status, through the invoker.
            SafeEventInvoker.Raise(HeartbeatCompleted, this, result, nameof(HeartbeatCompleted));
        }

        private void OnHeartbeatError(Exception ex)
        {
            // Forwards heartbeat exceptions to subscribers through the same invoker.
            SafeEventInvoker.Raise(HeartbeatError, this, ex, nameof(HeartbeatError));
        }

        /// <summary>
        /// Event raised when a heartbeat validation completes.
        /// </summary>
        public event EventHandler<HeartbeatResult>? HeartbeatCompleted;

        /// <summary>
        /// Event raised when a heartbeat validation encounters an error.
        /// </summary>
        public event EventHandler<Exception>? HeartbeatError;

        public void Dispose()
        {
            // Disposes only the heartbeat and the API client; the flag makes repeat calls do
            // nothing.
            if (!_disposed)
            {
                _heartbeat?.Dispose();
                _apiClient?.Dispose();
                _disposed = true;
            }
        }
    }
}
