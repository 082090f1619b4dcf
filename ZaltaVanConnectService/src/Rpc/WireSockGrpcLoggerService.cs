/*
 * Answers each log read with every line engine.Log.Lines gives at that moment, in one reply with
 * no paging or filtering.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using WireSockGrpcAPI;
using ZaltaVan.Engine;

namespace ZaltaVan.Connect.Service.Rpc;

/// <summary>
/// Pipe "WireSockLogger": the engine's log lines.
/// </summary>
public sealed class WireSockGrpcLoggerService(VpnEngine engine) : WireSockGrpcLogger.WireSockGrpcLoggerBase
{
    public override Task<RpcReadLogResponse> RpcReadLog(Empty request, ServerCallContext context)
    {
        return Task.FromResult(new RpcReadLogResponse { Lines = { engine.Log.Lines } });
    }
}
