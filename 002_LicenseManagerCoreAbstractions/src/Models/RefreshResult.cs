/*
 * Immutable refresh outcome: a success flag, an optional signed license, and failure code and
 * message that default to null.
 */
namespace LicenseManager.Core.Abstractions.Models;

public sealed record RefreshResult(
    bool Success,
    SignedLicense? SignedLicense,
    string? FailureCode = null,
    string? FailureMessage = null);
