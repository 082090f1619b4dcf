/*
 * Builds and runs the VPN service host, an ASP.NET Core app serving three gRPC services over
 * HTTP/2 on named pipes on Windows or on Unix sockets elsewhere. A single VpnEngine is registered
 * and resolved before the services are mapped, and its log lines are forwarded to the service
 * logger. The host also registers Windows-service support and a shutdown handler.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using ZaltaVan.Connect.Service;
using ZaltaVan.Connect.Service.Nlog;
using ZaltaVan.Connect.Service.Rpc;
using ZaltaVan.Engine;

// Run blocks until the host stops.
CreateApp(args).Run();

public partial class Program
{
    /// <summary>
    /// The pipes the client opens: control, app and logger.
    /// </summary>
    public static readonly string[] PipeNames = ["WireSockControl", "WireSockApp", "WireSockLogger"];

    /// <summary>
    /// The service as a Windows service or a console app; Ctrl-C or a stop request ends it.
    /// </summary>
    public static WebApplication CreateApp(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddWindowsService();
        builder.Services.AddHostedService<WindowsServiceShutdownHandler>();
        builder.Services.AddGrpc();
        builder.Services.AddSingleton<VpnEngine>();
        if (OperatingSystem.IsWindows())
        {
            // The service runs as LocalSystem; signed-in users' clients must reach its pipes too.
            builder.WebHost.UseNamedPipes(options =>
            {
                // Otherwise Kestrel would limit the pipes to the service's own account.
                options.CurrentUserOnly = false;
                options.PipeSecurity = new PipeSecurity();
                // Authenticated users may read and write; LocalSystem keeps full control.
                options.PipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                options.PipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            });
        }
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            foreach (var pipeName in PipeNames)
            {
                if (OperatingSystem.IsWindows())
                {
                    kestrel.ListenNamedPipe(pipeName, listen => listen.Protocols = HttpProtocols.Http2);
                }
                else
                {
                    // Where NamedPipeClientStream(".", pipeName) connects outside Windows.
                    var socketPath = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
                    // A socket file left from an earlier run would make the bind fail, so it is
                    // removed first; File.Delete does nothing when the file is absent.
                    File.Delete(socketPath);
                    kestrel.ListenUnixSocket(socketPath, listen => listen.Protocols = HttpProtocols.Http2);
                }
            }
        });

        var app = builder.Build();
        // Resolving the singleton here creates it at startup, so its log hookup is in place before
        // any request arrives.
        var engine = app.Services.GetRequiredService<VpnEngine>();
        engine.Log.LineWritten += CommonLoggers.LogInfo;
        CommonLoggers.LogInfo($"Service starting, data folder {engine.DataFolder}");
        app.MapGrpcService<WireSockGrpcService>();
        app.MapGrpcService<WireSockGrpcAppService>();
        app.MapGrpcService<WireSockGrpcLoggerService>();
        return app;
    }
}
