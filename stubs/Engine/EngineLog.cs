// Stand-in for the VPN engine: the engine's own log (connects, disconnects, errors) that
// RpcReadLog answers with.
namespace ZaltaVan.Engine;

public sealed class EngineLog
{
    private readonly List<string> _lines = new List<string>();
    private readonly Lock _lock = new Lock();

    /// <summary>
    /// Raised with each message as it is written, so the service can copy it to its own log.
    /// </summary>
    public event Action<string> LineWritten;

    public void Write(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
        lock (_lock)
        {
            _lines.Add(line);
        }
        LineWritten?.Invoke(message);
    }

    public string[] Lines
    {
        get
        {
            lock (_lock)
            {
                return _lines.ToArray();
            }
        }
    }
}
