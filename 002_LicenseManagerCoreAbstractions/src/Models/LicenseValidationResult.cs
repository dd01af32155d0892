namespace LicenseManager.Core.Abstractions.Models;

/// <summary>
/// Represents the result of a license validation operation.
/// </summary>
public abstract record LicenseValidationResult
{
    /// <summary>
    /// License is valid and authentic.
    /// </summary>
    public sealed record Valid(LicensePayload Payload) : LicenseValidationResult;

    /// <summary>
    /// License is invalid, revoked, or expired.
    /// </summary>
    public sealed record Invalid(ValidationError Error) : LicenseValidationResult;
}
