/*
 * Tests the feature manager and Feature.Consume: reading flags and typed values from a
 * LicenseContext, refusing expired features, and metering consumption against a cap with overages
 * and refunds.
 */
using LicenseManager.Core;
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Abstractions.Models;
using LicenseManager.Core.Exceptions;
using LicenseManager.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace LicenseManager.Tests.Licensing;

public sealed class FeatureTests
{
    /// <summary>
    /// Shared fixture: exports has 8 of 10 units used, beta expired a minute before the class was
    /// initialised, and plan holds a string.
    /// </summary>
    private static readonly LicenseContext Context = new("K-1", "cad", "hw-1", DateTimeOffset.UtcNow, new Dictionary<string, object>())
    {
        Features = new Dictionary<string, FeatureValue>
        {
            ["exports"] = new(10, true, 10m, 8m, false, null),
            ["beta"] = new(true, false, null, 0m, false, DateTimeOffset.UtcNow.AddMinutes(-1)),
            ["plan"] = new("pro", false, null, 0m, false, null),
        }
    };

    [Fact]
    public async Task FeatureManager_ChecksValuesAndMetersConsumption()
    {
        var features = new ServiceCollection().AddLicenseManagerCore().BuildServiceProvider().GetRequiredService<IFeatureManager>();

        Assert.True(features.IsFeatureEnabled(Context, "exports"));
        Assert.False(features.IsFeatureEnabled(Context, "beta"));
        Assert.Equal("pro", features.GetFeatureValue<string>(Context, "plan"));
        // plan holds a string, so asking for an int falls back to the default 7 instead of
        // converting.
        Assert.Equal(7, features.GetFeatureValue(Context, "plan", 7));
        Assert.Equal("none", features.GetFeatureValue(Context, "missing", "none"));
        features.ThrowIfNotAllowed(Context, "plan");
        Assert.Equal("beta", Assert.Throws<FeatureNotLicensedException>(() => features.ThrowIfNotAllowed(Context, "beta")).FeatureCode);

        // 8 used plus 2 is exactly the cap of 10, which is allowed and leaves 0 remaining.
        var used = await features.UpdateFeatureConsumptionAsync(Context, "exports", 2m);
        Assert.Equal((true, 10m, (decimal?)0m), (used.Success, used.Total, used.Remaining));
        // A further 3 would bring the count to at least 11, above the cap of 10.
        Assert.Equal("CONSUMPTION_EXCEEDED", (await features.UpdateFeatureConsumptionAsync(Context, "exports", 3m)).FailureCode);
        Assert.Equal("FEATURE_NOT_FOUND", (await features.UpdateFeatureConsumptionAsync(Context, "missing", 1m)).FailureCode);
    }

    [Fact]
    public void Consume_AllowsOveragesAndRefundsDownToZero()
    {
        // A cap of 100 plus 10 overages allows up to 110; the counter starts at 105.
        var feature = new Feature { Code = "calls", IsConsumption = true, MaxConsumption = 100, MaxOverages = 10, CurrentConsumption = 105 };

        // 105 + 5 = 110 is the limit, so one more unit is refused. A refund of 111 would go below
        // zero, while a refund of 110 lands exactly on zero.
        feature.Consume(5);
        Assert.Throws<FeatureConsumptionExceededException>(() => feature.Consume(1));
        Assert.Throws<FeatureConsumptionExceededException>(() => feature.Consume(-111));
        feature.Consume(-110);
        Assert.Equal(0, feature.CurrentConsumption);

        // Once the feature has expired, even one unit is refused, although the counter is at 0.
        feature.ExpirationDate = DateTime.UtcNow.AddMinutes(-1);
        Assert.Throws<FeatureConsumptionExceededException>(() => feature.Consume(1));
    }
}
