/*
 * Immutable licence data as read back from the licence service, with expiry, validity and
 * remaining days recomputed from the current UTC time on every property read.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using LicenceManager.Contracts;
using LicenceManager.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LicenceManager {
// ★ Record class for licence data
public sealed class LicenceRecord
{
    public Guid RecordId { get; }
    public string LicenceKey { get; }
    public string ProductId { get; }
    public string ProductName { get; }
    public bool IsActive { get; }
    public DateTime? ExpiresAt { get; }
    public string MachineId { get; }

    public LicenceRecord(Guid recordId, string licenceKey, string productId,
        string productName, bool isActive, DateTime? expiresAt, string machineId = null)
    {
        RecordId = recordId;
        // Key, product id and product name must be non-null, while the machine id may be null.
        LicenceKey = licenceKey ?? throw new ArgumentNullException(nameof(licenceKey));
        ProductId = productId ?? throw new ArgumentNullException(nameof(productId));
        ProductName = productName ?? throw new ArgumentNullException(nameof(productName));
        IsActive = isActive;
        ExpiresAt = expiresAt;
        MachineId = machineId;
    }

    public bool IsPerpetual => ExpiresAt == null;

    /// <summary>
    /// Expired from the exact expiry instant onward; a null expiry never expires.
    /// </summary>
    public bool IsExpired => ExpiresAt.HasValue && DateTime.UtcNow >= ExpiresAt.Value;

    /// <summary>
    /// Requires both the active flag and an expiry that has not been reached.
    /// </summary>
    public bool IsValid => IsActive && !IsExpired;

    public int? DaysUntilExpiry
    {
        get
        {
            if (ExpiresAt == null)
                return null;

            // Rounds partial days up and clamps past expiry to 0: 1.2 days left gives 2, and 3
            // hours past expiry gives 0.
            int days = (int)Math.Ceiling((ExpiresAt.Value - DateTime.UtcNow).TotalDays);
            return Math.Max(0, days);
        }
    }
}
}
