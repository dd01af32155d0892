/*
 * Enforces user binding. A UserLocked license needs a non-blank user account, and a positive
 * MaxUsersPerDevice caps how many distinct users ActivatedUsers may hold, compared ignoring case.
 */
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Exceptions;
using LicenseManager.Core.Models;

namespace LicenseManager.Core.Validation;

/// <summary>用户绑定校验（仅在需要时启用，如 UserLocked 或 MaxUsersPerDevice > 0）。</summary>
public sealed class UserLockValidationRule : IValidationRule
{
    public string Name => "UserLock";

    public void Validate(License license, LicenseValidationContext context)
    {
        // When neither setting is active there is nothing to check.
        if (!license.UserLocked && license.MaxUsersPerDevice <= 0)
        {
            return;
        }

        if (license.UserLocked && string.IsNullOrWhiteSpace(context.UserAccount))
        {
            throw new LicenseInvalidOperationException($"License '{license.LicenseKey}' is user-locked and requires a user account.");
        }

        if (license.MaxUsersPerDevice <= 0)
        {
            return;
        }

        // A null list counts as empty, and a missing account is looked up as an empty string.
        var users = license.ActivatedUsers ?? new List<string>();
        var isKnownUser = users.Contains(context.UserAccount ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        // Known users always pass: with a cap of 2 and users a and b recorded, b passes while c
        // throws.
        if (!isKnownUser && users.Count >= license.MaxUsersPerDevice)
        {
            throw new LicenseInvalidOperationException($"License '{license.LicenseKey}' reached max users per device ({license.MaxUsersPerDevice}).");
        }
    }
}
