/*
 * Runs the real server Program in memory through WebApplicationFactory and exercises the lease API
 * over HTTP. The tests cover the API-key gate and the checkout, heartbeat and release of seat
 * leases. They also cover the status listing, the choice of storage provider, persistence in
 * SQLite and Redis, the expiry sweeper and the Swagger document. Each test builds its own server
 * from FloatingLicensing settings and reads responses as raw JSON, so the checks follow the wire
 * names.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using LicenseManager.Server;
using LicenseManager.Server.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace LicenseManager.Tests.Server;

public sealed class LeaseServerTests
{
    /// <summary>The real Program, with FloatingLicensing settings given as "Key=Value"; later ones win.</summary>
    private static WebApplicationFactory<Program> Server(params string[] settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            // Defaults come first so a test's own settings override them. Split with a limit of 2
            // keeps any '=' inside the value. A name such as ProductSeatLimits:cam becomes a
            // nested key under FloatingLicensing.
            foreach (var setting in new[] { "ApiKey=k", "StorageProvider=memory" }.Concat(settings))
            {
                var parts = setting.Split('=', 2);
                b.UseSetting("FloatingLicensing:" + parts[0], parts[1]);
            }
        });

    private static HttpClient Client(WebApplicationFactory<Program> server, string? key = "k")
    {
        var client = server.CreateClient();
        // Passing null sends no key header at all, for the unauthenticated cases.
        if (key is not null) client.DefaultRequestHeaders.Add("X-Api-Key", key);
        return client;
    }

    /// <summary>
    /// Posts the anonymous object as JSON, so its property names are the request fields.
    /// </summary>
    private static Task<HttpResponseMessage> Checkout(HttpClient c, string hardwareId, string productId = "cad", int duration = 60) =>
        c.PostAsJsonAsync("v1/leases/checkout", new { productId, hardwareId, leaseDurationSeconds = duration });

    private static Task<HttpResponseMessage> Heartbeat(HttpClient c, string token, int duration = 60) =>
        c.PostAsJsonAsync("v1/leases/heartbeat", new { leaseToken = token, leaseDurationSeconds = duration });

    private static Task<HttpResponseMessage> Release(HttpClient c, string token) =>
        c.PostAsJsonAsync("v1/leases/release", new { leaseToken = token });

    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();

    private static async Task<string> Token(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await Json(response)).GetProperty("leaseToken").GetString()!;
    }

    /// <summary>
    /// Lease errors carry their code in error; the API-key gate uses code, so those checks pass the
    /// field name.
    /// </summary>
    private static async Task AssertError(HttpResponseMessage response, HttpStatusCode status, string code, string field = "error")
    {
        Assert.Equal(status, response.StatusCode);
        Assert.Equal(code, (await Json(response)).GetProperty(field).GetString());
    }

    private static string TempDb() => Path.Combine(Path.GetTempPath(), $"leases-{Guid.NewGuid():N}.db");

    [Fact]
    public async Task Healthz_AnswersOkWithoutKey()
    {
        // An empty ApiKey leaves the server unconfigured, yet the health check still answers with
        // no key sent.
        using var server = Server("ApiKey=");
        var response = await Client(server, key: null).GetAsync("/healthz");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("ok", (await Json(response)).GetProperty("status").GetString());
    }

    [Fact]
    public async Task ApiKeyGate_RefusesWhenUnconfiguredOrWrong()
    {
        // With no key configured, lease calls are refused with 503 even though the client sends a
        // key.
        using (var unconfigured = Server("ApiKey="))
            await AssertError(await Client(unconfigured).GetAsync("v1/leases"), HttpStatusCode.ServiceUnavailable, "SERVER_NOT_CONFIGURED", "code");

        using var server = Server();
        await AssertError(await Client(server, key: null).GetAsync("v1/leases"), HttpStatusCode.Unauthorized, "INVALID_API_KEY", "code");
        // K differs from the configured k only in case and is still refused, so the comparison is
        // exact.
        await AssertError(await Client(server, key: "K").GetAsync("v1/leases"), HttpStatusCode.Unauthorized, "INVALID_API_KEY", "code");
        Assert.Equal(HttpStatusCode.OK, (await Client(server).GetAsync("v1/leases")).StatusCode);
    }

    [Fact]
    public async Task Checkout_GivesOneSeatPerMachineUpToTheCap()
    {
        using var server = Server("MaxSeats=1", "MaxLeaseDurationSeconds=600");
        var client = Client(server);

        var first = await Checkout(client, "m1");
        var lease = await Json(first);
        Assert.Equal("cad", lease.GetProperty("productId").GetString());
        Assert.Equal("m1", lease.GetProperty("hardwareId").GetString());
        Assert.True(lease.GetProperty("expiresAt").GetDateTimeOffset() > DateTimeOffset.UtcNow);
        // A second checkout from the same machine returns the same lease token rather than taking
        // another seat.
        Assert.Equal(lease.GetProperty("leaseToken").GetString(), await Token(await Checkout(client, "m1")));

        await AssertError(await Checkout(client, "m2"), HttpStatusCode.Conflict, "SEATS_EXHAUSTED");
        // An empty hardware id, a zero duration and a duration over the configured 600 seconds are
        // each rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Checkout(client, "")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Checkout(client, "m3", duration: 0)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Checkout(client, "m3", duration: 601)).StatusCode);
    }

    [Fact]
    public async Task Heartbeat_RenewsAndReportsUnknownAndExpiredLeases()
    {
        // A one-hour sweep interval keeps the expired lease in the store, so the later heartbeat
        // can report it as expired.
        using var server = Server("SweepIntervalSeconds=3600");
        var client = Client(server);
        var token = await Token(await Checkout(client, "m1", duration: 1));

        // Renewing for 120 seconds pushes the expiry well past the 1 second the checkout asked
        // for.
        var renewed = await Heartbeat(client, token, duration: 120);
        Assert.True((await Json(renewed)).GetProperty("expiresAt").GetDateTimeOffset() > DateTimeOffset.UtcNow.AddSeconds(60));
        await AssertError(await Heartbeat(client, "unknown"), HttpStatusCode.NotFound, "LEASE_NOT_FOUND");
        Assert.Equal(HttpStatusCode.BadRequest, (await Heartbeat(client, "")).StatusCode);

        var shortLived = await Token(await Checkout(client, "m2", duration: 1));
        // 1.5 seconds outlasts the 1-second lease, so the heartbeat gets 410 with LEASE_EXPIRED.
        await Task.Delay(1500);
        await AssertError(await Heartbeat(client, shortLived), HttpStatusCode.Gone, "LEASE_EXPIRED");
    }

    [Fact]
    public async Task Release_FreesTheSeatAtOnce()
    {
        using var server = Server("MaxSeats=1");
        var client = Client(server);
        var token = await Token(await Checkout(client, "m1"));

        // Release returns 204 and frees the only seat, so m2 can check out straight away.
        Assert.Equal(HttpStatusCode.NoContent, (await Release(client, token)).StatusCode);
        await Token(await Checkout(client, "m2"));
        Assert.Equal(HttpStatusCode.BadRequest, (await Release(client, "")).StatusCode);
    }

    [Fact]
    public async Task Status_ListsSeatUsagePerProductAndActiveLeases()
    {
        using var server = Server("MaxSeats=5", "ProductSeatLimits:cam=2");
        var client = Client(server);
        await Token(await Checkout(client, "m1"));

        var status = await Json(await client.GetAsync("v1/leases"));
        Assert.Equal(5, status.GetProperty("maxSeats").GetInt32());
        Assert.Equal(1, status.GetProperty("activeCount").GetInt32());
        var products = status.GetProperty("products").EnumerateArray()
            .ToDictionary(p => p.GetProperty("productId").GetString()!, p => (p.GetProperty("used").GetInt32(), p.GetProperty("maxSeats").GetInt32()));
        // cad has no limit of its own, so it shows the global 5. cam is listed from its configured
        // limit though nothing has been checked out for it.
        Assert.Equal((1, 5), products["cad"]);
        Assert.Equal((0, 2), products["cam"]);
        Assert.Equal("m1", status.GetProperty("leases")[0].GetProperty("hardwareId").GetString());
    }

    [Fact]
    public void StorageProvider_PicksTheStoreAndRefusesAnUnknownName()
    {
        using (var memory = Server())
            Assert.IsType<InMemoryLeaseStore>(memory.Services.GetRequiredService<ILeaseStore>());
        // Provider names are matched regardless of case: SQLite here, sqlite and redis in later
        // tests.
        using (var sqlite = Server("StorageProvider=SQLite", "StoragePath=" + TempDb()))
            Assert.IsType<SqliteLeaseStore>(sqlite.Services.GetRequiredService<ILeaseStore>());

        using var unknown = Server("StorageProvider=bogus");
        // An unknown provider fails when the host starts, here on CreateClient, and the message
        // names the bad value.
        var error = Assert.Throws<InvalidOperationException>(() => unknown.CreateClient());
        Assert.Contains("bogus", error.Message);
    }

    [Fact]
    public async Task SqliteStore_KeepsLeasesAcrossRestart()
    {
        var path = TempDb();
        string token;
        using (var first = Server("StorageProvider=sqlite", "StoragePath=" + path))
            token = await Token(await Checkout(Client(first), "m1"));

        // A second server on the same file sees the lease, returns the same token to m1, and
        // counts it against its single seat.
        using var second = Server("StorageProvider=sqlite", "StoragePath=" + path, "MaxSeats=1");
        var client = Client(second);
        Assert.Equal(1, (await Json(await client.GetAsync("v1/leases"))).GetProperty("activeCount").GetInt32());
        Assert.Equal(token, await Token(await Checkout(client, "m1")));
        await AssertError(await Checkout(client, "m2"), HttpStatusCode.Conflict, "SEATS_EXHAUSTED");
    }

    [Fact]
    public async Task RedisStore_RunsTheAtomicScriptsOnARealServer()
    {
        // Binding to port 0 lets the OS pick a free port, which is released again for redis-server
        // to take. Empty --save and --appendonly no keep the server from writing data to disk.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new ProcessStartInfo("redis-server") { RedirectStandardOutput = true };
        foreach (var arg in new[] { "--port", port.ToString(), "--bind", "127.0.0.1", "--save", "", "--appendonly", "no" })
            start.ArgumentList.Add(arg);
        using var redis = Process.Start(start)!;
        try
        {
            // Polls every 100 ms until redis accepts connections. On the 51st failed attempt the
            // filter no longer matches, and the SocketException fails the test.
            for (var i = 0; ; i++)
            {
                try { using var probe = new TcpClient(); await probe.ConnectAsync(IPAddress.Loopback, port); break; }
                catch (SocketException) when (i < 50) { await Task.Delay(100); }
            }

            using var server = Server("StorageProvider=redis", $"RedisConnectionString=127.0.0.1:{port}", "MaxSeats=1");
            var client = Client(server);
            Assert.IsType<RedisLeaseStore>(server.Services.GetRequiredService<ILeaseStore>());

            var token = await Token(await Checkout(client, "m1"));
            Assert.Equal(token, await Token(await Checkout(client, "m1")));
            await AssertError(await Checkout(client, "m2"), HttpStatusCode.Conflict, "SEATS_EXHAUSTED");
            Assert.Equal(HttpStatusCode.OK, (await Heartbeat(client, token)).StatusCode);
            await AssertError(await Heartbeat(client, "unknown"), HttpStatusCode.NotFound, "LEASE_NOT_FOUND");
            Assert.Equal(1, (await Json(await client.GetAsync("v1/leases"))).GetProperty("activeCount").GetInt32());

            Assert.Equal(HttpStatusCode.NoContent, (await Release(client, token)).StatusCode);
            await Token(await Checkout(client, "m2"));
        }
        finally
        {
            // The server process is killed even when an assertion fails, and the wait makes sure
            // it has exited before the test ends.
            redis.Kill();
            redis.WaitForExit();
        }
    }

    [Fact]
    public async Task LeaseSweeper_ReclaimsExpiredLeasesOnItsTimer()
    {
        using var server = Server("StorageProvider=sqlite", "StoragePath=" + TempDb(), "SweepIntervalSeconds=1");
        await Token(await Checkout(Client(server), "m1", duration: 1));
        var store = server.Services.GetRequiredService<ILeaseStore>();

        // The interval is floored at 5 seconds; the row stays until the sweeper's first pass.
        await Task.Delay(2500);
        // DateTimeOffset.MinValue as the cutoff still lists the row after the lease has expired,
        // so only its removal by the sweeper empties the list.
        Assert.Single(store.LoadActive(DateTimeOffset.MinValue));
        // Polls every 100 ms, for up to about 10 seconds, until the first sweep has removed the
        // row.
        for (var i = 0; i < 100 && store.LoadActive(DateTimeOffset.MinValue).Count > 0; i++)
            await Task.Delay(100);
        Assert.Empty(store.LoadActive(DateTimeOffset.MinValue));
    }

    [Fact]
    public async Task Swagger_ListsTheLeaseEndpointsInDevelopmentOnly()
    {
        // In Development the Swagger JSON is served without an API key and lists each lease route.
        // The quotes around /v1/leases match the status route itself rather than a prefix of the
        // others.
        using var development = Server().WithWebHostBuilder(b => b.UseEnvironment("Development"));
        var document = await Client(development, key: null).GetStringAsync("/swagger/v1/swagger.json");
        foreach (var path in new[] { "/v1/leases/checkout", "/v1/leases/heartbeat", "/v1/leases/release", "\"/v1/leases\"" })
            Assert.Contains(path, document);

        using var production = Server().WithWebHostBuilder(b => b.UseEnvironment("Production"));
        // In Production the document is absent: 404 even though a valid key is sent.
        Assert.Equal(HttpStatusCode.NotFound, (await Client(production).GetAsync("/swagger/v1/swagger.json")).StatusCode);
    }
}
