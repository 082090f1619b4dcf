// Stand-in for the VPN engine behind the service (no tunnel, driver, licence server or upload):
// it keeps its state as plain files in one data folder.
namespace ZaltaVan.Engine;

public sealed class VpnEngine
{
    /// <summary>
    /// Environment variable naming the data folder; unset, it is "ZaltaVanConnectService" under
    /// the local application data folder.
    /// </summary>
    public const string DataFolderVariable = "ZALTAVAN_DATA_DIR";

    public VpnEngine()
    {
        var folder = Environment.GetEnvironmentVariable(DataFolderVariable);
        DataFolder = string.IsNullOrEmpty(folder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaltaVanConnectService")
            : folder;
        Directory.CreateDirectory(DataFolder);
        Profiles = new ProfileStore(Path.Combine(DataFolder, "Profiles"));
        Config = new ServiceConfigStore(Path.Combine(DataFolder, "ServiceConfig.json"));
        Tunnel = new Tunnel(Profiles, Config, Log);
        Feedback = new FeedbackBuilder(Path.Combine(DataFolder, "Feedback"), Path.Combine(DataFolder, "Outbox"), Log);
        Licenses = new LicenseStore(Path.Combine(DataFolder, "Licenses"), Log);
        // The service's auto-connect: the stored active profile, on the control pipe's own path.
        var config = Config.Get();
        if (config.AutoConnect && !string.IsNullOrEmpty(config.ActiveConfig))
        {
            Tunnel.Connect(config.ActiveConfig);
        }
    }

    public string DataFolder { get; }
    public EngineLog Log { get; } = new EngineLog();
    public ProfileStore Profiles { get; }
    public Tunnel Tunnel { get; }
    public ServiceConfigStore Config { get; }
    public FeedbackBuilder Feedback { get; }
    public LicenseStore Licenses { get; }
}
