/*
 * Outcome record with a success flag, an optional signed license, and optional failure code and
 * message.
 */
namespace LicenseManager.Core.Abstractions.Models;


public sealed record ActivationResult(
    bool Success,
    SignedLicense? SignedLicense,
    string? FailureCode = null,
    string? FailureMessage = null);
