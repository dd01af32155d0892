/*
 * Immutable, value-compared record of a payload string, its signature, the key version used, and
 * the issue time.
 */
namespace LicenseManager.Core.Abstractions.Models;

public sealed record SignedLicense(
    string Payload,
    string Signature,
    int KeyVersion,
    DateTimeOffset IssuedAt);
