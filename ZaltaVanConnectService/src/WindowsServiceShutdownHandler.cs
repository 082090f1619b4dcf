/*
 * Hooks the Windows console control handler so that shutdown, close, Ctrl+C and Ctrl+Break signals
 * ask the host to stop through IHostApplicationLifetime. StartAsync registers ConsoleCtrlHandler
 * with kernel32, and StopAsync removes that same delegate instance, so StartAsync has to run
 * first. A failed registration is logged rather than thrown, so the host keeps starting. The
 * handler only requests a stop, and the host's normal shutdown then calls StopAsync.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZaltaVan.Connect.Service.Nlog;

namespace ZaltaVan.Connect.Service;

/// <summary>
/// Handles Windows service control events, specifically for detecting system shutdown.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsServiceShutdownHandler : IHostedService
{
    private readonly IHostApplicationLifetime _applicationLifetime;
    private readonly ILogger<WindowsServiceShutdownHandler> _logger;
    
    private const int SERVICE_CONTROL_SHUTDOWN = 0x00000005;
    private const int SERVICE_CONTROL_STOP = 0x00000001;
    /// <summary>
    /// Holds the delegate passed to native code. Without this reference the garbage collector could
    /// reclaim it while Windows still calls through the pointer, and StopAsync needs this same
    /// instance to remove it.
    /// </summary>
    private SetConsoleCtrlEventHandler? _consoleCtrlHandler;

    // P/Invoke declarations for console control handler
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleCtrlHandler(SetConsoleCtrlEventHandler? handler, bool add);

    /// <summary>
    /// Native callback shape: it gets the control type and returns true when it handled the event,
    /// or false to pass the event to the next registered handler.
    /// </summary>
    private delegate bool SetConsoleCtrlEventHandler(int ctrlType);

    /// <summary>
    /// These are the control-type values matched in ConsoleCtrlHandler, and any other value falls
    /// to its default branch.
    /// </summary>
    private const int CTRL_C_EVENT = 0;
    private const int CTRL_BREAK_EVENT = 1;
    private const int CTRL_CLOSE_EVENT = 2;
    private const int CTRL_LOGOFF_EVENT = 5;
    private const int CTRL_SHUTDOWN_EVENT = 6;

    public WindowsServiceShutdownHandler(
        IHostApplicationLifetime applicationLifetime,
        ILogger<WindowsServiceShutdownHandler> logger)
    {
        _applicationLifetime = applicationLifetime ?? throw new ArgumentNullException(nameof(applicationLifetime));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        CommonLoggers.LogInfo("[StartAsync] Registering shutdown handler");
        
        try
        {
            // Register a console control handler to detect shutdown events
            _consoleCtrlHandler = ConsoleCtrlHandler;
            // The field is assigned before this call, so StopAsync still attempts removal even
            // when registration fails here.
            if (SetConsoleCtrlHandler(_consoleCtrlHandler, true))
            {
                CommonLoggers.LogInfo("[StartAsync] Successfully registered CTRL_SHUTDOWN_EVENT handler");
            }
            else
            {
                // This is read straight after the failed call because SetLastError = true keeps
                // the Win32 error code only until the next marshalled call.
                var error = Marshal.GetLastWin32Error();
                CommonLoggers.LogInfo($"[StartAsync] SetConsoleCtrlHandler failed (error {error}) - this is normal for services");
            }
        }
        catch (Exception ex)
        {
            CommonLoggers.LogInfo("[StartAsync] Failed to register shutdown handler: " + ex.Message);
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        CommonLoggers.LogInfo("[StopAsync] StopAsync called");
        try
        {
            // Clean up the console control handler
            if (_consoleCtrlHandler != null)
            {
                // Passing false removes the handler, and the result is ignored because shutdown
                // goes on either way.
                SetConsoleCtrlHandler(_consoleCtrlHandler, false);
            }
        }
        catch (Exception ex)
        {
            CommonLoggers.LogError("[StopAsync] Error unregistering handler: " + ex.Message);
        }
        
        return Task.CompletedTask;
    }

    private bool ConsoleCtrlHandler(int ctrlType)
    {
        // For example, a shutdown arrives as 6 and matches CTRL_SHUTDOWN_EVENT, which logs and
        // calls StopApplication. Returning true keeps later handlers from seeing it.
        switch (ctrlType)
        {
            case CTRL_SHUTDOWN_EVENT:
                CommonLoggers.LogInfo("[ConsoleCtrlHandler] *** CTRL_SHUTDOWN_EVENT received ***");
                CommonLoggers.LogInfo("[ConsoleCtrlHandler] System is shutting down - triggering graceful stop");
                _applicationLifetime.StopApplication();
                return true; // Indicate we handled the event
                
            // A logoff is acknowledged without stopping, so the service keeps running when a user
            // signs out.
            case CTRL_LOGOFF_EVENT:
                CommonLoggers.LogInfo("[ConsoleCtrlHandler] CTRL_LOGOFF_EVENT received");
                return true;
                
            case CTRL_C_EVENT:
            case CTRL_BREAK_EVENT:
            case CTRL_CLOSE_EVENT:
                CommonLoggers.LogInfo($"[ConsoleCtrlHandler] Console control event {ctrlType} received");
                _applicationLifetime.StopApplication();
                return true;
                
            // Returning false hands an unrecognised type to the next handler in the chain, which
            // ends with the system default.
            default:
                CommonLoggers.LogInfo($"[ConsoleCtrlHandler] Unknown control event: {ctrlType}");
                return false;  // Let Windows handle unknown events
        }
    }
}
