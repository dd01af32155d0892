/*
 * Unit tests for the helper types. They cover hardware-id normalizing and matching, licence key
 * generation, and RSA signing with Base64Url encoding. They also cover the licence builder and
 * in-memory store, and the expiry rule with grace period and clock skew.
 */
using System.Security.Cryptography;
using LicenseManager.Core;
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Enums;
using LicenseManager.Core.Exceptions;
using LicenseManager.Core.Models;
using LicenseManager.Core.Stores;
using LicenseManager.Core.Utils;
using LicenseManager.Core.Validation;
using Microsoft.Extensions.DependencyInjection;

namespace LicenseManager.Tests.Licensing;

public sealed class UtilsTests
{
    [Fact]
    public void HardwareIds_AreNormalizedAndMatched()
    {
        var provider = new ServiceCollection().AddLicenseManagerCore().BuildServiceProvider().GetRequiredService<IHardwareIdProvider>();

        // The machine's id is 64 lowercase hex characters and stays the same across calls.
        Assert.Matches("^[0-9a-f]{64}$", provider.GetHardwareId());
        Assert.Equal(provider.GetHardwareId(), provider.GetHardwareId());
        // The provider's Normalize drops empty parts but keeps case, so a,b and A,B give different
        // ids.
        Assert.Equal(provider.Normalize("a", "b"), provider.Normalize("a", "", "b"));
        Assert.NotEqual(provider.Normalize("a", "b"), provider.Normalize("A", "B"));

        // HardwareIdNormalizer ignores case and trims, so " cpu " and "CPU" give the same id.
        // Matches accepts the id in upper case and is false for null or for different parts.
        var id = HardwareIdNormalizer.Normalize(" cpu ", "", "board");
        Assert.Equal(HardwareIdNormalizer.Normalize("CPU", "BOARD"), id);
        Assert.True(HardwareIdNormalizer.Matches(id.ToUpperInvariant(), "cpu", "board"));
        Assert.False(HardwareIdNormalizer.Matches(null, "cpu", "board"));
        Assert.False(HardwareIdNormalizer.Matches(id, "cpu", "disk"));
    }

    [Fact]
    public void LicenseKeyGenerator_MakesGroupsFromItsAlphabet()
    {
        // The default is four groups of four joined by dashes; the alphabet leaves out I, O, 0 and
        // 1.
        Assert.Matches("^([A-HJ-NP-Z2-9]{4}-){3}[A-HJ-NP-Z2-9]{4}$", LicenseKeyGenerator.Generate());
        Assert.Matches("^[A-HJ-NP-Z2-9]{3}-[A-HJ-NP-Z2-9]{3}$", LicenseKeyGenerator.Generate(2, 3));
        Assert.Throws<ArgumentOutOfRangeException>(() => LicenseKeyGenerator.Generate(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => LicenseKeyGenerator.Generate(groupSize: 0));
    }

    [Fact]
    public void SignatureUtils_SignsVerifiesAndEncodesBase64Url()
    {
        using var rsa = RSA.Create(2048);
        var data = new byte[] { 0xfb, 0xff, 0x01 };
        // Signs with the PKCS#1 private key and verifies with the PKCS#1 public key exported from
        // the same RSA instance.
        var signature = SignatureUtils.SignRsaSha256(rsa.ExportRSAPrivateKey(), data);

        Assert.True(SignatureUtils.VerifyRsaSha256(rsa.ExportRSAPublicKey(), data, signature));
        Assert.False(SignatureUtils.VerifyRsaSha256(rsa.ExportRSAPublicKey(), [0xfb, 0xff, 0x02], signature));
        // 0xfb 0xff fall on alphabet positions 62, 63 and 60. Standard Base64 writes 62 and 63 as
        // '+' and '/'. Base64Url writes them as '-' and '_' and drops the '=' padding, giving
        // "-_8".
        Assert.Equal("-_8", SignatureUtils.ToBase64Url([0xfb, 0xff]));
        Assert.Equal(new byte[] { 0xfb, 0xff }, SignatureUtils.FromBase64Url("-_8"));
        Assert.Equal(signature, SignatureUtils.FromBase64Url(SignatureUtils.ToBase64Url(signature)));
    }

    [Fact]
    public async Task LicenseBuilderAndStore_KeepCopiesAndRefuseStaleSaves()
    {
        var builder = new LicenseBuilder().WithProduct("cad").AsTrial(TimeSpan.FromDays(14)).WithFeature(new Feature { Code = "exports" });
        var license = builder.Build();
        // Changing the builder after Build leaves the built licence alone, and a second Build
        // reuses the same key.
        builder.WithProduct("cam");
        Assert.Equal(("cad", LicenseType.Trial, true), (license.ProductCode, license.LicenseType, license.IsTrial));
        Assert.Equal(license.LicenseKey, builder.Build().LicenseKey);
        Assert.False(string.IsNullOrEmpty(license.Id));

        var store = new InMemoryLicenseStore();
        await store.SaveAsync(license);
        var first = (await store.FindByKeyAsync(license.LicenseKey))!;
        // The key lookup ignores case, and each find returns a separate copy.
        var second = (await store.FindByKeyAsync(license.LicenseKey.ToLowerInvariant()))!;
        // Saving the first copy makes the second stale, so its save throws and the consumption of
        // 5 never reaches the store.
        await store.SaveAsync(first);
        second.Features["exports"].Consume(5);
        await Assert.ThrowsAsync<LicenseConcurrencyException>(() => store.SaveAsync(second));
        Assert.Equal(0, (await store.FindByKeyAsync(license.LicenseKey))!.Features["exports"].CurrentConsumption);
        await store.DeleteAsync(license.LicenseKey);
        Assert.Null(await store.FindByKeyAsync(license.LicenseKey));
    }

    [Fact]
    public void Expiration_AllowsGracePeriodAndClockSkew()
    {
        var expiry = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        var rule = new ExpirationValidationRule();
        void Check(License license, int minutesPast) =>
            rule.Validate(license, new LicenseValidationContext { ValidationTime = expiry.AddMinutes(minutesPast) });

        // A 60-minute grace period plus 5 minutes of skew allows up to 65 minutes past expiry: 64
        // passes and 66 throws.
        var withGrace = new License { ExpirationDate = expiry, GracePeriod = TimeSpan.FromHours(1), ClockSkewTolerance = TimeSpan.FromMinutes(5) };
        Check(withGrace, 64);
        Assert.Throws<LicenseExpiredException>(() => Check(withGrace, 66));

        // Skew alone allows 5 minutes: 4 passes and 6 throws. A perpetual licence passes even 6000
        // minutes past its date.
        var skewOnly = new License { ExpirationDate = expiry, ClockSkewTolerance = TimeSpan.FromMinutes(5) };
        Check(skewOnly, 4);
        Assert.Throws<LicenseExpiredException>(() => Check(skewOnly, 6));
        Check(new License { ExpirationDate = expiry, IsPerpetual = true }, 6000);
    }
}
