using System;
using System.Linq;

namespace LicenceManager
{
    /// <summary>
    /// Licence state of a product. The plug-in names some states differently from this library;
    /// those names are aliases of the same values, so a licensed product is valid under either name.
    /// </summary>
    public enum LicenceStatus
    {
        /// <summary>
        /// Unknown is 0 and is therefore the default of an unset LicenceStatus field.
        /// </summary>
        Unknown,
        NotRegistered,
        Trial,
        TrialExpired,
        Licensed,
        LicenceExpired,
        Revoked,
        ClockTampered,
        MachineIdMismatch,
        RequiresOnlineValidation,

        /// <summary>
        /// Aliases share the underlying value, so Valid == Licensed. A switch cannot list both as
        /// case labels, and ToString() on such a value may return either name.
        /// </summary>
        Valid = Licensed,
        FullLicense = Licensed,
        Expired = LicenceExpired,
        Tampered = ClockTampered,
        TrustViolated = ClockTampered,
        WrongMachine = MachineIdMismatch,
        Failed = MachineIdMismatch
    }

    /// <summary>
    /// Formats licence states for the console tables.
    /// </summary>
    public interface ILicenseStatusFormatter
    {
        string GetStatusIcon(LicenceStatus status);
        string GetStatusText(LicenceStatus status);
        string GetDaysInfo(string productId, LicenceStatus status, Func<string, int?> getDaysRemaining);
        string FormatExpiryDate(DateTime? expiry);
        string Separator { get; }
        string FormatLine(string content, int width);
    }

    /// <summary>
    /// The network addresses licensing calls. Each is read from an environment variable;
    /// when that is unset, the value written at the call site is used.
    /// </summary>
    public static class LicenceSettings
    {
        /// <summary>Hosts pinged to tell whether the machine is online (comma separated).</summary>
        public static string[] PingHosts(params string[] codeHosts)
        {
            // Separators are comma, semicolon and space, so "hostA, hostB;hostC" gives three
            // hosts. A blank or whitespace-only variable counts as unset and the hosts passed in
            // are returned.
            var value = Environment.GetEnvironmentVariable("GALTARIA_PING_HOSTS");
            return string.IsNullOrWhiteSpace(value)
                ? codeHosts
                : value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(h => h.Trim()).ToArray();
        }

        /// <summary>Base address of the OAuth token authority.</summary>
        public static string TokenAuthority(string codeAuthority)
        {
            var value = Environment.GetEnvironmentVariable("GALTARIA_TOKEN_AUTHORITY");
            // A trailing '/' is removed so callers can append paths that start with '/' without
            // doubling it.
            return string.IsNullOrWhiteSpace(value) ? codeAuthority : value.Trim().TrimEnd('/');
        }

        /// <summary>SNTP server ("host" or "host:port") for clock checks; none when unset.</summary>
        public static string TimeServer => Environment.GetEnvironmentVariable("GALTARIA_TIME_SERVER")?.Trim();
    }
}
