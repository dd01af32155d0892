/*
 * Immutable validation inputs: a required activation key and SDK version, optional hardware ID,
 * hostname and OS version, and a read-only environment map whose values may be null.
 */
namespace LicenseManager.Core.Abstractions.Models;

public sealed record ValidationContext(
    string ActivationKey,
    string? HardwareId,
    string? Hostname,
    string? OsVersion,
    string SdkVersion,
    IReadOnlyDictionary<string, object?> Environment);
