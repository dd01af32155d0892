/*
 * Builds a License by mutating one private instance through chained setters, each of which returns
 * the builder. Build fills in a missing id and license key, then returns the instance's Clone().
 */
using LicenseManager.Core.Abstractions.Models;
using LicenseManager.Core.Enums;
using LicenseManager.Core.Models;

namespace LicenseManager.Core;

public sealed class LicenseBuilder
{
    private readonly License _license = new();

    public LicenseBuilder WithKey(string licenseKey)
    {
        _license.LicenseKey = licenseKey;
        return this;
    }

    public LicenseBuilder WithProduct(string productCode)
    {
        _license.ProductCode = productCode;
        return this;
    }

    public LicenseBuilder WithCustomer(string email, string? name = null)
    {
        _license.CustomerEmail = email;
        _license.CustomerName = name;
        return this;
    }

    public LicenseBuilder WithHardwareId(string? hardwareId)
    {
        _license.HardwareId = hardwareId;
        return this;
    }

    /// <summary>
    /// Only sets the trial or perpetual flag, never clears it, and leaves ExpirationDate as it is;
    /// AsTrial and AsPerpetual also set the date.
    /// </summary>
    public LicenseBuilder WithType(LicenseType type)
    {
        _license.LicenseType = type;
        if (type == LicenseType.Perpetual) _license.IsPerpetual = true;
        if (type == LicenseType.Trial) _license.IsTrial = true;
        return this;
    }

    /// <summary>
    /// The expiry is taken from the clock at this call, not at Build, and a later ExpiresOn or
    /// ExpiresIn replaces it: a 30-day trial followed by ExpiresIn of 7 days expires after 7 days.
    /// </summary>
    public LicenseBuilder AsTrial(TimeSpan duration)
    {
        _license.IsTrial = true;
        _license.LicenseType = LicenseType.Trial;
        _license.ExpirationDate = DateTime.UtcNow.Add(duration);
        return this;
    }

    public LicenseBuilder AsPerpetual()
    {
        _license.IsPerpetual = true;
        _license.ExpirationDate = null;
        _license.LicenseType = LicenseType.Perpetual;
        return this;
    }

    /// <summary>
    /// The date is stored as given, with no conversion to UTC.
    /// </summary>
    public LicenseBuilder ExpiresOn(DateTime expiration)
    {
        _license.ExpirationDate = expiration;
        return this;
    }

    public LicenseBuilder ExpiresIn(TimeSpan duration)
    {
        _license.ExpirationDate = DateTime.UtcNow.Add(duration);
        return this;
    }

    public LicenseBuilder WithMaxDevices(int max)
    {
        _license.MaxDevices = max;
        return this;
    }

    public LicenseBuilder WithMaxActivations(int max)
    {
        _license.MaxActivations = max;
        return this;
    }

    public LicenseBuilder WithGracePeriod(TimeSpan grace)
    {
        _license.GracePeriod = grace;
        return this;
    }

    public LicenseBuilder WithClockSkew(TimeSpan skew)
    {
        _license.ClockSkewTolerance = skew;
        return this;
    }

    /// <summary>
    /// Features are keyed by Code, so adding a second feature with the same code replaces the
    /// first.
    /// </summary>
    public LicenseBuilder WithFeature(Feature feature)
    {
        _license.Features[feature.Code] = feature;
        return this;
    }

    public LicenseBuilder WithMetadata(string key, object value)
    {
        _license.Metadata[key] = value;
        return this;
    }

    public LicenseBuilder WithNote(string key, string value)
    {
        _license.Notes[key] = value;
        return this;
    }

    /// <summary>
    /// Generated values are written into the builder's own license, so calling Build again returns
    /// the same id and key; generated keys are 32 uppercase hex digits.
    /// </summary>
    public License Build()
    {
        if (string.IsNullOrEmpty(_license.Id))
            _license.Id = Guid.NewGuid().ToString("N");

        if (string.IsNullOrEmpty(_license.LicenseKey))
            _license.LicenseKey = Guid.NewGuid().ToString("N").ToUpperInvariant();

        return _license.Clone();
    }
}
