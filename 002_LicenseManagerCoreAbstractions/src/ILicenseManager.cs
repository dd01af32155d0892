/*
 * Declares the license lifecycle as asynchronous, cancellable request-and-result calls:
 * activation, deactivation, refresh and verification, each with its own request and result types.
 */
using System.Threading;
using System.Threading.Tasks;
using LicenseManager.Core.Abstractions.Models;

namespace LicenseManager.Core.Abstractions;

public interface ILicenseManager
{
    Task<ActivationResult> ActivateAsync(ActivationRequest request, CancellationToken ct = default);
    Task<DeactivationResult> DeactivateAsync(DeactivationRequest request, CancellationToken ct = default);
    Task<RefreshResult> RefreshAsync(RefreshRequest request, CancellationToken ct = default);
    Task<VerificationResult> VerifyAsync(VerificationRequest request, CancellationToken ct = default);
    /// <summary>
    /// Takes an ActivationRequest rather than a VerificationRequest, and returns a CheckoutResult,
    /// not either single result type.
    /// </summary>
    Task<CheckoutResult> ActivateOrVerifyAsync(ActivationRequest request, CancellationToken ct = default);
}
