/*
 * Immutable error carrying a code, a message and an optional read-only details map that defaults
 * to null.
 */
namespace LicenseManager.Core.Abstractions.Models;

public sealed record ValidationError(
    string Code,
    string Message,
    IReadOnlyDictionary<string, object?>? Details = null);
