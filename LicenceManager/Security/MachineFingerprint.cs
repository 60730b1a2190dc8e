/*
 * Builds a machine identifier by reading seven components from the local-machine registry and the
 * network adapters, hashing each into a fixed-width segment and joining the segments in a fixed
 * order. GenerateSecureFingerprint reads the components on each call and derives from them a
 * weighted quality score, a validity flag and a virtual-machine guess. ValidateAgainstStored and
 * ValidateForTrialRegistration each call it again, so every check re-reads the machine. The
 * readers never throw: a component that cannot be read becomes null and then a zero segment, so
 * the segment count and positions stay constant for comparison.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LicenceManager.Security
{
    /// <summary>
    /// Identifies this machine from its hardware and Windows installation. Each component becomes one
    /// segment of the fingerprint (a short hash, or zeros when absent), so two fingerprints can be
    /// compared component by component. Components come from the registry and the network interfaces.
    /// </summary>
    public static class MachineFingerprint
    {
        /// <summary>
        /// Hex characters kept from each component's hash; with seven components a fingerprint is 7
        /// × 6 characters plus 6 dashes, 48 characters in all.
        /// </summary>
        private const int SegmentLength = 6;
        /// <summary>
        /// Compared with ValidComponentCount; with only 2 of 7 components read,
        /// GenerateSecureFingerprint reports the result as not valid.
        /// </summary>
        private const int MinimumComponents = 3;
        /// <summary>
        /// Used in place of an unread component so that it still occupies its position; two
        /// fingerprints that both lack the same component agree in that segment.
        /// </summary>
        private static readonly string MissingSegment = new string('0', SegmentLength);
        /// <summary>
        /// Matched as substrings of the upper-cased CPU, baseboard and BIOS text in IsVirtual,
        /// which is why they are written in upper case.
        /// </summary>
        private static readonly string[] VirtualMachineMarkers =
            { "VMWARE", "VIRTUALBOX", "VBOX", "QEMU", "KVM", "XEN", "PARALLELS", "VIRTUAL MACHINE", "HYPER-V" };
        /// <summary>
        /// Compared with the start of the address from ReadMacAddress, which is 12 upper-case hex
        /// digits without separators, so these prefixes use the same form.
        /// </summary>
        private static readonly string[] VirtualMacPrefixes =
            { "000569", "000C29", "001C14", "005056", "080027", "00155D", "525400", "00163E", "001C42" };

        /// <summary>
        /// Raw component text before hashing; null marks a component that could not be read, and an
        /// empty string counts the same.
        /// </summary>
        public sealed class FingerprintComponents
        {
            public string CpuId { get; set; }
            public string MotherboardSerial { get; set; }
            public string BiosSerial { get; set; }
            public string MacAddress { get; set; }
            public string DiskSerial { get; set; }
            public string WindowsProductId { get; set; }
            public string MachineGuid { get; set; }

            /// <summary>
            /// This order fixes each component's segment position and its index into Weights;
            /// reordering changes every fingerprint and breaks comparison with stored ones.
            /// </summary>
            internal string[] All => new[] { CpuId, MotherboardSerial, BiosSerial, MacAddress, DiskSerial, WindowsProductId, MachineGuid };

            /// <summary>
            /// Counts the non-empty entries of All, so the result runs from 0 to 7.
            /// </summary>
            public int ValidComponentCount => All.Count(c => !string.IsNullOrEmpty(c));
            public int TotalComponentCount => All.Length;
        }

        public sealed class FingerprintResult
        {
            public string Fingerprint { get; set; }
            public string[] MachineIdCandidates { get; set; }
            public int QualityScore { get; set; }
            public bool IsVirtualMachine { get; set; }
            public bool IsValid { get; set; }
            public string ValidationMessage { get; set; }
            public FingerprintComponents Components { get; set; }
        }

        // Weight of each component in the quality score, in the order of FingerprintComponents.All (sum 100).
        private static readonly int[] Weights = { 15, 15, 15, 10, 15, 10, 20 };

        /// <summary>
        /// Nothing is cached: every call repeats the registry and network reads before deriving the
        /// result.
        /// </summary>
        public static FingerprintResult GenerateSecureFingerprint()
        {
            var components = new FingerprintComponents
            {
                CpuId = ReadMachineValues(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", "Identifier"),
                MotherboardSerial = ReadMachineValues(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer", "BaseBoardProduct", "BaseBoardVersion"),
                BiosSerial = ReadMachineValues(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer", "SystemProductName", "BIOSVendor", "BIOSVersion", "BIOSReleaseDate"),
                MacAddress = ReadMacAddress(),
                DiskSerial = ReadSystemDiskId(),
                WindowsProductId = ReadMachineValues(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId"),
                MachineGuid = ReadMachineValues(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid")
            };

            var values = components.All;
            // Example: with the MAC unread, the fourth of the seven segments is "000000" and the
            // others are six-character hash prefixes.
            var fingerprint = string.Join("-", values.Select(Segment));
            // Sums the Weights of the components that were read; with the MAC (10) and disk ID
            // (15) unread, quality is 100 − 25 = 75.
            int quality = values.Select((v, i) => string.IsNullOrEmpty(v) ? 0 : Weights[i]).Sum();
            int found = components.ValidComponentCount;
            // Validity uses the plain count, not the weighted quality: CPU, MAC and Windows
            // product ID alone (15 + 10 + 10 = 35) already make the fingerprint valid.
            bool isValid = found >= MinimumComponents;

            // Legacy machine ID form: the bare Windows MachineGuid.
            var candidates = string.IsNullOrEmpty(components.MachineGuid)
                ? new[] { fingerprint }
                : new[] { fingerprint, components.MachineGuid.ToUpperInvariant() };

            // The result carries the raw components, so holders of it see the unhashed registry
            // and adapter values.
            return new FingerprintResult
            {
                Fingerprint = fingerprint,
                MachineIdCandidates = candidates,
                QualityScore = quality,
                IsVirtualMachine = IsVirtual(components),
                IsValid = isValid,
                ValidationMessage = isValid
                    ? $"Fingerprint built from {found} of {components.TotalComponentCount} components."
                    : $"Only {found} of {components.TotalComponentCount} machine components could be read; at least {MinimumComponents} are needed.",
                Components = components
            };
        }

        /// <summary>Share (0..1) of components two fingerprints have in common.</summary>
        public static double CalculateSimilarity(string fingerprint1, string fingerprint2)
        {
            // A null or empty side gives 0, so an absent stored fingerprint never matches.
            if (string.IsNullOrEmpty(fingerprint1) || string.IsNullOrEmpty(fingerprint2))
                return 0;

            var a = fingerprint1.Split('-');
            var b = fingerprint2.Split('-');
            // Different segment counts cannot be compared position by position, so only an exact,
            // case-insensitive match of the whole string then scores 1.
            if (a.Length != b.Length)
                return string.Equals(fingerprint1, fingerprint2, StringComparison.OrdinalIgnoreCase) ? 1 : 0;

            // Counts the positions whose segments agree and divides by the segment count; 6 equal
            // out of 7 gives about 0.857.
            return (double)a.Where((segment, i) => string.Equals(segment, b[i], StringComparison.OrdinalIgnoreCase)).Count() / a.Length;
        }

        public static (bool isMatch, string message, double similarity) ValidateAgainstStored(string storedFingerprint)
        {
            // With seven segments, one differing component still passes the 0.85 threshold (6/7 ≈
            // 0.857), while two do not (5/7 ≈ 0.714).
            var similarity = CalculateSimilarity(GenerateSecureFingerprint().Fingerprint, storedFingerprint);
            return similarity >= 0.85
                ? (true, $"Fingerprint matches (similarity: {similarity:P0})", similarity)
                : (false, $"Fingerprint differs from the stored one (similarity: {similarity:P0})", similarity);
        }

        /// <summary>
        /// Exact, case-insensitive membership; a null candidate list yields false.
        /// </summary>
        public static bool MatchesMachineId(string machineId, string[] candidates)
            => candidates != null && candidates.Any(c => string.Equals(c, machineId, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Unlike MatchesMachineId, this accepts only the current full fingerprint and not the
        /// MachineGuid candidate, and it rejects outright when fewer than three components can be
        /// read.
        /// </summary>
        public static (bool isValid, string message) ValidateForTrialRegistration(string machineId)
        {
            if (string.IsNullOrWhiteSpace(machineId))
                return (false, "Machine ID is missing.");

            var current = GenerateSecureFingerprint();
            if (!current.IsValid)
                return (false, current.ValidationMessage);

            // Exact match, with no similarity tolerance as in ValidateAgainstStored: a change in
            // any single component makes the machine ID fail here.
            if (!string.Equals(machineId, current.Fingerprint, StringComparison.OrdinalIgnoreCase))
                return (false, "Machine ID does not belong to this machine.");

            return (true, current.ValidationMessage);
        }

        /// <summary>
        /// Hashes the UTF-8 text with SHA-256 and keeps the first six hex digits, upper case as
        /// BitConverter writes them.
        /// </summary>
        private static string Segment(string value)
        {
            if (string.IsNullOrEmpty(value))
                return MissingSegment;
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                // BitConverter writes dash-separated byte pairs; removing the dashes before taking
                // six characters leaves exactly the first three hash bytes.
                return BitConverter.ToString(hash).Replace("-", "").Substring(0, SegmentLength);
            }
        }

        /// <summary>
        /// Reads the named values under HKLM\path, trims each one, drops empty ones and joins the
        /// rest with "|". Returns null when the key is absent, no value is present or any exception
        /// occurs.
        /// </summary>
        private static string ReadMachineValues(string path, params string[] names)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (key == null)
                        return null;
                    // A missing value is dropped rather than failing the whole read; a BIOS key
                    // that has only vendor and version yields "vendor|version".
                    var parts = names.Select(n => key.GetValue(n)?.ToString()?.Trim()).Where(v => !string.IsNullOrEmpty(v)).ToArray();
                    return parts.Length == 0 ? null : string.Join("|", parts);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Windows records the system volume's disk signature (MBR) or partition GUID (GPT) under MountedDevices.
        private static string ReadSystemDiskId()
        {
            try
            {
                // Falls back to "C:" when SystemDrive is unset; the letter is upper-cased to form
                // the "\DosDevices\C:" value name.
                var drive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").ToUpperInvariant();
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\MountedDevices"))
                {
                    // Only binary data counts: a missing value, a value of another type or an
                    // empty array gives null; otherwise the bytes become contiguous upper-case
                    // hex.
                    return key?.GetValue(@"\DosDevices\" + drive) is byte[] data && data.Length > 0
                        ? BitConverter.ToString(data).Replace("-", "")
                        : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ReadMacAddress()
        {
            try
            {
                // Loopback and tunnel adapters are excluded; adapters are not filtered by
                // operational status, so a disconnected one still counts.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                             && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(n => n.GetPhysicalAddress()?.ToString())
                    .Where(mac => mac != null && mac.Length == 12 && mac != "000000000000")
                    .OrderBy(mac => mac, StringComparer.Ordinal)
                    .FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// True when the hardware text contains a listed marker or the chosen adapter address
        /// starts with a listed prefix.
        /// </summary>
        private static bool IsVirtual(FingerprintComponents components)
        {
            // string.Join treats null components as empty text, so a missing CPU or BIOS reading
            // only narrows what can be matched.
            var text = string.Join("|", components.CpuId, components.MotherboardSerial, components.BiosSerial).ToUpperInvariant();
            // A match from either source is enough, so the adapter prefix alone can mark a machine
            // as virtual.
            return VirtualMachineMarkers.Any(text.Contains)
                || (components.MacAddress != null && VirtualMacPrefixes.Any(components.MacAddress.StartsWith));
        }
    }
}
