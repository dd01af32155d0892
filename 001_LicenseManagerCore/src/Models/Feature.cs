/*
 * Holds one licensed feature: its value, an optional consumption quota with an overage allowance,
 * and an optional expiry in UTC. IsLicensed answers a read-only check. Consume changes
 * CurrentConsumption after applying the expiry, quota and negative-balance rules, and throws
 * FeatureConsumptionExceededException when any of them fails.
 */
using LicenseManager.Core.Enums;
using LicenseManager.Core.Exceptions;

namespace LicenseManager.Core.Models;

[Serializable]
public sealed class Feature
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public FeatureType Type { get; set; }
    public object Value { get; set; } = null!;

    public bool IsConsumption { get; set; }
    public decimal? MaxConsumption { get; set; }
    public decimal? MaxOverages { get; set; }
    public decimal CurrentConsumption { get; set; }

    /// <summary>无限消费。</summary>
    public bool AllowUnlimited { get; set; }

    /// <summary>允许负消费（回滚/退还），默认 false。</summary>
    public bool AllowNegative { get; set; }

    public DateTime? ExpirationDate { get; set; }
    public string? ResetInterval { get; set; }

    /// <summary>
    /// Compared with DateTime.UtcNow, so ExpirationDate must be in UTC; a null date never expires.
    /// </summary>
    public bool IsExpired => ExpirationDate.HasValue && DateTime.UtcNow > ExpirationDate.Value;

    /// <summary>单次功能授权检查：能消费且未到期；无配额限制/无限消费视为可用。</summary>
    public bool IsLicensed => !IsExpired && (!IsConsumption || AllowUnlimited || !MaxConsumption.HasValue
        || CurrentConsumption <= MaxConsumption.Value);

    /// <summary>
    /// Returns default(T) instead of throwing when Value holds another type or is null.
    /// </summary>
    public T GetValue<T>() => Value is T typedValue ? typedValue : default!;

    internal Feature Clone() => (Feature)MemberwiseClone();

    /// <summary>消费容量（正数消费，负数可单调回滚）。超过配额抛出异常。</summary>
    public void Consume(decimal delta)
    {
        if (IsExpired)
        {
            throw new FeatureConsumptionExceededException(Code);
        }

        if (!AllowUnlimited && MaxConsumption.HasValue)
        {
            var limit = MaxConsumption.Value;
            var newValue = CurrentConsumption + delta;
            // Only increases are capped, at MaxConsumption plus MaxOverages: with a limit of 100,
            // overages of 10 and 95 consumed, delta 20 (115) throws and delta 15 (110) succeeds,
            // though IsLicensed then reports false.
            if (delta > 0 && newValue > limit + (MaxOverages ?? 0))
            {
                throw new FeatureConsumptionExceededException(Code);
            }
        }

        if (delta < 0 && !AllowNegative && CurrentConsumption + delta < 0)
        {
            throw new FeatureConsumptionExceededException(Code);
        }

        CurrentConsumption += delta;
    }
}
