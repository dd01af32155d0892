/*
 * Drives the licence manager through the store it is registered with. The tests cover activation
 * binding a machine and counting uses, deactivation freeing the binding, refresh re-signing and
 * verification of signed licences. They also cover status codes, hardware allow-lists, device caps
 * and user locks. Each test saves a fresh licence through Save, optionally changed first, then
 * calls the manager and reads the stored state back through Load.
 */
using System.Text;
using LicenseManager.Core;
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Abstractions.Models;
using LicenseManager.Core.Enums;
using LicenseManager.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace LicenseManager.Tests.Licensing;

/// <summary>ILicenseManager as AddLicenseManagerCore registers it, over the registered store.</summary>
public sealed class LicenseManagerTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own provider and its own
    /// store contents.
    /// </summary>
    private readonly ServiceProvider _services = new ServiceCollection().AddLicenseManagerCore().BuildServiceProvider();

    /// <summary>
    /// Resolved on each use; Load checks the manager's changes through Store, so the tests rely on
    /// both resolving to the same store.
    /// </summary>
    private ILicenseManager Manager => _services.GetRequiredService<ILicenseManager>();
    private ILicenseStore Store => _services.GetRequiredService<ILicenseStore>();

    /// <summary>
    /// change runs after Build and before SaveAsync, so a test can set limits, status, type or
    /// features on the stored licence.
    /// </summary>
    private async Task<string> Save(Action<License>? change = null)
    {
        var license = new LicenseBuilder().WithProduct("cad").WithType(LicenseType.NodeLocked).ExpiresIn(TimeSpan.FromDays(30)).Build();
        change?.Invoke(license);
        await Store.SaveAsync(license);
        return license.LicenseKey;
    }

    private async Task<License> Load(string key) => (await Store.FindByKeyAsync(key))!;

    /// <summary>
    /// The seventh argument is the user account, left null unless a test needs a user lock.
    /// </summary>
    private Task<ActivationResult> Activate(string key, string hardwareId, string? user = null) =>
        Manager.ActivateAsync(new ActivationRequest(key, hardwareId, "host", "linux", "1.0", "127.0.0.1", user));

    private Task<VerificationResult> Verify(string key, string hardwareId, SignedLicense? signed = null, bool features = false) =>
        Manager.VerifyAsync(new VerificationRequest(key, hardwareId, "1.0", ValidateFeatures: features, SignedLicense: signed));

    [Fact]
    public async Task Activate_BindsTheFirstMachineAndCountsActivations()
    {
        var key = await Save(l => l.MaxActivations = 2);

        var first = await Activate(key, "hw-1");
        Assert.True(first.Success);
        Assert.NotNull(first.SignedLicense);
        var stored = await Load(key);
        Assert.Equal((LicenseStatus.Active, "hw-1", 1), (stored.Status, stored.HardwareId, stored.CurrentActivations));

        Assert.Equal("HARDWARE_MISMATCH", (await Activate(key, "hw-2")).FailureCode);
        // HW-1 matches hw-1, so the hardware comparison ignores case. This second activation on
        // the same machine still counts, making 2 of 2, and the next one is refused.
        Assert.True((await Activate(key, "HW-1")).Success);
        Assert.Equal("ACTIVATION_LIMIT_REACHED", (await Activate(key, "hw-1")).FailureCode);
        Assert.Equal("LICENSE_NOT_FOUND", (await Activate("missing", "hw-1")).FailureCode);
    }

    [Fact]
    public async Task Deactivate_FreesTheActivationAndTheBinding()
    {
        var key = await Save();
        await Activate(key, "hw-1");

        Assert.Equal("HARDWARE_MISMATCH", (await Manager.DeactivateAsync(new DeactivationRequest(key, "hw-2"))).FailureCode);
        Assert.True((await Manager.DeactivateAsync(new DeactivationRequest(key, "hw-1"))).Success);
        var stored = await Load(key);
        // Deactivation clears the binding and the count and leaves the licence Inactive, which is
        // why hw-2 can activate afterwards.
        Assert.Equal((LicenseStatus.Inactive, null, 0), (stored.Status, stored.HardwareId, stored.CurrentActivations));
        Assert.Equal("NOT_ACTIVATED", (await Manager.DeactivateAsync(new DeactivationRequest(key, "hw-1"))).FailureCode);
        Assert.True((await Activate(key, "hw-2")).Success);
        // hw-2 is now active, so ActivateOrVerifyAsync resumes instead of activating again.
        Assert.True((await Manager.ActivateOrVerifyAsync(new ActivationRequest(key, "hw-2", "host", "linux", "1.0", "127.0.0.1"))).AlreadyActive);
    }

    [Fact]
    public async Task Refresh_ResignsTheStoredStateUnlessRevoked()
    {
        var key = await Save();
        await Activate(key, "hw-1");

        var refreshed = await Manager.RefreshAsync(new RefreshRequest(key, "hw-1"));
        // The refreshed licence is checked directly with the generator, and its payload carries
        // the stored key, the binding and the type's name.
        var validation = await _services.GetRequiredService<ILicenseGenerator>().ValidateAsync(refreshed.SignedLicense!,
            new ValidationContext(key, "hw-1", null, null, "1.0", new Dictionary<string, object?>()));
        var payload = Assert.IsType<LicenseValidationResult.Valid>(validation).Payload;
        Assert.Equal((key, "hw-1", "NodeLocked"), (payload.LicenseKey, payload.HardwareId, payload.LicenseType));

        var license = await Load(key);
        license.Status = LicenseStatus.Revoked;
        await Store.SaveAsync(license);
        Assert.Equal("LICENSE_REVOKED", (await Manager.RefreshAsync(new RefreshRequest(key, "hw-1"))).FailureCode);
    }

    [Fact]
    public async Task Verify_ChecksTheSignedLicence()
    {
        var key = await Save();
        var signed = (await Activate(key, "hw-1")).SignedLicense!;

        var verified = await Verify(key, "hw-1", signed);
        Assert.True(verified.Success);
        // Verification hands back the very instance it was given rather than a newly signed one.
        Assert.Same(signed, verified.SignedLicense);

        // The payload decodes as Base64 UTF-8 JSON. Changing the product code without re-signing
        // must fail the signature check.
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(signed.Payload)).Replace("\"cad\"", "\"cam\"");
        var altered = signed with { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) };
        Assert.Equal("SIGNATURE_INVALID", (await Verify(key, "hw-1", altered)).FailureCode);
        // Without a signed licence the stored hw-1 binding is checked, so hw-2 fails.
        Assert.Equal("HARDWARE_MISMATCH", (await Verify(key, "hw-2")).FailureCode);
        // A signed licence issued for another, unactivated key is refused on the key mismatch.
        Assert.Equal("LICENSE_KEY_MISMATCH", (await Verify(await Save(), "hw-1", signed)).FailureCode);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Verify_WithValidateFeatures_RefusesAnExpiredOrOverQuotaFeature(bool expired)
    {
        var feature = expired
            ? new Feature { Code = "beta", ExpirationDate = DateTime.UtcNow.AddMinutes(-1) }
            : new Feature { Code = "exports", IsConsumption = true, MaxConsumption = 10, CurrentConsumption = 11 };
        // The stored feature is either a minute past its expiry or at 11 units against a cap of
        // 10.
        var key = await Save(l => l.Features[feature.Code] = feature);

        // Verification passes on this unactivated licence while features are not checked; only
        // ValidateFeatures turns the bad feature into a refusal.
        Assert.True((await Verify(key, "hw-1")).Success);
        Assert.Equal("FEATURE_NOT_LICENSED", (await Verify(key, "hw-1", features: true)).FailureCode);
    }

    [Fact]
    public async Task ActivateOrVerify_ResumesAnActiveLicenceOnTheSameMachine()
    {
        var key = await Save();
        var request = new ActivationRequest(key, "hw-1", "host", "linux", "1.0", "127.0.0.1");

        var activated = await Manager.ActivateOrVerifyAsync(request);
        Assert.Equal((true, true, false), (activated.Success, activated.Activated, activated.AlreadyActive));
        var resumed = await Manager.ActivateOrVerifyAsync(request);
        Assert.Equal((true, false, true), (resumed.Success, resumed.Activated, resumed.AlreadyActive));
        // The resumed call does not add a second activation.
        Assert.Equal(1, (await Load(key)).CurrentActivations);

        Assert.Equal("HARDWARE_MISMATCH", (await Manager.ActivateOrVerifyAsync(request with { HardwareId = "hw-2" })).FailureCode);
    }

    [Theory]
    [InlineData(LicenseStatus.Revoked, "LICENSE_REVOKED")]
    [InlineData(LicenseStatus.Suspended, "LICENSE_SUSPENDED")]
    [InlineData(LicenseStatus.Disabled, "INVALID_OPERATION")]
    [InlineData(LicenseStatus.Expired, "LICENSE_EXPIRED")]
    public async Task Status_MapsToItsFailureCode(LicenseStatus status, string code)
    {
        // Disabled has no code of its own and maps to INVALID_OPERATION.
        var key = await Save(l => l.Status = status);
        Assert.Equal(code, (await Verify(key, "hw-1")).FailureCode);
    }

    [Fact]
    public async Task AllowedHardwareList_BindsOtherLicenceTypes()
    {
        // A subscription licence is not node-locked, yet the allow-list still binds it. hw-a
        // matches HW-A regardless of case, and another machine is refused without any activation.
        var key = await Save(l => { l.LicenseType = LicenseType.Subscription; l.AllowedHardwareIds.Add("HW-A"); });

        Assert.True((await Verify(key, "hw-a")).Success);
        Assert.Equal("HARDWARE_MISMATCH", (await Verify(key, "hw-b")).FailureCode);
    }

    [Fact]
    public async Task ConcurrentLicence_IsCappedByMaxDevices()
    {
        // MaxDevices caps a concurrent licence at one machine, so a second device is refused.
        var key = await Save(l => { l.LicenseType = LicenseType.Concurrent; l.MaxDevices = 1; });

        Assert.True((await Activate(key, "hw-a")).Success);
        Assert.Equal("ACTIVATION_LIMIT_REACHED", (await Activate(key, "hw-b")).FailureCode);
    }

    [Fact]
    public async Task UserLock_NeedsAnAccountAndCapsUsersPerDevice()
    {
        // An account is required and only one user is allowed per device, so an activation without
        // a user is refused.
        var key = await Save(l => { l.LicenseType = LicenseType.NamedUser; l.UserLocked = true; l.MaxUsersPerDevice = 1; });

        Assert.Equal("INVALID_OPERATION", (await Activate(key, "hw-1")).FailureCode);
        Assert.True((await Activate(key, "hw-1", "alice")).Success);
        Assert.Equal("INVALID_OPERATION", (await Activate(key, "hw-1", "bob")).FailureCode);
        // ALICE matches alice regardless of case, and the user list keeps the first spelling,
        // once.
        Assert.True((await Activate(key, "hw-1", "ALICE")).Success);
        Assert.Equal(["alice"], (await Load(key)).ActivatedUsers);
    }
}
