/*
 * Holds one feature's value with its consumption limits and expiry, and derives from them whether
 * the feature is expired and whether it counts as licensed.
 */
namespace LicenseManager.Core.Abstractions.Models;

using System;

public sealed record FeatureValue(
    object Value,
    bool IsConsumption,
    decimal? MaxConsumption,
    decimal CurrentConsumption,
    bool AllowUnlimited,
    DateTimeOffset? ExpiresAt)
{
    /// <summary>
    /// Checked against the current UTC time on each read, so a null ExpiresAt never expires.
    /// </summary>
    public bool IsExpired => ExpiresAt.HasValue && DateTimeOffset.UtcNow > ExpiresAt.Value;
    
    public bool IsLicensed
    {
        get
        {
            if (IsExpired) return false;
            // Only capped consumption features can fail here: with MaxConsumption 10, usage 10 is
            // licensed but 10.5 is not, and a null cap allows any usage.
            if (IsConsumption && !AllowUnlimited)
            {
                if (MaxConsumption.HasValue)
                    return CurrentConsumption <= MaxConsumption.Value;
            }
            return true;
        }
    }
}
