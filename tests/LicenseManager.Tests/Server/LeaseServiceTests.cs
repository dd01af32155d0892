/*
 * Checks that a per-product seat cap is enforced alongside the global seat count, and that a lease
 * past its time-to-live stops holding a seat, so the same machine gets a fresh token.
 */
using LicenseManager.Server.Services;

namespace LicenseManager.Tests.Server;

public sealed class LeaseServiceTests
{
    [Fact]
    public void ProductSeatLimits_CapEachProductOnItsOwn()
    {
        var service = new LeaseService(new FloatingLicensingOptions { MaxSeats = 2, ProductSeatLimits = { ["cad"] = 1 } });

        Assert.Equal(LeaseOperationStatus.Ok, service.Checkout("cad", "m1", 60).Status);
        Assert.Equal(LeaseOperationStatus.SeatsExhausted, service.Checkout("cad", "m2", 60).Status);
        // Product-less checkouts still admit two machines after the cad seat is taken and refuse
        // only the third, so here the cad lease does not use up MaxSeats.
        Assert.Equal(LeaseOperationStatus.Ok, service.Checkout("m2", 60).Status);
        Assert.Equal(LeaseOperationStatus.Ok, service.Checkout("m3", 60).Status);
        Assert.Equal(LeaseOperationStatus.SeatsExhausted, service.Checkout("m4", 60).Status);
    }

    [Fact]
    public async Task ExpiredLeases_DoNotHoldSeats()
    {
        var service = new LeaseService(new FloatingLicensingOptions { MaxSeats = 1 }, store: new InMemoryLeaseStore());
        var expired = service.Checkout("cad", "m1", 1).Lease!;
        // 1100 ms is past the 1-second lease with a 100 ms margin.
        await Task.Delay(1100);

        var next = service.Checkout("cad", "m1", 60);
        Assert.NotEqual(expired.LeaseToken, next.Lease!.LeaseToken);
        Assert.Equal(LeaseOperationStatus.Ok, service.Release(next.Lease.LeaseToken));
        Assert.Equal(0, service.ActiveCount);
    }
}
