/*
 * Runs license activation, deactivation, refresh and verification against stored licenses, using a
 * shared validation rule group and a generator that signs or checks license payloads. Each public
 * operation looks up the license by key through the optional store, validates it with a context
 * built from the request, and turns LicenseException subtypes into string failure codes instead of
 * throwing. Activation and deactivation change the license and save it. When the store reports a
 * concurrency conflict, they reload and replay the whole sequence, for up to 32 attempts. A
 * successful activation or refresh returns a newly signed license built from the license's current
 * state.
 */
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Abstractions.Models;
using LicenseManager.Core.Enums;
using LicenseManager.Core.Exceptions;
using LicenseManager.Core.Models;
using LicenseManager.Core.Validation;

namespace LicenseManager.Core;

/// <summary>
/// Orchestrates license activation, deactivation, refresh, and verification.
/// </summary>
public sealed class LicenseManager : ILicenseManager
{
    private readonly LicenseGenerator _generator;
    /// <summary>
    /// Optional; when null, ResolveLicenseAsync yields null, so every operation returns
    /// LICENSE_NOT_FOUND before any save or signing step is reached.
    /// </summary>
    private readonly ILicenseStore? _store;
    /// <summary>
    /// One rule group instance is reused by ActivateAsync, RefreshAsync and VerifyAsync on every
    /// call.
    /// </summary>
    private readonly StandardValidationRuleGroup _validationRules = new();
    /// <summary>
    /// Caps the load-modify-save attempts in ActivateAsync and DeactivateAsync; a conflict on
    /// attempt 32 returns CONCURRENCY_CONFLICT instead of looping again.
    /// </summary>
    private const int MaxConcurrencyRetries = 32;

    public LicenseManager(LicenseGenerator generator, ILicenseStore? store = null)
    {
        _generator = generator ?? throw new ArgumentNullException(nameof(generator));
        _store = store;
    }

    public async Task<ActivationResult> ActivateAsync(ActivationRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(request.ActivationKey))
            return Failure("ACTIVATION_KEY_REQUIRED", "Activation key is required.");

        // The loop has no exit condition and ends only by returning; each pass reloads the
        // license, so the binding and counter changes are reapplied to the latest stored copy
        // after a conflict.
        for (var attempt = 1; ; attempt++)
        {
            var license = await ResolveLicenseAsync(request.ActivationKey);
            if (license is null)
                return Failure("LICENSE_NOT_FOUND", "License not found.");

            var ctx = new LicenseValidationContext
            {
                HardwareId = request.HardwareId,
                Hostname = request.Hostname,
                OsVersion = request.OsVersion,
                SdkVersion = request.SdkVersion,
                UserAccount = request.UserAccount,
                IsActivation = true,
                OfflineMode = false
            };

            try
            {
                // Rule failures surface as LicenseException and become a failed result through
                // ToErrorCode; exceptions of other types are not caught and propagate to the
                // caller.
                _validationRules.Validate(license, ctx);
            }
            catch (LicenseException ex)
            {
                return Failure(ToErrorCode(ex), ex.Message);
            }

            // A node-locked license takes the requesting hardware id only while it has none bound;
            // an existing binding is not overwritten here.
            if (!string.IsNullOrEmpty(request.HardwareId)
                && license.LicenseType == LicenseType.NodeLocked
                && string.IsNullOrEmpty(license.HardwareId))
            {
                license.HardwareId = request.HardwareId;
            }

            // Bind a user account on activation of a user-locked or multi-user license.
            // Duplicates are not re-added here.
            if ((license.UserLocked || license.MaxUsersPerDevice > 0) &&
                !string.IsNullOrWhiteSpace(request.UserAccount) &&
                !license.ActivatedUsers.Contains(request.UserAccount, StringComparer.OrdinalIgnoreCase))
            {
                license.ActivatedUsers.Add(request.UserAccount);
            }

            // NotActivated, and Inactive after the last deactivation, are promoted to Active; other
            // statuses are left as they are.
            if (license.Status is LicenseStatus.NotActivated or LicenseStatus.Inactive)
                license.Status = LicenseStatus.Active;

            // The ??= keeps the first activation date, so later reactivations do not move it.
            license.ActivationDate ??= DateTime.UtcNow;
            // Every successful pass counts as a new activation, including repeated calls from the
            // same hardware; DeactivateAsync decrements this counter.
            license.CurrentActivations++;

            try
            {
                if (_store is not null)
                    await _store.SaveAsync(license, ct);
            }
            catch (LicenseConcurrencyException)
            {
                // On attempts 1 to 31, continue drops the in-memory changes and starts over with a
                // fresh lookup.
                if (attempt >= MaxConcurrencyRetries)
                    return Failure("CONCURRENCY_CONFLICT", "Concurrent modification conflict; please retry.");
                continue;
            }

            // Signing happens only after the save has succeeded, so a conflict never yields a
            // signed license for state that was not stored.
            var model = BuildLicenseContext(license);
            var signed = await _generator.GenerateAsync(model, ct);
            return new ActivationResult(true, signed);
        }
    }

    /// <summary>
    /// Uses the same reload-and-retry loop as ActivateAsync, but runs no validation rules and
    /// returns no signed license.
    /// </summary>
    public async Task<DeactivationResult> DeactivateAsync(DeactivationRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(request.LicenseKey))
            return new DeactivationResult(false, "LICENSE_KEY_REQUIRED", "License key is required.");

        for (var attempt = 1; ; attempt++)
        {
            var license = await ResolveLicenseAsync(request.LicenseKey);
            if (license is null)
                return new DeactivationResult(false, "LICENSE_NOT_FOUND", "License not found.");

            // Refuses to decrement at zero or below, which keeps the counter from going negative.
            if (license.CurrentActivations <= 0)
                return new DeactivationResult(false, "NOT_ACTIVATED", "License is not currently activated.");

            // The node-locked check applies only when both the request and the license carry a
            // hardware id; a request without one skips it.
            if (!string.IsNullOrEmpty(request.HardwareId)
                && !string.IsNullOrEmpty(license.HardwareId)
                && license.LicenseType == LicenseType.NodeLocked
                && !string.Equals(license.HardwareId, request.HardwareId, StringComparison.OrdinalIgnoreCase))
            {
                return new DeactivationResult(false, "HARDWARE_MISMATCH", "Hardware id does not match the activation binding.");
            }

            // For concurrent licenses, an empty allowlist or a request without a hardware id skips
            // this check.
            if (license.LicenseType == LicenseType.Concurrent
                && license.AllowedHardwareIds.Count > 0
                && !string.IsNullOrEmpty(request.HardwareId)
                && !license.AllowedHardwareIds.Contains(request.HardwareId, StringComparer.OrdinalIgnoreCase))
            {
                return new DeactivationResult(false, "HARDWARE_MISMATCH", "Hardware id is not in the license's allowed hardware list.");
            }

            // Example: a count of 1 with status Active becomes 0 and Inactive, which ActivateAsync
            // later promotes back to Active; statuses other than Active are kept even at zero.
            license.CurrentActivations--;
            if (license.CurrentActivations <= 0 && license.Status == LicenseStatus.Active)
                license.Status = LicenseStatus.Inactive;

            // Clearing the binding lets the next activation bind whatever hardware id it presents.
            if (license.LicenseType == LicenseType.NodeLocked && !string.IsNullOrEmpty(license.HardwareId))
                license.HardwareId = null;

            // Unbind a tracked user account on deactivation.
            if (!string.IsNullOrWhiteSpace(request.UserAccount))
                license.ActivatedUsers.RemoveAll(u => string.Equals(u, request.UserAccount, StringComparison.OrdinalIgnoreCase));

            try
            {
                if (_store is not null)
                    await _store.SaveAsync(license, ct);
            }
            catch (LicenseConcurrencyException)
            {
                if (attempt >= MaxConcurrencyRetries)
                    return new DeactivationResult(false, "CONCURRENCY_CONFLICT", "Concurrent modification conflict; please retry.");
                continue;
            }
            return new DeactivationResult(true);
        }
    }

    /// <summary>
    /// Runs no retry loop and makes no store call beyond the lookup, because the license is only
    /// validated and re-signed, never changed.
    /// </summary>
    public async Task<RefreshResult> RefreshAsync(RefreshRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(request.LicenseKey))
            return new RefreshResult(false, null, "LICENSE_KEY_REQUIRED", "License key is required.");

        var license = await ResolveLicenseAsync(request.LicenseKey);
        if (license is null)
            return new RefreshResult(false, null, "LICENSE_NOT_FOUND", "License not found.");

        // Validation runs in offline mode with the caller's last known time; hostname, OS, SDK
        // version and user account are not supplied on this path.
        var ctx = new LicenseValidationContext
        {
            HardwareId = request.HardwareId,
            IsActivation = false,
            OfflineMode = true,
            LastKnownTime = request.LastKnownTime?.UtcDateTime
        };

        try
        {
            _validationRules.Validate(license, ctx);
        }
        catch (LicenseException ex)
        {
            return new RefreshResult(false, null, ToErrorCode(ex), ex.Message);
        }

        var signed = await _generator.GenerateAsync(BuildLicenseContext(license), ct);
        return new RefreshResult(true, signed);
    }

    public async Task<VerificationResult> VerifyAsync(VerificationRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(request.LicenseKey))
            return new VerificationResult(false, null, "LICENSE_KEY_REQUIRED", "License key is required.");

        var license = await ResolveLicenseAsync(request.LicenseKey);
        if (license is null)
            return new VerificationResult(false, null, "LICENSE_NOT_FOUND", "License not found.");

        var ctx = new LicenseValidationContext
        {
            HardwareId = request.HardwareId,
            Hostname = request.Hostname,
            OsVersion = request.OsVersion,
            SdkVersion = request.SdkVersion,
            UserAccount = request.UserAccount,
            IsActivation = false,
            OfflineMode = request.OfflineMode,
            LastKnownTime = request.LastKnownTime?.UtcDateTime
        };

        try
        {
            _validationRules.Validate(license, ctx);
            // The feature consumption rule runs only on request, using a new instance each time,
            // after the standard rules have passed.
            if (request.ValidateFeatures)
                new FeatureConsumptionValidationRule().Validate(license, ctx);
        }
        catch (LicenseException ex)
        {
            return new VerificationResult(false, null, ToErrorCode(ex), ex.Message);
        }

        SignedLicense? signed = null;
        // A supplied signed license is checked by the generator against the stored license key and
        // the request's environment; a null hardware id is passed as an empty string.
        if (request.SignedLicense is not null)
        {
            var validation = await _generator.ValidateAsync(request.SignedLicense, new ValidationContext(
                ActivationKey: license.LicenseKey,
                HardwareId: request.HardwareId ?? string.Empty,
                Hostname: request.Hostname,
                OsVersion: request.OsVersion,
                SdkVersion: request.SdkVersion,
                Environment: new Dictionary<string, object?>()), ct);
            // An Invalid result returns the generator's own error code and message, not a mapped
            // LicenseException code.
            if (validation is LicenseValidationResult.Invalid inv)
                return new VerificationResult(false, null, inv.Error.Code, inv.Error.Message);
            signed = request.SignedLicense;
        }

        // Without a supplied signed license, success carries a null SignedLicense.
        return new VerificationResult(true, signed);
    }

    public async Task<CheckoutResult> ActivateOrVerifyAsync(ActivationRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(request.ActivationKey))
            return CheckoutResult.Failure("ACTIVATION_KEY_REQUIRED", "Activation key is required.");

        var license = await ResolveLicenseAsync(request.ActivationKey);
        if (license is null)
            return CheckoutResult.Failure("LICENSE_NOT_FOUND", "License not found.");

        // Already active on the same hardware (ordinal, case-insensitive, so a stored "ABC"
        // matches a requested "abc"): the call verifies instead of activating, so
        // CurrentActivations is not incremented again.
        if (license.LicenseType == LicenseType.NodeLocked
            && license.Status == LicenseStatus.Active
            && !string.IsNullOrEmpty(license.HardwareId)
            && !string.IsNullOrEmpty(request.HardwareId)
            && string.Equals(license.HardwareId, request.HardwareId, StringComparison.OrdinalIgnoreCase))
        {
            var verify = await VerifyAsync(new VerificationRequest(
                request.ActivationKey,
                request.HardwareId,
                request.SdkVersion,
                request.Hostname,
                request.OsVersion,
                UserAccount: request.UserAccount), ct);
            return verify.Success
                ? new CheckoutResult(true, false, AlreadyActive: true, verify.SignedLicense)
                : new CheckoutResult(false, false, false, null, verify.FailureCode, verify.FailureMessage);
        }

        // Every other case activates, including a node-locked license bound to different hardware;
        // the activation path then decides the outcome.
        var act = await ActivateAsync(request, ct);
        return act.Success
            ? new CheckoutResult(true, true, false, act.SignedLicense)
            : new CheckoutResult(false, false, false, null, act.FailureCode, act.FailureMessage);
    }

    /// <summary>
    /// Returns an already-completed null task when no store is configured.
    /// </summary>
    private Task<Models.License?> ResolveLicenseAsync(string key)
    {
        return _store is not null ? _store.FindByKeyAsync(key) : Task.FromResult<Models.License?>(null);
    }

    /// <summary>
    /// Model dates are treated as UTC and wrapped with a zero offset; the license type is passed as
    /// its enum name.
    /// </summary>
    private static LicenseContext BuildLicenseContext(Models.License license)
    {
        return new LicenseContext(
            LicenseKey: license.LicenseKey,
            ProductCode: license.ProductCode,
            HardwareId: license.HardwareId,
            Now: DateTimeOffset.UtcNow,
            Metadata: BuildMetadata(license))
        {
            LicenseType = license.LicenseType.ToString(),
            ExpiresAt = license.ExpirationDate.HasValue
                ? new DateTimeOffset(license.ExpirationDate.Value, TimeSpan.Zero)
                : null,
            MaxDevices = license.MaxDevices,
            MaxActivations = license.MaxActivations,
            Features = license.Features.ToDictionary(
                kv => kv.Key,
                kv => new FeatureValue(
                    kv.Value.Value,
                    kv.Value.IsConsumption,
                    kv.Value.MaxConsumption,
                    kv.Value.CurrentConsumption,
                    kv.Value.AllowUnlimited,
                    kv.Value.ExpirationDate.HasValue
                        ? new DateTimeOffset(kv.Value.ExpirationDate.Value, TimeSpan.Zero)
                        : null))
        };
    }

    /// <summary>
    /// Fixed keys are written first and the license's own metadata is copied after, so an entry
    /// such as "status" in license.Metadata replaces the built-in value.
    /// </summary>
    private static IReadOnlyDictionary<string, object> BuildMetadata(Models.License license)
    {
        var m = new Dictionary<string, object>
        {
            ["license_id"] = license.Id,
            ["license_type"] = license.LicenseType.ToString(),
            ["status"] = license.Status.ToString()
        };
        if (license.ExpirationDate.HasValue)
            m["expires_at"] = license.ExpirationDate.Value;
        foreach (var kvp in license.Metadata)
            m[kvp.Key] = kvp.Value;
        return m;
    }

    private static ActivationResult Failure(string code, string message)
        => new(false, null, code, message);

    /// <summary>
    /// The first matching type wins, and any LicenseException not listed maps to VALIDATION_FAILED.
    /// </summary>
    private static string ToErrorCode(LicenseException ex) => ex switch
    {
        LicenseExpiredException => "LICENSE_EXPIRED",
        LicenseRevokedException => "LICENSE_REVOKED",
        LicenseSuspendedException => "LICENSE_SUSPENDED",
        HardwareMismatchException => "HARDWARE_MISMATCH",
        ActivationLimitReachedException => "ACTIVATION_LIMIT_REACHED",
        FeatureNotLicensedException => "FEATURE_NOT_LICENSED",
        FeatureConsumptionExceededException => "CONSUMPTION_EXCEEDED",
        LicenseInvalidOperationException => "INVALID_OPERATION",
        LicenseSignatureException => "SIGNATURE_INVALID",
        LicenseConcurrencyException => "CONCURRENCY_CONFLICT",
        _ => "VALIDATION_FAILED"
    };
}
