/*
 * Verification outcome; failure code and message are null unless supplied.
 */
namespace LicenseManager.Core.Abstractions.Models;

public sealed record VerificationResult(
    bool Success,
    SignedLicense? SignedLicense,
    string? FailureCode = null,
    string? FailureMessage = null);
