/*
 * Outcome record with success, activated and already-active flags, an optional signed license, and
 * optional failure code and message.
 */
namespace LicenseManager.Core.Abstractions.Models;

public sealed record CheckoutResult(
    bool Success,
    bool Activated,
    bool AlreadyActive,
    SignedLicense? SignedLicense,
    string? FailureCode = null,
    string? FailureMessage = null)
{
    /// <summary>
    /// Sets all three flags to false and the license to null, keeping only the given code and
    /// message.
    /// </summary>
    public static CheckoutResult Failure(string code, string message)
        => new(false, false, false, default, code, message);
}
