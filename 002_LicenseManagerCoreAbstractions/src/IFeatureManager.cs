/*
 * Declares feature checks against a LicenseContext: whether a feature is enabled, a typed value
 * lookup, a throwing guard, and an async consumption update.
 */
using System.Threading;
using System.Threading.Tasks;
using LicenseManager.Core.Abstractions.Models;

namespace LicenseManager.Core.Abstractions;

public interface IFeatureManager
{
    bool IsFeatureEnabled(LicenseContext context, string featureCode);
    /// <summary>
    /// Omitting defaultValue passes default(T), which is null for reference types.
    /// </summary>
    T? GetFeatureValue<T>(LicenseContext context, string featureCode, T? defaultValue = default);

    void ThrowIfNotAllowed(LicenseContext context, string featureCode);

    Task<UpdateResult> UpdateFeatureConsumptionAsync(LicenseContext context, string featureCode, decimal delta, CancellationToken ct = default);
}
