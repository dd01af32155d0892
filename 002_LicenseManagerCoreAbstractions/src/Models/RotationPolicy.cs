/*
 * Immutable record pairing an overlap duration with a flag for re-signing existing entries.
 */
namespace LicenseManager.Core.Abstractions.Models;

public sealed record RotationPolicy(
    TimeSpan OverlapPeriod,
    bool ReSignExisting);
