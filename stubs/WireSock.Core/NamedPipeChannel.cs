// Stand-in for the GrpcDotNetNamedPipes package (not served here): a CallInvoker that hands every
// call on to Grpc.Net.Client, whose HTTP/2 connection runs over a NamedPipeClientStream.
using System.IO.Pipes;
using Grpc.Core;
using Grpc.Net.Client;

namespace WireSock.Core.External.GrpcDotNetNamedPipes;

public class NamedPipeChannel : CallInvoker
{
    private readonly CallInvoker _invoker;

    /// <summary>
    /// Unlike the GrpcDotNetNamedPipes channel, which frames messages in its own format on the
    /// pipe, this one speaks HTTP/2 there, so only a server listening for HTTP/2 gRPC on that pipe
    /// can answer.
    /// </summary>
    public NamedPipeChannel(string serverName, string pipeName)
    {
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = async (_, cancellationToken) =>
            {
                var pipe = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    await pipe.ConnectAsync(cancellationToken).ConfigureAwait(false);
                    return pipe;
                }
                catch
                {
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
            }
        };
        // The address only fills the HTTP/2 request line; the pipe is the transport, without TLS.
        _invoker = GrpcChannel.ForAddress("http://localhost", new GrpcChannelOptions { HttpHandler = handler }).CreateCallInvoker();
    }

    public override TResponse BlockingUnaryCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options, TRequest request)
        => _invoker.BlockingUnaryCall(method, host, options, request);

    public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options, TRequest request)
        => _invoker.AsyncUnaryCall(method, host, options, request);

    public override AsyncServerStreamingCall<TResponse> AsyncServerStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options, TRequest request)
        => _invoker.AsyncServerStreamingCall(method, host, options, request);

    public override AsyncClientStreamingCall<TRequest, TResponse> AsyncClientStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options)
        => _invoker.AsyncClientStreamingCall(method, host, options);

    public override AsyncDuplexStreamingCall<TRequest, TResponse> AsyncDuplexStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options)
        => _invoker.AsyncDuplexStreamingCall(method, host, options);
}
