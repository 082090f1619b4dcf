/*
 * Reads the service's logs over the local WireSockLogger named pipe with a single unary call. Each
 * call gets a 5-second deadline and no cancellation token. The class has no Cancel method and is
 * not IDisposable.
 */
using System;
using Google.Protobuf.WellKnownTypes;
using WireSock.Core.External.GrpcDotNetNamedPipes;
using WireSockGrpcAPI;
using WireSockGrpcLogger = WireSockGrpcAPI.WireSockGrpcLogger;

namespace SollaTia.ZaltaVan
{
    // Named pipe only
    public class WireSockRpcLogClient
    {
        private readonly WireSockGrpcLogger.WireSockGrpcLoggerClient _grpcClient;
        private const string ChannelName = "WireSockLogger";
        private const int RpcTimeoutSec = 5;

        public WireSockRpcLogClient()
        {
            var channel = new NamedPipeChannel(".", ChannelName);
            _grpcClient = new WireSockGrpcLogger.WireSockGrpcLoggerClient(channel);
        }

        public WireSockRpcLogClient(WireSockGrpcLogger.WireSockGrpcLoggerClient grpcClient)
        {
            _grpcClient = grpcClient;
        }

        public async System.Threading.Tasks.Task<RpcReadLogResponse> ReadLogsAsync()
        {
            return await _grpcClient.RpcReadLogAsync(new Empty(), deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec));
        }
    }
}
