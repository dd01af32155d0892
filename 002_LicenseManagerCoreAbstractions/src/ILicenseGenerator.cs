using System.Threading;
using System.Threading.Tasks;
using LicenseManager.Core.Abstractions.Models;

namespace LicenseManager.Core.Abstractions;

public interface ILicenseGenerator
{
    Task<SignedLicense> GenerateAsync(LicenseContext context, CancellationToken ct = default);
    /// <summary>
    /// Validation takes a separate ValidationContext rather than the LicenseContext used to
    /// generate.
    /// </summary>
    Task<LicenseValidationResult> ValidateAsync(SignedLicense signedLicense, ValidationContext context, CancellationToken ct = default);
    /// <summary>
    /// Returns the key version that is active after the rotation.
    /// </summary>
    Task<int> RotateSystemKeyAsync(RotationPolicy policy, CancellationToken ct = default);
}
