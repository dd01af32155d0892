/*
 * Answers feature questions from the feature map on a LicenseContext: whether a feature is
 * licensed, its typed value, a throwing check, and the outcome of adding a consumption delta
 * against its maximum.
 */
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Exceptions;
using LicenseManager.Core.Abstractions.Models;

namespace LicenseManager.Core;

public sealed class FeatureManager : IFeatureManager
{
    public bool IsFeatureEnabled(LicenseContext context, string featureCode)
        => context.Features.TryGetValue(featureCode, out var fv) && fv.IsLicensed;

    public T? GetFeatureValue<T>(LicenseContext context, string featureCode, T? defaultValue = default)
    {
        if (!context.Features.TryGetValue(featureCode, out var fv))
            return defaultValue;

        // A stored value of another type yields defaultValue rather than being converted, e.g. a
        // boxed int read as decimal returns defaultValue.
        if (fv.Value is T casted)
            return casted;

        return defaultValue;
    }

    public void ThrowIfNotAllowed(LicenseContext context, string featureCode)
    {
        if (!IsFeatureEnabled(context, featureCode))
            throw new FeatureNotLicensedException(featureCode);
    }

    public Task<UpdateResult> UpdateFeatureConsumptionAsync(LicenseContext context, string featureCode, decimal delta, CancellationToken ct = default)
    {
        if (!context.Features.TryGetValue(featureCode, out var fv))
            return Task.FromResult(new UpdateResult(false, 0m, null, "FEATURE_NOT_FOUND", "Feature not licensed."));

        var newValue = fv.CurrentConsumption + delta;

        // Only increases are checked against the limit. With current 8 and max 10, delta 3 gives
        // 11 and is refused with remaining 0, while delta -2 gives 6 with remaining 4.
        if (!fv.AllowUnlimited && fv.MaxConsumption.HasValue)
        {
            var max = fv.MaxConsumption.Value;
            if (delta > 0m && newValue > max)
                return Task.FromResult(new UpdateResult(false, fv.CurrentConsumption, 0m, "CONSUMPTION_EXCEEDED", $"Consumption {newValue} exceeds max {max}."));
        }

        return Task.FromResult(new UpdateResult(true, newValue, fv.MaxConsumption.HasValue ? fv.MaxConsumption - newValue : null, null, null));
    }
}
