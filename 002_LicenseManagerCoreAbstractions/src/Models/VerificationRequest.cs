/*
 * Carries the inputs for VerifyAsync; only key, hardware id and SDK version are required, so
 * offline mode and feature validation stay off unless set.
 */
using System;

namespace LicenseManager.Core.Abstractions.Models;

public sealed record VerificationRequest(
    string LicenseKey,
    string HardwareId,
    string SdkVersion,
    string? Hostname = null,
    string? OsVersion = null,
    bool OfflineMode = false,
    DateTimeOffset? LastKnownTime = null,
    bool ValidateFeatures = false,
    SignedLicense? SignedLicense = null,
    string? UserAccount = null);
