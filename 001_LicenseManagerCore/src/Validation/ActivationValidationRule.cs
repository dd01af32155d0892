/*
 * Rejects an activation once CurrentActivations reaches MaxActivations; non-activation checks pass
 * through.
 */
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Exceptions;
using LicenseManager.Core.Models;

namespace LicenseManager.Core.Validation;

/// <summary>激活额度校验（仅在 IsActivation=true 时生效，避免误伤只读校验）。</summary>
public sealed class ActivationValidationRule : IValidationRule
{
    public string Name => "Activation";

    public void Validate(License license, LicenseValidationContext context)
    {
        if (!context.IsActivation)
        {
            return;
        }

        // Zero or negative means no activation limit.
        if (license.MaxActivations <= 0)
        {
            return;
        }

        // Checked before the new activation is counted: with a limit of 3, two existing
        // activations pass and three throw.
        if (license.CurrentActivations >= license.MaxActivations)
        {
            throw new ActivationLimitReachedException($"License '{license.LicenseKey}' reached max activations ({license.MaxActivations}).");
        }
    }
}
