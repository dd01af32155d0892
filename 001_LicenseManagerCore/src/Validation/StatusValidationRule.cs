/*
 * Rejects licenses by status ahead of the other standard rules, mapping each blocked status to its
 * own exception type; any other status passes.
 */
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Enums;
using LicenseManager.Core.Exceptions;
using LicenseManager.Core.Models;

namespace LicenseManager.Core.Validation;

/// <summary>最先执行的硬状态拦截：Revoked/Disabled/Suspended/Expired。</summary>
public sealed class StatusValidationRule : IValidationRule
{
    public string Name => "Status";

    public void Validate(License license, LicenseValidationContext context)
    {
        switch (license.Status)
        {
            case LicenseStatus.Revoked:
                throw new LicenseRevokedException($"License '{license.LicenseKey}' is revoked.");
            case LicenseStatus.Disabled:
                // Disabled surfaces as LicenseInvalidOperationException, the same type
                // UserLockValidationRule throws, so the exception type alone does not tell the two
                // apart.
                throw new LicenseInvalidOperationException($"License '{license.LicenseKey}' is disabled.");
            case LicenseStatus.Suspended:
                throw new LicenseSuspendedException($"License '{license.LicenseKey}' is suspended.");
            case LicenseStatus.Expired:
                // An Expired status rejects the license even when ExpirationValidationRule would
                // still accept its dates.
                throw new LicenseExpiredException($"License '{license.LicenseKey}' is expired.");
            default:
                break;
        }
    }
}
