/*
 * Shared helpers and result types of the licensing library. RetryHelper resends an HTTP request
 * after throttling, server errors, connection failures or cancellations. SafeEventInvoker calls
 * each event subscriber in isolation. The result classes carry a status and a message and are
 * built through their static factories.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace LicenceManager.Core
{
    /// <summary>Sends HTTP requests again after transient failures, waiting longer each time.</summary>
    public static class RetryHelper
    {
        /// <summary>
        /// Base wait before the first resend; it doubles with each attempt.
        /// </summary>
        private static readonly TimeSpan FirstDelay = TimeSpan.FromMilliseconds(200);

        public static async Task<HttpResponseMessage> SendWithRetryAsync(
            HttpClient client, Func<HttpRequestMessage> requestFactory, int maxRetries)
        {
            // attempt counts from 0 to maxRetries, so there are up to maxRetries + 1 sends. On the
            // last send any response is returned and any exception propagates, because the catch
            // filter below no longer matches.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // The factory builds a fresh request for every attempt, since an
                    // HttpRequestMessage can't be sent twice.
                    var response = await client.SendAsync(requestFactory()).ConfigureAwait(false);
                    if (attempt >= maxRetries || !IsTransient(response.StatusCode))
                        return response;
                    // A transient response that will be retried is disposed here, which frees its
                    // connection before the wait.
                    response.Dispose();
                }
                catch (Exception ex) when (attempt < maxRetries && (ex is HttpRequestException || ex is TaskCanceledException))
                {
                }

                // The delay is 200 ms shifted left by the attempt number: 200, 400, 800 and 1600
                // ms after attempts 0 to 3.
                await Task.Delay(TimeSpan.FromTicks(FirstDelay.Ticks << attempt)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 429 and every status of 500 or above count as transient; any other status is returned at
        /// once.
        /// </summary>
        private static bool IsTransient(HttpStatusCode code) => (int)code == 429 || (int)code >= 500;
    }

    /// <summary>Raises an event to each subscriber in turn; one that throws does not stop the others.</summary>
    public static class SafeEventInvoker
    {
        public static void Raise<T>(EventHandler<T> handler, object sender, T args, string eventName)
        {
            if (handler == null)
                return;

            // Each subscriber is called separately from the invocation list, in subscription
            // order. An exception is logged with the event name and the remaining subscribers
            // still run.
            foreach (EventHandler<T> subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(sender, args);
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning($"{eventName} handler failed: {ex.Message}");
                }
            }
        }
    }

    /// <summary>Outcome kinds of a heartbeat.</summary>
    public enum HeartbeatStatus
    {
        Valid,
        Invalid,
        TamperDetected,
        NetworkError
    }

    /// <summary>Outcome of one heartbeat validation.</summary>
    public sealed class HeartbeatResult
    {
        private HeartbeatResult(HeartbeatStatus status, string message, LicenceStatus licenceStatus)
        {
            Status = status;
            Message = message;
            LicenceStatus = licenceStatus;
        }

        public HeartbeatStatus Status { get; }
        public string Message { get; }
        public LicenceStatus LicenceStatus { get; }

        public static HeartbeatResult Valid(LicenceStatus status) => new HeartbeatResult(HeartbeatStatus.Valid, "License valid", status);
        public static HeartbeatResult Invalid(string message, LicenceStatus status) => new HeartbeatResult(HeartbeatStatus.Invalid, message, status);
        /// <summary>
        /// A tamper result always reports the licence as Revoked, and a network error always
        /// reports it as Unknown.
        /// </summary>
        public static HeartbeatResult TamperDetected(string message) => new HeartbeatResult(HeartbeatStatus.TamperDetected, message, LicenceStatus.Revoked);
        public static HeartbeatResult NetworkError(string message) => new HeartbeatResult(HeartbeatStatus.NetworkError, message, LicenceStatus.Unknown);
    }

    /// <summary>Outcome of a trial registration.</summary>
    public sealed class TrialRegistrationResult
    {
        private TrialRegistrationResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        public bool Success { get; }
        public string Message { get; }

        public static TrialRegistrationResult InvalidFingerprint(string message, int qualityScore)
            => new TrialRegistrationResult(false, message);

        public static TrialRegistrationResult AlreadyExists(DateTime trialEnd)
            => new TrialRegistrationResult(false, $"A trial is already active on this machine until {trialEnd:yyyy-MM-dd}.");

        public static TrialRegistrationResult Succeeded(Guid recordId, DateTime trialEnd, string machineId, int qualityScore)
            => new TrialRegistrationResult(true, $"Trial started; it ends on {trialEnd:yyyy-MM-dd}.");

        public static TrialRegistrationResult Failed(string message) => new TrialRegistrationResult(false, message);
    }

    /// <summary>Outcome of a machine fingerprint check.</summary>
    public sealed class FingerprintValidationResult
    {
        public bool IsValid { get; private set; }
        public string Message { get; private set; }
        public string Fingerprint { get; private set; }
        public int QualityScore { get; private set; }
        public bool IsVirtualMachine { get; private set; }

        /// <summary>
        /// A failure leaves IsValid false, Fingerprint null and QualityScore 0.
        /// </summary>
        public static FingerprintValidationResult Failure(string message)
            => new FingerprintValidationResult { Message = message };

        public static FingerprintValidationResult Success(string fingerprint, int qualityScore, bool isVirtualMachine)
            => new FingerprintValidationResult
            {
                IsValid = true,
                Fingerprint = fingerprint,
                QualityScore = qualityScore,
                IsVirtualMachine = isVirtualMachine,
                Message = "Fingerprint valid"
            };
    }
}
