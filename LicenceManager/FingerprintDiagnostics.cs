using System;

namespace LicenceManager
{
    /// <summary>
    /// Comprehensive fingerprint diagnostics result
    /// </summary>
    public sealed class FingerprintDiagnostics
    {
        /// <summary>
        /// Gets or sets the generated fingerprint
        /// </summary>
        public string Fingerprint { get; set; } = string.Empty;
        
        /// <summary>
        /// Gets or sets the quality score (0-100)
        /// </summary>
        public int QualityScore { get; set; }
        
        /// <summary>
        /// Gets or sets whether the fingerprint is considered valid
        /// </summary>
        public bool IsValid { get; set; }
        
        /// <summary>
        /// Gets or sets whether this is a virtual machine
        /// </summary>
        public bool IsVirtualMachine { get; set; }
        
        /// <summary>
        /// Gets or sets whether CPU ID was available
        /// </summary>
        public bool CpuIdPresent { get; set; }
        
        /// <summary>
        /// Gets or sets whether motherboard serial was available
        /// </summary>
        public bool MotherboardSerialPresent { get; set; }
        
        /// <summary>
        /// Gets or sets whether BIOS serial was available
        /// </summary>
        public bool BiosSerialPresent { get; set; }

        /// <summary>
        /// Gets or sets whether physical MAC address was available
        /// </summary>
        public bool MacAddressPresent { get; set; }
        
        /// <summary>
        /// Gets or sets whether physical disk serial was available
        /// </summary>
        public bool DiskSerialPresent { get; set; }
        
        /// <summary>
        /// Gets or sets whether Windows Product ID was available
        /// </summary>
        public bool WindowsProductIdPresent { get; set; }
        
        /// <summary>
        /// Gets or sets whether Machine GUID was available
        /// </summary>
        public bool MachineGuidPresent { get; set; }
        
        /// <summary>
        /// Gets or sets the validation message
        /// </summary>
        public string ValidationMessage { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the count of hardware components that returned valid values
        /// </summary>
        public int ValidComponentCount { get; set; }

        /// <summary>
        /// Gets or sets the total number of hardware components that were probed
        /// </summary>
        public int TotalComponentCount { get; set; }

        /// <summary>
        /// Returns a human-readable diagnostics summary
        /// </summary>
        public override string ToString()
        {
            // Shows at most the first 8 characters, so a short value such as "ABC" prints as
            // "ABC..." without Substring throwing. When Fingerprint is null, the ?. makes the
            // whole expression null, and the interpolation renders it as an empty string before
            // the "...". The "..." is always appended, even when nothing was cut off. The
            // Components figure is ValidComponentCount over TotalComponentCount exactly as set;
            // the two are not checked against each other.
            return $"Fingerprint: {Fingerprint?.Substring(0, Math.Min(8, Fingerprint?.Length ?? 0))}..., " +
                   $"Quality: {QualityScore}/100, Valid: {IsValid}, VM: {IsVirtualMachine}, " +
                   $"Components: {ValidComponentCount}/{TotalComponentCount}";
        }
    }
}
