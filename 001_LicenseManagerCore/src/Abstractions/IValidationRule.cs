/*
 * Defines a named check run against a license and validation context.
 */
using LicenseManager.Core.Models;

namespace LicenseManager.Core.Abstractions;

public interface IValidationRule
{
    string Name { get; }
    void Validate(License license, LicenseValidationContext context);
}
