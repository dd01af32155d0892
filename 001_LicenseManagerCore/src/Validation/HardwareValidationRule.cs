/*
 * Checks the caller's hardware id against the license. NodeLocked licenses compare it with their
 * single bound HardwareId, and other types with the AllowedHardwareIds list, both ignoring case.
 */
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Enums;
using LicenseManager.Core.Exceptions;
using LicenseManager.Core.Models;

namespace LicenseManager.Core.Validation;

/// <summary>硬件绑定校验。NodeLocked 用绑定 HardwareId；其他类型用 AllowedHardwareIds。</summary>
public sealed class HardwareValidationRule : IValidationRule
{
    public string Name => "Hardware";

    public void Validate(License license, LicenseValidationContext context)
    {
        // With no hardware id in the context the rule passes, so binding is enforced only for
        // callers that supply one.
        if (string.IsNullOrEmpty(context.HardwareId))
        {
            return;
        }

        // A NodeLocked licence ignores AllowedHardwareIds, and an unbound NodeLocked licence accepts
        // any machine.
        if (license.LicenseType == LicenseType.NodeLocked)
        {
            if (string.IsNullOrEmpty(license.HardwareId))
            {
                return;
            }

            // The comparison ignores case, and a mismatch reports the presented id in
            // HardwareMismatchException.
            if (!string.Equals(license.HardwareId, context.HardwareId, StringComparison.OrdinalIgnoreCase))
            {
                throw new HardwareMismatchException("Hardware '" + context.HardwareId + "' does not match license binding.");
            }

            return;
        }

        // An empty allowed list means no restriction for non-NodeLocked types.
        if (license.AllowedHardwareIds.Count > 0 &&
            !license.AllowedHardwareIds.Contains(context.HardwareId!, StringComparer.OrdinalIgnoreCase))
        {
            throw new HardwareMismatchException("Hardware '" + context.HardwareId + "' is not in the allowed list.");
        }
    }
}
