/*
 * Holds one license record: identity, customer, type and status, dates, device and user limits,
 * features, metadata and a row version. IsExpired checks the expiration date against the current
 * UTC clock, and Clone makes a copy whose collections and row-version bytes are new instances.
 */
using System;
using System.Collections.Generic;
using LicenseManager.Core.Enums;

namespace LicenseManager.Core.Models;

[Serializable]
public sealed class License
{
    public string Id { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string? CustomerEmail { get; set; }
    public string? CustomerName { get; set; }
    public string? HardwareId { get; set; }
    public LicenseType LicenseType { get; set; }
    public LicenseStatus Status { get; set; }
    /// <summary>
    /// Defaults to the UTC time when the object is built, unless a setter overwrites it.
    /// </summary>
    public DateTime IssueDate { get; set; } = DateTime.UtcNow;
    public DateTime? ExpirationDate { get; set; }
    public DateTime? ActivationDate { get; set; }
    public bool UserLocked { get; set; }
    /// <summary>
    /// MaxUsersPerDevice, MaxDevices and MaxActivations all default to -1 rather than zero.
    /// </summary>
    public int MaxUsersPerDevice { get; set; } = -1;
    public List<string> ActivatedUsers { get; set; } = new();
    public int MaxDevices { get; set; } = -1;
    public int MaxActivations { get; set; } = -1;
    public int CurrentActivations { get; set; }
    public bool IsTrial { get; set; }
    public bool IsPerpetual { get; set; }
    public Dictionary<string, Feature> Features { get; set; } = new();
    public Dictionary<string, object> Metadata { get; set; } = new();
    public List<string> AllowedHardwareIds { get; set; } = new();
    public TimeSpan? GracePeriod { get; set; }
    public TimeSpan? ClockSkewTolerance { get; set; }
    public byte[]? RowVersion { get; set; }
    public Dictionary<string, string> Notes { get; set; } = new();

    /// <summary>
    /// A null ExpirationDate never expires, and the check is strict, so at exactly ExpirationDate
    /// the license is not yet expired. It reads the live UTC clock, not a context's ValidationTime.
    /// </summary>
    public bool IsExpired => ExpirationDate.HasValue && DateTime.UtcNow > ExpirationDate.Value;

    public License Clone()
    {
        // MemberwiseClone copies scalars, strings and enums directly, and each shared collection
        // is then replaced below.
        var clone = (License)MemberwiseClone();
        // Features are copied one by one, so consuming on the clone leaves the original as it was;
        // Metadata objects are still shared with the original.
        clone.Features              = Features.ToDictionary(kv => kv.Key, kv => kv.Value.Clone(), Features.Comparer);
        clone.Metadata              = new Dictionary<string, object>(Metadata);
        clone.AllowedHardwareIds    = new List<string>(AllowedHardwareIds);
        clone.Notes                 = new Dictionary<string, string>(Notes);
        clone.ActivatedUsers        = new List<string>(ActivatedUsers);
        // The row-version bytes are copied too, so editing the clone's array leaves the original's
        // intact.
        clone.RowVersion            = RowVersion is { } rv ? (byte[])rv.Clone() : null;
        return clone;
    }
}
