/*
 * Hosts the real service in-process and tests, through the RPC clients, connecting, failures, the
 * kill switch, keeping config, and auto-connect. ServiceFixture starts the app once, with its data
 * folder in a new temp folder, and every test class in the Service collection shares it. Tests
 * import profiles by name, then poll GetStatusAsync through WaitForState until the wanted tunnel
 * state appears. Because the service and its config are shared, tests that change settings put
 * them back before they end.
 */
using Google.Protobuf.WellKnownTypes;
using Microsoft.AspNetCore.Builder;
using SollaTia.ZaltaVan;
using WireSock.Core;
using WireSockGrpcAPI;
using Xunit;
using ZaltaVan.Engine;

// The tests share process-wide state (the service's pipe names, environment variables, the
// user's settings file), so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SollaTia.Tests;

/// <summary>
/// The real service, started in-process on its real pipe names with its data folder in a new
/// temporary folder.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    private WebApplication _app;

    /// <summary>
    /// A GUID-named temp folder, so a run never reuses data from an earlier run. DisposeAsync
    /// deletes it with all its contents.
    /// </summary>
    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "SollaTia.ServiceTests." + Guid.NewGuid().ToString("N"));

    public async Task InitializeAsync()
    {
        // Set before the app is created, so the service started below uses this folder.
        Environment.SetEnvironmentVariable(VpnEngine.DataFolderVariable, DataFolder);
        // Client and service share this process's thread pool here; with the pool's small start
        // on two cores, the service's answers would wait behind the client's blocking calls.
        ThreadPool.SetMinThreads(16, 16);
        _app = Program.CreateApp([]);
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The host is stopped and disposed before the variable is cleared and the folder is
        // deleted.
        await _app.StopAsync();
        await _app.DisposeAsync();
        Environment.SetEnvironmentVariable(VpnEngine.DataFolderVariable, null);
        Directory.Delete(DataFolder, true);
    }
}

/// <summary>
/// One collection: the tests share the service and its fixed pipe names, so none runs beside
/// another.
/// </summary>
[CollectionDefinition(Name)]
public sealed class ServiceTestCollection : ICollectionFixture<ServiceFixture>
{
    /// <summary>
    /// The name every [Collection] attribute uses to join the shared fixture.
    /// </summary>
    public const string Name = "Service";
}

[Collection(ServiceTestCollection.Name)]
public sealed class ServiceTests(ServiceFixture service)
{
    /// <summary>
    /// Internal so LogsTests can import the same text. It carries PrivateKey, Address, PublicKey,
    /// Endpoint and AllowedIPs.
    /// </summary>
    internal const string ValidProfile =
        "[Interface]\nPrivateKey = 8DMkZOrE3Nezj4PTFPdN5wMVG2AcqcnZ84RAZuAgM1K=\nAddress = 10.8.0.2/32\n\n" +
        "[Peer]\nPublicKey = m0aFdDmSQm9iuUvPY2XxRZ+7qdlzMfKi6NzqgLUr0BU=\nEndpoint = vpn.example.com:51820\nAllowedIPs = 0.0.0.0/0\n";

    [Fact]
    public async Task ConnectReachesConnectedAndDisconnectReachesDisconnected()
    {
        using var appClient = new WireSockRpcAppClient();
        using var client = new WireSockRpcClient();
        appClient.ImportProfile("office", ValidProfile);

        // The handshake must report the current protocol version before the tunnel is tested.
        Assert.Equal(ProtocolVersion.ProtocolCurrent, (await client.HelloAsync()).ProtocolVersion);
        await client.ConnectAsync("office");
        var connected = await WaitForState(client, WSTunnelConnectionState.Connected);
        Assert.Equal("office", connected.Profile);
        Assert.Equal(-1, connected.TunnelEvent);
        Assert.NotNull(connected.ConnectionStatistics.ConnectionTime);

        await client.DisconnectAsync("office");
        await WaitForState(client, WSTunnelConnectionState.Disconnected);
    }

    [Fact]
    public async Task BrokenProfileFailsWithAnErrorThatTheLogTells()
    {
        using var appClient = new WireSockRpcAppClient();
        using var client = new WireSockRpcClient();
        // The profile has only an Address, so the connect fails. The log line that names both the
        // profile and PrivateKey shows why.
        appClient.ImportProfile("broken", "[Interface]\nAddress = 10.8.0.3/32\n");

        await client.ConnectAsync("broken");
        var failed = await WaitForState(client, WSTunnelConnectionState.Failed);
        Assert.NotEqual(0, failed.LastError);
        var log = await new WireSockRpcLogClient().ReadLogsAsync();
        Assert.Contains(log.Lines, line => line.Contains("'broken'") && line.Contains("PrivateKey"));

        // A disconnect is still sent after the failure, so the next test starts from Disconnected.
        await client.DisconnectAsync("broken");
        await WaitForState(client, WSTunnelConnectionState.Disconnected);
    }

    [Fact]
    public async Task KillSwitchLocksTheNetworkOnFailureUntilTheLockIsReset()
    {
        using var appClient = new WireSockRpcAppClient();
        using var client = new WireSockRpcClient();
        var config = appClient.GetConfig();
        // InstanceID is blanked before SetConfig, as in ServiceConfigIsKeptAcrossAReload, which
        // shows that the stored id survives such a blank.
        config.InstanceID = string.Empty;
        config.EnableKillSwitch = true;
        appClient.SetConfig(config);
        appClient.ImportProfile("locked", "[Interface]\nAddress = 10.8.0.4/32\n");

        await client.ConnectAsync("locked");
        // With the kill switch on, the failed connect leaves the network lock active until
        // ResetNetworkLock.
        Assert.True((await WaitForState(client, WSTunnelConnectionState.Failed)).IsNetworkLockActive);
        await client.ResetNetworkLock();
        Assert.False((await client.GetStatusAsync(string.Empty)).IsNetworkLockActive);

        // The kill switch is turned off again because the config stays in the shared service for
        // later tests.
        config.EnableKillSwitch = false;
        appClient.SetConfig(config);
        await client.DisconnectAsync("locked");
        await WaitForState(client, WSTunnelConnectionState.Disconnected);
    }

    [Fact]
    public void UnknownProfileIsANonZeroStatusThatTheClientThrows()
    {
        using var appClient = new WireSockRpcAppClient();

        // The client turns the non-zero status into a plain Exception whose message names the
        // profile. Throws requires exactly that type, not a subclass.
        var error = Assert.Throws<Exception>(() => appClient.GetProfile("nowhere"));
        Assert.Contains("nowhere", error.Message);
    }

    [Fact]
    public async Task ServiceConfigIsKeptAcrossAReload()
    {
        using var appClient = new WireSockRpcAppClient();
        using var client = new WireSockRpcClient();
        var config = appClient.GetConfig();
        // Parse throws if the service returned no valid GUID.
        var instanceId = Guid.Parse(config.InstanceID);
        Assert.NotNull(config.LastUpdateCheck);

        config.InstanceID = string.Empty;
        config.ActiveConfig = "office";
        config.LogLimit = 5000;
        config.LastUpdateCheck = Timestamp.FromDateTime(new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc));
        appClient.SetConfig(config);
        // After the reload, the stored config must keep the original instance id despite the blank
        // that was sent, and keep the other fields as they were set.
        await client.ReloadConfigAsync();

        var stored = appClient.GetConfig();
        Assert.Equal(instanceId, Guid.Parse(stored.InstanceID));
        Assert.Equal("office", stored.ActiveConfig);
        Assert.Equal(5000u, stored.LogLimit);
        Assert.Equal(config.LastUpdateCheck, stored.LastUpdateCheck);
    }

    [Fact]
    public async Task AutoConnectConnectsTheActiveProfileWhenTheEngineStarts()
    {
        // A separate data folder under the fixture's folder, so these engines start without the
        // shared service's profiles and config.
        Environment.SetEnvironmentVariable(VpnEngine.DataFolderVariable, Path.Combine(service.DataFolder, "AutoConnect"));
        try
        {
            // The first engine only stores the profile and config. The second engine, created on
            // the same folder, is the one that must connect on start.
            var stopped = new VpnEngine();
            stopped.Profiles.Set("office", ValidProfile);
            stopped.Config.Set(new RpcProtoServiceConfig { AutoConnect = true, ActiveConfig = "office" });

            var started = new VpnEngine();
            // Polls up to 200 times, 50 ms apart, which is about 10 seconds.
            for (var wait = 0; wait < 200 && started.Tunnel.Status.State != TunnelState.Connected; wait++)
            {
                await Task.Delay(50);
            }
            Assert.Equal(TunnelState.Connected, started.Tunnel.Status.State);
            Assert.Equal("office", started.Tunnel.Status.Profile);
        }
        finally
        {
            // Restored to the fixture's folder, not cleared, because the shared service is still
            // running on it.
            Environment.SetEnvironmentVariable(VpnEngine.DataFolderVariable, service.DataFolder);
        }
    }

    private static async Task<RpcGetConnectionStatusResponse> WaitForState(WireSockRpcClient client, WSTunnelConnectionState state)
    {
        // 200 polls, 50 ms apart, allow about 10 seconds before the TimeoutException below.
        for (var wait = 0; wait < 200; wait++)
        {
            var status = await client.GetStatusAsync(string.Empty);
            // ConnectionState is cast to the enum, so it can be compared with the state asked for.
            if ((WSTunnelConnectionState)status.ConnectionState == state)
            {
                return status;
            }
            await Task.Delay(50);
        }
        throw new TimeoutException($"The service never reached {state}.");
    }
}
