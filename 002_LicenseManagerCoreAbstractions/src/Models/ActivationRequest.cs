/*
 * Immutable record holding an activation key, machine identity, host and SDK details, IP address
 * and an optional user account.
 */
namespace LicenseManager.Core.Abstractions.Models;

public sealed record ActivationRequest(
    string ActivationKey,
    string HardwareId,
    string Hostname,
    string OsVersion,
    string SdkVersion,
    string IpAddress,
    string? UserAccount = null);
