using System;

namespace LicenseManager.Core.Abstractions.Models;

/// <summary>
/// Represents a request to refresh the license state.
/// </summary>
/// <param name="LicenseKey">The license key.</param>
/// <param name="HardwareId">The hardware ID.</param>
/// <param name="LastKnownTime">The last known time.</param>
public sealed record RefreshRequest(string LicenseKey, string HardwareId, DateTimeOffset? LastKnownTime = null);
