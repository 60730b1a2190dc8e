/*
 * Reads and writes trial and licence records in a Dataverse environment over its Web API,
 * authenticating with an OAuth client-credentials token. Every public operation first calls
 * EnsureAuthenticatedAsync, which caches the bearer token per instance until shortly before it
 * expires. It then builds its request through a factory passed to RetryHelper, so each attempt
 * gets a fresh message sent on one HttpClient shared by all instances. Responses pass through
 * EnsureSuccessAsync, which turns non-success codes into exceptions, and JSON rows are then mapped
 * into TrialRecord or LicenceRecord. The first instance created also installs a process-wide
 * certificate validation callback, once, under a lock.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LicenceManager.Contracts;
using LicenceManager.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LicenceManager
{

    /// <summary>
    /// Credentials and token state belong to each instance, while the HTTP client and the
    /// validation setup are static and shared by every instance.
    /// </summary>
    public sealed class DataverseApiClient : ILicenseApiClient, IDisposable
    {
        // ★ Static HttpClient — reused across all validation requests
        private static readonly HttpClient SharedHttpClient;
        /// <summary>
        /// Guards the one-time validation setup so that concurrent constructors install the
        /// callback at most once.
        /// </summary>
        private static readonly object InitLock = new object();
        /// <summary>
        /// Set only after ConfigureCertificatePinning returns inside the lock, and read without the
        /// lock as a fast path.
        /// </summary>
        private static bool _isInitialized;

        private readonly string _tenantId;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _environmentUrl;

        /// <summary>
        /// Empty means no token has been fetched yet or the instance was disposed, and
        /// EnsureAuthenticatedAsync treats that as needing a new token.
        /// </summary>
        private string _accessToken = string.Empty;
        /// <summary>
        /// Absolute UTC expiry computed from expires_in when the token arrives, and compared
        /// against the current time plus TokenRefreshBuffer.
        /// </summary>
        private DateTimeOffset _tokenExpiresAt;
        private bool _disposed;

        // Constants
        private static readonly TimeSpan TokenRefreshBuffer = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Applies to every request on the shared client, token requests included.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

        // Certificate thumbprint whitelist
        private static readonly System.Collections.Generic.HashSet<string> TrustedThumbprints = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DF3C24F9BFD666761B268073FE06D1CC8D4F82A4",
            "2F2877C5D778C31E0F29C7E371DF5471BD673173",
            "E7EEA674CA718E3BEFD90858E09F8372AD0AE2AA",
            "73A5E64A3BFF8316FF0EDCCC618A906E4EAE4D74",
            "A8985D3A65E5E5C4B2D7D66D40C6DD2FB19C5436"
        };

        /// <summary>
        /// Runs once per process before first use, so all instances send through the same client
        /// with the 10-second timeout.
        /// </summary>
        static DataverseApiClient()
        {
            SharedHttpClient = new HttpClient
            {
                Timeout = DefaultTimeout
            };
        }

        // ★ Builder pattern entry point
        public static DataverseApiClientBuilder CreateBuilder()
            => new DataverseApiClientBuilder();

        /// <summary>
        /// Null arguments throw here, and the builder also rejects empty or whitespace values
        /// before it calls in. The normalized URL is used both for request URLs and for the token
        /// scope.
        /// </summary>
        public DataverseApiClient(
            string environmentUrl,
            string tenantId,
            string clientId,
            string clientSecret,
            TimeSpan? timeout = null)
        {
            _environmentUrl = NormalizeEnvironmentUrl(environmentUrl
                ?? throw new ArgumentNullException(nameof(environmentUrl)));
            _tenantId = tenantId ?? throw new ArgumentNullException(nameof(tenantId));
            _clientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
            _clientSecret = clientSecret ?? throw new ArgumentNullException(nameof(clientSecret));

            // ★ Initialize certificate pinning once
            EnsureInitialized();
        }

        // ★ Certificate pinning configuration
        private static void EnsureInitialized()
        {
            // After setup has run, later constructors return here without taking the lock.
            if (_isInitialized)
                return;

            lock (InitLock)
            {
                // Checked again inside the lock, because another thread may have finished setup
                // between the first check and acquiring the lock.
                if (_isInitialized)
                    return;

                // Configure certificate pinning
                ConfigureCertificatePinning();

                _isInitialized = true;
            }
        }

        // ★ CRITICAL: Certificate pinning to prevent MITM attacks
        private static void ConfigureCertificatePinning()
        {
            // Only configure if not already set (avoid overwriting app configuration)
            if (System.Net.ServicePointManager.ServerCertificateValidationCallback == null)
            {
                // The callback checks in this order: any standard validation error rejects; a
                // chain element or the leaf matching a listed thumbprint accepts; a request host
                // ending in one of three domain suffixes accepts; anything else rejects.
                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    (sender, certificate, chain, sslPolicyErrors) =>
                    {
                        // Only certificates that passed standard validation are considered
                        if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.None)
                            return false;

                        // A null certificate or chain rejects before the loop would dereference
                        // them.
                        if (certificate == null || chain == null)
                            return false;

                        // Check all certificates in the chain
                        foreach (System.Security.Cryptography.X509Certificates.X509ChainElement element in chain.ChainElements)
                        {
                            // GetCertHashString returns hex text, and the set compares ignoring
                            // case, so either casing matches.
                            string thumbprint = element.Certificate.GetCertHashString();
                            if (thumbprint != null && TrustedThumbprints.Contains(thumbprint))
                                return true;
                        }

                        // Also check the leaf certificate
                        string leafThumbprint = certificate.GetCertHashString();
                        if (leafThumbprint != null && TrustedThumbprints.Contains(leafThumbprint))
                            return true;

                        // Allow if the host is a known Microsoft domain
                        string host = (sender as System.Net.HttpWebRequest)?.RequestUri?.Host?.ToLowerInvariant() ?? string.Empty;
                        // The host comes only from an HttpWebRequest sender. Any other sender
                        // yields an empty host, which matches no suffix.
                        if (host.EndsWith(".dynamics.com") || host.EndsWith(".microsoft.com") || host.EndsWith(".windows.net"))
                            return true;

                        return false;
                    };
            }
        }

        // ★ Consistent reads for correctness (no eventual consistency)
        public async Task<IReadOnlyList<TrialRecord>> GetTrialRecordsAsync(
            string machineId, string productId)
        {
            // Must complete before the factory below runs, because the factory reads _accessToken
            // each time it builds an attempt.
            await EnsureAuthenticatedAsync().ConfigureAwait(false);

            // Both values are quote-doubled and percent-encoded, and a null id becomes an empty
            // literal: a null machineId gives ten_machineid eq ''.
            string filter = $"ten_machineid eq '{EscapeODataString(machineId)}' and ten_productid eq '{EscapeODataString(productId)}'";
            string select = "ten_trialid,ten_machineid,ten_productid,ten_productname,ten_status,ten_trialstart,ten_trialend,ten_licencekey,ten_licensedat";

            // At most 10 rows come back, newest trial start first, so the first element is the
            // most recent matching trial.
            string url = $"{_environmentUrl}/api/data/v9.2/ten_trials?$select={select}&$filter={filter}&$top=10&$orderby=ten_trialstart desc";

            // ★ Retry logic
            HttpResponseMessage response = await RetryHelper.SendWithRetryAsync(
                SharedHttpClient,
                () =>
                {
                    // Builds a new message for each attempt, because an HttpRequestMessage cannot
                    // be sent twice.
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // ★ NO ConsistencyLevel header — use strong consistency
                    return request;
                },
                maxRetries: 3).ConfigureAwait(false);

            // Throws HttpRequestException carrying the status code and body if the retries end
            // with a failure response.
            await EnsureSuccessAsync(response).ConfigureAwait(false);

            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var result = JsonConvert.DeserializeObject<ODataCollectionResponse<JObject>>(json);

            var records = new System.Collections.Generic.List<TrialRecord>();
            // A null result or an explicit null "value" yields an empty list rather than an
            // exception.
            if (result?.Value != null)
            {
                foreach (JObject item in result.Value)
                {
                    // ParseTrialRecord fills absent text fields with empty strings and absent
                    // dates with DateTime.MinValue.
                    records.Add(ParseTrialRecord(item));
                }
            }

            return records;
        }

        // ★ Consistent reads for licences too
        public async Task<IReadOnlyList<LicenceRecord>> GetLicenceRecordsAsync(string licenceKey)
        {
            // As with trials, the token must be current before the request factory reads it.
            await EnsureAuthenticatedAsync().ConfigureAwait(false);

            string filter = $"ten_licencekey eq '{EscapeODataString(licenceKey)}'";
            string select = "ten_licenceid,ten_licencekey,ten_productid,ten_productname,ten_isactive,ten_expiresat,ten_machineid";

            // No ordering is requested, so up to 10 matching licences come back in whatever order
            // the service returns them.
            string url = $"{_environmentUrl}/api/data/v9.2/ten_licences?$select={select}&$filter={filter}&$top=10";

            // ★ Retry logic
            HttpResponseMessage response = await RetryHelper.SendWithRetryAsync(
                SharedHttpClient,
                () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // ★ NO ConsistencyLevel header — use strong consistency
                    return request;
                },
                maxRetries: 3).ConfigureAwait(false);

            await EnsureSuccessAsync(response).ConfigureAwait(false);

            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var result = JsonConvert.DeserializeObject<ODataCollectionResponse<JObject>>(json);

            var records = new System.Collections.Generic.List<LicenceRecord>();
            if (result?.Value != null)
            {
                foreach (JObject item in result.Value)
                {
                    records.Add(ParseLicenceRecord(item));
                }
            }

            return records;
        }

        /// <summary>
        /// Creates a trial record from a request object and returns its ID.
        /// </summary>
        public Task<Guid> CreateTrialRecordAsync(TrialCreateRequest request)
        {
            // A null request throws synchronously, before any network work starts, instead of
            // faulting the returned task.
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // ★ Delegate to implementation via method parameters
            return CreateTrialRecordCoreAsync(
                request.MachineId,
                request.ProductId,
                request.ProductName,
                request.Status,
                request.TrialStart,
                request.TrialEnd);
        }

        public Task<Guid> CreateTrialRecordAsync(
            string machineId, string productId, string productName,
            string status, DateTime trialStart, DateTime trialEnd)
        {
            return CreateTrialRecordCoreAsync(
                machineId, productId, productName, status, trialStart, trialEnd);
        }

        /// <summary>
        /// Returns the created record ID, or Guid.Empty if it cannot be read.
        /// </summary>
        private async Task<Guid> CreateTrialRecordCoreAsync(
            string machineId, string productId, string productName,
            string status, DateTime trialStart, DateTime trialEnd)
        {
            await EnsureAuthenticatedAsync().ConfigureAwait(false);

            // Dates are sent as round-trip "o" strings, so each DateTime's Kind decides whether a
            // Z, an offset or no zone appears.
            var body = new System.Collections.Generic.Dictionary<string, object>
            {
                ["ten_machineid"] = machineId,
                ["ten_productid"] = productId,
                ["ten_productname"] = productName,
                ["ten_status"] = status,
                ["ten_trialstart"] = trialStart.ToString("o"),
                ["ten_trialend"] = trialEnd.ToString("o"),
                ["ten_trialname"] = "GaltaRia " + productName + " Trial - " + machineId
            };

            string url = $"{_environmentUrl}/api/data/v9.2/ten_trials";
            // Serialized once, outside the factory, so every retry posts the identical payload.
            string jsonPayload = JsonConvert.SerializeObject(body);

            // ★ Retry logic for write operations
            HttpResponseMessage response = await RetryHelper.SendWithRetryAsync(
                SharedHttpClient,
                () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, url);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // Content is recreated for each attempt together with the message.
                    request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                    return request;
                },
                maxRetries: 3).ConfigureAwait(false);

            await EnsureSuccessAsync(response).ConfigureAwait(false);

            // Extract GUID from the OData-EntityId header
            // Example: "https://org.crm.dynamics.com/api/data/v9.2/ten_trials(a1b2c3d4-e5f6-7890-abcd-ef1234567890)"
            if (response.Headers.TryGetValues("OData-EntityId", out System.Collections.Generic.IEnumerable<string> entityIds))
            {
                // Multiple header values are concatenated before matching, though normally there
                // is only one.
                string entityId = string.Join("", entityIds);

                // The pattern accepts only lowercase hex and hyphens inside parentheses. For the
                // example above it captures the bracketed GUID, while uppercase hex would not
                // match and the method would fall through to Guid.Empty.
                System.Text.RegularExpressions.Match match =
                    System.Text.RegularExpressions.Regex.Match(
                        entityId,
                        @"\(([a-f0-9\-]+)\)");

                // By this point the POST has already succeeded, so Guid.Empty from this method
                // means the record was created but its id could not be read.
                if (match.Success && Guid.TryParse(match.Groups[1].Value, out Guid createdGuid))
                {
                    return createdGuid;
                }
            }

            // Return Guid.Empty if parsing fails (shouldn't happen with valid Dataverse response)
            return Guid.Empty;
        }

        /// <summary>
        /// Accepts update request object (preferred method)
        /// </summary>
        public Task UpdateTrialRecordAsync(TrialUpdateRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // ★ Delegate to implementation via method parameters
            return UpdateTrialRecordCoreAsync(
                request.RecordId,
                request.Status,
                request.LicenceKey,
                request.LicensedAt,
                request.MachineId);
        }

        public Task UpdateTrialRecordAsync(Guid recordId, string status, string licenceKey = null,
            DateTime? licensedAt = null, string machineId = null)
        {
            return UpdateTrialRecordCoreAsync(
                recordId, status, licenceKey, licensedAt, machineId);
        }

        private async Task UpdateTrialRecordCoreAsync(
            Guid recordId, string status, string licenceKey = null,
            DateTime? licensedAt = null, string machineId = null)
        {
            await EnsureAuthenticatedAsync().ConfigureAwait(false);

            var body = new System.Collections.Generic.Dictionary<string, object>
            {
                ["ten_status"] = status
            };

            // Status is always sent. A null or empty licence key or machine id is left out, so the
            // PATCH leaves those columns unchanged rather than clearing them.
            if (!string.IsNullOrEmpty(licenceKey))
            {
                body["ten_licencekey"] = licenceKey;
            }
            if (licensedAt.HasValue)
            {
                body["ten_licensedat"] = licensedAt.Value.ToString("o");
            }
            if (!string.IsNullOrEmpty(machineId))
            {
                body["ten_machineid"] = machineId;
            }

            // The Guid's default hyphenated format produces the ten_trials(id) form that addresses
            // a single row.
            string url = string.Format("{0}/api/data/v9.2/ten_trials({1})", _environmentUrl, recordId);
            string jsonPayload = JsonConvert.SerializeObject(body);

            // ★ Retry logic for update operations
            HttpResponseMessage response = await RetryHelper.SendWithRetryAsync(
                SharedHttpClient,
                () =>
                {
                    // PATCH is built from its name so that it works where HttpMethod has no Patch
                    // member.
                    var request = new HttpRequestMessage(new HttpMethod("PATCH"), url);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                    return request;
                },
                maxRetries: 3).ConfigureAwait(false);

            await EnsureSuccessAsync(response).ConfigureAwait(false);
        }

        // ★ OAuth client-credentials token acquisition
        private async Task EnsureAuthenticatedAsync()
        {
            // With expires_in 3600, a token fetched at 12:00 is reused until 12:55 and renewed on
            // the first call after that.
            if (!string.IsNullOrEmpty(_accessToken)
                && DateTimeOffset.UtcNow < _tokenExpiresAt - TokenRefreshBuffer)
            {
                return;
            }

            // ★ Build OAuth token request
            string tokenEndpoint = $"{LicenceSettings.TokenAuthority("https://login.microsoftonline.com")}/{_tenantId}/oauth2/v2.0/token";
            // The scope is the environment URL plus "/.default", tied to the same normalized URL
            // used for data requests.
            var formData = new System.Collections.Generic.Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = _clientId,
                ["client_secret"] = _clientSecret,
                ["scope"] = _environmentUrl + "/.default"
            };

            // Form content is rebuilt from the same dictionary on each attempt, and no
            // Authorization header is sent on the token request.
            HttpResponseMessage response = await RetryHelper.SendWithRetryAsync(
                SharedHttpClient,
                () => new HttpRequestMessage(HttpMethod.Post, tokenEndpoint)
                {
                    Content = new FormUrlEncodedContent(formData)
                },
                maxRetries: 3).ConfigureAwait(false);

            await EnsureSuccessAsync(response).ConfigureAwait(false);

            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            JObject tokenResponse = JsonConvert.DeserializeObject<JObject>(json);

            // A response without access_token throws before assignment, leaving the previous token
            // and expiry in place.
            _accessToken = tokenResponse?["access_token"]?.ToString()
                ?? throw new System.InvalidOperationException("No access token in response");
            // A missing expires_in falls back to 3600 seconds.
            int expiresIn = tokenResponse?["expires_in"]?.Value<int>() ?? 3600;
            // Expiry is measured from when the response was read, not from when the token was
            // issued.
            _tokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresIn);
        }

        private static async Task EnsureSuccessAsync(HttpResponseMessage response)
        {
            // Reads the body into the exception message, and the response is not disposed here.
            if (!response.IsSuccessStatusCode)
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                throw new HttpRequestException(
                    $"GaltaRia Dataverse API error ({(int)response.StatusCode}): {body}");
            }
        }

        private static string NormalizeEnvironmentUrl(string url)
        {
            url = url.TrimEnd('/');
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = "https://" + url;
            return url;
        }

        /// <summary>
        /// Single quotes are doubled for the OData literal and the result is then percent-encoded
        /// for the query string, so O'Brien becomes O''Brien and then O%27%27Brien.
        /// </summary>
        private static string EscapeODataString(string value)
            => value == null ? string.Empty : Uri.EscapeDataString(value.Replace("'", "''"));

        /// <summary>
        /// Null or unparseable ids map to Guid.Empty instead of throwing.
        /// </summary>
        private static Guid ParseGuid(JToken token)
        {
            if (token == null)
                return Guid.Empty;

            if (Guid.TryParse(token.ToString(), out Guid result))
                return result;

            return Guid.Empty;
        }

        private static TrialRecord ParseTrialRecord(JObject item)
        {
            Guid recordId = ParseGuid(item["ten_trialid"]);
            string machineId = item["ten_machineid"]?.ToString() ?? string.Empty;
            string productId = item["ten_productid"]?.ToString() ?? string.Empty;
            string productName = item["ten_productname"]?.ToString() ?? string.Empty;
            string status = item["ten_status"]?.ToString() ?? string.Empty;
            // Absent date properties give DateTime.MinValue rather than null.
            DateTime trialStart = item["ten_trialstart"]?.Value<DateTime>() ?? DateTime.MinValue;
            DateTime trialEnd = item["ten_trialend"]?.Value<DateTime>() ?? DateTime.MinValue;
            // Unlike the other text fields, the licence key stays null when absent.
            string licenceKey = item["ten_licencekey"]?.ToString();
            DateTime? licensedAt = item["ten_licensedat"]?.Value<DateTime?>();

            return new TrialRecord(recordId, machineId, productId, productName, status,
                trialStart, trialEnd, licenceKey, licensedAt);
        }

        private static LicenceRecord ParseLicenceRecord(JObject item)
        {
            Guid recordId = ParseGuid(item["ten_licenceid"]);
            string licenceKey = item["ten_licencekey"]?.ToString() ?? string.Empty;
            string productId = item["ten_productid"]?.ToString() ?? string.Empty;
            string productName = item["ten_productname"]?.ToString() ?? string.Empty;
            // An absent ten_isactive counts as inactive, which makes LicenceRecord.IsValid false.
            bool isActive = item["ten_isactive"]?.Value<bool>() ?? false;
            DateTime? expiresAt = item["ten_expiresat"]?.Value<DateTime?>();
            // The machine id stays null when absent, which the LicenceRecord constructor allows.
            string machineId = item["ten_machineid"]?.ToString();

            return new LicenceRecord(recordId, licenceKey, productId, productName,
                isActive, expiresAt, machineId);
        }

        /// <summary>
        /// A second call returns early. Only the cached token is cleared; the shared client stays
        /// alive for the other instances.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _accessToken = string.Empty;
            // Static HttpClient should not be disposed
        }

        /// <summary>
        /// Holds the OData "value" array that wraps the rows of a collection query.
        /// </summary>
        private sealed class ODataCollectionResponse<T>
        {
            [JsonProperty("value")]
            public System.Collections.Generic.List<T> Value { get; set; } = new System.Collections.Generic.List<T>();
        }
    }
}
