/*
 * Tests the licence generator's signing keys. Rotation writes new versions to the key file. A
 * second generator reading the same file signs with the newest version and still validates the old
 * one. Validation reports hardware, key-version and expiry failures.
 */
using LicenseManager.Core;
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Abstractions.Models;
using Microsoft.Extensions.DependencyInjection;

namespace LicenseManager.Tests.Licensing;

public sealed class LicenseGeneratorTests
{
    /// <summary>
    /// Validation context for key K-1 and version 1.0. The generated licences bind hw-1, yet the
    /// tests expect no error until HardwareId is set to another machine.
    /// </summary>
    private static readonly ValidationContext Client = new("K-1", null, null, null, "1.0", new Dictionary<string, object?>());

    private static ILicenseGenerator Generator(string keyPath) =>
        new ServiceCollection().AddLicenseManagerCore(o => o.SystemKeyPath = keyPath).BuildServiceProvider()
            .GetRequiredService<ILicenseGenerator>();

    private static LicenseContext Context(DateTimeOffset? expiresAt = null) =>
        new("K-1", "cad", "hw-1", DateTimeOffset.UtcNow, new Dictionary<string, object>()) { ExpiresAt = expiresAt };

    /// <summary>
    /// Gives null whenever the result is not Invalid, so Assert.Null means the licence validated.
    /// </summary>
    private static async Task<string?> Error(ILicenseGenerator generator, SignedLicense signed) =>
        (await generator.ValidateAsync(signed, Client) as LicenseValidationResult.Invalid)?.Error.Code;

    [Fact]
    public async Task RotatedKeys_AreKeptInTheKeyFileAndStillValidate()
    {
        // A new directory for each run, so no earlier key file exists and the first key is version
        // 1.
        var path = Path.Combine(Path.GetTempPath(), $"keys-{Guid.NewGuid():N}", "keys.json");
        var generator = Generator(path);
        var before = await generator.GenerateAsync(Context());

        Assert.Equal(2, await generator.RotateSystemKeyAsync(new RotationPolicy(TimeSpan.FromDays(1), false)));
        Assert.Null(await Error(generator, before));

        var restarted = Generator(path);
        var after = await restarted.GenerateAsync(Context());
        Assert.Equal((1, 2), (before.KeyVersion, after.KeyVersion));
        Assert.Null(await Error(restarted, before));
        Assert.Null(await Error(restarted, after));
        Assert.Equal("HARDWARE_MISMATCH", (await restarted.ValidateAsync(after, Client with { HardwareId = "hw-2" }) as LicenseValidationResult.Invalid)?.Error.Code);
        Assert.Equal("KEY_VERSION_UNKNOWN", await Error(restarted, before with { KeyVersion = 9 }));
        Assert.Equal("LICENSE_EXPIRED", await Error(restarted, await restarted.GenerateAsync(Context(DateTimeOffset.UtcNow.AddMinutes(-1)))));

        // A key file that is not JSON makes resolving the generator throw.
        await File.WriteAllTextAsync(path, "{ not json");
        Assert.Throws<InvalidOperationException>(() => Generator(path));
    }
}
