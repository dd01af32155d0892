/*
 * Immutable record naming a license key and hardware id, with an optional user account.
 */
namespace LicenseManager.Core.Abstractions.Models;

public sealed record DeactivationRequest(
    string LicenseKey,
    string HardwareId,
    string? UserAccount = null);
