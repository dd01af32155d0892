/*
 * Lists the value kinds a feature can have, from Boolean to Binary.
 */
namespace LicenseManager.Core.Enums;

public enum FeatureType
{
    Boolean,
    Integer,
    Float,
    String,
    DateTime,
    Binary
}
