using System;
using System.Collections.Generic;

namespace LicenseManager.Core.Abstractions.Models;

/// <summary>
/// The immutable context in which a license is evaluated.
/// </summary>
/// <param name="LicenseKey">The license key.</param>
/// <param name="ProductCode">The product code.</param>
/// <param name="HardwareId">The hardware ID.</param>
/// <param name="Now">The current date and time.</param>
/// <param name="Metadata">Additional metadata associated with the context.</param>
public sealed record LicenseContext(string LicenseKey, string ProductCode, string HardwareId, DateTimeOffset Now, IReadOnlyDictionary<string, object> Metadata)
{
    /// <summary>
    /// Defaults to an empty dictionary, so Features needs no null check when an initializer omits
    /// it. Record equality compares this dictionary by reference, not by contents.
    /// </summary>
    public IReadOnlyDictionary<string, FeatureValue> Features { get; init; } = new Dictionary<string, FeatureValue>();
    /// <summary>
    /// These stay null unless set in an object initializer.
    /// </summary>
    public string? LicenseType { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public int? MaxDevices { get; init; }
    public int? MaxActivations { get; init; }
}
