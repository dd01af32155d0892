/*
 * When a Concurrent license is activated, rejects it once CurrentActivations has reached
 * MaxDevices; other license types and non-activation checks pass.
 */
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Enums;
using LicenseManager.Core.Exceptions;
using LicenseManager.Core.Models;

namespace LicenseManager.Core.Validation;

/// <summary>并发（设备）许可额度校验，仅在 IsActivation=true 时生效。</summary>
public sealed class ConcurrentDeviceValidationRule : IValidationRule
{
    public string Name => "ConcurrentDevice";

    public void Validate(License license, LicenseValidationContext context)
    {
        if (!context.IsActivation)
        {
            return;
        }

        if (license.LicenseType != LicenseType.Concurrent)
        {
            return;
        }

        // CurrentActivations serves as the device count, and a MaxDevices of zero or less disables
        // the limit; with a limit of 5, five existing activations block a sixth.
        if (license.MaxDevices > 0 && license.CurrentActivations >= license.MaxDevices)
        {
            throw new ActivationLimitReachedException($"Concurrent license '{license.LicenseKey}' reached max devices ({license.MaxDevices}).");
        }
    }
}
