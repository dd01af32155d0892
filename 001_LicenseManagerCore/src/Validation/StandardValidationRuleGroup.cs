/*
 * Runs the standard rules in list order, and the first exception stops validation, so the order
 * decides which error surfaces: a revoked, expired license reports revocation. Feature consumption
 * is not checked here.
 */
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Models;

namespace LicenseManager.Core.Validation;

/// <summary>默认标准校验组：状态 → 到期 → 硬件绑定 → 激活额度 → 并发设备 → 用户绑定。</summary>
public sealed class StandardValidationRuleGroup : IValidationRuleGroup
{
    public string Name => "Standard";

    public IReadOnlyList<IValidationRule> Rules { get; } = new List<IValidationRule>
    {
        new StatusValidationRule(),
        new ExpirationValidationRule(),
        new HardwareValidationRule(),
        new ActivationValidationRule(),
        new ConcurrentDeviceValidationRule(),
        new UserLockValidationRule(),
    };

    public void Validate(License license, LicenseValidationContext context)
    {
        foreach (var rule in Rules)
        {
            rule.Validate(license, context);
        }
    }
}
