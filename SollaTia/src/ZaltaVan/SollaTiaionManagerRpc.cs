/*
 * Drives a tunnel service over gRPC from one background polling loop. ConnectTunnel,
 * DisconnectTunnel, ReloadVpnServiceConfig and ResetNetworkLock do not call the service
 * themselves: under a lock they set a provisional state and enqueue a command. The worker started
 * by the constructor says hello until the service answers with the current protocol version. After
 * that, each pass runs at most one queued command, polls the status, copies statistics and flags,
 * and reconciles the service's state with the stored one. Events are posted to the dispatcher of
 * the thread that constructed the object. Dispose sets a flag, cancels the worker and disposes the
 * RPC client.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using WireSock.Core;
using WireSock.Core.WgBoosterDll;
using SollaTia.Events;

namespace SollaTia.ZaltaVan;

/// <summary>
/// Carries one tunnel state transition. NotifyConnectionEvent is always called with the manager
/// itself as the connection, so Connection is that manager instance.
/// </summary>
public class SollaTiaionEventArgs : EventArgs
{
    public SollaTiaionEventArgs(object connection, WSTunnelConnectionState oldState, WSTunnelConnectionState newState)
    {
        Connection = connection;
        OldState = oldState;
        NewState = newState;
    }

    public object Connection { get; }
    public WSTunnelConnectionState OldState { get; }
    public WSTunnelConnectionState NewState { get; }
}

/// <summary>
/// Immutable snapshot of the external address details from a status poll; the worker builds it at
/// most once per connection, when the first non-empty external address arrives while the stored
/// state is Connected.
/// </summary>
public class ConnectionInformation(string ip, string country, string countryCode, string city)
{
    public string Ip { get; } = ip;
    public string Country { get; } = country;
    public string CountryCode { get; } = countryCode;
    public string City { get; } = city;
}

public class SollaTiaionManagerRpc : IDisposable
{
    /// <summary>
    /// Holds either the provisional Connecting or Disconnecting set by a command method or the
    /// state the worker last reconciled from the service.
    /// </summary>
    public WSTunnelConnectionState ConnectionState => _connectionState;
    /// <summary>
    /// The same instance is updated field by field on every poll that carries statistics, so
    /// readers see values changing from the worker thread rather than a fixed snapshot.
    /// </summary>
    public WireSockStatistics TunnelStatistics => _tunnelStatistics;

    /// <summary>
    /// Overwritten from the service on every successful poll, so a value set by a caller lasts only
    /// until the next poll.
    /// </summary>
    public bool VirtualAdapterMode { get; set; }

    /// <summary>
    /// Cleared when the reconciled state becomes Connecting, Failed, Waiting, Disconnected or
    /// Stopped.
    /// </summary>
    public ConnectionInformation ConnectionInfo { get; private set; }
    public bool Connected => _connectionState == WSTunnelConnectionState.Connected;
    /// <summary>
    /// Set to local DateTime.Now only when the worker reconciles a change to Connected, and reset
    /// to null on every other reconciled state.
    /// </summary>
    public DateTime? ConnectionTimestamp { get; set; }
    public int LastError { get; set; }
    /// <summary>
    /// Null while the service reports -1 as its tunnel event; any other value is cast directly to
    /// the enum.
    /// </summary>
    public WgbTunnelEventType? CurrentTunnelEventType { get; set; }

    public event SollaTiaionEventHandler OnConnectionEvent;
    public event WireSockServiceEventHandler OnServiceConnectionEvent;
    public event ConnectionInformationEventHandler OnConnectionInformationEvent;

    /// <summary>
    /// Set by ConnectTunnel, filled from the status when null, and cleared on Waiting, Disconnected
    /// or Stopped.
    /// </summary>
    public string ProfileName => _profileName;
    public WireSockProfile ActiveProfile { get; set; }
    public bool IsNetworkLockActive { get; private set; }

    /// <summary>
    /// Captured on the constructing thread, so every event handler runs on that thread's dispatcher
    /// at Background priority.
    /// </summary>
    readonly Dispatcher _mainThreadDispatcher = Dispatcher.CurrentDispatcher;
    readonly CancellationTokenSource _workerCts = new();

    /// <summary>
    /// Filled by the public command methods and drained by the worker one command per loop pass, in
    /// enqueue order.
    /// </summary>
    readonly ConcurrentQueue<AsyncCommandStruct> _asyncCommands = new();
    readonly WireSockStatistics _tunnelStatistics = new();

    public SollaTiaionManagerRpc()
    {
        _connectionState = WSTunnelConnectionState.Disconnected;

        _zaltaVanRpcClient = WireSockAppManager.Current.RpcVpnClient;
        // The worker starts at once and keeps running until Dispose cancels the token or sets the
        // disposed flag.
        _workerTask = Task.Run((() => ConnectionThreadAsync(_workerCts.Token)));
    }

    /// <summary>
    /// Sends the profile currently known as first argument and reconnectProfile as second. With
    /// wait set, the caller blocks up to two seconds while holding the lock, so other command
    /// methods called meanwhile block as well.
    /// </summary>
    public void DisconnectTunnel(string reconnectProfile = null, bool wait = false)
    {
        lock (this)
        {
            // Set before enqueueing so that reconciliation ignores a service still reporting
            // Connected until the disconnect has taken effect.
            _connectionState = WSTunnelConnectionState.Disconnecting;

            AsyncCommandStruct cmd = new(AsyncCommand.Disconnect, _profileName, reconnectProfile);
            if (wait)
            {
                // The worker sets this handle after the command has run, whether the RPC succeeded
                // or not.
                cmd.CommandProcessed = new EventWaitHandle(false, EventResetMode.AutoReset);
            }

            _asyncCommands.Enqueue(cmd);

            if (wait && cmd.CommandProcessed != null)
            {
                // Released once the worker has set it; after a timeout the worker may still set
                // it, so it is left to the finalizer then.
                if (cmd.CommandProcessed.WaitOne(TimeSpan.FromSeconds(2)))
                {
                    cmd.CommandProcessed.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Stores Connecting and the profile before the service confirms. Reconciliation later reports
    /// the real transition, e.g. stored Connecting and service Connected raises Connecting to
    /// Connected.
    /// </summary>
    public void ConnectTunnel(string profileName)
    {
        lock (this)
        {
            _connectionState = WSTunnelConnectionState.Connecting;
            _profileName = profileName;

            _asyncCommands.Enqueue(new AsyncCommandStruct(AsyncCommand.Connect, profileName, null));
        }
    }

    /// <summary>
    /// Changes no local state; the service's new configuration shows up only through later polls.
    /// </summary>
    public void ReloadVpnServiceConfig()
    {
        lock (this)
        {
            _asyncCommands.Enqueue(new AsyncCommandStruct(AsyncCommand.Reload, null, null));
        }
    }

    /// <summary>
    /// IsNetworkLockActive changes only when a later poll reports the service's value.
    /// </summary>
    public void ResetNetworkLock()
    {
        lock (this)
        {
            _asyncCommands.Enqueue(new AsyncCommandStruct(AsyncCommand.ResetLock, null, null));
        }
    }

    /// <summary>
    /// True only after a hello returns the current protocol version. A poll that throws sets it
    /// false, which sends the next loop pass back to saying hello.
    /// </summary>
    public bool ServiceConnected { get; private set; }

    private async Task ConnectionThreadAsync(CancellationToken cancellationToken)
    {
        // Last service availability reported to listeners, so NotifyServiceEvent fires only on a
        // change. It starts equal to ServiceConnected, so repeated failed hellos at startup report
        // nothing and the first successful one reports true.
        bool bServiceIsConnected = ServiceConnected;
        // Guards against reporting connection information more than once per connection; cleared
        // on every hello and on each reconciled state except Connected and Waiting.
        bool bConnectionInformationAvailable = false;

        WSTunnelConnectionState helloConnectionsState = WSTunnelConnectionState.Disconnected;

        while (!cancellationToken.IsCancellationRequested && !_disposed)
        {
            try
            {
                // Until the service is reached, a pass only says hello. Commands stay queued and
                // no status is polled.
                if (!ServiceConnected)
                {
                    //
                    // Say hello to the Service 
                    //
                    WireSockGrpcAPI.RpcServerHelloResponse helloResponse = null;

                    bConnectionInformationAvailable = false;

                    try
                    {
                        helloConnectionsState = WSTunnelConnectionState.Disconnected;

                        helloResponse = await _zaltaVanRpcClient.HelloAsync().ConfigureAwait(false);

                        // A protocol version mismatch is handled like an unreachable service, so
                        // the loop keeps saying hello.
                        if (helloResponse?.ProtocolVersion == WireSockGrpcAPI.ProtocolVersion.ProtocolCurrent)
                        {
                            ServiceConnected = true;

                            // The service's tunnel state from the hello goes only into the service
                            // event; the stored state is reconciled from the first status poll.
                            helloConnectionsState = (WSTunnelConnectionState)helloResponse?.ConnectionState;
                        }
                        else
                        {
                            ServiceConnected = false;
                            // The stored state is reset without a connection event, so the first
                            // poll after the service returns compares against Disconnected.
                            _connectionState = WSTunnelConnectionState.Disconnected;
                        }

                    }
                    catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Unavailable)
                    {
                        ServiceConnected = false;
                        _connectionState = WSTunnelConnectionState.Disconnected;
                    }
                    catch (Exception)
                    {
                        ServiceConnected = false;
                        _connectionState = WSTunnelConnectionState.Disconnected;
                    }

                    //
                    // Check HELLO service state, notify UI if need
                    //
                    if (cancellationToken.IsCancellationRequested || _disposed) break;

                    // Example: a poll throws while connected, so ServiceConnected becomes false
                    // but this copy stays true. The next hello fails, the two differ, and
                    // listeners get false with all prohibition flags at their false defaults.
                    if (bServiceIsConnected != ServiceConnected)
                    {
                        bServiceIsConnected = ServiceConnected;

                        if (helloResponse == null)
                        {
                            NotifyServiceEvent(ServiceConnected, helloConnectionsState);
                        }
                        else
                        {
                            // The network lock flag is taken from the hello only when availability
                            // changes; otherwise polls keep it current.
                            IsNetworkLockActive = helloResponse.IsNetworkLockActive;

                            NotifyServiceEvent(ServiceConnected, helloConnectionsState,
                                helloResponse.ProhibitProfileReading,
                                helloResponse.ProhibitProfileSaving, helloResponse.ProhibitProfileListing,
                                helloResponse.ProhibitProfileImport, helloResponse.ProhibitProfileExport,
                                helloResponse.ProhibitConnectDisconnect, helloResponse.ProhibitProfileDeletion,
                                helloResponse.ProhibitProfileDuplication, helloResponse.ProhibitProfileRenaming);
                        }
                    }

                    if (cancellationToken.IsCancellationRequested || _disposed) break;

                    helloResponse = null;
                    continue;
                }

                // Only one command per pass, so a burst of commands takes several passes to drain.
                if (_asyncCommands.TryDequeue(out AsyncCommandStruct cmd))
                {
                    switch (cmd.CommandID)
                    {
                        case AsyncCommand.Connect:

                            string profileName = cmd.Argument1;
                            try
                            {
                                // Connect failures are swallowed; the outcome is visible only
                                // through later status polls.
                                await _zaltaVanRpcClient.ConnectAsync(profileName).ConfigureAwait(false);

                            }
                            catch (Grpc.Core.RpcException)
                            {
                                /* Cannot connect to service */
                            }
                            catch (Exception)
                            {
                                /* Any other error */
                            }
                            break;

                        case AsyncCommand.Disconnect:

                            string disconnectProfile = cmd.Argument1;
                            string reconnectProfile = cmd.Argument2;
                            try
                            {
                                await _zaltaVanRpcClient.DisconnectAsync(disconnectProfile, reconnectProfile).ConfigureAwait(false);
                            }
                            // A failed disconnect turns Disconnecting, which would ignore a tunnel
                            // still Connected, into Failed, so the next poll reports the service's
                            // state.
                            catch (Grpc.Core.RpcException)
                            {
                                /* Cannot connect to service */
                                _connectionState = WSTunnelConnectionState.Failed;
                            }
                            catch (Exception)
                            {
                                /* Any other error */
                                _connectionState = WSTunnelConnectionState.Failed;
                            }
                            break;

                        case AsyncCommand.Reload:
                            try
                            {
                                await _zaltaVanRpcClient.ReloadConfigAsync().ConfigureAwait(false);
                            }
                            catch (Grpc.Core.RpcException)
                            {
                                /* Cannot connect to service */
                            }
                            catch (Exception)
                            {
                                /* Any other error */
                            }
                            break;
                        case AsyncCommand.ResetLock:
                            try
                            {
                                await _zaltaVanRpcClient.ResetNetworkLock().ConfigureAwait(false);
                            }
                            catch (Grpc.Core.RpcException)
                            {
                                /* Cannot connect to service */
                            }
                            catch (Exception)
                            {
                                /* Any other error */
                            }
                            break;
                    }
                    // Command done
                    cmd.CommandProcessed?.Set();
                }

                //
                // Get status form service
                //
                
                WSTunnelConnectionState currentState = WSTunnelConnectionState.Disconnected;

                // If the poll throws, currentState stays Disconnected. ServiceConnected is false
                // by then, so reconciliation skips it.
                try
                {
                    WireSockGrpcAPI.RpcGetConnectionStatusResponse status = await _zaltaVanRpcClient.GetStatusAsync(string.Empty).ConfigureAwait(false);

                    //
                    // Get Connection State
                    //

                    currentState = (WSTunnelConnectionState)status.ConnectionState;

                    //
                    // Get Connection Statistics
                    //
                    if (status.ConnectionStatistics != null)
                    {
                        // Statistics are copied only when the status carries them; otherwise the
                        // previous values remain.
                        _tunnelStatistics.estimated_rtt = status.ConnectionStatistics.EstimatedRtt;
                        _tunnelStatistics.estimated_loss = status.ConnectionStatistics.EstimatedLoss;
                        _tunnelStatistics.tx_bytes = status.ConnectionStatistics.TxBytes;
                        _tunnelStatistics.rx_bytes = status.ConnectionStatistics.RxBytes;
                        _tunnelStatistics.tx_bytes_sec = status.ConnectionStatistics.TxBytesSec;
                        _tunnelStatistics.rx_bytes_sec = status.ConnectionStatistics.RxBytesSec;
                        _tunnelStatistics.connection_time = status.ConnectionStatistics.ConnectionTime.ToTimeSpan();
                    }

                    //
                    // Get Profile name if need
                    //
                    if (_profileName == null)
                    {
                        // Filled only while no profile is known, e.g. when the service already has
                        // a tunnel up as the client starts.
                        _profileName = status.Profile;
                    }

                    // These properties are overwritten on every successful poll, whatever a caller
                    // set.
                    IsNetworkLockActive = status.IsNetworkLockActive;
                    VirtualAdapterMode = status.VirtualAdapterMode;
                    LastError = status.LastError;
                    CurrentTunnelEventType = status.TunnelEvent == -1
                        ? null
                        : (WgbTunnelEventType)status.TunnelEvent;

                    //
                    // Get external connection information
                    //

                    if (!bConnectionInformationAvailable && _connectionState == WSTunnelConnectionState.Connected && !string.IsNullOrEmpty(status.ExternalAddress))
                    {
                        // The check uses the stored state from the previous pass. The pass that
                        // reconciles to Connected therefore does not report the address; the next
                        // pass, about 300 ms later, does.
                        ConnectionInfo = new ConnectionInformation(status.ExternalAddress, status.ExternalCountry, status.ExternalCountryCode, status.ExternalCity);
                        NotifyConnectionInformation(status.ExternalAddress, status.ExternalCountry, status.ExternalCountryCode, status.ExternalCity);

                        bConnectionInformationAvailable = true;
                    }
                }
                catch (Exception)
                {
                    // Any failure of the poll or of reading its fields drops the loop back to
                    // saying hello on the next pass.
                    ServiceConnected = false;
                }

                //
                // Update Connection State in UI thread
                //
                if (cancellationToken.IsCancellationRequested || _disposed) break;

                // Stored and reported states are compared only while the service is reachable;
                // nothing happens while they match.
                if (ServiceConnected && currentState != _connectionState)
                {
                    //
                    // Do nothing until all commands processed
                    //
                    if (_asyncCommands.Count > 0)
                    {
                        // The continue skips the delay, so pending commands run first and the
                        // provisional stored state is kept until the queue is empty.
                        continue;
                    }

                    //
                    // Ignore Disconnecting -> Connected chain
                    //
                    if (_connectionState == WSTunnelConnectionState.Disconnecting &&
                        currentState == WSTunnelConnectionState.Connected)
                    {
                        // No event is raised. The loop polls every 100 ms until the service stops
                        // reporting Connected or a failed disconnect stores Failed.
                        await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // A jump straight from Connected to Connecting means the tunnel dropped and is
                    // re-establishing; that event is ignored and the stored state becomes Failed.
                    bool bIgnoreEvent = _connectionState == WSTunnelConnectionState.Connected;
                    // Kept for the event, because the stored state is overwritten on the next
                    // line.
                    WSTunnelConnectionState prevState = _connectionState;
                    _connectionState = currentState;

                    switch (currentState)
                    {
                        case WSTunnelConnectionState.Connecting:
                            ConnectionTimestamp = null;
                            ConnectionInfo = null;
                            // Storing Failed while the service reports Connecting leaves the two
                            // different, so the next poll runs this switch again with prevState
                            // Failed and reports Connecting once.
                            if (bIgnoreEvent) _connectionState = WSTunnelConnectionState.Failed;
                            // Cleared so that the address is reported again once the tunnel
                            // reaches Connected.
                            bConnectionInformationAvailable = false;
                            if (!bIgnoreEvent) NotifyConnectionEvent(this, prevState, currentState);
                            break;
                        case WSTunnelConnectionState.Connected:
                            // Set only on the transition, so it marks when the client saw the
                            // tunnel come up, not what the service measures.
                            ConnectionTimestamp = DateTime.Now;
                            NotifyConnectionEvent(this, prevState, currentState);
                            break;
                        case WSTunnelConnectionState.Failed:
                            ConnectionTimestamp = null;
                            // The flag and ConnectionInfo are cleared so that the next Connected
                            // reports the address again.
                            bConnectionInformationAvailable = false;
                            ConnectionInfo = null;
                            NotifyConnectionEvent(this, prevState, currentState);
                            break;
                        case WSTunnelConnectionState.Waiting:
                            ConnectionTimestamp = null;
                            NotifyConnectionEvent(this, prevState, currentState);
                            // The event is delivered later through BeginInvoke, so handlers
                            // reading ProfileName see it already cleared.
                            _profileName = null;
                            ConnectionInfo = null;
                            break;
                        case WSTunnelConnectionState.Disconnected:
                            ConnectionTimestamp = null;
                            NotifyConnectionEvent(this, prevState, currentState);
                            _profileName = null;
                            bConnectionInformationAvailable = false;
                            ConnectionInfo = null;
                            break;
                        case WSTunnelConnectionState.Stopped:
                            ConnectionTimestamp = null;
                            NotifyConnectionEvent(this, prevState, currentState);
                            _profileName = null;
                            bConnectionInformationAvailable = false;
                            ConnectionInfo = null;
                            break;
                    }
                    
                }
                //
                // Do not spam with GetStatus requests
                //
                await Task.Delay(300, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during either delay ends the loop here; the other exceptions are
                // caught inside the pass.
                break;
            }
        }
    }

    /// <summary>
    /// Posts the event without waiting. The disposed flag is checked again when the callback runs,
    /// so a callback queued before Dispose raises nothing if it runs after.
    /// </summary>
    protected virtual void NotifyConnectionInformation(string ip, string country, string country_code, string city)
    {
        if (_disposed) return;

        try
        {
            _mainThreadDispatcher.BeginInvoke((Action)(() =>
            {
                if (!_disposed)
                {
                    OnConnectionInformationEvent?.Invoke(this, new Events.ConnectionInformationEventArgs(ip, country, country_code, city));
                }
            }), DispatcherPriority.Background);
        }
        catch (Exception) { /* Ignore if dispatcher is shut down or task is cancelled */ }
    }

    /// <summary>
    /// The handler gets no sender argument; the manager travels inside the event args as
    /// Connection.
    /// </summary>
    protected virtual void NotifyConnectionEvent(object connection, WSTunnelConnectionState oldState,
        WSTunnelConnectionState newState)
    {
        if (_disposed) return;

        try
        {
            _mainThreadDispatcher.BeginInvoke((Action)(() =>
            {
                if (!_disposed)
                {
                    OnConnectionEvent?.Invoke(new SollaTiaionEventArgs(connection, oldState, newState));
                }
            }), DispatcherPriority.Background);
        }
        catch (Exception) { /* Ignore if dispatcher is shut down or task is cancelled */ }
    }

    /// <summary>
    /// The prohibition flags default to false, which is what listeners get when the hello failed or
    /// returned nothing.
    /// </summary>
    protected virtual void NotifyServiceEvent(bool isServiceConnected, WSTunnelConnectionState tunnelConnectionState,
        bool ProhibitProfileReading = false,
        bool ProhibitProfileSaving = false, bool ProhibitProfileListing = false,
        bool ProhibitProfileImport = false, bool ProhibitProfileExport = false,
        bool ProhibitConnectDisconnect = false, bool ProhibitProfileDeletion = false,
        bool ProhibitProfileDuplication = false,
        bool ProhibitProfileRenaming = false)
    {
        if (_disposed) return;

        try
        {
            _mainThreadDispatcher.BeginInvoke((Action)(() =>
            {
                if (!_disposed)
                {
                    OnServiceConnectionEvent?.Invoke(
                        new Events.WireSockServiceEventArgs(isServiceConnected, tunnelConnectionState,
                            ProhibitProfileReading, ProhibitProfileSaving, ProhibitProfileListing,
                            ProhibitProfileImport, ProhibitProfileExport, ProhibitConnectDisconnect,
                            ProhibitProfileDeletion, ProhibitProfileDuplication, ProhibitProfileRenaming));
                }
            }), DispatcherPriority.Background);
        }
        catch (Exception) { /* Ignore if dispatcher is shut down or task is cancelled */ }
    }

    /// <summary>
    /// Suppressing finalization matters only to a derived type that declares a finalizer; this
    /// class declares none.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);

        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // A second call returns at once, and a call with disposing false does nothing.
        if (_disposed || !disposing)
        {
            return;
        }

        // Set first so that the worker loop and any dispatcher callbacks already queued stop on
        // their own checks.
        _disposed = true;

        WireSockRpcClient rpcClientToDispose = null;
        lock (this)
        {
            if (disposing)
            {
                rpcClientToDispose = _zaltaVanRpcClient;
                // The worker task is dropped without being awaited, so Dispose returns without
                // waiting for the loop to finish.
                _workerTask = null;
            }
        }

        // Signal the worker task to cancel FIRST
        try
        {
            _workerCts.Cancel();
        }
        catch { /* Ignore if already disposed */ }

        // Dispose RPC client (which cancels its streaming task)
        try
        {
            rpcClientToDispose?.Dispose();
        }
        catch { /* Ignore */ }

        // Dispose CancellationTokenSource
        try
        {
            _workerCts.Dispose();
        }
        catch { /* Ignore */ }
    }

    /// <summary>
    /// Command methods write it under the lock; the worker overwrites it during hello, command
    /// failures and reconciliation.
    /// </summary>
    private WSTunnelConnectionState _connectionState;

    /// <summary>
    /// Obtained from WireSockAppManager.Current in the constructor and disposed by Dispose.
    /// </summary>
    private readonly WireSockRpcClient _zaltaVanRpcClient;

    private Task _workerTask;
    private string _profileName;

    /// <summary>
    /// Read by the worker at the top of each pass and at each break check, and by every notifier
    /// both before posting and inside the callback.
    /// </summary>
    private bool _disposed;
}
