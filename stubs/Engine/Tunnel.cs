// Stand-in for the VPN engine: the one tunnel. It carries no traffic; it checks the profile,
// moves through the wire states, holding Connecting (the handshake) and Disconnecting (the
// teardown) for a while as a real tunnel does, counts the time since it connected and keeps the
// kill switch's network lock as a flag.
namespace ZaltaVan.Engine;

/// <summary>
/// Numbered as the client's WSTunnelConnectionState, which the wire state is cast to.
/// </summary>
public enum TunnelState
{
    Disconnected,
    Connecting,
    Connected,
    Failed,
    Waiting,
    Stopped,
    Disconnecting
}

public sealed record TunnelStatus(TunnelState State, string Profile, int LastError, TimeSpan ConnectionTime, bool NetworkLocked);

public sealed class Tunnel
{
    public const int ErrorProfileNotFound = 2;
    public const int ErrorInvalidProfile = 13;

    /// <summary>
    /// How long the handshake (Connecting) and the teardown (Disconnecting) take, long enough for
    /// the client's 300 ms status poll to see both.
    /// </summary>
    public const int TransitionMilliseconds = 1000;

    private readonly ProfileStore _profiles;
    private readonly ServiceConfigStore _config;
    private readonly EngineLog _log;
    private readonly Lock _lock = new Lock();
    private TunnelState _state = TunnelState.Disconnected;
    private string _profile = string.Empty;
    private int _lastError;
    private DateTime _connectedAt;
    private bool _networkLocked;

    public Tunnel(ProfileStore profiles, ServiceConfigStore config, EngineLog log)
    {
        _profiles = profiles;
        _config = config;
        _log = log;
    }

    public TunnelStatus Status
    {
        get
        {
            lock (_lock)
            {
                var connectionTime = _state == TunnelState.Connected ? DateTime.UtcNow - _connectedAt : TimeSpan.Zero;
                return new TunnelStatus(_state, _profile, _lastError, connectionTime, _networkLocked);
            }
        }
    }

    /// <summary>
    /// Returns at once in Connecting; after the handshake a background task moves to Connected,
    /// or to Failed when the profile is missing or does not parse.
    /// </summary>
    public void Connect(string profile)
    {
        lock (_lock)
        {
            _state = TunnelState.Connecting;
            _profile = profile;
            _lastError = 0;
        }
        _log.Write($"Connecting profile '{profile}'");
        Task.Run(async () =>
        {
            await Task.Delay(TransitionMilliseconds);
            Establish(profile);
        });
    }

    /// <summary>
    /// Returns at once in Disconnecting; after the teardown a background task moves to
    /// Disconnected and connects reconnectProfile when one is given.
    /// </summary>
    public void Disconnect(string reconnectProfile)
    {
        string profile;
        bool wasDisconnected;
        lock (_lock)
        {
            profile = _profile;
            wasDisconnected = _state == TunnelState.Disconnected;
            if (!wasDisconnected)
            {
                _state = TunnelState.Disconnecting;
            }
        }
        if (wasDisconnected)
        {
            if (!string.IsNullOrEmpty(reconnectProfile))
            {
                Connect(reconnectProfile);
            }
            return;
        }
        _log.Write($"Disconnecting profile '{profile}'");
        Task.Run(async () =>
        {
            await Task.Delay(TransitionMilliseconds);
            lock (_lock)
            {
                if (_state != TunnelState.Disconnecting)
                {
                    return;
                }
                _state = TunnelState.Disconnected;
                _profile = string.Empty;
                _lastError = 0;
                var config = _config.Get();
                _networkLocked = config.EnableKillSwitch && config.KillSwitchPreserveLock;
            }
            _log.Write($"Disconnected profile '{profile}'");
            if (!string.IsNullOrEmpty(reconnectProfile))
            {
                Connect(reconnectProfile);
            }
        });
    }

    /// <summary>
    /// Lifts the kill switch's lock until the next connect.
    /// </summary>
    public void ResetNetworkLock()
    {
        lock (_lock)
        {
            _networkLocked = false;
        }
        _log.Write("Network lock reset");
    }

    private void Establish(string profile)
    {
        string problem;
        int error;
        try
        {
            problem = CheckProfile(_profiles.Get(profile));
            error = problem == null ? 0 : ErrorInvalidProfile;
        }
        catch (Exception e)
        {
            problem = e.Message;
            error = ErrorProfileNotFound;
        }
        lock (_lock)
        {
            // A disconnect or another connect since then wins.
            if (_state != TunnelState.Connecting || _profile != profile)
            {
                return;
            }
            _state = error == 0 ? TunnelState.Connected : TunnelState.Failed;
            _lastError = error;
            _connectedAt = DateTime.UtcNow;
            // With the kill switch on, traffic stays blocked while connected and after a failure.
            _networkLocked = _config.Get().EnableKillSwitch;
        }
        _log.Write(error == 0 ? $"Connected profile '{profile}'" : $"Failed to connect profile '{profile}': {problem}");
    }

    /// <summary>
    /// Null when the text is an [Interface]/[Peer] config with a PrivateKey and a peer PublicKey
    /// and Endpoint; otherwise what is wrong.
    /// </summary>
    private static string CheckProfile(string text)
    {
        string section = null;
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';')
            {
                continue;
            }
            if (line[0] == '[')
            {
                section = line;
                continue;
            }
            var equals = line.IndexOf('=');
            if (section == null || equals <= 0)
            {
                return $"Cannot parse line '{line}'.";
            }
            if (line[(equals + 1)..].Trim().Length > 0)
            {
                keys.Add(section + line[..equals].Trim());
            }
        }
        foreach (var key in new[] { "[Interface]PrivateKey", "[Peer]PublicKey", "[Peer]Endpoint" })
        {
            if (!keys.Contains(key))
            {
                return $"{key.Replace("]", "] ")} is missing.";
            }
        }
        return null;
    }
}
