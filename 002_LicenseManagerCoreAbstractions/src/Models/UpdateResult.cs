/*
 * Immutable update outcome with a decimal total and optional remaining amount; unlike
 * RefreshResult, both failure fields lack defaults and must always be passed.
 */
namespace LicenseManager.Core.Abstractions.Models;

public sealed record UpdateResult(
    bool Success,
    decimal Total,
    decimal? Remaining,
    string? FailureCode,
    string? FailureMessage);
