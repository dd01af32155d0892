/*
 * Rejects a license when any of its features reports IsLicensed as false, naming the first such
 * feature found; StandardValidationRuleGroup does not include this rule.
 */
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Exceptions;
using LicenseManager.Core.Models;

namespace LicenseManager.Core.Validation;

/// <summary>功能配额/消费校验：任一功能未授权即拒绝。</summary>
public sealed class FeatureConsumptionValidationRule : IValidationRule
{
    public string Name => "FeatureConsumption";

    public void Validate(License license, LicenseValidationContext context)
    {
        foreach (var feature in license.Features.Values)
        {
            if (!feature.IsLicensed)
            {
                throw new FeatureNotLicensedException(feature.Code);
            }
        }
    }
}
