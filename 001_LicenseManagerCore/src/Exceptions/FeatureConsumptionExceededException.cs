/*
 * Exception for a feature whose consumption limit was exceeded; the code is kept in FeatureCode
 * and built into the message.
 */
namespace LicenseManager.Core.Exceptions;

public sealed class FeatureConsumptionExceededException : LicenseException
{
    public string FeatureCode { get; }

    public FeatureConsumptionExceededException(string featureCode)
        : base($"Feature '{featureCode}' consumption limit exceeded.")
    {
        FeatureCode = featureCode;
    }
}
