/*
 * Exports a licence snapshot to a text package that can be moved to another machine, and imports
 * it back. CreateTransferPackage derives a 32-byte encryption key and a 32-byte MAC key from the
 * passphrase and a fresh random salt. It then encrypts the snapshot JSON under a random IV and
 * writes salt, IV, ciphertext and MAC as Base64 fields of an indented JSON envelope.
 * TryDecryptPackage reverses this, checking the format tag and the MAC before any decryption, and
 * ValidateTransferSnapshot then applies content rules to the result.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace LicenceManager.Security
{
    /// <summary>
    /// Passphrase-protected licence transfer files (*.tenlicense): the licence snapshot as JSON, encrypted
    /// with AES-256-CBC and authenticated with HMAC-SHA256, both keys derived from the passphrase by PBKDF2.
    /// </summary>
    public static class LicenseTransferService
    {
        /// <summary>
        /// Every package is tagged with this value and TryDecryptPackage rejects any other, so
        /// changing it makes existing files unreadable.
        /// </summary>
        private const string Format = "tenlicense/1";
        /// <summary>
        /// Packages don't store an iteration count. A different value here derives other keys, and
        /// every existing file then fails its MAC check.
        /// </summary>
        private const int Iterations = 100000;

        public sealed class LicenseTransferSnapshot
        {
            public Guid TrialId { get; set; }
            public string ProductId { get; set; }
            public string ProductName { get; set; }
            public string LicenseKey { get; set; }
            public string MachineId { get; set; }
            public DateTime ExportedAtUtc { get; set; }
            public DateTime? LicenseExpiresAtUtc { get; set; }
            public DateTime? LicensedAtUtc { get; set; }
            public string ExportedByUser { get; set; }
            public string ExportedByHost { get; set; }
        }

        private sealed class Package
        {
            public string Format { get; set; }
            public string Salt { get; set; }
            public string Iv { get; set; }
            public string Data { get; set; }
            public string Mac { get; set; }
        }

        public static string CreateTransferPackage(LicenseTransferSnapshot snapshot, string passphrase)
        {
            // A new salt and IV for each package mean the same snapshot and passphrase give
            // different output each time.
            var salt = RandomBytes(16);
            var iv = RandomBytes(16);
            var (encryptionKey, macKey) = DeriveKeys(passphrase, salt);
            var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(snapshot));

            byte[] cipher;
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(encryptionKey, iv))
                cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);

            return JsonConvert.SerializeObject(new Package
            {
                Format = Format,
                Salt = Convert.ToBase64String(salt),
                Iv = Convert.ToBase64String(iv),
                Data = Convert.ToBase64String(cipher),
                Mac = Convert.ToBase64String(ComputeMac(macKey, salt, iv, cipher))
            }, Formatting.Indented);
        }

        /// <summary>
        /// The name uses the local date, so product "Tool" gives "Tool-licence-" followed by
        /// today's yyyyMMdd and ".tenlicense".
        /// </summary>
        public static string GetDefaultFileName(string productId)
            => $"{productId}-licence-{DateTime.Now:yyyyMMdd}.tenlicense";

        public static bool TryDecryptPackage(string fileContent, string passphrase,
            out LicenseTransferSnapshot snapshot, out string error)
        {
            snapshot = null;
            Package package;
            byte[] salt, iv, cipher, mac;
            // Any parse failure, missing field or bad Base64 lands in the catch and is reported as
            // not being a transfer file.
            try
            {
                package = JsonConvert.DeserializeObject<Package>(fileContent);
                salt = Convert.FromBase64String(package.Salt);
                iv = Convert.FromBase64String(package.Iv);
                cipher = Convert.FromBase64String(package.Data);
                mac = Convert.FromBase64String(package.Mac);
            }
            catch (Exception)
            {
                package = null;
                salt = iv = cipher = mac = null;
            }

            if (package == null || package.Format != Format)
            {
                error = "This is not a GaltaRia licence transfer file.";
                return false;
            }

            // Keys are re-derived from the stored salt. The MAC is compared before decrypting, so
            // a wrong passphrase is reported as a MAC mismatch instead of as a padding or JSON
            // error.
            var (encryptionKey, macKey) = DeriveKeys(passphrase, salt);
            var expected = ComputeMac(macKey, salt, iv, cipher);
            if (!expected.SequenceEqual(mac))
            {
                error = "Wrong passphrase, or the transfer file was changed.";
                return false;
            }

            try
            {
                using (var aes = Aes.Create())
                using (var decryptor = aes.CreateDecryptor(encryptionKey, iv))
                {
                    // Padding or JSON errors after a matching MAC are caught below and reported
                    // with their message.
                    var plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                    snapshot = JsonConvert.DeserializeObject<LicenseTransferSnapshot>(Encoding.UTF8.GetString(plain));
                }
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = "The transfer file could not be read: " + ex.Message;
                return false;
            }
        }

        public static (bool, string) ValidateTransferSnapshot(LicenseTransferSnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.ProductId) || string.IsNullOrWhiteSpace(snapshot.LicenseKey))
                return (false, "The transfer file holds no product or licence key.");

            // An export time up to ClockSkewTolerance ahead of this machine's clock is accepted;
            // anything later is rejected.
            if (snapshot.ExportedAtUtc > DateTime.UtcNow.Add(ClockProtection.ClockSkewTolerance))
                return (false, "The transfer file is dated in the future.");

            // An expiry equal to now already counts as expired, and a null expiry is never
            // rejected here.
            if (snapshot.LicenseExpiresAtUtc.HasValue && snapshot.LicenseExpiresAtUtc.Value <= DateTime.UtcNow)
                return (false, $"The licence in the transfer file expired on {snapshot.LicenseExpiresAtUtc.Value:yyyy-MM-dd}.");

            return (true, string.Empty);
        }

        private static (byte[], byte[]) DeriveKeys(string passphrase, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(passphrase, salt, Iterations, HashAlgorithmName.SHA256))
            {
                var keys = kdf.GetBytes(64);
                // The 64 derived bytes are split in two: bytes 0-31 form the AES-256 key and bytes
                // 32-63 the HMAC key.
                return (keys.Take(32).ToArray(), keys.Skip(32).ToArray());
            }
        }

        private static byte[] ComputeMac(byte[] key, byte[] salt, byte[] iv, byte[] cipher)
        {
            // The input is salt, then IV, then ciphertext, so changing any of them changes the
            // MAC. For a 32-byte ciphertext that is 16 + 16 + 32 = 64 bytes in, and always 32
            // bytes out.
            using (var hmac = new HMACSHA256(key))
                return hmac.ComputeHash(salt.Concat(iv).Concat(cipher).ToArray());
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return bytes;
        }
    }
}
