/*
 * Keeps DateTime values in the current user's registry, each one DPAPI-protected with an entropy
 * built from the product and store names. NtpTimeValidation keeps its time-server reading through
 * an ISecureStorage. ValidateTimeAsync queries an SNTP server and stores the server and local UTC
 * times as a pair, and TryGetOffset later reads that pair back as an offset. IsClockTrusted,
 * IsClockManipulated and GetTrustedTime apply this offset to the current clock without further
 * network access. Storage failures are swallowed, and a failed read returns null, which the time
 * checks treat as having no stored offset.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LicenceManager.Contracts;
using Microsoft.Win32;

namespace LicenceManager.Security
{
    /// <summary>
    /// Timestamps kept DPAPI-protected in HKCU\Software\GaltaRia\{product}\Secure\{name},
    /// bound to the product and store name.
    /// </summary>
    public sealed class SecureStorage : ISecureStorage
    {
        /// <summary>
        /// One HKCU subkey per product and store; Clear removes this key together with everything
        /// stored under it.
        /// </summary>
        private readonly string _registryPath;
        /// <summary>
        /// Passed to DPAPI on both protect and unprotect, so data written under one product and
        /// store name fails to unprotect under another, and GetDateTime turns that failure into
        /// null.
        /// </summary>
        private readonly byte[] _entropy;
        /// <summary>
        /// CurrentUser scope ties the ciphertext to the user account; LocalMachine lets any account
        /// on the machine unprotect it.
        /// </summary>
        private readonly DataProtectionScope _scope;

        public SecureStorage(string productId, string storeName, DataProtectionScope scope)
        {
            _registryPath = $@"Software\GaltaRia\{productId}\Secure\{storeName}";
            _entropy = Encoding.UTF8.GetBytes("GaltaRia:" + productId + ":" + storeName);
            _scope = scope;
        }

        public DateTime? GetDateTime(string name)
        {
            try
            {
                var text = ReadProtected(_registryPath, name, _entropy, _scope);
                // RoundtripKind restores the Kind written by the "o" format, so a UTC value reads
                // back as UTC; tampered, unprotectable or unparsable data gives null through the
                // catch.
                return text == null ? (DateTime?)null : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void SetDateTime(string name, DateTime? value)
        {
            try
            {
                // Null removes the value; CreateSubKey still makes the key exist even though
                // nothing is then stored under it.
                if (value == null)
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(_registryPath))
                        key.DeleteValue(name, throwOnMissingValue: false);
                    return;
                }
                // The "o" format writes the round-trip ISO 8601 form with full tick precision and
                // Kind, which GetDateTime parses back.
                WriteProtected(_registryPath, name, value.Value.ToString("o", CultureInfo.InvariantCulture), _entropy, _scope);
            }
            catch (Exception)
            {
                // Best effort: the value is then simply not remembered
            }
        }

        // A DPAPI-protected text in the registry value HKCU\{path}\{name}; null when there is none.
        internal static string ReadProtected(string path, string name, byte[] entropy, DataProtectionScope scope)
        {
            // Throws on bad Base64 or failed unprotection, so callers must catch; a registry value
            // of a non-string type returns null.
            using (var key = Registry.CurrentUser.OpenSubKey(path))
                return key?.GetValue(name) is string stored
                    ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), entropy, scope))
                    : null;
        }

        internal static void WriteProtected(string path, string name, string text, byte[] entropy, DataProtectionScope scope)
        {
            // UTF-8 encodes, protects and stores the text as a Base64 string value, the exact
            // reverse of ReadProtected.
            using (var key = Registry.CurrentUser.CreateSubKey(path))
                key.SetValue(name, Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), entropy, scope)));
        }

        public void Clear()
        {
            try
            {
                // Does nothing when the key does not exist.
                Registry.CurrentUser.DeleteSubKeyTree(_registryPath, throwOnMissingSubKey: false);
            }
            catch (Exception)
            {
                // Best effort
            }
        }
    }

    /// <summary>Outcome of a check of the system clock against a time server.</summary>
    public sealed class NtpValidationResult
    {
        public NtpValidationResult(bool isValid, TimeSpan offset, string message)
        {
            IsValid = isValid;
            Offset = offset;
            Message = message;
        }

        public bool IsValid { get; }
        public TimeSpan Offset { get; }
        public string Message { get; }
    }

    /// <summary>
    /// Compares the system clock with an SNTP server (setting GALTARIA_TIME_SERVER; none by default)
    /// and remembers the offset found, so later checks need no network.
    /// </summary>
    public sealed class NtpTimeValidation
    {
        /// <summary>
        /// Server and local UTC times captured by the same query; TryGetOffset needs both to exist
        /// before it yields an offset.
        /// </summary>
        private const string ServerTimeName = "ServerTimeUtc";
        private const string LocalTimeName = "LocalTimeUtc";
        /// <summary>
        /// Limits only the wait for the UDP reply; the send is not timed.
        /// </summary>
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(2);
        /// <summary>
        /// NTP timestamps count seconds from this instant.
        /// </summary>
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly ISecureStorage _storage;

        public NtpTimeValidation(ISecureStorage storage)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        /// <summary>
        /// False both when the stored offset exceeds the tolerance and when nothing is stored, so
        /// IsClockTrusted and IsClockManipulated can both be false.
        /// </summary>
        public bool IsClockTrusted => TryGetOffset(out var offset) && offset.Duration() <= ClockProtection.ClockSkewTolerance;

        /// <summary>
        /// True only when a stored offset lies outside the tolerance; with no stored reading, the
        /// clock counts as not manipulated.
        /// </summary>
        public bool IsClockManipulated() => TryGetOffset(out var offset) && offset.Duration() > ClockProtection.ClockSkewTolerance;

        public (DateTime TrustedUtc, bool IsNtpVerified) GetTrustedTime()
        {
            // Example: a stored server time of 12:00:30 against a local time of 12:00:00 gives +30
            // s, so a later clock reading of 14:00:00 yields 14:00:30. With no stored pair, the
            // local clock is returned unverified.
            return TryGetOffset(out var offset) ? (DateTime.UtcNow + offset, true) : (DateTime.UtcNow, false);
        }

        public async Task<NtpValidationResult> ValidateTimeAsync()
        {
            // Read on each call; an empty setting disables the check and leaves the stored values
            // untouched.
            var server = LicenceSettings.TimeServer;
            if (string.IsNullOrEmpty(server))
                return new NtpValidationResult(false, TimeSpan.Zero, "No time server is configured.");

            try
            {
                // A bad port, a resolution failure, a timeout and a short reply all throw here and
                // end in the catch.
                var serverUtc = await QueryServerAsync(server).ConfigureAwait(false);
                // Local time is read after the reply arrives, so the network round trip becomes
                // part of the recorded offset.
                var localUtc = DateTime.UtcNow;
                // Stored before the offset is judged, so a large skew is remembered and later
                // reported by IsClockManipulated.
                _storage.SetDateTime(ServerTimeName, serverUtc);
                _storage.SetDateTime(LocalTimeName, localUtc);
                var offset = serverUtc - localUtc;
                return new NtpValidationResult(offset.Duration() <= ClockProtection.ClockSkewTolerance, offset,
                    $"System clock differs from {server} by {offset.TotalSeconds:F0} s.");
            }
            catch (Exception ex)
            {
                // On failure the previously stored pair stays, so an earlier offset remains in
                // effect.
                return new NtpValidationResult(false, TimeSpan.Zero, $"Time server {server} could not be reached: {ex.Message}");
            }
        }

        private bool TryGetOffset(out TimeSpan offset)
        {
            var serverUtc = _storage.GetDateTime(ServerTimeName);
            var localUtc = _storage.GetDateTime(LocalTimeName);
            // Zero when either half is missing; callers learn from the return value, not the
            // offset, whether a reading exists.
            offset = serverUtc.HasValue && localUtc.HasValue ? serverUtc.Value - localUtc.Value : TimeSpan.Zero;
            return serverUtc.HasValue && localUtc.HasValue;
        }

        // SNTP client request (RFC 4330): mode 3, version 3; the reply's transmit timestamp is at byte 40.
        private static async Task<DateTime> QueryServerAsync(string server)
        {
            // Accepts "host" or "host:port"; the port defaults to 123.
            var parts = server.Split(':');
            int port = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 123;

            using (var udp = new UdpClient())
            {
                udp.Connect(parts[0], port);
                var request = new byte[48];
                request[0] = 0x1B;
                await udp.SendAsync(request, request.Length).ConfigureAwait(false);

                var receive = udp.ReceiveAsync();
                // WhenAny completes with whichever task finishes first; if the delay wins, no
                // reply came within ReplyTimeout.
                if (await Task.WhenAny(receive, Task.Delay(ReplyTimeout)).ConfigureAwait(false) != receive)
                    throw new TimeoutException("no reply");

                var reply = receive.Result.Buffer;
                // A full SNTP header is 48 bytes; a shorter reply lacks the transmit timestamp
                // read below.
                if (reply.Length < 48)
                    throw new InvalidOperationException("short reply");

                ulong seconds = ReadBigEndian(reply, 40);
                ulong fraction = ReadBigEndian(reply, 44);
                // Seconds convert to ticks directly, while the 32-bit fraction is scaled by ticks
                // per second and shifted right 32; a fraction of 0x80000000 gives 5,000,000 ticks
                // (0.5 s).
                return NtpEpoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond + (fraction * TimeSpan.TicksPerSecond >> 32)));
            }
        }

        /// <summary>
        /// Combines four bytes, most significant first, into an unsigned value of at most 2^32 − 1.
        /// </summary>
        private static ulong ReadBigEndian(byte[] data, int index)
            => (ulong)data[index] << 24 | (ulong)data[index + 1] << 16 | (ulong)data[index + 2] << 8 | data[index + 3];
    }
}
