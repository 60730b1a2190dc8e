/*
 * Collects the settings for a PluginLicenceManager through chained setters, each of which stores
 * one value and returns the same builder so that calls can be strung together. Build then checks
 * that the six connection and identity strings are present and passes every stored value to the
 * PluginLicenceManager constructor. Values that are never set keep their defaults: a 30-day trial,
 * all three feature flags on, and no key prefixes.
 */
using System;

namespace LicenceManager
{
    /// <summary>
    /// Builder for fluent PluginLicenceManager initialization
    /// </summary>
    public sealed class PluginLicenceManagerBuilder
    {
        private string _productId;
        private string _productName;
        private string _environmentUrl;
        private string _tenantId;
        private string _clientId;
        private string _clientSecret;
        /// <summary>
        /// Stays null unless WithAcceptedKeyPrefixes is called, and Build passes null on to the
        /// constructor unchanged.
        /// </summary>
        private string[] _acceptedKeyPrefixes;
        /// <summary>
        /// Not range-checked here or in WithTrialDays, so zero or a negative count reaches the
        /// constructor as given.
        /// </summary>
        private int _trialDays = 30;
        /// <summary>
        /// This flag and the two below start as true and only change when their Enable method is
        /// called with false.
        /// </summary>
        private bool _enforceFingerprintQuality = true;
        private bool _enableHeartbeat = true;
        private bool _enableTamperProtection = true;

        /// <summary>
        /// Sets the product identifier
        /// </summary>
        public PluginLicenceManagerBuilder WithProductId(string productId)
        {
            _productId = productId;
            return this;
        }

        /// <summary>
        /// Sets the product name
        /// </summary>
        public PluginLicenceManagerBuilder WithProductName(string productName)
        {
            _productName = productName;
            return this;
        }

        /// <summary>
        /// Sets the Dataverse environment URL
        /// </summary>
        public PluginLicenceManagerBuilder WithEnvironmentUrl(string environmentUrl)
        {
            _environmentUrl = environmentUrl;
            return this;
        }

        /// <summary>
        /// Sets the tenant identifier
        /// </summary>
        public PluginLicenceManagerBuilder WithTenantId(string tenantId)
        {
            _tenantId = tenantId;
            return this;
        }

        /// <summary>
        /// Sets the client identifier
        /// </summary>
        public PluginLicenceManagerBuilder WithClientId(string clientId)
        {
            _clientId = clientId;
            return this;
        }

        /// <summary>
        /// Sets the client secret
        /// </summary>
        public PluginLicenceManagerBuilder WithClientSecret(string clientSecret)
        {
            _clientSecret = clientSecret;
            return this;
        }

        /// <summary>
        /// Sets all Dataverse connection credentials at once
        /// </summary>
        public PluginLicenceManagerBuilder WithDataverseCredentials(string environmentUrl, string tenantId, string clientId, string clientSecret)
        {
            // Overwrites any values set by the single-field setters. Whichever call comes last
            // wins, so a later WithClientSecret replaces the secret set here.
            _environmentUrl = environmentUrl;
            _tenantId = tenantId;
            _clientId = clientId;
            _clientSecret = clientSecret;
            return this;
        }

        /// <summary>
        /// Sets the accepted licence key prefixes
        /// </summary>
        public PluginLicenceManagerBuilder WithAcceptedKeyPrefixes(params string[] prefixes)
        {
            // With params, a call with no arguments stores an empty array and an explicit null
            // stores null. A passed array is kept by reference, so changes the caller makes to it
            // before Build are seen by the manager.
            _acceptedKeyPrefixes = prefixes;
            return this;
        }

        /// <summary>
        /// Sets the trial duration in days
        /// </summary>
        public PluginLicenceManagerBuilder WithTrialDays(int days)
        {
            _trialDays = days;
            return this;
        }

        /// <summary>
        /// Enables or disables fingerprint quality enforcement
        /// </summary>
        public PluginLicenceManagerBuilder EnableFingerprintQualityEnforcement(bool enable = true)
        {
            // The default argument means a bare call such as EnableFingerprintQualityEnforcement()
            // turns enforcement on. Passing false is the only way to turn it off.
            _enforceFingerprintQuality = enable;
            return this;
        }

        /// <summary>
        /// Enables or disables heartbeat checks
        /// </summary>
        public PluginLicenceManagerBuilder EnableHeartbeat(bool enable = true)
        {
            _enableHeartbeat = enable;
            return this;
        }

        /// <summary>
        /// Enables or disables tamper protection
        /// </summary>
        public PluginLicenceManagerBuilder EnableTamperProtection(bool enable = true)
        {
            _enableTamperProtection = enable;
            return this;
        }

        /// <summary>
        /// Builds the PluginLicenceManager
        /// </summary>
        public PluginLicenceManager Build()
        {
            // Checks run in this order and throw on the first gap, so a builder missing several
            // values reports only the first one. IsNullOrEmpty accepts whitespace-only strings.
            if (string.IsNullOrEmpty(_productId))
                throw new InvalidOperationException("ProductId is required. Call WithProductId().");
            if (string.IsNullOrEmpty(_productName))
                throw new InvalidOperationException("ProductName is required. Call WithProductName().");
            if (string.IsNullOrEmpty(_environmentUrl))
                throw new InvalidOperationException("EnvironmentUrl is required. Call WithEnvironmentUrl() or WithDataverseCredentials().");
            if (string.IsNullOrEmpty(_tenantId))
                throw new InvalidOperationException("TenantId is required. Call WithTenantId() or WithDataverseCredentials().");
            if (string.IsNullOrEmpty(_clientId))
                throw new InvalidOperationException("ClientId is required. Call WithClientId() or WithDataverseCredentials().");
            if (string.IsNullOrEmpty(_clientSecret))
                throw new InvalidOperationException("ClientSecret is required. Call WithClientSecret() or WithDataverseCredentials().");

            // Build does not clear the fields, so calling it again creates another manager with
            // the same settings.
            return new PluginLicenceManager(_productId, _productName, _environmentUrl, _tenantId, _clientId, _clientSecret,
                                            _acceptedKeyPrefixes, _trialDays, _enforceFingerprintQuality,
                                            _enableHeartbeat, _enableTamperProtection);
        }
    }
}
