/*
 * Issues and checks signed licenses. Generation serializes a payload built from a LicenseContext
 * to compact JSON. It signs the UTF-8 bytes with the store's active RSA key using SHA-256 and
 * PKCS#1 v1.5 padding, and returns payload and signature as Base64 together with the key version.
 * Validation finds the key by that version and verifies the signature over the carried bytes
 * before parsing them. It then checks expiry, then key match, then hardware match, stopping at the
 * first failure. Rotation is passed straight to the key store.
 */
using System.Security.Cryptography;
using System.Text;
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Abstractions.Models;
using LicenseManager.Core.Enums;
using LicenseManager.Core.Exceptions;
using LicenseManager.Core.Security;
using Newtonsoft.Json;

namespace LicenseManager.Core;

public sealed class LicenseGenerator : ILicenseGenerator
{
    private readonly SigningKeyStore _keyStore;
    private readonly JsonSerializerSettings _jsonSettings;

    public LicenseGenerator(SigningKeyStore keyStore)
    {
        _keyStore = keyStore ?? throw new ArgumentNullException(nameof(keyStore));
        // Null members are left out of the JSON, so unset optional fields such as expiry or limits
        // are absent from the signed bytes rather than written as null.
        _jsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            NullValueHandling = NullValueHandling.Ignore
        };
    }

    public Task<SignedLicense> GenerateAsync(LicenseContext context, CancellationToken ct = default)
    {
        var signing = _keyStore.GetActiveKey();
        var payload = BuildPayload(context, signing.Version);
        var payloadJson = JsonConvert.SerializeObject(payload, _jsonSettings);
        var payloadBytes = Encoding.UTF8.GetBytes(payloadJson);

        var signature = Sign(signing, payloadBytes);
        // The token holds the exact bytes that were signed, so validation checks them without
        // re-serializing anything.
        var licenseToken = Convert.ToBase64String(payloadBytes);
        var signatureToken = Convert.ToBase64String(signature);

        var signedLicense = new SignedLicense(
            licenseToken,
            signatureToken,
            signing.Version,
            DateTimeOffset.UtcNow);

        return Task.FromResult(signedLicense);
    }

    public Task<LicenseValidationResult> ValidateAsync(SignedLicense signedLicense, ValidationContext context, CancellationToken ct = default)
    {
        // This lookup sits outside the try block; a version for which TryGetKey returns false is
        // reported as KEY_VERSION_UNKNOWN.
        if (!_keyStore.TryGetKey(signedLicense.KeyVersion, out var signing))
        {
            var error = new ValidationError("KEY_VERSION_UNKNOWN", $"Key version {signedLicense.KeyVersion} is not active.");
            return Task.FromResult<LicenseValidationResult>(new LicenseValidationResult.Invalid(error));
        }

        try
        {
            // Malformed Base64 in either field throws here and ends up as VALIDATION_FAILED in the
            // catch below.
            var payloadBytes = Convert.FromBase64String(signedLicense.Payload);
            var signatureBytes = Convert.FromBase64String(signedLicense.Signature);

            if (!Verify(signing, payloadBytes, signatureBytes))
            {
                var error = new ValidationError("SIGNATURE_INVALID", "License signature is not valid.");
                return Task.FromResult<LicenseValidationResult>(new LicenseValidationResult.Invalid(error));
            }

            var payloadJson = Encoding.UTF8.GetString(payloadBytes);
            var payload = JsonConvert.DeserializeObject<LicensePayload>(payloadJson)
                          ?? throw new LicenseException("Payload deserialize failed");

            // Expiry is compared with the current UTC time directly, with no grace period or
            // clock-skew allowance in this check.
            if (payload.ExpiresAt.HasValue && DateTimeOffset.UtcNow > payload.ExpiresAt.Value)
            {
                var error = new ValidationError("LICENSE_EXPIRED", $"License expired at {payload.ExpiresAt.Value:O}");
                return Task.FromResult<LicenseValidationResult>(new LicenseValidationResult.Invalid(error));
            }

            // A licence issued for another key, or bound to another machine than the one given, is
            // refused; an unbound licence or an empty hardware id skips the machine check.
            var mismatch = !string.Equals(payload.LicenseKey, context.ActivationKey, StringComparison.OrdinalIgnoreCase)
                ? "LICENSE_KEY_MISMATCH"
                : !string.IsNullOrEmpty(payload.HardwareId) && !string.IsNullOrEmpty(context.HardwareId)
                  && !string.Equals(payload.HardwareId, context.HardwareId, StringComparison.OrdinalIgnoreCase)
                    ? "HARDWARE_MISMATCH"
                    : null;
            if (mismatch is not null)
            {
                var error = new ValidationError(mismatch, "License was not issued for this key and hardware.");
                return Task.FromResult<LicenseValidationResult>(new LicenseValidationResult.Invalid(error));
            }

            return Task.FromResult<LicenseValidationResult>(new LicenseValidationResult.Valid(payload));
        }
        catch (Exception ex)
        {
            // Any exception in the steps above, including the deserialize failure, becomes
            // VALIDATION_FAILED carrying the exception message.
            var error = new ValidationError("VALIDATION_FAILED", ex.Message);
            return Task.FromResult<LicenseValidationResult>(new LicenseValidationResult.Invalid(error));
        }
    }

    public Task<int> RotateSystemKeyAsync(RotationPolicy policy, CancellationToken ct = default)
    {
        var activeVersion = _keyStore.Rotate(policy);
        return Task.FromResult(activeVersion);
    }

    private LicensePayload BuildPayload(LicenseContext context, int keyVersion)
    {
        var featureDict = context.Features.Count > 0
            ? context.Features.ToDictionary(kv => kv.Key, kv => (object)kv.Value)
            : context.Metadata;

        // The caller's metadata is copied and key_version is added, overwriting any caller entry
        // of that name.
        var metadata = new Dictionary<string, object>(context.Metadata)
        {
            ["key_version"] = keyVersion
        };

        // License type falls back to the NodeLocked name. Device and activation limits that are
        // zero, negative or null become null and so are omitted from the JSON, e.g. MaxDevices 0
        // yields no device limit in the payload.
        return new LicensePayload(
            context.LicenseKey,
            context.ProductCode,
            context.LicenseType ?? LicenseType.NodeLocked.ToString(),
            DateTimeOffset.UtcNow,
            context.ExpiresAt,
            context.MaxDevices is > 0 ? context.MaxDevices : null,
            context.MaxActivations is > 0 ? context.MaxActivations : null,
            featureDict,
            metadata,
            context.HardwareId);
    }

    /// <summary>
    /// A new RSA object is created per call, loaded from the PKCS#1 private key bytes and disposed
    /// on return.
    /// </summary>
    private static byte[] Sign(SigningKey key, byte[] data)
    {
        using var rsa = RSA.Create();
        rsa.ImportRSAPrivateKey(key.PrivateKey, out _);
        return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Returns false when the signature does not match; key bytes that cannot be imported throw,
    /// which ValidateAsync turns into VALIDATION_FAILED.
    /// </summary>
    private static bool Verify(SigningKey key, byte[] data, byte[] signature)
    {
        using var rsa = RSA.Create();
        rsa.ImportRSAPublicKey(key.PublicKey, out _);
        return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
