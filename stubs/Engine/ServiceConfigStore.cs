// Stand-in for the VPN engine: the service configuration, kept as JSON in the data folder.
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using WireSockGrpcAPI;

namespace ZaltaVan.Engine;

public sealed class ServiceConfigStore
{
    private readonly string _path;
    private readonly Lock _lock = new Lock();
    private RpcProtoServiceConfig _config;

    public ServiceConfigStore(string path)
    {
        _path = path;
        Reload();
    }

    public RpcProtoServiceConfig Get()
    {
        lock (_lock)
        {
            return _config.Clone();
        }
    }

    /// <summary>
    /// The instance id stays the service's own (clients send it empty), and so does the last
    /// update check when the new config carries none.
    /// </summary>
    public void Set(RpcProtoServiceConfig config)
    {
        lock (_lock)
        {
            var kept = config.Clone();
            kept.InstanceID = _config.InstanceID;
            kept.LastUpdateCheck ??= _config.LastUpdateCheck;
            Save(kept);
        }
    }

    /// <summary>
    /// Reads the file again; a first start makes a new instance id and a log limit, without which
    /// the client takes the configuration for a blank one and sends none back.
    /// </summary>
    public void Reload()
    {
        lock (_lock)
        {
            var config = File.Exists(_path) ? RpcProtoServiceConfig.Parser.ParseJson(File.ReadAllText(_path)) : new RpcProtoServiceConfig { LogLimit = 10000 };
            if (!Guid.TryParse(config.InstanceID, out _))
            {
                config.InstanceID = Guid.NewGuid().ToString();
            }
            config.LastUpdateCheck ??= Timestamp.FromDateTime(DateTime.UnixEpoch);
            Save(config);
        }
    }

    private void Save(RpcProtoServiceConfig config)
    {
        File.WriteAllText(_path, JsonFormatter.Default.Format(config));
        _config = config;
    }
}
