/*
 * Rejects a license past its expiry, allowing a clock-skew tolerance and an optional grace period;
 * perpetual and undated licenses pass.
 */
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Exceptions;
using LicenseManager.Core.Models;

namespace LicenseManager.Core.Validation;

/// <summary>到期 + 宽限期 + 时钟回拨容差校验。</summary>
public sealed class ExpirationValidationRule : IValidationRule
{
    public string Name => "Expiration";

    public void Validate(License license, LicenseValidationContext context)
    {
        if (license.IsPerpetual || license.ExpirationDate == null)
        {
            return;
        }

        var now = context.ValidationTime;
        var skew = license.ClockSkewTolerance ?? TimeSpan.Zero;
        var expiration = license.ExpirationDate.Value;

        if (now > expiration.Add(skew))
        {
            // Skew also extends the grace window: with a skew of 5 minutes and a grace of 2 days,
            // expiry plus 1 day passes, while expiry plus 2 days and 6 minutes throws.
            if (license.GracePeriod.HasValue && now <= expiration.Add(license.GracePeriod.Value).Add(skew))
            {
                return;
            }

            throw new LicenseExpiredException($"License '{license.LicenseKey}' expired at {expiration:O}.");
        }
    }
}
