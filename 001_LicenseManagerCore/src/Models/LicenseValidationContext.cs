/*
 * Carries one validation's caller environment: hardware, host, OS, SDK and user details, the
 * activation and offline flags, and the clock-skew settings. Its init-only properties are fixed
 * once the object is built.
 */
using System;

namespace LicenseManager.Core.Models;

public sealed class LicenseValidationContext
{
    public string? HardwareId { get; init; }
    public string? Hostname { get; init; }
    public string? OsVersion { get; init; }
    public string? SdkVersion { get; init; }
    public string? UserAccount { get; init; }
    /// <summary>
    /// Taken from the clock when the context is built, not when a rule reads it.
    /// </summary>
    public DateTime ValidationTime { get; init; } = DateTime.UtcNow;
    public bool IsActivation { get; init; }
    public bool OfflineMode { get; init; }
    public DateTime? LastKnownTime { get; init; }
    public bool AllowClockSkew { get; init; } = true;
    public TimeSpan ClockSkewTolerance { get; init; } = TimeSpan.FromSeconds(60);
}
