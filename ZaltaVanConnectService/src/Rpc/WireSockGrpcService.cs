/*
 * Exposes tunnel control and status over gRPC. Hello and status replies read the engine's tunnel
 * state. Connect and disconnect pass the request to the tunnel and reply empty at once, so a
 * connect's outcome shows only in later hello or status replies. No handler catches exceptions, so
 * an engine failure becomes a gRPC error, not a status code in the reply.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using WireSockGrpcAPI;
using ZaltaVan.Engine;

namespace ZaltaVan.Connect.Service.Rpc;

/// <summary>
/// Pipe "WireSockControl": hello, connect, disconnect and the status the client polls.
/// </summary>
public sealed class WireSockGrpcService(VpnEngine engine) : WireSockGrpc.WireSockGrpcBase
{
    public override Task<RpcServerHelloResponse> RpcClientHello(RpcClientHelloRequest request, ServerCallContext context)
    {
        // ProtocolVersion.ProtocolCurrent tells the client which protocol this service speaks. The
        // tunnel state enum goes out as its int value.
        return Task.FromResult(new RpcServerHelloResponse
        {
            ProtocolVersion = ProtocolVersion.ProtocolCurrent,
            ConnectionState = (int)engine.Tunnel.Status.State,
            IsNetworkLockActive = engine.Tunnel.Status.NetworkLocked
        });
    }

    public override Task<RpcConnectResponse> RpcConnect(RpcConnectRequest request, ServerCallContext context)
    {
        // The empty reply says nothing about whether the profile exists or the tunnel came up.
        engine.Tunnel.Connect(request.Profile);
        return Task.FromResult(new RpcConnectResponse());
    }

    public override Task<RpcDisconnectResponse> RpcDisconnect(RpcDisconnectRequest request, ServerCallContext context)
    {
        // ReconnectProfile is passed through as given; the tunnel decides what to do with it.
        engine.Tunnel.Disconnect(request.ReconnectProfile);
        return Task.FromResult(new RpcDisconnectResponse());
    }

    public override Task<RpcGetConnectionStatusResponse> RpcGetConnectionStatus(RpcGetConnectionStatusRequest request, ServerCallContext context)
    {
        // One status value feeds every tunnel field below. VirtualAdapterMode comes from a
        // separate config read.
        var status = engine.Tunnel.Status;
        return Task.FromResult(new RpcGetConnectionStatusResponse
        {
            ConnectionState = (int)status.State,
            Profile = status.Profile,
            LastError = status.LastError,
            IsNetworkLockActive = status.NetworkLocked,
            // The stand-in tunnel carries no traffic and raises no tunnel events.
            TunnelEvent = -1,
            VirtualAdapterMode = engine.Config.Get().VirtualAdapterMode,
            ConnectionStatistics = new RpcConnectionStatistics { ConnectionTime = Duration.FromTimeSpan(status.ConnectionTime) }
        });
    }

    public override Task<RpcStatusResponse> RpcReloadConfig(Empty request, ServerCallContext context)
    {
        // The reply is always Status 0 because an exception here is not turned into a status.
        engine.Config.Reload();
        return Task.FromResult(new RpcStatusResponse());
    }

    public override Task<RpcStatusResponse> RpcResetNetworkLock(Empty request, ServerCallContext context)
    {
        engine.Tunnel.ResetNetworkLock();
        return Task.FromResult(new RpcStatusResponse());
    }
}
