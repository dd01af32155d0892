using System;
using System.Collections.Generic;

namespace LicenseManager.Core.Abstractions.Models;

/// <summary>
/// The payload of a signed license.
/// </summary>
/// <param name="LicenseKey">The license key.</param>
/// <param name="ProductCode">The product code.</param>
/// <param name="LicenseType">The type of license.</param>
/// <param name="IssuedAt">The date and time when the license was issued.</param>
/// <param name="ExpiresAt">The expiration date of the license, if any.</param>
/// <param name="MaxDevices">The maximum number of devices allowed.</param>
/// <param name="MaxActivations">The maximum number of activations allowed.</param>
/// <param name="Features">The features included in the license.</param>
/// <param name="Metadata">Additional metadata.</param>
/// <param name="HardwareId">The hardware ID the license is bound to, if any.</param>
public sealed record LicensePayload(string LicenseKey, string ProductCode, string LicenseType, DateTimeOffset IssuedAt, DateTimeOffset? ExpiresAt, int? MaxDevices, int? MaxActivations, IReadOnlyDictionary<string, object> Features, IReadOnlyDictionary<string, object> Metadata, string? HardwareId = null);
