/*
 * Async client for the service's control calls over the local WireSockControl named pipe: hello
 * handshake, connect, disconnect, connection status, config reload and network lock reset. All
 * calls share one cancellation source and use a 20-second deadline, except the status call, which
 * uses 5 seconds. Replies are returned without status checks. ReloadConfigAsync and
 * ResetNetworkLock alone filter exceptions: they swallow cancellation and rewrap disposal errors.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using WireSock.Core.Native;
using WireSock.Core.External.GrpcDotNetNamedPipes;
using WireSockGrpcAPI;
using WireSockGrpc = WireSockGrpcAPI.WireSockGrpc;

namespace SollaTia.ZaltaVan
{
    // Always connects to the service's named pipe server
    public class WireSockRpcClient : IDisposable
    {
        private readonly WireSockGrpc.WireSockGrpcClient _grpcClient;
        private const string ChannelName = "WireSockControl";
        private const int RpcTimeoutSec = 20;
        private bool _disposed = false;
        /// <summary>
        /// Shared by every call, so Cancel or Dispose aborts all calls in flight, and a cancelled
        /// source stays cancelled for this instance.
        /// </summary>
        private readonly CancellationTokenSource _cancellationToken = new CancellationTokenSource();
        /// <summary>
        /// A plain Monitor lock that keeps Cancel and Dispose from running at the same time, so
        /// cancellation never runs on a disposed source.
        /// </summary>
        private readonly object _disposeLock = new object();

        public WireSockRpcClient()
        {
            var channel = new NamedPipeChannel(".", ChannelName);
            _grpcClient = new WireSockGrpc.WireSockGrpcClient(channel);
        }

        public WireSockRpcClient(WireSockGrpc.WireSockGrpcClient grpcClient)
        {
            _grpcClient = grpcClient;
        }

        public void Cancel()
        {
            lock (_disposeLock)
            {
                if (!_disposed)
                {
                    try
                    {
                        _cancellationToken.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                        // Ignore if already disposed
                    }
                }
            }
        }

        /// <summary>
        /// Sends this app's version string, its name and the current protocol version; the caller
        /// inspects the reply.
        /// </summary>
        public async Task<RpcServerHelloResponse> HelloAsync()
        {
            var request = new RpcClientHelloRequest
            {
                ClientVersion = ApplicationEx.AppVersionString,
                ClientAppName = ApplicationEx.AppName,
                ProtocolVersion = ProtocolVersion.ProtocolCurrent,
            };
            return await _grpcClient.RpcClientHelloAsync(request, null, DateTime.UtcNow.AddSeconds(RpcTimeoutSec), _cancellationToken.Token);
        }

        public async Task<RpcConnectResponse> ConnectAsync(string profileName)
        {
            var request = new RpcConnectRequest
            {
                Profile = profileName
            };
            return await _grpcClient.RpcConnectAsync(request, null, DateTime.UtcNow.AddSeconds(RpcTimeoutSec), _cancellationToken.Token);
        }

        public async Task<RpcDisconnectResponse> DisconnectAsync(string profileName, string reconnectProfile = null)
        {
            var request = new RpcDisconnectRequest
            {
                Profile = profileName
            };
            // ReconnectProfile is assigned only when given, since generated protobuf string
            // setters reject null; left unset, it keeps its empty default.
            if (reconnectProfile != null)
            {
                request.ReconnectProfile = reconnectProfile;
            }
            return await _grpcClient.RpcDisconnectAsync(request, null, DateTime.UtcNow.AddSeconds(RpcTimeoutSec), _cancellationToken.Token);
        }

        public async Task<RpcGetConnectionStatusResponse> GetStatusAsync(string profileName)
        {
            var request = new RpcGetConnectionStatusRequest
            {
                Profile = profileName
            };
            // Uses a 5-second deadline, shorter than the other calls.
            return await _grpcClient.RpcGetConnectionStatusAsync(request, null, DateTime.UtcNow.AddSeconds(5), _cancellationToken.Token);
        }
        public async Task ReloadConfigAsync()
        {
            // A Cancelled status, such as one raised by Cancel or Dispose, completes quietly;
            // other RPC errors propagate unchanged.
            try
            {
                await _grpcClient.RpcReloadConfigAsync(new Empty(), null, DateTime.UtcNow.AddSeconds(RpcTimeoutSec), _cancellationToken.Token);
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled)
            {
                // Operation was cancelled internally - suppress
            }
            catch (RpcException)
            {
                // Rethrow actual RPC errors
                throw;
            }
            catch (ObjectDisposedException ex)
            {
                // Reached when the token is read after Dispose, because the disposed source throws
                // ObjectDisposedException.
                throw new InvalidOperationException("RPC client is disposed", ex);
            }
        }

        /// <summary>
        /// Handles exceptions the same way as ReloadConfigAsync.
        /// </summary>
        public async Task ResetNetworkLock()
        {
            try
            {
                await _grpcClient.RpcResetNetworkLockAsync(new Empty(), null, DateTime.UtcNow.AddSeconds(RpcTimeoutSec), _cancellationToken.Token);
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled)
            {
                // Operation was cancelled internally - suppress
            }
            catch (RpcException)
            {
                // Rethrow actual RPC errors
                throw;
            }
            catch (ObjectDisposedException ex)
            {
                throw new InvalidOperationException("RPC client is disposed", ex);
            }
        }

        public void Dispose()
        {
            lock (_disposeLock)
            {
                if (_disposed)
                {
                    return;
                }

                // The order matches the app client: set the flag, cancel, then dispose the source,
                // all under the lock.
                _disposed = true;
                try
                {
                    _cancellationToken?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // Ignore if already disposed
                }
                _cancellationToken?.Dispose();
                GC.SuppressFinalize(this);
            }
        }
    }
}
