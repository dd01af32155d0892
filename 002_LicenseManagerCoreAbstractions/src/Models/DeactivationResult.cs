/*
 * Outcome record holding a success flag and an optional failure code and message.
 */
namespace LicenseManager.Core.Abstractions.Models;

public sealed record DeactivationResult(
    bool Success,
    string? FailureCode = null,
    string? FailureMessage = null);
