/*
 * Builds a configured PluginLicenceManager from values collected through chained calls. Each
 * setter stores its values and returns the same builder, so the calls can come in any order.
 * ForProduct and WithDataverse must both run before Build, which checks their six strings and
 * throws InvalidOperationException naming the call that is still needed. Optional settings keep
 * their defaults: 30 trial days, all three security switches on, and no key prefixes.
 */
using System;

namespace LicenceManager
{
    public sealed class LicenseManagerBuilder
    {
        private string? _productId;
        private string? _productName;
        private string? _environmentUrl;
        private string? _tenantId;
        private string? _clientId;
        private string? _clientSecret;
        private string[]? _acceptedKeyPrefixes;
        /// <summary>
        /// Used as-is when WithTrialDays is never called; WithTrialDays only accepts values of 1 or
        /// more.
        /// </summary>
        private int _trialDays = 30;
        /// <summary>
        /// All three switches start true; WithSecurityOptions() with no arguments sets them back to
        /// true, and WithSecurityDisabled sets all of them to false.
        /// </summary>
        private bool _enforceFingerprintQuality = true;
        private bool _enableHeartbeat = true;
        private bool _enableTamperProtection = true;

        public static LicenseManagerBuilder Create() => new LicenseManagerBuilder();

        public LicenseManagerBuilder ForProduct(string productId, string productName)
        {
            // Null fails here at once; empty or whitespace strings pass here and are only rejected
            // later by Build.
            _productId = productId ?? throw new ArgumentNullException(nameof(productId));
            _productName = productName ?? throw new ArgumentNullException(nameof(productName));
            return this;
        }

        public LicenseManagerBuilder WithDataverse(string environmentUrl, string tenantId, string clientId, string clientSecret)
        {
            _environmentUrl = environmentUrl ?? throw new ArgumentNullException(nameof(environmentUrl));
            _tenantId = tenantId ?? throw new ArgumentNullException(nameof(tenantId));
            _clientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
            _clientSecret = clientSecret ?? throw new ArgumentNullException(nameof(clientSecret));
            return this;
        }

        /// <summary>
        /// Stores the array reference as given; calling with no arguments stores an empty array,
        /// while never calling leaves null.
        /// </summary>
        public LicenseManagerBuilder WithKeyPrefixes(params string[] prefixes)
        {
            _acceptedKeyPrefixes = prefixes;
            return this;
        }

        public LicenseManagerBuilder WithTrialDays(int trialDays)
        {
            // For example, 0 or -5 throws and 1 is accepted.
            if (trialDays < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(trialDays), "Trial days must be at least 1.");
            }
            _trialDays = trialDays;
            return this;
        }

        /// <summary>
        /// Every argument defaults to true, so passing only enableHeartbeat: false still leaves the
        /// other two switches on.
        /// </summary>
        public LicenseManagerBuilder WithSecurityOptions(
            bool enforceFingerprintQuality = true,
            bool enableHeartbeat = true,
            bool enableTamperProtection = true)
        {
            _enforceFingerprintQuality = enforceFingerprintQuality;
            _enableHeartbeat = enableHeartbeat;
            _enableTamperProtection = enableTamperProtection;
            return this;
        }

        public LicenseManagerBuilder WithSecurityDisabled()
        {
            _enforceFingerprintQuality = false;
            _enableHeartbeat = false;
            _enableTamperProtection = false;
            return this;
        }

        public PluginLicenceManager Build()
        {
            // Product fields are checked first, so if neither ForProduct nor WithDataverse was
            // called, the error names _productId.
            ValidateRequired(_productId, nameof(_productId), "Call ForProduct() first.");
            ValidateRequired(_productName, nameof(_productName), "Call ForProduct() first.");
            ValidateRequired(_environmentUrl, nameof(_environmentUrl), "Call WithDataverse() first.");
            ValidateRequired(_tenantId, nameof(_tenantId), "Call WithDataverse() first.");
            ValidateRequired(_clientId, nameof(_clientId), "Call WithDataverse() first.");
            ValidateRequired(_clientSecret, nameof(_clientSecret), "Call WithDataverse() first.");

            // The ! operators rely on the checks above; _acceptedKeyPrefixes is optional and may
            // still be null here.
            return new PluginLicenceManager(
                _productId!,
                _productName!,
                _environmentUrl!,
                _tenantId!,
                _clientId!,
                _clientSecret!,
                _acceptedKeyPrefixes,
                _trialDays,
                _enforceFingerprintQuality,
                _enableHeartbeat,
                _enableTamperProtection);
        }

        /// <summary>
        /// The message uses the field name, for example "_tenantId is required. Call
        /// WithDataverse() first.", and it rejects whitespace as well as null.
        /// </summary>
        private static void ValidateRequired(string? value, string paramName, string message)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException($"{paramName} is required. {message}");
            }
        }
    }
}
