/*
 * Exception for using a feature that is not licensed, exposing its code as FeatureCode.
 */
namespace LicenseManager.Core.Exceptions;

public sealed class FeatureNotLicensedException : LicenseException
{
    public string FeatureCode { get; }

    public FeatureNotLicensedException(string featureCode)
        : base($"Feature '{featureCode}' is not licensed.")
    {
        FeatureCode = featureCode;
    }
}
