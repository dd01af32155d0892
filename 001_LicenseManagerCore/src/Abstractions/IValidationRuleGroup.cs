/*
 * Groups a read-only list of rules under one name, with its own Validate taking a license and
 * context.
 */
using System.Collections.Generic;
using LicenseManager.Core.Models;

namespace LicenseManager.Core.Abstractions;

public interface IValidationRuleGroup
{
    string Name { get; }
    IReadOnlyList<IValidationRule> Rules { get; }
    void Validate(License license, LicenseValidationContext context);
}
