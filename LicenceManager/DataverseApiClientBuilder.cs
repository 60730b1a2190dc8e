using System;

namespace LicenceManager
{

    /// <summary>
    /// Builder pattern for configuring DataverseApiClient
    /// </summary>
    public sealed class DataverseApiClientBuilder
    {
        private string _environmentUrl;
        private string _tenantId;
        private string _clientId;
        private string _clientSecret;
        /// <summary>
        /// Stays null unless a timeout method is called; Build passes null through as-is.
        /// </summary>
        private TimeSpan? _timeout;

        /// <summary>
        /// Sets the Dataverse environment URL.
        /// Example: "https://your-org.crm.dynamics.com"
        /// </summary>
        public DataverseApiClientBuilder WithEnvironmentUrl(string environmentUrl)
        {
            // Setters reject only null; empty or whitespace values are accepted here and rejected
            // later by Build. Calling a setter again overwrites the earlier value.
            _environmentUrl = environmentUrl ?? throw new ArgumentNullException(nameof(environmentUrl));
            return this;
        }

        /// <summary>
        /// Sets the Azure AD tenant ID.
        /// </summary>
        public DataverseApiClientBuilder WithTenantId(string tenantId)
        {
            _tenantId = tenantId ?? throw new ArgumentNullException(nameof(tenantId));
            return this;
        }

        /// <summary>
        /// Sets the Azure AD application client ID.
        /// </summary>
        public DataverseApiClientBuilder WithClientId(string clientId)
        {
            _clientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
            return this;
        }

        /// <summary>
        /// Sets the Azure AD application client secret.
        /// </summary>
        public DataverseApiClientBuilder WithClientSecret(string clientSecret)
        {
            _clientSecret = clientSecret ?? throw new ArgumentNullException(nameof(clientSecret));
            return this;
        }

        /// <summary>
        /// Sets all Azure AD credentials at once.
        /// </summary>
        public DataverseApiClientBuilder WithCredentials(string tenantId, string clientId, string clientSecret)
        {
            // Fields are assigned in order, so if a later argument is null, the earlier ones are
            // already stored when the exception is thrown.
            _tenantId = tenantId ?? throw new ArgumentNullException(nameof(tenantId));
            _clientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
            _clientSecret = clientSecret ?? throw new ArgumentNullException(nameof(clientSecret));
            return this;
        }

        /// <summary>
        /// Sets the HTTP request timeout.
        /// </summary>
        public DataverseApiClientBuilder WithTimeout(TimeSpan timeout)
        {
            // Zero and negative spans are rejected, so _timeout is either null or strictly
            // positive.
            if (timeout <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(timeout), "Timeout must be positive");

            _timeout = timeout;
            return this;
        }

        /// <summary>
        /// Sets the HTTP request timeout in seconds.
        /// Example: WithTimeoutSeconds(15)
        /// </summary>
        public DataverseApiClientBuilder WithTimeoutSeconds(int seconds)
        {
            if (seconds <= 0)
                throw new ArgumentOutOfRangeException(nameof(seconds), "Timeout must be positive");

            // Whole seconds only; for example 15 becomes a 15-second TimeSpan. Whichever timeout
            // method runs last wins.
            _timeout = TimeSpan.FromSeconds(seconds);
            return this;
        }

        /// <summary>
        /// Builds the configured DataverseApiClient instance.
        /// Throws if required parameters are missing.
        /// </summary>
        public DataverseApiClient Build()
        {
            // Checks run in this order and stop at the first failure, so only one missing value is
            // reported per call.
            if (string.IsNullOrWhiteSpace(_environmentUrl))
                throw new InvalidOperationException("Environment URL is required. Call WithEnvironmentUrl().");

            if (string.IsNullOrWhiteSpace(_tenantId))
                throw new InvalidOperationException("Tenant ID is required. Call WithTenantId() or WithCredentials().");

            if (string.IsNullOrWhiteSpace(_clientId))
                throw new InvalidOperationException("Client ID is required. Call WithClientId() or WithCredentials().");

            if (string.IsNullOrWhiteSpace(_clientSecret))
                throw new InvalidOperationException("Client Secret is required. Call WithClientSecret() or WithCredentials().");

            return new DataverseApiClient(
                _environmentUrl,
                _tenantId,
                _clientId,
                _clientSecret,
                _timeout);
        }
    }
}
